/*
 * Converts receipt text into ESC/POS byte streams and sends them to a serial thermal printer. It
 * also holds the till's static session and shift totals, and the JSON shapes of the licence data.
 * Receipt text passes through FormatReceiptText, which lays out 42-column lines.
 * AppendFormattedReceipt then adds print-mode commands, and Write opens the COM port only long
 * enough to send the finished bytes. EscPosCommandBuilder collects commands in a byte list and
 * remembers the current print-mode flags between calls. AppSession is one process-wide copy of
 * mutable state, and its shift accumulators move only while a shift is open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    /// <summary>
    /// Drives receipt, test-slip and drawer-pulse output over a serial port. No port stays open
    /// between calls, so Dispose has nothing to release.
    /// </summary>
    internal sealed class SerialReceiptPrinter : IReceiptPrinter, IDisposable
    {
        /// <summary>
        /// Printable characters per line. Separators, wrapping and right-aligned amounts are all
        /// measured against this width.
        /// </summary>
        private const int ReceiptColumns = 42;
        private readonly ReceiptPrinterOptions _options;

        /// <summary>
        /// Fails at once on null options and runs the options' serial validation before any print
        /// call can reach the port.
        /// </summary>
        public SerialReceiptPrinter(ReceiptPrinterOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _options.ValidateSerial();
        }

        public void PrintReceipt(string receiptText, string documentName)
        {
            // Starts with a printer reset, then sets left alignment, normal weight, normal width
            // and font 0 explicitly, so no style left by an earlier job carries into this receipt.
            var payload = new EscPosCommandBuilder()
                .Initialize()
                .Align(ReceiptTextAlignment.Left)
                .Bold(false)
                .DoubleWidth(false)
                .Font(0);

            AppendFormattedReceipt(payload, receiptText);

            // Four blank lines push the last printed text past the tear bar or cutter before the
            // optional cut.
            payload.Feed(4);
            if (_options.CutPaper)
            {
                payload.Cut();
            }

            // The whole receipt is built in memory first, so the port is opened and written once
            // per receipt.
            Write(payload.ToArray());
        }

        /// <summary>
        /// Prints the already-columned text line by line. The first non-empty line becomes a bold
        /// double-height heading, one fixed footer line prints in the compressed font, and every
        /// other line prints unchanged. Blank lines before the heading still print, because
        /// isFirstLine only clears on a non-empty line.
        /// </summary>
        private static void AppendFormattedReceipt(EscPosCommandBuilder builder, string receiptText)
        {
            var isFirstLine = true;
            // FormatReceiptText ends every line with AppendLine, so splitting its output leaves a
            // final empty element, which prints as one blank line before the feed.
            foreach (var rawLine in FormatReceiptText(receiptText).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var line = (rawLine ?? string.Empty).TrimEnd();
                if (isFirstLine && line.Length > 0)
                {
                    isFirstLine = false;
                    builder.DoubleHeight(true).Bold(true);
                    // Wraps again at 42 columns. Double height changes line height, not characters
                    // per line, so the width still holds.
                    foreach (var wrapped in Wrap(line, ReceiptColumns))
                    {
                        builder.Line(wrapped);
                    }

                    // Turns the heading style off straight away so that only the first line is
                    // enlarged.
                    builder.DoubleHeight(false).Bold(false);
                    continue;
                }

                // Exact, case-sensitive match on the footer text. Any other spelling falls through
                // to normal printing.
                if (string.Equals(line, "PrinoRia powered by Caldavel", StringComparison.Ordinal))
                {
                    // Switches to the compressed font for this one line and restores font 0
                    // afterwards.
                    builder.Font(1).Line(line).Font(0);
                    continue;
                }

                builder.Line(line);
            }
        }

        /// <summary>
        /// Prints a fixed self-test slip containing a heading, the local time, the configured port
        /// and baud rate, and one line in each alignment. One print shows whether the connection
        /// settings and alignment commands work.
        /// </summary>
        public void PrintTestReceipt()
        {
            var payload = new EscPosCommandBuilder()
                .Initialize()
                .Align(ReceiptTextAlignment.Center)
                .DoubleWidth(true)
                .Bold(true)
                .Line("PRINORIA")
                .DoubleWidth(false)
                .Bold(true)
                .Line("SERIAL RECEIPT TEST")
                .Bold(false)
                .Line(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                .Line(string.Concat(_options.PortName, " @ ", _options.BaudRate))
                .Align(ReceiptTextAlignment.Left)
                .Line("Left aligned text")
                .Align(ReceiptTextAlignment.Center)
                .Line("Center aligned text")
                .Align(ReceiptTextAlignment.Right)
                .Line("Right aligned text")
                .Align(ReceiptTextAlignment.Left)
                .Feed(4);

            // Same rule as PrintReceipt: the cut command goes out only when the options ask for
            // it.
            if (_options.CutPaper)
            {
                payload.Cut();
            }

            Write(payload.ToArray());
        }

        /// <summary>
        /// Sends only a reset and the drawer command, with no text, line feeds or cut.
        /// </summary>
        public void PulseCashDrawer()
        {
            Write(new EscPosCommandBuilder().Initialize().PulseDrawer().ToArray());
        }

        /// <summary>
        /// Checks that the port exists, then opens it with the saved settings, writes every byte,
        /// flushes, and closes it through the using block. Each expected port failure is rethrown
        /// as ReceiptPrinterException with a message a cashier can act on, and the original
        /// exception is kept as the inner exception.
        /// </summary>
        private void Write(byte[] bytes)
        {
            // Port names are compared ignoring case. A port the system does not list fails here,
            // before any attempt to open it.
            if (!SerialPort.GetPortNames().Any(name =>
                    string.Equals(name, _options.PortName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ReceiptPrinterException(
                    $"The selected serial port {_options.PortName} is not available. Open POS Settings and select an available COM port.");
            }

            try
            {
                using (var port = new SerialPort(
                    _options.PortName,
                    _options.BaudRate,
                    _options.Parity,
                    _options.DataBits,
                    _options.StopBits))
                {
                    // These settings are applied before Open, so the first write already uses
                    // them.
                    port.Handshake = _options.Handshake;
                    port.WriteTimeout = _options.WriteTimeout;
                    port.ReadTimeout = _options.ReadTimeout;
                    port.Open();
                    port.Write(bytes, 0, bytes.Length);
                    // Flushing the base stream pushes buffered bytes to the driver before the
                    // using block closes the port.
                    port.BaseStream.Flush();
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                // Opening a COM port that another process holds raises this exception.
                throw new ReceiptPrinterException(
                    $"Access to {_options.PortName} was denied. Close any other program using the printer port and try again.",
                    exception);
            }
            catch (TimeoutException exception)
            {
                // A write that blocks longer than WriteTimeout ends here.
                throw new ReceiptPrinterException(
                    "The serial receipt printer timed out. Check that it is powered on and connected.",
                    exception);
            }
            catch (System.IO.IOException exception)
            {
                // I/O failures on open or write, such as a port that has gone away, are reported
                // as a disconnected printer.
                throw new ReceiptPrinterException(
                    $"The serial receipt printer is disconnected or unavailable on {_options.PortName}.",
                    exception);
            }
            catch (ArgumentException exception)
            {
                // Out-of-range values for baud rate, data bits or similar settings are rejected by
                // the SerialPort constructor or setters. ArgumentOutOfRangeException derives from
                // ArgumentException, so it is caught here too.
                throw new ReceiptPrinterException(
                    "The saved serial receipt-printer settings are invalid.",
                    exception);
            }
            catch (InvalidOperationException exception)
            {
                // Any remaining InvalidOperationException from opening or writing is reported as a
                // failure to open.
                throw new ReceiptPrinterException(
                    "The serial receipt printer could not be opened.",
                    exception);
            }
        }

        /// <summary>
        /// Lays free receipt text out in ReceiptColumns-wide lines. Each input line takes exactly
        /// one path, checked in order: a dash run becomes a full-width rule, a two-column line gets
        /// its value normalized and right-aligned, and anything else is word-wrapped. Null input
        /// yields a single empty line. For example, "Bread   12.50" becomes "Bread" followed by
        /// spaces, ending with "R 12.50" at column 42.
        /// </summary>
        internal static string FormatReceiptText(string receiptText)
        {
            var normalized = (receiptText ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            var builder = new StringBuilder();

            foreach (var rawLine in normalized.Split('\n'))
            {
                // Trailing spaces are dropped so they never count toward the width.
                var line = (rawLine ?? string.Empty).TrimEnd();

                // Separators are tested first, so a dash-only line is stretched to the full width
                // instead of passing through at its own length.
                if (IsSeparator(line))
                {
                    builder.AppendLine(new string('-', ReceiptColumns));
                    continue;
                }

                if (TrySplitColumns(line, out var left, out var right))
                {
                    foreach (var formatted in FormatColumns(left, NormalizeRightColumn(right)))
                    {
                        builder.AppendLine(formatted);
                    }

                    continue;
                }

                foreach (var wrapped in Wrap(line, ReceiptColumns))
                {
                    builder.AppendLine(wrapped);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// True for three or more dashes with nothing else after trimming. "--" and "- - -" are
        /// treated as ordinary text.
        /// </summary>
        private static bool IsSeparator(string line)
        {
            var trimmed = (line ?? string.Empty).Trim();
            return trimmed.Length >= 3 && trimmed.All(ch => ch == '-');
        }

        /// <summary>
        /// Splits a line into a label and a value. A run of three spaces after the first character
        /// takes priority, and the last such run is used, so "Milk 1L   2 x 18.99" gives "Milk 1L"
        /// and "2 x 18.99". Without such a run, only the listed total labels ending in a colon are
        /// split.
        /// </summary>
        private static bool TrySplitColumns(string line, out string left, out string right)
        {
            left = string.Empty;
            right = string.Empty;
            var trimmed = (line ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return false;
            }

            const string separator = "   ";
            var separatorIndex = trimmed.LastIndexOf(separator, StringComparison.Ordinal);
            if (separatorIndex > 0)
            {
                left = trimmed.Substring(0, separatorIndex).TrimEnd();
                right = trimmed.Substring(separatorIndex).Trim();
                // Both sides must be non-empty. Otherwise the caller wraps the whole line as plain
                // text.
                return left.Length > 0 && right.Length > 0;
            }

            var colonIndex = trimmed.IndexOf(':');
            // A colon at the start or as the last character would leave one side empty, so the
            // line is not split.
            if (colonIndex <= 0 || colonIndex >= trimmed.Length - 1)
            {
                return false;
            }

            var label = trimmed.Substring(0, colonIndex).Trim();
            // The match is case-sensitive. "Total: 45.00" splits into "Total:" and "45.00", but
            // "TOTAL: 45.00", colon lines such as times and the store's VAT number
            // ("VAT: 4111111111", with no decimals as the VAT amount has) stay whole.
            if (label == "VAT" && trimmed.IndexOfAny(new[] { '.', ',' }, colonIndex) < 0)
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
                    right = trimmed.Substring(colonIndex + 1).Trim();
                    return right.Length > 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds the two-column form. The left text is wrapped into the width left after the value
        /// plus one space, earlier pieces print on their own lines, and the value is right-aligned
        /// on the last piece. Example: "Bread" with "R 12.50" (7 chars) gives leftWidth 34 and 42 -
        /// 5 - 7 = 30 padding spaces.
        /// </summary>
        private static IEnumerable<string> FormatColumns(string left, string right)
        {
            var rightText = (right ?? string.Empty).Trim();
            // A value of 42 or more characters cannot share a line, so both sides are wrapped onto
            // lines of their own.
            if (rightText.Length >= ReceiptColumns)
            {
                foreach (var line in Wrap(left, ReceiptColumns))
                {
                    yield return line;
                }

                foreach (var line in Wrap(rightText, ReceiptColumns))
                {
                    yield return line;
                }

                yield break;
            }

            // Wrap keeps every piece within leftWidth, so the padding below is never negative. A
            // 41-character value gives leftWidth 0, which Wrap raises to 1.
            var leftWidth = ReceiptColumns - rightText.Length - 1;
            var leftLines = Wrap(left, leftWidth).ToList();
            // Guarantees that the last-line index used below always has an element.
            if (leftLines.Count == 0)
            {
                leftLines.Add(string.Empty);
            }

            for (var i = 0; i < leftLines.Count - 1; i++)
            {
                yield return leftLines[i];
            }

            var lastLine = leftLines[leftLines.Count - 1];
            yield return lastLine + new string(' ', ReceiptColumns - lastLine.Length - rightText.Length) + rightText;
        }

        /// <summary>
        /// Adds the rand prefix to values. Text that is empty or already starts with "R " (any
        /// case) is returned as is. A value that looks wholly like an amount becomes, for example,
        /// "R 12.50". Otherwise only the last space-separated word is tested, so "2 x 12.50"
        /// becomes "2 x R 12.50", and "CASH" stays unchanged.
        /// </summary>
        private static string NormalizeRightColumn(string value)
        {
            var trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("R ", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }

            if (LooksLikeAmount(trimmed))
            {
                return "R " + trimmed;
            }

            var lastSpace = trimmed.LastIndexOf(' ');
            if (lastSpace > 0)
            {
                var qty = trimmed.Substring(0, lastSpace).TrimEnd();
                var amount = trimmed.Substring(lastSpace + 1).Trim();
                if (LooksLikeAmount(amount))
                {
                    return qty + " R " + amount;
                }
            }

            return trimmed;
        }

        /// <summary>
        /// True when the text has at least one digit and otherwise only signs, dots, commas and
        /// spaces, so "-1,250.00" passes and "12kg" fails. Spaces are allowed, so a string made
        /// only of digits and spaces counts as one amount.
        /// </summary>
        private static bool LooksLikeAmount(string value)
        {
            var hasDigit = false;
            var text = (value ?? string.Empty).Trim();
            foreach (var ch in text)
            {
                if (char.IsDigit(ch))
                {
                    hasDigit = true;
                    continue;
                }

                if (ch != '-' && ch != '+' && ch != '.' && ch != ',' && ch != ' ')
                {
                    return false;
                }
            }

            return hasDigit;
        }

        /// <summary>
        /// Greedy word wrap that breaks at the last space at or before index width, or cuts hard at
        /// width when no usable space exists. At width 5, "hello world" finds the space at index 5
        /// and yields "hello" then "world", while "abcdefgh" yields "abcde" then "fgh". Null or
        /// empty input yields one empty string.
        /// </summary>
        private static IEnumerable<string> Wrap(string value, int width)
        {
            var remaining = (value ?? string.Empty).TrimEnd();
            // A width below 1 is raised to 1, so every loop pass removes at least one character
            // and the loop ends.
            width = Math.Max(1, width);

            if (remaining.Length == 0)
            {
                yield return string.Empty;
                yield break;
            }

            while (remaining.Length > width)
            {
                var split = remaining.LastIndexOf(' ', width);
                // A result of -1 (no space) or 0 (leading space) falls back to a hard cut.
                // Splitting at 0 would yield an empty piece and never shorten remaining.
                if (split <= 0)
                {
                    split = width;
                }

                yield return remaining.Substring(0, split).TrimEnd();
                remaining = remaining.Substring(split).TrimStart();
            }

            yield return remaining;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Collects printer commands and text as bytes through chained calls, and ToArray returns the
    /// whole sequence for one port write. Text is encoded with code page 437, so characters outside
    /// that page become the encoding's fallback character.
    /// </summary>
    internal sealed class EscPosCommandBuilder
    {
        private readonly Encoding _encoding;
        private readonly List<byte> _bytes = new List<byte>();
        /// <summary>
        /// These three flags mirror the current print-mode byte. One mode command sets compressed,
        /// double height and double width together, so each setter updates its own flag and resends
        /// the whole byte to keep the other two.
        /// </summary>
        private bool _compressed;
        private bool _doubleWidth;
        private bool _doubleHeight;

        public EscPosCommandBuilder()
        {
            _encoding = Encoding.GetEncoding(437);
        }

        public EscPosCommandBuilder Initialize()
        {
            Add(0x1B, 0x40);
            return this;
        }

        public EscPosCommandBuilder Align(ReceiptTextAlignment alignment)
        {
            // The enum's numeric value is sent as the command's parameter byte exactly as it is.
            Add(0x1B, 0x61, (byte)alignment);
            return this;
        }

        public EscPosCommandBuilder Bold(bool enabled)
        {
            Add(0x1B, 0x45, (byte)(enabled ? 1 : 0));
            return this;
        }

        public EscPosCommandBuilder DoubleWidth(bool enabled)
        {
            _doubleWidth = enabled;
            WriteNcrPrintMode();
            return this;
        }

        public EscPosCommandBuilder DoubleHeight(bool enabled)
        {
            _doubleHeight = enabled;
            WriteNcrPrintMode();
            return this;
        }

        public EscPosCommandBuilder Font(byte font)
        {
            // Any font number other than 0 sets the compressed flag, so there are only two states.
            _compressed = font != 0;
            WriteNcrPrintMode();
            return this;
        }

        public EscPosCommandBuilder Text(string text)
        {
            _bytes.AddRange(_encoding.GetBytes(text ?? string.Empty));
            return this;
        }

        /// <summary>
        /// Encodes the text and then adds one line-feed byte. With no argument it prints an empty
        /// line.
        /// </summary>
        public EscPosCommandBuilder Line(string text = "")
        {
            Text(text);
            _bytes.Add(0x0A);
            return this;
        }

        public EscPosCommandBuilder Feed(int lines)
        {
            // A negative count sends nothing.
            for (var i = 0; i < Math.Max(0, lines); i++)
            {
                _bytes.Add(0x0A);
            }

            return this;
        }

        public EscPosCommandBuilder Cut()
        {
            Add(0x1D, 0x56, 0x42, 0x00);
            return this;
        }

        public EscPosCommandBuilder PulseDrawer()
        {
            Add(0x1B, 0x70, 0x00, 0x37, 0xFA);
            return this;
        }

        public byte[] ToArray()
        {
            return _bytes.ToArray();
        }

        private void Add(params byte[] bytes)
        {
            _bytes.AddRange(bytes);
        }

        /// <summary>
        /// Builds the mode byte from the flags: compressed 0x01, double height 0x10, double width
        /// 0x20. Double height plus double width sends 0x30, and all flags off sends 0x00. Bold is
        /// set by its own command and is not part of this byte.
        /// </summary>
        private void WriteNcrPrintMode()
        {
            byte mode = 0;
            if (_compressed)
            {
                mode |= 0x01;
            }

            if (_doubleHeight)
            {
                mode |= 0x10;
            }

            if (_doubleWidth)
            {
                mode |= 0x20;
            }

            Add(0x1B, 0x21, mode);
        }
    }

    /// <summary>
    /// Appends an operation name and its exception to pos-receipt-printer.log under the runtime
    /// logs folder. The lock serializes appends from threads in this process. Any failure, such as
    /// an uncreatable folder or a locked file, is swallowed so that logging never throws to the
    /// caller.
    /// </summary>
    internal static class ReceiptPrinterLog
    {
        private static readonly object SyncRoot = new object();

        public static void Write(string operation, Exception exception)
        {
            try
            {
                System.IO.Directory.CreateDirectory(NORRELIX.Shared.RuntimePaths.LogsRoot);
                var path = System.IO.Path.Combine(NORRELIX.Shared.RuntimePaths.LogsRoot, "pos-receipt-printer.log");
                var details = exception == null ? string.Empty : exception.ToString();
                // Each entry is a UTC round-trip timestamp and the operation name ("receipt" when
                // null) on one line, then the full exception text, or an empty line when no
                // exception is given.
                var entry = DateTime.UtcNow.ToString("o") + " " + (operation ?? "receipt") + Environment.NewLine + details + Environment.NewLine;
                lock (SyncRoot)
                {
                    System.IO.File.AppendAllText(path, entry);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Static state for the signed-in cashier, store, terminal and current shift, shared by every
    /// caller in the process with no synchronization. Shift accumulators change only through the
    /// Record methods while ShiftOpen is true, and ResetShiftTotals clears them.
    /// </summary>
    internal static class AppSession
    {
        public static string StoreCode { get; set; } = "S01";
        public static string StoreName { get; set; } = "";
        public static string StoreAddress { get; set; } = "";
        public static string StorePhone { get; set; } = "";
        public static string StoreEmail { get; set; } = "";
        public static string StoreVatNumber { get; set; } = "";
        public static string StoreRegistrationNumber { get; set; } = "";
        public static string StoreManagerName { get; set; } = "";
        public static string PosCode { get; set; } = "POS1";
        public static string CashierCode { get; set; } = "";
        public static string CashierName { get; set; } = "";
        public static long CashierId { get; set; } = 0;
        /// <summary>
        /// Held sales live only in memory for the life of the process.
        /// </summary>
        public static List<HeldSale> HeldSales { get; } = new List<HeldSale>();
        /// <summary>
        /// Counter behind NextHoldRef. ResetShiftTotals does not clear it, so hold references keep
        /// rising across shifts within one run.
        /// </summary>
        private static int _holdCounter = 0;

        // Receipt holder
        public static string LastReceiptText { get; set; } = "";
        public static string LastReceiptNo { get; set; } = "";
        /// <summary>
        /// DateTime.MinValue means no receipt has been recorded yet.
        /// </summary>
        public static DateTime LastReceiptAt { get; set; } = DateTime.MinValue;

        // Shift status
        public static bool ShiftOpen { get; set; } = false;
        /// <summary>
        /// DateTime.MinValue means the time has not been set.
        /// </summary>
        public static DateTime ShiftOpenedAt { get; set; } = DateTime.MinValue;
        public static DateTime ShiftClosedAt { get; set; } = DateTime.MinValue;
        public static decimal OpeningFloat { get; set; } = 0m;
        public static long ShiftId { get; set; } = 0;

        // Shift running totals
        public static decimal CashSales { get; set; } = 0m;
        public static decimal CardSales { get; set; } = 0m;
        public static decimal LayBySales { get; set; } = 0m;

        // Cash movement accumulators
        public static decimal CashInTotal { get; set; } = 0m;
        public static decimal CashOutTotal { get; set; } = 0m;

        // End of shift summary
        public static decimal GrossSales { get; set; } = 0m;
        public static decimal Refunds { get; set; } = 0m;
        public static decimal NetSales { get; set; } = 0m;

        /// <summary>
        /// Null until a licence check result is assigned.
        /// </summary>
        public static PosLicenseValidationResult PosLicenseStatus { get; set; }

        /// <summary>
        /// Adds a sale to its tender's running total, comparing tender codes ignoring case. Codes
        /// other than CASH, CARD and LAYBY are ignored, and nothing is recorded while no shift is
        /// open. A negative amount lowers the total.
        /// </summary>
        public static void RecordSale(string tenderCode, decimal amount)
        {
            if (!ShiftOpen) return;
            if (string.Equals(tenderCode, "CASH", StringComparison.OrdinalIgnoreCase)) CashSales += amount;
            if (string.Equals(tenderCode, "CARD", StringComparison.OrdinalIgnoreCase)) CardSales += amount;
            if (string.Equals(tenderCode, "LAYBY", StringComparison.OrdinalIgnoreCase)) LayBySales += amount;
        }

        public static void RecordCashIn(decimal amount)
        {
            // Ignored while no shift is open. The amount is added as given, with no sign check.
            if (!ShiftOpen) return;
            CashInTotal += amount;
        }

        public static void RecordCashOut(decimal amount)
        {
            // Amounts are stored as positive outflows, which ExpectedCash subtracts. Nothing is
            // recorded while no shift is open.
            if (!ShiftOpen) return;
            CashOutTotal += amount;
        }

        /// <summary>Records an account payment against the shift totals.</summary>
        public static void RecordAccountPayment(string tenderCode, decimal amount)
        {
            // Cash account payments go to CashInTotal rather than CashSales, so they raise
            // expected drawer cash without counting as cash sales. Card and lay-by payments join
            // those sales totals, and other codes are ignored.
            if (!ShiftOpen) return;
            if (string.Equals(tenderCode, "CASH", StringComparison.OrdinalIgnoreCase))
            {
                CashInTotal += amount;
            }
            else if (string.Equals(tenderCode, "CARD", StringComparison.OrdinalIgnoreCase))
            {
                CardSales += amount;
            }
            else if (string.Equals(tenderCode, "LAYBY", StringComparison.OrdinalIgnoreCase))
            {
                LayBySales += amount;
            }
        }

        /// <summary>
        /// Cash the drawer should hold: the float plus cash and lay-by takings plus cash in, minus
        /// cash out, with card left out. Example: 500 + 1200 + 300 + 100 - 50 = 2050.
        /// </summary>
        public static decimal ExpectedCash()
        {
            return OpeningFloat + CashSales + LayBySales + CashInTotal - CashOutTotal;
        }

        /// <summary>
        /// Zeroes every running and summary total, but leaves the opening float, shift flag, times,
        /// ids and held sales as they are.
        /// </summary>
        public static void ResetShiftTotals()
        {
            CashSales    = 0m;
            CardSales    = 0m;
            LayBySales   = 0m;
            GrossSales   = 0m;
            Refunds      = 0m;
            NetSales     = 0m;
            CashInTotal  = 0m;
            CashOutTotal = 0m;
        }

        /// <summary>
        /// Pre-increments, so the first reference is HOLD-001. The format pads to at least three
        /// digits, giving HOLD-1000 after HOLD-999.
        /// </summary>
        public static string NextHoldRef() => $"HOLD-{++_holdCounter:000}";

        // ── Web orders ────────────────────────────────────────────────────────
        public static long   ActiveWebOrderId { get; set; } = 0;
        public static string ActiveWebOrderNo { get; set; } = "";

        // ── Logout ────────────────────────────────────────────────────────────
        public static bool   LogoutRequested { get; set; } = false;
    }

    // -------------------------------------------------------------------------
    // Licensing models
    // -------------------------------------------------------------------------

    [DataContract]
    internal sealed class PosLicensedStoreAllocation
    {
        /// <summary>
        /// Order fixes where each key appears when serialized. Store_code and the terminal count
        /// are always written, even as null or 0, while a null store_name is omitted.
        /// </summary>
        [DataMember(Name = "store_code", Order = 1)]
        public string StoreCode { get; set; }

        [DataMember(Name = "store_name", Order = 2, EmitDefaultValue = false)]
        public string StoreName { get; set; }

        [DataMember(Name = "licensed_pos_terminals", Order = 3)]
        public int LicensedPosTerminals { get; set; }

        /// <summary>
        /// The initializer runs only for objects created in code. The data-contract serializer does
        /// not run initializers, so a deserialized instance has null here when the key is absent.
        /// </summary>
        [DataMember(Name = "licensed_terminal_codes", Order = 4, EmitDefaultValue = false)]
        public List<string> LicensedTerminalCodes { get; set; } = new List<string>();
    }

    [DataContract]
    internal sealed class PosLicenseFile
    {
        /// <summary>
        /// Pairs the payload object with its signature string under the payload and signature keys.
        /// </summary>
        [DataMember(Name = "payload", Order = 1)]
        public PosLicensePayload Payload { get; set; }

        [DataMember(Name = "signature", Order = 2)]
        public string Signature { get; set; }
    }

    [DataContract]
    internal sealed class PosLicensePayload
    {
        /// <summary>
        /// Order numbers 1 to 31 fix key order on serialization. Members with EmitDefaultValue
        /// false are omitted when null, zero or false, while version, ids, names, starts_utc,
        /// grace_days, issued_utc and modules are always written.
        /// </summary>
        [DataMember(Name = "version", Order = 1)]
        public int Version { get; set; }

        [DataMember(Name = "license_id", Order = 2)]
        public string LicenseId { get; set; }

        [DataMember(Name = "product", Order = 3)]
        public string Product { get; set; }

        [DataMember(Name = "edition", Order = 4)]
        public string Edition { get; set; }

        [DataMember(Name = "customer_name", Order = 5)]
        public string CustomerName { get; set; }

        [DataMember(Name = "term_code", Order = 6, EmitDefaultValue = false)]
        public string TermCode { get; set; }

        [DataMember(Name = "billing_mode", Order = 7, EmitDefaultValue = false)]
        public string BillingMode { get; set; }

        [DataMember(Name = "license_scope", Order = 8, EmitDefaultValue = false)]
        public string LicenseScope { get; set; }

        [DataMember(Name = "rate_band_code", Order = 9, EmitDefaultValue = false)]
        public string RateBandCode { get; set; }

        /// <summary>
        /// A rate of 0 is omitted on serialization, so zero and absent read the same.
        /// </summary>
        [DataMember(Name = "daily_rate_applied", Order = 10, EmitDefaultValue = false)]
        public decimal DailyRateApplied { get; set; }

        [DataMember(Name = "pricing_model", Order = 11, EmitDefaultValue = false)]
        public string PricingModel { get; set; }

        [DataMember(Name = "base_amount_applied", Order = 12, EmitDefaultValue = false)]
        public decimal BaseAmountApplied { get; set; }

        [DataMember(Name = "included_terminals", Order = 13, EmitDefaultValue = false)]
        public int IncludedTerminals { get; set; }

        [DataMember(Name = "additional_terminal_count", Order = 14, EmitDefaultValue = false)]
        public int AdditionalTerminalCount { get; set; }

        [DataMember(Name = "additional_terminal_amount_applied", Order = 15, EmitDefaultValue = false)]
        public decimal AdditionalTerminalAmountApplied { get; set; }

        [DataMember(Name = "calculated_total_amount", Order = 16, EmitDefaultValue = false)]
        public decimal CalculatedTotalAmount { get; set; }

        // Store-scoped extension fields (optional).
        [DataMember(Name = "store_code", Order = 17, EmitDefaultValue = false)]
        public string StoreCode { get; set; }

        [DataMember(Name = "store_name", Order = 18, EmitDefaultValue = false)]
        public string StoreName { get; set; }

        [DataMember(Name = "licensed_pos_terminals", Order = 19, EmitDefaultValue = false)]
        public int LicensedPosTerminals { get; set; }

        [DataMember(Name = "licensed_terminal_codes", Order = 20, EmitDefaultValue = false)]
        public List<string> LicensedTerminalCodes { get; set; } = new List<string>();

        /// <summary>
        /// False is omitted on serialization, so a missing key deserializes as false.
        /// </summary>
        [DataMember(Name = "allow_terminal_reassignment", Order = 21, EmitDefaultValue = false)]
        public bool AllowTerminalReassignment { get; set; }

        [DataMember(Name = "licensed_stores", Order = 22, EmitDefaultValue = false)]
        public List<PosLicensedStoreAllocation> LicensedStores { get; set; } = new List<PosLicensedStoreAllocation>();

        [DataMember(Name = "plan_code", Order = 23, EmitDefaultValue = false)]
        public string PlanCode { get; set; }

        [DataMember(Name = "starts_utc", Order = 24)]
        public DateTime StartsUtc { get; set; }

        /// <summary>
        /// Nullable, so a licence with no expiry omits the key entirely instead of writing a
        /// default date.
        /// </summary>
        [DataMember(Name = "expires_utc", Order = 25, EmitDefaultValue = false)]
        public DateTime? ExpiresUtc { get; set; }

        [DataMember(Name = "grace_days", Order = 26)]
        public int GraceDays { get; set; }

        [DataMember(Name = "issued_utc", Order = 27)]
        public DateTime IssuedUtc { get; set; }

        [DataMember(Name = "fingerprint", Order = 28, EmitDefaultValue = false)]
        public string Fingerprint { get; set; }

        /// <summary>
        /// Always written. A deserialized payload whose JSON lacks the key has null here, because
        /// the serializer skips the initializer.
        /// </summary>
        [DataMember(Name = "modules", Order = 29)]
        public List<string> Modules { get; set; } = new List<string>();

        /// <summary>
        /// Nullable, so an absent limit stays distinct from a limit of 0.
        /// </summary>
        [DataMember(Name = "max_pos_terminals", Order = 30, EmitDefaultValue = false)]
        public int? MaxPosTerminals { get; set; }

        [DataMember(Name = "notes", Order = 31, EmitDefaultValue = false)]
        public string Notes { get; set; }
    }

    /// <summary>
    /// Plain holder for the outcome of a licence check, with no logic of its own.
    /// EffectiveAssignedTerminalCodes starts as an empty list when the object is created in code.
    /// </summary>
    internal sealed class PosLicenseValidationResult
    {
        public bool IsMissing { get; set; }
        public bool IsValidSignature { get; set; }
        public bool IsLicenseUsable { get; set; }
        public PosLicenseStatus Status { get; set; }
        public string Message { get; set; }
        public string ErrorCode { get; set; }
        public PosLicensePayload Payload { get; set; }
        public string PayloadJson { get; set; }
        public string Signature { get; set; }
        public DateTime UtcNow { get; set; }
        public DateTime? GraceEndsUtc { get; set; }
        public string TermCode { get; set; }
        public string LicenseScope { get; set; }
        public int TotalLicensedTerminals { get; set; }
        public int LicensedStoreCount { get; set; }
        public int LicensedTerminalsForCurrentStore { get; set; }
        public string CurrentTerminalCode { get; set; }
        public List<string> EffectiveAssignedTerminalCodes { get; set; } = new List<string>();
    }
}
