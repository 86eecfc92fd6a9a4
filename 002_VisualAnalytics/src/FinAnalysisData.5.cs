/*
 * Builds parts of a financial analysis result from per-account (debit, credit) dictionaries and an
 * AnaCtx. The parts are a trailing twelve-month series of profit and cash-flow figures with
 * month-end cash, burn and runway; the largest expense accounts and customer and supplier
 * balances; data-quality checks; and a per-account classification list. The dictionaries carry
 * either period movement (mvCur, mvPrev, or monthly buckets built here) or balances (balTo,
 * balOpen). BuildMonthsAsync is the only method here that takes a connection; the other builders
 * work only on the dictionaries and context passed in and append to or set fields on the shared
 * FinAnaResult. Small number formatters and a piecewise-linear Band scorer close the file.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    public static partial class FinAnalysisData
    {
        // ------------------------------------------------------------ 12 شهراً + النقدية + سطوع النشاط
        private static async Task BuildMonthsAsync(SqlConnection conn, FinAnaResult res, AnaCtx c,
            Dictionary<int, (double D, double C)> balTo)
        {
            // toM is the first day of To's month; end is the first day of the next month, and
            // start is twelve months before end. So the series covers To's month and the eleven
            // months before it, with the last month possibly partial.
            DateTime toM = new DateTime(c.To.Year, c.To.Month, 1);
            DateTime end = toM.AddMonths(1), start = end.AddMonths(-12);
            var scope = await LedgerScopeAsync(conn, c.Branch, c.Accs, c.Kids).ConfigureAwait(false);
            // حركات شهرية للفترة كلها دفعة واحدة بدل استعلام لكل شهر (12 شهراً = 12 جولة ذهاب وإياب للقاعدة)
            var byMonth = new SortedDictionary<string, Dictionary<int, (double D, double C)>>(StringComparer.Ordinal);
            {
                string sql = "SELECT AID, CONVERT(char(7), TDate, 126) Ym, " +
                    "SUM(CASE WHEN Ttype = 1 THEN Ltotal ELSE 0 END) D, " +
                    "SUM(CASE WHEN Ttype = 2 THEN Ltotal ELSE 0 END) C " +
                    "FROM tblTeacher WHERE IsOld = 0 AND Ttype IN (1,2) " +
                    "AND TDate >= @f AND TDate < @t" + (c.Branch > 0 ? " AND BranchID = @b" : "") +
                    " GROUP BY AID, CONVERT(char(7), TDate, 126)";
                // The whole twelve-month aggregate runs in one command, so it gets a 300-second
                // timeout.
                using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 300;
                    // The upper bound is the day after To and exclusive, so rows dated on To with
                    // any time of day are included; the lower bound is the first day of the
                    // series.
                    cmd.Parameters.Add(P("@f", (object)start)); cmd.Parameters.Add(P("@t", (object)c.To.AddDays(1)));
                    if (c.Branch > 0) cmd.Parameters.Add(P("@b", (object)c.Branch));
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            int aid = I(r, "AID"); if (scope != null && !scope.Contains(aid)) continue;
                            string ym = S(r, "Ym");
                            Dictionary<int, (double D, double C)> bm;
                            // Month buckets are created on first sight. Since the query groups by
                            // account and month, each account is assigned once per bucket.
                            if (!byMonth.TryGetValue(ym, out bm)) byMonth[ym] = bm = new Dictionary<int, (double D, double C)>();
                            bm[aid] = (D(r, "D"), D(r, "C"));
                        }
                }
            }
            var months = new List<FinAnaMonth>();
            // Every one of the twelve months produces a row; a month with no ledger rows gets an
            // empty dictionary and so yields zero figures rather than a gap.
            for (DateTime mm = start; mm < end; mm = mm.AddMonths(1))
            {
                string key = mm.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                Dictionary<int, (double D, double C)> mv;
                if (!byMonth.TryGetValue(key, out mv)) mv = new Dictionary<int, (double D, double C)>();
                // me is the month's last day, clamped to To so the final month stops at the
                // requested end date.
                DateTime me = mm.AddMonths(1).AddDays(-1); if (me > c.To) me = c.To;
                var v = await ValsAsync(conn, c, 1, mv, mm, me, false).ConfigureAwait(false);
                var pl = MakePl(v, 0);
                // With inventory-based cost of sales enabled, a month whose ledger cost of sales
                // is below half a cent takes the inventory figure for that month instead. The
                // figure is Item1 minus Item2, used only when positive. The P&L is then rebuilt so
                // gross and net reflect it.
                if (c.CogsFromInv && c.InvByMonth != null && Math.Abs(pl.Cogs) < 0.005 &&
                    c.InvByMonth.TryGetValue(key, out var iv) && iv.Item1 - iv.Item2 > 0.005)
                { v.Add("PL_COGSD", iv.Item1 - iv.Item2); pl = MakePl(v, 0); }
                // Debits to cash accounts count as money in and credits as money out, per month.
                double inC = 0, outC = 0;
                foreach (var kv in mv) if (c.CashAids.Contains(kv.Key)) { inC += kv.Value.D; outC += kv.Value.C; }
                months.Add(new FinAnaMonth { Label = key, Revenue = R(pl.NS), Gross = R(pl.Gross),
                    Opex = R(pl.Opex + pl.Uncl), Net = R(pl.Np), CashIn = R(inC), CashOut = R(outC) });
            }
            // The net debit balance of cash accounts in balTo is the cash at the end of the
            // series. Walking backwards, each month's CashEnd is set and its net flow subtracted
            // to give the previous month's end. Example: closing 1000, last month in 300 and out
            // 100 gives CashEnd 1000 for the last month and 800 for the one before.
            double openC = 0;
            foreach (var kv in balTo) if (c.CashAids.Contains(kv.Key)) openC += kv.Value.D - kv.Value.C;
            for (int i = months.Count - 1; i >= 0; i--)
            {
                months[i].CashEnd = R(openC);
                openC -= months[i].CashIn - months[i].CashOut;
            }
            // Leading months with no revenue, opex or cash movement are dropped, keeping at least
            // one. This runs after CashEnd is set, so the remaining months keep their balances.
            while (months.Count > 1 && months[0].Revenue == 0 && months[0].Opex == 0 && months[0].CashIn == 0 && months[0].CashOut == 0)
                months.RemoveAt(0);
            // A data start on or after the 25th makes the first month a partial one; it is dropped only when it
            // lies before the requested range.
            if (c.DataStart.HasValue && c.DataStart.Value.Day >= 25 && c.DataStart.Value < c.From && months.Count > 1 &&
                months[0].Label == c.DataStart.Value.ToString("yyyy-MM", CultureInfo.InvariantCulture))
                months.RemoveAt(0);
            res.Months = months;

            // toFull is true when To is the last day of its month, because the next day falls in
            // another month.
            string toYm = c.To.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            bool toFull = (c.To.AddDays(1).Month != c.To.Month);
            // Closed months are those before To's month, or all months when To ends its month, so
            // a partial current month does not distort the burn average.
            var closed = months.Where(m => string.CompareOrdinal(m.Label, toYm) < 0 || toFull).ToList();
            // The burn window is the last three closed months, or fewer if fewer exist.
            var win = closed.Skip(Math.Max(0, closed.Count - 3)).ToList();
            // Burn is the average net outflow and stays 0 when the average flow is zero or
            // positive.
            double avgNeg = win.Count > 0 ? win.Average(m => m.CashIn - m.CashOut) : 0;
            res.Burn = avgNeg < 0 ? R(-avgNeg) : 0;
            double curCash = months.Count > 0 ? months[months.Count - 1].CashEnd : 0;
            // Runway is current cash divided by burn, in months rounded to one decimal; for
            // example, 9000 cash and 3000 burn give 3.0. It is -1 when there is no burn or cash is
            // not positive.
            res.Runway = res.Burn > 0.005 && curCash > 0 ? Math.Round(curCash / res.Burn, 1) : -1;
        }

        // ------------------------------------------------------------
        private static void BuildTops(FinAnaResult res, AnaCtx c,
            Dictionary<int, (double D, double C)> mvCur, Dictionary<int, (double D, double C)> mvPrev,
            Dictionary<int, (double D, double C)> balTo, Dictionary<int, (double D, double C)> balOpen,
            Pl p, Bs b, Bs o)
        {
            // Accounts missing from c.Accs show as "#" plus the id and with an empty number
            // instead of failing.
            Func<int, string> name = aid => c.Accs.TryGetValue(aid, out var a) ? Nm(a.ANa, a.ENa, c.Ar) : "#" + aid;
            Func<int, string> no = aid => c.Accs.TryGetValue(aid, out var a) ? a.ANo : "";

            // Takes the ten operating-expense accounts with the largest net debit movement this
            // period. An account absent from mvPrev gets a default (0, 0) tuple, so Prev is 0.
            // Share is a percent of net sales; for example, 500 against 10000 gives 5.0, and it is
            // 0 when net sales are not positive.
            res.TopExpenses = mvCur.Where(kv => c.OpexAids.Contains(kv.Key) && kv.Value.D - kv.Value.C > 0.005)
                .OrderByDescending(kv => kv.Value.D - kv.Value.C).Take(10)
                .Select(kv =>
                {
                    mvPrev.TryGetValue(kv.Key, out var pv);
                    double cur = kv.Value.D - kv.Value.C;
                    return new FinAnaParty { No = no(kv.Key), Name = name(kv.Key), Value = R(cur),
                        Prev = R(pv.D - pv.C), Share = p.NS > 0.005 ? Math.Round(cur / p.NS * 100, 1) : 0 };
                }).ToList();
            // type 1 rows are measured as debit minus credit and type 2 as credit minus debit;
            // only positive balances count. Share is against the total of all positive balances of
            // that type, not just the eight shown, and Prev comes from the opening balances.
            Func<int, bool, List<FinAnaParty>> top = (type, debit) =>
            {
                var rows = balTo.Where(kv => c.CustType.TryGetValue(kv.Key, out int t) && t == type)
                    .Select(kv => new { kv.Key, V = debit ? kv.Value.D - kv.Value.C : kv.Value.C - kv.Value.D })
                    .Where(x => x.V > 0.005).ToList();
                double tot = rows.Sum(x => x.V);
                return rows.OrderByDescending(x => x.V).Take(8).Select(x =>
                {
                    balOpen.TryGetValue(x.Key, out var pv);
                    return new FinAnaParty { No = no(x.Key), Name = name(x.Key), Value = R(x.V),
                        Prev = R(debit ? pv.D - pv.C : pv.C - pv.D),
                        Share = tot > 0 ? Math.Round(x.V / tot * 100, 1) : 0 };
                }).ToList();
            };
            res.TopReceivables = top(1, true);
            res.TopPayables = top(2, false);
        }

        // ------------------------------------------------------------
        private static void BuildChecks(FinAnaResult res, AnaCtx c,
            Dictionary<int, (double D, double C)> balTo,
            AnaVals bs, AnaVals inc, Bs b)
        {
            // All debits and credits in balTo are summed; a difference under 1 in absolute value
            // counts as balanced, so small rounding residue does not raise an alarm.
            double sd = 0, sc = 0;
            foreach (var kv in balTo) { sd += kv.Value.D; sc += kv.Value.C; }
            double trialDiff = sd - sc;
            res.Checks.Add(new FinAnaCheck { Sev = Math.Abs(trialDiff) < 1 ? "good" : "bad",
                Name = c.L("توازن ميزان المراجعة", "Trial balance"), Value = R(trialDiff),
                Text = Math.Abs(trialDiff) < 1
                    ? c.L("المدين يساوي الدائن حتى نهاية الفترة.", "Debits equal credits up to the period end.")
                    : c.L("مجموع المدين لا يساوي الدائن: قيود ناقصة الطرف أو حسابات خارج نطاق الميزان؛ النسب تتأثر.",
                          "Debits do not equal credits: one-sided entries or accounts outside the trial balance; ratios are affected.") });
            // b.Diff comes from the balance-sheet build; an imbalance here is only a warning,
            // while a trial-balance gap is marked bad.
            res.Checks.Add(new FinAnaCheck { Sev = Math.Abs(b.Diff) < 1 ? "good" : "warn",
                Name = c.L("توازن المركز المالي", "Balance sheet balance"), Value = R(b.Diff),
                Text = Math.Abs(b.Diff) < 1
                    ? c.L("الأصول = الالتزامات + حقوق الملكية.", "Assets = liabilities + equity.")
                    : c.L("الفرق سببه حسابات ميزانية لم تُصنَّف في بند، أو فرق تقييم المخزون من المستودعات عن الأستاذ (قيد جرد غير مسجّل).",
                          "The gap comes from unclassified balance-sheet accounts, or stock valued from the warehouses differing from the ledger (an unposted stocktake entry).") });
            // In mapped mode the counters come from special "__" keys in both the income and
            // balance value sets and are added together. Counts stored as doubles are cast to int.
            if (c.UseMap)
            {
                double unN = inc.Get("__UNMAPPEDN") + bs.Get("__UNMAPPEDN");
                res.Checks.Add(new FinAnaCheck { Sev = unN > 0 ? "warn" : "good",
                    Name = c.L("حسابات غير مربوطة بالقوائم", "Accounts not mapped to the statements"), Count = (int)unN,
                    Value = R(inc.Get("__UNMAPPED") + bs.Get("__UNMAPPED")),
                    Text = unN > 0
                        ? c.L("لها حركة ولم تدخل أي بند؛ اربطها في «إعدادات القوائم المالية».",
                              "They have movement but belong to no item; map them in Financial statement settings.")
                        : c.L("كل الحسابات ذات الحركة مربوطة.", "Every account with movement is mapped.") });
                // The doubled-mapping check is added only when some account is mapped more than
                // once; otherwise no entry appears.
                if (inc.Get("__DOUBLED") + bs.Get("__DOUBLED") > 0)
                    res.Checks.Add(new FinAnaCheck { Sev = "bad",
                        Name = c.L("حسابات مربوطة مرتين", "Accounts mapped twice"), Count = (int)(inc.Get("__DOUBLED") + bs.Get("__DOUBLED")),
                        Text = c.L("حركتها محسوبة أكثر من مرة في القوائم.", "Their movement is counted more than once in the statements.") });
            }
            else
            {
                // Without mapping, the amount is the PL_UNCL value. The count covers every account
                // classified with that code in c.Cls, whether or not it moved.
                double unc = inc.Get("PL_UNCL");
                if (Math.Abs(unc) > 0.005) res.Checks.Add(new FinAnaCheck { Sev = "warn",
                    Name = c.L("مصروفات بلا حساب ختامي", "Expenses without a final account"), Value = R(unc),
                    Count = c.Cls.Count(kv => kv.Value.Code == "PL_UNCL"),
                    Text = c.L("حسابات نتيجة غير مربوطة بحساب ختامي (أرباح وخسائر/متاجرة/تشغيل) في دليل الحسابات؛ قائمة الدخل الأصلية لا تعرضها. عُرضت بنداً مستقلاً ولم تُحسب ضمن المصروفات التشغيلية؛ اربطها بالختامي الصحيح.",
                          "Income accounts not linked to a final account (P&L/trading/operating) in the chart; the original income statement omits them. They are shown as a separate line, not as operating expenses; link them to the right final account.") });
                // Default-classified accounts are informational only and come from the __WEAKN and
                // __WEAKV counters.
                double wkn = inc.Get("__WEAKN") + bs.Get("__WEAKN");
                res.Checks.Add(new FinAnaCheck { Sev = wkn > 0 ? "info" : "good",
                    Name = c.L("حسابات صُنّفت بالافتراض", "Accounts classified by default"), Count = (int)wkn,
                    Value = R(inc.Get("__WEAKV") + bs.Get("__WEAKV")),
                    Text = c.L("لم يدلّ اسمها ولا موضعها في الشجرة على بند واضح فوُضعت في «أخرى»؛ ربط القوائم المالية يحسم تصنيفها.",
                               "Neither their name nor their place in the tree pointed to a clear item, so they went to 'other'; mapping the statements settles them.") });
            }
            // Only cash accounts whose credit exceeds debit by more than 0.5 count, ignoring
            // rounding noise.
            double negC = 0; int negN = 0;
            foreach (var kv in balTo)
            {
                if (!c.CashAids.Contains(kv.Key) || kv.Value.C - kv.Value.D <= 0.5) continue;
                negC += kv.Value.C - kv.Value.D; negN++;
            }
            // Severity is bad when the credit total reaches 1% of total assets; for example, 2000
            // against 100000 is 2%, which is bad. Otherwise, or when total assets are not
            // positive, it is a warning.
            if (negN > 0) res.Checks.Add(new FinAnaCheck { Sev = (b.TA > 0 && negC / b.TA >= 0.01) ? "bad" : "warn",
                Name = c.L("نقدية برصيد دائن", "Cash accounts in credit"), Count = negN, Value = R(negC),
                Text = c.L("صندوق أو بنك رصيده سالب: صرف غير مسجّل قبضه، أو سحب على المكشوف يجب تصنيفه قرضاً.",
                           "A cash box or bank is negative: an unrecorded receipt, or an overdraft that should be classified as a loan.") });

            // Customers (type 1) with a net credit and suppliers (type 2) with a net debit beyond
            // 0.5 are counted and totalled separately; accounts of other types are ignored.
            double custN = 0; int custCnt = 0, supCnt = 0; double supN = 0;
            foreach (var kv in balTo)
            {
                if (!c.CustType.TryGetValue(kv.Key, out int t)) continue;
                double net = kv.Value.D - kv.Value.C;
                if (t == 1 && net < -0.5) { custN += -net; custCnt++; }
                if (t == 2 && net > 0.5) { supN += net; supCnt++; }
            }
            if (custCnt > 0) res.Checks.Add(new FinAnaCheck { Sev = "info",
                Name = c.L("عملاء بأرصدة دائنة (دفعات مقدمة)", "Customers in credit (advances)"), Count = custCnt, Value = R(custN),
                Text = c.L("التزام على الشركة لا ذمة لها؛ يُعرض في الالتزامات إن كان جوهرياً.",
                           "An obligation of the company, not a receivable; present it as a liability if material.") });
            if (supCnt > 0) res.Checks.Add(new FinAnaCheck { Sev = "info",
                Name = c.L("موردون بأرصدة مدينة (دفعات مقدمة)", "Suppliers in debit (prepayments)"), Count = supCnt, Value = R(supN),
                Text = c.L("دفعات مقدمة للموردين؛ أصل متداول لا نقص في الذمم الدائنة.",
                           "Prepayments to suppliers; a current asset, not a reduction of payables.") });
        }

        // ------------------------------------------------------------
        private static string CodeName(string code, bool ar)
        {
            // Maps a classification code to its Arabic or English label; an unknown code is
            // returned unchanged, so new codes still show something.
            switch (code)
            {
                case "SFP_CASH": return ar ? "النقدية" : "Cash";
                case "SFP_AR": return ar ? "ذمم مدينة" : "Receivables";
                case "SFP_INV": return ar ? "مخزون" : "Inventory";
                case "SFP_OCA": return ar ? "أصول متداولة أخرى" : "Other current assets";
                case "SFP_IB": return ar ? "جاري الفروع (يُصافى)" : "Inter-branch (netted)";
                case "SFP_GIT": return ar ? "بضاعة بالطريق" : "Goods in transit";
                case "SFP_PPE": return ar ? "ممتلكات ومعدات" : "Property and equipment";
                case "SFP_INTG": return ar ? "أصول غير ملموسة" : "Intangibles";
                case "SFP_NCAO": return ar ? "أصول غير متداولة أخرى" : "Other non-current assets";
                case "SFP_AP": return ar ? "ذمم دائنة" : "Payables";
                case "SFP_ACCR": return ar ? "مصروفات مستحقة" : "Accruals";
                case "SFP_TAXP": return ar ? "زكاة وضرائب مستحقة" : "Taxes payable";
                case "SFP_LOANC": return ar ? "قروض قصيرة" : "Short-term loans";
                case "SFP_OCL": return ar ? "التزامات متداولة أخرى" : "Other current liabilities";
                case "SFP_LOANL": return ar ? "قروض طويلة" : "Long-term loans";
                case "SFP_PROV": return ar ? "مخصصات" : "Provisions";
                case "SFP_NCLO": return ar ? "التزامات غير متداولة أخرى" : "Other non-current liabilities";
                case "SFP_CAP": return ar ? "رأس المال" : "Capital";
                case "SFP_RES": return ar ? "احتياطيات" : "Reserves";
                case "SFP_RE": return ar ? "أرباح مبقاة" : "Retained earnings";
                case "SFP_PART": return ar ? "جاري الشركاء" : "Partners' accounts";
                case "SFP_EQO": return ar ? "حقوق ملكية أخرى" : "Other equity";
                case "PL_SALES": return ar ? "مبيعات" : "Sales";
                case "PL_SRET": return ar ? "مردودات مبيعات" : "Sales returns";
                case "PL_OPEN": return ar ? "مخزون أول المدة" : "Opening stock";
                case "PL_CLOSE": return ar ? "مخزون آخر المدة" : "Closing stock";
                case "PL_PUR": return ar ? "مشتريات" : "Purchases";
                case "PL_PEXP": return ar ? "مصاريف مشتريات" : "Purchase expenses";
                case "PL_PRET": return ar ? "مردودات مشتريات" : "Purchase returns";
                case "PL_COGSD": return ar ? "تكلفة مبيعات" : "Cost of sales";
                case "PL_OPEX": return ar ? "مصروفات تشغيلية" : "Operating expenses";
                case "PL_UNCL": return ar ? "غير مصنّف (بلا حساب ختامي)" : "Unclassified (no final account)";
                case "PL_INV": return ar ? "إيرادات أخرى" : "Other income";
                case "PL_FIN": return ar ? "تكاليف تمويل" : "Finance costs";
                case "PL_TAX": return ar ? "زكاة وضريبة دخل" : "Zakat and income tax";
                default: return code;
            }
        }

        /// <summary>
        /// Lists classified accounts with their amounts: balance-sheet codes from closing balances
        /// and PL_ codes from current-period movement. Each amount is signed by the account's
        /// natural side.
        /// </summary>
        private static void BuildClasses(FinAnaResult res, AnaCtx c,
            Dictionary<int, (double D, double C)> mvCur, Dictionary<int, (double D, double C)> balTo)
        {
            // القيمة على الرصيد الطبيعي للحساب (دائن للالتزامات)
            var rows = new List<FinAnaClass>();
            Action<Dictionary<int, (double D, double C)>, bool> add = (mv, isPl) =>
            {
                foreach (var kv in mv)
                {
                    // Accounts without a classification, without a code, or missing from c.Accs
                    // are skipped.
                    if (!c.Cls.TryGetValue(kv.Key, out var ac)) continue; if (ac.Code == null) continue;
                    if (!c.Accs.TryGetValue(kv.Key, out var a)) continue;
                    bool isCode = ac.Code.StartsWith("PL_", StringComparison.Ordinal);
                    // Each pass keeps only its own statement's codes, so an account is listed
                    // once, under the pass that matches its code.
                    if (isCode != isPl) continue;
                    // Codes in CreditNature are measured credit minus debit, so liabilities and
                    // income show as positive.
                    double amt = CreditNature.Contains(ac.Code) ? kv.Value.C - kv.Value.D : kv.Value.D - kv.Value.C;
                    // Amounts below 0.5 either way are treated as zero and left out.
                    if (Math.Abs(amt) < 0.5) continue;
                    // Depreciation and contra flags add a suffix to the item label in the chosen
                    // language.
                    rows.Add(new FinAnaClass { No = a.ANo, Name = Nm(a.ANa, a.ENa, c.Ar), Code = ac.Code,
                        Item = CodeName(ac.Code, c.Ar) + (ac.Dep ? (c.Ar ? " (إهلاك)" : " (depreciation)") : "")
                             + (ac.Contra ? (c.Ar ? " (حساب مقابل يُخصم منه)" : " (contra, deducted)") : ""),
                        Amount = R(amt), Weak = ac.Weak, Stmt = isPl ? 1 : 2 });
                }
            };
            add(balTo, false);
            add(mvCur, true);
            // P&L rows (Stmt 1) come before balance-sheet rows, each ordered by absolute amount,
            // and the list is capped at 600 rows.
            res.Classes = rows.OrderBy(x => x.Stmt).ThenByDescending(x => Math.Abs(x.Amount)).Take(600).ToList();
        }

        // ------------------------------------------------------------
        private static string N(double v) => v.ToString("#,##0", CultureInfo.InvariantCulture);
        /// <summary>
        /// One decimal at most, with a percent sign, in invariant culture.
        /// </summary>
        private static string Pc(double v) => v.ToString("0.#", CultureInfo.InvariantCulture) + "%";
        /// <summary>
        /// Up to two decimals, in invariant culture.
        /// </summary>
        private static string X(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Scores v by linear interpolation between points read in order of rising Lo. Values at or
        /// below the first Lo get its score, and values beyond the last get the last score.
        /// Example: points (0,0) and (10,100) with v = 5 give 50. It returns NaN for NaN input or
        /// no points.
        /// </summary>
        private static double Band(double v, params (double Lo, double S)[] pts)
        {
            if (pts.Length == 0 || double.IsNaN(v)) return double.NaN;
            if (v <= pts[0].Lo) return pts[0].S;
            for (int i = 1; i < pts.Length; i++)
                if (v <= pts[i].Lo) return pts[i - 1].S + (pts[i].S - pts[i - 1].S) * (v - pts[i - 1].Lo) / (pts[i].Lo - pts[i - 1].Lo);
            return pts[pts.Length - 1].S;
        }
    }
}
