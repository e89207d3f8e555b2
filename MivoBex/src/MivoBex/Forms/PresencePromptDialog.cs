/*
 * Modal question whose three buttons report the answer through DialogResult: OK means present, Yes
 * means absent and Cancel aborts. Enter picks present and Escape cancels, because the form's
 * accept and cancel buttons point to those.
 */
namespace MivoBex.Forms
{
    /// <summary>پرسش وضعیت برگه‌های این نوبت: حاضر (OK)، غایب (Yes) یا انصراف.</summary>
    public class PresencePromptDialog : Form
    {
        public PresencePromptDialog()
        {
            Text = "وضعیت داوطلبان";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(380, 130);
            Font = new Font("Tahoma", 9f);

            var lbl = new Label
            {
                Text = "پاسخنامه‌هایی که قرائت می‌شوند مربوط به داوطلبان حاضر است یا غایب؟",
                Dock = DockStyle.Top,
                Height = 60,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Tahoma", 10f, FontStyle.Bold)
            };
            var btnPresent = new Button { Text = "حاضر", DialogResult = DialogResult.OK, Bounds = new Rectangle(20, 75, 105, 34) };
            // Absent is reported as DialogResult.Yes, so callers must compare against Yes rather
            // than a custom value.
            var btnAbsent = new Button { Text = "غایب", DialogResult = DialogResult.Yes, Bounds = new Rectangle(137, 75, 105, 34) };
            var btnCancel = new Button { Text = "انصراف", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(254, 75, 105, 34) };
            Controls.AddRange(new Control[] { lbl, btnPresent, btnAbsent, btnCancel });
            AcceptButton = btnPresent;
            CancelButton = btnCancel;
        }
    }
}
