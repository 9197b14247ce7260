/*
 * One test per Back Office product and stock job, worked through its screen as a user would (the
 * form's own boxes, lists and buttons): product add and edit with an image, product CSV import,
 * receive stock and stock count, stock transfer, GRV. Each checks what the job leaves in the
 * database (rows, stock on hand, prices, image files). ScreenScript.Dialogs answers the message
 * boxes the screens show and keeps their texts for the asserts. They share the machine-db-config
 * collection with BackOfficeJobTests, since they move RuntimePaths' root.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using NORRELIX.Shared;
using Xunit;
using static NORRELIX.BackOffice.Tests.ScreenScript;

namespace NORRELIX.BackOffice.Tests
{
    [Collection("machine-db-config")]
    public class BackOfficeStockJobTests
    {
        /// <summary>
        /// Adds a product through the form with an opening stock and an image, then reopens it for
        /// editing and changes the name, price and image. Checks the stored record and which image
        /// file is left on disk.
        /// </summary>
        [Fact]
        public void ProductAddAndEdit_WithAnImage_SavesTheProductStockAndImage()
        {
            // DbHelper.Open and the forms take no database argument. While this scope is alive
            // they reach db, and the reads through Product(db, ...) depend on that.
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                using (var conn = DbHelper.Open())
                {
                    DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1 });
                    // Bakery is the only group, so the add form is expected to have it already
                    // selected in cmbCategory.
                    DbHelper.InsertPluGroup(conn, "Bakery", true);
                }
                // Each file has one pixel in a different colour, so the two images differ in their
                // bytes and can be told apart after the edit.
                string png = SmallPng(db, "first.png", Color.Red);
                string png2 = SmallPng(db, "second.png", Color.Blue);

                // Dialogs is disposed before the form, because nested usings unwind in reverse
                // order.
                using (var add = new FrmProductEditSimple())
                using (var dialogs = new Dialogs())
                {
                    add.Show();
                    Set(add, "txtCode", "B100");
                    Set(add, "txtName", "White Bread");
                    Set(add, "txtBarcode", "6001000000017");
                    Set(add, "txtSellPrice", "15.50");
                    Set(add, "txtCostPrice", "9.25");
                    // The opening stock of 12 becomes the product's StockOnHand, as the tuple
                    // assert after saving shows.
                    Set(add, "txtOpeningStock", "12");
                    Assert.Equal("Bakery", ((LookupItem)Field<ComboBox>(add, "cmbCategory").SelectedItem).Name);
                    // Sets the file the form would otherwise get from its Choose Image file
                    // dialog, which a test cannot drive.
                    ChooseImage(add, png);
                    Click(add, "btnSave");
                    // No text recorded means the save raised no validation or error box.
                    Assert.Empty(dialogs.Texts);
                    Assert.Equal(DialogResult.OK, add.DialogResult);
                }

                ProductRecord saved = Product(db, "B100");
                // One tuple assert compares all five values at once, so a failure shows them all
                // together.
                Assert.Equal(("White Bread", "6001000000017", 15.50m, 9.25m, 12m), (saved.Name, saved.Barcode, saved.SellPrice, saved.CostPrice, saved.StockOnHand));
                string firstImage = saved.ImagePath;
                // The image is copied into the product uploads folder rather than kept at its
                // source path, and the byte comparison proves it is an exact copy.
                Assert.StartsWith(RuntimePaths.WebUploadsProductsDir, firstImage);
                Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(firstImage));

                // Passing the product id opens the form on the saved product, so its boxes come
                // back filled.
                using (var edit = new FrmProductEditSimple(saved.ProductId))
                {
                    edit.Show();
                    Assert.Equal("White Bread", Field<TextBox>(edit, "txtName").Text);
                    // Opening stock is locked when editing, so the edit below cannot change the 12
                    // on hand.
                    Assert.False(Field<TextBox>(edit, "txtOpeningStock").Enabled);
                    Assert.NotNull(Field<PictureBox>(edit, "picProductImage").Image);
                    Set(edit, "txtName", "Brown Bread");
                    Set(edit, "txtSellPrice", "16.00");
                    ChooseImage(edit, png2);
                    Click(edit, "btnSave");
                    Assert.Equal(DialogResult.OK, edit.DialogResult);
                }

                ProductRecord edited = Product(db, "B100");
                Assert.Equal(("Brown Bread", 16.00m, 12m), (edited.Name, edited.SellPrice, edited.StockOnHand));
                // Choosing a new image stores it under a new path and deletes the old file, so the
                // first path must no longer exist.
                Assert.NotEqual(firstImage, edited.ImagePath);
                Assert.True(File.Exists(edited.ImagePath));
                Assert.False(File.Exists(firstImage));
            }
        }

        [Fact]
        public void ProductCsvImport_PreviewsThenCreatesAndUpdatesProducts()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                using (var conn = DbHelper.Open())
                {
                    DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1 });
                    DbHelper.InsertPluGroup(conn, "Soft Drinks", true);
                    long groupId = DbHelper.GetPluGroups(conn).Single().Id;
                    ProductService.CreateSimpleProduct(conn, new ProductSaveRequest { InternalCode = "P1001", Name = "Cola", CategoryId = groupId, SellPrice = 11m, OpeningStock = 5m, TrackStock = true, Active = true });
                }
                // Naming the file after the test database keeps its CSV apart from any other
                // database's import file in the shared temp folder.
                string csv = Path.Combine(Path.GetTempPath(), db.Name + "-products.csv");
                // Three rows, one for each outcome. P1001 already exists and is updated. P2001 is
                // new and names a category that does not exist yet. P3001 has the sell price "abc"
                // and must be rejected, which gives the summary's Ready 2, Errors 1.
                File.WriteAllText(csv,
                    "code,name,barcode,category,sell_price,cost_price,opening_stock,min_stock,track_stock,active,unit,tax_rate,scalable,embedded_type,image_path,show_on_customer_display,sell_online\r\n" +
                    "P1001,Cola 330ml,6001234567890,Soft Drinks,12.50,8.00,24,6,1,1,each,,0,none,,1,1\r\n" +
                    "P2001,Bananas,,Fruit and Veg,24.99,15.00,10,0,1,1,kg,,1,weight,,0,1\r\n" +
                    "P3001,No Price,,Soft Drinks,abc,,,,1,1,each,,0,none,,0,1\r\n");
                try
                {
                    using (var form = new FrmProductImportCsv())
                    using (var dialogs = new Dialogs())
                    {
                        form.Show();
                        Set(form, "txtFile", csv);
                        // Without this box checked, the "Fruit and Veg" category for Bananas would
                        // not be created.
                        Field<CheckBox>(form, "chkCreateCategories").Checked = true;
                        Click(form, "btnLoad");
                        ListView preview = Field<ListView>(form, "lvPreview");
                        // The preview lists every row, the failing one included, even though only
                        // two are imported.
                        Assert.Equal(3, preview.Items.Count);
                        Assert.StartsWith("Preview loaded. Ready: 2. Errors: 1.", Field<Label>(form, "lblSummary").Text);

                        Click(form, "btnImport");
                        // Created 1 is Bananas and Updated 1 is Cola. The rejected row is counted
                        // in neither.
                        Assert.Equal("Import complete.\r\n\r\nCreated: 1\r\nUpdated: 1", dialogs.Texts.Single());
                    }

                    ProductRecord cola = Product(db, "P1001");
                    // Name, barcode and prices come from the CSV, but stock stays at the 5 from
                    // creation even though the row says opening_stock 24. An update leaves stock
                    // on hand alone.
                    Assert.Equal(("Cola 330ml", "6001234567890", 12.50m, 8.00m, 5m), (cola.Name, cola.Barcode, cola.SellPrice, cola.CostPrice, cola.StockOnHand));
                    ProductRecord bananas = Product(db, "P2001");
                    // The scalable flag 1 is read as true, and embedded_type "weight" is kept as
                    // written.
                    Assert.Equal(("Bananas", "Fruit and Veg", 24.99m, 10m, true, "weight"),
                        (bananas.Name, bananas.CategoryName, bananas.SellPrice, bananas.StockOnHand, bananas.Scalable, bananas.EmbeddedType));
                    // The row with a bad price creates no product at all.
                    Assert.Null(Product(db, "P3001"));
                }
                finally
                {
                    // The temporary CSV is deleted even when an assert above fails.
                    File.Delete(csv);
                }
            }
        }

        /// <summary>
        /// Receives stock into one product, then counts it down and applies the same count a second
        /// time. Checks the on-hand figures and the movement rows each step books.
        /// </summary>
        [Fact]
        public void ReceiveStockAndStockCount_BookMovementsAndSetOnHand()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                using (var conn = DbHelper.Open())
                {
                    DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1 });
                    DbHelper.InsertPluGroup(conn, "Dairy", true);
                    long groupId = DbHelper.GetPluGroups(conn).Single().Id;
                    ProductService.CreateSimpleProduct(conn, new ProductSaveRequest { InternalCode = "M100", Name = "Milk 1L", CategoryId = groupId, SellPrice = 18m, CostPrice = 10m, OpeningStock = 4m, TrackStock = true, Active = true });
                    // M200 has no opening stock, so it stays at 0 and shows that the count touches
                    // only the selected item.
                    ProductService.CreateSimpleProduct(conn, new ProductSaveRequest { InternalCode = "M200", Name = "Milk 2L", CategoryId = groupId, SellPrice = 30m, TrackStock = true, Active = true });
                }

                using (var form = new FrmReceiveStockSimple())
                using (var dialogs = new Dialogs())
                {
                    form.Show();
                    Set(form, "txtSearch", "M100");
                    Click(form, "btnSearch");
                    // The list is filled by the search, so the item must be searched for before it
                    // can be selected.
                    Select(Field<ListView>(form, "lvItems"), "M100");
                    // On hand is shown with two decimals: the opening 4 appears as "4.00".
                    Assert.Equal("4.00", Field<Label>(form, "lblOnHand").Text);
                    Set(form, "txtQty", "6");
                    Set(form, "txtCost", "11.50");
                    // Receiving 6 at 11.50 takes 4 to 10 on hand and replaces the cost of 10 with
                    // 11.50, rather than averaging it.
                    Click(form, "btnReceive");
                    Assert.Equal(new[] { "Stock received." }, dialogs.Texts);
                }
                ProductRecord received = Product(db, "M100");
                Assert.Equal((10m, 11.50m), (received.StockOnHand, received.CostPrice));

                using (var form = new FrmStockCountSimple())
                using (var dialogs = new Dialogs())
                {
                    form.Show();
                    Select(Field<ListView>(form, "lvItems"), "M100");
                    // The counted box starts at the current on hand, which is 10 after the
                    // receipt.
                    Assert.Equal("10.00", Field<TextBox>(form, "txtCounted").Text);
                    Set(form, "txtCounted", "7");
                    // The button is found by its caption, not by a field name.
                    Press(form, "Apply Count");
                    Select(Field<ListView>(form, "lvItems"), "M100");
                    // The box now holds 7 against 7 on hand, so the second apply has nothing to
                    // change and shows a different message.
                    Press(form, "Apply Count");
                    Assert.Equal(new[] { "Stock count applied.", "No stock change was needed." }, dialogs.Texts);
                }
                Assert.Equal(7m, Product(db, "M100").StockOnHand);
                Assert.Equal(0m, Product(db, "M200").StockOnHand);
                // The list is reversed so it reads oldest first. Opening 4 is booked as an
                // adjustment, the receipt as transfer_in 6, and the count 7 − 10 as stock_take −3,
                // which adds up to 7. The format "0.##" drops trailing zeros.
                using (var conn = DbHelper.Open())
                    Assert.Equal(new[] { "adjustment 4", "transfer_in 6", "stock_take -3" },
                        DbHelper.GetStockMovements(conn, DbHelper.GetDefaultStoreId(conn), null, null).AsEnumerable().Reverse().Select(m => m.Reason + " " + m.Qty.ToString("0.##")));
            }
        }

        [Fact]
        public void StockTransfer_MovesStockToTheOtherStore_AndRefusesMoreThanOnHand()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                // The insert calls return no id, so both store ids are looked up by code
                // afterwards.
                long mainId, branchId;
                using (var conn = DbHelper.Open())
                {
                    DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1 });
                    DbHelper.InsertStore(conn, new StoreItem { Code = "S02", Name = "Branch", Active = 1 });
                    mainId = DbHelper.GetStores(conn).Single(s => s.Code == "S01").Id;
                    branchId = DbHelper.GetStores(conn).Single(s => s.Code == "S02").Id;
                    DbHelper.InsertPluGroup(conn, "Dry", true);
                    // The opening stock of 10 lands in S01, the source store read at the end of
                    // the test.
                    ProductService.CreateSimpleProduct(conn, new ProductSaveRequest { InternalCode = "F100", Name = "Flour", CategoryId = DbHelper.GetPluGroups(conn).Single().Id, SellPrice = 30m, OpeningStock = 10m, TrackStock = true, Active = true });
                }

                using (var form = new FrmStockTransfer())
                using (var dialogs = new Dialogs())
                {
                    form.Show();
                    // Only the destination is chosen. The source is left as the form sets it, and
                    // the later reads show it is S01.
                    Field<ComboBox>(form, "cmbTo").SelectedItem = Field<ComboBox>(form, "cmbTo").Items.Cast<StoreItem>().Single(s => s.Code == "S02");
                    Set(form, "txtSku", "F100");
                    Set(form, "txtQty", "4");
                    Click(form, "btnAdd");
                    // Adding resolves the SKU to its product name in the line's second column.
                    Assert.Equal("Flour", Field<ListView>(form, "lvItems").Items[0].SubItems[1].Text);
                    // The first save moves 4, leaving 6 in S01.
                    Click(form, "btnSave");

                    Set(form, "txtSku", "F100");
                    // Asking for 7 is more than the 6 left, so this save must be refused.
                    Set(form, "txtQty", "7");
                    Click(form, "btnAdd");
                    Click(form, "btnSave");
                    // Messages are kept in the order the boxes appeared.
                    Assert.Equal(new[] { "Transfer completed", "Transfer failed. Insufficient stock for SKU: F100" }, dialogs.Texts);
                }

                using (var conn = DbHelper.Open())
                {
                    // The branch has no stock row before the transfer, so the transfer creates it.
                    // Only one row per store exists afterwards.
                    StockItem source = DbHelper.GetStockItemsByStore(conn, mainId).Single();
                    StockItem target = DbHelper.GetStockItemsByStore(conn, branchId).Single();
                    Assert.Equal(("F100", "Flour"), (target.Sku, target.Name));
                    // 10 − 4 = 6 at the source and 4 at the target. The refused transfer changed
                    // neither.
                    Assert.Equal((6m, 4m), (DbHelper.GetStockOnHand(conn, source.Id), DbHelper.GetStockOnHand(conn, target.Id)));
                }
            }
        }

        [Fact]
        public void Grv_BooksTheLinesStockCostAndVatTotals()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                using (var conn = DbHelper.Open())
                {
                    // The store is VAT-registered, and the supplier's rate of 0.15 later shows as
                    // "15" in txtDefaultVatRate.
                    DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1, VatRegistered = true });
                    DbHelper.InsertSupplier(conn, "Acme Mills", "", "", "", true, 0.15m, true, "", true);
                    DbHelper.InsertStockItem(conn, "A100", "Cake Flour 1kg", 90m, "each", true, true);
                }

                using (var form = new FrmGrv())
                using (var dialogs = new Dialogs())
                {
                    form.Show();
                    // Processes pending window messages, so anything the form queued while loading
                    // has run before its boxes are read.
                    Application.DoEvents();
                    Assert.Equal("15", Field<TextBox>(form, "txtDefaultVatRate").Text);
                    Set(form, "txtInvoice", "INV-77");
                    DataGridView grid = Field<DataGridView>(form, "grid");
                    // Typing a SKU fills name, cost (90 shown as "90.00"), taxable flag and VAT
                    // rate from the stock item.
                    TypeCell(grid, 0, "SKU", "A100");
                    Assert.Equal(new object[] { "Cake Flour 1kg", "90.00", true, "15" },
                        new[] { "Name", "CostInput", "Taxable", "VATRate" }.Select(c => grid.Rows[0].Cells[c].Value));
                    TypeCell(grid, 0, "Qty", "3");
                    // A CostInput of 115 is taken as VAT-inclusive. 115 ÷ 1.15 gives 100 ex VAT,
                    // so 3 units make 300 ex VAT, 45 VAT and 345 in total.
                    TypeCell(grid, 0, "CostInput", "115");
                    Assert.Equal(("VAT: 45.00", "Total Inc VAT: 345.00"), (Field<Label>(form, "lblVatAmt").Text, Field<Label>(form, "lblTotal").Text));
                    Click(form, "btnSave");
                    Assert.StartsWith("GRV saved. No: GRV-", dialogs.Texts[0]);
                    // Only the prefix of the second recorded text is checked.
                    Assert.StartsWith("dialog: ", dialogs.Texts[1]);
                    Assert.Equal(2, dialogs.Texts.Count);
                    // After saving, the grid is cleared down to its blank new-entry row.
                    Assert.Equal(0, grid.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
                }

                using (var conn = DbHelper.Open())
                {
                    // CONCAT_WS joins the columns with spaces, and the decimals come back with
                    // four places.
                    using (var cmd = new MySqlCommand("SELECT CONCAT_WS(' ', supplier_name, invoice_no, subtotal_ex_vat, vat_amount, total_inc_vat) FROM grv_headers;", conn))
                        Assert.Equal("Acme Mills INV-77 300.0000 45.0000 345.0000", Convert.ToString(cmd.ExecuteScalar()));
                    StockItem item = DbHelper.GetStockItemsByStore(conn, DbHelper.GetDefaultStoreId(conn)).Single();
                    using (var cmd = new MySqlCommand("SELECT CONCAT_WS(' ', stock_item_id, description, qty, cost_ex_vat, line_total_inc_vat) FROM grv_items;", conn))
                        Assert.Equal(item.Id + " Cake Flour 1kg 3.0000 100.0000 345.0000", Convert.ToString(cmd.ExecuteScalar()));
                    // The receipt books 3 on hand and overwrites the item's cost of 90 with the
                    // ex-VAT 100.
                    Assert.Equal((3m, 100m), (DbHelper.GetStockOnHand(conn, item.Id), item.CostPrice));
                }
            }
        }

        /// <summary>Types text into a grid cell as the user does: select, edit, leave.</summary>
        private static void TypeCell(DataGridView grid, int row, string column, string text)
        {
            grid.CurrentCell = grid.Rows[row].Cells[column];
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
            // Marks the cell as changed, as a key press would, so EndEdit commits the typed text
            // into the cell's value.
            grid.NotifyCurrentCellDirty(true);
            grid.EndEdit();
            // Lets handlers the edit queued, such as line totals and lookups, run before the
            // caller reads the grid.
            Application.DoEvents();
        }

        private static void ChooseImage(FrmProductEditSimple form, string file)
        {
            // What Choose Image... keeps from its file dialog.
            typeof(FrmProductEditSimple).GetField("_selectedProductImagePath", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, file);
        }

        private static string SmallPng(TestDatabase db, string name, Color color)
        {
            // The database name in the file name keeps different test databases from sharing image
            // files.
            string file = Path.Combine(RuntimePaths.PrinoRiaRoot, db.Name + "-" + name);
            // Bitmap.Save needs the folder to exist already.
            Directory.CreateDirectory(RuntimePaths.PrinoRiaRoot);
            using (var image = new Bitmap(4, 3))
            {
                // Only one pixel is set, which is enough to make the two images' bytes differ.
                image.SetPixel(1, 1, color);
                image.Save(file, ImageFormat.Png);
            }
            return file;
        }

        private static ProductRecord Product(TestDatabase db, string code)
        {
            using (var conn = DbHelper.Open())
            {
                // Search can return more than the exact code, so the match is narrowed to
                // InternalCode. The full record, with stock and image path, is then read by id.
                ProductRecord found = ProductService.Search(conn, code).SingleOrDefault(p => p.InternalCode == code);
                // Returns null when no product has the code, which the CSV import test relies on
                // for the rejected row.
                return found == null ? null : ProductService.GetByProductId(conn, found.ProductId);
            }
        }
    }
}
