-- Public online ordering integration: the SyncRunner's inbox, outbox, projections, cursors and
-- order map, and the online customer accounts with their approval outbox. SyncRunner refuses to
-- run until these tables exist.

CREATE TABLE IF NOT EXISTS integration_order_map (
  external_order_id VARCHAR(64) NOT NULL PRIMARY KEY,
  store_id BIGINT UNSIGNED NOT NULL,
  public_reference VARCHAR(64) NOT NULL,
  web_order_id BIGINT UNSIGNED NOT NULL,
  imported_version BIGINT NOT NULL DEFAULT 1,
  imported_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  INDEX idx_order_map_store (store_id, imported_at),
  INDEX idx_order_map_web_order (web_order_id)
) ENGINE=InnoDB;

-- One row per received event id; a replayed event finds its stored result here.
CREATE TABLE IF NOT EXISTS sync_inbox (
  event_id VARCHAR(64) NOT NULL PRIMARY KEY,
  store_id BIGINT UNSIGNED NOT NULL,
  event_type VARCHAR(40) NOT NULL,
  external_entity_id VARCHAR(64) NOT NULL,
  entity_version BIGINT NOT NULL DEFAULT 0,
  payload_sha256 CHAR(64) NOT NULL,
  status VARCHAR(20) NOT NULL DEFAULT 'processing',
  result_json TEXT NULL,
  received_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  applied_at DATETIME NULL
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS sync_outbox (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  event_id VARCHAR(64) NOT NULL,
  store_id BIGINT UNSIGNED NOT NULL,
  feed VARCHAR(30) NOT NULL,
  entity_type VARCHAR(40) NOT NULL,
  external_entity_id VARCHAR(64) NOT NULL,
  entity_version BIGINT NOT NULL DEFAULT 0,
  payload_sha256 CHAR(64) NOT NULL,
  payload_json MEDIUMTEXT NOT NULL,
  status VARCHAR(20) NOT NULL DEFAULT 'pending',
  attempt_count INT NOT NULL DEFAULT 0,
  next_attempt_at DATETIME NULL,
  last_error TEXT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  delivered_at DATETIME NULL,
  UNIQUE KEY uk_sync_outbox_event (event_id),
  INDEX idx_sync_outbox_feed (store_id, feed, status),
  INDEX idx_sync_outbox_entity (store_id, external_entity_id)
) ENGINE=InnoDB;

-- The last projected version and source hash of each catalog entity (upserted by key).
CREATE TABLE IF NOT EXISTS sync_catalog_projection (
  store_id BIGINT UNSIGNED NOT NULL,
  entity_type VARCHAR(40) NOT NULL,
  external_entity_id VARCHAR(64) NOT NULL,
  entity_version BIGINT NOT NULL DEFAULT 0,
  source_sha256 CHAR(64) NOT NULL,
  projected_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (store_id, entity_type, external_entity_id)
) ENGINE=InnoDB;

-- The last projected status and payment status of each imported order (upserted by key).
CREATE TABLE IF NOT EXISTS sync_order_status_projection (
  store_id BIGINT UNSIGNED NOT NULL,
  external_order_id VARCHAR(64) NOT NULL,
  entity_version BIGINT NOT NULL DEFAULT 0,
  status VARCHAR(30) NULL,
  payment_status VARCHAR(30) NULL,
  projected_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (store_id, external_order_id)
) ENGINE=InnoDB;

-- One cursor per store and feed (upserted by key).
CREATE TABLE IF NOT EXISTS sync_state (
  store_id BIGINT UNSIGNED NOT NULL,
  feed VARCHAR(30) NOT NULL,
  cursor_value VARCHAR(255) NULL,
  last_attempt_at DATETIME NULL,
  last_success_at DATETIME NULL,
  service_instance_id VARCHAR(64) NULL,
  last_error TEXT NULL,
  PRIMARY KEY (store_id, feed)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS sync_failures (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NULL,
  feed VARCHAR(30) NULL,
  event_id VARCHAR(64) NULL,
  error_text TEXT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  INDEX idx_sync_failures_store (store_id, created_at)
) ENGINE=InnoDB;

-- Online customers, one per store and external id (upserted by key).
CREATE TABLE IF NOT EXISTS online_customer_accounts (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  external_customer_id VARCHAR(64) NOT NULL,
  display_name VARCHAR(255) NULL,
  email VARCHAR(255) NULL,
  phone VARCHAR(255) NULL,
  active TINYINT(1) NOT NULL DEFAULT 1,
  pay_on_collection_approved TINYINT(1) NOT NULL DEFAULT 0,
  approval_version BIGINT NOT NULL DEFAULT 0,
  debtor_account_id BIGINT UNSIGNED NULL,
  remote_updated_at DATETIME NULL,
  last_synced_at DATETIME NULL,
  UNIQUE KEY uk_online_customer (store_id, external_customer_id)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS online_customer_approval_outbox (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  event_id VARCHAR(64) NOT NULL,
  store_id BIGINT UNSIGNED NOT NULL,
  external_customer_id VARCHAR(64) NOT NULL,
  pay_on_collection_approved TINYINT(1) NOT NULL DEFAULT 0,
  debtor_account_id BIGINT UNSIGNED NULL,
  requested_by_user_id BIGINT UNSIGNED NULL,
  requested_by_name VARCHAR(120) NULL,
  status VARCHAR(20) NOT NULL DEFAULT 'pending',
  attempt_count INT NOT NULL DEFAULT 0,
  next_attempt_at DATETIME NULL,
  last_error TEXT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  delivered_at DATETIME NULL,
  UNIQUE KEY uk_online_customer_approval_event (event_id),
  INDEX idx_online_customer_approval_status (store_id, status)
) ENGINE=InnoDB;
