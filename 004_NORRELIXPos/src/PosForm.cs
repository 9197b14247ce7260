/*
 * Plain data types that carry sale lines, web orders, held sales and PLU button details between
 * the till and the promotion engine. SaleLine is the type the engine works on: PromotionEngine
 * reads BaseUnitPrice and writes AutoDiscount and UnitPrice. Clone copies every field into a new
 * line.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
   internal class SaleLine
   {
      public string Name { get; set; }
      public decimal Qty { get; set; }
      public decimal UnitPrice { get; set; }
      /// <summary>
      /// The undiscounted unit price. PromotionEngine fills it from UnitPrice when it is zero or
      /// less, then rebuilds UnitPrice as this price less AutoDiscount spread over Qty.
      /// </summary>
      public decimal BaseUnitPrice { get; set; }
      public long PluId { get; set; }
      public long? StockItemId { get; set; }
      public long? GroupId { get; set; }
      public decimal TaxRate { get; set; }
      /// <summary>
      /// The automatic promotion discount for the whole line, not per unit; it is reset to zero on
      /// every engine run.
      /// </summary>
      public decimal AutoDiscount { get; set; }
      public long? ReturnSourceSaleId { get; set; }
      public long? ReturnSourceSaleItemId { get; set; }
      public decimal ReturnSourceQty { get; set; }
      /// <summary>
      /// Set by a manager's price override; PromotionEngine applies no rule to the line.
      /// </summary>
      public bool PriceOverridden { get; set; }

      /// <summary>
      /// Every field is a value, a string or a nullable number, so changing the clone's fields
      /// leaves the original line as it was.
      /// </summary>
      public SaleLine Clone()
      {
         return new SaleLine
         {
            Name = Name,
            Qty = Qty,
            UnitPrice = UnitPrice,
            BaseUnitPrice = BaseUnitPrice,
            PluId = PluId,
            StockItemId = StockItemId,
            GroupId = GroupId,
            TaxRate = TaxRate,
            AutoDiscount = AutoDiscount,
            ReturnSourceSaleId = ReturnSourceSaleId,
            ReturnSourceSaleItemId = ReturnSourceSaleItemId,
            ReturnSourceQty = ReturnSourceQty,
            PriceOverridden = PriceOverridden
         };
      }
   }

   internal class WebOrder
   {
      public long Id { get; set; }
      public string OrderNo { get; set; }
      public string CustomerName { get; set; }
      public string CustomerPhone { get; set; }
      public decimal Total { get; set; }
      /// <summary>
      /// Items cannot be reassigned but starts as an empty list, so it is never null and is filled
      /// by adding to it.
      /// </summary>
      public List<WebOrderItem> Items { get; } = new List<WebOrderItem>();
   }

   internal class WebOrderItem
   {
      public long PluId { get; set; }
      public string Description { get; set; }
      public decimal Qty { get; set; }
      public decimal UnitPrice { get; set; }
      public long? StockItemId { get; set; }
      public long? GroupId { get; set; }
      public decimal TaxRate { get; set; }
   }

   internal class HeldSale
   {
      public string HoldId { get; set; }
      public string Reference { get; set; }
      public DateTime CreatedAt { get; set; }
      /// <summary>
      /// Starts as an empty list but has a setter, so it can be replaced.
      /// </summary>
      public List<SaleLine> Lines { get; set; } = new List<SaleLine>();
      public decimal DiscountAmount { get; set; }
      public decimal DiscountPercent { get; set; }
      public bool IsReturnMode { get; set; }
      public decimal Total { get; set; }
      public long WebOrderId { get; set; }
      public string WebOrderNo { get; set; }
   }

   internal class PluButtonData
   {
      public long PluId { get; set; }
      public long? StockItemId { get; set; }
      public long? GroupId { get; set; }
      public string Name { get; set; }
      public decimal Price { get; set; }
      public decimal TaxRate { get; set; }
   }

}
