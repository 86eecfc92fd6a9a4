using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Visual.Analytics
{
    // MonthLock — no posting or editing of any kind dated inside a locked
    // month. The unit is the calendar month: (year, month) LOCKED means every
    // document whose date falls in that year and month is frozen — not
    // savable, not editable, not deletable, not (un)postable. The lock table
    // is empty by default, so until someone locks a month nothing is blocked.
    //
    // The locked set is read once up front (LockedKeys / LockedKeysAsync)
    // and each date is then tested against it with a set lookup.
    public static class MonthLock
    {
        // The tables are created the first time a month is locked or
        // unlocked; reading tolerates their absence.
        public const string Table = "tblLockMonth";
        public const string LogTable = "tblLockMonthLog";

        // Month key = year * 100 + month (2026-09 → 202609).
        const string ReadSql = "IF OBJECT_ID(N'dbo.tblLockMonth', N'U') IS NOT NULL SELECT Yr, Mn FROM dbo.tblLockMonth";

        // ------------------------------------------------------------------ keys
        public static int Key(DateTime d) { return d.Year * 100 + d.Month; }
        public static int Key(int year, int month) { return year * 100 + month; }
        /// <summary>
        /// Only years 1900 to 9998 can count as locked. This keeps default(DateTime), whose year is
        /// 1, and DateTime.MaxValue from ever matching a month key.
        /// </summary>
        static bool Real(DateTime d) { return d.Year >= 1900 && d.Year <= 9998; }

        // --------------------------------------------------------------- probing
        public static async Task<HashSet<int>> LockedKeysAsync(SqlConnection conn, SqlTransaction tx = null)
        {
            // When the lock table does not exist yet, ReadSql selects nothing and the set comes
            // back empty. Pass tx whenever conn has an open transaction, because SqlClient rejects
            // a command on that connection without it.
            var set = new HashSet<int>();
            using (var cmd = new SqlCommand(ReadSql, conn, tx))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                    set.Add(Key(Convert.ToInt32(r[0]), Convert.ToInt32(r[1])));
            return set;
        }

        /// <summary>
        /// Synchronous twin of LockedKeysAsync. Both use the same ReadSql, so synchronous and
        /// asynchronous paths see one locked set.
        /// </summary>
        public static HashSet<int> LockedKeys(SqlConnection conn, SqlTransaction tx = null)
        {
            var set = new HashSet<int>();
            using (var cmd = new SqlCommand(ReadSql, conn, tx))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    set.Add(Key(Convert.ToInt32(r[0]), Convert.ToInt32(r[1])));
            return set;
        }

        // Earliest date first: when several dates are locked, the oldest one
        // is reported.
        public static DateTime? FirstLocked(IEnumerable<DateTime> dates, HashSet<int> locked)
        {
            // A null or empty locked set returns before dates is enumerated.
            if (locked == null || locked.Count == 0 || dates == null) return null;
            // Dates outside the Real range are dropped before sorting. Example: with 202603 and
            // 202609 locked, {2026-09-15, 2026-03-02} reports 2026-03-02.
            foreach (var d in dates.Where(Real).OrderBy(x => x))
                if (locked.Contains(Key(d))) return d;
            return null;
        }

        public static bool IsLocked(HashSet<int> locked, DateTime d)
        {
            // A null set, an empty set or a date outside the Real range all count as unlocked.
            return locked != null && locked.Count > 0 && Real(d) && locked.Contains(Key(d));
        }

        // -------------------------------------------- SQL filters for the amount
        // sources. With no locks SqlNotLocked adds nothing and SqlInLocked
        // matches nothing.
        public static string SqlNotLocked(HashSet<int> locked, string dateExpr)
        {
            // The empty string can be appended to a WHERE clause without any test. The non-empty
            // form starts with " AND", so it needs a condition before it.
            if (locked == null || locked.Count == 0 || string.IsNullOrEmpty(dateExpr)) return "";
            // ISNULL turns a NULL date into 0, which is never a month key, so NULL-dated rows stay
            // in. A NULL on the left of NOT IN is unknown, and those rows would drop out. Keys are
            // sorted, e.g. {202609, 202601} gives "NOT IN (202601,202609)", so the text does not
            // depend on set order.
            return " AND ISNULL(YEAR(" + dateExpr + ") * 100 + MONTH(" + dateExpr + "), 0) NOT IN (" +
                   string.Join(",", locked.OrderBy(k => k).Select(k => k.ToString(CultureInfo.InvariantCulture))) + ")";
        }

        public static string SqlInLocked(HashSet<int> locked, string dateExpr)
        {
            // Unlike SqlNotLocked this is a whole predicate, not an AND clause. With no locks it
            // is "1 = 0", which matches no row and keeps the caller's SQL valid.
            if (locked == null || locked.Count == 0 || string.IsNullOrEmpty(dateExpr)) return "1 = 0";
            // A NULL date becomes 0 and is therefore never counted as locked.
            return "ISNULL(YEAR(" + dateExpr + ") * 100 + MONTH(" + dateExpr + "), 0) IN (" +
                   string.Join(",", locked.OrderBy(k => k).Select(k => k.ToString(CultureInfo.InvariantCulture))) + ")";
        }

        // ---------------------------------------------- human readable messages
        public static string ListText(HashSet<int> locked, bool ar)
        {
            if (locked == null || locked.Count == 0) return "";
            // Key 202609 renders as "09/2026". The keys are sorted, so the oldest month comes
            // first.
            var parts = locked.OrderBy(k => k)
                .Select(k => (k % 100).ToString("00", CultureInfo.InvariantCulture) + "/" +
                             (k / 100).ToString(CultureInfo.InvariantCulture)).ToList();
            // At most 24 months are listed, and an ellipsis marks the rest. Arabic output uses the
            // Arabic comma.
            string s = string.Join(ar ? "، " : ", ", parts.Take(24));
            if (parts.Count > 24) s += ar ? "، …" : ", …";
            return s;
        }

        public static string SkipNote(HashSet<int> locked, bool ar)
        {
            // Returns null rather than "" when nothing is locked, unlike ListText.
            if (locked == null || locked.Count == 0) return null;
            return ar
                ? "قفل السنوات: حركات الأشهر المقفلة (" + ListText(locked, true) + ") لا يُعاد احتسابها وتبقى قيمها كما هي."
                : "Year lock: movements in locked months (" + ListText(locked, false) + ") are not recalculated and keep their stored values.";
        }

        public static string Message(bool ar, DateTime d)
        {
            // Only the month and year of d appear. Invariant culture fixes the digits and the
            // separator, e.g. "09/2026".
            string ym = d.ToString("MM/yyyy", CultureInfo.InvariantCulture);
            return ar
                ? "شهر " + ym + " مقفل: لا يمكن حفظ مستند بتاريخ فيه ولا تعديله ولا حذفه ولا ترحيله ولا فك ترحيله. يلغي المدير العام القفل من الخصائص، تبويب «قفل السنوات»."
                : "Month " + ym + " is locked: documents dated in it cannot be saved, edited, deleted, posted or unposted. The general manager can unlock it in Settings, \"Year lock\" tab.";
        }

        // The message for the first date that is in a locked month, or null.
        // Used by save / delete / post / unpost.
        public static async Task<string> CheckAsync(SqlConnection conn, SqlTransaction tx, bool ar, IEnumerable<DateTime> dates)
        {
            // Dates outside the Real range are dropped first. If none remain, the lock table is
            // not read at all.
            var ds = (dates ?? Enumerable.Empty<DateTime>()).Where(Real).ToList();
            if (ds.Count == 0) return null;
            // The locked set is read through tx, so it reflects lock changes the caller has made
            // in the same transaction.
            DateTime? c = FirstLocked(ds, await LockedKeysAsync(conn, tx).ConfigureAwait(false));
            return c != null ? Message(ar, c.Value) : null;
        }
        public static Task<string> CheckAsync(SqlConnection conn, SqlTransaction tx, bool ar, params DateTime[] dates)
        {
            // The cast selects the IEnumerable overload. Without it, DateTime[] is the better
            // match and the call would resolve back to this overload.
            return CheckAsync(conn, tx, ar, (IEnumerable<DateTime>)dates);
        }

        // Same, with its own connection — for callers that did not already
        // open one.
        public static async Task<string> CheckAsync(string connectionString, bool ar, IEnumerable<DateTime> dates)
        {
            var ds = (dates ?? Enumerable.Empty<DateTime>()).Where(Real).ToList();
            // With no usable date or an empty connection string, no connection is opened and null
            // is returned.
            if (ds.Count == 0 || string.IsNullOrEmpty(connectionString)) return null;
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                return await CheckAsync(conn, null, ar, ds).ConfigureAwait(false);
            }
        }

        // -------------------------------------------------------------- reading
        // Synchronous siblings of CheckAsync for the synchronous save paths.
        public static string Check(SqlConnection conn, SqlTransaction tx, bool ar, IEnumerable<DateTime> dates)
        {
            // Same rules as CheckAsync: dates outside the Real range are ignored, and the oldest
            // locked date decides the message.
            var ds = (dates ?? Enumerable.Empty<DateTime>()).Where(Real).ToList();
            if (ds.Count == 0) return null;
            DateTime? c = FirstLocked(ds, LockedKeys(conn, tx));
            return c != null ? Message(ar, c.Value) : null;
        }
        public static string Check(string connectionString, bool ar, IEnumerable<DateTime> dates)
        {
            var ds = (dates ?? Enumerable.Empty<DateTime>()).Where(Real).ToList();
            if (ds.Count == 0 || string.IsNullOrEmpty(connectionString)) return null;
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                return Check(conn, null, ar, ds);
            }
        }

        // The dates STORED on a document, for the edit paths: the date a
        // caller claims can be patched freely, the date that will actually be
        // written cannot — so an edit must test both, or changing the date
        // would be how a locked document gets edited.
        public static List<DateTime> StoredDates(SqlConnection conn, SqlTransaction tx, string sql, long id)
        {
            // sql must select the document by the @id parameter and return a date in the first
            // column. NULL dates are skipped, so a document without one yields an empty list.
            var list = new List<DateTime>();
            using (var cmd = new SqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) if (!r.IsDBNull(0)) list.Add(Convert.ToDateTime(r[0]));
            }
            return list;
        }

        public static async Task<List<DateTime>> StoredDatesAsync(SqlConnection conn, SqlTransaction tx, string sql, long id)
        {
            var list = new List<DateTime>();
            using (var cmd = new SqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false)) if (!r.IsDBNull(0)) list.Add(Convert.ToDateTime(r[0]));
            }
            return list;
        }

        // -------------------------------------------------------------- writing
        public static async Task EnsureAsync(SqlConnection conn)
        {
            // This DDL runs without a transaction. It must run before a transaction is begun on
            // conn, or SqlClient rejects the command.
            using (var cmd = new SqlCommand(
                "IF OBJECT_ID(N'dbo.tblLockMonth', N'U') IS NULL CREATE TABLE dbo.tblLockMonth (" +
                "Yr int NOT NULL, Mn int NOT NULL, LockedBy int NULL, LockedByName nvarchar(100) NULL, LockedAt datetime NULL, " +
                "CONSTRAINT PK_tblLockMonth PRIMARY KEY (Yr, Mn))", conn))
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

            // At defaults to GETDATE(), but SetAsync always passes @at, so the stored time is the
            // caller's now.
            using (var cmd = new SqlCommand(
                "IF OBJECT_ID(N'dbo.tblLockMonthLog', N'U') IS NULL CREATE TABLE dbo.tblLockMonthLog (" +
                "Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_tblLockMonthLog PRIMARY KEY, " +
                "Yr int NOT NULL, Mn int NOT NULL, IsLock bit NOT NULL, UserId int NULL, UserName nvarchar(100) NULL, " +
                "At datetime NOT NULL CONSTRAINT DF_tblLockMonthLog_At DEFAULT GETDATE(), Via nvarchar(20) NULL)", conn))
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        // Set/clear a batch of months atomically. Locking/unlocking a month
        // already in that state is a no-op and writes no log row. Returns
        // how many changed.
        public static async Task<int> SetAsync(string connectionString, IEnumerable<int> monthKeys, bool lockIt,
            int userId, string userName, string via, DateTime now)
        {
            // Keys with a year below 1900 or a month outside 1–12 are dropped, and duplicates are
            // removed so one month cannot count twice. Example: {202609, 202609, 202613} leaves
            // only 202609.
            var keys = (monthKeys ?? Enumerable.Empty<int>()).Distinct()
                      .Where(k => k / 100 >= 1900 && k % 100 >= 1 && k % 100 <= 12).ToList();
            // With nothing valid to change, returns 0 without opening a connection or creating the
            // tables.
            if (keys.Count == 0) return 0;
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // The tables are created before BeginTransaction because the DDL commands carry no
                // transaction.
                await EnsureAsync(conn).ConfigureAwait(false);
                using (var tx = conn.BeginTransaction())
                {
                    int n = await SetAsync(conn, tx, keys, lockIt, userId, userName, via, now, null).ConfigureAwait(false);
                    // The whole batch commits together. An exception before Commit disposes tx,
                    // which rolls back every change in it.
                    tx.Commit();
                    return n;
                }
            }
        }

        /// <summary>
        /// Runs on the caller's tx and needs the tables to exist already (EnsureAsync). Keys are
        /// filtered again by the same rule. changedKeys, when given, gains each month that actually
        /// flipped and is not cleared first.
        /// </summary>
        public static async Task<int> SetAsync(SqlConnection conn, SqlTransaction tx, IEnumerable<int> monthKeys,
            bool lockIt, int userId, string userName, string via, DateTime now, List<int> changedKeys)
        {
            var keys = (monthKeys ?? Enumerable.Empty<int>()).Distinct()
                      .Where(k => k / 100 >= 1900 && k % 100 >= 1 && k % 100 <= 12).ToList();
            int changed = 0;
            foreach (int k in keys)
            {
                // The existence check holds an update lock, so two concurrent
                // changes of one month cannot both report a transition.
                string sql = lockIt
                    ? "IF NOT EXISTS (SELECT 1 FROM dbo.tblLockMonth WITH (UPDLOCK, HOLDLOCK) WHERE Yr = @y AND Mn = @m) BEGIN " +
                      "INSERT INTO dbo.tblLockMonth (Yr, Mn, LockedBy, LockedByName, LockedAt) VALUES (@y, @m, @u, @un, @at); " +
                      "INSERT INTO dbo.tblLockMonthLog (Yr, Mn, IsLock, UserId, UserName, At, Via) VALUES (@y, @m, 1, @u, @un, @at, @via); " +
                      "SELECT 1; END ELSE SELECT 0;"
                    : "IF EXISTS (SELECT 1 FROM dbo.tblLockMonth WITH (UPDLOCK, HOLDLOCK) WHERE Yr = @y AND Mn = @m) BEGIN " +
                      "DELETE FROM dbo.tblLockMonth WHERE Yr = @y AND Mn = @m; " +
                      "INSERT INTO dbo.tblLockMonthLog (Yr, Mn, IsLock, UserId, UserName, At, Via) VALUES (@y, @m, 0, @u, @un, @at, @via); " +
                      "SELECT 1; END ELSE SELECT 0;";
                using (var cmd = new SqlCommand(sql, conn, tx))
                {
                    cmd.Parameters.AddWithValue("@y", k / 100);
                    cmd.Parameters.AddWithValue("@m", k % 100);
                    cmd.Parameters.AddWithValue("@u", userId);
                    // A null name or via becomes "", because SqlClient does not send a parameter
                    // whose value is null and the statement would fail.
                    cmd.Parameters.AddWithValue("@un", userName ?? "");
                    // now is written as both the lock time and the log time, so the two rows
                    // agree.
                    cmd.Parameters.AddWithValue("@at", now);
                    cmd.Parameters.AddWithValue("@via", via ?? "");
                    // The transition the statement made, not what was meant
                    // to happen — a concurrent change shows up as 0 here.
                    int n = Convert.ToInt32(await cmd.ExecuteScalarAsync().ConfigureAwait(false));
                    changed += n;
                    // Which keys actually transitioned.
                    if (n == 1 && changedKeys != null) changedKeys.Add(k);
                }
            }
            return changed;
        }

        // --------------------------------------------------- calendar snapshot
        // One document count per month across the document tables, one read
        // of the locked set, and the year range — everything the GM calendar
        // needs to render itself.
        public sealed class MonthCell
        {
            public int Year { get; set; }
            public int Month { get; set; }
            public bool Locked { get; set; }
            public string By { get; set; }
            public string At { get; set; }
            public int Docs { get; set; }
        }

        public sealed class Calendar
        {
            public int FromYear { get; set; }
            public int ToYear { get; set; }
            public List<MonthCell> Months { get; set; } = new List<MonthCell>();
            public int LockedCount { get; set; }
        }

        public static async Task<Calendar> CalendarAsync(string connectionString, DateTime today)
        {
            var cal = new Calendar();
            // docs maps a month key to its document count summed over all tables. locked maps a
            // month key to the cell built from its lock row.
            var docs = new Dictionary<int, int>();
            var locked = new Dictionary<int, MonthCell>();

            // One connection for the whole snapshot: the locked-month read and
            // the per-table document counts (each table is independent and a
            // missing one is skipped). The snapshot is read-only, so no
            // transaction is taken.
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // A missing lock table yields no rows, so every month shows as unlocked.
                using (var cmd = new SqlCommand(
                    "IF OBJECT_ID(N'dbo.tblLockMonth', N'U') IS NOT NULL " +
                    "SELECT Yr, Mn, LockedByName, LockedAt FROM dbo.tblLockMonth", conn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // LockedAt becomes "yyyy-MM-dd HH:mm" in invariant culture. A NULL By or
                        // At becomes "".
                        var m = new MonthCell
                        {
                            Year = Convert.ToInt32(r[0]), Month = Convert.ToInt32(r[1]), Locked = true,
                            By = r.IsDBNull(2) ? "" : Convert.ToString(r[2]),
                            At = r.IsDBNull(3) ? "" : Convert.ToDateTime(r[3]).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                        };
                        locked[Key(m.Year, m.Month)] = m;
                    }

                // Documents per month. A table that does not exist is simply
                // skipped.
                string[] countSql =
                {
                    "IF OBJECT_ID(N'dbo.tblSaleInvoice', N'U') IS NOT NULL SELECT YEAR(IDate) * 100 + MONTH(IDate), COUNT(*) FROM dbo.tblSaleInvoice WHERE IsDelete = 0 AND IDate IS NOT NULL GROUP BY YEAR(IDate) * 100 + MONTH(IDate)",
                    "IF OBJECT_ID(N'dbo.tblBayInvoice', N'U') IS NOT NULL SELECT YEAR(IDate) * 100 + MONTH(IDate), COUNT(*) FROM dbo.tblBayInvoice WHERE IsDelete = 0 AND IDate IS NOT NULL GROUP BY YEAR(IDate) * 100 + MONTH(IDate)",
                    "IF OBJECT_ID(N'dbo.tblEntry', N'U') IS NOT NULL SELECT YEAR(Edate) * 100 + MONTH(Edate), COUNT(*) FROM dbo.tblEntry WHERE IsDelete = 0 AND Edate IS NOT NULL GROUP BY YEAR(Edate) * 100 + MONTH(Edate)",
                    "IF OBJECT_ID(N'dbo.tblTakePayment', N'U') IS NOT NULL SELECT YEAR(Pdate) * 100 + MONTH(Pdate), COUNT(*) FROM dbo.tblTakePayment WHERE IsDelete = 0 AND Pdate IS NOT NULL GROUP BY YEAR(Pdate) * 100 + MONTH(Pdate)"
                };
                foreach (var q in countSql)
                    try
                    {
                        // Each table gets 60 seconds. A query that throws SqlException is skipped
                        // and leaves the other tables' counts in place.
                        using (var cmd = new SqlCommand(q, conn) { CommandTimeout = 60 })
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                            {
                                if (r.IsDBNull(0)) continue;
                                int k = Convert.ToInt32(r[0]);
                                // An absent key leaves cur at 0, so counts from several tables add
                                // up per month.
                                int cur; docs.TryGetValue(k, out cur);
                                docs[k] = cur + Convert.ToInt32(r[1]);
                            }
                    }
                    catch (SqlException) { /* table or column not present here */ }
            }

            // Document months before 1990 do not widen the range, but locked months always do, so
            // every lock gets a cell.
            var years = docs.Keys.Where(k => k / 100 >= 1990).Concat(locked.Keys).ToList();
            // Example: a lock in 2019, documents up to 2024 and today in 2026 give FromYear 2019,
            // ToYear 2026 and 8 × 12 = 96 cells.
            int from = years.Count > 0 ? years.Min() / 100 : today.Year;
            // Documents dated in a later year push ToYear past today's year.
            int to = Math.Max(today.Year, years.Count > 0 ? years.Max() / 100 : today.Year);
            // The current year is always shown.
            from = Math.Min(from, today.Year);
            cal.FromYear = from; cal.ToYear = to;

            // Newest year first, then January to December within each year.
            for (int y = to; y >= from; y--)
                for (int m = 1; m <= 12; m++)
                {
                    int k = Key(y, m);
                    MonthCell c;
                    // Locked months reuse the cell read from the lock table. Every other month
                    // gets an unlocked cell with empty By and At.
                    if (!locked.TryGetValue(k, out c)) c = new MonthCell { Year = y, Month = m, By = "", At = "" };
                    int d0; docs.TryGetValue(k, out d0);
                    c.Docs = d0;
                    cal.Months.Add(c);
                }
            // Every locked month lies inside the range, so this equals the number of Locked cells.
            cal.LockedCount = locked.Count;
            return cal;
        }
    }
}
