/*
 * Reconciles sale-invoice headers with accepted tax archive rows. Find loads the books, fetches
 * their indexed archive rows in one batched pass through AcceptedByInv, and sorts each invoice
 * into a header fix, a pending row or an amount difference, writing nothing. ApplyIds and
 * ApplyHeaders do the writing: for each chosen invoice they lock the sale row, pick the newest
 * accepted archive row again inside a transaction, update the header and append an audit row,
 * committing invoice by invoice. Both paths leave headers whose ApiNumber is already 1 or 2 alone,
 * and both pass over archive rows of a seller TRN outside the allowed set.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    public static class VatAuditFix
    {
        /// <summary>
        /// Groups indexed archive rows by invoice Id. Only ParseOk = 1 rows are read, but rows are
        /// kept whether or not Accepted is set, so callers filter on Accepted themselves. When
        /// IndexExists reports false or no ids are given, the map comes back empty.
        /// </summary>
        static Dictionary<int, List<ArcRow>> AcceptedByInv(string cs, IEnumerable<int> iids, ICollection<string> allowedTrns)
        {
            var res = new Dictionary<int, List<ArcRow>>();
            // Duplicates are dropped so each invoice Id is queried once.
            var ids = iids.Distinct().ToList();
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!VatAuditIndex.IndexExists(cn)) return res;
                // Ids go out in batches of 1000 per query; 2500 ids run three queries of 1000,
                // 1000 and 500.
                const int chunk = 1000;
                for (int i = 0; i < ids.Count; i += chunk)
                {
                    // The IN list is built only from integers formatted with the invariant
                    // culture, so it holds just digits, commas and minus signs whatever the server
                    // locale.
                    string inlist = string.Join(",", ids.Skip(i).Take(chunk).Select(x => x.ToString(CultureInfo.InvariantCulture)));
                    var cmd = new SqlCommand("SELECT VatInfoId, InvId, InvTp, InvNum, Uuid, XmlId, TypeCode, SellerTrn, " +
                        "SendStatus, IssueDate, SendDate, VatAmount, TotalAmount, Accepted FROM dbo.tblVatAuditIdx " +
                        "WHERE ParseOk = 1 AND InvId IN (" + inlist + ")", cn);
                    cmd.CommandTimeout = 300;
                    using (cmd)
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // Nullable text becomes an empty string and nullable numbers zero, so
                            // the seller filter and later comparisons never meet null; VatInfoId,
                            // InvId and Accepted are read without a null check.
                            var a = new ArcRow
                            {
                                VatInfoId = rd.GetInt32(0), InvId = rd.GetInt32(1),
                                InvTp = rd.IsDBNull(2) ? 0 : rd.GetInt32(2),
                                InvNum = rd.IsDBNull(3) ? "" : rd.GetString(3),
                                Uuid = rd.IsDBNull(4) ? "" : rd.GetString(4),
                                XmlId = rd.IsDBNull(5) ? "" : rd.GetString(5),
                                TypeCode = rd.IsDBNull(6) ? "" : rd.GetString(6),
                                SellerTrn = rd.IsDBNull(7) ? "" : rd.GetString(7),
                                SendStatus = rd.IsDBNull(8) ? "" : rd.GetString(8),
                                IssueDate = rd.IsDBNull(9) ? (DateTime?)null : rd.GetDateTime(9),
                                SendDate = rd.IsDBNull(10) ? (DateTime?)null : rd.GetDateTime(10),
                                Vat = rd.IsDBNull(11) ? 0 : rd.GetDecimal(11),
                                Total = rd.IsDBNull(12) ? 0 : rd.GetDecimal(12),
                                Accepted = rd.GetBoolean(13), ParseOk = true };
                            // seller filter: never use a foreign TRN's status on this tenant
                            if (allowedTrns != null && a.SellerTrn.Length > 0 && !allowedTrns.Contains(a.SellerTrn)) continue;
                            // Rows keep the reader's order, which the query does not fix, so Find
                            // sorts by VatInfoId itself.
                            List<ArcRow> list;
                            if (!res.TryGetValue(a.InvId, out list)) res[a.InvId] = list = new List<ArcRow>();
                            list.Add(a);
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Formats a date as yyyy-MM-dd with the invariant culture; a null value gives an empty
        /// string.
        /// </summary>
        static string D(DateTime? d) { return d.HasValue ? d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : ""; }

        /// <summary>
        /// Proposed header change for one invoice: the Cur* values are the book's present header,
        /// the New* values what Find derived from the newest accepted archive row, and SendDate is
        /// that row's send date as yyyy-MM-dd.
        /// </summary>
        public sealed class HeaderFix
        {
            public int IID { get; set; }
            public int IType { get; set; }
            public string INum { get; set; }
            public string IDate { get; set; }
            public decimal Vat { get; set; }
            public string CurApiCode { get; set; }
            public string CurApiNumber { get; set; }
            public string CurVatInvNum { get; set; }
            public bool CurHasQr { get; set; }
            public string NewApiCode { get; set; }
            public string NewApiNumber { get; set; }
            public string NewVatInvNum { get; set; }
            public string SendDate { get; set; }
        }
        // no accepted copy exists: report-only, each needs a human decision
        public sealed class PendingRow
        {
            public int IID { get; set; }
            public int IType { get; set; }
            public string INum { get; set; }
            public string IDate { get; set; }
            public decimal Vat { get; set; }
            public decimal Total { get; set; }
            public string ApiCode { get; set; }
            public string ApiNumber { get; set; }
            public int Kind { get; set; }      // 1 no vat archive, 2 all not-accepted, 3 api signals sent
            public string LastStatus { get; set; }
        }
        // an accepted copy had different amounts: shown with its archived amount
        public sealed class AmountDiffRow
        {
            public int IID { get; set; }
            public int IType { get; set; }
            public string INum { get; set; }
            public string IDate { get; set; }
            public string XmlId { get; set; }
            public string Uuid { get; set; }
            /// <summary>
            /// Books* come from the books and Up* from the oldest accepted archive row; Diff* are
            /// books minus archive, so a positive DiffVat means the books carry more VAT.
            /// </summary>
            public decimal BooksVat { get; set; }
            public decimal UpVat { get; set; }
            public decimal BooksTotal { get; set; }
            public decimal UpTotal { get; set; }
            public decimal DiffVat { get; set; }
            public decimal DiffTotal { get; set; }
            public int Suggest { get; set; }   // 1 use books vat, 2 use up vat
        }

        /// <summary>
        /// The three outputs of Find; one invoice can land in both Headers and Diffs, but an
        /// invoice in Pending is in neither.
        /// </summary>
        public sealed class FixLists
        {
            public List<HeaderFix> Headers { get; set; }
            public List<PendingRow> Pending { get; set; }
            public List<AmountDiffRow> Diffs { get; set; }
        }

        /// <summary>
        /// Classifies every book row LoadBooks returns for the range; the archive lookup is done
        /// once for all invoices rather than per row.
        /// </summary>
        public static FixLists Find(string cs, DateTime from, DateTime toExclusive, ICollection<string> allowedTrns)
        {
            var books = VatAuditStats.LoadBooks(cs, from, toExclusive);
            var byInv = AcceptedByInv(cs, books.Select(b => b.IID), allowedTrns);
            var lists = new FixLists { Headers = new List<HeaderFix>(), Pending = new List<PendingRow>(), Diffs = new List<AmountDiffRow>() };
            foreach (var b in books)
            {
                List<ArcRow> all;
                // all stays null when the invoice has no indexed rows, giving an empty candidate
                // list and so a Pending row.
                byInv.TryGetValue(b.IID, out all);
                // same document, not just the same Id
                var cand = all == null ? new List<ArcRow>() :
                    all.Where(a => VatAuditStats.SameDoc(a, b)).OrderBy(a => a.VatInfoId).ToList();
                var accepted = cand.Where(a => a.Accepted).ToList();
                // ApiNumber 1 or 2 is the value ApplyHeaders refuses to overwrite, so Find
                // proposes no header change for such invoices.
                bool ftaInv = b.ApiNumber == "1" || b.ApiNumber == "2";
                if (accepted.Count > 0)
                {
                    var newest = accepted.Last();   // live serial = tax authority's latest accept
                    // Amounts are compared with the oldest accepted copy (lowest VatInfoId) while
                    // the header takes the newest; with one accepted row both are the same.
                    var firstAcc = accepted.First();
                    if (!ftaInv)
                    {
                        // The proposed ApiNumber is 1 only when HeaderCode yields CLEARED,
                        // otherwise 2; an existing VatInvNum is kept and only a blank one takes
                        // the newest row's XmlId.
                        var want = VatAuditIndex.HeaderCode(newest.SendStatus);
                        lists.Headers.Add(new HeaderFix
                        {
                            IID = b.IID, IType = b.IType, INum = b.INum, IDate = D(b.IDate), Vat = b.Vat,
                            CurApiCode = b.ApiCode, CurApiNumber = b.ApiNumber, CurVatInvNum = b.VatInvNum, CurHasQr = b.HasQr,
                            NewApiCode = want, NewApiNumber = want == "CLEARED" ? "1" : "2",
                            NewVatInvNum = string.IsNullOrEmpty(b.VatInvNum) ? newest.XmlId : b.VatInvNum,
                            SendDate = D(newest.SendDate)
                        });
                    }
                    // Differences up to 0.05 either way are ignored: books 100.04 against archive
                    // 100.00 gives 0.04 and no row, while 100.10 gives 0.10 and a row.
                    decimal d = b.Vat - firstAcc.Vat;
                    // Suggest flips for IType 23: with the books 5 above the archive, IType 22
                    // gets 1 and IType 23 gets 2.
                    if (Math.Abs(d) > 0.05m)
                        lists.Diffs.Add(new AmountDiffRow
                        {
                            IID = b.IID, IType = b.IType, INum = b.INum, IDate = D(b.IDate), XmlId = firstAcc.XmlId, Uuid = firstAcc.Uuid,
                            BooksVat = b.Vat, UpVat = firstAcc.Vat, BooksTotal = b.Total, UpTotal = firstAcc.Total,
                            DiffVat = d, DiffTotal = b.Total - firstAcc.Total,
                            Suggest = (b.IType == 23) ? (d > 0 ? 2 : 1) : (d > 0 ? 1 : 2)
                        });
                }
                else if (!ftaInv)
                {
                    // Kind 2 when same-document archive rows exist but none is accepted, with
                    // LastStatus from the one with the highest VatInfoId; Kind 1 when there are
                    // none.
                    lists.Pending.Add(new PendingRow
                    {
                        IID = b.IID, IType = b.IType, INum = b.INum, IDate = D(b.IDate), Vat = b.Vat, Total = b.Total,
                        ApiCode = b.ApiCode, ApiNumber = b.ApiNumber,
                        Kind = cand.Count > 0 ? 2 : 1,
                        LastStatus = cand.Count > 0 ? cand.Last().SendStatus : ""
                    });
                }
                else
                {
                    // Reached only when ApiNumber is 1 or 2 yet no accepted same-document copy is
                    // found; no status is reported.
                    lists.Pending.Add(new PendingRow
                    {
                        IID = b.IID, IType = b.IType, INum = b.INum, IDate = D(b.IDate), Vat = b.Vat, Total = b.Total,
                        ApiCode = b.ApiCode, ApiNumber = b.ApiNumber,
                        Kind = 3, LastStatus = ""
                    });
                }
            }
            return lists;
        }

        /// <summary>
        /// Creates the table only when OBJECT_ID finds none, so ApplyHeaders can run it on every
        /// call; At defaults to the server's GETDATE().
        /// </summary>
        public const string LogDdl = @"
IF OBJECT_ID(N'dbo.tblVatAuditLog', N'U') IS NULL
CREATE TABLE dbo.tblVatAuditLog(
    Id        int IDENTITY(1,1) NOT NULL CONSTRAINT PK_tblVatAuditLog PRIMARY KEY,
    At        datetime       NOT NULL CONSTRAINT DF_tblVatAuditLog_At DEFAULT GETDATE(),
    UserName  nvarchar(100)  NULL,
    Source    nvarchar(20)   NULL,
    Action    nvarchar(40)   NOT NULL,
    IID       int            NULL,
    IType     int            NULL,
    INum      nvarchar(60)   NULL,
    Before    nvarchar(600)  NULL,
    After     nvarchar(600)  NULL);";

        /// <summary>
        /// Applies the header fix to the chosen invoices that have an accepted archive copy of an
        /// allowed seller TRN, and returns how many were committed.
        /// </summary>
        public static int ApplyIds(string cs, IEnumerable<int> iids, ICollection<string> allowedTrns, string user, string via)
        {
            // An id passes when at least one of its allowed-seller indexed rows is accepted,
            // whatever its type or number; ApplyHeaders re-checks type, number and seller itself.
            // If the index is reported missing, nothing passes and 0 is returned.
            var byInv = AcceptedByInv(cs, iids, allowedTrns);
            List<string> errors;
            // Per-invoice errors are dropped here; the caller only gets the commit count.
            return ApplyHeaders(cs, iids.Where(i => byInv.ContainsKey(i) && byInv[i].Any(a => a.Accepted)), allowedTrns, user, via, out errors);
        }

        /// <summary>
        /// Returns the number of invoices committed. Invoices skipped because ApiNumber is already
        /// 1 or 2, or because the guarded UPDATE touched no row, add no error; not found, no
        /// accepted archive and exceptions each add one.
        /// </summary>
        public static int ApplyHeaders(string cs, IEnumerable<int> iids, ICollection<string> allowedTrns, string user, string source, out List<string> errors)
        {
            errors = new List<string>();
            int done = 0;
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // The log table and VatAuditIndex.Ensure are run once before the loop, outside any
                // transaction.
                using (var go = new SqlCommand(LogDdl, cn)) go.ExecuteNonQuery();
                VatAuditIndex.Ensure(cn);
                // QrCode64 is written only where it lacks a real 10+ char text
                bool hasQr = VatAuditStats.HasColumn(cn, "tblSaleInvoice", "QrCode64");
                // These checks let one code path serve schemas with or without VatInvNum, QrCode64
                // and ApiTest: a missing column is read as an empty literal and never written.
                bool hasVn = VatAuditStats.HasColumn(cn, "tblSaleInvoice", "VatInvNum");
                bool hasTest = VatAuditStats.HasColumn(cn, "tblVatInfo", "ApiTest");
                foreach (var iid in iids.Distinct())
                {
                    // One transaction per invoice, so a failure rolls back only that invoice and
                    // the loop moves on.
                    using (var tr = cn.BeginTransaction())
                    {
                        try
                        {
                            int t = 0; string num = "", ac = "", an = "", vn = "", qr = "";
                            // UPDLOCK holds the sale row until commit or rollback, so its header
                            // cannot change between this read and the UPDATE; only ITypes 22 and
                            // 23 are read.
                            using (var rd = new SqlCommand("SELECT TOP 1 IType, ISNULL(INum,''), ISNULL(ApiCode,''), ISNULL(ApiNumber,''), " +
                                (hasVn ? "ISNULL(VatInvNum,'')" : "''") + ", " + (hasQr ? "ISNULL(QrCode64,'')" : "''") + " FROM dbo.tblSaleInvoice WITH (UPDLOCK) WHERE IID = @id AND IType IN (22,23)", cn, tr))
                            {
                                rd.Parameters.AddWithValue("@id", iid);
                                using (var r = rd.ExecuteReader())
                                {
                                    // The reader is closed before Rollback because the connection
                                    // cannot run another command while it is open; the error names
                                    // the Id since no number was read.
                                    if (!r.Read()) { r.Close(); tr.Rollback(); errors.Add(iid + ": not found"); continue; }
                                    t = Convert.ToInt32(r.GetValue(0));
                                    num = r.GetString(1).Trim();
                                    ac = r.GetString(2).Trim();
                                    an = r.GetString(3).Trim();
                                    vn = r.GetString(4).Trim();
                                    // QR text is kept untrimmed here and trimmed only where its
                                    // length is measured.
                                    qr = r.GetString(5);
                                }
                            }
                            // already cleared or reported: never written over
                            if (an == "1" || an == "2") { tr.Rollback(); continue; }
                            // vatInfoId stays 0 when no usable archive row is found.
                            int vatInfoId = 0; string hdrCode = "", qrArc = "", xmlId = "";
                            // Takes the newest accepted row whose type and number match, or whose
                            // type or number is blank, and whose seller TRN is blank or allowed,
                            // mirroring Find's choice of the newest.
                            using (var rd = new SqlCommand(
                                "SELECT v.Id, v.InvSendStatus, CONVERT(varchar(max), v.InvQrCode), ISNULL(x.XmlId,''), ISNULL(x.SellerTrn,'') " +
                                "FROM dbo.tblVatInfo v LEFT JOIN dbo.tblVatAuditIdx x ON x.VatInfoId = v.Id " +
                                "WHERE v.InvId = @id AND " + VatAuditIndex.AcceptedSql(hasTest) + " " +
                                "AND (ISNULL(v.InvTp,0) = 0 OR v.InvTp = @tp) AND (ISNULL(v.InvNum,'') = '' OR v.InvNum = @num) " +
                                "ORDER BY v.Id DESC", cn, tr))
                            {
                                rd.Parameters.AddWithValue("@id", iid);
                                rd.Parameters.AddWithValue("@tp", t);
                                // The book's trimmed INum is matched exactly; archive rows with a
                                // blank type or number match any invoice.
                                rd.Parameters.AddWithValue("@num", num);
                                using (var r = rd.ExecuteReader())
                                    while (r.Read())
                                    {
                                        // Rows of a disallowed seller TRN are passed over, and the
                                        // first remaining one, the highest Id, is taken.
                                        if (allowedTrns != null && r.GetString(4).Length > 0 && !allowedTrns.Contains(r.GetString(4))) continue;
                                        vatInfoId = r.GetInt32(0);
                                        // A null send status reaches HeaderCode as an empty
                                        // string.
                                        hdrCode = VatAuditIndex.HeaderCode(r.IsDBNull(1) ? "" : r.GetString(1));
                                        qrArc = r.IsDBNull(2) ? "" : r.GetString(2);
                                        xmlId = r.GetString(3);
                                        break;
                                    }
                            }
                            // Reported by invoice number, unlike the not-found case.
                            if (vatInfoId == 0) { tr.Rollback(); errors.Add(num + ": no accepted archive"); continue; }
                            string newApiNum = hdrCode == "CLEARED" ? "1" : "2";
                            bool fillVn = hasVn && vn.Length == 0 && xmlId.Length > 0;
                            // A stored QR of 4 characters with an archived one of 300 is filled;
                            // an archived QR of exactly 10 characters is not used, and a stored
                            // one of exactly 10 is not replaced.
                            bool fillQr = hasQr && qr.Trim().Length < 10 && qrArc.Trim().Length > 10;
                            // The WHERE repeats the 1/2 guard and uses the IType of the locked
                            // row, so zero affected rows means nothing to change and the invoice
                            // is rolled back without an error.
                            using (var up = new SqlCommand("UPDATE dbo.tblSaleInvoice SET ApiCode = @c, ApiNumber = @n" +
                                (fillVn ? ", VatInvNum = @v" : "") + (fillQr ? ", QrCode64 = @q" : "") + " WHERE IID = @id AND IType = @tp " +
                                "AND ISNULL(ApiNumber,'') NOT IN ('1','2')", cn, tr))
                            {
                                up.Parameters.AddWithValue("@c", hdrCode);
                                up.Parameters.AddWithValue("@n", newApiNum);
                                if (fillVn) up.Parameters.AddWithValue("@v", xmlId);
                                if (fillQr) up.Parameters.AddWithValue("@q", qrArc.Trim());
                                up.Parameters.AddWithValue("@id", iid);
                                up.Parameters.AddWithValue("@tp", t);
                                if (up.ExecuteNonQuery() == 0) { tr.Rollback(); continue; }
                            }
                            // The log row is in the same transaction, so a header change and its
                            // log entry commit or roll back together.
                            using (var lg = new SqlCommand("INSERT INTO dbo.tblVatAuditLog (UserName, Source, Action, IID, IType, INum, Before, After) " +
                                "VALUES (@u, @s, 'HeaderSync', @id, @tp, @num, @b, @a)", cn, tr))
                            {
                                lg.Parameters.AddWithValue("@u", (object)user ?? DBNull.Value);
                                lg.Parameters.AddWithValue("@s", (object)source ?? DBNull.Value);
                                lg.Parameters.AddWithValue("@id", iid);
                                lg.Parameters.AddWithValue("@tp", t);
                                lg.Parameters.AddWithValue("@num", num);
                                // Before records the old header; Qr says yes only for stored text
                                // over 10 characters, matching the fill test.
                                lg.Parameters.AddWithValue("@b", "ApiCode=" + ac + "; ApiNumber=" + an + "; VatInvNum=" + vn + "; Qr=" + (qr.Trim().Length > 10 ? "yes" : "no"));
                                // After lists only the fields actually written, plus the archive
                                // row Id used.
                                lg.Parameters.AddWithValue("@a", "ApiCode=" + hdrCode + "; ApiNumber=" + newApiNum + (fillVn ? "; VatInvNum=" + xmlId : "") +
                                    (fillQr ? "; Qr=archive" : "") + "; VatInfoId=" + vatInfoId);
                                lg.ExecuteNonQuery();
                            }
                            tr.Commit();
                            done++;
                        }
                        catch (Exception ex)
                        {
                            // A failing Rollback, for example on a broken connection, is swallowed
                            // so the original message is the one recorded.
                            try { tr.Rollback(); } catch { }
                            errors.Add(iid + ": " + ex.Message);
                        }
                    }
                }
            }
            return done;
        }
    }
}
