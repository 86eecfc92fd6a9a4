namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// A computation-relevant projection of one archived eInvoice: the issuance
    /// keys, the archived submission status, and the issuance / first-submission dates.
    /// </summary>
    public sealed class ArcRow
    {
        public int VatInfoId;
        public int InvId;
        public int InvTp;
        public string InvNum;
        public string Uuid;
        public string XmlId;
        public string TypeCode;   // UBL cbc:InvoiceTypeCode (381/383)
        public string TypeName;   // [InvoiceTypeCode name=""]
        public string SellerTrn;
        public string BuyerTrn;
        public string SendStatus; // InvoiceDispatch.Status (Accepted/Rejected/...)
        public string BillingRef; // credit/debit → the referenced original InvNum
        public string IssueTime;  // raw cbc:IssueTime
        public long? Icv;         // additionalDocumentReference[uuid="ICV"]
        public System.DateTime? IssueDate;   // cbc:IssueDate (day)
        public System.DateTime? SendDate;    // InvoiceDispatch.Date (first attempt)
        /// <summary>Net amount of the invoice.</summary>
        public decimal Net;
        /// <summary>VAT amount of the invoice.</summary>
        public decimal Vat;
        /// <summary>cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount (display).</summary>
        public decimal Total;
        /// <summary>True when the gateway dispatch was accepted.</summary>
        public bool Accepted;
        /// <summary>Envelope parse succeeded.</summary>
        public bool ParseOk;
        /// <summary>Flag derived from the dispatch status by <see cref="VatAuditIndex.IsEarlier"/>.</summary>
        public bool Earlier
        {
            // Computed from SendStatus on every read, so changing SendStatus changes this flag as
            // well.
            get { return VatAuditIndex.IsEarlier(SendStatus); }
        }
        /// <summary>2 = credit (381), 3 = debit (383), 1 = any other code (counted as invoice).</summary>
        public int Kind
        {
            // The match is exact and case-sensitive, so a null, padded or differently written code
            // such as "381 " gives 1 and is counted as an invoice.
            get { return TypeCode == "381" ? 2 : TypeCode == "383" ? 3 : 1; }
        }
        /// <summary>Signed VAT: − for credit, + otherwise.</summary>
        public decimal SignedVat
        {
            // Debit (3) keeps its sign like an invoice; a credit with Vat 15 gives −15.
            get { return Kind == 2 ? -Vat : Vat; }
        }
        /// <summary>
        /// Same sign rule as SignedVat, applied to Net.
        /// </summary>
        public decimal SignedNet
        {
            get { return Kind == 2 ? -Net : Net; }
        }
    }
}
