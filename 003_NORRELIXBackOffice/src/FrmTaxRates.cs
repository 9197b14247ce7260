/*
 * Shows the tax rates returned by DbHelper in a three-column list and lets staff add or edit a
 * rate through FrmTaxRateEdit, or seed defaults through FrmTaxRateSeed and
 * DbHelper.SeedDefaultTaxRates. Rates travel as fractions: the stored value is 0.15 for fifteen
 * percent, the list and the edit box show 15, and Save divides the typed value by 100 before
 * writing. Each list row keeps its TaxRateItem in Tag, which is how EditItem hands the record to
 * the dialog. Every dialog that ends with OK triggers LoadItems, which rebuilds the whole list
 * from the database rather than patching rows in place.
 */
using System;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Main list window; each load, seed or save opens its own connection through DbHelper.Open
    /// inside a using block and keeps none between calls.
    /// </summary>
    internal class FrmTaxRates : Form
    {
        /// <summary>
        /// Rows carry their TaxRateItem in Tag; column 1 shows the rate as a percentage and column
        /// 2 shows Yes or No.
        /// </summary>
        readonly ListView lvItems = new ListView();
        readonly Button btnAdd = new Button();
        readonly Button btnEdit = new Button();
        readonly Button btnRefresh = new Button();
        readonly Button btnSeed = new Button();

        /// <summary>
        /// Builds the layout in code: a header, the list in the stretching middle row and a button
        /// strip at the bottom, then loads data before the form is first shown.
        /// </summary>
        public FrmTaxRates()
        {
            Text = "Tax Rates";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(700, 500);
            MinimumSize = new System.Drawing.Size(540, 420);
            Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Only the middle row takes spare height, so the header and button strip keep their
            // natural size while the list grows and shrinks with the window.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 10)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var title = new Label
            {
                Text = "Tax Rates",
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 3)
            };
            var subtitle = new Label
            {
                Text = "Manage tax percentages and seed the standard default rates.",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = System.Drawing.Color.DimGray,
                Margin = new Padding(0)
            };
            header.Controls.Add(title, 0, 0);
            header.Controls.Add(subtitle, 0, 1);

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            lvItems.Columns.Add("Name", 390);
            lvItems.Columns.Add("Rate", 120, HorizontalAlignment.Right);
            lvItems.Columns.Add("Active", 90, HorizontalAlignment.Center);
            // Edit starts disabled and follows the selection, so the button is only clickable with
            // a row selected; EditItem repeats the check itself because it is also reached by
            // double-click.
            lvItems.SelectedIndexChanged += (s, e) => { btnEdit.Enabled = lvItems.SelectedItems.Count > 0; };
            lvItems.DoubleClick += (s, e) => EditItem();
            // Gives the Name column whatever width is left after the fixed Rate (120) and Active
            // (90) columns, minus a vertical scroll bar and 4 pixels, but never less than 260.
            // Example: client width 676 with a 17-pixel scroll bar leaves 655, so Name gets 655 -
            // 210 = 445; at width 400 the result would be 166, so Name is held at 260 and the list
            // scrolls sideways.
            Action resizeColumns = () =>
            {
                // Guards against running before all three columns exist.
                if (lvItems.Columns.Count < 3) return;
                int available = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // A list not yet laid out can report zero or negative width; widths are left
                // unchanged then.
                if (available <= 0) return;
                int rateWidth = 120;
                int activeWidth = 90;
                int nameWidth = Math.Max(260, available - rateWidth - activeWidth);
                lvItems.Columns[0].Width = nameWidth;
                lvItems.Columns[1].Width = rateWidth;
                lvItems.Columns[2].Width = activeWidth;
            };
            lvItems.Resize += (s, e) => resizeColumns();

            btnAdd.Text = "Add";
            btnAdd.Size = new System.Drawing.Size(100, 40);
            btnAdd.Margin = new Padding(8, 0, 0, 0);
            btnAdd.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            btnAdd.Click += (s, e) => AddItem();

            btnEdit.Text = "Edit";
            btnEdit.Size = new System.Drawing.Size(100, 40);
            btnEdit.Margin = new Padding(8, 0, 0, 0);
            btnEdit.Enabled = false;
            btnEdit.Click += (s, e) => EditItem();

            btnSeed.Text = "Seed Defaults";
            btnSeed.Size = new System.Drawing.Size(130, 40);
            btnSeed.Margin = new Padding(8, 0, 0, 0);
            btnSeed.Click += (s, e) => SeedDefaults();

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new System.Drawing.Size(105, 40);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Click += (s, e) => LoadItems();

            // Close both shuts the form on click and, as CancelButton, answers Escape.
            var btnClose = new Button { Text = "Close", Size = new System.Drawing.Size(105, 40), Margin = new Padding(8, 0, 0, 0), DialogResult = DialogResult.Cancel };
            btnClose.Click += (s, e) => Close();

            // RightToLeft flow puts the first control added at the far right, so the buttons read
            // Add, Edit, Seed Defaults, Refresh, Close from left to right; WrapContents lets them
            // move to a second line when the window is narrow.
            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Margin = new Padding(0, 10, 0, 0)
            };
            actions.Controls.Add(btnClose);
            actions.Controls.Add(btnRefresh);
            actions.Controls.Add(btnSeed);
            actions.Controls.Add(btnEdit);
            actions.Controls.Add(btnAdd);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(actions, 0, 2);
            Controls.Add(root);
            // Enter reloads the list from the database.
            AcceptButton = btnRefresh;
            CancelButton = btnClose;

            // Data is loaded in the constructor so the Shown handler below finds a first row to
            // select; the column pass then fits the starting width.
            LoadItems();
            resizeColumns();
            // Selecting the first row also raises SelectedIndexChanged, which enables Edit; with
            // an empty list focus goes to Add instead.
            Shown += (s, e) =>
            {
                if (lvItems.Items.Count > 0)
                {
                    lvItems.Items[0].Selected = true;
                    lvItems.Items[0].Focused = true;
                    lvItems.Items[0].EnsureVisible();
                    lvItems.Focus();
                }
                else
                {
                    btnAdd.Focus();
                }
            };
        }

        /// <summary>
        /// Rebuilds the list from DbHelper.GetTaxRatesAll. The list is cleared before the query, so
        /// a failed connection or query leaves it empty and shows only the error text; nothing is
        /// thrown to the caller.
        /// </summary>
        void LoadItems()
        {
            lvItems.Items.Clear();
            try
            {
                using (var cn = DbHelper.Open())
                {
                    foreach (TaxRateItem itm in DbHelper.GetTaxRatesAll(cn))
                    {
                        var li = new ListViewItem(itm.Name);
                        // Stored rates are fractions; multiplying by 100 and formatting with 0.##
                        // gives at most two decimals and no trailing zeros, e.g. 0.15 shows 15%,
                        // 0.125 shows 12.5% and 0.12346 shows 12.35%.
                        li.SubItems.Add((itm.Rate * 100m).ToString("0.##") + "%");
                        // Active is an integer flag; only the value 1 counts as Yes.
                        li.SubItems.Add(itm.Active == 1 ? "Yes" : "No");
                        // EditItem reads this back to know which record to open.
                        li.Tag = itm;
                        lvItems.Items.Add(li);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Tax Rates");
            }
        }

        /// <summary>
        /// Passing null opens the dialog in add mode; the list reloads only when the dialog reports
        /// OK, so cancelling leaves it as it was.
        /// </summary>
        void AddItem()
        {
            using (var frm = new FrmTaxRateEdit(null))
            {
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    LoadItems();
                }
            }
        }

        void EditItem()
        {
            if (lvItems.SelectedItems.Count == 0)
            {
                return;
            }
            // A row whose Tag is not a TaxRateItem is skipped; passing null on would open the
            // dialog in add mode instead of editing.
            var itm = lvItems.SelectedItems[0].Tag as TaxRateItem;
            if (itm == null)
            {
                return;
            }
            using (var frm = new FrmTaxRateEdit(itm))
            {
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    LoadItems();
                }
            }
        }

        /// <summary>
        /// Offers VAT at 15% and a zero rate to FrmTaxRateSeed, then writes whatever that dialog's
        /// Entries hold, which need not match the list passed in. Seed rates use the same fraction
        /// form as stored rates, so 0.15M means 15%.
        /// </summary>
        void SeedDefaults()
        {
            try
            {
                var entries = new System.Collections.Generic.List<TaxRateSeedEntry>();
                entries.Add(new TaxRateSeedEntry { Name = "VAT", Rate = 0.15M });
                entries.Add(new TaxRateSeedEntry { Name = "Zero-rated", Rate = 0.00M });
                using (var frm = new FrmTaxRateSeed(entries))
                {
                    if (frm.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    using (var cn = DbHelper.Open())
                    {
                        // The count of inserted rows picks the message, and zero reports that the
                        // defaults already exist. The list is reloaded before the message box so
                        // the new rows are already visible behind it.
                        int inserted = DbHelper.SeedDefaultTaxRates(cn, frm.Entries);
                        LoadItems();
                        string msg = inserted > 0
                            ? string.Format("Added {0} default tax rate(s).", inserted)
                            : "Defaults already exist.";
                        MessageBox.Show(msg, "Tax Rates");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from the seed dialog, the connection or the insert all end here with a
                // message and no partial reload.
                MessageBox.Show("Seed failed. " + ex.Message, "Tax Rates");
            }
        }
    }

    /// <summary>
    /// Dialog for one tax rate: a null item means add, otherwise edit that item by Id. DialogResult
    /// becomes OK only after a successful database write, which is what the list window checks
    /// before reloading.
    /// </summary>
    internal class FrmTaxRateEdit : Form
    {
        /// <summary>
        /// Null in add mode; it decides the title, whether LoadItem fills the fields, and whether
        /// Save inserts or updates.
        /// </summary>
        readonly TaxRateItem _item;
        readonly TextBox txtName = new TextBox();
        readonly TextBox txtRate = new TextBox();
        readonly CheckBox chkActive = new CheckBox();
        readonly Button btnSave = new Button();
        readonly Button btnCancel = new Button();

        public FrmTaxRateEdit(TaxRateItem item = null)
        {
            _item = item;
            Text = item == null ? "Add Tax Rate" : "Edit Tax Rate";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(540, 340);
            MinimumSize = new System.Drawing.Size(440, 300);
            Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(18),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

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
            var title = new Label
            {
                Text = item == null ? "Add Tax Rate" : "Edit Tax Rate",
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 3)
            };
            var subtitle = new Label
            {
                Text = "Maintain the tax description, percentage and active status.",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = System.Drawing.Color.DimGray,
                Margin = new Padding(0)
            };
            header.Controls.Add(title, 0, 0);
            header.Controls.Add(subtitle, 0, 1);

            var fieldsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            // Labels sit in a fixed 130-pixel column and the inputs take the rest of the width.
            fieldsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            fieldsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            fieldsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            fieldsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            fieldsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lblName = new Label
            {
                Text = "Name",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 3, 12, 9)
            };
            txtName.Dock = DockStyle.Fill;
            txtName.Margin = new Padding(0, 3, 0, 9);
            txtName.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);

            var lblRate = new Label
            {
                Text = "Rate (%)",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 3, 12, 9)
            };
            txtRate.Dock = DockStyle.Fill;
            txtRate.Margin = new Padding(0, 3, 0, 9);
            txtRate.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            txtRate.TextAlign = HorizontalAlignment.Right;

            var lblStatus = new Label
            {
                Text = "Status",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 3, 12, 9)
            };
            chkActive.Text = "Active";
            chkActive.AutoSize = true;
            // New rates start active; LoadItem overrides this in edit mode.
            chkActive.Checked = true;
            chkActive.Margin = new Padding(0, 6, 0, 9);

            fieldsPanel.Controls.Add(lblName, 0, 0);
            fieldsPanel.Controls.Add(txtName, 1, 0);
            fieldsPanel.Controls.Add(lblRate, 0, 1);
            fieldsPanel.Controls.Add(txtRate, 1, 1);
            fieldsPanel.Controls.Add(lblStatus, 0, 2);
            fieldsPanel.Controls.Add(chkActive, 1, 2);

            var fieldsGroup = new GroupBox
            {
                Text = "Tax Rate Details",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };
            fieldsGroup.Controls.Add(fieldsPanel);

            btnSave.Text = "Save";
            btnSave.Size = new System.Drawing.Size(110, 40);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            btnSave.Click += (s, e) => Save();

            btnCancel.Text = "Cancel";
            btnCancel.Size = new System.Drawing.Size(110, 40);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            // Cancel returns DialogResult.Cancel, so the caller skips its reload.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += (s, e) => Close();

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 14, 0, 0)
            };
            actions.Controls.Add(btnCancel);
            actions.Controls.Add(btnSave);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(fieldsGroup, 0, 1);
            root.Controls.Add(actions, 0, 2);
            Controls.Add(root);
            // Enter runs Save and Escape cancels.
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            // Fields are filled before the form shows; Shown then focuses and selects the name so
            // typing replaces it.
            LoadItem();
            Shown += (s, e) => { txtName.Focus(); txtName.SelectAll(); };
        }

        void AddLabel(Control parent, string text, int x, int y)
        {
            var lbl = new Label { Text = text, AutoSize = true };
            lbl.Location = new System.Drawing.Point(x, y);
            parent.Controls.Add(lbl);
        }

        void LoadItem()
        {
            if (_item == null)
            {
                return;
            }
            txtName.Text = _item.Name;
            // Shown as a percentage in the current culture, the same culture ParseDecimal reads it
            // back with, so an unchanged value round-trips; e.g. 0.125 appears as 12.5, or as 12,5
            // where the comma is the decimal separator.
            txtRate.Text = (_item.Rate * 100m).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            chkActive.Checked = _item.Active == 1;
        }

        void Save()
        {
            // Surrounding whitespace is removed before the emptiness check and is never saved.
            var name = (txtName.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Name is required", "Tax Rate");
                return;
            }
            decimal parsedRate;
            if (!string.IsNullOrWhiteSpace(txtRate.Text) && !decimal.TryParse(txtRate.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out parsedRate))
            {
                MessageBox.Show("Rate must be a number", "Tax Rate");
                return;
            }
            // Negative values are rejected; there is no upper limit, so 150 is stored as 1.5.
            decimal rate = ParseDecimal(txtRate.Text);
            if (rate < 0m)
            {
                MessageBox.Show("Rate must be 0 or more", "Tax Rate");
                return;
            }
            // Converts the typed percentage to the stored fraction: 15 becomes 0.15 and 12.5
            // becomes 0.125.
            decimal rateFraction = rate / 100m;
            try
            {
                using (var cn = DbHelper.Open())
                {
                    if (_item == null)
                    {
                        DbHelper.InsertTaxRate(cn, name, rateFraction, chkActive.Checked);
                    }
                    else
                    {
                        DbHelper.UpdateTaxRate(cn, _item.Id, name, rateFraction, chkActive.Checked);
                    }
                }
                // OK is set before closing so ShowDialog returns it; on any exception the dialog
                // stays open with the typed values for another try.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed. " + ex.Message, "Tax Rate");
            }
        }

        /// <summary>
        /// Blank or whitespace input counts as 0; otherwise the text is read with the current
        /// culture's separators, and NumberStyles.Number allows a sign, thousands separators and
        /// surrounding spaces.
        /// </summary>
        decimal ParseDecimal(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return 0m;
            decimal val;
            decimal.TryParse(input, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out val);
            return val;
        }
    }
}
