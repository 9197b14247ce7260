/*
 * Builds a resizable dialog that edits one promotion record. The constructor lays out all controls
 * in code and fills the group and PLU lookups from MySQL. It then either copies an existing record
 * into the controls (for a positive id) or sets defaults, and finally syncs which controls are
 * enabled or visible. Two combo-index mappings tie the methods together: type index 0–3 maps to
 * the stored strings percent, price, multi_buy_price and buy_x_get_y_free, and scope index 0–2
 * maps to all, group and plu. LoadItem, SaveItem and UpdatePromotionTypeControls each repeat these
 * mappings, so they must agree with the item order. Weekdays travel as a seven-bit mask built from
 * the check boxes, and the dialog ends with OK only after the database write succeeds.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// The form ends with DialogResult.OK only after a successful insert or update. It ends with
    /// Cancel when dismissed by the Cancel button or Escape.
    /// </summary>
    internal class FrmPromotionEdit : Form
    {
        /// <summary>
        /// Zero means a new promotion and makes SaveItem insert. A positive id loads that record in
        /// the constructor and makes SaveItem update it.
        /// </summary>
        private readonly long _id;
        private readonly TextBox txtName = new TextBox();
        private readonly ComboBox cboType = new ComboBox();
        /// <summary>
        /// Kept as fields, unlike the other row labels, so UpdatePromotionTypeControls can rename
        /// and hide them together with their text boxes.
        /// </summary>
        private readonly Label lblValue = new Label();
        private readonly TextBox txtValue = new TextBox();
        private readonly Label lblTriggerQty = new Label();
        private readonly TextBox txtTriggerQty = new TextBox();
        private readonly Label lblRewardQty = new Label();
        private readonly TextBox txtRewardQty = new TextBox();
        private readonly ComboBox cboScope = new ComboBox();
        private readonly ComboBox cboGroup = new ComboBox();
        private readonly ComboBox cboPlu = new ComboBox();
        private readonly CheckBox chkActive = new CheckBox();
        /// <summary>
        /// Index 0 is Monday through 6 for Sunday, and index i is bit i of the days mask, so Monday
        /// is 1 and Sunday is 64.
        /// </summary>
        private readonly CheckBox[] dayChecks = new CheckBox[7];
        private readonly CheckBox chkDateRange = new CheckBox();
        private readonly DateTimePicker dtStartDate = new DateTimePicker();
        private readonly DateTimePicker dtEndDate = new DateTimePicker();
        private readonly CheckBox chkTimeRange = new CheckBox();
        private readonly DateTimePicker dtStartTime = new DateTimePicker();
        private readonly DateTimePicker dtEndTime = new DateTimePicker();
        private readonly Button btnSave = new Button();
        private readonly Button btnCancel = new Button();

        /// <summary>
        /// Builds the whole control tree first and loads data afterwards. Lookups must be filled
        /// before LoadItem, because the selection helpers search the combo items by id.
        /// </summary>
        public FrmPromotionEdit(long id = 0)
        {
            _id = id;

            Text = id == 0 ? "Add Promotion" : "Edit Promotion";
            StartPosition = FormStartPosition.CenterParent;

            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;

            ClientSize = new Size(860, 660);
            MinimumSize = new Size(700, 560);

            // Ana layout: üstte içerik, altta buton barı
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            // Row 0 takes all spare height for the scrolling content while row 1 sizes to the
            // footer, so Save and Cancel stay visible when the window is shrunk.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // AutoScroll, combined with the top-docked auto-sized mainArea inside it, makes
            // content taller than the window scroll instead of being clipped.
            var contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(16)
            };

            var mainArea = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 4,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            mainArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // 1) Promotion Details
            var gbMain = new GroupBox
            {
                Text = "Promotion Details",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 12)
            };

            var leftLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 9,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };

            // Fixed 150-pixel label column; the input column takes the rest of the width.
            leftLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            leftLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            for (int i = 0; i < 9; i++)
                leftLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Shared look for the four text boxes; the three numeric boxes get right alignment
            // separately below.
            Action<TextBox> styleInput = (textBox) =>
            {
                textBox.Dock = DockStyle.Fill;
                textBox.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
                textBox.Margin = new Padding(0, 3, 0, 8);
            };

            styleInput(txtName);
            styleInput(txtValue);
            styleInput(txtTriggerQty);
            styleInput(txtRewardQty);
            txtValue.TextAlign = HorizontalAlignment.Right;
            txtTriggerQty.TextAlign = HorizontalAlignment.Right;
            txtRewardQty.TextAlign = HorizontalAlignment.Right;

            cboType.Dock = DockStyle.Fill;
            cboType.DropDownStyle = ComboBoxStyle.DropDownList;
            cboType.Margin = new Padding(0, 2, 0, 8);
            // Item order defines the type index used by LoadItem, SaveItem and
            // UpdatePromotionTypeControls: 0 percent, 1 price, 2 multi_buy_price, 3
            // buy_x_get_y_free. Reordering these strings changes what gets saved.
            cboType.Items.AddRange(new object[]
            {
                "Percent Off",
                "Fixed Price",
                "Multi-Buy Price",
                "Buy X Get Y Free"
            });
            // Changing the type shows or hides the value and quantity rows immediately.
            cboType.SelectedIndexChanged += (s, e) =>
            {
                UpdatePromotionTypeControls();
            };

            cboScope.Dock = DockStyle.Fill;
            cboScope.DropDownStyle = ComboBoxStyle.DropDownList;
            cboScope.Margin = new Padding(0, 2, 0, 8);
            // The order 0 all, 1 group, 2 plu is relied on by LoadItem, SaveItem and
            // UpdateScopeControls.
            cboScope.Items.AddRange(new object[] { "All Items", "PLU Group", "Single PLU" });
            cboScope.SelectedIndexChanged += (s, e) => { UpdateScopeControls(); };

            cboGroup.Dock = DockStyle.Fill;
            cboGroup.DropDownStyle = ComboBoxStyle.DropDownList;
            cboGroup.Margin = new Padding(0, 2, 0, 8);

            cboPlu.Dock = DockStyle.Fill;
            cboPlu.DropDownStyle = ComboBoxStyle.DropDownList;
            cboPlu.Margin = new Padding(0, 2, 0, 8);

            chkActive.Text = "Active";
            chkActive.AutoSize = true;
            chkActive.Margin = new Padding(0, 6, 0, 8);

            // Places a label in column 0 and its control in column 1 of the given row. The caller
            // supplies the Label so field labels can be changed later.
            Action<TableLayoutPanel, int, Label, string, Control> addRow =
                (layout, row, label, text, control) =>
                {
                    label.Text = text;
                    label.AutoSize = false;
                    label.Dock = DockStyle.Fill;
                    label.TextAlign = ContentAlignment.MiddleLeft;
                    label.Margin = new Padding(0, 3, 12, 8);

                    layout.Controls.Add(label, 0, row);
                    layout.Controls.Add(control, 1, row);
                };

            addRow(leftLayout, 0, new Label(), "Name", txtName);
            addRow(leftLayout, 1, new Label(), "Type", cboType);
            // These three rows use the label fields so their text and visibility can follow the
            // promotion type.
            addRow(leftLayout, 2, lblValue, "Value", txtValue);
            addRow(leftLayout, 3, lblTriggerQty, "Trigger Qty", txtTriggerQty);
            addRow(leftLayout, 4, lblRewardQty, "Reward Qty", txtRewardQty);
            addRow(leftLayout, 5, new Label(), "Scope", cboScope);
            addRow(leftLayout, 6, new Label(), "Group", cboGroup);
            addRow(leftLayout, 7, new Label(), "PLU", cboPlu);
            addRow(leftLayout, 8, new Label(), "Status", chkActive);

            gbMain.Controls.Add(leftLayout);

            // 2) Days
            var gbDays = new GroupBox
            {
                Text = "Days",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 10, 12, 12),
                Margin = new Padding(0, 0, 0, 12)
            };

            var daysLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 7,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            // Seven equal percentage columns, one per weekday.
            for (int i = 0; i < 7; i++)
                daysLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 7f));

            daysLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            string[] days = new string[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            // Every day starts checked, so a new promotion defaults to all seven days. LoadItem
            // overwrites these through SetDaysMask.
            for (int i = 0; i < 7; i++)
            {
                CheckBox cb = new CheckBox
                {
                    Text = days[i],
                    AutoSize = true,
                    Checked = true,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(4)
                };

                dayChecks[i] = cb;
                daysLayout.Controls.Add(cb, i, 0);
            }

            gbDays.Controls.Add(daysLayout);

            // 3) Validity
            var validityLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 12)
            };

            validityLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            validityLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            validityLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Date Range
            var gbValidity = new GroupBox
            {
                Text = "Date Range",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 10, 12, 12),
                Margin = new Padding(0, 0, 6, 0)
            };

            var dateRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0)
            };

            chkDateRange.Text = "Enable";
            chkDateRange.AutoSize = true;
            chkDateRange.Margin = new Padding(0, 7, 14, 0);
            // Toggling the check box enables or disables both date pickers.
            chkDateRange.CheckedChanged += (s, e) => { UpdateDateTimeControls(); };

            // The pickers show only the date; SaveItem also strips the time part with .Date.
            dtStartDate.Format = DateTimePickerFormat.Custom;
            dtStartDate.CustomFormat = "yyyy-MM-dd";
            dtStartDate.Width = 125;
            dtStartDate.Margin = new Padding(0, 2, 10, 0);

            dtEndDate.Format = DateTimePickerFormat.Custom;
            dtEndDate.CustomFormat = "yyyy-MM-dd";
            dtEndDate.Width = 125;
            dtEndDate.Margin = new Padding(0, 2, 0, 0);

            dateRow.Controls.Add(chkDateRange);
            dateRow.Controls.Add(dtStartDate);
            dateRow.Controls.Add(dtEndDate);

            gbValidity.Controls.Add(dateRow);

            // Time Range
            var gbTime = new GroupBox
            {
                Text = "Time Range",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 10, 12, 12),
                Margin = new Padding(6, 0, 0, 0)
            };

            var timeRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0)
            };

            chkTimeRange.Text = "Enable";
            chkTimeRange.AutoSize = true;
            chkTimeRange.Margin = new Padding(0, 7, 14, 0);
            chkTimeRange.CheckedChanged += (s, e) => { UpdateDateTimeControls(); };

            dtStartTime.Format = DateTimePickerFormat.Custom;
            dtStartTime.CustomFormat = "HH:mm";
            // ShowUpDown gives a spinner instead of a calendar, since only hour and minute are
            // edited.
            dtStartTime.ShowUpDown = true;
            dtStartTime.Width = 100;
            dtStartTime.Margin = new Padding(0, 2, 10, 0);

            dtEndTime.Format = DateTimePickerFormat.Custom;
            dtEndTime.CustomFormat = "HH:mm";
            dtEndTime.ShowUpDown = true;
            dtEndTime.Width = 100;
            dtEndTime.Margin = new Padding(0, 2, 0, 0);

            timeRow.Controls.Add(chkTimeRange);
            timeRow.Controls.Add(dtStartTime);
            timeRow.Controls.Add(dtEndTime);

            gbTime.Controls.Add(timeRow);

            validityLayout.Controls.Add(gbValidity, 0, 0);
            validityLayout.Controls.Add(gbTime, 1, 0);

            // Contentlere ekle
            mainArea.Controls.Add(gbMain, 0, 0);
            mainArea.Controls.Add(gbDays, 0, 1);
            mainArea.Controls.Add(validityLayout, 0, 2);

            contentPanel.Controls.Add(mainArea);

            // Buttons
            btnSave.Text = "Save";
            btnSave.Size = new Size(110, 38);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            // Save has no DialogResult of its own, so a failed validation or database error leaves
            // the dialog open. SaveItem sets OK only on success.
            btnSave.Click += (s, e) => { SaveItem(); };

            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(110, 38);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += (s, e) => { Close(); };

            // RightToLeft flow puts the first-added Cancel at the far right and Save to its left.
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(16, 10, 16, 10),
                Margin = new Padding(0)
            };

            footer.Controls.Add(btnCancel);
            footer.Controls.Add(btnSave);

            root.Controls.Add(contentPanel, 0, 0);
            root.Controls.Add(footer, 0, 1);

            Controls.Add(root);

            // Enter runs SaveItem through the Save button, and Escape triggers Cancel.
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            // Lookups come first because LoadItem selects the stored group and PLU by searching
            // these items.
            LoadLookups();

            if (_id > 0)
            {
                LoadItem();
            }
            else
            {
                // New promotion defaults are percent type, all-items scope, active and a value of
                // 10. Setting the indexes fires the change handlers.
                cboType.SelectedIndex = 0;
                cboScope.SelectedIndex = 0;
                chkActive.Checked = true;
                txtValue.Text = "10";
            }

            // The explicit sync is needed because the date and time check boxes fire no
            // CheckedChanged when they stay unchecked, which would otherwise leave the pickers
            // enabled.
            UpdateScopeControls();
            UpdateDateTimeControls();
            UpdatePromotionTypeControls();

            // Focus is set on Shown because controls cannot take focus before the form is visible.
            Shown += (s, e) =>
            {
                txtName.Focus();
                txtName.SelectAll();
            };
        }

        /// <summary>
        /// Fills both lookup combos over one connection, each with a placeholder of Id 0 at index 0
        /// that SaveItem treats as no selection. On any exception the user sees a message and the
        /// combos keep whatever was added so far. If nothing ends up selected, SaveItem then
        /// refuses group or PLU scope.
        /// </summary>
        private void LoadLookups()
        {
            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    // DisplayMember names the property each item shows in the list; PLU entries
                    // show DisplayName.
                    cboGroup.DisplayMember = "Name";
                    cboGroup.Items.Clear();
                    cboGroup.Items.Add(new LookupItem { Id = 0, Name = "Select" });
                    foreach (PluGroupItem item in DbHelper.GetPluGroupsAll(cn))
                        cboGroup.Items.Add(new LookupItem { Id = item.Id, Name = item.Name });
                    cboGroup.SelectedIndex = 0;

                    cboPlu.DisplayMember = "DisplayName";
                    cboPlu.Items.Clear();
                    cboPlu.Items.Add(new PluListItem { Id = 0, Code = "", Name = "Select" });
                    foreach (PluListItem item in DbHelper.GetPluList(cn))
                        cboPlu.Items.Add(item);
                    cboPlu.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Promotions");
            }
        }

        /// <summary>
        /// Reads the record by _id and copies it into the controls. Stored strings map back to
        /// combo indexes, and an unknown type or scope falls back to index 0 (percent or all
        /// items). If no record comes back, the form closes without saving.
        /// </summary>
        private void LoadItem()
        {
            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    PromotionItem item = DbHelper.GetPromotionById(cn, _id);
                    if (item == null)
                    {
                        MessageBox.Show("Promotion not found.", "Promotions");
                        Load += (s, e) => { Close(); };
                        return;
                    }

                    txtName.Text = item.Name;
                    cboType.SelectedIndex = item.PromoType == "price" ? 1 : item.PromoType == "multi_buy_price" ? 2 : item.PromoType == "buy_x_get_y_free" ? 3 : 0;
                    // "0.##" drops trailing zeros and rounds to two decimals in the current
                    // culture, e.g. 10 shows as 10 and 12.345 as 12.35. SaveItem parses with the
                    // same culture.
                    txtValue.Text = item.Value.ToString("0.##");
                    // A null quantity shows as an empty box.
                    txtTriggerQty.Text = item.TriggerQty == null ? "" : item.TriggerQty.Value.ToString("0.##");
                    txtRewardQty.Text = item.RewardQty == null ? "" : item.RewardQty.Value.ToString("0.##");

                    cboScope.SelectedIndex = item.Scope == "group" ? 1 : item.Scope == "plu" ? 2 : 0;
                    // Only 1 counts as active; any other stored value leaves the box unticked.
                    chkActive.Checked = item.Active == 1;

                    // Both are restored regardless of scope; UpdateScopeControls then disables
                    // whichever combo does not apply.
                    SetSelectedLookup(cboGroup, item.GroupId);
                    SetSelectedPlu(cboPlu, item.PluId);
                    SetDaysMask(item.DaysMask);

                    // Either bound alone enables the range. A missing start keeps the picker's
                    // current value, which SaveItem stores if the range stays enabled; a missing
                    // end leaves the end picker unticked so the range stays open-ended.
                    if (item.StartDate.HasValue || item.EndDate.HasValue)
                    {
                        chkDateRange.Checked = true;
                        if (item.StartDate.HasValue)
                            dtStartDate.Value = item.StartDate.Value;
                        if (item.EndDate.HasValue)
                            dtEndDate.Value = item.EndDate.Value;
                        else
                        {
                            dtEndDate.ShowCheckBox = true;
                            dtEndDate.Checked = false;
                        }
                    }

                    if (item.StartTime.HasValue || item.EndTime.HasValue)
                    {
                        chkTimeRange.Checked = true;
                        if (item.StartTime.HasValue)
                            dtStartTime.Value = DateTime.Today.Add(item.StartTime.Value);
                        if (item.EndTime.HasValue)
                            dtEndTime.Value = DateTime.Today.Add(item.EndTime.Value);
                    }

                    UpdateScopeControls();
                    UpdatePromotionTypeControls();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Promotions");
            }
        }

        /// <summary>
        /// Validates in a fixed order and stops at the first failure with a message, leaving the
        /// dialog open: name, numeric value, quantities, value range per type, scope selection,
        /// then date order. Only fields that apply to the chosen type and scope are read, so text
        /// in hidden boxes and a selection in a disabled combo are not saved.
        /// </summary>
        private void SaveItem()
        {
            string name = (txtName.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Name is required.", "Promotions");
                return;
            }

            // Same index-to-string mapping as UpdatePromotionTypeControls; index -1 and index 0
            // both give percent.
            string promoType = cboType.SelectedIndex == 1
                ? "price"
                : cboType.SelectedIndex == 2
                    ? "multi_buy_price"
                    : cboType.SelectedIndex == 3
                        ? "buy_x_get_y_free"
                        : "percent";

            decimal value = 0;
            // Buy-X-get-Y-free ignores the value box, so it is not parsed for that type.
            if (promoType != "buy_x_get_y_free")
            {
                // NumberStyles.Number accepts thousands separators and a leading sign, e.g.
                // 1,250.50 in an English culture. A negative value parses here and is then
                // rejected by the per-type checks below.
                if (!decimal.TryParse((txtValue.Text ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out value))
                {
                    MessageBox.Show("Enter a valid value.", "Promotions");
                    return;
                }
            }

            decimal? triggerQty = null;
            decimal? rewardQty = null;
            if (promoType == "multi_buy_price" || promoType == "buy_x_get_y_free")
            {
                decimal triggerValue;
                // Multi-buy and buy-X-get-Y-free both need a trigger quantity above 0. Fractional
                // values such as 1.5 pass.
                if (!decimal.TryParse((txtTriggerQty.Text ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out triggerValue) || triggerValue <= 0)
                {
                    MessageBox.Show("Enter a valid trigger quantity.", "Promotions");
                    return;
                }
                triggerQty = triggerValue;
            }

            if (promoType == "buy_x_get_y_free")
            {
                decimal rewardValue;
                if (!decimal.TryParse((txtRewardQty.Text ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out rewardValue) || rewardValue <= 0)
                {
                    MessageBox.Show("Enter a valid reward quantity.", "Promotions");
                    return;
                }
                rewardQty = rewardValue;
                // Value is forced to 0 for this type so nothing from the hidden box is stored.
                value = 0;
            }

            // Percent must be above 0 and at most 100, e.g. 100 passes while 0 or 100.5 fail.
            if (promoType == "percent" && (value <= 0 || value > 100))
            {
                MessageBox.Show("Percent must be between 0 and 100.", "Promotions");
                return;
            }

            if (promoType == "price" && value <= 0)
            {
                MessageBox.Show("Price must be greater than 0.", "Promotions");
                return;
            }

            if (promoType == "multi_buy_price" && value <= 0)
            {
                MessageBox.Show("Bundle price must be greater than 0.", "Promotions");
                return;
            }

            string scope = cboScope.SelectedIndex == 1
                ? "group"
                : cboScope.SelectedIndex == 2
                    ? "plu"
                    : "all";

            long? groupId = null;
            long? pluId = null;

            // The placeholder has Id 0, so leaving Select chosen fails here just like having no
            // item at all.
            if (scope == "group")
            {
                LookupItem item = cboGroup.SelectedItem as LookupItem;
                if (item != null && item.Id > 0)
                    groupId = item.Id;
                else
                {
                    MessageBox.Show("Select a PLU group.", "Promotions");
                    return;
                }
            }

            if (scope == "plu")
            {
                PluListItem item = cboPlu.SelectedItem as PluListItem;
                if (item != null && item.Id > 0)
                    pluId = item.Id;
                else
                {
                    MessageBox.Show("Select a PLU.", "Promotions");
                    return;
                }
            }

            // Unticking every day is saved as 127, all seven bits set, so the promotion applies on
            // every day instead of never.
            int daysMask = GetDaysMask();
            if (daysMask == 0)
                daysMask = 127;

            DateTime? startDate = null;
            DateTime? endDate = null;
            if (chkDateRange.Checked)
            {
                // Only the date part is kept. An end equal to the start is allowed, giving a
                // one-day range.
                startDate = dtStartDate.Value.Date;
                endDate = dtEndDate.Checked ? dtEndDate.Value.Date : (DateTime?)null;
                if (endDate < startDate)
                {
                    MessageBox.Show("End date must be after start date.", "Promotions");
                    return;
                }
            }

            TimeSpan? startTime = null;
            TimeSpan? endTime = null;
            if (chkTimeRange.Checked)
            {
                // Times are stored as a TimeSpan since midnight, taken from each picker's time of
                // day.
                startTime = dtStartTime.Value.TimeOfDay;
                endTime = dtEndTime.Value.TimeOfDay;
            }

            // Active is stored as 1 or 0, matching the check in LoadItem.
            PromotionItem model = new PromotionItem
            {
                Id = _id,
                Name = name,
                PromoType = promoType,
                Scope = scope,
                Value = value,
                GroupId = groupId,
                PluId = pluId,
                TriggerQty = triggerQty,
                RewardQty = rewardQty,
                DaysMask = daysMask,
                StartDate = startDate,
                EndDate = endDate,
                StartTime = startTime,
                EndTime = endTime,
                Active = chkActive.Checked ? 1 : 0
            };

            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    // The connection is disposed before the form closes, and OK is set only after
                    // the insert or update returns without throwing.
                    if (_id == 0)
                        DbHelper.InsertPromotion(cn, model);
                    else
                        DbHelper.UpdatePromotion(cn, model);
                }

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open with the user's input intact, so Save can be retried.
                MessageBox.Show("Save failed. " + ex.Message, "Promotions");
            }
        }

        /// <summary>
        /// Only the combo that matches the scope is enabled; index 0 or no selection disables both.
        /// </summary>
        private void UpdateScopeControls()
        {
            int idx = cboScope.SelectedIndex;
            cboGroup.Enabled = idx == 1;
            cboPlu.Enabled = idx == 2;
        }

        private void UpdatePromotionTypeControls()
        {
            string promoType = cboType.SelectedIndex == 1
                ? "price"
                : cboType.SelectedIndex == 2
                    ? "multi_buy_price"
                    : cboType.SelectedIndex == 3
                        ? "buy_x_get_y_free"
                        : "percent";

            // The "Value" fallback only applies to buy-X-get-Y-free, where the row is hidden
            // anyway.
            lblValue.Text = promoType == "percent"
                ? "Percent"
                : promoType == "price"
                    ? "Fixed Price"
                    : promoType == "multi_buy_price"
                        ? "Bundle Price"
                        : "Value";

            bool showValue = promoType != "buy_x_get_y_free";
            lblValue.Visible = showValue;
            txtValue.Visible = showValue;

            // The trigger row shows for multi-buy and buy-X-get-Y-free, and the reward row only
            // for buy-X-get-Y-free. Each text box follows its label's visibility.
            lblTriggerQty.Visible = promoType == "multi_buy_price" || promoType == "buy_x_get_y_free";
            txtTriggerQty.Visible = lblTriggerQty.Visible;

            lblRewardQty.Visible = promoType == "buy_x_get_y_free";
            txtRewardQty.Visible = lblRewardQty.Visible;
        }

        private void UpdateDateTimeControls()
        {
            dtStartDate.Enabled = chkDateRange.Checked;
            dtEndDate.Enabled = chkDateRange.Checked;
            dtStartTime.Enabled = chkTimeRange.Checked;
            dtEndTime.Enabled = chkTimeRange.Checked;
        }

        /// <summary>
        /// Ticks day i when bit i is set, e.g. 21 (1 + 4 + 16) ticks Mon, Wed and Fri. Bits above 6
        /// are ignored.
        /// </summary>
        private void SetDaysMask(int mask)
        {
            for (int i = 0; i < 7; i++)
                dayChecks[i].Checked = ((mask & (1 << i)) != 0);
        }

        /// <summary>
        /// Inverse of SetDaysMask, e.g. Mon and Sun ticked gives 1 + 64 = 65. Nothing ticked gives
        /// 0, which SaveItem turns into 127.
        /// </summary>
        private int GetDaysMask()
        {
            int mask = 0;
            for (int i = 0; i < 7; i++)
            {
                if (dayChecks[i].Checked)
                    mask |= (1 << i);
            }
            return mask;
        }

        /// <summary>
        /// Selects the first LookupItem whose Id matches. A null id or no match leaves the current
        /// selection, which is the placeholder after LoadLookups.
        /// </summary>
        private void SetSelectedLookup(ComboBox combo, long? id)
        {
            if (!id.HasValue)
                return;

            for (int i = 0; i < combo.Items.Count; i++)
            {
                LookupItem item = combo.Items[i] as LookupItem;
                if (item != null && item.Id == id.Value)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Same search for PluListItem entries, since the PLU combo holds those objects directly
        /// rather than LookupItem wrappers.
        /// </summary>
        private void SetSelectedPlu(ComboBox combo, long? id)
        {
            if (!id.HasValue)
                return;

            for (int i = 0; i < combo.Items.Count; i++)
            {
                PluListItem item = combo.Items[i] as PluListItem;
                if (item != null && item.Id == id.Value)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }

        private void AddLabel(Control parent, string text, int x, int y)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Left = x;
            label.Top = y + 4;
            parent.Controls.Add(label);
        }

        private void ConfigureLabel(Label label, string text, int x, int y)
        {
            label.Text = text;
            label.AutoSize = true;
            label.Left = x;
            label.Top = y + 4;
        }
    }
}
