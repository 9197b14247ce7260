/*
 * Shows receipt text read-only and prints that same text on request. The text is filled into the
 * box once the form is shown. Print reads the current printer options: in serial receipt-printer
 * mode the raw text goes to a printer built from those options; otherwise a print dialog drives a
 * PrintDocument whose single page is drawn from the same text.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    /// <summary>
    /// Shows a receipt so the cashier can read it on screen and print the same text when needed.
    /// </summary>
    internal class FrmReceiptPreview : Form
    {
        /// <summary>
        /// The one source for both the on-screen preview and every print path. A null argument is
        /// stored as empty.
        /// </summary>
        private readonly string receiptText;
        private readonly RichTextBox rtb = new RichTextBox();
        private readonly Button btnPrint = new Button();
        private readonly Button btnClose = new Button();
        private readonly PrintDocument printDoc = new PrintDocument();

        public FrmReceiptPreview(string text)
        {
            receiptText = text ?? string.Empty;
            Text = "Receipt Preview";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(520, 680);
            MinimumSize = new System.Drawing.Size(380, 460);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            rtb.Dock = DockStyle.Fill;
            rtb.Margin = new Padding(0);
            rtb.ReadOnly = true;
            rtb.WordWrap = false;
            rtb.ScrollBars = RichTextBoxScrollBars.Both;
            rtb.DetectUrls = false;
            rtb.BackColor = SystemColors.Window;
            rtb.BorderStyle = BorderStyle.FixedSingle;
            rtb.HideSelection = false;

            btnPrint.Text = "Print";
            btnPrint.Size = new System.Drawing.Size(105, 38);
            btnPrint.Margin = new Padding(8, 0, 0, 0);
            btnPrint.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            btnPrint.Click += BtnPrint_Click;
            btnClose.Text = "Close";
            btnClose.Size = new System.Drawing.Size(105, 38);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => Close();

            var buttonRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            buttonRow.Controls.Add(btnClose);
            buttonRow.Controls.Add(btnPrint);

            layout.Controls.Add(rtb, 0, 0);
            layout.Controls.Add(buttonRow, 0, 1);

            Controls.Add(layout);

            CancelButton = btnClose;
            // The document is configured once here and reused for every Print click from this
            // form.
            ReceiptDocumentRenderer.ConfigurePrintDocument(printDoc);
            printDoc.PrintPage += PrintDoc_PrintPage;
            Shown += (s, e) => rtb.Focus();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // base.OnShown raises the Shown event, so the focus handler added in the constructor
            // runs first and the text is filled in after it.
            ReceiptDocumentRenderer.PopulatePreview(rtb, receiptText);
        }

        private void BtnPrint_Click(object sender, EventArgs e)
        {
            // Options are read on every click, so a change to the output mode applies to the next
            // print without reopening the form.
            var opt = ReceiptPrinterOptions.Load();
            if (opt.OutputMode == ReceiptOutputMode.SerialReceiptPrinter)
            {
                try
                {
                    // The printer object is disposed right after this one receipt. Any failure is
                    // logged and shown, and the return below keeps the system print dialog from
                    // opening in serial mode.
                    using (var printer = ReceiptPrinterFactory.Create(opt))
                        printer.PrintReceipt(receiptText, "Receipt reprint");
                }
                catch (Exception ex)
                {
                    ReceiptPrinterLog.Write("receipt preview serial print", ex);
                    MessageBox.Show(ex.Message, "Receipt Printer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }

            using (var dlg = new PrintDialog())
            {
                dlg.Document = printDoc;
                // Printing happens only when the dialog is confirmed. Cancelling does nothing.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    printDoc.Print();
            }
        }

        private void PrintDoc_PrintPage(object sender, PrintPageEventArgs e)
        {
            ReceiptDocumentRenderer.DrawReceipt(e.Graphics, WindowsReceiptPrinter.PageBounds(e), receiptText);
            // Always a single page: the whole receipt is drawn within the page margins, and no
            // further pages are requested whatever the text length.
            e.HasMorePages = false;
        }
    }
}
