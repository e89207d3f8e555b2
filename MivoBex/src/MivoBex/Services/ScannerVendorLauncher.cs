/*
 * Opens the scanner driver's own settings dialog for a named scanner or the currently active one.
 * It refuses unless ScannerPresence reports a connection, then takes the owner window handle.
 * ScanService.OpenDriverSettingsUi runs on a dedicated STA background thread while the caller
 * blocks on a ManualResetEventSlim for up to 12 seconds. The outcome comes back as a LaunchResult
 * with a user-facing message and, on success, a Path of the form TWAIN:<name>.
 */
using System.Threading;
using ConnectScanner;
using MivoBex.Classes;

namespace MivoBex.Services
{
    public static class ScannerVendorLauncher
    {
        public sealed class LaunchResult
        {
            public bool Ok { get; set; }
            public string Message { get; set; }
            public string Path { get; set; }
        }

        public static LaunchResult OpenForScanner(string scannerName, System.Windows.Forms.IWin32Window owner = null)
        {
            if (!ScannerPresence.IsConnected)
            {
                return new LaunchResult
                {
                    Ok = false,
                    Message = "اسکنر متصل نیست." + Environment.NewLine +
                              "ابتدا اسکنر را روشن/وصل کنید، سپس دوباره «تنظیمات درایور اسکنر» را بزنید."
                };
            }

            string name = scannerName;
            // An empty or whitespace argument falls back to the scanner currently detected as
            // active.
            if (string.IsNullOrWhiteSpace(name))
                name = ScannerPresence.ActiveName;
            if (string.IsNullOrWhiteSpace(name))
            {
                return new LaunchResult
                {
                    Ok = false,
                    Message = "نام اسکنر مشخص نیست. یک اسکنر از لیست انتخاب کنید."
                };
            }

            // If the handle lookup fails, hwnd stays zero and the dialog opens without an owner.
            IntPtr hwnd = IntPtr.Zero;
            try
            {
                if (owner != null)
                    hwnd = owner.Handle;
                else if (System.Windows.Forms.Form.ActiveForm != null)
                    hwnd = System.Windows.Forms.Form.ActiveForm.Handle;
            }
            catch { }

            // Written by the worker thread and read only after done has been signalled, which
            // happens in the worker's finally block.
            bool ok = false;
            string err = null;

            var done = new ManualResetEventSlim(false);
            Thread thread = new Thread(() =>
            {
                ConnectScanner.ScanService svc = null;
                try
                {
                    svc = new ConnectScanner.ScanService();
                    svc.Log = _ => { };
                    ok = svc.OpenDriverSettingsUi(name, hwnd, 2, 5000);
                    if (!ok)
                        err = "UI درایور باز نشد (timeout یا رد توسط درایور).";
                }
                catch (Exception ex)
                {
                    ok = false;
                    err = ex.Message;
                }
                finally
                {
                    try { svc?.Dispose(); } catch { }
                    // Setting the event in finally releases the waiting caller whether the driver
                    // call returned, failed or threw.
                    try { done.Set(); } catch { }
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Name = "TwainDriverUi";
            thread.Start();

            // On timeout, an interrupt is requested and failure is returned without waiting
            // further. The background thread cannot keep the process alive.
            if (!done.Wait(12000))
            {
                try { thread.Interrupt(); } catch { }
                return new LaunchResult
                {
                    Ok = false,
                    Message = "باز کردن تنظیمات درایور بیش از حد طول کشید و متوقف شد." + Environment.NewLine +
                              "اسکنر را یک‌بار قطع/وصل کنید یا برنامهٔ دیگری که اسکنر را قفل کرده ببندید."
                };
            }

            if (ok)
            {
                return new LaunchResult
                {
                    Ok = true,
                    Path = "TWAIN:" + name,
                    Message = "پنجره تنظیمات درایور باز شد: " + name + Environment.NewLine +
                              "DPI، رنگ، روشنایی و ADF را تنظیم و OK بزنید."
                };
            }

            return new LaunchResult
            {
                Ok = false,
                Message = err ?? "باز کردن UI درایور ناموفق بود."
            };
        }
    }
}
