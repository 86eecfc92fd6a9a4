/*
 * Builds the anomaly list and the general data checks for expense analysis, and holds helpers for
 * budgets, labels and correlation. ExpTopBudgets picks the highest budgeted account in each chain.
 * ExpAnomalies scans each account's monthly series and its individual entry rows, caps and sorts
 * the findings, and writes them to res.Anomalies and to each account's Flags. ExpChecks appends
 * data-quality results to res.Checks. Both read fields of res that must be filled before they are
 * called: Accounts, HasPrev, Categories, Months, LastIncomplete and Budget.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Visual.Analytics
{
    public static partial class FinAnalysisData
    {
        // الحسابات ذات الموازنة الأعلى في سلسلتها: لا موازنة لأيٍّ من أسلافها،
        // وفي شجرتها حساب مصنّف.
        private static List<int> ExpTopBudgets(AnaCtx c,
            Dictionary<int, Dictionary<int, double[]>> budgets,
            Dictionary<int, string> cats)
        {
            // Collects budget accounts in the order the budgets dictionary enumerates its keys.
            var bare = new List<int>();
            foreach (int a in budgets.Keys)
            {
                // A budget on an account missing from c.Accs is ignored, not reported.
                if (!c.Accs.ContainsKey(a)) continue;
                // يُتخطى الحساب إن كان لأحد أسلافه موازنة
                bool under = false;
                // The first element of Path is skipped, so only the later elements are checked
                // against the budget keys. Example: if A and its child B both have budgets and A's
                // tree holds a categorised account, only A is returned.
                foreach (var p in Path(c, a).Skip(1))
                    if (budgets.ContainsKey(p.Aid)) { under = true; break; }
                if (under) continue;
                // وفي شجرته حساب مصنّف
                if (!Expand(a, c.Kids, true).Any(id => cats.ContainsKey(id))) continue;
                bare.Add(a);
            }
            return bare;
        }

        // اسم نوع سلوك الحساب ثنائي اللغة.
        private static string ExpBehaviorName(string b, bool ar)
        {
            // Any code not listed, including null, falls to the "too little data" label.
            switch (b)
            {
                case "fixed": return ar ? "ثابت" : "Fixed";
                case "variable": return ar ? "متغير مع المبيعات" : "Varies with sales";
                case "semi": return ar ? "متذبذب" : "Fluctuating";
                case "irregular": return ar ? "متقطع" : "Occasional";
                default: return ar ? "بيانات قليلة" : "Too little data";
            }
        }

        // صنف الطرف المقابل لحساب: نقد، أو عميل/مورد حسب نوعه، وإلا حسب
        // الرمز الآلي لتصنيفه.
        private static string ExpPartyKind(AnaCtx c, int aid)
        {
            // Cash membership is tested first, so a cash account is never reported as a customer
            // or supplier. Any CustType value other than 2 counts as a customer.
            if (c.CashAids.Contains(aid)) return "cash";
            int t;
            if (c.CustType.TryGetValue(aid, out t)) return t == 2 ? "supplier" : "customer";
            // The auto code is only consulted when neither test above matched. SFP_ACCR and
            // SFP_PROV both map to accrual.
            switch (AutoCode(c, aid))
            {
                case "SFP_CASH": return "cash";
                case "SFP_AP": return "supplier";
                case "SFP_ACCR":
                case "SFP_PROV": return "accrual";
                case "SFP_AR": return "customer";
                default: return "other";
            }
        }

        // نص صنف الطرف المقابل ثنائي اللغة.
        private static string ExpPartyKindName(string k, bool ar)
        {
            // Any unknown kind is shown as Other.
            switch (k)
            {
                case "cash": return ar ? "نقد وبنوك" : "Cash and banks";
                case "supplier": return ar ? "مورد" : "Supplier";
                case "customer": return ar ? "عميل" : "Customer";
                case "accrual": return ar ? "مستحقات ومخصصات" : "Accruals and provisions";
                default: return ar ? "أخرى" : "Other";
            }
        }

        // ارتباط في [-1,1] بين سلسلتين؛ NaN إن قلّ الطول عن 3 أو كانت إحدى
        // السلسلتين ثابتة.
        private static double Corr(double[] x, double[] y)
        {
            // Pearson correlation over the common prefix only; extra items in the longer array are
            // ignored.
            int n = Math.Min(x.Length, y.Length);
            if (n < 3) return double.NaN;
            double mx = 0, my = 0;
            for (int i = 0; i < n; i++) { mx += x[i]; my += y[i]; }
            mx /= n; my /= n;
            double num = 0, sx = 0, sy = 0;
            for (int i = 0; i < n; i++)
            {
                double ax = x[i] - mx, ay = y[i] - my;
                num += ax * ay; sx += ax * ax; sy += ay * ay;
            }
            // A near-zero sum of squared deviations would divide by zero, so a flat series yields
            // NaN instead.
            if (sx < 1e-9 || sy < 1e-9) return double.NaN;
            // Example: x={1,2,3}, y={2,4,6} gives means 2 and 4, num=4, sx=2, sy=8, so 4/√16 = 1.
            return num / Math.Sqrt(sx * sy);
        }

        // الشذوذ والمخاطر لحسابات المصروفات. يُقص كل نمط لعدد محدود قبل
        // الترتيب فلا يبتلع تفاصيل الأنماط الأخرى.
        private static void ExpAnomalies(ExpAnaResult res, AnaCtx c,
            Dictionary<int, string> cats, Dictionary<int, ExpAccStat> stats,
            List<ExpRow> rows, DateTime mStart, int dsIdx, bool lastPartial,
            double mat, Func<int, string> name, Func<int, string> no)
        {
            bool ar = c.Ar;
            var list = new List<ExpAnaAnomaly>();
            // Maps an anomaly code to its label in the chosen language. An unknown code is
            // returned unchanged.
            Func<string, string> kindName = k =>
                k == "spike" ? (ar ? "قفزة شهرية" : "Monthly spike")
                : k == "missing" ? (ar ? "مصروف متكرر لم يُسجَّل" : "Recurring expense not booked")
                : k == "new" ? (ar ? "حساب مصروف جديد" : "New expense account")
                : k == "large" ? (ar ? "قيد كبير غير معتاد" : "Unusually large entry")
                : k == "dup" ? (ar ? "قيد مكرر محتمل" : "Possible duplicate entry")
                : k == "credit" ? (ar ? "رصيد دائن في حساب مصروف" : "Credit balance on an expense account")
                : k == "parent" ? (ar ? "قيود على حساب رئيسي" : "Entries on a parent account")
                : k == "jump" ? (ar ? "ارتفاع كبير عن الفترة السابقة" : "Big rise over the previous period")
                : k;
            // Months are keyed as yyyy-MM in the invariant culture, so keys do not depend on the
            // machine's locale.
            Func<DateTime, string> isoM = d => d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            // Month index of the period start counted from mStart, never below 12, so every
            // scanned month has twelve earlier slots. Example: mStart January 2023 and From July
            // 2024 gives 18. The scans below read st.M up to index 23.
            int from3 = Math.Max(12, (c.From.Year - mStart.Year) * 12 + c.From.Month - mStart.Month);
            foreach (ExpAccStat st in stats.Values)
            {
                // قفزة شهرية: شهر يتجاوز متوسط الاثني عشر شهراً السابقة بأكثر من
                // 2.5 انحراف معياري وبأكثر من مرة ونصف، والفرق فوق عتبة المادية،
                // بشرط ستة أشهر سابقة على الأقل.
                for (int i = from3; i < 24; i++)
                {
                    // Window of the twelve months before i. Indices below dsIdx are dropped, so
                    // months before the data starts do not drag the mean toward zero.
                    double[] prev = Enumerable.Range(i - 12, 12)
                        .Where(j => j >= dsIdx && j >= 0).Select(j => st.M[j]).ToArray();
                    // With fewer than six usable months the mean is too thin to judge, so the
                    // month is skipped.
                    if (prev.Length < 6) continue;
                    double mean = prev.Average();
                    // Population standard deviation, dividing by the count and not by count minus
                    // one.
                    double sd = Math.Sqrt(prev.Sum(v => (v - mean) * (v - mean)) / prev.Length);
                    double cur = st.M[i];
                    // Example: mean 1000, sd 200, mat 500. The thresholds are 1500, 1500 and 1500,
                    // so cur must exceed 1500. It is rated bad above 3000. The mean > 0.005 test
                    // also keeps cur/mean in the text from dividing by zero.
                    if (cur > mean + 2.5 * sd && cur > 1.5 * Math.Max(mean, 0.0)
                        && cur - mean > mat && mean > 0.005)
                    {
                        // The reported month is mStart shifted by i months.
                        list.Add(new ExpAnaAnomaly
                        {
                            Kind = "spike", Sev = cur > 3 * mean ? "bad" : "warn",
                            Aid = st.Aid, Account = name(st.Aid), No = no(st.Aid),
                            Date = isoM(mStart.AddMonths(i)), Amount = R(cur), Ref = R(mean),
                            Text = c.L("مصروف الشهر " + N(cur) + " مقابل متوسط " + N(mean)
                                + " في الأشهر الاثني عشر السابقة (×"
                                + (cur / mean).ToString("0.0", CultureInfo.InvariantCulture) + ").",
                                "The month's expense is " + N(cur) + " against an average of "
                                + N(mean) + " over the previous twelve months (×"
                                + (cur / mean).ToString("0.0", CultureInfo.InvariantCulture) + ").")
                        });
                    }
                }
                // مصروف متكرر لم يُسجَّل: آخر شهر مكتمل بلا قيد، مع قيود في أغلب
                // الأشهر الاثني عشر قبله ومتوسط فوق نصف عتبة المادية
                int from = from3;
                // When the last month is partial, the check moves back to the month before it
                // (index 22) so an unfinished month is not flagged as missing.
                int chkM = lastPartial ? 22 : 23;
                // If the period starts after the checked month, the check is skipped.
                if (chkM >= from)
                {
                    double[] prevM = Enumerable.Range(chkM - 12, 12)
                        .Where(j => j >= dsIdx && j >= 0).Select(j => st.M[j]).ToArray();
                    // Counts the earlier months with a positive amount. Negative or zero months do
                    // not count as booked.
                    int podM = prevM.Count(v => v > 0.005);
                    double avgM = prevM.Length > 0 ? prevM.Average() : 0;
                    // Needs at least nine usable months, at most two of them unbooked, a zero
                    // checked month and an average above half of mat. Example: 12 usable months
                    // with 10 booked passes, because 10 ≥ 12−2.
                    if (prevM.Length >= 9 && podM >= prevM.Length - 2
                        && Math.Abs(st.M[chkM]) < 0.005 && avgM > mat / 2)
                    {
                        var d = mStart.AddMonths(chkM);
                        list.Add(new ExpAnaAnomaly
                        {
                            Kind = "missing", Sev = "warn",
                            Aid = st.Aid, Account = name(st.Aid), No = no(st.Aid),
                            Date = isoM(d), Amount = 0, Ref = R(avgM),
                            Text = c.L("سُجِّل في " + podM + " من " + prevM.Length
                                + " شهراً بمتوسط " + N(avgM) + " ولا قيد له في هذا الشهر: تأكّد أنه لم يُنسَ أو يُحمَّل على حساب آخر.",
                                "Booked in " + podM + " of " + prevM.Length + " months averaging "
                                + N(avgM) + " with no entry this month: check it was not forgotten or posted to another account.")
                        });
                    }
                }
                // حساب مصروف جديد: قيود في الفترة ولا في السنة السابقة كلها
                if (st.Cur > mat && Math.Abs(st.Before12) < 0.005
                    && Enumerable.Range(0, from).Where(j => j >= dsIdx)
                        .All(j => Math.Abs(st.M[j]) < 0.005)
                    && c.From.AddYears(-1) >= mStart.AddMonths(dsIdx))
                {
                    // Besides a near-zero Before12 and zero months from dsIdx up to the period
                    // start, the data must begin at least a year before From. Without that, an
                    // account with no recorded history would look new.
                    list.Add(new ExpAnaAnomaly
                    {
                        Kind = "new", Sev = "info", Aid = st.Aid,
                        Account = name(st.Aid), No = no(st.Aid),
                        Amount = R(st.Cur),
                        Text = c.L("مصروف لم يظهر في السنة السابقة للفترة: " + N(st.Cur)
                            + ". تأكّد أنه بند جديد فعلاً لا إعادة تصنيف.",
                            "An expense that did not appear in the year before the period: "
                            + N(st.Cur) + ". Check it is a genuinely new item, not a reclassification.")
                    });
                }
                // قفزة على مستوى الفترة: ارتفاع إجمالي عن السنة السابقة لها
                if (res.HasPrev && st.Prev > mat && st.Cur - st.Prev > mat
                    && st.Cur > st.Prev * 1.5)
                {
                    // Example: prev 10000, cur 16000, mat 2000. The rise of 6000 exceeds mat and
                    // the ratio 1.6 exceeds 1.5, so it is reported as info. Above double the
                    // previous value it is a warn.
                    list.Add(new ExpAnaAnomaly
                    {
                        Kind = "jump", Sev = st.Cur > st.Prev * 2 ? "warn" : "info",
                        Aid = st.Aid, Account = name(st.Aid), No = no(st.Aid),
                        Amount = R(st.Cur), Ref = R(st.Prev),
                        Text = c.L("ارتفع من " + N(st.Prev) + " إلى " + N(st.Cur)
                            + " (" + Pc((st.Cur - st.Prev) / st.Prev * 100) + ").",
                            "Rose from " + N(st.Prev) + " to " + N(st.Cur) + " ("
                            + Pc((st.Cur - st.Prev) / st.Prev * 100) + ").")
                    });
                }
                // رصيد دائن: العكوس والتسويات فاقت المصروف
                if (st.Cur < -Math.Max(mat / 5, 50))
                {
                    // The credit threshold is the larger of mat/5 and 50. Example: mat 1000 flags
                    // net credits beyond 200, while mat 100 flags those beyond 50.
                    list.Add(new ExpAnaAnomaly
                    {
                        Kind = "credit", Sev = "warn", Aid = st.Aid,
                        Account = name(st.Aid), No = no(st.Aid), Amount = R(st.Cur),
                        Text = c.L("صافي الحساب دائن " + N(-st.Cur)
                            + ": العكوس والتسويات أكبر من المصروف، وقد يكون إيراداً أو ترحيلاً معكوساً.",
                            "The account nets to a credit of " + N(-st.Cur)
                            + ": reversals and adjustments exceed the expense; it may be income or a reversed posting.")
                    });
                }
                // قيود على حساب رئيسي: له فروع وعليه ترحيل مباشر
                if (c.Kids.ContainsKey(st.Aid) && c.Kids[st.Aid].Count > 0 && Math.Abs(st.Cur) > 0.005)
                {
                    // An account only counts as a parent when its Kids list is non-empty and its
                    // period net is not zero.
                    list.Add(new ExpAnaAnomaly
                    {
                        Kind = "parent", Sev = "info", Aid = st.Aid,
                        Account = name(st.Aid), No = no(st.Aid), Amount = R(st.Cur),
                        Text = c.L("الحساب له فروع وعليه قيود مباشرة، فلا يظهر المصروف في فرعه الصحيح.",
                            "The account has sub-accounts yet carries entries directly, so the expense is not shown under its proper sub-account.")
                    });
                }
            }
            // قيد كبير غير معتاد ومكرر
            var median = new Dictionary<int, double>();
            // A median is built only for accounts with at least five amounts. Accounts without one
            // are never checked for large entries.
            foreach (ExpAccStat st in stats.Values)
            {
                if (st.Amts.Count >= 5)
                {
                    var srt = st.Amts.OrderBy(v => v).ToList();
                    // For an even count this takes the upper middle value. Example: with six
                    // sorted amounts it takes index 3.
                    median[st.Aid] = srt[srt.Count / 2];
                }
            }
            // Keys are account plus amount rounded to two decimals, taken from rows with Ttype 1
            // only. An amount that appears in three or more distinct calendar months
            // (Year*12+Month) counts as recurring.
            var dupKeys = new HashSet<string>(rows.Where(e => e.Ttype == 1)
                .GroupBy(e => e.Aid + "|" + Math.Round(e.Amt, 2).ToString(CultureInfo.InvariantCulture))
                .Where(g => g.Select(e => e.Date.Year * 12 + e.Date.Month).Distinct().Count() >= 3)
                .Select(g => g.Key));
            // كبير: أكثر من 8 أمثال وسيط قيود الحساب وفوق عتبة المادية، ما لم
            // يتكرر المبلغ نفسه في ثلاثة أشهر أو أكثر
            foreach (ExpRow e in rows.Where(e => e.Ttype == 1 && !AutoDoc(e.Mtype)))
            {
                double med;
                // A missing or near-zero median would make the ratio meaningless, so such accounts
                // are skipped.
                if (!median.TryGetValue(e.Aid, out med) || med <= 0.005) continue;
                AutoCls ac;
                // Accounts whose classification has Dep set are excluded from the large-entry
                // test.
                if (c.Cls.TryGetValue(e.Aid, out ac) && ac.Dep) continue;
                if (dupKeys.Contains(e.Aid + "|" + Math.Round(e.Amt, 2).ToString(CultureInfo.InvariantCulture))) continue; // مبلغ متكرر شهرياً
                // Example: median 100 and mat 500 means the entry must exceed 800 to be flagged.
                // It is a warn above 2000.
                if (e.Amt > 8 * med && e.Amt > mat)
                {
                    list.Add(new ExpAnaAnomaly
                    {
                        Kind = "large", Sev = e.Amt > 20 * med ? "warn" : "info",
                        Aid = e.Aid, Account = name(e.Aid), No = no(e.Aid),
                        Date = Iso(e.Date), Amount = R(e.Amt), Ref = R(med),
                        Doc = e.Doc, DocKind = DocKindName(e.Mtype, ar), Note = e.Note,
                        Text = c.L("القيد أكبر " + (e.Amt / med).ToString("0.#", CultureInfo.InvariantCulture)
                            + " مرة من وسيط قيود الحساب (" + N(med) + ").",
                            "The entry is " + (e.Amt / med).ToString("0.#", CultureInfo.InvariantCulture)
                            + " times the account's median entry (" + N(med) + ").")
                    });
                }
            }
            // قيد مكرر محتمل: نفس الحساب والمبلغ في مستندين خلال 3 أيام
            foreach (var cid in rows.Where(e => e.Ttype == 1
                && e.Amt >= Math.Max(50, mat / 10) && !AutoDoc(e.Mtype))
                .GroupBy(e => new { e.Aid, Amt = Math.Round(e.Amt, 2) }))
            {
                // Sorting by date, then Tid, makes the order stable so each occurrence is compared
                // only with its neighbour.
                List<ExpRow> occs = cid.OrderBy(e => e.Date).ThenBy(e => e.Tid).ToList();
                for (int i = 1; i < occs.Count; i++)
                {
                    ExpRow p = occs[i - 1], q = occs[i];
                    // Only pairs at most three days apart are candidates.
                    if ((q.Date - p.Date).TotalDays > 3) continue;
                    if (p.Gid > 0 && p.Gid == q.Gid) continue;      // شق من التسوية الواحدة
                    // The same non-empty document of the same type is one document, not a repeat.
                    if (p.Doc == q.Doc && p.Doc.Length > 0 && p.Mtype == q.Mtype) continue;
                    if (p.Branch != q.Branch || p.Cc != q.Cc) continue; // بُعدان مختلفان = ليس تكراراً
                    // Identical non-empty descriptions raise the severity from info to warn.
                    list.Add(new ExpAnaAnomaly
                    {
                        Kind = "dup", Sev = string.Equals(p.Note, q.Note, StringComparison.Ordinal)
                            && p.Note.Length > 0 ? "warn" : "info",
                        Aid = q.Aid, Account = name(q.Aid), No = no(q.Aid),
                        Date = Iso(q.Date), Amount = R(q.Amt),
                        Doc = p.Doc + " / " + q.Doc, DocKind = DocKindName(q.Mtype, ar), Note = q.Note,
                        Text = c.L("المبلغ نفسه على الحساب نفسه في مستندين خلال "
                            + ((int)(q.Date - p.Date).TotalDays) + " يوم (" + Iso(p.Date) + " و"
                            + Iso(q.Date) + ")" + (string.Equals(p.Note, q.Note, StringComparison.Ordinal)
                            && p.Note.Length > 0 ? " وبالبيان نفسه." : "."),
                            "The same amount on the same account in two documents within "
                            + ((int)(q.Date - p.Date).TotalDays) + " day(s) (" + Iso(p.Date) + " and "
                            + Iso(q.Date) + ")" + (string.Equals(p.Note, q.Note, StringComparison.Ordinal)
                            && p.Note.Length > 0 ? " with the same description." : "."))
                    });
                    i++; // لا يُعلَّم شقّان من الثلاثي نفسه
                }
            }
            // Every Sev value set in this method is one of these three keys, so the lookups below
            // always find a rank.
            var sevOrd = new Dictionary<string, int> { { "bad", 0 }, { "warn", 1 }, { "info", 2 } };
            // Within each kind, the list is sorted by severity and then by absolute amount before
            // the cap: 40 for large and dup, 30 for the rest. The kept items are then sorted again
            // across kinds.
            res.Anomalies = list.GroupBy(a => a.Kind).SelectMany(g => g
                    .OrderBy(a => sevOrd[a.Sev]).ThenByDescending(a => Math.Abs(a.Amount))
                    .Take(g.Key == "large" || g.Key == "dup" ? 40 : 30))
                .OrderBy(a => sevOrd[a.Sev]).ThenByDescending(a => Math.Abs(a.Amount)).ToList();
            // Labels are set after the cap, so only kept anomalies are labelled.
            foreach (ExpAnaAnomaly a in res.Anomalies) a.KindName = kindName(a.Kind);
            // An account's flags come only from kept anomalies, so a finding dropped by the cap
            // does not flag its account.
            foreach (ExpAnaAcc a in res.Accounts)
                foreach (string k in res.Anomalies.Where(x => x.Aid == a.Aid).Select(x => x.Kind).Distinct())
                    a.Flags.Add(k);
        }

        // فحوص عامة على بيانات المصروفات: لكل فحص نص مُقاس لا نص ثابت
        private static void ExpChecks(ExpAnaResult res, AnaCtx c,
            Dictionary<int, ExpAccStat> stats, List<ExpRow> rows, bool truncated,
            Func<int, string> name)
        {
            bool ar = c.Ar;
            // Counts weak accounts with a non-zero balance in the period.
            var weak = res.Accounts.Where(a => a.Weak && Math.Abs(a.Cur) > 0.005).ToList();
            // The unclassified category, if present, is found by its code UNCL.
            ExpAnaCat unc = res.Categories.FirstOrDefault(x => x.Code == "UNCL");
            // The share is read as a percentage. Below 5 is good, below 15 is warn, and anything
            // higher is bad. Example: a share of 8 gives warn. This check is always added.
            res.Checks.Add(new FinAnaCheck
            {
                Sev = unc == null || unc.Share < 5 ? "good" : unc.Share < 15 ? "warn" : "bad",
                Name = c.L("تصنيف حسابات المصروفات", "Expense account classification"),
                Value = unc == null ? 0 : unc.Cur, Count = weak.Count,
                Text = unc == null
                    ? c.L("كل حسابات المصروفات مربوطة بحساب ختامي يحدد نوعها.",
                        "Every expense account is linked to a final account that sets its type.")
                    : c.L("حسابات مصروفات بلا حساب ختامي (أرباح وخسائر أو متاجرة) تُعرض «غير مصنّفة» بنسبة "
                        + Pc(unc.Share) + ": اربطها في دليل الحسابات.",
                        "Expense accounts with no final account (profit and loss or trading) are shown as unclassified at "
                        + Pc(unc.Share) + ": link them in the chart of accounts.")
            });
            // This check is only added when at least one parent account carries a balance.
            int podParent = res.Accounts.Count(a => a.IsParent && Math.Abs(a.Cur) > 0.005);
            if (podParent > 0)
            {
                res.Checks.Add(new FinAnaCheck
                {
                    Sev = "warn",
                    Name = c.L("قيود على حسابات رئيسية", "Entries on parent accounts"),
                    Count = podParent,
                    Text = c.L("حسابات لها فروع وعليها قيود مباشرة؛ الأفضل الترحيل على الفرع المناسب.",
                        "Accounts with sub-accounts carry direct entries; post to the proper sub-account instead.")
                });
            }
            // Only manual rows count, because automatic documents are excluded by AutoDoc.
            var manual = rows.Where(e => !AutoDoc(e.Mtype)).ToList();
            int noNote = manual.Count(e => e.Note.Length == 0);
            // Example: 200 manual rows with 8 lacking a note is 4%, which gives info. At 5% or
            // more it is warn.
            res.Checks.Add(new FinAnaCheck
            {
                Sev = manual.Count == 0 || noNote == 0 ? "good"
                    : (noNote * 100.0 / manual.Count) < 5 ? "info" : "warn",
                Name = c.L("قيود مصروف بلا بيان", "Expense entries without a description"),
                Count = noNote,
                Text = c.L("من " + manual.Count + " قيداً يدوياً على حسابات المصروفات في الفترة. البيان يسهّل المراجعة وكشف التكرار.",
                    "Out of " + manual.Count + " manual entries on expense accounts in the period. A description eases review and duplicate detection.")
            });
            // Compares each row's date with the machine's local date through DateTime.Today.
            int future = rows.Count(e => e.Date > DateTime.Today);
            if (future > 0)
            {
                res.Checks.Add(new FinAnaCheck
                {
                    Sev = "warn",
                    Name = c.L("قيود بتاريخ لاحق لليوم", "Entries dated after today"),
                    Count = future,
                    Text = c.L("قيود مصروف مؤرخة في المستقبل تدخل الفترة؛ تأكّد من تواريخها.",
                        "Future-dated expense entries fall in the period; check their dates.")
                });
            }
            // LastIncomplete must already be set on res. The value shown is the last month's
            // total, or 0 when there are no months.
            if (res.LastIncomplete)
            {
                res.Checks.Add(new FinAnaCheck
                {
                    Sev = "warn",
                    Name = c.L("آخر شهر غير مكتمل القيود", "Last month not fully booked"),
                    Value = res.Months.Count > 0 ? res.Months[res.Months.Count - 1].Total : 0,
                    Text = c.L("مصروف آخر شهر أقل كثيراً من المعتاد: يبدو أن قيوده لم تُرحَّل كلها بعد. استُبعد من المتوسطات والسلوك والتقدير السنوي.",
                        "The last month's expense is far below normal: its entries seem not fully posted yet. It was left out of the averages, behaviour and annual projection.")
                });
            }
            // Reported only when the row read was cut off. The count shown is the number of rows
            // actually read.
            if (truncated)
            {
                res.Checks.Add(new FinAnaCheck
                {
                    Sev = "info",
                    Name = c.L("حدّ القيود المقروءة", "Entry read limit"),
                    Count = rows.Count,
                    Text = c.L("قُرئت أحدث " + N(rows.Count) + " قيداً للملاحظات الرقابية والأطراف؛ المجاميع والشهور كاملة.",
                        "The latest " + N(rows.Count) + " entries were read for the control notes and parties; totals and months are complete.")
                });
            }
            // Always added. Its severity is good when a budget exists and info otherwise.
            res.Checks.Add(new FinAnaCheck
            {
                Sev = res.HasBudget ? "good" : "info",
                Name = c.L("موازنة المصروفات", "Expense budget"),
                Count = res.Budget.Count,
                Text = res.HasBudget
                    ? c.L("موازنات مسجّلة لـ" + res.Budget.Count + " حساباً؛ تُقارن بالفعلي في تبويب «مراقبة الإنفاق».",
                        "Budgets are recorded for " + res.Budget.Count + " account(s); they are compared with actuals in the Spending control tab.")
                    : c.L("لا موازنة مسجّلة لحسابات المصروفات في هذه السنة؛ تسجيلها (موازنة الحسابات) يجعل المراقبة مقابل هدف لا مقابل الماضي فقط.",
                        "No budget is recorded for the expense accounts this year; recording one (account budgets) lets you monitor against a target, not only the past.")
            });
        }
    }
}
