/*
 * Builds the summary layer of the expense analysis from figures that are already computed.
 * ExpBreakEven turns monthly sales and profit into a simplified break-even estimate. ExpVerdict
 * turns totals, ratios, anomalies and budget usage into a 0–100 health score, KPI cards,
 * severity-sorted findings and suggested actions. Both methods write into the same ExpAnaResult.
 * ExpVerdict reads the BreakEven, SafetyMargin and ContribRatio fields that ExpBreakEven sets, so
 * the break-even card and finding depend on ExpBreakEven having run first. Every user-facing
 * string is picked in Arabic or English through c.L.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics
{
    /// <summary>تحليل المصاريف: مراقبة الإنفاق والرواتب والإيجارات والاشتراكات ونقطة التعادل.</summary>
    public static partial class FinAnalysisData
    {
        /// <summary>تقدير نقطة التعادل والهامش الأمان بطريقة مبسّطة مشروحة: القاعدة الثابتة (المعلومة شهرياً) ÷ نسبة المساهمة. تقديري ويعتمد تصنيف الحسابات (متغير/ثابت) وفئات المصروفات.</summary>
        private static void ExpBreakEven(ExpAnaResult res, AnaCtx c, Dictionary<int, ExpAccStat> stats, Dictionary<string, (double Net, double Profit)> byM)
        {
            double sales = 0; int m = 0;
            double profit = 0;
            // Net is summed as sales and Profit as the invoices' profit. The month count m becomes
            // the divisor for the monthly average sales.
            foreach (KeyValuePair<string, (double Net, double Profit)> kv in byM) { sales += kv.Value.Net; profit += kv.Value.Profit; m++; }
            // At least three months and non-trivial sales are required, which also keeps the
            // division by sales away from zero. Otherwise the method returns without touching any
            // break-even field.
            if (m >= 3 && sales > 0.005)
            {
                double profitRatio = profit / sales;
                double expVarSales = 0;
                // Only accounts marked "variable" count, and DIRECT-category accounts are left
                // out. Each account contributes the sum of every value in its M series.
                expVarSales = res.Accounts.Where(a => a.Behavior == "variable" && a.Cat != "DIRECT").Sum(a => a.M.Sum());
                // Contribution ratio is the profit-to-sales ratio less the variable-to-sales ratio.
                // For example, 0.55 − 0.30 = 0.25.
                double contrib = profitRatio - expVarSales / sales;
                // At or below 0.02 nothing is set. A near-zero contribution would inflate
                // FixedMonthly / contrib; at 0.01 the break-even would be 100 times the fixed
                // base.
                if (contrib > 0.02)
                {
                    // Stored as a percentage with one decimal, so 0.25 becomes 25.0.
                    res.ContribRatio = Math.Round(contrib * 100, 1);
                    // With a FixedMonthly of 10,000 and a contribution of 0.25, the monthly
                    // break-even is 40,000 before R is applied.
                    res.BreakEven = R(res.FixedMonthly / contrib);
                    double monthlyAvgSales = sales / m;
                    // With average monthly sales of 50,000 (sales spread over m months) and a
                    // break-even of 40,000, the margin is (50,000 − 40,000) / 50,000 × 100 = 20.0.
                    // The margin goes negative when average sales sit below break-even.
                    res.SafetyMargin = Math.Round((monthlyAvgSales - res.BreakEven) / monthlyAvgSales * 100, 1);
                    res.HasBreakEven = true;
                }
            }
        }

        /// <summary>الخلاصة المركزية للمصاريف: عدادات وتنبيهات رقابية واستنتاجات ما وراء الأرقام والإجراءات المقترحة وتقدير نقطة التعادل.</summary>
        private static void ExpVerdict(ExpAnaResult res, AnaCtx c, bool showProfit)
        {
            bool ar = c.Ar;
            // Severity and kind counts are taken once and reused by the score, the KPI cards, the
            // findings and the recommendations.
            int nBad = res.Anomalies.Count(a => a.Sev == "bad"), nWarn = res.Anomalies.Count(a => a.Sev == "warn");
            int nSpike = res.Anomalies.Count(a => a.Kind == "spike"), nDup = res.Anomalies.Count(a => a.Kind == "dup"),
                nMissing = res.Anomalies.Count(a => a.Kind == "missing"), nCredit = res.Anomalies.Count(a => a.Kind == "credit");
            // Percentage change of the total against the previous period. Dividing by |Prev| keeps
            // the sign tied to the direction of change even when Prev is negative. For example,
            // Total 12,000 against Prev 10,000 gives 20. NaN marks a missing baseline, and every
            // later use checks IsNaN first.
            double dT = res.HasPrev && Math.Abs(res.Prev) > 0.005 ? (res.Total - res.Prev) / Math.Abs(res.Prev) * 100 : double.NaN;
            // Sales change needs a positive previous-sales figure, not just a non-zero one.
            double dS = res.HasPrev && res.SalesPrev > 0.005 ? (res.Sales - res.SalesPrev) / res.SalesPrev * 100 : double.NaN;
            // Year-over-year change works like dT but uses the Yoy baseline.
            double dY = res.HasYoy && Math.Abs(res.Yoy) > 0.005 ? (res.Total - res.Yoy) / Math.Abs(res.Yoy) * 100 : double.NaN;
            // Null when there is no UNCL category, so every later use checks for null first.
            ExpAnaCat uncl = res.Categories.FirstOrDefault(x => x.Code == "UNCL");
            double budgetPct = res.HasBudget && res.BudgetTotal > 0.005 ? res.BudgetActual / res.BudgetTotal * 100 : double.NaN;

            // A near-zero total gets Health −1 and no score, which keeps it apart from a genuine
            // score of 0.
            if (Math.Abs(res.Total) < 0.005)
            {
                res.Health = -1;
                res.HealthText = c.L("لا مصاريف في الفترة", "No expenses in the period");
            }
            else
            {
                double score = 100;
                // The ratio-shift penalty applies only when both periods have a ratio and the last
                // month is fully booked.
                if (res.HasRatio && res.HasRatioPrev && !res.LastIncomplete)
                {
                    double dr = res.Ratio - res.RatioPrev;
                    // A ratio drop of more than 2 points adds 0, so an improving ratio never
                    // raises the score above what the other checks give.
                    if (dr > 5) score -= 20; else if (dr > 2) score -= 10; else if (dr < -2) score += 0;
                }
                // An under-booked last month would make both changes misleading, so the growth
                // checks are skipped entirely.
                if (!res.LastIncomplete)
                {
                    if (!double.IsNaN(dT) && !double.IsNaN(dS))
                    {
                        double gap = dT - dS;
                        // For example, dT 30 and dS 10 give a gap of 20, which costs 12 points.
                        // When sales change is unavailable, only expense growth above 25% is
                        // penalised.
                        if (gap > 25) score -= 20; else if (gap > 10) score -= 12; else if (gap > 5) score -= 5;
                    }
                    else if (!double.IsNaN(dT) && dT > 25) score -= 10;
                }
                if (res.HasRatio && res.Ratio > 100) score -= 15;
                else if (res.HasRatio && res.Ratio > 60 && !res.WithDirect) score -= 8;
                // Each anomaly penalty is capped so a flood of one kind cannot wipe out the score.
                // For example, 2 spikes plus 1 bad anomaly cost min(20, 8 + 2) = 10.
                score -= Math.Min(20, nSpike * 4 + nBad * 2);
                score -= Math.Min(10, nDup * 2);
                score -= Math.Min(9, nMissing * 3);
                score -= Math.Min(9, nCredit * 3);
                if (uncl != null && uncl.Share >= 10) score -= 8;
                // These budget thresholds match the budget card's grade bands and the budget
                // finding's severity.
                if (!double.IsNaN(budgetPct))
                {
                    if (budgetPct > 125) score -= 15;
                    else if (budgetPct > 110) score -= 10;
                    else if (budgetPct > 100.5) score -= 5;
                }
                // The score is clamped to 0..100 before rounding. Continuing the example, 100 − 12
                // − 10 = 78.
                res.Health = (int)Math.Round(Math.Max(0, Math.Min(100, score)));
                // The bands are ≥80, ≥60 and ≥40, then the lowest band. The score of 78 above
                // lands in "Acceptable".
                res.HealthText = res.Health >= 80 ? c.L("منضبطة", "Under control") : res.Health >= 60 ? c.L("مقبولة", "Acceptable") : res.Health >= 40 ? c.L("تحتاج مراجعة", "Needs review") : c.L("مقلقة", "Concerning");
            }

            // ----- العدادات (بطاقات الخلاصة) -----
            res.Kpis.Add(new ExpAnaKpi
            {
                Key = "total", Name = c.L("إجمالي المصاريف", "Total expenses"), Value = res.Total, Prev = res.Prev,
                HasPrev = res.HasPrev, Unit = "n", UpIsBad = true,
                Sub = res.WithDirect ? c.L("مع التكاليف المباشرة", "including direct costs") : c.L("تشغيلية وتمويلية وزكاة", "operating, finance and Zakat"),
                Grade = double.IsNaN(dT) || res.LastIncomplete ? "na" : !double.IsNaN(dS) ? (dT <= dS + 2 ? "good" : dT <= dS + 10 ? "ok" : "weak") : (dT <= 5 ? "good" : dT <= 20 ? "ok" : "weak")
            });
            // With no previous ratio, absolute bands apply (≤30 good, ≤60 ok). Otherwise the card
            // is graded by points of change against the previous ratio.
            res.Kpis.Add(new ExpAnaKpi
            {
                Key = "ratio", Name = c.L("المصاريف إلى المبيعات", "Expenses to sales"), Value = res.Ratio, Prev = res.RatioPrev,
                HasPrev = res.HasRatioPrev, Unit = "%", UpIsBad = true,
                Sub = res.HasRatio ? (c.L("صافي المبيعات ", "Net sales ") + N(res.Sales)) : c.L("لا مبيعات في الفترة", "No sales in the period"),
                Grade = !res.HasRatio || res.LastIncomplete ? "na" : !res.HasRatioPrev ? (res.Ratio <= 30 ? "good" : res.Ratio <= 60 ? "ok" : "weak") : (res.Ratio <= res.RatioPrev + 1 ? "good" : res.Ratio <= res.RatioPrev + 5 ? "ok" : "weak")
            });
            res.Kpis.Add(new ExpAnaKpi
            {
                Key = "avg", Name = c.L("متوسط الشهر", "Monthly average"), Value = res.MonthAvg, Unit = "n",
                Sub = c.L("آخر 12 شهراً مكتملاً", "last 12 complete months"), Grade = "na"
            });
            // The subtitle shows the fixed base as a share of the monthly average. It stays empty
            // when the average is near zero, which avoids dividing by it.
            res.Kpis.Add(new ExpAnaKpi
            {
                Key = "fixed", Name = c.L("القاعدة الثابتة الشهرية", "Fixed monthly base"), Value = res.FixedMonthly, Unit = "n", Grade = "na",
                Sub = res.MonthAvg > 0.005 ? Pc(res.FixedMonthly / res.MonthAvg * 100) + c.L(" من متوسط الشهر", " of the monthly average") : ""
            });
            if (res.HasYoy) res.Kpis.Add(new ExpAnaKpi
            {
                Key = "yoy", Name = c.L("مقابل الفترة نفسها من العام الماضي", "Against the same period last year"), Value = res.Total, Prev = res.Yoy,
                HasPrev = true, Unit = "n", UpIsBad = true,
                Sub = c.L("العام الماضي ", "Last year ") + N(res.Yoy),
                Grade = double.IsNaN(dY) ? "na" : (dY <= 5 ? "good" : dY <= 20 ? "ok" : "weak")
            });
            // The projection is graded against last year's total: within 5% is good and within 20%
            // is ok. The card is ungraded when there is no last-year total.
            if (res.HasProj) res.Kpis.Add(new ExpAnaKpi
            {
                Key = "proj", Name = c.L("تقدير السنة كاملة", "Full-year projection"), Value = res.ProjYear, Prev = res.LastYearTotal,
                HasPrev = res.LastYearTotal > 0.005, Unit = "n", UpIsBad = true,
                Sub = c.L("منذ بداية السنة ", "Year to date ") + N(res.Ytd),
                Grade = res.LastYearTotal <= 0.005 ? "na" : (res.ProjYear <= res.LastYearTotal * 1.05 ? "good" : res.ProjYear <= res.LastYearTotal * 1.2 ? "ok" : "weak")
            });
            if (res.HasBudget)
            {
                res.Kpis.Add(new ExpAnaKpi
                {
                    Key = "budget", Name = c.L("استهلاك الموازنة", "Budget used"), Value = Math.Round(budgetPct, 1), Unit = "%", UpIsBad = true,
                    Sub = N(res.BudgetActual) + " / " + N(res.BudgetTotal),
                    Grade = budgetPct <= 100.5 ? "good" : budgetPct <= 110 ? "ok" : "weak"
                });
            }
            // The card needs both a computed break-even and permission to show profit figures. The
            // finding further down uses the same two conditions.
            if (res.HasBreakEven && showProfit) res.Kpis.Add(new ExpAnaKpi
            {
                Key = "be", Name = c.L("مبيعات التعادل الشهرية", "Monthly break-even sales"), Value = res.BreakEven, Unit = "n",
                Sub = c.L("هامش الأمان ", "Safety margin ") + Pc(res.SafetyMargin),
                Grade = res.SafetyMargin >= 25 ? "good" : res.SafetyMargin >= 10 ? "ok" : "weak"
            });
            // The value counts every anomaly, but the grade and subtitle consider only bad and
            // warn ones.
            res.Kpis.Add(new ExpAnaKpi
            {
                Key = "anom", Name = c.L("ملاحظات رقابية", "Control notes"), Value = res.Anomalies.Count, Unit = "c",
                Sub = nBad + nWarn == 0 ? c.L("لا ملاحظات مهمة", "no critical notes") : c.L("مهمة وتنبيهات: ", "critical and warnings: ") + (nBad + nWarn),
                Grade = nBad > 0 ? "weak" : nWarn > 0 ? "ok" : "good"
            });

            // ----- الاستنتاجات وما وراء الأرقام -----
            List<FinAnaFinding> fs = res.Findings;
            // Turns accounts into invariant-culture id strings that link a finding to rows. The
            // caller's order is kept, repeats are dropped and the list stops at 500 ids.
            Func<IEnumerable<ExpAnaAcc>, List<string>> keysOf = list => list.Select(a => a.Aid.ToString(CultureInfo.InvariantCulture)).Distinct().Take(500).ToList();
            // Leaf accounts that have a change, with the largest increase over the previous period
            // first.
            List<string> riserKeys = keysOf(res.Accounts.Where(a => !a.IsParent && a.HasChange).OrderByDescending(a => a.Cur - a.Prev));
            List<string> yoyKeys = keysOf(res.Accounts.Where(a => !a.IsParent).OrderByDescending(a => a.Cur - a.Yoy));
            // This one empty list instance is attached to every month-view and budget finding, so
            // adding to it would change all of them.
            List<string> monthKeys = new List<string>();
            Func<double, string> up = g => (g >= 0 ? "ارتفعت " : "انخفضت ") + Pc(Math.Abs(g));
            Func<double, string> upEn = g => (g >= 0 ? "rose " : "fell ") + Pc(Math.Abs(g));

            // When the last month is under-booked, the comparison is reported as info only, and
            // the judging branches below are skipped.
            if (!double.IsNaN(dT) && res.LastIncomplete)
                fs.Add(new FinAnaFinding { View = "months", Keys = monthKeys, Sev = "info", Text = c.L(
                    "المصاريف " + up(dT) + " عن الفترة السابقة" + (double.IsNaN(dS) ? "" : " والمبيعات " + up(dS)) + "، لكن آخر شهر ناقص القيود فالمقارنة غير معبّرة حتى تكتمل.",
                    "Expenses " + upEn(dT) + " against the previous period" + (double.IsNaN(dS) ? "" : " and sales " + upEn(dS)) + ", but the last month is under-booked, so the comparison is not meaningful until it is complete.") });
            else if (!double.IsNaN(dT))
            {
                if (!double.IsNaN(dS))
                {
                    // These thresholds mirror the score's gap bands. A gap above 10 points is a
                    // warning, and above 25 it is bad.
                    if (dT - dS > 10)
                        fs.Add(new FinAnaFinding { View = "accounts", Keys = riserKeys, Sev = dT - dS > 25 ? "bad" : "warn", Text = c.L(
                            "المصاريف " + up(dT) + " بينما المبيعات " + up(dS) + " عن الفترة السابقة: الإنفاق يسبق الإيراد.",
                            "Expenses " + upEn(dT) + " while sales " + upEn(dS) + " against the previous period: spending is outpacing revenue.") });
                    else if (dT < dS - 5)
                        fs.Add(new FinAnaFinding { View = "accounts", Keys = riserKeys, Sev = "good", Text = c.L(
                            "المصاريف " + up(dT) + " والمبيعات " + up(dS) + ": المصاريف تتحرك أفضل من المبيعات فكفاءة الإنفاق تتحسن.",
                            "Expenses " + upEn(dT) + " and sales " + upEn(dS) + ": expenses are moving better than sales, so spending efficiency is improving.") });
                    else
                        fs.Add(new FinAnaFinding { View = "accounts", Keys = riserKeys, Sev = "info", Text = c.L(
                            "المصاريف تتحرك مع المبيعات: " + up(dT) + " مقابل " + up(dS) + ".",
                            "Expenses move with sales: " + upEn(dT) + " against " + upEn(dS) + ".") });
                }
                else if (dT > 20) fs.Add(new FinAnaFinding { View = "accounts", Keys = riserKeys, Sev = "warn", Text = c.L("المصاريف " + up(dT) + " عن الفترة السابقة.", "Expenses " + upEn(dT) + " against the previous period.") });
            }
            // Reported only for a shift of at least 2 percentage points in either direction. A
            // higher ratio is a warning and a lower one is good.
            if (res.HasRatio && res.HasRatioPrev && Math.Abs(res.Ratio - res.RatioPrev) >= 2 && !res.LastIncomplete)
                fs.Add(new FinAnaFinding { View = "months", Keys = monthKeys, Sev = res.Ratio > res.RatioPrev ? "warn" : "good", Text = c.L(
                    "نسبة المصاريف إلى المبيعات " + Pc(res.Ratio) + " مقابل " + Pc(res.RatioPrev) + " في الفترة السابقة.",
                    "Expenses are " + Pc(res.Ratio) + " of sales against " + Pc(res.RatioPrev) + " in the previous period.") });
            if (res.HasRatio && res.Ratio > 100)
                fs.Add(new FinAnaFinding { View = "months", Keys = monthKeys, Sev = "bad", Text = c.L("المصاريف تتجاوز صافي المبيعات (" + Pc(res.Ratio) + ").", "Expenses exceed net sales (" + Pc(res.Ratio) + ").") });
            // A year-over-year change under 10% in either direction is not reported. A fall is
            // reported as good, and a rise above 25% as a warning.
            if (!double.IsNaN(dY) && Math.Abs(dY) >= 10)
                fs.Add(new FinAnaFinding { View = "accounts", Keys = yoyKeys, Sev = dY > 25 ? "warn" : (dY > 0 ? "info" : "good"), Text = c.L(
                    "مقابل الفترة نفسها من العام الماضي: " + (dY > 0 ? "ارتفاع " : "انخفاض ") + Pc(Math.Abs(dY)) + " (" + N(res.Yoy) + ").",
                    "Against the same period last year: " + (dY > 0 ? "up " : "down ") + Pc(Math.Abs(dY)) + " (" + N(res.Yoy) + ").") });
            // This takes the first entry of Groups. Its Share must reach 35 for a finding, which
            // then links to that group's leaf accounts.
            ExpAnaAcc top = res.Groups.FirstOrDefault();
            if (top != null && top.Share >= 35)
                fs.Add(new FinAnaFinding { View = "accounts", Keys = keysOf(res.Accounts.Where(a => !a.IsParent && a.GroupAid == top.Aid).OrderByDescending(a => a.Cur)), Sev = "info", Text = c.L(
                    "«" + top.Name + "» وحدها " + Pc(top.Share) + " من المصاريف؛ أي وفر حقيقي يبدأ منها.",
                    "\"" + top.Name + "\" alone is " + Pc(top.Share) + " of expenses; real savings start there.") });
            // The increase must exceed the larger of 100 and 2% of the total; with a total of
            // 20,000 the bar is 400. riser is reused by the first recommendation.
            ExpAnaAcc riser = res.Groups.Where(g => g.HasChange && (g.Cur - g.Prev) > Math.Max(100, res.Total * 0.02))
                .OrderByDescending(g => g.Cur - g.Prev).FirstOrDefault();
            if (riser != null)
                fs.Add(new FinAnaFinding { View = "accounts", Keys = keysOf(res.Accounts.Where(a => !a.IsParent && a.GroupAid == riser.Aid).OrderByDescending(a => a.Cur - a.Prev)),
                    Sev = riser.ChangePct > 30 ? "warn" : "info", Text = c.L(
                        "أكبر زيادة في «" + riser.Name + "»: " + N(riser.Cur - riser.Prev) + " (" + Pc(riser.ChangePct) + ").",
                        "The biggest increase is in \"" + riser.Name + "\": " + N(riser.Cur - riser.Prev) + " (" + Pc(riser.ChangePct) + ").") });

            // The finding is bad if any spike is bad, and a warning otherwise. Its key names the
            // anomaly kind rather than account ids.
            if (nSpike > 0)
                fs.Add(new FinAnaFinding { View = "anomalies", Keys = new List<string> { "spike" }, Sev = res.Anomalies.Any(a => a.Kind == "spike" && a.Sev == "bad") ? "bad" : "warn", Text = c.L(
                    nSpike + " قفزة شهرية غير معتادة في حسابات المصاريف؛ راجع قيود تلك الأشهر.",
                    nSpike + " unusual monthly spike(s) in expense accounts; review those months' entries.") });
            if (nMissing > 0)
                fs.Add(new FinAnaFinding { View = "anomalies", Keys = new List<string> { "missing" }, Sev = "warn", Text = c.L(
                    nMissing + " مصروف متكرر (رواتب، إيجار…) بلا قيد في آخر شهر مكتمل؛ قد يكون لم يُسجَّل بعد فتنخفض المصاريف ظاهرياً.",
                    nMissing + " recurring expense(s) (salaries, rent…) have no entry in the last complete month; they may not be booked yet, understating expenses.") });
            if (nDup > 0)
                fs.Add(new FinAnaFinding { View = "anomalies", Keys = new List<string> { "dup" }, Sev = "warn", Text = c.L(
                    nDup + " قيد مكرر محتمل (المبلغ والحساب نفسهما خلال 3 أيام).",
                    nDup + " possible duplicate entry(ies) (same amount and account within 3 days).") });
            if (nCredit > 0)
                fs.Add(new FinAnaFinding { View = "anomalies", Keys = new List<string> { "credit" }, Sev = "warn", Text = c.L(
                    nCredit + " حساب مصروف صافيه دائن؛ قد يكون ترحيلاً معكوساً أو إيراداً في غير مكانه.",
                    nCredit + " expense account(s) net to a credit; possibly a reversed posting or misplaced income.") });
            if (!double.IsNaN(budgetPct))
                fs.Add(new FinAnaFinding { View = "budget", Keys = monthKeys, Sev = budgetPct > 110 ? "bad" : (budgetPct > 100.5 ? "warn" : "good"), Text = c.L(
                    "استُهلك " + Pc(budgetPct) + " من موازنة الفترة (" + N(res.BudgetActual) + " من " + N(res.BudgetTotal) + ").",
                    Pc(budgetPct) + " of the period budget was used (" + N(res.BudgetActual) + " of " + N(res.BudgetTotal) + ").") });
            if (res.HasProj && res.LastYearTotal > 0.005 && res.ProjYear > res.LastYearTotal * 1.1)
                fs.Add(new FinAnaFinding { View = "months", Keys = monthKeys, Sev = "warn", Text = c.L(
                    "بالوتيرة الحالية تبلغ مصاريف السنة " + N(res.ProjYear) + " مقابل " + N(res.LastYearTotal) + " للسنة السابقة (" + Pc((res.ProjYear / res.LastYearTotal - 1) * 100) + ").",
                    "At the current pace the year's expenses reach " + N(res.ProjYear) + " against " + N(res.LastYearTotal) + " last year (" + Pc((res.ProjYear / res.LastYearTotal - 1) * 100) + ").") });
            // This finding carries no View or Keys, unlike the others.
            if (res.HasBreakEven && showProfit)
                fs.Add(new FinAnaFinding { Sev = res.SafetyMargin < 10 ? "warn" : "good", Text = c.L(
                    "مبيعات التعادل الشهرية " + N(res.BreakEven) + " وهامش الأمان " + Pc(res.SafetyMargin) + " (قاعدة ثابتة " + N(res.FixedMonthly) + " ونسبة مساهمة " + Pc(res.ContribRatio) + ").",
                    "Monthly break-even sales are " + N(res.BreakEven) + " with a " + Pc(res.SafetyMargin) + " safety margin (fixed base " + N(res.FixedMonthly) + ", contribution " + Pc(res.ContribRatio) + ").") });
            // Reported from a 5% share, while the health score deducts only from 10%.
            if (uncl != null && uncl.Share >= 5)
                fs.Add(new FinAnaFinding { View = "accounts", Keys = keysOf(res.Accounts.Where(a => !a.IsParent && a.Cat == uncl.Code).OrderByDescending(a => a.Cur)), Sev = "warn", Text = c.L(
                    Pc(uncl.Share) + " من المصاريف على حسابات بلا حساب ختامي فلا تُعرف فئتها.",
                    Pc(uncl.Share) + " of expenses sit on accounts with no final account, so their category is unknown.") });
            if (res.LastIncomplete)
                fs.Add(new FinAnaFinding { View = "months", Keys = monthKeys, Sev = "warn", Text = c.L(
                    "قيود آخر شهر في الفترة تبدو ناقصة (مصروفه دون ثلث المعتاد)؛ اقرأ مجموع الفترة ونسبتها إلى المبيعات بحذر.",
                    "The period's last month looks under-booked (under a third of normal); read the period total and its ratio to sales with care.") });

            // ترتيب بالشدّة: خطر، تنبيه، ممتاز، معلومة
            Dictionary<string, int> sevOrd = new Dictionary<string, int> { { "bad", 0 }, { "warn", 1 }, { "good", 2 }, { "info", 3 } };
            // OrderBy is a stable sort, so findings of equal severity keep the order they were
            // added in. Unknown severities sort last. The sorted copy replaces the list that fs
            // still refers to.
            res.Findings = fs.OrderBy(f => sevOrd.ContainsKey(f.Sev) ? sevOrd[f.Sev] : 4).ToList();

            // ----- الإجراء المقترح -----
            List<string> recs = res.Recs;
            // Fires only when expenses outpace sales by more than 10 points and a riser group
            // exists. Unlike the findings, it does not check LastIncomplete.
            if (!double.IsNaN(dT) && !double.IsNaN(dS) && (dT - dS) > 10 && riser != null)
                recs.Add(c.L("ابدأ بمراجعة «" + riser.Name + "»: هي مصدر أكبر زيادة؛ اطلب تبريراً لكل بند ارتفع أكثر من 20%.", "Start with \"" + riser.Name + "\": it drives the biggest increase; ask for a reason behind every item up more than 20%."));
            if (nSpike + nDup + nCredit > 0)
                recs.Add(c.L("افتح تبويب «الملاحظات الرقابية» وراجع القيود المعلَّمة واحداً واحداً (اضغط على الحساب لرؤية قيوده).", "Open the Control notes tab and review each flagged entry (click an account to see its entries)."));
            if (nMissing > 0)
                recs.Add(c.L("تأكّد من تسجيل المصاريف المتكررة (الرواتب والإيجارات والاشتراكات) قبل قراءة نتيجة الشهر، وإلا بدت الأرباح أعلى من حقيقتها.", "Make sure recurring expenses (salaries, rent, subscriptions) are booked before reading the month's result, or profit will look higher than it is."));
            // A missing budget and an overspent budget lead to mutually exclusive recommendations.
            if (!res.HasBudget)
                recs.Add(c.L("سجّل موازنة شهرية لأكبر مجموعات المصاريف: المراقبة مقابل هدف تكشف الانحراف مبكراً.", "Record a monthly budget for the largest expense groups: monitoring against a target catches drift early."));
            else if (!double.IsNaN(budgetPct) && budgetPct > 100.5)
                recs.Add(c.L("الحسابات المتجاوزة للموازنة في تبويب «مراقبة الإنفاق» تحتاج قراراً: تعديل الموازنة أو إيقاف الصرف.", "The over-budget accounts in the Spending control tab need a decision: revise the budget or stop the spending."));
            // Suggested when the fixed base is more than 70% of the monthly average.
            if (res.FixedMonthly > 0.005 && res.MonthAvg > 0.005 && res.FixedMonthly / res.MonthAvg > 0.7)
                recs.Add(c.L("أغلب المصاريف ثابتة (" + Pc(res.FixedMonthly / res.MonthAvg * 100) + ")؛ خفضها يحتاج إعادة تفاوض على العقود والإيجارات لا ترشيداً يومياً.", "Most expenses are fixed (" + Pc(res.FixedMonthly / res.MonthAvg * 100) + "); cutting them takes renegotiating contracts and leases, not day-to-day savings."));
            if (uncl != null && uncl.Share >= 5)
                recs.Add(c.L("اربط حسابات المصروفات غير المصنّفة بحساب ختامي في دليل الحسابات ليظهر نوعها في القوائم والتحليل.", "Link the unclassified expense accounts to a final account in the chart of accounts so their type shows in statements and analysis."));
            // The check is matched by a substring of its localized name, so the text tested
            // depends on the current language.
            if (res.Checks.Any(k => k.Name.Contains(ar ? "بلا بيان" : "without a description") && k.Sev == "warn"))
                recs.Add(c.L("اشترط كتابة البيان في سندات المصروف: يسهّل التدقيق ويكشف التكرار.", "Require a description on expense vouchers: it eases auditing and exposes duplicates."));
            // The fallback message is added only when no other action applies, so the list is
            // never empty.
            if (recs.Count == 0) recs.Add(c.L("المصاريف منضبطة؛ راجع هذا التحليل شهرياً وقارن كل شهر بسابقه وبالشهر نفسه من العام الماضي.", "Expenses are under control; review this analysis monthly against the previous month and the same month last year."));
        }
    }
}
