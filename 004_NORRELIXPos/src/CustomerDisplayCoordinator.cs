/*
 * Plain data for the customer-facing screen: one line per sale item, plus a snapshot of store,
 * till, cashier, mode, item list, totals, tender details and the completed sale's receipt.
 */
using System;
using System.Collections.Generic;

namespace NORRELIX.Pos
{
    internal sealed class CustomerDisplayLine
    {
        public string Description { get; set; }
        public decimal Qty { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal LineTotal { get; set; }
        public bool IsVoided { get; set; }
    }

    internal sealed class CustomerDisplayState
    {
        public string ProductName { get; set; }
        public string StoreCode { get; set; }
        public string StoreName { get; set; }
        public string PosCode { get; set; }
        public string CashierName { get; set; }
        public string Mode { get; set; }
        public string StatusMessage { get; set; }
        public string ActiveOrderNo { get; set; }
        public CustomerDisplayLine LastScannedLine { get; set; }
        /// <summary>
        /// Starts as an empty list, so the list can be enumerated without a null check.
        /// </summary>
        public List<CustomerDisplayLine> Lines { get; set; } = new List<CustomerDisplayLine>();
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Vat { get; set; }
        public decimal Total { get; set; }
        public string TenderCode { get; set; }
        /// <summary>
        /// Null here means no amount is available yet, which is different from a real zero.
        /// </summary>
        public decimal? TenderedAmount { get; set; }
        public decimal? ChangeAmount { get; set; }
        public decimal? BalanceDue { get; set; }
        public bool SaleCompleted { get; set; }
        public string ReceiptNo { get; set; }
        public DateTime GeneratedAt { get; set; }
    }
}
