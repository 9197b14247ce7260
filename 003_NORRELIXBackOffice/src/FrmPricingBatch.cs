/*
 * Builds a dialog that collects product filters and a pricing rule, then passes them to DbHelper
 * to count or update the matching products. The constructor lays out the controls, fills the store
 * and category lists, and wires the buttons. Preview and Apply both go through TryGetInputs, so
 * they validate the inputs the same way and send DbHelper identical arguments. The only shared
 * state is the controls themselves: each action reads the current selections at click time. Apply
 * asks for confirmation, writes an audit summary on the same connection after the update returns,
 * and shows the reported count in the preview label.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal class FrmPricingBatch : Form
    {

        /// <summary>
        /// The input controls are created as fields so that the constructor can lay them out and
        /// the event handlers, LoadGroups and TryGetInputs can read their current values later.
        /// </summary>
        private readonly ComboBox cboStore = new ComboBox();
        private readonly ComboBox cboGroup = new ComboBox();
        private readonly TextBox txtSearch = new TextBox();
        private readonly ComboBox cboLevel = new ComboBox();
        private readonly ComboBox cboMode = new ComboBox();
        private readonly TextBox txtValue = new TextBox();
        private readonly ComboBox cboRounding = new ComboBox();
        private readonly CheckBox chkSkipZeroPrice = new CheckBox();
        private readonly CheckBox chkSkipZeroCost = new CheckBox();
        private readonly Label lblPreview = new Label();
        private readonly Button btnPreview = new Button();
        private readonly Button btnApply = new Button();
        private readonly Button btnClose = new Button();

        /// <summary>
        /// Order matters here: every control is configured and added to the layout before the store
        /// and category lists are loaded, so the store list's SelectedIndexChanged handler already
        /// exists when LoadStores selects its first entry.
        /// </summary>
        public FrmPricingBatch()
        {
            Text = "Pricing - Batch Update";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(920, 560);
            MinimumSize = new Size(720, 500);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // There are four stacked rows: the header, the filter and rule body (which takes the
            // spare height), the preview strip and the button row. The last two are auto-sized so
            // they stay at the bottom when the form grows.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(14),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            TableLayoutPanel header = new TableLayoutPanel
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

            Label lblTitle = new Label
            {
                Text = "Batch Pricing Update",
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 3)
            };

            Label lblSubtitle = new Label
            {
                Text = "Filter the products, choose a pricing rule, preview the match count, then apply the update.",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = Color.DimGray,
                Margin = new Padding(0)
            };

            header.Controls.Add(lblTitle, 0, 0);
            header.Controls.Add(lblSubtitle, 0, 1);

            TableLayoutPanel body = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Gives each input the same fill docking, margin and slightly larger font. The loops
            // below then replace the margin of every input with one that depends on its column.
            Action<Control> updateInput = delegate (Control control)
            {
                control.Dock = DockStyle.Fill;
                control.Margin = new Padding(0, 4, 10, 8);
                control.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            };
            updateInput(cboStore);
            updateInput(cboGroup);
            updateInput(txtSearch);
            updateInput(cboLevel);
            updateInput(cboMode);
            updateInput(txtValue);
            updateInput(cboRounding);

            cboStore.DropDownStyle = ComboBoxStyle.DropDownList;
            // A change of store reloads the category list, because LoadGroups asks for the
            // categories of the selected store. This also fires when LoadStores sets the first
            // index, so categories are loaded once from that event and again from the explicit
            // LoadGroups call at the end of the constructor.
            cboStore.SelectedIndexChanged += delegate { LoadGroups(); };
            cboGroup.DropDownStyle = ComboBoxStyle.DropDownList;
            cboLevel.DropDownStyle = ComboBoxStyle.DropDownList;
            // The levels are stored as strings, and TryGetInputs parses them back to int. For
            // example, selecting "2" yields level 2.
            cboLevel.Items.AddRange(new object[] { "1", "2", "3" });
            cboLevel.SelectedIndex = 0;
            cboMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cboMode.Items.AddRange(new object[]
            {
                "Increase %",
                "Decrease %",
                "Cost + Markup %"
            });
            cboMode.SelectedIndex = 0;
            // Switching mode only changes which skip checkbox is enabled. It does not clear the
            // match count shown from an earlier preview.
            cboMode.SelectedIndexChanged += delegate { UpdateModeHints(); };
            txtValue.Text = "10";
            txtValue.TextAlign = HorizontalAlignment.Right;
            cboRounding.DropDownStyle = ComboBoxStyle.DropDownList;
            // Each option carries its step as a decimal, and the "None" entry carries 0. The list
            // shows the Label text because RoundingOption overrides ToString and no DisplayMember
            // is set.
            cboRounding.Items.Add(new RoundingOption("None", 0M));
            cboRounding.Items.Add(new RoundingOption("0.05", 0.05M));
            cboRounding.Items.Add(new RoundingOption("0.10", 0.10M));
            cboRounding.Items.Add(new RoundingOption("0.50", 0.50M));
            cboRounding.Items.Add(new RoundingOption("1.00", 1.00M));
            cboRounding.SelectedIndex = 0;

            TableLayoutPanel filterGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 2,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            filterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24F));
            filterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26F));
            filterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            filterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12F));
            filterGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            filterGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            string[] filterLabels = new[] { "Store", "Category", "Search", "Level" };
            Control[] filterInputs = new Control[] { cboStore, cboGroup, txtSearch, cboLevel };
            // Puts caption i in row 0 and input i in row 1 of column i. The last column (i == 3)
            // gets no right margin so the grid ends flush with its padding.
            for (int i = 0; i < filterLabels.Length; i++)
            {
                Label lbl = new Label
                {
                    Text = filterLabels[i],
                    AutoSize = true,
                    Dock = DockStyle.Top,
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                    Margin = new Padding(0, 0, i == 3 ? 0 : 10, 0)
                };
                filterGrid.Controls.Add(lbl, i, 0);
                // This replaces the margin set by updateInput and drops the bottom gap to 0 for
                // the filter row. The rule inputs below keep a bottom gap of 8.
                filterInputs[i].Margin = new Padding(0, 4, i == 3 ? 0 : 10, 0);
                filterGrid.Controls.Add(filterInputs[i], i, 1);
            }

            GroupBox filterGroup = new GroupBox
            {
                Text = "Product Filters",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 12)
            };
            filterGroup.Controls.Add(filterGrid);

            TableLayoutPanel ruleGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 3,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            ruleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            ruleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            ruleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            ruleGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            ruleGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            ruleGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            string[] ruleLabels = new[] { "Mode", "Value", "Rounding" };
            Control[] ruleInputs = new Control[] { cboMode, txtValue, cboRounding };
            for (int i = 0; i < ruleLabels.Length; i++)
            {
                Label ruleLabel = new Label
                {
                    Text = ruleLabels[i],
                    AutoSize = true,
                    Dock = DockStyle.Top,
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                    Margin = new Padding(0, 0, i == 2 ? 0 : 10, 0)
                };
                ruleGrid.Controls.Add(ruleLabel, i, 0);
                ruleInputs[i].Margin = new Padding(0, 4, i == 2 ? 0 : 10, 8);
                ruleGrid.Controls.Add(ruleInputs[i], i, 1);
            }

            chkSkipZeroPrice.Text = "Skip zero price";
            chkSkipZeroPrice.Checked = true;
            chkSkipZeroPrice.AutoSize = true;
            chkSkipZeroPrice.Margin = new Padding(0, 6, 20, 0);

            chkSkipZeroCost.Text = "Skip zero cost";
            chkSkipZeroCost.Checked = true;
            chkSkipZeroCost.AutoSize = true;
            chkSkipZeroCost.Margin = new Padding(0, 6, 0, 0);

            FlowLayoutPanel skipFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0)
            };
            skipFlow.Controls.Add(chkSkipZeroPrice);
            skipFlow.Controls.Add(chkSkipZeroCost);
            // The skip checkboxes take the third row and span all three rule columns, so they wrap
            // as one group under the Mode, Value and Rounding inputs.
            ruleGrid.Controls.Add(skipFlow, 0, 2);
            ruleGrid.SetColumnSpan(skipFlow, 3);

            GroupBox ruleGroup = new GroupBox
            {
                Text = "Pricing Rule",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };
            ruleGroup.Controls.Add(ruleGrid);

            body.Controls.Add(filterGroup, 0, 0);
            body.Controls.Add(ruleGroup, 0, 1);

            lblPreview.Text = "Matches: 0";
            lblPreview.AutoSize = true;
            lblPreview.Dock = DockStyle.Fill;
            lblPreview.TextAlign = ContentAlignment.MiddleLeft;
            lblPreview.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point);
            lblPreview.Padding = new Padding(4, 0, 0, 0);
            lblPreview.Margin = new Padding(0);

            Panel previewPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 44,
                Padding = new Padding(8),
                Margin = new Padding(0, 12, 0, 0),
                BackColor = Color.FromArgb(245, 247, 250)
            };
            previewPanel.Controls.Add(lblPreview);

            btnPreview.Text = "Preview";
            btnPreview.Size = new Size(110, 40);
            btnPreview.Margin = new Padding(8, 0, 0, 0);
            btnPreview.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            // Preview only counts matches and changes nothing. Apply is a separate button with its
            // own confirmation step.
            btnPreview.Click += delegate { PreviewCount(); };

            btnApply.Text = "Apply Update";
            btnApply.Size = new Size(125, 40);
            btnApply.Margin = new Padding(8, 0, 0, 0);
            btnApply.Click += delegate { ApplyUpdate(); };

            btnClose.Text = "Close";
            btnClose.Size = new Size(105, 40);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += delegate { Close(); };

            FlowLayoutPanel actionFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 12, 0, 0)
            };
            // With RightToLeft flow, the first control added sits rightmost, so the buttons read
            // Preview, Apply Update, Close from left to right.
            actionFlow.Controls.Add(btnClose);
            actionFlow.Controls.Add(btnApply);
            actionFlow.Controls.Add(btnPreview);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(body, 0, 1);
            root.Controls.Add(previewPanel, 0, 2);
            root.Controls.Add(actionFlow, 0, 3);

            Controls.Add(root);
            // Pressing Enter runs Preview rather than Apply, so the keyboard alone never starts an
            // update. Escape maps to Close.
            AcceptButton = btnPreview;
            CancelButton = btnClose;

            // Stores load before groups because LoadGroups reads the selected store.
            // UpdateModeHints runs last so the checkbox enabled states match the default mode,
            // Increase %.
            LoadStores();
            LoadGroups();
            UpdateModeHints();

            // Focus is set in Shown because calling Focus in the constructor has no effect while
            // the form is not yet visible. SelectAll lets typing replace any existing text.
            Shown += delegate
            {
                txtSearch.Focus();
                txtSearch.SelectAll();
            };
        }

        /// <summary>
        /// Fills the store list with an "All Stores" entry (Id 0) followed by the stores from
        /// DbHelper.GetStores, then selects the first entry. Selecting it raises
        /// SelectedIndexChanged and so reloads the categories.
        /// </summary>
        private void LoadStores()
        {
            cboStore.DisplayMember = "DisplayName";
            cboStore.Items.Clear();
            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    var stores = DbHelper.GetStores(cn);
                    // Id 0 marks "all". TryGetInputs and LoadGroups turn any Id that is not above
                    // 0 into a null store id.
                    cboStore.Items.Add(new StoreItem { Id = 0, Code = "ALL", Name = "All Stores" });
                    foreach (StoreItem s in stores)
                    {
                        cboStore.Items.Add(s);
                    }
                }
                cboStore.SelectedIndex = 0;
            }
            catch
            {
// If loading fails before anything is added, this still leaves the "All Stores" entry selected.
// The form then works against all stores and shows no error.
cboStore.Items.Add(new StoreItem { Id = 0, Code = "ALL", Name = "All Stores" });
            cboStore.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Rebuilds the category list for the selected store. Any database error is swallowed,
        /// which leaves only the "All Categories" entry.
        /// </summary>
        private void LoadGroups()
        {
            cboGroup.DisplayMember = "DisplayName";
            cboGroup.Items.Clear();
            // This entry is added before the try block, so the list is never empty and setting
            // SelectedIndex = 0 at the end cannot go out of range even when the query fails.
            cboGroup.Items.Add(new LookupItem { Id = 0, Name = "All Categories" });

            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    // A null store id is passed when "All Stores" (Id 0) or nothing is selected.
                    long? storeId = null;
                    StoreItem selected = cboStore.SelectedItem as StoreItem;
                    if (selected != null && selected.Id > 0)
                    {
                        storeId = selected.Id;
                    }
                    foreach (PluGroupItem g in DbHelper.GetPluGroupsAll(cn, storeId))
                    {
                        // Inactive categories are still listed and selectable, with " (Inactive)"
                        // added to the name. For example, Active = 0 with the name "Snacks" shows
                        // as "Snacks (Inactive)".
                        string label = g.Active == 1 ? g.Name : g.Name + " (Inactive)";
                        cboGroup.Items.Add(new LookupItem { Id = g.Id, Name = label });
                    }
                }
            }
            catch
            {
            }

            cboGroup.SelectedIndex = 0;
        }


        /// <summary>
        /// The two skip options apply to different modes. Skip zero cost is enabled only for Cost +
        /// Markup % (index 2), and Skip zero price is enabled only for the two percentage modes.
        /// </summary>
        private void UpdateModeHints()
        {
            bool isCost = cboMode.SelectedIndex == 2;
            chkSkipZeroCost.Enabled = isCost;
            chkSkipZeroPrice.Enabled = !isCost;
        }

        /// <summary>
        /// Validates the inputs and, if they pass, shows the count that
        /// DbHelper.PreviewPricingBatch returns. Invalid input returns early after TryGetInputs has
        /// shown its message. A database error is shown with the exception text, and the previous
        /// count is left in place.
        /// </summary>
        private void PreviewCount()
        {
            long? storeId;
            long? groupId;
            int level;
            PricingMode mode;
            decimal value;
            decimal rounding;
            bool skipZeroPrice;
            bool skipZeroCost;
            if (!TryGetInputs(out storeId, out groupId, out level, out mode, out value, out rounding, out skipZeroPrice, out skipZeroCost))
            {
                return;
            }

            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    // These are the same arguments ApplyPricingBatch receives, so the preview
                    // count and the applied count come from the same filters. The raw search text
                    // is passed without trimming.
                    int count = DbHelper.PreviewPricingBatch(cn, storeId, groupId, txtSearch.Text, level, mode, value, rounding, skipZeroPrice, skipZeroCost);
                    lblPreview.Text = string.Format("Matches: {0}", count);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Preview failed. " + ex.Message, "Pricing");
            }
        }

        /// <summary>
        /// Runs the same validation as Preview, asks the user to confirm, applies the update, then
        /// records an audit entry and reports the count that ApplyPricingBatch returned. Any
        /// exception from opening the connection, updating or logging ends in a single "Update
        /// failed" message.
        /// </summary>
        private void ApplyUpdate()
        {
            long? storeId;
            long? groupId;
            int level;
            PricingMode mode;
            decimal value;
            decimal rounding;
            bool skipZeroPrice;
            bool skipZeroCost;
            if (!TryGetInputs(out storeId, out groupId, out level, out mode, out value, out rounding, out skipZeroPrice, out skipZeroCost))
            {
                return;
            }

            // Any answer other than Yes returns before a connection is opened, so nothing is
            // changed.
            if (MessageBox.Show("Apply pricing update now?", "Pricing", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    int count = DbHelper.ApplyPricingBatch(cn, storeId, groupId, txtSearch.Text, level, mode, value, rounding, skipZeroPrice, skipZeroCost);
                    string storeLabel;
                    StoreItem selectedStore = cboStore.SelectedItem as StoreItem;
                    // These labels are for the audit text only. The update itself was already
                    // driven by the ids from TryGetInputs.
                    storeLabel = selectedStore == null ? "ALL" : selectedStore.DisplayName;
                    string groupLabel;
                    LookupItem selectedGroup = cboGroup.SelectedItem as LookupItem;
                    groupLabel = selectedGroup == null ? "All Categories" : selectedGroup.Name;
                    // The search text is trimmed for the audit summary only. The update call above
                    // received txtSearch.Text unchanged.
                    string search = (txtSearch.Text ?? "").Trim();
                    // The value keeps up to four decimals and the rounding step up to two, with
                    // trailing zeros dropped, and the mode is written as its enum name. For
                    // example, value 12.5 and rounding 0.05 give "mode=IncreasePercent;
                    // value=12.5; rounding=0.05", and the "None" option gives "rounding=0".
                    string summary = string.Format(
                        "store={0}; category={1}; level={2}; mode={3}; value={4:0.####}; rounding={5:0.##}; skipZeroPrice={6}; skipZeroCost={7}; search={8}; updated={9}",
                        storeLabel,
                        groupLabel,
                        level,
                        mode,
                        value,
                        rounding,
                        skipZeroPrice,
                        skipZeroCost,
                        search,
                        count);
                    // The audit entry is written only after ApplyPricingBatch returns, so its
                    // updated= field holds the count that call reported.
                    DbHelper.LogAudit(cn, "price_batch", summary);
                    // After an apply, the label shows the number of items updated rather than a
                    // fresh preview count.
                    lblPreview.Text = string.Format("Matches: {0}", count);
                    MessageBox.Show(string.Format("Updated {0} items.", count), "Pricing");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Update failed. " + ex.Message, "Pricing");
            }
        }

        /// <summary>
        /// Turns the control values into typed arguments for DbHelper and returns false, after
        /// showing a message, only when the value text is not a number or is negative. Every out
        /// parameter is given a default first, so it is assigned on every return path.
        /// </summary>
        private bool TryGetInputs(out long? storeId, out long? groupId, out int level, out PricingMode mode, out decimal value, out decimal rounding, out bool skipZeroPrice, out bool skipZeroCost)
        {
            storeId = null;
            groupId = null;
            level = 1;
            mode = PricingMode.IncreasePercent;
            value = 0;
            rounding = 0;
            // Both flags are read even when a checkbox is disabled, so a disabled option still
            // passes its current checked state to DbHelper.
            skipZeroPrice = chkSkipZeroPrice.Checked;
            skipZeroCost = chkSkipZeroCost.Checked;

            StoreItem store = cboStore.SelectedItem as StoreItem;
            // The "all" sentinels (Id 0) become null ids, which is how this form signals no store
            // or category filter.
            if (store != null && store.Id > 0)
            {
                storeId = store.Id;
            }

            LookupItem group = cboGroup.SelectedItem as LookupItem;
            if (group != null && group.Id > 0)
            {
                groupId = group.Id;
            }
            // The level list always has an item selected, because SelectedIndex is set to 0 in the
            // constructor and the list is DropDownList. A parse failure falls back to level 1.
            if (!int.TryParse(cboLevel.SelectedItem.ToString(), out level))
            {
                level = 1;
            }

            // Parses using the user's current culture and allows a sign, a decimal point and
            // thousands separators. For example, "12.5" is 12.5 under an en-US culture, and "1,5"
            // is 1.5 under a culture that uses a comma for decimals.
            if (!decimal.TryParse((txtValue.Text ?? "").Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value))
            {
                MessageBox.Show("Enter a valid value.", "Pricing");
                return false;
            }
            // Zero is accepted. A negative number such as "-5" parses but is rejected here, so
            // decreases must go through the Decrease % mode.
            if (value < 0)
            {
                MessageBox.Show("Value must be 0 or more.", "Pricing");
                return false;
            }

            RoundingOption ro = cboRounding.SelectedItem as RoundingOption;
            if (ro != null)
            {
                rounding = ro.Value;
            }

            // The mode comes from the list position: 0 is IncreasePercent, 1 is DecreasePercent
            // and 2 is CostMarkup. Reordering the items in the constructor would change this
            // mapping and the index check in UpdateModeHints.
            if (cboMode.SelectedIndex == 0)
            {
                mode = PricingMode.IncreasePercent;
            }
            if (cboMode.SelectedIndex == 1)
            {
                mode = PricingMode.DecreasePercent;
            }
            if (cboMode.SelectedIndex == 2)
            {
                mode = PricingMode.CostMarkup;
            }
            return true;
        }

        /// <summary>
        /// Pairs a display label with the decimal rounding step that is passed to DbHelper. The
        /// value 0 belongs to the "None" entry.
        /// </summary>
        private class RoundingOption
        {
            public string Label { get; }
            public decimal Value { get; }

            public RoundingOption(string label, decimal value)
            {
                Label = label;
                Value = value;
            }

            /// <summary>
            /// The combo box uses this for display because cboRounding has no DisplayMember.
            /// </summary>
            public override string ToString()
            {
                return Label;
            }
        }
    }
}
