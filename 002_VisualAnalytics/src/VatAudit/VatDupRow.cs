namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// One row of the invoice-level dedup and the UUID cross-check.
    /// Extra* carry only the rows beyond the first.
    /// </summary>
    public sealed class VatDupRow
    {
        public int Kind { get; set; }
        public int InvId { get; set; }
        public string InvNum { get; set; }
        public string Uuids { get; set; }
        public string XmlIds { get; set; }
        public string TypeCode { get; set; }
        /// <summary>
        /// Held as text, so sorting on this column is by string order.
        /// </summary>
        public string IssueDate { get; set; }
        public string SendDates { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Leaves out the group's first row, so a group of one carries zero here.
        /// </summary>
        public decimal ExtraVat { get; set; }
        public decimal ExtraTotal { get; set; }
        public decimal Vat { get; set; }
        public decimal Total { get; set; }
    }
}
