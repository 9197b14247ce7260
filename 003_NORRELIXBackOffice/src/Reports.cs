/*
 * Data rows for sales reports: daily summaries, totals per cashier and per terminal, a receipt
 * list, and audit log entries. Each is a set of properties filled elsewhere, with no logic of its
 * own.
 */
using System;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// One row per Date. The money columns hold the values as given; Total is not derived here from
    /// GrossSales and Refunds, nor from the payment columns.
    /// </summary>
    internal class SalesSummaryRow
    {
        public DateTime Date { get; set; }
        public decimal GrossSales { get; set; }
        public decimal Refunds { get; set; }
        public decimal Total { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal LayBy { get; set; }
    }

    /// <summary>
    /// CashierId keeps each cashier distinct from the display name, so two cashiers with the same
    /// name can still be told apart.
    /// </summary>
    internal class SalesByCashierRow
    {
        public long CashierId { get; set; }
        public string Cashier { get; set; }
        public int SaleCount { get; set; }
        public decimal GrossSales { get; set; }
        public decimal Refunds { get; set; }
        public decimal Total { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal LayBy { get; set; }
    }

    /// <summary>
    /// TerminalId plays the same part for terminals that CashierId plays for cashiers.
    /// </summary>
    internal class SalesByTerminalRow
    {
        public long TerminalId { get; set; }
        public string Terminal { get; set; }
        public int SaleCount { get; set; }
        public decimal GrossSales { get; set; }
        public decimal Refunds { get; set; }
        public decimal Total { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal LayBy { get; set; }
    }

    /// <summary>
    /// SaleId identifies the sale, and ReceiptNo is the text shown for it. Status is free text and
    /// not checked here.
    /// </summary>
    internal class SalesReceiptRow
    {
        public long SaleId { get; set; }
        public string ReceiptNo { get; set; }
        public DateTime Date { get; set; }
        public string Cashier { get; set; }
        public string Terminal { get; set; }
        public string Status { get; set; }
        public decimal Total { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal LayBy { get; set; }
    }

    // ---------- AUDIT LOG ----------
    internal class AuditLogRow
    {
        public DateTime Date { get; set; }
        public string Store { get; set; }
        public string Terminal { get; set; }
        public string Cashier { get; set; }
        public string Action { get; set; }
        public string Details { get; set; }
    }

}
