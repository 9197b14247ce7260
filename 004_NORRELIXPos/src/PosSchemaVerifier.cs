/*
 * Checks that the connected database has every table column the till relies on before it is used.
 * All columns of the current schema are read once into a case-insensitive set of "table.column"
 * keys, and the fixed list of required columns is checked against that set. Only presence is
 * tested: column types, keys and any extra tables or columns are ignored. When anything is
 * missing, the result is false with a message naming up to ten missing columns and how many more
 * there are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    internal static class PosSchemaVerifier
    {
        /// <summary>
        /// Required columns per table. A table that does not exist at all shows up as every one of
        /// its listed columns missing. Adding a column here makes older databases fail validation
        /// until they are upgraded.
        /// </summary>
        private static readonly IDictionary<string, string[]> RequiredColumns =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "stores", new[] { "id", "code", "name" } },
                { "terminals", new[] { "id", "store_id", "terminal_code", "active" } },
                { "users", new[] { "id", "username", "display_name", "pin_hash", "active" } },
                { "roles", new[] { "id", "name" } },
                { "user_roles", new[] { "user_id", "role_id" } },
                { "tenders", new[] { "id", "code", "active" } },
                { "config", new[] { "store_id", "key_name", "value_text" } },
                { "plu_groups", new[] { "id", "store_id", "name", "active" } },
                { "plu_items", new[] { "id", "store_id", "stock_item_id", "name", "selling_price", "group_id", "tax_rate_id", "active", "scalable", "embedded_type" } },
                { "plu_barcodes", new[] { "plu_id", "barcode" } },
                { "stock_items", new[] { "id", "store_id", "track_stock" } },
                { "stock_balances", new[] { "stock_item_id", "store_id", "qty_on_hand" } },
                { "stock_movements", new[] { "store_id", "stock_item_id", "sale_id", "qty_delta", "reason" } },
                { "promotions", new[] { "store_id", "promo_type", "scope", "value", "trigger_qty", "reward_qty", "active" } },
                { "sales", new[] { "id", "store_id", "terminal_id", "cashier_id", "sale_no", "simple_order_no", "daily_order_stub_date", "daily_order_stub_no", "status", "subtotal", "discount_total", "tax_total", "total", "is_layby", "layby_balance", "layby_customer_name", "layby_customer_phone", "return_of_sale_id", "created_at", "completed_at" } },
                { "sale_items", new[] { "id", "sale_id", "plu_id", "description", "qty", "unit_price", "discount", "tax_amount", "line_total", "is_void" } },
                { "sale_tenders", new[] { "sale_id", "tender_id", "amount", "tendered_amount", "change_amount", "reference" } },
                { "sale_return_links", new[] { "return_sale_id", "return_sale_item_id", "original_sale_id", "original_sale_item_id", "returned_qty" } },
                { "shifts", new[] { "id", "store_id", "terminal_id", "cashier_id", "opened_at", "closed_at", "opening_float", "expected_cash", "closing_cash", "variance", "status" } },
                { "cash_movements", new[] { "shift_id", "store_id", "terminal_id", "cashier_id", "move_type", "amount", "reason" } },
                { "receipt_counters", new[] { "store_id", "terminal_id", "last_seq" } },
                { "order_number_counters", new[] { "store_id", "last_seq" } },
                { "order_daily_stub_counters", new[] { "store_id", "business_date", "last_seq" } },
                { "packing_orders", new[] { "id", "sale_id", "store_id", "status", "accepted_by", "accepted_at", "archived_at", "created_at", "updated_at" } },
                { "packing_order_items", new[] { "packing_order_id", "sale_item_id", "packed_qty", "packed_by", "packed_at" } },
                { "web_orders", new[] { "id", "store_id", "order_no", "simple_order_no", "daily_order_stub_date", "daily_order_stub_no", "created_by", "customer_name", "customer_phone", "notes", "payment_mode", "payment_status", "status", "accepted_by", "accepted_at", "total", "paid_at", "collection_expires_at", "expired_at", "closure_reason", "archived_at", "sale_id" } },
                { "web_order_items", new[] { "web_order_id", "plu_id", "description", "qty", "unit_price", "line_total" } },
                { "web_order_stock_reservations", new[] { "web_order_id", "stock_item_id", "qty_reserved", "status", "reserved_at", "released_at", "converted_at", "release_reason" } },
                { "accounts", new[] { "id", "store_id", "account_no", "name", "balance", "credit_limit", "active" } },
                { "account_transactions", new[] { "account_id", "sale_id", "amount", "type", "created_at" } },
                { "expense_types", new[] { "id", "store_id", "name", "taxable", "active" } },
                { "expenses", new[] { "store_id", "terminal_id", "cashier_id", "expense_type_id", "amount", "tax_amount", "created_at" } },
                { "audit_log", new[] { "store_id", "terminal_id", "cashier_id", "action", "details", "created_at" } },
                { "approval_requests", new[] { "id", "client_request_id", "store_id", "terminal_id", "cashier_id", "action_key", "action_label", "request_message", "request_payload", "status", "requested_at", "expires_at", "resolved_at", "resolved_by", "resolved_note" } },
                { "approval_request_events", new[] { "approval_request_id", "event_type", "actor_user_id", "actor_name", "details", "created_at" } }
            };

        /// <summary>
        /// Runs a single query against information_schema. A null connection throws; a database
        /// error during the query propagates as an exception rather than being reported through
        /// error.
        /// </summary>
        public static bool TryValidate(MySqlConnection conn, out string error)
        {
            if (conn == null) throw new ArgumentNullException("conn");

            var missing = new List<string>();
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // DATABASE() limits the check to the schema the connection is currently using.
            using (var cmd = new MySqlCommand(
                "SELECT table_name, column_name " +
                "FROM information_schema.columns " +
                "WHERE table_schema = DATABASE();", conn))
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    string table = Convert.ToString(rdr["table_name"]);
                    string column = Convert.ToString(rdr["column_name"]);
                    // Keys are built as "table.column", matching the keys built from
                    // RequiredColumns below, and the set ignores case so differing case on the
                    // server does not count as missing.
                    existing.Add(table + "." + column);
                }
            }

            // Missing entries keep dictionary order and column order, which decides which ten
            // appear in the message.
            foreach (var kvp in RequiredColumns)
            {
                foreach (string col in kvp.Value)
                {
                    string key = kvp.Key + "." + col;
                    if (!existing.Contains(key)) missing.Add(key);
                }
            }

            if (missing.Count == 0)
            {
                error = null;
                return true;
            }

            // For example, with 13 missing columns the message lists the first ten and then adds "
            // and 3 more".
            string sample = string.Join(", ", missing.Take(10));
            if (missing.Count > 10) sample += " and " + (missing.Count - 10) + " more";
            // The text is meant for the person at the till; the caller decides whether to show it
            // and stop.
            error =
                "The server database schema is not ready for this POS version." +
                "\n\nMissing: " + sample + "." +
                "\n\nRun the server upgrade or open the updated Back Office on the server, then restart POS.";
            return false;
        }
    }
}
