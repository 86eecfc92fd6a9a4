/*
 * Builds the expenses analysis result. It resolves a date range and derives a prior window and a
 * year-ago window from it, then uses one SQL connection to classify accounts into expense
 * categories and into sales or sales-return accounts. It then gathers period movements, a 24-month
 * monthly series, the latest entries, payees, names and budgets, and passes them to ExpBuild,
 * ExpBreakEven and ExpVerdict. A session temp table #ExpA (K = 1 expense, 2 sales, 3 sales return)
 * carries the account set into several queries, so those queries must run after it is filled and
 * before it is dropped. ExpBudgetsAsync loads month-by-month budgets per account and year, and
 * ExpBudgetIn prorates them by day count over any range.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    public static partial class FinAnalysisData
    {
        // Expenses analysis: monthly trends, per-account detail, largest entries and payees.
        internal static async Task<ExpAnaResult> ExpenseAsync(ExpAnaRequest req, bool ar, bool showProfit, string connStr)
        {
            // A null request is replaced by a default one, so every later read of req is on a real
            // object.
            req = req ?? new ExpAnaRequest();
            var result = new ExpAnaResult { WithDirect = req.WithDirect };
            DateTime today = DateTime.Today;
            DateTime to;
            // When AiDate.ReqDate rejects or lacks the requested end date, the period ends today.
            if (!AiDate.ReqDate(req.To, ar, false, out to)) to = today;
            DateTime from;
            // A missing start date falls back to 1 January of the end date's year, so a To in May
            // gives a year-to-date range.
            if (!AiDate.ReqDate(req.From, ar, true, out from)) from = new DateTime(to.Year, 1, 1);
            AiDate.CheckOrder(from, to, ar);
            // Time parts are dropped so the day count and the exclusive upper bounds used below
            // cover whole days.
            from = from.Date; to = to.Date;
            // The count is inclusive: From equal to To gives 1 day.
            int days = (to - from).Days + 1;
            // The prior window has the same length and ends the day before From; for a 31-day
            // period PrevTo is From minus 1 day and PrevFrom is From minus 31 days.
            var cx = new AnaCtx
            {
                Ar = ar, Branch = req.Branch,
                From = from, To = to,
                PrevTo = from.AddDays(-1), PrevFrom = from.AddDays(-days),
                Open = from.AddDays(-1), Epoch = new DateTime(1900, 1, 1)
            };
            // The year-ago window shifts both ends by one year; AddYears turns 29 February into 28
            // February.
            DateTime yoyFrom = from.AddYears(-1), yoyTo = to.AddYears(-1);
            result.From = Iso(from); result.To = Iso(to);
            result.PrevFrom = Iso(cx.PrevFrom); result.PrevTo = Iso(cx.PrevTo);
            result.YoyFrom = Iso(yoyFrom); result.YoyTo = Iso(yoyTo);
            result.Days = days;

            using (var conn = new SqlConnection(Need(connStr)))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // Classify runs only after accounts, sections and sides have been loaded onto cx,
                // because it works from that shared context.
                var accs = await LoadAccountsAsync(conn).ConfigureAwait(false);
                cx.Accs = accs.Item1; cx.Kids = accs.Item2;
                cx.SecOf = await SectionOfFinalAsync(conn).ConfigureAwait(false);
                await LoadSidesAsync(conn, cx).ConfigureAwait(false);
                Classify(cx);

                HashSet<int> mapOpex = null;
                // MapSetsAsync writes into cx.CashAids and cx.OpexAids, so the automatic sets are
                // saved and emptied first. The mapped opex set is kept apart as mapOpex and
                // cx.OpexAids goes back to the automatic set. The mapped cash set is kept unless
                // it came back empty.
                if (await HasTableAsync(conn, "tblFinItem") && await HasTableAsync(conn, "tblFinMap"))
                {
                    var autoCash = cx.CashAids;
                    var autoOpex = cx.OpexAids;
                    cx.CashAids = new HashSet<int>(); cx.OpexAids = new HashSet<int>();
                    await MapSetsAsync(conn, cx).ConfigureAwait(false);
                    if (cx.OpexAids.Count > 0) mapOpex = new HashSet<int>(cx.OpexAids);
                    if (cx.CashAids.Count == 0) cx.CashAids = autoCash;
                    cx.OpexAids = autoOpex;
                }
                result.SourceText = mapOpex != null
                    ? cx.L("المصروفات من تصنيف دليل الحسابات والحسابات الختامية، مع حسابات «المصروفات التشغيلية» المربوطة في إعدادات القوائم المالية.", "Expenses from the chart-of-accounts classification, plus the accounts mapped to Operating expenses in the financial statement settings.")
                    : cx.L("المصروفات من تصنيف دليل الحسابات والحسابات الختامية (قائمة الدخل: الأرباح والخسائر مصروفات تشغيلية، والمتاجرة والتشغيل تكاليف مباشرة).", "Expenses from the chart-of-accounts classification (income statement: profit and loss = operating expenses, trading and operating = direct costs).");

                // ---- Category per expense account, and sales / sales-return accounts ----
                var cats = new Dictionary<int, string>();
                // Maps sales accounts to +1 and sales-return accounts to -1; an account may also
                // appear in cats.
                var rev = new Dictionary<int, int>();
                foreach (var a in cx.Accs.Values)
                {
                    // Accounts of Atype 32 are left out of both the expense categories and the
                    // sales sets.
                    if (a.Atype == 32) continue;
                    // ExpCat returns null for accounts that are not expenses under the WithDirect
                    // choice and the mapped opex set.
                    string cat = ExpCat(cx, a.Aid, req.WithDirect, mapOpex);
                    if (cat != null) cats[a.Aid] = cat;
                    string code = AutoCode(cx, a.Aid);
                    if (code == "PL_SALES") rev[a.Aid] = 1;
                    else if (code == "PL_SRET") rev[a.Aid] = -1;
                }
                if (cats.Count == 0)
                {
                    // Returns early with Ok still false and only a message set.
                    result.Message = cx.L("لم يُعثر على حسابات مصروفات في دليل الحسابات.", "No expense accounts were found in the chart of accounts.");
                    return result;
                }

                DateTime? dataStart = null;
                // Finds the earliest live debit or credit ledger date, filtered by branch when one
                // is chosen; later comparisons are judged against this date.
                using (var cmd = new SqlCommand("SELECT MIN(TDate) FROM tblTeacher WHERE IsOld = 0 AND Ttype IN (1,2)" + (cx.Branch > 0 ? " AND BranchID = @b" : ""), conn) { CommandTimeout = 300 })
                {
                    if (cx.Branch > 0) cmd.Parameters.Add(P("@b", cx.Branch));
                    object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    if (o != null && o != DBNull.Value) dataStart = Convert.ToDateTime(o, CultureInfo.InvariantCulture).Date;
                }
                if (!dataStart.HasValue)
                {
                    result.Message = cx.L("لا توجد قيود في دفتر الأستاذ لهذا الفرع/القاعدة.", "There are no ledger entries for this branch/database.");
                    return result;
                }

                // ---- Main balances: current period, prior equivalent, same period last year ----
                var mvCur = await MovementAsync(conn, from, to, cx.Branch, cx.Accs, cx.Kids).ConfigureAwait(false);
                var mvPrev = await MovementAsync(conn, cx.PrevFrom, cx.PrevTo, cx.Branch, cx.Accs, cx.Kids).ConfigureAwait(false);
                var mvYoy = await MovementAsync(conn, yoyFrom, yoyTo, cx.Branch, cx.Accs, cx.Kids).ConfigureAwait(false);
                // Covers the twelve months ending the day before From, and is stored as each
                // account's Before12.
                var mvB12 = await MovementAsync(conn, from.AddYears(-1), from.AddDays(-1), cx.Branch, cx.Accs, cx.Kids).ConfigureAwait(false);
                // A comparison window counts only if it starts no earlier than 7 days before the
                // first ledger date and some expense account moved in it.
                result.HasPrev = cx.PrevFrom >= dataStart.Value.AddDays(-7) && mvPrev.Keys.Any(k => cats.ContainsKey(k));
                result.HasYoy = yoyFrom >= dataStart.Value.AddDays(-7) && mvYoy.Keys.Any(k => cats.ContainsKey(k));

                // A null scope means no account filter; otherwise rows for accounts outside it are
                // skipped below.
                var scope = await LedgerScopeAsync(conn, cx.Branch, cx.Accs, cx.Kids).ConfigureAwait(false);
                var stats = new Dictionary<int, ExpAccStat>();
                // Creates per-account stats on first use. cats[aid] would throw for a non-expense
                // account, which holds here because it is only called with cats keys or with K = 1
                // rows, and those come only from cats.
                Func<int, ExpAccStat> st = aid =>
                {
                    ExpAccStat s;
                    if (!stats.TryGetValue(aid, out s)) { s = new ExpAccStat { Aid = aid, Cat = cats[aid] }; stats[aid] = s; }
                    return s;
                };

                // ---- Monthly detail by account over a 24-month horizon ----
                string catSql;
                // Dropping any leftover #ExpA first keeps CREATE from failing when the same
                // session already holds one.
                using (var cmd = new SqlCommand("IF OBJECT_ID('tempdb..#ExpA') IS NOT NULL DROP TABLE #ExpA; CREATE TABLE #ExpA (AID int NOT NULL PRIMARY KEY, K tinyint NOT NULL);", conn))
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                // Expense accounts get K = 1; a sales or return account already in cats stays K =
                // 1, otherwise it gets 2 for sales or 3 for returns.
                var pairs = cats.Keys.Select(a => new Tuple<int, int>(a, 1)).Concat(rev.Where(kv => !cats.ContainsKey(kv.Key)).Select(kv => new Tuple<int, int>(kv.Key, kv.Value > 0 ? 2 : 3))).ToList();
                // Inserts go in batches of 900 because a single SQL Server VALUES list accepts at
                // most 1000 rows; the values are integers formatted with the invariant culture.
                for (int i = 0; i < pairs.Count; i += 900)
                {
                    catSql = string.Join(",", pairs.Skip(i).Take(900).Select(p => "(" + p.Item1.ToString(CultureInfo.InvariantCulture) + "," + p.Item2.ToString(CultureInfo.InvariantCulture) + ")"));
                    using (var cmd = new SqlCommand("INSERT INTO #ExpA (AID, K) VALUES " + catSql, conn) { CommandTimeout = 120 })
                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                DateTime mEndFirst = new DateTime(to.Year, to.Month, 1);
                // The horizon is 24 months ending with To's month; if To is in March, mStart is 1
                // April two years earlier.
                DateTime mStart = mEndFirst.AddMonths(-23);
                var salesM = new double[24];
                using (var cmd = new SqlCommand(
                    "SELECT t.AID, a.K, YEAR(t.TDate) Y, MONTH(t.TDate) Mn, " +
                    "SUM(CASE WHEN t.Ttype = 1 THEN t.Ltotal ELSE 0 END) D, SUM(CASE WHEN t.Ttype = 2 THEN t.Ltotal ELSE 0 END) C " +
                    "FROM tblTeacher t JOIN #ExpA a ON a.AID = t.AID " +
                    "WHERE t.IsOld = 0 AND t.Ttype IN (1, 2) AND t.TDate >= @f AND t.TDate < @t" + (cx.Branch > 0 ? " AND t.BranchID = @b" : "") +
                    " GROUP BY t.AID, a.K, YEAR(t.TDate), MONTH(t.TDate)", conn) { CommandTimeout = 300 })
                {
                    cmd.Parameters.Add(P("@f", mStart));
                    // The exclusive bound of To plus one day keeps all of To's last day, whatever
                    // the time part.
                    cmd.Parameters.Add(P("@t", to.AddDays(1)));
                    if (cx.Branch > 0) cmd.Parameters.Add(P("@b", cx.Branch));
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            int aid = I(r, "AID");
                            if (scope != null && !scope.Contains(aid)) continue;
                            // Gives the month's index in the 24-slot arrays; with mStart in April
                            // of year Y-2, a row in March of year Y gives 2*12 + 3 - 4 = 23.
                            int off = (I(r, "Y") - mStart.Year) * 12 + I(r, "Mn") - mStart.Month;
                            if (off < 0 || off > 23) continue;
                            int k = I(r, "K");
                            // Expense months hold debit minus credit. Both sales branches reduce
                            // to credit minus debit, so a return account's net debit lowers
                            // monthly sales.
                            if (k == 1) st(aid).M[off] += D(r, "D") - D(r, "C");
                            else salesM[off] += k == 2 ? (D(r, "C") - D(r, "D")) : -(D(r, "D") - D(r, "C"));
                        }
                }

                double salesCur = 0, salesPrev = 0;
                foreach (var dr in rev)
                {
                    (double, double) t1;
                    // MovementAsync pairs are read with Item1 as debit and Item2 as credit,
                    // matching the expense sums below, so sales add credit minus debit.
                    if (mvCur.TryGetValue(dr.Key, out t1)) salesCur += dr.Value > 0 ? t1.Item2 - t1.Item1 : -(t1.Item1 - t1.Item2);
                    if (mvPrev.TryGetValue(dr.Key, out t1)) salesPrev += dr.Value > 0 ? t1.Item2 - t1.Item1 : -(t1.Item1 - t1.Item2);
                }
                result.SalesSource = "ledger";
                var inv = await InvoiceSalesAsync(conn, cx, from, to).ConfigureAwait(false);
                // Invoice totals replace ledger sales only when ledger sales are about zero and
                // the invoice query reports success with a positive total. The prior-period figure
                // and the 24-month series are then also rebuilt from invoices.
                if (Math.Abs(salesCur) < 0.005 && inv.Item1 && inv.Item2 > 0.005)
                {
                    result.SalesSource = "invoices"; salesCur = inv.Item2;
                    var invP = await InvoiceSalesAsync(conn, cx, cx.PrevFrom, cx.PrevTo).ConfigureAwait(false);
                    salesPrev = invP.Item1 ? invP.Item2 : 0;
                    var fm = await InvoiceSalesByMonthAsync(conn, cx, mStart, to).ConfigureAwait(false);
                    // Months missing from the invoice result, keyed as yyyy-MM, become 0.
                    for (int i = 0; i < 24; i++) { (double, double) t1; salesM[i] = fm.TryGetValue(mStart.AddMonths(i).ToString("yyyy-MM", CultureInfo.InvariantCulture), out t1) ? t1.Item1 : 0; }
                }
                result.Sales = R(salesCur); result.SalesPrev = R(salesPrev);

                foreach (var kv in cats)
                {
                    bool any = false;
                    // Stats are filled from each window's debit minus credit. Before12 is only set
                    // on an account that already has stats, and accounts with no movement in any
                    // window and an all-zero monthly series are dropped again.
                    ExpAccStat s = stats.ContainsKey(kv.Key) ? stats[kv.Key] : null;
                    (double, double) t;
                    if (mvCur.TryGetValue(kv.Key, out t)) { s = s ?? st(kv.Key); s.Cur = t.Item1 - t.Item2; any = true; }
                    if (mvPrev.TryGetValue(kv.Key, out t)) { s = s ?? st(kv.Key); s.Prev = t.Item1 - t.Item2; any = true; }
                    if (mvYoy.TryGetValue(kv.Key, out t)) { s = s ?? st(kv.Key); s.Yoy = t.Item1 - t.Item2; any = true; }
                    if (mvB12.TryGetValue(kv.Key, out t) && s != null) s.Before12 = t.Item1 - t.Item2;
                    if (!any && s != null && s.M.All(v => Math.Abs(v) < 0.005)) stats.Remove(kv.Key);
                }

                // ---- Detailed entries for the period ----
                var rows = new List<ExpRow>();
                bool truncated = false;
                // Only the newest ExpMaxEntries expense lines are fetched, ordered by date then
                // TID descending.
                string sql =
                    "SELECT TOP (" + ExpMaxEntries.ToString() + ") t.TID, t.AID, t.Ttype, t.Ltotal, t.TDate, " +
                    "ISNULL(t.MNo,'') MNo, ISNULL(t.GID,0) GID, ISNULL(t.Mtype,0) Mtype, ISNULL(t.Note,'') Note, " +
                    "ISNULL(t.AIDDebt,0) AD, ISNULL(t.AIDCredit,0) AC, ISNULL(t.BranchID,0) BranchID, ISNULL(t.ProjID,0) ProjID " +
                    "FROM tblTeacher t JOIN #ExpA a ON a.AID = t.AID AND a.K = 1 " +
                    "WHERE t.IsOld = 0 AND t.Ttype IN (1, 2) AND t.TDate >= @f AND t.TDate < @t" + (cx.Branch > 0 ? " AND t.BranchID = @b" : "") + " ORDER BY t.TDate DESC, t.TID DESC";
                using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 300 })
                {
                    cmd.Parameters.Add(P("@f", from));
                    cmd.Parameters.Add(P("@t", to.AddDays(1)));
                    if (cx.Branch > 0) cmd.Parameters.Add(P("@b", cx.Branch));
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            int aid = I(r, "AID");
                            // The scope filter runs after TOP, so fewer than ExpMaxEntries rows
                            // may remain.
                            if (scope != null && !scope.Contains(aid)) continue;
                            int ad = I(r, "AD"), ac = I(r, "AC"), tt = I(r, "Ttype");
                            // The counter account is the opposite side of the line: the credit
                            // account for a debit and the debit account for a credit, falling back
                            // to the other side when it equals the line's own account. If it still
                            // equals the account, Counter is stored as 0.
                            int counter = tt == 1 ? (ac != aid ? ac : ad) : (ad != aid ? ad : ac);
                            rows.Add(new ExpRow
                            {
                                Tid = I(r, "TID"), Aid = aid, Ttype = tt, Amt = D(r, "Ltotal"),
                                Date = Convert.ToDateTime(r["TDate"], CultureInfo.InvariantCulture),
                                Doc = S(r, "MNo").Trim(), Gid = I(r, "GID"), Mtype = I(r, "Mtype"),
                                Note = S(r, "Note").Trim(),
                                Counter = counter == aid ? 0 : counter, Branch = I(r, "BranchID"), Cc = I(r, "ProjID")
                            });
                        }
                }
                // Truncated is also true when exactly ExpMaxEntries rows were read.
                truncated = rows.Count >= ExpMaxEntries;
                foreach (var r in rows)
                {
                    // Only debit lines above 0.005 feed entry counts, sums, maxima and last dates;
                    // the rows list keeps everything.
                    if (r.Ttype != 1 || r.Amt <= 0.005) continue;
                    var s = st(r.Aid);
                    s.Entries++; s.SumEntry += r.Amt; s.Amts.Add(r.Amt);
                    if (r.Amt > s.MaxEntry) s.MaxEntry = r.Amt;
                    if (r.Date > s.Last) s.Last = r.Date;
                }

                // ---- Payees: credit side of vouchers that carry expense debits in the period ----
                var payees = new Dictionary<int, (double, int)>();
                // Each voucher's credit lines on non-expense accounts get the expense share of the
                // voucher's debits. Debits of 600 expense and 400 other (1000 total), credited
                // 1000 to one account, attribute 600 to it. N counts distinct vouchers. A failing
                // query leaves payees empty.
                try
                {
                    string payeeSql =
                        ";WITH g AS (SELECT t.GID, SUM(t.Ltotal) ExpD FROM tblTeacher t " +
                        "JOIN #ExpA a ON a.AID = t.AID AND a.K = 1 WHERE t.IsOld = 0 AND t.Ttype = 1 AND ISNULL(t.GID,0) > 0 " +
                        "AND t.TDate >= @f AND t.TDate < @t" + (cx.Branch > 0 ? " AND t.BranchID = @b" : "") +
                        " GROUP BY t.GID), d AS (SELECT o.GID, SUM(o.Ltotal) TotD FROM tblTeacher o JOIN g ON g.GID = o.GID " +
                        "WHERE o.IsOld = 0 AND o.Ttype = 1 GROUP BY o.GID) " +
                        "SELECT o.AID, SUM(o.Ltotal * g.ExpD / NULLIF(d.TotD, 0)) Amt, COUNT(DISTINCT o.GID) N " +
                        "FROM tblTeacher o JOIN g ON g.GID = o.GID JOIN d ON d.GID = o.GID " +
                        "WHERE o.IsOld = 0 AND o.Ttype = 2 AND NOT EXISTS (SELECT 1 FROM #ExpA x WHERE x.AID = o.AID AND x.K = 1) GROUP BY o.AID";
                    using (var cmd = new SqlCommand(payeeSql, conn) { CommandTimeout = 300 })
                    {
                        cmd.Parameters.Add(P("@f", from));
                        cmd.Parameters.Add(P("@t", to.AddDays(1)));
                        if (cx.Branch > 0) cmd.Parameters.Add(P("@b", cx.Branch));
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                            {
                                double amt = D(r, "Amt");
                                if (amt > 0.005) payees[I(r, "AID")] = (amt, I(r, "N"));
                            }
                    }
                }
                catch (SqlException) { }

                // The temp table is dropped here, after the last query that joins it.
                using (var cmd = new SqlCommand("DROP TABLE #ExpA", conn)) await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

                Dictionary<int, string> branches = new Dictionary<int, string>();
                Dictionary<int, string> ccs = new Dictionary<int, string>();
                // Branch and cost-center names are optional lookups; failures leave the
                // dictionaries empty.
                try
                {
                    using (var cmd = new SqlCommand("SELECT BID, ISNULL(ANa,'') ANa, ISNULL(ENa,'') ENa FROM tblBranch", conn))
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false)) branches[I(r, "BID")] = Nm(S(r, "ANa"), S(r, "ENa"), ar);
                }
                catch (SqlException) { }
                if (await HasTableAsync(conn, "tblCosts"))
                {
                    try
                    {
                        using (var cmd = new SqlCommand("SELECT COID, ISNULL(CONo,'') CONo, ISNULL(ANa,'') ANa, ISNULL(ENa,'') ENa FROM tblCosts", conn))
                            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                                while (await r.ReadAsync().ConfigureAwait(false)) ccs[I(r, "COID")] = Nm(S(r, "ANa"), S(r, "ENa"), ar);
                    }
                    catch (SqlException) { }
                }

                // ---- Budget per account ----
                var budgets = await ExpBudgetsAsync(conn, cx).ConfigureAwait(false);

                // ExpBuild receives every gathered input, including the truncation flag and
                // showProfit, and fills the result.
                ExpBuild(result, cx, cats, stats, rows, payees, salesM, mStart, dataStart.Value, branches, ccs, budgets, mvCur, mvPrev, showProfit, truncated);

                // Break-even runs only with profit shown and a positive monthly fixed cost, using
                // invoice sales for the twelve months ending with To's month.
                if (showProfit && result.FixedMonthly > 0.005)
                {
                    var msales = await InvoiceSalesByMonthAsync(conn, cx, mEndFirst.AddMonths(-11), to).ConfigureAwait(false);
                    ExpBreakEven(result, cx, stats, msales);
                }
                ExpVerdict(result, cx, showProfit);
                // Ok is set only after the full build, never on the early returns above.
                result.Ok = true;
            }
            return result;
        }
        // Budgeted amount per account and year (tblAccountsBud: budgeted, added, deducted - month by month).
        // Empty dictionary when the budgets table or its fields are missing - never an error.
        private static async Task<Dictionary<int, Dictionary<int, double[]>>> ExpBudgetsAsync(SqlConnection conn, AnaCtx c)
        {
            // Budgets are keyed by account, then year, then a 12-slot month array.
            var res = new Dictionary<int, Dictionary<int, double[]>>();
            if (!await HasTableAsync(conn, "tblAccountsBud")) return res;
            try
            {
                var sb = new StringBuilder("SELECT Aid, ISNULL(Year0,0) Y");
                // Each month column is base budget plus added minus deducted, with nulls read as
                // 0.
                for (int i = 1; i <= 12; i++) sb.Append(", ISNULL(BudM" + i.ToString() + ",0) + ISNULL(BudAM" + i.ToString() + ",0) - ISNULL(BudDM" + i.ToString() + ",0) B" + i.ToString());
                sb.Append(" FROM tblAccountsBud WHERE ISNULL(Aid,0) > 0" + (c.Branch > 0 ? " AND ISNULL(BranchID,0) = @b" : ""));
                using (var cmd = new SqlCommand(sb.ToString(), conn) { CommandTimeout = 120 })
                {
                    if (c.Branch > 0) cmd.Parameters.Add(P("@b", c.Branch));
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            int aid = I(r, "Aid"), y = I(r, "Y");
                            // Rows with a year outside 1900 to 2200, including the 0 written for a
                            // null year, are skipped.
                            if (y < 1900 || y > 2200) continue;
                            Dictionary<int, double[]> byY;
                            if (!res.TryGetValue(aid, out byY)) { byY = new Dictionary<int, double[]>(); res[aid] = byY; }
                            double[] m;
                            if (!byY.TryGetValue(y, out m)) { m = new double[12]; byY[y] = m; }
                            // Several rows for the same account and year, such as one per branch
                            // when no branch is chosen, add together.
                            for (int i = 1; i <= 12; i++) m[i - 1] += D(r, "B" + i.ToString());
                        }
                }
            }
            catch (SqlException) { }
            return res;
        }
        // Proration of the monthly budgets into any date range.
        private static double ExpBudgetIn(Dictionary<int, double[]> byY, DateTime from, DateTime to)
        {
            double sum = 0;
            // Walks calendar months from the first of From's month through To; years without a
            // budget contribute nothing.
            for (DateTime m0 = new DateTime(from.Year, from.Month, 1); m0 <= to; m0 = m0.AddMonths(1))
            {
                double[] m;
                if (!byY.TryGetValue(m0.Year, out m)) continue;
                DateTime me = m0.AddMonths(1).AddDays(-1);
                DateTime s = from > m0 ? from : m0, e = to < me ? to : me;
                int ov = (e - s).Days + 1;
                // Each month contributes its budget times the overlapping days over the month's
                // length: a 30-day month budgeted at 300 with 10 days in range adds 100.
                if (ov > 0) sum += m[m0.Month - 1] * ov / DateTime.DaysInMonth(m0.Year, m0.Month);
            }
            return sum;
        }
    }
}
