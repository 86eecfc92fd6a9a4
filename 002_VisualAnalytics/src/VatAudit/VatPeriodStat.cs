using System;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// One reporting bucket (quarter or month) of the archive and the gateway
    /// dispatch. Counts are of archive rows (multiplicity included).
    /// </summary>
    public sealed class VatPeriodStat
    {
        public string Key { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }

        // Issued-document half
        public int InvCount { get; set; }
        public decimal InvNet { get; set; }
        public decimal InvVat { get; set; }
        public int CrnCount { get; set; }
        public decimal CrnNet { get; set; }
        /// <summary>
        /// Holds a positive magnitude: NetVat subtracts it, so a signed credit would be added back.
        /// InvVat 1000, CrnVat 150, DbnVat 50 gives NetVat 900 and VatIfCreditsAdded 1200.
        /// </summary>
        public decimal CrnVat { get; set; }
        public int DbnCount { get; set; }
        public decimal DbnNet { get; set; }
        public decimal DbnVat { get; set; }

        /// <summary>ctp − crn (+dbn) VAT: the chronological net declaration.</summary>
        public decimal NetVat { get { return InvVat - CrnVat + DbnVat; } }
        /// <summary>Σ(+all) VAT: credits added instead of subtracted.</summary>
        public decimal VatIfCreditsAdded { get { return InvVat + CrnVat + DbnVat; } }

        // UUID-anomalies half
        public int DupUuidExtra { get; set; }
        public decimal DupUuidVat { get; set; }
        public int DupInvExtra { get; set; }
        public decimal DupInvVat { get; set; }
        public int RejectedOnly { get; set; }

        // Book half
        public int BookSales { get; set; }
        public decimal BookSalesVat { get; set; }
        public int BookReturns { get; set; }
        public decimal BookReturnsVat { get; set; }
        public int BookNotAccepted { get; set; }
        public decimal BookNotAcceptedVat { get; set; }
        /// <summary>
        /// Returns are subtracted, so BookReturnsVat is a positive magnitude; not-accepted VAT is
        /// in neither term. Sales 1000, returns 100 gives 900, and with NetVat 900 Diff is 0.
        /// </summary>
        public decimal BookNetVat { get { return BookSalesVat - BookReturnsVat; } }

        /// <summary>diff = BookNetVat − NetVat.</summary>
        public decimal Diff { get { return BookNetVat - NetVat; } }
    }
}
