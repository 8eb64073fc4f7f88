using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using FormulaTracerVSTO.Licensing;

namespace FormulaTracerVSTO.UI
{
    public class LicenseDialog : Form
    {
        private readonly LicenseMode _startupMode;
        public bool ActivationOrTrialSuccess { get; private set; }

        // Product purchase URL used by "Buy License" button
        private const string PurchaseUrl = "https://store.example/l/exceltracex_pro";

        private Panel panelHeader;
        private Label lblTitle;
        private Label lblSubtitle;
        private GroupBox grpStatus;
        private Label lblStatus;
        private Label lblMode;
        private GroupBox grpLicense;
        private Label lblKeyCaption;
        private TextBox txtLicense;
        private Button btnActivate;
        private Button btnTrial;
        private Button btnBuy;
        private Button btnClose;

        public LicenseDialog(LicenseMode startupMode)
        {
            _startupMode = startupMode;
            InitializeComponent();
        }

        private void LicenseDialog_Load(object sender, EventArgs e)
        {
            var ctx = LicenseManager.CurrentContext;

            switch (_startupMode)
            {
                case LicenseMode.None:
                    lblStatus.Text = "Please enter your license key or start your 30-day free trial.";
                    btnTrial.Enabled = true;
                    break;
                case LicenseMode.TrialActive:
                    lblStatus.Text = $"Trial is active. Days left: {ctx.TrialDaysLeft}. " +
                                     "You can purchase a license at any time.";
                    btnTrial.Enabled = false;
                    break;
                case LicenseMode.TrialExpired:
                    lblStatus.Text = "Your trial has expired. A valid license is required to continue.";
                    btnTrial.Enabled = false;
                    break;
                case LicenseMode.TrialLocked:
                    lblStatus.Text = "Trial information is invalid or has been tampered with. A valid license is required.";
                    btnTrial.Enabled = false;
                    break;
                case LicenseMode.Full:
                    lblStatus.Text = "You are using a valid ExcelTraceX license.";
                    btnTrial.Enabled = false;
                    break;
            }

            lblMode.Text = $"Current status: {_startupMode}";

            // Buy button is always visible; disabled only when full license is active
            btnBuy.Visible = true;
            btnBuy.Enabled = _startupMode != LicenseMode.Full;
        }

        private async void btnActivate_Click(object sender, EventArgs e)
        {
            var key = txtLicense.Text.Trim();
            if (string.IsNullOrEmpty(key) || key == "Enter your license key")
            {
                MessageBox.Show("Please enter a license key.");
                return;
            }

            try
            {
                btnActivate.Enabled = false;
                btnTrial.Enabled = false;
                btnBuy.Enabled = false;

                var ok = await LicenseManager.ActivateLicenseAsync(key);
                if (ok)
                {
                    MessageBox.Show("License successfully activated!");
                    ActivationOrTrialSuccess = true;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            finally
            {
                btnActivate.Enabled = true;
                btnBuy.Enabled = true;
                btnTrial.Enabled = _startupMode == LicenseMode.None;
            }
        }

        private void btnTrial_Click(object sender, EventArgs e)
        {
            LicenseManager.StartTrial();
            var ctx = LicenseManager.CurrentContext;

            MessageBox.Show($"Your 30-day trial has started. Days left: {ctx.TrialDaysLeft}.");
            ActivationOrTrialSuccess = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnBuy_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = PurchaseUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open purchase page.\n" + ex.Message);
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void InitializeComponent()
        {
            panelHeader = new Panel();
            lblTitle = new Label();
            lblSubtitle = new Label();
            grpStatus = new GroupBox();
            lblStatus = new Label();
            lblMode = new Label();
            grpLicense = new GroupBox();
            lblKeyCaption = new Label();
            txtLicense = new TextBox();
            btnActivate = new Button();
            btnTrial = new Button();
            btnBuy = new Button();
            btnClose = new Button();
            panelHeader.SuspendLayout();
            grpStatus.SuspendLayout();
            grpLicense.SuspendLayout();
            SuspendLayout();

            // panelHeader
            panelHeader.BackColor = Color.FromArgb(235, 241, 252);
            panelHeader.Controls.Add(lblTitle);
            panelHeader.Controls.Add(lblSubtitle);
            panelHeader.Dock = DockStyle.Top;
            panelHeader.Location = new Point(0, 0);
            panelHeader.Name = "panelHeader";
            panelHeader.Padding = new Padding(14, 8, 14, 8);
            panelHeader.Size = new Size(549, 58);
            panelHeader.TabIndex = 0;

            // lblTitle
            lblTitle.AutoSize = true;
            lblTitle.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            lblTitle.Location = new Point(14, 6);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(185, 25);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "ExcelTraceX License";

            // lblSubtitle
            lblSubtitle.AutoSize = true;
            lblSubtitle.Font = new Font("Segoe UI", 8.5F);
            lblSubtitle.ForeColor = Color.DimGray;
            lblSubtitle.Location = new Point(16, 30);
            lblSubtitle.Name = "lblSubtitle";
            lblSubtitle.Size = new Size(317, 20);
            lblSubtitle.TabIndex = 1;
            lblSubtitle.Text = "Manage your trial period and activation status.";

            // grpStatus
            grpStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            grpStatus.Controls.Add(lblStatus);
            grpStatus.Controls.Add(lblMode);
            grpStatus.Font = new Font("Segoe UI", 9F);
            grpStatus.Location = new Point(14, 70);
            grpStatus.Name = "grpStatus";
            grpStatus.Padding = new Padding(11, 12, 11, 12);
            grpStatus.Size = new Size(521, 88);
            grpStatus.TabIndex = 1;
            grpStatus.TabStop = false;
            grpStatus.Text = "License status";

            // lblStatus
            lblStatus.AutoSize = true;
            lblStatus.Location = new Point(14, 32);
            lblStatus.MaximumSize = new Size(491, 0);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(49, 20);
            lblStatus.TabIndex = 0;
            lblStatus.Text = "Status";

            // lblMode
            lblMode.AutoSize = true;
            lblMode.Font = new Font("Segoe UI", 8.5F, FontStyle.Italic);
            lblMode.ForeColor = Color.DimGray;
            lblMode.Location = new Point(14, 56);
            lblMode.Name = "lblMode";
            lblMode.Size = new Size(112, 20);
            lblMode.TabIndex = 1;
            lblMode.Text = "Current status: -";

            // grpLicense
            grpLicense.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            grpLicense.Controls.Add(lblKeyCaption);
            grpLicense.Controls.Add(txtLicense);
            grpLicense.Controls.Add(btnActivate);
            grpLicense.Font = new Font("Segoe UI", 9F);
            grpLicense.Location = new Point(14, 168);
            grpLicense.Name = "grpLicense";
            grpLicense.Padding = new Padding(11, 12, 11, 12);
            grpLicense.Size = new Size(521, 90);
            grpLicense.TabIndex = 2;
            grpLicense.TabStop = false;
            grpLicense.Text = "Activation";

            // lblKeyCaption
            lblKeyCaption.AutoSize = true;
            lblKeyCaption.Location = new Point(13, 22);
            lblKeyCaption.Name = "lblKeyCaption";
            lblKeyCaption.Size = new Size(86, 20);
            lblKeyCaption.TabIndex = 0;
            lblKeyCaption.Text = "License key:";

            // txtLicense
            txtLicense.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtLicense.Font = new Font("Segoe UI", 9F);
            txtLicense.Location = new Point(17, 45);
            txtLicense.Name = "txtLicense";
            txtLicense.Size = new Size(377, 27);
            txtLicense.TabIndex = 1;
            txtLicense.Text = "Enter your license key";

            // btnActivate
            btnActivate.Anchor = AnchorStyles.Right;
            btnActivate.Location = new Point(401, 44);
            btnActivate.Name = "btnActivate";
            btnActivate.Size = new Size(105, 25);
            btnActivate.TabIndex = 2;
            btnActivate.Text = "Activate";
            btnActivate.UseVisualStyleBackColor = true;
            btnActivate.Click += btnActivate_Click;

            // btnTrial
            btnTrial.Anchor = AnchorStyles.Bottom;
            btnTrial.Font = new Font("Segoe UI", 9F);
            btnTrial.Location = new Point(171, 270);
            btnTrial.Name = "btnTrial";
            btnTrial.Size = new Size(137, 27);
            btnTrial.TabIndex = 3;
            btnTrial.Text = "Start 30-day Trial";
            btnTrial.UseVisualStyleBackColor = true;
            btnTrial.Click += btnTrial_Click;

            // btnBuy
            btnBuy.Anchor = AnchorStyles.Bottom;
            btnBuy.Font = new Font("Segoe UI", 9F);
            btnBuy.Location = new Point(315, 270);
            btnBuy.Name = "btnBuy";
            btnBuy.Size = new Size(103, 27);
            btnBuy.TabIndex = 4;
            btnBuy.Text = "Buy License";
            btnBuy.UseVisualStyleBackColor = true;
            btnBuy.Click += btnBuy_Click;

            // btnClose
            btnClose.Anchor = AnchorStyles.Bottom;
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Font = new Font("Segoe UI", 9F);
            btnClose.Location = new Point(425, 270);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(98, 27);
            btnClose.TabIndex = 5;
            btnClose.Text = "Close";
            btnClose.UseVisualStyleBackColor = true;
            btnClose.Click += btnClose_Click;

            // LicenseDialog
            AcceptButton = btnActivate;
            AutoScaleDimensions = new SizeF(8F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnClose;
            ClientSize = new Size(549, 310);
            Controls.Add(btnClose);
            Controls.Add(btnBuy);
            Controls.Add(btnTrial);
            Controls.Add(grpLicense);
            Controls.Add(grpStatus);
            Controls.Add(panelHeader);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "LicenseDialog";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "ExcelTraceX License";
            Load += LicenseDialog_Load;
            panelHeader.ResumeLayout(false);
            panelHeader.PerformLayout();
            grpStatus.ResumeLayout(false);
            grpStatus.PerformLayout();
            grpLicense.ResumeLayout(false);
            grpLicense.PerformLayout();
            ResumeLayout(false);
        }
    }
}
