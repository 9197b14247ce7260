/*
 * Turns the label of a pressed till button into an action on the current sale, and adds and looks
 * up the products that go into it. HandleFunction is the single dispatcher: it matches the label
 * exactly, runs one branch, and always returns focus to the scan field. The sale state it edits is
 * shared with AddSaleLine: the _lines basket, the two discount fields, _isReturnMode and the
 * return source. Every branch that empties the basket resets that whole set together.
 * FindPluByScan turns scanned or typed text into one product row, and all the query helpers read
 * their columns through BuildPluRowFromReader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    public partial class FrmMainPos : Form
    {
        /// <summary>
        /// Labels are compared with exact, case-sensitive equality, so a label that matches no
        /// branch only refocuses the scan field. There is no catch here: an exception from any
        /// branch still reaches the caller, after the finally block has run.
        /// </summary>
        private void HandleFunction(string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return;
            try
            {
                // The till menu returns another label, which is fed back into HandleFunction. The
                // nested call runs its own finally, so FocusScanField runs twice on this path.
                // Cancelling the menu or returning a blank action does nothing.
                if (label == "Till Functions")
                {
                    using (var tillMenu = new FrmTillFunctions())
                    {
                        if (tillMenu.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(tillMenu.SelectedAction))
                        {
                            HandleFunction(tillMenu.SelectedAction);
                        }
                    }
                    return;
                }
                // Confirmation is asked only when the basket has lines; an empty basket is cleared
                // without a prompt. Both labels share the same reset, which drops both discount
                // kinds so the next sale does not inherit them.
                if (label == "Cancel Sale" || label == "No Sale")
                {
                    if (_lines.Count > 0 &&
                        MessageBox.Show("Clear the whole basket?", "Cancel Sale", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                    _lines.Clear();
                    _discountAmount = 0;
                    _discountPercent = 0;
                    ResetReturnSource();
                    ReleaseActiveWebOrder();
                    OnSaleChanged(); return;
                }
                if (label == "Receipt On/Off")
                {
                    // The new value is the opposite of the current reading. Any stored value other
                    // than "0" or "false" counts as on and is written back as "0". Example: a
                    // stored "yes" reads as enabled and becomes "0".
                    bool enabled = IsReceiptPrintingEnabled();
                    string nextValue = enabled ? "0" : "1";
                    // If saving fails, the setting stays as it was and no success message is
                    // shown.
                    if (!ConfigStore.SetTerminalValue("receipt_print_enabled", nextValue))
                    {
                        MessageBox.Show("Could not save receipt printing setting.", "Receipt",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    MessageBox.Show(
                        enabled
                            ? "Automatic receipt printing is now OFF. Receipts will still be saved and available on screen."
                            : "Automatic receipt printing is now ON.",
                        "Receipt",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                if (label == "Void" || label == "Remove Line")
                {
                    // With an empty basket the button does nothing. The removed line is captured
                    // before RemoveAt, so its name, quantity and price can still go to the audit
                    // log after the receipt is refreshed.
                    if (_lines.Count > 0)
                    {
                        // The index is used on _lines without a range check here, so
                        // GetSelectedSaleLineIndex must return a valid position whenever the
                        // basket is non-empty.
                        int idx = GetSelectedSaleLineIndex();
                        var removedLine = _lines[idx];
                        _lines.RemoveAt(idx);
                        OnSaleChanged();
                        if (removedLine != null)
                        {
                            AuditLogger.Log("void_line", $"index={idx};item={removedLine.Name};qty={removedLine.Qty:0.##};price={removedLine.UnitPrice:0.00}");
                        }
                    }
                    return;
                }
                if (label == "Return")
                {
                    // Return works as a toggle. In return mode it discards the return basket and
                    // leaves the mode; otherwise it starts the return flow.
                    if (_isReturnMode)
                    {
                        if (_lines.Count > 0 &&
                            MessageBox.Show("Cancel the current return basket?", "Return", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                            return;
                        _lines.Clear();
                        _discountAmount = 0;
                        _discountPercent = 0;
                        _isReturnMode = false;
                        ResetReturnSource();
                        UpdateModeIndicator();
                        UpdateReceipt();
                        AuditLogger.Log("return_mode_off", "");
                    }
                    else
                    {
                        // The terminal setting is checked first and && short-circuits. With
                        // manager_lock_returns off, no approval dialog appears and the return flow
                        // starts at once.
                        if (IsTerminalManagerLockEnabled("manager_lock_returns") && !RequireManagerApproval("Return"))
                            return;
                        BeginReturnFlow();
                    }
                    return;
                }
                if (label == "Hold")
                {
                    if (_lines.Count == 0)
                    {
                        MessageBox.Show("No items in the basket.", "Hold", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // UpdateReceipt runs before _lastTotal is copied into the held record, the
                    // same order Tender uses before it reads _lastTotal.
                    UpdateReceipt();
                    string reference = PromptDialog.Show("Hold reference (optional)", "Hold Sale");
                    // A blank reference, including a cancelled prompt, is replaced by
                    // AppSession.NextHoldRef(). A typed reference is stored trimmed, but the
                    // confirmation message shows it as typed.
                    if (string.IsNullOrWhiteSpace(reference)) reference = AppSession.NextHoldRef();
                    // The held record stores the result of CloneLines rather than the _lines list
                    // itself, which is cleared straight after. It also keeps both discount fields
                    // and the return-mode flag. HoldId is a GUID in "N" format, so two holds with
                    // the same reference stay distinct.
                    AppSession.HeldSales.Add(new HeldSale
                    {
                        HoldId = Guid.NewGuid().ToString("N"),
                        Reference = reference.Trim(),
                        CreatedAt = DateTime.Now,
                        Lines = CloneLines(_lines),
                        DiscountAmount = _discountAmount,
                        DiscountPercent = _discountPercent,
                        IsReturnMode = _isReturnMode,
                        Total = _lastTotal,
                        WebOrderId = AppSession.ActiveWebOrderId,
                        WebOrderNo = AppSession.ActiveWebOrderNo
                    });
                    // A loaded web order goes with the held sale, so the next sale does not pay it.
                    AppSession.ActiveWebOrderId = 0;
                    AppSession.ActiveWebOrderNo = "";
                    _lines.Clear();
                    _discountAmount = 0;
                    _discountPercent = 0;
                    _isReturnMode = false;
                    ResetReturnSource();
                    UpdateModeIndicator();
                    UpdateHeldIndicator();
                    UpdateReceipt();
                    MessageBox.Show("Sale held: " + reference, "Hold", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (label == "Recall")
                {
                    if (AppSession.HeldSales.Count == 0)
                    {
                        MessageBox.Show("No held sales.", "Recall", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // The replace prompt comes before the picker. A cashier who agrees and then
                    // cancels the picker keeps the current basket unchanged.
                    if (_lines.Count > 0 &&
                        MessageBox.Show("Replace the current sale?", "Recall", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                    using (var recallForm = new FrmHoldRecall())
                    {
                        if (recallForm.ShowDialog(this) == DialogResult.OK && recallForm.SelectedHold != null)
                        {
                            var held = recallForm.SelectedHold;
                            // A web order in the replaced basket goes back to the queue; the held
                            // sale's own web order, if any, is active again.
                            ReleaseActiveWebOrder();
                            AppSession.ActiveWebOrderId = held.WebOrderId;
                            AppSession.ActiveWebOrderNo = held.WebOrderNo ?? "";
                            _lines.Clear();
                            // The hold is removed from AppSession.HeldSales only after its lines,
                            // discounts and mode have been restored, so each hold can be recalled
                            // once.
                            _lines.AddRange(CloneLines(held.Lines));
                            _discountAmount = held.DiscountAmount;
                            _discountPercent = held.DiscountPercent;
                            _isReturnMode = held.IsReturnMode;
                            // The held record has no return-source field, so the return source is
                            // rebuilt from the recalled lines.
                            RestoreReturnSourceFromLines();
                            UpdateModeIndicator();
                            UpdateReceipt();
                            AppSession.HeldSales.Remove(held);
                            UpdateHeldIndicator();
                        }
                    }
                    return;
                }
                if (label == "Discount")
                {
                    // This check comes before the approval dialog, so return mode never asks a
                    // manager for a discount.
                    if (_isReturnMode)
                    {
                        MessageBox.Show("Discounts cannot be changed during a return. The refund uses the original sale values.", "Return", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // Approval is asked before the value is typed. An approved manager who then
                    // cancels the prompt leaves the discount unchanged.
                    if (!RequireManagerApproval("Discount"))
                        return;
                    string discountInput = PromptDialog.Show("Enter discount (use % for percent, e.g., 10% or 25.00 for amount)", "Discount");
                    if (!string.IsNullOrWhiteSpace(discountInput))
                    {
                        // Every R or r is stripped, so "R25.00" becomes "25.00". A value ending in
                        // % sets a percent and zeroes the amount; anything else sets an amount and
                        // zeroes the percent, so only one kind is active. Example: "10%" gives
                        // _discountPercent 10 and _discountAmount 0.
                        discountInput = discountInput.Replace("R", "").Replace("r", "").Trim();
                        if (discountInput.EndsWith("%"))
                        {
                            if (decimal.TryParse(discountInput.TrimEnd('%').Trim(), out decimal pct))
                            {
                                _discountPercent = pct;
                                _discountAmount = 0;
                                AuditLogger.Log("discount", $"type=percent;value={pct:0.##}");
                            }
                        }
                        else
                        {
                            if (decimal.TryParse(discountInput, out decimal amt))
                            {
                                _discountAmount = amt;
                                _discountPercent = 0;
                                AuditLogger.Log("discount", $"type=amount;value={amt:0.00}");
                            }
                        }
                        // OnSaleChanged runs even when parsing fails. In that case both discount
                        // fields keep their earlier values and nothing is logged.
                        OnSaleChanged();
                    }
                    return;
                }
                if (label == "Override")
                {
                    if (_lines.Count == 0) return;
                    if (_isReturnMode)
                    {
                        MessageBox.Show("Prices cannot be changed during a return. The refund uses the original sale values.", "Return", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    if (!RequireManagerApproval("Override"))
                        return;
                    // The target is the first selected receipt row, or the last basket line when
                    // nothing is selected; the row index is treated as the _lines index. The new
                    // price becomes the line's base price, and promotions leave the line alone, so
                    // it keeps that price whatever else the basket gets.
                    int idx = lvReceipt.SelectedIndices.Count > 0 ? lvReceipt.SelectedIndices[0] : _lines.Count - 1;
                    var line = _lines[idx];
                    decimal oldPrice = line.UnitPrice;
                    string input = PromptDialog.Show("New unit price for " + line.Name, "Override Price");
                    // Cancelled or unparseable input leaves the price and the audit log untouched.
                    // Any value that parses is applied as typed.
                    if (decimal.TryParse(input, out decimal newPrice))
                    {
                        line.UnitPrice = line.BaseUnitPrice = newPrice;
                        line.PriceOverridden = true;
                        OnSaleChanged();
                        AuditLogger.Log("price_override", $"item={line.Name};old={oldPrice:0.00};new={newPrice:0.00}");
                    }
                    return;
                }
                if (label == "Tender")
                {
                    if (_lines.Count == 0)
                    {
                        MessageBox.Show("No items in the basket.", "Sale", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // The sale stops here when FrmShift.EnsureShiftStartedForSale returns false.
                    if (!FrmShift.EnsureShiftStartedForSale(this))
                        return;
                    UpdateReceipt();
                    // A return must have a negative total; zero or positive means nothing to
                    // refund. FrmTender always receives the absolute value, so a return total of
                    // -45.00 is tendered as 45.00 with the return flag set.
                    if (_isReturnMode && _lastTotal >= 0)
                    {
                        MessageBox.Show("The selected return has no refundable value.", "Return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    using (var tenderForm = new FrmTender(Math.Abs(_lastTotal), _isReturnMode))
                    {
                        try
                        {
                            // For a return, the account of the original sale is looked up by
                            // _activeReturnSourceSaleId and, when found, passed to the tender
                            // form. An exception from the lookup stops the tender before the
                            // dialog opens.
                            if (_isReturnMode &&
                                TryGetAccountForSale(_activeReturnSourceSaleId, out long sourceAccountId, out string sourceAccountCode))
                            {
                                tenderForm.SetRefundAccount(sourceAccountId, sourceAccountCode);
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(
                                "Unable to verify the original sale's account payment. " + ex.Message,
                                "Return",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            return;
                        }
                        // The handler forwards preview changes to the customer display while the
                        // dialog is open. On cancel the display is given a null state.
                        tenderForm.TenderPreviewChanged += TenderForm_TenderPreviewChanged;

                        if (tenderForm.ShowDialog(this) != DialogResult.OK)
                        {
                            PublishCustomerDisplayState(null);
                            return;
                        }
                        // A null tender code falls back to CASH.
                        string tenderCode = tenderForm.SelectedTenderCode ?? "CASH";
                        decimal tenderAmount = tenderForm.TenderedAmount;
                        // The basket is cleared only when TryCommitSaleToDb returns true. On
                        // failure the lines, discounts and return source remain, so the cashier
                        // can tender again.
                        if (TryCommitSaleToDb(tenderCode, tenderAmount, tenderForm.SelectedAccountId))
                        {
                            // The drawer opens only for CASH and LAYBY, compared without regard to
                            // case, and only when automatic drawer pulse is enabled. A drawer
                            // failure is reported, but the committed sale stands and the basket is
                            // still cleared.
                            if (string.Equals(tenderCode, "CASH", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(tenderCode, "LAYBY", StringComparison.OrdinalIgnoreCase))
                            {
                                if (CashDrawerHelper.IsAutomaticDrawerPulseEnabled() &&
                                    !CashDrawerHelper.TryKickDrawer(out string drawerError))
                                {
                                    MessageBox.Show(
                                        "Sale completed, but the cash drawer did not open.\r\n\r\n" + drawerError,
                                        "Cash Drawer",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                                }
                            }
                            _lines.Clear();
                            _discountAmount = 0;
                            _discountPercent = 0;
                            ResetReturnSource();
                            UpdateReceipt();
                            PublishCustomerDisplayIdle("READY");
                        }
                    }
                    return;
                }
                if (label == "Expense")
                {
                    // These branches open a form modally and use no result from it.
                    using (var f = new FrmExpense()) f.ShowDialog(this);
                    return;
                }
                if (label == "Account")
                {
                    using (var f = new FrmAccountLookup()) f.ShowDialog(this);
                    return;
                }
                if (label == "Reports")
                {
                    using (var f = new FrmReports()) f.ShowDialog(this);
                    return;
                }
                if (label == "Lay-By Payment")
                {
                    using (var f = new FrmLayByPayment()) f.ShowDialog(this);
                    return;
                }
                if (label == "Packing Status")
                {
                    using (var f = new FrmPackingStatus()) f.ShowDialog(this);
                    return;
                }
                if (label == "Web Orders")
                {
                    using (var f = new FrmWebOrders())
                    {
                        // Only an OK result with a selected order loads that order through
                        // LoadWebOrder.
                        if (f.ShowDialog(this) == DialogResult.OK && f.SelectedOrder != null)
                            LoadWebOrder(f.SelectedOrder);
                    }
                    return;
                }
                if (label == "Cash In/Out")
                {
                    using (var f = new FrmCashInOut()) f.ShowDialog(this);
                    return;
                }
                if (label == "Journal")
                {
                    using (var f = new FrmJournal()) f.ShowDialog(this);
                    return;
                }
                if (label == "Back Office")
                {
                    // Back Office and Open Drawer always ask for approval, unlike Return, which
                    // asks only when a terminal setting is on.
                    if (!RequireManagerApproval("Back Office"))
                        return;
                    using (var f = new FrmBackOffice()) f.ShowDialog(this);
                    return;
                }
                if (label == "Open Drawer")
                {
                    if (!RequireManagerApproval("Open Drawer"))
                        return;
                    // A successful manual kick is audit-logged. A failure shows the helper's
                    // message, or a generic text when that message is blank, and is not logged.
                    if (CashDrawerHelper.TryKickDrawer(out string drawerError))
                    {
                        AuditLogger.Log("open_drawer", "manual");
                    }
                    else
                    {
                        MessageBox.Show(
                            string.IsNullOrWhiteSpace(drawerError) ? "Could not open the cash drawer." : drawerError,
                            "Open Drawer",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                    return;
                }
                if (label == "X Report")
                {
                    FrmShift.RunXReport(this);
                    return;
                }
                if (label == "Z Report")
                {
                    FrmShift.RunZReport(this);
                    return;
                }
                if (label == "Price Check")
                {
                    using (var f = new FrmPriceCheck()) f.ShowDialog(this);
                    return;
                }
                if (label == "Receipt Copy")
                {
                    // AppSession.LastReceiptText is shown as stored; blank text means there is no
                    // receipt to show.
                    if (string.IsNullOrWhiteSpace(AppSession.LastReceiptText))
                    {
                        MessageBox.Show("No receipt available.", "Receipt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    using (var rf = new FrmReceiptPreview(AppSession.LastReceiptText)) rf.ShowDialog(this);
                    return;
                }
                if (label == "Receipt Search")
                {
                    string receiptNoInput = PromptDialog.Show("Enter receipt number", "Receipt Search");
                    // A blank entry or a cancelled prompt returns without a message. The number is
                    // trimmed before the lookup.
                    if (string.IsNullOrWhiteSpace(receiptNoInput)) return;
                    if (TryLoadReceiptByNumber(receiptNoInput.Trim(), out var receiptText))
                    {
                        using (var rf = new FrmReceiptPreview(receiptText)) rf.ShowDialog(this);
                    }
                    else
                    {
                        MessageBox.Show("Receipt not found.", "Receipt Search", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }
                if (label == "Logout")
                {
                    // The warning mentions the basket only when it has lines. Answering No leaves
                    // everything as it was.
                    if (MessageBox.Show(
                            _lines.Count > 0
                                ? "Log out the current cashier? The current basket will be cleared."
                                : "Log out the current cashier?",
                            "Logout",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        return;
                    }

                    // The whole sale state is reset, and the customer display set to READY, before
                    // the form closes, so nothing carries over to the next cashier.
                    _lines.Clear();
                    _discountAmount = 0;
                    _discountPercent = 0;
                    _isReturnMode = false;
                    ResetReturnSource();
                    ReleaseActiveWebOrder();
                    UpdateModeIndicator();
                    UpdateReceipt();
                    PublishCustomerDisplayIdle("READY");
                    // The audit entry is written before the flag and Close, while AppSession still
                    // holds the outgoing cashier's code and name.
                    AuditLogger.Log("logout", $"cashier={AppSession.CashierCode};name={AppSession.CashierName}");
                    // The shift stays open in the database; the next login meets it as a new start
                    // does.
                    AppSession.ShiftOpen = false;
                    AppSession.ShiftId = 0;
                    AppSession.LogoutRequested = true;
                    Close();
                    return;
                }
            }
            finally
            {
                // Runs on every exit from the dispatcher, including early returns and exceptions,
                // so the scan field regains focus after each button.
                FocusScanField();
            }
        }

        /// <summary>
        /// Subscribed only in the Tender branch. It passes each preview from the tender dialog to
        /// the customer display.
        /// </summary>
        private void TenderForm_TenderPreviewChanged(object? sender, TenderPreviewEventArgs e)
        {
            PublishCustomerDisplayState(e);
        }
        /// <summary>
        /// Shows the approval dialog with a description built from the action, the terminal code
        /// and the cashier name. Approval needs both an OK result and Approved set. Only success is
        /// audit-logged. Every other outcome, including closing the dialog, shows the refusal
        /// message and returns false.
        /// </summary>
        private bool RequireManagerApproval(string action)
        {
            using (var approvalDialog = new FrmManagerApproval(
                action,
                action + " requested on " + AppSession.PosCode + " by " + AppSession.CashierName))
            {
                if (approvalDialog.ShowDialog(this) == DialogResult.OK && approvalDialog.Approved)
                {
                    AuditLogger.Log("manager_approval", "action=" + action);
                    return true;
                }
            }
            MessageBox.Show(action + " requires manager approval.", "Manager Approval");
            return false;
        }

        /// <summary>
        /// Defaults to "1" when the setting is absent, so printing is on unless the value is "0" or
        /// "false", ignoring case and surrounding spaces. Null or any other text counts as on.
        /// </summary>
        private bool IsReceiptPrintingEnabled()
        {
            string value = ConfigStore.GetTerminalValue("receipt_print_enabled", "1");
            if (string.Equals(value?.Trim(), "0", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value?.Trim(), "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a printer from freshly loaded options on each call and disposes it afterwards.
        /// Any exception is written to ReceiptPrinterLog and returned as the error text with false,
        /// so callers get a result and no exception. On success, error is empty.
        /// </summary>
        private bool TryPrintReceipt(string receiptText, out string error)
        {
            error = string.Empty;
            try
            {
                using (var printer = ReceiptPrinterFactory.Create(ReceiptPrinterOptions.Load()))
                {
                    printer.PrintReceipt(receiptText, "Receipt " + AppSession.LastReceiptNo);
                }

                return true;
            }
            catch (Exception ex)
            {
                ReceiptPrinterLog.Write("automatic receipt print", ex);
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Adds a quantity of one product, merging into an existing line with the same name, base
        /// price and PLU id whose price was not overridden. A zero or negative request is ignored.
        /// In return mode the quantity is stored negative. When the return is tied to an original
        /// sale, manual adds are refused entirely.
        /// </summary>
        private void AddSaleLine(string name, decimal price, long pluId, long? stockItemId, long? groupId, decimal taxRate, decimal requestedQty = 1, MySqlConnection? stockConnection = null)
        {
            if (requestedQty <= 0)
            {
                return;
            }

            if (_isReturnMode && _activeReturnSourceSaleId > 0)
            {
                MessageBox.Show("Return lines must be loaded from the original receipt or order. Manual item adds are blocked in traced return mode.", "Return", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Example: in return mode a request of 2 becomes -2, and merging it into a line
            // holding -1 gives -3.
            decimal signedQty = _isReturnMode ? -requestedQty : requestedQty;
            decimal basePrice = price;
            var existing = _lines.FirstOrDefault(l => l.Name == name && l.BaseUnitPrice == basePrice && l.PluId == pluId && !l.PriceOverridden);
            decimal resultingQty = _lines.Where(l => l.PluId == pluId).Sum(l => l.Qty) + signedQty;
            // Stock is checked against the quantity of the PLU the whole basket will hold, its
            // overridden lines included: adding 1 where lines hold 2 checks for 3. Return
            // quantities are negative and skip the check.
            if (signedQty > 0)
            {
                if (!CheckStockAvailability(pluId, stockItemId, resultingQty, out string stockWarning, out string stockBlockingMessage, stockConnection))
                {
                    // A failed check blocks the add and shows the supplied message or a default. A
                    // warning alone shows a non-blocking alert, and the line is still added.
                    StockAlertDialog.ShowAlert(this, stockBlockingMessage ?? "There is not enough stock for this item.", isBlocking: true);
                    return;
                }
                if (!string.IsNullOrWhiteSpace(stockWarning))
                {
                    StockAlertDialog.ShowAlert(this, stockWarning!, isBlocking: false);
                }
            }
            // New lines start with UnitPrice equal to BaseUnitPrice. Merging changes only Qty, so
            // an existing line keeps whatever UnitPrice it already has.
            if (existing == null)
            {
                _lines.Add(new SaleLine
                {
                    Name = name,
                    Qty = signedQty,
                    UnitPrice = basePrice,
                    BaseUnitPrice = basePrice,
                    PluId = pluId,
                    StockItemId = stockItemId,
                    GroupId = groupId,
                    TaxRate = taxRate
                });
            }
            else
            {
                existing.Qty += signedQty;
            }
            OnSaleChanged();
        }
        /// <summary>
        /// Tries barcode matches, then a scale label, then an exact product code, then a name
        /// substring, and stops at the first step that finds something. A single hit is returned
        /// directly; several barcode or name hits open ShowPluPicker. Any exception, database
        /// errors included, returns null, so the caller sees a failure the same way as no match.
        /// </summary>
        private PluLookupRow? FindPluByScan(MySqlConnection conn, long storeId, string query)
        {
            try
            {
                // One query returns both barcode and product-code matches. Barcode rows are used
                // here; code rows are kept for a later step.
                var exactScanRows = QueryPluByExactScan(conn, storeId, query);
                var prioritizedExactRows = exactScanRows.Where(row => row.ExactBarcodeMatch).ToList();
                if (prioritizedExactRows.Count == 1)
                {
                    return prioritizedExactRows[0];
                }

                if (prioritizedExactRows.Count > 1)
                {
                    return ShowPluPicker(prioritizedExactRows, "Select Item (Barcode)");
                }

                // The scale label is tried before the plain code match. A 13-digit label that also
                // equals some product's code therefore resolves as a scale item. The five-digit
                // code is looked up with its leading zeros first, then without them.
                if (TryDecodeScaleBarcode(query, out var decoded))
                {
                    var scaleRow = QueryPluByCode(conn, storeId, decoded.PluCode);
                    if (scaleRow == null && !string.IsNullOrWhiteSpace(decoded.AlternatePluCode))
                    {
                        scaleRow = QueryPluByCode(conn, storeId, decoded.AlternatePluCode);
                    }

                    if (scaleRow != null)
                    {
                        // The decode result goes out on the returned row; rows from the other
                        // steps leave ScaleDecode unset.
                        scaleRow.ScaleDecode = decoded;
                        return scaleRow;
                    }
                }

                // Only the first code-match row is used. Within that group the query sorted rows
                // by name.
                var fallbackCodeRow = exactScanRows.FirstOrDefault(row => !row.ExactBarcodeMatch);
                if (fallbackCodeRow != null)
                {
                    return fallbackCodeRow;
                }

                // Name search runs last, so it is used only when no barcode, scale or code lookup
                // produced a row.
                var nameRows = QueryPluByName(conn, storeId, query);
                if (nameRows.Count == 1)
                    return nameRows[0];
                if (nameRows.Count > 1)
                    return ShowPluPicker(nameRows, "Select Item (Name)");

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Two selects are joined with UNION ALL: rows whose barcode equals the query, flagged 1,
        /// and rows whose plu_code equals it, flagged 0. Both require an active product in the
        /// given store. Sorting by flag, then name, puts barcode hits first. LIMIT 20 applies to
        /// the combined list, so many barcode hits can crowd out code hits. A product that matches
        /// both ways appears twice.
        /// </summary>
        private List<PluLookupRow> QueryPluByExactScan(MySqlConnection conn, long storeId, string query)
        {
            var results = new List<PluLookupRow>();
            using (var cmd = new MySqlCommand(@"
(SELECT p.id, p.plu_code, p.name, p.selling_price, p.stock_item_id, p.group_id,
        COALESCE(tr.rate, 0) AS tax_rate,
        COALESCE(p.scalable, 0) AS scalable,
        COALESCE(p.embedded_type, 'none') AS embedded_type,
        1 AS barcode_match
 FROM plu_barcodes b
 JOIN plu_items p ON p.id = b.plu_id
 LEFT JOIN tax_rates tr ON tr.id = p.tax_rate_id
 WHERE b.barcode = @code
   AND p.active = 1
   AND p.store_id = @sid)
UNION ALL
(SELECT p.id, p.plu_code, p.name, p.selling_price, p.stock_item_id, p.group_id,
        COALESCE(tr.rate, 0) AS tax_rate,
        COALESCE(p.scalable, 0) AS scalable,
        COALESCE(p.embedded_type, 'none') AS embedded_type,
        0 AS barcode_match
 FROM plu_items p
 LEFT JOIN tax_rates tr ON tr.id = p.tax_rate_id
 WHERE p.active = 1
   AND p.store_id = @sid
   AND p.plu_code = @code)
ORDER BY barcode_match DESC, name
LIMIT 20;", conn))
            {
                cmd.Parameters.AddWithValue("@code", query);
                cmd.Parameters.AddWithValue("@sid", storeId);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var row = BuildPluRowFromReader(rdr);
                        // The flag is column 9, which BuildPluRowFromReader does not read. The
                        // first nine columns must keep the shared order.
                        row.ExactBarcodeMatch = !rdr.IsDBNull(9) && rdr.GetInt32(9) != 0;
                        results.Add(row);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns an active product in the store with exactly this code, or null. The query has no
        /// ORDER BY, so when several products share a code it does not fix which one is returned.
        /// </summary>
        private PluLookupRow? QueryPluByCode(MySqlConnection conn, long storeId, string pluCode)
        {
            using (var cmd = new MySqlCommand(@"
SELECT p.id, p.plu_code, p.name, p.selling_price, p.stock_item_id, p.group_id, COALESCE(tr.rate, 0), COALESCE(p.scalable, 0), COALESCE(p.embedded_type, 'none')
FROM plu_items p
LEFT JOIN tax_rates tr ON tr.id = p.tax_rate_id
WHERE p.plu_code=@code AND p.active=1 AND p.store_id=@sid
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@code", pluCode);
                cmd.Parameters.AddWithValue("@sid", storeId);
                using (var rdr = cmd.ExecuteReader())
                {
                    if (!rdr.Read())
                        return null;

                    return BuildPluRowFromReader(rdr);
                }
            }
        }

        /// <summary>
        /// Uses the opposite default to receipt printing: a lock is off unless the setting is "1"
        /// or "true", trimmed and ignoring case. An absent setting, null or other text all mean
        /// off.
        /// </summary>
        private static bool IsTerminalManagerLockEnabled(string key)
        {
            string value = ConfigStore.GetTerminalValue(key, "0");
            return string.Equals(value?.Trim(), "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The name is wrapped in % for a substring match, so "milk" finds "Fresh Milk 1L". Results
        /// are sorted by name, capped at 20, and the value is bound as a parameter.
        /// </summary>
        private List<PluLookupRow> QueryPluByName(MySqlConnection conn, long storeId, string name)
        {
            var results = new List<PluLookupRow>();
            using (var cmd = new MySqlCommand(@"
SELECT p.id, p.plu_code, p.name, p.selling_price, p.stock_item_id, p.group_id, COALESCE(tr.rate, 0), COALESCE(p.scalable, 0), COALESCE(p.embedded_type, 'none')
FROM plu_items p
LEFT JOIN tax_rates tr ON tr.id = p.tax_rate_id
WHERE p.active=1 AND p.store_id=@sid AND p.name LIKE @name
ORDER BY p.name
LIMIT 20;", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@name", "%" + name + "%");
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                        results.Add(BuildPluRowFromReader(rdr));
                }
            }
            return results;
        }

        /// <summary>
        /// Reads columns 0 to 8 in the order every PLU query here selects them: id, code, name,
        /// price, stock item, group, tax rate, scalable and embedded type. Nulls become empty text,
        /// zero, null ids, false or "none". Scalable goes through Convert.ToInt32, so any numeric
        /// type the driver returns is accepted.
        /// </summary>
        private PluLookupRow BuildPluRowFromReader(MySqlDataReader rdr)
        {
            return new PluLookupRow
            {
                PluId = rdr.GetInt64(0),
                PluCode = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                Name = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                Price = rdr.IsDBNull(3) ? 0m : rdr.GetDecimal(3),
                StockItemId = rdr.IsDBNull(4) ? (long?)null : rdr.GetInt64(4),
                GroupId = rdr.IsDBNull(5) ? (long?)null : rdr.GetInt64(5),
                TaxRate = rdr.IsDBNull(6) ? 0m : rdr.GetDecimal(6),
                Scalable = !rdr.IsDBNull(7) && Convert.ToInt32(rdr.GetValue(7)) != 0,
                EmbeddedType = rdr.IsDBNull(8) ? "none" : rdr.GetString(8)
            };
        }

        /// <summary>
        /// Accepts only 13 digits starting with 21 or 22. Digits 3 to 7 are the product code and
        /// digits 8 to 12 the encoded value; the 13th digit is not read. Prefix 22 divides the
        /// value by 100 and sets IsPriceEmbedded; prefix 21 divides it by 1000. Example:
        /// 2201234012505 gives code 01234, value 1250, embedded value 12.50. Example: 2100567005008
        /// gives value 500 and 0.500.
        /// </summary>
        private bool TryDecodeScaleBarcode(string scannedCode, out ScaleBarcodeDecodeResult result)
        {
            result = default!;
            string value = (scannedCode ?? string.Empty).Trim();
            if (value.Length != 13 || value.Any(ch => !char.IsDigit(ch)))
            {
                return false;
            }

            string prefix = value.Substring(0, 2);
            if (prefix != "21" && prefix != "22")
            {
                return false;
            }

            string pluCode = value.Substring(2, 5);
            // A value of zero, like any other rejected shape, returns false with result left at
            // default.
            if (!int.TryParse(value.Substring(7, 5), out int encodedValue) || encodedValue <= 0)
            {
                return false;
            }

            result = new ScaleBarcodeDecodeResult
            {
                Prefix = prefix,
                PluCode = pluCode,
                AlternatePluCode = pluCode.TrimStart('0'),
                IsPriceEmbedded = prefix == "22",
                EmbeddedValue = prefix == "22" ? encodedValue / 100m : encodedValue / 1000m,
                RawBarcode = value
            };
            return true;
        }
    }
}
