/*
 * Turns per-account expense statistics, already gathered over a 24-slot monthly window, into one
 * filled analysis result. Slots 12–23 are the reporting year and slots 0–11 the year before. It
 * first finds the usable months: empty leading months are trimmed and an open or apparently
 * truncated final month is dropped. That month set drives monthly averages, behaviour
 * classification and correlation with sales. It then fills month rows, year-to-date and projection
 * figures, category, account and group breakdowns, budget comparisons, top payees and branch,
 * cost-centre and document-kind slices, before calling the anomaly and check builders. res.Sales,
 * res.SalesPrev and res.HasPrev must already be set, since the ratios read them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Dynamic;

namespace Visual.Analytics
{
    public static partial class FinAnalysisData
    {
        private static void ExpBuild(ExpAnaResult res, AnaCtx c, Dictionary<int, string> cats,
            Dictionary<int, ExpAccStat> stats, List<ExpRow> rows, Dictionary<int, (double Amt, int N)> payee,
            double[] salesM, DateTime mStart, DateTime dataStart,
            Dictionary<int, string> branches, Dictionary<int, string> ccs,
            Dictionary<int, Dictionary<int, double[]>> budgets,
            Dictionary<int, (double Cur, double Prev)> mvCur, Dictionary<int, (double Cur, double Prev)> mvPrev,
            bool showProfit, bool truncated)
        {
            bool ar = c.Ar;
            Func<int, string> name = aid => c.Accs.TryGetValue(aid, out var a) ? Nm(a.ANa, a.ENa, ar) : "#" + aid;
            Func<int, string> num = aid => c.Accs.TryGetValue(aid, out var a) ? a.ANo : "";
            double total = stats.Values.Sum(s => s.Cur), prevTotal = stats.Values.Sum(s => s.Prev), yoy = stats.Values.Sum(s => s.Yoy);
            res.Total = R(total); res.Prev = R(prevTotal); res.Yoy = R(yoy);
            // Sales under 0.005 count as none, so the ratio is not divided by a near-zero figure.
            res.HasRatio = res.Sales > 0.005;
            res.Ratio = res.HasRatio ? Math.Round(total / res.Sales * 100, 1) : 0;
            res.HasRatioPrev = res.HasPrev && res.SalesPrev > 0.005;
            res.RatioPrev = res.HasRatioPrev ? Math.Round(prevTotal / res.SalesPrev * 100, 1) : 0;

            // shape: trim leading months without expense data, mark the open month when short
            double materiality = Math.Max(100, Math.Abs(total) * 0.005);
            // Offset of the first data month inside the window, clamped at 0. For example, mStart
            // January 2022 and dataStart April 2022 give 3.
            int dsIdx = Math.Max(0, (dataStart.Year - mStart.Year) * 12 + dataStart.Month - mStart.Month);
            while (dsIdx < 23 && Math.Abs(salesM[dsIdx]) < 0.005 && stats.Values.All(x => Math.Abs(x.M[dsIdx]) < 0.005)) dsIdx++;
            DateTime nw = c.To;
            DateTime cn = new DateTime(c.To.Year, c.To.Month, 1).AddMonths(1);
            // A To of 15 March gives cn 1 April, and 31 March is after To, so March is open.
            bool lastPartial = nw < cn.AddDays(-1);
            // Positive monthly totals of the completed reporting-year months from the first data
            // month, sorted so that past[Count/2] is the median.
            List<double> past = Enumerable.Range(Math.Max(dsIdx, 12), Math.Max(0, 23 - Math.Max(dsIdx, 12))).Where(i => i != 23)
                .Select(i => stats.Values.Sum(s => s.M[i])).Where(v => v > 0.005).OrderBy(v => v).ToList();
            double cur = stats.Values.Sum(s => s.M[23]);
            // A month not already open still counts as truncated when it is under 35% of the
            // median of at least three past months. For example, a median of 10,000 and a current
            // 3,000 trigger it.
            bool truncApparent = !lastPartial && past.Count >= 3 && cur < 0.35 * past[past.Count / 2];
            if (truncApparent) lastPartial = true;
            // Reporting-year slots used for averages and statistics: no month before the data
            // start, and no final month when open.
            var bIdx = Enumerable.Range(12, 12).Where(i => i >= dsIdx && !(i == 23 && lastPartial)).ToList();
            // Only a detected truncation is reported, not a calendar-open month.
            res.LastIncomplete = truncApparent;

            List<int> trackBudget = ExpTopBudgets(c, budgets, cats);
            for (int i = 12; i < 24; i++)
            {
                DateTime mo = mStart.AddMonths(i);
                // Months before the first data month are marked NoData but still listed, so the
                // list always has twelve rows.
                ExpAnaMonth m = new ExpAnaMonth { Label = mo.ToString("yyyy-MM", CultureInfo.InvariantCulture), Partial = i == 23 && lastPartial, NoData = i < dsIdx };
                foreach (ExpAccStat s in stats.Values)
                {
                    double v = s.M[i];
                    m.Total += v;
                    // Unclassified accounts are counted as operating expenses.
                    if (s.Cat == "OPEX" || s.Cat == "UNCL") m.Opex += v;
                    else if (s.Cat == "DIRECT") m.Direct += v;
                    else m.Other += v;
                    // The slot twelve back is the same calendar month a year earlier.
                    m.LastYear += s.M[i - 12];
                }
                m.Sales = R(salesM[i]);
                // -1 marks a month without sales instead of a ratio.
                m.Ratio = salesM[i] > 0.005 ? Math.Round(m.Total / salesM[i] * 100, 1) : -1;
                // Budget rows are keyed by year and hold twelve monthly values indexed by month
                // minus one.
                foreach (int aid in trackBudget) if (budgets[aid].TryGetValue(mo.Year, out var bm)) m.Budget += bm[mo.Month - 1];
                // Sums are accumulated unrounded and passed through R once at the end.
                m.Total = R(m.Total); m.Opex = R(m.Opex); m.Direct = R(m.Direct); m.Other = R(m.Other);
                m.LastYear = R(m.LastYear); m.Budget = R(m.Budget);
                res.Months.Add(m);
            }
            int nUsed = bIdx.Count;
            res.MonthAvg = nUsed > 0 ? R(bIdx.Sum(i => stats.Values.Sum(s => s.M[i])) / nUsed) : 0;
            // Slot of January of To's year. For example, To in March gives 23 - 2 = 21, so slots
            // 21–23 are January to March.
            int ytdStart = 23 - (c.To.Month - 1);
            res.Ytd = R(Enumerable.Range(ytdStart, 24 - ytdStart).Sum(i => stats.Values.Sum(s => s.M[i])));
            // Fractional months elapsed: 15 March (31 days) gives 2 + 15/31 ≈ 2.48.
            double mi = c.To.Month - 1 + (double)c.To.Day / DateTime.DaysInMonth(c.To.Year, c.To.Month);
            // A projection needs at least one month elapsed and data reaching back to that
            // January.
            res.HasProj = mi >= 1 && mStart.AddMonths(ytdStart) >= new DateTime(dataStart.Year, dataStart.Month, 1);
            // With a truncated final month, its amount is removed and only whole months before it
            // are counted.
            double ytdUsed = truncApparent ? res.Ytd - stats.Values.Sum(s => s.M[23]) : res.Ytd;
            double miUsed = truncApparent ? c.To.Month - 1 : mi;
            res.HasProj = res.HasProj && miUsed >= 1;
            // Annualises the year to date. For example, 24,800 over 2.48 months gives 120,000.
            res.ProjYear = res.HasProj ? R(ytdUsed / miUsed * 12) : 0;
            int lyStart = ytdStart - 12;
            // Sums the twelve months starting from January of the previous year (slots 9–20 when
            // ytdStart is 21), or 0 if that January precedes the data.
            res.LastYearTotal = lyStart >= dsIdx ? R(Enumerable.Range(lyStart, 12).Sum(i => stats.Values.Sum(s => s.M[i]))) : 0;

            foreach (var g in stats.Values.GroupBy(s => s.Cat).OrderByDescending(g => g.Sum(s => s.Cur)))
            {
                double gc = g.Sum(s => s.Cur), gp = g.Sum(s => s.Prev);
                res.Categories.Add(new ExpAnaCat { Code = g.Key, Name = ExpCatName(g.Key, ar), Cur = R(gc), Prev = R(gp), Share = Math.Abs(total) > 0.005 ? Math.Round(gc / total * 100, 1) : 0, HasChange = res.HasPrev && Math.Abs(gp) > 0.005, ChangePct = res.HasPrev && Math.Abs(gp) > 0.005 ? Math.Round((gc - gp) / Math.Abs(gp) * 100, 1) : 0 });
            }
            var at = stats.Values.Where(s => Math.Abs(s.Cur) > 0.005 || Math.Abs(s.Prev) > 0.005).ToList();
            // Picks the Path entry depth positions before its end. When that index is 0 or below,
            // the account is its own group.
            Func<int, int, int> groupAt = (aid, depth) => { var pa = Path(c, aid); int idx = pa.Count - 1 - depth; return idx > 0 ? pa[idx].Aid : aid; };
            // Uses the shallowest depth from 1 to 3 that splits accounts with amounts into at
            // least three groups, otherwise 3.
            int gDepth = 1; for (int d = 1; d <= 3; d++) { gDepth = d; if (at.Select(s => groupAt(s.Aid, d)).Distinct().Count() >= 3) break; }
            // Sales aligned slot-for-slot with each account's usable months for Corr.
            double[] salesUsed = bIdx.Select(i => salesM[i]).ToArray();
            double fixedM = 0, varPool = 0;
            foreach (ExpAccStat s in stats.Values)
            {
                c.Accs.TryGetValue(s.Aid, out Acc a);
                var pa = Path(c, s.Aid);
                int gp = groupAt(s.Aid, gDepth);
                c.Cls.TryGetValue(s.Aid, out AutoCls cls);
                ExpAnaAcc acc = new ExpAnaAcc
                {
                    Aid = s.Aid, No = num(s.Aid), Name = name(s.Aid), GroupAid = gp, Group = name(gp),
                    Parent = pa.Count > 1 ? Nm(pa[1].ANa, pa[1].ENa, ar) : "",
                    Cat = s.Cat, CatName = ExpCatName(s.Cat, ar), Cur = R(s.Cur), Prev = R(s.Prev), Yoy = R(s.Yoy),
                    HasChange = res.HasPrev && Math.Abs(s.Prev) > 0.005,
                    Share = Math.Abs(total) > 0.005 ? Math.Round(s.Cur / total * 100, 2) : 0,
                    PctSales = res.Sales > 0.005 ? Math.Round(s.Cur / res.Sales * 100, 2) : 0,
                    Entries = s.Entries, AvgEntry = s.Entries > 0 ? R(s.SumEntry / s.Entries) : 0, MaxEntry = R(s.MaxEntry),
                    LastDate = s.Last > DateTime.MinValue ? Iso(s.Last) : "", Weak = cls.Weak,
                    IsParent = c.Kids.ContainsKey(s.Aid) && c.Kids[s.Aid].Count > 0,
                    M = Enumerable.Range(12, 12).Select(i => R(s.M[i])).ToArray()
                };
                if (acc.HasChange) acc.ChangePct = Math.Round((s.Cur - s.Prev) / Math.Abs(s.Prev) * 100, 1);
                double[] mu = bIdx.Select(i => s.M[i]).ToArray();
                acc.ActiveMonths = mu.Count(v => Math.Abs(v) > 0.005);
                if (mu.Length > 0)
                {
                    double mean = mu.Average();
                    // Population standard deviation over the usable months; Cv below is its ratio
                    // to the absolute mean.
                    double std = Math.Sqrt(mu.Sum(v => (v - mean) * (v - mean)) / mu.Length);
                    acc.MonthAvg = R(mean);
                    acc.Cv = Math.Abs(mean) > 0.005 ? Math.Round(std / Math.Abs(mean), 2) : 0;
                    // Correlation is tried only with six or more months. A NaN result leaves
                    // HasCorr false.
                    if (mu.Length >= 6) { double cr = Corr(mu, salesUsed); if (!double.IsNaN(cr)) { acc.Corr = Math.Round(cr, 2); acc.HasCorr = true; } }
                    // Rules are tested in order. With twelve months: 4 or fewer active months is
                    // irregular, 11 or more with Cv ≤ 0.35 is fixed, correlation ≥ 0.6 is
                    // variable, and anything else is semi.
                    if (mu.Length < 4 || acc.ActiveMonths == 0) acc.Behavior = "na";
                    else if (acc.ActiveMonths <= Math.Max(2, mu.Length / 3)) acc.Behavior = "irregular";
                    else if (acc.ActiveMonths >= mu.Length - 1 && acc.Cv <= 0.35) acc.Behavior = "fixed";
                    else if (acc.HasCorr && acc.Corr >= 0.6) acc.Behavior = "variable";
                    else acc.Behavior = "semi";
                    // Fixed monthly cost adds the mean of fixed non-direct accounts, with negative
                    // means counted as 0.
                    if (acc.Behavior == "fixed" && s.Cat != "DIRECT") fixedM += Math.Max(0, mean);
                    // Variable accounts add their whole current amount, later shown as a share of
                    // total.
                    if (acc.Behavior == "variable") varPool += s.Cur;
                }
                else acc.Behavior = "na";
                acc.BehaviorName = ExpBehaviorName(acc.Behavior, ar);
                if (budgets.TryGetValue(s.Aid, out var bm)) { acc.Budget = R(ExpBudgetIn(bm, c.From, c.To)); acc.HasBudget = Math.Abs(acc.Budget) > 0.005; acc.BudgetPct = acc.HasBudget ? Math.Round(s.Cur / acc.Budget * 100, 1) : 0; }
                // The account is skipped only after its behaviour has fed fixedM and varPool.
                if (Math.Abs(acc.Cur) <= 0.005 && Math.Abs(acc.Prev) <= 0.005 && !acc.M.Any(v => Math.Abs(v) > 0.005)) continue;
                res.Accounts.Add(acc);
            }
            res.Accounts = res.Accounts.OrderByDescending(a => a.Cur).ThenBy(a => a.No).ToList();
            res.FixedMonthly = R(fixedM);
            res.VariableShare = Math.Abs(total) > 0.005 ? Math.Round(varPool / total * 100, 1) : 0;

            // Groups are built from the kept accounts only, keyed by the ancestor chosen through
            // groupAt.
            foreach (var g in res.Accounts.GroupBy(a => a.GroupAid))
            {
                double gc = g.Sum(a => a.Cur), gp = g.Sum(a => a.Prev);
                // A group takes the category that carries most of its current amount.
                var gg = new ExpAnaAcc { Aid = g.Key, No = num(g.Key), Name = name(g.Key), Group = name(g.Key), GroupAid = g.Key,
                    Cat = g.GroupBy(a => a.Cat).OrderByDescending(x => x.Sum(a => a.Cur)).First().Key,
                    Cur = R(gc), Prev = R(gp), Yoy = R(g.Sum(a => a.Yoy)),
                    HasChange = res.HasPrev && Math.Abs(gp) > 0.005, Share = Math.Abs(total) > 0.005 ? Math.Round(gc / total * 100, 1) : 0,
                    PctSales = res.Sales > 0.005 ? Math.Round(gc / res.Sales * 100, 2) : 0,
                    Entries = g.Sum(a => a.Entries), MonthAvg = R(g.Sum(a => a.MonthAvg)),
                    M = Enumerable.Range(0, 12).Select(i => R(g.Sum(a => a.M[i]))).ToArray() };
                gg.CatName = ExpCatName(gg.Cat, ar);
                if (gg.HasChange) gg.ChangePct = Math.Round((gc - gp) / Math.Abs(gp) * 100, 1);
                // The first flag is the number of member accounts, as invariant text.
                gg.Flags.Add(g.Count().ToString(CultureInfo.InvariantCulture));
                res.Groups.Add(gg);
            }
            res.Groups = res.Groups.OrderByDescending(g => g.Cur).ToList();

            foreach (int aid in trackBudget)
            {
                double bm = ExpBudgetIn(budgets[aid], c.From, c.To);
                // Tracked accounts with no budget inside From..To are left out of the comparison.
                if (Math.Abs(bm) < 0.005) continue;
                double act = 0;
                // Actual adds the current amounts of the ids Expand yields from the kids map for
                // this account.
                foreach (int x in Expand(aid, c.Kids, true)) if (stats.TryGetValue(x, out var s)) act += s.Cur;
                double p = bm > 0.005 ? act / bm * 100 : 0;
                res.Budget.Add(new ExpAnaBudget { Aid = aid, No = num(aid), Name = name(aid), Budget = R(bm), Actual = R(act), Diff = R(act - bm),
                    Pct = Math.Round(p, 1), Status = p > 100.5 ? "over" : p >= 90 ? "near" : p < 50 ? "low" : "ok" });
            }
            // Largest overspend first.
            res.Budget = res.Budget.OrderByDescending(b => b.Diff).ToList();
            res.HasBudget = res.Budget.Count > 0;
            res.BudgetTotal = R(res.Budget.Sum(b => b.Budget)); res.BudgetActual = R(res.Budget.Sum(b => b.Actual));

            // top payees: fall back to raw payments when none were collected
            if (payee.Count == 0)
                foreach (ExpRow e in rows)
                    if (e.Ttype == 1 && e.Counter > 0 && e.Amt > 0.005 && !cats.ContainsKey(e.Counter))
                    { payee.TryGetValue(e.Counter, out var v); payee[e.Counter] = (v.Amt + e.Amt, v.N + 1); }
            double payeeTotal = payee.Values.Sum(v => v.Amt);
            // Only the top 25 are listed, but shares are against all payees.
            foreach (var kv in payee.OrderByDescending(kv => kv.Value.Amt).Take(25))
            {
                string kind = ExpPartyKind(c, kv.Key);
                res.Payees.Add(new ExpAnaParty { Aid = kv.Key, No = num(kv.Key), Name = name(kv.Key), Kind = kind,
                    KindName = ExpPartyKindName(kind, ar), Amount = R(kv.Value.Amt), Count = kv.Value.N,
                    Share = payeeTotal > 0.005 ? Math.Round(kv.Value.Amt / payeeTotal * 100, 1) : 0 });
            }

            Func<Func<ExpRow, int>, Func<int, string>, List<ExpAnaSlice>> slices = (key, nm) =>
            {
                // Type-1 rows add and all others subtract, so slices show net amounts.
                double tot = rows.Sum(e => e.Ttype == 1 ? e.Amt : -e.Amt);
                return rows.GroupBy(key).Select(g => new { Key = g.Key, V = g.Sum(e => e.Ttype == 1 ? e.Amt : -e.Amt), N = g.Count() })
                    .Where(x => Math.Abs(x.V) > 0.005).OrderByDescending(x => x.V)
                    .Select(x => new ExpAnaSlice { Key = x.Key.ToString(CultureInfo.InvariantCulture), Name = nm(x.Key), Cur = R(x.V), Count = x.N, Share = Math.Abs(tot) > 0.005 ? Math.Round(x.V / tot * 100, 1) : 0 }).ToList();
            };
            res.Branches = slices(e => e.Branch, k => k == 0 ? c.L("بدون فرع", "No branch") : (branches.ContainsKey(k) ? branches[k] : "#" + k));
            res.CostCenters = slices(e => e.Cc, k => k == 0 ? c.L("بلا مركز تكلفة", "No cost centre") : (ccs.ContainsKey(k) ? ccs[k] : "#" + k));
            // A cost-centre split made only of the "no cost centre" bucket is dropped as
            // meaningless.
            if (res.CostCenters.Count == 1 && res.CostCenters[0].Key == "0") res.CostCenters.Clear();
            res.DocKinds = slices(e => e.Mtype, k => DocKindName(k, ar));

            // Receives the trimmed start slot and the open-month flag so anomaly scans use the
            // same month set.
            ExpAnomalies(res, c, cats, stats, rows, mStart, dsIdx, lastPartial, materiality, name, num);
            ExpChecks(res, c, stats, rows, truncated, name);
        }

    }
}
