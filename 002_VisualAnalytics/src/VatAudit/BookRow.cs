using System;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// One row of the ERP's own sales books (invoices and returns).
    /// <see cref="VatInvNum"/> is the InvNum of the joined submission (display only).
    /// </summary>
    public sealed class BookRow
    {
        public int IID;
        public int IType;        // inv/ctp, crn/ctp, crn/rtn
        public string INum;
        /// <summary>
        /// Not nullable, unlike ArcRow.IssueDate, so an unset row reads as DateTime.MinValue
        /// instead of null.
        /// </summary>
        public DateTime IDate;
        public decimal Vat;
        public decimal Total;    // IGrandTotalWithVAT (Taxed − Discount + VAT)
        public string ApiCode;
        public string ApiNumber;
        /// <summary>InvNum of the joined submission (null = none).</summary>
        public string VatInvNum;
        public bool HasQr;
    }
}
