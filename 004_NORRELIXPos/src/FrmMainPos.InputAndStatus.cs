/*
 * Runs the till's main screen: it routes function keys, scan input and menu clicks to sale
 * actions, keeps the basket in `_lines`, and redraws the header, status banner and layout. A scan
 * goes from `ProcessScanInput` through `TryParseScanRequest`, a database lookup and
 * `TryAddMatchedItem`, and ends at `AddSaleLine`. Basket edits and web order loads call
 * `OnSaleChanged`, which reapplies promotions, refreshes the receipt and sends a snapshot to the
 * customer display. Mode and held-sale changes go through `UpdateModeIndicator` and
 * `UpdateHeldIndicator`, which rebuild the header status line and the banner from shared session
 * state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    public partial class FrmMainPos : Form
    {
        /// <summary>
        /// Maps unmodified function keys to till actions. F1 and F4 both open tender, F2 toggles
        /// the product buttons and F3 focuses the search box. Delete voids only while the receipt
        /// list has focus, so Delete keeps its text-editing role in the scan box.
        /// </summary>
        private void FrmMainPos_KeyDown(object sender, KeyEventArgs e)
        {
            // Any Alt, Ctrl or Shift combination passes through untouched, so Shift+F1 or
            // Ctrl+Delete never trigger these actions.
            if (e.Alt || e.Control || e.Shift)
            {
                return;
            }

            bool handled = true;
            switch (e.KeyCode)
            {
                case Keys.F1:
                    HandleFunction("Tender");
                    break;
                case Keys.F2:
                    ToggleProductsPanel();
                    break;
                case Keys.F3:
                    FocusProductSearch();
                    break;
                case Keys.F4:
                    HandleFunction("Tender");
                    break;
                case Keys.Delete:
                    if (lvReceipt != null && lvReceipt.Focused)
                    {
                        HandleFunction("Void");
                    }
                    else
                    {
                        handled = false;
                    }
                    break;
                default:
                    handled = false;
                    break;
            }

            // Keys that were not mapped keep their normal behaviour. Only handled keys are
            // suppressed, so they don't also reach the focused control.
            if (!handled)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Enter on the receipt list opens the quantity editor for the selected line. The key press
        /// is suppressed so the list does not act on it as well.
        /// </summary>
        private void LvReceipt_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }

            EditSelectedSaleLineQuantity();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Replaces the quantity of the selected basket line after a chain of guards. It checks for
        /// an empty basket, then a selection, then return mode, then a loaded web order, then valid
        /// input. Stock is checked only when the quantity rises, so lowering a quantity can never
        /// be blocked by stock. After the change it calls `OnSaleChanged`, so promotions, totals
        /// and the customer display all follow the new quantity.
        /// </summary>
        private void EditSelectedSaleLineQuantity()
        {
            if (_lines.Count == 0)
            {
                return;
            }

            if (lvReceipt == null || lvReceipt.SelectedIndices.Count == 0)
            {
                MessageBox.Show("Select a basket line first.", "Edit Quantity", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_isReturnMode)
            {
                MessageBox.Show("Return quantities must be selected from the original receipt or order.", "Edit Quantity", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (AppSession.ActiveWebOrderId > 0)
            {
                MessageBox.Show("A loaded web order cannot be changed at the till because it must remain matched to the packed order.", "Edit Quantity", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The selected list index is used directly as an index into `_lines`, which assumes
            // the receipt rows are drawn in basket order. The bounds check catches a list that is
            // out of step with the basket.
            int selectedIndex = lvReceipt.SelectedIndices[0];
            if (selectedIndex < 0 || selectedIndex >= _lines.Count)
            {
                return;
            }

            SaleLine line = _lines[selectedIndex];
            // The default text shows up to four decimals without trailing zeros, so 1.2500 appears
            // as "1.25" and 3 appears as "3".
            string value = PromptDialog.Show("New quantity for " + line.Name, "Edit Quantity", line.Qty.ToString("0.####"));
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            decimal newQty;
            // `decimal.TryParse` follows the current culture's decimal separator. Zero and
            // negative values are refused here, so a line can only be removed through the
            // remove-line function.
            if (!decimal.TryParse(value, out newQty) || newQty <= 0m)
            {
                MessageBox.Show("Enter a quantity greater than zero. Use Remove Line to delete the item.", "Edit Quantity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // An unchanged quantity exits early, so no recalculation or audit entry is produced.
            if (newQty == line.Qty)
            {
                return;
            }

            if (newQty > line.Qty)
            {
                string message;
                string error;
                // The check receives the new total quantity for the line. A false result blocks
                // the edit and shows `error`, or a generic text if `error` is null.
                if (!CheckStockAvailability(line.PluId, line.StockItemId, newQty, out message, out error, null))
                {
                    StockAlertDialog.ShowAlert(this, error ?? "There is not enough stock for this item.", true);
                    return;
                }

                // A non-blocking `message` is only a warning. It is shown, and the edit still goes
                // ahead.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    StockAlertDialog.ShowAlert(this, message, false);
                }
            }

            // The old quantity is kept only for the audit entry. The entry is written after the
            // basket is updated, so it records a change that actually happened.
            decimal oldQty = line.Qty;
            line.Qty = newQty;
            OnSaleChanged();
            AuditLogger.Log("edit_line_quantity", string.Format("item={0};old={1:0.####};new={2:0.####};price={3:0.00}", line.Name, oldQty, newQty, line.UnitPrice));
        }

        /// <summary>
        /// Flips product panel visibility, re-applies the main column layout and updates the button
        /// caption. It then tries to save the choice for this terminal. The save is wrapped in an
        /// empty catch, so a configuration failure still leaves the panel toggled for the current
        /// session.
        /// </summary>
        private void ToggleProductsPanel()
        {
            _productsPanelVisible = !_productsPanelVisible;
            if (_applyMainColumns != null)
            {
                _applyMainColumns();
            }
            UpdateProductsToggleButton();
            try
            {
                ConfigStore.SetTerminalValue("pos_products_panel_visible", _productsPanelVisible ? "1" : "0");
            }
            catch
            {
            }
            // The PLU buttons are resized only when the panel becomes visible, because their
            // layout depends on the panel's current client width.
            if (_productsPanelVisible)
            {
                ResizePluButtons();
            }
            // Focus returns to the scan box after each toggle, so scanning can go on without a
            // click.
            FocusScanField();
        }

        /// <summary>
        /// Reads the saved panel preference and defaults to visible. Only "0", "false", "off" or
        /// "no" (any case, trimmed) hide the panel. Anything else shows it, including an empty or
        /// unknown value or a read error.
        /// </summary>
        private bool ReadProductsPanelPreference()
        {
            try
            {
                string value = (ConfigStore.GetTerminalValue("pos_products_panel_visible", "1", false) ?? "1").Trim();
                return !value.Equals("0", StringComparison.OrdinalIgnoreCase) &&
                       !value.Equals("false", StringComparison.OrdinalIgnoreCase) &&
                       !value.Equals("off", StringComparison.OrdinalIgnoreCase) &&
                       !value.Equals("no", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// The toggle button is at least 124 logical pixels wide, or the caption width plus 20 if
        /// that is larger. At 144 DPI the minimum scales to 186 pixels.
        /// </summary>
        private void UpdateProductsToggleButton()
        {
            _btnProductsToggle.Text = _productsPanelVisible ? "F2  Hide Products" : "F2  Show Products";
            Size textSize = TextRenderer.MeasureText(_btnProductsToggle.Text, _btnProductsToggle.Font, Size.Empty, TextFormatFlags.SingleLine);
            _btnProductsToggle.Width = Math.Max(ScaleForCurrentDpi(124), textSize.Width + ScaleForCurrentDpi(20));
        }

        private void FocusProductSearch()
        {
            if (txtScan == null)
            {
                return;
            }

            txtScan.Focus();
            txtScan.SelectAll();
        }

        /// <summary>
        /// Relabels the pay button with its F1 shortcut and adds tooltips. A direct child button of
        /// `rightActions` counts as the pay button if its tag is "Tender" or its text, with line
        /// breaks turned into spaces, reads "Tender" or "Pay".
        /// </summary>
        private void ApplyQuickKeyLabels()
        {
            lblScan.Text = "F3  Search / Scan Product";

            Panel[] panels = new Panel[] { rightActions };
            foreach (Panel panel in panels)
            {
                if (panel == null)
                {
                    continue;
                }

                foreach (Control control in panel.Controls)
                {
                    Button button = control as Button;
                    if (button == null)
                    {
                        continue;
                    }

                    string tag = Convert.ToString(button.Tag);
                    string currentText = (button.Text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
                    if (string.Equals(tag, "Tender", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(currentText, "Tender", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(currentText, "Pay", StringComparison.OrdinalIgnoreCase))
                    {
                        // The tag is set to "Tender" before the text changes to "F1  Pay".
                        // `FunctionButton_Click` prefers a string tag over the text, so the button
                        // still routes to the "Tender" function.
                        button.Tag = "Tender";
                        button.Text = "F1  Pay";
                        _quickKeyToolTip.SetToolTip(button, "F1 opens payment.");
                    }
                }
            }

            _quickKeyToolTip.SetToolTip(txtScan, "Press F3 to search by product name, PLU or barcode.");
        }

        /// <summary>
        /// Converts 96-DPI logical pixels to device pixels and treats an unknown DPI as 96. For
        /// example, 124 at 120 DPI gives 155. The result is at least 1.
        /// </summary>
        private int ScaleForCurrentDpi(int logicalPixels)
        {
            int dpi = CurrentAutoScaleDimensions.Width > 0 ? (int)Math.Round(CurrentAutoScaleDimensions.Width) : 96;
            return Math.Max(1, (int)Math.Round(logicalPixels * (dpi / 96f)));
        }

        /// <summary>
        /// Splits the receipt width roughly 55/15/12 percent between item, quantity and price, with
        /// minimums of 180, 70 and 55 pixels, and gives the rest to the total column with a floor
        /// of 80. For example, a content width of 579 gives 318, 86, 69 and 106. At a width of 300
        /// the minimums add up to 385, which is wider than the list.
        /// </summary>
        private void ResizeReceiptColumns()
        {
            if (lvReceipt == null || lvReceipt.Columns.Count < 4)
            {
                return;
            }

            // The scroll bar width and a 4-pixel margin are taken off first, so the columns fit
            // without a horizontal bar when space allows.
            int contentWidth = lvReceipt.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
            if (contentWidth <= 0)
            {
                return;
            }

            int itemWidth = Math.Max(180, (int)(contentWidth * 0.55m));
            int qtyWidth = Math.Max(70, (int)(contentWidth * 0.15m));
            int priceWidth = Math.Max(55, (int)(contentWidth * 0.12m));
            int usedWidth = itemWidth + qtyWidth + priceWidth;
            int totalWidth = Math.Max(80, contentWidth - usedWidth);

            lvReceipt.Columns[0].Width = itemWidth;
            lvReceipt.Columns[1].Width = qtyWidth;
            lvReceipt.Columns[2].Width = priceWidth;
            lvReceipt.Columns[3].Width = totalWidth;
        }

        /// <summary>
        /// Picks 1 to 4 columns of PLU buttons from the usable width and sizes every button to
        /// match, 72 pixels high and at least 112 wide. For example, a usable width of 500 gives 3
        /// columns, each 500 / 3 - 10 = 156 wide.
        /// </summary>
        private void ResizePluButtons()
        {
            if (pnlPluButtons == null)
            {
                return;
            }

            // The padding, a possible vertical scroll bar and 8 spare pixels are subtracted first,
            // so the wrapped buttons don't overflow sideways.
            int availableWidth = pnlPluButtons.ClientSize.Width - pnlPluButtons.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 8;
            if (availableWidth <= 0)
            {
                return;
            }

            int cols = availableWidth >= 620 ? 4 : availableWidth >= 440 ? 3 : availableWidth >= 280 ? 2 : 1;
            int width = Math.Max(112, (availableWidth / cols) - 10);

            foreach (Control c in pnlPluButtons.Controls)
            {
                Button btn = c as Button;
                if (btn != null)
                {
                    btn.Size = new Size(width, 72);
                    btn.Margin = new Padding(4);
                    btn.FlatStyle = FlatStyle.Flat;
                    btn.Font = PluButtonFont;
                    btn.TextAlign = ContentAlignment.MiddleCenter;
                }
            }
        }

        /// <summary>
        /// Docks the action grid at the top with a height of at least 240 logical pixels, or the
        /// sum of its row heights rounded up if that is larger. For example, four 70-pixel rows
        /// give 280. Every grid button then fills its cell with the shared action font.
        /// </summary>
        private void ResizeRightActionButtons()
        {
            if (rightActions == null)
            {
                return;
            }

            if (rightActionGrid == null)
            {
                return;
            }

            rightActionGrid.AutoSize = false;
            rightActionGrid.Dock = DockStyle.Top;
            rightActionGrid.Height = Math.Max(
                ScaleForCurrentDpi(240),
                rightActionGrid.RowStyles.Cast<RowStyle>().Sum(row => (int)Math.Ceiling(row.Height)));
            rightActionGrid.Visible = true;
            rightActionGrid.BringToFront();

            foreach (Button btn in rightActionGrid.Controls.OfType<Button>())
            {
                btn.Dock = DockStyle.Fill;
                btn.Margin = new Padding(3);
                btn.Font = RightActionButtonFont;
            }
        }

        /// <summary>
        /// Fills the store, POS, cashier and time labels from the session. The store name is added
        /// only when present, and the cashier shows the name, then the code, then "---". It
        /// finishes by refreshing the mode and held-sale indicators, which also rebuild the banner.
        /// </summary>
        private void UpdateHeader()
        {
            lblStore.Text = "Store: " + AppSession.StoreCode;
            if (!string.IsNullOrWhiteSpace(AppSession.StoreName))
            {
                lblStore.Text = "Store: " + AppSession.StoreCode + " - " + AppSession.StoreName;
            }

            lblPos.Text = "POS: " + AppSession.PosCode;
            string cashier = string.IsNullOrWhiteSpace(AppSession.CashierName) ? AppSession.CashierCode : AppSession.CashierName;
            if (string.IsNullOrWhiteSpace(cashier))
            {
                cashier = "---";
            }
            lblCashier.Text = "Cashier: " + cashier;
            UpdateTime();

            UpdateModeIndicator();
            UpdateHeldIndicator();
        }

        private void UpdateTime()
        {
            lblTime.Text = string.Format("Time: {0:HH:mm}", DateTime.Now);
        }

        /// <summary>
        /// Puts the caret at the end of the scan box. A call from a non-UI thread is re-posted with
        /// `BeginInvoke` rather than touching the control across threads.
        /// </summary>
        private void FocusScanField()
        {
            if (txtScan == null)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(FocusScanField));
                return;
            }

            txtScan.Focus();
            txtScan.SelectionStart = txtScan.TextLength;
        }

        /// <summary>
        /// Records the connection state in the combined header line via `BuildHeaderStatusText`, so
        /// the current mode and held count stay in the same label. For example, `ok` false with
        /// detail "timeout" gives "DB: Offline (timeout)  |  Mode: SALE  |  Held: 0" in maroon.
        /// </summary>
        private void UpdateDbStatus(bool ok, string detail = "")
        {
            if (ok)
            {
                lblDb.Text = BuildHeaderStatusText("Connected");
                lblDb.ForeColor = Color.Black;
            }
            else
            {
                string displayText = string.IsNullOrWhiteSpace(detail) ? "Offline" : "Offline (" + detail + ")";
                lblDb.Text = BuildHeaderStatusText(displayText);
                lblDb.ForeColor = Color.Maroon;
            }
        }

        /// <summary>
        /// Besides its own label, this rebuilds the combined header line and the status banner. The
        /// banner in turn publishes to the customer display, so a mode switch reaches every
        /// indicator.
        /// </summary>
        private void UpdateModeIndicator()
        {
            if (_isReturnMode)
            {
                lblMode.Text = "MODE: RETURN";
                lblMode.ForeColor = Color.Maroon;
            }
            else
            {
                lblMode.Text = "MODE: SALE";
                lblMode.ForeColor = Color.Black;
            }

            RefreshHeaderAuxText();
            UpdateStatusBanner();
        }

        private void UpdateHeldIndicator()
        {
            lblHeld.Text = string.Format("Held: {0}", AppSession.HeldSales.Count);
            RefreshHeaderAuxText();
            UpdateStatusBanner();
        }

        /// <summary>
        /// Rebuilds the combined header line with the current mode and held count and keeps its DB
        /// part. The DB text is parsed back out of the label. From "DB: Offline (x)  |  Mode: SALE
        /// |  Held: 1" it takes the text between the four-character "DB: " prefix and the mode
        /// separator, giving "Offline (x)". A label without either marker falls back to
        /// "Connected".
        /// </summary>
        private void RefreshHeaderAuxText()
        {
            string dbPrefix = "Connected";
            string currentDbText = lblDb.Text ?? string.Empty;
            int modeIndex = currentDbText.IndexOf("  |  Mode:", StringComparison.OrdinalIgnoreCase);
            if (modeIndex >= 0)
            {
                dbPrefix = currentDbText.Substring(4, modeIndex - 4).Trim();
            }
            else if (currentDbText.StartsWith("DB:", StringComparison.OrdinalIgnoreCase))
            {
                dbPrefix = currentDbText.Substring(3).Trim();
            }

            lblDb.Text = BuildHeaderStatusText(dbPrefix);
        }

        private string BuildHeaderStatusText(string dbStateText)
        {
            string mode = _isReturnMode ? "RETURN" : "SALE";
            return string.Format("DB: {0}  |  Mode: {1}  |  Held: {2}", dbStateText, mode, AppSession.HeldSales.Count);
        }

        /// <summary>
        /// Joins the active conditions into the banner: "POS READY" in sale mode, a licence notice
        /// if any, "RETURN MODE", the held count and the loaded web order. For example, return mode
        /// with two held sales reads "RETURN MODE  •  HELD SALES: 2" in maroon. It ends by
        /// republishing the customer display.
        /// </summary>
        private void UpdateStatusBanner()
        {
            if (lblStatusBanner == null)
            {
                return;
            }

            List<string> parts = new List<string>();
            if (!_isReturnMode)
            {
                parts.Add("POS READY");
            }
            string licenseBanner = BuildLicenseBannerText();
            if (!string.IsNullOrWhiteSpace(licenseBanner))
            {
                parts.Add(licenseBanner);
            }
            if (_isReturnMode)
            {
                parts.Add("RETURN MODE");
            }
            if (AppSession.HeldSales.Count > 0)
            {
                parts.Add(string.Format("HELD SALES: {0}", AppSession.HeldSales.Count));
            }
            if (AppSession.ActiveWebOrderId > 0)
            {
                string orderLabel = string.IsNullOrWhiteSpace(AppSession.ActiveWebOrderNo) ? "WEB ORDER" : "WEB ORDER: " + AppSession.ActiveWebOrderNo;
                parts.Add(orderLabel);
            }

            lblStatusBanner.Text = parts.Count == 0 ? "POS READY" : string.Join("  •  ", parts);
            lblStatusBanner.ForeColor = _isReturnMode ? Color.Maroon : Color.FromArgb(70, 80, 90);
            PositionStatusBanner();
            PublishCustomerDisplayState();
        }

        /// <summary>
        /// Returns a licence notice only in two cases. One is a grace period with an end time. The
        /// other is an active licence that expires within 7 days. Otherwise it returns null and the
        /// banner leaves the notice out.
        /// </summary>
        private string BuildLicenseBannerText()
        {
            PosLicenseValidationResult status = AppSession.PosLicenseStatus;
            if (status == null || status.Payload == null)
            {
                return null;
            }

            DateTime nowUtc = DateTime.UtcNow;

            if (status.Status == PosLicenseStatus.Grace && status.GraceEndsUtc.HasValue)
            {
                // Whole days are rounded up and never go below zero. For example, 36 hours left
                // shows "2 DAYS LEFT", and a passed end time shows "0 DAYS LEFT". The plural "S"
                // is dropped only at exactly 1.
                int graceDaysLeft = Math.Max(0, (int)Math.Ceiling((status.GraceEndsUtc.Value - nowUtc).TotalDays));
                return string.Format("GRACE PERIOD: {0} DAY{1} LEFT", graceDaysLeft, graceDaysLeft == 1 ? string.Empty : "S");
            }

            if (status.Status == PosLicenseStatus.Active && status.Payload.ExpiresUtc.HasValue)
            {
                int expiryDaysLeft = Math.Max(0, (int)Math.Ceiling((status.Payload.ExpiresUtc.Value - nowUtc).TotalDays));
                if (expiryDaysLeft <= 7)
                {
                    return string.Format("LICENSE EXPIRES IN {0} DAY{1}", expiryDaysLeft, expiryDaysLeft == 1 ? string.Empty : "S");
                }
            }

            return null;
        }

        /// <summary>
        /// The banner fills its container and is brought to the front. This runs again on every
        /// workspace resize, so sibling layout changes don't cover it.
        /// </summary>
        private void PositionStatusBanner()
        {
            if (workspacePanel == null || lblStatusBanner == null)
            {
                return;
            }

            lblStatusBanner.Dock = DockStyle.Fill;
            lblStatusBanner.Anchor = AnchorStyles.None;
            lblStatusBanner.Margin = new Padding(0);
            lblStatusBanner.BringToFront();
        }

        private void workspacePanel_Resize(object sender, EventArgs e)
        {
            PositionStatusBanner();
        }

        /// <summary>
        /// Enter in the scan box submits the search. The key is suppressed so the text box does not
        /// also process it.
        /// </summary>
        private void TxtScan_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
            ProcessScanInput();
        }

        private void BtnKeyEnter_Click(object sender, EventArgs e)
        {
            ProcessScanInput();
        }

        /// <summary>
        /// On-screen keypad buttons append their caption to the scan box, except "Clear", which
        /// empties it. Focus and the caret then return to the end of the text so scanning can go
        /// on.
        /// </summary>
        private void KeypadButton_Click(object sender, EventArgs e)
        {
            if (txtScan == null)
            {
                return;
            }

            Button button = sender as Button;
            if (button == null)
            {
                return;
            }

            string value = button.Text ?? string.Empty;
            if (value.Equals("Clear", StringComparison.OrdinalIgnoreCase))
            {
                txtScan.Clear();
            }
            else
            {
                txtScan.AppendText(value);
            }

            txtScan.Focus();
            txtScan.SelectionStart = txtScan.TextLength;
        }

        /// <summary>
        /// Handles one scan or search entry. It parses an optional "qty*" prefix, opens a database
        /// connection, reloads promotions, looks up the item by barcode, PLU or name, and adds it
        /// to the basket. On any failure the text is kept and selected for correction. The box is
        /// cleared only after a successful add.
        /// </summary>
        private void ProcessScanInput()
        {
            if (txtScan == null)
            {
                return;
            }

            string input = (txtScan.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                return;
            }

            decimal requestedQty = 1m;
            if (!TryParseScanRequest(input, out input, out requestedQty))
            {
                MessageBox.Show("Invalid quantity format. Use for example 2*1001.", "Search", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtScan.SelectAll();
                txtScan.Focus();
                return;
            }

            try
            {
                using (MySqlConnection conn = PosDatabase.OpenConnection())
                {
                    // Promotions are reloaded on every scan before the item is added, so
                    // `OnSaleChanged` prices the new line against current rules.
                    long storeId = ResolveCurrentStoreId(conn);
                    LoadPromotions(conn);
                    PluLookupRow match = FindPluByScan(conn, storeId, input);
                    if (match == null)
                    {
                        MessageBox.Show("Item not found. Try barcode, PLU code, or name.", "Search", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        txtScan.SelectAll();
                        txtScan.Focus();
                        return;
                    }

                    // The scale decode attached to the lookup result decides whether the quantity
                    // comes from the barcode. Rejections are shown inside `TryAddMatchedItem`, so
                    // this branch only restores focus.
                    if (!TryAddMatchedItem(match, requestedQty, match.ScaleDecode, conn))
                    {
                        txtScan.SelectAll();
                        txtScan.Focus();
                        return;
                    }
                }
            }
            catch
            {
                MessageBox.Show("Item lookup failed. Check the database connection and try again.", "Search", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtScan.SelectAll();
                txtScan.Focus();
                return;
            }

            txtScan.Clear();
            txtScan.Focus();
        }

        /// <summary>
        /// Splits "quantity*query" input. "2*1001" gives qty 2 and query "1001". Text without '*',
        /// or with '*' as the first character such as "*1001", is looked up whole with qty 1. A
        /// non-numeric or non-positive quantity, or nothing after the '*', fails, for example
        /// "x*1001", "0*1001" or "2*".
        /// </summary>
        private bool TryParseScanRequest(string rawInput, out string query, out decimal qty)
        {
            query = (rawInput ?? string.Empty).Trim();
            qty = 1m;

            int separatorIndex = query.IndexOf('*');
            if (separatorIndex <= 0)
            {
                return !string.IsNullOrWhiteSpace(query);
            }

            string qtyPart = query.Substring(0, separatorIndex).Trim();
            string lookupPart = query.Substring(separatorIndex + 1).Trim();

            decimal parsedQty;
            if (!decimal.TryParse(qtyPart, out parsedQty))
            {
                return false;
            }

            if (parsedQty <= 0m || string.IsNullOrWhiteSpace(lookupPart))
            {
                return false;
            }

            qty = parsedQty;
            query = lookupPart;
            return true;
        }

        /// <summary>
        /// Works out the basket quantity for a matched item. A normal item adds `requestedQty`. A
        /// scale barcode must match a scalable item whose embedded type agrees with the barcode. A
        /// weight barcode multiplies its weight by the prefix quantity. A price barcode turns the
        /// embedded price back into a weight using the item's unit price.
        /// </summary>
        private bool TryAddMatchedItem(PluLookupRow match, decimal requestedQty, ScaleBarcodeDecodeResult scaleDecode, MySqlConnection stockConnection)
        {
            if (match == null)
            {
                return false;
            }

            if (scaleDecode != null)
            {
                if (!match.Scalable)
                {
                    MessageBox.Show("This barcode is a scale barcode, but the matched item is not marked as scalable.", "Scale Barcode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // A missing embedded type counts as "none", and the value is trimmed and
                // lowercased so it compares with "price" or "weight" regardless of case.
                string embeddedMode = (match.EmbeddedType ?? "none").Trim().ToLowerInvariant();
                if (scaleDecode.IsPriceEmbedded)
                {
                    if (embeddedMode != "price")
                    {
                        MessageBox.Show("This barcode contains an embedded price, but the matched item is not configured for price-embedded scale barcodes.", "Scale Barcode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }

                    if (match.Price <= 0m)
                    {
                        MessageBox.Show("This item has no valid selling price, so the POS cannot derive the sold weight from a price-embedded scale barcode.", "Scale Barcode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }

                    // The weight is the embedded price divided by the unit price, rounded to 4
                    // decimals with halves away from zero. For example, 25.00 at 50.00 per unit
                    // gives 0.5. A prefix of "2*" then adds 1.0. A very small price can round to
                    // 0, and that case is rejected.
                    decimal derivedWeight = decimal.Round(scaleDecode.EmbeddedValue / match.Price, 4, MidpointRounding.AwayFromZero);
                    if (derivedWeight <= 0m)
                    {
                        MessageBox.Show("The embedded price on this barcode did not produce a valid sold weight.", "Scale Barcode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }

                    AddSaleLine(match.Name, match.Price, match.PluId, match.StockItemId, match.GroupId, match.TaxRate, requestedQty * derivedWeight, stockConnection);
                    return true;
                }

                if (embeddedMode != "weight")
                {
                    MessageBox.Show("This barcode contains an embedded weight, but the matched item is not configured for weight-embedded scale barcodes.", "Scale Barcode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // For a weight barcode the embedded value is the quantity itself. For example,
                // "3*" on a 0.750 barcode adds 2.25.
                AddSaleLine(match.Name, match.Price, match.PluId, match.StockItemId, match.GroupId, match.TaxRate, requestedQty * scaleDecode.EmbeddedValue, stockConnection);
                return true;
            }

            AddSaleLine(match.Name, match.Price, match.PluId, match.StockItemId, match.GroupId, match.TaxRate, requestedQty, stockConnection);
            return true;
        }
        /// <summary>
        /// The order matters. Promotions are applied to the lines first, so the receipt and the
        /// customer display both show the discounted result.
        /// </summary>
        private void OnSaleChanged()
        {
            RecalculateAutoPromotions();
            UpdateReceipt();
            PublishCustomerDisplayState();
        }

        /// <summary>
        /// Sends the current basket to the customer display if it is enabled. An empty basket is
        /// sent as an idle state. An optional tender preview adds tendered, change and balance
        /// figures while payment is being entered.
        /// </summary>
        private void PublishCustomerDisplayState(TenderPreviewEventArgs tenderPreview = null)
        {
            if (!_customerDisplay.IsEnabled)
            {
                return;
            }

            CustomerDisplayState state = BuildCustomerDisplayState(tenderPreview);
            if (state.Lines.Count == 0)
            {
                _customerDisplay.PublishIdle(state);
                return;
            }

            _customerDisplay.PublishState(state);
        }

        private void PublishCustomerDisplayIdle(string statusMessage)
        {
            if (!_customerDisplay.IsEnabled)
            {
                return;
            }

            CustomerDisplayState state = BuildCustomerDisplayState();
            state.StatusMessage = statusMessage;
            _customerDisplay.PublishIdle(state);
        }

        /// <summary>
        /// Shows the finished sale with its receipt number and payment figures. Unlike
        /// `PublishCustomerDisplayState`, it always publishes a full state with `SaleCompleted`
        /// set, even if the basket is already empty.
        /// </summary>
        private void PublishCompletedCustomerDisplayState(string receiptNo, string tenderCode, decimal tenderAmount, decimal? balanceDue, decimal? changeAmount)
        {
            if (!_customerDisplay.IsEnabled)
            {
                return;
            }

            TenderPreviewEventArgs preview = new TenderPreviewEventArgs
            {
                TenderCode = tenderCode,
                TenderedAmount = tenderAmount,
                BalanceDue = balanceDue,
                ChangeAmount = changeAmount
            };

            CustomerDisplayState state = BuildCustomerDisplayState(preview, true, receiptNo);
            _customerDisplay.PublishState(state);
        }

        /// <summary>
        /// Builds a display snapshot from session details, the last computed totals and every
        /// basket line, plus the most recently added line as the last scanned item. Tender fields
        /// stay null without a preview.
        /// </summary>
        private CustomerDisplayState BuildCustomerDisplayState(TenderPreviewEventArgs tenderPreview = null, bool saleCompleted = false, string receiptNo = null)
        {
            string cashier = string.IsNullOrWhiteSpace(AppSession.CashierName) ? AppSession.CashierCode : AppSession.CashierName;
            CustomerDisplayState state = new CustomerDisplayState
            {
                ProductName = "PrinoRia",
                StoreCode = AppSession.StoreCode,
                StoreName = AppSession.StoreName,
                PosCode = AppSession.PosCode,
                CashierName = cashier,
                Mode = _isReturnMode ? "RETURN" : "SALE",
                StatusMessage = BuildCustomerDisplayStatusMessage(),
                ActiveOrderNo = AppSession.ActiveWebOrderNo,
                Subtotal = _lastSubtotal,
                Discount = _lastDiscount,
                Vat = _lastVat,
                Total = _lastTotal,
                TenderCode = tenderPreview == null ? null : tenderPreview.TenderCode,
                TenderedAmount = tenderPreview == null ? null : tenderPreview.TenderedAmount,
                ChangeAmount = tenderPreview == null ? null : tenderPreview.ChangeAmount,
                BalanceDue = tenderPreview == null ? null : tenderPreview.BalanceDue,
                SaleCompleted = saleCompleted,
                ReceiptNo = receiptNo,
                GeneratedAt = DateTime.Now
            };

            foreach (SaleLine line in _lines)
            {
                state.Lines.Add(new CustomerDisplayLine
                {
                    Description = line.Name,
                    Qty = line.Qty,
                    UnitPrice = line.UnitPrice,
                    LineTotal = Math.Round(line.Qty * line.UnitPrice, 2),
                    IsVoided = false
                });
            }

            if (_lines.Count > 0)
            {
                SaleLine lastLine = _lines[_lines.Count - 1];
                state.LastScannedLine = new CustomerDisplayLine
                {
                    Description = lastLine.Name,
                    Qty = lastLine.Qty,
                    UnitPrice = lastLine.UnitPrice,
                    LineTotal = Math.Round(lastLine.Qty * lastLine.UnitPrice, 2)
                };
            }

            return state;
        }

        /// <summary>
        /// Unlike the till banner, this message shows a web order only when its number is set, and
        /// it uses "READY" when nothing else applies.
        /// </summary>
        private string BuildCustomerDisplayStatusMessage()
        {
            List<string> parts = new List<string>();
            if (_isReturnMode)
            {
                parts.Add("RETURN MODE");
            }
            if (AppSession.HeldSales.Count > 0)
            {
                parts.Add(string.Format("HELD SALES: {0}", AppSession.HeldSales.Count));
            }
            if (!string.IsNullOrWhiteSpace(AppSession.ActiveWebOrderNo))
            {
                parts.Add("WEB ORDER: " + AppSession.ActiveWebOrderNo);
            }

            return parts.Count == 0 ? "READY" : string.Join("  •  ", parts);
        }

        /// <summary>
        /// Promotions are applied in place to the basket lines using the loaded rules and the
        /// current time. The last argument is false in return mode.
        /// </summary>
        private void RecalculateAutoPromotions()
        {
            PromotionEngine.Apply(_lines, _promoRules, DateTime.Now, !_isReturnMode);
        }

        /// <summary>
        /// Replaces the basket with a web order's items. A different order that was already active
        /// is released first. The basket, manual discounts and return mode are reset. Each item is
        /// checked against one stock snapshot taken up front. Items that fail are skipped and
        /// listed. If no snapshot is available, the items are added without stock checks.
        /// </summary>
        private void LoadWebOrder(WebOrder order)
        {
            if (order == null)
            {
                return;
            }

            if (AppSession.ActiveWebOrderId > 0 && AppSession.ActiveWebOrderId != order.Id)
            {
                ReleaseActiveWebOrder();
            }

            _lines.Clear();
            _discountAmount = 0m;
            _discountPercent = 0m;
            _isReturnMode = false;

            List<string> stockWarnings = new List<string>();
            List<string> skipped = new List<string>();
            WebOrderStockSnapshot stockSnapshot = TryLoadWebOrderStockSnapshot(order.Items);
            foreach (WebOrderItem item in order.Items)
            {
                // Null items and lines with zero or negative quantity are dropped silently and do
                // not appear in the skipped list.
                if (item == null || item.Qty <= 0m)
                {
                    continue;
                }

                string warning = null;
                string error = null;
                if (stockSnapshot != null && !CheckStockAvailabilityFromSnapshot(stockSnapshot, item.PluId, item.StockItemId, item.Qty, out warning, out error))
                {
                    skipped.Add(string.IsNullOrWhiteSpace(error) ? item.Description : error);
                    continue;
                }

                if (stockSnapshot != null && !string.IsNullOrWhiteSpace(warning))
                {
                    stockWarnings.Add(warning);
                }

                _lines.Add(new SaleLine
                {
                    Name = item.Description,
                    Qty = item.Qty,
                    UnitPrice = item.UnitPrice,
                    BaseUnitPrice = item.UnitPrice,
                    PluId = item.PluId,
                    StockItemId = item.StockItemId,
                    GroupId = item.GroupId,
                    TaxRate = item.TaxRate
                });
            }

            // The order is marked active before the indicators and `OnSaleChanged` run, so the
            // banner and customer display show the order number. Quantity edits are also blocked
            // from this point.
            AppSession.ActiveWebOrderId = order.Id;
            AppSession.ActiveWebOrderNo = order.OrderNo ?? "";

            UpdateModeIndicator();
            UpdateHeldIndicator();
            OnSaleChanged();

            // Stock warnings are shown before the skipped-item message, once the basket already
            // holds the loaded lines.
            if (stockWarnings.Count > 0)
            {
                StockAlertDialog.ShowAlert(this, string.Join("\r\n\r\n", stockWarnings), false);
            }

            if (skipped.Count > 0)
            {
                MessageBox.Show("Some items were skipped:\n" + string.Join("\n", skipped), "Web Order",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void btnSync_Click(object sender, EventArgs e)
        {
            using (FrmSyncStatus frm = new FrmSyncStatus())
            {
                frm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Settings opens only after manager approval succeeds. A refused approval simply returns.
        /// </summary>
        private void btnSettings_Click(object sender, EventArgs e)
        {
            if (!RequireManagerApproval("Settings"))
            {
                return;
            }

            using (FrmSettings frm = new FrmSettings(false, null))
            {
                frm.ShowDialog(this);
            }
        }

        private void btnMenu_Click(object sender, EventArgs e)
        {
            if (menuFunctions == null)
            {
                return;
            }

            menuFunctions.Show(btnMenu, new Point(0, btnMenu.Height));
        }

        /// <summary>
        /// Menu items pass their string tag as the function name, or their text if the tag is not a
        /// string. That keeps routing stable when the caption differs from the function name.
        /// </summary>
        private void MenuItem_Click(object sender, EventArgs e)
        {
            ToolStripItem item = sender as ToolStripItem;
            string label = item == null ? string.Empty : (item.Tag as string ?? item.Text ?? string.Empty);
            HandleFunction(label);
        }

        /// <summary>
        /// Function buttons route the same way as menu items, by string tag first and text second.
        /// This is why the pay button's tag is set to "Tender".
        /// </summary>
        private void FunctionButton_Click(object sender, EventArgs e)
        {
            Button button = sender as Button;
            if (button == null)
            {
                return;
            }

            string label = button.Tag as string ?? button.Text ?? string.Empty;
            HandleFunction(label);
        }
    }
}
