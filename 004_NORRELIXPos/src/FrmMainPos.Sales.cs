/*
 * Keeps the till's basket figures and return state in step with the database. UpdateReceipt
 * redraws the basket list from _lines and derives subtotal, discount, VAT and total into the
 * _last* fields, which TryCommitSaleToDb later reads, so totals must be recalculated after any
 * basket change and before a commit. A return starts in BeginReturnFlow, which finds a completed
 * sale through TryLoadReturnSourceSale, lets the cashier pick lines, and fills _lines with
 * negative quantities while setting _isReturnMode and the _activeReturnSource* fields.
 * TryCommitSaleToDb checks the tender, writes the sale, items, tender, stock, return links and
 * packing order in one transaction, then prints, updates the session and customer display, and
 * leaves return mode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    public partial class FrmMainPos : Form
    {
        /// <summary>
        /// Rebuilds the basket list and the total labels from _lines and stores the results in
        /// _lastSubtotal, _lastDiscount, _lastVat and _lastTotal. Prices are treated as
        /// VAT-inclusive, so VAT is extracted from the discounted line amounts and never added to
        /// the total. In return mode quantities are negative, so subtotal, VAT and total all come
        /// out negative and no discount is applied.
        /// </summary>
        private void UpdateReceipt()
        {
            decimal lineSubtotal = 0m;

            // BeginUpdate suspends repainting while rows change; EndUpdate sits in the finally
            // block so the list is never left frozen if a line throws.
            lvReceipt.BeginUpdate();
            try
            {
                // Selection is cleared back to front because deselecting an item removes it from
                // SelectedItems, which would shift later indexes in a forward loop.
                for (int selectedIndex = lvReceipt.SelectedItems.Count - 1; selectedIndex >= 0; selectedIndex--)
                {
                    lvReceipt.SelectedItems[selectedIndex].Selected = false;
                }

                lvReceipt.FocusedItem = null;

                for (int index = 0; index < _lines.Count; index++)
                {
                    SaleLine line = _lines[index];
                    decimal lineTotal = line.Qty * line.UnitPrice;
                    lineSubtotal += lineTotal;

                    ListViewItem item;
                    // Existing rows are reused by position, and only missing rows are created,
                    // each with three empty subitems for price, quantity and line total, so
                    // subitem indexes 1 to 3 always exist below.
                    if (index < lvReceipt.Items.Count)
                    {
                        item = lvReceipt.Items[index];
                    }
                    else
                    {
                        item = new ListViewItem();
                        item.SubItems.Add(string.Empty);
                        item.SubItems.Add(string.Empty);
                        item.SubItems.Add(string.Empty);
                        lvReceipt.Items.Add(item);
                    }

                    item.Text = line.Name;
                    item.SubItems[1].Text = line.UnitPrice.ToString("0.00");
                    item.SubItems[2].Text = line.Qty.ToString("0.##");
                    item.SubItems[3].Text = lineTotal.ToString("0.00");
                    // Return lines (negative quantity) are drawn in maroon; every other row is set
                    // back to the list's own colour because rows are reused.
                    item.ForeColor = line.Qty < 0m ? Color.Maroon : lvReceipt.ForeColor;
                }

                // Rows left over from a longer previous basket are removed from the end until the
                // row count matches _lines.
                while (lvReceipt.Items.Count > _lines.Count)
                {
                    lvReceipt.Items.RemoveAt(lvReceipt.Items.Count - 1);
                }
            }
            finally
            {
                lvReceipt.EndUpdate();
            }

            // A percentage discount takes precedence over a fixed amount, and neither applies in
            // return mode, where discount stays zero. For example, a subtotal of 200.00 at 10
            // percent gives 20.00, rounded to cents.
            decimal discount = 0m;
            if (!_isReturnMode && _discountPercent > 0m)
                discount = Math.Round(lineSubtotal * (_discountPercent / 100m), 2);
            else if (!_isReturnMode)
                discount = _discountAmount;

            // For sales the discount is kept between zero and the subtotal, so a fixed amount of
            // 50.00 on a 30.00 basket becomes 30.00 and the total 0.00.
            if (discount < 0m)
                discount = 0m;
            if (!_isReturnMode && discount > lineSubtotal)
                discount = lineSubtotal;

            decimal discountedSubtotal = lineSubtotal - discount;

            if (!_isReturnMode && discountedSubtotal < 0m)
                discountedSubtotal = 0m;

            decimal vat = 0m;
            // The zero check prevents division by zero when sharing the discount across lines; an
            // empty or netted-out basket reports VAT 0.00.
            if (lineSubtotal != 0m)
            {
                foreach (SaleLine line in _lines)
                {
                    // Lines with no positive tax rate add no VAT but still count toward the
                    // subtotal that sets each line's discount share.
                    if (line == null || line.TaxRate <= 0m)
                        continue;

                    decimal lineBase = line.Qty * line.UnitPrice;
                    // The discount is spread over lines in proportion to their value. Example:
                    // subtotal 100.00, discount 10.00, a 60.00 line at rate 0.15 takes 6.00 of
                    // discount, leaving 54.00, whose included VAT is 54.00 × 0.15 / 1.15 ≈ 7.04.
                    decimal share = discount * (lineBase / lineSubtotal);
                    decimal discountedBase = lineBase - share;

                    if (!_isReturnMode && discountedBase < 0m)
                        discountedBase = 0m;

                    vat += discountedBase * line.TaxRate / (1m + line.TaxRate);
                }
                // VAT is summed unrounded across lines and rounded once, so per-line rounding
                // differences do not build up.
                vat = Math.Round(vat, 2);
            }

            decimal total = discountedSubtotal;

            lblSubtotalValue.Text = lineSubtotal.ToString("0.00");
            lblDiscountValue.Text = discount.ToString("0.00");
            lblVatValue.Text = vat.ToString("0.00");
            lblTotalValue.Text = total.ToString("0.00");
            if (lblSaleTotalValue != null)
                lblSaleTotalValue.Text = total.ToString("0.00");
            // Change due is reset whenever the basket is redrawn; it is only known once a tender
            // is entered.
            lblChangeValue.Text = "0.00";

            // These cached figures are what commit checks, tender amounts and receipt totals use,
            // so they are only as current as the last call to this method.
            _lastSubtotal = lineSubtotal;
            _lastDiscount = discount;
            _lastVat = vat;
            _lastTotal = total;
        }

        /// <summary>
        /// Clears the link to an original sale; a return whose source id is 0 is refused at commit.
        /// </summary>
        private void ResetReturnSource()
        {
            _activeReturnSourceSaleId = 0;
            _activeReturnSourceReceiptNo = string.Empty;
            _activeReturnSourceSimpleOrderNo = string.Empty;
        }

        /// <summary>
        /// Rebuilds the return source fields from the basket itself, taking the first line that
        /// carries a positive source sale id. Outside return mode, or when no line has one, the
        /// source is cleared instead.
        /// </summary>
        private void RestoreReturnSourceFromLines()
        {
            if (!_isReturnMode)
            {
                ResetReturnSource();
                return;
            }

            long saleId = _lines
                .Where(x => x != null && x.ReturnSourceSaleId.HasValue && x.ReturnSourceSaleId.Value > 0)
                .Select(x => x.ReturnSourceSaleId.Value)
                .FirstOrDefault();

            if (saleId <= 0)
            {
                ResetReturnSource();
                return;
            }

            _activeReturnSourceSaleId = saleId;
            PopulateReturnSourceHeadersFromSaleId(saleId);
        }

        /// <summary>
        /// Looks up the receipt and order number text for a source sale by id. Both fields are
        /// cleared first, so a missing row, a non-positive id or any database error leaves them
        /// empty while _activeReturnSourceSaleId is left as it is.
        /// </summary>
        private void PopulateReturnSourceHeadersFromSaleId(long saleId)
        {
            _activeReturnSourceReceiptNo = string.Empty;
            _activeReturnSourceSimpleOrderNo = string.Empty;

            if (saleId <= 0)
                return;

            try
            {
                using (var conn = PosDatabase.OpenConnection())
                using (var cmd = new MySqlCommand(@"
SELECT sale_no, simple_order_no, daily_order_stub_date, daily_order_stub_no
FROM sales
WHERE id = @sale_id
LIMIT 1;", conn))
                {
                    // The connection is opened here only if it did not arrive open.
                    if (conn.State != ConnectionState.Open)
                        conn.Open();
                    cmd.Parameters.AddWithValue("@sale_id", saleId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                            return;

                        _activeReturnSourceReceiptNo = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                        // A stored simple order number is shown through FormatSimpleOrderNo; a
                        // null column gives an empty string.
                        _activeReturnSourceSimpleOrderNo = reader.IsDBNull(1) ? string.Empty : FormatSimpleOrderNo(reader.GetInt64(1));
                    }
                }
            }
            catch
            {
                _activeReturnSourceReceiptNo = string.Empty;
                _activeReturnSourceSimpleOrderNo = string.Empty;
            }
        }

        /// <summary>
        /// Starts a return from an original receipt or order number. The basket is replaced only
        /// after the cashier confirms, the sale is found and at least one line is chosen in
        /// FrmReturnSelection; cancelling at any step leaves the current basket and mode untouched.
        /// </summary>
        private void BeginReturnFlow()
        {
            if (_lines.Count > 0)
            {
                DialogResult replaceResult = MessageBox.Show(
                    "Replace the current basket with items from the original sale?",
                    "Return",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (replaceResult != DialogResult.Yes)
                    return;
            }

            string lookup = PromptDialog.Show(
                "Enter Receipt Ref or Order No. For an older daily order number, enter YYYY-MM-DD/0000001.",
                "Return Lookup");
            if (string.IsNullOrWhiteSpace(lookup))
                return;

            ReturnSourceSale sourceSale;
            string error;
            if (!TryLoadReturnSourceSale(lookup.Trim(), out sourceSale, out error))
            {
                MessageBox.Show(error ?? "Original sale not found.", "Return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only after OK with selected lines is the basket cleared, discounts zeroed and return
            // mode switched on with the source sale's id, receipt and order numbers.
            using (FrmReturnSelection dialog = new FrmReturnSelection(sourceSale))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedLines.Count == 0)
                    return;

                _lines.Clear();
                _discountAmount = 0m;
                _discountPercent = 0m;

                _isReturnMode = true;
                _activeReturnSourceSaleId = sourceSale.SaleId;
                _activeReturnSourceReceiptNo = sourceSale.ReceiptNo ?? string.Empty;
                _activeReturnSourceSimpleOrderNo = sourceSale.SimpleOrderNo ?? string.Empty;

                // Any web order held at this till is handed back to the queue, since the basket it
                // was loaded into has just been replaced.
                ReleaseActiveWebOrder();

                foreach (ReturnSourceSaleLine chosen in dialog.SelectedLines)
                {
                    // Each chosen quantity is negated, so returning 2 of an item adds a line of −2
                    // at the original refund unit price and tax rate; ReturnSourceSaleItemId and
                    // ReturnSourceQty carry the link to the original sale item into the commit.
                    _lines.Add(new SaleLine
                    {
                        Name = chosen.Description,
                        Qty = -chosen.SelectedQty,
                        UnitPrice = chosen.UnitPrice,
                        BaseUnitPrice = chosen.UnitPrice,
                        PluId = chosen.PluId,
                        StockItemId = chosen.StockItemId,
                        GroupId = chosen.GroupId,
                        TaxRate = chosen.TaxRate,
                        ReturnSourceSaleId = sourceSale.SaleId,
                        ReturnSourceSaleItemId = chosen.SaleItemId,
                        ReturnSourceQty = chosen.SelectedQty
                    });
                }

                UpdateModeIndicator();
                // Recalculates the negative totals that TryCommitSaleToDb checks the refund amount
                // against.
                UpdateReceipt();
                AuditLogger.Log("return_mode_on", "source_sale_id=" + sourceSale.SaleId + ";receipt=" + sourceSale.ReceiptNo + ";order=" + sourceSale.SimpleOrderNo + ";lines=" + dialog.SelectedLines.Count);
            }
        }

        /// <summary>
        /// Finds the most recent completed sale in the current store that matches the lookup and
        /// loads its returnable lines with the quantities still available. Returns false with a
        /// cashier-facing message when the store, sale or lines are missing, when everything is
        /// already returned, or when any database error occurs.
        /// </summary>
        private bool TryLoadReturnSourceSale(string lookup, out ReturnSourceSale sourceSale, out string error)
        {
            sourceSale = null;
            error = null;

            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    long storeId;
                    // The store is resolved from AppSession.StoreCode, so only sales of the
                    // current store can match.
                    using (var storeCmd = new MySqlCommand("SELECT id FROM stores WHERE code=@code LIMIT 1;", conn))
                    {
                        storeCmd.Parameters.AddWithValue("@code", AppSession.StoreCode);
                        object scalar = storeCmd.ExecuteScalar();
                        if (scalar == null || scalar == DBNull.Value)
                        {
                            error = "Current store was not found.";
                            return false;
                        }
                        storeId = Convert.ToInt64(scalar);
                    }

                    long dailyOrderStubNo;
                    DateTime dailyOrderStubDate;
                    // A plain positive number also parses as a daily order number for today, so a
                    // lookup of 5 matches simple order number 5 or today's daily order 5, and the
                    // newest matching sale wins.
                    bool hasDailyOrderStubLookup = TryParseDailyOrderStubLookup(lookup, out dailyOrderStubNo, out dailyOrderStubDate);

                    // The lookup matches the receipt number, the simple order number as typed or
                    // left-padded with zeros to eight characters, or the daily order date and
                    // number pair when one was parsed. The cashier column falls back from display
                    // name to username, then to the current session cashier.
                    using (var saleCmd = new MySqlCommand(@"
 SELECT s.id,
        s.sale_no,
        s.simple_order_no,
       s.created_at,
       COALESCE(NULLIF(u.display_name, ''), NULLIF(u.username, ''), @cashier_name)
FROM sales s
LEFT JOIN users u ON u.id = s.cashier_id
WHERE s.store_id = @store_id
  AND s.status = 'completed'
  AND (
         s.sale_no = @lookup
         OR CAST(s.simple_order_no AS CHAR) = @lookup
         OR LPAD(CAST(s.simple_order_no AS CHAR), 8, '0') = @lookup
         OR (
              @has_daily_order_stub = 1
              AND s.daily_order_stub_no = @daily_order_stub_no
              AND s.daily_order_stub_date = @daily_order_stub_date
            )
       )
ORDER BY s.created_at DESC
LIMIT 1;", conn))
                    {
                        saleCmd.Parameters.AddWithValue("@store_id", storeId);
                        saleCmd.Parameters.AddWithValue("@lookup", lookup);
                        // When the lookup is not a daily order reference the flag is 0, so the
                        // stub number and date parameters cannot match anything.
                        saleCmd.Parameters.AddWithValue("@has_daily_order_stub", hasDailyOrderStubLookup ? 1 : 0);
                        saleCmd.Parameters.AddWithValue("@daily_order_stub_no", dailyOrderStubNo);
                        saleCmd.Parameters.AddWithValue("@daily_order_stub_date", dailyOrderStubDate.Date);
                        saleCmd.Parameters.AddWithValue("@cashier_name", string.IsNullOrWhiteSpace(AppSession.CashierName) ? AppSession.CashierCode : AppSession.CashierName);

                        using (var reader = saleCmd.ExecuteReader())
                        {
                            if (!reader.Read())
                            {
                                error = "Completed sale not found for that receipt or order number.";
                                return false;
                            }

                            sourceSale = new ReturnSourceSale
                            {
                                SaleId = reader.GetInt64(0),
                                ReceiptNo = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                SimpleOrderNo = reader.IsDBNull(2) ? string.Empty : FormatSimpleOrderNo(reader.GetInt64(2)),
                                CreatedAt = reader.IsDBNull(3) ? DateTime.Now : reader.GetDateTime(3),
                                CashierName = reader.IsDBNull(4) ? string.Empty : reader.GetString(4)
                            };
                        }
                    }

                    // Only non-void lines with positive quantity are loaded, and already returned
                    // quantity sums every linked line on sales with status 'return'. Refund unit
                    // price is the net line amount per unit: line total 30.00, discount 3.00,
                    // quantity 3 gives 9.0000. The refund tax rate is stored tax over the net of
                    // tax: total 115.00, no discount, tax 15.00 gives 15 / 100 = 0.15; without
                    // usable tax figures the PLU's rate is used, or zero.
                    using (var itemsCmd = new MySqlCommand(@"
SELECT si.id,
       COALESCE(si.plu_id, 0),
       p.stock_item_id,
       p.group_id,
       si.description,
       si.qty,
       COALESCE((
           SELECT SUM(ABS(srl.returned_qty))
           FROM sale_return_links srl
           JOIN sales rs ON rs.id = srl.return_sale_id
           WHERE srl.original_sale_item_id = si.id
             AND rs.status = 'return'
       ), 0),
       CASE
           WHEN ABS(si.qty) > 0 THEN ROUND((ABS(si.line_total) - ABS(si.discount)) / ABS(si.qty), 4)
           ELSE ABS(si.unit_price)
       END AS refund_unit_price,
       CASE
           WHEN ABS(COALESCE(si.tax_amount, 0)) > 0
            AND (ABS(COALESCE(si.line_total, 0)) - ABS(COALESCE(si.discount, 0)) - ABS(COALESCE(si.tax_amount, 0))) > 0
               THEN ROUND(
                   ABS(si.tax_amount) /
                   (ABS(si.line_total) - ABS(COALESCE(si.discount, 0)) - ABS(si.tax_amount)),
                   4)
           ELSE COALESCE(tr.rate, 0)
       END AS refund_tax_rate
FROM sale_items si
LEFT JOIN plu_items p ON p.id = si.plu_id
LEFT JOIN tax_rates tr ON tr.id = p.tax_rate_id
WHERE si.sale_id = @sale_id
  AND si.is_void = 0
  AND si.qty > 0
ORDER BY si.id;", conn))
                    {
                        itemsCmd.Parameters.AddWithValue("@sale_id", sourceSale.SaleId);
                        using (var reader = itemsCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                decimal soldQty = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5);
                                decimal alreadyReturned = reader.IsDBNull(6) ? 0m : reader.GetDecimal(6);
                                // Remaining quantity is sold minus already returned, floored at
                                // zero: sold 3 with 5 returned gives 0 rather than −2.
                                decimal remainingQty = soldQty - alreadyReturned;
                                if (remainingQty < 0m)
                                    remainingQty = 0m;

                                sourceSale.Lines.Add(new ReturnSourceSaleLine
                                {
                                    SaleItemId = reader.GetInt64(0),
                                    PluId = reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
                                    StockItemId = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2),
                                    GroupId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3),
                                    Description = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                    SoldQty = soldQty,
                                    AlreadyReturnedQty = alreadyReturned,
                                    RemainingQty = remainingQty,
                                    UnitPrice = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7),
                                    TaxRate = reader.IsDBNull(8) ? 0m : reader.GetDecimal(8)
                                });
                            }
                        }
                    }
                }

                if (sourceSale == null)
                {
                    error = "Completed sale not found for that receipt or order number.";
                    return false;
                }

                if (sourceSale.Lines.Count == 0)
                {
                    error = "This sale has no returnable lines.";
                    return false;
                }

                // A sale whose every line is fully returned is refused even though it has lines.
                if (!sourceSale.Lines.Any(x => x.RemainingQty > 0m))
                {
                    error = "All items on this sale have already been fully returned.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception message becomes the error text that BeginReturnFlow shows the
                // cashier.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Decides whether a lookup can be a daily order reference. A plain positive number returns
        /// true with today's date; otherwise the text must be a date and a positive number split at
        /// the last slash, in the form YYYY-MM-DD/0000001. Anything else returns false with number
        /// 0 and today's date.
        /// </summary>
        private static bool TryParseDailyOrderStubLookup(string lookup, out long dailyOrderStubNo, out DateTime dailyOrderStubDate)
        {
            dailyOrderStubNo = 0;
            dailyOrderStubDate = DateTime.Today;

            string value = (lookup ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
                return false;

            if (long.TryParse(value, out dailyOrderStubNo) && dailyOrderStubNo > 0)
                return true;

            int separatorIndex = value.LastIndexOf('/');
            // A slash at the very start or end would leave an empty date or number part, so it is
            // rejected before parsing.
            if (separatorIndex <= 0 || separatorIndex >= value.Length - 1)
                return false;

            DateTime parsedDate;
            long parsedNo;
            // DateTime.TryParse uses the current culture, so the accepted date forms follow the
            // machine's regional settings.
            if (!DateTime.TryParse(value.Substring(0, separatorIndex), out parsedDate))
                return false;
            if (!long.TryParse(value.Substring(separatorIndex + 1), out parsedNo) || parsedNo <= 0)
                return false;

            dailyOrderStubDate = parsedDate.Date;
            dailyOrderStubNo = parsedNo;
            return true;
        }

        /// <summary>
        /// Checks the basket and tender, writes the whole sale or return in one database
        /// transaction, then prints and reports. Every check and dialog runs before the connection
        /// opens, so a refusal writes nothing; all amounts come from _lastTotal as set by the
        /// latest UpdateReceipt. Returns true once the transaction is committed, even if a later
        /// step such as printing or display fails.
        /// </summary>
        private bool TryCommitSaleToDb(string tenderCode, decimal tenderAmount, long? accountId)
        {
            if (_lines.Count == 0)
            {
                MessageBox.Show("No items in the basket.", "Sale", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            bool isReturn = _isReturnMode;
            bool isLayBy = string.Equals(tenderCode, "LAYBY", StringComparison.OrdinalIgnoreCase);
            string layByName = null;
            string layByPhone = null;
            decimal layByBalance = 0m;

            // A return must carry the original sale id set by BeginReturnFlow, so a refund without
            // a receipt or order lookup is refused.
            if (isReturn && _activeReturnSourceSaleId <= 0)
            {
                MessageBox.Show("Returns must be started from the original receipt or order number.", "Return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // When IsTerminalManagerLockEnabled reports refunds locked, RequireManagerApproval
            // must succeed before any further check runs.
            if (isReturn && IsTerminalManagerLockEnabled("manager_lock_refunds"))
            {
                if (!RequireManagerApproval("Refund"))
                    return false;
            }

            if (isReturn && isLayBy)
            {
                MessageBox.Show("Lay-By is not supported for returns.", "Return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            bool isAccountSale = string.Equals(tenderCode, "ACCOUNT", StringComparison.OrdinalIgnoreCase);
            if (isAccountSale && !accountId.HasValue)
            {
                MessageBox.Show("Select a customer account.", "Account Sale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (isReturn)
            {
                // _lastTotal is negative for a return, so its absolute value is the amount to hand
                // back; a return with zero value is refused.
                decimal refundableTotal = Math.Abs(_lastTotal);
                if (refundableTotal <= 0m)
                {
                    MessageBox.Show("The selected return has no refundable value.", "Return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                if (!string.Equals(tenderCode, "CASH", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(tenderCode, "CARD", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(tenderCode, "ACCOUNT", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("Returns can only be refunded by cash, card, or credited back to the original account.", "Return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // The refund must match the return value to within half a cent: for a return of
                // 45.50, a tender of 45.50 passes and 45.49 is refused.
                if (Math.Abs(tenderAmount - refundableTotal) > 0.005m)
                {
                    MessageBox.Show(string.Format("The refund must equal the return value of {0:0.00}.", refundableTotal), "Return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            // A lay-by deposit must be above zero and at most the total, and the customer's name
            // and phone are both required; the balance is total minus deposit, so 200.00 with
            // 50.00 down leaves 150.00 due.
            if (isLayBy)
            {
                if (tenderAmount <= 0m)
                {
                    MessageBox.Show("Lay-By amount must be greater than zero.", "Lay-By", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                if (tenderAmount > _lastTotal)
                {
                    MessageBox.Show("Lay-By amount cannot exceed total.", "Lay-By", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                using (FrmLayByCustomer dlg = new FrmLayByCustomer())
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                        return false;

                    layByName = dlg.CustomerName;
                    layByPhone = dlg.CustomerPhone;
                }

                if (string.IsNullOrWhiteSpace(layByName) || string.IsNullOrWhiteSpace(layByPhone))
                {
                    MessageBox.Show("Customer name and phone are required.", "Lay-By", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                layByBalance = _lastTotal - tenderAmount;
                if (layByBalance < 0m)
                    layByBalance = 0m;
            }

            bool committed = false;
            try
            {
                // Every write below shares this transaction; if anything throws before Commit,
                // disposing the uncommitted transaction rolls it all back and the catch reports
                // that the sale was not saved.
                using (MySqlConnection conn = PosDatabase.OpenConnection())
                using (MySqlTransaction tx = conn.BeginTransaction())
                {
                    long storeId = PosSchema.EnsureStore(conn, tx, AppSession.StoreCode, AppSession.StoreName);
                    long terminalId = PosSchema.EnsureTerminal(conn, tx, storeId, AppSession.PosCode);
                    long tenderId = PosSchema.EnsureTender(conn, tx, tenderCode);

                    // ValidateAndLockAccountSale runs for account tenders inside the transaction,
                    // before the receipt number is taken, and is given the current total.
                    if (isAccountSale)
                        ValidateAndLockAccountSale(conn, tx, accountId.Value, storeId, _lastTotal);

                    string receiptNo = NextReceiptNo(conn, tx, storeId, terminalId);

                    // Returns get no simple order number and no daily order stub; those are only
                    // issued to sales.
                    long simpleOrderNo = isReturn ? 0 : ResolveSaleSimpleOrderNo(conn, tx, storeId);
                    DailyOrderStub dailyOrderStub = isReturn ? null : ResolveSaleDailyOrderStub(conn, tx, storeId);

                    string status = isReturn ? "return" : "completed";
                    // stored is the amount recorded as handed over: the negative total for a
                    // return, otherwise the tender entered. payAmount is what the sale is credited
                    // with: the deposit for a lay-by, otherwise the total. Change is given only
                    // for cash sales that are not lay-bys: a tender of 100.00 on 87.30 gives
                    // 12.70.
                    decimal stored = isReturn ? _lastTotal : tenderAmount;
                    decimal payAmount = isReturn ? _lastTotal : (isLayBy ? tenderAmount : _lastTotal);
                    decimal change = !isReturn && !isLayBy && string.Equals(tenderCode, "CASH", StringComparison.OrdinalIgnoreCase)
                        ? Math.Max(0m, tenderAmount - _lastTotal)
                        : 0m;

                    long saleId = InsertSale(
                        conn,
                        tx,
                        storeId,
                        terminalId,
                        receiptNo,
                        simpleOrderNo,
                        dailyOrderStub,
                        status,
                        isLayBy,
                        layByBalance,
                        layByName,
                        layByPhone,
                        isReturn ? _activeReturnSourceSaleId : (long?)null);

                    // The inserted item ids are kept so return links can point each new line at
                    // its original sale item.
                    List<InsertedSaleItemLink> insertedItems = InsertSaleItems(conn, tx, saleId);
                    InsertTender(conn, tx, saleId, tenderId, payAmount, stored, change);

                    if (isAccountSale)
                        InsertAccountSaleTransaction(conn, tx, accountId.Value, saleId, _lastTotal, isReturn);

                    InsertStockMovements(conn, tx, storeId, saleId);

                    if (isReturn)
                        InsertReturnLinks(conn, tx, saleId, insertedItems);

                    // A packing order is created only for sales that are fully paid: normal sales
                    // and lay-bys with no balance left. Returns and part-paid lay-bys get none.
                    if (!isReturn)
                    {
                        if (!isLayBy || layByBalance <= 0m)
                            InsertPackingOrder(conn, tx, storeId, saleId);
                    }

                    // MarkWebOrderPaid runs inside the same transaction, so its writes commit or
                    // roll back together with the sale.
                    MarkWebOrderPaid(conn, tx, saleId);
                    tx.Commit();
                    committed = true;

                    string receiptBody = BuildReceiptText(
                        receiptNo,
                        simpleOrderNo,
                        dailyOrderStub,
                        tenderCode,
                        stored,
                        isReturn,
                        isLayBy,
                        layByBalance,
                        layByName,
                        layByPhone,
                        saleId);

                    // After commit the receipt text, number and time are kept in the session, and
                    // takings are recorded by tender code and amount paid.
                    AppSession.LastReceiptText = receiptBody;
                    AppSession.LastReceiptNo = receiptNo;
                    AppSession.LastReceiptAt = DateTime.Now;
                    AppSession.RecordSale(tenderCode, payAmount);

                    bool printed = false;
                    string printError = string.Empty;
                    // Printing runs only when enabled, and a print failure is reported in the
                    // completion message instead of failing the committed sale.
                    if (IsReceiptPrintingEnabled())
                        printed = TryPrintReceipt(receiptBody, out printError);

                    // The web order link is cleared only after the sale commits, and the status
                    // banner is refreshed to match.
                    if (AppSession.ActiveWebOrderId > 0)
                    {
                        AppSession.ActiveWebOrderId = 0;
                        AppSession.ActiveWebOrderNo = "";
                        UpdateStatusBanner();
                    }

                    if (isReturn)
                        AuditLogger.Log("sale_return", "receipt=" + receiptNo + ";total=" + _lastTotal.ToString("0.00"));

                    StringBuilder completionMessage = new StringBuilder();
                    completionMessage.AppendLine((isReturn ? "Return completed. Receipt: " : "Sale saved. Receipt: ") + receiptNo);
                    completionMessage.AppendLine();
                    completionMessage.AppendLine(isReturn ? ("Return Total: " + Math.Abs(_lastTotal).ToString("0.00")) : ("Total: " + _lastTotal.ToString("0.00")));

                    if (isLayBy)
                    {
                        completionMessage.AppendLine("Deposit Paid: " + tenderAmount.ToString("0.00"));
                        completionMessage.AppendLine("Balance Due: " + layByBalance.ToString("0.00"));
                    }
                    else if (isReturn)
                    {
                        completionMessage.AppendLine("Refund Method: " + tenderCode);
                        completionMessage.AppendLine("Refunded: " + Math.Abs(stored).ToString("0.00"));
                        completionMessage.AppendLine("POS is back in Sale mode.");
                    }
                    else
                    {
                        decimal changeAmount = tenderAmount - _lastTotal;
                        if (changeAmount < 0m) changeAmount = 0m;
                        completionMessage.AppendLine("Paid: " + tenderAmount.ToString("0.00"));
                        completionMessage.AppendLine("Change: " + changeAmount.ToString("0.00"));
                    }

                    if (IsReceiptPrintingEnabled())
                    {
                        completionMessage.AppendLine();
                        completionMessage.AppendLine(printed ? "Receipt printed." : ("Receipt not printed: " + printError));
                    }

                    // The customer display receives the refund amount for a return or the tender
                    // entered otherwise, plus the balance for lay-bys and change for ordinary
                    // sales.
                    PublishCompletedCustomerDisplayState(
                        receiptNo,
                        tenderCode,
                        isReturn ? Math.Abs(_lastTotal) : tenderAmount,
                        isLayBy ? (decimal?)layByBalance : null,
                        (!isLayBy && !isReturn)
                            ? (decimal?)(Math.Max(0m, tenderAmount - _lastTotal))
                            : null);

                    // A completed return switches the till back to sale mode and clears the link
                    // to the source sale.
                    if (isReturn)
                    {
                        _isReturnMode = false;
                        ResetReturnSource();
                        UpdateModeIndicator();
                    }

                    MessageBox.Show(completionMessage.ToString(), "Sale", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    return true;
                }
            }
            catch (Exception ex)
            {
                if (committed)
                {
                    AppSession.ActiveWebOrderId = 0;
                    AppSession.ActiveWebOrderNo = "";
                    if (isReturn)
                    {
                        _isReturnMode = false;
                        ResetReturnSource();
                        UpdateModeIndicator();
                    }

                    MessageBox.Show("Sale saved, but a later step failed. " + ex.Message, "Sale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return true;
                }

                MessageBox.Show("Sale not saved. " + ex.Message, "Sale Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Hands a web order that is open at this till back to the queue by moving it from 'in_pos'
        /// to 'ready_for_pos'. Database errors are ignored, and the session's web order fields,
        /// status banner and customer display are cleared in every case.
        /// </summary>
        private void ReleaseActiveWebOrder()
        {
            if (AppSession.ActiveWebOrderId <= 0) return;
            try
            {
                using (var conn = PosDatabase.OpenConnection())
                using (var tx = conn.BeginTransaction())
                {
                    using (var cmd = new MySqlCommand(
                        "UPDATE web_orders SET status='ready_for_pos', updated_at=NOW() WHERE id=@id AND status='in_pos';",
                        conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@id", AppSession.ActiveWebOrderId);
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
            catch { }
            finally
            {
                AppSession.ActiveWebOrderId = 0;
                AppSession.ActiveWebOrderNo = "";
                UpdateStatusBanner();
                PublishCustomerDisplayState(null);
            }
        }

        /// <summary>
        /// Creates a new packing order for a sale inside the caller's transaction. If the insert
        /// hits an existing unique key, updated_at is set to itself, so the existing row stays as
        /// it was and the insert does not fail.
        /// </summary>
        private void InsertPackingOrder(MySqlConnection conn, MySqlTransaction tx, long storeId, long saleId)
        {
            using (MySqlCommand cmd = new MySqlCommand(
                @"
INSERT INTO packing_orders (sale_id, store_id, status, created_at, updated_at)
VALUES (@sale_id, @store_id, 'new', NOW(), NOW())
ON DUPLICATE KEY UPDATE updated_at = updated_at;",
                conn, tx))
            {
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                cmd.Parameters.AddWithValue("@store_id", storeId);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
