/*
 * Lets a user create or edit one PLU record. The constructor builds a scrolling form of grouped
 * fields, fills the group, tax and stock combos from the database, and then loads the existing
 * record when an id was given. Menu explosion links are edited in memory in _links and shown in
 * lvLinks until Save. Save validates the inputs, builds a PluItem from the controls and _links,
 * and writes it. For an existing record it also logs any price level change against the prices
 * captured at load. LoadLookups must run before LoadItem so that stored ids can be matched to
 * combo entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Each instance handles one record. All database work opens its own short-lived connection
    /// through DbHelper, and failures are reported in a message box instead of being thrown to the
    /// caller.
    /// </summary>
    internal class FrmPluEdit : Form
    {
        /// <summary>
        /// Zero means a new record; any other value is the id that LoadItem reads and Save passes
        /// back in the PluItem.
        /// </summary>
        private readonly long _pluId;
        private readonly bool _isNew;
        /// <summary>
        /// Prices as loaded from the database, kept as the baseline that BuildPriceChangeDetails
        /// compares against. They stay zero for a new record, where no audit is written.
        /// </summary>
        private decimal _origPrice1;
        private decimal _origPrice2;
        private decimal _origPrice3;
        private readonly TextBox txtCode = new TextBox();
        private readonly TextBox txtName = new TextBox();
        private readonly TextBox txtBarcode = new TextBox();
        private readonly ComboBox cmbGroup = new ComboBox();
        private readonly ComboBox cmbTax = new ComboBox();
        private readonly TextBox txtPrice1 = new TextBox();
        private readonly TextBox txtPrice2 = new TextBox();
        private readonly TextBox txtPrice3 = new TextBox();
        private readonly ComboBox cmbStockSingle = new ComboBox();
        private readonly CheckBox chkScalable = new CheckBox();
        private readonly ComboBox cmbEmbedded = new ComboBox();
        private readonly CheckBox chkActive = new CheckBox();
        private readonly ComboBox cmbLinkStock = new ComboBox();
        private readonly TextBox txtLinkRatio = new TextBox();
        private readonly Button btnAddLink = new Button();
        private readonly Button btnRemoveLink = new Button();
        private readonly ListView lvLinks = new ListView();
        private readonly Button btnNext = new Button();
        private readonly Button btnSave = new Button();
        private readonly Button btnCancel = new Button();
        /// <summary>
        /// Working copy of the explosion links. AddLink and RemoveLink change it, RefreshLinks
        /// redraws lvLinks from it, and Save copies it into the saved item.
        /// </summary>
        private readonly List<MenuExplosionLink> _links = new List<MenuExplosionLink>();

        /// <summary>
        /// The default of zero opens the dialog in add mode.
        /// </summary>
        public FrmPluEdit(long pluId = 0)
        {
            _pluId = pluId;
            _isNew = pluId == 0;
            Text = pluId == 0 ? "Add PLU" : "Edit PLU";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(900, 760);
            MinimumSize = new Size(720, 600);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // Two rows: the scrolling content takes all remaining height and the footer sizes to
            // its buttons, so Save and Cancel stay visible however small the window gets.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // AutoScroll lets the auto-sized formLayout grow taller than the window; the panel
            // then scrolls instead of clipping the lower groups.
            var content = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(16)
            };

            var formLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 5,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 5; i++) formLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 12)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lblTitle = new Label
            {
                Text = pluId == 0 ? "Add PLU" : "Edit PLU",
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 3)
            };
            var lblSubtitle = new Label
            {
                Text = "Maintain pricing, tax, stock links and optional menu explosion items.",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = Color.DimGray,
                Margin = new Padding(0)
            };
            header.Controls.Add(lblTitle, 0, 0);
            header.Controls.Add(lblSubtitle, 0, 1);

            // Shared styling for inputs. Filling their cell makes them stretch with the percent
            // columns when the form is resized.
            Action<Control> fullWidth = c =>
            {
                c.Dock = DockStyle.Fill;
                c.Margin = new Padding(0, 3, 0, 8);
                c.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            };

            fullWidth(txtCode);
            fullWidth(txtName);
            fullWidth(txtBarcode);
            fullWidth(cmbGroup);
            fullWidth(cmbTax);
            fullWidth(txtPrice1);
            fullWidth(txtPrice2);
            fullWidth(txtPrice3);
            fullWidth(cmbStockSingle);
            fullWidth(cmbEmbedded);
            fullWidth(cmbLinkStock);
            fullWidth(txtLinkRatio);
            txtCode.CharacterCasing = CharacterCasing.Upper;
            txtBarcode.CharacterCasing = CharacterCasing.Upper;
            txtPrice1.TextAlign = HorizontalAlignment.Right;
            txtPrice2.TextAlign = HorizontalAlignment.Right;
            txtPrice3.TextAlign = HorizontalAlignment.Right;
            txtLinkRatio.TextAlign = HorizontalAlignment.Right;
            // Default ratio, so a link can be added without typing one.
            txtLinkRatio.Text = "1";
            // DropDownList stops free text, so SelectedItem is always one of the loaded objects or
            // null. The casts in Save and AddLink rely on this.
            cmbGroup.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTax.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbStockSingle.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbEmbedded.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbLinkStock.DropDownStyle = ComboBoxStyle.DropDownList;

            btnNext.Text = "Next";
            btnNext.Dock = DockStyle.Fill;
            btnNext.Margin = new Padding(8, 3, 0, 8);
            btnNext.Height = 34;
            btnNext.Click += (s, e) => FillNextCode();

            var basicFields = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 5,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            basicFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155F));
            basicFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            basicFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            for (int i = 0; i < 5; i++) basicFields.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Places a label in column 0 and the input in column 1. With no trailing control the
            // input spans into the 90-pixel column 2, so only rows that carry a button get a
            // narrower input.
            Action<int, string, Control, Control> addBasic = (row, labelText, input, trailing) =>
            {
                var label = new Label
                {
                    Text = labelText,
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(0, 3, 12, 8)
                };
                basicFields.Controls.Add(label, 0, row);
                basicFields.Controls.Add(input, 1, row);
                if (trailing != null)
                    basicFields.Controls.Add(trailing, 2, row);
                else
                    basicFields.SetColumnSpan(input, 2);
            };

            // Only the code row carries a trailing control, the Next button that fills in a code.
            addBasic(0, "PLU Code", txtCode, btnNext);
            addBasic(1, "PLU Name", txtName, null);
            addBasic(2, "Barcode", txtBarcode, null);
            addBasic(3, "Group", cmbGroup, null);
            addBasic(4, "Tax Rate", cmbTax, null);

            var basicGroup = new GroupBox
            {
                Text = "PLU Details",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 12)
            };
            basicGroup.Controls.Add(basicFields);

            var priceLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 2,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            priceLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            priceLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            priceLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.334F));
            priceLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            priceLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Labels go in row 0 and inputs in row 1 of the same column. The right margin is
            // dropped on the last column so the three inputs end flush with the group edge.
            var priceLabels = new[] { "Level 1", "Level 2", "Level 3" };
            var priceInputs = new[] { txtPrice1, txtPrice2, txtPrice3 };
            for (int i = 0; i < 3; i++)
            {
                var lbl = new Label
                {
                    Text = priceLabels[i],
                    AutoSize = true,
                    Dock = DockStyle.Top,
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                    Margin = new Padding(0, 0, i == 2 ? 0 : 10, 0)
                };
                priceLayout.Controls.Add(lbl, i, 0);
                priceInputs[i].Margin = new Padding(0, 4, i == 2 ? 0 : 10, 0);
                priceLayout.Controls.Add(priceInputs[i], i, 1);
            }

            var priceGroup = new GroupBox
            {
                Text = "Prices (3 Levels)",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 12)
            };
            priceGroup.Controls.Add(priceLayout);

            var stockLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 4,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            stockLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            stockLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 4; i++) stockLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            chkScalable.Text = "Scalable (weight item)";
            chkScalable.AutoSize = true;
            chkScalable.Margin = new Padding(0, 6, 0, 8);

            chkActive.Text = "Active";
            chkActive.AutoSize = true;
            chkActive.Checked = true;
            chkActive.Margin = new Padding(0, 6, 0, 8);

            Action<int, string, Control> addStock = (row, labelText, input) =>
            {
                stockLayout.Controls.Add(new Label
                {
                    Text = labelText,
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(0, 3, 12, 8)
                }, 0, row);
                stockLayout.Controls.Add(input, 1, row);
            };

            // Row order here sets the order on screen; each label sits in the fixed 180-pixel
            // column.
            addStock(0, "Stock Item (single)", cmbStockSingle);
            addStock(1, "Scalable", chkScalable);
            addStock(2, "Embedded Type", cmbEmbedded);
            addStock(3, "Status", chkActive);

            var stockGroup = new GroupBox
            {
                Text = "Stock and Barcode Behaviour",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 12)
            };
            stockGroup.Controls.Add(stockLayout);

            var linkGroup = new GroupBox
            {
                Text = "Menu Explosion (Optional)",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };

            var linkLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            linkLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            linkLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The list row has a fixed 180-pixel height, so the list scrolls internally instead of
            // stretching the auto-sized group.
            linkLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 180F));
            linkLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var linkInputs = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 5,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 10)
            };
            linkInputs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            linkInputs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            linkInputs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60F));
            linkInputs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            linkInputs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            linkInputs.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            linkInputs.Controls.Add(new Label { Text = "Stock Item", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 3, 10, 8) }, 0, 0);
            cmbLinkStock.Margin = new Padding(0, 3, 10, 8);
            linkInputs.Controls.Add(cmbLinkStock, 1, 0);
            linkInputs.Controls.Add(new Label { Text = "Ratio", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 3, 10, 8) }, 2, 0);
            txtLinkRatio.Margin = new Padding(0, 3, 10, 8);
            linkInputs.Controls.Add(txtLinkRatio, 3, 0);
            btnAddLink.Text = "Add";
            btnAddLink.Dock = DockStyle.Fill;
            btnAddLink.Margin = new Padding(0, 3, 0, 8);
            btnAddLink.Click += (s, e) => AddLink();
            linkInputs.Controls.Add(btnAddLink, 4, 0);

            lvLinks.Dock = DockStyle.Fill;
            lvLinks.Margin = new Padding(0);
            lvLinks.View = View.Details;
            lvLinks.FullRowSelect = true;
            lvLinks.GridLines = true;
            lvLinks.HideSelection = false;
            lvLinks.MultiSelect = false;
            lvLinks.Columns.Add("SKU", 150);
            lvLinks.Columns.Add("Name", 420);
            lvLinks.Columns.Add("Ratio", 110, HorizontalAlignment.Right);
            // Remove is clickable only while a row is selected. MultiSelect is off, so at most one
            // link is removed per click.
            lvLinks.SelectedIndexChanged += (s, e) => btnRemoveLink.Enabled = lvLinks.SelectedItems.Count > 0;

            // Gives the Name column whatever width SKU and Ratio leave. Example: a list 700 pixels
            // wide with a 17-pixel scroll bar leaves 700 - 17 - 4 = 679, so Name gets 679 - 150 -
            // 110 = 419. At 400 pixels the result would be 119, so the 220 floor applies and the
            // columns run wider than the view.
            Action resizeLinkColumns = () =>
            {
                // Guards against running before the three columns exist.
                if (lvLinks.Columns.Count < 3)
                    return;

                int available = lvLinks.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // A zero or negative width occurs before the list has been laid out; skipping then
                // keeps the widths given when the columns were added.
                if (available <= 0)
                    return;

                int skuWidth = 150;
                int ratioWidth = 110;
                int nameWidth = Math.Max(220, available - skuWidth - ratioWidth);

                lvLinks.Columns[0].Width = skuWidth;
                lvLinks.Columns[1].Width = nameWidth;
                lvLinks.Columns[2].Width = ratioWidth;
            };
            lvLinks.Resize += (s, e) => resizeLinkColumns();

            btnRemoveLink.Text = "Remove Selected";
            btnRemoveLink.Size = new Size(135, 36);
            btnRemoveLink.Margin = new Padding(0, 10, 0, 0);
            btnRemoveLink.Enabled = false;
            btnRemoveLink.Click += (s, e) => RemoveLink();

            var linksButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0)
            };
            linksButtons.Controls.Add(btnRemoveLink);

            linkLayout.Controls.Add(linkInputs, 0, 0);
            linkLayout.Controls.Add(lvLinks, 0, 1);
            linkLayout.Controls.Add(linksButtons, 0, 2);
            linkGroup.Controls.Add(linkLayout);

            formLayout.Controls.Add(header, 0, 0);
            formLayout.Controls.Add(basicGroup, 0, 1);
            formLayout.Controls.Add(priceGroup, 0, 2);
            formLayout.Controls.Add(stockGroup, 0, 3);
            formLayout.Controls.Add(linkGroup, 0, 4);
            content.Controls.Add(formLayout);

            btnSave.Text = "Save";
            btnSave.Size = new Size(115, 42);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            btnSave.Click += (s, e) => Save();
            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(115, 42);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            // The button's DialogResult makes the form report Cancel even though the click handler
            // also closes it directly.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += (s, e) => Close();

            // RightToLeft flow puts the first added control at the far right, so Cancel ends up
            // rightmost with Save to its left.
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(16, 10, 16, 14),
                Margin = new Padding(0)
            };
            footer.Controls.Add(btnCancel);
            footer.Controls.Add(btnSave);

            root.Controls.Add(content, 0, 0);
            root.Controls.Add(footer, 0, 1);
            Controls.Add(root);
            // Enter triggers Save and Esc triggers Cancel from anywhere on the form.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
            // Lookups come first because LoadItem selects group, tax and stock entries by id and
            // can only find them once the combos are filled.
            LoadLookups();
            LoadItem();
            // Applies the column split once now instead of waiting for the first Resize event.
            resizeLinkColumns();
            // Focus is deferred to Shown because controls cannot take focus before the form is
            // visible. A new record starts on the code; an edit starts on the name, since the code
            // box is disabled then.
            Shown += (s, e) =>
            {
                if (_isNew)
                {
                    txtCode.Focus();
                    txtCode.SelectAll();
                }
                else
                {
                    txtName.Focus();
                    txtName.SelectAll();
                }
            };
        }

        /// <summary>
        /// Adds an auto-sized label at fixed coordinates in parent, using absolute positioning
        /// instead of the table layouts above.
        /// </summary>
        private void AddLabel(Control parent, string text, int x, int y)
        {
            var lbl = new Label { Text = text, AutoSize = true };
            lbl.Location = new Point(x, y);
            parent.Controls.Add(lbl);
        }

        /// <summary>
        /// Fills each combo with a placeholder at index 0 (Id 0) followed by database rows.
        /// Everywhere else an Id of zero or below is read as no selection.
        /// </summary>
        private void LoadLookups()
        {
            cmbGroup.Items.Clear();
            cmbTax.Items.Clear();
            cmbStockSingle.Items.Clear();
            cmbLinkStock.Items.Clear();
            cmbGroup.DisplayMember = "DisplayName";
            cmbTax.DisplayMember = "DisplayName";
            cmbStockSingle.DisplayMember = "DisplayName";
            cmbLinkStock.DisplayMember = "DisplayName";
            // The embedded type list is fixed and filled before the try, so it keeps its three
            // choices even when the database cannot be reached.
            cmbEmbedded.Items.Clear();
            cmbEmbedded.Items.Add("none");
            cmbEmbedded.Items.Add("price");
            cmbEmbedded.Items.Add("weight");
            cmbEmbedded.SelectedIndex = 0;

            try
            {
                // If opening the connection or a query throws, the combos hold only what was added
                // so far. A combo left empty has a null SelectedItem, which Save stores as no
                // group, tax or stock.
                using (var conn = DbHelper.Open())
                {
                    cmbGroup.Items.Add(new LookupItem { Id = 0, Name = "(None)" });
                    foreach (var g in DbHelper.GetPluGroups(conn))
                        cmbGroup.Items.Add(g);
                    cmbGroup.SelectedIndex = 0;

                    cmbTax.Items.Add(new TaxRateItem { Id = 0, Name = "(None)", Rate = 0m });
                    foreach (var t in DbHelper.GetTaxRates(conn))
                        cmbTax.Items.Add(t);
                    cmbTax.SelectedIndex = 0;

                    cmbStockSingle.Items.Add(new StockItem { Id = 0, Name = "(None)" });
                    // This placeholder reads "(Select)" because AddLink rejects Id 0 with a prompt
                    // instead of treating it as none.
                    cmbLinkStock.Items.Add(new StockItem { Id = 0, Name = "(Select)" });
                    // The same stock objects feed both combos, so the single stock choice and the
                    // link choice come from one list.
                    foreach (var s in DbHelper.GetStockItemsLookup(conn))
                    {
                        cmbStockSingle.Items.Add(s);
                        cmbLinkStock.Items.Add(s);
                    }
                    cmbStockSingle.SelectedIndex = 0;
                    cmbLinkStock.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "PLU");
            }
        }

        private void LoadItem()
        {
            // Nothing to load in add mode; the form keeps its defaults.
            if (_pluId == 0) return;
            try
            {
                using (var conn = DbHelper.Open())
                {
                    var item = DbHelper.GetPluById(conn, _pluId);
                    // With no matching row the form keeps its defaults and the original prices
                    // stay zero.
                    if (item == null) return;
                    txtCode.Text = item.Code;
                    // The code is locked once a record exists, so Save sends it back unchanged.
                    txtCode.Enabled = false;
                    txtName.Text = item.Name;
                    txtBarcode.Text = item.Barcode;
                    // Formatted in the current culture, the same culture ParseDecimal reads with,
                    // so an unedited two-decimal price parses back to the value it had.
                    txtPrice1.Text = item.Price1.ToString("0.00");
                    txtPrice2.Text = item.Price2.ToString("0.00");
                    txtPrice3.Text = item.Price3.ToString("0.00");
                    _origPrice1 = item.Price1;
                    _origPrice2 = item.Price2;
                    _origPrice3 = item.Price3;
                    chkScalable.Checked = item.Scalable;
                    chkActive.Checked = item.Active;
                    // An empty stored type leaves the default "none" selected.
                    if (!string.IsNullOrWhiteSpace(item.EmbeddedType))
                        cmbEmbedded.SelectedItem = item.EmbeddedType;

                    SelectLookupById(cmbGroup, item.GroupId);
                    SelectLookupById(cmbTax, item.TaxRateId);
                    SelectStockById(cmbStockSingle, item.StockItemId);

                    // Replaces the working list with the stored links; a null list leaves it
                    // empty.
                    _links.Clear();
                    if (item.MenuExplosion != null)
                        _links.AddRange(item.MenuExplosion);
                    RefreshLinks();
                }
            }
            catch (Exception ex)
            {
                btnSave.Enabled = false;
                MessageBox.Show("Load failed. " + ex.Message, "PLU");
            }
        }

        /// <summary>
        /// Selects the entry whose Id equals id, accepting either LookupItem or TaxRateItem entries
        /// so one method serves both the group and the tax combo. A missing, zero or negative id,
        /// or one not in the list, leaves the placeholder selected.
        /// </summary>
        private void SelectLookupById(ComboBox combo, long? id)
        {
            if (!id.HasValue || id.Value <= 0) return;
            foreach (var item in combo.Items)
            {
                var li = item as LookupItem;
                if (li != null && li.Id == id.Value)
                {
                    combo.SelectedItem = item;
                    return;
                }
                var tr = item as TaxRateItem;
                if (tr != null && tr.Id == id.Value)
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Same rule for stock combos, matching StockItem entries only.
        /// </summary>
        private void SelectStockById(ComboBox combo, long? id)
        {
            if (!id.HasValue || id.Value <= 0) return;
            foreach (var item in combo.Items)
            {
                var si = item as StockItem;
                if (si != null && si.Id == id.Value)
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Overwrites the code box with whatever DbHelper.GetNextPluCode returns, replacing
        /// anything the user typed.
        /// </summary>
        private void FillNextCode()
        {
            try
            {
                using (var conn = DbHelper.Open())
                {
                    txtCode.Text = DbHelper.GetNextPluCode(conn);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Next code failed. " + ex.Message, "PLU");
            }
        }

        /// <summary>
        /// Adds the selected stock item with the typed ratio, or updates the ratio if that item is
        /// already linked. Each stock item therefore appears at most once.
        /// </summary>
        private void AddLink()
        {
            var stock = cmbLinkStock.SelectedItem as StockItem;
            if (stock == null || stock.Id <= 0)
            {
                MessageBox.Show("Select a stock item.", "Menu Explosion");
                return;
            }
            // Blank, unparsable, zero or negative text becomes 1. Example: "abc" parses to -1 and
            // is stored as 1, while "0.25" stays 0.25.
            decimal ratio = ParseDecimal(txtLinkRatio.Text);
            if (ratio <= 0) ratio = 1;

            // Matching is by StockItemId, so a second Add of the same item only changes its ratio;
            // the SKU and name keep their first values.
            foreach (var link in _links)
            {
                if (link.StockItemId == stock.Id)
                {
                    link.Ratio = ratio;
                    RefreshLinks();
                    return;
                }
            }

            // SKU and name are copied from the stock lookup so the list can show them without
            // another query.
            _links.Add(new MenuExplosionLink
            {
                StockItemId = stock.Id,
                Sku = stock.Sku,
                Name = stock.Name,
                Ratio = ratio
            });
            RefreshLinks();
        }

        private void RemoveLink()
        {
            if (lvLinks.SelectedItems.Count == 0) return;
            // The row's Tag holds the link object that RefreshLinks attached, so the removal
            // targets that exact entry in _links.
            var link = lvLinks.SelectedItems[0].Tag as MenuExplosionLink;
            if (link == null) return;
            _links.Remove(link);
            RefreshLinks();
        }

        /// <summary>
        /// Rebuilds every row from _links. It is called after each change so the list always
        /// matches the working copy.
        /// </summary>
        private void RefreshLinks()
        {
            lvLinks.Items.Clear();
            foreach (var link in _links)
            {
                var item = new ListViewItem(link.Sku);
                item.SubItems.Add(link.Name);
                // Shows up to six decimals with trailing zeros dropped: 1.500000 shows as 1.5 and
                // 2 as 2.
                item.SubItems.Add(link.Ratio.ToString("0.######"));
                item.Tag = link;
                lvLinks.Items.Add(item);
            }
        }

        /// <summary>
        /// Validation stops at the first failure with a message and leaves the dialog open. Only a
        /// write that completes without an exception sets DialogResult to OK and closes the form.
        /// </summary>
        private void Save()
        {
            // Values are trimmed before both validation and saving, so a name made only of spaces
            // is rejected.
            string code = (txtCode.Text ?? string.Empty).Trim();
            string name = (txtName.Text ?? string.Empty).Trim();
            string barcode = (txtBarcode.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show("PLU Code is required", "PLU");
                return;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("PLU Name is required", "PLU");
                return;
            }

            // Blank price text counts as 0 and unreadable text parses as -1, so negative numbers
            // and unreadable text are rejected: both "-1" and "abc" fail the check.
            decimal price1 = ParseDecimal(txtPrice1.Text);
            decimal price2 = ParseDecimal(txtPrice2.Text);
            decimal price3 = ParseDecimal(txtPrice3.Text);
            if (price1 < 0 || price2 < 0 || price3 < 0)
            {
                MessageBox.Show("Prices must be 0 or more", "PLU");
                return;
            }

            // Placeholders and null selections both fail the Id checks below and become null ids.
            var group = cmbGroup.SelectedItem as LookupItem;
            var tax = cmbTax.SelectedItem as TaxRateItem;
            var stock = cmbStockSingle.SelectedItem as StockItem;

            // A blank barcode becomes null, and a missing embedded type falls back to "none". The
            // links are copied into a new list, so the saved item's list is separate from _links.
            var item = new PluItem
            {
                Id = _pluId,
                Code = code,
                Name = name,
                Barcode = string.IsNullOrWhiteSpace(barcode) ? null : barcode,
                Price1 = price1,
                Price2 = price2,
                Price3 = price3,
                GroupId = group != null && group.Id > 0 ? (long?)group.Id : null,
                TaxRateId = tax != null && tax.Id > 0 ? (long?)tax.Id : null,
                Scalable = chkScalable.Checked,
                EmbeddedType = (cmbEmbedded.SelectedItem as string) ?? "none",
                Active = chkActive.Checked,
                MenuExplosion = new List<MenuExplosionLink>(_links)
            };
            // A PLU stores either explosion links or a single stock item, never both. Any link
            // clears the single stock id, whatever the combo shows.
            if (item.MenuExplosion.Count > 0)
                item.StockItemId = null;
            else
                item.StockItemId = stock != null && stock.Id > 0 ? (long?)stock.Id : null;

            try
            {
                using (var conn = DbHelper.Open())
                {
                    DbHelper.SavePlu(conn, item);
                    // Price audits apply only to existing records; a new record has no loaded
                    // baseline to compare against.
                    if (!_isNew)
                    {
                        var detail = BuildPriceChangeDetails(item);
                        // A null detail means no level changed, so an edit of only the name or
                        // flags writes no audit row.
                        if (!string.IsNullOrWhiteSpace(detail))
                            DbHelper.LogAudit(conn, "price_change", detail);
                    }
                }
                // Reached only when SavePlu and any audit logging return without throwing; an
                // exception from either keeps the dialog open.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed. " + ex.Message, "PLU");
            }
        }

        /// <summary>
        /// Reads a number in the current culture with NumberStyles.Number, which accepts a sign,
        /// group separators and a decimal point but no currency symbol. Blank or unparsable input
        /// yields 0; unparsable input yields -1, so callers that reject negatives reject it too.
        /// Example in an en-US culture: "1,234.50" gives 1234.50.
        /// </summary>
        private decimal ParseDecimal(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return 0m;
            decimal value;
            if (!decimal.TryParse(input, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
                return -1m;
            return value;
        }

        /// <summary>
        /// Lists each level whose saved price differs from the loaded one. Example: loaded
        /// 2.50/3.00/3.50 and saved 2.75/3.00/3.50 for code A100 named Tea gives "plu=A100;
        /// name=Tea; L1 2.50-&gt;2.75". Returns null when no level changed.
        /// </summary>
        private string BuildPriceChangeDetails(PluItem item)
        {
            var changes = new List<string>();
            if (item.Price1 != _origPrice1)
                changes.Add("L1 " + Fmt(_origPrice1) + "->" + Fmt(item.Price1));
            if (item.Price2 != _origPrice2)
                changes.Add("L2 " + Fmt(_origPrice2) + "->" + Fmt(item.Price2));
            if (item.Price3 != _origPrice3)
                changes.Add("L3 " + Fmt(_origPrice3) + "->" + Fmt(item.Price3));
            if (changes.Count == 0)
                return null;
            return "plu=" + item.Code + "; name=" + item.Name + "; " + string.Join("; ", changes.ToArray());
        }

        /// <summary>
        /// Uses one two-decimal format for old and new values, so audit entries read alike.
        /// </summary>
        private string Fmt(decimal value)
        {
            return value.ToString("0.00");
        }
    }
}
