/*
 * Keeps the balance effects of stock-transfer legs (tblMatMoves rows with IType 32 or 33) in step
 * with their tblMatMoves.IsDelete flag, and builds SQL filters that hide legs that are not live.
 * HasFlag checks whether the flag column exists and remembers positive answers per server and
 * database. LiveSql and LiveSqlFor use that check so they never add a condition on a column the
 * database lacks. MarkDeleted and MarkRestored each call BumpBalances before changing the flag,
 * because BumpBalances selects legs by their current flag. Repair finds three kinds of
 * inconsistent legs and fixes all of them inside one transaction, using the same helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Visual.Analytics
{
    /// <summary>
    /// Helper for the transfer legs (tblMatMoves IType 32/33).
    /// Legs carry tblMatMoves.IsDelete: 0 = live, 2 = taken out of the
    /// balances and kept as evidence.
    /// </summary>
    public static class TransferLegs
    {
        /// <summary>True when tblMatMoves.IsDelete exists in this database.
        /// A positive answer is cached per database.</summary>
        public static bool HasFlag(SqlConnection conn, SqlTransaction tx = null)
        {
            // A null or closed connection gives false without running a query, and nothing is
            // cached.
            if (conn == null || conn.State != ConnectionState.Open) return false;
            // The cache key is server and database, so two databases on one server get separate
            // answers.
            var key = conn.DataSource + "|" + conn.Database;
            // Only positive answers are cached, so a database that lacked the column is checked
            // again on every call and is seen once the column is added.
            if (FlagSeen.ContainsKey(key)) return true;
            try
            {
                // COL_LENGTH returns NULL when the table or the column is missing, so the query
                // gives 0 or 1 instead of raising an error.
                using (var cmd = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH('tblMatMoves','IsDelete') IS NULL THEN 0 ELSE 1 END", conn, tx))
                {
                    var v = cmd.ExecuteScalar();
                    var has = v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
                    if (has) FlagSeen[key] = true;
                    return has;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The cache is shared by both HasFlag overloads and holds only true values; key comparison
        /// ignores case.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> FlagSeen =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Same check from a connection string: it opens its own short-lived connection and passes
        /// no transaction.
        /// </summary>
        public static bool HasFlag(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString)) return false;
            string key;
            try
            {
                // A malformed connection string makes the builder throw, which gives false.
                var b = new SqlConnectionStringBuilder(connectionString);
                key = b.DataSource + "|" + b.InitialCatalog;
            }
            catch { return false; }
            if (FlagSeen.ContainsKey(key)) return true;
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // Any failure to open or query is caught below and reported as false.
                    var has = HasFlag(conn, (SqlTransaction)null);
                    if (has) FlagSeen[key] = true;
                    return has;
                }
            }
            catch { return false; }
        }

        /// <summary>Condition that keeps only live transfer legs, to be
        /// appended to a WHERE clause (optionally with a table alias).</summary>
        public static string LiveSql(string alias = null)
        {
            // With alias "m" the result is " AND (m.IType NOT IN (32,33) OR ISNULL(m.IsDelete,0) =
            // 0)".
            var p = string.IsNullOrEmpty(alias) ? "" : alias + ".";
            // The leading space and AND let the text follow an existing WHERE condition. Rows of
            // other ITypes always pass, and transfer legs pass only when IsDelete is NULL or 0.
            return " AND (" + p + "IType NOT IN (32,33) OR ISNULL(" + p + "IsDelete,0) = 0)";
        }

        /// <summary>Same as <see cref="LiveSql(string)"/>, or empty when the
        /// database has no delete flag.</summary>
        public static string LiveSql(SqlConnection conn, string alias = null, SqlTransaction tx = null)
        {
            // When the column is missing the filter is empty, because a reference to IsDelete
            // would make the whole query fail.
            if (!HasFlag(conn, tx)) return "";
            return LiveSql(alias);
        }

        /// <summary>
        /// Connection-string form of the previous overload, for callers that have no open
        /// connection.
        /// </summary>
        public static string LiveSqlFor(string connectionString, string alias = null)
        {
            if (!HasFlag(connectionString)) return "";
            return LiveSql(alias);
        }

        /// <summary>
        /// Values written to tblMatMoves.IsDelete; MarkDeleted writes 2 and MarkRestored writes 0.
        /// </summary>
        public const short Live = 0;
        public const short DeletedLegacy = 1;
        public const short DeletedReversed = 2;

        // tblMats.Opt2 flag 2097152: the item does not affect the store balance.
        // tblMats.IsMat = 11: the row is a service.
        private const long NoStockBit = 2097152L;
        /// <summary>
        /// Together with the Opt2 bit above, this excludes rows whose quantities must not reach
        /// tblMatBalance.
        /// </summary>
        private const int ServiceMat = 11;

        /// <summary>
        /// Adds <paramref name="sign"/> times the leg quantity to the
        /// tblMatBalance of the legs of one transfer whose status matches
        /// <paramref name="legWhere"/> (evaluated with the m alias).
        /// Items flagged "No Stock" and service rows are skipped.
        /// Returns the number of legs applied.
        /// </summary>
        public static int BumpBalances(SqlConnection conn, SqlTransaction tx, int rid,
            string legWhere, int sign, DateTime today)
        {
            // Ids of zero or below are treated as no transfer: nothing is read and 0 is returned.
            if (rid <= 0) return 0;
            // Each tuple holds MID, WID, Quant and IType of one leg.
            var legs = new List<Tuple<int, int, double, int>>();
            // legWhere is pasted into the SQL inside parentheses, so it must refer to the leg
            // table through the alias m.
            using (var cmd = new SqlCommand(
                @"SELECT m.MID, ISNULL(m.WID,0) AS WID, ISNULL(m.Quant,0) AS Quant, m.IType,
                        ISNULL(t.Opt2,0) AS MOpt2, ISNULL(t.IsMat,0) AS IsMat
                    FROM tblMatMoves m
                    INNER JOIN tblMats t ON t.MID = m.MID
                    WHERE m.IID = @rid AND m.IType IN (32,33)"
                + (string.IsNullOrWhiteSpace(legWhere) ? "" : " AND (" + legWhere + ")"), conn, tx))
            {
                cmd.CommandTimeout = 300;
                cmd.Parameters.AddWithValue("@rid", rid);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        // Opt2 is tested as a bit mask, so other bits set in Opt2 do not matter.
                        if ((Convert.ToInt64(rd["MOpt2"]) & NoStockBit) != 0) continue;
                        if (Convert.ToInt32(rd["IsMat"]) == ServiceMat) continue;
                        legs.Add(Tuple.Create(Convert.ToInt32(rd["MID"]), Convert.ToInt32(rd["WID"]), Convert.ToDouble(rd["Quant"]), Convert.ToInt32(rd["IType"])));
                    }
            }
            // All legs are read before any update runs, because a connection without MARS cannot
            // run another command while a reader is open.
            foreach (var leg in legs)
            {
                // IType 32 counts positive, IType 33 negative
                var d = leg.Item3 * (leg.Item4 == 32 ? 1 : -1) * sign;
                // For example, a leg with Quant 5, IType 33 and sign -1 gives d = 5 × -1 × -1 =
                // +5. The first balance row for the item and store is changed. If there is none, a
                // row is inserted with d as its balance and the transfer id in InvId.
                using (var up = new SqlCommand(
                    @"UPDATE TOP (1) tblMatBalance SET [Balance] = ISNULL(Balance,0) + @d
                        WHERE MID = @mid AND WID = @wid;
                      IF @@ROWCOUNT = 0
                        INSERT INTO tblMatBalance (MID, WID, Balance, ExpDate, Ord, LastQuant, LastDate, LastPrice, Lic, InvId)
                        VALUES (@mid, @wid, @d, @kd, 1, @d, @kd, 0, 0, @rid)", conn, tx))
                {
                    up.CommandTimeout = 300;
                    up.Parameters.AddWithValue("@d", d);
                    up.Parameters.AddWithValue("@mid", leg.Item1);
                    up.Parameters.AddWithValue("@wid", leg.Item2);
                    // SmallDateTime with the date part only, so ExpDate and LastDate hold no time
                    // of day.
                    var kd = up.Parameters.Add("@kd", SqlDbType.SmallDateTime);
                    kd.Value = today.Date;
                    up.Parameters.AddWithValue("@rid", rid);
                    up.ExecuteNonQuery();
                }
            }
            // The count excludes skipped no-stock and service rows, so it can be lower than the
            // number of legs.
            return legs.Count;
        }

        /// <summary>Takes the legs of a transfer out of the balances and
        /// flags them as deleted, keeping the rows.</summary>
        public static void MarkDeleted(SqlConnection conn, SqlTransaction tx, int rid, DateTime today)
        {
            if (rid <= 0) return;
            // Only legs not yet at 2 are subtracted, so a second call finds no legs and leaves the
            // balances unchanged.
            BumpBalances(conn, tx, rid, "ISNULL(m.IsDelete,0) <> 2", -1, today);
            // The flag is set after the subtraction; in the other order BumpBalances would select
            // no legs.
            Exec(conn, tx, "UPDATE tblMatMoves SET IsDelete = 2 WHERE IID = @rid AND IType IN (32,33)", rid);
        }

        public static void MarkRestored(SqlConnection conn, SqlTransaction tx, int rid, DateTime today)
        {
            if (rid <= 0) return;
            // Only legs flagged 2 are added back, and this must run before the flag is cleared
            // below.
            BumpBalances(conn, tx, rid, "ISNULL(m.IsDelete,0) = 2", 1, today);
            // The flag is cleared for every leg whose flag is not 0.
            Exec(conn, tx, "UPDATE tblMatMoves SET IsDelete = 0 WHERE IID = @rid AND IType IN (32,33) AND ISNULL(IsDelete,0) <> 0", rid);
        }

        private static void Exec(SqlConnection conn, SqlTransaction tx, string sql, int rid)
        {
            using (var cmd = new SqlCommand(sql, conn, tx))
            {
                cmd.CommandTimeout = 300;
                cmd.Parameters.AddWithValue("@rid", rid);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts for the three problem groups. The Docs fields count transfers and the Legs fields
        /// count leg rows.
        /// </summary>
        public sealed class RepairResult
        {
            public int OrphanDocs;
            public int OrphanLegs;
            public int DeletedDocs;
            public int DeletedLegs;
            public int LiveDocs;
            public int LiveLegs;
            public bool Applied;
            /// <summary>
            /// Total sums leg counts only; Repair uses the document counts to scale progress.
            /// </summary>
            public int Total { get { return OrphanLegs + DeletedLegs + LiveLegs; } }
        }

        /// <summary>
        /// Reports and, when <paramref name="apply"/> is set, repairs for one
        /// database the transfer legs (tblMatMoves IType 32/33) that have no
        /// transfer row, that belong to a deleted transfer but are still in
        /// the balances, or that belong to a live transfer but are hidden.
        /// Documents in a locked month are skipped. A repeated run finds
        /// nothing more to do.
        /// </summary>
        public static RepairResult Repair(string connectionString, bool apply, bool arabic, Action<string> report, Action<int> progress = null)
        {
            // Reporting and progress callbacks are optional; a null callback is skipped.
            Action<string> say = s => { if (report != null) report(s); };
            Action<int> pos = p => { if (progress != null) progress(p); };
            var r = new RepairResult();
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // The repair needs tblMatTransfer, tblMatMoves and the IsDelete column; if any is
                // missing it reports this and returns an all-zero result.
                using (var chk = new SqlCommand(
                    @"SELECT CASE WHEN OBJECT_ID('tblMatTransfer') IS NULL OR OBJECT_ID('tblMatMoves') IS NULL OR COL_LENGTH('tblMatMoves','IsDelete') IS NULL THEN 0 ELSE 1 END", conn))
                    if (!(Convert.ToInt32(chk.ExecuteScalar()) == 1))
                    {
                        say(arabic ? "القاعدة لا تحوي جداول المناقلة أو عمود الحذف، لا شيء للإصلاح" : "No transfer tables or delete flag in this database, nothing to repair");
                        return r;
                    }
                pos(10);
                // documents with a leg in a locked month are left out
                var locked = MonthLock.LockedKeys(conn, null);
                // When locked keys exist, a document is excluded if any of its legs has a VDate
                // that matches them. The same clause is added to all three queries.
                var lockWhere = locked.Count == 0 ? "" :
                    " AND NOT EXISTS (SELECT 1 FROM tblMatMoves lk WHERE lk.IID = m.IID AND lk.IType IN (32,33) AND "
                    + MonthLock.SqlInLocked(locked, "lk.VDate") + ")";
                if (locked.Count > 0) say(MonthLock.SkipNote(locked, arabic));
                // Orphans: legs whose IID has no tblMatTransfer row. Their RNo is always empty.
                var orphan = Docs(conn, null,
                    @"SELECT m.IID, COUNT(*) AS N, '' AS RNo FROM tblMatMoves m
                       WHERE m.IType IN (32,33) AND NOT EXISTS (SELECT 1 FROM tblMatTransfer t WHERE t.RID = m.IID)" + lockWhere + @"
                       GROUP BY m.IID ORDER BY m.IID");
                // The transfer header is flagged 1 but some of its legs are not yet at 2, so those
                // legs still count in the balances.
                var deleted = Docs(conn, null,
                    @"SELECT m.IID, COUNT(*) AS N, MAX(ISNULL(t.RNo,'')) AS RNo FROM tblMatMoves m
                       INNER JOIN tblMatTransfer t ON t.RID = m.IID
                       WHERE m.IType IN (32,33) AND ISNULL(t.IsDelete,0) = 1 AND ISNULL(m.IsDelete,0) <> 2" + lockWhere + @"
                       GROUP BY m.IID ORDER BY m.IID");
                // The transfer header is live but some of its legs have a nonzero flag.
                var restored = Docs(conn, null,
                    @"SELECT m.IID, COUNT(*) AS N, MAX(ISNULL(t.RNo,'')) AS RNo FROM tblMatMoves m
                       INNER JOIN tblMatTransfer t ON t.RID = m.IID
                       WHERE m.IType IN (32,33) AND ISNULL(t.IsDelete,0) = 0 AND ISNULL(m.IsDelete,0) <> 0" + lockWhere + @"
                       GROUP BY m.IID ORDER BY m.IID");
                r.OrphanDocs = orphan.Count;
                r.OrphanLegs = orphan.Sum(x => x.Item2);
                r.DeletedDocs = deleted.Count;
                r.DeletedLegs = deleted.Sum(x => x.Item2);
                r.LiveDocs = restored.Count;
                r.LiveLegs = restored.Sum(x => x.Item2);
                pos(30);
                say((arabic ? "حركات بلا مناقلة (حذف نهائي قديم): " : "Legs without a transfer (old purge): ") + r.OrphanLegs + (arabic ? " حركة في " : " legs in ") + r.OrphanDocs + (arabic ? " مستند" : " documents"));
                say((arabic ? "مناقلات محذوفة وحركاتها ما زالت في الرصيد: " : "Deleted transfers still in the balances: ") + r.DeletedDocs + (arabic ? " مناقلة، " : " transfers, ") + r.DeletedLegs + (arabic ? " حركة" : " legs"));
                say((arabic ? "مناقلات مسترجعة وحركاتها مخفية: " : "Restored transfers with hidden legs: ") + r.LiveDocs + (arabic ? " مناقلة، " : " transfers, ") + r.LiveLegs + (arabic ? " حركة" : " legs"));
                // With nothing found, the result is returned whether or not apply is set.
                if (r.Total == 0)
                {
                    say(arabic ? "لا شيء للإصلاح ✔" : "Nothing to repair ✔");
                    pos(100);
                    return r;
                }
                // Without apply, the run only reports counts and changes nothing.
                if (!apply)
                {
                    pos(100);
                    return r;
                }
                var today = DateTime.Today;
                // Every change for every document runs in one transaction, so a failure leaves the
                // database as it was before the run.
                using (var tx = conn.BeginTransaction("TransferLegRepair"))
                    try
                    {
                        // Total is above zero at this point, because Total > 0 means at least one
                        // group has a document.
                        int done = 0, total = r.OrphanDocs + r.DeletedDocs + r.LiveDocs;
                        foreach (var d in orphan)
                        {
                            // Orphan legs that still count are first taken out of the balances.
                            // Then the legs and their expiry and serial rows are deleted, the last
                            // two only where those tables exist; the serial delete also covers
                            // IType 31.
                            BumpBalances(conn, tx, d.Item1, "ISNULL(m.IsDelete,0) <> 2", -1, today);
                            Exec(conn, tx, "DELETE FROM tblMatMoves WHERE IID = @rid AND IType IN (32,33)", d.Item1);
                            Exec(conn, tx, "IF OBJECT_ID('tblMatMovesExpiry','U') IS NOT NULL DELETE FROM tblMatMovesExpiry WHERE IID = @rid AND IType IN (32,33)", d.Item1);
                            Exec(conn, tx, "IF OBJECT_ID('tblMatMovesSerial','U') IS NOT NULL DELETE FROM tblMatMovesSerial WHERE IID = @rid AND IType IN (31,32,33)", d.Item1);
                            // Maps progress to 30–95. For example, with 4 documents the first
                            // gives 30 + 65 × 1 / 4 = 30 + 16 = 46 in integer arithmetic.
                            pos(30 + 65 * (++done) / total);
                        }
                        foreach (var d in deleted)
                        {
                            MarkDeleted(conn, tx, d.Item1, today);
                            pos(30 + 65 * (++done) / total);
                        }
                        foreach (var d in restored)
                        {
                            MarkRestored(conn, tx, d.Item1, today);
                            pos(30 + 65 * (++done) / total);
                        }
                        tx.Commit();
                        // Applied is set only after the commit succeeds.
                        r.Applied = true;
                    }
                    catch
                    {
                        // A failed rollback is ignored so the original exception is rethrown.
                        try { tx.Rollback(); } catch { }
                        throw;
                    }
                // The per-document messages are capped at 200 for each group, while the closing
                // line gives the full leg total.
                foreach (var d in orphan.Take(200))
                    say((arabic ? "حُذفت حركات المستند " : "Removed legs of document ") + d.Item1 + " ✔");
                foreach (var d in deleted.Take(200))
                    say((arabic ? "أُخرجت من الرصيد المناقلة المحذوفة " : "Took out of the balances deleted transfer ") + Label(d) + " ✔");
                foreach (var d in restored.Take(200))
                    say((arabic ? "أُعيدت حركات المناقلة " : "Restored the legs of transfer ") + Label(d) + " ✔");
                say((arabic ? "تم الإصلاح: " : "Repaired: ") + r.Total + (arabic ? " حركة ✔" : " legs ✔"));
                pos(100);
            }
            return r;
        }

        /// <summary>
        /// Shows RNo trimmed with the id in brackets, such as "15 (240)" for RNo " 15 " and id 240,
        /// or the id alone when RNo is blank.
        /// </summary>
        private static string Label(Tuple<int, int, string> d)
        {
            return string.IsNullOrWhiteSpace(d.Item3) ? d.Item1.ToString() : d.Item3.Trim() + " (" + d.Item1 + ")";
        }

        /// <summary>
        /// Reads IID, N and RNo rows into tuples; a NULL RNo becomes an empty string.
        /// </summary>
        private static List<Tuple<int, int, string>> Docs(SqlConnection conn, SqlTransaction tx, string sql)
        {
            var list = new List<Tuple<int, int, string>>();
            using (var cmd = new SqlCommand(sql, conn, tx))
            {
                // Aggregate scans over the whole move table get a longer timeout than the
                // single-transfer commands.
                cmd.CommandTimeout = 600;
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        list.Add(Tuple.Create(Convert.ToInt32(rd["IID"]), Convert.ToInt32(rd["N"]), rd["RNo"] == DBNull.Value ? "" : Convert.ToString(rd["RNo"])));
            }
            return list;
        }
    }
}
