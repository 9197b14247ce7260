/*
 * Plain data types for a return traced to an original sale: the completed sale found by receipt
 * or order number, and its returnable lines with the quantities sold, already returned and still
 * remaining. FrmReturnSelection sets SelectedQty on copies of the lines the cashier picks.
 */
using System;
using System.Collections.Generic;

namespace NORRELIX.Pos
{
   internal class ReturnSourceSale
   {
      public long SaleId { get; set; }
      public string ReceiptNo { get; set; }
      public string SimpleOrderNo { get; set; }
      public DateTime CreatedAt { get; set; }
      public string CashierName { get; set; }
      /// <summary>
      /// Starts as an empty list, so lines are added to it as they are read.
      /// </summary>
      public List<ReturnSourceSaleLine> Lines { get; } = new List<ReturnSourceSaleLine>();
   }

   internal class ReturnSourceSaleLine
   {
      public long SaleItemId { get; set; }
      public long PluId { get; set; }
      public long? StockItemId { get; set; }
      public long? GroupId { get; set; }
      public string Description { get; set; }
      public decimal SoldQty { get; set; }
      public decimal AlreadyReturnedQty { get; set; }
      public decimal RemainingQty { get; set; }
      /// <summary>
      /// The net refund price per unit and the tax rate worked out from the original line.
      /// </summary>
      public decimal UnitPrice { get; set; }
      public decimal TaxRate { get; set; }
      /// <summary>
      /// The quantity the cashier chose to return; zero on lines loaded from the sale.
      /// </summary>
      public decimal SelectedQty { get; set; }
   }
}
