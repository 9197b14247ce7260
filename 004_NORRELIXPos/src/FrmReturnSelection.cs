/*
 * Shows each line of an earlier sale in a grid and collects the quantity the cashier wants to
 * return for each line. The constructor builds the layout and then adds one row per sale line.
 * Each row's Tag keeps the source line object, so the grid text is only for display. Rows with
 * nothing left to return are greyed and locked. On Load Return every entered quantity is parsed
 * and checked; the first bad entry stops the pass with a warning, and only a fully valid pass ends
 * with DialogResult OK and a filled SelectedLines.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using NORRELIX;


namespace NORRELIX.Pos
{
    internal sealed class FrmReturnSelection : Form
    {
        private readonly ReturnSourceSale _sourceSale;
        private readonly DataGridView _grid = new DataGridView();
        private readonly Button _btnLoad = new Button();
        private readonly Button _btnCancel = new Button();

        /// <summary>
        /// Rebuilt on every Load click, so its contents count only once the dialog has closed with
        /// OK.
        /// </summary>
        public List<ReturnSourceSaleLine> SelectedLines { get; } = new List<ReturnSourceSaleLine>();

        public FrmReturnSelection(ReturnSourceSale sourceSale)
        {
            // Checked before BuildUi because the header text reads fields of the sale.
            _sourceSale = sourceSale ?? throw new ArgumentNullException("sourceSale");
            BuildUi();
            // Must run after BuildUi, since adding rows needs the six columns to exist.
            LoadRows();
        }

        private void BuildUi()
        {
            Text = "Select Return Items";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(860, 460);
            ClientSize = new Size(980, 560);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(16),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var header = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 12),
                Text = BuildHeaderText()
            };

            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.BackgroundColor = Color.White;
            _grid.MultiSelect = false;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "Description", FillWeight = 280F, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "SoldQty", HeaderText = "Sold", FillWeight = 65F, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ReturnedQty", HeaderText = "Returned", FillWeight = 80F, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "RemainingQty", HeaderText = "Remaining", FillWeight = 80F, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "UnitPrice", HeaderText = "Refund Unit", FillWeight = 90F, ReadOnly = true });
            // The only editable column; the order of the columns must match the order of the
            // values passed to Rows.Add in LoadRows.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ReturnQty", HeaderText = "Return Qty", FillWeight = 90F, ReadOnly = false });

            _btnLoad.Text = "Load Return";
            _btnLoad.AutoSize = true;
            _btnLoad.Click += BtnLoad_Click;
            _btnCancel.Text = "Cancel";
            _btnCancel.AutoSize = true;
            // A modal dialog closes with Cancel through this setting alone, without a click
            // handler.
            _btnCancel.DialogResult = DialogResult.Cancel;

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 12, 0, 0)
            };
            // With right-to-left flow the first control added sits at the far right, so Cancel
            // ends up right of Load Return.
            buttons.Controls.Add(_btnCancel);
            buttons.Controls.Add(_btnLoad);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(_grid, 0, 1);
            root.Controls.Add(buttons, 0, 2);
            Controls.Add(root);

            // Enter triggers the validating Load handler and Esc cancels.
            AcceptButton = _btnLoad;
            CancelButton = _btnCancel;
        }

        private string BuildHeaderText()
        {
            var order = string.IsNullOrWhiteSpace(_sourceSale.SimpleOrderNo) ? "No order number" : _sourceSale.SimpleOrderNo;
            return string.Format("Original Sale: {0}    Receipt: {1}    Cashier: {2}    Date: {3:yyyy-MM-dd HH:mm}", order, _sourceSale.ReceiptNo, _sourceSale.CashierName, _sourceSale.CreatedAt);
        }

        private void LoadRows()
        {
            _grid.Rows.Clear();
            foreach (var line in _sourceSale.Lines)
            {
                // Rows.Add returns the new row's index; "0.####" shows up to four decimals with
                // trailing zeros dropped, so 2.5000 shows as "2.5" and 3 as "3".
                var index = _grid.Rows.Add(new object[]
                {
                    line.Description,
                    line.SoldQty.ToString("0.####"),
                    line.AlreadyReturnedQty.ToString("0.####"),
                    line.RemainingQty.ToString("0.####"),
                    line.UnitPrice.ToString("0.00"),
                    string.Empty
                });
                // The validation reads the exact decimals from this object instead of parsing the
                // formatted text back.
                _grid.Rows[index].Tag = line;
                // Rows with zero or negative remaining stay visible for reference but cannot take
                // a quantity.
                if (line.RemainingQty <= 0m)
                {
                    _grid.Rows[index].DefaultCellStyle.ForeColor = Color.DimGray;
                    _grid.Rows[index].Cells["ReturnQty"].ReadOnly = true;
                }
            }
        }

        private void BtnLoad_Click(object sender, EventArgs e)
        {
            SelectedLines.Clear();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Repeats the remaining-quantity rule here, so a locked row is skipped even if its
                // cell holds a value.
                if (!(row.Tag is ReturnSourceSaleLine line) || line.RemainingQty <= 0m) continue;
                // A cell that was never edited gives an empty string, and a blank quantity means
                // "not returning this line", not an error.
                var raw = Convert.ToString(row.Cells["ReturnQty"].Value)?.Trim();
                if (string.IsNullOrWhiteSpace(raw)) continue;
                decimal qty;
                // The invariant culture is tried only when parsing with the current culture fails,
                // so the machine's own format takes priority.
                if (!decimal.TryParse(raw, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out qty)
                    && !decimal.TryParse(raw, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out qty))
                {
                    MessageBox.Show("Invalid return quantity for " + line.Description + ".", "Return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Zero and negative entries are rejected rather than skipped, because the cashier
                // typed something for the line.
                if (qty <= 0m)
                {
                    MessageBox.Show("Return quantity must be greater than zero for " + line.Description + ".", "Return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Example: sold 5 and already returned 2 leaves 3, so an entry of 4 is refused and
                // 3 is accepted.
                if (qty > line.RemainingQty)
                {
                    MessageBox.Show("Return quantity exceeds remaining eligible quantity for " + line.Description + ".", "Return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // A new object carrying SelectedQty is built, so the line objects of the source
                // sale keep their values.
                SelectedLines.Add(new ReturnSourceSaleLine
                {
                    SaleItemId = line.SaleItemId,
                    PluId = line.PluId,
                    StockItemId = line.StockItemId,
                    GroupId = line.GroupId,
                    Description = line.Description,
                    SoldQty = line.SoldQty,
                    AlreadyReturnedQty = line.AlreadyReturnedQty,
                    RemainingQty = line.RemainingQty,
                    UnitPrice = line.UnitPrice,
                    TaxRate = line.TaxRate,
                    SelectedQty = qty
                });
            }

            // Reached when every cell was blank; the dialog stays open so the cashier can enter
            // quantities.
            if (SelectedLines.Count == 0)
            {
                MessageBox.Show("Enter at least one return quantity.", "Return", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Setting DialogResult to OK tells the caller of the modal dialog to read
            // SelectedLines.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
