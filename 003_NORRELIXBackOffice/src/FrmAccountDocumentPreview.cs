/*
 * Renders either an account statement or an account invoice into a PrintDocument, shows its pages
 * in a docked preview control and can send them to a printer. Every preview or print run goes
 * through BeginPrint, then PrintPage once per page, then EndPrint. BeginPrint resets the line
 * cursor and page counter and loads the logo, and EndPrint frees the logo. Each page draws the
 * shared header, the customer block and a table header, then as many rows as fit above a reserved
 * footer area. The index of the next row is kept in a field for the following page, and totals
 * appear only on the page where the last line is drawn.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Each constructor sets exactly one of the two document fields, so every drawing path picks
    /// statement or invoice by checking whether the statement field is null.
    /// </summary>
    internal sealed class FrmAccountDocumentPreview : Form
    {
        private readonly AccountStatementDocument _statement;
        private readonly AccountInvoiceDocument _invoice;
        private readonly PrintDocument _printDocument = new PrintDocument();
        private readonly PrintPreviewControl _preview = new PrintPreviewControl();
        /// <summary>
        /// Index of the next line to draw. It persists between PrintPage calls so that each page
        /// continues where the previous one stopped, and it is reset to zero only in BeginPrint.
        /// </summary>
        private int _lineIndex;
        /// <summary>
        /// Incremented at the start of every page, so the first page is numbered 1.
        /// </summary>
        private int _pageNumber;
        /// <summary>
        /// Owned by this form. It is loaded per run in BeginPrint and disposed in EndPrint or
        /// Dispose, so it is non-null only while a run is in progress.
        /// </summary>
        private Image _logo;

        public FrmAccountDocumentPreview(AccountStatementDocument statement)
        {
            _statement = statement ?? throw new ArgumentNullException(nameof(statement));
            Initialize("Account Statement");
        }

        public FrmAccountDocumentPreview(AccountInvoiceDocument invoice)
        {
            _invoice = invoice ?? throw new ArgumentNullException(nameof(invoice));
            Initialize("Account Invoice");
        }

        private void Initialize(string title)
        {
            Text = title + " Preview";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(760, 600);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);

            // Page units are hundredths of an inch, so 827 by 1169 is 8.27 by 11.69 inches (A4)
            // and each margin is 0.45 inch. That leaves a 737 by 1079 margin box from (45,45) to
            // (782,1124).
            _printDocument.DocumentName = title;
            _printDocument.DefaultPageSettings.Landscape = false;
            _printDocument.DefaultPageSettings.Margins = new Margins(45, 45, 45, 45);
            _printDocument.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
            _printDocument.BeginPrint += BeginPrint;
            _printDocument.EndPrint += EndPrint;
            _printDocument.PrintPage += PrintPage;

            _preview.Dock = DockStyle.Fill;
            _preview.AutoZoom = true;
            _preview.UseAntiAlias = true;
            _preview.Document = _printDocument;

            Button printButton = CreateButton("Print", PrintDocument);
            Button setupButton = CreateButton("Page Setup", ShowPageSetup);
            Button closeButton = CreateButton("Close", delegate { Close(); });
            closeButton.DialogResult = DialogResult.Cancel;

            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(10),
                BackColor = Color.WhiteSmoke
            };
            // With RightToLeft flow the first control added sits at the far right, so the bar
            // reads Page Setup, Print, Close from left to right.
            actions.Controls.Add(closeButton);
            actions.Controls.Add(printButton);
            actions.Controls.Add(setupButton);

            // Docking is laid out from the last-added control back, so adding the Fill preview
            // before the Top bar lets the bar claim its strip first and the preview takes what
            // remains.
            Controls.Add(_preview);
            Controls.Add(actions);
            // Pressing Esc clicks the Close button.
            CancelButton = closeButton;
        }

        private static Button CreateButton(string text, EventHandler handler)
        {
            Button button = new Button
            {
                Text = text,
                Size = new Size(110, 38),
                Margin = new Padding(8, 0, 0, 0),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            button.Click += handler;
            return button;
        }

        private void BeginPrint(object sender, PrintEventArgs e)
        {
            // The preview control and the Print button both run the document from the start.
            // Without this reset a second run would begin past the last line and print only
            // totals.
            _lineIndex = 0;
            _pageNumber = 0;
            DisposeLogo();
            // The store comes from whichever document this form was built with.
            _logo = LoadLogo(_statement != null ? _statement.Store : _invoice.Store);
        }

        private void EndPrint(object sender, PrintEventArgs e)
        {
            DisposeLogo();
        }

        private void PrintPage(object sender, PrintPageEventArgs e)
        {
            // Counted before drawing, so the footer on the first page shows 1.
            _pageNumber++;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            if (Type.GetType("Mono.Runtime") != null && !_printDocument.PrintController.IsPreview)
            {
                // Mono's print surface draws a unit as a point and drops text in layout rectangles
                // unless the page unit is points: hundredths of an inch are scaled to points.
                e.Graphics.PageUnit = GraphicsUnit.Point;
                e.Graphics.ScaleTransform(0.72f, 0.72f);
            }
            if (_statement != null)
            {
                PrintStatementPage(e);
            }
            else
            {
                PrintInvoicePage(e);
            }
        }

        private void PrintStatementPage(PrintPageEventArgs e)
        {
            Rectangle bounds = e.MarginBounds;
            int y = DrawDocumentHeader(e.Graphics, bounds, _statement.Store, "ACCOUNT STATEMENT", _statement.FromDate.ToString("dd MMM yyyy") + " - " + _statement.ToDate.ToString("dd MMM yyyy"));
            y = DrawCustomerBlock(e.Graphics, bounds, y, _statement.Account);
            y += 12;

            // The header and every row call pass these widths in the same positions: 72 for the
            // date, the remainder for the description, then 120, 82 and 90 for the next three
            // columns. On the default A4 page the description gets 737 - 364 = 373.
            int dateWidth = 72, referenceWidth = 120, amountWidth = 82, balanceWidth = 90;
            int descriptionWidth = bounds.Width - dateWidth - referenceWidth - amountWidth - balanceWidth;
            y = DrawTableHeader(e.Graphics, bounds.Left, y,
                new Column("Date", dateWidth, false),
                new Column("Description", descriptionWidth, false),
                new Column("Reference", referenceWidth, false),
                new Column("Debit / Credit", amountWidth, true),
                new Column("Balance", balanceWidth, true));

            // The first row is the opening balance on page one. On later pages it is the running
            // balance of the last line already printed, so each page restates the figure it
            // continues from.
            decimal running = _lineIndex == 0 ? _statement.OpeningBalance : _statement.Lines[_lineIndex - 1].RunningBalance;
            y = DrawStatementRow(e.Graphics, bounds.Left, y, "", _lineIndex == 0 ? "Opening balance" : "Balance brought forward", "", "", Money(running), dateWidth, descriptionWidth, referenceWidth, amountWidth, balanceWidth, true);

            int footerSpace = 58;
            // Rows are 25 high, and a row is drawn only if its bottom plus one unit stays above
            // the 58 reserved for the closing balance and footer. On the default page rows start
            // at y = 268 and the limit is y < 1040, so 31 lines fit on page one.
            while (_lineIndex < _statement.Lines.Count && y + 26 < bounds.Bottom - footerSpace)
            {
                AccountStatementLine line = _statement.Lines[_lineIndex];
                y = DrawStatementRow(e.Graphics, bounds.Left, y, line.CreatedAt.ToString("dd MMM yy"), line.Description, line.Reference, SignedMoney(line.Amount), Money(line.RunningBalance), dateWidth, descriptionWidth, referenceWidth, amountWidth, balanceWidth, false);
                _lineIndex++;
            }

            // Reached on the page that drew the last line. With no lines at all, a single page
            // shows the opening balance and then the closing balance.
            if (_lineIndex >= _statement.Lines.Count)
            {
                y += 8;
                DrawAmountSummary(e.Graphics, bounds, y, "Closing Balance", _statement.ClosingBalance, true);
            }

            DrawPageFooter(e.Graphics, bounds, _pageNumber);
            // Asking for another page while lines remain makes the framework call PrintPage again,
            // and the row loop resumes from the index kept in the field.
            e.HasMorePages = _lineIndex < _statement.Lines.Count;
        }

        private void PrintInvoicePage(PrintPageEventArgs e)
        {
            Rectangle bounds = e.MarginBounds;
            // The heading reads TAX INVOICE only when the store is VAT registered and has a
            // non-blank VAT number. Otherwise it reads INVOICE.
            bool taxInvoice = _invoice.Store != null && _invoice.Store.VatRegistered && !string.IsNullOrWhiteSpace(_invoice.Store.VatNumber);
            int y = DrawDocumentHeader(e.Graphics, bounds, _invoice.Store, taxInvoice ? "TAX INVOICE" : "INVOICE", "Invoice: " + _invoice.InvoiceNumber);
            y = DrawCustomerBlock(e.Graphics, bounds, y, _invoice.Account);

            using (Font small = new Font("Segoe UI", 8.5F))
            {
                // The value returned by DrawCustomerBlock is 58 below where the block started, so
                // these three lines sit at offsets 23, 40 and 57, right-hand side, level with the
                // customer details.
                e.Graphics.DrawString("Date: " + _invoice.InvoiceDate.ToString("dd MMM yyyy HH:mm"), small, Brushes.Black, bounds.Right - 220, y - 35);
                e.Graphics.DrawString("Till: " + _invoice.TerminalCode, small, Brushes.Black, bounds.Right - 220, y - 18);
                e.Graphics.DrawString("Cashier: " + _invoice.CashierName, small, Brushes.Black, bounds.Right - 220, y - 1);
            }
            y += 26;

            int quantityWidth = 55, unitWidth = 85, discountWidth = 70, taxWidth = 70, totalWidth = 90;
            int descriptionWidth = bounds.Width - quantityWidth - unitWidth - discountWidth - taxWidth - totalWidth;
            y = DrawTableHeader(e.Graphics, bounds.Left, y,
                new Column("Qty", quantityWidth, true),
                new Column("Description", descriptionWidth, false),
                new Column("Unit Price", unitWidth, true),
                new Column("Discount", discountWidth, true),
                new Column("VAT", taxWidth, true),
                new Column("Total", totalWidth, true));

            // The larger reserve leaves room for up to four summary lines (8 + 20 + 20 + 20 + 25 =
            // 93) plus the page footer.
            int footerSpace = 145;
            while (_lineIndex < _invoice.Lines.Count && y + 26 < bounds.Bottom - footerSpace)
            {
                AccountInvoiceLine line = _invoice.Lines[_lineIndex];
                y = DrawInvoiceRow(e.Graphics, bounds.Left, y, line, quantityWidth, descriptionWidth, unitWidth, discountWidth, taxWidth, totalWidth);
                _lineIndex++;
            }

            if (_lineIndex >= _invoice.Lines.Count)
            {
                y += 8;
                y = DrawAmountSummary(e.Graphics, bounds, y, "Subtotal", _invoice.Subtotal, false);
                // The discount line is left out when the discount total is exactly zero. The other
                // totals always print.
                if (_invoice.DiscountTotal != 0)
                {
                    y = DrawAmountSummary(e.Graphics, bounds, y, "Discount", _invoice.DiscountTotal, false);
                }
                y = DrawAmountSummary(e.Graphics, bounds, y, "VAT", _invoice.TaxTotal, false);
                DrawAmountSummary(e.Graphics, bounds, y, "Total Due", _invoice.Total, true);
            }

            DrawPageFooter(e.Graphics, bounds, _pageNumber);
            e.HasMorePages = _lineIndex < _invoice.Lines.Count;
        }

        private int DrawDocumentHeader(Graphics graphics, Rectangle bounds, StoreProfile store, string title, string subtitle)
        {
            int y = bounds.Top;
            int x = bounds.Left;
            if (_logo != null)
            {
                // The logo is scaled into a 105 by 72 box at the top left, and the store text
                // moves 120 units right to clear it.
                Rectangle logoBounds = FitImage(_logo, new Rectangle(bounds.Left, y, 105, 72));
                graphics.DrawImage(_logo, logoBounds);
                x += 120;
            }

            using (Font storeFont = new Font("Segoe UI", 16F, FontStyle.Bold))
            using (Font detailFont = new Font("Segoe UI", 8.5F))
            using (Font titleFont = new Font("Segoe UI", 18F, FontStyle.Bold))
            using (Font subFont = new Font("Segoe UI", 9F))
            {
                string name = store == null || string.IsNullOrWhiteSpace(store.Name) ? "Store" : store.Name;
                graphics.DrawString(name, storeFont, Brushes.Black, x, y);
                // Optional detail lines start 28 below the store name and step 15 each, so all
                // three end well inside the fixed 88-unit header.
                int detailY = y + 28;
                if (store != null)
                {
                    detailY = DrawOptionalLine(graphics, store.Address, detailFont, x, detailY);
                    detailY = DrawOptionalLine(graphics, JoinContact(store.Phone, store.Email), detailFont, x, detailY);
                    detailY = DrawOptionalLine(graphics, JoinRegistration(store.VatNumber, store.RegistrationNumber), detailFont, x, detailY);
                }
                DrawRight(graphics, title, titleFont, Brushes.Black, bounds.Right, y);
                DrawRight(graphics, subtitle, subFont, Brushes.DimGray, bounds.Right, y + 32);
            }

            // The header height is fixed whatever is drawn, so the rule sits at Top + 88 and
            // content resumes at Top + 100 (145 on the default page).
            int lineY = y + 88;
            graphics.DrawLine(Pens.Black, bounds.Left, lineY, bounds.Right, lineY);
            return lineY + 12;
        }

        private static int DrawCustomerBlock(Graphics graphics, Rectangle bounds, int y, AccountItem account)
        {
            using (Font labelFont = new Font("Segoe UI", 8F, FontStyle.Bold))
            using (Font valueFont = new Font("Segoe UI", 10F))
            {
                graphics.DrawString("BILL TO / ACCOUNT", labelFont, Brushes.DimGray, bounds.Left, y);
                // A null account still reserves the full 58-unit block, with blank values.
                graphics.DrawString(account == null ? "" : account.Name, valueFont, Brushes.Black, bounds.Left, y + 16);
                graphics.DrawString("Account No: " + (account == null ? "" : account.AccountNo), valueFont, Brushes.Black, bounds.Left, y + 35);
            }
            return y + 58;
        }

        private static int DrawTableHeader(Graphics graphics, int x, int y, params Column[] columns)
        {
            // The dark header bar spans the sum of the column widths. It matches the row width
            // because the callers pass the same widths to both.
            int width = 0;
            foreach (Column column in columns)
            {
                width += column.Width;
            }

            using (SolidBrush brush = new SolidBrush(Color.FromArgb(35, 55, 70)))
            using (Font font = new Font("Segoe UI", 8F, FontStyle.Bold))
            {
                graphics.FillRectangle(brush, x, y, width, 28);
                int cellX = x;
                foreach (Column column in columns)
                {
                    // Text is inset 4 units on each side of its column, and right-aligned columns
                    // put numbers against the right inset.
                    DrawCellText(graphics, column.Text, font, Brushes.White, new Rectangle(cellX + 4, y, column.Width - 8, 28), column.RightAligned);
                    cellX += column.Width;
                }
            }
            return y + 28;
        }

        private static int DrawStatementRow(Graphics graphics, int x, int y, string date, string description, string reference, string amount, string balance, int dateWidth, int descriptionWidth, int referenceWidth, int amountWidth, int balanceWidth, bool bold)
        {
            using (Font font = new Font("Segoe UI", 8F, bold ? FontStyle.Bold : FontStyle.Regular))
            {
                int cellX = x;
                // Each cell is inset 3 units per side and 25 high, the same height the pagination
                // loops assume per row.
                DrawCellText(graphics, date, font, Brushes.Black, new Rectangle(cellX + 3, y, dateWidth - 6, 25), false);
                cellX += dateWidth;
                DrawCellText(graphics, description, font, Brushes.Black, new Rectangle(cellX + 3, y, descriptionWidth - 6, 25), false);
                cellX += descriptionWidth;
                DrawCellText(graphics, reference, font, Brushes.Black, new Rectangle(cellX + 3, y, referenceWidth - 6, 25), false);
                cellX += referenceWidth;
                DrawCellText(graphics, amount, font, Brushes.Black, new Rectangle(cellX + 3, y, amountWidth - 6, 25), true);
                cellX += amountWidth;
                DrawCellText(graphics, balance, font, Brushes.Black, new Rectangle(cellX + 3, y, balanceWidth - 6, 25), true);
            }
            // A light rule under the row marks its bottom edge. The next row starts on that rule.
            graphics.DrawLine(Pens.LightGray, x, y + 25, x + dateWidth + descriptionWidth + referenceWidth + amountWidth + balanceWidth, y + 25);
            return y + 25;
        }

        private static int DrawInvoiceRow(Graphics graphics, int x, int y, AccountInvoiceLine line, int quantityWidth, int descriptionWidth, int unitWidth, int discountWidth, int taxWidth, int totalWidth)
        {
            using (Font font = new Font("Segoe UI", 8F))
            {
                int cellX = x;
                // The quantity shows up to four decimals with no trailing zeros, so 2 prints as 2
                // and 1.5 as 1.5.
                DrawCellText(graphics, line.Quantity.ToString("0.####"), font, Brushes.Black, new Rectangle(cellX + 3, y, quantityWidth - 6, 25), true);
                cellX += quantityWidth;
                DrawCellText(graphics, line.Description, font, Brushes.Black, new Rectangle(cellX + 3, y, descriptionWidth - 6, 25), false);
                cellX += descriptionWidth;
                DrawCellText(graphics, Money(line.UnitPrice), font, Brushes.Black, new Rectangle(cellX + 3, y, unitWidth - 6, 25), true);
                cellX += unitWidth;
                DrawCellText(graphics, Money(line.Discount), font, Brushes.Black, new Rectangle(cellX + 3, y, discountWidth - 6, 25), true);
                cellX += discountWidth;
                DrawCellText(graphics, Money(line.TaxAmount), font, Brushes.Black, new Rectangle(cellX + 3, y, taxWidth - 6, 25), true);
                cellX += taxWidth;
                DrawCellText(graphics, Money(line.LineTotal), font, Brushes.Black, new Rectangle(cellX + 3, y, totalWidth - 6, 25), true);
            }
            graphics.DrawLine(Pens.LightGray, x, y + 25, x + quantityWidth + descriptionWidth + unitWidth + discountWidth + taxWidth + totalWidth, y + 25);
            return y + 25;
        }

        private static int DrawAmountSummary(Graphics graphics, Rectangle bounds, int y, string label, decimal amount, bool bold)
        {
            using (Font font = new Font("Segoe UI", bold ? 10F : 8.5F, bold ? FontStyle.Bold : FontStyle.Regular))
            {
                // The label is right-aligned 115 units left of the margin, and the amount is
                // right-aligned on the margin itself.
                DrawRight(graphics, label, font, Brushes.Black, bounds.Right - 115, y);
                DrawRight(graphics, Money(amount), font, Brushes.Black, bounds.Right, y);
            }
            // Bold summary lines advance 25 units and regular ones 20. The pagination reserves
            // rely on these steps.
            return y + (bold ? 25 : 20);
        }

        private static void DrawPageFooter(Graphics graphics, Rectangle bounds, int pageNumber)
        {
            // The footer sits 20 units above the bottom margin, inside the space both page layouts
            // hold back from their rows.
            int y = bounds.Bottom - 20;
            graphics.DrawLine(Pens.LightGray, bounds.Left, y - 6, bounds.Right, y - 6);
            using (Font font = new Font("Segoe UI", 7.5F))
            {
                graphics.DrawString("Generated by PrinoRia Back Office", font, Brushes.DimGray, bounds.Left, y);
                DrawRight(graphics, "Page " + pageNumber, font, Brushes.DimGray, bounds.Right, y);
            }
        }

        private static void DrawCellText(Graphics graphics, string text, Font font, Brush brush, Rectangle rectangle, bool rightAligned)
        {
            // NoWrap with ellipsis trimming keeps every cell to one line, so a long description is
            // cut with an ellipsis and cannot grow the fixed row height.
            using (StringFormat format = new StringFormat { Alignment = rightAligned ? StringAlignment.Far : StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                graphics.DrawString(text ?? "", font, brush, rectangle, format);
            }
        }

        private static void DrawRight(Graphics graphics, string text, Font font, Brush brush, float right, float y)
        {
            // Measuring the text and subtracting its width puts the text's right edge at the given
            // x.
            SizeF size = graphics.MeasureString(text ?? "", font);
            graphics.DrawString(text ?? "", font, brush, right - size.Width, y);
        }

        private static int DrawOptionalLine(Graphics graphics, string text, Font font, float x, int y)
        {
            // Blank or missing values draw nothing and do not advance y, so later detail lines
            // move up to fill the gap.
            if (string.IsNullOrWhiteSpace(text))
            {
                return y;
            }

            graphics.DrawString(text, font, Brushes.DimGray, x, y);
            return y + 15;
        }

        private static string JoinContact(string phone, string email)
        {
            // If both values are blank this returns the email or an empty string, which
            // DrawOptionalLine then skips.
            if (string.IsNullOrWhiteSpace(phone)) return email ?? "";
            if (string.IsNullOrWhiteSpace(email)) return phone;
            return phone + "  |  " + email;
        }

        private static string JoinRegistration(string vatNumber, string registrationNumber)
        {
            string vat = string.IsNullOrWhiteSpace(vatNumber) ? "" : "VAT: " + vatNumber;
            string reg = string.IsNullOrWhiteSpace(registrationNumber) ? "" : "Reg: " + registrationNumber;
            // Reuses the contact join, so the output is "VAT: x  |  Reg: y", one half alone, or an
            // empty string.
            return JoinContact(vat, reg);
        }

        private static string Money(decimal amount)
        {
            // N2 uses the current culture's digit grouping and decimal separator.
            return "R " + amount.ToString("N2");
        }

        private static string SignedMoney(decimal amount)
        {
            if (amount == 0)
            {
                return Money(0);
            }
            // The minus sign goes before the currency prefix, so -12.5 becomes "-R 12.50" rather
            // than the sign appearing after "R ".
            return amount < 0 ? "-R " + Math.Abs(amount).ToString("N2") : "R " + amount.ToString("N2");
        }

        private static Rectangle FitImage(Image image, Rectangle bounds)
        {
            // The smaller of the two ratios keeps the aspect ratio. A 300 by 100 logo gives
            // min(0.35, 0.72) = 0.35, so it is drawn at 105 by 35 and offset (72 - 35) / 2 = 18
            // down to center it vertically.
            float scale = Math.Min((float)bounds.Width / image.Width, (float)bounds.Height / image.Height);
            int width = (int)(image.Width * scale);
            int height = (int)(image.Height * scale);
            return new Rectangle(bounds.Left, bounds.Top + (bounds.Height - height) / 2, width, height);
        }

        private static Image LoadLogo(StoreProfile store)
        {
            // A missing path or a nonexistent file yields no logo, and the header then starts the
            // store text at the left margin.
            if (store == null || string.IsNullOrWhiteSpace(store.StoreLogoPath) || !File.Exists(store.StoreLogoPath))
            {
                return null;
            }

            using (FileStream stream = File.OpenRead(store.StoreLogoPath))
            using (Image image = Image.FromStream(stream))
            {
                // An image read with FromStream needs its stream kept open. Copying into a new
                // Bitmap lets the file and stream close here while the copy remains usable.
                return new Bitmap(image);
            }
        }

        private void DisposeLogo()
        {
            if (_logo != null)
            {
                _logo.Dispose();
                _logo = null;
            }
        }

        private void PrintDocument(object sender, EventArgs e)
        {
            using (PrintDialog dialog = new PrintDialog { Document = _printDocument, UseEXDialog = true })
            {
                // Print runs the same BeginPrint, PrintPage and EndPrint cycle as the preview, so
                // counters and logo start fresh.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Mono's preview control leaves its own controller on the document, which
                    // would only render the preview again.
                    if (_printDocument.PrintController.IsPreview)
                        _printDocument.PrintController = new StandardPrintController();
                    _printDocument.Print();
                }
            }
        }

        private void ShowPageSetup(object sender, EventArgs e)
        {
            // Orientation is locked, so the pages stay portrait as the column widths expect. Paper
            // size and margins can change and alter how many rows fit.
            using (PageSetupDialog dialog = new PageSetupDialog { Document = _printDocument, AllowMargins = true, AllowOrientation = false, AllowPaper = true, AllowPrinter = true })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Invalidating makes the preview rerun the document with the new settings,
                    // starting again from BeginPrint.
                    _preview.InvalidatePreview();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The print document is not in the Controls collection, so it is disposed here.
                // The preview control is disposed by the base form.
                _printDocument.Dispose();
                DisposeLogo();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// An immutable header cell description: caption, width in page units, and whether its text
        /// is right-aligned.
        /// </summary>
        private sealed class Column
        {
            public Column(string text, int width, bool rightAligned)
            {
                Text = text;
                Width = width;
                RightAligned = rightAligned;
            }

            public string Text { get; }
            public int Width { get; }
            public bool RightAligned { get; }
        }
    }
}
