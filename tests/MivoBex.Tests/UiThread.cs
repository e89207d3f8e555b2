using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace MivoBex.Tests
{
    /// <summary>
    /// Runs a UI job on its own thread with a Windows Forms message loop, as the program runs its pages.
    /// Modal dialogs that open meanwhile are handed to <c>dialog</c> or closed, and counted in <see cref="Dialogs"/>.
    /// </summary>
    public static class UiThread
    {
        public static readonly List<string> Dialogs = new List<string>();

        private static Form _root;
        private static Func<Form, bool> _dialog;

        /// <summary>One UI thread for all the tests (Mono's Windows Forms keeps to the thread that started it).</summary>
        private static void EnsureLoop()
        {
            // The loop starts once and later calls reuse it.
            if (_root != null) return;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                _root = new Form();
                // Reading Handle creates the window on this thread, so BeginInvoke on _root runs
                // jobs here.
                _ = _root.Handle;
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (s, e) =>
                {
                    // ToList takes a snapshot because closing a form changes OpenForms during the
                    // loop.
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        Dialogs.Add(f.GetType().Name);
                        // A dialog the callback does not report as handled is closed, so a job
                        // waiting in ShowDialog goes on.
                        if (_dialog == null || !_dialog(f)) f.Close();
                    }
                };
                timer.Start();
                // Set before Application.Run: a BeginInvoke queued meanwhile runs as soon as the
                // loop pumps.
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }

        public static void Run(Func<Form, Task> job, Func<Form, bool> dialog = null, int seconds = 90)
        {
            EnsureLoop();
            Dialogs.Clear();
            _dialog = dialog;
            var done = new TaskCompletionSource<bool>();
            // The async lambda cannot throw to the caller, so every outcome goes through done.
            _root.BeginInvoke(new Action(async () =>
            {
                var host = new Form { Width = 1100, Height = 700 };
                host.Show();
                try { await job(host); done.SetResult(true); }
                catch (Exception ex) { done.SetException(ex); }
                finally { host.Close(); }
            }));
            Assert.True(((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(seconds * 1000), "the UI job did not finish");
            // Rethrows the job's own exception with its stack instead of an AggregateException.
            if (done.Task.IsFaulted) ExceptionDispatchInfo.Capture(done.Task.Exception.InnerException).Throw();
        }

        /// <summary>Calls a page's own (private) handler, awaiting it when it returns a task.</summary>
        public static async Task Call(object target, string method, params object[] args)
        {
            object result = target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(target, args);
            if (result is Task task) await task;
        }

        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        /// <summary>Pumps messages until the condition holds.</summary>
        public static async Task Until(Func<bool> done, int seconds = 60)
        {
            // Polls every 100 ms, at most seconds × 10 times; each await lets the UI loop pump
            // messages.
            for (int i = 0; i < seconds * 10 && !done(); i++) await Task.Delay(100);
            Assert.True(done());
        }
    }
}
