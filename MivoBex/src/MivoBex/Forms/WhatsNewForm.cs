/*
 * Decides once per version whether to show the release-notes dialog, and builds its text.
 * ShowIfNeeded compares the stored last-shown version with AppVersion.Current. If they differ, it
 * asks ReleaseNotes for the notes since that stored version. If there are notes, it shows the form
 * modally; it then records the current version either way. ApplyNotes fills the title, subtitle
 * and read-only text box, and ToPersianDigits renders every version string with Persian digits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using MivoBex.Classes;

namespace MivoBex.Forms
{
    /// <summary>
    /// فرم نمایش تغییرات نسخه جدید.
    /// </summary>
    public partial class WhatsNewForm : Form
    {
        private Panel pnlFrame;
        private Label lblTitle;
        private Label lblSubtitle;
        private TextBox txtNotes;
        private Button btnOk;

        public WhatsNewForm()
        {
            InitializeComponent();
        }

        public WhatsNewForm(IList<ReleaseNote> notes)
            : this()
        {
            ApplyNotes(notes);
        }

        private void ApplyNotes(IList<ReleaseNote> notes)
        {
            string current = ToPersianDigits(AppVersion.Current);
            Text = "تازه‌های نسخه " + current;
            lblTitle.Text = "تازه‌های نسخه " + current;

            if (notes == null || notes.Count == 0)
            {
                lblSubtitle.Text = "نسخه جدید نصب شد.";
                txtNotes.Text = "تغییر ثبت‌شده‌ای برای نمایش نیست.";
                return;
            }

            // The subtitle's "compared with" version comes from the last element of the list. An
            // empty or null value selects the wording without a version.
            string from = notes[notes.Count - 1].PreviousVersion;
            lblSubtitle.Text = string.IsNullOrEmpty(from)
                ? "در این نسخه این موارد اصلاح شده است:"
                : "نسبت به نسخه " + ToPersianDigits(from) + " این موارد اصلاح شده است:";

            StringBuilder sb = new StringBuilder();
            foreach (ReleaseNote note in notes)
            {
                // Per-version headings appear only when notes span several versions. A single note
                // lists its items directly.
                if (notes.Count > 1)
                {
                    sb.AppendLine("نسخه " + ToPersianDigits(note.Version));
                }

                if (note.Items != null)
                {
                    foreach (string item in note.Items)
                    {
                        sb.AppendLine("• " + item);
                        sb.AppendLine();
                    }
                }
            }

            // Each item is followed by a blank line, so Trim drops the trailing one. For example,
            // one item "x" builds "• x\r\n\r\n" and ends as "• x".
            txtNotes.Text = sb.ToString().Trim();
            // Putting the caret at the start with no selection keeps the text unhighlighted.
            txtNotes.SelectionStart = 0;
            txtNotes.SelectionLength = 0;
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// در صورت لزوم فرم تازه‌های نسخه را نمایش می‌دهد و یادآوری را ثبت می‌کند.
        /// </summary>
        public static void ShowIfNeeded(IWin32Window owner)
        {
            string current = AppVersion.Current;
            if (AppVersion.AreEqual(UiStateStore.LastShownWhatsNewVersion, current))
            {
                return;
            }

            List<ReleaseNote> notes = ReleaseNotes.Since(UiStateStore.LastShownWhatsNewVersion);
            if (notes.Count == 0)
            {
                // With nothing to show, the version is still recorded so later launches skip the
                // lookup.
                UiStateStore.RememberWhatsNew(current);
                return;
            }

            using (WhatsNewForm form = new WhatsNewForm(notes))
            {
                if (owner != null)
                {
                    form.ShowDialog(owner);
                }
                else
                {
                    form.ShowDialog();
                }
            }

            // The version is recorded only after the dialog closes, so it is marked as shown only
            // once the dialog has actually been displayed.
            UiStateStore.RememberWhatsNew(current);
        }

        private static string ToPersianDigits(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // Null and empty strings are returned unchanged.
                return value;
            }

            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] >= '0' && chars[i] <= '9')
                {
                    // ASCII digits map onto U+06F0 to U+06F9 by offset. For example, '3' becomes
                    // 0x06F0 + 3 = U+06F3; other characters such as '.' stay as they are.
                    chars[i] = (char)(0x06F0 + (chars[i] - '0'));
                }
            }

            return new string(chars);
        }
    }
}
