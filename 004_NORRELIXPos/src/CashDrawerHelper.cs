/*
 * Opens the cash drawer that hangs off the receipt printer. In serial receipt mode with the
 * drawer pulse switched on, the pulse goes out through the serial ESC/POS printer. Otherwise the
 * terminal's kick sequence (cash_drawer_kick, comma-separated byte values such as
 * "27,112,0,25,250") is sent as a raw job to the drawer printer (cash_drawer_printer), or to the
 * receipt printer when no drawer printer is named. Failures come back as text, never as
 * exceptions, so a sale that is already saved is never undone by the drawer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace NORRELIX.Pos
{
    internal static class CashDrawerHelper
    {
        private const string DefaultKickSequence = "27,112,0,25,250";

        /// <summary>
        /// True when a sale paid in cash should open the drawer by itself: in serial mode when the
        /// serial drawer pulse is switched on, in printer-driver mode when a drawer printer is
        /// set for this terminal.
        /// </summary>
        public static bool IsAutomaticDrawerPulseEnabled()
        {
            ReceiptPrinterOptions options = ReceiptPrinterOptions.Load();
            if (options.OutputMode == ReceiptOutputMode.SerialReceiptPrinter && options.PulseCashDrawer)
                return true;

            return !string.IsNullOrWhiteSpace(ConfigStore.GetTerminalValue("cash_drawer_printer", string.Empty, false));
        }

        public static bool TryKickDrawer(out string error)
        {
            error = string.Empty;
            try
            {
                ReceiptPrinterOptions options = ReceiptPrinterOptions.Load();
                if (options.OutputMode == ReceiptOutputMode.SerialReceiptPrinter && options.PulseCashDrawer)
                {
                    using (var printer = new SerialReceiptPrinter(options))
                        printer.PulseCashDrawer();
                    return true;
                }

                string printerName = (ConfigStore.GetTerminalValue("cash_drawer_printer", string.Empty, false) ?? string.Empty).Trim();
                if (printerName.Length == 0)
                    printerName = options.WindowsPrinterName;
                if (string.IsNullOrWhiteSpace(printerName))
                {
                    error = "No cash drawer printer is set. Open POS Settings and select the drawer printer.";
                    return false;
                }

                byte[] kick;
                if (!TryParseKickSequence(ConfigStore.GetTerminalValue("cash_drawer_kick", DefaultKickSequence, false), out kick))
                {
                    error = "The cash drawer kick sequence is invalid. Enter byte values from 0 to 255 separated by commas.";
                    return false;
                }

                SendRaw(printerName, kick);
                return true;
            }
            catch (Exception ex)
            {
                ReceiptPrinterLog.Write("cash drawer kick", ex);
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A blank stored sequence uses the default pulse. Values may be separated by commas or
        /// spaces.
        /// </summary>
        private static bool TryParseKickSequence(string text, out byte[] bytes)
        {
            bytes = null;
            string value = (text ?? string.Empty).Trim();
            if (value.Length == 0)
                value = DefaultKickSequence;

            var list = new List<byte>();
            foreach (string part in value.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                byte b;
                if (!byte.TryParse(part.Trim(), out b))
                    return false;
                list.Add(b);
            }

            if (list.Count == 0)
                return false;
            bytes = list.ToArray();
            return true;
        }

        /// <summary>
        /// Sends the bytes to the printer queue unchanged, so the printer passes the pulse to the
        /// drawer port. On Windows this is a RAW spooler job; elsewhere the job goes to the CUPS
        /// queue of the same name with the raw option.
        /// </summary>
        private static void SendRaw(string printerName, byte[] bytes)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
            {
                SendRawToCups(printerName, bytes);
                return;
            }

            IntPtr printer;
            if (!OpenPrinter(printerName.Normalize(), out printer, IntPtr.Zero))
                throw new ReceiptPrinterException("The cash drawer printer " + printerName + " could not be opened.");
            try
            {
                var doc = new DOCINFOA { pDocName = "Cash Drawer", pDataType = "RAW" };
                if (!StartDocPrinter(printer, 1, doc))
                    throw new ReceiptPrinterException("The cash drawer job could not be started on " + printerName + ".");
                try
                {
                    if (!StartPagePrinter(printer))
                        throw new ReceiptPrinterException("The cash drawer job could not be started on " + printerName + ".");
                    IntPtr unmanaged = Marshal.AllocCoTaskMem(bytes.Length);
                    try
                    {
                        Marshal.Copy(bytes, 0, unmanaged, bytes.Length);
                        int written;
                        if (!WritePrinter(printer, unmanaged, bytes.Length, out written) || written != bytes.Length)
                            throw new ReceiptPrinterException("The cash drawer pulse could not be sent to " + printerName + ".");
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(unmanaged);
                        EndPagePrinter(printer);
                    }
                }
                finally
                {
                    EndDocPrinter(printer);
                }
            }
            finally
            {
                ClosePrinter(printer);
            }
        }

        private static void SendRawToCups(string printerName, byte[] bytes)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, bytes);
                var startInfo = new ProcessStartInfo("lp", "-d \"" + printerName.Replace("\"", string.Empty) + "\" -o raw -t \"Cash Drawer\" \"" + path + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(startInfo))
                {
                    string stderr = process.StandardError.ReadToEnd();
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new ReceiptPrinterException("The cash drawer pulse could not be sent to " + printerName + ". " + stderr.Trim());
                }
            }
            finally
            {
                try { File.Delete(path); } catch { }
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);
    }
}
