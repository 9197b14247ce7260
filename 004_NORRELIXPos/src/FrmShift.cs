/*
 * Manages the cashier's till shift, keeping all shift state in the static AppSession fields rather
 * than on the form. Opening goes through EnsureShiftStarted, which uses one MySQL connection to
 * find the store and terminal. It then either resumes that till's open shift for the same cashier
 * or, after optional manager approval and a float prompt, inserts a new shift and copies it into
 * AppSession. X reports reload totals from the database, format them with BuildShiftSummary and
 * print them; closing adds approval, an optional cash count, a stored variance, a Z report and a
 * reset of the session totals. UpdateUi must run after each flow so the controls match
 * AppSession.ShiftOpen, and the static entry points let other screens run the same flows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    internal class FrmShift : Form
    {
        /// <summary>
        /// The status labels are only ever written by UpdateUi from AppSession, so they always show
        /// session state rather than anything kept by the form.
        /// </summary>
        private readonly Label lblStatus = new Label();
        private readonly Label lblOpenedAt = new Label();
        /// <summary>
        /// Its text is the seed for the opening float; while a shift is open UpdateUi fills it from
        /// the session and disables it.
        /// </summary>
        private readonly TextBox txtFloat = new TextBox();
        private readonly Button btnOpen = new Button();
        private readonly Button btnXReport = new Button();
        private readonly Button btnClose = new Button();
        /// <summary>
        /// Text of the most recent X or Z report. TryPrintSummary prints this field rather than
        /// taking the text as an argument, so it must be set before every print call.
        /// </summary>
        private string _lastSummary = string.Empty;

        /// <summary>
        /// Builds the whole layout in code: a scrolling body row above an auto-sized button row, so
        /// the buttons stay visible when the window is shrunk toward its minimum size.
        /// </summary>
        public FrmShift()
        {
            Text = "Shift";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(620, 390);
            MinimumSize = new Size(500, 340);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Row 0 takes all remaining height and row 1 sizes to the buttons, so resizing the
            // window only changes the body.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var body = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(18)
            };

            // Docked to the top and auto-sized rather than filling, so its height follows the
            // group boxes and the AutoScroll body can scroll when the window is shorter than them.
            var content = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var gbStatus = new GroupBox
            {
                Text = "Current Shift",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(14, 12, 14, 14),
                Margin = new Padding(0, 0, 0, 14)
            };

            var statusLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            statusLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            statusLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lblStatus.Dock = DockStyle.Top;
            lblStatus.AutoSize = false;
            lblStatus.Height = 30;
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Point);
            lblStatus.Margin = new Padding(0, 0, 0, 4);

            lblOpenedAt.Dock = DockStyle.Top;
            lblOpenedAt.AutoSize = false;
            lblOpenedAt.Height = 24;
            lblOpenedAt.AutoEllipsis = true;
            lblOpenedAt.TextAlign = ContentAlignment.MiddleLeft;
            lblOpenedAt.ForeColor = Color.DimGray;
            lblOpenedAt.Margin = new Padding(0);

            statusLayout.Controls.Add(lblStatus, 0, 0);
            statusLayout.Controls.Add(lblOpenedAt, 0, 1);
            gbStatus.Controls.Add(statusLayout);

            var gbFloat = new GroupBox
            {
                Text = "Opening Float",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(14, 12, 14, 14),
                Margin = new Padding(0)
            };

            var floatLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // The label gets a fixed 145-pixel column and the text box takes the rest of the
            // width.
            floatLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            floatLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            floatLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lblFloat = new Label
            {
                Text = "Opening Float",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 3, 12, 0)
            };

            txtFloat.Dock = DockStyle.Fill;
            txtFloat.Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point);
            txtFloat.TextAlign = HorizontalAlignment.Right;
            txtFloat.Margin = new Padding(0);

            floatLayout.Controls.Add(lblFloat, 0, 0);
            floatLayout.Controls.Add(txtFloat, 1, 0);
            gbFloat.Controls.Add(floatLayout);

            content.Controls.Add(gbStatus, 0, 0);
            content.Controls.Add(gbFloat, 0, 1);
            body.Controls.Add(content);

            btnOpen.Text = "Open Shift";
            btnOpen.Size = new Size(140, 42);
            btnOpen.Margin = new Padding(8, 0, 0, 0);
            btnOpen.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            btnOpen.Click += (s, e) => OpenShift();

            btnXReport.Text = "X Report";
            btnXReport.Size = new Size(140, 42);
            btnXReport.Margin = new Padding(8, 0, 0, 0);
            btnXReport.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            btnXReport.Click += (s, e) => PrintXReport();

            btnClose.Text = "Close Shift";
            btnClose.Size = new Size(140, 42);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
            btnClose.Click += (s, e) => CloseShift();

            // RightToLeft flow puts the first-added control at the right edge, so adding Close, X
            // Report, then Open shows them left to right as Open, X Report, Close.
            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Padding = new Padding(18, 10, 18, 14),
                Margin = new Padding(0)
            };
            buttonPanel.Controls.Add(btnClose);
            buttonPanel.Controls.Add(btnXReport);
            buttonPanel.Controls.Add(btnOpen);

            root.Controls.Add(body, 0, 0);
            root.Controls.Add(buttonPanel, 0, 1);
            Controls.Add(root);

            // Runs before the first show so the controls already reflect a shift that is open in
            // AppSession.
            UpdateUi();
            // Focus is set once the form is shown, because focus calls on a hidden control have no
            // effect; an open shift focuses Close, otherwise the float box gets focus with its
            // text selected.
            Shown += (s, e) =>
            {
                if (AppSession.ShiftOpen)
                {
                    btnClose.Focus();
                }
                else
                {
                    txtFloat.Focus();
                    txtFloat.SelectAll();
                }
            };
        }

        /// <summary>
        /// Mirrors AppSession.ShiftOpen into the controls: Open is enabled or the X Report/Close
        /// pair is, never both, and the float box is locked while a shift runs.
        /// </summary>
        private void UpdateUi()
        {
            if (AppSession.ShiftOpen)
            {
                lblStatus.Text = "Shift: OPEN";
                lblOpenedAt.Text = "Opened: " + AppSession.ShiftOpenedAt.ToString("yyyy-MM-dd HH:mm");
                // Fixed two decimals, so a float of 150 shows as 150.00.
                txtFloat.Text = AppSession.OpeningFloat.ToString("0.00");
                txtFloat.Enabled = false;
                btnOpen.Enabled = false;
                btnXReport.Enabled = true;
                btnClose.Enabled = true;
            }
            else
            {
                lblStatus.Text = "Shift: CLOSED";
                lblOpenedAt.Text = "Opened: -";
                // An empty box makes the next open ask for the float through a prompt unless the
                // cashier types one here.
                txtFloat.Text = "";
                txtFloat.Enabled = true;
                btnOpen.Enabled = true;
                btnXReport.Enabled = false;
                btnClose.Enabled = false;
            }
        }

        /// <summary>
        /// The manager-approved open path, seeded with whatever the cashier typed as the float.
        /// </summary>
        private void OpenShift()
        {
            var outcome = EnsureShiftStarted(this, requireManagerApproval: true, requestedOpeningFloatText: txtFloat.Text);
            // Runs whatever the outcome, so a resumed or new shift shows at once and a failure
            // leaves the closed layout in place.
            UpdateUi();
            if (!outcome.Success)
            {
                return;
            }
            // A resumed shift keeps its float and totals from the database; the typed float is not
            // used in that case.
            if (outcome.ResumedExistingShift)
            {
                MessageBox.Show("Existing shift resumed for this cashier.", "Shift");
                return;
            }
            MessageBox.Show("Shift opened", "Shift");
        }

        /// <summary>
        /// Works in a fixed order: approval, fresh totals, expected cash, optional count, database
        /// update, report, print, then reset. Returning before approval changes nothing.
        /// </summary>
        private void CloseShift()
        {
            // After a new login the session holds no shift; the till's open shift is resumed
            // first, as the X report does, but never a new one started.
            if (!ResumeOpenShift(this))
            {
                return;
            }
            using (var mgr = new FrmManagerApproval("Close Shift", "Shift close requested on " + AppSession.PosCode + " by " + AppSession.CashierName))
            {
                // Both a cancelled dialog and an OK without approval stop here, before any state
                // is touched.
                if (mgr.ShowDialog(this) != DialogResult.OK || !mgr.Approved)
                {
                    MessageBox.Show("Closing a shift requires manager approval.", "Manager Approval", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            // Totals are reloaded first so expected cash and the Z report include sales recorded
            // since the shift was loaded; if the reload fails, the session values are used as they
            // are.
            RefreshShiftSnapshot();
            decimal expectedCash = AppSession.ExpectedCash();
            // The session is marked closed before the count prompt and the database write, so it
            // stays closed locally whatever happens in those steps.
            AppSession.ShiftOpen = false;
            AppSession.ShiftClosedAt = DateTime.Now;

            decimal? cashierCounted = null;
            decimal? variance = null;
            // Blank or unparseable input leaves both count and variance null, and the close still
            // goes ahead without them. Parsing uses the current culture with NumberStyles.Number,
            // so under en-US "1,250.50" reads as 1250.50.
            string res = PromptDialog.Show("Enter actual cash counted (optional)", "Cash Up");
            if (!string.IsNullOrWhiteSpace(res) && decimal.TryParse(res, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out decimal counted))
            {
                cashierCounted = counted;
                // Counted minus expected, so a shortage is negative: 480.00 counted against 500.00
                // expected gives -20.00.
                variance = counted - expectedCash;
            }
            // An id of zero or less means no database row is tied to this session, so only the
            // local state is closed.
            if (AppSession.ShiftId > 0)
            {
                try
                {
                    using (var conn = PosDatabase.OpenConnection())
                    {
                        CashDb.CloseShift(conn, AppSession.ShiftId, expectedCash, cashierCounted, variance);
                    }
                }
                catch (Exception ex)
                {
                    // A database failure is only reported; the report, print and reset below still
                    // run.
                    MessageBox.Show("Shift closed, but could not update DB. " + ex.Message, "Shift");
                }
            }
            // Uses the close time set above, and adds the counted cash and variance lines only
            // when a count was entered.
            string summary = BuildShiftSummary("Z Report", AppSession.ShiftClosedAt, cashierCounted, variance);
            // Stored because TryPrintSummary reads the report text from this field.
            _lastSummary = summary;
            MessageBox.Show(summary, "Shift", MessageBoxButtons.OK, MessageBoxIcon.Information);
            if (!TryPrintSummary("Z Report", out string printError))
            {
                MessageBox.Show("Shift closed but the Z report could not be printed. " + printError, "Shift", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Totals, float and id are cleared only after the report is built and printed, because
            // BuildShiftSummary reads them from AppSession.
            AppSession.ResetShiftTotals();
            AppSession.OpeningFloat = 0m;
            AppSession.ShiftId = 0;
            UpdateUi();
        }

        /// <summary>
        /// Prints an interim report without closing the shift: first it makes sure a shift is
        /// loaded, then it refreshes the totals, builds the report and prints it.
        /// </summary>
        private void PrintXReport()
        {
            // No approval is asked here. With no open shift on the till, EnsureShiftStarted
            // reaches the float prompt and can start a new shift; declining or giving an invalid
            // float stops the report.
            if (!TryEnsureOpenShiftLoaded(this))
            {
                return;
            }
            RefreshShiftSnapshot();
            // Null close time, count and variance leave those lines out of an X report.
            _lastSummary = BuildShiftSummary("X Report", null, null, null);
            if (!TryPrintSummary("X Report", out string printError))
            {
                MessageBox.Show("X report could not be printed. " + printError, "Shift", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            MessageBox.Show("X report printed.", "Shift", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Runs the X report flow from other screens through an instance of this form that is never
        /// shown; the instance only provides the methods and is disposed afterwards.
        /// </summary>
        internal static void RunXReport(IWin32Window owner)
        {
            using (var dlg = new FrmShift())
            {
                dlg.PrintXReport();
            }
        }

        /// <summary>
        /// Same pattern for closing; CloseShift returns at once when the till has no open shift.
        /// </summary>
        internal static void RunZReport(IWin32Window owner)
        {
            using (var dlg = new FrmShift())
            {
                dlg.CloseShift();
            }
        }

        /// <summary>
        /// After a login the session holds no shift: resumes the till's open shift, never opening one.
        /// </summary>
        internal static bool ResumeOpenShift(IWin32Window owner)
        {
            return AppSession.ShiftOpen || EnsureShiftStarted(owner, false, null, resumeOnly: true).Success;
        }

        /// <summary>
        /// Called before a sale: resumes or opens the till's shift with no manager approval and a
        /// prompted float, and reports only whether a shift is now available.
        /// </summary>
        internal static bool EnsureShiftStartedForSale(IWin32Window owner)
        {
            return EnsureShiftStarted(owner, requireManagerApproval: false, requestedOpeningFloatText: null).Success;
        }

        /// <summary>
        /// Chooses between already open, resume and open new. Resuming is checked before approval,
        /// so a cashier picking up their own open shift is never asked for approval or a float. Any
        /// exception, including a failed connection, ends as a Failed outcome after an error
        /// message.
        /// </summary>
        private static ShiftStartOutcome EnsureShiftStarted(IWin32Window owner, bool requireManagerApproval, string requestedOpeningFloatText, bool resumeOnly = false)
        {
            // Both conditions are needed: ShiftOpen with no database id still goes to the database
            // so the shift is resumed or gets a row.
            if (AppSession.ShiftOpen && AppSession.ShiftId > 0)
            {
                return ShiftStartOutcome.AlreadyOpen();
            }

            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    long storeId = CashDb.GetStoreId(conn, AppSession.StoreCode);
                    long terminalId = CashDb.GetOrCreateTerminalId(conn, storeId, AppSession.PosCode);
                    CashDb.ShiftSnapshot existing = CashDb.GetOpenShiftForTerminal(conn, storeId, terminalId);
                    if (existing != null)
                    {
                        // Codes compare case-insensitively and null counts as empty, so "ab01"
                        // matches "AB01" and two missing codes match each other. A different
                        // cashier's open shift blocks this till.
                        if (!string.Equals(existing.CashierCode ?? string.Empty, AppSession.CashierCode ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                        {
                            MessageBox.Show("This till already has an open shift under cashier " + existing.CashierCode + ". Close that shift first before starting a new one.", "Shift", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return ShiftStartOutcome.Failed();
                        }
                        // The shift is reloaded by its id to get the full totals instead of using
                        // the lookup result.
                        CashDb.ShiftSnapshot resumed = CashDb.LoadShiftSnapshot(conn, existing.ShiftId);
                        if (resumed == null)
                        {
                            MessageBox.Show("The open shift could not be resumed from the database.", "Shift", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return ShiftStartOutcome.Failed();
                        }
                        ApplyShiftSnapshot(resumed);
                        return ShiftStartOutcome.Resumed();
                    }
                    if (resumeOnly)
                    {
                        return ShiftStartOutcome.Failed();
                    }

                    if (requireManagerApproval)
                    {
                        using (var mgr = new FrmManagerApproval("Open Shift", "Shift open requested on " + AppSession.PosCode + " by " + AppSession.CashierName))
                        {
                            if (mgr.ShowDialog(owner) != DialogResult.OK || !mgr.Approved)
                            {
                                MessageBox.Show("Opening a shift requires manager approval.", "Manager Approval", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return ShiftStartOutcome.Failed();
                            }
                        }
                    }

                    // Comes after approval, so a manager approves before the float is entered; an
                    // invalid float returns Failed with no row inserted.
                    decimal? openingFloat = PromptForOpeningFloat(owner, requestedOpeningFloatText);
                    if (!openingFloat.HasValue)
                    {
                        return ShiftStartOutcome.Failed();
                    }

                    // The cashier id may be null, and the cashier code is stored with the shift as
                    // well.
                    long? cashierId = CashDb.GetCashierId(conn, AppSession.CashierCode);
                    long shiftId = CashDb.InsertShift(
                        conn,
                        storeId,
                        terminalId,
                        cashierId,
                        AppSession.CashierCode,
                        openingFloat.Value);

                    // OpenedAt is taken from the local clock, not read back from the inserted row;
                    // only the listed fields are set on the new snapshot.
                    ApplyShiftSnapshot(new CashDb.ShiftSnapshot
                    {
                        ShiftId = shiftId,
                        StoreId = storeId,
                        TerminalId = terminalId,
                        CashierId = cashierId,
                        CashierCode = AppSession.CashierCode,
                        OpenedAt = DateTime.Now,
                        OpeningFloat = openingFloat.Value
                    });
                    return ShiftStartOutcome.Opened();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Shift setup failed. " + ex.Message, "Shift", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return ShiftStartOutcome.Failed();
            }
        }

        /// <summary>
        /// Uses the seed text if anything is left after trimming, otherwise asks. The text must
        /// parse in the current culture and be zero or more: " 200 " gives 200, while "-5" or "abc"
        /// warns and returns null, which callers treat as a failed start. An invalid seed is not
        /// prompted for again.
        /// </summary>
        private static decimal? PromptForOpeningFloat(IWin32Window owner, string seedText)
        {
            string input = (seedText ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                input = PromptDialog.Show("Enter opening float to start this till shift.", "Opening Float");
            }
            if (!decimal.TryParse(input, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out decimal floatAmt) || floatAmt < 0m)
            {
                MessageBox.Show("Enter a valid opening float.", "Shift", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            return floatAmt;
        }

        /// <summary>
        /// Copies a database snapshot into the shared AppSession fields and marks the shift open;
        /// reports, the close and UpdateUi all read these fields afterwards.
        /// </summary>
        private static void ApplyShiftSnapshot(CashDb.ShiftSnapshot snapshot)
        {
            AppSession.ShiftId = snapshot.ShiftId;
            AppSession.ShiftOpen = true;
            AppSession.ShiftOpenedAt = snapshot.OpenedAt;
            // A shift with no close time gets DateTime.MinValue instead of null.
            AppSession.ShiftClosedAt = snapshot.ClosedAt ?? DateTime.MinValue;
            AppSession.OpeningFloat = snapshot.OpeningFloat;
            AppSession.CashSales = snapshot.CashSales;
            AppSession.CardSales = snapshot.CardSales;
            AppSession.LayBySales = snapshot.LayBySales;
            AppSession.GrossSales = snapshot.GrossSales;
            AppSession.Refunds = snapshot.Refunds;
            AppSession.NetSales = snapshot.NetSales;
            AppSession.CashInTotal = snapshot.CashInTotal;
            AppSession.CashOutTotal = snapshot.CashOutTotal;
        }

        /// <summary>
        /// Loads or starts a shift without approval and refreshes the controls, returning whether a
        /// shift is now active.
        /// </summary>
        private bool TryEnsureOpenShiftLoaded(IWin32Window owner)
        {
            var outcome = EnsureShiftStarted(owner, requireManagerApproval: false, requestedOpeningFloatText: null);
            UpdateUi();
            return outcome.Success;
        }

        /// <summary>
        /// Reloads totals by id. With no id, no row found or any exception, the session values stay
        /// as they were, so callers always carry on.
        /// </summary>
        private void RefreshShiftSnapshot()
        {
            if (AppSession.ShiftId <= 0)
            {
                return;
            }
            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    CashDb.ShiftSnapshot snapshot = CashDb.LoadShiftSnapshot(conn, AppSession.ShiftId);
                    if (snapshot != null)
                    {
                        ApplyShiftSnapshot(snapshot);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the report text from AppSession, with expected cash from AppSession.ExpectedCash
        /// at call time. The Closed, Counted Cash and Variance lines appear only when their
        /// arguments have values, and amounts use two fixed decimals, so 12.5 shows as 12.50.
        /// </summary>
        private string BuildShiftSummary(string reportTitle, DateTime? closedAt, decimal? closingCash, decimal? variance)
        {
            decimal expectedCash = AppSession.ExpectedCash();
            string summary =
                reportTitle + "\n" +
                "Store: " + AppSession.StoreCode + "\n" +
                "POS: " + AppSession.PosCode + "\n" +
                "Cashier: " + AppSession.CashierCode + "\n" +
                "Opened: " + AppSession.ShiftOpenedAt.ToString("yyyy-MM-dd HH:mm") + "\n" +
                (closedAt.HasValue ? "Closed: " + closedAt.Value.ToString("yyyy-MM-dd HH:mm") + "\n" : string.Empty) +
                "Opening Float: " + AppSession.OpeningFloat.ToString("0.00") + "\n" +
                "Gross Sales: " + AppSession.GrossSales.ToString("0.00") + "\n" +
                "Returns / Refunds: " + AppSession.Refunds.ToString("0.00") + "\n" +
                "Net Sales: " + AppSession.NetSales.ToString("0.00") + "\n" +
                "Cash Sales: " + AppSession.CashSales.ToString("0.00") + "\n" +
                "Card Sales: " + AppSession.CardSales.ToString("0.00") + "\n" +
                "Lay-By Payments: " + AppSession.LayBySales.ToString("0.00") + "\n" +
                "Cash In: " + AppSession.CashInTotal.ToString("0.00") + "\n" +
                "Cash Out: " + AppSession.CashOutTotal.ToString("0.00") + "\n" +
                "Expected Cash: " + expectedCash.ToString("0.00") + "\n" +
                (closingCash.HasValue ? "Counted Cash: " + closingCash.Value.ToString("0.00") + "\n" : string.Empty) +
                (variance.HasValue ? "Variance: " + variance.Value.ToString("0.00") : string.Empty);
            return summary;
        }

        /// <summary>
        /// Prints _lastSummary, not a parameter, under a job title of the report name followed by
        /// the store and POS codes joined with a hyphen, such as "X Report S1-P2". The printer is
        /// disposed after each print. Any exception, including while loading printer options, is
        /// returned as message text instead of being thrown.
        /// </summary>
        private bool TryPrintSummary(string reportTitle, out string error)
        {
            error = string.Empty;
            try
            {
                using (var printer = ReceiptPrinterFactory.Create(ReceiptPrinterOptions.Load()))
                {
                    printer.PrintReceipt(_lastSummary ?? string.Empty, reportTitle + " " + AppSession.StoreCode + "-" + AppSession.PosCode);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Result of EnsureShiftStarted. Callers cannot tell AlreadyOpen from Opened; only Resumed
        /// sets ResumedExistingShift, which OpenShift uses to pick its message.
        /// </summary>
        private sealed class ShiftStartOutcome
        {
            public bool Success { get; private set; }
            public bool ResumedExistingShift { get; private set; }

            public static ShiftStartOutcome Failed()
            {
                return new ShiftStartOutcome { Success = false };
            }

            public static ShiftStartOutcome AlreadyOpen()
            {
                return new ShiftStartOutcome { Success = true };
            }

            public static ShiftStartOutcome Opened()
            {
                return new ShiftStartOutcome { Success = true };
            }

            public static ShiftStartOutcome Resumed()
            {
                return new ShiftStartOutcome { Success = true, ResumedExistingShift = true };
            }
        }
    }
}
