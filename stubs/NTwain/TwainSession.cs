// Stand-in for NTwain (not served by the package registry) and for a TWAIN scanner device: the session (the data source manager).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using NTwain.Data;

namespace NTwain
{
    public enum SourceEnableMode { NoUI, ShowUI }

    public class TransferReadyEventArgs : EventArgs
    {
        internal TransferReadyEventArgs() { }
        public bool CancelAll { get; set; }
    }

    public class DataTransferredEventArgs : EventArgs
    {
        private readonly byte[] _data;
        internal DataTransferredEventArgs(byte[] data) { _data = data; }

        /// <summary>The scanned page as a new Bitmap each call; the caller disposes it.</summary>
        public Image GetNativeImage() => Image.FromStream(new MemoryStream(_data));
    }

    /// <summary>TWAIN states: 2 DSM loaded, 3 DSM open, 4 source open, 5 source enabled, 6 transfer ready, 7 transferring.</summary>
    public class TwainSession
    {
        public const string FeedVariable = "MIVOBEX_SCANNER_FEED";

        internal readonly object Sync = new object();
        private volatile int _state = 2;
        private DataSource _source;

        public TwainSession(TWIdentity appId) { }

        public int State { get => _state; internal set => _state = value; }

        public event EventHandler<TransferReadyEventArgs> TransferReady;
        public event EventHandler<DataTransferredEventArgs> DataTransferred;
        public event EventHandler SourceDisabled;

        public ReturnCode Open()
        {
            lock (Sync)
            {
                if (_state != 2) return ReturnCode.Failure;
                _state = 3;
                return ReturnCode.Success;
            }
        }

        /// <summary>Closes an open source first; fails while a page is being transferred.</summary>
        public ReturnCode Close()
        {
            lock (Sync)
            {
                if (_source != null && _source.IsOpen && _source.Close() != ReturnCode.Success) return ReturnCode.Failure;
                if (_state != 3) return ReturnCode.Failure;
                _state = 2;
                return ReturnCode.Success;
            }
        }

        /// <summary>The feed scanner, when the DSM is open and MIVOBEX_SCANNER_FEED names an existing folder.</summary>
        public IEnumerable<DataSource> GetSources()
        {
            string feed = Environment.GetEnvironmentVariable(FeedVariable);
            if (_state < 3 || string.IsNullOrWhiteSpace(feed) || !Directory.Exists(feed))
                return new DataSource[0];
            lock (Sync)
            {
                if (_source == null) _source = new DataSource(this, Path.GetFullPath(feed));
                return new[] { _source };
            }
        }

        internal void OnTransferReady(TransferReadyEventArgs e) => TransferReady?.Invoke(this, e);
        internal void OnDataTransferred(DataTransferredEventArgs e) => DataTransferred?.Invoke(this, e);
        internal void OnSourceDisabled() => SourceDisabled?.Invoke(this, EventArgs.Empty);
    }
}
