/*
 * One test per Back Office job of the screens and services behind the licence check: login and the
 * main window's menus, the licence refusal, user import and edit, scale programming, and backup and
 * restore. The screens open their own connections through DbHelper.Open, which reads the shared
 * database settings under RuntimePaths, so those tests move RuntimePaths' root to a scratch folder
 * with settings for their scratch database (MachineDbConfigScope); they share one collection so
 * they never run at the same time.
 */
using System;
using System.Collections.Generic;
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
    /// <summary>
    /// Screens in this class read the database settings through RuntimePaths' static root; this
    /// collection keeps the tests that move that root from running together.
    /// </summary>
    [Collection("machine-db-config")]
    public class BackOfficeJobTests
    {
        [Fact]
        public void AdminLogin_OpensMainWindow_AndEachMenuOpensItsScreenOnce()
        {
            using (var db = new TestDatabase())
            using (new MachineDbConfigScope(db))
            {
                using (FrmMain main = LoginAndShowMain())
                {
                    Assert.Equal("Admin", BackOfficeSession.Username);
                    TabControl tabs = Field<TabControl>(main, "tabs");
                    Assert.IsType<FrmDashboard>(tabs.SelectedTab.Tag);

                    // The menu is taken to be the parent of the Exit button, and every other
                    // button in it is a menu entry, in the order they appear.
                    Control menu = AllControls(main).OfType<Button>().Single(b => b.Text == "Exit").Parent;
                    List<Button> menuButtons = menu.Controls.OfType<Button>().Where(b => b.Text != "Exit").ToList();
                    Assert.Equal(new[] { "Dashboard", "Products", "Suppliers", "Debtors", "Stores", "Orders", "Reports", "Admin" },
                        menuButtons.Select(b => b.Text));

                    var opened = new List<Form>();
                    foreach (Button button in menuButtons)
                    {
                        // DoEvents lets the click's work finish before the selected tab is read;
                        // each tab's Tag holds the screen form it shows.
                        button.PerformClick();
                        Application.DoEvents();
                        opened.Add((Form)tabs.SelectedTab.Tag);
                    }
                    Assert.Equal(new[] { typeof(FrmDashboard), typeof(FrmProductsSimple), typeof(FrmSuppliersMenu), typeof(FrmDebtors),
                        typeof(FrmStoresMenu), typeof(FrmOrderManagement), typeof(FrmReports), typeof(FrmAdminMenu) }, opened.Select(f => f.GetType()));

                    // A second round of clicks must not add tabs: a screen that is already open is
                    // reused instead of being opened again.
                    int pageCount = tabs.TabPages.Count;
                    foreach (Button button in menuButtons)
                    {
                        button.PerformClick();
                        Application.DoEvents();
                    }
                    Assert.Equal(pageCount, tabs.TabPages.Count);

                    // A sub-menu's Back closes its own tab.
                    Form admin = opened.Last();
                    // The Admin sub-menu is the last screen opened; pressing its Back button must
                    // remove exactly its own tab, leaving one tab fewer.
                    Assert.Contains(tabs.TabPages.Cast<TabPage>(), p => p.Tag == admin);
                    AllControls(admin).OfType<Button>().Single(b => b.Text == "Back").PerformClick();
                    Assert.DoesNotContain(tabs.TabPages.Cast<TabPage>(), p => p.Tag == admin);
                    Assert.Equal(pageCount - 1, tabs.TabPages.Count);
                }
                // The login sets static session state, so the session is cleared before the
                // scratch database and the settings root go away.
                BackOfficeSession.Clear();
            }
        }

        [Fact]
        public void LicenseCheck_RefusesNoLicenceAndATamperedOne_AndInstallsNothing()
        {
            using (var db = new TestDatabase())
            using (var conn = db.Open())
            {
                // A freshly made database holds no licence, so the check reports it as missing
                // rather than as invalid.
                LicenseValidationResult missing = LicenseService.ValidateInstalledLicense(conn);
                Assert.False(missing.IsLicenseUsable);
                Assert.True(missing.IsMissing);
                Assert.Equal("LICENSE_MISSING", missing.ErrorCode);

                // A well-formed payload for store S01; it is used twice below, once inside a
                // licence file and once written straight into config.
                const string payload = "{\"version\":2,\"license_id\":\"L-1\",\"product\":\"PrinoRia\",\"edition\":\"store\",\"customer_name\":\"Shop\"," +
                                       "\"term_code\":\"perpetual\",\"store_code\":\"S01\",\"starts_utc\":\"2024-01-01T00:00:00Z\",\"grace_days\":0," +
                                       "\"issued_utc\":\"2024-01-01T00:00:00Z\",\"modules\":[\"all\"]}";
                string file = Path.Combine(Path.GetTempPath(), db.Name + "-license.json");
                // The file wraps the payload with a base64 signature of 256 bytes;
                // InstallLicenseFile refuses it, and the following check shows that nothing was
                // installed.
                File.WriteAllText(file, "{\"payload\":" + payload + ",\"signature\":\"" + Convert.ToBase64String(new byte[256]) + "\"}");
                try
                {
                    LicenseValidationResult tampered = LicenseService.InstallLicenseFile(conn, file);
                    Assert.False(tampered.IsLicenseUsable);
                    Assert.False(tampered.IsValidSignature);
                    Assert.Equal("SIGNATURE_INVALID", tampered.ErrorCode);
                    Assert.True(LicenseService.ValidateInstalledLicense(conn).IsMissing);
                }
                finally
                {
                    // The licence file is deleted whether or not the asserts pass.
                    File.Delete(file);
                }

                long storeId = DbHelper.GetOrCreateDefaultStoreId(conn);
                // The payload is written straight into config, skipping the install step, with a
                // signature that isn't base64; validation still refuses it as SIGNATURE_INVALID
                // instead of throwing.
                DbHelper.SetConfigValue(conn, storeId, "license_payload", payload);
                DbHelper.SetConfigValue(conn, storeId, "license_signature", "not-base64!");
                LicenseValidationResult stored = LicenseService.ValidateInstalledLicense(conn);
                Assert.False(stored.IsLicenseUsable);
                Assert.Equal("SIGNATURE_INVALID", stored.ErrorCode);

                // An offline activation code is refused with FINGERPRINT_MISMATCH and doesn't make
                // the licence usable.
                LicenseValidationResult code = LicenseService.InstallOfflineActivation(conn, "eyJ2ZXJzaW9uIjoxfQ==");
                Assert.False(code.IsLicenseUsable);
                Assert.Equal("FINGERPRINT_MISMATCH", code.ErrorCode);
            }
        }

        [Fact]
        public void UserImportAndUserEdit_WriteUsersAndRoles()
        {
            using (var db = new TestDatabase())
            using (new MachineDbConfigScope(db))
            {
                string csv = Path.Combine(Path.GetTempPath(), db.Name + "-users.csv");
                // The header counts as row 1. Row 3 has an empty name, an Active value of "no" and
                // two roles in quotes; row 4 has no PIN; row 5 repeats the username of row 2.
                File.WriteAllText(csv,
                    "Username,Name,PIN,Active,Roles\r\n" +
                    "jane,Jane Smith,4321,1,cashier\r\n" +
                    "mike,,5678,no,\"Supervisor; cashier\"\r\n" +
                    "nopin,No Pin,,1,cashier\r\n" +
                    "jane,Again,1111,1,\r\n");
                try
                {
                    using (var conn = DbHelper.Open())
                    {
                        DbHelper.EnsureDefaultRoles(conn);
                        // With false as the third argument the unknown role blocks the second data
                        // row, and the message names the role in lower case.
                        List<UserImportPreviewRow> strict = UserCsvImportService.BuildPreview(conn, csv, false);
                        Assert.Equal("Role not found: supervisor", strict[1].Message);

                        // With true the unknown role no longer blocks the row: rows 2 and 3 can be
                        // imported, while the row without a PIN and the repeated username can't.
                        List<UserImportPreviewRow> preview = UserCsvImportService.BuildPreview(conn, csv, true);
                        Assert.Equal(new[] { true, true, false, false }, preview.Select(r => r.CanImport));
                        Assert.Equal(new[] { 2, 3, 4, 5 }, preview.Select(r => r.RowNumber));

                        UserImportResult result = UserCsvImportService.ImportPreview(conn, preview, true);
                        // Only the two importable rows are written, both as new users; the rows
                        // that were blocked are not counted as failures.
                        Assert.Equal((2, 0, 0), (result.Created, result.Updated, result.Failed));
                    }

                    UserItem mike;
                    using (var conn = DbHelper.Open())
                    {
                        List<UserItem> users = DbHelper.GetUsers(conn);
                        Assert.Equal("cashier", users.Single(u => u.Username == "jane").Roles);
                        mike = users.Single(u => u.Username == "mike");
                        // The empty name falls back to the username, "no" becomes inactive, and
                        // the roles come back sorted and joined with ", ".
                        Assert.Equal(("mike", false, "cashier, supervisor"), (mike.DisplayName, mike.Active, mike.Roles));
                        // The imported PIN lets the user log in.
                        Assert.True(DbHelper.TryAuthenticateUser(conn, "jane", "4321", out _, out _));
                    }

                    using (var edit = new FrmUserEdit(mike))
                    {
                        edit.Show();
                        // The username can't be changed when an existing user is edited.
                        Assert.False(Find<TextBox>(edit, "txtUsername").Enabled);
                        Find<TextBox>(edit, "txtDisplayName").Text = "Mike Jones";
                        Find<TextBox>(edit, "txtPin").Text = "9999";
                        Find<CheckBox>(edit, "chkActive").Checked = true;
                        CheckedListBox roles = Find<CheckedListBox>(edit, "clbRoles");
                        Assert.Equal(new[] { "cashier", "supervisor" }, roles.CheckedItems.Cast<RoleItem>().Select(r => r.Name).OrderBy(n => n));
                        // Every role except manager is unchecked, so saving must replace the
                        // user's two roles with that single one.
                        for (int i = 0; i < roles.Items.Count; i++)
                            roles.SetItemChecked(i, ((RoleItem)roles.Items[i]).Name == "manager");
                        Find<Button>(edit, "btnSave").PerformClick();
                        // Save closes with DialogResult.OK, and the edit is then checked by
                        // reading the user back from the database.
                        Assert.Equal(DialogResult.OK, edit.DialogResult);
                    }

                    using (var conn = DbHelper.Open())
                    {
                        UserItem saved = DbHelper.GetUsers(conn).Single(u => u.Username == "mike");
                        Assert.Equal(("Mike Jones", true, "manager"), (saved.DisplayName, saved.Active, saved.Roles));
                        Assert.True(DbHelper.TryAuthenticateUser(conn, "mike", "9999", out _, out _));
                    }
                }
                finally
                {
                    File.Delete(csv);
                }
            }
        }

        [Fact]
        public void ScaleProgramming_ShowsTheScalableItems()
        {
            using (var db = new TestDatabase())
            using (new MachineDbConfigScope(db))
            {
                using (var conn = DbHelper.Open())
                {
                    DbHelper.GetOrCreateDefaultStoreId(conn);
                    DbHelper.InsertPluGroup(conn, "Fresh", true);
                    long groupId = DbHelper.GetPluGroups(conn).Single().Id;
                    // Only the first product is scalable, is sold by weight per kg and carries its
                    // own barcode.
                    ProductService.CreateSimpleProduct(conn, new ProductSaveRequest { InternalCode = "2001", Name = "Bananas", CategoryId = groupId, SellPrice = 24.99m, Scalable = true, EmbeddedType = "weight", Unit = "kg", Barcode = "2001000" });
                    ProductService.CreateSimpleProduct(conn, new ProductSaveRequest { InternalCode = "1001", Name = "Cola", CategoryId = groupId, SellPrice = 12.5m });
                }

                using (var form = new FrmScaleProgramming())
                {
                    form.Show();
                    Application.DoEvents();
                    DataGridView grid = Find<DataGridView>(form, "gridRows");
                    // By default the grid lists only scalable items, so the non-scalable product
                    // is missing and exactly one row is shown.
                    ScaleExportRow row = Assert.Single(((IEnumerable<ScaleExportRow>)grid.DataSource));
                    Assert.Equal(("2001", "Bananas", 24.99m, "2001000", "weight", true), (row.PluCode, row.Name, row.Price, row.Barcode, row.EmbeddedType, row.Scalable));

                    // Unticking the filter lists every product, ordered by PLU code: 1001 comes
                    // before 2001.
                    Find<CheckBox>(form, "chkScalableOnly").Checked = false;
                    Assert.Equal(new[] { "1001", "2001" }, ((IEnumerable<ScaleExportRow>)grid.DataSource).Select(r => r.PluCode));
                }
            }
        }

        [Fact]
        public void Backup_RestoresIntoAnEmptyDatabase()
        {
            // The backup is taken from one scratch database and restored into a second one.
            using (var source = new TestDatabase())
            using (var target = new TestDatabase())
            {
                using (var conn = source.Open())
                {
                    DbHelper.GetOrCreateDefaultStoreId(conn);
                    DbHelper.EnsureDefaultAdminUser(conn);
                    DbHelper.InsertPluGroup(conn, "Bakery", true);
                }

                string file = Path.Combine(Path.GetTempPath(), source.Name + ".sql");
                try
                {
                    // Both calls get their connection settings from ConfigFor, so they reach the
                    // test server with the right database name.
                    FrmBackupRestore.BackupDatabase(ConfigFor(source), file);
                    FrmBackupRestore.RestoreDatabase(ConfigFor(target), file);
                }
                finally
                {
                    File.Delete(file);
                }

                // Equal table counts show the whole schema came across; the admin user, the PLU
                // group and the admin's PIN show that the data came across as well.
                using (var src = source.OpenEmpty())
                using (var dst = target.OpenEmpty())
                {
                    Assert.Equal(Scalar(src, "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=DATABASE()"),
                        Scalar(dst, "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=DATABASE()"));
                    Assert.Equal("Admin", Scalar(dst, "SELECT username FROM users"));
                    Assert.Equal("Bakery", Scalar(dst, "SELECT name FROM plu_groups"));
                    Assert.True(DbHelper.TryAuthenticateUser(dst, "Admin", "1234", out _, out _));
                }

                // Backing up a database that doesn't exist must throw InvalidOperationException;
                // the path is free to reuse because the file was already deleted.
                Assert.Throws<InvalidOperationException>(() => FrmBackupRestore.BackupDatabase(
                    new DbConfig { Host = ConfigFor(source).Host, Port = ConfigFor(source).Port, Username = "root", Database = source.Name + "_missing" }, file));
            }
        }

        /// <summary>
        /// Builds a DbConfig for the given scratch database, taking the host, port, user and
        /// password from the test server's connection string.
        /// </summary>
        private static DbConfig ConfigFor(TestDatabase db)
        {
            var b = new MySqlConnectionStringBuilder(TestDatabase.ServerConnectionString);
            return new DbConfig { Host = b.Server, Port = (int)b.Port, Database = db.Name, Username = b.UserID, Password = b.Password };
        }

        internal static string Scalar(MySqlConnection conn, string sql)
        {
            // Convert.ToString gives an empty string for a null or DBNull result, so a query that
            // finds no row compares as "".
            using (var cmd = new MySqlCommand(sql, conn))
                return Convert.ToString(cmd.ExecuteScalar());
        }

        /// <summary>Runs the SQL with @s as the store id.</summary>
        internal static void Execute(MySqlConnection conn, string sql, long storeId)
        {
            // Only @s is bound. Any other @ name in the SQL must be a parameter that MySql.Data
            // accepts unbound, or the connection must allow user variables.
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@s", storeId);
                cmd.ExecuteNonQuery();
            }
        }

        private static T Find<T>(Control owner, string name) where T : Control
        {
            // Searches every child control at any depth; Single throws unless exactly one control
            // has that name.
            return (T)owner.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Moves RuntimePaths' data root (Mono's common application data folder, where DbConfig.Load
        /// reads the shared settings) to a scratch folder holding settings for the scratch database,
        /// so the machine's own settings are never read or written; Dispose moves it back.
        /// </summary>
        internal sealed class MachineDbConfigScope : IDisposable
        {
            /// <summary>
            /// RuntimePaths keeps its data root in a private static field, so the field is read and
            /// set through reflection.
            /// </summary>
            private static readonly FieldInfo Root = typeof(RuntimePaths).GetField("CommonAppDataRoot", BindingFlags.NonPublic | BindingFlags.Static);
            private readonly object _saved;
            private readonly string _folder;

            public MachineDbConfigScope(TestDatabase db)
            {
                // The old root is saved first, so that Dispose can put it back.
                _saved = Root.GetValue(null);
                _folder = Path.Combine(Path.GetTempPath(), db.Name + "-appdata");
                Root.SetValue(null, _folder);
                DbConfig cfg = ConfigFor(db);
                // Writes the scratch database's settings as service-db.json under the new root,
                // which is where the screens' connections will read them.
                SharedDbConfigStore.SaveJson(RuntimePaths.ServiceDbJsonPath, cfg.Host, cfg.Port, cfg.Database, cfg.Username, cfg.Password);
                // Fails the test if the settings path doesn't lie inside the scratch folder,
                // meaning the root wasn't moved.
                Assert.StartsWith(_folder, RuntimePaths.ServiceDbJsonPath);
            }

            public void Dispose()
            {
                // The root is put back before the scratch folder and its settings are deleted.
                Root.SetValue(null, _saved);
                Directory.Delete(_folder, true);
            }
        }
    }
}
