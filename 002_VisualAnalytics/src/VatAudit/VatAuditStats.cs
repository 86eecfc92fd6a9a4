/*
 * Builds VAT audit statistics by reading archive rows from dbo.tblVatAuditIdx and sales invoice
 * rows from dbo.tblSaleInvoice, then comparing them per month or per quarter. Dashboard loads both
 * sources and passes them to DashboardOf. DashboardOf sorts archive acceptances and book invoices
 * into a sorted map of periods, counts duplicate acceptances, rejected-only documents and
 * unmatched invoices, and sums the kept periods into a total. Duplicates lists repeated
 * acceptances, either of one uuid or of one document key. SameDoc and DocKey define document
 * identity for both the matching and the duplicate checks. Each loader opens its own connection
 * per call.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    // إحصاءات تدقيق الضريبة: الأرقام الرسمية من الأرشيف المقبول، والسجل المحاسبي للفواتير للمقارنة.
    public static class VatAuditStats
    {
        /// <summary>
        /// The column order is the contract with ReadArc, which reads by ordinal. A new column must
        /// be appended here and read at the matching index there.
        /// </summary>
        private const string ArcCols = "VatInfoId, InvId, InvTp, InvNum, Uuid, XmlId, TypeCode, TypeName, SellerTrn, BuyerTrn, SendStatus, BillingRef, IssueDate, SendDate, NetAmount, VatAmount, TotalAmount, Accepted, ParseOk, IssueTime, Icv";

        // فلتر النطاق على تاريخ الوثيقة (IssueDate)؛ ويدخل كذلك كل صف لم يُقرأ وقت الأرشفة.
        public static List<ArcRow> LoadArchive(string cs, DateTime from, DateTime toExclusive,
            ICollection<string> allowedTrns, out int excluded, out int parseErrors)
        {
            // Both counters start at zero, so an early return for a missing index reports no
            // exclusions and no parse errors.
            excluded = 0; parseErrors = 0;
            var list = new List<ArcRow>();
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // When IndexExists reports false, an empty list comes back. A caller cannot tell
                // this apart from a range that has no rows.
                if (!VatAuditIndex.IndexExists(cn)) return list; // الفهرس غير جاهز بعد (تبويب «فهرس الأرشيف»)
                // The OR branch also brings in unparsed rows by SendDate. These rows only increase
                // parseErrors below and are never returned.
                using (var cmd = new SqlCommand("SELECT " + ArcCols +
                    " FROM dbo.tblVatAuditIdx WHERE (IssueDate >= @f AND IssueDate < @t) OR (ParseOk = 0 AND SendDate >= @f AND SendDate < @t)", cn))
                {
                    cmd.CommandTimeout = 300;
                    // Both bounds are cut to the date, so time parts are ignored and the whole day
                    // of toExclusive is left out.
                    cmd.Parameters.AddWithValue("@f", from.Date);
                    cmd.Parameters.AddWithValue("@t", toExclusive.Date);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            var a = ReadArc(r);
                            if (!a.ParseOk) { parseErrors++; continue; }
                            // A null allowedTrns turns the company filter off. A row with an empty
                            // SellerTrn is always kept, because it cannot be checked.
                            if (allowedTrns != null && !string.IsNullOrEmpty(a.SellerTrn) && !allowedTrns.Contains(a.SellerTrn)) { excluded++; continue; } // خارج نطاق الشركة
                            list.Add(a);
                        }
                }
            }
            return list;
        }

        // قراءة صفوف الأرشيف حسب المعرّف الفريد uuid
        public static List<ArcRow> LoadArchiveByUuids(string cs, IEnumerable<string> uuids)
        {
            var list = new List<ArcRow>();
            // Distinct uses the default case-sensitive comparer, so two uuids that differ only in
            // case both stay in the query.
            var ids = uuids.Where(u => !string.IsNullOrEmpty(u)).Distinct().ToList();
            if (ids.Count == 0) return list;
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!VatAuditIndex.IndexExists(cn)) return list;
                // تقسيم الجلب إلى دفعات (800) لتجاوز حد عدد بارامترات SQL
                for (int skip = 0; skip < ids.Count; skip += 800)
                {
                    // Each chunk gets its own command, so parameter names restart at @u0. For
                    // example, 2000 ids become chunks of 800, 800 and 400, which stays under SQL
                    // Server's limit of 2100 parameters per request.
                    var chunk = ids.Skip(skip).Take(800).ToList();
                    using (var cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandTimeout = 300;
                        var parms = new List<string>();
                        for (int i = 0; i < chunk.Count; i++) { parms.Add("@u" + i); cmd.Parameters.AddWithValue("@u" + i, chunk[i]); }
                        cmd.CommandText = "SELECT " + ArcCols + " FROM dbo.tblVatAuditIdx WHERE Uuid IN (" + string.Join(",", parms) + ")";
                        // Unlike LoadArchive, no ParseOk or TRN filter is applied, and several
                        // index rows with the same uuid are all returned.
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) list.Add(ReadArc(r));
                    }
                }
            }
            return list;
        }

        // نفس الاستعلام، لكن على مفاتيح الإلحاق (xmlId)
        public static List<ArcRow> LoadArchiveByXmlIds(string cs, IEnumerable<string> ids)
        {
            var list = new List<ArcRow>();
            var keys = ids.Where(u => !string.IsNullOrEmpty(u)).Distinct().ToList();
            if (keys.Count == 0) return list;
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!VatAuditIndex.IndexExists(cn)) return list;
                // Batching is the same as in LoadArchiveByUuids: distinct non-empty keys in chunks
                // of 800, with parameters named @x0 onward in each chunk.
                for (int skip = 0; skip < keys.Count; skip += 800)
                {
                    var chunk = keys.Skip(skip).Take(800).ToList();
                    using (var cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandTimeout = 300;
                        var parms = new List<string>();
                        for (int i = 0; i < chunk.Count; i++) { parms.Add("@x" + i); cmd.Parameters.AddWithValue("@x" + i, chunk[i]); }
                        cmd.CommandText = "SELECT " + ArcCols + " FROM dbo.tblVatAuditIdx WHERE XmlId IN (" + string.Join(",", parms) + ")";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) list.Add(ReadArc(r));
                    }
                }
            }
            return list;
        }

        private static ArcRow ReadArc(SqlDataReader r)
        {
            // Null columns become 0, an empty string, false or a null date or Icv, so callers can
            // test values without null checks. VatInfoId is read directly, so that column must
            // always hold a value.
            return new ArcRow
            {
                VatInfoId = r.GetInt32(0),
                InvId = r.IsDBNull(1) ? 0 : r.GetInt32(1),
                InvTp = r.IsDBNull(2) ? 0 : r.GetInt32(2),
                InvNum = r.IsDBNull(3) ? "" : r.GetString(3),
                Uuid = r.IsDBNull(4) ? "" : r.GetString(4),
                XmlId = r.IsDBNull(5) ? "" : r.GetString(5),
                TypeCode = r.IsDBNull(6) ? "" : r.GetString(6),
                TypeName = r.IsDBNull(7) ? "" : r.GetString(7),
                SellerTrn = r.IsDBNull(8) ? "" : r.GetString(8),
                BuyerTrn = r.IsDBNull(9) ? "" : r.GetString(9),
                SendStatus = r.IsDBNull(10) ? "" : r.GetString(10),
                BillingRef = r.IsDBNull(11) ? "" : r.GetString(11),
                IssueDate = r.IsDBNull(12) ? (DateTime?)null : r.GetDateTime(12),
                SendDate = r.IsDBNull(13) ? (DateTime?)null : r.GetDateTime(13),
                Net = r.IsDBNull(14) ? 0m : r.GetDecimal(14),
                Vat = r.IsDBNull(15) ? 0m : r.GetDecimal(15),
                Total = r.IsDBNull(16) ? 0m : r.GetDecimal(16),
                Accepted = !r.IsDBNull(17) && r.GetBoolean(17),
                ParseOk = !r.IsDBNull(18) && r.GetBoolean(18),
                IssueTime = r.IsDBNull(19) ? "" : r.GetString(19),
                Icv = r.IsDBNull(20) ? (long?)null : r.GetInt64(20)
            };
        }

        // إجماليات السجل المحاسبي للفواتير:
        // الضريبة TaxTotal؛ الإجمالي = قيمة الأصناف - الحسم1 - الحسم2 + الضريبة.
        // IsPending تُستبعد — مسودة لم تُرحَّل محاسبياً فلا تدخل السجل.
        public static List<BookRow> LoadBooks(string cs, DateTime from, DateTime toExclusive)
        {
            var list = new List<BookRow>();
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // أعمدة اختيارية حسب ما تدعمه قاعدة الشركة: ApiNumber = رقم الأرشيف اليدوي،
                // IsPending = مسودة لم تُرحَّل بعد
                bool hasPend = HasColumn(cn, "tblSaleInvoice", "IsPending");
                bool hasManual = HasColumn(cn, "tblSaleInvoice", "ApiNumber");
                bool hasVatInv = HasColumn(cn, "tblSaleInvoice", "VatInvNum");
                bool hasQr = HasColumn(cn, "tblSaleInvoice", "QrCode64");
                // Both apiSel and manSel depend on the ApiNumber check. Without that column, both
                // come back as empty strings.
                string apiSel = hasManual ? "ISNULL(i.ApiCode, '')" : "''";
                string manSel = hasManual ? "ISNULL(i.ApiNumber, '')" : "''";
                string vatInvSel = hasVatInv ? "ISNULL(i.VatInvNum, '')" : "''";
                // HasQr is true only when the stored text is longer than 10 characters, so short
                // placeholder values count as no QR.
                string qrSel = hasQr ? "CASE WHEN LEN(ISNULL(i.QrCode64, '')) > 10 THEN 1 ELSE 0 END" : "0";
                // Only IType 22 and 23 rows that are not deleted are read, and pending rows are
                // skipped when that column exists. For example, Total 1000, Dis 50, Dis2 0 and
                // TaxTotal 142.5 give a gross total of 1092.5.
                using (var cmd = new SqlCommand(
                    "SELECT i.IID, i.IType, ISNULL(i.INum, ''), i.IDate, ISNULL(i.TaxTotal, 0), " +
                    "ISNULL(i.Total, 0) - ISNULL(i.Dis, 0) - ISNULL(i.Dis2, 0) + ISNULL(i.TaxTotal, 0), " +
                    apiSel + ", " + manSel + ", " + vatInvSel + ", " + qrSel + " " +
                    "FROM dbo.tblSaleInvoice i WHERE i.IType IN (22, 23) AND ISNULL(i.IsDelete, 0) = 0" +
                    (hasPend ? " AND ISNULL(i.IsPending, 0) = 0" : "") +
                    " AND i.IDate >= @f AND i.IDate < @t", cn))
                {
                    cmd.CommandTimeout = 300;
                    cmd.Parameters.AddWithValue("@f", from.Date);
                    cmd.Parameters.AddWithValue("@t", toExclusive.Date);
                    // The reader's ordinals follow the SELECT list above, and the text columns are
                    // trimmed so that SameDoc compares INum without padding.
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            list.Add(new BookRow
                            {
                                IID = Convert.ToInt32(r.GetValue(0)),
                                IType = Convert.ToInt32(r.GetValue(1)),
                                INum = Convert.ToString(r.GetValue(2)).Trim(),
                                IDate = r.GetDateTime(3),
                                Vat = Convert.ToDecimal(r.GetValue(4)),
                                Total = Convert.ToDecimal(r.GetValue(5)),
                                ApiCode = Convert.ToString(r.GetValue(6)).Trim(),
                                ApiNumber = Convert.ToString(r.GetValue(7)).Trim(),
                                VatInvNum = Convert.ToString(r.GetValue(8)).Trim(),
                                HasQr = Convert.ToInt32(r.GetValue(9)) == 1
                            });
                }
            }
            return list;
        }

        internal static bool HasColumn(SqlConnection cn, string table, string column)
        {
            // COL_LENGTH returns NULL when either the table or the column is absent, which makes
            // the result false. LoadBooks runs four such checks on its open connection before the
            // main query.
            using (var cmd = new SqlCommand("SELECT COL_LENGTH(@t, @c)", cn))
            {
                cmd.Parameters.AddWithValue("@t", "dbo." + table);
                cmd.Parameters.AddWithValue("@c", column);
                object r = cmd.ExecuteScalar();
                return r != null && r != DBNull.Value;
            }
        }

        // تحقّق ثلاثي يمنع الالتباس بين وثيقتين بنفس المعرّف:
        // المعرّف + نوع الوثيقة + رقمها إن كان كلاهما معروفاً؛ و0 في الأرشيف = النوع غير معروف → معرّف فقط
        public static bool SameDoc(ArcRow a, BookRow b)
        {
            // For example, an archive row with InvId 512, InvTp 0 and an empty InvNum matches any
            // book row with IID 512. With InvTp 22 and InvNum 17, the book row must also have
            // IType 22 and INum 17.
            if (a.InvId != b.IID) return false;
            if (a.InvTp != 0 && a.InvTp != b.IType) return false;
            if (!string.IsNullOrEmpty(a.InvNum) && !string.IsNullOrEmpty(b.INum) && a.InvNum != b.INum) return false;
            return true;
        }

        // مفتاح وثيقة الأرشيف: المعرّف + الرقم + النوع
        public static string DocKey(ArcRow a)
        {
            // For example, InvId 512, InvNum A-17 and Kind 2 give "512|A-17|2". InvNum is taken as
            // it is, so numbers that differ only in spacing or case give different keys.
            return a.InvId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + a.InvNum + "|" + a.Kind.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string PeriodKey(DateTime d, bool quarterly)
        {
            if (!quarterly) return d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            // For example, month 5 gives (5-1)/3+1 = 2, so the key is the year followed by "-Q2".
            // Year comes first in both formats, so keys sort chronologically as plain strings.
            int q = (d.Month - 1) / 3 + 1;
            return d.Year.ToString(CultureInfo.InvariantCulture) + "-Q" + q.ToString(CultureInfo.InvariantCulture);
        }

        private static DateTime PeriodStart(DateTime d, bool quarterly)
        {
            if (!quarterly) return new DateTime(d.Year, d.Month, 1);
            // For example, month 8 gives q = 2, so the quarter starts on the first of month 7.
            int q = (d.Month - 1) / 3;
            return new DateTime(d.Year, q * 3 + 1, 1);
        }

        // فترة التاريخ في الخريطة، وتُنشأ إن لم تكن موجودة
        private static VatPeriodStat PeriodOf(SortedDictionary<string, VatPeriodStat> map, bool quarterly, DateTime d)
        {
            string key = PeriodKey(d, quarterly);
            VatPeriodStat ps;
            if (!map.TryGetValue(key, out ps))
            {
                var start = PeriodStart(d, quarterly);
                // To is the inclusive last day of the period: the start plus one or three months,
                // minus one day.
                ps = new VatPeriodStat { Key = key, From = start, To = start.AddMonths(quarterly ? 3 : 1).AddDays(-1) };
                map[key] = ps;
            }
            return ps;
        }

        public static VatDashboard Dashboard(string cs, DateTime from, DateTime toExclusive, bool quarterly,
            ICollection<string> allowedTrns)
        {
            int excluded, parseErr;
            // The archive and the books are loaded over two separate connections. The excluded and
            // parse-error counts are passed through unchanged into the dashboard.
            var arc = LoadArchive(cs, from, toExclusive, allowedTrns, out excluded, out parseErr);
            var books = LoadBooks(cs, from, toExclusive);
            return DashboardOf(arc, books, from, toExclusive, quarterly, excluded, parseErr);
        }

        // نفس التحليل من صفوف محمّلة مسبقاً
        public static VatDashboard DashboardOf(List<ArcRow> arc, List<BookRow> books,
            DateTime from, DateTime toExclusive, bool quarterly, int excluded, int parseErr)
        {
            var dash = new VatDashboard { ArchiveRows = arc.Count, ExcludedRows = excluded, ParseErrors = parseErr };
            // The ordinal sorted map keeps the periods in calendar order. The loop that follows
            // creates every period from the start of from's period up to toExclusive, so periods
            // without rows still appear with zero counts.
            var map = new SortedDictionary<string, VatPeriodStat>(StringComparer.Ordinal);

            // حضور الفترات حتى الفارغة (الجدول الضريبي يقدّم إقراراً صفرياً)
            for (DateTime d = PeriodStart(from, quarterly); d < toExclusive; d = d.AddMonths(quarterly ? 3 : 1))
                PeriodOf(map, quarterly, d);

            // ── الأرشيف: القبول الأول لكل uuid، مرتباً حسب VatInfoId
            var acc = arc.Where(a => a.Accepted && a.IssueDate.HasValue).OrderBy(a => a.VatInfoId).ToList();
            // Uuids are compared without regard to case here, unlike the Distinct used in
            // LoadArchiveByUuids.
            var seenU = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var accDocs = new Dictionary<string, ArcRow>(StringComparer.Ordinal); // مفتاح وثيقة → صف القبول الأول
            // Because acc is ordered by VatInfoId, the first acceptance of each uuid or document
            // is the one with the lowest VatInfoId.
            foreach (var a in acc)
            {
                var ps = PeriodOf(map, quarterly, a.IssueDate.Value);
                // A repeat uuid is always left out of the totals. Only repeats not flagged Earlier
                // are counted as DupUuidExtra.
                if (!string.IsNullOrEmpty(a.Uuid) && !seenU.Add(a.Uuid))
                {
                    if (!a.Earlier) { ps.DupUuidExtra++; ps.DupUuidVat += a.Vat; } // قبول مكرر لنفس uuid لا يُحسب مرتين
                    continue;
                }
                // A second uuid for the same DocKey is counted as DupInvExtra, but there is no
                // continue, so its amounts still go into the Kind totals below.
                if (a.InvId > 0)
                {
                    var dk = DocKey(a);
                    if (accDocs.ContainsKey(dk)) { ps.DupInvExtra++; ps.DupInvVat += a.Vat; }
                    else accDocs[dk] = a;
                }
                // Kind 2 goes to the Crn counters, Kind 3 to the Dbn counters, and any other value
                // to the Inv counters.
                switch (a.Kind)
                {
                    case 2: ps.CrnCount++; ps.CrnNet += a.Net; ps.CrnVat += a.Vat; break;
                    case 3: ps.DbnCount++; ps.DbnNet += a.Net; ps.DbnVat += a.Vat; break;
                    default: ps.InvCount++; ps.InvNet += a.Net; ps.InvVat += a.Vat; break;
                }
            }

            // وثائق رُفضت ولم يُقبل لها أي إرسال آخر بنفس مفتاح الوثيقة
            var acceptedInvIds = new HashSet<string>(
                acc.Select(DocKey), StringComparer.Ordinal);
            // Each rejected document key is counted once, in the period of its first row, however
            // many rejected sends it had.
            foreach (var g in arc.Where(a => !a.Accepted && a.IssueDate.HasValue && a.InvId > 0)
                                 .GroupBy(DocKey))
            {
                // acceptedInvIds is built from every row in acc, including repeat-uuid rows, so
                // any acceptance of the key clears the rejection.
                if (acceptedInvIds.Contains(g.Key)) continue; // قبول بنفس هوية الوثيقة
                PeriodOf(map, quarterly, g.First().IssueDate.Value).RejectedOnly++;
            }

            // ── السجل: كل فاتورة تُطابَق مع قبول في الأرشيف بالمعرّف والنوع والرقم
            var byInv = acc.Where(a => a.InvId > 0).GroupBy(a => a.InvId)
                .ToDictionary(g => g.Key, g => g.ToList());
            // byInv holds every accepted row with an issue date, including repeats. A book invoice
            // is matched when any row with its IID passes SameDoc.
            foreach (var b in books)
            {
                var ps = PeriodOf(map, quarterly, b.IDate);
                if (b.IType == 23)
                {
                    ps.BookReturns++;
                    ps.BookReturnsVat += b.Vat;
                }
                else
                {
                    ps.BookSales++;
                    ps.BookSalesVat += b.Vat;
                }

                List<ArcRow> mine;
                bool matched = byInv.TryGetValue(b.IID, out mine) && mine.Any(a => SameDoc(a, b));
                if (!matched)
                {
                    ps.BookNotAccepted++;
                    // The VAT of a return (IType 23) is subtracted, so BookNotAcceptedVat is a net
                    // amount. For example, an unmatched sale of 15 and an unmatched return of 5
                    // give 10.
                    ps.BookNotAcceptedVat += b.IType == 23 ? -b.Vat : b.Vat;
                }
            }

            // Only periods that overlap the requested range are kept. A period that overlaps only
            // in part keeps its full counts, including rows from preloaded lists that fall outside
            // the range.
            dash.Periods = map.Values.Where(p => p.From < toExclusive && p.To >= from.Date).ToList();
            // The total's From and To show the requested range rather than the edges of the kept
            // periods.
            var total = new VatPeriodStat { Key = "total", From = from.Date, To = toExclusive.Date.AddDays(-1) };
            foreach (var p in dash.Periods)
            {
                total.InvCount += p.InvCount; total.InvNet += p.InvNet; total.InvVat += p.InvVat;
                total.CrnCount += p.CrnCount; total.CrnNet += p.CrnNet; total.CrnVat += p.CrnVat;
                total.DbnCount += p.DbnCount; total.DbnNet += p.DbnNet; total.DbnVat += p.DbnVat;
                total.DupUuidExtra += p.DupUuidExtra; total.DupUuidVat += p.DupUuidVat;
                total.DupInvExtra += p.DupInvExtra; total.DupInvVat += p.DupInvVat;
                total.RejectedOnly += p.RejectedOnly;
                total.BookSales += p.BookSales; total.BookSalesVat += p.BookSalesVat;
                total.BookReturns += p.BookReturns; total.BookReturnsVat += p.BookReturnsVat;
                total.BookNotAccepted += p.BookNotAccepted; total.BookNotAcceptedVat += p.BookNotAcceptedVat;
            }
            dash.Total = total;
            // DupGroups is counted over every archive row passed in, including accepted rows
            // without an issue date, and is not limited to the kept periods.
            dash.DupGroups = Duplicates(arc).Count;
            return dash;
        }

        public static List<VatDupRow> Duplicates(string cs, DateTime from, DateTime toExclusive,
            ICollection<string> allowedTrns)
        {
            // النطاق على تاريخ الوثيقة (IssueDate) كما في باقي الحسابات
            int excluded, parseErr;
            // The excluded and parse-error counts are thrown away. Only the filtered list is used
            // for the duplicate scan.
            var arc = LoadArchive(cs, from, toExclusive, allowedTrns, out excluded, out parseErr);
            return Duplicates(arc);
        }

        public static List<VatDupRow> Duplicates(List<ArcRow> arc)
        {
            var list = new List<VatDupRow>();
            // Unlike DashboardOf, accepted rows without an IssueDate are included here.
            var acc = arc.Where(a => a.Accepted).OrderBy(a => a.VatInfoId).ToList();

            // (1) نفس uuid مقبول أكثر من مرة
            foreach (var g in acc.Where(a => !string.IsNullOrEmpty(a.Uuid))
                                 .GroupBy(a => a.Uuid, StringComparer.OrdinalIgnoreCase))
            {
                // GroupBy keeps source order, so grp[0] is the lowest VatInfoId. For example,
                // three acceptances with VAT 15 each, one of them flagged Earlier, give Count 2
                // and ExtraVat 15.
                var grp = g.Take(1).Concat(g.Skip(1).Where(x => !x.Earlier)).ToList(); // الصفوف Earlier لا تُحسب تكراراً
                if (grp.Count < 2) continue;
                list.Add(new VatDupRow
                {
                    Kind = 1, InvId = grp[0].InvId, InvNum = grp[0].InvNum, Uuids = g.Key,
                    XmlIds = string.Join(" / ", grp.Select(x => x.XmlId).Distinct()),
                    TypeCode = grp[0].TypeCode,
                    IssueDate = grp[0].IssueDate.HasValue ? grp[0].IssueDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "",
                    SendDates = string.Join(" / ", grp.Where(x => x.SendDate.HasValue).Select(x => x.SendDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Distinct()),
                    Count = grp.Count, Vat = grp[0].Vat, Total = grp[0].Total,
                    ExtraVat = grp.Skip(1).Sum(x => x.Vat), ExtraTotal = grp.Skip(1).Sum(x => x.Total)
                });
            }

            // (2) وثيقة واحدة (المعرّف + الرقم + النوع) قُبلت بأكثر من uuid — بعد أخذ القبول الأول لكل uuid
            var uQ = new List<ArcRow>(); var uSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Rows with an empty uuid are always kept. Otherwise only the first acceptance of each
            // uuid, ignoring case, reaches the document-key grouping.
            foreach (var a in acc)
                if (string.IsNullOrEmpty(a.Uuid) || uSeen.Add(a.Uuid)) uQ.Add(a);
            // Only documents with a positive InvId that have more than one distinct uuid form a
            // group. Extras are all rows after the first.
            foreach (var g2 in uQ.Where(a => a.InvId > 0).GroupBy(DocKey).Where(g => g.Count() > 1))
            {
                var grp = g2.ToList();
                list.Add(new VatDupRow
                {
                    Kind = 2, InvId = grp[0].InvId, InvNum = grp[0].InvNum,
                    Uuids = string.Join(" / ", grp.Select(x => x.Uuid)),
                    XmlIds = string.Join(" / ", grp.Select(x => x.XmlId).Distinct()),
                    TypeCode = grp[0].TypeCode,
                    IssueDate = grp[0].IssueDate.HasValue ? grp[0].IssueDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "",
                    SendDates = string.Join(" / ", grp.Where(x => x.SendDate.HasValue).Select(x => x.SendDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Distinct()),
                    Count = grp.Count, Vat = grp[0].Vat, Total = grp[0].Total,
                    ExtraVat = grp.Skip(1).Sum(x => x.Vat), ExtraTotal = grp.Skip(1).Sum(x => x.Total)
                });
            }

            // Dates are formatted as yyyy-MM-dd, so the string sort is chronological. Rows without
            // a date have an empty string and sort first.
            return list.OrderBy(x => x.IssueDate).ThenBy(x => x.InvId).ToList();
        }
    }
}
