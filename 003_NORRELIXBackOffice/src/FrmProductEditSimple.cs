/*
 * Backs a dialog that adds a product when constructed with id 0 and edits the stored product
 * otherwise. The constructor builds the layout, fills the category and tax lists, then loads the
 * product, in that order, so the loaded ids can select entries that already exist. Image choices
 * are held in two fields until Save. At that point the image is copied into managed storage, the
 * request goes to the product service, and whichever image loses (the old one on success, the new
 * copy on failure) is deleted. Save sets the OK dialog result only after the service call returns
 * without throwing.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal class FrmProductEditSimple : Form
    {
        /// <summary>
        /// Zero means add mode. It decides the title, whether LoadItem runs, whether opening stock
        /// is sent, which focus the Shown handler sets, and whether Save creates or updates.
        /// </summary>
        private readonly long _productId;

        private readonly TextBox txtCode = new TextBox();
        private readonly TextBox txtName = new TextBox();
        private readonly TextBox txtBarcode = new TextBox();

        private readonly ComboBox cmbCategory = new ComboBox();
        private readonly Button btnManageCategories = new Button();

        private readonly ComboBox cmbTax = new ComboBox();

        private readonly TextBox txtSellPrice = new TextBox();
        private readonly TextBox txtCostPrice = new TextBox();

        private readonly TextBox txtOpeningStock = new TextBox();
        private readonly TextBox txtMinStock = new TextBox();
        private readonly TextBox txtUnit = new TextBox();

        private readonly CheckBox chkTrack = new CheckBox();
        private readonly CheckBox chkActive = new CheckBox();
        private readonly CheckBox chkShowOnCustomerDisplay = new CheckBox();
        private readonly CheckBox chkOnlineVisible = new CheckBox();
        private readonly CheckBox chkScalable = new CheckBox();
        private readonly ComboBox cmbEmbedded = new ComboBox();
        private readonly PictureBox picProductImage = new PictureBox();
        private readonly Button btnChooseProductImage = new Button();
        private readonly Button btnRemoveProductImage = new Button();

        private readonly Button btnSave = new Button();
        private readonly Button btnCancel = new Button();
        /// <summary>
        /// Product as read by LoadItem; stays null in add mode or when no row is found.
        /// LoadLookups, Save and ResolveImagePathForSave compare against it, so it must not be
        /// reassigned between load and save.
        /// </summary>
        private ProductRecord _loaded;

        /// <summary>
        /// Either the managed path loaded from the product or a file path picked on disk.
        /// ResolveImagePathForSave treats any value that differs from the loaded path as a new file
        /// to copy.
        /// </summary>
        private string _selectedProductImagePath;
        /// <summary>
        /// Set by Remove Image and cleared by choosing a file. While set, it overrides the selected
        /// path both in the preview and on save.
        /// </summary>
        private bool _removeProductImage;

        public FrmProductEditSimple(long productId = 0)
        {
            _productId = productId;

            Text = productId == 0 ? "Add Product" : "Edit Product";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(640, 650);
            MinimumSize = new Size(540, 520);

            TableLayoutPanel formRoot = new TableLayoutPanel();
            formRoot.Dock = DockStyle.Fill;
            formRoot.ColumnCount = 1;
            formRoot.RowCount = 2;
            formRoot.Margin = new Padding(0);
            formRoot.Padding = new Padding(0);
            formRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F));
            formRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0F));
            formRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Panel content = new Panel();
            content.Dock = DockStyle.Fill;
            content.AutoScroll = true;
            content.Padding = new Padding(16);

            Action<TextBox> configureTextBox = delegate(TextBox textBox)
            {
                textBox.Dock = DockStyle.Fill;
                textBox.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
                textBox.Margin = new Padding(0, 3, 0, 8);
            };

            configureTextBox(txtCode);
            configureTextBox(txtName);
            configureTextBox(txtBarcode);
            configureTextBox(txtSellPrice);
            configureTextBox(txtCostPrice);
            configureTextBox(txtOpeningStock);
            configureTextBox(txtMinStock);
            configureTextBox(txtUnit);

            txtSellPrice.TextAlign = HorizontalAlignment.Right;
            txtCostPrice.TextAlign = HorizontalAlignment.Right;
            txtOpeningStock.TextAlign = HorizontalAlignment.Right;
            txtMinStock.TextAlign = HorizontalAlignment.Right;
            txtUnit.Text = "each";

            cmbCategory.Dock = DockStyle.Fill;
            cmbCategory.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCategory.Margin = new Padding(0, 2, 8, 8);

            btnManageCategories.Text = "Manage";
            btnManageCategories.Size = new Size(90, 30);
            btnManageCategories.Margin = new Padding(0, 0, 0, 8);
            btnManageCategories.Click += delegate { ManageCategories(); };

            TableLayoutPanel categoryRow = new TableLayoutPanel();
            categoryRow.Dock = DockStyle.Top;
            categoryRow.AutoSize = true;
            categoryRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            categoryRow.ColumnCount = 2;
            categoryRow.RowCount = 1;
            categoryRow.Margin = new Padding(0);
            categoryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F));
            categoryRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            categoryRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            categoryRow.Controls.Add(cmbCategory, 0, 0);
            categoryRow.Controls.Add(btnManageCategories, 1, 0);

            cmbTax.Dock = DockStyle.Fill;
            cmbTax.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTax.Margin = new Padding(0, 2, 0, 8);

            chkTrack.Text = "Track Stock";
            chkTrack.Checked = true;
            chkTrack.AutoSize = true;
            chkTrack.Margin = new Padding(0, 6, 0, 8);

            chkActive.Text = "Active";
            chkActive.Checked = true;
            chkActive.AutoSize = true;
            chkActive.Margin = new Padding(0, 6, 0, 8);

            chkShowOnCustomerDisplay.Text = "Show On Customer Display";
            chkShowOnCustomerDisplay.AutoSize = true;
            chkShowOnCustomerDisplay.Margin = new Padding(0, 6, 0, 8);

            chkOnlineVisible.Text = "Sell Online";
            chkOnlineVisible.Checked = true;
            chkOnlineVisible.AutoSize = true;
            chkOnlineVisible.Margin = new Padding(0, 6, 0, 8);

            chkScalable.Text = "Weighted / Scalable";
            chkScalable.AutoSize = true;
            chkScalable.Margin = new Padding(0, 6, 0, 8);

            // The Value strings of these options are what Save sends as EmbeddedType and what
            // SelectEmbeddedType matches against.
            cmbEmbedded.Dock = DockStyle.Left;
            cmbEmbedded.Width = 160;
            cmbEmbedded.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbEmbedded.Margin = new Padding(0, 2, 0, 8);
            cmbEmbedded.DisplayMember = "DisplayName";
            cmbEmbedded.Items.Add(new EmbeddedTypeOption("none", "No embedded value"));
            cmbEmbedded.Items.Add(new EmbeddedTypeOption("price", "Barcode contains price"));
            cmbEmbedded.Items.Add(new EmbeddedTypeOption("weight", "Barcode contains weight"));
            cmbEmbedded.SelectedIndex = 0;

            picProductImage.Size = new Size(138, 104);
            picProductImage.SizeMode = PictureBoxSizeMode.Zoom;
            picProductImage.BorderStyle = BorderStyle.FixedSingle;
            picProductImage.BackColor = Color.White;
            picProductImage.Margin = new Padding(0, 0, 10, 0);

            btnChooseProductImage.Text = "Choose Image...";
            btnChooseProductImage.AutoSize = true;
            btnChooseProductImage.Click += delegate { ChooseProductImage(); };

            btnRemoveProductImage.Text = "Remove Image";
            btnRemoveProductImage.AutoSize = true;
            btnRemoveProductImage.Click += delegate { RemoveProductImage(); };

            FlowLayoutPanel imageButtons = new FlowLayoutPanel();
            imageButtons.Dock = DockStyle.Fill;
            imageButtons.AutoSize = true;
            imageButtons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            imageButtons.FlowDirection = FlowDirection.TopDown;
            imageButtons.WrapContents = false;
            imageButtons.Margin = new Padding(0);
            imageButtons.Controls.Add(btnChooseProductImage);
            imageButtons.Controls.Add(btnRemoveProductImage);

            FlowLayoutPanel imageRow = new FlowLayoutPanel();
            imageRow.Dock = DockStyle.Fill;
            imageRow.AutoSize = true;
            imageRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            imageRow.WrapContents = false;
            imageRow.Margin = new Padding(0, 2, 0, 8);
            imageRow.Controls.Add(picProductImage);
            imageRow.Controls.Add(imageButtons);

            // The row count passed here must cover every row index given to AddField below, or the
            // extra controls land outside the declared rows.
            TableLayoutPanel productFields = CreateFieldsTable(7);
            AddField(productFields, 0, "Internal Code", txtCode);
            AddField(productFields, 1, "Name", txtName);
            AddField(productFields, 2, "Barcode", txtBarcode);
            AddField(productFields, 3, "Category", categoryRow);
            AddField(productFields, 4, "Tax Rate", cmbTax);
            AddField(productFields, 5, "Sell Price", txtSellPrice);
            AddField(productFields, 6, "Status", chkActive);

            TableLayoutPanel inventoryFields = CreateFieldsTable(5);
            AddField(inventoryFields, 0, "Cost Price", txtCostPrice);
            AddField(inventoryFields, 1, "Opening Stock", txtOpeningStock);
            AddField(inventoryFields, 2, "Minimum Stock", txtMinStock);
            AddField(inventoryFields, 3, "Unit", txtUnit);
            AddField(inventoryFields, 4, "Stock Tracking", chkTrack);

            TableLayoutPanel optionFields = CreateFieldsTable(5);
            AddField(optionFields, 0, "Customer Display", chkShowOnCustomerDisplay);
            AddField(optionFields, 1, "Online Store", chkOnlineVisible);
            AddField(optionFields, 2, "Weighted Product", chkScalable);
            // The returned label is kept so updateScaleOptions can hide it together with the
            // combo.
            Label embeddedLabel = AddField(optionFields, 3, "Scale Barcode", cmbEmbedded);
            AddField(optionFields, 4, "Product Image", imageRow);

            // Hides and disables the scale barcode choice unless the product is weighted, and
            // resets it to "none" when unchecked. A product that is not weighted therefore always
            // saves EmbeddedType "none".
            Action updateScaleOptions = delegate
            {
                bool enabled = chkScalable.Checked;
                embeddedLabel.Visible = enabled;
                cmbEmbedded.Visible = enabled;
                cmbEmbedded.Enabled = enabled;
                if (!enabled)
                {
                    SelectEmbeddedType("none");
                }
            };
            chkScalable.CheckedChanged += delegate { updateScaleOptions(); };

            TableLayoutPanel formStack = new TableLayoutPanel();
            formStack.Dock = DockStyle.Top;
            formStack.AutoSize = true;
            formStack.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            formStack.ColumnCount = 1;
            formStack.RowCount = 3;
            formStack.Margin = new Padding(0);
            formStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F));
            formStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            formStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            formStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            formStack.Controls.Add(CreateSection("Product", productFields), 0, 0);
            formStack.Controls.Add(CreateSection("Inventory", inventoryFields), 0, 1);
            formStack.Controls.Add(CreateSection("Display & Scale", optionFields), 0, 2);
            content.Controls.Add(formStack);
            // Run once by hand because setting up the checkbox raised no CheckedChanged event, so
            // the scale row starts hidden for the unchecked default.
            updateScaleOptions();

            btnSave.Text = "Save";
            btnSave.Size = new Size(110, 38);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            // Save has no DialogResult of its own, so pressing Enter through AcceptButton only
            // closes the form when Save succeeds.
            btnSave.Click += delegate { Save(); };

            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(110, 38);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += delegate { Close(); };

            FlowLayoutPanel bottomBar = new FlowLayoutPanel();
            bottomBar.Dock = DockStyle.Fill;
            bottomBar.AutoSize = true;
            bottomBar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            bottomBar.FlowDirection = FlowDirection.RightToLeft;
            bottomBar.WrapContents = false;
            bottomBar.Padding = new Padding(16, 10, 16, 10);
            bottomBar.Margin = new Padding(0);
            bottomBar.Controls.Add(btnCancel);
            bottomBar.Controls.Add(btnSave);

            formRoot.Controls.Add(content, 0, 0);
            formRoot.Controls.Add(bottomBar, 0, 1);
            Controls.Add(formRoot);

            AcceptButton = btnSave;
            CancelButton = btnCancel;

            // Lookups must be filled before LoadItem, since LoadItem selects category and tax by
            // id among the items already present. At this point _loaded is still null and nothing
            // is selected, so LoadLookups falls back to its defaults.
            LoadLookups();
            LoadItem();
            // Hiding the button is only for display; ManageCategories checks the permission again
            // before opening.
            btnManageCategories.Visible = BackOfficePermissions.HasPermission("products.categories");
            // Focus is set on Shown rather than in the constructor, since a control cannot take
            // focus before the form is visible.
            Shown += delegate
            {
                if (_productId == 0) { txtCode.Focus(); txtCode.SelectAll(); return; }
                txtName.Focus();
                txtName.SelectAll();
            };
        }

        /// <summary>
        /// Builds a two-column grid with a fixed 165 px label column and a stretching input column,
        /// plus one auto-size row per requested row.
        /// </summary>
        private static TableLayoutPanel CreateFieldsTable(int rowCount)
        {
            TableLayoutPanel fields = new TableLayoutPanel();
            fields.Dock = DockStyle.Fill;
            fields.AutoSize = true;
            fields.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            fields.ColumnCount = 2;
            fields.RowCount = rowCount;
            fields.Padding = new Padding(12);
            fields.Margin = new Padding(0);
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165F));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            for (int index = 0; index < rowCount; index++)
            {
                fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            return fields;
        }

        /// <summary>
        /// Places a caption in column 0 and the control in column 1 of the given row, and returns
        /// the caption so callers can toggle it.
        /// </summary>
        private static Label AddField(TableLayoutPanel fields, int row, string labelText, Control control)
        {
            Label label = new Label();
            label.Text = labelText;
            label.Dock = DockStyle.Fill;
            label.AutoSize = false;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Margin = new Padding(0, 3, 12, 8);
            fields.Controls.Add(label, 0, row);
            fields.Controls.Add(control, 1, row);
            return label;
        }

        private static GroupBox CreateSection(string title, Control contents)
        {
            GroupBox section = new GroupBox();
            section.Text = title;
            section.Dock = DockStyle.Fill;
            section.AutoSize = true;
            section.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            section.Padding = new Padding(8);
            section.Margin = new Padding(0, 0, 0, 10);
            section.Controls.Add(contents);
            return section;
        }

        /// <summary>
        /// Reloads both lists while trying to keep the current choice. A combo selection wins over
        /// the loaded product's ids, which lets a refresh after Manage keep what the user picked.
        /// On the first call both are empty and the preferred ids are null.
        /// </summary>
        private void LoadLookups()
        {
            long? preferredCategoryId =
                cmbCategory.SelectedItem is LookupItem selectedCategory
                    ? (long?)selectedCategory.Id
                    : _loaded?.CategoryId;
            long? preferredTaxId =
                cmbTax.SelectedItem is TaxRateItem selectedTax
                    ? (long?)selectedTax.Id
                    : _loaded?.TaxRateId;

            // Clearing drops the selection that was captured above, which is why the preferred ids
            // are read first.
            cmbCategory.Items.Clear();
            cmbCategory.DisplayMember = "DisplayName";
            cmbTax.Items.Clear();
            cmbTax.DisplayMember = "DisplayName";

            try
            {
                using (var con = DbHelper.Open())
                {
                    var catList = DbHelper.GetPluGroups(con);
                    // An empty category list is seeded with "General" and read again. Save
                    // requires a category, so without this step a new product could never be
                    // saved.
                    if (catList.Count == 0)
                    {
                        DbHelper.InsertPluGroup(con, "General", true);
                        catList = DbHelper.GetPluGroups(con);
                    }

                    foreach (var i in catList)
                    {
                        cmbCategory.Items.Add(i);
                    }

                    // Tax entry with Id 0 stands for no tax. It is selected by default, and Save
                    // maps Id 0 to a null TaxRateId.
                    cmbTax.Items.Add(new TaxRateItem { Id = 0, Name = "(None)", Rate = 0, Active = 1 });
                    foreach (var i in DbHelper.GetTaxRates(con))
                    {
                        cmbTax.Items.Add(i);
                    }

                    if (cmbCategory.Items.Count > 0)
                    {
                        // Sets a default first and then overrides it with the preferred id. If
                        // that id is no longer in the list, the default stays selected.
                        SelectCategoryForNewProduct();
                        if (preferredCategoryId.HasValue && preferredCategoryId.Value > 0)
                        {
                            SelectLookupById(cmbCategory, preferredCategoryId);
                        }
                    }

                    if (cmbTax.Items.Count > 0)
                    {
                        cmbTax.SelectedIndex = 0;
                        if (preferredTaxId.HasValue && preferredTaxId.Value > 0)
                        {
                            SelectTaxById(cmbTax, preferredTaxId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the combos stay cleared or partly filled. Save then reports that a
                // category is required rather than sending a bad id.
                MessageBox.Show("Load failed. " + ex.Message, "Products");
            }
        }

        private void ManageCategories()
        {
            // Demand returns false when the user lacks the permission, and the dialog is not
            // opened.
            if (!BackOfficePermissions.Demand(this, "products.categories", "Product Categories")) return;
            using (var frm = new FrmPluGroups())
            {
                frm.ShowDialog(this);
            }
            // Refreshes the lists after the category dialog closes so added or renamed categories
            // appear, keeping the current selection where its id still exists.
            LoadLookups();
        }

        private void LoadItem()
        {
            if (_productId == 0) return;

            try
            {
                using (var con = DbHelper.Open())
                {
                    // If no row is found, _loaded stays null and the form remains in edit mode
                    // with default field values.
                    _loaded = ProductService.GetByProductId(con, _productId);
                }

                if (_loaded == null) return;

                txtCode.Text = _loaded.InternalCode;
                txtName.Text = _loaded.Name;
                txtBarcode.Text = _loaded.Barcode;

                // Numbers are shown in the current culture's format, which is the same culture
                // ParseDecimal uses. For example 12.5 shows as "12.50" under en-US and parses back
                // to 12.50.
                txtSellPrice.Text = _loaded.SellPrice.ToString("0.00", CultureInfo.CurrentCulture);
                txtCostPrice.Text = _loaded.CostPrice.ToString("0.00", CultureInfo.CurrentCulture);

                txtOpeningStock.Text = _loaded.StockOnHand.ToString("0.00", CultureInfo.CurrentCulture);
                // Opening stock can only be given on creation. The field shows the current stock
                // on hand and Save sends 0 for edits whatever it contains.
                txtOpeningStock.Enabled = false;

                txtMinStock.Text = _loaded.MinStock.ToString("0.00", CultureInfo.CurrentCulture);
                txtUnit.Text = _loaded.Unit;

                chkTrack.Checked = _loaded.TrackStock;
                chkActive.Checked = _loaded.Active;
                chkShowOnCustomerDisplay.Checked = _loaded.ShowOnCustomerDisplay;
                chkOnlineVisible.Checked = _loaded.OnlineVisible;
                // This assignment must come before SelectEmbeddedType. Checking the box raises
                // updateScaleOptions, and if the order were swapped the handler could never reset
                // the loaded type. Unchecking resets to "none" anyway.
                chkScalable.Checked = _loaded.Scalable;
                SelectEmbeddedType(_loaded.EmbeddedType);
                // A null image path becomes empty so the preview and the comparisons in
                // ResolveImagePathForSave see "no image".
                _selectedProductImagePath = _loaded.ImagePath ?? string.Empty;
                _removeProductImage = false;
                // Called without arguments, so the loaded path is read through the managed-storage
                // loader.
                RefreshProductImagePreview();

                if (_loaded.CategoryId.HasValue)
                {
                    SelectLookupById(cmbCategory, _loaded.CategoryId);
                }

                if (_loaded.TaxRateId.HasValue)
                {
                    SelectTaxById(cmbTax, _loaded.TaxRateId);
                }
            }
            catch (Exception ex)
            {
                btnSave.Enabled = false;
                MessageBox.Show("Load failed. " + ex.Message, "Products");
            }
        }

        /// <summary>
        /// Selects the first LookupItem with a matching id. A null or non-positive id, or no match,
        /// leaves the current selection as it is.
        /// </summary>
        private void SelectLookupById(ComboBox combo, long? id)
        {
            if (!id.HasValue || id.Value <= 0) return;
            foreach (object o in combo.Items)
            {
                var li = o as LookupItem;
                if (li == null || li.Id != id.Value) continue;
                combo.SelectedItem = o;
                return;
            }
        }

        /// <summary>
        /// Same search as SelectLookupById but for tax items. Id 0, the "(None)" entry, is skipped
        /// here because it is already selected by default.
        /// </summary>
        private void SelectTaxById(ComboBox combo, long? id)
        {
            if (!id.HasValue || id.Value <= 0) return;
            foreach (object o in combo.Items)
            {
                var li = o as TaxRateItem;
                if (li == null || li.Id != id.Value) continue;
                combo.SelectedItem = o;
                return;
            }
        }

        private void Save()
        {
            // Only validation done before building the request. Names, codes and prices are passed
            // on as typed, with blank numbers becoming 0; an unparsable number fails the save.
            LookupItem category = cmbCategory.SelectedItem as LookupItem;
            if (category == null || category.Id <= 0)
            {
                MessageBox.Show("Category is required.", "Products");
                return;
            }

            // Declared outside the try so the catch can tell whether an image was already copied
            // into storage. If CopyToManagedStore throws inside the initializer, request stays
            // null and no cleanup runs.
            ProductSaveRequest request = null;

            try
            {
                TaxRateItem taxItem = cmbTax.SelectedItem as TaxRateItem;

                EmbeddedTypeOption selectedEmbedded = cmbEmbedded.SelectedItem as EmbeddedTypeOption;

                // StockItemId comes from the loaded row and is null when adding. ImagePath is
                // resolved last, and that call may copy a file into managed storage as a side
                // effect.
                request = new ProductSaveRequest
                {
                    ProductId = _productId > 0 ? (long?)_productId : null,
                    StockItemId = _loaded != null ? (long?)_loaded.StockItemId : null,

                    InternalCode = (txtCode.Text ?? "").Trim(),
                    Name = (txtName.Text ?? "").Trim(),
                    Barcode = (txtBarcode.Text ?? "").Trim(),

                    CategoryId = category.Id,
                    TaxRateId = taxItem != null && taxItem.Id > 0 ? (long?)taxItem.Id : null,

                    SellPrice = ParseDecimal(txtSellPrice.Text),
                    CostPrice = ParseDecimal(txtCostPrice.Text),

                    OpeningStock = _productId == 0 ? ParseDecimal(txtOpeningStock.Text) : 0m,
                    MinStock = ParseDecimal(txtMinStock.Text),

                    TrackStock = chkTrack.Checked,
                    Active = chkActive.Checked,
                    ShowOnCustomerDisplay = chkShowOnCustomerDisplay.Checked,
                    OnlineVisible = chkOnlineVisible.Checked,
                    Scalable = chkScalable.Checked,
                    EmbeddedType = selectedEmbedded != null ? selectedEmbedded.Value : "none",
                    Unit = (txtUnit.Text ?? "").Trim(),
                    ImagePath = ResolveImagePathForSave()
                };

                using (var con = DbHelper.Open())
                {
                    if (_productId == 0)
                    {
                        ProductService.CreateSimpleProduct(con, request);
                    }
                    else
                    {
                        ProductService.UpdateSimpleProduct(con, request);
                    }
                }

                // Runs only after the service call has returned. If the stored path changed
                // (replaced, or removed so the new path is null), the old managed image is
                // deleted, because the product no longer refers to it. Comparison ignores case,
                // matching the Windows file system.
                string previousImagePath = _loaded == null ? string.Empty : _loaded.ImagePath;
                if (!string.Equals(previousImagePath, request.ImagePath, StringComparison.OrdinalIgnoreCase))
                {
                    ProductImageStorage.DeleteManagedImage(previousImagePath);
                }

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Rolls back a copy made by ResolveImagePathForSave. It is deleted only when it
                // differs from the loaded path, so a failed save never removes the image the
                // product still uses.
                if (request != null && !string.IsNullOrWhiteSpace(request.ImagePath))
                {
                    string previousImagePath = _loaded == null ? string.Empty : _loaded.ImagePath;
                    if (!string.Equals(request.ImagePath, previousImagePath, StringComparison.OrdinalIgnoreCase))
                    {
                        ProductImageStorage.DeleteManagedImage(request.ImagePath);
                    }
                }

                MessageBox.Show("Save failed. " + ex.Message, "Products");
            }
        }

        /// <summary>
        /// Only records the choice and previews it; nothing is copied until Save.
        /// </summary>
        private void ChooseProductImage()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose Product Image";
                dialog.Filter = "Product images|*.jpg;*.jpeg;*.png;*.webp|All files|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                _selectedProductImagePath = dialog.FileName;
                _removeProductImage = false;

                // A picked file is outside managed storage, so the preview goes through the file
                // loader rather than the managed one.
                RefreshProductImagePreview(dialog.FileName, managedPath: false);
            }
        }

        /// <summary>
        /// Removal is only recorded here. The stored image is deleted by Save after the update
        /// succeeds, and closing with Cancel keeps it.
        /// </summary>
        private void RemoveProductImage()
        {
            _selectedProductImagePath = string.Empty;
            _removeProductImage = true;

            RefreshProductImagePreview();
        }

        /// <summary>
        /// Resolves the path in three cases. Removed gives null. A selection that differs from the
        /// loaded path is copied and the copy's path is returned. Anything else keeps the loaded
        /// path, or null when adding. For example, a product loaded with "a.png" and left unchanged
        /// returns "a.png" with no copy.
        /// </summary>
        private string ResolveImagePathForSave()
        {
            if (_removeProductImage)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(_selectedProductImagePath))
            {
                string previousImagePath = _loaded == null ? string.Empty : _loaded.ImagePath;

                if (!string.Equals(_selectedProductImagePath, previousImagePath, StringComparison.OrdinalIgnoreCase))
                {
                    return ProductImageStorage.CopyToManagedStore(_selectedProductImagePath);
                }
            }

            return _loaded == null ? null : _loaded.ImagePath;
        }

        /// <summary>
        /// A null path means the current selection, which is assumed to be a managed path. The
        /// chooser passes the file path with managedPath false.
        /// </summary>
        private void RefreshProductImagePreview(string path = null, bool managedPath = true)
        {
            // The box is cleared before the old image is disposed so it never holds a disposed
            // image. Each refresh releases the previous bitmap.
            Image oldPreview = picProductImage.Image;
            picProductImage.Image = null;
            if (oldPreview != null)
            {
                oldPreview.Dispose();
            }

            string source = path ?? _selectedProductImagePath;
            // Both an empty selection and a pending removal leave the box blank.
            if (string.IsNullOrWhiteSpace(source) || _removeProductImage)
            {
                return;
            }

            try
            {
                if (managedPath)
                {
                    picProductImage.Image = ProductImageStorage.LoadPreview(source);
                }
                else
                {
                    picProductImage.Image = ProductImageStorage.LoadPreviewFromFile(source);
                }
            }
            catch
            {
                // keep the placeholder when the image cannot be previewed.
            }
        }

        /// <summary>
        /// The preview image is created by this form and is not released by the PictureBox, so it
        /// is disposed here together with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && picProductImage.Image != null)
            {
                picProductImage.Image.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Pairs the stored code (Value) with the text shown in the combo through DisplayMember
        /// "DisplayName".
        /// </summary>
        private sealed class EmbeddedTypeOption
        {
            public EmbeddedTypeOption(string value, string displayName)
            {
                Value = value;
                DisplayName = displayName;
            }

            public string Value { get; private set; }
            public string DisplayName { get; private set; }
        }

        /// <summary>
        /// Blank input gives 0 and text that fails to parse throws. For example, "abc" throws and
        /// "1,234.50" under en-US returns 1234.50, since NumberStyles.Number allows group
        /// separators.
        /// </summary>
        private decimal ParseDecimal(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return 0m;

            decimal value;
            if (!decimal.TryParse(input, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
                throw new FormatException("\"" + input + "\" is not a number.");
            return value;
        }

        /// <summary>
        /// Always selects the first item. In add mode it then prefers a category named "General",
        /// ignoring case. Edits keep the first item until a preferred or loaded id overrides it.
        /// </summary>
        private void SelectCategoryForNewProduct()
        {
            cmbCategory.SelectedIndex = 0;

            if (_productId != 0)
            {
                return;
            }

            foreach (object item in cmbCategory.Items)
            {
                LookupItem category = item as LookupItem;
                if (category != null && string.Equals(category.Name, "General", StringComparison.OrdinalIgnoreCase))
                {
                    cmbCategory.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Trims and lower-cases the value before matching, so " Weight " selects the weight
        /// option. Null, blank or unknown values fall back to the first option, "none".
        /// </summary>
        private void SelectEmbeddedType(string value)
        {
            string normalized = string.IsNullOrWhiteSpace(value) ? "none" : value.Trim().ToLowerInvariant();
            foreach (object item in cmbEmbedded.Items)
            {
                EmbeddedTypeOption option = item as EmbeddedTypeOption;
                if (option == null || option.Value != normalized)
                {
                    continue;
                }

                cmbEmbedded.SelectedItem = item;
                return;
            }

            cmbEmbedded.SelectedIndex = 0;
        }
    }
}
