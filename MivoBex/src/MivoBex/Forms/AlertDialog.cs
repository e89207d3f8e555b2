/*
 * Shows right-to-left information message boxes with a single OK button, using the default title
 * when none is given. ShowAsync blocks until the box closes, then returns an already completed
 * task.
 */
using System.Threading.Tasks;

namespace MivoBex.Forms
{
    /// <summary>پیغام راست‌به‌چپ برنامه.</summary>
    public static class AlertDialog
    {
        public static void Show(string message) => Show(message, "پیام");

        public static void Show(string message, string title) =>
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);

        public static Task ShowAsync(string message)
        {
            Show(message);
            return Task.CompletedTask;
        }
    }
}
