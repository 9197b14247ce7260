/*
 * Turns plain receipt text into styled output, both as a read-only RichTextBox preview and as
 * drawing on a Graphics for narrow receipt paper. Both paths split the text into lines and give
 * the first real line a bold header style. Each line is then tried as a left label and a right
 * amount column. The preview only appends text with fonts. DrawReceipt measures every line and
 * moves a running y down, so wrapped text pushes later lines lower. ConfigurePrintDocument sets
 * margins and paper size on a PrintDocument before it prints.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
   /// <summary>
   /// The amounts are nullable, so each can be left unset instead of being reported as zero.
   /// </summary>
   internal sealed class TenderPreviewEventArgs : EventArgs
   {
      public string TenderCode { get; set; }
      public decimal? TenderedAmount { get; set; }
      public decimal? ChangeAmount { get; set; }
      public decimal? BalanceDue { get; set; }
   }

   internal static class ReceiptDocumentRenderer
   {
      private const string FooterLine = "PrinoRia powered by Caldavel";
      private const string PrimaryFontName = "Myriad Pro";
      private const string FallbackFontName = "Segoe UI";
      private const int PreviewReceiptWidthPx = 340;
      /// <summary>
      /// Page sizes here are in hundredths of an inch, as PrintDocument uses them, so 315 gives a
      /// page 3.15 inches wide.
      /// </summary>
      private const int ReceiptPaperWidthHundredths = 315;
      private const int ReceiptTopBottomHundredths = 8;
      private const int ReceiptLeftRightHundredths = 4;
      private const float DrawPaddingPx = 4f;
      private const float ColumnGapPx = 10f;
      /// <summary>
      /// The right column takes 34% of the drawable width, at least 52 px. The inset then moves it
      /// 24 px left, toward the label.
      /// </summary>
      private const float RightColumnReserveRatio = 0.34f;
      private const float RightColumnInsetPx = 24f;

      /// <summary>
      /// Shared by every measure and draw call; LineLimit lays out only whole lines, so a last line
      /// that fits only partly is not drawn cut in half.
      /// </summary>
      private static readonly StringFormat LeftTopFormat = new StringFormat(StringFormat.GenericTypographic)
      {
         Alignment = StringAlignment.Near,
         LineAlignment = StringAlignment.Near,
         FormatFlags = StringFormatFlags.LineLimit
      };

      public static void ConfigurePrintDocument(PrintDocument printDoc)
      {
         if (printDoc == null)
         {
            return;
         }

         // The order is left, right, top, bottom: 0.04 inch at the sides and 0.08 inch at top and
         // bottom.
         printDoc.DefaultPageSettings.Margins = new Margins(
            ReceiptLeftRightHundredths,
            ReceiptLeftRightHundredths,
            ReceiptTopBottomHundredths,
            ReceiptTopBottomHundredths);

         try
         {
            // The page is 12 inches tall; if creating or assigning the paper size throws, the
            // printer's default paper stays.
            printDoc.DefaultPageSettings.PaperSize = new PaperSize(
               "80mm Receipt",
               ReceiptPaperWidthHundredths,
               1200);
         }
         catch
         {
         }
      }

      public static void PopulatePreview(RichTextBox box, string receiptText)
      {
         if (box == null)
         {
            return;
         }

         box.Clear();
         box.ReadOnly = true;
         box.BackColor = Color.White;
         box.BorderStyle = BorderStyle.None;
         box.WordWrap = true;
         box.RightMargin = PreviewReceiptWidthPx;

         bool headerApplied = false;
         foreach (string rawLine in SplitLines(receiptText))
         {
            // headerApplied is passed by reference and starts false on each call, so only the
            // first qualifying line of this receipt becomes the bold header.
            ReceiptLineStyle style = GetLineStyle(rawLine, ref headerApplied);
            string line = FormatLine(rawLine);

            box.SelectionFont = CreateFont(style.Size, style.Style);
            box.SelectionColor = Color.Black;
            box.SelectionAlignment = HorizontalAlignment.Left;

            string left;
            string right;
            // Unlike DrawReceipt, the preview adds no R prefix to amounts; it only joins the two
            // columns with four spaces.
            if (TrySplitColumns(line, out left, out right))
            {
               string composed = (left + "    " + right).TrimEnd();
               box.AppendText(composed + Environment.NewLine);
            }
            else
            {
               box.AppendText(line + Environment.NewLine);
            }
         }

         box.SelectionStart = 0;
         box.SelectionLength = 0;
      }

      public static void DrawReceipt(Graphics graphics, Rectangle bounds, string receiptText)
      {
         if (graphics == null)
         {
            return;
         }

         RectangleF layout = RectangleF.Inflate(bounds, -DrawPaddingPx, -DrawPaddingPx);
         float y = layout.Top;
         int maxWidth = (int)Math.Max(0, layout.Width);
         float leftX = layout.Left;
         bool headerApplied = false;

         foreach (string rawLine in SplitLines(receiptText))
         {
            ReceiptLineStyle style = GetLineStyle(rawLine, ref headerApplied);
            string line = FormatLine(rawLine);
            using (Font font = CreateFont(style.Size, style.Style))
            {
               string left;
               string right;
               if (TrySplitColumns(line, out left, out right))
               {
                  right = NormalizeRightColumnText(right);

                  // For a 300 px layout width: reserve max(52, 102) = 102 px and left width 300 -
                  // 102 - 10 = 188 px. The right box starts 188 + 10 - 24 = 174 px from the left
                  // edge, and its text is right aligned.
                  float reservedRightWidth = Math.Max(52f, maxWidth * RightColumnReserveRatio);
                  float leftWidth = Math.Max(0f, maxWidth - reservedRightWidth - ColumnGapPx);

                  // Empty text is measured as a single space, so a blank column still gets one
                  // line's height.
                  string nonEmptyLeft = string.IsNullOrEmpty(left) ? " " : left;
                  SizeF leftSize = graphics.MeasureString(nonEmptyLeft, font, (int)Math.Max(1f, leftWidth), LeftTopFormat);

                  string nonEmptyRight = string.IsNullOrEmpty(right) ? " " : right;
                  SizeF rightSize = graphics.MeasureString(nonEmptyRight, font, (int)Math.Max(1f, reservedRightWidth), LeftTopFormat);

                  // Row height is the taller of the two wrapped columns and never less than one
                  // font line. A long name that wraps keeps its amount on its first line and
                  // pushes the next row down.
                  float requiredHeight = Math.Max(font.GetHeight(graphics), Math.Max(leftSize.Height, rightSize.Height));

                  RectangleF leftRect = new RectangleF(leftX, y, leftWidth, requiredHeight + 2f);
                  RectangleF rightRect = new RectangleF(
                     leftX + leftWidth + ColumnGapPx - RightColumnInsetPx,
                     y,
                     reservedRightWidth,
                     requiredHeight + 2f);

                  graphics.DrawString(left, font, Brushes.Black, leftRect, LeftTopFormat);

                  using (StringFormat farFormat = new StringFormat(LeftTopFormat))
                  {
                     farFormat.Alignment = StringAlignment.Far;
                     graphics.DrawString(right, font, Brushes.Black, rightRect, farFormat);
                  }

                  // y moves down in whole pixels: the row height plus 2 px of spacing, rounded up.
                  y += (int)Math.Ceiling(requiredHeight + 2f);
               }
               else
               {
                  string nonEmpty = string.IsNullOrEmpty(line) ? " " : line;
                  SizeF size = graphics.MeasureString(nonEmpty, font, maxWidth, LeftTopFormat);
                  float requiredHeight = Math.Max(font.GetHeight(graphics), size.Height);
                  RectangleF rect = new RectangleF(leftX, y, maxWidth, requiredHeight + 2f);

                  graphics.DrawString(line, font, Brushes.Black, rect, LeftTopFormat);
                  y += (int)Math.Ceiling(requiredHeight + 2f);
               }
            }
         }
      }

      private static string[] SplitLines(string receiptText)
      {
         // Windows line ends and lone CR both become LF before the split. Null text gives one
         // empty line. Empty entries are kept, so blank lines still take space.
         return (receiptText ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { '\n' }, StringSplitOptions.None);
      }

      private static string FormatLine(string line)
      {
         string text = (line ?? string.Empty).TrimEnd();
         return string.IsNullOrEmpty(text) ? string.Empty : text;
      }

      private static bool TrySplitColumns(string line, out string left, out string right)
      {
         left = string.Empty;
         right = string.Empty;

         string text = (line ?? string.Empty).Trim();
         if (text.Length == 0)
         {
            return false;
         }

         // The last run of three spaces is the column break, so "Bread x2   25.00" splits into
         // "Bread x2" and "25.00". Both halves must be non-empty.
         int separatorIndex = text.LastIndexOf("   ", StringComparison.Ordinal);
         if (separatorIndex > 0)
         {
            left = text.Substring(0, separatorIndex).TrimEnd();
            right = text.Substring(separatorIndex).Trim();
            return left.Length > 0 && right.Length > 0;
         }

         // A line without a triple space is split only when it starts with a known summary label.
         return TrySplitSummaryLine(text, out left, out right);
      }

      private static bool TrySplitSummaryLine(string text, out string left, out string right)
      {
         left = string.Empty;
         right = string.Empty;

         int colonIndex = text.IndexOf(':');
         // A colon at the start or as the last character cannot separate a label from a value.
         if (colonIndex <= 0 || colonIndex >= text.Length - 1)
         {
            return false;
         }

         string label = text.Substring(0, colonIndex).Trim();
         string value = text.Substring(colonIndex + 1).Trim();
         if (value.Length == 0)
         {
            return false;
         }

         // Labels must match exactly, case included. "Total: 45.00" becomes "Total:" and "45.00",
         // while "TOTAL: 45.00" or an unknown label stays one line, as does the store's VAT
         // number ("VAT: 4111111111"), which has no decimals as the VAT amount has.
         if (label == "VAT" && value.IndexOfAny(new[] { '.', ',' }) < 0)
         {
            return false;
         }
         switch (label)
         {
            case "Subtotal":
            case "Discount":
            case "VAT":
            case "Total":
            case "Paid":
            case "Balance":
            case "Tender":
            case "Change":
            case "Refund":
               left = label + ":";
               right = value;
               return true;
            default:
               return false;
         }
      }

      private static string NormalizeRightColumnText(string text)
      {
         string value = (text ?? string.Empty).Trim();
         if (value.Length == 0)
         {
            return value;
         }

         // Examples: "25.00" becomes "R 25.00" and "2 x 12.50" becomes "2 x R 12.50". Text that
         // already starts with "R ", or has no trailing number, is left as it is.
         if (value.StartsWith("R ", StringComparison.OrdinalIgnoreCase))
         {
            return value;
         }

         if (LooksLikeAmount(value))
         {
            return "R " + value;
         }

         int lastSpace = value.LastIndexOf(' ');
         if (lastSpace > 0)
         {
            string prefix = value.Substring(0, lastSpace).TrimEnd();
            string amount = value.Substring(lastSpace + 1).Trim();
            if (prefix.Length > 0 && LooksLikeAmount(amount))
            {
               return prefix + " R " + amount;
            }
         }

         return value;
      }

      private static bool LooksLikeAmount(string text)
      {
         decimal amount;
         // Invariant culture with NumberStyles.Number accepts a sign, a decimal point and
         // thousands commas, so "1,250.00" and "-5.00" both count as amounts.
         return decimal.TryParse(
            (text ?? string.Empty).Trim(),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out amount);
      }

      private static ReceiptLineStyle GetLineStyle(string line, ref bool headerApplied)
      {
         string trimmed = (line ?? string.Empty).Trim();

         // Blank lines, the footer line and "Thank you" are passed over when picking the header,
         // so the header is the first other line.
         if (!headerApplied && !string.IsNullOrWhiteSpace(trimmed) && trimmed != FooterLine && trimmed != "Thank you")
         {
            headerApplied = true;
            return new ReceiptLineStyle(12.5f, FontStyle.Bold);
         }

         // The footer line prints at 8 pt; all other lines use 10 pt regular.
         if (trimmed == FooterLine)
         {
            return new ReceiptLineStyle(8f, FontStyle.Regular);
         }

         return new ReceiptLineStyle(10f, FontStyle.Regular);
      }

      private static Font CreateFont(float size, FontStyle style)
      {
         // If the primary font is not installed or cannot be created, the fallback font is used at
         // the same size and style.
         try
         {
            Font font = new Font(PrimaryFontName, size, style);
            if (!string.Equals(font.Name, PrimaryFontName, StringComparison.OrdinalIgnoreCase))
            {
               font.Dispose();
               return new Font(FallbackFontName, size, style);
            }

            return font;
         }
         catch
         {
            return new Font(FallbackFontName, size, style);
         }
      }

      private struct ReceiptLineStyle
      {
         public ReceiptLineStyle(float size, FontStyle style)
         {
            Size = size;
            Style = style;
         }

         public float Size { get; }
         public FontStyle Style { get; }
      }
   }
}
