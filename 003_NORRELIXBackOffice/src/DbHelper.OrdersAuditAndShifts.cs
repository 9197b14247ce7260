/*
 * Reads and updates back-office order data over an open MySQL connection that the caller supplies;
 * no method here opens or closes it. GetOrders runs one query for web orders and one for till
 * sales that have packing orders but no web order. It turns each row's raw, sale and return
 * figures into display statuses through GetEffectiveOrderStatus and the web status mappers, then
 * merges both lists newest first. GetOrderItems takes a row from that list and picks its item
 * query by whether the row carries a web order id. CancelUnpaidWebOrder locks and re-checks one
 * web order in a transaction before cancelling it and logging an audit entry, while the audit-log
 * and shift readers append filter predicates only when a filter value is given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal static partial class DbHelper
    {
        /// <summary>
        /// Returns at most 1000 web orders plus at most 1000 till sales created in [from,
        /// toExclusive), optionally for one store and narrowed by free text. A null storeId means
        /// every store, and an empty or null search turns text matching off. The end bound is
        /// exclusive, so a caller wanting one full day passes the next midnight.
        /// </summary>
        public static List<OrderManagementRow> GetOrders(
            MySqlConnection conn,
            DateTime from,
            DateTime toExclusive,
            long? storeId,
            string search)
        {
            var rows = new List<OrderManagementRow>();
            // Trimmed once so both queries get the same text, and a blank entry becomes empty,
            // which turns the search off.
            string searchText = (search ?? string.Empty).Trim();

            // One row per web order. The sub-selects pre-aggregate returns, sale quantities and
            // packing progress, so each joins at most one row per key. A line counts as packed
            // when its packed quantity reaches the ordered quantity within 0.0001, so 1.9999 of 2
            // counts and 1.99 does not. Packer prefers the packing-order acceptor and falls back
            // to whoever accepted the web order.
            string webSql = @"
SELECT w.id, w.store_id, st.code, w.simple_order_no, w.order_no,
       w.customer_name, w.created_at, w.updated_at, w.total, w.status,
       w.sale_id, COALESCE(s.status, ''), COALESCE(p.status, ''),
       COALESCE(sr.returned_qty, 0), COALESCE(si.total_qty, 0),
       COALESCE(cu.display_name, cu.username, ''),
       COALESCE(pu.display_name, pu.username, au.display_name, au.username, ''),
       COALESCE(w.notes, ''), COALESCE(s.sale_no, ''),
       w.accepted_at, w.archived_at,
       COALESCE(wp.packed_items, 0), COALESCE(wp.total_items, 0),
       COALESCE(wp.packed_qty, 0), COALESCE(wp.total_qty, 0),
       wp.last_packed_at
FROM web_orders w
JOIN stores st ON st.id = w.store_id
LEFT JOIN sales s ON s.id = w.sale_id
LEFT JOIN packing_orders p ON p.sale_id = s.id
LEFT JOIN users cu ON cu.id = s.cashier_id
LEFT JOIN users pu ON pu.id = p.accepted_by
LEFT JOIN users au ON au.id = w.accepted_by
LEFT JOIN (
    SELECT original_sale_id, SUM(returned_qty) AS returned_qty
    FROM sale_return_links
    GROUP BY original_sale_id
) sr ON sr.original_sale_id = s.id
LEFT JOIN (
    SELECT sale_id, SUM(ABS(qty)) AS total_qty
    FROM sale_items
    WHERE is_void = 0
    GROUP BY sale_id
) si ON si.sale_id = s.id
LEFT JOIN (
    SELECT woi.web_order_id,
           COUNT(*) AS total_items,
           SUM(CASE
                 WHEN COALESCE(wpi.packed_qty, 0) >= woi.qty - 0.0001 THEN 1
                 ELSE 0
               END) AS packed_items,
           SUM(COALESCE(wpi.packed_qty, 0)) AS packed_qty,
           SUM(woi.qty) AS total_qty,
           MAX(wpi.packed_at) AS last_packed_at
    FROM web_order_items woi
    LEFT JOIN web_order_packing_items wpi
      ON wpi.web_order_id = woi.web_order_id
     AND wpi.web_order_item_id = woi.id
    GROUP BY woi.web_order_id
) wp ON wp.web_order_id = w.id
WHERE w.created_at >= @from
  AND w.created_at < @to
  AND (@store_id IS NULL OR w.store_id = @store_id)
  AND (
        @search = ''
        OR w.order_no LIKE @search_like
        OR CAST(w.simple_order_no AS CHAR) LIKE @search_like
        OR COALESCE(w.customer_name, '') LIKE @search_like
        OR COALESCE(w.customer_phone, '') LIKE @search_like
        OR COALESCE(s.sale_no, '') LIKE @search_like
      )
ORDER BY w.created_at DESC
LIMIT 1000;";

            using (var cmd = new MySqlCommand(webSql, conn))
            {
                // Each command holds its own parameters, so the same set is added again for the
                // till query.
                AddOrderSearchParameters(cmd, from, toExclusive, storeId, searchText);

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // A null raw status reads as "new", which the status switch maps to New.
                        string rawStatus = ReadString(rdr, 9, "new");
                        string saleStatus = ReadString(rdr, 11, "");
                        string packingStatus = ReadString(rdr, 12, "");
                        decimal returnedQty = ReadDecimal(rdr, 13);
                        decimal totalQty = ReadDecimal(rdr, 14);
                        // Sale and return facts outrank the web status: a voided linked sale gives
                        // Cancelled, and any returned quantity gives Returned or Changed whatever
                        // the raw status says.
                        string effective = GetEffectiveOrderStatus(
                            rawStatus,
                            saleStatus,
                            returnedQty,
                            totalQty,
                            true);

                        // SourceId and WebOrderId both hold the web order id, and GetOrderItems
                        // later uses WebOrderId to choose the web item query. CanCancel needs a
                        // cancellable raw status and no linked sale (column 10 null).
                        // CancelUnpaidWebOrder re-checks the same two conditions under a row lock.
                        rows.Add(new OrderManagementRow
                        {
                            SourceKind = "Web Order",
                            SourceId = rdr.GetInt64(0),
                            WebOrderId = rdr.GetInt64(0),
                            StoreId = rdr.GetInt64(1),
                            StoreCode = ReadString(rdr, 2, ""),
                            SimpleOrderNo = ReadNullableInt(rdr, 3),
                            TraceReference = ReadString(rdr, 4, ""),
                            Customer = ReadString(rdr, 5, "Walk-in"),
                            CreatedAt = rdr.GetDateTime(6),
                            UpdatedAt = rdr.GetDateTime(7),
                            Total = ReadDecimal(rdr, 8),
                            EffectiveStatus = effective,
                            PaymentStatus = GetWebPaymentStatus(effective),
                            PackingStatus = GetWebPackingStatus(effective, packingStatus),
                            SaleId = ReadNullableLong(rdr, 10),
                            Cashier = ReadString(rdr, 15, ""),
                            Packer = ReadString(rdr, 16, ""),
                            Notes = ReadString(rdr, 17, ""),
                            SaleReference = ReadString(rdr, 18, ""),
                            PackingAcceptedAt = ReadNullableDateTime(rdr, 19),
                            ArchivedAt = ReadNullableDateTime(rdr, 20),
                            PackedItemCount = Convert.ToInt32(ReadDecimal(rdr, 21)),
                            TotalItemCount = Convert.ToInt32(ReadDecimal(rdr, 22)),
                            PackedQty = ReadDecimal(rdr, 23),
                            TotalQty = ReadDecimal(rdr, 24),
                            LastPackedAt = ReadNullableDateTime(rdr, 25),
                            RawWebStatus = rawStatus,
                            CanCancel = IsUnpaidWebOrderCancellable(rawStatus) && rdr.IsDBNull(10)
                        });
                    }
                }
            }

            // Till rows start from packing orders. WHERE w.id IS NULL drops any sale that belongs
            // to a web order, so a web order that reached the till is listed only once, as a web
            // order. The packing sub-select compares packed amounts with absolute sale-item
            // quantities, so a negative-quantity line still needs a positive packed amount. Search
            // covers sale number, simple order number and cashier name.
            string tillSql = @"
SELECT p.id, p.store_id, st.code, s.simple_order_no, s.sale_no,
       p.created_at, p.updated_at, s.total, p.status, s.status, s.id,
       COALESCE(sr.returned_qty, 0), COALESCE(si.total_qty, 0),
       COALESCE(cu.display_name, cu.username, ''),
       COALESCE(pu.display_name, pu.username, ''),
       p.accepted_at, p.archived_at,
       COALESCE(pp.packed_items, 0), COALESCE(pp.total_items, 0),
       COALESCE(pp.packed_qty, 0), COALESCE(pp.total_qty, 0),
       pp.last_packed_at
FROM packing_orders p
JOIN sales s ON s.id = p.sale_id
JOIN stores st ON st.id = p.store_id
LEFT JOIN web_orders w ON w.sale_id = s.id
LEFT JOIN users cu ON cu.id = s.cashier_id
LEFT JOIN users pu ON pu.id = p.accepted_by
LEFT JOIN (
    SELECT original_sale_id, SUM(returned_qty) AS returned_qty
    FROM sale_return_links
    GROUP BY original_sale_id
) sr ON sr.original_sale_id = s.id
LEFT JOIN (
    SELECT sale_id, SUM(ABS(qty)) AS total_qty
    FROM sale_items
    WHERE is_void = 0
    GROUP BY sale_id
) si ON si.sale_id = s.id
LEFT JOIN (
    SELECT po.id AS packing_order_id,
           COUNT(*) AS total_items,
           SUM(CASE
                 WHEN COALESCE(poi.packed_qty, 0) >= ABS(si2.qty) - 0.0001 THEN 1
                 ELSE 0
               END) AS packed_items,
           SUM(COALESCE(poi.packed_qty, 0)) AS packed_qty,
           SUM(ABS(si2.qty)) AS total_qty,
           MAX(poi.packed_at) AS last_packed_at
    FROM packing_orders po
    JOIN sale_items si2 ON si2.sale_id = po.sale_id AND si2.is_void = 0
    LEFT JOIN packing_order_items poi
      ON poi.packing_order_id = po.id
     AND poi.sale_item_id = si2.id
    GROUP BY po.id
) pp ON pp.packing_order_id = p.id
WHERE w.id IS NULL
  AND p.created_at >= @from
  AND p.created_at < @to
  AND (@store_id IS NULL OR p.store_id = @store_id)
  AND (
        @search = ''
        OR s.sale_no LIKE @search_like
        OR CAST(s.simple_order_no AS CHAR) LIKE @search_like
        OR COALESCE(cu.display_name, cu.username, '') LIKE @search_like
      )
ORDER BY p.created_at DESC
LIMIT 1000;";

            using (var cmd = new MySqlCommand(tillSql, conn))
            {
                AddOrderSearchParameters(cmd, from, toExclusive, storeId, searchText);

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Column 8 is the packing order status, and it serves as the raw status
                        // for these rows.
                        string rawStatus = ReadString(rdr, 8, "new");
                        string saleStatus = ReadString(rdr, 9, "");
                        decimal returnedQty = ReadDecimal(rdr, 11);
                        decimal totalQty = ReadDecimal(rdr, 12);
                        string effective = GetEffectiveOrderStatus(
                            rawStatus,
                            saleStatus,
                            returnedQty,
                            totalQty,
                            false);

                        // WebOrderId stays null, so GetOrderItems reads sale items for this row.
                        // SourceId is the packing order id, and the sale number fills both
                        // reference fields. Customer is fixed text, packing status repeats the
                        // effective status, and CanCancel is always false for till rows.
                        rows.Add(new OrderManagementRow
                        {
                            SourceKind = "Till Sale",
                            SourceId = rdr.GetInt64(0),
                            StoreId = rdr.GetInt64(1),
                            StoreCode = ReadString(rdr, 2, ""),
                            SimpleOrderNo = ReadNullableInt(rdr, 3),
                            TraceReference = ReadString(rdr, 4, ""),
                            SaleReference = ReadString(rdr, 4, ""),
                            Customer = "Till Sale",
                            CreatedAt = rdr.GetDateTime(5),
                            UpdatedAt = rdr.GetDateTime(6),
                            Total = ReadDecimal(rdr, 7),
                            EffectiveStatus = effective,
                            PaymentStatus = effective == "Cancelled" ? "Cancelled"
                                          : effective == "Returned" ? "Returned"
                                          : effective == "Changed" ? "Partially Returned"
                                          : "Paid at Till",
                            PackingStatus = effective,
                            SaleId = rdr.GetInt64(10),
                            Cashier = ReadString(rdr, 13, ""),
                            Packer = ReadString(rdr, 14, ""),
                            PackingAcceptedAt = ReadNullableDateTime(rdr, 15),
                            ArchivedAt = ReadNullableDateTime(rdr, 16),
                            PackedItemCount = Convert.ToInt32(ReadDecimal(rdr, 17)),
                            TotalItemCount = Convert.ToInt32(ReadDecimal(rdr, 18)),
                            PackedQty = ReadDecimal(rdr, 19),
                            TotalQty = ReadDecimal(rdr, 20),
                            LastPackedAt = ReadNullableDateTime(rdr, 21),
                            RawWebStatus = "",
                            CanCancel = false
                        });
                    }
                }
            }

            // Each list comes back already sorted, but the two must be merged. SourceId breaks
            // ties between rows created at the same moment, comparing whichever id each row
            // carries.
            return rows
                .OrderByDescending(x => x.CreatedAt)
                .ThenByDescending(x => x.SourceId)
                .ToList();
        }

        /// <summary>
        /// Returns the line items for one order row, each with its returned quantity, packed
        /// quantity, packer and packing time. A null row yields an empty list.
        /// </summary>
        public static List<OrderManagementItemRow> GetOrderItems(MySqlConnection conn, OrderManagementRow order)
        {
            var rows = new List<OrderManagementItemRow>();
            if (order == null) return rows;

            // A sale with no web order means a till row. Web rows that also have a linked sale go
            // to the web-item query instead.
            if (order.SaleId.HasValue && !order.WebOrderId.HasValue)
            {
                // Returned quantity is summed per original sale item beforehand, so each sale line
                // gets its own total. Quantities are shown as absolute values.
                const string sql = @"
SELECT si.description, ABS(si.qty), si.unit_price, si.line_total,
       COALESCE(sr.returned_qty, 0),
       COALESCE(poi.packed_qty, 0),
       COALESCE(pu.display_name, pu.username, ''),
       poi.packed_at
FROM sale_items si
LEFT JOIN (
    SELECT original_sale_item_id, SUM(returned_qty) AS returned_qty
    FROM sale_return_links
    GROUP BY original_sale_item_id
) sr ON sr.original_sale_item_id = si.id
LEFT JOIN packing_orders po ON po.sale_id = si.sale_id
LEFT JOIN packing_order_items poi
  ON poi.packing_order_id = po.id
 AND poi.sale_item_id = si.id
LEFT JOIN users pu ON pu.id = poi.packed_by
WHERE si.sale_id = @sale_id
  AND si.is_void = 0
ORDER BY si.id;";

                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@sale_id", order.SaleId.Value);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            rows.Add(new OrderManagementItemRow
                            {
                                Description = ReadString(rdr, 0, ""),
                                Qty = ReadDecimal(rdr, 1),
                                UnitPrice = ReadDecimal(rdr, 2),
                                LineTotal = ReadDecimal(rdr, 3),
                                ReturnedQty = ReadDecimal(rdr, 4),
                                PackedQty = ReadDecimal(rdr, 5),
                                PackedBy = ReadString(rdr, 6, ""),
                                PackedAt = ReadNullableDateTime(rdr, 7)
                            });
                        }
                    }
                }
                return rows;
            }

            // A row with neither id has nothing to look up, so the empty list is returned.
            if (!order.WebOrderId.HasValue) return rows;

            // Web lines have no direct link to returned sale lines, so returns are matched through
            // the PLU. Quantities returned from the linked sale are summed per plu_id and joined
            // on the web line's plu_id. With no linked sale, @sale_id is NULL, the equality never
            // holds, and every returned quantity is 0.
            const string webSql = @"
SELECT woi.description, woi.qty, woi.unit_price, woi.line_total,
       COALESCE(sr.returned_qty, 0),
       COALESCE(wpi.packed_qty, 0),
       COALESCE(pu.display_name, pu.username, ''),
       wpi.packed_at
FROM web_order_items woi
LEFT JOIN web_order_packing_items wpi
  ON wpi.web_order_id = woi.web_order_id
 AND wpi.web_order_item_id = woi.id
LEFT JOIN users pu ON pu.id = wpi.packed_by
LEFT JOIN (
    SELECT si.plu_id, SUM(srl.returned_qty) AS returned_qty
    FROM sale_items si
    JOIN sale_return_links srl ON srl.original_sale_item_id = si.id
    WHERE si.sale_id = @sale_id
    GROUP BY si.plu_id
) sr ON sr.plu_id = woi.plu_id
WHERE woi.web_order_id = @order_id
ORDER BY woi.id;";

            using (var cmd = new MySqlCommand(webSql, conn))
            {
                cmd.Parameters.AddWithValue("@order_id", order.WebOrderId.Value);
                cmd.Parameters.AddWithValue("@sale_id", order.SaleId.HasValue ? (object)order.SaleId.Value : DBNull.Value);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        rows.Add(new OrderManagementItemRow
                        {
                            Description = ReadString(rdr, 0, ""),
                            Qty = ReadDecimal(rdr, 1),
                            UnitPrice = ReadDecimal(rdr, 2),
                            LineTotal = ReadDecimal(rdr, 3),
                            ReturnedQty = ReadDecimal(rdr, 4),
                            PackedQty = ReadDecimal(rdr, 5),
                            PackedBy = ReadString(rdr, 6, ""),
                            PackedAt = ReadNullableDateTime(rdr, 7)
                        });
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Marks one web order cancelled while it is still unpaid and has no sale, and appends a
        /// dated audit note to its notes. Throws InvalidOperationException for a blank reason, a
        /// missing order, a status that cannot be cancelled, or a change made by another session.
        /// The order's active stock reservations are released in the same transaction.
        /// </summary>
        public static void CancelUnpaidWebOrder(MySqlConnection conn, long webOrderId, string reason)
        {
            string cleanReason = (reason ?? string.Empty).Trim();
            if (cleanReason.Length == 0)
                throw new InvalidOperationException("A cancellation reason is required.");
            // The reason is capped at 120 characters before it goes into both the note and the
            // audit entry.
            if (cleanReason.Length > 120)
                cleanReason = cleanReason.Substring(0, 120);

            string orderNo;
            int? simpleNo;
            string status;
            long? saleId;
            string existingNotes;
            // Disposing the transaction without Commit rolls it back, so every throw below leaves
            // the order unchanged.
            using (var sqlTx = conn.BeginTransaction())
            {
                // FOR UPDATE holds a lock on the row until commit or rollback, so another session
                // cannot change the status between this check and the update.
                using (var cmd = new MySqlCommand(@"
SELECT order_no, simple_order_no, status, sale_id, COALESCE(notes, '')
FROM web_orders
WHERE id = @id
FOR UPDATE;", conn, sqlTx))
                {
                    cmd.Parameters.AddWithValue("@id", webOrderId);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        if (!rdr.Read()) throw new InvalidOperationException("The web order no longer exists.");
                        orderNo = ReadString(rdr, 0, "");
                        simpleNo = ReadNullableInt(rdr, 1);
                        status = ReadString(rdr, 2, "");
                        saleId = ReadNullableLong(rdr, 3);
                        existingNotes = ReadString(rdr, 4, "");
                    }
                }

                // The same rule as CanCancel in GetOrders, re-checked here because the listed row
                // may be out of date.
                if (!IsUnpaidWebOrderCancellable(status) || saleId.HasValue)
                    throw new InvalidOperationException("Only unpaid web orders that have not entered POS can be cancelled here.");

                // The actor name falls back from display name to username to a fixed label.
                string actor = BackOfficeSession.DisplayName ?? BackOfficeSession.Username ?? "Back Office";
                string audit = "Cancelled " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " by " + actor + " (" + cleanReason + ")";
                // The audit line goes on a new line after any existing notes, or stands alone when
                // the notes are blank.
                string notes = string.IsNullOrWhiteSpace(existingNotes) ? audit : existingNotes + Environment.NewLine + audit;
                // Keeps the last 255 characters so the newest audit line survives. For example,
                // 300 characters of notes lose their first 45.
                if (notes.Length > 255) notes = notes.Substring(notes.Length - 255);

                // The WHERE repeats the status and sale checks, so the update changes nothing if
                // the row no longer qualifies.
                using (var cmd = new MySqlCommand(@"
UPDATE web_orders
SET status = 'cancelled',
    notes = @notes,
    updated_at = NOW()
WHERE id = @id
  AND sale_id IS NULL
  AND status IN ('new', 'in_progress', 'ready_for_pos');", conn, sqlTx))
                {
                    cmd.Parameters.AddWithValue("@notes", notes);
                    cmd.Parameters.AddWithValue("@id", webOrderId);
                    // Exactly one row must change. Zero means the guarded conditions failed, and
                    // the throw rolls the transaction back.
                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("The order changed before it could be cancelled. Refresh and try again.");
                }
                // Only active reservations are released; converted ones belong to a sale.
                using (var release = new MySqlCommand(@"
UPDATE web_order_stock_reservations SET status = 'released', released_at = UTC_TIMESTAMP(),
release_reason = 'Order cancelled in the Back Office.'
WHERE web_order_id = @id AND status = 'active';", conn, sqlTx))
                {
                    release.Parameters.AddWithValue("@id", webOrderId);
                    release.ExecuteNonQuery();
                }

                sqlTx.Commit();
            }

            // Written only after the commit, so it never records a cancellation that was rolled
            // back. The simple number is padded to eight digits, so 42 becomes 00000042; without
            // one, the web order number is used.
            LogAudit(conn, "ORDER_CANCELLED",
                "ORDER=" + (simpleNo.HasValue ? simpleNo.Value.ToString("00000000") : orderNo) +
                "; WEB_REF=" + orderNo + "; REASON=" + cleanReason);
        }

        /// <summary>
        /// Binds the parameters that both GetOrders queries share.
        /// </summary>
        private static void AddOrderSearchParameters(
            MySqlCommand cmd,
            DateTime from,
            DateTime toExclusive,
            long? storeId,
            string search)
        {
            cmd.Parameters.AddWithValue("@from", from);
            cmd.Parameters.AddWithValue("@to", toExclusive);
            // DBNull makes "@store_id IS NULL" true, so the store filter matches every store.
            cmd.Parameters.AddWithValue("@store_id", storeId.HasValue ? (object)storeId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@search", search ?? "");
            // Wraps the text for a contains-match. With an empty search this is "%%", but the
            // @search = '' test already skips matching.
            cmd.Parameters.AddWithValue("@search_like", "%" + search + "%");
        }

        /// <summary>
        /// Derives one display status from the raw order or packing status, the linked sale's
        /// status and the returned quantity. Checks run in priority order: void sale, then returns,
        /// then the raw status. For example, 3 returned of 3 gives Returned, and 1 returned of 3
        /// gives Changed.
        /// </summary>
        private static string GetEffectiveOrderStatus(
            string rawStatus,
            string saleStatus,
            decimal returnedQty,
            decimal totalQty,
            bool isWebOrder)
        {
            if (string.Equals(saleStatus, "void", StringComparison.OrdinalIgnoreCase))
                return "Cancelled";

            // The 0.0001 tolerance absorbs rounding in decimal quantities. When totalQty is 0 but
            // something was returned, the result is Changed, never Returned.
            if (returnedQty > 0.0001m)
                return totalQty > 0.0001m && returnedQty >= totalQty - 0.0001m
                    ? "Returned"
                    : "Changed";

            // Case and surrounding spaces are ignored, and unknown values fall through to New.
            switch ((rawStatus ?? "").Trim().ToLowerInvariant())
            {
                case "in_progress": return "Packing";
                case "ready_for_pos": return "Ready for POS";
                case "in_pos": return "In POS";
                case "paid": return "Paid";
                case "ready_for_collection": return "Ready for Collection";
                case "packed": return "Packed";
                case "collected": return "Collected";
                case "cancelled": return "Cancelled";
                case "new": return "New";
                default: return "New";
            }
        }

        /// <summary>
        /// Maps an effective web status to a payment label. Anything before In POS, such as New,
        /// Packing or Ready for POS, reads as awaiting payment.
        /// </summary>
        private static string GetWebPaymentStatus(string effectiveStatus)
        {
            switch (effectiveStatus)
            {
                case "Cancelled": return "Cancelled";
                case "Returned": return "Returned";
                case "Changed": return "Partially Returned";
                case "In POS": return "In POS";
                case "Paid":
                case "Ready for Collection":
                case "Collected":
                    return "Paid at Till";
                default:
                    return "Awaiting POS Payment";
            }
        }

        /// <summary>
        /// Maps an effective web status to a packing label. Return and cancel states pass through
        /// unchanged, and paid or later states count as Packed.
        /// </summary>
        private static string GetWebPackingStatus(string effectiveStatus, string rawPackingStatus)
        {
            if (effectiveStatus == "Cancelled" || effectiveStatus == "Returned" || effectiveStatus == "Changed")
                return effectiveStatus;
            if (effectiveStatus == "Ready for POS") return "Ready for POS";
            if (effectiveStatus == "In POS") return "With Cashier";
            if (effectiveStatus == "Paid" || effectiveStatus == "Ready for Collection" || effectiveStatus == "Collected")
                return "Packed";
            if (effectiveStatus == "Packing") return "Packing";
            // Reached for New and Packed. The raw packing-order status goes through the status
            // switch with an empty sale status and zero quantities, so only its raw value counts;
            // for example, "packed" gives Packed.
            if (!string.IsNullOrWhiteSpace(rawPackingStatus))
                return GetEffectiveOrderStatus(rawPackingStatus, "", 0m, 0m, false);
            return "New";
        }

        /// <summary>
        /// The three raw statuses that mean the order has not reached the till; the cancel update's
        /// IN list repeats them.
        /// </summary>
        private static bool IsUnpaidWebOrderCancellable(string status)
        {
            return string.Equals(status, "new", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "in_progress", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "ready_for_pos", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null column returns the given fallback instead of throwing.
        /// </summary>
        private static string ReadString(MySqlDataReader rdr, int ordinal, string fallback)
        {
            return rdr.IsDBNull(ordinal) ? fallback : rdr.GetString(ordinal);
        }

        /// <summary>
        /// Convert.ToDecimal over GetValue accepts whatever numeric type the server returns for
        /// SUM, COUNT or a decimal column. Null becomes 0.
        /// </summary>
        private static decimal ReadDecimal(MySqlDataReader rdr, int ordinal)
        {
            return rdr.IsDBNull(ordinal) ? 0m : Convert.ToDecimal(rdr.GetValue(ordinal));
        }

        /// <summary>
        /// Converting through GetValue lets integer columns of any width read the same way.
        /// </summary>
        private static int? ReadNullableInt(MySqlDataReader rdr, int ordinal)
        {
            return rdr.IsDBNull(ordinal) ? (int?)null : Convert.ToInt32(rdr.GetValue(ordinal));
        }

        private static long? ReadNullableLong(MySqlDataReader rdr, int ordinal)
        {
            return rdr.IsDBNull(ordinal) ? (long?)null : Convert.ToInt64(rdr.GetValue(ordinal));
        }

        private static DateTime? ReadNullableDateTime(MySqlDataReader rdr, int ordinal)
        {
            return rdr.IsDBNull(ordinal) ? (DateTime?)null : rdr.GetDateTime(ordinal);
        }
        /// <summary>
        /// Returns audit entries from from up to the end of the day named by to, newest first,
        /// optionally for one store and one action.
        /// </summary>
        public static List<AuditLogRow> GetAuditLogs(MySqlConnection conn, DateTime from, DateTime to, long? storeId, string actionFilter)
        {
            var rows = new List<AuditLogRow>();
            // A null or non-positive store id adds no filter.
            string storePredicate = (storeId.HasValue && storeId.Value > 0) ? " AND al.store_id = @store_id " : "";
            // Blank, or "ALL" in any case, means every action.
            string actionPredicate = (!string.IsNullOrWhiteSpace(actionFilter) && !string.Equals(actionFilter, "ALL", StringComparison.OrdinalIgnoreCase)) ? " AND al.action = @action " : "";

            // Store and terminal codes stored on the log row win over the current table values,
            // and the cashier falls back to the stored cashier code.
            const string sqlBase = @"
SELECT al.created_at,
       COALESCE(al.store_code, st.code, '') AS store_code,
       COALESCE(al.terminal_code, t.terminal_code, '') AS terminal_code,
       COALESCE(u.display_name, u.username, al.cashier_code, '') AS cashier,
       al.action,
       al.details
FROM audit_log al
LEFT JOIN stores st ON st.id = al.store_id
LEFT JOIN terminals t ON t.id = al.terminal_id
LEFT JOIN users u ON u.id = al.cashier_id
WHERE al.created_at >= @from AND al.created_at < @toPlus";

            // Predicates are appended in a fixed order, and each one's parameter is added below
            // only when the predicate is present.
            string sql = sqlBase + storePredicate + actionPredicate + "\nORDER BY al.created_at DESC, al.id DESC;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@from", from);
                // Adding one day includes the whole end date: a to at midnight covers that entire
                // day, while a to carrying a time moves the bound by the same time.
                cmd.Parameters.AddWithValue("@toPlus", to.AddDays(1));
                if (storePredicate.Length > 0) cmd.Parameters.AddWithValue("@store_id", storeId.Value);
                if (actionPredicate.Length > 0) cmd.Parameters.AddWithValue("@action", actionFilter);

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Null columns become empty text, and a null timestamp becomes
                        // DateTime.MinValue.
                        rows.Add(new AuditLogRow
                        {
                            Date = rdr.IsDBNull(0) ? DateTime.MinValue : rdr.GetDateTime(0),
                            Store = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                            Terminal = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                            Cashier = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                            Action = rdr.IsDBNull(4) ? "" : rdr.GetString(4),
                            Details = rdr.IsDBNull(5) ? "" : rdr.GetString(5)
                        });
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Returns shifts opened within the range, newest first, with the end date inclusive in the
        /// same way as GetAuditLogs.
        /// </summary>
        public static List<ShiftRow> GetShifts(MySqlConnection conn, DateTime from, DateTime to, long? storeId)
        {
            var rows = new List<ShiftRow>();
            string storePredicate = (storeId.HasValue && storeId.Value > 0) ? " AND sh.store_id=@sid " : "";

            // Inner joins drop shifts whose store or terminal row is missing. A shift without a
            // matching user still shows its stored cashier code.
            const string sqlBase = @"
SELECT sh.id, st.code, t.terminal_code,
       COALESCE(u.display_name, u.username, sh.cashier_code, '') AS cashier,
       sh.opened_at, sh.closed_at, sh.opening_float, sh.expected_cash, sh.closing_cash, sh.variance, sh.status
FROM shifts sh
JOIN stores st ON st.id = sh.store_id
JOIN terminals t ON t.id = sh.terminal_id
LEFT JOIN users u ON u.id = sh.cashier_id
WHERE sh.opened_at >= @from AND sh.opened_at < @toPlus";

            string sql = sqlBase + storePredicate + "\nORDER BY sh.opened_at DESC, sh.id DESC;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@from", from);
                // Same end-of-day rule as in GetAuditLogs.
                cmd.Parameters.AddWithValue("@toPlus", to.AddDays(1));
                if (storePredicate.Length > 0) cmd.Parameters.AddWithValue("@sid", storeId.Value);

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Closing cash and variance stay null rather than 0, so a missing amount
                        // stays distinct from a zero amount, while opening float and expected cash
                        // default to 0.
                        rows.Add(new ShiftRow
                        {
                            Id = rdr.GetInt64(0),
                            StoreCode = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                            TerminalCode = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                            Cashier = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                            OpenedAt = rdr.IsDBNull(4) ? DateTime.MinValue : rdr.GetDateTime(4),
                            ClosedAt = rdr.IsDBNull(5) ? (DateTime?)null : rdr.GetDateTime(5),
                            OpeningFloat = rdr.IsDBNull(6) ? 0m : rdr.GetDecimal(6),
                            ExpectedCash = rdr.IsDBNull(7) ? 0m : rdr.GetDecimal(7),
                            ClosingCash = rdr.IsDBNull(8) ? (decimal?)null : rdr.GetDecimal(8),
                            Variance = rdr.IsDBNull(9) ? (decimal?)null : rdr.GetDecimal(9),
                            Status = rdr.IsDBNull(10) ? "" : rdr.GetString(10)
                        });
                    }
                }
            }

            return rows;
        }
    }
}
