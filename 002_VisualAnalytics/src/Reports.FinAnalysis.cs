/*
 * Turns precomputed ratios and statement figures into a dashboard summary, and reads invoice-based
 * sales and profit from the database. BuildSummary takes the ratios already in res.Ratios, plus
 * Runway, Burn, the Z fields, Checks, TopReceivables and Source. From these it adds KPI tiles, a
 * weighted 0–100 health score with a text band, findings sorted by severity, and recommendations.
 * Each finding gets its view and keys from a pending pair: the helper e fills the pair, and f uses
 * it and then clears it, so e must run before the f it belongs to. InvoiceSalesAsync sums invoice
 * sales and profit for a date range and returns ok=false when the query throws a SqlException.
 */
namespace Visual.Analytics
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// التحليل المالي الذكي: تنتج النِّسَب والتشخيصات والتوصيات من الأرقام المحاسبية.
    /// </summary>
    public static partial class FinAnalysisData
    {
        private static void BuildSummary(FinAnaResult res, AnaCtx c, Pl p, Pl q, Bs b, Bs o, int len)
        {
            // Returns the first ratio whose Key matches, or null; the call sites below that read
            // .Grade, .HasPrev or .Prev directly on R0(key) need that key to be present in
            // res.Ratios.
            Func<string, FinAnaRatio> R0 = key => res.Ratios.FirstOrDefault(x => x.Key == key);
            // Gives NaN for a missing ratio or one without a value; because every comparison with
            // NaN is false, a test such as d("dso") > 60 simply does not fire, and an if/else
            // chain moves to its next branch.
            Func<string, double> d = key =>
            {
                var r = R0(key);
                return r != null && r.HasValue ? r.Value : double.NaN;
            };
            // يُسند للعنصر التالي (الرسالة أو النسبة أو المؤشر) مصدر المرجع والبنود المرتبطة به.
            string dv = null; List<string> dk = null;
            // Stores the view and keys for the next finding and returns an empty string, so
            // e("income") + "warn" first sets the pending pair and then passes plain "warn" as the
            // severity to f.
            string e(string view, params string[] keys)
            {
                dv = view; dk = keys.ToList();
                return "";
            }
            // Adds a finding with the pending view and keys, then clears both; a finding added
            // without a preceding e gets null View and Keys.
            Action<string, string> f = (sev, t) =>
            {
                res.Findings.Add(new FinAnaFinding { Sev = sev, Text = t, View = dv, Keys = dk });
                dv = null; dk = null;
            };

            // Value and Prev are rounded to two decimals before storing; Prev is meaningful only
            // when HasPrev is true, otherwise callers pass 0.
            Action<string, string, double, double, bool, string, string, string> k = (key, name, v, pv, hp, unit, sub, grade) =>
                res.Kpis.Add(new FinAnaKpi
                {
                    Key = key, Name = name, Value = Math.Round(v, 2), Prev = Math.Round(pv, 2),
                    HasPrev = hp, Unit = unit, Sub = sub, Grade = grade,
                });
            // Without q, every KPI that compares to it gets Prev 0 and HasPrev false.
            var hasP = q != null;
            k("ns", c.L("صافي المبيعات", "Net sales"), p.NS, hasP ? q.NS : 0, hasP, "n", "", "");
            k("gm", c.L("هامش مجمل الربح", "Gross margin"),
                Ok(d("gm")) ? d("gm") : 0, hasP && R0("gm").HasPrev ? R0("gm").Prev : 0, hasP && R0("gm").HasPrev,
                "%", N(p.Gross), R0("gm").Grade);
            k("np", p.Np >= 0 ? c.L("صافي الربح", "Net profit") : c.L("صافي الخسارة", "Net loss"),
                p.Np, hasP ? q.Np : 0, hasP, "n",
                Ok(d("nm")) ? c.L("الهامش ", "Margin ") + Pc(d("nm")) : "", p.Np >= 0 ? R0("nm").Grade : "weak");
            k("ebitda", "EBITDA", p.Ebitda, hasP ? q.Ebitda : 0, hasP, "n",
                Ok(d("ebm")) ? c.L("الهامش ", "Margin ") + Pc(d("ebm")) : "", R0("ebm").Grade);
            // The cash and working-capital tiles always compare against o, so HasPrev is true even
            // when q is null; the runway note appears only for a runway above 0 and up to 24
            // months.
            k("cash", c.L("النقدية", "Cash"), b.Cash, o.Cash, true, "n",
                res.Runway > 0 && res.Runway <= 24 ? c.L("تكفي ", "Lasts ") + X(res.Runway) + c.L(" شهراً بمعدل الحرق", " months at the burn rate") : "", b.Cash > 0 ? "" : "weak");
            k("wc", c.L("رأس المال العامل", "Working capital"),
                b.CA - b.CL, o.CA - o.CL, true, "n", Ok(d("cr")) ? c.L("نسبة التداول ", "Current ratio ") + X(d("cr")) : "", R0("cr").Grade);
            // Equity at or below zero forces the "weak" grade whatever grade the ratio holds,
            // since a liabilities-to-equity figure loses its meaning then.
            k("de", c.L("الالتزامات إلى الملكية", "Liabilities to equity"), Ok(d("de")) ? d("de") : 0,
                R0("de").HasPrev ? R0("de").Prev : 0, R0("de").HasPrev, "x",
                c.L("المديونية ", "Debt ratio ") + (Ok(d("dr")) ? Pc(d("dr")) : "—"), b.Eq <= 0 ? "weak" : R0("de").Grade);
            // ROE and the cash conversion cycle never show a previous value here: Prev is 0 and
            // HasPrev false.
            k("roe", c.L("العائد على الملكية (سنوي)", "ROE (annualised)"), Ok(d("roe")) ? d("roe") : 0, 0.0, false,
                "%", Ok(d("roa")) ? c.L("على الأصول ", "ROA ") + Pc(d("roa")) : "", R0("roe").Grade);
            k("ccc", c.L("دورة التحويل النقدي", "Cash conversion cycle"), Ok(d("ccc")) ? d("ccc") : 0, 0.0, false, "d",
                c.L("تحصيل ", "DSO ") + (Ok(d("dso")) ? N(d("dso")) : "—") + c.L(" · مخزون ", " · DIO ") + (Ok(d("dio")) ? N(d("dio")) : "—") + c.L(" · سداد ", " · DPO ") + (Ok(d("dpo")) ? N(d("dpo")) : "—"), R0("ccc").Grade);

            // مؤشر الصحة الشامل (0 إلى 100) بأوزان: السيولة 20 والربحية 15 والعائد 10 والملاءة 20 والتغطية 10 وزمن الدوران 15 والنمو 10.
            List<(double w, double s)> parts = new List<(double, double)>();
            // Ratios that come back NaN add no part, so their weight leaves the denominator
            // instead of counting as zero; other scores are clamped to the range 0 to 1.
            Action<double, double> pt = (w, s) => { if (!double.IsNaN(s)) parts.Add((w, Math.Max(0, Math.Min(1, s)))); };
            pt(20, Band(d("cr"), (0.5, 0.1), (1, 0.5), (1.5, 0.8), (2, 1)));
            pt(15, Band(d("nm"), (-10, 0), (0, 0.3), (5, 0.6), (10, 0.8), (15, 1)));
            // With equity at or below zero, ROE and leverage score a hard 0 instead of going
            // through Band.
            pt(10, b.Eq > 0 ? Band(d("roe"), (-10, 0), (0, 0.3), (10, 0.7), (20, 1)) : 0);
            pt(20, b.Eq <= 0 ? 0 : Band(d("de"), (0.5, 1), (1, 0.8), (2, 0.5), (3, 0.3), (5, 0.1)));
            // When finance cost is 0.005 or less, coverage scores the full 1.
            pt(10, p.Fin > 0.005 ? Band(d("icr"), (1, 0), (1.5, 0.4), (3, 0.7), (5, 1)) : 1);
            pt(15, Band(d("ccc"), (30, 1), (60, 0.8), (90, 0.6), (120, 0.4), (180, 0.2)));
            // Growth is scored only when q exists with real sales, so a single-period run is
            // weighted out of 90 instead of 100.
            if (q != null && q.NS > 0.005) pt(10, Band(d("rg"), (-25, 0.1), (-10, 0.4), (0, 0.7), (10, 1)));
            // Health is -1 (no verdict) when there are neither sales nor assets, under low
            // activity, or when no part survived. Example: parts (20, 0.8), (15, 0.6), (10, 1)
            // give (16 + 9 + 10) / 45 = 0.778, which rounds to 78.
            res.Health = p.NS <= 0.005 && b.TA <= 0.005 ? -1
                : (c.LowActivity ? -1 : (parts.Sum(x => x.w) > 0 ? (int)Math.Round(parts.Sum(x => x.w * x.s) / parts.Sum(x => x.w) * 100) : -1));
            // Bands: 75 and above Strong, 55 to 74 Fair, 35 to 54 Needs attention, below 35 Weak;
            // empty when there is no verdict.
            res.HealthText = res.Health < 0 ? "" : res.Health >= 75 ? c.L("قوية", "Strong") : res.Health >= 55 ? c.L("مقبولة", "Fair") : res.Health >= 35 ? c.L("تحتاج انتباهاً", "Needs attention") : c.L("ضعيفة", "Weak");

            // التشخيصات المرتّبة (الخطرة ثم المتوسطة) مع النسبة وبند التفاصيل المرتبط.
            if (p.NS <= 0.005)
                f(e("income") + "warn", c.L("لا صافي مبيعات في الفترة: نسب الربحية والنشاط تحتاج فترة فيها إيراد (أو ربط حساب المبيعات).", "No net sales in the period: profitability and activity ratios need revenue (or the sales account mapped)."));
            else if (c.LowActivity)
                f(e("income") + "warn", c.L("مبيعات الفترة (" + N(p.NS) + ") ضئيلة قياساً بحجم الميزانية (" + N(b.TA) + "): نسب النشاط والهوامش غير معبّرة ولا حكم على الصحة المالية؛ اختر فترة فيها نشاط فعلي.",
                    "Period sales (" + N(p.NS) + ") are negligible against the balance sheet (" + N(b.TA) + "): activity ratios and margins are not meaningful and no health verdict is given; pick a period with real activity."));
            // Cost of sales is flagged as implausible when it is negative or leaves gross profit
            // above 95% of sales. Example: sales 1000 and gross 960 give 0.96, which is over 0.95.
            // The check is skipped when cost comes from inventory (CogsFromInv).
            if (p.NS > 0.005 && !c.LowActivity && !c.CogsFromInv && (p.Cogs < 0 || p.Gross / p.NS > 0.95))
                f(e("income", "ns", "cogs", "gross") + "bad", c.L("تكلفة المبيعات " + N(p.Cogs) + " غير معقولة"
                    + (res.InvBasis != null && c.Periodic ? ": قيمة المخزون من المستودعات لا تتسق مع قيود المشتريات (حركات مخزون بلا قيد، أو أسعار غير محدّثة)؛ جرّب أساس تقييم آخر أو اربط حساب المخزون." : "؛ راجع ربط حسابات التكلفة."),
                    "Cost of sales " + N(p.Cogs) + " is implausible" + (c.Periodic ? ": the warehouse stock value is inconsistent with the purchase entries (stock moves without entries, or outdated prices); try another valuation basis or map the inventory account." : "; review the cost-account mapping.")));
            // The finding's severity uses the same thresholds as HealthText.
            if (res.Health >= 0)
                f(e("ratios", "cr", "nm", "roe", "de", "icr", "ccc", "rg") + (res.Health >= 75 ? "good" : res.Health >= 55 ? "info" : res.Health >= 35 ? "warn" : "bad"), c.L("مؤشر الصحة المالية " + res.Health + " من 100 (" + res.HealthText + ")، من السيولة والربحية والملاءة والتغطية ودورة النقد والنمو.",
                    "Financial health " + res.Health + "/100 (" + res.HealthText + "), from liquidity, profitability, solvency, coverage, cash cycle and growth."));
            // ZZone and ZScore are read as already computed; only the zone decides the severity
            // and the wording.
            if (res.HasZ)
                f(e("position") + (res.ZZone == "safe" ? "good" : res.ZZone == "grey" ? "warn" : "bad"), c.L("مؤشر ألتمان Z'' = " + X(res.ZScore) + (res.ZZone == "safe" ? " (منطقة الأمان فوق 2.6)" : res.ZZone == "grey" ? " (المنطقة الرمادية 1.1 إلى 2.6: تراقَب الملاءة)" : " (منطقة الخطر دون 1.1: احتمال تعثّر مرتفع)") + ".",
                    "Altman Z'' = " + X(res.ZScore) + (res.ZZone == "safe" ? " (safe zone above 2.6)" : res.ZZone == "grey" ? " (grey zone 1.1 to 2.6: watch solvency)" : " (distress zone below 1.1: high default risk)") + "."));
            if (q != null && q.NS > 0.005 && !c.LowActivity)
            {
                // Percentage change in net sales against q. Example: 1200 against 1000 gives +20,
                // which is 10 or more, so the finding is "good"; −10 or lower gives "warn".
                double gr = (p.NS - q.NS) / q.NS * 100;
                f(e("months") + (gr <= -10 ? "warn" : gr >= 10 ? "good" : "info"), c.L("صافي المبيعات " + N(p.NS) + " مقابل " + N(q.NS) + " في الفترة السابقة (" + (gr >= 0 ? "+" : "−") + Pc(Math.Abs(gr)) + ").",
                    "Net sales " + N(p.NS) + " vs " + N(q.NS) + " in the previous period (" + (gr >= 0 ? "+" : "−") + Pc(Math.Abs(gr)) + ")."));
                // Operating-expense growth is compared only when q has expenses and sales did not
                // fall by 100% or more.
                if (q.Opex > 0.005 && gr > -100)
                {
                    double opgr = (p.Opex - q.Opex) / q.Opex * 100;
                    // Warns when expenses outgrow sales by more than five percentage points.
                    // Example: sales +10% and expenses +16% fire, because 16 > 15.
                    if (opgr > gr + 5) { e("expenses"); f("warn", c.L("المصروفات التشغيلية نمت " + Pc(opgr) + " أسرع من المبيعات (" + Pc(gr) + "): رافعة تشغيلية سلبية تضغط على الهامش.", "Operating expenses grew " + Pc(opgr) + ", faster than sales (" + Pc(gr) + "): negative operating leverage squeezes the margin.")); }
                }
                // Reports a gross-margin swing of at least three points, skipping margins beyond
                // ±100%.
                if (Ok(d("gm")) && R0("gm").HasPrev && Math.Abs(d("gm") - R0("gm").Prev) >= 3 && Math.Abs(d("gm")) <= 100 && Math.Abs(R0("gm").Prev) <= 100)
                    f(e("income", "ns", "cogs", "gross") + (d("gm") < R0("gm").Prev ? "warn" : "good"), c.L("هامش مجمل الربح " + (d("gm") < R0("gm").Prev ? "انخفض" : "ارتفع") + " من " + Pc(R0("gm").Prev) + " إلى " + Pc(d("gm")) + ": راجع أسعار البيع وتكلفة الشراء والخصومات.", "Gross margin " + (d("gm") < R0("gm").Prev ? "fell" : "rose") + " from " + Pc(R0("gm").Prev) + " to " + Pc(d("gm")) + ": review selling prices, purchase costs and discounts."));
            }
            if (p.NS > 0.005 && !c.LowActivity)
            {
                // This single e serves whichever of the next two f calls runs; the expense check
                // after it sets its own view.
                e("income");
                if (p.Np < 0) f("bad", c.L("الفترة بخسارة صافية " + N(-p.Np) + (p.Gross > 0 ? "؛ مجمل الربح موجب فالخسارة من المصروفات والتمويل." : "؛ حتى مجمل الربح سالب: البيع دون التكلفة."),
                    "A net loss of " + N(-p.Np) + (p.Gross > 0 ? "; gross profit is positive, so the loss comes from expenses and financing." : "; even gross profit is negative: selling below cost.")));
                else f(R0("nm").Grade == "good" ? "good" : "info", c.L("صافي الربح " + N(p.Np) + " بهامش " + Pc(d("nm")) + "، وEBITDA " + N(p.Ebitda) + ".",
                    "Net profit " + N(p.Np) + " at a " + Pc(d("nm")) + " margin; EBITDA " + N(p.Ebitda) + "."));
                // Fires when operating expenses exceed 85% of gross profit. Example: gross 1000
                // and opex 900 give 90%.
                if (p.Gross > 0.005 && p.Cogs > 0.005 && p.Opex / p.Gross > 0.85)
                    f(e("expenses") + "warn", c.L("المصروفات التشغيلية تستهلك " + Pc(p.Opex / p.Gross * 100) + " من مجمل الربح؛ هامش الأمان التشغيلي ضيق.",
                        "Operating expenses consume " + Pc(p.Opex / p.Gross * 100) + " of gross profit; a thin operating safety margin."));
            }
            // The liquidity findings run only when current liabilities are above 0.005.
            if (b.CL > 0.005)
            {
                // Sets the pending view and keys for the "below 1" finding; the quick-ratio branch
                // replaces them with its shorter list, and the "good" branch sets its own.
                e("position", "cash", "ar", "inv", "oca", "ca", "ap", "accr", "taxp", "loanc", "ocl", "cl");
                if (d("cr") < 1)
                    f("bad", c.L("نسبة التداول " + X(d("cr")) + " دون 1: الالتزامات المتداولة (" + N(b.CL) + ") تفوق الأصول المتداولة (" + N(b.CA) + ")، ورأس المال العامل سالب " + N(b.CA - b.CL) + ".",
                        "Current ratio " + X(d("cr")) + " below 1: current liabilities (" + N(b.CL) + ") exceed current assets (" + N(b.CA) + "); working capital is negative " + N(b.CA - b.CL) + "."));
                else if (d("qr") < 0.7 && b.Inv > 0)
                {
                    e("position", "cash", "ar", "inv", "oca", "ca", "cl");
                    f("warn", c.L("السيولة السريعة " + X(d("qr")) + ": السداد يعتمد على تصريف المخزون (" + N(b.Inv) + ").",
                        "Quick ratio " + X(d("qr")) + ": paying debts depends on selling inventory (" + N(b.Inv) + ")."));
                }
                else f(e("ratios", "cr", "qr") + "good", c.L("السيولة جيدة: نسبة التداول " + X(d("cr")) + " والسريعة " + (Ok(d("qr")) ? X(d("qr")) : "—") + ".",
                    "Good liquidity: current ratio " + X(d("cr")) + ", quick ratio " + (Ok(d("qr")) ? X(d("qr")) : "—") + "."));
            }
            // Negative equity takes priority: the high-leverage warning is considered only when
            // equity is positive or there are no assets.
            if (b.Eq <= 0 && b.TA > 0.005)
                f(e("position", "tl", "cap", "res", "re", "part", "eqo", "eq") + "bad", c.L("حقوق الملكية سالبة (" + N(b.Eq) + "): الخسائر المتراكمة أو المسحوبات تجاوزت رأس المال؛ الشركة ممولة بالكامل من الدائنين.",
                    "Negative equity (" + N(b.Eq) + "): accumulated losses or drawings exceed capital; the company is fully creditor-financed."));
            else if (Ok(d("de")) && d("de") > 2)
                f(e("position", "cl", "ncl", "tl", "eq") + "warn", c.L("الرفع المالي مرتفع: " + X(d("de")) + " ريال التزامات لكل ريال ملكية.",
                    "High leverage: " + X(d("de")) + " of liabilities per unit of equity."));
            // Coverage below 1 is "bad" and from 1 up to 2 is "warn"; the text switches on whether
            // operating profit is positive.
            if (p.Fin > 0.005 && Ok(d("icr")) && d("icr") < 2)
                f(e("income", "ebit", "fin", "pbt") + (d("icr") < 1 ? "bad" : "warn"), c.L(p.Ebit <= 0 ? "الربح التشغيلي سالب فلا يغطي تكاليف التمويل (" + N(p.Fin) + ")؛ تُموَّل الفوائد من النقد أو الاقتراض." : "تغطية الفوائد " + X(d("icr")) + " مرة فقط: الربح التشغيلي بالكاد يغطي تكاليف التمويل (" + N(p.Fin) + ").",
                    p.Ebit <= 0 ? "Operating profit is negative, so it does not cover finance costs (" + N(p.Fin) + "); interest is paid from cash or borrowing." : "Interest coverage only " + X(d("icr")) + "x: operating profit barely covers finance costs (" + N(p.Fin) + ")."));
            if (Ok(d("dso")) && d("dso") > 60)
                f(e("receivables") + "warn", c.L("التحصيل بطيء: " + N(d("dso")) + " يوماً في المتوسط، والذمم المدينة " + N(b.AR) + ".",
                    "Slow collection: " + N(d("dso")) + " days on average; receivables " + N(b.AR) + "."));
            if (Ok(d("dio")) && d("dio") > 120)
                f(e("ratios", "dio", "ccc") + "warn", c.L("المخزون يبقى " + N(d("dio")) + " يوماً قبل بيعه (" + N(b.Inv) + ")؛ راجع التحليل الذكي للمخزون للراكد والفائض.",
                    "Inventory stays " + N(d("dio")) + " days before being sold (" + N(b.Inv) + "); see Inventory intelligence for stagnant and excess stock."));
            if (Ok(d("ccc")) && d("ccc") > 90)
                f(e("ratios", "dso", "dio", "dpo", "ccc") + "warn", c.L("دورة التحويل النقدي " + N(d("ccc")) + " يوماً: النشاط يحتاج تمويلاً ذاتياً طويلاً قبل أن يعود نقداً.",
                    "Cash conversion cycle of " + N(d("ccc")) + " days: the business needs long self-funding before cash returns."));
            // A negative runway also counts, though it is treated as "warn"; "bad" needs a runway
            // from 0 up to but not including 3 months.
            if (res.Burn > 0.005 && (res.Runway < 0 || res.Runway <= 24))
                f(e("months") + (res.Runway >= 0 && res.Runway < 3 ? "bad" : "warn"), c.L("صافي التدفق النقدي سالب بمتوسط " + N(res.Burn) + " شهرياً في آخر 3 أشهر" + (res.Runway > 0 ? "؛ النقد الحالي يكفي نحو " + X(res.Runway) + " شهراً." : "."), "Net cash flow is negative by " + N(res.Burn) + " a month over the last 3 months" + (res.Runway > 0 ? "; current cash lasts about " + X(res.Runway) + " months." : ".")));
            var tr = res.TopReceivables;
            double ar2 = b.AR;
            // Uses only the first entry of TopReceivables; its share must be at least 30 and
            // receivables must be positive.
            if (tr.Count > 0 && tr[0].Share >= 30 && ar2 > 0.005)
                f(e("receivables") + "warn", c.L("تركّز الذمم: " + tr[0].Name + " وحده " + Pc(tr[0].Share) + " من ذمم العملاء.",
                    "Receivables concentration: " + tr[0].Name + " alone holds " + Pc(tr[0].Share) + " of customer balances."));
            // Only the first check with severity "bad" is reported; the rest stay in the
            // data-quality tab.
            var bad = res.Checks.FirstOrDefault(x => x.Sev == "bad");
            if (bad != null) f(e("checks", bad.Name) + "bad", c.L("جودة البيانات: ", "Data quality: ") + bad.Name + " (" + N(bad.Value) + "). " + c.L("راجع تبويب جودة البيانات قبل الاعتماد على الأرقام.", "Review the data-quality tab before relying on the figures."));
            if (Math.Abs(p.Uncl) > 0.005)
                f(e("income", "opex", "uncl") + "warn", c.L("مصروفات بلا حساب ختامي " + N(p.Uncl) + " لم تُحسب ضمن المصروفات التشغيلية (قائمة الدخل الأصلية لا تعرضها)؛ اربطها في دليل الحسابات.",
                    "Expenses without a final account (" + N(p.Uncl) + ") are not counted as operating expenses (the original income statement omits them); link them in the chart of accounts."));
            // OrderBy is stable, so findings of equal severity keep the order they were added in:
            // bad, then warn, then good, then any other severity such as info.
            res.Findings = res.Findings.OrderBy(x => x.Sev == "bad" ? 0 : x.Sev == "warn" ? 1 : x.Sev == "good" ? 2 : 3).ToList();

            // توصيات إجرائية مرتّبة بحسب الأثر، وكل توصية تلغي نفسها حين يزول سببها.
            var rec = res.Recs;
            if (b.CL > 0.005 && d("cr") < 1) rec.Add(c.L("عالج فجوة السيولة: أعد جدولة جزء من الالتزامات المتداولة إلى طويلة الأجل، وسرّع التحصيل، وخفّض المخزون الراكد قبل أي توسع.", "Close the liquidity gap: reschedule part of current liabilities to long term, speed up collection and reduce stagnant stock before any expansion."));
            if (Ok(d("dso")) && d("dso") > 60) rec.Add(c.L("شدّد سياسة الائتمان: حدود ائتمان ومدد سداد في بطاقات العملاء، ومتابعة أسبوعية لقائمة «اتصل اليوم» في تحليل حالة العملاء.", "Tighten credit policy: credit limits and terms on customer cards, and a weekly follow-up of the Call-today list in Customer analysis."));
            if (Ok(d("dio")) && d("dio") > 120) rec.Add(c.L("حرّر رأس المال المجمّد في المخزون: صفِّ الراكد والفائض ونفّذ اقتراحات المناقلة قبل الشراء (التحليل الذكي للمخزون).", "Free capital tied in inventory: clear stagnant and excess stock and execute transfer suggestions before buying (Inventory intelligence)."));
            // Applies only when there is a cost of sales, since a payables period is meaningless
            // without purchases.
            if (Ok(d("dpo")) && d("dpo") < 30 && p.Cogs > 0.005) rec.Add(c.L("فاوض الموردين على مدد سداد أطول (45 إلى 60 يوماً) لتقصير دورة النقد دون كلفة تمويل.", "Negotiate longer supplier terms (45 to 60 days) to shorten the cash cycle at no finance cost."));
            if (Ok(d("gm")) && R0("gm").Grade == "weak" && p.NS > 0.005) rec.Add(c.L("ارفع هامش مجمل الربح: راجع التسعير وحدود الخصم وأصناف الهامش المنخفض، وفاوض على تكلفة الشراء.", "Raise the gross margin: review pricing, discount limits and low-margin items, and negotiate purchase costs."));
            if (p.Gross > 0.005 && p.Cogs > 0.005 && p.Opex / p.Gross > 0.85) rec.Add(c.L("ضع موازنة للمصروفات التشغيلية وابدأ بأكبر خمسة بنود في جدول «أكبر المصروفات».", "Budget operating expenses, starting with the five largest items in the Top expenses table."));
            if ((Ok(d("de")) && d("de") > 2) || b.Eq <= 0) rec.Add(c.L("خفّض الرفع المالي: احتجز الأرباح بدل توزيعها أو المسحوبات، أو ادعم رأس المال.", "Reduce leverage: retain profits instead of distributing or drawing them, or strengthen the capital."));
            // Unlike the burn finding, this needs a runway of at least 0 and under 6 months.
            if (res.Burn > 0.005 && res.Runway >= 0 && res.Runway < 6) rec.Add(c.L("خطة نقدية لـ13 أسبوعاً: أولويات السداد، وتحصيل المتأخرات، وتأجيل الإنفاق غير الضروري، وتأمين تسهيل احتياطي.", "A 13-week cash plan: payment priorities, collecting overdue balances, deferring non-essential spending and arranging a standby facility."));
            // Any "bad" or "warn" check triggers this, even though only a "bad" check produced a
            // finding.
            if (res.Checks.Any(x => x.Sev == "bad" || x.Sev == "warn")) rec.Add(c.L("صحّح ملاحظات جودة البيانات أولاً (توازن الميزان والتصنيف والأرصدة الشاذة)؛ فهي تغيّر النسب كلها.", "Fix the data-quality items first (trial-balance balance, classification, abnormal balances); they change every ratio."));
            if (res.Source == "auto") rec.Add(c.L("اربط دليل الحسابات ببنود القوائم في «إعدادات القوائم المالية» (الربط الآلي متاح هناك) ليصير التحليل مطابقاً للقوائم الرسمية.", "Map the chart of accounts to statement items in Financial statement settings (auto-mapping is available there) so the analysis matches the official statements."));
            // The balanced-position message appears only when no other recommendation was added.
            if (rec.Count == 0) rec.Add(c.L("الوضع المالي متوازن: حافظ على الانضباط الائتماني ومستوى المخزون، وراقب الاتجاه الشهري.", "The financial position is balanced: keep credit and inventory discipline and watch the monthly trend."));
        }

        /// <summary>مبيعات الفواتير (النوعان 22 و23: صافي الفواتير بعد الخصم × سعر الصرف، والفواتير المردودة بإشارة سالبة). بيئة لا تحوي هذا الجدول تُعاد دون خطأ بالقيمة غير المتاحة.</summary>
        private static async Task<(bool ok, double sales, double profit)> InvoiceSalesAsync(SqlConnection conn, AnaCtx c, DateTime from, DateTime to)
        {
            try
            {
                // Type 22 counts positive and type 23 negative, with a missing or zero Rate
                // treated as 1. Example: Total 100, Dis 10 and Rate 3.75 give 337.5; the same
                // figures on type 23 give −337.5. Profit is signed by type but not multiplied by
                // Rate.
                string sql =
                    "SELECT SUM((CASE WHEN IType = 22 THEN 1 ELSE -1 END) * (ISNULL(Total,0) - ISNULL(Dis,0)) * ISNULL(NULLIF(Rate,0),1)) N, "
                    + "SUM(CASE WHEN IType = 22 THEN ISNULL(Profit,0) ELSE -ISNULL(Profit,0) END) P "
                    + "FROM tblSaleInvoice WHERE ISNULL(IsDelete,0) = 0 AND IType IN (22,23) AND IDate >= @f AND IDate < @t"
                    + (c.Branch > 0 ? " AND BranchID = @b" : "");
                // A 300-second timeout allows for large invoice tables.
                using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 300 })
                {
                    cmd.Parameters.Add(P("@f", from.Date));
                    // The exclusive upper bound is the day after 'to', so invoices with any time
                    // on the 'to' date are included.
                    cmd.Parameters.Add(P("@t", to.Date.AddDays(1)));
                    if (c.Branch > 0) cmd.Parameters.Add(P("@b", c.Branch));
                    // SUM with no matching rows still returns one row of NULLs, which becomes
                    // (true, 0, 0); the call succeeded but found no sales.
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        if (await r.ReadAsync().ConfigureAwait(false))
                            return (true, r.IsDBNull(0) ? 0.0 : Convert.ToDouble(r.GetValue(0), CultureInfo.InvariantCulture), r.IsDBNull(1) ? 0.0 : Convert.ToDouble(r.GetValue(1), CultureInfo.InvariantCulture));
                }
            }
            catch (SqlException) { /* جدول الفواتير غير موجود في هذه البيئة */ }
            // Reached after a SqlException or when no row was read; other exception types are not
            // caught and reach the caller.
            return (false, 0, 0);
        }
    }
}
