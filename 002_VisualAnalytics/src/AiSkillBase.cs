/*
 * Builds, per branch, the baseline the adaptive skills compare against, from up to 24 months of
 * stock movements and customer ledger rows ending on the report's end date. GetAsync is the entry
 * point. With store set, it first tries LoadAsync, which only returns rows worked out today for
 * the same end date; otherwise it runs ComputeAsync and then SaveAsync, which replaces the
 * branch's stored rows in one transaction. ComputeAsync fills four dictionaries on a Base: item
 * price, sale rhythm and monthly margin from tblMatMoves, and customer days to pay from
 * tblTeacher. Median, Quantile and Rsd turn each collected list into the stored figures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    /// <summary>
    /// The company's own normal that the adaptive skills measure against, from the last two years
    /// up to the report's end: how many days each customer takes to pay, each item's usual
    /// purchase price, the usual gap between its sale days, and its usual monthly margin against
    /// its latest month. With a store it is kept in tblAiSkillBase per branch and reused the same
    /// day for the same end date (the store's tables are made by AiSkillStore.EnsureAsync).
    /// </summary>
    public static class AiSkillBase
    {
        public const int HistoryMonths = 24;

        /// <summary>
        /// Days to pay for one customer: N is how many debits were wholly settled, and Med and P90
        /// are the median and 90th percentile of their days.
        /// </summary>
        public sealed class PayB { public int N; public double Med, P90; }
        /// <summary>
        /// One item's purchase unit price: N lines with a positive price, their median and their
        /// robust spread.
        /// </summary>
        public sealed class PriceB { public int N; public double Med, Rsd; }
        /// <summary>
        /// Gaps in days between one item's distinct type 22 days; N counts the days, so it is one
        /// more than the number of gaps.
        /// </summary>
        public sealed class RhythmB { public int N; public double MedGap, MaxGap; }
        /// <summary>
        /// One item's monthly margin in percent; the baseline is every month with sales except the
        /// latest, which is held apart in the Recent fields.
        /// </summary>
        public sealed class MarginB
        {
            /// <summary>
            /// Med is the median of the monthly margins, while Mean is the profit sum over the
            /// sales sum of the same months, so big months weigh more; e.g. months of 1000/100 and
            /// 100/50 give Med 30 but Mean about 13.6.
            /// </summary>
            public int N; public double Med, Mean, Rsd;
            public DateTime RecentMonth; public double RecentMargin, RecentSales, RecentProfit;
        }

        /// <summary>
        /// The result of one GetAsync call; Pay is keyed by customer AID and the other three
        /// dictionaries by item MID.
        /// </summary>
        public sealed class Base
        {
            public Dictionary<int, PayB> Pay = new Dictionary<int, PayB>();
            public Dictionary<int, PriceB> Price = new Dictionary<int, PriceB>();
            public Dictionary<int, RhythmB> Rhythm = new Dictionary<int, RhythmB>();
            public Dictionary<int, MarginB> Margin = new Dictionary<int, MarginB>();
            /// <summary>
            /// AsOf is the end date without its time; CalcDate is when the figures were computed,
            /// which LoadAsync compares with today.
            /// </summary>
            public DateTime AsOf, CalcDate;
            /// <summary>
            /// The earliest movement day read, or null when the window held no movement rows.
            /// </summary>
            public DateTime? DataFrom;
            public int Months;
            /// <summary>
            /// Fresh is set only on a base read back from the store, and Saved only when this call
            /// wrote it.
            /// </summary>
            public bool Fresh, Saved;
            public long Millis;
            /// <summary>
            /// Holds the SQL error message when saving failed; the computed figures are still
            /// returned.
            /// </summary>
            public string Error;

            /// <summary>
            /// Flattens the base for display, with invariant-culture dates, an empty DataFrom when
            /// there is none, and counts in place of the dictionaries.
            /// </summary>
            public AiSkBaseInfo Info()
            {
                return new AiSkBaseInfo
                {
                    AsOf = AsOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    DataFrom = DataFrom.HasValue ? DataFrom.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "",
                    CalcDate = CalcDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    Fresh = Fresh, Saved = Saved, Months = Months, PriceItems = Price.Count, MarginItems = Margin.Count,
                    RhythmItems = Rhythm.Count, Customers = Pay.Count, Millis = Millis, Error = Error
                };
            }
        }

        /// <summary>The middle value (the mean of the two middle ones for an even count); 0 for none.</summary>
        public static double Median(List<double> values)
        {
            if (values == null || values.Count == 0) return 0;
            // Sorting a copy leaves the caller's list as it was; e.g. {3,1,2,5} sorts to {1,2,3,5}
            // and gives (2+3)/2 = 2.5.
            var s = values.OrderBy(v => v).ToList();
            int m = s.Count / 2;
            return s.Count % 2 == 1 ? s[m] : (s[m - 1] + s[m]) / 2;
        }

        /// <summary>The q-th quantile by linear interpolation between the sorted values.</summary>
        private static double Quantile(List<double> values, double q)
        {
            // The list must hold at least one value, since s[lo] is read; ComputeAsync only passes
            // lists that do.
            var s = values.OrderBy(v => v).ToList();
            // E.g. ten values with q = 0.9 give pos 8.1, so the result is s[8] plus a tenth of the
            // step to s[9]; a single value gives pos 0 and is returned as is.
            double pos = (s.Count - 1) * q;
            int lo = (int)Math.Floor(pos), hi = (int)Math.Ceiling(pos);
            return s[lo] + (s[hi] - s[lo]) * (pos - lo);
        }

        /// <summary>A robust spread: 1.4826 times the median absolute deviation, so one odd value does not widen it.</summary>
        private static double Rsd(List<double> values)
        {
            // The factor scales the median absolute deviation to the standard deviation of
            // normally spread data. E.g. {10,10,11,30}: median 10.5, deviations
            // {0.5,0.5,0.5,19.5}, their median 0.5, so Rsd is about 0.74.
            double med = Median(values);
            return 1.4826 * Median(values.Select(v => Math.Abs(v - med)).ToList());
        }

        /// <summary>
        /// Loads or computes the base for one branch and end date; a branch of 0 or less gets no
        /// branch filter, and store turns on both reading and writing tblAiSkillBase.
        /// </summary>
        public static async Task<Base> GetAsync(string connStr, int branch, DateTime to, bool store)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Dropping the time lets calls made at different hours of one day match the same
            // stored AsOf.
            to = to.Date;
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                Base b = null;
                // A stored base is used only when LoadAsync finds rows; null means compute.
                if (store) b = await LoadAsync(conn, branch, to).ConfigureAwait(false);
                if (b == null)
                {
                    b = await ComputeAsync(conn, branch, to).ConfigureAwait(false);
                    if (store)
                        try { await SaveAsync(conn, branch, b).ConfigureAwait(false); b.Saved = true; }
                        catch (SqlException e) { b.Error = e.Message; }
                }
                // Millis covers the whole call, including the load or the compute and save.
                b.Millis = sw.ElapsedMilliseconds;
                return b;
            }
        }

        /// <summary>
        /// COL_LENGTH gives NULL, read as DBNull, when the table or column is missing; this lets
        /// the queries add optional filters and fields only where the schema has them.
        /// </summary>
        private static async Task<bool> HasColumnAsync(SqlConnection conn, string table, string col)
        {
            using (var cmd = new SqlCommand("SELECT COL_LENGTH(@t, @c)", conn))
            {
                cmd.Parameters.AddWithValue("@t", "dbo." + table);
                cmd.Parameters.AddWithValue("@c", col);
                return !(await cmd.ExecuteScalarAsync().ConfigureAwait(false) is DBNull);
            }
        }

        private static async Task<Base> ComputeAsync(SqlConnection conn, int branch, DateTime to)
        {
            var b = new Base { AsOf = to, CalcDate = DateTime.Now };
            // to1 is the day after the end, so the strict < keeps the whole end day, including
            // times after midnight.
            DateTime from = to.AddMonths(-HistoryMonths), to1 = to.AddDays(1);
            // The shared FROM/WHERE leaves out soft-deleted rows when IsDelete exists, and it
            // filters by branch only for a positive branch when BranchID exists.
            string where = " FROM dbo.tblMatMoves m WHERE m.VDate >= @f AND m.VDate < @t1"
                + (await HasColumnAsync(conn, "tblMatMoves", "IsDelete").ConfigureAwait(false) ? " AND ISNULL(m.IsDelete,0) = 0" : "")
                + (branch > 0 && await HasColumnAsync(conn, "tblMatMoves", "BranchID").ConfigureAwait(false) ? " AND m.BranchID = @b" : "");
            // Without RowProfit, every line's profit reads as 0 and no margins are built.
            bool profit = await HasColumnAsync(conn, "tblMatMoves", "RowProfit").ConfigureAwait(false);
            // The net unit price after both discount percentages, as the invoice lines carry it. A
            // purchase is priced as the last purchase price it is compared with: LPrice, without
            // ignored lines, where those columns exist.
            bool lprice = await HasColumnAsync(conn, "tblMatMoves", "LPrice").ConfigureAwait(false);
            bool ignore = await HasColumnAsync(conn, "tblMatMoves", "IIgnore").ConfigureAwait(false);
            // E.g. Price 200 with Dis 10 and Dis2 5 gives 200 * (1 - 15/100.0) = 170; the 100.0
            // keeps the division out of integer arithmetic.
            string unit = "ISNULL(" + (lprice ? "CASE WHEN m.IType = 20 THEN m.LPrice ELSE m.Price END" : "m.Price") + ",0) * (1 - (ISNULL(m.Dis,0) + ISNULL(m.Dis2,0)) / 100.0)";
            // Every command gets the same three parameters, whether or not its SQL uses @b, and a
            // 300-second timeout for the long scans.
            Func<string, SqlCommand> cmd = sql =>
            {
                var c = new SqlCommand(sql, conn) { CommandTimeout = 300 };
                c.Parameters.Add("@f", SqlDbType.DateTime).Value = from;
                c.Parameters.Add("@t1", SqlDbType.DateTime).Value = to1;
                c.Parameters.Add("@b", SqlDbType.Int).Value = branch;
                return c;
            };

            // Per-item collectors: purchase prices, type 22 days, and per-month running sums of
            // value and profit.
            var prices = new Dictionary<int, List<double>>();
            var days = new Dictionary<int, List<DateTime>>();
            var months = new Dictionary<int, SortedDictionary<DateTime, double[]>>();
            // Rows arrive in date order, so the first row read gives DataFrom; the day expression
            // strips the time so that equal days compare equal.
            using (var c = cmd("SELECT m.MID, m.IType, DATEADD(day, DATEDIFF(day, 0, m.VDate), 0) AS D, " + unit + " AS P, ISNULL(m.Quant,0) AS Q, "
                + (profit ? "ISNULL(m.RowProfit,0)" : "0") + " AS Pr" + where + " AND m.IType IN (20,22,23)"
                + (ignore ? " AND (m.IType <> 20 OR ISNULL(m.IIgnore,0) = 0)" : "") + " ORDER BY m.VDate"))
            using (var r = await c.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    int mid = Convert.ToInt32(r["MID"], CultureInfo.InvariantCulture), tp = Convert.ToInt32(r["IType"], CultureInfo.InvariantCulture);
                    var d = (DateTime)r["D"];
                    double p = Convert.ToDouble(r["P"], CultureInfo.InvariantCulture), q = Convert.ToDouble(r["Q"], CultureInfo.InvariantCulture);
                    if (!b.DataFrom.HasValue) b.DataFrom = d;
                    // Type 20 rows feed only the price list, and prices at or below 0.0001 are
                    // skipped.
                    if (tp == 20) { if (p > 0.0001) Add(prices, mid, p); continue; }
                    // Type 22 days feed Rhythm, and both types 22 and 23 go on to the monthly
                    // sums.
                    if (tp == 22) Add(days, mid, d);
                    SortedDictionary<DateTime, double[]> mo;
                    if (!months.TryGetValue(mid, out mo)) months[mid] = mo = new SortedDictionary<DateTime, double[]>();
                    // Months are keyed by their first day, and the SortedDictionary keeps them in
                    // date order for the pick of the last month below.
                    var key = new DateTime(d.Year, d.Month, 1);
                    double[] v;
                    if (!mo.TryGetValue(key, out v)) mo[key] = v = new double[2];
                    // A return takes its value and profit back.
                    double sign = tp == 23 ? -1 : 1;
                    // v[0] is the month's net sales value and v[1] its net profit.
                    v[0] += sign * p * q; v[1] += sign * Convert.ToDouble(r["Pr"], CultureInfo.InvariantCulture);
                }
            foreach (var kv in prices)
                b.Price[kv.Key] = new PriceB { N = kv.Value.Count, Med = Median(kv.Value), Rsd = Rsd(kv.Value) };
            foreach (var kv in days)
            {
                // Several sales on one day count as one day, and fewer than two days give no
                // Rhythm entry. E.g. days 1, 4 and 10 give gaps 3 and 6, MedGap 4.5, MaxGap 6 and
                // N 3.
                var ds = kv.Value.Distinct().OrderBy(x => x).ToList();
                if (ds.Count < 2) continue;
                var gaps = ds.Skip(1).Select((x, i) => (x - ds[i]).TotalDays).ToList();
                b.Rhythm[kv.Key] = new RhythmB { N = ds.Count, MedGap = Median(gaps), MaxGap = gaps.Max() };
            }
            if (profit)
                foreach (var kv in months)
                {
                    // Only months with a net value above 0.005 count, so a month cancelled out by
                    // returns drops out; at least two are needed, the latest for the Recent fields
                    // and the rest as the baseline.
                    var sold = kv.Value.Where(x => x.Value[0] > 0.005).ToList();
                    if (sold.Count < 2) continue;
                    var last = sold[sold.Count - 1];
                    var before = sold.Take(sold.Count - 1).ToList();
                    // E.g. a month with sales 1000 and profit 150 gives a margin of 15.
                    var margins = before.Select(x => x.Value[1] / x.Value[0] * 100).ToList();
                    b.Margin[kv.Key] = new MarginB
                    {
                        N = before.Count, Med = Median(margins), Rsd = Rsd(margins),
                        Mean = before.Sum(x => x.Value[1]) / before.Sum(x => x.Value[0]) * 100,
                        RecentMonth = last.Key, RecentSales = last.Value[0], RecentProfit = last.Value[1],
                        RecentMargin = last.Value[1] / last.Value[0] * 100
                    };
                }

            // Days to pay: each customer's debits are settled by its credits oldest first, and a
            // debit counts once it is wholly paid.
            var pays = new Dictionary<int, List<double>>();
            using (var c = cmd("SELECT t.AID, t.TDate, ISNULL(t.Ttype,0) AS Tt, ISNULL(t.LTotal,0) AS V FROM dbo.tblTeacher t "
                + "WHERE t.TDate >= @f AND t.TDate < @t1 AND t.AID IN (SELECT c.AID FROM dbo.tblCustSupp c WHERE c.MType = 1"
                + (branch > 0 ? " AND (ISNULL(c.BranchId,0) = 0 OR c.BranchId = @b)" : "") + ") ORDER BY t.AID, t.TDate"))
            using (var r = await c.ExecuteReaderAsync().ConfigureAwait(false))
            {
                // aid starts at int.MinValue so the first row resets the state; the query's
                // ordering by AID and then TDate is what makes the per-customer reset and the
                // oldest-first settling work.
                int aid = int.MinValue; var open = new Queue<double[]>(); double credit = 0;
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    int a = Convert.ToInt32(r["AID"], CultureInfo.InvariantCulture);
                    if (a != aid) { aid = a; open.Clear(); credit = 0; }
                    double day = ((DateTime)r["TDate"]).ToOADate(), v = Convert.ToDouble(r["V"], CultureInfo.InvariantCulture);
                    int tt = Convert.ToInt32(r["Tt"], CultureInfo.InvariantCulture);
                    // Type 1 rows above 0.005 open a debit holding its day and amount, and type 2
                    // rows add to the running credit; other types change nothing.
                    if (tt == 1 && v > 0.005) open.Enqueue(new[] { day, v });
                    else if (tt == 2) credit += v;
                    // The 0.005 tolerance lets rounding differences settle a debit. E.g. debits of
                    // 100 on day 0 and 50 on day 10 meet a credit of 120 on day 20, which settles
                    // the first after 20 days and leaves 20; a credit of 30 on day 35 makes 50 and
                    // settles the second after 25 days.
                    while (open.Count > 0 && credit >= open.Peek()[1] - 0.005)
                    {
                        var debt = open.Dequeue();
                        credit -= debt[1];
                        // Days are counted up to the row that completed the payment, with part
                        // days dropped; a credit held from earlier settles a new debit on that
                        // debit's own row, giving 0 days.
                        Add(pays, a, Math.Max(0, Math.Floor(day - debt[0])));
                    }
                }
            }
            foreach (var kv in pays)
                b.Pay[kv.Key] = new PayB { N = kv.Value.Count, Med = Median(kv.Value), P90 = Quantile(kv.Value, 0.9) };
            // Counts calendar months inclusively; e.g. DataFrom in March and an end date in
            // February of the next year give 1 * 12 + 2 - 3 + 1 = 12.
            b.Months = b.DataFrom.HasValue ? (to.Year - b.DataFrom.Value.Year) * 12 + to.Month - b.DataFrom.Value.Month + 1 : 0;
            return b;
        }

        /// <summary>
        /// Appends to the key's list, creating the list on first use.
        /// </summary>
        private static void Add<T>(Dictionary<int, List<T>> d, int key, T v)
        {
            List<T> l;
            if (!d.TryGetValue(key, out l)) d[key] = l = new List<T>();
            l.Add(v);
        }

        /// <summary>The stored normal of this branch when it was worked out today for the same end date, else null.</summary>
        private static async Task<Base> LoadAsync(SqlConnection conn, int branch, DateTime to)
        {
            // Fresh is set up front because anything this method returns came from the store.
            var b = new Base { AsOf = to, Fresh = true };
            bool any = false;
            // The IF guard returns no result set when the table is missing, so nothing is read and
            // the method returns null; CalcDate >= today accepts only rows computed since
            // midnight.
            using (var c = new SqlCommand("IF OBJECT_ID('dbo.tblAiSkillBase','U') IS NOT NULL SELECT Kind, RefId, N, Mean, Med, Rsd, P90, V1, V2, V3, LastD, CalcDate "
                + "FROM dbo.tblAiSkillBase WHERE Branch = @b AND AsOf = @a AND CalcDate >= @today", conn))
            {
                c.Parameters.AddWithValue("@b", branch);
                c.Parameters.Add("@a", SqlDbType.DateTime).Value = to;
                c.Parameters.Add("@today", SqlDbType.DateTime).Value = DateTime.Today;
                using (var r = await c.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        any = true;
                        Func<string, double> f = n => r[n] is DBNull ? 0 : Convert.ToDouble(r[n], CultureInfo.InvariantCulture);
                        int id = Convert.ToInt32(r["RefId"], CultureInfo.InvariantCulture), n0 = Convert.ToInt32(r["N"], CultureInfo.InvariantCulture);
                        // Every row of one save carries the same CalcDate, so the value from the
                        // last row read stands for all of them.
                        b.CalcDate = (DateTime)r["CalcDate"];
                        // Kind is trimmed so that padding from a fixed-width column does not break
                        // the match; unknown kinds are ignored.
                        switch (((string)r["Kind"]).Trim())
                        {
                            case "pay": b.Pay[id] = new PayB { N = n0, Med = f("Med"), P90 = f("P90") }; break;
                            case "prc": b.Price[id] = new PriceB { N = n0, Med = f("Med"), Rsd = f("Rsd") }; break;
                            // SaveAsync keeps MedGap in Med and MaxGap in V1.
                            case "rhy": b.Rhythm[id] = new RhythmB { N = n0, MedGap = f("Med"), MaxGap = f("V1") }; break;
                            case "mrg":
                                b.Margin[id] = new MarginB { N = n0, Med = f("Med"), Mean = f("Mean"), Rsd = f("Rsd"), RecentMonth = (DateTime)r["LastD"],
                                    RecentMargin = f("V1"), RecentSales = f("V2"), RecentProfit = f("V3") };
                                break;
                            // The info row, which SaveAsync always writes, carries Months in N and
                            // DataFrom in LastD, so a stored base with no items still loads.
                            case "info": b.Months = n0; b.DataFrom = r["LastD"] is DBNull ? (DateTime?)null : (DateTime)r["LastD"]; break;
                        }
                    }
            }
            // Any row at all sets any, so the info row alone is enough for a non-null result.
            return any ? b : null;
        }

        private static async Task SaveAsync(SqlConnection conn, int branch, Base b)
        {
            // The column names and types mirror tblAiSkillBase, and the bulk copy maps them by
            // name.
            var t = new DataTable();
            foreach (var col in new[] { "Branch", "Kind", "RefId", "N", "Mean", "Med", "Rsd", "P90", "V1", "V2", "V3", "LastD", "AsOf", "CalcDate" })
                t.Columns.Add(col, col == "Kind" ? typeof(string) : col == "LastD" || col == "AsOf" || col == "CalcDate" ? typeof(DateTime)
                    : col == "Branch" || col == "RefId" || col == "N" ? typeof(int) : typeof(double));
            // Adds one row with nulls turned into DBNull; branch, AsOf and CalcDate are the same
            // on every row.
            Action<string, int, int, double?, double?, double?, double?, double?, double?, double?, DateTime?> row = (k, id, n, mean, med, rsd, p90, v1, v2, v3, d) =>
                t.Rows.Add(branch, k, id, n, (object)mean ?? DBNull.Value, (object)med ?? DBNull.Value, (object)rsd ?? DBNull.Value, (object)p90 ?? DBNull.Value,
                    (object)v1 ?? DBNull.Value, (object)v2 ?? DBNull.Value, (object)v3 ?? DBNull.Value, (object)d ?? DBNull.Value, b.AsOf, b.CalcDate);
            row("info", 0, b.Months, null, null, null, null, null, null, null, b.DataFrom);
            foreach (var kv in b.Pay) row("pay", kv.Key, kv.Value.N, null, kv.Value.Med, null, kv.Value.P90, null, null, null, null);
            foreach (var kv in b.Price) row("prc", kv.Key, kv.Value.N, null, kv.Value.Med, kv.Value.Rsd, null, null, null, null, null);
            foreach (var kv in b.Rhythm) row("rhy", kv.Key, kv.Value.N, null, kv.Value.MedGap, null, null, kv.Value.MaxGap, null, null, null);
            foreach (var kv in b.Margin)
            {
                var m = kv.Value;
                row("mrg", kv.Key, m.N, m.Mean, m.Med, m.Rsd, null, m.RecentMargin, m.RecentSales, m.RecentProfit, m.RecentMonth);
            }
            using (var tx = conn.BeginTransaction())
            {
                // Deleting all of the branch's rows, for any end date, leaves only this base
                // stored for the branch.
                using (var c = new SqlCommand("DELETE FROM dbo.tblAiSkillBase WHERE Branch = @b", conn, tx))
                {
                    c.Parameters.AddWithValue("@b", branch);
                    await c.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                using (var bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, tx) { DestinationTableName = "dbo.tblAiSkillBase", BulkCopyTimeout = 300 })
                {
                    foreach (DataColumn col in t.Columns) bulk.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                    // If the bulk copy throws, the transaction is disposed without Commit and the
                    // delete rolls back, so the old rows stay.
                    await bulk.WriteToServerAsync(t).ConfigureAwait(false);
                }
                tx.Commit();
            }
        }
    }
}
