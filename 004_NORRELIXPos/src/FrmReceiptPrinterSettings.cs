/*
 * Builds the receipt-output settings dialog and carries values between the settings store, the
 * form's controls and the serial test print. The constructor lays out the controls and ends by
 * calling LoadSettings, which fills the lists, shows the stored values and sets which controls are
 * enabled. The form's state lives only in its controls. ReadOptions turns that state back into a
 * ReceiptPrinterOptions object, and both Save and the serial test receipt use it, so a test print
 * uses the values on screen even when they have not been saved. Every failure is logged and shown
 * in the status label beneath the fields.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    internal sealed class FrmReceiptPrinterSettings : Form
    {
        private readonly ComboBox _outputMode = new ComboBox();
        private readonly ComboBox _windowsPrinter = new ComboBox();
        private readonly ComboBox _serialPort = new ComboBox();
        private readonly ComboBox _baudRate = new ComboBox();
        private readonly ComboBox _dataBits = new ComboBox();
        private readonly ComboBox _parity = new ComboBox();
        private readonly ComboBox _stopBits = new ComboBox();
        private readonly ComboBox _handshake = new ComboBox();
        private readonly NumericUpDown _writeTimeout = new NumericUpDown();
        private readonly NumericUpDown _readTimeout = new NumericUpDown();
        private readonly CheckBox _cutPaper = new CheckBox();
        private readonly CheckBox _pulseDrawer = new CheckBox();
        private readonly Label _portStatus = new Label();
        private readonly Label _status = new Label();
        private readonly Button _refreshPorts = new Button();
        private readonly Button _testSerial = new Button();

        public FrmReceiptPrinterSettings()
        {
            Text = "Receipt Output Settings";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(760, 690);
            MinimumSize = new Size(650, 560);

            _outputMode.DropDownStyle = ComboBoxStyle.DropDownList;
            // The entries are the exact enum names. LoadSettings selects by ToString,
            // UpdateEnabledState compares against a name and ReadOptions parses the text, so all
            // three rely on these strings matching the enum.
            _outputMode.Items.AddRange(Enum.GetNames(typeof(ReceiptOutputMode)));
            // This also fires when LoadSettings selects the stored mode, so the enabled state
            // follows each change of mode.
            _outputMode.SelectedIndexChanged += delegate { UpdateEnabledState(); };

            // These three combos accept typed text, so the user can enter a printer, port or baud
            // rate that is not in the list. ReadOptions parses the baud rate with 9600 as its
            // fallback argument.
            ConfigureEditableCombo(_windowsPrinter);
            ConfigureEditableCombo(_serialPort);
            ConfigureEditableCombo(_baudRate);
            _baudRate.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            ConfigureEnumCombo(_dataBits, new[] { "5", "6", "7", "8" });
            ConfigureEnumCombo(_parity, Enum.GetNames(typeof(Parity)));
            // StopBits.None is left out, so only One, OnePointFive and Two can be chosen.
            ConfigureEnumCombo(_stopBits, new[] { StopBits.One.ToString(), StopBits.OnePointFive.ToString(), StopBits.Two.ToString() });
            ConfigureEnumCombo(_handshake, Enum.GetNames(typeof(Handshake)));
            // Both timeouts are limited to 100–60000 ms in steps of 100, and LoadSettings clamps
            // stored values into this range.
            ConfigureTimeout(_writeTimeout);
            ConfigureTimeout(_readTimeout);

            _cutPaper.Text = "Send paper-cut command after each serial receipt";
            _cutPaper.AutoSize = true;
            _pulseDrawer.Text = "Send cash-drawer pulse through the serial receipt printer";
            _pulseDrawer.AutoSize = true;
            _portStatus.AutoSize = true;
            _portStatus.ForeColor = Color.DimGray;

            _status.AutoSize = true;
            _status.Margin = new Padding(14, 8, 14, 4);

            _refreshPorts.Text = "Refresh Ports";
            _refreshPorts.AutoSize = true;
            _refreshPorts.Click += delegate { RefreshPorts(true); };

            _testSerial.Text = "Print Serial Test Receipt";
            _testSerial.AutoSize = true;
            _testSerial.Click += TestSerial_Click;

            // The fields panel is docked to the top and sizes itself, inside a scrolling body
            // panel, so a window shorter than the fields gets a scrollbar rather than clipped
            // rows.
            TableLayoutPanel fields = BuildFields();
            var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(14) };
            body.Controls.Add(fields);

            var save = new Button { Text = "Save", Size = new Size(110, 40), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            save.Click += Save_Click;
            var close = new Button { Text = "Close", Size = new Size(110, 40), DialogResult = DialogResult.Cancel };
            close.Click += delegate { Close(); };

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(14, 8, 14, 12)
            };
            // With right-to-left flow, the control added first sits furthest right, so Close ends
            // up at the right edge and Save to its left.
            buttons.Controls.Add(close);
            buttons.Controls.Add(save);

            // Row 0 (the scrolling body) takes all the remaining height, while the status line and
            // the button bar keep their natural size at the bottom.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(body, 0, 0);
            layout.Controls.Add(_status, 0, 1);
            layout.Controls.Add(buttons, 0, 2);
            Controls.Add(layout);

            // Enter triggers Save and Esc triggers Close. The Close handler calls Close()
            // explicitly because a button's DialogResult alone does not close a form that is shown
            // non-modally.
            AcceptButton = save;
            CancelButton = close;
            // This runs last because it fills controls that must already be configured and placed.
            LoadSettings();
        }

        /// <summary>
        /// Builds a two-column grid with one row per field: labels in a fixed 185-pixel column and
        /// editors in a column that stretches. There are 12 rows, index 0 to 11, and the row
        /// numbers passed to AddField must stay within that count.
        /// </summary>
        private TableLayoutPanel BuildFields()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 12,
                Padding = new Padding(12)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 185));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 12; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // The port combo stretches across the first column, and the Refresh button stays its
            // own width beside it.
            var portRow = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = new Padding(0) };
            portRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            portRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _serialPort.Margin = new Padding(0, 3, 8, 8);
            portRow.Controls.Add(_serialPort, 0, 0);
            portRow.Controls.Add(_refreshPorts, 1, 0);

            var options = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0, 3, 0, 8)
            };
            options.Controls.Add(_cutPaper);
            options.Controls.Add(_pulseDrawer);
            options.Controls.Add(_portStatus);
            options.Controls.Add(_testSerial);

            AddField(layout, 0, "Receipt Output Mode", _outputMode);
            AddField(layout, 1, "Windows Receipt Printer", _windowsPrinter);
            AddField(layout, 2, "Serial COM Port", portRow);
            AddField(layout, 3, "Baud Rate", _baudRate);
            AddField(layout, 4, "Data Bits", _dataBits);
            AddField(layout, 5, "Parity", _parity);
            AddField(layout, 6, "Stop Bits", _stopBits);
            AddField(layout, 7, "Handshake", _handshake);
            AddField(layout, 8, "Write Timeout (ms)", _writeTimeout);
            AddField(layout, 9, "Read Timeout (ms)", _readTimeout);
            AddField(layout, 10, "Serial Options", options);

            var note = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(500, 0),
                ForeColor = Color.DimGray,
                Text = "WindowsPrinter keeps the existing PrintDocument path. SerialReceiptPrinter writes raw ESC/POS-compatible bytes directly to the selected COM port."
            };
            // The note takes the last row with an empty caption, so it lines up under the editors.
            AddField(layout, 11, "", note);
            return layout;
        }

        /// <summary>
        /// Adds a caption in column 0 and the editor in column 1 of the given row, and stretches
        /// the editor to fill its cell.
        /// </summary>
        private static void AddField(TableLayoutPanel layout, int row, string text, Control control)
        {
            var label = new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 3, 12, 8)
            };
            control.Dock = DockStyle.Fill;
            // Only a zero margin is replaced. portRow was given Padding(0), which equals
            // Padding.Empty, so it receives (0,3,0,8) here. The options panel keeps its own
            // margin, and the other editors keep their default non-zero margin.
            if (control.Margin == Padding.Empty) control.Margin = new Padding(0, 3, 0, 8);
            layout.Controls.Add(label, 0, row);
            layout.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Sets up a free-text combo whose typing autocompletes against its own list items.
        /// </summary>
        private static void ConfigureEditableCombo(ComboBox combo)
        {
            combo.DropDownStyle = ComboBoxStyle.DropDown;
            combo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            combo.AutoCompleteSource = AutoCompleteSource.ListItems;
        }

        /// <summary>
        /// Sets up a pick-only combo. A value that is not in the list cannot be shown, so an
        /// unmatched stored value leaves the combo blank.
        /// </summary>
        private static void ConfigureEnumCombo(ComboBox combo, string[] values)
        {
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Items.AddRange(values);
        }

        private static void ConfigureTimeout(NumericUpDown control)
        {
            control.Minimum = 100;
            control.Maximum = 60000;
            control.Increment = 100;
            control.ThousandsSeparator = true;
        }

        /// <summary>
        /// Fills the controls from the stored options. The mode and port fall back to defaults when
        /// the stored values are unusable, and the call ends by refreshing the port list and the
        /// enabled state.
        /// </summary>
        private void LoadSettings()
        {
            // Installed printers are offered as suggestions only. An editable combo can still show
            // a stored printer name that is no longer installed.
            foreach (string printer in PrinterSettings.InstalledPrinters)
                _windowsPrinter.Items.Add(printer);

            ReceiptPrinterOptions options = ReceiptPrinterOptions.Load();
            _outputMode.SelectedItem = options.OutputMode.ToString();
            // If the stored mode name matches no entry, the first name that Enum.GetNames returned
            // is selected instead.
            if (_outputMode.SelectedIndex < 0) _outputMode.SelectedIndex = 0;
            _windowsPrinter.Text = options.WindowsPrinterName;
            // A blank stored port becomes "COM3". RefreshPorts applies the same default.
            _serialPort.Text = string.IsNullOrWhiteSpace(options.PortName) ? "COM3" : options.PortName;
            _baudRate.Text = options.BaudRate.ToString();
            // With DropDownList combos, a stored value that has no matching entry (for example
            // data bits 9) leaves the combo blank. ReadOptions then passes empty text to the
            // parser along with its fallback.
            _dataBits.SelectedItem = options.DataBits.ToString();
            _parity.SelectedItem = options.Parity.ToString();
            _stopBits.SelectedItem = options.StopBits.ToString();
            _handshake.SelectedItem = options.Handshake.ToString();
            // NumericUpDown.Value throws when given a value outside Minimum–Maximum, so stored
            // values are clamped first. A stored value of 50 shows as 100, and 90000 shows as
            // 60000.
            _writeTimeout.Value = ClampTimeout(options.WriteTimeout);
            _readTimeout.Value = ClampTimeout(options.ReadTimeout);
            _cutPaper.Checked = options.CutPaper;
            _pulseDrawer.Checked = options.PulseCashDrawer;
            // This runs after the port text is set, so the refresh keeps the stored port. Passing
            // false suppresses the "no ports" message box when the form opens.
            RefreshPorts(false);
            // Called directly so the enabled state matches the loaded mode even when selecting it
            // raised no change event.
            UpdateEnabledState();
        }

        private static decimal ClampTimeout(int value)
        {
            return Math.Max(100, Math.Min(60000, value));
        }

        /// <summary>
        /// Rebuilds the port list from the ports currently detected and keeps the port already
        /// entered. It reports in green when that port is among those detected and in maroon when
        /// it is not.
        /// </summary>
        private void RefreshPorts(bool explicitlyInvoked)
        {
            // The current text is captured before the items are cleared and written back
            // afterwards, so a typed or stored port survives the refresh even when it is not
            // detected.
            string current = (_serialPort.Text ?? string.Empty).Trim();
            // The sort is alphabetical and ignores case, not numeric: COM1, COM10 and COM3 come
            // out in that order.
            string[] ports = SerialPort.GetPortNames()
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            _serialPort.Items.Clear();
            _serialPort.Items.AddRange(ports.Cast<object>().ToArray());
            _serialPort.Text = string.IsNullOrWhiteSpace(current) ? "COM3" : current;

            // The match ignores case, so "com3" typed by hand counts as the detected "COM3".
            bool saved = ports.Any(port => string.Equals(port, _serialPort.Text, StringComparison.OrdinalIgnoreCase));
            if (saved)
            {
                _portStatus.Text = ports.Length + " serial port(s) detected. Selected: " + _serialPort.Text;
                _portStatus.ForeColor = Color.DarkGreen;
            }
            else
            {
                _portStatus.Text = "Saved port " + _serialPort.Text + " is unavailable. Select another port or enter it manually.";
                _portStatus.ForeColor = Color.Maroon;
            }

            // The warning box appears only for a click on Refresh that finds no ports at all. The
            // automatic refresh on load never shows it.
            if (explicitlyInvoked && ports.Length == 0)
            {
                MessageBox.Show(
                    "No serial COM ports are currently available.",
                    "Serial Receipt Printer",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Every mode other than SerialReceiptPrinter counts as a printer-driver mode. Only the
        /// printer combo is enabled then, and in serial mode it is the only control disabled.
        /// </summary>
        private void UpdateEnabledState()
        {
            bool serial = string.Equals(_outputMode.Text, ReceiptOutputMode.SerialReceiptPrinter.ToString(), StringComparison.OrdinalIgnoreCase);
            _windowsPrinter.Enabled = !serial;
            _serialPort.Enabled = serial;
            _refreshPorts.Enabled = serial;
            _baudRate.Enabled = serial;
            _dataBits.Enabled = serial;
            _parity.Enabled = serial;
            _stopBits.Enabled = serial;
            _handshake.Enabled = serial;
            _writeTimeout.Enabled = serial;
            _readTimeout.Enabled = serial;
            _cutPaper.Enabled = serial;
            _pulseDrawer.Enabled = serial;
            _testSerial.Enabled = serial;
        }

        /// <summary>
        /// Builds options only from what the controls show now, not from the store. Names are
        /// trimmed, and each parse is given a fallback: 9600 baud, 8 data bits, no parity, one stop
        /// bit, no handshake, and WindowsPrinter for the mode.
        /// </summary>
        private ReceiptPrinterOptions ReadOptions()
        {
            return new ReceiptPrinterOptions
            {
                OutputMode = ReceiptPrinterOptions.ParseEnum<ReceiptOutputMode>(_outputMode.Text, ReceiptOutputMode.WindowsPrinter),
                WindowsPrinterName = (_windowsPrinter.Text ?? string.Empty).Trim(),
                PortName = (_serialPort.Text ?? string.Empty).Trim(),
                BaudRate = ReceiptPrinterOptions.ParseInt(_baudRate.Text, 9600),
                DataBits = ReceiptPrinterOptions.ParseInt(_dataBits.Text, 8),
                Parity = ReceiptPrinterOptions.ParseEnum<Parity>(_parity.Text, Parity.None),
                StopBits = ReceiptPrinterOptions.ParseEnum<StopBits>(_stopBits.Text, StopBits.One),
                Handshake = ReceiptPrinterOptions.ParseEnum<Handshake>(_handshake.Text, Handshake.None),
                WriteTimeout = decimal.ToInt32(_writeTimeout.Value),
                ReadTimeout = decimal.ToInt32(_readTimeout.Value),
                CutPaper = _cutPaper.Checked,
                PulseCashDrawer = _pulseDrawer.Checked
            };
        }

        private void Save_Click(object sender, EventArgs e)
        {
            try
            {
                ReceiptPrinterOptions options = ReadOptions();
                // Serial settings are validated only in serial mode, so invalid port values can
                // still be saved while the mode is WindowsPrinter.
                if (options.OutputMode == ReceiptOutputMode.SerialReceiptPrinter)
                    options.ValidateSerial();

                // A failed write is turned into an exception so it takes the same path as a
                // validation error: it is logged and shown in maroon in the status line.
                if (!SaveOptions(options))
                    throw new ReceiptPrinterException("One or more receipt settings could not be saved.");
                _status.Text = "Receipt output settings saved.";
                _status.ForeColor = Color.DarkGreen;
            }
            catch (Exception ex)
            {
                ReceiptPrinterLog.Write("save receipt settings", ex);
                _status.Text = ex.Message;
                _status.ForeColor = Color.Maroon;
            }
        }

        /// <summary>
        /// Writes each setting as a string under its own terminal key, with flags stored as "1" or
        /// "0". The non-short-circuit &amp; makes every write run even after an earlier one fails,
        /// and the result is true only if all of them succeeded.
        /// </summary>
        private static bool SaveOptions(ReceiptPrinterOptions options)
        {
            return ConfigStore.SetTerminalValue("receipt_output_mode", options.OutputMode.ToString())
                & ConfigStore.SetTerminalValue("receipt_printer", options.WindowsPrinterName)
                & ConfigStore.SetTerminalValue("serial_receipt_port", options.PortName)
                & ConfigStore.SetTerminalValue("serial_receipt_baud_rate", options.BaudRate.ToString())
                & ConfigStore.SetTerminalValue("serial_receipt_data_bits", options.DataBits.ToString())
                & ConfigStore.SetTerminalValue("serial_receipt_parity", options.Parity.ToString())
                & ConfigStore.SetTerminalValue("serial_receipt_stop_bits", options.StopBits.ToString())
                & ConfigStore.SetTerminalValue("serial_receipt_handshake", options.Handshake.ToString())
                & ConfigStore.SetTerminalValue("serial_receipt_write_timeout_ms", options.WriteTimeout.ToString())
                & ConfigStore.SetTerminalValue("serial_receipt_read_timeout_ms", options.ReadTimeout.ToString())
                & ConfigStore.SetTerminalValue("serial_receipt_cut_enabled", options.CutPaper ? "1" : "0")
                & ConfigStore.SetTerminalValue("serial_receipt_drawer_pulse_enabled", options.PulseCashDrawer ? "1" : "0");
        }

        /// <summary>
        /// Prints a test receipt using the values on screen, which may be unsaved. The serial
        /// settings are validated first whatever the selected mode. The using block disposes the
        /// printer whether printing succeeds or throws.
        /// </summary>
        private void TestSerial_Click(object sender, EventArgs e)
        {
            try
            {
                ReceiptPrinterOptions options = ReadOptions();
                options.ValidateSerial();
                using (var printer = new SerialReceiptPrinter(options))
                    printer.PrintTestReceipt();
                _status.Text = "Serial test receipt sent to " + options.PortName + ".";
                _status.ForeColor = Color.DarkGreen;
            }
            catch (Exception ex)
            {
                ReceiptPrinterLog.Write("serial test receipt", ex);
                _status.Text = ex.Message;
                _status.ForeColor = Color.Maroon;
                // Unlike Save, a failed test also shows a message box, as well as the status text
                // and the log entry.
                MessageBox.Show(
                    ex.Message,
                    "Serial Receipt Printer",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
