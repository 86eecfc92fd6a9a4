using System;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// A report row that carries a local review answer: its status, note, who and when.
    /// </summary>
    public abstract class VatReviewRow
    {
        public int Rv { get; set; }
        public bool RvStale { get; set; }
        public string RvNote { get; set; }
        public string RvBy { get; set; }
        public string RvDate { get; set; }
        public string RvText { get; set; }

        /// <summary>
        /// Rv 0 means no answer yet. A stale answer also counts as open, so the row must be
        /// reviewed again.
        /// </summary>
        public bool RvOpen { get { return Rv == 0 || RvStale; } }

        /// <summary>Identity of the row within its family.</summary>
        public abstract string RvKey { get; }

        /// <summary>Amount of the report row that the review answer refers to.</summary>
        public abstract decimal RvAmount { get; }
    }

    /// <summary>What the audit already knows about a report row, for the marking UI.</summary>
    public sealed class VatReviewMark
    {
        public string Key { get; set; }
        public int Status { get; set; }
        public decimal Amount { get; set; }
        public string Note { get; set; }
        public string User { get; set; }
        public string Via { get; set; }
        public DateTime Date { get; set; }
    }

}
