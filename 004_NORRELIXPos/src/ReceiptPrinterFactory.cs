/*
 * Picks the receipt printer for the configured output mode: the serial ESC/POS printer for
 * SerialReceiptPrinter, and otherwise a printer-driver printer that draws the receipt with
 * ReceiptDocumentRenderer on the named printer, the same drawing the receipt preview prints.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;

namespace NORRELIX.Pos
{
    internal static class ReceiptPrinterFactory
    {
        public static IReceiptPrinter Create(ReceiptPrinterOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            if (options.OutputMode == ReceiptOutputMode.SerialReceiptPrinter)
                return new SerialReceiptPrinter(options);

            return new WindowsReceiptPrinter(options.WindowsPrinterName);
        }
    }

    /// <summary>
    /// Prints one receipt as a single page on a printer-driver queue. A blank printer name uses the
    /// machine's default printer. No print-progress dialog is shown, since receipts print while
    /// the cashier keeps working.
    /// </summary>
    internal sealed class WindowsReceiptPrinter : IReceiptPrinter, IDisposable
    {
        private readonly string _printerName;

        public WindowsReceiptPrinter(string printerName)
        {
            _printerName = (printerName ?? string.Empty).Trim();
        }

        public void PrintReceipt(string receiptText, string documentName)
        {
            using (var printDoc = new PrintDocument())
            {
                if (_printerName.Length > 0)
                    printDoc.PrinterSettings.PrinterName = _printerName;

                if (!printDoc.PrinterSettings.IsValid)
                {
                    throw new ReceiptPrinterException(_printerName.Length > 0
                        ? "The receipt printer " + _printerName + " is not installed. Open POS Settings and select an installed printer."
                        : "No default printer is installed. Open POS Settings and select the receipt printer.");
                }

                printDoc.DocumentName = string.IsNullOrWhiteSpace(documentName) ? "Receipt" : documentName;
                printDoc.PrintController = new StandardPrintController();
                ReceiptDocumentRenderer.ConfigurePrintDocument(printDoc);
                printDoc.PrintPage += (sender, e) =>
                {
                    ReceiptDocumentRenderer.DrawReceipt(e.Graphics, PageBounds(e), receiptText);
                    e.HasMorePages = false;
                };

                try
                {
                    printDoc.Print();
                }
                catch (InvalidPrinterException exception)
                {
                    throw new ReceiptPrinterException("The receipt printer " + _printerName + " could not be used.", exception);
                }
                catch (System.ComponentModel.Win32Exception exception)
                {
                    throw new ReceiptPrinterException("The receipt could not be sent to the printer. " + exception.Message, exception);
                }
            }
        }

        /// <summary>
        /// The margin bounds to draw a receipt page in, with the page's graphics set up for Mono's
        /// print surface (also used by the receipt preview's Print).
        /// </summary>
        internal static Rectangle PageBounds(PrintPageEventArgs e)
        {
            if (Type.GetType("Mono.Runtime") != null)
            {
                // Mono's print surface takes a unit as a point whatever the page unit and draws
                // fonts at 96/72 of their size. Scaling the layout in hundredths of an inch to
                // points draws the page as on Windows.
                e.Graphics.PageUnit = GraphicsUnit.Point;
                e.Graphics.ScaleTransform(0.72f, 0.72f);
            }

            return e.MarginBounds;
        }

        public void Dispose()
        {
        }
    }
}
