-- Web orders (kiosk and online), their lines, packing progress, stock reservations, slip print
-- jobs and the print agent devices that may claim them.

CREATE TABLE IF NOT EXISTS web_orders (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  order_no VARCHAR(30) NOT NULL,
  simple_order_no BIGINT UNSIGNED NULL,
  daily_order_stub_date DATE NULL,
  daily_order_stub_no BIGINT UNSIGNED NULL,
  created_by BIGINT UNSIGNED NULL,
  customer_name VARCHAR(255) NULL,
  customer_phone VARCHAR(255) NULL,
  notes VARCHAR(255) NULL,
  payment_mode VARCHAR(30) NULL,
  payment_status VARCHAR(30) NULL,
  status VARCHAR(30) NOT NULL DEFAULT 'new',
  accepted_by BIGINT UNSIGNED NULL,
  accepted_at DATETIME NULL,
  total DECIMAL(12,4) NOT NULL DEFAULT 0,
  paid_at DATETIME NULL,
  collection_expires_at DATETIME NULL,
  expired_at DATETIME NULL,
  closure_reason VARCHAR(255) NULL,
  archived_at DATETIME NULL,
  sale_id BIGINT UNSIGNED NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  updated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  INDEX idx_web_orders_store_status (store_id, status),
  INDEX idx_web_orders_store_created (store_id, created_at),
  INDEX idx_web_orders_sale (sale_id)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS web_order_items (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  web_order_id BIGINT UNSIGNED NOT NULL,
  plu_id BIGINT UNSIGNED NULL,
  description VARCHAR(200) NOT NULL,
  qty DECIMAL(12,4) NOT NULL DEFAULT 1,
  unit_price DECIMAL(12,4) NOT NULL DEFAULT 0,
  line_total DECIMAL(12,4) NOT NULL DEFAULT 0,
  INDEX idx_web_order_items_order (web_order_id)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS web_order_packing_items (
  web_order_id BIGINT UNSIGNED NOT NULL,
  web_order_item_id BIGINT UNSIGNED NOT NULL,
  packed_qty DECIMAL(12,4) NOT NULL DEFAULT 0,
  packed_by BIGINT UNSIGNED NULL,
  packed_at DATETIME NULL,
  PRIMARY KEY (web_order_id, web_order_item_id)
) ENGINE=InnoDB;

-- One reservation per order and stock item; a repeated insert adds to it (ON DUPLICATE KEY).
CREATE TABLE IF NOT EXISTS web_order_stock_reservations (
  web_order_id BIGINT UNSIGNED NOT NULL,
  stock_item_id BIGINT UNSIGNED NOT NULL,
  qty_reserved DECIMAL(12,4) NOT NULL DEFAULT 0,
  status VARCHAR(20) NOT NULL DEFAULT 'active',
  reserved_at DATETIME NULL,
  released_at DATETIME NULL,
  converted_at DATETIME NULL,
  release_reason VARCHAR(255) NULL,
  PRIMARY KEY (web_order_id, stock_item_id),
  INDEX idx_web_order_reservations_item (stock_item_id, status)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS web_order_print_jobs (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  web_order_id BIGINT UNSIGNED NOT NULL,
  target_device VARCHAR(50) NULL,
  status VARCHAR(20) NOT NULL DEFAULT 'pending',
  attempts INT NOT NULL DEFAULT 0,
  requested_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  started_at DATETIME NULL,
  printed_at DATETIME NULL,
  next_attempt_at DATETIME NULL,
  error_text TEXT NULL,
  INDEX idx_web_order_print_jobs_status (status, requested_at),
  INDEX idx_web_order_print_jobs_order (web_order_id)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS print_agent_devices (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  device_id VARCHAR(50) NOT NULL,
  device_name VARCHAR(120) NULL,
  device_token_hash CHAR(64) NOT NULL,
  active TINYINT(1) NOT NULL DEFAULT 1,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY uk_print_agent_device (store_id, device_id)
) ENGINE=InnoDB;
