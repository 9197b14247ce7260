-- Online Ordering connector: commands queued from the Back Office for the background service, and
-- the service's last reported status per store.

CREATE TABLE IF NOT EXISTS online_ordering_connector_commands (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  command_type VARCHAR(50) NOT NULL,
  status VARCHAR(20) NOT NULL DEFAULT 'pending',
  requested_by_user_id BIGINT UNSIGNED NULL,
  requested_by_name VARCHAR(120) NULL,
  requested_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  started_at DATETIME NULL,
  completed_at DATETIME NULL,
  result_message TEXT NULL,
  error_message TEXT NULL,
  INDEX idx_connector_commands_store_status (store_id, status)
) ENGINE=InnoDB;

-- One status row per store (upserted by key).
CREATE TABLE IF NOT EXISTS online_ordering_connector_status (
  store_id BIGINT UNSIGNED NOT NULL PRIMARY KEY,
  last_attempt_at DATETIME NULL,
  last_success_at DATETIME NULL,
  last_heartbeat_at DATETIME NULL,
  last_error TEXT NULL,
  last_imported_order_no VARCHAR(30) NULL,
  worker_instance_id VARCHAR(64) NULL
) ENGINE=InnoDB;
