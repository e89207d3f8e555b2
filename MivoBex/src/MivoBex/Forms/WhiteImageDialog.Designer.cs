namespace MivoBex.Forms
{
    partial class WhiteImageDialog
    {
        private void InitializeComponent()
        {
            this.Text = "⚠️ تصویر سفید (بدون بارکد)";
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None; this.ClientSize = new System.Drawing.Size(666, 468);
            this.MinimumSize = new System.Drawing.Size(576, 414);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = System.Drawing.Color.FromArgb(255, 248, 225);

            var mainLayout = new System.Windows.Forms.TableLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new System.Windows.Forms.Padding(9)
            };
            mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 72));
            mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 60));
            mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 90));
            mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 72));

            lblMessage = new System.Windows.Forms.Label
            {
                Text = "⚠️ تصویر اسکن شده سفید است! بارکد خوانده نشد.",
                Font = new System.Drawing.Font("Tahoma", 11.5f, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(220, 53, 69),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Dock = System.Windows.Forms.DockStyle.Fill
            };
            mainLayout.Controls.Add(lblMessage, 0, 0);

            var picPanel = new System.Windows.Forms.Panel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
                BackColor = System.Drawing.Color.White
            };
            picImage = new System.Windows.Forms.PictureBox
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom,
                BackColor = System.Drawing.Color.White
            };
            picPanel.Controls.Add(picImage);
            mainLayout.Controls.Add(picPanel, 0, 1);

            var manualPanel = new System.Windows.Forms.TableLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                Padding = new System.Windows.Forms.Padding(9)
            };
            manualPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            manualPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
            manualPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));

            lblInstruction = new System.Windows.Forms.Label
            {
                Text = "تصویر سفید است و بارکد خوانده نشد.\nلطفاً شماره داوطلب را به صورت دستی وارد کنید:",
                Font = new System.Drawing.Font("Tahoma", 9f),
                ForeColor = System.Drawing.Color.FromArgb(64, 64, 64),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Dock = System.Windows.Forms.DockStyle.Fill
            };
            manualPanel.Controls.Add(lblInstruction, 0, 0);
            manualPanel.SetColumnSpan(lblInstruction, 3);

            var lblDavNumber = new System.Windows.Forms.Label
            {
                Text = "شماره داوطلب:",
                Font = new System.Drawing.Font("Tahoma", 9f, System.Drawing.FontStyle.Bold),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Dock = System.Windows.Forms.DockStyle.Fill,
                Width = 90
            };
            manualPanel.Controls.Add(lblDavNumber, 0, 1);

            txtManualBarcode = new System.Windows.Forms.TextBox
            {
                Font = new System.Drawing.Font("Tahoma", 11f),
                Dock = System.Windows.Forms.DockStyle.Fill,
                MaxLength = 10
            };
            txtManualBarcode.KeyPress += (s, e) =>
            {
                if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
                    e.Handled = true;
            };
            manualPanel.Controls.Add(txtManualBarcode, 1, 1);
            mainLayout.Controls.Add(manualPanel, 0, 2);

            var buttonsPanel = new System.Windows.Forms.FlowLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
                Padding = new System.Windows.Forms.Padding(9)
            };

            btnConfirm = new System.Windows.Forms.Button
            {
                Text = "✓ تأیید و ادامه",
                Size = new System.Drawing.Size(117, 40),
                Font = new System.Drawing.Font("Tahoma", 9f, System.Drawing.FontStyle.Bold),
                BackColor = System.Drawing.Color.FromArgb(40, 167, 69),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            btnConfirm.Click += BtnConfirm_Click;

            btnSkip = new System.Windows.Forms.Button
            {
                Text = "⏭ رد کردن (بعداً تصحیح)",
                Size = new System.Drawing.Size(135, 40),
                Font = new System.Drawing.Font("Tahoma", 9f, System.Drawing.FontStyle.Bold),
                BackColor = System.Drawing.Color.FromArgb(255, 193, 7),
                ForeColor = System.Drawing.Color.Black,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            btnSkip.Click += BtnSkip_Click;

            btnStop = new System.Windows.Forms.Button
            {
                Text = "✗ توقف اسکن",
                Size = new System.Drawing.Size(108, 40),
                Font = new System.Drawing.Font("Tahoma", 9f, System.Drawing.FontStyle.Bold),
                BackColor = System.Drawing.Color.FromArgb(108, 117, 125),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            btnStop.Click += BtnStop_Click;

            buttonsPanel.Controls.Add(btnStop);
            buttonsPanel.Controls.Add(btnSkip);
            buttonsPanel.Controls.Add(btnConfirm);
            mainLayout.Controls.Add(buttonsPanel, 0, 3);

            this.Controls.Add(mainLayout);
            this.AcceptButton = btnConfirm;
        }
    }
}
