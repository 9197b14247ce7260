/*
 * Plain data rows for stock on hand, stock movements, per-item stock history and GRV history,
 * header and line data. They only carry values between queries and screens; the only logic is
 * StockOnHandRow.Value.
 */
using System;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    // ---------- STOCK ON HAND ----------
    internal class StockOnHandRow
    {
        public string Sku { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Quantities are decimal, so fractional amounts such as weights fit.
        /// </summary>
        public decimal OnHand { get; set; }
        public decimal CostPrice { get; set; }
        /// <summary>
        /// Computed on every read and never stored: OnHand 12 at CostPrice 3.50 gives 42.00.
        /// Setting either property changes the result at once.
        /// </summary>
        public decimal Value { get { return OnHand * CostPrice; } }
        public string Unit { get; set; }
        public int TrackStock { get; set; }
    }

    // ---------- STOCK CONTROL ----------
    internal class StockMovementRow
    {
        public long StockItemId { get; set; }
        public DateTime Date { get; set; }
        public string Sku { get; set; }
        public string Name { get; set; }
        public decimal Qty { get; set; }
        public string Reason { get; set; }
    }

    internal class StockItemHistoryRow
    {
        public DateTime Date { get; set; }
        public string StoreCode { get; set; }
        public decimal Qty { get; set; }
        public string Reason { get; set; }
    }

    internal class GrvHistoryRow
    {
        public long StoreId { get; set; }
        public string StoreCode { get; set; }
        public string StoreName { get; set; }
        public string GrvNo { get; set; }
        public DateTime Date { get; set; }
        public string Supplier { get; set; }
        public string Invoice { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>
    /// Subtotal, VatAmount and Total are set separately. Nothing here derives them from each other
    /// or from VatPercent, or checks that they agree.
    /// </summary>
    internal class GrvHeaderInfo
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string StoreCode { get; set; }
        public string StoreName { get; set; }
        public string GrvNo { get; set; }
        public DateTime Date { get; set; }
        public string Supplier { get; set; }
        public string Invoice { get; set; }
        public string DeliveryNote { get; set; }
        public decimal VatPercent { get; set; }
        public decimal Subtotal { get; set; }
        public decimal VatAmount { get; set; }
        public decimal Total { get; set; }
    }

    internal class GrvLineRow
    {
        public string Sku { get; set; }
        public string Description { get; set; }
        public decimal Qty { get; set; }
        public decimal Cost { get; set; }
        /// <summary>
        /// LineTotal is a stored value, not computed here from Qty and Cost.
        /// </summary>
        public decimal LineTotal { get; set; }
    }
}
