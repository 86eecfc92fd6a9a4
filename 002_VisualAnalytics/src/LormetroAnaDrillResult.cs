/*
 * Holds the outcome of a drilldown into one slice of sales as plain settable properties:
 * descriptive strings, the slice's totals, an optional baseline period, and the breakdown lists.
 * No logic runs here, so every value, including each flag, is whatever the filling code assigns.
 */
using System.Collections.Generic;

namespace Visual.Analytics
{
    // Drilldown result.
    public class LormetroAnaDrillResult
    {
        public string Kind { get; set; }
        public string Title { get; set; }
        public string Sub { get; set; }
        public string Mode { get; set; }

        // Aggregates of the drilled slice.
        public int InvoiceCount { get; set; }
        public int LineCount { get; set; }
        /// <summary>
        /// Quantities and money are double, so summed totals may carry binary rounding error.
        /// </summary>
        public double Qty { get; set; }
        public double Gross { get; set; }
        public double Discount { get; set; }
        public double Net { get; set; }
        public double Profit { get; set; }
        public bool Truncated { get; set; }

        // Comparable baseline (the date range before the drilled period of the
        // same length).
        public string PrevFrom { get; set; }
        public string PrevTo { get; set; }
        public bool HasPrev { get; set; }
        public int PrevInvoices { get; set; }
        public double PrevNet { get; set; }
        public double PrevProfit { get; set; }
        public bool HasTrend { get; set; }
        public double TrendPct { get; set; }

        // Breakdown of the slice.
        public string GroupBy { get; set; }
        /// <summary>
        /// Groups reuses LormetroAnaDrillGroup, and all three lists start empty rather than null.
        /// </summary>
        public List<LormetroAnaDrillGroup> Groups { get; set; } = new List<LormetroAnaDrillGroup>();
        public List<LormetroAnaDrillInv> Invoices { get; set; } = new List<LormetroAnaDrillInv>();

        public List<LormetroAnaDrillLine> Lines { get; set; } = new List<LormetroAnaDrillLine>();
    }
}
