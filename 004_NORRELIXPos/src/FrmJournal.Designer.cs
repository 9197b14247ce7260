using System;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    partial class FrmJournal
    {
        private System.ComponentModel.IContainer components = null;

        private TableLayoutPanel mainLayout;
        private TableLayoutPanel toolbarLayout;
        private Label lblTitle;
        private Label lblStatus;
        private Button btnRefresh;

        private TabControl tabs;

        private TabPage tabSales;
        private ListView lvSales;
        private ColumnHeader colSaleReceipt;
        private ColumnHeader colSaleTime;
        private ColumnHeader colSaleCashier;
        private ColumnHeader colSaleStatus;
        private ColumnHeader colSaleTotal;

        private TabPage tabCash;
        private ListView lvCash;
        private ColumnHeader colCashTime;
        private ColumnHeader colCashType;
        private ColumnHeader colCashCashier;
        private ColumnHeader colCashReason;
        private ColumnHeader colCashAmount;

        private TabPage tabAudit;
        private ListView lvAudit;
        private ColumnHeader colAuditTime;
        private ColumnHeader colAuditAction;
        private ColumnHeader colAuditCashier;
        private ColumnHeader colAuditDetails;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.mainLayout = new TableLayoutPanel();
            this.toolbarLayout = new TableLayoutPanel();
            this.lblTitle = new Label();
            this.lblStatus = new Label();
            this.btnRefresh = new Button();

            this.tabs = new TabControl();

            this.tabSales = new TabPage();
            this.lvSales = new ListView();
            this.colSaleReceipt = new ColumnHeader();
            this.colSaleTime = new ColumnHeader();
            this.colSaleCashier = new ColumnHeader();
            this.colSaleStatus = new ColumnHeader();
            this.colSaleTotal = new ColumnHeader();

            this.tabCash = new TabPage();
            this.lvCash = new ListView();
            this.colCashTime = new ColumnHeader();
            this.colCashType = new ColumnHeader();
            this.colCashCashier = new ColumnHeader();
            this.colCashReason = new ColumnHeader();
            this.colCashAmount = new ColumnHeader();

            this.tabAudit = new TabPage();
            this.lvAudit = new ListView();
            this.colAuditTime = new ColumnHeader();
            this.colAuditAction = new ColumnHeader();
            this.colAuditCashier = new ColumnHeader();
            this.colAuditDetails = new ColumnHeader();

            this.mainLayout.SuspendLayout();
            this.toolbarLayout.SuspendLayout();
            this.tabs.SuspendLayout();
            this.tabSales.SuspendLayout();
            this.tabCash.SuspendLayout();
            this.tabAudit.SuspendLayout();
            this.SuspendLayout();

            this.mainLayout.ColumnCount = 1;
            this.mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.mainLayout.Controls.Add(this.toolbarLayout, 0, 0);
            this.mainLayout.Controls.Add(this.tabs, 0, 1);
            this.mainLayout.Dock = DockStyle.Fill;
            this.mainLayout.Location = new Point(0, 0);
            this.mainLayout.Margin = new Padding(0);
            this.mainLayout.Name = "mainLayout";
            this.mainLayout.Padding = new Padding(10);
            this.mainLayout.RowCount = 2;
            this.mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.mainLayout.Size = new Size(900, 600);
            this.mainLayout.TabIndex = 0;

            this.toolbarLayout.AutoSize = true;
            this.toolbarLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.toolbarLayout.ColumnCount = 3;
            this.toolbarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.toolbarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.toolbarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.toolbarLayout.Controls.Add(this.lblTitle, 0, 0);
            this.toolbarLayout.Controls.Add(this.lblStatus, 1, 0);
            this.toolbarLayout.Controls.Add(this.btnRefresh, 2, 0);
            this.toolbarLayout.Dock = DockStyle.Fill;
            this.toolbarLayout.Location = new Point(10, 10);
            this.toolbarLayout.Margin = new Padding(0, 0, 0, 10);
            this.toolbarLayout.Name = "toolbarLayout";
            this.toolbarLayout.RowCount = 1;
            this.toolbarLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.toolbarLayout.Size = new Size(880, 38);
            this.toolbarLayout.TabIndex = 0;

            this.lblTitle.AutoSize = true;
            this.lblTitle.Dock = DockStyle.Fill;
            this.lblTitle.Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblTitle.Location = new Point(0, 0);
            this.lblTitle.Margin = new Padding(0, 0, 18, 0);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(75, 38);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "Journal";
            this.lblTitle.TextAlign = ContentAlignment.MiddleLeft;

            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.Dock = DockStyle.Fill;
            this.lblStatus.ForeColor = Color.FromArgb(90, 98, 108);
            this.lblStatus.Location = new Point(93, 0);
            this.lblStatus.Margin = new Padding(0, 0, 12, 0);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(663, 38);
            this.lblStatus.TabIndex = 1;
            this.lblStatus.Text = "Today’s journal entries.";
            this.lblStatus.TextAlign = ContentAlignment.MiddleLeft;

            this.btnRefresh.Anchor = AnchorStyles.Right;
            this.btnRefresh.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            this.btnRefresh.Location = new Point(768, 1);
            this.btnRefresh.Margin = new Padding(0);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new Size(112, 36);
            this.btnRefresh.TabIndex = 2;
            this.btnRefresh.Text = "Refresh";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new EventHandler(this.btnRefresh_Click);

            this.tabs.Controls.Add(this.tabSales);
            this.tabs.Controls.Add(this.tabCash);
            this.tabs.Controls.Add(this.tabAudit);
            this.tabs.Dock = DockStyle.Fill;
            this.tabs.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.tabs.Location = new Point(10, 58);
            this.tabs.Margin = new Padding(0);
            this.tabs.Name = "tabs";
            this.tabs.SelectedIndex = 0;
            this.tabs.Size = new Size(880, 532);
            this.tabs.TabIndex = 1;

            this.tabSales.Controls.Add(this.lvSales);
            this.tabSales.Location = new Point(4, 24);
            this.tabSales.Name = "tabSales";
            this.tabSales.Padding = new Padding(6);
            this.tabSales.Size = new Size(872, 504);
            this.tabSales.TabIndex = 0;
            this.tabSales.Text = "Sales";
            this.tabSales.UseVisualStyleBackColor = true;

            this.lvSales.Columns.AddRange(new ColumnHeader[] {
                this.colSaleReceipt,
                this.colSaleTime,
                this.colSaleCashier,
                this.colSaleStatus,
                this.colSaleTotal});
            this.lvSales.Dock = DockStyle.Fill;
            this.lvSales.FullRowSelect = true;
            this.lvSales.GridLines = true;
            this.lvSales.HideSelection = false;
            this.lvSales.Location = new Point(6, 6);
            this.lvSales.MultiSelect = false;
            this.lvSales.Name = "lvSales";
            this.lvSales.Size = new Size(860, 492);
            this.lvSales.TabIndex = 0;
            this.lvSales.UseCompatibleStateImageBehavior = false;
            this.lvSales.View = View.Details;

            this.colSaleReceipt.Text = "Receipt";
            this.colSaleReceipt.Width = 150;
            this.colSaleTime.Text = "Time";
            this.colSaleTime.Width = 145;
            this.colSaleCashier.Text = "Cashier";
            this.colSaleCashier.Width = 160;
            this.colSaleStatus.Text = "Status";
            this.colSaleStatus.Width = 100;
            this.colSaleTotal.Text = "Total";
            this.colSaleTotal.TextAlign = HorizontalAlignment.Right;
            this.colSaleTotal.Width = 105;

            this.tabCash.Controls.Add(this.lvCash);
            this.tabCash.Location = new Point(4, 24);
            this.tabCash.Name = "tabCash";
            this.tabCash.Padding = new Padding(6);
            this.tabCash.Size = new Size(872, 504);
            this.tabCash.TabIndex = 1;
            this.tabCash.Text = "Cash";
            this.tabCash.UseVisualStyleBackColor = true;

            this.lvCash.Columns.AddRange(new ColumnHeader[] {
                this.colCashTime,
                this.colCashType,
                this.colCashCashier,
                this.colCashReason,
                this.colCashAmount});
            this.lvCash.Dock = DockStyle.Fill;
            this.lvCash.FullRowSelect = true;
            this.lvCash.GridLines = true;
            this.lvCash.HideSelection = false;
            this.lvCash.Location = new Point(6, 6);
            this.lvCash.MultiSelect = false;
            this.lvCash.Name = "lvCash";
            this.lvCash.Size = new Size(860, 492);
            this.lvCash.TabIndex = 0;
            this.lvCash.UseCompatibleStateImageBehavior = false;
            this.lvCash.View = View.Details;

            this.colCashTime.Text = "Time";
            this.colCashTime.Width = 145;
            this.colCashType.Text = "Type";
            this.colCashType.Width = 100;
            this.colCashCashier.Text = "Cashier";
            this.colCashCashier.Width = 150;
            this.colCashReason.Text = "Reason";
            this.colCashReason.Width = 280;
            this.colCashAmount.Text = "Amount";
            this.colCashAmount.TextAlign = HorizontalAlignment.Right;
            this.colCashAmount.Width = 105;

            this.tabAudit.Controls.Add(this.lvAudit);
            this.tabAudit.Location = new Point(4, 24);
            this.tabAudit.Name = "tabAudit";
            this.tabAudit.Padding = new Padding(6);
            this.tabAudit.Size = new Size(872, 504);
            this.tabAudit.TabIndex = 2;
            this.tabAudit.Text = "Audit";
            this.tabAudit.UseVisualStyleBackColor = true;

            this.lvAudit.Columns.AddRange(new ColumnHeader[] {
                this.colAuditTime,
                this.colAuditAction,
                this.colAuditCashier,
                this.colAuditDetails});
            this.lvAudit.Dock = DockStyle.Fill;
            this.lvAudit.FullRowSelect = true;
            this.lvAudit.GridLines = true;
            this.lvAudit.HideSelection = false;
            this.lvAudit.Location = new Point(6, 6);
            this.lvAudit.MultiSelect = false;
            this.lvAudit.Name = "lvAudit";
            this.lvAudit.Size = new Size(860, 492);
            this.lvAudit.TabIndex = 0;
            this.lvAudit.UseCompatibleStateImageBehavior = false;
            this.lvAudit.View = View.Details;

            this.colAuditTime.Text = "Time";
            this.colAuditTime.Width = 145;
            this.colAuditAction.Text = "Action";
            this.colAuditAction.Width = 125;
            this.colAuditCashier.Text = "Cashier";
            this.colAuditCashier.Width = 150;
            this.colAuditDetails.Text = "Details";
            this.colAuditDetails.Width = 400;

            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(900, 600);
            this.Controls.Add(this.mainLayout);
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.MinimumSize = new Size(760, 500);
            this.Name = "FrmJournal";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Journal";

            this.mainLayout.ResumeLayout(false);
            this.mainLayout.PerformLayout();
            this.toolbarLayout.ResumeLayout(false);
            this.toolbarLayout.PerformLayout();
            this.tabs.ResumeLayout(false);
            this.tabSales.ResumeLayout(false);
            this.tabCash.ResumeLayout(false);
            this.tabAudit.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
