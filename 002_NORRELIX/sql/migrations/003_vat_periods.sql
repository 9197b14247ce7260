-- VAT return periods, their stored purchase and sales buckets, and the log of report runs.

CREATE TABLE IF NOT EXISTS vat_periods (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  store_id BIGINT UNSIGNED NOT NULL,
  period_code VARCHAR(40) NOT NULL,
  date_from DATE NOT NULL,
  date_to DATE NOT NULL,
  status VARCHAR(20) NOT NULL DEFAULT 'open',
  generated_at DATETIME NULL,
  generated_by BIGINT UNSIGNED NULL,
  locked_at DATETIME NULL,
  locked_by BIGINT UNSIGNED NULL,
  submitted_at DATETIME NULL,
  submitted_by BIGINT UNSIGNED NULL,
  notes TEXT NULL,
  source_hash CHAR(64) NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY uk_vat_period_store_code (store_id, period_code)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS vat_sales_summary (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  vat_period_id BIGINT UNSIGNED NOT NULL,
  store_id BIGINT UNSIGNED NOT NULL,
  tax_rate_id BIGINT UNSIGNED NULL,
  tax_rate_name VARCHAR(120) NULL,
  vat_rate DECIMAL(12,4) NOT NULL DEFAULT 0,
  taxable_ex_vat DECIMAL(14,4) NOT NULL DEFAULT 0,
  output_vat DECIMAL(14,4) NOT NULL DEFAULT 0,
  total_inc_vat DECIMAL(14,4) NOT NULL DEFAULT 0,
  zero_rated_ex_vat DECIMAL(14,4) NOT NULL DEFAULT 0,
  non_taxable_ex_vat DECIMAL(14,4) NOT NULL DEFAULT 0,
  sale_count INT NOT NULL DEFAULT 0,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  INDEX idx_vat_sales_period (vat_period_id)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS vat_purchase_summary (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  vat_period_id BIGINT UNSIGNED NOT NULL,
  store_id BIGINT UNSIGNED NOT NULL,
  supplier_id BIGINT UNSIGNED NULL,
  supplier_name VARCHAR(120) NULL,
  vat_rate DECIMAL(12,4) NOT NULL DEFAULT 0,
  taxable_ex_vat DECIMAL(14,4) NOT NULL DEFAULT 0,
  input_vat DECIMAL(14,4) NOT NULL DEFAULT 0,
  total_inc_vat DECIMAL(14,4) NOT NULL DEFAULT 0,
  zero_rated_ex_vat DECIMAL(14,4) NOT NULL DEFAULT 0,
  non_taxable_ex_vat DECIMAL(14,4) NOT NULL DEFAULT 0,
  document_count INT NOT NULL DEFAULT 0,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  INDEX idx_vat_purchase_period (vat_period_id)
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS vat_report_runs (
  id BIGINT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  vat_period_id BIGINT UNSIGNED NOT NULL,
  store_id BIGINT UNSIGNED NOT NULL,
  run_no INT NOT NULL DEFAULT 1,
  run_type VARCHAR(30) NOT NULL,
  status VARCHAR(30) NOT NULL,
  message TEXT NULL,
  source_hash CHAR(64) NULL,
  payload_json TEXT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  created_by BIGINT UNSIGNED NULL,
  INDEX idx_vat_runs_period (vat_period_id, run_no)
) ENGINE=InnoDB;
