/*
 * Holds one zCases reconciliation record as plain properties, with no behaviour beyond the
 * constructor's defaults.
 */
namespace Visual.Analytics.VatAudit
{
    // ---------- zCases: a reconciliation case with a tax auditor ----------
    public sealed class ZCase
    {
        public int Id { get; set; }
        public string FileName { get; set; }
        public int FileSize { get; set; }
        public int Status { get; set; }
        public string SheetName { get; set; }
        public string Map { get; set; }
        public string Ticket { get; set; }
        public string Company { get; set; }
        public string Contact { get; set; }
        public string Phone { get; set; }
        public string Note { get; set; }
        public string Basis { get; set; }
        public int FileRows { get; set; }
        public string DateFrom { get; set; }
        public string DateTo { get; set; }
        /// <summary>
        /// These three amounts are nullable, so a figure that is absent is null rather than 0.
        /// </summary>
        public decimal? FileAsGiven { get; set; }
        public decimal? OurForFile { get; set; }
        public decimal? MissingFromFile { get; set; }
        public int[] Counts { get; set; }
        // -1 when none
        public int Advice { get; set; }
        public string ReconBy { get; set; }
        public string ReconAt { get; set; }
        public bool HasReply { get; set; }
        public string ReplySubject { get; set; }
        public string ReplyBody { get; set; }
        public string ReplyBy { get; set; }
        public string ReplyAt { get; set; }
        public string SentOn { get; set; }
        public string ClosedOn { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedAt { get; set; }
        public string Via { get; set; }

        /// <summary>
        /// Counts starts as ten zeros and Advice as -1, so a new case has every count slot and the
        /// no-advice value set before any field is read.
        /// </summary>
        public ZCase() { Counts = new int[10]; Advice = -1; }
    }
}
