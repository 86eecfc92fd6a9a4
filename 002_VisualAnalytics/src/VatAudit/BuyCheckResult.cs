using System.Collections.Generic;
using System.Globalization;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// One row of the purchase review — one invoice (or one return) that looks wrong. The
    /// columns & actions shared by every supplier-invoice report are in <see cref="VatReviewRow"/>;
    /// this adds what is unique to a purchase: the supplier and its card state, the Kind,
    /// and the return that cancels this invoice.
    /// </summary>
    public sealed class BuyCheckRow : VatReviewRow
    {
        /// <summary>The Kind of finding.</summary>
        public int    Kind { get; set; }
        /// <summary>BUY.ID (0 for a row that spans two companies).</summary>
        public int    IID  { get; set; }
        /// <summary>BUY.SNAME — the voucher type.</summary>
        public int    IType { get; set; }
        public string INum  { get; set; }
        public string IDate { get; set; }
        /// <summary>TTYPE.MYVAT — zero-rated / exempt.</summary>
        public int    PropId { get; set; }
        public int    BranchId { get; set; }
        public string Branch   { get; set; }
        public int    PartyAid { get; set; }
        public string Supplier { get; set; }
        public string Trn      { get; set; }
        public bool   HasCard  { get; set; }
        /// <summary>BUY.BOOKNO — the supplier's own reference / voucher number.</summary>
        public string BookNo { get; set; }
        /// <summary>BUY.VALUE — net before discount/expense/vat.</summary>
        public decimal Total { get; set; }
        /// <summary>BUY.VAT — signed, always the input side.</summary>
        public decimal Vat      { get; set; }
        public decimal Expected { get; set; }
        public decimal Diff     { get; set; }
        public int     Lines    { get; set; }
        /// <summary>The return this invoice is cancelled by.</summary>
        public int     Group    { get; set; }
        public bool    Extra    { get; set; }
        /// <summary>The twins this has, as "company / period / invoice".</summary>
        public string  Twins    { get; set; }

        /// <summary>
        /// Invariant culture keeps the key the same on every locale, e.g. Kind 2, IType 7, IID 1501
        /// gives "2:7:1501". Rows with IID 0 and the same Kind and IType get the same key.
        /// </summary>
        public override string RvKey => Kind.ToString(CultureInfo.InvariantCulture) + ":" + IType.ToString(CultureInfo.InvariantCulture) + ":" + IID.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Kind 4 rows are weighed by their difference and every other Kind by their VAT, so totals
        /// built from this mix both measures.
        /// </summary>
        public override decimal RvAmount => Kind == 4 ? Diff : Vat;
    }

    /// <summary>One supplier, for the <b>Supplier VAT Numbers</b> download.</summary>
    public sealed class BuySupplierRow
    {
        public int    PartyAid { get; set; }
        public string Supplier { get; set; }
        public string Trn      { get; set; }
        public bool   HasCard  { get; set; }
        /// <summary>How many stored invoices this supplier has.</summary>
        public int    Invoices { get; set; }
        /// <summary>Its input VAT over the whole stored range.</summary>
        public decimal Vat     { get; set; }
    }

    public sealed class BuyCheckResult
    {
        public List<BuyCheckRow> Rows { get; set; }
        /// <summary>Per-Kind counts, indexed by Kind.</summary>
        public int[]     Counts { get; set; }
        /// <summary>Per-Kind VAT, indexed by Kind.</summary>
        public decimal[] Vats   { get; set; }
        /// <summary>Invoices in the range (no returns).</summary>
        public int       Invoices   { get; set; }
        /// <summary>Of them, how many carry any input VAT at all.</summary>
        public int       WithVat    { get; set; }
        public int       Returns    { get; set; }
        /// <summary>Total input VAT.</summary>
        public decimal InputVat   { get; set; }
        /// <summary>Checksum-valid TRNs.</summary>
        public int TrnOk    { get; set; }
        /// <summary>Overseas suppliers — the import split.</summary>
        public int     Foreign    { get; set; }
        public decimal ForeignVat { get; set; }
        public int     Suppliers  { get; set; }

        /// <summary>BUY.BOOKNO left blank overall.</summary>
        public bool NoBookNo   { get; set; }
        /// <summary>No supplier here has a TRN at all.</summary>
        public bool NoCardTrn  { get; set; }

        public BuyCheckResult()
        {
            // An empty review still has a non-null list and zeroed per-Kind totals.
            Rows   = new List<BuyCheckRow>();
            // Counts and Vats are sized for Kinds 0 to 4 and indexed by Kind directly. A Kind of 5
            // or more, or below 0, throws when counted, so both arrays must grow together with any
            // new Kind.
            Counts = new int[5];
            Vats   = new decimal[5];
        }
    }
}
