/*
 * A scanner settings dialog. The constructor loads the saved configuration into the controls and
 * then fills the scanner list from a scan service. Save copies every control back into the same
 * configuration object and persists it. Lookups, saves and errors are written with a timestamp to
 * a read-only log box. The service is cleaned up when the form closes.
 */
using Config;
using ConnectScanner;

namespace MivoBex.Forms
{
    public class TwainSettingsForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor and changed in place by BtnSave_Click, so fields that no
        /// control changes keep their loaded values.
        /// </summary>
        private ScanConfig _config = null!;
        private ScanService _scanService = null!;

        private ComboBox cmbScanners = null!;
        private Button btnRefresh = null!;
        private NumericUpDown numResolution = null!;
        private ComboBox cmbColorMode = null!;
        private TextBox txtOutputPath = null!;
        private Button btnBrowse = null!;
        private CheckBox chkUseADF = null!;
        private CheckBox chkDuplex = null!;
        private TextBox txtFileNameRule = null!;
        private NumericUpDown numCounterPadding = null!;
        private Button btnSave = null!;
        private Button btnCancel = null!;
        private RichTextBox txtLog = null!;

        private GroupBox grpScanner = null!, grpScanSettings = null!, grpFileSettings = null!, grpLog = null!;

        public TwainSettingsForm()
        {
            InitializeComponent();

            // In the designer this returns before the config and service are created, so both
            // fields stay null; the ?. in OnFormClosed allows for that.
            if (Utilities.DesignerGuard.IsDesignTime) { return; }

            _config = ConfigService.Load();
            _scanService = new ScanService();
            _scanService.Log += LogMessage;
            // LoadConfig runs first so that _config.ScannerName is available when LoadScanners
            // picks which listed scanner to select.
            LoadConfig();
            LoadScanners();
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            LoadScanners();
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderDialog.Description = "Select output folder for scanned images";
            folderDialog.SelectedPath = txtOutputPath.Text;
            if (folderDialog.ShowDialog() == DialogResult.OK)
            {
                txtOutputPath.Text = folderDialog.SelectedPath;
                LogMessage($"Output path changed to: {folderDialog.SelectedPath}");
            }
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // With no scanner selected, the previously saved name is kept rather than cleared.
            _config.ScannerName = cmbScanners.SelectedItem?.ToString() ?? _config.ScannerName;
            _config.Resolution = (int)numResolution.Value;

            // The display text "Black & White" is stored as "BlackWhite". Any other text, such as
            // an empty selection, leaves ColorMode unchanged.
            switch (cmbColorMode.Text)
            {
                case "Color":
                    _config.ColorMode = "Color";
                    break;
                case "Gray":
                    _config.ColorMode = "Gray";
                    break;
                case "Black & White":
                    _config.ColorMode = "BlackWhite";
                    break;
            }

            _config.OutputPath = txtOutputPath.Text;
            _config.UseADF = chkUseADF.Checked;
            _config.Duplex = chkDuplex.Checked;
            _config.FileNameRule = txtFileNameRule.Text;
            _config.CounterPadding = (int)numCounterPadding.Value;

            ConfigService.Save(_config);

            LogMessage("Settings saved successfully!");
            MessageBox.Show("Scanner settings saved successfully!", "Success",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void LoadConfig()
        {
            cmbScanners.Text = _config.ScannerName;
            // Stored values must fall within the control ranges (75–1200 here, 1–10 for padding);
            // NumericUpDown throws ArgumentOutOfRangeException otherwise.
            numResolution.Value = _config.Resolution;

            // This reverses the mapping in BtnSave_Click. An unrecognised mode leaves the combo
            // box with no selection.
            switch (_config.ColorMode)
            {
                case "Color":
                    cmbColorMode.Text = "Color";
                    break;
                case "Gray":
                    cmbColorMode.Text = "Gray";
                    break;
                case "BlackWhite":
                    cmbColorMode.Text = "Black & White";
                    break;
            }

            txtOutputPath.Text = _config.OutputPath;
            chkUseADF.Checked = _config.UseADF;
            chkDuplex.Checked = _config.Duplex;
            txtFileNameRule.Text = _config.FileNameRule;
            numCounterPadding.Value = _config.CounterPadding;
        }

        private void LoadScanners()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                LogMessage("Searching for scanners...");
                // Any exception from the lookup is logged in the catch below, and the finally
                // block always restores the cursor.
                var scanners = _scanService.GetScannerNames();
                cmbScanners.Items.Clear();
                foreach (var scanner in scanners)
                {
                    cmbScanners.Items.Add(scanner);
                }
                // A saved name takes precedence. The first scanner is auto-selected only when no
                // name is saved.
                if (cmbScanners.Items.Count > 0 && !string.IsNullOrEmpty(_config.ScannerName))
                {
                    cmbScanners.SelectedItem = _config.ScannerName;
                }
                else if (cmbScanners.Items.Count > 0)
                {
                    cmbScanners.SelectedIndex = 0;
                }

                LogMessage($"Found {cmbScanners.Items.Count} scanner(s)");

                if (cmbScanners.Items.Count == 0)
                {
                    LogMessage("Warning: No scanners found! Please check scanner connection.");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error: {ex.Message}");
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void LogMessage(string msg)
        {
            // Called from a thread that does not own txtLog, the append is marshalled onto the
            // owning thread. Both branches write the same "HH:mm:ss - message" line and scroll to
            // it.
            if (txtLog.InvokeRequired)
            {
                txtLog.Invoke(new Action(() =>
                {
                    txtLog.AppendText($"{DateTime.Now:HH:mm:ss} - {msg}\n");
                    txtLog.ScrollToCaret();
                }));
            }
            else
            {
                txtLog.AppendText($"{DateTime.Now:HH:mm:ss} - {msg}\n");
                txtLog.ScrollToCaret();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The null-conditional covers the design-time path, where no service was created.
            _scanService?.Cleanup();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Controls are built in code. top accumulates each group's height plus a gap: 14, then
        /// 118, 248 and 365 for the groups, and 513 for the buttons. The button pair is 99+18+99 =
        /// 216 px wide and is centred on the form's outer Width.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "تنظیمات اسکنر TWAIN";
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(522, 594);
            MinimumSize = new Size(477, 540);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(247, 247, 255);
            RightToLeft = RightToLeft.No;
            Font = new Font("Tahoma", 8F);

            int top = 14;
            int groupWidth = 477; int x = 18; int colLabel = 14; int colField = 135; int fieldW = 99; int innerW = 288;

            grpScanner = new GroupBox { Text = "Scanner Settings", Location = new Point(x, top), Size = new Size(groupWidth, 100), Font = new Font("Tahoma", 8F, FontStyle.Bold), RightToLeft = RightToLeft.No };
            var lblScanner = new Label { Text = "Scanner:", Location = new Point(colLabel, 28), Size = new Size(fieldW, 25), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Tahoma", 8F) };
            cmbScanners = new ComboBox { Location = new Point(colField, 25), Size = new Size(innerW - 50, 27), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Tahoma", 8F) };
            btnRefresh = new Button { Text = "Refresh", Location = new Point(colField + innerW - 45, 25), Size = new Size(36, 24), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(240, 240, 240), Font = new Font("Tahoma", 7F) };
            btnRefresh.Click += BtnRefresh_Click;
            var lblRes = new Label { Text = "Resolution (DPI):", Location = new Point(colLabel, 65), Size = new Size(fieldW, 25), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Tahoma", 8F) };
            numResolution = new NumericUpDown { Location = new Point(colField, 62), Size = new Size(108, 24), Minimum = 75, Maximum = 1200, Value = 150, Increment = 25, Font = new Font("Tahoma", 8F) };
            grpScanner.Controls.AddRange(new Control[] { lblScanner, cmbScanners, btnRefresh, lblRes, numResolution });
            top += 104;

            grpScanSettings = new GroupBox { Text = "Scan Settings", Location = new Point(x, top), Size = new Size(groupWidth, 130), Font = new Font("Tahoma", 8F, FontStyle.Bold), RightToLeft = RightToLeft.No };
            var lblColor = new Label { Text = "Color Mode:", Location = new Point(colLabel, 28), Size = new Size(fieldW, 25), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Tahoma", 8F) };
            cmbColorMode = new ComboBox { Location = new Point(colField, 25), Size = new Size(135, 24), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Tahoma", 8F) };
            cmbColorMode.Items.AddRange(new string[] { "Color", "Gray", "Black & White" });
            chkUseADF = new CheckBox { Text = "Use Automatic Document Feeder (ADF)", Location = new Point(colField, 58), Size = new Size(234, 22), Font = new Font("Tahoma", 8F), TextAlign = ContentAlignment.MiddleLeft };
            chkDuplex = new CheckBox { Text = "Duplex (Two-sided) Scan", Location = new Point(colField + 270, 58), Size = new Size(162, 22), Font = new Font("Tahoma", 8F), TextAlign = ContentAlignment.MiddleLeft };
            var lblOut = new Label { Text = "Output Path:", Location = new Point(colLabel, 92), Size = new Size(fieldW, 25), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Tahoma", 8F) };
            txtOutputPath = new TextBox { Location = new Point(colField, 90), Size = new Size(innerW - 45, 27), Font = new Font("Tahoma", 8F) };
            btnBrowse = new Button { Text = "Browse...", Location = new Point(colField + innerW - 40, 90), Size = new Size(36, 24), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(240, 240, 240), Font = new Font("Tahoma", 7F) };
            btnBrowse.Click += BtnBrowse_Click;
            grpScanSettings.Controls.AddRange(new Control[] { lblColor, cmbColorMode, chkUseADF, chkDuplex, lblOut, txtOutputPath, btnBrowse });
            top += 130;

            grpFileSettings = new GroupBox { Text = "File Naming Settings", Location = new Point(x, top), Size = new Size(groupWidth, 115), Font = new Font("Tahoma", 8F, FontStyle.Bold), RightToLeft = RightToLeft.No };
            var lblRule = new Label { Text = "File Name Pattern:", Location = new Point(colLabel, 28), Size = new Size(fieldW, 25), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Tahoma", 8F) };
            txtFileNameRule = new TextBox { Location = new Point(colField, 25), Size = new Size(innerW, 27), Font = new Font("Tahoma", 8F), BackColor = Color.FromArgb(255, 255, 220) };
            var lblHint = new Label { Text = "Variables: {Date}  {Time}  {Counter}  {Page}  {Scanner}  {Resolution}", Location = new Point(colField, 55), Size = new Size(innerW, 22), Font = new Font("Tahoma", 7F), ForeColor = Color.Gray, TextAlign = ContentAlignment.MiddleLeft };
            var lblPad = new Label { Text = "Counter Padding (digits):", Location = new Point(colLabel, 82), Size = new Size(fieldW + 20, 25), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Tahoma", 8F) };
            numCounterPadding = new NumericUpDown { Location = new Point(colField, 80), Size = new Size(72, 24), Minimum = 1, Maximum = 10, Value = 4, Font = new Font("Tahoma", 8F) };
            grpFileSettings.Controls.AddRange(new Control[] { lblRule, txtFileNameRule, lblHint, lblPad, numCounterPadding });
            top += 117;

            grpLog = new GroupBox { Text = "Operation Log", Location = new Point(x, top), Size = new Size(groupWidth, 150), Font = new Font("Tahoma", 8F, FontStyle.Bold), RightToLeft = RightToLeft.No };
            txtLog = new RichTextBox { Location = new Point(9, 20), Size = new Size(grpLog.Width - 20, 88), BackColor = Color.Black, ForeColor = Color.LightGreen, Font = new Font("Consolas", 7F), ReadOnly = true, BorderStyle = BorderStyle.FixedSingle };
            grpLog.Controls.Add(txtLog);
            top += 148;

            int btnW = 99; int btnH = 34; int btnGap = 18;
            int totalBtnW = btnW * 2 + btnGap;
            int btnStartX = (Width - totalBtnW) / 2;

            btnSave = new Button { Text = "Save Settings", Location = new Point(btnStartX, top), Size = new Size(btnW, btnH), Font = new Font("Tahoma", 9F, FontStyle.Bold), BackColor = Color.FromArgb(40, 167, 69), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnSave.Click += BtnSave_Click;
            btnCancel = new Button { Text = "Cancel", Location = new Point(btnStartX + btnW + btnGap, top), Size = new Size(btnW, btnH), Font = new Font("Tahoma", 9F, FontStyle.Bold), BackColor = Color.FromArgb(108, 117, 125), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnCancel.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { grpScanner, grpScanSettings, grpFileSettings, grpLog, btnSave, btnCancel });
        }
    }
}
