/*
 * Holds the receipt-output settings of this terminal: the output mode, the named printer for the
 * printer-driver mode, and the serial port settings for a thermal printer on a COM port. Load
 * reads the terminal values that FrmReceiptPrinterSettings saves, each through the same parser and
 * fallback the form uses, so a missing or unreadable value takes its default. ValidateSerial
 * refuses settings the port could not open with, before any byte is sent.
 */
using System;
using System.Globalization;
using System.IO.Ports;

namespace NORRELIX.Pos
{
    internal sealed class ReceiptPrinterOptions
    {
        public ReceiptOutputMode OutputMode { get; set; } = ReceiptOutputMode.WindowsPrinter;
        /// <summary>
        /// Blank means the machine's default printer.
        /// </summary>
        public string WindowsPrinterName { get; set; } = string.Empty;
        public string PortName { get; set; } = string.Empty;
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public Parity Parity { get; set; } = Parity.None;
        public StopBits StopBits { get; set; } = StopBits.One;
        public Handshake Handshake { get; set; } = Handshake.None;
        /// <summary>
        /// Milliseconds, as SerialPort takes them.
        /// </summary>
        public int WriteTimeout { get; set; } = 3000;
        public int ReadTimeout { get; set; } = 3000;
        public bool CutPaper { get; set; } = true;
        public bool PulseCashDrawer { get; set; }

        /// <summary>
        /// Reads every receipt setting of this terminal. Flags are on only for "1" or "true".
        /// </summary>
        public static ReceiptPrinterOptions Load()
        {
            var defaults = new ReceiptPrinterOptions();
            return new ReceiptPrinterOptions
            {
                OutputMode = ParseEnum(ConfigStore.GetTerminalValue("receipt_output_mode", defaults.OutputMode.ToString()), defaults.OutputMode),
                WindowsPrinterName = (ConfigStore.GetTerminalValue("receipt_printer", string.Empty) ?? string.Empty).Trim(),
                PortName = (ConfigStore.GetTerminalValue("serial_receipt_port", string.Empty) ?? string.Empty).Trim(),
                BaudRate = ParseInt(ConfigStore.GetTerminalValue("serial_receipt_baud_rate", string.Empty), defaults.BaudRate),
                DataBits = ParseInt(ConfigStore.GetTerminalValue("serial_receipt_data_bits", string.Empty), defaults.DataBits),
                Parity = ParseEnum(ConfigStore.GetTerminalValue("serial_receipt_parity", string.Empty), defaults.Parity),
                StopBits = ParseEnum(ConfigStore.GetTerminalValue("serial_receipt_stop_bits", string.Empty), defaults.StopBits),
                Handshake = ParseEnum(ConfigStore.GetTerminalValue("serial_receipt_handshake", string.Empty), defaults.Handshake),
                WriteTimeout = ParseInt(ConfigStore.GetTerminalValue("serial_receipt_write_timeout_ms", string.Empty), defaults.WriteTimeout),
                ReadTimeout = ParseInt(ConfigStore.GetTerminalValue("serial_receipt_read_timeout_ms", string.Empty), defaults.ReadTimeout),
                CutPaper = ParseFlag(ConfigStore.GetTerminalValue("serial_receipt_cut_enabled", defaults.CutPaper ? "1" : "0")),
                PulseCashDrawer = ParseFlag(ConfigStore.GetTerminalValue("serial_receipt_drawer_pulse_enabled", defaults.PulseCashDrawer ? "1" : "0"))
            };
        }

        /// <summary>
        /// Matches an enum name ignoring case. Blank text, an unknown name or a bare number that
        /// names no member gives the fallback.
        /// </summary>
        public static T ParseEnum<T>(string text, T fallback) where T : struct
        {
            T value;
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length > 0 && Enum.TryParse(trimmed, true, out value) && Enum.IsDefined(typeof(T), value))
                return value;
            return fallback;
        }

        public static int ParseInt(string text, int fallback)
        {
            int value;
            if (int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return value;
            return fallback;
        }

        private static bool ParseFlag(string text)
        {
            string trimmed = (text ?? string.Empty).Trim();
            return string.Equals(trimmed, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws ReceiptPrinterException with the first setting a serial port cannot use.
        /// </summary>
        public void ValidateSerial()
        {
            if (string.IsNullOrWhiteSpace(PortName))
                throw new ReceiptPrinterException("No serial COM port is selected for the receipt printer. Open POS Settings and select a COM port.");
            if (BaudRate <= 0)
                throw new ReceiptPrinterException("The serial baud rate must be greater than zero.");
            if (DataBits < 5 || DataBits > 8)
                throw new ReceiptPrinterException("The serial data bits must be between 5 and 8.");
            if (StopBits == StopBits.None)
                throw new ReceiptPrinterException("The serial stop bits must be One, OnePointFive or Two.");
            if (WriteTimeout <= 0 || ReadTimeout <= 0)
                throw new ReceiptPrinterException("The serial timeouts must be greater than zero.");
        }
    }

    /// <summary>
    /// A receipt-output failure whose message a cashier can act on; the cause, when there is one,
    /// is kept as the inner exception.
    /// </summary>
    internal sealed class ReceiptPrinterException : Exception
    {
        public ReceiptPrinterException(string message)
            : base(message)
        {
        }

        public ReceiptPrinterException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
