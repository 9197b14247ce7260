/*
 * Recomputes promotional prices on sale lines in place. Apply first resets every line to its base
 * price with no automatic discount. It then keeps only the rules active at the given time, ordered
 * by Id. Multi-buy and buy-X-get-Y-free rules run before price and percentage rules, and every
 * rule skips lines that already carry an automatic discount, so earlier rules take precedence. A
 * last pass folds each line's AutoDiscount back into its UnitPrice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORRELIX.Pos
{
   internal class PromoRule
   {
      public long Id { get; set; }
      public string PromoType { get; set; }
      public string Scope { get; set; }
      public decimal Value { get; set; }
      public long? GroupId { get; set; }
      public long? PluId { get; set; }
      /// <summary>
      /// Read by IsActive as one bit per weekday, bit 0 for Monday through bit 6 for Sunday, so 127
      /// marks every day.
      /// </summary>
      public int DaysMask { get; set; }
      public DateTime? StartDate { get; set; }
      public DateTime? EndDate { get; set; }
      public TimeSpan? StartTime { get; set; }
      public TimeSpan? EndTime { get; set; }
      /// <summary>
      /// For multi-buy this is the bundle size; for buy-X-get-Y-free it is X, and RewardQty is Y.
      /// </summary>
      public decimal? TriggerQty { get; set; }
      public decimal? RewardQty { get; set; }
   }

   internal static class PromotionEngine
   {
      public static void Apply(IList<SaleLine> lines, IList<PromoRule> rules, DateTime now, bool enabled)
      {
         if (lines == null)
         {
            return;
         }

         foreach (SaleLine line in lines)
         {
            if (line == null)
            {
               continue;
            }

            // A line without a base price takes its current UnitPrice as base. UnitPrice is then
            // reset to base, so calling Apply again starts from the same prices.
            if (line.BaseUnitPrice <= 0)
            {
               line.BaseUnitPrice = line.UnitPrice;
            }

            line.AutoDiscount = 0m;
            line.UnitPrice = line.BaseUnitPrice;
         }

         // When promotions are disabled or there are no rules, lines keep the reset base prices.
         if (!enabled || rules == null || rules.Count == 0)
         {
            return;
         }

         List<PromoRule> activeRules = rules
            .Where(rule => rule != null && IsActive(rule, now))
            .OrderBy(rule => rule.Id)
            .ToList();

         foreach (PromoRule rule in activeRules)
         {
            if (string.Equals(rule.PromoType, "multi_buy_price", StringComparison.OrdinalIgnoreCase))
            {
               ApplyMultiBuyPrice(lines, rule);
               continue;
            }

            if (string.Equals(rule.PromoType, "buy_x_get_y_free", StringComparison.OrdinalIgnoreCase))
            {
               ApplyBuyXGetYFree(lines, rule);
               continue;
            }
         }

         foreach (PromoRule rule in activeRules)
         {
            if (string.Equals(rule.PromoType, "multi_buy_price", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rule.PromoType, "buy_x_get_y_free", StringComparison.OrdinalIgnoreCase))
            {
               continue;
            }

            ApplySimpleRule(lines, rule);
         }

         foreach (SaleLine line in lines)
         {
            if (line == null)
            {
               continue;
            }

            if (line.Qty <= 0)
            {
               line.UnitPrice = line.BaseUnitPrice;
               line.AutoDiscount = 0m;
               continue;
            }

            // Example: base 20.00, Qty 3 and AutoDiscount 6.00 give (60.00 - 6.00) / 3 = 18.00 per
            // unit. A negative total clamps to zero. Lines with zero or negative Qty lose any
            // discount.
            decimal grossTotal = (line.BaseUnitPrice * line.Qty) - line.AutoDiscount;
            if (grossTotal < 0m)
            {
               grossTotal = 0m;
            }

            line.UnitPrice = grossTotal / line.Qty;
         }
      }

      private static bool IsActive(PromoRule rule, DateTime now)
      {
         // DayOfWeek counts Sunday as 0, so this maps Monday to bit 0 and Sunday to bit 6; a
         // Sunday needs DaysMask bit 64.
         int dayBit = (int)now.DayOfWeek == 0 ? 6 : ((int)now.DayOfWeek - 1);
         int dayMask = 1 << dayBit;
         if ((rule.DaysMask & dayMask) == 0)
         {
            return false;
         }

         // Each bound is optional and inclusive. Date bounds compare whole days, and time bounds
         // compare time of day only.
         if (rule.StartDate.HasValue && now.Date < rule.StartDate.Value.Date)
         {
            return false;
         }

         if (rule.EndDate.HasValue && now.Date > rule.EndDate.Value.Date)
         {
            return false;
         }

         if (rule.StartTime.HasValue && now.TimeOfDay < rule.StartTime.Value)
         {
            return false;
         }

         if (rule.EndTime.HasValue && now.TimeOfDay > rule.EndTime.Value)
         {
            return false;
         }

         return true;
      }

      private static void ApplySimpleRule(IList<SaleLine> lines, PromoRule rule)
      {
         foreach (SaleLine line in lines.Where(line => MatchesScope(line, rule) && line.Qty > 0 && line.AutoDiscount == 0m))
         {
            decimal targetUnitPrice;
            // PromoType "price" sets the unit price to Value. Any other type that reaches here is
            // treated as a percentage off, so Value 10 on 20.00 gives 18.00.
            if (string.Equals(rule.PromoType, "price", StringComparison.OrdinalIgnoreCase))
            {
               targetUnitPrice = rule.Value;
            }
            else
            {
               targetUnitPrice = line.BaseUnitPrice * (1m - (rule.Value / 100m));
            }

            if (targetUnitPrice < 0m)
            {
               targetUnitPrice = 0m;
            }

            // A target not below base gives no saving, so the line is skipped and stays open for
            // later rules.
            if (targetUnitPrice >= line.BaseUnitPrice)
            {
               continue;
            }

            // The saving covers the whole quantity: (20.00 - 18.00) x 3 = 6.00.
            line.AutoDiscount = (line.BaseUnitPrice - targetUnitPrice) * line.Qty;
         }
      }

      private static void ApplyMultiBuyPrice(IList<SaleLine> lines, PromoRule rule)
      {
         decimal triggerQty = NormalizeQty(rule.TriggerQty);
         if (triggerQty <= 0m || rule.Value <= 0m)
         {
            return;
         }

         // The dearest items are taken first, so the bundle price replaces the highest base
         // prices.
         List<MatchedEntry> entries = SelectMatchedEntries(lines, rule, sortDescending: true);
         decimal totalQty = entries.Sum(entry => entry.AvailableQty);
         // Example: a rule of 3 for 10.00 with two lines of Qty 2, at 5.00 and 4.00. The total of
         // 4 makes 1 bundle, so both 5.00 units and one 4.00 unit are taken, for a base of 14.00.
         // The 4.00 discount is split as 2.86 and 1.14.
         decimal bundles = Math.Floor(totalQty / triggerQty);
         if (bundles <= 0m)
         {
            return;
         }

         decimal requiredQty = bundles * triggerQty;
         List<MatchedSelection> selected = TakeQuantities(entries, requiredQty);
         if (selected.Count == 0)
         {
            return;
         }

         decimal baseTotal = selected.Sum(entry => entry.SelectedQty * entry.Line.BaseUnitPrice);
         decimal discountedTotal = bundles * rule.Value;
         // A bundle price at or above the normal cost gives no discount, and the lines stay open
         // for other rules.
         if (discountedTotal >= baseTotal)
         {
            return;
         }

         AllocateDiscount(selected, baseTotal - discountedTotal);
      }

      private static void ApplyBuyXGetYFree(IList<SaleLine> lines, PromoRule rule)
      {
         decimal triggerQty = NormalizeQty(rule.TriggerQty);
         decimal rewardQty = NormalizeQty(rule.RewardQty);
         if (triggerQty <= 0m || rewardQty <= 0m)
         {
            return;
         }

         // Ascending order makes the cheapest units the free ones.
         List<MatchedEntry> entries = SelectMatchedEntries(lines, rule, sortDescending: false);
         decimal totalQty = entries.Sum(entry => entry.AvailableQty);
         decimal bundleSize = triggerQty + rewardQty;
         // Example: buy 2 get 1 free with 7 units gives sets = floor(7 / 3) = 2, so the 2 cheapest
         // units are free.
         decimal sets = Math.Floor(totalQty / bundleSize);
         if (sets <= 0m)
         {
            return;
         }

         decimal freeQty = sets * rewardQty;
         List<MatchedSelection> selected = TakeQuantities(entries, freeQty);

         foreach (MatchedSelection entry in selected)
         {
            // Each free unit is discounted by its full base price.
            entry.Line.AutoDiscount += entry.SelectedQty * entry.Line.BaseUnitPrice;
         }
      }

      private static List<MatchedEntry> SelectMatchedEntries(IList<SaleLine> lines, PromoRule rule, bool sortDescending)
      {
         List<MatchedEntry> entries = lines
            .Where(line => MatchesScope(line, rule) && line.Qty > 0 && line.BaseUnitPrice > 0 && line.AutoDiscount == 0m)
            .Select(line => new MatchedEntry
            {
               Line = line,
               AvailableQty = line.Qty
            })
            .ToList();

         entries.Sort(delegate(MatchedEntry left, MatchedEntry right)
         {
            int compare = left.Line.BaseUnitPrice.CompareTo(right.Line.BaseUnitPrice);
            return sortDescending ? -compare : compare;
         });

         return entries;
      }

      private static List<MatchedSelection> TakeQuantities(List<MatchedEntry> entries, decimal requiredQty)
      {
         List<MatchedSelection> selected = new List<MatchedSelection>();
         decimal remaining = requiredQty;

         foreach (MatchedEntry entry in entries)
         {
            if (remaining <= 0m)
            {
               break;
            }

            decimal take = Math.Min(entry.AvailableQty, remaining);
            if (take <= 0m)
            {
               continue;
            }

            selected.Add(new MatchedSelection
            {
               Line = entry.Line,
               SelectedQty = take
            });

            remaining -= take;
         }

         // Either the full quantity is met or an empty list comes back, so a rule is never applied
         // to only part of its quantity.
         return remaining <= 0m ? selected : new List<MatchedSelection>();
      }

      private static void AllocateDiscount(List<MatchedSelection> selected, decimal discountTotal)
      {
         if (discountTotal <= 0m || selected.Count == 0)
         {
            return;
         }

         decimal selectedBaseTotal = selected.Sum(entry => entry.SelectedQty * entry.Line.BaseUnitPrice);
         if (selectedBaseTotal <= 0m)
         {
            return;
         }

         decimal remainingDiscount = discountTotal;
         for (int i = 0; i < selected.Count; i++)
         {
            MatchedSelection entry = selected[i];
            decimal entryBaseTotal = entry.SelectedQty * entry.Line.BaseUnitPrice;
            // Each entry but the last gets a share by base value, rounded to cents. The last entry
            // takes whatever remains, so the shares add up exactly to discountTotal.
            decimal allocatedDiscount = i == selected.Count - 1
               ? remainingDiscount
               : Math.Round(discountTotal * (entryBaseTotal / selectedBaseTotal), 2, MidpointRounding.AwayFromZero);

            if (allocatedDiscount < 0m)
            {
               allocatedDiscount = 0m;
            }

            // Earlier shares rounded up can exceed what is left; the cap keeps the total from
            // going over.
            if (allocatedDiscount > remainingDiscount)
            {
               allocatedDiscount = remainingDiscount;
            }

            entry.Line.AutoDiscount += allocatedDiscount;
            remainingDiscount -= allocatedDiscount;
         }
      }

      private static bool MatchesScope(SaleLine line, PromoRule rule)
      {
         if (line == null || rule == null || line.PriceOverridden)
         {
            return false;
         }

         // Scope "plu" matches one PLU, and "group" needs both group ids present and equal. Any
         // other scope, null included, matches every line.
         if (string.Equals(rule.Scope, "plu", StringComparison.OrdinalIgnoreCase))
         {
            return rule.PluId.HasValue && rule.PluId.Value == line.PluId;
         }

         if (string.Equals(rule.Scope, "group", StringComparison.OrdinalIgnoreCase))
         {
            return rule.GroupId.HasValue && line.GroupId.HasValue && rule.GroupId.Value == line.GroupId.Value;
         }

         return true;
      }

      private static decimal NormalizeQty(decimal? qty)
      {
         // Missing, zero or negative quantities become 0, which both callers treat as a rule that
         // cannot apply.
         return qty.HasValue && qty.Value > 0m ? qty.Value : 0m;
      }

      /// <summary>
      /// A line that qualifies for a grouped rule, with the quantity it can give, which is always
      /// its full Qty.
      /// </summary>
      private sealed class MatchedEntry
      {
         public SaleLine Line { get; set; }
         public decimal AvailableQty { get; set; }
      }

      /// <summary>
      /// The part of a line's quantity that a grouped rule takes; it sets that line's discount.
      /// </summary>
      private sealed class MatchedSelection
      {
         public SaleLine Line { get; set; }
         public decimal SelectedQty { get; set; }
      }
   }
}
