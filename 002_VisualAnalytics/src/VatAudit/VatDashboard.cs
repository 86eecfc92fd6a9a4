using System.Collections.Generic;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// The audit-driver result: one VatPeriodStat per reporting bucket plus a
    /// grand total, with diagnostics -- archive/excluded row counts,
    /// parse errors, and the duplicate-group total.
    /// </summary>
    public sealed class VatDashboard
    {
        public List<VatPeriodStat> Periods { get; set; }
        public VatPeriodStat Total { get; set; }
        public int ArchiveRows { get; set; }
        public int ParseErrors { get; set; }
        public int ExcludedRows { get; set; }
        public int DupGroups { get; set; }

        public VatDashboard()
        {
            // Only Periods is created here, so callers can add to it at once; Total stays null
            // until assigned.
            Periods = new List<VatPeriodStat>();
        }
    }
}
