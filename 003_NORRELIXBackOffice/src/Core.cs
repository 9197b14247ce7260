/*
 * Data rows for order management, order items, shifts and cash movements. OrderManagementRow holds
 * both web-order and sale identifiers as nullable values, and DisplayOrderNo chooses which number
 * to show. ShiftReportRow extends ShiftRow with payment and cash-in/out totals, so code that takes
 * a ShiftRow also accepts the report row.
 */
using System;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// POS order management row.
    /// </summary>
    internal class OrderManagementRow
    {
        public string SourceKind { get; set; }
        public long SourceId { get; set; }
        public long StoreId { get; set; }
        public string StoreCode { get; set; }
        /// <summary>
        /// Nullable ids let a row carry a web order id, a sale id, both or neither.
        /// </summary>
        public long? WebOrderId { get; set; }
        public long? SaleId { get; set; }
        public int? SimpleOrderNo { get; set; }
        public string TraceReference { get; set; }
        public string SaleReference { get; set; }
        public string Customer { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public decimal Total { get; set; }
        public string EffectiveStatus { get; set; }
        public string PaymentStatus { get; set; }
        public string PackingStatus { get; set; }
        public int PackedItemCount { get; set; }
        public int TotalItemCount { get; set; }
        public decimal PackedQty { get; set; }
        public decimal TotalQty { get; set; }
        public DateTime? PackingAcceptedAt { get; set; }
        public DateTime? LastPackedAt { get; set; }
        public DateTime? ArchivedAt { get; set; }
        public string Cashier { get; set; }
        public string Packer { get; set; }
        public string Notes { get; set; }
        public string RawWebStatus { get; set; }
        /// <summary>
        /// A stored flag, not computed from the status fields here.
        /// </summary>
        public bool CanCancel { get; set; }

        /// <summary>
        /// A positive SimpleOrderNo is padded to eight digits, so 42 shows as "00000042". Zero, a
        /// negative number or null falls back to TraceReference, and to an empty string when that
        /// is null too.
        /// </summary>
        public string DisplayOrderNo
        {
            get
            {
                return SimpleOrderNo.HasValue && SimpleOrderNo.Value > 0 ? SimpleOrderNo.Value.ToString("00000000") : (TraceReference ?? string.Empty);
            }
        }
    }

    internal class OrderManagementItemRow
    {
        public string Description { get; set; }
        public decimal Qty { get; set; }
        /// <summary>
        /// ReturnedQty and PackedQty are stored beside Qty; no limit against Qty is enforced here.
        /// </summary>
        public decimal ReturnedQty { get; set; }
        public decimal PackedQty { get; set; }
        public string PackedBy { get; set; }
        public DateTime? PackedAt { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal LineTotal { get; set; }
    }

    internal class ShiftRow
    {
        public long Id { get; set; }
        public string StoreCode { get; set; }
        public string TerminalCode { get; set; }
        public string Cashier { get; set; }
        public DateTime OpenedAt { get; set; }
        /// <summary>
        /// ClosedAt, ClosingCash and Variance are nullable, so a row can carry no value for them.
        /// Variance is stored, not computed from ClosingCash and ExpectedCash.
        /// </summary>
        public DateTime? ClosedAt { get; set; }
        public decimal OpeningFloat { get; set; }
        public decimal ExpectedCash { get; set; }
        public decimal? ClosingCash { get; set; }
        public decimal? Variance { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// Inherits every shift field and adds per-payment sales and cash-in/out totals for reports.
    /// </summary>
    internal class ShiftReportRow : ShiftRow
    {
        public decimal CashSales { get; set; }
        public decimal CardSales { get; set; }
        public decimal LayBySales { get; set; }
        public decimal CashInTotal { get; set; }
        public decimal CashOutTotal { get; set; }
    }

    internal class CashMovementRow
    {
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// MoveType is free text, and the sign of Amount is not interpreted here.
        /// </summary>
        public string MoveType { get; set; }
        public decimal Amount { get; set; }
        public string Reason { get; set; }
        public string Cashier { get; set; }
        public string TerminalCode { get; set; }
    }
}
