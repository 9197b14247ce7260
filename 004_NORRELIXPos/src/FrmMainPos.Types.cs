/*
 * Declares the main sales window's shared button fonts, a sixty-second promotion cache lifetime,
 * and private record types for product lookup rows, decoded scale barcodes, stock levels and stock
 * ratios, return links on inserted sale items, and daily order numbers. The types only hold data
 * and run no logic of their own.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace NORRELIX.Pos
{
    public partial class FrmMainPos
    {
        /// <summary>
        /// These fonts are created once per process and shared by every window instance, so
        /// controls that use them must not dispose them.
        /// </summary>
        private static readonly Font PluButtonFont = new Font("Segoe UI", 9f, FontStyle.Bold);
        private static readonly Font RightActionButtonFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        /// <summary>
        /// Sixty seconds, as a TimeSpan.
        /// </summary>
        private static readonly TimeSpan PromotionCacheLifetime = TimeSpan.FromSeconds(60);

        private class PluLookupRow
        {
            public long PluId { get; set; }
            public string PluCode { get; set; }
            public string Name { get; set; }
            public decimal Price { get; set; }
            /// <summary>
            /// Nullable, so a lookup row may carry no stock item or no group at all.
            /// </summary>
            public long? StockItemId { get; set; }
            public long? GroupId { get; set; }
            public decimal TaxRate { get; set; }
            public bool Scalable { get; set; }
            public string EmbeddedType { get; set; }
            public bool ExactBarcodeMatch { get; set; }
            public ScaleBarcodeDecodeResult ScaleDecode { get; set; }
        }

        private class ScaleBarcodeDecodeResult
        {
            public string Prefix { get; set; }
            public string PluCode { get; set; }
            public string AlternatePluCode { get; set; }
            public bool IsPriceEmbedded { get; set; }
            public decimal EmbeddedValue { get; set; }
            public string RawBarcode { get; set; }
        }

        /// <summary>
        /// A struct, so reading one from a dictionary yields a copy, and changing that copy leaves
        /// the stored entry untouched unless it is written back.
        /// </summary>
        private struct StockInfo
        {
            public string Sku { get; set; }
            public string Name { get; set; }
            public int TrackStock { get; set; }
            public decimal MinStock { get; set; }
            public decimal OnHand { get; set; }
        }

        private sealed class WebOrderStockSnapshot
        {
            /// <summary>
            /// Both dictionaries are created with the snapshot and have no setter, so they are
            /// never null, but their contents can be changed freely.
            /// </summary>
            public Dictionary<long, StockInfo> StockById { get; } = new Dictionary<long, StockInfo>();
            /// <summary>
            /// One product id maps to a list, so a single item can draw stock from several stock
            /// items, each with its own ratio.
            /// </summary>
            public Dictionary<long, List<StockLink>> LinksByPluId { get; } = new Dictionary<long, List<StockLink>>();
        }

        private sealed class InsertedSaleItemLink
        {
            public long SaleItemId { get; set; }
            public long? ReturnSourceSaleId { get; set; }
            public long? ReturnSourceSaleItemId { get; set; }
            public decimal ReturnQty { get; set; }
        }

        /// <summary>
        /// A value type as well, so the copies held in the lists are independent of one another.
        /// </summary>
        private struct StockLink
        {
            public long StockItemId { get; set; }
            public decimal Ratio { get; set; }
        }

        private sealed class DailyOrderStub
        {
            public DateTime BusinessDate { get; set; }
            public long Number { get; set; }
        }
    }
}
