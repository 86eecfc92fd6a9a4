/*
 * Grades how well a chart of accounts places its accounts that have movement, and estimates what
 * fixing the visible tree findings would change in the financial analysis. The results go into an
 * AiSkStudy attached to the run. It first scores placement by account count and by absolute
 * balance. When a probe is given, it reads every moving account's current class. It then re-reads
 * the accounts of each diagnosable finding under that finding's suggested place and final account,
 * and adds the differences to per-area accumulators. Those accumulators, the finding categories
 * and their impacts are then turned into report areas, the largest class shifts, a strengths list
 * and one headline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Visual.Analytics
{
    public static partial class AiSkillData
    {
        /// <summary>
        /// Fills run.Study in place and returns nothing. With a null pr, or with no moving
        /// accounts, the before/after reading is skipped. In that case the business areas and the
        /// fin area are not added, ReadPct stays -1 and the headline gets no tail.
        /// </summary>
        static void TreeStudy(Ctx c, AiSkRun run, TreeOut o, List<AiSkFinding> visible, FinAnalysisData.ClsProbe pr)
        {
            // ReadPct keeps -1 unless the probe block below computes it.
            var st = new AiSkStudy { ReadPct = -1 };
            run.Study = st;
            // bad holds the accounts TreeBad judges out of place. It drives both placement
            // percentages, and the strengths check later looks accounts up in it by Aid.
            var bad = TreeBad(o, visible);
            int n = o.Moving.Count, nb = bad.Count;
            // dTot is the total absolute movement of all moving accounts. It also serves later as
            // the base for ReadPct, the fin area and the trial balance share.
            double dTot = o.Moving.Values.Sum(v => Math.Abs(v)), dBad = bad.Sum(a => Math.Abs(o.Moving[a]));
            st.Moving = n;
            st.InPlace = n - nb;
            // Example: 40 moving accounts with 3 out of place gives 37 * 100 / 40 = 92.5. With no
            // moving accounts the value is 100.
            st.AccPct = n > 0 ? Floor1((n - nb) * 100.0 / n) : 100;
            // The 0.005 guard avoids dividing by a total that is effectively zero. In that case
            // the balance percentage is 100.
            st.BalPct = dTot > 0.005 ? Floor1((dTot - dBad) * 100.0 / dTot) : 100;
            // Any out-of-place account keeps both percentages at or below 99.9, so a full 100
            // needs nb == 0.
            if (nb > 0) { st.AccPct = Math.Min(st.AccPct, 99.9); st.BalPct = Math.Min(st.BalPct, 99.9); }
            // Score is the floor of the mean of the two percentages. Example: AccPct 92.5 and
            // BalPct 97.0 give 94.75, which floors to 94 and grades "ok".
            st.Score = (int)Math.Floor((st.AccPct + st.BalPct) / 2.0);
            // Mirrors the 99.9 cap at the score level, so a tree with out-of-place accounts never
            // shows 100.
            if (nb > 0 && st.Score > 99) st.Score = 99;
            // A visible "data" finding of severity "bad" caps the score at 89, so the grade can
            // reach "ok" at most. Findings with a null ItemKey are looked up under "".
            if (visible.Any(f => o.Cat.TryGetValue(f.ItemKey ?? "", out var cx) && cx == "data" && f.Sev == "bad"
                && st.Score > 89)) st.Score = 89;
            // Cut-offs are 95 and above "good", 85 "ok", 70 "warn", and below that "bad".
            // GradeText uses the same thresholds.
            st.Grade = st.Score >= 95 ? "good" : st.Score >= 85 ? "ok" : st.Score >= 70 ? "warn" : "bad";
            st.GradeText = st.Score >= 95 ? c.L("ممتازة", "Excellent") : st.Score >= 85 ? c.L("جيدة", "Good")
                : st.Score >= 70 ? c.L("تحتاج تحسيناً", "Needs work") : c.L("ضعيفة", "Weak");

            // has(k) is true when at least one visible finding's item is categorised k.
            Func<string, bool> has = k => visible.Any(f => o.Cat.TryGetValue(f.ItemKey ?? "", out var cz) && cz == k);
            // A non-empty list never yields "good": findings with neither "bad" nor "warn"
            // severity still count as "warn". Only an empty list gives "good".
            Func<IEnumerable<AiSkFinding>, string> stOf = fs => fs.Any(f => f.Sev == "bad") ? "bad"
                : fs.Any(f => f.Sev == "warn") ? "warn" : (fs.Any() ? "warn" : "good");
            // A final account id found in o.Finals maps to 1 when its Type is 0 and to 2
            // otherwise. Ids of zero or below, or unknown ids, give 0. Only the value 2 is tested
            // below, for the closing deltas.
            Func<int, int> ttOf = f =>  // 1 قائمة دخل، 2 ميزانية، 0 غير وارد في الخريطة
                (f > 0 && o.Finals != null && o.Finals.TryGetValue(f, out var fs)) ? (fs.Type == 0 ? 1 : 2) : 0;

            // One accumulator per area key. D, D2 and D3 receive the signed per-finding totals
            // below. Leaves and Top feed each area's count and its top three lines.
            var acm = new[] { "profit", "expenses", "liquidity", "receivables", "stock", "fin", "closing" }
                .ToDictionary(k => k, k => new StAcm());
            // The b0 values are the current totals each area's change is measured against. misRead
            // sums the absolute movement of accounts whose class code changes under a fix.
            double b0np = 0, b0g = 0, b0rev = 0, b0cash = 0, b0assets = 0, b0td = 0, b0ar = 0, b0inv = 0, misRead = 0;
            // Class shifts are keyed "fromCode|toCode" and aggregate amount, account count and the
            // cross flag.
            var pairs = new Dictionary<string, (string F, string T, double Amt, int N, bool Cross)>(StringComparer.Ordinal);
            // Holds accounts whose reading by the financial analysis would not change. These are
            // accounts whose finding has no override but whose current classes fit the suggested
            // class family, and accounts whose re-read code equals the current one.
            var fixAcc = new HashSet<int>();
            var cornerSet = new HashSet<int>();   // بلا مقترح (تخص الشجرة) وأثرها يُعرف بعد اختيار مكانها
            // Only findings in these categories are re-read. "post" and "cf" findings feed only
            // the report areas further down.
            var diagCodes = new HashSet<string>(StringComparer.Ordinal) { "data", "final", "use", "contra", "name" };
            // before stays null without a probe or movement. Every later block that needs
            // baselines tests it.
            Dictionary<int, FinAnalysisData.ProbeCls> before = null;
            // The lambdas below capture byMap itself, not its value. It is assigned before the
            // baseline loop, so baselines and deltas use the same rule.
            bool byMap = false;
            // Goods in transit always counts as inventory. SFP_INV counts unless byMap is set and
            // the class is not a contra.
            Func<FinAnalysisData.ProbeCls, bool> invCl = k => k.Code == "SFP_GIT"
                || (k.Code == "SFP_INV" && (!byMap || k.Contra));
            // Sections 1 and 3 count as assets, minus exactly the non-contra SFP_INV classes that
            // invCl drops under byMap. Such a class therefore falls in neither sum when byMap is
            // set.
            Func<FinAnalysisData.ProbeCls, bool> assetCl = k => (k.Sec == 1 || k.Sec == 3)
                && !(k.Code == "SFP_INV" && byMap && !k.Contra);
            // Section 3 appears in both assetCl and liabCl, so its movement enters both the asset
            // and the liability totals.
            Func<FinAnalysisData.ProbeCls, bool> liabCl = k => k.Sec == 3 || k.Sec == 4;
            if (pr != null && n > 0)
            {
                // Reading with null overrides gives each moving account's current class. StEff
                // then adjusts each class using the account's movement and whether the statement
                // map is off.
                before = pr.Read(o.Moving.Keys, null);
                foreach (var key in before.Keys.ToList())
                    before[key] = StEff(before[key], o.Moving[key], !pr.UseMap);
                // byMap is set only when classifying automatically and some account read as PL_PUR
                // has movement above 0.005.
                byMap = !pr.UseMap
                    && before.Any(kv => kv.Value.Code == "PL_PUR" && Math.Abs(o.Moving[kv.Key]) > 0.005);
                // Profit-side and liability baselines subtract movement, while the others add it.
                // The per-account deltas below use the same signs, so each delta is comparable
                // with its baseline.
                foreach (var kv in before)
                {
                    double d0 = o.Moving[kv.Key];
                    var k = kv.Value;
                    if (FinAnalysisData.ProbeInNp(k.Code)) b0np -= d0;
                    if (FinAnalysisData.ProbeInGross(k.Code)) b0g -= d0;
                    // Despite its name, b0rev sums the movement of accounts whose class has a
                    // non-null Exp. It is the base of the expenses area.
                    if (k.Exp != null) b0rev += d0;
                    if (k.Code == "SFP_CASH") b0cash += d0;
                    if (assetCl(k)) b0assets += d0;
                    if (liabCl(k)) b0td -= d0;
                    if (k.Code == "SFP_AR") b0ar += d0;
                    if (invCl(k)) b0inv += d0;
                }
                foreach (var f in visible)
                {
                    if (!(o.Cat.TryGetValue(f.ItemKey ?? "", out var code0) && diagCodes.Contains(code0))) continue;
                    if (!o.Leaves.TryGetValue(f.ItemKey, out var lvs0)) continue;
                    // Only distinct leaves that have movement are studied. A null leaf list
                    // becomes empty, and the finding is skipped.
                    var aff = (lvs0 ?? new List<int>()).Where(o.Moving.ContainsKey).Distinct().ToList();
                    if (aff.Count == 0) continue;
                    // StOverrides turns the finding's fix into per-account overrides. The second
                    // item of each entry is the new final account id, used for the closing delta.
                    // null means there is nothing to re-read.
                    var ov = StOverrides(o, f.Fix, ttOf);
                    if (ov == null)
                    {
                        // With no fix, no target node or no known class, cls0 is null and the
                        // accounts go to cornerSet.
                        var node0 = f.Fix != null && o.Nodes.TryGetValue(f.Fix.Aid, out var nd0) ? nd0 : null;
                        var cls0 = node0 != null && node0.Cls != null && TreeCls.TryGetValue(node0.Cls, out var cl0) ? cl0 : null;
                        // iso holds when every affected account's current class fits the families
                        // allowed for the suggested node's class.
                        bool iso = cls0 != null && aff.All(x => FamFits(before[x], cls0.Allowed));
                        // frm is the most common current code among the affected accounts. Ties
                        // keep the code met first, since the LINQ ordering is stable.
                        var frm = aff.GroupBy(x => before[x].Code).OrderByDescending(g => g.Count()).First().Key;
                        // The analysis already reads these accounts in their section, so they
                        // count as read right and no accumulator changes.
                        if (iso)
                        {
                            foreach (var x in aff) fixAcc.Add(x);
                            f.Facts.Add(F(c.L("كيف يقرؤه التحليل المالي", "How the financial analysis reads it"),
                                c.L("«" + CodeName(c, frm) + "»، في بابه", "«" + CodeName(c, frm) + "», in its section")));
                            f.Facts.Add(F(c.L("أثره في ملخص حالة العمل", "Effect on the Business summary"),
                                c.L("لا يتغيّر: التحليل المالي يقرؤه في بابه الآن، فأثره في ميزان المراجعة وتقارير الشجرة وحدها.",
                                    "None: the financial analysis already reads it in its section, so it affects the trial balance and tree reports only.")));
                        }
                        else
                        {
                            // No target class exists, so the effect cannot be computed. These
                            // accounts are only counted for the headline's corner note.
                            foreach (var x in aff) cornerSet.Add(x);
                            f.Facts.Add(F(c.L("أثره في ملخص حالة العمل", "Effect on the Business summary"),
                                c.L("يُعرف بعد اختيار مكانه الصحيح (لا مكان مقترحاً له في الشجرة)، والتحليل المالي يقرؤه الآن «" + CodeName(c, frm) + "».",
                                    "Known once its correct place is chosen (there is no suggested place in the tree); the financial analysis reads it now as «" + CodeName(c, frm) + "».")));
                        }
                        // Neither branch adds deltas, pairs or misRead for this finding.
                        continue;
                    }
                    // Only the affected accounts are re-read with the overrides. They get the same
                    // StEff adjustment as before, so the two classes are comparable.
                    var after = pr.Read(aff, ov);
                    foreach (var x in after.Keys.ToList()) after[x] = StEff(after[x], o.Moving[x], !pr.UseMap);
                    var nm = (string.IsNullOrEmpty(f.Code) ? "" : f.Code + " ") + f.Subject;
                    // These are per-finding totals. chFrom and chTo keep the codes of the changed
                    // account with the largest amount, which feeds the "how it is read" fact.
                    double dNP = 0, dG = 0, dExp = 0, dCash = 0, dAssets = 0, dTd = 0, dAr = 0, dInv = 0, dClose = 0;
                    string chFrom = null, chTo = null; double chA = 0;
                    foreach (var x in aff)
                    {
                        double d0 = o.Moving[x];
                        var oc = before[x];
                        var nc = after[x];
                        // Each delta is the after-fix figure minus the current one, in the area's
                        // own sign. Example: movement 200 read now under a net-profit code and
                        // after the fix under a non-profit code gives dNp = 200 - 0 = 200. The
                        // baseline subtracted that 200, so net profit rises by 200.
                        double dNp = (FinAnalysisData.ProbeInNp(oc.Code) ? d0 : 0) - (FinAnalysisData.ProbeInNp(nc.Code) ? d0 : 0);
                        double dGr = (FinAnalysisData.ProbeInGross(oc.Code) ? d0 : 0) - (FinAnalysisData.ProbeInGross(nc.Code) ? d0 : 0);
                        double dEx = (nc.Exp != null ? d0 : 0) - (oc.Exp != null ? d0 : 0);
                        double dCs = (nc.Code == "SFP_CASH" ? d0 : 0) - (oc.Code == "SFP_CASH" ? d0 : 0);
                        double dAs = (assetCl(nc) ? d0 : 0) - (assetCl(oc) ? d0 : 0);
                        // Liabilities are counted with negated movement, so this delta is old
                        // minus new, like the profit deltas.
                        double dTb = (liabCl(oc) ? d0 : 0) - (liabCl(nc) ? d0 : 0);
                        double dAr0 = (nc.Code == "SFP_AR" ? d0 : 0) - (oc.Code == "SFP_AR" ? d0 : 0);
                        double dIn = (invCl(nc) ? d0 : 0) - (invCl(oc) ? d0 : 0);
                        o.Nodes.TryGetValue(x, out var nodeX);
                        // Without a node the current final is 0. The new final comes from the
                        // override, or stays unchanged when the account has none.
                        int finalNow = nodeX != null ? nodeX.Faid1 : 0;
                        int finalNew = ov.TryGetValue(x, out var ovX) ? ovX.Item2 : finalNow;
                        // Example: d0 = 300 moving from a final of type 2 to one of type 1 gives
                        // dCl = 300 - 0 = 300. Leaving type 2 adds the movement, and entering it
                        // subtracts the movement.
                        double dCl = (ttOf(finalNow) == 2 ? d0 : 0) - (ttOf(finalNew) == 2 ? d0 : 0);
                        double tx = Math.Abs(d0);
                        // Accounts are recorded in an area once any relevant delta reaches 0.005.
                        // The fact text below only names changes of 0.5 or more.
                        if (Math.Abs(dNp) >= 0.005 || Math.Abs(dGr) >= 0.005)
                            acm["profit"].Hit(x, f.ItemKey, nm, tx, oc.Code, nc.Code);
                        if (Math.Abs(dEx) >= 0.005) acm["expenses"].Hit(x, f.ItemKey, nm, tx, oc.Code, nc.Code);
                        if (Math.Abs(dCs) >= 0.005 || Math.Abs(dAs) >= 0.005 || Math.Abs(dTb) >= 0.005)
                            acm["liquidity"].Hit(x, f.ItemKey, nm, tx, oc.Code, nc.Code);
                        if (Math.Abs(dAr0) >= 0.005) acm["receivables"].Hit(x, f.ItemKey, nm, tx, oc.Code, nc.Code);
                        if (Math.Abs(dIn) >= 0.005) acm["stock"].Hit(x, f.ItemKey, nm, tx, oc.Code, nc.Code);
                        if (Math.Abs(dCl) >= 0.005) acm["closing"].Hit(x, f.ItemKey, nm, tx, oc.Code, nc.Code);
                        dNP += dNp; dG += dGr; dExp += dEx; dCash += dCs;
                        dAssets += dAs; dTd += dTb; dAr += dAr0; dInv += dIn; dClose += dCl;
                        // A changed class code means the analysis reads the account in the wrong
                        // line now. Its amount enters misRead, the fin area and the from/to pair.
                        if (!string.Equals(oc.Code, nc.Code, StringComparison.Ordinal))
                        {
                            misRead += tx;
                            acm["fin"].Hit(x, f.ItemKey, nm, tx, oc.Code, nc.Code);
                            var pk = oc.Code + "|" + nc.Code;
                            // A shift counts as crossing when it moves the account into or out of
                            // net profit, touches cash, or involves a null code. Crossing shifts
                            // are later reported with severity "bad".
                            bool cross = FinAnalysisData.ProbeInNp(nc.Code) != FinAnalysisData.ProbeInNp(oc.Code)
                                || nc.Code == "SFP_CASH" || oc.Code == "SFP_CASH" || nc.Code == null || oc.Code == null;
                            pairs[pk] = pairs.TryGetValue(pk, out var p0) ? (p0.F, p0.T, p0.Amt + tx, p0.N + 1, cross) : (oc.Code, nc.Code, tx, 1, cross);
                            // Strictly greater keeps the first account on equal amounts.
                            if (tx > chA) { chA = tx; chFrom = oc.Code; chTo = nc.Code; }
                        }
                        else fixAcc.Add(x);
                    }
                    // Finding totals go into the area sums. Profit takes net in D and gross in D2.
                    // Liquidity takes cash in D, working capital in D2 and liabilities in D3.
                    acm["profit"].D += dNP;
                    acm["profit"].D2 += dG;
                    acm["expenses"].D += dExp;
                    acm["liquidity"].D += dCash;
                    acm["liquidity"].D2 += dAssets;
                    acm["liquidity"].D3 += dTd;
                    acm["receivables"].D += dAr;
                    acm["stock"].D += dInv;
                    acm["closing"].D += dClose;
                    // At most one profit figure is listed (net before gross) and one of cash or
                    // working capital. Liabilities appear only when cash is not listed.
                    var parts = new List<string>();
                    if (Math.Abs(dNP) >= 0.5) parts.Add(c.L("صافي الربح ", "net profit ") + Dir(c, dNP));
                    else if (Math.Abs(dG) >= 0.5) parts.Add(c.L("مجمل الربح ", "gross profit ") + Dir(c, dG));
                    if (Math.Abs(dExp) >= 0.5) parts.Add(c.L("المصاريف ", "expenses ") + Dir(c, dExp));
                    if (Math.Abs(dCash) >= 0.5) parts.Add(c.L("النقدية ", "cash ") + Dir(c, dCash));
                    else if (Math.Abs(dAssets) >= 0.5) parts.Add(c.L("رأس المال العامل ", "working capital ") + Dir(c, dAssets));
                    if (Math.Abs(dTd) >= 0.5 && Math.Abs(dCash) < 0.5) parts.Add(c.L("مجموع المطلوبات ", "total liabilities ") + Dir(c, dTd));
                    if (Math.Abs(dAr) >= 0.5) parts.Add(c.L("الذمم المدينة ", "receivables ") + Dir(c, dAr));
                    if (Math.Abs(dInv) >= 0.5) parts.Add(c.L("المخزون ", "inventory ") + Dir(c, dInv));
                    // The from/to fact appears only when some affected account changes its code.
                    if (chFrom != null || chTo != null) f.Facts.Add(F(c.L("كيف يقرؤه التحليل المالي", "How the financial analysis reads it"),
                        c.L("الآن «" + CodeName(c, chFrom) + "»، وبعد التصحيح «" + CodeName(c, chTo) + "»",
                            "Now «" + CodeName(c, chFrom) + "», after the fix «" + CodeName(c, chTo) + "»")));
                    // With no figure of 0.5 or more, the text says either that only the line
                    // changes or that nothing changes. For "final" findings the latter points to
                    // the closing accounts, otherwise to the trial balance.
                    f.Facts.Add(F(c.L("أثره في ملخص حالة العمل", "Effect on the Business summary"),
                        parts.Count > 0 ? c.L("بعد التصحيح: ", "After the fix: ") + string.Join(c.L("، ", ", "), parts)
                        : (chFrom != null || chTo != null ? c.L("يتغيّر بنده في التحليل المالي، ولا يتغيّر رقم في أركان الملخص.",
                            "Its line in the financial analysis changes, but no figure in the summary pillars does.")
                            : (code0 == "final"
                                ? c.L("لا يتغيّر: التحليل المالي يقرؤه في بنده الصحيح الآن، فأثره في الحسابات الختامية وقائمة الدخل وحدها.",
                                    "None: the financial analysis already reads it in its right line, so it affects the closing accounts and income statement only.")
                                : c.L("لا يتغيّر: التحليل المالي يقرؤه في بنده الصحيح الآن، فأثره في ميزان المراجعة وتقارير الشجرة وحدها.",
                                    "None: the financial analysis already reads it in its right line, so it affects the trial balance and tree reports only.")))));
                }
                // This is the share of absolute movement read in its right line. Example: misRead
                // 2,000 of dTot 50,000 gives 96. Any misread above 0.005 caps the value at 99.9.
                st.ReadPct = dTot > 0.005 ? Floor1((dTot - misRead) * 100.0 / dTot) : 100;
                if (misRead > 0.005) st.ReadPct = Math.Min(st.ReadPct, 99.9);
                // "map" when the probe follows the statement mapping, otherwise "auto".
                st.Source = pr.UseMap ? "map" : "auto";
                st.SourceText = pr.UseMap
                    ? c.L("التحليل المالي يتبع ربط القوائم المالية: مكان الحساب يغيّر بنده حين يكون أبوه مربوطاً «بفروعه». المبالغ أرصدة حتى تاريخ النهاية، وما بعد التصحيح على المكان والحساب الختامي المقترحين.",
                        "The financial analysis follows the statement mapping: an account's place changes its line when its parent is mapped «with sub-accounts». Amounts are balances up to the end date, and «after the fix» uses the suggested place and final account.")
                    : c.L("التحليل المالي يصنّف الحسابات آلياً من شجرة الحسابات وحساباتها الختامية، فمكان الحساب يغيّر بنده في ملخص حالة العمل. المبالغ أرصدة حتى تاريخ النهاية، وما بعد التصحيح على المكان والحساب الختامي المقترحين.",
                        "The financial analysis classifies accounts automatically from the chart of accounts and their final accounts, so an account's place changes its line in the Business summary. Amounts are balances up to the end date, and «after the fix» uses the suggested place and final account.");
            }

            // share is |d| as a percentage of |b|. It returns -1 when the base is 0.5 or less,
            // meaning no usable base.
            Func<double, double, double> share = (d, b) => Math.Abs(b) > 0.5 ? Math.Abs(d) * 100.0 / Math.Abs(b) : -1;
            // Changes under 0.5 are "good". Otherwise 5% or more, or no base, is "bad", and 0.5%
            // or more is "warn". Example: d = 30 on b = 1,000 is 3%, so "warn". The same d on b =
            // 0 is "bad".
            Func<double, double, string> gradeD = (d, b) => Math.Abs(d) < 0.5 ? "good"
                : ((share(d, b) >= 5 || share(d, b) < 0) ? "bad" : share(d, b) >= 0.5 ? "warn" : "good");
            // Appends the rounded percentage only when share found a base.
            Func<double, double, string> meet = (d, b) =>
                { var p = share(d, b); return p >= 0 ? " (" + Pc(Math.Round(p, 1)) + ")" : ""; };
            // Builds and adds one area from the matching accumulator. A key with no accumulator,
            // such as "sales", gets count 0 and no top lines.
            Action<string, string, string, string, double, double, string, string> note = (key, grp, ar, en, d, b, sts, text) =>
            {
                acm.TryGetValue(key, out var a);
                var area = new AiSkArea { Key = key, Group = grp, Name = c.L(ar, en), Status = sts,
                    Count = a != null ? a.Leaves.Count : 0, Delta = Math.Round(d, 2),
                    Share = Math.Round(share(d, b), 1), Text = text };
                // A "good" area that still has recorded accounts is labelled a minor effect rather
                // than sound.
                area.StatusText = sts == "good" ? (area.Count > 0 ? c.L("أثر طفيف", "Minor effect") : c.L("سليم", "Sound"))
                    : (sts == "warn" ? c.L("يتأثر", "Affected") : c.L("يتأثر كثيراً", "Heavily affected"));
                // Up to three largest accounts are listed. The arrow part is added only when the
                // account's code changes.
                if (a != null) foreach (var v in a.Top.Values.OrderByDescending(z => z.Amt).Take(3))
                    area.Top.Add(v.Nm + ": " + N0(v.Amt) + (v.From != v.To ? "  (" + CodeName(c, v.From) + c.L(" ← ", " → ") + CodeName(c, v.To) + ")" : ""));
                st.Areas.Add(area);
            };

            // The business areas need the baselines, so they are added only after a probe reading.
            if (before != null)
            {
                var bp = acm["profit"];
                var spr = gradeD(bp.D, b0np);
                // A gross-profit change can lower a "good" net-profit status to "warn", but never
                // to "bad".
                if (spr == "good" && Math.Abs(bp.D2) >= 0.5) spr = gradeD(bp.D2, b0g) == "good" ? "good" : "warn";
                note("profit", "biz", "الربحية", "Profitability", bp.D, b0np, spr,
                    Math.Abs(bp.D) >= 0.5
                        ? c.L("بعد التصحيح يصير صافي الربح ", "After the fix, net profit is ") + Dir(c, bp.D) + meet(bp.D, b0np)
                          + (Math.Abs(bp.D2) >= 0.5 && Math.Abs(bp.D2 - bp.D) >= 0.5
                             ? c.L("، ومجمل الربح ", ", and gross profit is ") + Dir(c, bp.D2) : "") + "."
                        : (Math.Abs(bp.D2) >= 0.5
                            ? c.L("صافي الربح لا يتغيّر، ومجمل الربح ", "Net profit does not change, and gross profit is ") + Dir(c, bp.D2) + meet(bp.D2, b0g) + c.L(" (انتقال بين تكلفة المبيعات والمصروفات).", " (a shift between cost of sales and expenses).")
                            : c.L("لا تؤثر ملاحظات الشجرة في صافي الربح ولا في هامشه.", "The tree findings do not affect net profit or its margin.")));
                var ac = acm["expenses"];
                note("expenses", "biz", "المصاريف", "Expenses", ac.D, b0rev, gradeD(ac.D, b0rev),
                    Math.Abs(ac.D) >= 0.5 ? c.L("بعد التصحيح يصير إجمالي المصاريف ", "After the fix, total expenses are ") + Dir(c, ac.D) + meet(ac.D, b0rev) + "." : c.L("حسابات المصروفات يقرؤها تحليل المصاريف كاملة.", "The expense analysis reads every expense account."));
                var act = acm["liquidity"];
                var sCash = gradeD(act.D, b0cash);
                var sCurr = gradeD(act.D2, b0assets);
                var sLeverage = gradeD(act.D3, b0td);
                // The liquidity status is the worst of the cash, working capital and liability
                // grades.
                var sAmb = (sCash == "bad" || sCurr == "bad" || sLeverage == "bad") ? "bad"
                    : ((sCash == "warn" || sCurr == "warn" || sLeverage == "warn") ? "warn" : "good");
                note("liquidity", "biz", "السيولة والمركز المالي", "Liquidity and position",
                    Math.Abs(act.D) >= 0.5 ? act.D : (Math.Abs(act.D2) >= 0.5 ? act.D2 : act.D3),
                    Math.Abs(act.D) >= 0.5 ? b0cash : (Math.Abs(act.D2) >= 0.5 ? b0assets : b0td), sAmb,
                    (Math.Abs(act.D) >= 0.5 || Math.Abs(act.D2) >= 0.5 || Math.Abs(act.D3) >= 0.5)
                        ? c.L("بعد التصحيح ", "After the fix, ") + string.Join(c.L("، و", ", "), new[] {
                            Math.Abs(act.D) >= 0.5 ? c.L("تصير النقدية ", "cash is ") + Dir(c, act.D) + meet(act.D, b0cash) : null,
                            Math.Abs(act.D2) >= 0.5 ? c.L("يصير رأس المال العامل ", "working capital is ") + Dir(c, act.D2) + meet(act.D2, b0assets) : null,
                            Math.Abs(act.D3) >= 0.5 ? c.L("يصير مجموع المطلوبات ", "total liabilities are ") + Dir(c, act.D3) + meet(act.D3, b0td) : null }.Where(z => z != null))
                          + (Math.Abs(act.D) >= 0.5 || Math.Abs(act.D2) >= 0.5
                             ? c.L("، فتتغيّر نسبة التداول", ", so the current ratio") : c.L("، فتتغيّر نسبة المديونية", ", so the leverage ratios"))
                          + c.L(" ومؤشر الصحة المالية.", " and the financial health score change.")
                        : c.L("النقدية ورأس المال العامل والمطلوبات تُقرأ صحيحاً.", "Cash, working capital and liabilities are read correctly."));
                var ar0 = acm["receivables"];
                note("receivables", "biz", "الذمم المدينة والتحصيل", "Receivables and collection", ar0.D, b0ar, gradeD(ar0.D, b0ar),
                    Math.Abs(ar0.D) >= 0.5 ? c.L("بعد التصحيح تصير الذمم المدينة ", "After the fix, receivables are ") + Dir(c, ar0.D) + meet(ar0.D, b0ar) + c.L("، ومعها متوسط أيام التحصيل.", ", and days sales outstanding with them.") : c.L("حسابات العملاء تُقرأ ذمماً مدينة كاملة.", "Customer accounts are read in full as receivables."));
                var ap = acm["stock"];
                note("stock", "biz", "المخزون", "Inventory", ap.D, b0inv, gradeD(ap.D, b0inv),
                    Math.Abs(ap.D) >= 0.5 ? c.L("بعد التصحيح تصير قيمة المخزون في الدفاتر ", "After the fix, the ledger inventory value is ") + Dir(c, ap.D) + meet(ap.D, b0inv) + c.L("، ومعها أيام تغطية المخزون.", ", and days inventory outstanding with it.") : c.L("حسابات المخزون تُقرأ في بندها.", "Inventory accounts are read in their line."));
                // Sales is fixed as "good" with zero delta. Its share is -1 because share(0, 0)
                // has no base.
                note("sales", "biz", "المبيعات", "Sales", 0, 0, "good", c.L("يُحسب من الفواتير مباشرة، فلا تؤثر فيه شجرة الحسابات.", "Computed from the invoices directly, so the chart of accounts does not affect it."));
            }

            if (before != null)
            {
                var acmAbs = acm["fin"];
                // Under 0.5 misread is "good", under 0.5% of dTot is "good", and under 5% is
                // "warn". Example: 2,000 of 50,000 is 4%, so "warn". A misread of 0.5 or more on a
                // dTot of 0.5 or less is "bad".
                var sFin = misRead < 0.5 ? "good"
                    : dTot > 0.5 && misRead * 100.0 / dTot < 0.5 ? "good"
                    : dTot > 0.5 && misRead * 100.0 / dTot < 5 ? "warn" : "bad";
                note("fin", "rep", "التحليل المالي AI ونسبه", "AI financial analysis and ratios", misRead, dTot, sFin,
                    misRead >= 0.5 ? c.L("أرصدة " + N0(misRead) + " من " + AccsAr(acmAbs.Leaves.Count) + " تُقرأ الآن في بند غير بندها" + meet(misRead, dTot) + "، وتعود إلى بندها بعد التصحيح.",
                        N0(misRead) + " in balances on " + AccsEn(acmAbs.Leaves.Count) + " are read in the wrong line now" + meet(misRead, dTot) + " and return to their line after the fix.")
                    : c.L("كل الأرصدة تُقرأ في بندها الصحيح.", "Every balance is read in its right line."));
            }

            // The closing area is built even without a probe. Its accumulator is then empty and
            // only "final" findings feed it.
            var setACIssues = visible.Where(f => o.Cat.TryGetValue(f.ItemKey ?? "", out var cx) && cx == "final").ToList();
            var accumulated = acm["closing"];
            {
                // Taking the union counts an account once, even when it is both re-read and listed
                // under a "final" finding.
                var acts = new HashSet<int>(accumulated.Leaves);
                foreach (var f in setACIssues) if (o.Leaves.TryGetValue(f.ItemKey, out var lvsF)) foreach (var x in lvsF) acts.Add(x);
                var dF = setACIssues.Sum(f => Math.Abs(f.Impact));
                // The status comes from the "final" findings. Without them it comes from findings
                // whose fix moves to a final account. It is "good" when that selection is empty or
                // nothing applies.
                var sFF = acts.Count > 0 || setACIssues.Count > 0
                    ? stOf(setACIssues.Count > 0 ? setACIssues : visible.Where(f => f.Fix != null && f.Fix.ToFinal > 0)) : "good";
                var sF = sFF;
                var area = new AiSkArea { Key = "closing", Group = "rep", Name = c.L("قائمة الدخل والحسابات الختامية", "Income statement and closing accounts"),
                    Status = sF, Count = acts.Count, Delta = Math.Round(accumulated.D, 2), Share = -1,
                    Text = acts.Count == 0 && setACIssues.Count == 0
                        ? c.L("كل الحسابات التي عليها حركة مربوطة بحساب ختامي من قائمتها، فيتفق صافي الربح بين التقارير.",
                            "Every account with movement is linked to a final account of its statement, so net profit agrees across reports.")
                        : dF > 0.5 || Math.Abs(accumulated.D) >= 0.5
                        ? c.L("أرصدة " + N0(Math.Max(dF, Math.Abs(accumulated.D))) + " مربوطة بحساب ختامي من غير قائمتها، فيختلف صافي الربح بين قائمة الدخل وميزان المراجعة" + (Math.Abs(accumulated.D) >= 0.5 ? "، وبعد التصحيح يصير صافي الربح في قائمة الدخل " + Dir(c, accumulated.D) : "") + "."
                          , N0(Math.Max(dF, Math.Abs(accumulated.D))) + " in balances are linked to a final account of the wrong statement, so net profit differs between the income statement and the trial balance" + (Math.Abs(accumulated.D) >= 0.5 ? ", and after the fix the income statement's net profit is " + Dir(c, accumulated.D) : "") + ".")
                        : c.L(AccsNomAr(Math.Max(1, acts.Count)) + " مربوطة بحساب ختامي من غير قائمتها، وأرصدتها صفر الآن: لا أثر حتى يصير لها رصيد.",
                            AccsEn(Math.Max(1, acts.Count)) + " are linked to a final account of the wrong statement with a zero balance now: no effect until they carry a balance.") };
                area.StatusText = sF == "good" ? c.L("سليم", "Sound") : (sF == "warn" ? c.L("يتأثر", "Affected") : c.L("يتأثر كثيراً", "Heavily affected"));
                foreach (var f in setACIssues.OrderByDescending(z => Math.Abs(z.Impact)).Take(3))
                    area.Top.Add((string.IsNullOrEmpty(f.Code) ? "" : f.Code + " ") + f.Subject + ": " + N0(Math.Abs(f.Impact)));
                // Without "final" findings, the top lines fall back to the accounts recorded by
                // the closing accumulator.
                if (area.Top.Count == 0) foreach (var v in accumulated.Top.Values.OrderByDescending(z => z.Amt).Take(3))
                    area.Top.Add(v.Nm + ": " + N0(v.Amt));
                st.Areas.Add(area);
            }

            // "post" is counted here even though it is never re-read above.
            var tbIssues = visible.Where(f => o.Cat.TryGetValue(f.ItemKey ?? "", out var cx)
                && (cx == "data" || cx == "post" || cx == "use" || cx == "contra" || cx == "name")).ToList();
            // Items without a units entry count as one account.
            int tbU = tbIssues.Sum(f => o.Units.TryGetValue(f.ItemKey, out var v) ? v : 1);
            double tbAbs = tbIssues.Sum(f => Math.Abs(f.Impact));
            var stTb = stOf(tbIssues);
            // Share is the findings' impact against total movement, and it is -1 when dTot is 0.5
            // or less. Delta stays 0 because this area reports roll-ups, not a figure change.
            var tbArea = new AiSkArea { Key = "tb", Group = "rep", Name = c.L("ميزان المراجعة والميزانية بالشجرة", "Trial balance and balance sheet by tree"),
                Status = stTb, Count = tbU, Delta = 0, Share = Math.Round(share(tbAbs, dTot), 1),
                Text = tbIssues.Count == 0
                    ? c.L("كل حساب يُجمع تحت بابه، فمجاميع الأبواب في الميزان صحيحة.", "Every account rolls up under its section, so the section totals are right.")
                    : c.L(AccsNomAr(tbU) + " تُجمع أرصدتها (" + N0(tbAbs) + ") تحت غير أبوابها أو خارج الشجرة، فتختلف مجاميع الأبواب عن حقيقتها حتى يُصحّح مكانها.",
                        AccsEn(tbU) + " with " + N0(tbAbs) + " in balances roll up under the wrong section or outside the tree, so section totals are off until they are moved.") };
            tbArea.StatusText = stTb == "good" ? c.L("سليم", "Sound") : (stTb == "warn" ? c.L("يتأثر", "Affected") : c.L("يتأثر كثيراً", "Heavily affected"));
            foreach (var f in tbIssues.OrderByDescending(z => Math.Abs(z.Impact)).Take(3))
                tbArea.Top.Add((string.IsNullOrEmpty(f.Code) ? "" : f.Code + " ") + f.Subject + ": " + N0(Math.Abs(f.Impact)));
            st.Areas.Add(tbArea);

            var exp = visible.Where(f => o.Cat.TryGetValue(f.ItemKey ?? "", out var cx) && cx == "cf").ToList();
            int expU = exp.Sum(f => o.Units.TryGetValue(f.ItemKey, out var v) ? v : 1);
            // Any "bad" cash flow finding makes the area "bad", and other findings make it "warn".
            var stCf = exp.Count == 0 ? "good" : exp.Any(f => f.Sev == "bad") ? "bad" : "warn";
            var cfArea = new AiSkArea { Key = "cf", Group = "rep", Name = c.L("قائمة التدفقات النقدية", "Cash flow statement"), Status = stCf, Count = expU,
                Share = -1,
                Text = exp.Count == 0
                    ? c.L("لا ملاحظة على تصنيف التدفقات النقدية.", "No finding on the cash flow classes.")
                    : c.L(AccsNomAr(expU) + " تصنيف تدفقها النقدي يحتاج مراجعة، فتتوزع بنود القائمة على غير أبوابها.",
                        AccsEn(expU) + " need their cash flow class reviewed, so the statement lines are spread over the wrong sections.") };
            cfArea.StatusText = stCf == "good" ? c.L("سليم", "Sound") : (stCf == "warn" ? c.L("يتأثر", "Affected") : c.L("يتأثر كثيراً", "Heavily affected"));
            st.Areas.Add(cfArea);

            // Up to six largest class shifts are reported, each with the number of accounts moved.
            foreach (var p in pairs.Values.OrderByDescending(z => z.Amt).Take(6))
                st.Shifts.Add(new AiSkShift { From = CodeName(c, p.F), To = CodeName(c, p.T), Amount = Math.Round(p.Amt, 2), Count = p.N, Sev = p.Cross ? "bad" : "warn" });

            // Each group lists the account classes that form one strength line.
            var groups = new[]
            {
                new { Cls = new[] { "cash" }, Ar = "الصناديق والبنوك", En = "Cash and bank accounts" },
                new { Cls = new[] { "cust", "car" }, Ar = "حسابات العملاء", En = "Customer accounts" },
                new { Cls = new[] { "supp" }, Ar = "حسابات الموردين", En = "Supplier accounts" },
                new { Cls = new[] { "vat", "vatrole" }, Ar = "حسابات ضريبة القيمة المضافة", En = "VAT accounts" },
                new { Cls = new[] { "cppe" }, Ar = "مجمعات الإهلاك", En = "Accumulated depreciation accounts" },
                new { Cls = new[] { "rev" }, Ar = "حسابات الإيرادات", En = "Revenue accounts" },
                new { Cls = new[] { "exp", "depexp" }, Ar = "حسابات المصروفات", En = "Expense accounts" },
                new { Cls = new[] { "equity", "drawings" }, Ar = "حقوق الملكية وجاري الشركاء", En = "Equity and partner accounts" },
            };
            if (o.Nodes != null)
            {
                // Only visited leaves with movement and a class take part.
                var movingLeaves = o.Nodes.Values.Where(a => a.Visited && a.Leaf && a.Mov > 0 && a.Cls != null).ToList();
                foreach (var g in groups)
                {
                    var ids = movingLeaves.Where(a => g.Cls.Contains(a.Cls)).ToList();
                    // A group earns a strength only when it has at least one such account and none
                    // of them is in the out-of-place set.
                    if (ids.Count != 0 && !ids.Any(a => bad.Contains(a.Aid)))
                        st.Strengths.Add(c.L(g.Ar + " في مكانها (" + AccsNomAr(ids.Count) + OnItAr(ids.Count) + ").",
                            g.En + " are all in place (" + AccsEn(ids.Count) + " with movement)."));
                }
            }
            // These strengths rest only on the absence of visible findings of that category.
            if (!has("data"))
                st.Strengths.Add(c.L("كل الحسابات تصل إلى جذر في الشجرة، ولا حركة على حساب غير موجود.", "Every account reaches a root in the tree, and nothing is posted to a missing account."));
            if (!has("final"))
                st.Strengths.Add(c.L("كل الحسابات التي عليها حركة مربوطة بحساب ختامي من قائمتها.", "Every account with movement is linked to a final account of its statement."));
            if (!has("post"))
                st.Strengths.Add(c.L("الترحيل على الحسابات الفرعية وحدها، والرئيسية للتجميع.", "Postings go to sub-accounts only, and main accounts are for totals."));
            // Accounts counted as read right by one finding but misread under another are
            // excluded.
            int readRight = fixAcc.Count(x => !acm["fin"].Leaves.Contains(x));
            if (readRight > 0)
                st.Strengths.Add(c.L("التحليل المالي يقرأ " + AccsAr(readRight) + " من التي في غير مكانها في بندها الصحيح (من اسمها أو حسابها الختامي أو بطاقتها)، فلا تغيّر نتائج ملخص حالة العمل.",
                    "The financial analysis reads " + AccsEn(readRight) + " of the misplaced accounts in their right line (from their name, final account or card), so they do not change the Business summary."));
            // "sales" qualifies whenever the business areas exist, since it is always "good" with
            // count 0.
            var unaffected = st.Areas.Where(a => a.Group == "biz" && a.Status == "good" && a.Count == 0).Select(a => a.Name).ToList();
            if (unaffected.Count > 0)
                st.Strengths.Add(c.L("لا تؤثر ملاحظات الشجرة في: " + string.Join("، ", unaffected) + ".",
                    "The tree findings do not affect: " + string.Join(", ", unaffected) + "."));
            var affected = st.Areas.Where(a => a.Group == "biz" && a.Status != "good").Select(a => a.Name).ToList();
            // The corner note is appended only to headline tails that mention the remaining
            // accounts.
            var cornerNote = cornerSet.Count > 0
                ? c.L("، و" + AccsAr(cornerSet.Count) + " بلا مكان مقترح يُعرف أثرها بعد اختيار مكانها",
                    ", and " + AccsEn(cornerSet.Count) + " without a suggested place are known once their place is chosen")
                : "";
            // Areas and strengths are already filled at this point. Only the headline depends on
            // these two early cases.
            if (n == 0)
            {
                st.Headline = c.L("لا حركة حتى تاريخ النهاية، فالدراسة على بنية الشجرة وحدها.", "There is no movement up to the end date, so the study covers the tree structure only.");
                return;
            }
            if (nb == 0)
            {
                st.Headline = c.L("شجرة الحسابات سليمة: كل " + AccsAr(n) + " عليها حركة في مكانها وبحسابها الختامي الصحيح، فنتائج ملخص حالة العمل تُقرأ منها كما هي.",
                    "The chart of accounts is sound: all " + AccsEn(n) + " with movement are in place with the right final account, so the Business summary reads them as they are.");
                return;
            }
            // Without baselines the tail is just a full stop. Otherwise it names the business
            // areas that are not "good", or says the rest leave the summary unchanged.
            var tailAr = before == null ? "."
                : affected.Count == 0 && cornerSet.Count == 0 ? "، والباقي لا يغيّر نتائج ملخص حالة العمل: أثره في ميزان المراجعة وتقارير الشجرة."
                : affected.Count == 0 ? "، ولا يغيّر الباقي المحسوب نتائج ملخص حالة العمل" + cornerNote + "."
                : "، وتصحيح الباقي يجعل ملخص حالة العمل أدق في: " + string.Join("، ", affected) + cornerNote + ".";
            var tailEn = before == null ? "."
                : affected.Count == 0 && cornerSet.Count == 0 ? "; the rest do not change the Business summary, only the trial balance and tree reports."
                : affected.Count == 0 ? "; the rest that could be computed do not change the Business summary" + cornerNote + "."
                : "; fixing the rest makes the Business summary more accurate in: " + string.Join(", ", affected) + cornerNote + ".";
            // Example: Score 94 with 37 of 40 in place gives "Tree health 94% (Good): 37 of 40
            // accounts…".
            st.Headline = c.L("سلامة الشجرة " + st.Score + "% (" + st.GradeText + "): " + N0(n - nb) + " من " + N0(n) + " حساباً عليه حركة في مكانه" + tailAr,
                "Tree health " + st.Score + "% (" + st.GradeText + "): " + N0(n - nb) + " of " + N0(n) + " accounts with movement are in place" + tailEn);
        }
    }
}
