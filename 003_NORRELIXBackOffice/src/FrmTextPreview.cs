/*
 * Shows a text report read-only in a monospaced, non-wrapping box and prints that same text to a
 * printer the user picks. The constructor stores the text in _text and builds a three-row layout:
 * a header, the preview box that takes all spare height, and a button bar. The text is put into
 * the box only once the form is shown. Print opens a printer dialog bound to printDoc, whose
 * PrintPage handler draws _text. Both the preview and the printout read the same _text field.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal class FrmTextPreview : Form
    {
        private readonly RichTextBox rtb = new RichTextBox();
        private readonly Button btnPrint = new Button();
        private readonly Button btnClose = new Button();
        private readonly PrintDocument printDoc = new PrintDocument();
        /// <summary>
        /// Never null, because the constructor turns null into an empty string, so the preview and
        /// the page drawing always get a string.
        /// </summary>
        private readonly string _text;
        private int _printLine;

        public FrmTextPreview(string title, string text)
        {
            // A null, empty or all-blank title falls back to "Preview", and the header label below
            // copies this caption.
            Text = string.IsNullOrWhiteSpace(title) ? "Preview" : title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(720, 680);
            MinimumSize = new Size(520, 440);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            _text = text ?? string.Empty;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The middle row takes all height left after the auto-sized header and button rows, so
            // only the preview grows when the form is resized.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 10)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lblTitle = new Label
            {
                Text = Text,
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 15F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 3)
            };
            var lblHint = new Label
            {
                Text = "Review the text below before printing.",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = Color.DimGray,
                Margin = new Padding(0)
            };
            header.Controls.Add(lblTitle, 0, 0);
            header.Controls.Add(lblHint, 0, 1);

            rtb.Dock = DockStyle.Fill;
            rtb.Margin = new Padding(0);
            rtb.Font = new Font("Consolas", 10F, FontStyle.Regular, GraphicsUnit.Point);
            rtb.ReadOnly = true;
            // Wrapping is off and both scroll bars are on, so column-aligned report lines keep
            // their layout on screen.
            rtb.WordWrap = false;
            rtb.ScrollBars = RichTextBoxScrollBars.Both;
            rtb.BorderStyle = BorderStyle.FixedSingle;
            rtb.BackColor = SystemColors.Window;
            rtb.DetectUrls = false;

            btnPrint.Text = "Print";
            btnPrint.Size = new Size(110, 40);
            btnPrint.Margin = new Padding(8, 0, 0, 0);
            btnPrint.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            btnPrint.Click += BtnPrint_Click;

            btnClose.Text = "Close";
            btnClose.Size = new Size(110, 40);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => { Close(); };

            // With right-to-left flow the first control added sits rightmost, so Close ends up at
            // the right edge with Print to its left.
            var buttonsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            buttonsPanel.Controls.Add(btnClose);
            buttonsPanel.Controls.Add(btnPrint);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(rtb, 0, 1);
            root.Controls.Add(buttonsPanel, 0, 2);

            Controls.Add(root);
            // Enter triggers Print and Escape triggers Close.
            AcceptButton = btnPrint;
            CancelButton = btnClose;
            printDoc.BeginPrint += (s, e) => { _printLine = 0; };
            printDoc.PrintPage += PrintDoc_PrintPage;
            // This handler runs from base.OnShown, before OnShown assigns the text, so the caret
            // reset and focus happen while the box is still empty.
            Shown += (s, e) =>
            {
                rtb.SelectionStart = 0;
                rtb.SelectionLength = 0;
                rtb.Focus();
            };
        }

        /// <summary>
        /// Assigns the text after the window is on screen rather than in the constructor.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            rtb.Text = _text;
        }

        private void BtnPrint_Click(object sender, EventArgs e)
        {
            using (var dlg = new PrintDialog())
            {
                // Binding the dialog to printDoc means the printer and settings picked are applied
                // to printDoc before Print runs. Cancelling the dialog prints nothing.
                dlg.Document = printDoc;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    printDoc.Print();
                }
            }
        }

        /// <summary>
        /// Draws as many lines of _text as fit in the page's margin rectangle, without wrapping.
        /// HasMorePages stays true while lines remain for the next page.
        /// </summary>
        private void PrintDoc_PrintPage(object sender, PrintPageEventArgs e)
        {
            if (Type.GetType("Mono.Runtime") != null)
            {
                // Mono's print surface draws a unit as a point: hundredths of an inch are scaled
                // to points, so the margin bounds and line height below stay in hundredths.
                e.Graphics.PageUnit = GraphicsUnit.Point;
                e.Graphics.ScaleTransform(0.72f, 0.72f);
            }
            using (var printFont = new Font("Consolas", 9F))
            {
                var lines = _text.Replace("\r\n", "\n").Split('\n');
                float lineHeight = printFont.GetHeight(100f);
                float y = e.MarginBounds.Top;
                while (_printLine < lines.Length && (y == e.MarginBounds.Top || y + lineHeight <= e.MarginBounds.Bottom))
                {
                    e.Graphics.DrawString(lines[_printLine], printFont, Brushes.Black, e.MarginBounds.Left, y);
                    y += lineHeight;
                    _printLine++;
                }
                e.HasMorePages = _printLine < lines.Length;
            }
        }
    }
}
