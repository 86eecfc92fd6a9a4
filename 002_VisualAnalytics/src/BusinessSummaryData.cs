/*
 * Builds one read-only business summary for a date window and the equal-length window just before
 * it. AnalyseAsync settles the two windows, then starts up to three reads at once: the financial
 * analysis, the expense analysis and SalesAsync. SalesAsync runs all its queries on one
 * connection, because they share a temporary customer table. A failed or not-Ok read becomes a
 * note and is then treated as absent. Each pillar block runs only when its permission flag is set
 * and its source is present, and it adds its metrics, score and verdict to the result and its
 * risks, positives and actions to shared lists. The weighted overall score, the deduplicated lists
 * and the twelve-month chart series are built last, from whatever pillars and sources survived.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    /// <summary>
    /// Business summary: one snapshot of how the business is doing over a date window. It draws on the financial
    /// analysis (ledger KPIs, ratios, position lines, cash runway, financial-health score and monthly figures), the
    /// expense analysis (totals, ratio to sales, fixed base, control notes, its own health score and monthly totals)
    /// and a set of sales figures this class reads itself: invoices, returns, customers, new customers and the
    /// customers who bought in the previous window but not in this one. Six pillars then come out as a 0-100 score
    /// each with a one-line verdict and its metrics: Sales, Profitability, Expenses, Liquidity and position,
    /// Receivables and collection, and Inventory. A pillar with nothing to judge scores -1 and is left out of the
    /// overall score, which is the mean of the judged pillars weighted by each pillar's weight. Risks, positives and
    /// actions are collected once each, the worst risks first, and a twelve-month series ending with the requested
    /// month is filled for the charts.
    /// </summary>
    public static class BusinessSummaryData
    {
        /// <summary>
        /// One window's sales: invoices, returns and the value of each, the revenue net of its returns and its
        /// profit, the customers that bought and of them the new ones, and - against the previous window - the
        /// customers lost, the customers kept and how many bought before.
        /// </summary>
        sealed class SalesWin
        {
            /// <summary>
            /// Set only after the window's aggregate row has been read. AnalyseAsync drops a
            /// current window without it, and each use of the previous window checks this again
            /// before comparing.
            /// </summary>
            public bool Ok;
            public int Inv;
            public int Ret;
            public int Custs;
            /// <summary>
            /// Holds -1 when no invoice exists before the window, so "new" cannot be told. Every
            /// use tests for a value above zero, so -1 shows no new-customer note.
            /// </summary>
            public int NewCusts;
            /// <summary>
            /// Lost, Kept and PrevCusts are filled only on the current window's object. They
            /// describe the previous window's buyers against this window, and they stay 0 on the
            /// previous window's object.
            /// </summary>
            public int Lost;
            public int Kept;
            public int PrevCusts;
            /// <summary>
            /// Sum of Total less Dis over the invoice rows. RetVal is the same sum over the return
            /// rows, and Profit is invoice profit minus return profit.
            /// </summary>
            public double Gross;
            public double RetVal;
            public double Profit;
            /// <summary>
            /// Revenue net of returns. For example, Gross 10,000 and RetVal 500 give a Net of
            /// 9,500.
            /// </summary>
            public double Net { get { return Gross - RetVal; } }
        }

        /// <summary>
        /// Run the summary. <paramref name="ar"/> only words the answer. From/To are optional and default to the
        /// year to date.
        /// </summary>
        public static async Task<BizSumResult> AnalyseAsync(BizSumRequest req, bool ar, string connStr)
        {
            // Checked before any work, so a missing connection string throws instead of producing
            // a result with notes.
            if (string.IsNullOrWhiteSpace(connStr)) throw new ArgumentException("connection string is required", "connStr");
            // A null request is replaced by a fresh one, so the flag and branch reads below need
            // no null checks.
            req = req != null ? req : new BizSumRequest();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var res = new BizSumResult();

            // Picks the Arabic or the English text of each pair. The flag changes only wording,
            // never figures.
            Func<string, string, string> L = (a, e) => ar ? a : e;

            DateTime today = DateTime.Today, to;
            // When ReqDate does not yield a date, To falls back to today.
            if (!AiDate.ReqDate(req.To, ar, false, out to)) to = today;
            DateTime from;
            // When From is not given, it falls back to the first of January of To's year, so the
            // default window is the year to date.
            if (!AiDate.ReqDate(req.From, ar, true, out from)) from = new DateTime(to.Year, 1, 1);
            // Both ends are cut to the day after the order check, so the day count and the
            // exclusive end bounds in the SQL work in whole days.
            AiDate.CheckOrder(from, to, ar); from = from.Date; to = to.Date;

            // The window is inclusive at both ends. A window from the 1st to the 31st of a month
            // gives 31 days.
            int days = (to - from).Days + 1;
            // The previous window has the same length and ends the day before From. For a 31-day
            // window, it is the 31 days just before.
            DateTime pFrom = from.AddDays(-days), pTo = from.AddDays(-1);
            // The ISO strings are passed on to both diagnostics as well, so all three sources read
            // the same window.
            res.From = Iso(from); res.To = Iso(to); res.PrevFrom = Iso(pFrom); res.PrevTo = Iso(pTo); res.Days = days;

            // With no permission at all, nothing is queried and the result returns before Ok is
            // set.
            if (!(req.AllowSales || req.AllowFinance || req.AllowCustomers || req.AllowStock))
            {
                res.Message = L("لا صلاحية لأي من تحليلات الملخص.", "You have no permission for any of the summary's analyses.");
                return res;
            }

            // the two diagnostics and the sales read are started together and awaited in turn
            Task<FinAnaResult> finT = (req.AllowFinance || req.AllowCustomers || req.AllowStock)
                ? FinAnalysisData.AnalysisAsync(new FinAnaRequest { From = res.From, To = res.To, Branch = req.Branch, InvPrice = 2, InvAcc = true, CompareSales = false }, ar, connStr)
                : Task.FromResult<FinAnaResult>(null);
            // The financial analysis above runs for finance, customers or stock, because the
            // receivables and inventory pillars read its position lines and ratios. The expense
            // analysis feeds only the expenses pillar and the month series, so it needs
            // AllowFinance, and it is passed AllowProfit.
            Task<ExpAnaResult> expT = req.AllowFinance
                ? FinAnalysisData.ExpenseAsync(new ExpAnaRequest { From = res.From, To = res.To, Branch = req.Branch }, ar, req.AllowProfit, connStr)
                : Task.FromResult<ExpAnaResult>(null);
            // Sales are also read for customer permission alone, because the receivables pillar
            // shows the customers who stopped buying.
            bool wantSales = req.AllowSales || req.AllowCustomers;
            // A task of nulls stands in when sales are not wanted, so the awaits below follow one
            // path.
            Task<Tuple<SalesWin, SalesWin, Dictionary<string, double>>> salT = wantSales
                ? SalesAsync(connStr, from, to, pFrom, req.Branch)
                : Task.FromResult(new Tuple<SalesWin, SalesWin, Dictionary<string, double>>(null, null, null));

            // Each part stays null unless its read succeeds, and every later block tests for null
            // before it uses a part.
            FinAnaResult fin = null; ExpAnaResult exp = null; SalesWin sc = null, sp = null; Dictionary<string, double> sm = null;
            // All three tasks were started above, so awaiting them in turn still lets them
            // overlap. Each await has its own try, so one failure only adds a note and does not
            // stop the other two from being awaited.
            try { fin = await finT.ConfigureAwait(false); } catch (Exception e) { res.Notes.Add(L("تعذّر التحليل المالي: ", "The financial analysis failed: ") + e.Message); }
            try { exp = await expT.ConfigureAwait(false); } catch (Exception e) { res.Notes.Add(L("تعذّر تحليل المصاريف: ", "The expense analysis failed: ") + e.Message); }
            try
            {
                Tuple<SalesWin, SalesWin, Dictionary<string, double>> s = await salT.ConfigureAwait(false);
                sc = s.Item1; sp = s.Item2; sm = s.Item3;
            }
            catch (Exception e) { res.Notes.Add(L("تعذّرت قراءة المبيعات: ", "Reading sales failed: ") + e.Message); }

            // A diagnostic that ran but reported not Ok keeps only its message and is then treated
            // as missing by every pillar.
            if (fin != null && !fin.Ok) { if (!string.IsNullOrEmpty(fin.Message)) res.Notes.Add(fin.Message); fin = null; }
            if (exp != null && !exp.Ok) { if (!string.IsNullOrEmpty(exp.Message)) res.Notes.Add(exp.Message); exp = null; }
            // Only the current sales window is dropped here. The previous window is checked
            // through sp.Ok wherever it is compared.
            if (sc != null && !sc.Ok) sc = null;

            // who has a previous period to compare with: each diagnostic in full, sales through its invoices
            res.HasPrev = (fin != null && fin.HasPrev) || (exp != null && exp.HasPrev)
                || (sp != null && sp.Ok && (sp.Inv > 0 || sp.Ret > 0));

            // These lookups return null when the financial analysis is absent or the key is not
            // found, so each caller null-checks the lookup before reading its fields.
            Func<string, FinAnaRatio> R = k => fin == null ? null : fin.Ratios.FirstOrDefault(r => r.Key == k);
            Func<string, FinAnaKpi> K = k => fin == null ? null : fin.Kpis.FirstOrDefault(r => r.Key == k);
            Func<string, FinAnaLine> Ln = k => fin == null ? null : fin.Position.FirstOrDefault(r => r.Code == k);

            // Risks, positives and actions build up across all pillars in pillar order. They are
            // deduplicated and capped only at the end.
            var risks = new List<FinAnaFinding>();
            var pos = new List<string>();
            var acts = new List<string>();

            // ---------------- P1 Sales ----------------
            if (req.AllowSales && sc != null)
            {
                // The six pillar weights are 20, 25, 15, 20, 10 and 10, for a total of 100. Only
                // judged pillars count toward the overall mean.
                var pl = new BizSumPillar { Key = "sales", Name = L("المبيعات", "Sales"), Screen = "SalesAnalysis", Weight = 20 };
                // A previous window counts only when it was read and had at least one invoice or
                // return. Otherwise every comparison below is marked as having no previous value.
                bool hasP = sp != null && sp.Ok && (sp.Inv > 0 || sp.Ret > 0);
                // Growth is NaN when there is no usable previous net. For example, a previous net
                // of 8,000 and a current net of 9,200 give 15%.
                double nGro = hasP && sp.Net > 0.005 ? (sc.Net - sp.Net) / sp.Net * 100.0 : double.NaN;
                // Returns are measured against gross invoices, not net. For example, 600 returned
                // on 10,000 gross gives 6%.
                double rPct = sc.Gross > 0.005 ? sc.RetVal / sc.Gross * 100.0 : 0;
                double prPct = hasP && sp.Gross > 0.005 ? sp.RetVal / sp.Gross * 100.0 : 0;
                // Average invoice divides net, after returns, by the count of invoices only.
                double avg = sc.Inv > 0 ? sc.Net / sc.Inv : 0;
                double pAvg = hasP && sp.Inv > 0 ? sp.Net / sp.Inv : 0;
                // When there is no previous window, the previous value is passed as 0 with HasPrev
                // false, so the display can tell "no comparison" from a real zero.
                pl.Metrics.Add(M("ns", L("صافي المبيعات", "Net sales"), sc.Net, hasP ? sp.Net : 0, hasP, "n", false, L("الفواتير بعد الخصم ناقص المرتجعات", "invoices after discount less returns")));
                pl.Metrics.Add(M("inv", L("عدد الفواتير", "Invoices"), sc.Inv, hasP ? sp.Inv : 0, hasP, "c", false, ""));
                pl.Metrics.Add(M("avg", L("متوسط الفاتورة", "Average invoice"), avg, pAvg, hasP && sp.Inv > 0, "n", false, ""));
                pl.Metrics.Add(M("cust", L("العملاء المشترون", "Buying customers"), sc.Custs, hasP ? sp.Custs : 0, hasP, "c", false,
                    sc.NewCusts > 0 ? L("منهم جدد ", "new ") + N(sc.NewCusts) : ""));
                pl.Metrics.Add(M("ret", L("المرتجعات من المبيعات", "Returns to sales"), rPct, prPct, hasP, "%", true, N(sc.RetVal)));
                // Invoice margin is shown only with profit permission and a positive net, which
                // keeps the division away from zero and negative bases.
                if (req.AllowProfit && sc.Net > 0.005)
                {
                    double gmi = sc.Profit / sc.Net * 100.0;
                    double pGmi = hasP && sp.Net > 0.005 ? sp.Profit / sp.Net * 100.0 : 0;
                    pl.Metrics.Add(M("gmi", L("هامش ربح الفواتير", "Invoice gross margin"), gmi, pGmi, hasP && sp.Net > 0.005, "%", false, N(sc.Profit)));
                }
                // A window with no invoices and no positive net is left unjudged (-1). This
                // includes a window that holds only returns.
                if (sc.Inv == 0 && sc.Net < 0.005) { pl.Score = -1; pl.Verdict = L("لا مبيعات في الفترة.", "No sales in the period."); }
                else
                {
                    // With no comparison the start is a neutral 60. Otherwise growth is banded:
                    // 15% lies between the points 10→80 and 25→95, giving 80 + 15×5/15 = 85, and
                    // anything at or below -30% scores 15.
                    double nS = double.IsNaN(nGro) ? 60 : Band(nGro, new[] { -30.0, 15, -10.0, 40, 0.0, 60, 10.0, 80, 25.0, 95 });
                    // Returns above 10% of gross cost 15 points, and returns above 5% cost 8.
                    if (rPct > 10) nS -= 15; else if (rPct > 5) nS -= 8;
                    double lostPct = sc.PrevCusts > 0 ? sc.Lost * 100.0 / sc.PrevCusts : 0;
                    // Customer loss costs 10 points only with at least ten previous buyers and
                    // more than half lost. The ten-buyer floor keeps small customer bases from
                    // swinging the score.
                    if (sc.PrevCusts >= 10 && lostPct > 50) nS -= 10;
                    // The clamp keeps the penalties from pushing the score below 0.
                    pl.Score = Clamp(nS);
                    pl.Verdict = double.IsNaN(nGro)
                        ? L("صافي المبيعات " + N(sc.Net) + " من " + N(sc.Inv) + " فاتورة و" + N(sc.Custs) + " عميلاً (لا فترة سابقة للمقارنة).",
                            "Net sales of " + N(sc.Net) + " from " + N(sc.Inv) + " invoices and " + N(sc.Custs) + " customers (no previous period to compare).")
                        : L("صافي المبيعات " + N(sc.Net) + " " + Move(nGro, true) + " عن الفترة السابقة، من " + N(sc.Inv) + " فاتورة و" + N(sc.Custs) + " عميلاً" + (sc.NewCusts > 0 ? " منهم " + N(sc.NewCusts) + " جديد" : "") + ".",
                            "Net sales of " + N(sc.Net) + ", " + Move(nGro, false) + " against the previous period, from " + N(sc.Inv) + " invoices and " + N(sc.Custs) + " customers" + (sc.NewCusts > 0 ? " (" + N(sc.NewCusts) + " new)" : "") + ".");
                    // A fall of 10% or more is a warning, and a fall of 25% or more is bad.
                    if (!double.IsNaN(nGro) && nGro <= -10) risks.Add(new FinAnaFinding { Sev = nGro <= -25 ? "bad" : "warn", Text = L("المبيعات انخفضت " + Pc(-nGro) + " عن الفترة السابقة.", "Sales fell " + Pc(-nGro) + " against the previous period.") });
                    if (!double.IsNaN(nGro) && nGro >= 10) pos.Add(L("المبيعات نمت " + Pc(nGro) + " عن الفترة السابقة.", "Sales grew " + Pc(nGro) + " against the previous period."));
                    if (rPct > 5) risks.Add(new FinAnaFinding { Sev = rPct > 10 ? "bad" : "warn", Text = L("المرتجعات " + Pc(rPct) + " من المبيعات.", "Returns are " + Pc(rPct) + " of sales.") });
                    // The lost-customer risk starts at 40%, below the 50% score penalty, so a loss
                    // can be flagged without being penalised.
                    if (sc.PrevCusts >= 10 && lostPct > 40) { risks.Add(new FinAnaFinding { Sev = "warn", Text = L(sc.Lost + " عميلاً اشتروا في الفترة السابقة ولم يشتروا في هذه (" + Pc(lostPct) + ").", sc.Lost + " customers who bought in the previous period did not buy in this one (" + Pc(lostPct) + ").") }); acts.Add(L("تواصل مع العملاء الذين توقفوا عن الشراء (قائمتهم في «تحليل حالة العملاء»).", "Reach out to the customers who stopped buying (listed in Customer analysis).")); }
                    // A positive is noted when new buyers are at least 20% of all buyers in the
                    // window.
                    if (sc.NewCusts > 0 && sc.Custs > 0 && sc.NewCusts * 100.0 / sc.Custs >= 20) pos.Add(L(sc.NewCusts + " عميلاً جديداً اشتروا لأول مرة في الفترة.", sc.NewCusts + " new customers bought for the first time in the period."));
                    if (!double.IsNaN(nGro) && nGro <= -10) acts.Add(L("افتح «تحليل المبيعات والربحية» ← «لماذا؟» لمعرفة المواد والعملاء وراء التراجع.", "Open Sales and profitability → Why? to see the items and customers behind the decline."));
                }
                // Status maps the finished score to the pillar's status key and text before the
                // pillar is stored.
                Status(pl, ar); res.Pillars.Add(pl);
            }

            // ---------------- P2 Profitability ----------------
            if (req.AllowFinance && fin != null)
            {
                // Profitability carries the largest weight, 25. Its figures come from the ledger,
                // not from the invoice read.
                var pl = new BizSumPillar { Key = "profit", Name = L("الربحية", "Profitability"), Screen = "FinAnalysis", Weight = 25 };
                FinAnaKpi np = K("np"); FinAnaRatio gmr = R("gm"), nmr = R("nm");
                FinAnaKpi ns = K("ns");
                if (ns != null) pl.Metrics.Add(M("ns", L("صافي المبيعات (الدفاتر)", "Net sales (ledger)"), ns.Value, ns.Prev, ns.HasPrev, "n", false, ""));
                if (gmr != null && gmr.HasValue) pl.Metrics.Add(M("gm", L("هامش مجمل الربح", "Gross margin"), gmr.Value, gmr.Prev, gmr.HasPrev, "%", false, ""));
                if (np != null) pl.Metrics.Add(M("np", np.Name, np.Value, np.Prev, np.HasPrev, "n", false, nmr != null && nmr.HasValue ? L("الهامش ", "Margin ") + Pc(nmr.Value) : ""));
                FinAnaKpi eb = K("ebitda");
                if (eb != null) pl.Metrics.Add(M("ebitda", "EBITDA", eb.Value, eb.Prev, eb.HasPrev, "n", false, eb.Sub));
                // Without ledger net sales or a net margin ratio, profitability is left unjudged.
                // Its metrics are still shown.
                if (ns == null || Math.Abs(ns.Value) < 0.005 || nmr == null || !nmr.HasValue)
                { pl.Score = -1; pl.Verdict = L("لا إيراد في الدفاتر للفترة فلا حكم على الربحية.", "No ledger revenue for the period, so no verdict on profitability."); }
                else
                {
                    // The score is banded on net margin. A 12% margin lies between 10→78 and
                    // 15→92, giving 78 + 2×14/5 = 83.6, and the clamp rounds that to 84.
                    double pS = Band(nmr.Value, new[] { -10.0, 10, 0.0, 35, 5.0, 60, 10.0, 78, 15.0, 92, 25.0, 100 });
                    // A gross margin more than 3 points below the previous period costs 8. The
                    // same test raises the warning further down.
                    if (gmr != null && gmr.HasValue && gmr.HasPrev && gmr.Value < gmr.Prev - 3) pS -= 8;
                    pl.Score = Clamp(pS);
                    // The verdict text branches on the sign of net profit, and a loss is shown as
                    // a positive amount.
                    pl.Verdict = np.Value >= 0
                        ? L("صافي الربح " + N(np.Value) + " بهامش " + Pc(nmr.Value) + (gmr != null && gmr.HasValue ? "، ومجمل الربح " + Pc(gmr.Value) + " من المبيعات" : "") + ".",
                            "Net profit of " + N(np.Value) + " at a " + Pc(nmr.Value) + " margin" + (gmr != null && gmr.HasValue ? ", gross margin " + Pc(gmr.Value) : "") + ".")
                        : L("الفترة بخسارة صافية " + N(-np.Value) + " (" + Pc(nmr.Value) + " من المبيعات).",
                            "The period made a net loss of " + N(-np.Value) + " (" + Pc(nmr.Value) + " of sales).");
                    // A net loss is always a bad risk. Without a loss, a net margin of 10% or more
                    // is noted as a positive.
                    if (np.Value < 0) risks.Add(new FinAnaFinding { Sev = "bad", Text = L("الفترة بخسارة صافية " + N(-np.Value) + ".", "The period made a net loss of " + N(-np.Value) + ".") });
                    else if (nmr.Value >= 10) pos.Add(L("هامش صافي الربح " + Pc(nmr.Value) + ".", "Net profit margin is " + Pc(nmr.Value) + "."));
                    if (gmr != null && gmr.HasValue && gmr.HasPrev && gmr.Value < gmr.Prev - 3) risks.Add(new FinAnaFinding { Sev = "warn", Text = L("هامش مجمل الربح تراجع من " + Pc(gmr.Prev) + " إلى " + Pc(gmr.Value) + ".", "Gross margin slipped from " + Pc(gmr.Prev) + " to " + Pc(gmr.Value) + ".") });
                }
                Status(pl, ar); res.Pillars.Add(pl);
            }

            // ---------------- P3 Expenses ----------------
            if (req.AllowFinance && exp != null)
            {
                var pl = new BizSumPillar { Key = "expenses", Name = L("المصاريف", "Expenses"), Screen = "ExpenseAnalysis", Weight = 15 };
                // Expense metrics pass upBad true, so a rise reads as worse.
                pl.Metrics.Add(M("total", L("إجمالي المصاريف", "Total expenses"), exp.Total, exp.Prev, exp.HasPrev, "n", true, ""));
                if (exp.HasRatio) pl.Metrics.Add(M("ratio", L("المصاريف إلى المبيعات", "Expenses to sales"), exp.Ratio, exp.RatioPrev, exp.HasRatioPrev, "%", true, ""));
                // The side note gives the fixed base as a share of the average month. For example,
                // 4,000 against 10,000 shows as 40%.
                pl.Metrics.Add(M("fixed", L("القاعدة الثابتة الشهرية", "Fixed monthly base"), exp.FixedMonthly, 0, false, "n", true,
                    exp.MonthAvg > 0.005 ? Pc(exp.FixedMonthly / exp.MonthAvg * 100.0) + L(" من متوسط الشهر", " of the monthly average") : ""));
                // Only anomalies whose severity is not "info" count as control notes.
                int anoms = exp.Anomalies.Count(a => a.Sev != "info");
                pl.Metrics.Add(M("anom", L("ملاحظات رقابية مهمة", "Important control notes"), anoms, 0, false, "c", true, ""));
                // The score is taken as is from the expense analysis. It is not recomputed or
                // clamped here.
                pl.Score = exp.Health;
                // The first entry of Groups is named as the leading expense in the verdict.
                ExpAnaAcc lead = exp.Groups.FirstOrDefault();
                pl.Verdict = Math.Abs(exp.Total) < 0.005
                    ? L("لا مصاريف مسجّلة في الفترة.", "No expenses booked in the period.")
                    : L("المصاريف " + N(exp.Total) + (exp.HasRatio ? " تعادل " + Pc(exp.Ratio) + " من المبيعات" : "") + (lead != null ? "، أكبرها «" + lead.Name + "» " + Pc(lead.Share) : "") + (anoms > 0 ? "، و" + N(anoms) + " ملاحظة رقابية تحتاج مراجعة" : "") + ".",
                        "Expenses of " + N(exp.Total) + (exp.HasRatio ? ", " + Pc(exp.Ratio) + " of sales" : "") + (lead != null ? ", led by \"" + lead.Name + "\" at " + Pc(lead.Share) : "") + (anoms > 0 ? ", with " + anoms + " control note(s) to review" : "") + ".");
                // From the expense analysis, at most two bad-or-warn findings become risks, one
                // good finding becomes a positive and two recommendations become actions.
                foreach (FinAnaFinding f in exp.Findings.Where(f => f.Sev == "bad" || f.Sev == "warn").Take(2)) risks.Add(f);
                foreach (FinAnaFinding f in exp.Findings.Where(f => f.Sev == "good").Take(1)) pos.Add(f.Text);
                foreach (string s in exp.Recs.Take(2)) acts.Add(s);
                // When the last month looks under-booked, a note is added so its expense and
                // profit figures are read as provisional.
                if (exp.LastIncomplete) res.Notes.Add(L("قيود آخر شهر في الفترة تبدو ناقصة: أرقام المصاريف والربح لذلك الشهر قد تتغير بعد اكتمالها.", "The period's last month looks under-booked: its expense and profit figures may change once it is complete."));
                Status(pl, ar); res.Pillars.Add(pl);
            }

            // ---------------- P4 Liquidity and position ----------------
            if (req.AllowFinance && fin != null)
            {
                // Liquidity also needs AllowFinance and the financial analysis, like
                // profitability.
                var pl = new BizSumPillar { Key = "liquidity", Name = L("السيولة والمركز المالي", "Liquidity and position"), Screen = "FinAnalysis", Weight = 20 };
                FinAnaKpi cash = K("cash"), wc = K("wc");
                FinAnaRatio cr = R("cr");
                if (cash != null) pl.Metrics.Add(M("cash", L("النقدية", "Cash"), cash.Value, cash.Prev, cash.HasPrev, "n", false, L("مقابل بداية الفترة", "vs period start")));
                if (wc != null) pl.Metrics.Add(M("wc", L("رأس المال العامل", "Working capital"), wc.Value, wc.Prev, wc.HasPrev, "n", false, ""));
                if (cr != null && cr.HasValue) pl.Metrics.Add(M("cr", L("نسبة التداول", "Current ratio"), cr.Value, cr.Prev, cr.HasPrev, "x", false, ""));
                // Runway is shown only when there is a burn. Its value and any -1 come as is from
                // the financial analysis.
                if (fin.Burn > 0) pl.Metrics.Add(M("runway", L("مدى النقدية", "Cash runway"), fin.Runway, 0, false, "m", false, L("الحرق الشهري ", "monthly burn ") + N(fin.Burn)));
                // The financial health score is used when it is rated. Otherwise the current ratio
                // is banded: 1.2 lies between 1.0→45 and 1.5→75, giving 45 + 30×0.4 = 57. With
                // neither, the pillar is unjudged.
                pl.Score = fin.Health >= 0 ? fin.Health : (cr != null && cr.HasValue ? Clamp(Band(cr.Value, new[] { 0.5, 15.0, 1.0, 45, 1.5, 75, 2.0, 92 })) : -1);
                pl.Verdict = L("مؤشر الصحة المالية " + (fin.Health >= 0 ? fin.Health + " (" + fin.HealthText + ")" : "بلا حكم") + (cash != null ? "، النقدية " + N(cash.Value) : "") + (cr != null && cr.HasValue ? " ونسبة التداول " + cr.Value.ToString("0.##", CultureInfo.InvariantCulture) : "") + (fin.Burn > 0 && fin.Runway >= 0 ? "، وتكفي " + fin.Runway.ToString("0.#", CultureInfo.InvariantCulture) + " شهراً بمعدل الحرق" : "") + ".",
                    "Financial health score " + (fin.Health >= 0 ? fin.Health + " (" + fin.HealthText + ")" : "not rated") + (cash != null ? ", cash " + N(cash.Value) : "") + (cr != null && cr.HasValue ? ", current ratio " + cr.Value.ToString("0.##", CultureInfo.InvariantCulture) : "") + (fin.Burn > 0 && fin.Runway >= 0 ? ", lasting " + fin.Runway.ToString("0.#", CultureInfo.InvariantCulture) + " months at the burn rate" : "") + ".");
                // A rated runway under 6 months is a warning, and under 3 months it is bad.
                if (fin.Burn > 0 && fin.Runway >= 0 && fin.Runway < 6) risks.Add(new FinAnaFinding { Sev = fin.Runway < 3 ? "bad" : "warn", Text = L("النقدية تكفي " + fin.Runway.ToString("0.#", CultureInfo.InvariantCulture) + " شهراً فقط بمعدل الحرق الحالي.", "Cash lasts only " + fin.Runway.ToString("0.#", CultureInfo.InvariantCulture) + " months at the current burn rate.") });
                // Up to two bad and two good financial findings and two financial recommendations
                // are passed on. Only this pillar does so, which keeps them from appearing twice.
                foreach (FinAnaFinding f in fin.Findings.Where(f => f.Sev == "bad").Take(2)) risks.Add(f);
                foreach (FinAnaFinding f in fin.Findings.Where(f => f.Sev == "good").Take(2)) pos.Add(f.Text);
                foreach (string s in fin.Recs.Take(2)) acts.Add(s);
                // When the financial figures come from the automatic classification, a note says
                // so.
                if (fin.Source == "auto") res.Notes.Add(L("الأرقام المالية من تصنيف آلي لدليل الحسابات؛ ربط القوائم المالية يجعلها مطابقة لقوائمك.", "Financial figures come from an automatic chart-of-accounts classification; mapping the financial statements makes them match your statements."));
                Status(pl, ar); res.Pillars.Add(pl);
            }

            // ---------------- P5 Receivables and collection ----------------
            if (req.AllowCustomers && fin != null)
            {
                // The receivables block reads position lines and ratios from the financial
                // analysis. The lost-customer metric comes from the sales read when that read
                // exists.
                var pl = new BizSumPillar { Key = "receivables", Name = L("الذمم المدينة والتحصيل", "Receivables and collection"), Screen = "CustomerAnalysis", Weight = 10 };
                FinAnaLine ar0 = Ln("ar");
                FinAnaRatio dso = R("dso");
                // Receivables compare the period end with the period start, so HasPrev is always
                // true here. A rise reads as worse.
                if (ar0 != null) pl.Metrics.Add(M("ar", L("الذمم المدينة", "Receivables"), ar0.Cur, ar0.Prev, true, "n", true, L("مقابل بداية الفترة", "vs period start")));
                if (dso != null && dso.HasValue) pl.Metrics.Add(M("dso", L("متوسط أيام التحصيل", "Days sales outstanding"), dso.Value, dso.Prev, dso.HasPrev, "d", true, ""));
                // The lost-customer count can show without sales permission, because sales are
                // read for customer permission too.
                if (sc != null && sc.PrevCusts > 0) pl.Metrics.Add(M("lost", L("عملاء توقفوا عن الشراء", "Customers who stopped buying"), sc.Lost, 0, false, "c", true, L("من ", "of ") + sc.PrevCusts + L(" اشتروا في الفترة السابقة", " who bought last period")));
                // No receivables, or receivables with no DSO, leave the pillar unjudged, with a
                // verdict that says which case applies.
                if (ar0 == null || Math.Abs(ar0.Cur) < 0.005)
                { pl.Score = -1; pl.Verdict = L("لا ذمم مدينة قائمة في نهاية الفترة.", "No receivables outstanding at the period end."); }
                else if (dso == null || !dso.HasValue)
                { pl.Score = -1; pl.Verdict = L("الذمم المدينة " + N(ar0.Cur) + " ولا مبيعات لحساب أيام التحصيل.", "Receivables of " + N(ar0.Cur) + " with no sales to compute collection days."); }
                else
                {
                    // The score falls as days rise. At 75 days, between 60→70 and 90→50, the score
                    // is 70 - 20×15/30 = 60. At 30 days or less it is 92, and beyond 180 days it
                    // is 20.
                    double csv = Band(dso.Value, new[] { 30.0, 92, 45.0, 82, 60.0, 70, 90.0, 50, 120.0, 35, 180.0, 20 });
                    // DSO more than 15 days above the previous period costs 8 points.
                    if (dso.HasPrev && dso.Value > dso.Prev + 15) csv -= 8;
                    pl.Score = Clamp(csv);
                    pl.Verdict = L("الذمم المدينة " + N(ar0.Cur) + " وتُحصَّل في " + N(dso.Value) + " يوماً في المتوسط" + (dso.HasPrev ? " مقابل " + N(dso.Prev) + " في الفترة السابقة" : "") + ".",
                        "Receivables of " + N(ar0.Cur) + ", collected in " + N(dso.Value) + " days on average" + (dso.HasPrev ? " against " + N(dso.Prev) + " in the previous period" : "") + ".");
                    // Over 90 days is a warning and over 150 days is bad, and both add the ageing
                    // action. At 45 days or less, fast collection is noted as a positive.
                    if (dso.Value > 90) { risks.Add(new FinAnaFinding { Sev = dso.Value > 150 ? "bad" : "warn", Text = L("التحصيل بطيء: " + N(dso.Value) + " يوماً في المتوسط.", "Collection is slow: " + N(dso.Value) + " days on average.") }); acts.Add(L("راجع أعمار الذمم وأوقف البيع الآجل للعملاء المتأخرين (تحليل حالة العملاء ← المخاطر).", "Review receivable ageing and stop credit sales to late payers (Customer analysis → Risks).")); }
                    else if (dso.Value <= 45) pos.Add(L("التحصيل سريع: " + N(dso.Value) + " يوماً.", "Collection is fast: " + N(dso.Value) + " days."));
                }
                Status(pl, ar); res.Pillars.Add(pl);
            }

            // ---------------- P6 Inventory ----------------
            if (req.AllowStock && fin != null)
            {
                // Inventory needs AllowStock and the financial analysis. Its value and days both
                // come from the ledger.
                var pl = new BizSumPillar { Key = "stock", Name = L("المخزون", "Inventory"), Screen = "StockAnalysis", Weight = 10 };
                FinAnaLine iv = Ln("inv");
                FinAnaRatio dio = R("dio");
                // Inventory value passes upBad false, while days of inventory pass upBad true.
                if (iv != null) pl.Metrics.Add(M("inv", L("قيمة المخزون", "Inventory value"), iv.Cur, iv.Prev, true, "n", false, L("مقابل بداية الفترة", "vs period start")));
                if (dio != null && dio.HasValue) pl.Metrics.Add(M("dio", L("أيام تغطية المخزون", "Days inventory outstanding"), dio.Value, dio.Prev, dio.HasPrev, "d", true, ""));
                // Zero inventory, or inventory with no cost of sales for days, leaves the pillar
                // unjudged.
                if (iv == null || Math.Abs(iv.Cur) < 0.005)
                { pl.Score = -1; pl.Verdict = L("لا مخزون في نهاية الفترة (نشاط خدمي أو مخزون غير مقيّد).", "No inventory at the period end (a service business or unbooked stock)."); }
                else if (dio == null || !dio.HasValue)
                { pl.Score = -1; pl.Verdict = L("المخزون " + N(iv.Cur) + " ولا تكلفة مبيعات لحساب أيام التغطية.", "Inventory of " + N(iv.Cur) + " with no cost of sales to compute its days."); }
                else
                {
                    // The score falls as days rise. At 100 days, between 90→65 and 120→50, the
                    // score is 65 - 15×10/30 = 60.
                    double dvN = Band(dio.Value, new[] { 30.0, 92, 60.0, 80, 90.0, 65, 120.0, 50, 180.0, 32, 365.0, 15 });
                    // Inventory growth since the period start is NaN when the start value is near
                    // zero. A start of 50,000 and an end of 65,000 give 30%.
                    double gIv = Math.Abs(iv.Prev) > 0.005 ? (iv.Cur - iv.Prev) / Math.Abs(iv.Prev) * 100 : double.NaN;
                    FinAnaKpi nsK = fin.Kpis.FirstOrDefault(k => k.Key == "ns");
                    // Ledger sales growth against the previous period is NaN without a positive
                    // previous value.
                    double gSa = nsK != null && nsK.HasPrev && nsK.Prev > 0.005 ? (nsK.Value - nsK.Prev) / nsK.Prev * 100 : double.NaN;
                    // Inventory growing more than 20 points faster than sales costs 8. For
                    // example, inventory up 30% with sales up 5% leaves a gap of 25.
                    if (!double.IsNaN(gIv) && !double.IsNaN(gSa) && gIv - gSa > 20) dvN -= 8;
                    pl.Score = Clamp(dvN);
                    pl.Verdict = L("المخزون " + N(iv.Cur) + " يغطي " + N(dio.Value) + " يوماً من تكلفة المبيعات" + (!double.IsNaN(gIv) ? "، و" + Move(gIv, true) + " منذ بداية الفترة" : "") + ".",
                        "Inventory of " + N(iv.Cur) + " covers " + N(dio.Value) + " days of cost of sales" + (!double.IsNaN(gIv) ? ", " + Move(gIv, false) + " since the period start" : "") + ".");
                    // Stock covering more than 180 days adds a warning and the frozen-stock
                    // action.
                    if (dio.Value > 180) { risks.Add(new FinAnaFinding { Sev = "warn", Text = L("المخزون يكفي " + N(dio.Value) + " يوماً: رأس مال مجمّد.", "Inventory covers " + N(dio.Value) + " days: tied-up capital.") }); acts.Add(L("افتح «التحليل الذكي للمخزون» ← المجمّد لتصريف الأصناف الراكدة.", "Open Inventory intelligence → Frozen to clear slow-moving items.")); }
                    // Fast turnover (60 days or less) is noted as a positive only when the
                    // buying-ahead risk did not fire.
                    if (!double.IsNaN(gIv) && !double.IsNaN(gSa) && gIv - gSa > 20) risks.Add(new FinAnaFinding { Sev = "warn", Text = L("المخزون " + Move(gIv, true) + " والمبيعات " + Move(gSa, true) + ": الشراء يسبق البيع.", "Inventory " + Move(gIv, false) + " while sales " + Move(gSa, false) + ": buying is ahead of selling.") });
                    else if (dio.Value <= 60) pos.Add(L("المخزون يدور سريعاً (" + N(dio.Value) + " يوماً).", "Inventory turns quickly (" + N(dio.Value) + " days)."));
                }
                Status(pl, ar); res.Pillars.Add(pl);
            }

            // ---------------- overall verdict ----------------
            var judged = res.Pillars.Where(p => p.Score >= 0).ToList();
            // Weighted mean over judged pillars only. Sales 85 (weight 20), Profitability 84
            // (weight 25) and Liquidity 57 (weight 20) give 4940/65 = 76, which reads as good.
            // With no judged pillar the score is -1.
            double wSum = judged.Sum(p => p.Weight);
            res.Score = wSum > 0 ? (int)Math.Round(judged.Sum(p => p.Score * p.Weight) / wSum) : -1;
            // Status keys use three bands plus "na". StatusText splits the weak band at 35, and
            // the overall labels for the middle and bottom bands differ from the pillar labels.
            res.Status = res.Score < 0 ? "na" : res.Score >= 75 ? "good" : res.Score >= 55 ? "ok" : "weak";
            res.StatusText = res.Score < 0 ? L("لا حكم", "No verdict")
                : res.Score >= 75 ? L("جيد", "Good")
                : res.Score >= 55 ? L("مستقر", "Stable")
                : res.Score >= 35 ? L("يحتاج انتباهاً", "Needs attention")
                : L("حرج", "Critical");

            // Both orderings are stable, so ties keep pillar order. With a single judged pillar,
            // or all scores equal, both pick the same pillar and the strongest/weakest clause is
            // left out.
            BizSumPillar weakest = judged.OrderBy(p => p.Score).FirstOrDefault();
            BizSumPillar strongest = judged.OrderByDescending(p => p.Score).FirstOrDefault();
            if (res.Score >= 0)
                res.Reading.Add(L("حالة العمل " + res.StatusText + " بدرجة " + res.Score + " من 100" + (strongest != null && weakest != null && strongest != weakest ? "؛ أقوى الأركان «" + strongest.Name + "» وأضعفها «" + weakest.Name + "»." : "."),
                    "Business condition is " + res.StatusText.ToLowerInvariant() + " at " + res.Score + " out of 100" + (strongest != null && weakest != null && strongest != weakest ? "; the strongest area is \"" + strongest.Name + "\" and the weakest \"" + weakest.Name + "\"." : ".")));
            // Each pillar's verdict follows in pillar order, unjudged ones included, so the
            // reading explains why a pillar has no score.
            foreach (BizSumPillar p in res.Pillars) if (!string.IsNullOrEmpty(p.Verdict)) res.Reading.Add(p.Verdict);

            // Severity rank for sorting risks. A severity not in this map sorts last (4).
            var sevOrd = new Dictionary<string, int> { { "bad", 0 }, { "warn", 1 }, { "info", 2 }, { "good", 3 } };
            // Duplicates by text keep their first occurrence. The stable sort then puts bad before
            // warn while keeping pillar order within a severity, and at most seven risks are kept.
            res.Risks = risks.GroupBy(f => f.Text).Select(g => g.First()).OrderBy(f => sevOrd.ContainsKey(f.Sev) ? sevOrd[f.Sev] : 4).Take(7).ToList();
            // Distinct keeps first-seen order, so the earlier pillars win the six places.
            res.Positives = pos.Distinct().Take(6).ToList();
            res.Actions = acts.Distinct().Take(6).ToList();
            // The actions list is never left empty. A standing reminder fills it when no pillar
            // added an action.
            if (res.Actions.Count == 0) res.Actions.Add(L("لا إجراء عاجل؛ راجع هذا الملخص شهرياً وافتح الركن الأضعف للتفاصيل.", "No urgent action; review this summary monthly and open the weakest area for details."));

            // ---------------- monthly series for the charts ----------------
            var months = new List<string>();
            // The series starts at the first of To's month and steps back eleven months, giving
            // twelve labels that end with the requested month.
            var seed = new DateTime(to.Year, to.Month, 1);
            // Labels use the yyyy-MM form, which matches the keys of the SQL month grouping, and
            // they are matched by text against the diagnostics' month labels.
            for (int i = 11; i >= 0; i--) months.Add(seed.AddMonths(-i).ToString("yyyy-MM", CultureInfo.InvariantCulture));
            foreach (string m in months)
            {
                var bm = new BizSumMonth { Label = m };
                double sv2;
                // A month missing from the sales map keeps its default Sales value.
                if (sm != null && sm.TryGetValue(m, out sv2)) bm.Sales = Math.Round(sv2, 2);
                if (req.AllowFinance && fin != null)
                {
                    FinAnaMonth fm = fin.Months.FirstOrDefault(x => x.Label == m);
                    // Ledger revenue fills Sales only when there is no sales map at all, so
                    // invoice-based and ledger-based figures are not mixed within one read.
                    if (fm != null) { bm.Net = fm.Net; bm.Cash = fm.CashEnd; bm.HasFin = true; if (sm == null) bm.Sales = fm.Revenue; }
                    ExpAnaMonth em = exp != null ? exp.Months.FirstOrDefault(x => x.Label == m) : null;
                    // The expense analysis's month total is preferred. The ledger's operating
                    // expenses are used only when that month is missing from it.
                    if (em != null) bm.Expenses = em.Total; else if (fm != null) bm.Expenses = fm.Opex;
                }
                res.Months.Add(bm);
            }

            // Ok is set only here, after every pillar and month has been built.
            res.Ok = true; res.Millis = sw.ElapsedMilliseconds;
            return res;
        }

        /// <summary>
        /// Sales read from the tblSaleInvoice header: invoices, returns, their values, profit and buying customers
        /// for the current and the previous window; the customers whose first invoice falls in the current window
        /// (-1 when nothing was sold before it, so "new" cannot be told); the customers of the previous window who
        /// bought again in this one or did not; and net sales per month for the twelve months ending with the
        /// requested one. A customer is the invoice's CSAid where that column exists and names a listed customer,
        /// otherwise its debit account for a sale and its credit account for a return.
        /// </summary>
        static async Task<Tuple<SalesWin, SalesWin, Dictionary<string, double>>> SalesAsync(string cs, DateTime from, DateTime to, DateTime pFrom, int branch)
        {
            // ds holds the current window and dsP the previous one. The month map uses ordinal
            // keys to match the exact yyyy-MM strings.
            var ds = new SalesWin(); var dsP = new SalesWin(); var prof = new Dictionary<string, double>(StringComparer.Ordinal);
            // All commands share this one connection, because the #cs temporary table exists only
            // in this session.
            using (var conn = new SqlConnection(cs))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // the top-level customer list, held once with a unique index for every read below
                const string pre = "IF OBJECT_ID('tempdb..#cs') IS NOT NULL DROP TABLE #cs; " +
                    "SELECT DISTINCT AID INTO #cs FROM tblCustSupp WHERE MType = 1 AND ISNULL(AID,0) > 0; " +
                    "CREATE UNIQUE CLUSTERED INDEX IX_cs ON #cs(AID);";
                // Dropping #cs first lets the batch run even if this session already holds the
                // table. The unique clustered index backs the EXISTS test and the join in every
                // query below.
                using (var cmd = new SqlCommand(pre, conn)) { cmd.CommandTimeout = 120; await cmd.ExecuteNonQueryAsync().ConfigureAwait(false); }
                bool csaid;
                // COL_LENGTH yields NULL when CSAid is missing, so the customer expression
                // mentions CSAid only when the column exists.
                using (var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH('tblSaleInvoice','CSAid') IS NULL THEN 0 ELSE 1 END", conn))
                    csaid = Convert.ToInt32(await cmd.ExecuteScalarAsync().ConfigureAwait(false)) == 1;
                // CROSS APPLY picks one customer account per row. The LEFT JOIN keeps rows whose
                // account is not a listed customer, with cu.AID null, so those rows count in
                // totals but not in customer counts, which skip NULL.
                string key = "CROSS APPLY (SELECT CASE " +
                    (csaid ? "WHEN EXISTS (SELECT 1 FROM #cs x WHERE x.AID = s.CSAid) THEN s.CSAid " : "") +
                    "WHEN s.IType = 22 THEN s.AIDdebt ELSE s.AIDcredit END AS CAID) k LEFT JOIN #cs cu ON cu.AID = k.CAID ";
                // Nulls count as zero, so a missing discount does not null out the whole amount.
                string net = "(ISNULL(s.Total,0) - ISNULL(s.Dis,0))";
                // The branch filter and its parameter are added only for a branch above zero.
                string br = branch > 0 ? " AND s.BranchID = @b" : "";

                Func<SalesWin, DateTime, DateTime, Task> readSales = async (w, f, t) =>
                {
                    // One aggregate row: the code counts IType 22 rows into Inv and IType 23 rows
                    // into Ret, with their net values, signed profit and distinct buyers among the
                    // invoice rows only.
                    string sql = "SELECT SUM(CASE WHEN s.IType = 22 THEN 1 ELSE 0 END) nI, SUM(CASE WHEN s.IType = 23 THEN 1 ELSE 0 END) nR, " +
                        "SUM(CASE WHEN s.IType = 22 THEN " + net + " ELSE 0 END) G, SUM(CASE WHEN s.IType = 23 THEN " + net + " ELSE 0 END) RV, " +
                        "SUM(CASE WHEN s.IType = 22 THEN ISNULL(s.Profit,0) ELSE -ISNULL(s.Profit,0) END) P, " +
                        "COUNT(DISTINCT CASE WHEN s.IType = 22 THEN cu.AID END) C FROM tblSaleInvoice s " + key +
                        "WHERE ISNULL(s.IsDelete,0) = 0 AND s.IType IN (22, 23) AND s.IDate >= @f AND s.IDate < @t" + br;
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.CommandTimeout = 300;
                        // The upper bound is exclusive and set to the day after t, so invoices
                        // stamped at any time on the last day are included.
                        cmd.Parameters.AddWithValue("@f", f); cmd.Parameters.AddWithValue("@t", t.AddDays(1));
                        if (branch > 0) cmd.Parameters.AddWithValue("@b", branch);
                        using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            // An aggregate with no matching rows still returns one row of NULLs,
                            // which read as zeros. Such a window is marked Ok with no sales.
                            if (await r.ReadAsync().ConfigureAwait(false))
                            {
                                Func<int, int> I = i => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
                                Func<int, double> D = i => r.IsDBNull(i) ? 0.0 : Convert.ToDouble(r.GetValue(i));
                                w.Inv = I(0); w.Ret = I(1); w.Gross = D(2); w.RetVal = D(3); w.Profit = D(4); w.Custs = I(5); w.Ok = true;
                            }
                        }
                    }
                };

                await readSales(ds, from, to).ConfigureAwait(false);
                // The previous window ends the day before from, so the two windows do not overlap.
                await readSales(dsP, pFrom, from.AddDays(-1)).ConfigureAwait(false);

                // new customers: those whose first invoice falls inside the current window
                using (var cmd = new SqlCommand(";WITH f AS (SELECT cu.AID, MIN(s.IDate) FirstD FROM tblSaleInvoice s " + key +
                    "WHERE ISNULL(s.IsDelete,0) = 0 AND s.IType = 22 AND cu.AID IS NOT NULL" + br + " GROUP BY cu.AID) SELECT COUNT(*) FROM f WHERE FirstD >= @f AND FirstD < @t", conn))
                {
                    // The first invoice date is taken over all history with no lower bound,
                    // filtered by branch when one is set, so "new" means new to that branch.
                    cmd.CommandTimeout = 300;
                    cmd.Parameters.AddWithValue("@f", from); cmd.Parameters.AddWithValue("@t", to.AddDays(1));
                    if (branch > 0) cmd.Parameters.AddWithValue("@b", branch);
                    object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    // A null scalar counts as zero new customers.
                    ds.NewCusts = o == null || o is DBNull ? 0 : Convert.ToInt32(o);
                }
                // with no sale before the window every buyer would read as new, so the count is marked unknown
                using (var pr = new SqlCommand("SELECT CASE WHEN EXISTS (SELECT 1 FROM tblSaleInvoice s WHERE ISNULL(s.IsDelete,0) = 0 AND s.IType = 22 AND s.IDate < @f" + br + ") THEN 1 ELSE 0 END", conn))
                {
                    // When no invoice exists before from, the count above is replaced by -1.
                    pr.CommandTimeout = 120;
                    pr.Parameters.AddWithValue("@f", from);
                    if (branch > 0) pr.Parameters.AddWithValue("@b", branch);
                    if (Convert.ToInt32(await pr.ExecuteScalarAsync().ConfigureAwait(false)) == 0) ds.NewCusts = -1;
                }

                // lost / kept: a customer who bought in the previous window is KEPT if they bought again in this one,
                // LOST if not
                using (var cmd = new SqlCommand(";WITH b AS (SELECT cu.AID, MAX(CASE WHEN s.IDate >= @f THEN 1 ELSE 0 END) InCur, MAX(CASE WHEN s.IDate < @f THEN 1 ELSE 0 END) InPrev FROM tblSaleInvoice s " + key +
                    "WHERE ISNULL(s.IsDelete,0) = 0 AND s.IType = 22 AND cu.AID IS NOT NULL AND s.IDate >= @pf AND s.IDate < @t" + br + " GROUP BY cu.AID) " +
                    "SELECT SUM(CASE WHEN InPrev = 1 AND InCur = 0 THEN 1 ELSE 0 END), SUM(CASE WHEN InPrev = 1 AND InCur = 1 THEN 1 ELSE 0 END), SUM(InPrev) FROM b", conn))
                {
                    // The scan covers both windows at once. InPrev and InCur mark each customer's
                    // presence on either side of from, and SUM(InPrev) gives the previous window's
                    // buyer count.
                    cmd.CommandTimeout = 300; cmd.Parameters.AddWithValue("@f", from); cmd.Parameters.AddWithValue("@pf", pFrom); cmd.Parameters.AddWithValue("@t", to.AddDays(1)); if (branch > 0) cmd.Parameters.AddWithValue("@b", branch);
                    // With no matching customers the sums are NULL and read as zero.
                    using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) { if (await r.ReadAsync().ConfigureAwait(false)) { ds.Lost = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0)); ds.Kept = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)); ds.PrevCusts = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)); } }
                }

                // net sales per month, returns subtracted, for the twelve months ending with the requested one
                DateTime histFrom = new DateTime(to.Year, to.Month, 1).AddMonths(-11);
                // The history starts at the first of the month eleven months before To's month,
                // regardless of From, and ends after To, so the last month runs only up to To.
                // Style 126 cut to seven characters gives the yyyy-MM key.
                using (var cmd = new SqlCommand("SELECT CONVERT(char(7), s.IDate, 126) Ym, SUM(CASE WHEN s.IType = 22 THEN 1 ELSE -1 END * " + net + ") N FROM tblSaleInvoice s " +
                    "WHERE ISNULL(s.IsDelete,0) = 0 AND s.IType IN (22, 23) AND s.IDate >= @f AND s.IDate < @t" + br + " GROUP BY CONVERT(char(7), s.IDate, 126)", conn))
                {
                    cmd.CommandTimeout = 300;
                    cmd.Parameters.AddWithValue("@f", histFrom); cmd.Parameters.AddWithValue("@t", to.AddDays(1));
                    if (branch > 0) cmd.Parameters.AddWithValue("@b", branch);
                    using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // GROUP BY yields each month once. Keys are trimmed before storing, and
                        // returns enter with a negative sign.
                        while (await r.ReadAsync().ConfigureAwait(false))
                            prof[Convert.ToString(r.GetValue(0)).Trim()] = r.IsDBNull(1) ? 0.0 : Convert.ToDouble(r.GetValue(1));
                    }
                }
            }
            // The previous window's Lost, Kept, PrevCusts and NewCusts stay at 0.
            return new Tuple<SalesWin, SalesWin, Dictionary<string, double>>(ds, dsP, prof);
        }

        /// <summary>
        /// Both values are rounded to two decimals for display, and a null side note becomes an
        /// empty string.
        /// </summary>
        static BizSumMetric M(string key, string name, double v, double pv, bool hp, string unit, bool upBad, string sub)
        {
            return new BizSumMetric { Key = key, Name = name, Value = Math.Round(v, 2), Prev = Math.Round(pv, 2), HasPrev = hp, Unit = unit, UpIsBad = upBad, Sub = sub != null ? sub : "" };
        }

        /// <summary>
        /// A pillar's status comes from its score: below 0 is "na", 75 and up good, 55 and up ok,
        /// else weak. The text adds a split at 35.
        /// </summary>
        static void Status(BizSumPillar p, bool ar)
        {
            p.Status = p.Score < 0 ? "na" : p.Score >= 75 ? "good" : p.Score >= 55 ? "ok" : "weak";
            p.StatusText = p.Score < 0 ? (ar ? "لا حكم" : "No verdict") : p.Score >= 75 ? (ar ? "جيد" : "Good") : p.Score >= 55 ? (ar ? "مقبول" : "Fair") : p.Score >= 35 ? (ar ? "يحتاج انتباهاً" : "Needs attention") : (ar ? "ضعيف" : "Weak");
        }

        /// <summary>
        /// Limits a score to 0-100 and rounds it. Math.Round rounds midpoints to even, so 84.5
        /// becomes 84 and 107 becomes 100.
        /// </summary>
        static int Clamp(double s) { return (int)Math.Round(Math.Max(0, Math.Min(100, s))); }

        /// <summary>
        /// pts holds (x, y) pairs with x ascending. At or below the first x it returns the first y,
        /// between points it interpolates linearly, and past the last x it returns the last y. With
        /// {0,35, 5,60}, an input of 2 gives 35 + 25×2/5 = 45.
        /// </summary>
        static double Band(double v, params double[] pts)
        {
            if (double.IsNaN(v) || pts.Length == 0) return double.NaN;
            if (v <= pts[0]) return pts[1];
            for (int i = 2; i < pts.Length; i += 2)
                if (v <= pts[i]) return pts[i - 1] + (pts[i + 1] - pts[i - 1]) * (v - pts[i - 2]) / (pts[i] - pts[i - 2]);
            return pts[pts.Length - 1];
        }

        /// <summary>
        /// The word is chosen by sign and the percentage is absolute, so zero reads as up: -12.34
        /// gives "down 12.3%".
        /// </summary>
        static string Move(double g, bool ar) { string pc = Pc(Math.Abs(g)); return ar ? (g >= 0 ? "بارتفاع " : "بانخفاض ") + pc : (g >= 0 ? "up " : "down ") + pc; }
        /// <summary>
        /// Whole numbers with thousands separators: 1234567.8 becomes "1,234,568".
        /// </summary>
        static string N(double v) { return v.ToString("#,##0", CultureInfo.InvariantCulture); }
        /// <summary>
        /// At most one decimal: 12.34 becomes "12.3%" and 12 becomes "12%".
        /// </summary>
        static string Pc(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture) + "%"; }
        /// <summary>
        /// Invariant yyyy-MM-dd, the form the window strings are passed on in.
        /// </summary>
        static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    }
}
