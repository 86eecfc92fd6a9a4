/*
 * Defines the data shapes of a VAT readiness report: flagged items, self-checks comparing expected
 * and actual amounts, the verdict with error and warning counts, and a block of totals. None of
 * these types computes anything; VatReadiness only creates empty lists and an empty totals object
 * so callers can add to them without null checks.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// Ok is stored as given; nothing here derives it from Expected, Actual and Tolerance.
    /// </summary>
    public sealed class VatSelfCheck
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Expected { get; set; }
        public decimal Actual { get; set; }
        public decimal Tolerance { get; set; }
        public bool Ok { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// Count and Amount are nullable so an item can carry neither, one or both figures.
    /// </summary>
    public sealed class VatReadyItem
    {
        public string Code { get; set; }
        public int Severity { get; set; }
        public string Title { get; set; }
        public int? Count { get; set; }
        public decimal? Amount { get; set; }
        public string Tab { get; set; }
        public int Filter { get; set; }
        public bool AdminOnly { get; set; }
        public string Advice { get; set; }
    }

    public sealed class VatReadyTotals
    {
        public decimal SalesNet { get; set; }
        public decimal SalesVat { get; set; }
        public decimal EntryOutVat { get; set; }
        public decimal OutVat { get; set; }
        public decimal BuyNet { get; set; }
        public decimal BuyVat { get; set; }
        public decimal EntryInVat { get; set; }
        public decimal InVat { get; set; }
        public decimal NetVat { get; set; }
        public decimal AcceptedNetVat { get; set; }
        public decimal BooksInvoiceVat { get; set; }
        public decimal AcceptedDiff { get; set; }
        public decimal PrevAdj { get; set; }
        public decimal PrevAdjOut { get; set; }
        public decimal PrevAdjIn { get; set; }
        public int PrevAdjCount { get; set; }
        public bool PrevSnap { get; set; }
        public bool PrevSnapAny { get; set; }
        public bool NoBooks { get; set; }
        public bool IndexDone { get; set; }
        public int IndexRemaining { get; set; }
        public int IndexTotal { get; set; }
        public int FiledSnapId { get; set; }
        /// <summary>
        /// Filed period bounds and time taken are kept as text, not dates.
        /// </summary>
        public string FiledFrom { get; set; }
        public string FiledTo { get; set; }
        public string FiledTaken { get; set; }
    }

    /// <summary>
    /// Verdict, Errors and Warnings are plain fields; nothing here derives them from Items.
    /// </summary>
    public sealed class VatReadiness
    {
        public List<VatReadyItem> Items { get; set; }
        public List<VatSelfCheck> SelfChecks { get; set; }
        public int Verdict { get; set; }
        public int Errors { get; set; }
        public int Warnings { get; set; }
        public bool SelfOk { get; set; }
        public int Reviewed { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public long Ms { get; set; }
        public VatReadyTotals Totals { get; set; }

        /// <summary>
        /// Items, SelfChecks and Totals start non-null so callers can add to them directly.
        /// </summary>
        public VatReadiness()
        {
            Items = new List<VatReadyItem>();
            SelfChecks = new List<VatSelfCheck>();
            Totals = new VatReadyTotals();
        }
    }
}
