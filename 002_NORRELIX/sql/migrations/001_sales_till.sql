-- Till sales: order numbers, daily order stubs, returns, counters, expenses and packing orders.
-- Applied once by SchemaMigrationRunner after BackOfficeSchema.EnsureAll has created sales. The
-- ALTER comes last, so a run that stops before it can simply be repeated.

-- One row per returned line, tying the return sale line to the original sale line it refunds.
CREATE TABLE IF NOT EXISTS sale_return_links (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  return_sale_id BIGINT UNSIGNED NOT NULL,
  return_sale_item_id BIGINT UNSIGNED NOT NULL,
  original_sale_id BIGINT UNSIGNED NULL,
  original_sale_item_id BIGINT UNSIGNED NOT NULL,
  returned_qty DECIMAL(12,4) NOT NULL DEFAULT 0,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  INDEX idx_return_links_return (return_sale_id),
  INDEX idx_return_links_original (original_sale_id),
  INDEX idx_return_links_original_item (original_sale_item_id)
) ENGINE=InnoDB;

-- Counters are bumped with INSERT ... ON DUPLICATE KEY UPDATE last_seq = LAST_INSERT_ID(last_seq + 1)
-- and read back with SELECT LAST_INSERT_ID(), so they carry no AUTO_INCREMENT column.
CREATE TABLE IF NOT EXISTS receipt_counters (
  store_id BIGINT UNSIGNED NOT NULL,
  terminal_id BIGINT UNSIGNED NOT NULL,
  last_seq BIGINT UNSIGNED NOT NULL DEFAULT 0,
  PRIMARY KEY (store_id, terminal_id)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS order_number_counters (
  store_id BIGINT UNSIGNED NOT NULL PRIMARY KEY,
  last_seq BIGINT UNSIGNED NOT NULL DEFAULT 0
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS order_daily_stub_counters (
  store_id BIGINT UNSIGNED NOT NULL,
  business_date DATE NOT NULL,
  last_seq BIGINT UNSIGNED NOT NULL DEFAULT 0,
  PRIMARY KEY (store_id, business_date)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS expense_types (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  name VARCHAR(120) NOT NULL,
  taxable TINYINT(1) NOT NULL DEFAULT 0,
  active TINYINT(1) NOT NULL DEFAULT 1,
  INDEX idx_expense_types_store (store_id, name)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS expenses (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  terminal_id BIGINT UNSIGNED NULL,
  cashier_id BIGINT UNSIGNED NULL,
  expense_type_id BIGINT UNSIGNED NOT NULL,
  amount DECIMAL(12,4) NOT NULL DEFAULT 0,
  tax_amount DECIMAL(12,4) NOT NULL DEFAULT 0,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  INDEX idx_expenses_store_date (store_id, created_at)
) ENGINE=InnoDB;

-- One packing order per sale; the till inserts it with ON DUPLICATE KEY UPDATE on sale_id.
CREATE TABLE IF NOT EXISTS packing_orders (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  sale_id BIGINT UNSIGNED NOT NULL,
  store_id BIGINT UNSIGNED NOT NULL,
  status VARCHAR(20) NOT NULL DEFAULT 'new',
  accepted_by BIGINT UNSIGNED NULL,
  accepted_at DATETIME NULL,
  archived_at DATETIME NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  updated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY uk_packing_order_sale (sale_id),
  INDEX idx_packing_orders_store_status (store_id, status)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS packing_order_items (
  packing_order_id BIGINT UNSIGNED NOT NULL,
  sale_item_id BIGINT UNSIGNED NOT NULL,
  packed_qty DECIMAL(12,4) NOT NULL DEFAULT 0,
  packed_by BIGINT UNSIGNED NULL,
  packed_at DATETIME NULL,
  PRIMARY KEY (packing_order_id, sale_item_id)
) ENGINE=InnoDB;

ALTER TABLE sales
  ADD COLUMN simple_order_no BIGINT UNSIGNED NULL,
  ADD COLUMN daily_order_stub_date DATE NULL,
  ADD COLUMN daily_order_stub_no BIGINT UNSIGNED NULL,
  ADD COLUMN return_of_sale_id BIGINT UNSIGNED NULL,
  ADD INDEX idx_sales_return_of (return_of_sale_id);
