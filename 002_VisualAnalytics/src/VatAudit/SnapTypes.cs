/*
 * Data shapes for VAT-return snapshots. SnapInfo is a saved snapshot's head row with its totals
 * and, once filed, the filed figures, while SnapFiled carries a filing and SnapTakeResult reports
 * on VatAuditSnap.Take. SnapCompare lists each SnapChangeRow between a snapshot and today's books.
 * SnapChangeRow is also a VatReviewRow, so its key and amount plug straight into the auditor's
 * review marks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Visual.Analytics.VatAudit
{
    /// <summary>Head row of a saved VAT-return snapshot (tblVatAuditSnap), as ReadHead fills it.</summary>
    public sealed class SnapInfo
    {
        public int SnapId { get; set; }
        /// <summary>
        /// PFrom and PToEx hold the period as dates, and From and To hold it as text.
        /// </summary>
        public DateTime PFrom { get; set; }
        public DateTime PToEx { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Taken { get; set; }
        public string User { get; set; }
        public string Via { get; set; }
        public string Note { get; set; }
        public int Docs { get; set; }
        public decimal OutNet { get; set; }
        public decimal OutVat { get; set; }
        public decimal InNet { get; set; }
        public decimal InVat { get; set; }
        public decimal NetVat { get; set; }
        /// <summary>
        /// The filed figures are nullable, so an unfiled snapshot keeps them empty instead of zero.
        /// </summary>
        public decimal? FiledOutVat { get; set; }
        public decimal? FiledInVat { get; set; }
        public decimal? FiledNetVat { get; set; }
        public decimal? FiledDiff { get; set; }
        public string FiledOn { get; set; }
        public string FiledRef { get; set; }
        /// <summary>
        /// The stored rule value; Incl converts it through VatIncl.FromBits each time it is read.
        /// </summary>
        public int PrzIncl { get; set; }

        /// <summary>The inclusive-price rule the snapshot was taken with.</summary>
        public VatIncl Incl { get { return VatIncl.FromBits(PrzIncl); } }
    }

    /// <summary>What was actually filed; all empty means nothing filed.</summary>
    public sealed class SnapFiled
    {
        public decimal? OutVat { get; set; }
        public decimal? InVat { get; set; }
        public DateTime? On { get; set; }
        public string Ref { get; set; }
    }

    /// <summary>Result of VatAuditSnap.Take: Code 0 taken, 1 the same period exists, 2 an overlap.</summary>
    public sealed class SnapTakeResult
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public SnapInfo Snap { get; set; }
        public List<VatSelfCheck> Checks { get; set; }
    }

    /// <summary>One document that changed between a snapshot and today. Kind 1 added, 2 gone, 3 changed.</summary>
    public sealed class SnapChangeRow : VatReviewRow
    {
        public int SnapId { get; set; }
        /// <summary>
        /// Kind 1, 2 or 3 also indexes SnapCompare.Counts and Deltas.
        /// </summary>
        public int Kind { get; set; }
        public string Src { get; set; }
        public int DocType { get; set; }
        public int DocId { get; set; }
        public string DocKind { get; set; }
        public string Num { get; set; }
        public string Date { get; set; }
        public int BranchId { get; set; }
        public string Branch { get; set; }
        public int PropId { get; set; }
        public bool CanOpen { get; set; }
        /// <summary>
        /// Before and After pairs give the document's base and VAT in the snapshot and today; Delta
        /// is the amount that review marks on this row are checked against.
        /// </summary>
        public decimal BaseBefore { get; set; }
        public decimal BaseAfter { get; set; }
        public decimal OutVatBefore { get; set; }
        public decimal OutVatAfter { get; set; }
        public decimal InVatBefore { get; set; }
        public decimal InVatAfter { get; set; }
        public decimal Delta { get; set; }
        public int Why { get; set; }
        public string NewDate { get; set; }
        public string Reason { get; set; }

        /// <summary>The snapshot and the document, e.g. "12:s:1:1501".</summary>
        public override string RvKey => SnapId.ToString(CultureInfo.InvariantCulture) + ":" + Src + ":" + DocType.ToString(CultureInfo.InvariantCulture) + ":" + DocId.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// With Delta as the review amount, a mark on this row goes stale as soon as the change's
        /// size moves.
        /// </summary>
        public override decimal RvAmount => Delta;
    }

    /// <summary>A snapshot against today's books. Counts and Deltas are indexed by Kind 1 to 3.</summary>
    public sealed class SnapCompare
    {
        public SnapInfo Snap { get; set; }
        public int NowDocs { get; set; }
        public decimal NowOutNet { get; set; }
        public decimal NowOutVat { get; set; }
        public decimal NowInNet { get; set; }
        public decimal NowInVat { get; set; }
        public decimal NowNetVat { get; set; }
        public decimal Delta { get; set; }
        public bool Correctable { get; set; }
        public List<SnapChangeRow> Rows { get; set; } = new List<SnapChangeRow>();
        /// <summary>
        /// Four slots let Kind 1 to 3 index the arrays directly; slot 0 is unused.
        /// </summary>
        public int[] Counts { get; set; } = new int[4];
        public decimal[] Deltas { get; set; } = new decimal[4];
    }
}
