/*
 * Prints a web order as a packing slip on a roll receipt printer with System.Drawing printing.
 * Print checks its input, then builds a fresh PrintDocument for each copy with a roll-sized page
 * and small margins, and renders the same order on every copy. RenderPage lays the slip out top to
 * bottom with a running y that each Draw helper advances by the height it used, so the order of
 * the calls is the layout. The page handler never sets HasMorePages, so each job is one page and
 * anything past the page end is not printed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Drawing.Printing;

namespace NORRELIX.Shared
{
    /// <summary>
    /// Caller-filled data holder. Lines starts empty and can only be added to, and Total is printed
    /// as given, not summed from the lines.
    /// </summary>
    internal sealed class WebOrderPrintData
    {
        public string StoreName { get; set; }
        public string StoreCode { get; set; }
        public string OrderNumber { get; set; }
        public string Reference { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string CapturedBy { get; set; }
        public string Notes { get; set; }
        public DateTime CreatedAt { get; set; }
        public decimal Total { get; set; }
        public List<WebOrderPrintLine> Lines { get; } = new List<WebOrderPrintLine>();
    }

    /// <summary>
    /// LineTotal is printed as given, not computed from Quantity and UnitPrice.
    /// </summary>
    internal sealed class WebOrderPrintLine
    {
        public string Description { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal LineTotal { get; set; }
    }

    internal static class WebOrderPrintRenderer
    {
        /// <summary>
        /// Margins are in hundredths of an inch, as Margins expects: 0.08 inch top and bottom and
        /// 0.04 inch left and right.
        /// </summary>
        private const int ReceiptTopBottomHundredths = 8;
        private const int ReceiptLeftRightHundredths = 4;
        /// <summary>
        /// Moves the right column's box left by this amount, in the print graphics' units.
        /// </summary>
        private const float RightColumnInsetPx = 32;

        /// <summary>
        /// Copies is clamped to 1 through 5, so 0 prints one copy and 9 prints five. Each copy
        /// creates, prints and disposes its own document while the printer copy count stays at 1. A
        /// blank printer name or null order throws before anything prints.
        /// </summary>
        public static void Print(string printerName, int paperWidthMm, int copies, WebOrderPrintData order)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                throw new InvalidOperationException("No web-order printer is configured.");
            }

            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            int safeCopies = Math.Max(1, Math.Min(5, copies));
            for (int copy = 0; copy < safeCopies; copy++)
            {
                using (PrintDocument document = CreateDocument(printerName, paperWidthMm))
                {
                    document.PrintPage += (sender, eventArgs) =>
                    {
                        if (Type.GetType("Mono.Runtime") != null)
                        {
                            // Mono's print surface takes a unit as a point whatever the page unit and
                            // draws fonts at 96/72 of their size. Scaling the layout in hundredths of
                            // an inch to points draws the slip as on Windows.
                            eventArgs.Graphics.PageUnit = GraphicsUnit.Point;
                            eventArgs.Graphics.ScaleTransform(0.72f, 0.72f);
                        }

                        RenderPage(eventArgs.Graphics, eventArgs.MarginBounds, order);
                    };
                    document.Print();
                }
            }
        }

        private static PrintDocument CreateDocument(string printerName, int paperWidthMm)
        {
            // Any width other than 58 falls back to the 80 mm size. Paper sizes are given in
            // hundredths of an inch.
            int widthHundredths = paperWidthMm == 58 ? 228 : 315;
            // StandardPrintController prints without showing a status dialog. OriginAtMargins
            // false means drawing coordinates start at the page corner, which is why RenderPage
            // offsets by MarginBounds.
            PrintDocument document = new PrintDocument
            {
                DocumentName = "PrinoRia Web Order",
                PrintController = new StandardPrintController(),
                OriginAtMargins = false
            };
            document.PrinterSettings.PrinterName = printerName.Trim();
            // IsValid is false when no installed printer matches the name. The document is
            // disposed before throwing because the caller never receives it.
            if (!document.PrinterSettings.IsValid)
            {
                document.Dispose();
                throw new InvalidOperationException("The configured printer is not available: " + printerName);
            }

            document.PrinterSettings.Copies = 1;
            document.DefaultPageSettings.PaperSize = new PaperSize(
                paperWidthMm == 58 ? "58 mm Roll" : "80 mm Roll",
                widthHundredths,
                1100);
            document.DefaultPageSettings.Margins = new Margins(ReceiptLeftRightHundredths, ReceiptLeftRightHundredths, ReceiptTopBottomHundredths, ReceiptTopBottomHundredths);
            return document;
        }

        private static void RenderPage(Graphics graphics, Rectangle bounds, WebOrderPrintData order)
        {
            using (Font normalFont = new Font("Segoe UI", 8.5f))
            using (Font smallFont = new Font("Segoe UI", 7.5f))
            using (Font boldFont = new Font("Segoe UI", 9f, FontStyle.Bold))
            using (Font titleFont = new Font("Segoe UI", 18f, FontStyle.Bold))
            using (Font largeFont = new Font("Segoe UI", 10f, FontStyle.Bold))
            {
                int y = bounds.Top;
                y = DrawCentered(graphics, order.StoreName, boldFont, bounds, y);
                y = DrawCentered(graphics, "WEB ORDER", boldFont, bounds, y + 2);
                y = DrawCentered(graphics, order.OrderNumber, titleFont, bounds, y + 3);
                // DrawRule does not move y, so each rule is followed by a manual step: a rule at
                // y+3 followed by y += 9 puts the next text 6 units below the line.
                DrawRule(graphics, bounds, y + 3);
                y += 9;
                y = DrawPair(graphics, "Created", order.CreatedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), normalFont, bounds, y);
                // Blank name and captured-by fall back to "Walk-in" and "Staff", while blank phone
                // and reference rows are left out entirely.
                y = DrawPair(graphics, "Customer", Safe(order.CustomerName, "Walk-in"), normalFont, bounds, y);
                if (!string.IsNullOrWhiteSpace(order.CustomerPhone))
                {
                    y = DrawPair(graphics, "Phone", order.CustomerPhone, normalFont, bounds, y);
                }
                y = DrawPair(graphics, "Captured by", Safe(order.CapturedBy, "Staff"), normalFont, bounds, y);
                if (!string.IsNullOrWhiteSpace(order.Reference))
                {
                    y = DrawPair(graphics, "Ref", order.Reference, smallFont, bounds, y);
                }

                DrawRule(graphics, bounds, y + 2);
                y += 8;

                // Each item prints a wrapped bold description, then a row with quantity and unit
                // price on the left and the line total on the right. For example, 2 at 12.5 with
                // total 25 prints "2 x R12.50" and "R25.00".
                foreach (WebOrderPrintLine line in order.Lines)
                {
                    y = DrawWrapped(graphics, line.Description, boldFont, bounds, y);
                    // Amounts use ToString without a culture, so the decimal separator follows the
                    // machine's current culture, while CreatedAt uses the invariant culture.
                    string quantityLine = FormatQuantity(line.Quantity) + " x R" + line.UnitPrice.ToString("0.00");
                    string totalText = "R" + line.LineTotal.ToString("0.00");
                    y = DrawPair(graphics, quantityLine, totalText, normalFont, bounds, y);
                }

                DrawRule(graphics, bounds, y + 2);
                y += 9;
                y = DrawPair(graphics, "TOTAL", "R" + order.Total.ToString("0.00"), largeFont, bounds, y);

                if (!string.IsNullOrWhiteSpace(order.Notes))
                {
                    DrawRule(graphics, bounds, y + 2);
                    y += 9;
                    y = DrawWrapped(graphics, "NOTES: " + order.Notes, boldFont, bounds, y);
                }

                DrawRule(graphics, bounds, y + 4);
                // The returned y is dropped because nothing is drawn after the footer.
                DrawCentered(graphics, "Packing copy", smallFont, bounds, y + 10);
            }
        }

        /// <summary>
        /// Draws one centred line, trimmed with an ellipsis if it is too wide. Its height is the
        /// font line height rounded up plus 2, and blank text still takes up the line.
        /// </summary>
        private static int DrawCentered(Graphics graphics, string text, Font font, Rectangle bounds, int y)
        {
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
            {
                int height = (int)Math.Ceiling(font.GetHeight(graphics)) + 2;
                graphics.DrawString(Safe(text, string.Empty), font, Brushes.Black, new RectangleF(bounds.Left, y, bounds.Width, height), format);
                return y + height;
            }
        }

        /// <summary>
        /// The left box is 45% of the width but never under 60. The right box starts
        /// RightColumnInsetPx before the left box's edge and is right-aligned, so values end
        /// RightColumnInsetPx short of the right margin. With width 300, the left box is 135 wide
        /// and the right text ends at 268.
        /// </summary>
        private static int DrawPair(Graphics graphics, string left, string right, Font font, Rectangle bounds, int y)
        {
            int height = (int)Math.Ceiling(font.GetHeight(graphics)) + 3;
            int leftWidth = Math.Max(60, bounds.Width * 45 / 100);
            using (StringFormat rightFormat = new StringFormat { Alignment = StringAlignment.Far, Trimming = StringTrimming.EllipsisCharacter })
            {
                graphics.DrawString(Safe(left, string.Empty), font, Brushes.Black, new RectangleF(bounds.Left, y, leftWidth, height));
                graphics.DrawString(Safe(right, string.Empty), font, Brushes.Black, new RectangleF(bounds.Left + leftWidth - RightColumnInsetPx, y, bounds.Width - leftWidth, height), rightFormat);
            }
            return y + height;
        }

        /// <summary>
        /// Measures the text wrapped to the full width, so a description needing two lines gets two
        /// lines' height plus 2. The height is never less than one line.
        /// </summary>
        private static int DrawWrapped(Graphics graphics, string text, Font font, Rectangle bounds, int y)
        {
            string safeText = Safe(text, string.Empty);
            SizeF size = graphics.MeasureString(safeText, font, bounds.Width);
            int height = Math.Max((int)Math.Ceiling(font.GetHeight(graphics)) + 2, (int)Math.Ceiling(size.Height) + 2);
            graphics.DrawString(safeText, font, Brushes.Black, new RectangleF(bounds.Left, y, bounds.Width, height));
            return y + height;
        }

        private static void DrawRule(Graphics graphics, Rectangle bounds, int y)
        {
            graphics.DrawLine(Pens.Black, bounds.Left, y, bounds.Right, y);
        }

        /// <summary>
        /// Whole quantities print without decimals and fractions with up to three: 3 gives "3",
        /// 1.25 gives "1.25" and 0.3333 gives "0.333".
        /// </summary>
        private static string FormatQuantity(decimal quantity)
        {
            return quantity == decimal.Truncate(quantity) ? quantity.ToString("0") : quantity.ToString("0.###");
        }

        /// <summary>
        /// Returns the fallback for null, empty or whitespace, and otherwise the trimmed text.
        /// </summary>
        private static string Safe(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }
    }
}
