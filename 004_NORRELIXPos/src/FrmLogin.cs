/*
 * Modal login dialog that shows the logo, store and terminal codes and takes a cashier PIN in a
 * masked box. Login closes with OK only when some non-blank text was typed, and Cancel closes with
 * Cancel. The caller then reads the trimmed CashierCode.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NORRELIX.SharedBranding;

namespace NORRELIX.Pos
{
    public class FrmLogin : Form
    {
        private System.ComponentModel.IContainer components;
        private PictureBox pictureLogo;
        private Label lblTitle;
        private Label lblStore;
        private Label lblPos;
        private Label lblPoweredBy;
        private Label lblCashier;
        private TextBox txtCashier;
        private Button btnLogin;
        private Button btnCancel;
        private TableLayoutPanel mainLayout;
        private TableLayoutPanel headerLayout;
        private TableLayoutPanel titleLayout;
        private TableLayoutPanel systemInfoLayout;
        private FlowLayoutPanel buttonLayout;

        public FrmLogin()
        {
            InitializeComponent();

            // A missing logo leaves the picture box empty.
            pictureLogo.Image = BrandingHelper.LoadLogoOrNull();
            // Replaces the placeholder texts set in InitializeComponent.
            lblStore.Text = "Store: " + AppSession.StoreCode;
            lblPos.Text = "POS: " + AppSession.PosCode;

            var icon = BrandingHelper.LoadAppIconOrNull();
            // Without an icon, the form keeps its default one.
            if (icon != null)
            {
                this.Icon = icon;
            }

            // Enter presses Login and Escape presses Cancel.
            this.AcceptButton = btnLogin;
            this.CancelButton = btnCancel;

            this.Shown += (s, e) =>
            {
                // Posting the focus call lets it run after showing completes. SelectAll makes
                // typing replace any text.
                this.BeginInvoke((Action)(() =>
                {
                    txtCashier.Focus();
                    txtCashier.SelectAll();
                }));
            };
        }

        public string CashierCode
        {
            // Spaces are stripped, so " 1234 " gives "1234". The whitespace check in
            // btnLogin_Click guarantees this is non-empty after OK.
            get { return txtCashier.Text.Trim(); }
        }

        private void btnLogin_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtCashier.Text))
            {
                MessageBox.Show(
                    "Please enter your cashier PIN.",
                    "Login",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                txtCashier.Focus();
                return;
            }

            // Only presence is checked here, not the PIN itself.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// buttonLayout flows right to left, so Login, added first, sits rightmost. mainLayout's
        /// empty percent row 4 pushes the buttons to the bottom.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pictureLogo = new PictureBox();
            this.lblTitle = new Label();
            this.lblStore = new Label();
            this.lblPos = new Label();
            this.lblPoweredBy = new Label();
            this.lblCashier = new Label();
            this.txtCashier = new TextBox();
            this.btnLogin = new Button();
            this.btnCancel = new Button();
            this.mainLayout = new TableLayoutPanel();
            this.headerLayout = new TableLayoutPanel();
            this.titleLayout = new TableLayoutPanel();
            this.systemInfoLayout = new TableLayoutPanel();
            this.buttonLayout = new FlowLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)(this.pictureLogo)).BeginInit();
            this.mainLayout.SuspendLayout();
            this.headerLayout.SuspendLayout();
            this.titleLayout.SuspendLayout();
            this.systemInfoLayout.SuspendLayout();
            this.buttonLayout.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureLogo
            // 
            this.pictureLogo.Dock = DockStyle.Fill;
            this.pictureLogo.Location = new Point(0, 0);
            this.pictureLogo.Margin = new Padding(0);
            this.pictureLogo.Name = "pictureLogo";
            this.pictureLogo.Size = new Size(52, 52);
            this.pictureLogo.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureLogo.TabIndex = 0;
            this.pictureLogo.TabStop = false;
            // 
            // lblTitle
            // 
            this.lblTitle.AutoEllipsis = true;
            this.lblTitle.AutoSize = true;
            this.lblTitle.Dock = DockStyle.Fill;
            this.lblTitle.Font = new Font("Segoe UI", 15F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblTitle.Location = new Point(0, 0);
            this.lblTitle.Margin = new Padding(0);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(378, 35);
            this.lblTitle.TabIndex = 1;
            this.lblTitle.Text = "PrinoRia POS Login";
            this.lblTitle.TextAlign = ContentAlignment.BottomLeft;
            // 
            // lblPoweredBy
            // 
            this.lblPoweredBy.AutoEllipsis = true;
            this.lblPoweredBy.AutoSize = true;
            this.lblPoweredBy.Dock = DockStyle.Fill;
            this.lblPoweredBy.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblPoweredBy.ForeColor = Color.FromArgb(110, 118, 128);
            this.lblPoweredBy.Location = new Point(0, 35);
            this.lblPoweredBy.Margin = new Padding(0, 0, 0, 2);
            this.lblPoweredBy.Name = "lblPoweredBy";
            this.lblPoweredBy.Size = new Size(378, 15);
            this.lblPoweredBy.TabIndex = 2;
            this.lblPoweredBy.Text = "Powered by Brightfield Systems";
            this.lblPoweredBy.TextAlign = ContentAlignment.TopLeft;
            // 
            // lblStore
            // 
            this.lblStore.AutoEllipsis = true;
            this.lblStore.AutoSize = true;
            this.lblStore.Dock = DockStyle.Fill;
            this.lblStore.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblStore.Location = new Point(0, 0);
            this.lblStore.Margin = new Padding(0, 0, 8, 0);
            this.lblStore.Name = "lblStore";
            this.lblStore.Padding = new Padding(0, 2, 0, 2);
            this.lblStore.Size = new Size(197, 19);
            this.lblStore.TabIndex = 3;
            this.lblStore.Text = "Store: S01";
            this.lblStore.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblPos
            // 
            this.lblPos.AutoEllipsis = true;
            this.lblPos.AutoSize = true;
            this.lblPos.Dock = DockStyle.Fill;
            this.lblPos.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblPos.Location = new Point(205, 0);
            this.lblPos.Margin = new Padding(0);
            this.lblPos.Name = "lblPos";
            this.lblPos.Padding = new Padding(8, 2, 0, 2);
            this.lblPos.Size = new Size(197, 19);
            this.lblPos.TabIndex = 4;
            this.lblPos.Text = "POS: POS1";
            this.lblPos.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblCashier
            // 
            this.lblCashier.AutoSize = true;
            this.lblCashier.Dock = DockStyle.Fill;
            this.lblCashier.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblCashier.Location = new Point(28, 119);
            this.lblCashier.Margin = new Padding(0, 0, 0, 6);
            this.lblCashier.Name = "lblCashier";
            this.lblCashier.Size = new Size(402, 17);
            this.lblCashier.TabIndex = 5;
            this.lblCashier.Text = "Cashier PIN";
            this.lblCashier.TextAlign = ContentAlignment.BottomLeft;
            // 
            // txtCashier
            // 
            this.txtCashier.Dock = DockStyle.Top;
            this.txtCashier.Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point);
            this.txtCashier.Location = new Point(28, 142);
            this.txtCashier.Margin = new Padding(0, 0, 0, 20);
            this.txtCashier.Name = "txtCashier";
            this.txtCashier.Size = new Size(402, 29);
            this.txtCashier.TabIndex = 6;
            this.txtCashier.UseSystemPasswordChar = true;
            // 
            // btnLogin
            // 
            this.btnLogin.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            this.btnLogin.Location = new Point(290, 0);
            this.btnLogin.Margin = new Padding(8, 0, 0, 0);
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.Size = new Size(112, 36);
            this.btnLogin.TabIndex = 1;
            this.btnLogin.Text = "Login";
            this.btnLogin.UseVisualStyleBackColor = true;
            this.btnLogin.Click += new EventHandler(this.btnLogin_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.btnCancel.Location = new Point(170, 0);
            this.btnCancel.Margin = new Padding(8, 0, 0, 0);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(112, 36);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // titleLayout
            // 
            this.titleLayout.AutoSize = true;
            this.titleLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.titleLayout.ColumnCount = 1;
            this.titleLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.titleLayout.Controls.Add(this.lblTitle, 0, 0);
            this.titleLayout.Controls.Add(this.lblPoweredBy, 0, 1);
            this.titleLayout.Dock = DockStyle.Fill;
            this.titleLayout.Location = new Point(76, 0);
            this.titleLayout.Margin = new Padding(0);
            this.titleLayout.Name = "titleLayout";
            this.titleLayout.RowCount = 2;
            this.titleLayout.RowStyles.Add(new RowStyle());
            this.titleLayout.RowStyles.Add(new RowStyle());
            this.titleLayout.Size = new Size(378, 52);
            this.titleLayout.TabIndex = 1;
            // 
            // headerLayout
            // 
            this.headerLayout.AutoSize = true;
            this.headerLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.headerLayout.ColumnCount = 2;
            this.headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76F));
            this.headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.headerLayout.Controls.Add(this.pictureLogo, 0, 0);
            this.headerLayout.Controls.Add(this.titleLayout, 1, 0);
            this.headerLayout.Dock = DockStyle.Fill;
            this.headerLayout.Location = new Point(28, 28);
            this.headerLayout.Margin = new Padding(0, 0, 0, 18);
            this.headerLayout.Name = "headerLayout";
            this.headerLayout.RowCount = 1;
            this.headerLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.headerLayout.Size = new Size(402, 52);
            this.headerLayout.TabIndex = 0;
            // 
            // systemInfoLayout
            // 
            this.systemInfoLayout.AutoSize = true;
            this.systemInfoLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.systemInfoLayout.ColumnCount = 2;
            this.systemInfoLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.systemInfoLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.systemInfoLayout.Controls.Add(this.lblStore, 0, 0);
            this.systemInfoLayout.Controls.Add(this.lblPos, 1, 0);
            this.systemInfoLayout.Dock = DockStyle.Fill;
            this.systemInfoLayout.Location = new Point(28, 98);
            this.systemInfoLayout.Margin = new Padding(0, 0, 0, 20);
            this.systemInfoLayout.Name = "systemInfoLayout";
            this.systemInfoLayout.RowCount = 1;
            this.systemInfoLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.systemInfoLayout.Size = new Size(402, 19);
            this.systemInfoLayout.TabIndex = 1;
            // 
            // buttonLayout
            // 
            this.buttonLayout.AutoSize = true;
            this.buttonLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.buttonLayout.Controls.Add(this.btnLogin);
            this.buttonLayout.Controls.Add(this.btnCancel);
            this.buttonLayout.Dock = DockStyle.Fill;
            this.buttonLayout.FlowDirection = FlowDirection.RightToLeft;
            this.buttonLayout.Location = new Point(28, 256);
            this.buttonLayout.Margin = new Padding(0);
            this.buttonLayout.Name = "buttonLayout";
            this.buttonLayout.Size = new Size(402, 36);
            this.buttonLayout.TabIndex = 4;
            this.buttonLayout.WrapContents = false;
            // 
            // mainLayout
            // 
            this.mainLayout.ColumnCount = 1;
            this.mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.mainLayout.Controls.Add(this.headerLayout, 0, 0);
            this.mainLayout.Controls.Add(this.systemInfoLayout, 0, 1);
            this.mainLayout.Controls.Add(this.lblCashier, 0, 2);
            this.mainLayout.Controls.Add(this.txtCashier, 0, 3);
            this.mainLayout.Controls.Add(this.buttonLayout, 0, 5);
            this.mainLayout.Dock = DockStyle.Fill;
            this.mainLayout.Location = new Point(0, 0);
            this.mainLayout.Margin = new Padding(0);
            this.mainLayout.Name = "mainLayout";
            this.mainLayout.Padding = new Padding(28);
            this.mainLayout.RowCount = 6;
            this.mainLayout.RowStyles.Add(new RowStyle());
            this.mainLayout.RowStyles.Add(new RowStyle());
            this.mainLayout.RowStyles.Add(new RowStyle());
            this.mainLayout.RowStyles.Add(new RowStyle());
            this.mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.mainLayout.RowStyles.Add(new RowStyle());
            this.mainLayout.Size = new Size(458, 320);
            this.mainLayout.TabIndex = 0;
            // 
            // FrmLogin
            // 
            this.AcceptButton = this.btnLogin;
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(458, 320);
            this.Controls.Add(this.mainLayout);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new Size(430, 300);
            this.Name = "FrmLogin";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "PrinoRia Login";
            ((System.ComponentModel.ISupportInitialize)(this.pictureLogo)).EndInit();
            this.mainLayout.ResumeLayout(false);
            this.mainLayout.PerformLayout();
            this.headerLayout.ResumeLayout(false);
            this.headerLayout.PerformLayout();
            this.titleLayout.ResumeLayout(false);
            this.titleLayout.PerformLayout();
            this.systemInfoLayout.ResumeLayout(false);
            this.systemInfoLayout.PerformLayout();
            this.buttonLayout.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
