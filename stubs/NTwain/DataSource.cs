// Stand-in for NTwain (not served by the package registry) and for a TWAIN scanner device: the scanner, an ADF fed from a folder of sheet images.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NTwain.Data;

namespace NTwain
{
    public class DataSource
    {
        private static readonly string[] SheetExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".tif" };
        private readonly TwainSession _session;
        private Run _run;

        internal DataSource(TwainSession session, string feedFolder)
        {
            _session = session;
            FeedFolder = feedFolder;
            Capabilities = new Capabilities(this);
        }

        internal string FeedFolder { get; }
        public string Name => "MivoBex Feed Scanner";
        public bool IsOpen { get; private set; }
        public Capabilities Capabilities { get; private set; }

        public ReturnCode Open()
        {
            lock (_session.Sync)
            {
                if (IsOpen || _session.State != 3) return ReturnCode.Failure;
                Capabilities = new Capabilities(this);
                IsOpen = true;
                _session.State = 4;
                return ReturnCode.Success;
            }
        }

        /// <summary>At state 5 this also ends the run in progress (no SourceDisabled then); fails at 6/7.</summary>
        public ReturnCode Close()
        {
            lock (_session.Sync)
            {
                if (!IsOpen || _session.State >= 6) return ReturnCode.Failure;
                if (_run != null) _run.Stopped = true;
                _run = null;
                IsOpen = false;
                _session.State = 3;
                return ReturnCode.Success;
            }
        }

        /// <summary>Returns at once; pages follow on the scanner's own thread. With the UI there is no driver dialog: it "closes" without pages.</summary>
        public ReturnCode Enable(SourceEnableMode mode, bool showUI, IntPtr windowHandle)
        {
            Run run;
            lock (_session.Sync)
            {
                if (!IsOpen || _session.State != 4) return ReturnCode.Failure;
                _session.State = 5;
                run = _run = new Run();
            }
            // The windowHandle argument is ignored in this stub, whereas a real source uses it as
            // the parent window of its dialog.
            bool ui = showUI || mode == SourceEnableMode.ShowUI;
            new Thread(() => Feed(run, ui)) { IsBackground = true, Name = "NTwain stand-in feeder" }.Start();
            return ReturnCode.Success;
        }

        internal string NextSheet()
        {
            if (!Directory.Exists(FeedFolder)) return null;
            return Directory.GetFiles(FeedFolder)
                .Where(f => SheetExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }

        private void Feed(Run run, bool ui)
        {
            try
            {
                if (ui)
                    Thread.Sleep(300);
                else
                    FeedSheets(run);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("NTwain stand-in: feed stopped: " + ex.Message);
            }

            lock (_session.Sync)
            {
                if (run.Stopped) return;
                _run = null;
                _session.State = 4;
            }
            _session.OnSourceDisabled();
        }

        private void FeedSheets(Run run)
        {
            bool feeder = Capabilities.CapFeederEnabled.GetCurrent() == BoolType.True;
            int max = Capabilities.CapXferCount.GetCurrent();
            for (int sent = 0; (max <= 0 || sent < max) && (feeder || sent < 1); sent++)
            {
                string sheet;
                lock (_session.Sync)
                {
                    if (run.Stopped || (sheet = NextSheet()) == null) return;
                    _session.State = 6;
                }

                var ready = new TransferReadyEventArgs();
                _session.OnTransferReady(ready);
                if (ready.CancelAll) return;

                _session.State = 7;
                // Each page is the sheet file's bytes, unchanged, so resolution, pixel type and
                // the other image settings never alter the image, unlike a real scanner.
                _session.OnDataTransferred(new DataTransferredEventArgs(File.ReadAllBytes(sheet)));

                string fed = Directory.CreateDirectory(Path.Combine(FeedFolder, "fed")).FullName;
                string target = Path.Combine(fed, Path.GetFileName(sheet));
                if (File.Exists(target))
                    target = Path.Combine(fed, Path.GetFileNameWithoutExtension(sheet) + "_" + DateTime.Now.Ticks + Path.GetExtension(sheet));
                File.Move(sheet, target);
                _session.State = 5;
            }
        }

        private sealed class Run
        {
            public volatile bool Stopped;
        }
    }
}
