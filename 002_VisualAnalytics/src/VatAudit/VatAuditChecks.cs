/*
 * Finds e-invoice compliance exceptions among reported sales documents and returns them as flagged
 * rows with per-kind counts, VAT sums and repeated-counter groups. Analyze works only in memory.
 * It filters the archive rows, removes UUID duplicates, flags late or backwards send dates and
 * buyer-TRN mismatches, then groups repeated ICV values. Run(cs, arc, ...) adds kind 5 rows from
 * the audit index only when that index exists, fills booked type, date and PropID through
 * FillBooks, and sorts last. Rows enter Rows only through Add, which keeps Counts and Vats in
 * step, while kind 4 is tallied directly.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// One flagged document; Kind is the check number (1–6, labelled by KindName), DocKind is the
    /// archive row's own kind. RvKey joins both parts, e.g. "1:abc" and "2:abc", so one document
    /// can appear once per check.
    /// </summary>
    public sealed class VatCheckRow : VatReviewRow
    {
        public int Kind { get; set; }
        public int VatInfoId { get; set; }
        public int InvId { get; set; }
        public string InvNum { get; set; }
        public string XmlId { get; set; }
        public string Uuid { get; set; }
        public int DocKind { get; set; }
        public int Form { get; set; }
        public string IssueDate { get; set; }
        public string IssueTime { get; set; }
        public string SendDate { get; set; }
        /// <summary>
        /// For kinds 1 and 6 this is send date minus issue date; for kind 5 it is issue date minus
        /// book date, which can be negative.
        /// </summary>
        public int Days { get; set; }
        public string BuyerTrn { get; set; }
        public long? Icv { get; set; }
        public string BookDate { get; set; }
        /// <summary>
        /// Set only by DateMismatch, for kind 5 rows whose issue and book dates fall in different
        /// calendar months.
        /// </summary>
        public bool OtherMonth { get; set; }
        public decimal Vat { get; set; }
        public decimal Total { get; set; }
        public int BookIType { get; set; }
        /// <summary>
        /// Zero means not resolved yet; FillBooks only works on rows still at zero.
        /// </summary>
        public int PropId { get; set; }
        public override string RvKey { get { return Kind.ToString(CultureInfo.InvariantCulture) + ":" + Uuid; } }
        public override decimal RvAmount { get { return Vat; } }
    }

    /// <summary>
    /// One ICV value shared by two or more documents; RvAmount reports the document count rather
    /// than VAT.
    /// </summary>
    public sealed class VatCounterGroup : VatReviewRow
    {
        public long Icv { get; set; }
        public int Count { get; set; }
        public string FirstDate { get; set; }
        public string LastDate { get; set; }
        public string FirstNum { get; set; }
        public string LastNum { get; set; }
        public decimal Vat { get; set; }
        public override string RvKey { get { return Icv.ToString(CultureInfo.InvariantCulture); } }
        public override decimal RvAmount { get { return Count; } }
    }

    /// <summary>
    /// Counts and Vats are indexed directly by check kind, so the size of 7 covers kinds 1–6.
    /// </summary>
    public sealed class VatCheckResult
    {
        public List<VatCheckRow> Rows { get; set; }
        public List<VatCounterGroup> Counters { get; set; }
        public int[] Counts { get; set; }
        public decimal[] Vats { get; set; }
        public int Documents { get; set; }
        public int Standard { get; set; }
        public int Simplified { get; set; }
        /// <summary>
        /// Documents sent exactly one day after issue; counted here but never listed as rows.
        /// </summary>
        public int MaybeLate { get; set; }
        public int LateMaxDays { get; set; }
        public int NoIcv { get; set; }
        public int OtherMonth { get; set; }
        public VatCheckResult()
        {
            Rows = new List<VatCheckRow>();
            Counters = new List<VatCounterGroup>();
            Counts = new int[7];
            Vats = new decimal[7];
        }
    }

    public static class VatAuditChecks
    {
        /// <summary>
        /// A gap of at least this many whole days between issue and send flags kind 1; with 2,
        /// sending on the second day after issue is late, the next day only counts as MaybeLate.
        /// </summary>
        public const int LateDays = 2;

        /// <summary>
        /// ISO text makes ordinal string sorting in Run match date order; a null date gives an
        /// empty string.
        /// </summary>
        private static string D(DateTime? d)
        {
            return d.HasValue ? d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Classifies by the first two characters of the trimmed type name: "01" gives 1, "02"
        /// gives 2, anything else including null gives 0.
        /// </summary>
        public static int FormOf(string typeName)
        {
            string s = (typeName ?? "").Trim();
            if (s.StartsWith("01", StringComparison.Ordinal)) return 1;
            if (s.StartsWith("02", StringComparison.Ordinal)) return 2;
            return 0;
        }

        /// <summary>
        /// Nulls become empty strings; VAT is taken from SignedVat, while Total is negated here
        /// when the archive kind is 2.
        /// </summary>
        private static VatCheckRow RowOf(ArcRow a, int kind)
        {
            return new VatCheckRow
            {
                Kind = kind, VatInfoId = a.VatInfoId, InvId = a.InvId,
                InvNum = a.InvNum ?? "", XmlId = a.XmlId ?? "", Uuid = a.Uuid ?? "",
                DocKind = a.Kind, Form = FormOf(a.TypeName), IssueDate = D(a.IssueDate),
                IssueTime = a.IssueTime ?? "", SendDate = D(a.SendDate), BuyerTrn = a.BuyerTrn ?? "",
                Icv = a.Icv, Vat = a.SignedVat, Total = a.Kind == 2 ? -a.Total : a.Total, BookDate = ""
            };
        }

        /// <summary>
        /// Kind must lie within 0–6, otherwise the array index throws after the row was already
        /// added.
        /// </summary>
        private static void Add(VatCheckResult res, VatCheckRow r)
        {
            res.Rows.Add(r);
            res.Counts[r.Kind]++;
            res.Vats[r.Kind] += r.Vat;
        }

        public static VatCheckResult Analyze(IEnumerable<ArcRow> arc)
        {
            VatCheckResult res = new VatCheckResult();

            // UUIDs compare case-insensitively; documents with no UUID are never treated as
            // duplicates. Sorting by VatInfoId first means the lowest id survives among
            // duplicates.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<ArcRow> set = new List<ArcRow>();
            foreach (ArcRow a in (arc ?? Enumerable.Empty<ArcRow>())
                         .Where(x => x.Accepted && x.ParseOk && x.IssueDate.HasValue)
                         .OrderBy(x => x.VatInfoId))
            {
                if (!string.IsNullOrEmpty(a.Uuid) && !seen.Add(a.Uuid)) continue;
                set.Add(a);
            }
            res.Documents = set.Count;

            foreach (ArcRow a in set)
            {
                int form = FormOf(a.TypeName);
                if (form == 1) res.Standard++; else if (form == 2) res.Simplified++;
                if (!a.Icv.HasValue) res.NoIcv++;

                // Documents marked Earlier or lacking a send date skip the timing check
                // completely.
                if (!a.Earlier && a.SendDate.HasValue)
                {
                    // Only dates are compared, times are ignored: issued on the 10th, sent on the
                    // 12th gives 2 and kind 1; sent on the 11th gives 1 and MaybeLate; sent on the
                    // 9th gives -1 and kind 6; same day flags nothing.
                    int d = (a.SendDate.Value.Date - a.IssueDate.Value.Date).Days;
                    if (d >= LateDays)
                    {
                        VatCheckRow row = RowOf(a, 1);
                        row.Days = d;
                        Add(res, row);
                        if (d > res.LateMaxDays) res.LateMaxDays = d;
                    }
                    else if (d == 1)
                    {
                        res.MaybeLate++;
                    }
                    else if (d < 0)
                    {
                        VatCheckRow row = RowOf(a, 6);
                        row.Days = d;
                        Add(res, row);
                    }
                }

                // A standard form with a non-empty buyer TRN that fails VatTrn.IsValid is kind 2,
                // and an empty TRN there is not flagged. A simplified form whose TRN passes is
                // kind 3; form 0 is never checked.
                string b = a.BuyerTrn ?? "";
                if (form == 1 && b.Length > 0 && !VatTrn.IsValid(b))
                    Add(res, RowOf(a, 2));
                else if (form == 2 && VatTrn.IsValid(b))
                    Add(res, RowOf(a, 3));
            }

            // Only ICVs used by at least two deduplicated documents form a group; documents
            // without an ICV were already counted in NoIcv.
            foreach (IGrouping<long, ArcRow> grp in set.Where(a => a.Icv.HasValue).GroupBy(a => a.Icv.Value)
                                                       .Where(g => g.Count() > 1))
            {
                // Ordering by issue date, then VatInfoId, decides which documents supply the first
                // and last dates and XmlIds.
                List<ArcRow> docs = grp.OrderBy(a => a.IssueDate).ThenBy(a => a.VatInfoId).ToList();
                res.Counters.Add(new VatCounterGroup
                {
                    Icv = grp.Key, Count = docs.Count,
                    FirstDate = D(docs.First().IssueDate), LastDate = D(docs.Last().IssueDate),
                    FirstNum = docs.First().XmlId ?? "", LastNum = docs.Last().XmlId ?? "",
                    Vat = docs.Sum(a => a.SignedVat)
                });
                // Counter groups have no rows in Rows, so kind 4 counts documents and sums VAT
                // here instead of going through Add.
                res.Counts[4] += docs.Count;
                res.Vats[4] += docs.Sum(a => a.SignedVat);
            }
            // Largest groups first, ties broken by ascending ICV.
            res.Counters = res.Counters.OrderByDescending(c => c.Count).ThenBy(c => c.Icv).ToList();

            return res;
        }

        /// <summary>
        /// Loads the archive for the period and seller TRNs, discards the total and accepted
        /// counts, then runs the full checks.
        /// </summary>
        public static VatCheckResult Run(string cs, DateTime from, DateTime toExclusive,
            ICollection<string> allowedTrns)
        {
            int total, accepted;
            List<ArcRow> arc = VatAuditStats.LoadArchive(cs, from, toExclusive,
                allowedTrns, out total, out accepted);
            return Run(cs, arc, from, toExclusive, allowedTrns);
        }

        public static VatCheckResult Run(string cs, List<ArcRow> arc, DateTime from, DateTime toExclusive,
            ICollection<string> allowedTrns)
        {
            VatCheckResult res = Analyze(arc);
            using (SqlConnection cn = new SqlConnection(cs))
            {
                cn.Open();
                bool indexed = VatAuditIndex.IndexExists(cn);
                // Without the audit index no kind 5 rows are produced and OtherMonth stays 0.
                if (indexed)
                {
                    foreach (VatCheckRow r in DateMismatch(cn, from, toExclusive, allowedTrns))
                        Add(res, r);
                    res.OtherMonth = res.Rows.Count(r => r.Kind == 5 && r.OtherMonth);
                }
                // Runs even without the index, because rows from Analyze carry an invoice id but
                // PropId 0.
                FillBooks(cn, res.Rows);
            }
            // Sorting comes after FillBooks: kind, then issue date as ISO text so ordinal order is
            // date order, then VatInfoId.
            res.Rows = res.Rows.OrderBy(r => r.Kind).ThenBy(r => r.IssueDate, StringComparer.Ordinal)
                               .ThenBy(r => r.VatInfoId).ToList();
            return res;
        }

        /// <summary>
        /// Builds kind 5 rows from accepted, parsed index entries linked to an undeleted sales
        /// invoice of IType 22 or 23 whose date differs from the issue date, with either date in
        /// [from, toExclusive). Returns empty if the invoice table has no IID column; IsPending and
        /// PropID are used only when present.
        /// </summary>
        private static List<VatCheckRow> DateMismatch(SqlConnection cn, DateTime from, DateTime toExclusive,
            ICollection<string> allowedTrns)
        {
            List<VatCheckRow> list = new List<VatCheckRow>();
            if (!VatAuditStats.HasColumn(cn, "tblSaleInvoice", "IID")) return list;
            bool pending = VatAuditStats.HasColumn(cn, "tblSaleInvoice", "IsPending");
            bool hasProp = VatAuditStats.HasColumn(cn, "tblSaleInvoice", "PropID");
            // The join matches when the index type or number is blank, or the invoice number is
            // blank; only when both sides have values must they agree. The reader below reads
            // columns 0–17 by position, so reordering this list breaks it.
            string q =
@"SELECT x.VatInfoId, x.InvId, ISNULL(x.InvNum,''), ISNULL(x.XmlId,''), ISNULL(x.Uuid,''),
       ISNULL(x.TypeCode,''), ISNULL(x.TypeName,''), x.IssueDate, ISNULL(x.IssueTime,''),
       x.SendDate, ISNULL(x.BuyerTrn,''), x.Icv, ISNULL(x.VatAmount,0), ISNULL(x.TotalAmount,0),
       ISNULL(x.SellerTrn,''), i.IDate, i.IType, " + (hasProp ? "ISNULL(i.PropID,0)" : "0") + @"
FROM dbo.tblVatAuditIdx x
JOIN dbo.tblSaleInvoice i ON i.IID = x.InvId
    AND (ISNULL(x.InvTp,0) = 0 OR x.InvTp = i.IType)
    AND (ISNULL(x.InvNum,'') = '' OR LTRIM(RTRIM(ISNULL(i.INum,''))) = '' OR x.InvNum = LTRIM(RTRIM(i.INum)))
WHERE x.Accepted = 1 AND x.ParseOk = 1 AND ISNULL(x.InvId,0) > 0
  AND i.IType IN (22,23) AND ISNULL(i.IsDelete,0) = 0
  " + (pending ? "AND ISNULL(i.IsPending,0) = 0" : "") + @"
  AND ((x.IssueDate >= @f AND x.IssueDate < @t) OR (i.IDate >= @f AND i.IDate < @t))
  AND x.IssueDate <> CAST(i.IDate AS date)
ORDER BY x.VatInfoId";
            // Duplicates are removed only within this query, so a document already flagged as kind
            // 1 can also appear as kind 5.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqlCommand cmd = new SqlCommand(q, cn))
            {
                cmd.CommandTimeout = 300;
                // Both bounds are truncated to dates, so the range covers whole days.
                cmd.Parameters.AddWithValue("@f", from.Date);
                cmd.Parameters.AddWithValue("@t", toExclusive.Date);
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string seller = r.GetString(14);
                        // A null allowedTrns means no seller filter; a row with an empty seller
                        // TRN passes even when a filter is given.
                        if (allowedTrns != null && seller.Length > 0 && !allowedTrns.Contains(seller)) continue;
                        string uuid = r.GetString(4);
                        if (uuid.Length > 0 && !seen.Add(uuid)) continue;
                        ArcRow a = new ArcRow
                        {
                            VatInfoId = r.GetInt32(0), InvId = r.GetInt32(1), InvNum = r.GetString(2),
                            XmlId = r.GetString(3), Uuid = uuid, TypeCode = r.GetString(5), TypeName = r.GetString(6),
                            IssueDate = r.IsDBNull(7) ? (DateTime?)null : r.GetDateTime(7), IssueTime = r.GetString(8),
                            SendDate = r.IsDBNull(9) ? (DateTime?)null : r.GetDateTime(9), BuyerTrn = r.GetString(10),
                            Icv = r.IsDBNull(11) ? (long?)null : r.GetInt64(11), Vat = r.GetDecimal(12),
                            Total = r.GetDecimal(13), SellerTrn = seller, Accepted = true, ParseOk = true
                        };
                        VatCheckRow row = RowOf(a, 5);
                        DateTime book = r.GetDateTime(15);
                        row.BookDate = D(book);
                        row.BookIType = Convert.ToInt32(r.GetValue(16), CultureInfo.InvariantCulture);
                        row.PropId = Convert.ToInt32(r.GetValue(17), CultureInfo.InvariantCulture);
                        // Issue date minus book date: issued on the 5th and booked on the 3rd
                        // gives 2; issued before booking gives a negative value.
                        row.Days = a.IssueDate.HasValue ? (a.IssueDate.Value.Date - book.Date).Days : 0;
                        row.OtherMonth = a.IssueDate.HasValue
                                         && (a.IssueDate.Value.Year != book.Year
                                             || a.IssueDate.Value.Month != book.Month);
                        list.Add(row);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// For rows with an invoice id but no PropID, reads matching invoices and copies booked
        /// type, book date and PropID from the best candidate. Does nothing if no row needs it or
        /// the PropID column is missing.
        /// </summary>
        private static void FillBooks(SqlConnection cn, List<VatCheckRow> rows)
        {
            List<int> need = rows.Where(r => r.InvId > 0 && r.PropId == 0)
                                 .Select(r => r.InvId).Distinct().ToList();
            if (need.Count == 0 || !VatAuditStats.HasColumn(cn, "tblSaleInvoice", "PropID")) return;
            Dictionary<int, List<object[]>> byInv = new Dictionary<int, List<object[]>>();
            // Batches of 1000 ids keep each IN list bounded; the ids are integers formatted
            // invariantly, so the list holds only digits and commas.
            for (int i = 0; i < need.Count; i += 1000)
            {
                string inList = string.Join(",", need.Skip(i).Take(1000)
                    .Select(k => k.ToString(CultureInfo.InvariantCulture)));
                string q =
@"SELECT IID, IType, LTRIM(RTRIM(ISNULL(INum,''))), IDate, ISNULL(PropID,0)
FROM dbo.tblSaleInvoice
WHERE IType IN (22,23) AND ISNULL(IsDelete,0) = 0
  AND IID IN (" + inList + ")";
                using (SqlCommand cmd = new SqlCommand(q, cn))
                {
                    cmd.CommandTimeout = 300;
                    using (SqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            int iid = Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture);
                            List<object[]> list;
                            // One IID can return several records, so each id maps to a list of
                            // {IType, trimmed number, date, PropID}.
                            if (!byInv.TryGetValue(iid, out list)) byInv[iid] = list = new List<object[]>();
                            list.Add(new object[] { Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture),
                                                    r.GetString(2), r.GetDateTime(3),
                                                    Convert.ToInt32(r.GetValue(4), CultureInfo.InvariantCulture) });
                        }
                }
            }
            foreach (VatCheckRow row in rows)
            {
                List<object[]> caps;
                if (row.InvId <= 0 || row.PropId != 0 || !byInv.TryGetValue(row.InvId, out caps)) continue;
                // Preferred type is 23 when DocKind is 2, else 22. The first pass requires that
                // type and a compatible number; the second accepts any type with a compatible
                // number, where either number blank or equal counts as compatible.
                int tp = row.DocKind == 2 ? 23 : 22;
                object[] hit = caps.FirstOrDefault(b => (int)b[0] == tp
                                   && (row.InvNum.Length == 0 || ((string)b[1]).Length == 0 || (string)b[1] == row.InvNum))
                               ?? caps.FirstOrDefault(b => row.InvNum.Length == 0 || ((string)b[1]).Length == 0
                                                           || (string)b[1] == row.InvNum);
                // With no compatible record the row stays unchanged and PropId remains 0.
                if (hit == null) continue;
                row.BookIType = (int)hit[0];
                // A book date already set, as on kind 5 rows, is kept.
                if (string.IsNullOrEmpty(row.BookDate)) row.BookDate = D((DateTime)hit[2]);
                row.PropId = (int)hit[3];
            }
        }

        /// <summary>
        /// Label for a check kind in Arabic when ar is true, otherwise English; unknown kinds give
        /// an empty string.
        /// </summary>
        public static string KindName(int k, bool ar)
        {
            switch (k)
            {
                case 1: return ar ? "إبلاغ أو اعتماد متأخر" : "Late reporting or clearance";
                case 2: return ar ? "فاتورة قياسية برقم ضريبي للمشتري غير صالح" : "Standard invoice with an invalid buyer VAT number";
                case 3: return ar ? "فاتورة مبسطة لمشترٍ له رقم ضريبي" : "Simplified invoice to a buyer with a VAT number";
                case 4: return ar ? "عدّاد الفاتورة (ICV) مكرر" : "Repeated invoice counter (ICV)";
                case 5: return ar ? "تاريخ الإصدار يخالف تاريخ الفاتورة في الدفاتر" : "Issue date differs from the invoice date in the books";
                case 6: return ar ? "تاريخ الإصدار بعد تاريخ الإرسال" : "Issue date after the send date";
            }
            return "";
        }
    }
}
