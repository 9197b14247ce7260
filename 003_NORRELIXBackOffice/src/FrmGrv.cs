/*
 * Records a goods-received voucher for one supplier: the grid holds the stock lines, and the
 * header sets the defaults for new lines. A stock line is saved as its VAT-exclusive and
 * VAT-inclusive unit costs and line totals, worked out from the entered cost, the Taxable flag,
 * the VAT % and the Inc/Ex choice. That calculation appears three times: in
 * UpdateRowCalculatedValues for the visible cells, in UpdateTotals for the footer labels and in
 * SaveGrv for the saved items, so a change to the VAT rules must be made in all three. Cell edits
 * flow through grid events into the row recalculation and then the totals, with the _updatingGrid
 * flag stopping the form's own cell writes from re-entering those handlers. A successful save goes
 * to DbHelper, builds the slip text, offers printing and then clears the grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Printing;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Back-office window that captures one GRV per save; the form keeps its header values between
    /// saves and starts each new voucher with an empty grid.
    /// </summary>
    internal class FrmGrv : Form
    {
        private readonly ComboBox cboSupplier = new ComboBox();
        private readonly TextBox txtInvoice = new TextBox();
        private readonly TextBox txtDelivery = new TextBox();
        private readonly CheckBox chkSupplierVatVendor = new CheckBox();
        private readonly TextBox txtDefaultVatRate = new TextBox();
        private readonly ComboBox cboPricesIncludeVat = new ComboBox();
        private readonly CheckBox chkUpdateCost = new CheckBox();
        private readonly CheckBox chkAllowNegative = new CheckBox();

        private readonly DataGridView grid = new DataGridView();
        private readonly Label lblSubtotal = new Label();
        private readonly Label lblVatAmt = new Label();
        private readonly Label lblTotal = new Label();
        private readonly Button btnSave = new Button();
        private readonly Button btnClose = new Button();
        private readonly PrintDocument printDoc = new PrintDocument();

        /// <summary>
        /// Slip text from the most recent successful save, read by PrintDoc_PrintPage when the
        /// print dialog is confirmed; stays empty until the first save.
        /// </summary>
        private string _lastPrintText = string.Empty;
        /// <summary>
        /// Re-entrancy guard that is true while the form writes cells itself, so CellValueChanged
        /// does not recalculate in a loop and DefaultValuesNeeded does not seed rows mid-update;
        /// every writer resets it in a finally block.
        /// </summary>
        private bool _updatingGrid;

        public FrmGrv()
        {
            Text = "GRV (Goods Received)";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1080, 620);
            MinimumSize = new Size(900, 580);

            BuildLayout();
            ConfigureGrid();

            printDoc.PrintPage += PrintDoc_PrintPage;

            // Suppliers load once the window is visible, and the first supplier is selected there,
            // which fires ApplySupplierDefaults; the explicit UpdateTotals fills the footer labels
            // even if no supplier loads.
            Shown += (s, e) =>
            {
                LoadSuppliers();
                UpdateTotals();
                cboSupplier.Focus();
            };
        }

        private void BuildLayout()
        {
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            root.Controls.Add(BuildHeaderSection(), 0, 0);
            root.Controls.Add(grid, 0, 1);
            root.Controls.Add(BuildFooterSection(), 0, 2);

            Controls.Add(root);
        }

        private Control BuildHeaderSection()
        {
            TableLayoutPanel header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0, 0, 0, 10),
                Padding = new Padding(2)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            FlowLayoutPanel row1 = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0, 0, 0, 6)
            };
            row1.Controls.Add(MakeHeaderLabel("Supplier"));
            // The supplier list has DisplayMember set, so the combo shows each SupplierItem by its
            // DisplayName while SelectedItem stays the object that SaveGrv reads Id and Name from.
            ConfigureCombo(cboSupplier, 260);
            cboSupplier.DropDownStyle = ComboBoxStyle.DropDownList;
            cboSupplier.DisplayMember = "DisplayName";
            // A supplier change rewrites only the header defaults; rows already in the grid keep
            // their own Taxable, VAT % and Inc/Ex values.
            cboSupplier.SelectedIndexChanged += (s, e) => ApplySupplierDefaults();
            row1.Controls.Add(cboSupplier);
            row1.Controls.Add(MakeHeaderLabel("Invoice", 16));
            ConfigureTextBox(txtInvoice, 160);
            row1.Controls.Add(txtInvoice);
            row1.Controls.Add(MakeHeaderLabel("Delivery Note", 16));
            ConfigureTextBox(txtDelivery, 190);
            row1.Controls.Add(txtDelivery);

            FlowLayoutPanel row2 = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0, 0, 0, 6)
            };

            chkSupplierVatVendor.Text = "Supplier VAT Vendor";
            // Read-only for the user, because ApplySupplierDefaults sets it from the supplier, and
            // it seeds the Taxable flag of new and looked-up rows.
            chkSupplierVatVendor.Enabled = false;
            chkSupplierVatVendor.AutoSize = true;
            chkSupplierVatVendor.Margin = new Padding(0, 6, 16, 0);
            row2.Controls.Add(chkSupplierVatVendor);

            row2.Controls.Add(MakeHeaderLabel("Default VAT %"));
            ConfigureTextBox(txtDefaultVatRate, 70);
            // Shown until a supplier's defaults replace it; the text is a percentage, so 15 means
            // 15%, not a fraction.
            txtDefaultVatRate.Text = "15";
            txtDefaultVatRate.TextAlign = HorizontalAlignment.Right;
            // The footer totals are recomputed from each row's own VAT % cell, so editing this
            // header rate changes only rows seeded after the edit.
            txtDefaultVatRate.TextChanged += (s, e) => UpdateTotals();
            row2.Controls.Add(txtDefaultVatRate);

            row2.Controls.Add(MakeHeaderLabel("Prices Entered As", 16));
            ConfigureCombo(cboPricesIncludeVat, 120);
            cboPricesIncludeVat.DropDownStyle = ComboBoxStyle.DropDownList;
            // GetHeaderIncEx and ApplySupplierDefaults match these exact item strings, so renaming
            // an item silently changes the Inc/Ex default.
            cboPricesIncludeVat.Items.AddRange(new object[] { "Inclusive", "Exclusive" });
            cboPricesIncludeVat.SelectedIndex = 0;
            row2.Controls.Add(cboPricesIncludeVat);

            chkUpdateCost.Text = "Update Cost Prices";
            chkUpdateCost.Checked = true;
            chkUpdateCost.AutoSize = true;
            chkUpdateCost.Margin = new Padding(16, 6, 12, 0);
            row2.Controls.Add(chkUpdateCost);

            chkAllowNegative.Text = "Allow Negative Qty";
            // SaveGrv reads this box only at save time: unchecked, any negative quantity aborts
            // the whole save.
            chkAllowNegative.Checked = true;
            chkAllowNegative.AutoSize = true;
            chkAllowNegative.Margin = new Padding(12, 6, 0, 0);
            row2.Controls.Add(chkAllowNegative);

            Label lblHint = new Label
            {
                Text = "Each line decides taxability and whether captured cost is inclusive or exclusive of VAT.",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = Color.DimGray,
                Margin = new Padding(0, 2, 0, 2)
            };

            header.Controls.Add(row1, 0, 0);
            header.Controls.Add(row2, 0, 1);
            header.Controls.Add(lblHint, 0, 2);

            return header;
        }

        private Control BuildFooterSection()
        {
            TableLayoutPanel footer = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 10, 0, 0),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F), new ColumnStyle(SizeType.AutoSize) },
                RowStyles = { new RowStyle(SizeType.AutoSize) }
            };

            TableLayoutPanel totalsWrap = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0)
            };
            totalsWrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            totalsWrap.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            totalsWrap.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            totalsWrap.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            ConfigureTotalLabel(lblSubtotal, false);
            ConfigureTotalLabel(lblVatAmt, false);
            ConfigureTotalLabel(lblTotal, true);

            totalsWrap.Controls.Add(lblSubtotal, 0, 0);
            totalsWrap.Controls.Add(lblVatAmt, 0, 1);
            totalsWrap.Controls.Add(lblTotal, 0, 2);

            btnSave.Text = "Save GRV";
            btnSave.Size = new Size(120, 36);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnSave.Click += (s, e) => SaveGrv();

            btnClose.Text = "Close";
            btnClose.Size = new Size(100, 36);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.Click += (s, e) => Close();

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0, 8, 0, 0)
            };
            // With right-to-left flow the first control added sits rightmost, so Close ends up on
            // the right and Save GRV to its left.
            buttons.Controls.Add(btnClose);
            buttons.Controls.Add(btnSave);

            footer.Controls.Add(totalsWrap, 0, 0);
            footer.Controls.Add(buttons, 1, 0);
            return footer;
        }

        /// <summary>
        /// The top margin of 7 lines the label text up with the text boxes and combos, whose top
        /// margins are 2–3.
        /// </summary>
        private static Label MakeHeaderLabel(string text, int leftMargin = 0)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(leftMargin, 7, 6, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        private static void ConfigureTextBox(TextBox textBox, int width)
        {
            textBox.Width = width;
            textBox.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            textBox.Margin = new Padding(0, 3, 0, 0);
        }

        private static void ConfigureCombo(ComboBox comboBox, int width)
        {
            comboBox.Width = width;
            comboBox.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            comboBox.Margin = new Padding(0, 2, 0, 0);
        }

        private static void ConfigureTotalLabel(Label label, bool emphasize)
        {
            label.AutoSize = true;
            label.Margin = new Padding(0, 0, 0, emphasize ? 0 : 3);
            label.Font = new Font("Segoe UI", emphasize ? 11F : 9.5F, emphasize ? FontStyle.Bold : FontStyle.Regular);
        }

        /// <summary>
        /// The column Name values are the keys used by every cell lookup in this class, so renaming
        /// a column means updating all the string indexers.
        /// </summary>
        private void ConfigureGrid()
        {
            grid.Dock = DockStyle.Fill;
            grid.Margin = new Padding(0);
            grid.AllowUserToAddRows = true;
            grid.AllowUserToDeleteRows = true;
            grid.RowHeadersVisible = false;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.BackgroundColor = Color.White;

            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "SKU", HeaderText = "Stock SKU", Width = 110, MinimumWidth = 90 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Stock Name", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 160, FillWeight = 180F });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qty", HeaderText = "Qty", Width = 62, MinimumWidth = 55 });
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Taxable", HeaderText = "Taxable", Width = 66, MinimumWidth = 60 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "VATRate", HeaderText = "VAT %", Width = 64, MinimumWidth = 58 });
            // The Inc/Ex cells accept only "Inc" or "Ex"; any other value written into them raises
            // DataError, which the handler added below swallows.
            grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "IncEx", HeaderText = "Inc/Ex VAT", Width = 82, MinimumWidth = 76, DataSource = new[] { "Inc", "Ex" } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CostInput", HeaderText = "Cost Entered", Width = 86, MinimumWidth = 78 });
            // The four read-only columns hold values computed by UpdateRowCalculatedValues and are
            // never read back; totals and save recompute from the input cells.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CostExVat", HeaderText = "Cost Ex VAT", ReadOnly = true, Width = 86, MinimumWidth = 78 });
            // This column shows qty × unit VAT for the line, unlike Cost Ex VAT and Cost Inc VAT
            // beside it, which are unit amounts.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "VatAmount", HeaderText = "VAT Amount", ReadOnly = true, Width = 86, MinimumWidth = 78 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CostIncVat", HeaderText = "Cost Inc VAT", ReadOnly = true, Width = 86, MinimumWidth = 78 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LineTotal", HeaderText = "Line Total", ReadOnly = true, Width = 90, MinimumWidth = 82 });

            SetRightAlignment("Qty");
            SetRightAlignment("VATRate");
            SetRightAlignment("CostInput");
            SetRightAlignment("CostExVat");
            SetRightAlignment("VatAmount");
            SetRightAlignment("CostIncVat");
            SetRightAlignment("LineTotal");

            // Committing on dirty state makes checkbox and combo changes raise CellValueChanged
            // straight away, so totals move without the user leaving the cell.
            grid.CurrentCellDirtyStateChanged += Grid_CurrentCellDirtyStateChanged;
            grid.CellEndEdit += Grid_CellEndEdit;
            grid.CellValueChanged += Grid_CellValueChanged;
            // Also covers Rows.Clear after a save, which raises RowsRemoved.
            grid.RowsRemoved += (s, e) => UpdateTotals();
            grid.DefaultValuesNeeded += Grid_DefaultValuesNeeded;
            // Suppresses the default error dialog for bad cell values, for example an Inc/Ex value
            // outside the combo's list; the cell keeps its previous value.
            grid.DataError += (s, e) => { e.ThrowException = false; };
        }

        private void SetRightAlignment(string columnName)
        {
            if (grid.Columns[columnName] != null)
            {
                grid.Columns[columnName].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        }

        /// <summary>
        /// Seeds the row the user starts typing into from the header: quantity 1, Taxable from the
        /// VAT-vendor flag, VAT % as typed, and Inc/Ex from the Prices Entered As combo.
        /// </summary>
        private void Grid_DefaultValuesNeeded(object sender, DataGridViewRowEventArgs e)
        {
            if (_updatingGrid)
            {
                return;
            }

            e.Row.Cells["Qty"].Value = "1";
            e.Row.Cells["Taxable"].Value = chkSupplierVatVendor.Checked;
            e.Row.Cells["VATRate"].Value = txtDefaultVatRate.Text.Trim();
            e.Row.Cells["IncEx"].Value = GetHeaderIncEx();
        }

        private void Grid_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (grid.IsCurrentCellDirty)
            {
                // Commit rather than end the edit, so the cell stays in edit mode while its value
                // reaches CellValueChanged.
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// After an SKU edit, looks up the stock item and then recalculates, because LookupStock
        /// writes its cells with the guard set and CellValueChanged skips them; for other columns
        /// this repeats the recalculation CellValueChanged already did.
        /// </summary>
        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }

            DataGridViewRow row = grid.Rows[e.RowIndex];
            if (row.IsNewRow)
            {
                // Mono ends the new row's edit before the typed value is in the cell; handle the
                // edit again once the row holds it.
                BeginInvoke(new Action(() => { if (!row.IsNewRow) Grid_CellEndEdit(sender, e); }));
                return;
            }

            string columnName = grid.Columns[e.ColumnIndex].Name;
            if (columnName == "SKU")
            {
                LookupStock(row);
            }

            UpdateRowCalculatedValues(row);
            UpdateTotals();
        }

        /// <summary>
        /// Catches committed edits to the input cells; the form's own writes to the computed cells
        /// also arrive here and stop at the guard.
        /// </summary>
        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_updatingGrid || e.RowIndex < 0)
            {
                return;
            }

            UpdateRowCalculatedValues(grid.Rows[e.RowIndex]);
            UpdateTotals();
        }

        /// <summary>
        /// Fills Name, plus the stock cost price if Cost Entered is blank, then resets Taxable, VAT
        /// % and Inc/Ex from the header, which overwrites any per-line choices made before the SKU
        /// was re-entered.
        /// </summary>
        private void LookupStock(DataGridViewRow row)
        {
            string sku = GetCellText(row, "SKU");
            if (string.IsNullOrWhiteSpace(sku))
            {
                return;
            }

            try
            {
                using (var connection = DbHelper.Open())
                {
                    StockItem stock;
                    if (!DbHelper.TryGetStockBySkuAndStore(connection, DbHelper.GetDefaultStoreId(connection), sku, out stock))
                    {
                        // An unknown SKU clears Name, so it never shows an earlier item's name, and
                        // leaves the rest as typed; SaveGrv does not check the SKU again, so such a
                        // row saves with an empty description.
                        _updatingGrid = true;
                        row.Cells["Name"].Value = null;
                        MessageBox.Show("Stock item not found for SKU: " + sku, "GRV");
                        return;
                    }

                    _updatingGrid = true;
                    row.Cells["Name"].Value = stock.Name;
                    if (string.IsNullOrWhiteSpace(GetCellText(row, "CostInput")))
                    {
                        // Written with current-culture formatting, which ParseDecimal reads first,
                        // so the value round-trips.
                        row.Cells["CostInput"].Value = stock.CostPrice.ToString("0.00");
                    }

                    row.Cells["Taxable"].Value = chkSupplierVatVendor.Checked;
                    row.Cells["VATRate"].Value = txtDefaultVatRate.Text.Trim();
                    row.Cells["IncEx"].Value = GetHeaderIncEx();
                }
            }
            catch (Exception ex)
            {
                // Keep user input in place if lookup is temporarily unavailable.
                MessageBox.Show("Stock lookup failed for SKU: " + sku + ". " + ex.Message, "GRV");
            }
            finally
            {
                // Runs even after the early return for a missing SKU or a reported database
                // error, so the guard is never left set.
                _updatingGrid = false;
            }
        }

        /// <summary>
        /// Works out the unit costs from the entered cost and writes them back. Example: taxable,
        /// VAT 15, Inc, cost 115, qty 3 gives ex 115 / 1.15 = 100.0000, unit VAT 15.0000, line VAT
        /// 45.00, line total 345.00; the same cost as Ex gives inc 132.2500.
        /// </summary>
        private void UpdateRowCalculatedValues(DataGridViewRow row)
        {
            // The blank new-row placeholder is skipped so that writing values would not turn it
            // into a real row.
            if (row == null || row.IsNewRow)
            {
                return;
            }

            decimal qty = ParseDecimal(row.Cells["Qty"].Value);
            bool taxable = ParseBool(row.Cells["Taxable"].Value);
            decimal vatRate = ParseDecimal(row.Cells["VATRate"].Value);
            decimal normalizedRate = taxable ? (vatRate / 100M) : 0M;
            decimal input = ParseDecimal(row.Cells["CostInput"].Value);
            string incEx = GetCellText(row, "IncEx");
            // A blank Inc/Ex cell falls back to the header choice; the result is written back, so
            // the row then keeps it.
            if (string.IsNullOrWhiteSpace(incEx))
            {
                incEx = GetHeaderIncEx();
            }

            decimal costExVat;
            decimal costIncVat;
            decimal vatAmount;
            if (!taxable)
            {
                // A non-taxable row has its VAT % cell rewritten to 0, so ticking Taxable again
                // later calculates with 0% until a rate is typed.
                vatRate = 0M;
                normalizedRate = 0M;
                costExVat = input;
                costIncVat = input;
                vatAmount = 0M;
            }
            else if (string.Equals(incEx, "Ex", StringComparison.OrdinalIgnoreCase))
            {
                costExVat = input;
                // Unit amounts are rounded to 4 decimals and line amounts to 2, so a line total is
                // qty × the rounded unit cost; Math.Round's default rounds midpoints to even.
                costIncVat = Math.Round(input * (1M + normalizedRate), 4);
                vatAmount = Math.Round(costIncVat - costExVat, 4);
            }
            else
            {
                costIncVat = input;
                // A zero or negative rate treats the entered cost as already exclusive, which also
                // keeps the divisor away from zero at −100%.
                costExVat = normalizedRate <= 0M ? input : Math.Round(input / (1M + normalizedRate), 4);
                vatAmount = Math.Round(costIncVat - costExVat, 4);
                // Any value other than "Ex" is normalised to "Inc" here, matching how SaveGrv
                // treats it.
                incEx = "Inc";
            }

            decimal lineTotal = Math.Round(qty * costIncVat, 2);
            decimal lineVat = Math.Round(qty * vatAmount, 2);

            _updatingGrid = true;
            try
            {
                row.Cells["Taxable"].Value = taxable;
                // "0.##" drops trailing zeros, so 15.00 shows as 15 and 7.50 as 7.5.
                row.Cells["VATRate"].Value = vatRate.ToString("0.##");
                row.Cells["IncEx"].Value = incEx;
                row.Cells["CostExVat"].Value = costExVat.ToString("0.00");
                row.Cells["VatAmount"].Value = lineVat.ToString("0.00");
                row.Cells["CostIncVat"].Value = costIncVat.ToString("0.00");
                row.Cells["LineTotal"].Value = lineTotal.ToString("0.00");
            }
            finally
            {
                _updatingGrid = false;
            }
        }

        /// <summary>
        /// Sums the footer from the input cells of every real row with the same formulas as the row
        /// calculation, adding each line's 2-decimal rounded amounts, so the footer matches the
        /// Line Total and VAT Amount cells.
        /// </summary>
        private void UpdateTotals()
        {
            decimal subtotal = 0M;
            decimal vatTotal = 0M;
            decimal total = 0M;

            foreach (DataGridViewRow row in grid.Rows)
            {
                // Rows with a blank SKU or zero quantity still count here, even though SaveGrv
                // leaves them out.
                if (row.IsNewRow)
                {
                    continue;
                }

                decimal qty = ParseDecimal(row.Cells["Qty"].Value);
                bool taxable = ParseBool(row.Cells["Taxable"].Value);
                decimal vatRate = ParseDecimal(row.Cells["VATRate"].Value);
                decimal normalizedRate = taxable ? (vatRate / 100M) : 0M;
                decimal input = ParseDecimal(row.Cells["CostInput"].Value);
                string incEx = GetCellText(row, "IncEx");
                if (string.IsNullOrWhiteSpace(incEx))
                {
                    incEx = GetHeaderIncEx();
                }

                decimal costExVat;
                decimal costIncVat;
                decimal vatAmount;
                if (!taxable)
                {
                    costExVat = input;
                    costIncVat = input;
                    vatAmount = 0M;
                }
                else if (string.Equals(incEx, "Ex", StringComparison.OrdinalIgnoreCase))
                {
                    costExVat = input;
                    costIncVat = Math.Round(input * (1M + normalizedRate), 4);
                    vatAmount = Math.Round(costIncVat - costExVat, 4);
                }
                else
                {
                    costIncVat = input;
                    costExVat = normalizedRate <= 0M ? input : Math.Round(input / (1M + normalizedRate), 4);
                    vatAmount = Math.Round(costIncVat - costExVat, 4);
                }

                // The ex-VAT line total is shown only in this subtotal; no grid column displays
                // it.
                subtotal += Math.Round(qty * costExVat, 2);
                vatTotal += Math.Round(qty * vatAmount, 2);
                total += Math.Round(qty * costIncVat, 2);
            }

            lblSubtotal.Text = string.Format("Subtotal Ex VAT: {0:0.00}", subtotal);
            lblVatAmt.Text = string.Format("VAT: {0:0.00}", vatTotal);
            lblTotal.Text = string.Format("Total Inc VAT: {0:0.00}", total);
        }

        /// <summary>
        /// Validates the header and rows, builds one GrvItem per usable row, and makes a single
        /// InsertGrv call; any validation message returns before the database is touched, so
        /// nothing is saved in part.
        /// </summary>
        private void SaveGrv()
        {
            SupplierItem supplier = cboSupplier.SelectedItem as SupplierItem;
            if (supplier == null)
            {
                MessageBox.Show("Supplier is required.", "GRV");
                return;
            }

            string invoice = (txtInvoice.Text ?? string.Empty).Trim();
            string deliveryNote = (txtDelivery.Text ?? string.Empty).Trim();
            // Converts the header percentage to a fraction for storage, for example "15" becomes
            // 0.15.
            decimal defaultVatRate = ParsePercentToRate(txtDefaultVatRate.Text);
            bool defaultPricesInclude = string.Equals(cboPricesIncludeVat.SelectedItem?.ToString(), "Inclusive", StringComparison.OrdinalIgnoreCase);
            bool updateCost = chkUpdateCost.Checked;

            List<GrvItem> items = new List<GrvItem>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }

                string sku = GetCellText(row, "SKU");
                if (string.IsNullOrWhiteSpace(sku))
                {
                    continue;
                }

                decimal qty = ParseDecimal(row.Cells["Qty"].Value);
                decimal input = ParseDecimal(row.Cells["CostInput"].Value);
                bool taxable = ParseBool(row.Cells["Taxable"].Value);
                decimal vatPercent = ParseDecimal(row.Cells["VATRate"].Value);
                // Item VatRate is stored as a fraction, 15% as 0.15, while the grid shows
                // percentages.
                decimal vatRate = taxable ? (vatPercent / 100M) : 0M;
                // Unlike the grid calculation, a blank Inc/Ex cell here does not fall back to the
                // header; the check below treats it as inclusive.
                string incEx = GetCellText(row, "IncEx");
                // Zero quantity, including text ParseDecimal cannot read, drops the row without a
                // message.
                if (qty == 0M)
                {
                    continue;
                }

                if (!chkAllowNegative.Checked && qty < 0M)
                {
                    MessageBox.Show("Negative qty not allowed", "GRV");
                    return;
                }

                // Blocks zero or negative cost on any kept row, including rows with a negative
                // quantity.
                if (input <= 0M)
                {
                    MessageBox.Show("Cost entered must be greater than 0", "GRV");
                    return;
                }

                decimal costExVat;
                decimal costIncVat;
                decimal vatAmount;
                bool priceIncludesVat = !string.Equals(incEx, "Ex", StringComparison.OrdinalIgnoreCase);
                if (!taxable)
                {
                    vatRate = 0M;
                    costExVat = input;
                    costIncVat = input;
                    vatAmount = 0M;
                    // Non-taxable lines are always saved as price-includes-VAT with a zero rate,
                    // whatever their Inc/Ex cell holds.
                    priceIncludesVat = true;
                }
                else if (!priceIncludesVat)
                {
                    costExVat = input;
                    costIncVat = Math.Round(input * (1M + vatRate), 4);
                    vatAmount = Math.Round(costIncVat - costExVat, 4);
                }
                else
                {
                    costIncVat = input;
                    costExVat = vatRate <= 0M ? input : Math.Round(input / (1M + vatRate), 4);
                    vatAmount = Math.Round(costIncVat - costExVat, 4);
                }

                items.Add(new GrvItem
                {
                    Sku = sku,
                    Description = GetCellText(row, "Name"),
                    Qty = qty,
                    Taxable = taxable,
                    VatRate = vatRate,
                    PriceIncludesVat = priceIncludesVat,
                    CostInput = input,
                    CostExVat = costExVat,
                    CostIncVat = costIncVat,
                    LineTotalExVat = Math.Round(qty * costExVat, 2),
                    LineVatAmount = Math.Round(qty * vatAmount, 2),
                    LineTotalIncVat = Math.Round(qty * costIncVat, 2),
                    Cost = input
                });
            }

            if (items.Count == 0)
            {
                MessageBox.Show("Add at least one item", "GRV");
                return;
            }

            try
            {
                // The slip is built from the local items and the returned voucher number, so the
                // printed lines match what was sent rather than being read back from the database.
                using (var connection = DbHelper.Open())
                {
                    var result = DbHelper.InsertGrv(
                        connection,
                        supplier.Id,
                        supplier.Name,
                        invoice,
                        deliveryNote,
                        defaultVatRate,
                        defaultPricesInclude,
                        updateCost,
                        items);

                    _lastPrintText = BuildGrvPrint(result.GrvNo, supplier.Name, invoice, deliveryNote, items);
                    MessageBox.Show("GRV saved. No: " + result.GrvNo, "GRV");
                    // The print prompt is modal and comes before the grid is cleared; a failed
                    // save jumps to the catch with the grid and header left intact for another
                    // try.
                    PromptPrint();
                    // Header fields such as invoice and delivery note are kept for the next
                    // voucher; Rows.Clear also raises RowsRemoved, so the footer is already reset
                    // before the explicit call.
                    grid.Rows.Clear();
                    UpdateTotals();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed. " + ex.Message, "GRV");
            }
        }

        /// <summary>
        /// Reads a cell or text value as a decimal using the current culture first and the
        /// invariant culture second, so either the local or the dot-decimal form is accepted; null,
        /// blank or unreadable text gives 0.
        /// </summary>
        private decimal ParseDecimal(object value)
        {
            if (value == null)
            {
                return 0M;
            }

            string text = value.ToString().Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0M;
            }

            decimal parsed;
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out parsed))
            {
                return parsed;
            }

            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }

            return 0M;
        }

        /// <summary>
        /// Checkbox cells hold real bools; text is true only for "1", "true" or "yes" in any case,
        /// and anything else, including DBNull, is false.
        /// </summary>
        private bool ParseBool(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            if (value is bool)
            {
                return (bool)value;
            }

            string text = value.ToString().Trim().ToLowerInvariant();
            return text == "1" || text == "true" || text == "yes";
        }

        /// <summary>
        /// "15" gives 0.15; blank or unreadable text gives 0.
        /// </summary>
        private decimal ParsePercentToRate(string input)
        {
            return ParseDecimal(input) / 100M;
        }

        /// <summary>
        /// Returns trimmed text, or "" for an empty cell, so callers can compare without null
        /// checks.
        /// </summary>
        private string GetCellText(DataGridViewRow row, string columnName)
        {
            return row.Cells[columnName].Value == null ? "" : row.Cells[columnName].Value.ToString().Trim();
        }

        /// <summary>
        /// Maps the header combo to the grid's codes: only "Exclusive" gives "Ex", and any other
        /// state, including no selection, gives "Inc".
        /// </summary>
        private string GetHeaderIncEx()
        {
            return string.Equals(cboPricesIncludeVat.SelectedItem?.ToString(), "Exclusive", StringComparison.OrdinalIgnoreCase)
                ? "Ex"
                : "Inc";
        }

        /// <summary>
        /// Builds plain-text slip content: a header block, two lines per item showing quantity,
        /// entered cost with its Inc/Ex flag and the inclusive line total, then totals summed from
        /// the items' stored 2-decimal line amounts. The date is the local time when the slip is
        /// built.
        /// </summary>
        private string BuildGrvPrint(string grvNo, string supplier, string invoice, string delivery, List<GrvItem> items)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("PrinoRia Back Office");
            sb.AppendLine("GRV");
            sb.AppendLine("GRV No: " + grvNo);
            sb.AppendLine(string.Format("Date: {0:yyyy-MM-dd HH:mm}", DateTime.Now));
            sb.AppendLine("Supplier: " + supplier);
            sb.AppendLine("Invoice: " + invoice);
            sb.AppendLine("Delivery Note: " + delivery);
            sb.AppendLine(new string('-', 40));

            decimal subtotal = 0M;
            decimal vatTotal = 0M;
            decimal total = 0M;
            foreach (GrvItem item in items)
            {
                subtotal += item.LineTotalExVat;
                vatTotal += item.LineVatAmount;
                total += item.LineTotalIncVat;
                sb.AppendLine(item.Sku + " " + item.Description);
                sb.AppendLine(string.Format("{0:0.##} x {1:0.00} {2}   {3:0.00}", item.Qty, item.CostInput, item.PriceIncludesVat ? "Inc" : "Ex", item.LineTotalIncVat));
            }

            sb.AppendLine(new string('-', 40));
            sb.AppendLine(string.Format("Subtotal Ex VAT: {0:0.00}", subtotal));
            sb.AppendLine(string.Format("VAT: {0:0.00}", vatTotal));
            sb.AppendLine(string.Format("Total Inc VAT: {0:0.00}", total));

            return sb.ToString();
        }

        /// <summary>
        /// Fills the supplier combo with active suppliers only (Active == 1) and selects the first,
        /// which applies its VAT defaults; a database failure is reported and leaves the list empty,
        /// so Save stops at "Supplier is required."
        /// </summary>
        private void LoadSuppliers()
        {
            try
            {
                cboSupplier.Items.Clear();
                using (var connection = DbHelper.Open())
                {
                    List<SupplierItem> suppliers = DbHelper.GetSuppliers(connection);
                    foreach (SupplierItem supplier in suppliers.Where(s => s.Active == 1))
                    {
                        cboSupplier.Items.Add(supplier);
                    }
                }

                if (cboSupplier.Items.Count > 0)
                {
                    cboSupplier.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load suppliers. " + ex.Message, "GRV");
            }
        }

        /// <summary>
        /// Copies the selected supplier's VAT defaults into the header; the rate is held as a
        /// fraction, so 0.15 is shown as "15", and that text change also refreshes the footer
        /// totals.
        /// </summary>
        private void ApplySupplierDefaults()
        {
            SupplierItem supplier = cboSupplier.SelectedItem as SupplierItem;
            if (supplier == null)
            {
                return;
            }

            chkSupplierVatVendor.Checked = supplier.IsVatVendor;
            txtDefaultVatRate.Text = (supplier.DefaultVatRate * 100M).ToString("0.##");
            // SelectedItem matches the combo's existing string items by value, so this picks
            // "Inclusive" or "Exclusive" and does not add a new item.
            cboPricesIncludeVat.SelectedItem = supplier.DefaultPricesIncludeVat ? "Inclusive" : "Exclusive";
        }

        /// <summary>
        /// Prints only when the user confirms the dialog; cancelling keeps the slip text in
        /// _lastPrintText but offers no other way to print it.
        /// </summary>
        private void PromptPrint()
        {
            using (var dialog = new PrintDialog())
            {
                dialog.Document = printDoc;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    printDoc.Print();
                }
            }
        }

        /// <summary>
        /// Draws the whole slip in a monospaced font inside the page margins as one page; because
        /// HasMorePages is false, text taller than the page is cut off.
        /// </summary>
        private void PrintDoc_PrintPage(object sender, PrintPageEventArgs e)
        {
            using (Font font = new Font("Consolas", 9F))
            {
                e.Graphics.DrawString(_lastPrintText ?? string.Empty, font, Brushes.Black, e.MarginBounds);
            }
            e.HasMorePages = false;
        }
    }
}
