/*
 * Declares the two receipt output modes, a byte-sized text alignment, and the printer contract:
 * print one receipt's text under a document name, then dispose.
 */
using System;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    internal enum ReceiptOutputMode
    {
        WindowsPrinter,
        SerialReceiptPrinter
    }

    internal enum ReceiptTextAlignment : byte
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    internal interface IReceiptPrinter : IDisposable
    {
        void PrintReceipt(string receiptText, string documentName);
    }
}
