/*
 * Freezes the VAT figures of one tax period into a head row and per-document rows, so later runs
 * can compare the frozen return with what the live books now give for the same period. Take checks
 * for overlapping snapshots, loads every tax-bearing invoice and voucher through LoadDocs, and
 * writes the head and document rows in one transaction. It then reconciles the result against
 * VatAuditBooks.BranchTax. Compare reruns LoadDocs with the snapshot's own period and rule,
 * matches documents by their src:type:id key, and classifies each difference as added, left or
 * changed, with WhyGone supplying the reason a document left. The schema is created lazily by
 * Ensure and EnsurePrzCol, and every head read goes through HeadCols so older servers without
 * PrzIncl still return the same column layout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// VAT-return freeze. The books keep moving after a return is filed, so the
    /// live Details are NOT its source - re-running an old period shows documents
    /// that arrived later and the branch columns stop summing to the filed number.
    /// </summary>
    public static class VatAuditSnap
    {
        /// <summary>
        /// Head table: one row per frozen period, with a unique constraint on (PFrom, PToEx)
        /// created in Ensure, so a period can be stored only once.
        /// </summary>
        public const string Table = "tblVatAuditSnap";
        /// <summary>
        /// Document table keyed by (SnapId, Src, DocType, DocId), which is the same identity DocKey
        /// builds in memory.
        /// </summary>
        public const string DocTable = "tblVatAuditSnapDoc";
        /// <summary>
        /// MaxNote matches the nvarchar(500) Note column; Cut trims input to this length so an
        /// insert or update cannot overflow it.
        /// </summary>
        public const int MaxNote = 500;
        /// <summary>
        /// MaxRef matches the nvarchar(60) FiledRef column and is applied through Cut in
        /// FiledParams.
        /// </summary>
        public const int MaxRef = 60;
        /// <summary>
        /// Compare sets Correctable only when the absolute Delta is strictly below this value. A
        /// delta of 4999.99 is correctable; 5000.00 or -5000.00 is not.
        /// </summary>
        public const decimal CorrectionLimit = 5000m;
        /// <summary>
        /// Tolerance used by Same. A difference of 0.004 counts as equal and 0.005 does not, so
        /// sub-cent rounding noise never produces a change row.
        /// </summary>
        private const decimal Eps = 0.005m;
        /// <summary>
        /// ReadHead reads these columns by ordinal 0 to 15, and HeadCols appends ordinal 16.
        /// Reordering or inserting a column here shifts every field ReadHead fills.
        /// </summary>
        private const string HeadColsBase =
            "SnapId, PFrom, PToEx, Taken, ISNULL(UserName,''), ISNULL(Via,''), ISNULL(Note,''), " +
            "Docs, OutNet, OutVat, InNet, InVat, FiledOutVat, FiledInVat, FiledOn, ISNULL(FiledRef,'')";

        // The tax-inclusive flags are learned the same tolerant way: a server
        // that has not been upgraded selects 0 and the screen stays exact-only.
        private const string PrzCol = "PrzIncl";

        /// <summary>
        /// Picks the Arabic text when ar is true and the English text otherwise; every user-facing
        /// string in this class goes through it.
        /// </summary>
        private static string L(bool ar, string a, string e) { return ar ? a : e; }

        /// <summary>
        /// Invariant culture keeps the date format independent of the thread's culture, so the
        /// string compares correctly with ordinal sorting in Compare.
        /// </summary>
        private static string Ymd(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Reader helpers turn a NULL column into "", 0, 0m or null instead of throwing. Decimal
        /// and date values are converted with the invariant culture.
        /// </summary>
        private static string S(SqlDataReader r, int i) { return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture); }
        private static int I(SqlDataReader r, int i) { return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture); }
        private static decimal M(SqlDataReader r, int i) { return r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture); }
        private static decimal? Mn(SqlDataReader r, int i) { return r.IsDBNull(i) ? (decimal?)null : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture); }
        private static DateTime? Dn(SqlDataReader r, int i) { return r.IsDBNull(i) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(i), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Rounds midpoints away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35. R2 is
        /// used for displayed totals and R4 for values matching the decimal(19,4) storage.
        /// </summary>
        private static decimal R2(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }
        private static decimal R4(decimal v) { return Math.Round(v, 4, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// Takes the transaction when the caller holds one, because a command on a connection with
        /// an open local transaction must be enlisted in it.
        /// </summary>
        private static bool TableExists(SqlConnection cn, string table, SqlTransaction tx = null)
        {
            using (var q = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo." + table + "', N'U') IS NULL THEN 0 ELSE 1 END", cn, tx))
                return Convert.ToInt32(q.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>A word for the kind of thing, the way the schedule words it.</summary>
        public static string DocKindName(string src, int type, bool ar)
        {
            // Invoices are named by source and return type: type 23 under "s" and type 21 under
            // "b" are returns, and any other type is an invoice. Entry rows ("e") fall to the
            // switch, where 7 and 8 have their own names and every other type reads as a journal
            // voucher.
            if (src == "s") return type == 23 ? L(ar, "مرتجع مبيعات", "Sales return") : L(ar, "فاتورة مبيعات", "Sales invoice");
            if (src == "b") return type == 21 ? L(ar, "مرتجع مشتريات", "Purchase return") : L(ar, "فاتورة مشتريات", "Purchase invoice");
            switch (type)
            {
                case 7: return L(ar, "سند قبض", "Receipt voucher");
                case 8: return L(ar, "سند صرف", "Payment voucher");
                default: return L(ar, "سند قيد", "Journal voucher");
            }
        }

        /// <summary>
        /// Names the row kinds Compare produces (1 added, 2 left, 3 changed). Any other value,
        /// including 0, means all changes.
        /// </summary>
        public static string KindName(int kind, bool ar)
        {
            switch (kind)
            {
                case 3: return L(ar, "عُدّل مبلغه بعد الإقرار", "Amount changed after filing");
                case 2: return L(ar, "خرج من الفترة بعد الإقرار", "Left the period after filing");
                case 1: return L(ar, "أُضيف إلى الفترة بعد الإقرار", "Added to the period after filing");
                default: return L(ar, "كل التغيّرات", "All changes");
            }
        }

        /// <summary>
        /// Reason codes are those set in WhyGone and Compare. Only code 3 uses newDate, which is
        /// appended to the text; unknown codes give an empty string.
        /// </summary>
        public static string WhyName(int why, string newDate, bool ar)
        {
            switch (why)
            {
                case 1: return L(ar, "حُذف", "Deleted");
                case 2: return L(ar, "صار معلّقاً", "Now pending");
                case 3: return L(ar, "نُقل تاريخه إلى ", "Date moved to ") + newDate;
                case 4: return L(ar, "لم يعد موجوداً", "No longer exists");
                case 5: return L(ar, "لم يعد فيه سطر بتصنيف ضريبي", "No longer has a tax-classified line");
                default: return "";
            }
        }

        /// <summary>
        /// True only when both tables exist. A server with just one of them counts as having no
        /// snapshots, and Ensure will then create the missing one.
        /// </summary>
        public static bool Exists(SqlConnection cn)
        {
            return TableExists(cn, Table) && TableExists(cn, DocTable);
        }

        /// <summary>Creates the two tables the first time a snapshot is taken;
        /// no schema change until someone uses the feature, and an old server
        /// keeps working untouched.</summary>
        public static void Ensure(SqlConnection cn)
        {
            // The check lets normal use skip DDL entirely. Each CREATE below is also guarded by
            // its own OBJECT_ID test, so a lone missing table is created without touching the
            // other.
            if (Exists(cn)) return;
            try
            {
                using (var c = new SqlCommand(
                    "IF OBJECT_ID(N'dbo.tblVatAuditSnap', N'U') IS NULL " +
                    "CREATE TABLE dbo.tblVatAuditSnap (" +
                    "SnapId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_tblVatAuditSnap PRIMARY KEY, " +
                    "PFrom datetime NOT NULL, PToEx datetime NOT NULL, Taken datetime NOT NULL, " +
                    "UserName nvarchar(100) NULL, Via varchar(10) NULL, Note nvarchar(500) NULL, " +
                    "Docs int NOT NULL, OutNet decimal(19,4) NOT NULL, OutVat decimal(19,4) NOT NULL, " +
                    "InNet decimal(19,4) NOT NULL, InVat decimal(19,4) NOT NULL, " +
                    "FiledOutVat decimal(19,4) NULL, FiledInVat decimal(19,4) NULL, " +
                    "FiledOn datetime NULL, FiledRef nvarchar(60) NULL, " +
                    "CONSTRAINT UQ_tblVatAuditSnap_Period UNIQUE (PFrom, PToEx)); " +
                    "IF OBJECT_ID(N'dbo.tblVatAuditSnapDoc', N'U') IS NULL " +
                    "CREATE TABLE dbo.tblVatAuditSnapDoc (" +
                    "SnapId int NOT NULL, Src char(1) NOT NULL, DocType int NOT NULL, DocId int NOT NULL, " +
                    "Num nvarchar(50) NULL, DocDate datetime NULL, BranchId int NOT NULL, PropId int NOT NULL, " +
                    "OutNet decimal(19,4) NOT NULL, OutVat decimal(19,4) NOT NULL, " +
                    "InNet decimal(19,4) NOT NULL, InVat decimal(19,4) NOT NULL, " +
                    "CONSTRAINT PK_tblVatAuditSnapDoc PRIMARY KEY (SnapId, Src, DocType, DocId));", cn))
                    c.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                // Two people pressing the button at once both see the table
                // missing; the loser gets "object already exists" and carries on.
                if (ex.Number != 2714) throw;
            }
        }

        /// <summary>
        /// Builds the identity used in every dictionary here. For example ("s", 22, 105) gives
        /// "s:22:105". Source and type are part of the key, so the same id under another source or
        /// type stays a separate entry.
        /// </summary>
        private static string DocKey(string src, int type, int id)
        {
            return src + ":" + type.ToString(CultureInfo.InvariantCulture) + ":" + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Merges by key: the first Doc seen for a key keeps its number, date, branch and property,
        /// and later ones only add their four amounts to it.
        /// </summary>
        private static void Add(Dictionary<string, Doc> d, Doc x)
        {
            Doc cur;
            if (!d.TryGetValue(x.Key, out cur)) { d[x.Key] = x; return; }
            cur.OutNet += x.OutNet; cur.OutVat += x.OutVat; cur.InNet += x.InNet; cur.InVat += x.InVat;
        }

        /// <summary>One line per document touched in the period, signed. A cash
        /// journal can carry both a sales leg and a purchase leg, so an entry's
        /// row may hold both sides.</summary>
        internal static Dictionary<string, Doc> LoadDocs(SqlConnection cn, DateTime from, DateTime toExclusive,
            VatIncl incl = default(VatIncl))
        {
            // Ordinal comparison, because keys are machine-built strings and culture-aware
            // matching would add nothing but cost.
            var map = new Dictionary<string, Doc>(StringComparer.Ordinal);

            // Two passes over the invoice tables. Sales fill only the Out columns and purchases
            // fill only the In columns of each Doc.
            foreach (bool isOut in new bool[] { true, false })
            {
                string table = isOut ? "tblSaleInvoice" : "tblBayInvoice";
                // A missing invoice table is skipped, so that side contributes nothing rather than
                // failing the whole load.
                if (!TableExists(cn, table)) continue;
                // The pending filter is added only when the column exists; otherwise every
                // non-deleted invoice in range is counted.
                bool pend = VatAuditStats.HasColumn(cn, table, "IsPending");
                int sal = isOut ? 22 : 20, ret = isOut ? 23 : 21;
                // The inclusive-rule flag is read per side, so sales and purchases can be loaded
                // under different rules.
                bool flag = incl.For(isOut);
                // Under the inclusive rule, VatInclSql.HeadVat derives the VAT from the discounted
                // total and the net is that total minus the VAT. Under the exact rule, the net is
                // the total minus both discounts and the VAT is TaxTotal. For example, Total 1000,
                // Dis 50, Dis2 0 and TaxTotal 142.5 give net 950 and VAT 142.5.
                string vVat = VatInclSql.HeadVat(
                    "(ISNULL(h.Total,0) - ISNULL(h.Dis,0) - ISNULL(h.Dis2,0))", "ISNULL(h.TaxTotal,0)");
                // printedCols already ends with the FROM clause; under the flag it also carries
                // VatInclSql.HeadJoin. The WHERE is therefore appended straight after it in the
                // command below.
                string printedCols = flag
                    ? "(ISNULL(h.Total,0) - ISNULL(h.Dis,0) - ISNULL(h.Dis2,0)) - " + vVat + ", " + vVat +
                      " FROM dbo." + table + " h" + VatInclSql.HeadJoin("h", sal + "," + ret, true) + " "
                    : "ISNULL(h.Total,0) - ISNULL(h.Dis,0) - ISNULL(h.Dis2,0), ISNULL(h.TaxTotal,0) " +
                      "FROM dbo." + table + " h ";
                using (var q = new SqlCommand(
                    "SELECT h.IType, h.IID, ISNULL(h.INum,''), h.IDate, ISNULL(h.BranchID,0), ISNULL(h.PropID,0), " +
                    printedCols +
                    "WHERE h.IType IN (" + sal + "," + ret + ") AND ISNULL(h.IsDelete,0) = 0" +
                    (pend ? " AND ISNULL(h.IsPending,0) = 0" : "") +
                    " AND h.IDate >= @f AND h.IDate < @t", cn))
                {
                    // A long timeout, because a whole tax period of invoices is read in one query.
                    q.CommandTimeout = 300;
                    // Only the date part is passed, so the range is the half-open [from,
                    // toExclusive) by calendar day, whatever time the caller's values carried.
                    q.Parameters.AddWithValue("@f", from.Date);
                    q.Parameters.AddWithValue("@t", toExclusive.Date);
                    using (var r = q.ExecuteReader())
                        while (r.Read())
                        {
                            int type = I(r, 0);
                            // A return flips the sign: a sales return with net 200 and VAT 30 is
                            // stored as OutNet -200 and OutVat -30.
                            decimal sign = type == sal ? 1m : -1m;
                            // Rounding to four places matches the decimal(19,4) storage, so a live
                            // amount compared with a saved one is not thrown off by extra digits.
                            decimal net = R4(sign * M(r, 6)), vat = R4(sign * M(r, 7));
                            Add(map, new Doc
                            {
                                Src = isOut ? "s" : "b", Type = type, Id = I(r, 1),
                                Num = S(r, 2).Trim(), Date = r.IsDBNull(3) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(3), CultureInfo.InvariantCulture),
                                BranchId = I(r, 4), PropId = I(r, 5),
                                OutNet = isOut ? net : 0m, OutVat = isOut ? vat : 0m,
                                InNet = isOut ? 0m : net, InVat = isOut ? 0m : vat
                            });
                        }
                }
            }

            // Voucher lines are read only when lines, heads and the tax-class table all exist.
            // Without tblMatClass no line can be classified, so vouchers add nothing.
            if (TableExists(cn, "tblEntryDetails") && TableExists(cn, "tblEntry") && TableExists(cn, "tblMatClass"))
            {
                // Passed to VatVoucherSql.LinesFor and HeadsFor, which decides the line and head
                // sources used for tblTakePayment.
                bool hasPay = TableExists(cn, "tblTakePayment");
                // Groups tax-classified lines (Etype 1, 7 or 8, TaxID above zero, class Opt2
                // between 25 and 28) per (VSrc, EID), which become the Doc's Type and Id. Lines
                // with Opt2 26 or 28 go to Out, counted positive when EDtype is 2. Lines with Opt2
                // 25 or 27 go to In, counted positive when EDtype is 1. Under the exact rule the
                // VAT is the line amount times AddPCent / 100, so 1000 at 15 gives 150. The branch
                // is the line's own branch when positive, else the head's, taking the minimum
                // across the lines.
                using (var q = new SqlCommand(
                    "SELECT d.VSrc, d.EID, MAX(ISNULL(e.Enum,'')), MIN(d.Edate), MIN((CASE WHEN ISNULL(d.BranchID,0) > 0 THEN d.BranchID ELSE ISNULL(e.BranchID,0) END)), " +
                    "MAX(ISNULL(e.PropID,0)), " +
                    // Under either rule it is the same line; what moves is how
                    // the money splits between net and VAT on that line.
                    (incl.Ent ?
                      ("SUM(CASE WHEN c.Opt2 IN (26,28) THEN (CASE WHEN d.EDtype = 2 THEN 1 ELSE -1 END) * " + VatInclSql.EntryNet(VatVoucherSql.LineAmount, "ISNULL(c.AddPCent,0)", "d", true) + " ELSE 0 END), " +
                       "SUM(CASE WHEN c.Opt2 IN (26,28) THEN (CASE WHEN d.EDtype = 2 THEN 1 ELSE -1 END) * " + VatInclSql.EntryVat(VatVoucherSql.LineAmount, "ISNULL(c.AddPCent,0)", "d", true) + " ELSE 0 END), " +
                       "SUM(CASE WHEN c.Opt2 IN (25,27) THEN (CASE WHEN d.EDtype = 1 THEN 1 ELSE -1 END) * " + VatInclSql.EntryNet(VatVoucherSql.LineAmount, "ISNULL(c.AddPCent,0)", "d", true) + " ELSE 0 END), " +
                       "SUM(CASE WHEN c.Opt2 IN (25,27) THEN (CASE WHEN d.EDtype = 1 THEN 1 ELSE -1 END) * " + VatInclSql.EntryVat(VatVoucherSql.LineAmount, "ISNULL(c.AddPCent,0)", "d", true) + " ELSE 0 END) ") :
                    // exact: the line amount is the net and the tax is charged on top
                      ("SUM(CASE WHEN c.Opt2 IN (26,28) THEN (CASE WHEN d.EDtype = 2 THEN 1 ELSE -1 END) * " + VatVoucherSql.LineAmount + " ELSE 0 END), " +
                       "SUM(CASE WHEN c.Opt2 IN (26,28) THEN (CASE WHEN d.EDtype = 2 THEN 1 ELSE -1 END) * " + VatVoucherSql.LineAmount + " * ISNULL(c.AddPCent,0) / 100 ELSE 0 END), " +
                       "SUM(CASE WHEN c.Opt2 IN (25,27) THEN (CASE WHEN d.EDtype = 1 THEN 1 ELSE -1 END) * " + VatVoucherSql.LineAmount + " ELSE 0 END), " +
                       "SUM(CASE WHEN c.Opt2 IN (25,27) THEN (CASE WHEN d.EDtype = 1 THEN 1 ELSE -1 END) * " + VatVoucherSql.LineAmount + " * ISNULL(c.AddPCent,0) / 100 ELSE 0 END) ")) +
                    "FROM " + VatVoucherSql.LinesFor(hasPay) + " d INNER JOIN " + VatVoucherSql.HeadsFor(hasPay) + " e ON e.EID = d.EID AND e.VSrc = d.VSrc " +
                    "INNER JOIN dbo.tblMatClass c ON c.CLAID = d.TaxID " +
                    "WHERE d.Etype IN (1,7,8) AND ISNULL(d.TaxID,0) > 0 AND c.Opt2 IN (25,26,27,28) " +
                    "AND ISNULL(e.IsDelete,0) = 0 AND d.Edate >= @f AND d.Edate < @t " +
                    "GROUP BY d.VSrc, d.EID", cn))
                {
                    q.CommandTimeout = 300;
                    q.Parameters.AddWithValue("@f", from.Date);
                    q.Parameters.AddWithValue("@t", toExclusive.Date);
                    // Voucher rows carry Src "e", so their keys never collide with invoice keys
                    // even when the numbers match.
                    using (var r = q.ExecuteReader())
                        while (r.Read())
                            Add(map, new Doc
                            {
                                Src = "e", Type = I(r, 0), Id = I(r, 1), Num = S(r, 2).Trim(),
                                Date = r.IsDBNull(3) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(3), CultureInfo.InvariantCulture),
                                BranchId = I(r, 4), PropId = I(r, 5),
                                OutNet = R4(M(r, 6)), OutVat = R4(M(r, 7)), InNet = R4(M(r, 8)), InVat = R4(M(r, 9))
                            });
                }
            }
            // Documents whose amounts net to zero are still in the map; Compare filters them out
            // with its zero test.
            return map;
        }

        /// <summary>Whether the server has the column that records the rule a
        /// snapshot was taken under. If the column is not there, the server is
        /// old and the save keeps taking the old shape.</summary>
        private static bool HasPrzCol(SqlConnection cn, SqlTransaction tx)
        {
            // COL_LENGTH gives NULL when the column is absent. The transaction parameter lets
            // HeadCols call this while a transaction is open.
            using (var q = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.tblVatAuditSnap', 'PrzIncl') IS NULL THEN 0 ELSE 1 END", cn, tx))
                return Convert.ToInt32(q.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>
        /// Adds PrzIncl only when missing. Existing rows stay NULL, which HeadCols reads as 0.
        /// </summary>
        private static void EnsurePrzCol(SqlConnection cn)
        {
            // A nullable column: every existing row keeps NULL. Only a renewed
            // taking stamps the rule.
            if (HasPrzCol(cn, null)) return;
            try
            {
                using (var c = new SqlCommand("IF COL_LENGTH('dbo.tblVatAuditSnap', 'PrzIncl') IS NULL " +
                    "ALTER TABLE dbo.tblVatAuditSnap ADD PrzIncl int NULL", cn))
                    c.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                // 2705 is SQL Server's duplicate-column error: another session added the column
                // between the check and the ALTER, so the column is there and this call continues.
                if (ex.Number != 2705) throw;
            }
        }

        /// <summary>
        /// Always yields 17 columns: the real PrzIncl with NULL read as 0 when the column exists,
        /// or a literal 0 when it does not. ReadHead can therefore read ordinal 16 on any server.
        /// </summary>
        private static string HeadCols(SqlConnection cn, SqlTransaction tx)
        {
            return HeadColsBase + ", " + (HasPrzCol(cn, tx) ? "ISNULL(PrzIncl,0)" : "0");
        }


        /// <summary>
        /// Expects the column order of HeadCols. Taken is turned into a minute-precision string,
        /// and the money totals are rounded to two places here, not at storage.
        /// </summary>
        private static SnapInfo ReadHead(SqlDataReader r)
        {
            var s = new SnapInfo
            {
                SnapId = I(r, 0), PFrom = Convert.ToDateTime(r.GetValue(1), CultureInfo.InvariantCulture),
                PToEx = Convert.ToDateTime(r.GetValue(2), CultureInfo.InvariantCulture),
                Taken = Convert.ToDateTime(r.GetValue(3), CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                User = S(r, 4), Via = S(r, 5), Note = S(r, 6),
                Docs = I(r, 7), OutNet = R2(M(r, 8)), OutVat = R2(M(r, 9)), InNet = R2(M(r, 10)), InVat = R2(M(r, 11)),
                FiledOutVat = Mn(r, 12), FiledInVat = Mn(r, 13), FiledOn = Dn(r, 14) == null ? "" : Ymd(Dn(r, 14).Value),
                FiledRef = S(r, 15), PrzIncl = I(r, 16)
            };
            // PToEx is exclusive, so To shows the day before it, which is the last day of the
            // period.
            s.From = Ymd(s.PFrom); s.To = Ymd(s.PToEx.AddDays(-1));
            s.NetVat = R2(s.OutVat - s.InVat);
            // Either filed figure may be missing, and a missing side falls back to the computed
            // one. For example, FiledOutVat 1200 with no FiledInVat, InVat 300 and OutVat 1150
            // gives FiledNetVat 900, NetVat 850 and FiledDiff 50.
            if (s.FiledOutVat.HasValue || s.FiledInVat.HasValue)
            {
                s.FiledNetVat = R2((s.FiledOutVat ?? s.OutVat) - (s.FiledInVat ?? s.InVat));
                s.FiledDiff = R2(s.FiledNetVat.Value - s.NetVat);
            }
            return s;
        }

        /// <summary>
        /// Opens and closes its own connection; the internal overload below reuses a caller's
        /// connection.
        /// </summary>
        public static List<SnapInfo> List(string cs)
        {
            using (var cn = new SqlConnection(cs)) { cn.Open(); return List(cn); }
        }

        internal static List<SnapInfo> List(SqlConnection cn)
        {
            var list = new List<SnapInfo>();
            // When the tables do not exist, an empty list is returned and no schema is created;
            // only Take creates it.
            if (!Exists(cn)) return list;
            using (var q = new SqlCommand("SELECT " + HeadCols(cn, null) + " FROM dbo." + Table + " ORDER BY PFrom", cn))
            using (var r = q.ExecuteReader())
                while (r.Read()) list.Add(ReadHead(r));
            return list;
        }

        public static SnapInfo Get(string cs, int snapId)
        {
            using (var cn = new SqlConnection(cs)) { cn.Open(); return Get(cn, snapId, null); }
        }

        /// <summary>
        /// Returns null both when the head table is missing and when no row has this id.
        /// </summary>
        private static SnapInfo Get(SqlConnection cn, int snapId, SqlTransaction tx)
        {
            if (!TableExists(cn, Table, tx)) return null;
            using (var q = new SqlCommand("SELECT " + HeadCols(cn, tx) + " FROM dbo." + Table + " WHERE SnapId = @id", cn, tx))
            {
                q.Parameters.AddWithValue("@id", snapId);
                using (var r = q.ExecuteReader()) return r.Read() ? ReadHead(r) : null;
            }
        }

        /// <summary>
        /// Filed amounts are rounded to storage scale, and missing values become DBNull so the
        /// nullable columns stay NULL. Filed dates keep only the day.
        /// </summary>
        private static object Db(decimal? v) { return v.HasValue ? (object)R4(v.Value) : DBNull.Value; }
        private static object Db(DateTime? v) { return v.HasValue ? (object)v.Value.Date : DBNull.Value; }
        /// <summary>
        /// Null becomes "", the text is trimmed, then it is cut to max characters. A 70-character
        /// reference keeps its first 60.
        /// </summary>
        private static string Cut(string s, int max)
        {
            s = (s ?? "").Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>Freeze the period. A second taking of the same period needs
        /// <paramref name="replace"/>; an overlap with a different period is
        /// refused, because the two totals would not sit side by side.</summary>
        public static SnapTakeResult Take(string cs, DateTime from, DateTime toExclusive,
            SnapFiled filed, string note, string user, string via, bool replace, bool ar,
            VatIncl incl = default(VatIncl))
        {
            // Both ends are reduced to dates before the check, so equal days or a reversed range
            // throw before any connection is opened.
            from = from.Date; toExclusive = toExclusive.Date;
            if (toExclusive <= from) throw new ArgumentException("period");
            // A null filed set means no filed figures: all four filed columns are written as NULL.
            if (filed == null) filed = new SnapFiled();
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // The tables must exist before the overlap query below can run.
                Ensure(cn);
                // A taking that carries the rule adds the column if missing;
                // a taking under the exact rule does not change the schema.
                if (incl.Any) EnsurePrzCol(cn);
                // PrzIncl is written when this taking carries the inclusive rule (the column was
                // just ensured) or when the server already has it. Only on an old server under the
                // exact rule is the column omitted from the INSERT.
                bool hasPrz = incl.Any || HasPrzCol(cn, null);
                var overlap = new List<SnapInfo>();
                // Half-open overlap test: [PFrom, PToEx) and [f, t) overlap only when PFrom < t
                // and PToEx > f. A period ending exactly where the new one starts is not an
                // overlap.
                using (var q = new SqlCommand("SELECT " + HeadCols(cn, null) + " FROM dbo." + Table + " WHERE PFrom < @t AND PToEx > @f", cn))
                {
                    q.Parameters.AddWithValue("@f", from); q.Parameters.AddWithValue("@t", toExclusive);
                    using (var r = q.ExecuteReader()) while (r.Read()) overlap.Add(ReadHead(r));
                }
                // same is an exact period match. Any other overlapping row makes the taking fail
                // with Code 2, even when replace is set.
                var same = overlap.FirstOrDefault(o => o.PFrom == from && o.PToEx == toExclusive);
                // ReferenceEquals skips the same row. When same is null, the first overlapping row
                // is taken as the conflict.
                var other = overlap.FirstOrDefault(o => !ReferenceEquals(o, same));
                if (other != null)
                    return new SnapTakeResult
                    {
                        Code = 2, Snap = other,
                        Message = L(ar, "الفترة تتداخل مع لقطة محفوظة للفترة ", "The period overlaps a saved snapshot for ") +
                                  other.From + " .. " + other.To +
                                  L(ar, ". اختر الفترة الضريبية نفسها التي قُدّم إقرارها.", ". Choose the same tax period whose return was filed.")
                    };
                // Code 1 returns the existing snapshot so the caller can show when it was taken;
                // replace is the only flag this method checks.
                if (same != null && !replace)
                    return new SnapTakeResult
                    {
                        Code = 1, Snap = same,
                        Message = L(ar, "للفترة نفسها لقطة محفوظة في ", "This period already has a snapshot saved on ") +
                                  same.Taken + L(ar, ". استبدالها للمدير وحده.", ". Only the administrator can replace it.")
                    };

                // Documents are loaded before the transaction begins and sorted by source, type
                // and id, so the rows are written in a stable order.
                var docs = LoadDocs(cn, from, toExclusive, incl).Values
                    .OrderBy(x => x.Src).ThenBy(x => x.Type).ThenBy(x => x.Id).ToList();
                int snapId;
                // Replacing and inserting share one transaction, so a failed insert leaves the
                // previous snapshot in place.
                using (var tx = cn.BeginTransaction())
                {
                    // The old head and its documents are removed first, because the unique period
                    // constraint would reject the new head otherwise. The replacement gets a new
                    // SnapId.
                    if (same != null) DeleteRows(cn, tx, same.SnapId);
                    // SCOPE_IDENTITY returns the id generated by this INSERT, which keys every
                    // document row written below.
                    using (var q = new SqlCommand(
                        "INSERT dbo." + Table + " (PFrom, PToEx, Taken, UserName, Via, Note, Docs, OutNet, OutVat, InNet, InVat, FiledOutVat, FiledInVat, FiledOn, FiledRef" + (hasPrz ? ", PrzIncl" : "") + ") " +
                        "VALUES (@f, @t, GETDATE(), @u, @v, @n, @docs, @on, @ov, @in, @iv, @fo, @fi, @fd, @fr" + (hasPrz ? ", @pz" : "") + "); SELECT CAST(SCOPE_IDENTITY() AS int);", cn, tx))
                    {
                        // Bits is stored as an int so later reads can learn which rule the
                        // snapshot was taken under.
                        if (hasPrz) q.Parameters.AddWithValue("@pz", incl.Bits);
                        q.Parameters.AddWithValue("@f", from); q.Parameters.AddWithValue("@t", toExclusive);
                        q.Parameters.Add("@u", SqlDbType.NVarChar, 100).Value = (object)Cut(user, 100);
                        q.Parameters.Add("@v", SqlDbType.VarChar, 10).Value = (object)Cut(via, 10);
                        // An empty or whitespace note is stored as NULL; ReadHead turns it back
                        // into "".
                        q.Parameters.Add("@n", SqlDbType.NVarChar, MaxNote).Value = Cut(note, MaxNote) == "" ? (object)DBNull.Value : Cut(note, MaxNote);
                        q.Parameters.AddWithValue("@docs", docs.Count);
                        // Head totals are sums of the same four-place document amounts that are
                        // bulk-copied below. The snapStore check in SelfChecks compares the two
                        // and relies on this.
                        q.Parameters.AddWithValue("@on", R4(docs.Sum(x => x.OutNet)));
                        q.Parameters.AddWithValue("@ov", R4(docs.Sum(x => x.OutVat)));
                        q.Parameters.AddWithValue("@in", R4(docs.Sum(x => x.InNet)));
                        q.Parameters.AddWithValue("@iv", R4(docs.Sum(x => x.InVat)));
                        FiledParams(q, filed);
                        try { snapId = Convert.ToInt32(q.ExecuteScalar(), CultureInfo.InvariantCulture); }
                        catch (SqlException ex)
                        {
                            // 2627 and 2601 are unique-constraint and unique-index violations:
                            // another session stored this period between the overlap read and this
                            // insert. Rolling back also undoes any DeleteRows of a replaced
                            // snapshot.
                            if (ex.Number != 2627 && ex.Number != 2601) throw;
                            // Two people taking the same period - the loser says so.
                            tx.Rollback();
                            return new SnapTakeResult
                            {
                                Code = 1,
                                Message = L(ar, "حُفظت لقطة لهذه الفترة للتو من مكان آخر. حدّث القائمة.", "A snapshot for this period was just saved elsewhere. Refresh the list.")
                            };
                        }
                    }
                    // Column names match the document table's columns, and the mappings below pair
                    // them by name. Num is cut to 50 characters to fit its nvarchar(50) column.
                    var dt = new DataTable();
                    dt.Columns.Add("SnapId", typeof(int)); dt.Columns.Add("Src", typeof(string));
                    dt.Columns.Add("DocType", typeof(int)); dt.Columns.Add("DocId", typeof(int));
                    dt.Columns.Add("Num", typeof(string)); dt.Columns.Add("DocDate", typeof(DateTime));
                    dt.Columns.Add("BranchId", typeof(int)); dt.Columns.Add("PropId", typeof(int));
                    dt.Columns.Add("OutNet", typeof(decimal)); dt.Columns.Add("OutVat", typeof(decimal));
                    dt.Columns.Add("InNet", typeof(decimal)); dt.Columns.Add("InVat", typeof(decimal));
                    foreach (var d in docs)
                        dt.Rows.Add(snapId, d.Src, d.Type, d.Id, Cut(d.Num, 50), d.Date.HasValue ? (object)d.Date.Value : DBNull.Value,
                                    d.BranchId, d.PropId, d.OutNet, d.OutVat, d.InNet, d.InVat);
                    // The bulk copy runs inside the same transaction, so the head and its
                    // documents commit together or not at all.
                    using (var bc = new SqlBulkCopy(cn, SqlBulkCopyOptions.Default, tx))
                    {
                        bc.DestinationTableName = "dbo." + DocTable;
                        bc.BulkCopyTimeout = 600;
                        bc.BatchSize = 5000;
                        foreach (DataColumn c in dt.Columns) bc.ColumnMappings.Add(c.ColumnName, c.ColumnName);
                        bc.WriteToServer(dt);
                    }
                    // Committing here makes the head and document rows visible to the reads that
                    // follow.
                    tx.Commit();
                }
                // Reading back through Get gives the stored totals already rounded to two places,
                // the same values the checks compare.
                var info = Get(cn, snapId, null);
                // The snapshot must reconcile with the figure it was kept for.
                var now = VatAuditBooks.BranchTax(cs, from, toExclusive, ar, incl).Total;
                // Both VAT sides of the new snapshot are compared with BranchTax for the same
                // period and rule, within 0.02. A failed check is reported in Checks and does not
                // undo the snapshot.
                var checks = new List<VatSelfCheck>
                {
                    VatSelfChecks.Make("snapOut", L(ar, "ضريبة المخرجات في اللقطة = الضريبة حسب الفرع", "Output VAT in the snapshot = VAT by branch"), now.OutVat, info.OutVat, 0.02m, null),
                    VatSelfChecks.Make("snapIn", L(ar, "ضريبة المدخلات في اللقطة = الضريبة حسب الفرع", "Input VAT in the snapshot = VAT by branch"), now.InVat, info.InVat, 0.02m, null)
                };
                // Code 0 means saved; the caller gets the stored head and the two reconciliation
                // checks.
                return new SnapTakeResult { Code = 0, Snap = info, Checks = checks };
            }
        }

        /// <summary>
        /// Sets precision 19 and scale 4 to match the filed columns. Take and UpdateFiled share
        /// this method, so both write the filed figures the same way.
        /// </summary>
        private static void FiledParams(SqlCommand cmd, SnapFiled filed)
        {
            cmd.Parameters.Add("@fo", SqlDbType.Decimal).Value = Db(filed.OutVat);
            cmd.Parameters["@fo"].Precision = 19; cmd.Parameters["@fo"].Scale = 4;
            cmd.Parameters.Add("@fi", SqlDbType.Decimal).Value = Db(filed.InVat);
            cmd.Parameters["@fi"].Precision = 19; cmd.Parameters["@fi"].Scale = 4;
            cmd.Parameters.Add("@fd", SqlDbType.DateTime).Value = Db(filed.On);
            string fr = Cut(filed.Ref, MaxRef);
            cmd.Parameters.Add("@fr", SqlDbType.NVarChar, MaxRef).Value = fr == "" ? (object)DBNull.Value : fr;
        }

        /// <summary>The accountant also writes down what was actually filed -
        /// often a different number, because a return can be amended. Rewrites
        /// the figures and the note, nothing else.</summary>
        public static bool UpdateFiled(string cs, int snapId, SnapFiled filed, string note)
        {
            // A null filed set clears all four filed columns. The note is rewritten too, and an
            // empty note becomes NULL.
            if (filed == null) filed = new SnapFiled();
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // Returns false without creating tables; it also returns false when no row has the
                // given SnapId.
                if (!Exists(cn)) return false;
                using (var q = new SqlCommand(
                    "UPDATE dbo." + Table + " SET FiledOutVat = @fo, FiledInVat = @fi, FiledOn = @fd, FiledRef = @fr, Note = @n WHERE SnapId = @id", cn))
                {
                    q.Parameters.AddWithValue("@id", snapId);
                    FiledParams(q, filed);
                    q.Parameters.Add("@n", SqlDbType.NVarChar, MaxNote).Value = Cut(note, MaxNote) == "" ? (object)DBNull.Value : Cut(note, MaxNote);
                    return q.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Document rows are deleted before the head, and both statements run in one batch under
        /// the caller's transaction.
        /// </summary>
        private static void DeleteRows(SqlConnection cn, SqlTransaction tx, int snapId)
        {
            using (var q = new SqlCommand(
                "DELETE FROM dbo." + DocTable + " WHERE SnapId = @id; DELETE FROM dbo." + Table + " WHERE SnapId = @id;", cn, tx))
            {
                q.CommandTimeout = 300;
                q.Parameters.AddWithValue("@id", snapId);
                q.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns false for an unknown id. Otherwise both deletes commit atomically through the
        /// transaction.
        /// </summary>
        public static bool Delete(string cs, int snapId)
        {
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // The Get check lets an unknown id return false instead of committing an empty
                // delete.
                if (!Exists(cn) || Get(cn, snapId, null) == null) return false;
                using (var tx = cn.BeginTransaction())
                {
                    DeleteRows(cn, tx, snapId);
                    tx.Commit();
                }
                return true;
            }
        }

        /// <summary>
        /// Rebuilds the saved documents exactly as stored, without re-rounding. The source is
        /// trimmed so the keys match those LoadDocs builds.
        /// </summary>
        private static Dictionary<string, Doc> LoadSnapDocs(SqlConnection cn, int snapId)
        {
            var d = new Dictionary<string, Doc>(StringComparer.Ordinal);
            using (var q = new SqlCommand(
                "SELECT Src, DocType, DocId, ISNULL(Num,''), DocDate, BranchId, PropId, OutNet, OutVat, InNet, InVat " +
                "FROM dbo.tblVatAuditSnapDoc WHERE SnapId = @id", cn))
            {
                q.Parameters.AddWithValue("@id", snapId);
                q.CommandTimeout = 300;
                using (var r = q.ExecuteReader())
                    while (r.Read())
                        Add(d, new Doc
                        {
                            Src = S(r, 0).Trim(), Type = I(r, 1), Id = I(r, 2), Num = S(r, 3),
                            Date = Dn(r, 4), BranchId = I(r, 5), PropId = I(r, 6),
                            OutNet = M(r, 7), OutVat = M(r, 8), InNet = M(r, 9), InVat = M(r, 10)
                        });
            }
            return d;
        }

        /// <summary>Why a document saved in the snapshot no longer shows in
        /// the period.</summary>
        private static Dictionary<string, Gone> WhyGone(SqlConnection cn, SnapInfo s, ICollection<Doc> gone)
        {
            var why = new Dictionary<string, Gone>(StringComparer.Ordinal);
            // An empty input returns an empty map with no query. Compare looks up only keys it
            // finds and treats any missing key as code 4.
            if (gone.Count == 0) return why;

            // Each invoice side is queried only when some gone document belongs to it.
            foreach (bool isOut in new bool[] { true, false })
            {
                string src = isOut ? "s" : "b";
                // Skipping a side whose table is gone leaves those keys without a reason, which
                // Compare reads as code 4.
                if (!gone.Any(x => x.Src == src)) continue;
                string table = isOut ? "tblSaleInvoice" : "tblBayInvoice";
                if (!TableExists(cn, table)) continue;
                bool pend = VatAuditStats.HasColumn(cn, table, "IsPending");
                // Left-joins the saved rows of this side to the live heads and keeps those now
                // missing, deleted, pending or dated outside the period.
                using (var q = new SqlCommand(
                    "SELECT s.DocType, s.DocId, CASE WHEN h.IID IS NULL THEN 0 ELSE 1 END, ISNULL(h.IsDelete,0), " +
                    (pend ? "ISNULL(h.IsPending,0)" : "0") + ", h.IDate, ISNULL(h.PropID,0) " +
                    "FROM dbo.tblVatAuditSnapDoc s LEFT JOIN dbo." + table + " h ON h.IID = s.DocId AND h.IType = s.DocType " +
                    "WHERE s.SnapId = @id AND s.Src = '" + src + "' AND (h.IID IS NULL OR ISNULL(h.IsDelete,0) <> 0" +
                    (pend ? " OR ISNULL(h.IsPending,0) <> 0" : "") + " OR h.IDate < @f OR h.IDate >= @t)", cn))
                {
                    q.Parameters.AddWithValue("@id", s.SnapId);
                    q.Parameters.AddWithValue("@f", s.PFrom); q.Parameters.AddWithValue("@t", s.PToEx);
                    q.CommandTimeout = 300;
                    using (var r = q.ExecuteReader())
                        while (r.Read())
                        {
                            var g = new Gone { Exists = I(r, 2) == 1, PropId = I(r, 6), NewDate = Dn(r, 5) };
                            // Reasons are checked in priority order: missing head 4, deleted 1,
                            // pending 2, otherwise 3 (date moved). A head that is both deleted and
                            // pending reports 1.
                            g.Why = !g.Exists ? 4 : I(r, 3) != 0 ? 1
                                  : I(r, 4) != 0 ? 2 : 3;
                            why[DocKey(src, I(r, 0), I(r, 1))] = g;
                        }
                }
            }

            // Vouchers left the period when their tax-classified lines no longer fall in it; the
            // reason comes from both the head and those lines.
            var enties = gone.Where(x => x.Src == "e").ToList();
            if (enties.Count > 0 && TableExists(cn, "tblEntryDetails") && TableExists(cn, "tblEntry"))
            {
                bool hasPay = TableExists(cn, "tblTakePayment");
                bool hasTax = TableExists(cn, "tblMatClass");
                // The subquery gives the earliest date of any tax-classified line left on the
                // voucher, or NULL when none remain. Heads join tblEntry rows with VSrc 0, plus
                // tblTakePayment rows of Ptype 7 or 8 matched on PID and Ptype.
                string sql =
                    "SELECT s.DocType, s.DocId, CASE WHEN e.EID IS NULL THEN 0 ELSE 1 END, ISNULL(e.IsDelete,0), ISNULL(e.PropID,0), " +
                    (hasTax ? "(SELECT MIN(d.Edate) FROM " + VatVoucherSql.LinesFor(hasPay) + " d INNER JOIN dbo.tblMatClass c ON c.CLAID = d.TaxID " +
                              "WHERE d.EID = s.DocId AND d.VSrc = s.DocType AND ISNULL(d.TaxID,0) > 0 AND c.Opt2 IN (25,26,27,28))" : "NULL") +
                    " FROM dbo.tblVatAuditSnapDoc s LEFT JOIN (" +
                    "SELECT EID, IsDelete, PropID, 0 AS VSrc FROM dbo.tblEntry" +
                    (hasPay ? " UNION ALL SELECT PID, IsDelete, PropID, Ptype FROM dbo.tblTakePayment WHERE Ptype IN (7,8)" : "") +
                    ") e ON e.EID = s.DocId AND e.VSrc = s.DocType WHERE s.SnapId = @id AND s.Src = 'e'";
                // An IN list is bounded; past that the whole snapshot is read
                // and filtered here.
                sql += enties.Count <= 2000
                    ? " AND s.DocId IN (" + string.Join(",", enties.Select(x => x.Id.ToString(CultureInfo.InvariantCulture)).Distinct()) + ")"
                    : "";
                // Needed because the IN list filters only by DocId. A row with another type but
                // the same id, or every saved voucher once the list is dropped, comes back and
                // must be ignored here.
                var drop = new HashSet<string>(enties.Select(x => x.Key), StringComparer.Ordinal);
                using (var q = new SqlCommand(sql, cn))
                {
                    q.CommandTimeout = 300;
                    q.Parameters.AddWithValue("@id", s.SnapId);
                    using (var r = q.ExecuteReader())
                        while (r.Read())
                        {
                            string k = DocKey("e", I(r, 0), I(r, 1));
                            if (!drop.Contains(k)) continue;
                            var g = new Gone { Exists = I(r, 2) == 1, PropId = I(r, 4), NewDate = Dn(r, 5) };
                            // Priority: missing head 4, deleted 1, no tax-classified line left 5,
                            // otherwise 3, with the earliest remaining tax line's date as the new
                            // date.
                            g.Why = !g.Exists ? 4 : I(r, 3) != 0 ? 1 : (!g.NewDate.HasValue ? 5 : 3);
                            why[k] = g;
                        }
                }
            }
            return why;
        }

        /// <summary>The passive side: saved figure against the figure today.</summary>
        public static SnapCompare Compare(string cs, int snapId, bool ar)
        {
            // Returns null when no snapshot has this id.
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                var s = Get(cn, snapId, null);
                if (s == null) return null;
                // Branch names are loaded once and passed to the private Compare for every row.
                var branches = VatAuditBooks.Branches(cn, ar).ToDictionary(b => b.Id, b => b.Name);
                return Compare(cn, s, branches, ar);
            }
        }

        public static List<SnapCompare> CompareAll(string cs, DateTime? beforeExclusive, bool ar)
        {
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // beforeExclusive filters by each snapshot's start date; null keeps all of them.
                var snaps = List(cn).Where(s => !beforeExclusive.HasValue || s.PFrom < beforeExclusive.Value).ToList();
                if (snaps.Count == 0) return new List<SnapCompare>();
                var branches = VatAuditBooks.Branches(cn, ar).ToDictionary(b => b.Id, b => b.Name);
                // All snapshots are compared on the one open connection, one after another.
                return snaps.Select(s => Compare(cn, s, branches, ar)).ToList();
            }
        }

        /// <summary>
        /// Two amounts count as equal when they differ by less than Eps.
        /// </summary>
        private static bool Same(decimal a, decimal b) { return Math.Abs(a - b) < Eps; }

        private static SnapCompare Compare(SqlConnection cn, SnapInfo s, Dictionary<int, string> br, bool ar)
        {
            // The live side is loaded with the snapshot's own period and Incl, so a snapshot taken
            // under the inclusive rule is compared under the same rule.
            var c = new SnapCompare { Snap = s };
            var snapDocs = LoadSnapDocs(cn, s.SnapId);
            var now = LoadDocs(cn, s.PFrom, s.PToEx, s.Incl);
            c.NowDocs = now.Count;
            c.NowOutNet = R2(now.Values.Sum(x => x.OutNet)); c.NowOutVat = R2(now.Values.Sum(x => x.OutVat));
            c.NowInNet = R2(now.Values.Sum(x => x.InNet)); c.NowInVat = R2(now.Values.Sum(x => x.InVat));
            c.NowNetVat = R2(c.NowOutVat - c.NowInVat);
            // Delta is net VAT now minus net VAT as saved. Saved 850 and now 900 give +50.
            c.Delta = R2(c.NowNetVat - s.NetVat);
            // A difference this large should be read, not posted as a correction.
            c.Correctable = Math.Abs(c.Delta) < CorrectionLimit;

            // A saved document is gone when its key no longer appears among the live documents of
            // the same period and rule.
            var gone = snapDocs.Values.Where(x => !now.ContainsKey(x.Key)).ToList();
            var goneWhy = WhyGone(cn, s, gone);
            // A document whose four amounts are all within Eps of zero yields no row, whether it
            // was added or gone.
            Func<Doc, bool> zero = x => Same(x.OutNet, 0) && Same(x.OutVat, 0) && Same(x.InNet, 0) && Same(x.InVat, 0);
            // a is the saved document and b the live one. Identity fields prefer the live copy,
            // the date prefers the saved one, and CanOpen is true only when a live copy exists.
            // The row's Delta is the change in OutVat minus InVat: a saved OutVat of 150 that is
            // 120 now gives -30.
            Func<int, Doc, Doc, SnapChangeRow> row = (kind, a, b) =>
            {
                var d = b ?? a;
                return new SnapChangeRow
                {
                    SnapId = s.SnapId, Kind = kind, Src = d.Src, DocType = d.Type, DocId = d.Id,
                    DocKind = DocKindName(d.Src, d.Type, ar), Num = d.Num,
                    Date = (a ?? b).Date.HasValue ? Ymd((a ?? b).Date.Value) : "",
                    BranchId = d.BranchId, Branch = VatAuditBooks.BranchName(br, d.BranchId, ar), PropId = d.PropId,
                    CanOpen = b != null,
                    BaseBefore = a == null ? 0m : R2(a.Base), BaseAfter = b == null ? 0m : R2(b.Base),
                    OutVatBefore = a == null ? 0m : R2(a.OutVat), OutVatAfter = b == null ? 0m : R2(b.OutVat),
                    InVatBefore = a == null ? 0m : R2(a.InVat), InVatAfter = b == null ? 0m : R2(b.InVat),
                    Delta = R2((b == null ? 0m : b.Net) - (a == null ? 0m : a.Net))
                };
            };

            // A live document missing from the snapshot becomes kind 1. One present in both
            // becomes kind 3 when any of its four amounts moved by Eps or more.
            foreach (var k in now.Values)
            {
                Doc then;
                if (!snapDocs.TryGetValue(k.Key, out then))
                {
                    if (!zero(k)) c.Rows.Add(row(1, null, k));
                    continue;
                }
                if (!Same(then.OutNet, k.OutNet) || !Same(then.OutVat, k.OutVat) || !Same(then.InNet, k.InNet) || !Same(then.InVat, k.InVat))
                    c.Rows.Add(row(3, then, k));
            }
            // Documents saved in the snapshot that are no longer in the period.
            foreach (var g in gone)
            {
                // Gone documents that were zero when saved are skipped, as added ones are.
                if (zero(g)) continue;
                var r = row(2, g, null);
                Gone w;
                // When WhyGone found nothing for the key, the row is marked 4.
                if (goneWhy.TryGetValue(g.Key, out w))
                {
                    // A deleted document (Why 1) is not openable even though its head still
                    // exists. A positive property id from the live head replaces the saved one.
                    r.Why = w.Why; r.CanOpen = w.Exists && w.Why != 1; if (w.PropId > 0) r.PropId = w.PropId;
                    if (w.Why == 3 && w.NewDate.HasValue) r.NewDate = Ymd(w.NewDate.Value);
                }
                else r.Why = 4;
                // The reason text is built after NewDate is set, because code 3 appends the new
                // date.
                r.Reason = WhyName(r.Why, r.NewDate, ar);
                c.Rows.Add(r);
            }

            // Counts and Deltas are indexed by Kind, so each row adds to its own kind's tally.
            foreach (var r in c.Rows) { c.Counts[r.Kind]++; c.Deltas[r.Kind] += r.Delta; }
            // Each kind's total is rounded once here, after summing the already rounded row
            // deltas.
            for (int k = 1; k <= 3; k++) c.Deltas[k] = R2(c.Deltas[k]);
            // Within each kind, biggest money first, then by date.
            c.Rows = c.Rows.OrderBy(x => x.Kind).ThenByDescending(x => Math.Abs(x.Delta)).ThenBy(x => x.Date, StringComparer.Ordinal).ThenBy(x => x.DocId).ToList();
            return c;
        }

        /// <summary>Checks the saved snapshots against their own documents and
        /// against the tax by branch for the same periods today.</summary>
        public static List<VatSelfCheck> SelfChecks(string cs, IList<SnapCompare> list, bool ar)
        {
            var c = new List<VatSelfCheck>();
            // A null or empty list returns no checks, and no connection is opened.
            if (list == null || list.Count == 0) return c;
            decimal snap;
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // Sums the stored document rows of all listed snapshots in one query, independent
                // of the head totals.
                using (var q = new SqlCommand("SELECT ISNULL(SUM(OutVat - InVat), 0) FROM dbo." + DocTable + " WHERE SnapId IN (" +
                    string.Join(",", list.Select(x => x.Snap.SnapId.ToString(CultureInfo.InvariantCulture))) + ")", cn))
                    snap = R2(Convert.ToDecimal(q.ExecuteScalar(), CultureInfo.InvariantCulture));
            }
            // The tolerance grows with the number of snapshots, since each head's NetVat was
            // rounded on its own. For example, 3 snapshots allow 0.04.
            decimal asSaved = list.Sum(x => x.Snap.NetVat);
            c.Add(VatSelfChecks.Make("snapStore", L(ar, "صافي ضريبة اللقطة = مجموع مستنداتها المحفوظة", "Snapshot net VAT = the sum of its saved documents"), snap, asSaved, 0.01m * (list.Count + 1), null));
            decimal nowTax = 0m;
            // BranchTax runs once per snapshot with that snapshot's period and rule, each call
            // opening its own connection from cs.
            foreach (var x in list) nowTax += VatAuditBooks.BranchTax(cs, x.Snap.PFrom, x.Snap.PToEx, ar, x.Snap.Incl).Total.NetVat;
            c.Add(VatSelfChecks.Make("snapNow", L(ar, "صافي الضريبة الآن = الضريبة حسب الفرع للفترة نفسها", "Net VAT now = VAT by branch for the same period"), R2(nowTax), R2(list.Sum(x => x.NowNetVat)), 0.01m * (list.Count + 1), null));
            // The reading order: asSaved, then each change moves it, then the figure now.
            int n = list.Sum(x => x.Rows.Count);
            // Starting from the saved net VAT and adding every change row's delta should reach the
            // net VAT now. The tolerance grows with the rows, since each delta was rounded to two
            // places.
            c.Add(VatSelfChecks.Make("snapBr", L(ar, "اللقطة + آثار التغيّرات = صافي الضريبة الآن", "Snapshot + effects of the changes = net VAT now"),
                R2(list.Sum(x => x.NowNetVat)), R2(asSaved + list.Sum(x => x.Rows.Sum(r => r.Delta))), 0.01m * (n + list.Count + 1), null));
            return c;
        }

        /// <summary>
        /// One document's signed amounts for the period. Invoices fill one side; a voucher may fill
        /// both.
        /// </summary>
        internal sealed class Doc
        {
            public string Src;
            public int Type;
            public int Id;
            public int BranchId;
            public int PropId;
            public string Num;
            public DateTime? Date;
            public decimal OutNet;
            public decimal OutVat;
            public decimal InNet;
            public decimal InVat;

            /// <summary>
            /// The key is computed on every access from Src, Type and Id, so changing any of them
            /// moves the document to another key.
            /// </summary>
            public string Key { get { return DocKey(Src, Type, Id); } }
            /// <summary>
            /// The taxable base shown before and after in change rows: the Out and In nets added
            /// together.
            /// </summary>
            public decimal Base { get { return OutNet + InNet; } }
            /// <summary>
            /// The document's effect on net VAT, output minus input; row deltas are the change in
            /// this value.
            /// </summary>
            public decimal Net { get { return OutVat - InVat; } }
        }

        /// <summary>
        /// Why a saved document left the period: the reason code, the live head's property id, the
        /// new date when one applies, and whether a live record still exists.
        /// </summary>
        private sealed class Gone
        {
            public int Why; public int PropId; public DateTime? NewDate; public bool Exists;
        }
    }
}
