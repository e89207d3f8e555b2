/*
 * Tracks, in shared static state, whether a physical scanner is reachable and which name is
 * active. Recheck and the retry timer both go through Probe, which uses an interlocked flag so
 * only one probe runs at a time. Probe runs ProbeCore on a background STA thread that lists
 * scanners through ScanService, keeps the physical ones, looks for a connected one and saves its
 * name to config. Changed is raised through the control bound by BindUi. While not connected, a
 * WinForms timer re-probes every RetryIntervalMs, and setting ScanInProgress suspends both probing
 * and the timer.
 */
using System.Collections.Generic;
using System.Threading;
using MivoBex.Classes;

namespace MivoBex.Services
{
    public static class ScannerPresence
    {
        public const int RetryIntervalMs = 4000;
        public const int ConnectedWatchIntervalMs = 15000;

        /// <summary>
        /// 0 when idle and 1 while a probe runs. It is set by CompareExchange in Probe and reset by
        /// ProbeCore before it returns.
        /// </summary>
        private static int _busy;
        private static bool _scanInProgress;
        private static System.Windows.Forms.Timer _retryTimer;
        private static System.Windows.Forms.Control _sync;

        public static event EventHandler Changed;

        public static ScannerPresenceState State { get; private set; } = ScannerPresenceState.Unknown;
        public static string ActiveName { get; private set; }
        public static int FailedAttempts { get; private set; }

        public static List<string> AvailableNames { get; private set; } = new List<string>();

        public static bool IsBusy => _busy != 0;
        public static bool IsConnected =>
            State == ScannerPresenceState.Connected && !string.IsNullOrEmpty(ActiveName);

        public static bool ScanInProgress
        {
            get => _scanInProgress;
            // Starting a scan stops the retry timer. Ending one schedules a retry, which does
            // nothing if the state is already Connected.
            set
            {
                _scanInProgress = value;
                if (value)
                    StopRetry();
                else
                    ScheduleRetry();
            }
        }

        /// <summary>
        /// Keeps the first live control as the marshalling target and replaces it only once it is
        /// disposed. The timer is created only once. Until this is called, no retry timer exists
        /// and RunOnUi runs actions inline.
        /// </summary>
        public static void BindUi(System.Windows.Forms.Control sync)
        {
            if (sync == null || sync.IsDisposed)
                return;
            if (_sync == null || _sync.IsDisposed)
                _sync = sync;

            if (_retryTimer != null)
                return;

            _retryTimer = new System.Windows.Forms.Timer { Interval = RetryIntervalMs };
            _retryTimer.Tick += RetryTimer_Tick;
        }

        public static void EnsureStarted()
        {
            // Probes only from the initial Unknown state with no probe running, so repeated calls
            // cost nothing.
            if (State == ScannerPresenceState.Unknown && !IsBusy)
                Recheck();
        }

        public static void Recheck()
        {
            Probe(false);
        }

        private static void RetryTimer_Tick(object sender, EventArgs e)
        {
            if (ScanInProgress)
                return;
            Probe(true);
        }

        private static void Probe(bool isRetry)
        {
            if (ScanInProgress)
                return;
            // A call made while a probe is running is dropped, not queued.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                return;

            StopRetry();
            // A manual recheck resets the counters and shows Checking at once. Timer retries keep
            // the last visible state until the probe finishes.
            if (!isRetry)
                FailedAttempts = 0;

            if (!isRetry)
            {
                ActiveName = null;
                State = ScannerPresenceState.Checking;
                RaiseChanged();
            }

            var th = new Thread(() => ProbeCore(isRetry))
            {
                Name = "ScannerPresence",
                IsBackground = true
            };
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        private static void ProbeCore(bool isRetry)
        {
            // This check and the one after the device query discard the probe result if a scan
            // started meanwhile. State is left as it was, and no retry is scheduled until
            // ScanInProgress goes false.
            if (ScanInProgress)
            {
                Interlocked.Exchange(ref _busy, 0);
                return;
            }

            bool found = false;
            string foundName = null;

            try
            {
                // Config is reloaded on every probe. A found name that differs case-insensitively
                // from the saved one is written back.
                ScanConfig cfg = ConfigService.Load() ?? new ScanConfig();

                using (var svc = new ConnectScanner.ScanService())
                {
                    List<string> all = svc.GetScannerNames() ?? new List<string>();
                    List<string> physical = ScannerCatalog.PhysicalOnly(all);
                    AvailableNames = physical;

                    foundName = ScannerCatalog.FindConnected(
                        physical,
                        cfg.ScannerName,
                        svc.ProbeSource);
                }

                if (!string.IsNullOrEmpty(foundName))
                {
                    found = true;
                    if (!string.Equals(cfg.ScannerName, foundName, StringComparison.OrdinalIgnoreCase))
                    {
                        cfg.ScannerName = foundName;
                        ConfigService.Save(cfg);
                    }
                }
            }
            catch
            {
                // Any failure while querying devices counts as not found and increases
                // FailedAttempts.
                found = false;
            }

            if (ScanInProgress)
            {
                Interlocked.Exchange(ref _busy, 0);
                return;
            }

            ScannerPresenceState prevState = State;
            string prevName = ActiveName;

            if (found)
            {
                ActiveName = foundName;
                FailedAttempts = 0;
                State = ScannerPresenceState.Connected;
            }
            else
            {
                ActiveName = null;
                FailedAttempts++;
                State = ScannerPresenceState.NeedsUserRetry;
            }

            // The flag is cleared before the retry is scheduled, so the next timer tick can start
            // a probe.
            Interlocked.Exchange(ref _busy, 0);
            ScheduleRetry();

            // Changed fires only when the state or name differs. Repeated failed retries therefore
            // raise no further events, even though FailedAttempts keeps growing.
            if (prevState != State || !string.Equals(prevName, ActiveName, StringComparison.OrdinalIgnoreCase))
                RaiseChanged();
        }

        private static void ScheduleRetry()
        {
            RunOnUi(() =>
            {
                if (_retryTimer == null || ScanInProgress)
                    return;
                // Once connected, no automatic re-probe is scheduled; only Recheck or
                // EnsureStarted can run another probe.
                if (State == ScannerPresenceState.Connected)
                    return;
                _retryTimer.Interval = RetryIntervalMs;
                _retryTimer.Start();
            });
        }

        private static void StopRetry()
        {
            RunOnUi(() =>
            {
                if (_retryTimer != null)
                    _retryTimer.Stop();
            });
        }

        private static void RunOnUi(Action action)
        {
            if (action == null)
                return;
            var c = _sync;
            // Off the UI thread, the action is posted with BeginInvoke. If posting throws, or no
            // usable control is bound, it runs inline on the caller's thread, which can be the
            // probe thread.
            if (c != null && c.IsHandleCreated && !c.IsDisposed && c.InvokeRequired)
            {
                try { c.BeginInvoke(action); } catch { action(); }
                return;
            }
            action();
        }

        private static void RaiseChanged()
        {
            RunOnUi(() =>
            {
                var h = Changed;
                if (h != null)
                    h(null, EventArgs.Empty);
            });
        }
    }

    public enum ScannerPresenceState
    {
        Unknown,
        Checking,
        Connected,
        NotFound,
        NeedsUserRetry
    }
}
