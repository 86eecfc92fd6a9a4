/*
 * Builds income-statement figures and balance-sheet figures from account balances read through
 * AnaVals, and turns them into report lines, ratios, a DuPont breakdown and a Z-score on a
 * FinAnaResult. MakePl and MakeBs derive the subtotals. BuildIncome and BuildPosition lay the
 * current and previous period side by side through Ln. BuildRatios reuses the same objects, so the
 * makers must run before any builder. BuildIncome and BuildRatios accept a null previous income
 * object. Division goes through Div and Ok, so a missing denominator marks a ratio as unavailable
 * instead of producing a number.
 */
using System;

namespace Visual.Analytics
{
    /// <summary>
    ///  حساب القوائم المالية والنسب من أرصدة الحسابات.
    /// </summary>
    public static partial class FinAnalysisData
    {
        /// <summary>
        /// Reads the raw income codes into a new object, then derives each subtotal from the one
        /// before it, so the assignment order below must be kept. Depreciation arrives as a
        /// separate argument instead of from a code, and feeds only EBITDA.
        /// </summary>
        private static Pl MakePl(AnaVals v, double dep)
        {
            var i = new Pl
            {
                Sales = v.Get("PL_SALES"),
                SRet = v.Get("PL_SRET"),
                Opex = v.Get("PL_OPEX"),
                Uncl = v.Get("PL_UNCL"),
                OthInc = v.Get("PL_INV"),
                Fin = v.Get("PL_FIN"),
                Tax = v.Get("PL_TAX"),
                Oci = v.Get("PL_OCI"),
                Dep = dep,
                Pur = v.Get("PL_PUR")
            };
            i.NS = i.Sales - i.SRet;
            // Cost of sales comes from the inventory movement: opening plus purchases plus
            // purchase expenses, minus purchase returns and closing stock, plus the PL_COGSD
            // adjustment. For example, 200 + 500 + 20 − 10 − 150 + 0 = 560, so net sales of 950
            // give a gross profit of 390.
            i.Cogs = v.Get("PL_OPEN") + v.Get("PL_PUR") + v.Get("PL_PEXP")
                   - v.Get("PL_PRET") - v.Get("PL_CLOSE") + v.Get("PL_COGSD");
            i.Gross = i.NS - i.Cogs;
            // Unclassified expenses are deducted next to operating expenses, so they lower EBIT
            // and everything below it.
            i.Ebit = i.Gross - i.Opex - i.Uncl;
            i.Pbt = i.Ebit + i.OthInc - i.Fin;
            i.Np = i.Pbt - i.Tax;
            // Depreciation is added back to EBIT and is not subtracted anywhere else in this
            // method.
            i.Ebitda = i.Ebit + i.Dep;
            return i;
        }

        /// <summary>
        /// Named lines come from SFP_ codes, while section totals come from v.Sec[1] through
        /// v.Sec[5]. Each "other" line is the section total minus its named lines, so the named
        /// lines and the other line add back to the section total.
        /// </summary>
        private static Bs MakeBs(AnaVals v, double profit)
        {
            var i = new Bs
            {
                Cash = v.Get("SFP_CASH"), AR = v.Get("SFP_AR"), Inv = v.Get("SFP_INV"), CA = v.Sec[1],
                PPE = v.Get("SFP_PPE"), Intg = v.Get("SFP_INTG"), NCA = v.Sec[2],
                AP = v.Get("SFP_AP"), Accr = v.Get("SFP_ACCR"), TaxP = v.Get("SFP_TAXP"),
                LoanC = v.Get("SFP_LOANC"), CL = v.Sec[3],
                LoanL = v.Get("SFP_LOANL"), Prov = v.Get("SFP_PROV"), NCL = v.Sec[4],
                Cap = v.Get("SFP_CAP"), Res = v.Get("SFP_RES"), RE = v.Get("SFP_RE"),
                Part = v.Get("SFP_PART"), Profit = profit
            };
            i.OCA = i.CA - i.Cash - i.AR - i.Inv;
            i.NCAO = i.NCA - i.PPE - i.Intg;
            i.OCL = i.CL - i.AP - i.Accr - i.TaxP - i.LoanC;
            i.NCLO = i.NCL - i.LoanL - i.Prov;
            // The profit argument is left out of this subtraction because it is shown as its own
            // line and added to equity afterwards.
            i.EqO = v.Sec[5] - i.Cap - i.Res - i.RE - i.Part;
            i.TA = i.CA + i.NCA;
            i.TL = i.CL + i.NCL;
            // Total equity is the equity section balance plus the profit not yet closed into it.
            i.Eq = v.Sec[5] + profit;
            // A nonzero Diff means the balances do not satisfy assets = liabilities + equity.
            // BuildPosition shows it only when it reaches 0.5 in either period.
            i.Diff = i.TA - i.TL - i.Eq;
            return i;
        }

        /// <summary>
        /// Creates one report line with amounts rounded to 2 places and each period's share of its
        /// own base. Pct and PrevPct stay 0 when a base is within 0.005 of zero. Example: cur 120,
        /// prev 100, baseC 1000 gives Pct 12.0, Change 20 and ChangePct 20.0.
        /// </summary>
        private static FinAnaLine Ln(string code, string name, int kind, double cur, double prev,
                                     double baseC, double baseP, bool hasPrev, bool minus = false)
        {
            var r = new FinAnaLine { Code = code, Name = name, Kind = kind, Cur = R(cur), Prev = R(prev), Minus = minus };
            r.Pct = Math.Abs(baseC) > 0.005 ? Math.Round(cur / baseC * 100.0, 1) : 0;
            r.PrevPct = Math.Abs(baseP) > 0.005 ? Math.Round(prev / baseP * 100.0, 1) : 0;
            if (hasPrev)
            {
                r.HasChange = true;
                r.Change = R(cur - prev);
                // Change percent divides by the absolute previous value, so the sign follows the
                // direction of the change. Going from −100 to −50 gives +50.0 instead of −50.0.
                r.ChangePct = Math.Abs(prev) > 0.005 ? Math.Round((cur - prev) / Math.Abs(prev) * 100.0, 1) : 0;
            }
            return r;
        }

        /// <summary>
        /// Rounds to 2 decimals and is used for every stored amount in Ln.
        /// </summary>
        private static double R(double v)
        {
            return Math.Round(v, 2);
        }

        /// <summary>
        /// Appends the income-statement lines in display order. Every percentage uses that period's
        /// net sales as its base, so sales shows 100% whenever there are no returns.
        /// </summary>
        private static void BuildIncome(FinAnaResult res, AnaCtx c, Pl p, Pl q)
        {
            bool has = q != null;
            // With no previous period, a fresh instance replaces q so the lambda can still read
            // its fields. The has flag keeps HasChange off for every line.
            q = q ?? new Pl();
            // The last lambda argument becomes Ln's minus flag. It is set on the "Less:" lines,
            // and the amounts themselves are passed unsigned.
            Action<string, string, int, double, double, bool> add = (code, n, k, a, b, m) =>
                res.Income.Add(Ln(code, n, k, a, b, p.NS, q.NS, has, m));
            add("sales", c.L("إيرادات المبيعات", "Sales revenue"), 0, p.Sales, q.Sales, false);
            // Optional lines such as returns, unclassified expenses and OCI appear only when
            // either period has a magnitude of at least 0.005. Depreciation uses a positive-only
            // test.
            if (Math.Abs(p.SRet) > 0.005 || Math.Abs(q.SRet) > 0.005)
                add("sret", c.L("يُخصم: مردودات وخصومات المبيعات", "Less: sales returns and discounts"), 0, p.SRet, q.SRet, true);
            add("ns", c.L("صافي المبيعات", "Net sales"), 2, p.NS, q.NS, false);
            // The cost-of-sales label changes with CogsFromInv, but the amount is always p.Cogs
            // from MakePl.
            add("cogs", c.CogsFromInv ? c.L("يُخصم: تكلفة المبيعات (من الفواتير)", "Less: cost of sales (from invoices)") : c.L("يُخصم: تكلفة المبيعات", "Less: cost of sales"), 0, p.Cogs, q.Cogs, true);
            add("gross", c.L("مجمل الربح", "Gross profit"), 3, p.Gross, q.Gross, false);
            add("opex", c.L("يُخصم: المصروفات التشغيلية", "Less: operating expenses"), 0, p.Opex, q.Opex, true);
            if (Math.Abs(p.Uncl) > 0.005 || Math.Abs(q.Uncl) > 0.005)
                add("uncl", c.L("يُخصم: مصروفات بلا حساب ختامي (غير مصنّفة)", "Less: expenses without a final account (unclassified)"), 0, p.Uncl, q.Uncl, true);
            if (p.Dep > 0.005 || q.Dep > 0.005)
                add("dep", c.L("منها: الإهلاك والاستهلاك", "Of which: depreciation and amortisation"), 0, p.Dep, q.Dep, false);
            add("ebit", c.L("الربح التشغيلي (EBIT)", "Operating profit (EBIT)"), 2, p.Ebit, q.Ebit, false);
            add("ebitda", c.L("الربح قبل الفوائد والضرائب والإهلاك (EBITDA)", "EBITDA"), 0, p.Ebitda, q.Ebitda, false);
            add("oth", c.L("إيرادات أخرى واستثمارية", "Other and investment income"), 0, p.OthInc, q.OthInc, false);
            add("fin", c.L("يُخصم: تكاليف التمويل", "Less: finance costs"), 0, p.Fin, q.Fin, true);
            add("pbt", c.L("الربح قبل الزكاة والضريبة", "Profit before Zakat and tax"), 2, p.Pbt, q.Pbt, false);
            add("tax", c.L("يُخصم: الزكاة وضريبة الدخل", "Less: Zakat and income tax"), 0, p.Tax, q.Tax, true);
            // The label follows the sign of the current period only, so a previous-period loss
            // still sits under "Net profit" when the current period is positive.
            add("np", p.Np >= 0 ? c.L("صافي الربح", "Net profit") : c.L("صافي الخسارة", "Net loss"), 3, p.Np, q.Np, false);
            if (Math.Abs(p.Oci) > 0.005 || Math.Abs(q.Oci) > 0.005)
                add("oci", c.L("الدخل الشامل الآخر", "Other comprehensive income"), 0, p.Oci, q.Oci, false);
        }

        /// <summary>
        /// Appends balance-sheet lines with section headers, details and totals. Percentages use
        /// each period's total assets. The previous object o is read directly with no null check,
        /// so the caller must always supply one.
        /// </summary>
        private static void BuildPosition(FinAnaResult res, AnaCtx c, Bs b, Bs o)
        {
            Action<string, string, int, double, double> add = (code, n, k, a, x) =>
            {
                // Only detail lines (kind 0) are skipped, and only when both periods are below
                // 0.005 in magnitude. Totals always print, even when they are zero.
                if (k == 0 && Math.Abs(a) < 0.005 && Math.Abs(x) < 0.005)
                    return;
                res.Position.Add(Ln(code, n, k, a, x, b.TA, o.TA, true));
            };
            // Header rows go straight into the list without a code or amounts, so they bypass both
            // the filter and Ln.
            res.Position.Add(new FinAnaLine { Kind = 1, Name = c.L("الأصول المتداولة", "Current assets") });
            add("cash", c.L("النقدية وما في حكمها", "Cash and cash equivalents"), 0, b.Cash, o.Cash);
            add("ar", c.L("الذمم المدينة التجارية", "Trade receivables"), 0, b.AR, o.AR);
            add("inv", c.L("المخزون", "Inventories"), 0, b.Inv, o.Inv);
            add("oca", c.L("أصول متداولة أخرى", "Other current assets"), 0, b.OCA, o.OCA);
            add("ca", c.L("إجمالي الأصول المتداولة", "Total current assets"), 2, b.CA, o.CA);
            res.Position.Add(new FinAnaLine { Kind = 1, Name = c.L("الأصول غير المتداولة", "Non-current assets") });
            add("ppe", c.L("الممتلكات والمعدات، بالصافي", "Property and equipment, net"), 0, b.PPE, o.PPE);
            add("intg", c.L("الأصول غير الملموسة", "Intangible assets"), 0, b.Intg, o.Intg);
            add("ncao", c.L("أصول غير متداولة أخرى", "Other non-current assets"), 0, b.NCAO, o.NCAO);
            add("nca", c.L("إجمالي الأصول غير المتداولة", "Total non-current assets"), 2, b.NCA, o.NCA);
            add("ta", c.L("إجمالي الأصول", "Total assets"), 3, b.TA, o.TA);
            res.Position.Add(new FinAnaLine { Kind = 1, Name = c.L("الالتزامات المتداولة", "Current liabilities") });
            add("ap", c.L("الذمم الدائنة التجارية", "Trade payables"), 0, b.AP, o.AP);
            add("accr", c.L("المصروفات المستحقة", "Accrued expenses"), 0, b.Accr, o.Accr);
            add("taxp", c.L("الزكاة والضرائب المستحقة", "Zakat and taxes payable"), 0, b.TaxP, o.TaxP);
            add("loanc", c.L("قروض قصيرة الأجل والجزء المتداول", "Short-term loans and current portion"), 0, b.LoanC, o.LoanC);
            add("ocl", c.L("التزامات متداولة أخرى", "Other current liabilities"), 0, b.OCL, o.OCL);
            add("cl", c.L("إجمالي الالتزامات المتداولة", "Total current liabilities"), 2, b.CL, o.CL);
            res.Position.Add(new FinAnaLine { Kind = 1, Name = c.L("الالتزامات غير المتداولة", "Non-current liabilities") });
            add("loanl", c.L("قروض طويلة الأجل", "Long-term loans"), 0, b.LoanL, o.LoanL);
            add("prov", c.L("المخصصات (ومنها نهاية الخدمة)", "Provisions (incl. end of service)"), 0, b.Prov, o.Prov);
            add("nclo", c.L("التزامات غير متداولة أخرى", "Other non-current liabilities"), 0, b.NCLO, o.NCLO);
            add("ncl", c.L("إجمالي الالتزامات غير المتداولة", "Total non-current liabilities"), 2, b.NCL, o.NCL);
            add("tl", c.L("إجمالي الالتزامات", "Total liabilities"), 3, b.TL, o.TL);
            res.Position.Add(new FinAnaLine { Kind = 1, Name = c.L("حقوق الملكية", "Equity") });
            add("cap", c.L("رأس المال", "Share capital"), 0, b.Cap, o.Cap);
            add("res", c.L("الاحتياطيات", "Reserves"), 0, b.Res, o.Res);
            add("re", c.L("الأرباح المبقاة", "Retained earnings"), 0, b.RE, o.RE);
            add("part", c.L("جاري الشركاء", "Partners' current accounts"), 0, b.Part, o.Part);
            add("eqo", c.L("حقوق ملكية أخرى", "Other equity"), 0, b.EqO, o.EqO);
            add("profit", c.L("صافي الربح غير المقفل", "Profit not yet closed"), 0, b.Profit, o.Profit);
            add("eq", c.L("إجمالي حقوق الملكية", "Total equity"), 2, b.Eq, o.Eq);
            // This total is computed here, not stored on the object. Comparing it with "ta"
            // exposes any imbalance.
            add("tle", c.L("إجمالي الالتزامات وحقوق الملكية", "Total liabilities and equity"), 3, b.TL + b.Eq, o.TL + o.Eq);
            // Added directly rather than through add, so the zero filter does not apply. It uses
            // its own 0.5 threshold and kind 5.
            if (Math.Abs(b.Diff) >= 0.5 || Math.Abs(o.Diff) >= 0.5)
                res.Position.Add(Ln("diff", c.L("فرق التوازن (الأصول − الالتزامات وحقوق الملكية)", "Balance difference (assets − liabilities and equity)"), 5, b.Diff, o.Diff, b.TA, o.TA, true));
        }

        /// <summary>
        /// Returns NaN when the denominator is within 0.005 of zero. The NaN then flows through pct
        /// and the Ok checks, so the ratio shows as unavailable.
        /// </summary>
        private static double Div(double n, double d)
        {
            return Math.Abs(d) > 0.005 ? n / d : double.NaN;
        }

        /// <summary>
        /// Rejects both NaN from Div and infinities that can come from other arithmetic.
        /// </summary>
        private static bool Ok(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// len is the period length in days. ann scales period profit and sales to a year, so a
        /// 90-day period multiplies by about 4.056. Average figures are the simple mean of the
        /// current and previous balance sheet.
        /// </summary>
        private static void BuildRatios(FinAnaResult res, AnaCtx c, Pl p, Pl q, Bs b, Bs o, int len)
        {
            // معامل السنة (365 يوماً) لتسنية الأرباح والمبيعات
            double ann = 365.0 / len;
            double avgA = (b.TA + o.TA) / 2, avgEq = (b.Eq + o.Eq) / 2;
            double avgAR = (b.AR + o.AR) / 2, avgInv = (b.Inv + o.Inv) / 2, avgAP = (b.AP + o.AP) / 2;
            // Days payable uses purchases when they are above 0.005, and falls back to cost of
            // sales otherwise.
            double cogsDen = p.Pur > 0.005 ? p.Pur : p.Cogs;   // DPO من المشتريات إن وُجدت
            // Converts a fraction to percent and passes NaN through unchanged, so grade thresholds
            // for "%" ratios are in percent units.
            Func<double, double> pct = x => Ok(x) ? x * 100.0 : double.NaN;

            // Records one ratio. A value or previous value that is not finite becomes 0 with its
            // Has flag false, and the grade lambda runs only on a finite current value; otherwise
            // the grade is "na".
            Action<string, string, string, string, double, double, string, Func<double, string>, string> rat =
                (grp, key, name, formula, val, prev, unit, grade, note) =>
                {
                    var r = new FinAnaRatio { Group = grp, Key = key, Name = name, Formula = formula, Unit = unit, Note = note };
                    r.HasValue = Ok(val);
                    r.Value = r.HasValue ? Math.Round(val, 2) : 0;
                    r.HasPrev = Ok(prev);
                    r.Prev = r.HasPrev ? Math.Round(prev, 2) : 0;
                    r.Grade = r.HasValue ? grade(val) : "na";
                    res.Ratios.Add(r);
                };
            // Passed as the previous value wherever no comparable prior figure is computed, such
            // as annualised and days ratios.
            double na = double.NaN;

            // ---- السيولة ----
            string liq = c.L("السيولة", "Liquidity"), pro = c.L("الربحية", "Profitability");
            string act = c.L("النشاط والكفاءة", "Activity and efficiency"), lev = c.L("الرفع المالي والملاءة", "Leverage and solvency"), grw = c.L("النمو", "Growth");
            // Grades follow fixed cut-offs. For example, CA 300 and CL 200 give 1.5, which is
            // "good"; 1.2 would be "ok" and 0.9 "weak".
            rat(liq, "cr", c.L("نسبة التداول", "Current ratio"), c.L("الأصول المتداولة ÷ الالتزامات المتداولة", "Current assets ÷ current liabilities"), Div(b.CA, b.CL), Div(o.CA, o.CL), "x", v => v >= 1.5 ? "good" : v >= 1 ? "ok" : "weak", c.L("فوق 1.5 مريح، ودون 1 يعني أن الالتزامات القصيرة أكبر من الأصول التي تسددها.", "Above 1.5 is comfortable; below 1 means short-term obligations exceed the assets that pay them."));
            rat(liq, "qr", c.L("نسبة السيولة السريعة", "Quick ratio"), c.L("(الأصول المتداولة − المخزون) ÷ الالتزامات المتداولة", "(Current assets − inventory) ÷ current liabilities"), Div(b.CA - b.Inv, b.CL), Div(o.CA - o.Inv, o.CL), "x", v => v >= 1 ? "good" : v >= 0.7 ? "ok" : "weak", c.L("قدرة السداد دون بيع المخزون؛ 1 فأكثر جيد.", "Ability to pay without selling inventory; 1 or more is good."));
            rat(liq, "cashr", c.L("نسبة النقدية", "Cash ratio"), c.L("النقدية ÷ الالتزامات المتداولة", "Cash ÷ current liabilities"), Div(b.Cash, b.CL), Div(o.Cash, o.CL), "x", v => v >= 0.5 ? "good" : v >= 0.2 ? "ok" : "weak", c.L("ما يُسدَّد فوراً من النقد المتاح.", "What can be paid immediately from available cash."));
            // Working capital is a plain difference, not a division, so it always has a value.
            rat(liq, "wc", c.L("رأس المال العامل", "Working capital"), c.L("الأصول المتداولة − الالتزامات المتداولة", "Current assets − current liabilities"), (b.CA - b.CL), (o.CA - o.CL), "n", v => v > 0 ? "good" : "weak", c.L("هامش الأمان التشغيلي قصير الأجل.", "The short-term operating safety margin."));

            // ---- الربحية ----
            rat(pro, "gm", c.L("هامش مجمل الربح", "Gross margin"), c.L("مجمل الربح ÷ صافي المبيعات", "Gross profit ÷ net sales"), pct(Div(p.Gross, p.NS)), q != null ? pct(Div(q.Gross, q.NS)) : na, "%", v => v >= 25 ? "good" : v >= 12 ? "ok" : "weak", c.L("ما يبقى من كل ريال مبيعات بعد تكلفة البضاعة.", "What remains of each unit of sales after the cost of goods."));
            rat(pro, "om", c.L("هامش الربح التشغيلي", "Operating margin"), c.L("EBIT ÷ صافي المبيعات", "EBIT ÷ net sales"), pct(Div(p.Ebit, p.NS)), q != null ? pct(Div(q.Ebit, q.NS)) : na, "%", v => v >= 10 ? "good" : v >= 3 ? "ok" : "weak", c.L("ربحية النشاط الأساسي قبل التمويل والضرائب.", "Core-business profitability before financing and taxes."));
            rat(pro, "ebm", c.L("هامش EBITDA", "EBITDA margin"), c.L("EBITDA ÷ صافي المبيعات", "EBITDA ÷ net sales"), pct(Div(p.Ebitda, p.NS)), q != null ? pct(Div(q.Ebitda, q.NS)) : na, "%", v => v >= 12 ? "good" : v >= 5 ? "ok" : "weak", c.L("قدرة النشاط على توليد النقد قبل الاستثمار والتمويل.", "The business's cash-generating ability before investment and financing."));
            rat(pro, "nm", c.L("هامش صافي الربح", "Net margin"), c.L("صافي الربح ÷ صافي المبيعات", "Net profit ÷ net sales"), pct(Div(p.Np, p.NS)), q != null ? pct(Div(q.Np, q.NS)) : na, "%", v => v >= 8 ? "good" : v >= 2 ? "ok" : "weak", c.L("ما يصل إلى الملاك من كل ريال مبيعات.", "What reaches the owners from each unit of sales."));
            // Return on assets and return on equity annualise current net profit and divide by
            // average assets or equity. ROE is withheld when average equity is not positive.
            rat(pro, "roa", c.L("العائد على الأصول (سنوي)", "Return on assets (annualised)"), c.L("صافي الربح السنوي ÷ متوسط الأصول", "Annual net profit ÷ average assets"), pct(Div(p.Np * ann, avgA)), na, "%", v => v >= 8 ? "good" : v >= 3 ? "ok" : "weak", c.L("كفاءة استعمال الأصول في توليد الربح.", "How efficiently assets generate profit."));
            rat(pro, "roe", c.L("العائد على حقوق الملكية (سنوي)", "Return on equity (annualised)"), c.L("صافي الربح السنوي ÷ متوسط حقوق الملكية", "Annual net profit ÷ average equity"), avgEq > 0 ? pct(Div(p.Np * ann, avgEq)) : na, na, "%", v => v >= 15 ? "good" : v >= 6 ? "ok" : "weak", c.L("عائد الملاك على أموالهم؛ يُقارن بتكلفة الفرصة البديلة.", "The owners' return on their funds; compare with the opportunity cost."));
            rat(pro, "roce", c.L("العائد على رأس المال المستخدم", "Return on capital employed"), c.L("EBIT السنوي ÷ (الأصول − الالتزامات المتداولة)", "Annual EBIT ÷ (assets − current liabilities)"), pct(Div(p.Ebit * ann, (b.TA - b.CL))), na, "%", v => v >= 12 ? "good" : v >= 5 ? "ok" : "weak", c.L("ربحية كل الأموال طويلة الأجل المستثمرة في النشاط.", "Profitability of all long-term funds invested in the business."));

            // ---- النشاط والكفاءة (أيام) — لا تُحسب عند ضعف النشاط ----
            double dsoD = Div(avgAR, p.NS) * len, dioD = Div(avgInv, p.Cogs) * len, dpoD = Div(avgAP, cogsDen) * len;
            // Low activity withholds all three day counts. A non-positive cost of sales withholds
            // only inventory days.
            if (c.LowActivity || p.Cogs <= 0) { dioD = double.NaN; if (c.LowActivity) { dsoD = double.NaN; dpoD = double.NaN; } }
            // The previous DSO uses the previous closing receivables rather than an average,
            // because no earlier balance sheet is available here.
            double dsoDPrev = q != null ? Div(o.AR, q.NS) * len : na;
            // Days outstanding are average balance ÷ flow × len. For example, average receivables
            // 150 over net sales 900 in a 90-day period give 15 days.
            rat(act, "at", c.L("معدل دوران الأصول (سنوي)", "Asset turnover (annualised)"), c.L("صافي المبيعات السنوية ÷ متوسط الأصول", "Annual net sales ÷ average assets"), c.LowActivity ? na : Div(p.NS * ann, avgA), na, "x", v => v >= 1.5 ? "good" : v >= 0.7 ? "ok" : "weak", c.L("كم ريال مبيعات يولّده كل ريال أصول في السنة.", "Sales generated per unit of assets each year."));
            rat(act, "dso", c.L("متوسط فترة التحصيل", "Days sales outstanding"), c.L("متوسط الذمم المدينة ÷ صافي المبيعات × أيام الفترة", "Average receivables ÷ net sales × days"), p.NS > 0.005 ? dsoD : na, dsoDPrev, "d", v => v <= 45 ? "good" : v <= 75 ? "ok" : "weak", c.L("أيام بقاء المبيعات الآجلة دون تحصيل.", "Days credit sales stay uncollected."));
            rat(act, "dio", c.L("متوسط فترة بقاء المخزون", "Days inventory outstanding"), c.L("متوسط المخزون ÷ تكلفة المبيعات × أيام الفترة", "Average inventory ÷ cost of sales × days"), p.Cogs > 0.005 ? dioD : na, na, "d", v => v <= 60 ? "good" : v <= 120 ? "ok" : "weak", c.L("أيام بقاء البضاعة في المستودع قبل بيعها.", "Days goods stay in the warehouse before being sold."));
            // Payables are graded on a band: 30–90 days is "good", shorter is "ok", longer is
            // "weak".
            rat(act, "dpo", c.L("متوسط فترة السداد للموردين", "Days payables outstanding"), c.L("متوسط الذمم الدائنة ÷ المشتريات (أو تكلفة المبيعات) × أيام الفترة", "Average payables ÷ purchases (or cost of sales) × days"), cogsDen > 0.005 ? dpoD : na, na, "d", v => v >= 30 && v <= 90 ? "good" : v < 30 ? "ok" : "weak", c.L("الائتمان الذي يمنحه الموردون؛ الطويل جداً قد يعني تأخّراً في السداد.", "Credit granted by suppliers; very long may mean late payment."));
            // Any unavailable component counts as zero. The cycle is reported only if DSO or DIO
            // exists, so with DSO 15 and DIO 40 but no DPO it shows 55.
            double ccc = (Ok(dsoD) ? dsoD : 0) + (Ok(dioD) ? dioD : 0) - (Ok(dpoD) ? dpoD : 0);
            rat(act, "ccc", c.L("دورة التحويل النقدي", "Cash conversion cycle"), c.L("فترة التحصيل + فترة المخزون − فترة السداد", "DSO + DIO − DPO"), (Ok(dsoD) || Ok(dioD)) ? ccc : na, na, "d", v => v <= 45 ? "good" : v <= 90 ? "ok" : "weak", c.L("الأيام التي يُموَّل فيها النشاط من أموال الشركة قبل أن يعود نقداً.", "Days the business is funded by the company before it returns as cash."));

            // ---- الرفع المالي والملاءة ----
            rat(lev, "dr", c.L("نسبة المديونية", "Debt ratio"), c.L("إجمالي الالتزامات ÷ إجمالي الأصول", "Total liabilities ÷ total assets"), pct(Div(b.TL, b.TA)), pct(Div(o.TL, o.TA)), "%", v => v <= 50 ? "good" : v <= 70 ? "ok" : "weak", c.L("حصة الدائنين في تمويل الأصول.", "The creditors' share in financing the assets."));
            // Equity-based leverage ratios are withheld when equity is zero or negative, which
            // keeps a negative equity from producing a misleadingly low ratio.
            rat(lev, "de", c.L("الالتزامات إلى حقوق الملكية", "Liabilities to equity"), c.L("إجمالي الالتزامات ÷ حقوق الملكية", "Total liabilities ÷ equity"), b.Eq > 0 ? Div(b.TL, b.Eq) : na, o.Eq > 0 ? Div(o.TL, o.Eq) : na, "x", v => v <= 1 ? "good" : v <= 2 ? "ok" : "weak", c.L("كل ريال من الملاك يقابله كم ريال من الدائنين.", "Creditor funds per unit of owner funds."));
            rat(lev, "fde", c.L("الديون التمويلية إلى حقوق الملكية", "Financial debt to equity"), c.L("(القروض قصيرة وطويلة الأجل) ÷ حقوق الملكية", "(Short- and long-term loans) ÷ equity"), b.Eq > 0 ? Div(b.LoanC + b.LoanL, b.Eq) : na, na, "x", v => v <= 0.5 ? "good" : v <= 1.5 ? "ok" : "weak", c.L("الاعتماد على الاقتراض المصرفي.", "Reliance on bank borrowing."));
            rat(lev, "em", c.L("مضاعف حقوق الملكية", "Equity multiplier"), c.L("متوسط الأصول ÷ متوسط حقوق الملكية", "Average assets ÷ average equity"), avgEq > 0 ? Div(avgA, avgEq) : na, na, "x", v => v <= 2 ? "good" : v <= 3.5 ? "ok" : "weak", c.L("درجة الرفع المالي في معادلة ديبونت.", "The leverage factor in the DuPont equation."));
            // Interest coverage is given only when finance costs exceed 0.005, and the previous
            // period is treated the same way.
            rat(lev, "icr", c.L("تغطية الفوائد", "Interest coverage"), c.L("EBIT ÷ تكاليف التمويل", "EBIT ÷ finance costs"), p.Fin > 0.005 ? Div(p.Ebit, p.Fin) : na, (q != null && q.Fin > 0.005) ? Div(q.Ebit, q.Fin) : na, "x", v => v >= 5 ? "good" : v >= 2 ? "ok" : "weak", c.L("كم مرة يغطي الربح التشغيلي تكاليف التمويل.", "How many times operating profit covers finance costs."));

            // ---- النمو ----
            if (q != null)
            {
                // Growth ratios exist only with a previous period. Each one is withheld when the
                // base is too small to divide by; profit growth divides by the absolute previous
                // profit.
                rat(grw, "rg", c.L("نمو المبيعات", "Sales growth"), c.L("(صافي المبيعات − السابقة) ÷ السابقة", "(Net sales − previous) ÷ previous"), q.NS > 0.005 ? pct(Div(p.NS - q.NS, q.NS)) : na, na, "%", v => v >= 5 ? "good" : v >= -5 ? "ok" : "weak", c.L("مقابل الفترة السابقة بطولها نفسه.", "Against the previous period of the same length."));
                rat(grw, "pg", c.L("نمو صافي الربح", "Net profit growth"), c.L("(صافي الربح − السابق) ÷ |السابق|", "(Net profit − previous) ÷ |previous|"), Math.Abs(q.Np) > 0.005 ? pct(Div((p.Np - q.Np), Math.Abs(q.Np))) : na, na, "%", v => v >= 5 ? "good" : v >= -5 ? "ok" : "weak", c.L("هل يتحسّن الربح أسرع أم أبطأ من المبيعات.", "Whether profit improves faster or slower than sales."));
                // Opex growth is "good" when it does not exceed sales growth. For example, sales
                // up 10% and opex up 8% is "good", while opex up 12% falls to "ok" only if it is
                // at most 5%, otherwise "weak".
                rat(grw, "og", c.L("نمو المصروفات التشغيلية", "Operating expense growth"), c.L("(المصروفات − السابقة) ÷ السابقة", "(Opex − previous) ÷ previous"), q.Opex > 0.005 ? pct(Div(p.Opex - q.Opex, q.Opex)) : na, na, "%", v => (q.NS > 0.005 && v <= ((p.NS - q.NS) / q.NS * 100) + 0.01) ? "good" : v <= 5 ? "ok" : "weak", c.L("الأفضل أن تنمو المصروفات أبطأ من المبيعات (رافعة تشغيلية).", "Ideally expenses grow slower than sales (operating leverage)."));
            }

            // ---- دوبونت: ثلاثة عوامل تفسّر العائد على حقوق الملكية السنوي ----
            // ROE = هامش صافي الربح × دوران الأصول السنوي × مضاعف حقوق الملكية
            double dupN = Div(p.Np, p.NS), dupA = Div(p.NS * ann, avgA), dupE = avgEq > 0 ? Div(avgA, avgEq) : double.NaN;
            // The breakdown is added only when all three factors are finite. Margin × turnover ×
            // multiplier reproduces annualised ROE, so 0.05 × 2 × 1.5 gives 15%.
            if (Ok(dupN) && Ok(dupA) && Ok(dupE))
            {
                res.Dupont.Add(new FinAnaLine { Code = "nm", Name = c.L("هامش صافي الربح", "Net margin"), Cur = Math.Round(dupN * 100, 2) });
                res.Dupont.Add(new FinAnaLine { Code = "at", Name = c.L("دوران الأصول (سنوي)", "Asset turnover (annualised)"), Cur = Math.Round(dupA, 2) });
                res.Dupont.Add(new FinAnaLine { Code = "em", Name = c.L("مضاعف حقوق الملكية", "Equity multiplier"), Cur = Math.Round(dupE, 2) });
                // The ROE row is the product of the unrounded factors, so it may differ slightly
                // from multiplying the rounded rows shown above it.
                res.Dupont.Add(new FinAnaLine { Code = "roe", Name = c.L("العائد على حقوق الملكية", "Return on equity"), Cur = Math.Round(dupN * dupA * dupE * 100, 2) });
            }

            // ---- درجة Z (ألتمان لغير الشركات الصناعية)؛ الربح غير المقفل يُضاف إلى الأرباح المبقاة ----
            if (b.TA > 0.005 && b.TL > 0.005)
            {
                // The retained-earnings term is RE plus unclosed profit when either is nonzero.
                // Otherwise it falls back to total equity minus capital.
                double re = (Math.Abs(b.RE) > 0.005 || Math.Abs(b.Profit) > 0.005) ? b.RE + b.Profit : b.Eq - b.Cap;
                // Uses the Altman Z'' weights on working capital, retained earnings and annualised
                // EBIT (each over total assets) and on equity over total liabilities. The guard
                // above keeps both denominators above 0.005.
                double z = 6.56 * (b.CA - b.CL) / b.TA + 3.26 * re / b.TA + 6.72 * (p.Ebit * ann) / b.TA + 1.05 * b.Eq / b.TL;
                res.HasZ = true;
                res.ZScore = Math.Round(z, 2);
                // Zones: above 2.6 is safe, 1.1 up to 2.6 is grey, below 1.1 is distress.
                res.ZZone = z > 2.6 ? "safe" : (z >= 1.1 ? "grey" : "distress");
            }
        }
    }
}
