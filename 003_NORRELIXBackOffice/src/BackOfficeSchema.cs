/*
 * Creates the MySQL schema for the back office and brings older databases up to it, using
 * statements that are meant to be run again without harm. EnsureAll calls the per-area methods in
 * an order where every table that a foreign key points at already exists. Each area first runs
 * CREATE TABLE IF NOT EXISTS through Execute, which throws and stops the whole run on error. It
 * then runs ALTER and CREATE INDEX statements through TryExecute, which ignores any error, so
 * columns, indexes and constraints that are already present do not abort the run. All calls share
 * the caller's connection with no transaction around them, so a failure part-way leaves earlier
 * tables in place and a later run picks up from there.
 */
using System;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Holds no state of its own. Every method works only through the connection passed in, which
    /// must already be open, because nothing here opens or closes it.
    /// </summary>
    internal static class BackOfficeSchema
    {
        /// <summary>
        /// Runs every schema step in dependency order. A step that fails through Execute throws out
        /// of this method, so the steps after it are skipped until the next call.
        /// </summary>
        public static void EnsureAll(MySqlConnection conn)
        {
            // Must run first because stores, terminals, users and roles are the targets of foreign
            // keys in almost every later CREATE TABLE. InnoDB rejects a foreign key that names a
            // table which does not exist yet.
            EnsureCoreTables(conn);
            EnsureConfigTable(conn);
            EnsureAuditTable(conn);
            EnsureStoreProfileColumns(conn);
            EnsureGrvTables(conn);
            EnsurePluTables(conn);
            // Runs after EnsurePluTables because sale_items holds a foreign key to plu_items.
            EnsureSalesTables(conn);
            EnsureCashTables(conn);
            // Runs after the sales tables because stock_movements references sales, and after the
            // PLU tables because the stock-take lines reference stock_items and plu_items.
            EnsureStockColumns(conn);
            EnsureAccountsTables(conn);
            // Must come before EnsureDefaultRoles, which reads and inserts role_permissions rows.
            EnsureRolePermissionsTable(conn);
            EnsureApprovalTables(conn);
            EnsureDefaultRoles(conn);
            EnsureReportingTables(conn);
        }

        /// <summary>
        /// Creates the tables that the rest of the schema depends on. The FK ALTERs at the end
        /// attach constraints to older tables that CREATE TABLE IF NOT EXISTS would leave
        /// untouched.
        /// </summary>
        public static void EnsureCoreTables(MySqlConnection conn)
        {
            // code is unique across all stores. default_sales_tax_rate_id carries no foreign key
            // here; tax_rates is only created later, in EnsurePluTables. DECIMAL(6,4) holds values
            // up to 99.9999, so the default 0.1500 is stored exactly.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS stores (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  code VARCHAR(20) NOT NULL UNIQUE,
  name VARCHAR(120) NOT NULL,
  address VARCHAR(255),
  phone VARCHAR(50),
  email VARCHAR(120),
  store_logo_path VARCHAR(260),
  vat_number VARCHAR(60),
  registration_number VARCHAR(60),
  manager_name VARCHAR(120),
  vat_registered TINYINT(1) NOT NULL DEFAULT 0,
  default_purchase_vat_rate DECIMAL(6,4) NOT NULL DEFAULT 0.1500,
  default_sales_tax_rate_id BIGINT UNSIGNED NULL,
  active TINYINT(1) NOT NULL DEFAULT 1,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB;");

            // The unique key is per store, so terminal code "T1" may exist at store 1 and at store
            // 2, but a second "T1" at store 1 is rejected.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS terminals (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  terminal_code VARCHAR(20) NOT NULL,
  name VARCHAR(120),
  active TINYINT(1) NOT NULL DEFAULT 1,
  last_seen DATETIME,
  UNIQUE KEY uk_terminal_store (store_id, terminal_code),
  CONSTRAINT fk_terminal_store FOREIGN KEY (store_id) REFERENCES stores(id)
) ENGINE=InnoDB;");

            Execute(conn, @"CREATE TABLE IF NOT EXISTS roles (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  name VARCHAR(50) NOT NULL UNIQUE
) ENGINE=InnoDB;");

            // username is unique across the whole system. pin_hash and password_hash are both
            // nullable, so a user row can exist with either, both or neither set.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS users (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  username VARCHAR(50) NOT NULL UNIQUE,
  display_name VARCHAR(120),
  pin_hash VARCHAR(255),
  password_hash VARCHAR(255),
  active TINYINT(1) NOT NULL DEFAULT 1
) ENGINE=InnoDB;");

            // The composite primary key lets a user hold a given role only once. Inserting the
            // same (user_id, role_id) pair again fails.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS user_roles (
  user_id BIGINT UNSIGNED NOT NULL,
  role_id BIGINT UNSIGNED NOT NULL,
  PRIMARY KEY (user_id, role_id),
  CONSTRAINT fk_ur_user FOREIGN KEY (user_id) REFERENCES users(id),
  CONSTRAINT fk_ur_role FOREIGN KEY (role_id) REFERENCES roles(id)
) ENGINE=InnoDB;");

            // Adds the constraint to a terminals table that existed without it. When the
            // constraint is already there, MySQL rejects the duplicate name and TryExecute
            // swallows the error. The same happens if existing rows point at a missing store, and
            // the table then stays without the constraint.
            TryExecute(conn, "ALTER TABLE terminals ADD CONSTRAINT fk_terminal_store FOREIGN KEY (store_id) REFERENCES stores(id);");
            TryExecute(conn, "ALTER TABLE user_roles ADD CONSTRAINT fk_ur_user FOREIGN KEY (user_id) REFERENCES users(id);");
            TryExecute(conn, "ALTER TABLE user_roles ADD CONSTRAINT fk_ur_role FOREIGN KEY (role_id) REFERENCES roles(id);");
        }

        /// <summary>
        /// Creates the key/value settings table, with optional scoping per store.
        /// </summary>
        public static void EnsureConfigTable(MySqlConnection conn)
        {
            // The unique key covers (store_id, key_name). MySQL unique indexes admit any number of
            // NULLs, so the constraint only stops duplicates among rows that carry a store_id.
            // Rows with a NULL store are not deduplicated by it.
            Execute(
                conn,
                @"CREATE TABLE IF NOT EXISTS config (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED,
  key_name VARCHAR(100) NOT NULL,
  value_text TEXT,
  UNIQUE KEY uk_config_store_key (store_id, key_name),
  CONSTRAINT fk_config_store FOREIGN KEY (store_id) REFERENCES stores(id)
) ENGINE=InnoDB;");
        }

        /// <summary>
        /// Creates the action log table.
        /// </summary>
        public static void EnsureAuditTable(MySqlConnection conn)
        {
            // There are no foreign keys, so a row can be written with ids or codes that match no
            // existing store, terminal or user. The two indexes serve range lookups by store and
            // date, or by action and date, with created_at as the trailing column.
            Execute(
                conn,
                @"CREATE TABLE IF NOT EXISTS audit_log (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED,
  terminal_id BIGINT UNSIGNED,
  store_code VARCHAR(20),
  terminal_code VARCHAR(20),
  cashier_id BIGINT UNSIGNED,
  cashier_code VARCHAR(50),
  action VARCHAR(50) NOT NULL,
  details TEXT,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  INDEX idx_audit_store_date (store_id, created_at),
  INDEX idx_audit_action_date (action, created_at)
) ENGINE=InnoDB;");
        }

        /// <summary>
        /// Creates the supplier and goods-received tables. Suppliers must exist first because
        /// grv_headers references them.
        /// </summary>
        public static void EnsureGrvTables(MySqlConnection conn)
        {
            Execute(conn, @"CREATE TABLE IF NOT EXISTS suppliers (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  name VARCHAR(120) NOT NULL,
  phone VARCHAR(50),
  email VARCHAR(120),
  vat_number VARCHAR(60),
  is_vat_vendor TINYINT(1) NOT NULL DEFAULT 0,
  default_vat_rate DECIMAL(6,4) NOT NULL DEFAULT 0.1500,
  default_prices_include_vat TINYINT(1) NOT NULL DEFAULT 1,
  address VARCHAR(255),
  active TINYINT(1) NOT NULL DEFAULT 1
) ENGINE=InnoDB;");

            // grv_no is unique over the whole table, not per store. supplier_id is nullable, and
            // supplier_name is stored as text alongside it, so a header can be saved without a
            // supplier row.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS grv_headers (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  grv_no VARCHAR(30) NOT NULL UNIQUE,
  supplier_id BIGINT UNSIGNED NULL,
  supplier_name VARCHAR(120),
  invoice_no VARCHAR(50),
  delivery_note VARCHAR(50),
  default_vat_rate DECIMAL(6,4) NOT NULL DEFAULT 0,
  prices_include_vat TINYINT(1) NOT NULL DEFAULT 1,
  vat_percent DECIMAL(6,4) NOT NULL DEFAULT 0,
  subtotal_ex_vat DECIMAL(12,4) NOT NULL DEFAULT 0,
  subtotal DECIMAL(12,4) NOT NULL DEFAULT 0,
  vat_amount DECIMAL(12,4) NOT NULL DEFAULT 0,
  total_inc_vat DECIMAL(12,4) NOT NULL DEFAULT 0,
  total DECIMAL(12,4) NOT NULL DEFAULT 0,
  update_cost TINYINT(1) NOT NULL DEFAULT 1,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  INDEX idx_grv_headers_store_created (store_id, created_at),
  CONSTRAINT fk_grv_header_store FOREIGN KEY (store_id) REFERENCES stores(id),
  CONSTRAINT fk_grv_header_supplier FOREIGN KEY (supplier_id) REFERENCES suppliers(id)
) ENGINE=InnoDB;");

            // Lines find their header through the grv_id index. No foreign keys are declared here,
            // so neither grv_id nor stock_item_id is checked against another table.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS grv_items (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  grv_id BIGINT UNSIGNED NOT NULL,
  stock_item_id BIGINT UNSIGNED NOT NULL,
  sku VARCHAR(50) NOT NULL,
  description VARCHAR(200),
  taxable TINYINT(1) NOT NULL DEFAULT 0,
  vat_rate DECIMAL(6,4) NOT NULL DEFAULT 0,
  price_includes_vat TINYINT(1) NOT NULL DEFAULT 1,
  cost_input DECIMAL(12,4) NOT NULL DEFAULT 0,
  cost_ex_vat DECIMAL(12,4) NOT NULL DEFAULT 0,
  cost_inc_vat DECIMAL(12,4) NOT NULL DEFAULT 0,
  qty DECIMAL(12,4) NOT NULL DEFAULT 0,
  line_total_ex_vat DECIMAL(12,4) NOT NULL DEFAULT 0,
  line_vat_amount DECIMAL(12,4) NOT NULL DEFAULT 0,
  line_total_inc_vat DECIMAL(12,4) NOT NULL DEFAULT 0,
  cost DECIMAL(12,4) NOT NULL DEFAULT 0,
  line_total DECIMAL(12,4) NOT NULL DEFAULT 0,
  INDEX idx_grv_items_grv (grv_id)
) ENGINE=InnoDB;");
        }

        /// <summary>
        /// Creates the tables in dependency order: tax_rates, plu_groups and stock_items before
        /// plu_items, which has foreign keys to all three. plu_items in turn comes before the
        /// price, barcode and link tables that reference it.
        /// </summary>
        public static void EnsurePluTables(MySqlConnection conn)
        {
            Execute(conn, @"CREATE TABLE IF NOT EXISTS tax_rates (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  name VARCHAR(50) NOT NULL,
  rate DECIMAL(6,4) NOT NULL,
  active TINYINT(1) NOT NULL DEFAULT 1
) ENGINE=InnoDB;");

            Execute(conn, @"CREATE TABLE IF NOT EXISTS plu_groups (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  name VARCHAR(120) NOT NULL,
  active TINYINT(1) NOT NULL DEFAULT 1,
  INDEX idx_group_store (store_id),
  CONSTRAINT fk_group_store FOREIGN KEY (store_id) REFERENCES stores(id)
) ENGINE=InnoDB;");

            // sku is unique only within a store, so two stores can each have sku "A100". Adding it
            // twice to one store fails.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS stock_items (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  sku VARCHAR(50) NOT NULL,
  name VARCHAR(200) NOT NULL,
  cost_price DECIMAL(12,4) NOT NULL DEFAULT 0,
  unit VARCHAR(20) NOT NULL DEFAULT 'each',
  track_stock TINYINT(1) NOT NULL DEFAULT 1,
  price_embedded TINYINT(1) NOT NULL DEFAULT 0,
  min_stock DECIMAL(12,4) NOT NULL DEFAULT 0,
  active TINYINT(1) NOT NULL DEFAULT 1,
  UNIQUE KEY uk_stock_store_sku (store_id, sku),
  INDEX idx_stock_store (store_id),
  CONSTRAINT fk_stock_store FOREIGN KEY (store_id) REFERENCES stores(id)
) ENGINE=InnoDB;");

            // plu_code is unique per store. group_id, stock_item_id and tax_rate_id are nullable,
            // so a PLU can exist without a group, a stock item or a tax rate. embedded_type
            // accepts only 'none', 'price' or 'weight'.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS plu_items (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  plu_code VARCHAR(20) NOT NULL,
  name VARCHAR(200) NOT NULL,
  group_id BIGINT UNSIGNED,
  stock_item_id BIGINT UNSIGNED,
  selling_price DECIMAL(12,4) NOT NULL DEFAULT 0,
  tax_rate_id BIGINT UNSIGNED,
  halo INT NOT NULL DEFAULT 0,
  scalable TINYINT(1) NOT NULL DEFAULT 0,
  embedded_type ENUM('none','price','weight') NOT NULL DEFAULT 'none',
  image_path VARCHAR(255) NULL,
  show_on_customer_display TINYINT(1) NOT NULL DEFAULT 0,
  online_visible TINYINT(1) NOT NULL DEFAULT 1,
  active TINYINT(1) NOT NULL DEFAULT 1,
  UNIQUE KEY uk_plu_store_code (store_id, plu_code),
  INDEX idx_plu_store (store_id),
  INDEX idx_plu_group (group_id),
  CONSTRAINT fk_plu_store FOREIGN KEY (store_id) REFERENCES stores(id),
  CONSTRAINT fk_plu_group FOREIGN KEY (group_id) REFERENCES plu_groups(id),
  CONSTRAINT fk_plu_stock FOREIGN KEY (stock_item_id) REFERENCES stock_items(id),
  CONSTRAINT fk_plu_tax FOREIGN KEY (tax_rate_id) REFERENCES tax_rates(id)
) ENGINE=InnoDB;");

            // On a table just created above, the column already exists and the duplicate-column
            // error is ignored. On an older table that lacks it, the column is added as nullable.
            TryExecute(conn, "ALTER TABLE plu_items ADD COLUMN image_path VARCHAR(255) NULL;");

            // The unique key allows one price per PLU and level. TINYINT UNSIGNED limits
            // price_level to 0–255.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS plu_prices (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  plu_id BIGINT UNSIGNED NOT NULL,
  price_level TINYINT UNSIGNED NOT NULL,
  price DECIMAL(12,4) NOT NULL,
  UNIQUE KEY uk_plu_price_level (plu_id, price_level),
  CONSTRAINT fk_plu_prices FOREIGN KEY (plu_id) REFERENCES plu_items(id)
) ENGINE=InnoDB;");

            // The barcode is unique over the whole table, not per store, so a given barcode can
            // map to only one PLU anywhere in the database.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS plu_barcodes (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  plu_id BIGINT UNSIGNED NOT NULL,
  barcode VARCHAR(50) NOT NULL,
  UNIQUE KEY uk_barcode (barcode),
  INDEX idx_barcode_plu (plu_id),
  CONSTRAINT fk_barcode_plu FOREIGN KEY (plu_id) REFERENCES plu_items(id)
) ENGINE=InnoDB;");

            // There is no unique key on (plu_id, stock_item_id), so the same PLU and stock item
            // can be linked more than once. The ratio keeps six decimals, so a value like 0.001000
            // is stored exactly.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS plu_stock_links (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  plu_id BIGINT UNSIGNED NOT NULL,
  stock_item_id BIGINT UNSIGNED NOT NULL,
  sale_to_stock_ratio DECIMAL(12,6) NOT NULL DEFAULT 1.000000,
  CONSTRAINT fk_link_plu FOREIGN KEY (plu_id) REFERENCES plu_items(id),
  CONSTRAINT fk_link_stock FOREIGN KEY (stock_item_id) REFERENCES stock_items(id)
) ENGINE=InnoDB;");

            // promo_type and scope are restricted by ENUM. Inserting a value outside those lists
            // fails in strict SQL mode. trigger_qty and reward_qty are nullable.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS promotions (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  name VARCHAR(120) NOT NULL,
  promo_type ENUM('percent','price','multi_buy_price','buy_x_get_y_free') NOT NULL,
  scope ENUM('all','group','plu') NOT NULL,
  value DECIMAL(12,4) NOT NULL,
  group_id BIGINT UNSIGNED,
  plu_id BIGINT UNSIGNED,
  trigger_qty DECIMAL(12,4) NULL,
  reward_qty DECIMAL(12,4) NULL,
  days_mask INT NOT NULL DEFAULT 127,
  start_date DATE NULL,
  end_date DATE NULL,
  start_time TIME NULL,
  end_time TIME NULL,
  active TINYINT(1) NOT NULL DEFAULT 1,
  INDEX idx_promos_store (store_id),
  INDEX idx_promos_group (group_id),
  INDEX idx_promos_plu (plu_id)
) ENGINE=InnoDB;");
            // Idempotent migrations for existing installs.
            TryExecute(conn, "ALTER TABLE promotions MODIFY COLUMN promo_type ENUM('percent','price','multi_buy_price','buy_x_get_y_free') NOT NULL;");
            // Each ADD COLUMN fails with a duplicate-column error on tables that already have the
            // column, and the error is ignored. Only tables missing the column gain it, with the
            // stated default filled into existing rows.
            TryExecute(conn, "ALTER TABLE promotions ADD COLUMN trigger_qty DECIMAL(12,4) NULL;");
            TryExecute(conn, "ALTER TABLE promotions ADD COLUMN reward_qty DECIMAL(12,4) NULL;");
            TryExecute(conn, "ALTER TABLE plu_items ADD COLUMN show_on_customer_display TINYINT(1) NOT NULL DEFAULT 0;");
            TryExecute(conn, "ALTER TABLE plu_items ADD COLUMN online_visible TINYINT(1) NOT NULL DEFAULT 1;");
        }

        /// <summary>
        /// Creates tenders before sale_tenders, and sales before sale_items and sale_tenders,
        /// because the later tables hold foreign keys to the earlier ones.
        /// </summary>
        public static void EnsureSalesTables(MySqlConnection conn)
        {
            Execute(conn, @"CREATE TABLE IF NOT EXISTS tenders (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  code VARCHAR(20) NOT NULL UNIQUE,
  name VARCHAR(50) NOT NULL,
  active TINYINT(1) NOT NULL DEFAULT 1
) ENGINE=InnoDB;");

            // The receipt key lets sale_no repeat across terminals or stores. For example, sale_no
            // "0001" can exist at terminals 1 and 2 of store 1, but a second "0001" on terminal 1
            // of store 1 is rejected. status defaults to 'completed' when no value is given.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS sales (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  terminal_id BIGINT UNSIGNED NOT NULL,
  cashier_id BIGINT UNSIGNED,
  sale_no VARCHAR(30) NOT NULL,
  status ENUM('open','completed','void','held','return') NOT NULL DEFAULT 'completed',
  subtotal DECIMAL(12,4) NOT NULL DEFAULT 0,
  discount_total DECIMAL(12,4) NOT NULL DEFAULT 0,
  tax_total DECIMAL(12,4) NOT NULL DEFAULT 0,
  total DECIMAL(12,4) NOT NULL DEFAULT 0,
  is_layby TINYINT(1) NOT NULL DEFAULT 0,
  layby_balance DECIMAL(12,4) NOT NULL DEFAULT 0,
  layby_customer_name VARCHAR(120),
  layby_customer_phone VARCHAR(50),
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  completed_at DATETIME,
  INDEX idx_sales_store_date (store_id, created_at),
  UNIQUE KEY uk_sale_receipt (store_id, terminal_id, sale_no),
  CONSTRAINT fk_sales_store FOREIGN KEY (store_id) REFERENCES stores(id),
  CONSTRAINT fk_sales_terminal FOREIGN KEY (terminal_id) REFERENCES terminals(id),
  CONSTRAINT fk_sales_cashier FOREIGN KEY (cashier_id) REFERENCES users(id)
) ENGINE=InnoDB;");

            // plu_id is nullable while description is required, so a line always keeps its text
            // even when it is not tied to a PLU.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS sale_items (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  sale_id BIGINT UNSIGNED NOT NULL,
  plu_id BIGINT UNSIGNED,
  description VARCHAR(200) NOT NULL,
  qty DECIMAL(12,4) NOT NULL DEFAULT 1,
  unit_price DECIMAL(12,4) NOT NULL DEFAULT 0,
  discount DECIMAL(12,4) NOT NULL DEFAULT 0,
  tax_amount DECIMAL(12,4) NOT NULL DEFAULT 0,
  line_total DECIMAL(12,4) NOT NULL DEFAULT 0,
  is_void TINYINT(1) NOT NULL DEFAULT 0,
  INDEX idx_sale_items_sale (sale_id),
  CONSTRAINT fk_sale_items_sale FOREIGN KEY (sale_id) REFERENCES sales(id),
  CONSTRAINT fk_sale_items_plu FOREIGN KEY (plu_id) REFERENCES plu_items(id)
) ENGINE=InnoDB;");

            // tendered_amount is nullable, while amount and change_amount default to 0. A sale can
            // have several tender rows, found through the sale_id index.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS sale_tenders (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  sale_id BIGINT UNSIGNED NOT NULL,
  tender_id BIGINT UNSIGNED NOT NULL,
  amount DECIMAL(12,4) NOT NULL DEFAULT 0,
  tendered_amount DECIMAL(12,4) NULL,
  change_amount DECIMAL(12,4) NOT NULL DEFAULT 0,
  reference VARCHAR(100),
  INDEX idx_sale_tenders_sale (sale_id),
  CONSTRAINT fk_sale_tenders_sale FOREIGN KEY (sale_id) REFERENCES sales(id),
  CONSTRAINT fk_sale_tenders_tender FOREIGN KEY (tender_id) REFERENCES tenders(id)
) ENGINE=InnoDB;");
        }

        /// <summary>
        /// Creates shifts before cash_movements, because each movement may reference a shift.
        /// </summary>
        public static void EnsureCashTables(MySqlConnection conn)
        {
            // closing_cash and variance are nullable with no default, unlike opening_float and
            // expected_cash, which start at 0. status is limited to 'open' and 'closed'.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS shifts (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  terminal_id BIGINT UNSIGNED NOT NULL,
  cashier_id BIGINT UNSIGNED,
  cashier_code VARCHAR(50),
  opened_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  closed_at DATETIME,
  opening_float DECIMAL(12,4) NOT NULL DEFAULT 0,
  expected_cash DECIMAL(12,4) NOT NULL DEFAULT 0,
  closing_cash DECIMAL(12,4),
  variance DECIMAL(12,4),
  status ENUM('open','closed') NOT NULL DEFAULT 'open',
  notes VARCHAR(255),
  INDEX idx_shift_store (store_id),
  INDEX idx_shift_terminal (terminal_id),
  INDEX idx_shift_opened (opened_at),
  CONSTRAINT fk_shift_store FOREIGN KEY (store_id) REFERENCES stores(id),
  CONSTRAINT fk_shift_terminal FOREIGN KEY (terminal_id) REFERENCES terminals(id),
  CONSTRAINT fk_shift_cashier FOREIGN KEY (cashier_id) REFERENCES users(id)
) ENGINE=InnoDB;");

            // shift_id is nullable, so a movement can be stored without a shift. store_id and
            // terminal_id are required. move_type accepts only the three listed values.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS cash_movements (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  shift_id BIGINT UNSIGNED,
  store_id BIGINT UNSIGNED NOT NULL,
  terminal_id BIGINT UNSIGNED NOT NULL,
  cashier_id BIGINT UNSIGNED,
  cashier_code VARCHAR(50),
  move_type ENUM('cash_in','cash_out','safe_drop') NOT NULL,
  amount DECIMAL(12,4) NOT NULL,
  reason VARCHAR(255),
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  INDEX idx_cash_move_shift (shift_id),
  INDEX idx_cash_move_store (store_id),
  INDEX idx_cash_move_created (created_at),
  CONSTRAINT fk_cash_move_shift FOREIGN KEY (shift_id) REFERENCES shifts(id),
  CONSTRAINT fk_cash_move_store FOREIGN KEY (store_id) REFERENCES stores(id),
  CONSTRAINT fk_cash_move_terminal FOREIGN KEY (terminal_id) REFERENCES terminals(id),
  CONSTRAINT fk_cash_move_cashier FOREIGN KEY (cashier_id) REFERENCES users(id)
) ENGINE=InnoDB;");
        }

        /// <summary>
        /// Adds late columns to tables from earlier steps and creates the stock movement and
        /// stock-take tables. On current tables the first two ALTERs fail as duplicates and are
        /// ignored.
        /// </summary>
        public static void EnsureStockColumns(MySqlConnection conn)
        {
            TryExecute(conn, "ALTER TABLE stores ADD COLUMN address VARCHAR(255) NULL;");
            TryExecute(conn, "ALTER TABLE stock_items ADD COLUMN min_stock DECIMAL(12,4) NOT NULL DEFAULT 0;");

            // qty_delta is a signed DECIMAL, so one column records both increases and decreases.
            // sale_id is nullable for movements with no sale. The index on (stock_item_id,
            // created_at) serves an item's history in time order.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS stock_movements (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  stock_item_id BIGINT UNSIGNED NOT NULL,
  sale_id BIGINT UNSIGNED,
  qty_delta DECIMAL(12,4) NOT NULL,
  reason ENUM('sale','return','adjustment','transfer_in','transfer_out','stock_take') NOT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  INDEX idx_stock_move_item (stock_item_id, created_at),
  CONSTRAINT fk_stock_move_store FOREIGN KEY (store_id) REFERENCES stores(id),
  CONSTRAINT fk_stock_move_item FOREIGN KEY (stock_item_id) REFERENCES stock_items(id),
  CONSTRAINT fk_stock_move_sale FOREIGN KEY (sale_id) REFERENCES sales(id)
) ENGINE=InnoDB;");

            // Keep legacy schemas compatible after adding stock-take movement reason support.
            TryExecute(conn, "ALTER TABLE stock_movements MODIFY COLUMN reason ENUM('sale','return','adjustment','transfer_in','transfer_out','stock_take') NOT NULL;");

            // updated_at has a default but no ON UPDATE clause, so it keeps its insert time unless
            // a write sets it explicitly. status is limited to 'open', 'applied' and 'cancelled'.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS stock_take_sessions (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  started_by BIGINT UNSIGNED NOT NULL,
  session_name VARCHAR(120) NULL,
  notes VARCHAR(255) NULL,
  status ENUM('open','applied','cancelled') NOT NULL DEFAULT 'open',
  applied_by BIGINT UNSIGNED NULL,
  started_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  updated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  applied_at DATETIME NULL,
  INDEX idx_stock_take_store_status (store_id, status),
  CONSTRAINT fk_stock_take_session_store FOREIGN KEY (store_id) REFERENCES stores(id),
  CONSTRAINT fk_stock_take_session_started_by FOREIGN KEY (started_by) REFERENCES users(id),
  CONSTRAINT fk_stock_take_session_applied_by FOREIGN KEY (applied_by) REFERENCES users(id)
) ENGINE=InnoDB;");

            // The unique key allows one line per stock item per session, so adding the same item
            // twice to a session fails. counted_qty is nullable, which lets a line with no count
            // be told apart from a count of zero.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS stock_take_lines (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  session_id BIGINT UNSIGNED NOT NULL,
  stock_item_id BIGINT UNSIGNED NOT NULL,
  plu_id BIGINT UNSIGNED NULL,
  snapshot_on_hand DECIMAL(12,4) NOT NULL DEFAULT 0,
  counted_qty DECIMAL(12,4) NULL,
  counted_by BIGINT UNSIGNED NULL,
  counted_at DATETIME NULL,
  note VARCHAR(255) NULL,
  UNIQUE KEY uk_stock_take_line (session_id, stock_item_id),
  INDEX idx_stock_take_line_session (session_id),
  CONSTRAINT fk_stock_take_line_session FOREIGN KEY (session_id) REFERENCES stock_take_sessions(id),
  CONSTRAINT fk_stock_take_line_stock FOREIGN KEY (stock_item_id) REFERENCES stock_items(id),
  CONSTRAINT fk_stock_take_line_plu FOREIGN KEY (plu_id) REFERENCES plu_items(id),
  CONSTRAINT fk_stock_take_line_counted_by FOREIGN KEY (counted_by) REFERENCES users(id)
) ENGINE=InnoDB;");

            // Keep legacy schemas compatible when the tables exist but are missing newer stock-take columns.
            TryExecute(conn, "ALTER TABLE stock_take_sessions ADD COLUMN session_name VARCHAR(120) NULL;");
            TryExecute(conn, "ALTER TABLE stock_take_sessions ADD COLUMN notes VARCHAR(255) NULL;");
            TryExecute(conn, "ALTER TABLE stock_take_sessions ADD COLUMN applied_by BIGINT UNSIGNED NULL;");
            TryExecute(conn, "ALTER TABLE stock_take_sessions ADD COLUMN applied_at DATETIME NULL;");
            // The constraint names match those in the CREATE TABLE, so on tables that already have
            // them the duplicate name is rejected and ignored. Only older tables gain the
            // constraints, and only if their existing rows satisfy them.
            TryExecute(conn, "ALTER TABLE stock_take_sessions ADD CONSTRAINT fk_stock_take_session_store FOREIGN KEY (store_id) REFERENCES stores(id);");
            TryExecute(conn, "ALTER TABLE stock_take_sessions ADD CONSTRAINT fk_stock_take_session_started_by FOREIGN KEY (started_by) REFERENCES users(id);");
            TryExecute(conn, "ALTER TABLE stock_take_sessions ADD CONSTRAINT fk_stock_take_session_applied_by FOREIGN KEY (applied_by) REFERENCES users(id);");

            TryExecute(conn, "ALTER TABLE stock_take_lines ADD COLUMN plu_id BIGINT UNSIGNED NULL;");
            TryExecute(conn, "ALTER TABLE stock_take_lines ADD COLUMN note VARCHAR(255) NULL;");
            TryExecute(conn, "ALTER TABLE stock_take_lines ADD CONSTRAINT fk_stock_take_line_session FOREIGN KEY (session_id) REFERENCES stock_take_sessions(id);");
            TryExecute(conn, "ALTER TABLE stock_take_lines ADD CONSTRAINT fk_stock_take_line_stock FOREIGN KEY (stock_item_id) REFERENCES stock_items(id);");
            TryExecute(conn, "ALTER TABLE stock_take_lines ADD CONSTRAINT fk_stock_take_line_plu FOREIGN KEY (plu_id) REFERENCES plu_items(id);");
            TryExecute(conn, "ALTER TABLE stock_take_lines ADD CONSTRAINT fk_stock_take_line_counted_by FOREIGN KEY (counted_by) REFERENCES users(id);");
        }

        /// <summary>
        /// Creates accounts before account_transactions, which references them and also sales.
        /// </summary>
        public static void EnsureAccountsTables(MySqlConnection conn)
        {
            // account_no is unique within a store only, so two stores may both issue account
            // "1001".
            Execute(conn, @"CREATE TABLE IF NOT EXISTS accounts (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  account_no VARCHAR(30) NOT NULL,
  name VARCHAR(200) NOT NULL,
  balance DECIMAL(12,4) NOT NULL DEFAULT 0,
  credit_limit DECIMAL(12,4) NOT NULL DEFAULT 0,
  active TINYINT(1) NOT NULL DEFAULT 1,
  UNIQUE KEY uk_account_store (store_id, account_no),
  CONSTRAINT fk_account_store FOREIGN KEY (store_id) REFERENCES stores(id)
) ENGINE=InnoDB;");

            // Each row references an account and, optionally, a sale. type accepts only 'charge',
            // 'payment' or 'adjustment'. The (account_id, created_at) index serves an account's
            // history in time order.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS account_transactions (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  account_id BIGINT UNSIGNED NOT NULL,
  sale_id BIGINT UNSIGNED,
  amount DECIMAL(12,4) NOT NULL,
  type ENUM('charge','payment','adjustment') NOT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  INDEX idx_account_tx_account (account_id, created_at),
  CONSTRAINT fk_account_tx_account FOREIGN KEY (account_id) REFERENCES accounts(id),
  CONSTRAINT fk_account_tx_sale FOREIGN KEY (sale_id) REFERENCES sales(id)
) ENGINE=InnoDB;");
        }

        /// <summary>
        /// Creates the role-to-permission-key table. Its composite primary key is what makes the
        /// INSERT IGNORE seeding in EnsureDefaultRoles skip duplicate pairs.
        /// </summary>
        public static void EnsureRolePermissionsTable(MySqlConnection conn)
        {
            Execute(conn, @"CREATE TABLE IF NOT EXISTS role_permissions (
  role_id BIGINT UNSIGNED NOT NULL,
  permission_key VARCHAR(80) NOT NULL,
  PRIMARY KEY (role_id, permission_key),
  CONSTRAINT fk_role_permission_role FOREIGN KEY (role_id) REFERENCES roles(id)
) ENGINE=InnoDB;");
            // Fails and is ignored when the constraint already exists, so only a role_permissions
            // table created without it gains the link to roles.
            TryExecute(conn, "ALTER TABLE role_permissions ADD CONSTRAINT fk_role_permission_role FOREIGN KEY (role_id) REFERENCES roles(id);");
        }

        /// <summary>
        /// Creates the approval request and event tables, then brings older copies of them up to
        /// the current columns, indexes and constraints.
        /// </summary>
        public static void EnsureApprovalTables(MySqlConnection conn)
        {
            // client_request_id is unique, so submitting a request with an id that is already
            // stored fails instead of creating a second row. terminal_id, cashier_id and
            // resolved_by are nullable, but every request needs a store.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS approval_requests (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  client_request_id CHAR(32) NOT NULL,
  store_id BIGINT UNSIGNED NOT NULL,
  terminal_id BIGINT UNSIGNED NULL,
  cashier_id BIGINT UNSIGNED NULL,
  cashier_code VARCHAR(50) NULL,
  action_key VARCHAR(50) NOT NULL,
  action_label VARCHAR(120) NOT NULL,
  request_message VARCHAR(255) NULL,
  request_payload TEXT NULL,
  status ENUM('pending','approved','rejected','cancelled','expired') NOT NULL DEFAULT 'pending',
  requested_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  expires_at DATETIME NULL,
  resolved_at DATETIME NULL,
  resolved_by BIGINT UNSIGNED NULL,
  resolved_note VARCHAR(255) NULL,
  UNIQUE KEY uk_approval_client_request (client_request_id),
  INDEX idx_approval_store_status (store_id, status, requested_at),
  INDEX idx_approval_terminal_status (terminal_id, status, requested_at),
  CONSTRAINT fk_approval_request_store FOREIGN KEY (store_id) REFERENCES stores(id),
  CONSTRAINT fk_approval_request_terminal FOREIGN KEY (terminal_id) REFERENCES terminals(id),
  CONSTRAINT fk_approval_request_cashier FOREIGN KEY (cashier_id) REFERENCES users(id),
  CONSTRAINT fk_approval_request_resolved_by FOREIGN KEY (resolved_by) REFERENCES users(id)
) ENGINE=InnoDB;");

            // Each event must point at an existing approval request. The (approval_request_id,
            // created_at) index returns a request's events in time order.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS approval_request_events (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  approval_request_id BIGINT UNSIGNED NOT NULL,
  event_type VARCHAR(40) NOT NULL,
  actor_user_id BIGINT UNSIGNED NULL,
  actor_name VARCHAR(120) NULL,
  details VARCHAR(255) NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  INDEX idx_approval_event_request (approval_request_id, created_at),
  CONSTRAINT fk_approval_event_request FOREIGN KEY (approval_request_id) REFERENCES approval_requests(id),
  CONSTRAINT fk_approval_event_actor FOREIGN KEY (actor_user_id) REFERENCES users(id)
) ENGINE=InnoDB;");

            // Keep older local deployments compatible with the newer approval schema.
            TryExecute(conn, "ALTER TABLE approval_requests ADD COLUMN client_request_id CHAR(32) NOT NULL;");
            // On a table created above, each of these columns already exists and the error is
            // ignored. On an older table, a NOT NULL column added this way is filled with MySQL's
            // implicit default for its type in existing rows.
            TryExecute(conn, "ALTER TABLE approval_requests ADD COLUMN store_id BIGINT UNSIGNED NOT NULL;");
            TryExecute(conn, "ALTER TABLE approval_requests ADD COLUMN terminal_id BIGINT UNSIGNED NULL;");
            TryExecute(conn, "ALTER TABLE approval_requests ADD COLUMN cashier_id BIGINT UNSIGNED NULL;");
            TryExecute(conn, "ALTER TABLE approval_requests ADD COLUMN cashier_code VARCHAR(50) NULL;");
            TryExecute(conn, "ALTER TABLE approval_requests ADD COLUMN action_key VARCHAR(50) NOT NULL;");
            TryExecute(conn, "ALTER TABLE approval_requests ADD COLUMN action_label VARCHAR(120) NOT NULL;");
            TryExecute(conn, "ALTER TABLE approval_requests ADD COLUMN request_message VARCHAR(255) NULL;");
            TryExecute(conn, "ALTER TABLE approval_requests ADD COLUMN request_payload TEXT NULL;");
            TryExecute(conn, "ALTER TABLE approval_requests ADD COLUMN expires_at DATETIME NULL;");
            TryExecute(conn, "ALTER TABLE approval_requests ADD COLUMN resolved_at DATETIME NULL;");
            TryExecute(conn, "ALTER TABLE approval_requests ADD COLUMN resolved_by BIGINT UNSIGNED NULL;");
            TryExecute(conn, "ALTER TABLE approval_requests ADD COLUMN resolved_note VARCHAR(255) NULL;");
            // Restates the full status list, so an older table gains any missing values. The
            // statement is harmless on a current table.
            TryExecute(conn, "ALTER TABLE approval_requests MODIFY COLUMN status ENUM('pending','approved','rejected','cancelled','expired') NOT NULL DEFAULT 'pending';");
            // Fails and is ignored if the index already exists, or if existing rows already share
            // a client_request_id. In that second case the table stays without the unique index.
            TryExecute(conn, "CREATE UNIQUE INDEX uk_approval_client_request ON approval_requests (client_request_id);");
            TryExecute(conn, "CREATE INDEX idx_approval_store_status ON approval_requests (store_id, status, requested_at);");
            TryExecute(conn, "CREATE INDEX idx_approval_terminal_status ON approval_requests (terminal_id, status, requested_at);");
            TryExecute(conn, "ALTER TABLE approval_requests ADD CONSTRAINT fk_approval_request_store FOREIGN KEY (store_id) REFERENCES stores(id);");
            TryExecute(conn, "ALTER TABLE approval_requests ADD CONSTRAINT fk_approval_request_terminal FOREIGN KEY (terminal_id) REFERENCES terminals(id);");
            TryExecute(conn, "ALTER TABLE approval_requests ADD CONSTRAINT fk_approval_request_cashier FOREIGN KEY (cashier_id) REFERENCES users(id);");
            TryExecute(conn, "ALTER TABLE approval_requests ADD CONSTRAINT fk_approval_request_resolved_by FOREIGN KEY (resolved_by) REFERENCES users(id);");
            TryExecute(conn, "ALTER TABLE approval_request_events ADD COLUMN actor_user_id BIGINT UNSIGNED NULL;");
            TryExecute(conn, "ALTER TABLE approval_request_events ADD COLUMN actor_name VARCHAR(120) NULL;");
            TryExecute(conn, "ALTER TABLE approval_request_events ADD COLUMN details VARCHAR(255) NULL;");
            // Like the index statements above, this is only applied where the index name is
            // absent.
            TryExecute(conn, "CREATE INDEX idx_approval_event_request ON approval_request_events (approval_request_id, created_at);");
            TryExecute(conn, "ALTER TABLE approval_request_events ADD CONSTRAINT fk_approval_event_request FOREIGN KEY (approval_request_id) REFERENCES approval_requests(id);");
            TryExecute(conn, "ALTER TABLE approval_request_events ADD CONSTRAINT fk_approval_event_actor FOREIGN KEY (actor_user_id) REFERENCES users(id);");
        }

        public static void EnsureStoreProfileColumns(MySqlConnection conn)
        {
            // Columns are already defined in CREATE TABLE stores above.
        }

        /// <summary>
        /// Creates the z_reports table.
        /// </summary>
        public static void EnsureReportingTables(MySqlConnection conn)
        {
            // The unique key allows one report row per store per date. A second insert for store 1
            // on the same report_date fails.
            Execute(conn, @"CREATE TABLE IF NOT EXISTS z_reports (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  report_date DATE NOT NULL,
  generated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY uk_z_report (store_id, report_date),
  CONSTRAINT fk_z_report_store FOREIGN KEY (store_id) REFERENCES stores(id)
) ENGINE=InnoDB;");
        }

        /// <summary>
        /// Ensures the three default role names exist. The manager role then receives every key in
        /// BackOfficePermissions.AllKeys, but only when it has no permissions at all.
        /// </summary>
        public static void EnsureDefaultRoles(MySqlConnection conn)
        {
            // INSERT IGNORE relies on the unique roles.name, so names that already exist are
            // skipped and a rerun adds nothing.
            Execute(conn, "INSERT IGNORE INTO roles (name) VALUES ('cashier'), ('manager'), ('packer');");

            object managerRoleIdObj;
            using (var cmd = new MySqlCommand("SELECT id FROM roles WHERE name='manager' LIMIT 1;", conn))
            {
                // ExecuteScalar returns null when no row matches, and DBNull for a NULL value.
                // Both are checked below.
                managerRoleIdObj = cmd.ExecuteScalar();
            }

            // If no manager role can be read, there is nothing to attach permissions to and the
            // seeding stops.
            if (managerRoleIdObj == null || managerRoleIdObj == DBNull.Value)
            {
                return;
            }

            // The id is kept as the object read from the database and passed straight into the
            // query parameters below, so no conversion is needed.
            var managerRoleId = managerRoleIdObj;

            var existingPermissions = 0;
            using (var countCmd = new MySqlCommand("SELECT COUNT(*) FROM role_permissions WHERE role_id=@rid;", conn))
            {
                countCmd.Parameters.AddWithValue("@rid", managerRoleId);
                var countObj = countCmd.ExecuteScalar();
                if (countObj != null && countObj != DBNull.Value)
                {
                    // Convert.ToInt32 takes whatever numeric type the driver returns for COUNT(*).
                    existingPermissions = Convert.ToInt32(countObj);
                }
            }

            // Any existing permission skips the whole seeding step. If a manager has 3 keys, none
            // of the others are added, including keys new to AllKeys. If every key was removed,
            // the next run grants them all again.
            if (existingPermissions > 0)
            {
                return;
            }

            // Inserts one row per key, each with its own command. INSERT IGNORE skips a (role,
            // key) pair that already exists through the role_permissions primary key.
            foreach (var key in BackOfficePermissions.AllKeys)
            {
                using (var cmd = new MySqlCommand(
                    "INSERT IGNORE INTO role_permissions (role_id, permission_key) VALUES (@rid, @key);",
                    conn))
                {
                    cmd.Parameters.AddWithValue("@rid", managerRoleId);
                    cmd.Parameters.AddWithValue("@key", key);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs one statement in its own command and disposes it afterwards. Any MySqlException
        /// propagates to the caller, which stops EnsureAll at that step.
        /// </summary>
        private static void Execute(MySqlConnection conn, string sql)
        {
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Every exception is discarded, whatever its cause. The call returns normally whether the
        /// statement applied, had already been applied, or failed for any other reason, so callers
        /// cannot tell these cases apart.
        /// </summary>
        private static void TryExecute(MySqlConnection conn, string sql)
        {
            try
            {
                Execute(conn, sql);
            }
            catch
            {
            }
        }
    }
}
