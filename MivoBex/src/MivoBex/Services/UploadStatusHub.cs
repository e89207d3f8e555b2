/*
 * Keeps an in-memory, thread-safe list of upload items keyed by result id. Each item moves through
 * Queued, Sending, Sent or Failed for a live status view. Callers enqueue items, mark them sending
 * in batches, then mark each as sent or failed. PurgeOldSent drops sent items older than a given
 * age, and Snapshot returns items in first-seen order. Changes raise the parameterless Changed
 * event on the calling thread, and exceptions from handlers are swallowed.
 */
using System.Collections.Concurrent;

namespace MivoBex.Services
{
    public sealed class UploadLiveItem
    {
        public int ResultId { get; set; }
        public int Dav { get; set; }
        public long PicId { get; set; }
        public UploadLiveState State { get; set; }
        public string Message { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        public DateTime? SentAt { get; set; }
        public int OrderIndex { get; set; }
    }

    public static class UploadStatusHub
    {
        private static readonly ConcurrentDictionary<int, UploadLiveItem> _items =
            new ConcurrentDictionary<int, UploadLiveItem>();
        /// <summary>
        /// Increased with Interlocked for each new entry to give it its display order. Reset sets
        /// it back to 0, so numbering restarts.
        /// </summary>
        private static int _orderSeq;

        public static event Action Changed;

        public static void Reset()
        {
            _items.Clear();
            _orderSeq = 0;
            Raise();
        }

        /// <summary>
        /// Ids of 0 or less are ignored. A new id is added as Queued with the next order index. An
        /// existing Sending or Sent item is left untouched. A positive dav that differs replaces
        /// the stored one, and a Failed item goes back to Queued. notify=false suppresses the
        /// event.
        /// </summary>
        public static void Enqueue(int resultId, int dav, long picId, bool notify = true)
        {
            if (resultId <= 0)
                return;

            bool changed = false;
            _items.AddOrUpdate(resultId,
                _ =>
                {
                    changed = true;
                    return new UploadLiveItem
                    {
                        ResultId = resultId,
                        Dav = dav,
                        PicId = picId,
                        State = UploadLiveState.Queued,
                        Message = "در صف",
                        OrderIndex = Interlocked.Increment(ref _orderSeq)
                    };
                },
                (_, old) =>
                {
                    if (old.State == UploadLiveState.Sent || old.State == UploadLiveState.Sending)
                        return old;
                    if (dav > 0 && old.Dav != dav)
                    {
                        old.Dav = dav;
                        changed = true;
                    }
                    if (old.State != UploadLiveState.Queued)
                    {
                        old.State = UploadLiveState.Queued;
                        old.Message = "در صف";
                        old.UpdatedAt = DateTime.Now;
                        changed = true;
                    }
                    return old;
                });

            if (changed && notify)
                Raise();
        }

        /// <summary>
        /// A null sequence is treated as empty, and Sent items are never moved back to Sending.
        /// Unknown ids are added as Sending, with Dav and PicId left at zero.
        /// </summary>
        public static void MarkSending(IEnumerable<int> resultIds)
        {
            bool changed = false;
            foreach (var id in resultIds ?? Enumerable.Empty<int>())
            {
                if (_items.TryGetValue(id, out var it))
                {
                    if (it.State != UploadLiveState.Sent)
                    {
                        it.State = UploadLiveState.Sending;
                        it.Message = "ارسال...";
                        it.UpdatedAt = DateTime.Now;
                        changed = true;
                    }
                }
                else
                {
                    _items[id] = new UploadLiveItem
                    {
                        ResultId = id,
                        State = UploadLiveState.Sending,
                        Message = "ارسال...",
                        OrderIndex = Interlocked.Increment(ref _orderSeq)
                    };
                    changed = true;
                }
            }
            if (changed)
                Raise();
        }

        /// <summary>
        /// Always raises Changed and creates the item if it is missing. A dav of 0 keeps the
        /// existing Dav.
        /// </summary>
        public static void MarkSent(int resultId, int dav = 0)
        {
            _items.AddOrUpdate(resultId,
                _ => new UploadLiveItem
                {
                    ResultId = resultId,
                    Dav = dav,
                    State = UploadLiveState.Sent,
                    Message = "ارسال شد",
                    SentAt = DateTime.Now,
                    OrderIndex = Interlocked.Increment(ref _orderSeq)
                },
                (_, old) =>
                {
                    old.State = UploadLiveState.Sent;
                    if (dav > 0)
                        old.Dav = dav;
                    old.Message = "ارسال شد";
                    old.SentAt = DateTime.Now;
                    old.UpdatedAt = DateTime.Now;
                    return old;
                });
            Raise();
        }

        public static void MarkFailed(int resultId, string reason)
        {
            // Only known ids are marked; a blank reason is replaced by a default message.
            if (_items.TryGetValue(resultId, out var it))
            {
                it.State = UploadLiveState.Failed;
                it.Message = string.IsNullOrWhiteSpace(reason) ? "خطا" : reason;
                it.UpdatedAt = DateTime.Now;
                Raise();
            }
        }

        /// <summary>
        /// Only Sent items with a SentAt time are removed. For example, with keep set to 10
        /// minutes, an item sent 11 minutes ago is purged, while Failed and Queued items stay.
        /// </summary>
        public static void PurgeOldSent(TimeSpan keep)
        {
            DateTime cutoff = DateTime.Now - keep;
            var remove = _items.Where(kv =>
                    kv.Value.State == UploadLiveState.Sent &&
                    kv.Value.SentAt.HasValue &&
                    kv.Value.SentAt.Value < cutoff)
                .Select(kv => kv.Key)
                .ToList();

            bool any = false;
            foreach (var k in remove)
            {
                if (_items.TryRemove(k, out _))
                    any = true;
            }
            if (any)
                Raise();
        }

        /// <summary>
        /// Returns the oldest maxItems entries by OrderIndex. These are the live objects, which
        /// later calls keep changing in place.
        /// </summary>
        public static List<UploadLiveItem> Snapshot(int maxItems = 40)
        {
            return _items.Values
                .OrderBy(x => x.OrderIndex)
                .Take(maxItems)
                .ToList();
        }

        public static int CountPending()
        {
            // Counts Queued, Sending and Failed items alike.
            return _items.Values.Count(x => x.State != UploadLiveState.Sent);
        }

        private static void Raise()
        {
            try { Changed?.Invoke(); } catch { }
        }
    }

    public enum UploadLiveState
    {
        Queued,
        Sending,
        Sent,
        Failed
    }
}
