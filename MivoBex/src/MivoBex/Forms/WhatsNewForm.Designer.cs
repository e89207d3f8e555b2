namespace MivoBex.Forms
{
    partial class WhatsNewForm
    {
        private void InitializeComponent()
        {
            pnlFrame = new System.Windows.Forms.Panel();
            lblTitle = new System.Windows.Forms.Label();
            lblSubtitle = new System.Windows.Forms.Label();
            txtNotes = new System.Windows.Forms.TextBox();
            btnOk = new System.Windows.Forms.Button();
            pnlFrame.SuspendLayout();
            SuspendLayout();
            // 
            // pnlFrame
            // 
            pnlFrame.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            pnlFrame.BackColor = System.Drawing.Color.FromArgb(247, 250, 255);
            pnlFrame.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            pnlFrame.Controls.Add(btnOk);
            pnlFrame.Controls.Add(txtNotes);
            pnlFrame.Controls.Add(lblSubtitle);
            pnlFrame.Controls.Add(lblTitle);
            pnlFrame.Location = new System.Drawing.Point(16, 16);
            pnlFrame.Name = "pnlFrame";
            pnlFrame.Size = new System.Drawing.Size(552, 368);
            pnlFrame.TabIndex = 0;
            // 
            // lblTitle
            // 
            lblTitle.Dock = System.Windows.Forms.DockStyle.Top;
            lblTitle.Font = new System.Drawing.Font("Tahoma", 16F, System.Drawing.FontStyle.Bold);
            lblTitle.ForeColor = System.Drawing.Color.FromArgb(21, 87, 162);
            lblTitle.Location = new System.Drawing.Point(0, 0);
            lblTitle.Name = "lblTitle";
            lblTitle.Padding = new System.Windows.Forms.Padding(12, 12, 12, 0);
            lblTitle.Size = new System.Drawing.Size(550, 46);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "تازه‌های این نسخه";
            lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblSubtitle
            // 
            lblSubtitle.Dock = System.Windows.Forms.DockStyle.Top;
            lblSubtitle.Font = new System.Drawing.Font("Tahoma", 9.5F);
            lblSubtitle.ForeColor = System.Drawing.Color.FromArgb(73, 80, 87);
            lblSubtitle.Location = new System.Drawing.Point(0, 46);
            lblSubtitle.Name = "lblSubtitle";
            lblSubtitle.Padding = new System.Windows.Forms.Padding(16, 0, 16, 8);
            lblSubtitle.Size = new System.Drawing.Size(550, 36);
            lblSubtitle.TabIndex = 1;
            lblSubtitle.Text = "نسبت به نسخه قبل این موارد اصلاح شده است:";
            lblSubtitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // txtNotes
            // 
            txtNotes.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            txtNotes.BackColor = System.Drawing.Color.White;
            txtNotes.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            txtNotes.Font = new System.Drawing.Font("Tahoma", 10.5F);
            txtNotes.ForeColor = System.Drawing.Color.FromArgb(33, 37, 41);
            txtNotes.Location = new System.Drawing.Point(16, 90);
            txtNotes.Multiline = true;
            txtNotes.Name = "txtNotes";
            txtNotes.ReadOnly = true;
            txtNotes.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            txtNotes.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            txtNotes.Size = new System.Drawing.Size(518, 210);
            txtNotes.TabIndex = 2;
            txtNotes.TabStop = false;
            // 
            // btnOk
            // 
            btnOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            btnOk.BackColor = System.Drawing.Color.FromArgb(21, 87, 162);
            btnOk.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(13, 71, 138);
            btnOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnOk.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);
            btnOk.ForeColor = System.Drawing.Color.White;
            btnOk.Location = new System.Drawing.Point(186, 312);
            btnOk.Name = "btnOk";
            btnOk.Size = new System.Drawing.Size(178, 40);
            btnOk.TabIndex = 3;
            btnOk.Text = "متوجه شدم";
            btnOk.UseVisualStyleBackColor = false;
            btnOk.Click += BtnOk_Click;
            // 
            // WhatsNewForm
            // 
            AcceptButton = btnOk;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            BackColor = System.Drawing.Color.FromArgb(236, 242, 250);
            ClientSize = new System.Drawing.Size(584, 400);
            Controls.Add(pnlFrame);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(520, 360);
            Name = "WhatsNewForm";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "تازه‌های نسخه";
            pnlFrame.ResumeLayout(false);
            pnlFrame.PerformLayout();
            ResumeLayout(false);
        }
    }
}
