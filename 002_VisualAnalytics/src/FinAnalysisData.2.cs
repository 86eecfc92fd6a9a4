/*
 * Builds a financial-statement analysis for a date range directly from ledger entries.
 * AnalysisAsync works out the current period and an equal-length preceding period, opens one SQL
 * connection, and loads accounts, side data and either mapped account sets or an automatic
 * classification into a shared AnaCtx. It then aggregates period movements and cumulative
 * balances, builds income and position figures, and passes them through the Build* steps that fill
 * the result. The automatic path classifies accounts by their normalized Arabic and English names
 * and ancestors, moving contra accounts such as accumulated depreciation to a home section. Memo
 * tables on the context keep that work to one pass. Classification or map sets must be loaded
 * before any values are computed.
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
    /// تحليل القوائم المالية من القيود مباشرةً.
    /// تكلفة المبيعات = المشتريات + بضاعة أول المدة − بضاعة آخر المدة. عند ربط القوائم المالية تُقرأ
    /// الأرقام من طبقة الربط (نفس أرقام قائمتي الدخل والمركز المالي)، وإلا تُصنَّف الحسابات آلياً.
    /// </summary>
    public static partial class FinAnalysisData
    {
        /// <summary>
        /// Returns a result with Ok still false and a Message set when the branch has no qualifying
        /// ledger entries; otherwise Ok is set true after every Build step has run.
        /// </summary>
        public static async Task<FinAnaResult> AnalysisAsync(FinAnaRequest req, bool ar, string connStr)
        {
            req = req ?? new FinAnaRequest();
            var res = new FinAnaResult();
            DateTime today = DateTime.Today;
            // A missing or unparsable To falls back to today; From then defaults to 1 January of
            // To's year, so a To in March yields a year-to-date range.
            if (!AiDate.ReqDate(req.To, ar, false, out var to)) to = today;
            if (!AiDate.ReqDate(req.From, ar, true, out var from)) from = new DateTime(to.Year, 1, 1);
            AiDate.CheckOrder(from, to, ar);
            // Length is inclusive: From equal to To gives 1 day, and a full 31-day month gives 31.
            int len = (int)(to.Date - from.Date).TotalDays + 1;

            // InvPrice outside 0..9 falls back to 2. The comparison period is the len days ending
            // the day before From, so a 31-day period gets a 31-day previous period. Open is also
            // the day before From, and cumulative balances run from the fixed Epoch.
            var c = new AnaCtx
            {
                Ar = ar, Branch = req.Branch,
                InvPrice = req.InvPrice < 0 || req.InvPrice > 9 ? 2 : req.InvPrice,
                InvAcc = req.InvAcc, InvMoves = req.InvBasis == 0, InvPrzTax = req.InvPrzTax,
                From = from.Date, To = to.Date, PrevTo = from.Date.AddDays(-1), PrevFrom = from.Date.AddDays(-len),
                Open = from.Date.AddDays(-1), Epoch = new DateTime(1900, 1, 1)
            };
            res.From = Iso(c.From); res.To = Iso(c.To); res.PrevFrom = Iso(c.PrevFrom); res.PrevTo = Iso(c.PrevTo);
            res.OpenDate = Iso(c.Open); res.Days = len;

            using (var conn = new SqlConnection(Need(connStr)))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                var accs = await LoadAccountsAsync(conn).ConfigureAwait(false);
                c.Accs = accs.Item1; c.Kids = accs.Item2;
                c.SecOf = await SectionOfFinalAsync(conn).ConfigureAwait(false);   // القسم في الحسابات الختامية
                await LoadSidesAsync(conn, c).ConfigureAwait(false);

                // The map is considered only when both tables exist, and is then used only if at
                // least 3 income items (Stmt 1) and 3 position items (Stmt 2) have mapped
                // accounts.
                bool useMap = await HasTableAsync(conn, "tblFinItem")
                    && await HasTableAsync(conn, "tblFinMap");
                if (useMap)
                {   // لا يُعتدّ بالخريطة إلا إذا كانت بنود الدخل والمركز المالي مربوطة فعلاً (وإلا يُستعمل التصنيف الآلي)
                    int inc = 0, pos = 0;
                    using (var cmd = new SqlCommand(
                        "SELECT i.Stmt, COUNT(DISTINCT i.ItemID) N FROM dbo.tblFinMap m JOIN dbo.tblFinItem i ON i.ItemID = m.ItemID GROUP BY i.Stmt", conn))
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                            {
                                if (I(r, "Stmt") == 1) inc = I(r, "N"); else if (I(r, "Stmt") == 2) pos = I(r, "N");
                            }
                    c.UseMap = inc >= 3 && pos >= 3;
                }
                res.Source = c.UseMap ? "map" : "auto";
                res.SourceText = c.UseMap
                    ? (c.L("طبقة ربط القوائم المالية (الأرقام نفسها في قائمتي الدخل والمركز المالي)", "Financial-statement mapping (the same figures as the income statement and balance sheet)"))
                    : (c.L("تصنيف آلي من شجرة الحسابات والحسابات الختامية (لم تُربط القوائم المالية بعد؛ ربطُها في «إعدادات القوائم المالية» يجعل التحليل مطابقاً لها)", "Automatic classification from the chart of accounts (statements not mapped yet; mapping them in Financial statement settings makes the analysis match them)"));
                // Both branches fill c.CashAids and c.OpexAids; only Classify also fills c.Cls,
                // which AutoCode reads later.
                if (!c.UseMap) Classify(c); else await MapSetsAsync(conn, c).ConfigureAwait(false);

                // Four aggregates with the same branch filter: current period, previous period,
                // everything up to To, and everything up to the opening day.
                var mvCur = await MovementAsync(conn, c.From, c.To, c.Branch, c.Accs, c.Kids).ConfigureAwait(false);
                var mvPrev = await MovementAsync(conn, c.PrevFrom, c.PrevTo, c.Branch, c.Accs, c.Kids).ConfigureAwait(false);
                var balTo = await MovementAsync(conn, c.Epoch, c.To, c.Branch, c.Accs, c.Kids).ConfigureAwait(false);
                var balOpen = await MovementAsync(conn, c.Epoch, c.Open, c.Branch, c.Accs, c.Kids).ConfigureAwait(false);

                DateTime? dataStart;
                // Earliest non-old entry of types 1 and 2 decides whether any data exists and
                // whether the previous period is usable.
                using (var cmd = new SqlCommand(
                    "SELECT MIN(TDate) FROM tblTeacher WHERE IsOld = 0 AND Ttype IN (1,2)" +
                    (c.Branch > 0 ? " AND BranchID = @b" : ""), conn))
                {
                    cmd.CommandTimeout = 300; if (c.Branch > 0) cmd.Parameters.Add(P("@b", c.Branch));
                    object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    dataStart = o == null || o is DBNull ? (DateTime?)null : Convert.ToDateTime(o, CultureInfo.InvariantCulture).Date;
                }
                c.DataStart = dataStart;
                if (!dataStart.HasValue)
                {
                    res.Message = c.L("لا توجد قيود في دفتر الأستاذ لهذا الفرع/القاعدة.", "There are no ledger entries for this branch/database.");
                    return res;
                }

                // The comparison is kept only if the previous period starts no more than 7 days
                // before the first entry and has movements; a first entry 10 days after PrevFrom
                // disables it.
                res.HasPrev = c.PrevFrom >= dataStart.Value.AddDays(-7) && mvPrev.Count > 0;
                // جرد دوري؟ يوجد رصيد في حسابات المشتريات.
                if (!c.UseMap)
                {
                    // Periodic stock is detected only in automatic mode: a valued inventory price
                    // (InvPrice > 0) and any purchases-class account, matched by its pre-contra
                    // code, with a net balance above 0.005.
                    c.Periodic = c.InvPrice > 0 && balTo.Any(kv =>
                        AutoCode(c, kv.Key) == "PL_PUR" && Math.Abs(kv.Value.Item1 - kv.Value.Item2) > 0.005);
                }
                // أرصدة المخزون في بدايات الفترات ونهاياتها ونهايات الأشهر تُقرأ مسبقاً.
                if (c.Periodic || (c.UseMap && c.InvPrice > 0))
                {
                    // The opening date plus one day equals From, so that entry repeats the first
                    // one.
                    var dates = new List<DateTime> { c.From, c.To.AddDays(1), c.PrevFrom, c.PrevTo.AddDays(1), c.Open.AddDays(1) };
                    // mEnd is the first day of the month after To; the loop adds 13 month
                    // boundaries back to 12 months earlier, replacing any boundary past To with
                    // the day after To, so a To in mid-month uses To+1 for its own month end.
                    var mEnd = new DateTime(c.To.Year, c.To.Month, 1).AddMonths(1);
                    for (var mEnd2 = mEnd.AddMonths(-12); mEnd2 <= mEnd; mEnd2 = mEnd2.AddMonths(1))
                        dates.Add(mEnd2 > c.To ? c.To.AddDays(1) : mEnd2);
                    await PrefetchStockAsync(conn, c, dates).ConfigureAwait(false);
                }

                // Statement 1 values are income items and statement 2 values are position items;
                // the cumulative income sets feed retained profit into the balance sheets below.
                var inCur = await ValsAsync(conn, c, 1, mvCur, c.From, c.To, true).ConfigureAwait(false);
                var inPrev = res.HasPrev ? await ValsAsync(conn, c, 1, mvPrev, c.PrevFrom, c.PrevTo, false).ConfigureAwait(false) : null;
                var inCumTo = await ValsAsync(conn, c, 1, balTo, c.Epoch, c.To, false).ConfigureAwait(false);
                var inCumOp = await ValsAsync(conn, c, 1, balOpen, c.Epoch, c.Open, false).ConfigureAwait(false);
                var bsTo = await ValsAsync(conn, c, 2, balTo, c.Epoch, c.To, true).ConfigureAwait(false);
                var bsOp = await ValsAsync(conn, c, 2, balOpen, c.Epoch, c.Open, false).ConfigureAwait(false);
                double depCur = await DepAsync(conn, c, mvCur).ConfigureAwait(false);
                double depPrev = res.HasPrev ? await DepAsync(conn, c, mvPrev).ConfigureAwait(false) : 0;

                var p = MakePl(inCur, depCur);
                var pp = inPrev != null ? MakePl(inPrev, depPrev) : null;

                // مبيعات الفواتير وربحها للفترة.
                var inv = await InvoiceSalesAsync(conn, c, c.From, c.To).ConfigureAwait(false);
                res.InvOk = inv.ok; res.InvSales = R(inv.sales); res.InvProfit = R(inv.profit);

                // مبيعات بلا تكلفة مبيعات في الحسابات: الربح الإجمالي يساوي صافي المبيعات، فتُؤخذ التكلفة
                // من الفواتير (صافي مبيعاتها − ربحها) ويُبيَّن ذلك.
                double ledgerCogs = p.Cogs;
                // Fallback runs only when invoices were read, the ledger has almost no cost of
                // sales but positive net sales, and invoice cost is positive: sales 1000 with
                // profit 300 adds 700 as PL_COGSD and rebuilds the income figures.
                if (inv.ok && Math.Abs(p.Cogs) < 0.005 && p.NS > 0.005 && inv.sales - inv.profit > 0.005)
                {
                    c.CogsFromInv = true;
                    inCur.Add("PL_COGSD", inv.sales - inv.profit);
                    p = MakePl(inCur, depCur);
                    // The previous period gets the same substitution only if it meets its own
                    // conditions; otherwise its ledger figures stay as they are.
                    if (pp != null && Math.Abs(pp.Cogs) < 0.005 && pp.NS > 0.005)
                    {
                        var invPrevOne = await InvoiceSalesAsync(conn, c, c.PrevFrom, c.PrevTo).ConfigureAwait(false);
                        if (invPrevOne.ok && invPrevOne.sales - invPrevOne.profit > 0.005)
                        {
                            inPrev.Add("PL_COGSD", invPrevOne.sales - invPrevOne.profit);
                            pp = MakePl(inPrev, depPrev);
                        }
                    }
                    // تكلفة المبيعات الشهرية من الفواتير نفسها للأشهر الظاهرة.
                    var mEnd = new DateTime(c.To.Year, c.To.Month, 1).AddMonths(1);
                    // Monthly invoice figures cover the same 12-month window ending at To, for the
                    // monthly series.
                    c.InvByMonth = await InvoiceSalesByMonthAsync(conn, c, mEnd.AddMonths(-12), c.To).ConfigureAwait(false);
                }
                res.CogsFromInvoices = c.CogsFromInv;

                // Each balance sheet receives cumulative net profit up to its date, computed with
                // zero depreciation.
                var b = MakeBs(bsTo, MakePl(inCumTo, 0).Np);
                var bo = MakeBs(bsOp, MakePl(inCumOp, 0).Np);

                res.InvBasis = c.UseMap ? (c.InvPrice > 0
                        ? c.L("بضاعة أول/آخر المدة غير المربوطة تُقيَّم من المستودعات", "Unmapped opening/closing inventory is valued from the warehouses")
                        : c.L("المخزون من الأستاذ", "Inventory from the ledger"))
                    : (c.Periodic ? c.L("جرد دوري: تكلفة المبيعات = المشتريات + مخزون أول المدة − آخر المدة من المستودعات",
                        "Periodic inventory: cost of sales = purchases + opening − closing stock from the warehouses")
                        : c.L("تكلفة المبيعات من حساباتها في الأستاذ", "Cost of sales from its ledger accounts"));
                if (c.InvPrice > 0 && (c.UseMap || c.Periodic))
                    res.InvBasis += c.InvMoves ? c.L(" (القيمة من تفاصيل الحركات)", " (value from movement details)") : c.L(" (القيمة من دليل أسعار المواد)", " (value from the item price list)");
                if (c.CogsFromInv)
                    res.InvBasis += c.L(" · تكلفة المبيعات غير مقيّدة في الحسابات فأُخذت من الفواتير (صافي المبيعات − ربح الفواتير)", " · Cost of sales is not booked in the accounts, so it was taken from the invoices (net sales − invoice profit)");
                // Activity is low when net sales are near zero or their annualized value is under
                // 1% of total assets (at least 1): 100 over 30 days annualizes to about 1217,
                // below 2000 for assets of 200000.
                c.LowActivity = p.NS <= 0.005 || p.NS * (365.0 / len) < 0.01 * Math.Max(1, b.TA);

                BuildIncome(res, c, p, pp);
                BuildPosition(res, c, b, bo);
                BuildRatios(res, c, p, pp, b, bo, len);
                await BuildMonthsAsync(conn, res, c, balTo).ConfigureAwait(false);
                BuildTops(res, c, mvCur, mvPrev, balTo, balOpen, p, b, bo);
                BuildChecks(res, c, balTo, bsTo, inCur, b);
                if (req.CompareSales && inv.ok) BuildSalesCompare(res, c, p, inv.sales);
                if (!c.UseMap) BuildClasses(res, c, mvCur, balTo);
                BuildSummary(res, c, p, pp, b, bo, len);
                BuildCostFindings(res, c, p, ledgerCogs, inv);
                BuildTaxEst(res, c, p, b, req.Entity);
                // Findings are ordered bad, warn, good, then anything else; OrderBy is stable, so
                // findings of equal severity keep the order the Build steps added them.
                res.Findings = res.Findings.OrderBy(x => x.Sev == "bad" ? 0 : x.Sev == "warn" ? 1 : x.Sev == "good" ? 2 : 3).ToList();
                res.Ok = true;
            }
            return res;
        }

        /// <summary>
        /// Invariant culture keeps the yyyy-MM-dd text independent of the server's locale.
        /// </summary>
        static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        // ==================== بيانات محمَّلة مرة واحدة ====================
        static async Task LoadSidesAsync(SqlConnection conn, AnaCtx c)
        {
            // The column check wraps the query in EXEC so the batch still compiles when CashFlow
            // is absent; a SqlException here leaves CashFlow empty instead of failing the
            // analysis.
            try
            {   // تصنيف التدفق النقدي المحدد على الحساب (إن وُجد العمود).
                using (var cmd = new SqlCommand("IF COL_LENGTH('tblAccounts','CashFlow') IS NOT NULL EXEC('SELECT AID, ISNULL(CashFlow,0) CF FROM tblAccounts WHERE ISNULL(CashFlow,0) <> 0')", conn))
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) while (await r.ReadAsync().ConfigureAwait(false)) c.CashFlow[I(r, "AID")] = I(r, "CF");
            }
            catch (SqlException) { }
            try
            {   // الحسابات المرتبطة بالزبائن (1) والموردين (2).
                using (var cmd = new SqlCommand("SELECT AID, ISNULL(MType,0) MType FROM tblCustSupp WHERE ISNULL(AID,0) > 0", conn))
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            int aid = I(r, "AID"), mt = I(r, "MType");
                            // Only types 1 and 2 are kept, and when an account appears more than
                            // once the first row read wins.
                            if (mt == 1 || mt == 2) if (!c.CustType.ContainsKey(aid)) c.CustType[aid] = mt;
                        }
            }
            catch (SqlException) { }
        }
        /// <summary>
        /// Builds the cash and operating-expense account sets from the mapping, expanding each
        /// mapped account to its children when WithKids (default 1) is set and skipping negatively
        /// signed rows.
        /// </summary>
        static async Task MapSetsAsync(SqlConnection conn, AnaCtx c)
        {
            var sets = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand(
                "SELECT i.Code, m.AID, ISNULL(m.WithKids,1) WK, ISNULL(m.Sign,1) SG FROM dbo.tblFinMap m JOIN dbo.tblFinItem i ON i.ItemID = m.ItemID WHERE i.Code IN ('SFP_CASH','CF_CASH','PL_OPEX')", conn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        if (I(r, "SG") < 0) continue;
                        string code = S(r, "Code");
                        if (!sets.TryGetValue(code, out var st)) { st = new HashSet<int>(); sets[code] = st; }
                        foreach (int a in Expand(I(r, "AID"), c.Kids, I(r, "WK") == 1)) st.Add(a);
                    }
            // SFP_CASH rows take precedence; CF_CASH rows are used only when no SFP_CASH mapping
            // exists, and the chosen set replaces c.CashAids.
            if (sets.TryGetValue("SFP_CASH", out var cash) || sets.TryGetValue("CF_CASH", out cash)) c.CashAids = cash;
            if (sets.TryGetValue("PL_OPEX", out var opex)) c.OpexAids = opex;
        }

        // ==================== التصنيف الآلي (بلا ربط) ====================
        internal static string NormAr(string s)
        {
            // Normalizes a name for matching: lowercases, unifies alef forms, maps ta marbuta to
            // ha and alef maqsura to ya, drops tatweel and diacritics, and turns whitespace and
            // some punctuation into spaces.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char ch in s.ToLowerInvariant())
            {
                char d = ch;
                if (d == 'أ' || d == 'إ' || d == 'آ' || d == 'ٱ') d = 'ا'; else if (d == 'ة') d = 'ه';
                else if (d == 'ى') d = 'ي'; else if (d == 'ـ' || (d >= 'ً' && d <= 'ْ')) continue;
                else if (char.IsWhiteSpace(d) || d == '"' || d == '/' || d == '-' || d == '(' || d == ')') d = ' ';
                sb.Append(d);
            }
            // Runs of spaces collapse to one and the result is padded with a space on each side,
            // so a space-delimited search term can match at the start or end; null or empty input
            // returns an empty string without padding.
            return " " + System.Text.RegularExpressions.Regex.Replace(sb.ToString(), "\\s+", " ").Trim() + " ";
        }
        /// <summary>
        /// Ordinal substring test that returns on the first hit; an empty word list gives false.
        /// </summary>
        static bool Any(string n, params string[] w) { foreach (var x in w) if (n.IndexOf(x, StringComparison.Ordinal) >= 0) return true; return false; }

        static List<Acc> Path(AnaCtx c, int aid)
        {
            var path = new List<Acc>(); int guard = 0;
            // Walks from the account up through its parents, account first; stops at a
            // non-positive parent id, an unknown account, or after 40 steps, which bounds a cyclic
            // parent chain.
            while (aid > 0 && guard++ < 40 && c.Accs.TryGetValue(aid, out var a)) { path.Add(a); aid = a.Paid; }
            return path;
        }
        /// <summary>
        /// Prefers the code an account had before contra reclassification; returns null for
        /// accounts never classified, such as type 32.
        /// </summary>
        static string AutoCode(AnaCtx c, int aid) { return c.Cls.TryGetValue(aid, out var k) ? (k.Was ?? k.Code) : null; }

        // يُصنَّف كل حساب (عدا النوع 32) وتُجمع حسابات النقدية والمصاريف التشغيلية.
        static void Classify(AnaCtx c)
        {
            foreach (var a in c.Accs.Values) if (a.Atype != 32) { c.Cls[a.Aid] = ClassifyOne(c, a); if (c.Cls[a.Aid].Code == "SFP_CASH") c.CashAids.Add(a.Aid); if (c.Cls[a.Aid].Code == "PL_OPEX") c.OpexAids.Add(a.Aid); }
        }
        static AutoCls ClassifyOne(AnaCtx c, Acc a)
        {
            // Only position (SFP_) codes other than SFP_IB are checked for contra status, and
            // never accounts linked to a customer or supplier.
            var cls = ClassifyBase(c, a);
            if (cls.Code == null || !cls.Code.StartsWith("SFP_", StringComparison.Ordinal) || cls.Code == "SFP_IB" || c.CustType.ContainsKey(a.Aid)) return cls;
            bool assetCode = AssetCodes.Contains(cls.Code);
            var path = Path(c, a.Aid);
            // لأصناف الأصول يُفحص اسم الحساب وحده، ولغيرها آباؤه أيضاً عدا الجذر.
            int lim = assetCode ? 1 : Math.Max(1, path.Count - 1);
            for (int lvl = 0; lvl < lim && lvl < path.Count; lvl++)
            {
                string h = NormAr(path[lvl].ANa) + NormAr(path[lvl].ENa);
                // A level whose name matches WCtrNot, or an own name that starts with a party
                // word, ends the search at the account level and is only skipped at ancestor
                // levels.
                if (Any(h, WCtrNot) || (lvl == 0 && WParty.Any(w => h.StartsWith(w, StringComparison.Ordinal))))
                { if (lvl == 0) return cls; continue; }
                string home = null; bool fixedSide = cls.Code == "SFP_PPE" || cls.Code == "SFP_NCAO" || cls.Code == "SFP_INTG";
                // Depreciation wording sends fixed-asset codes to DepHome, keeps other asset codes
                // as they are, and sends non-asset codes to DepHome with intangibles as the
                // default when amortization is named, otherwise PPE.
                if (Any(h, WCtrDep)) home = assetCode ? (fixedSide ? DepHome(c, path[lvl], cls.Code) : cls.Code)
                        : DepHome(c, path[lvl], Any(h, "اطفاء", "amortization") ? "SFP_INTG" : "SFP_PPE");
                else if (Any(h, WCtrAr)) home = "SFP_AR";
                else if (Any(h, WCtrInv)) home = "SFP_INV";
                // The first matching level decides. A non-asset account is always moved to the
                // home section, with its old code kept in Was and Weak cleared; an asset account
                // is moved only when the home differs, and in both cases it is marked Contra.
                if (home != null) { cls.Contra = true; if (!assetCode) { cls.Was = cls.Code; cls.Code = home; cls.Weak = false; } else if (home != cls.Code) { cls.Was = cls.Code; cls.Code = home; } return cls; }
            }
            return cls;
        }
        // حساب مجمّع الإهلاك يُنسب إلى قسم الأصل غير المتداول الذي يحوي اسمُه كلَّ كلمات اسمه
        // (الأقرب إلى الجذر أولاً)، وإلا إلى القسم الافتراضي.
        static string DepHome(AnaCtx c, Acc dep, string dflt)
        {
            // Tokens come from the Arabic name, or the English one when the Arabic name is blank;
            // stop words and tokens with digits are dropped.
            var toks = new List<string>(); string raw = NormAr(string.IsNullOrWhiteSpace(dep.ANa) ? dep.ENa : dep.ANa);
            foreach (var w in raw.Split(new[] { ' ', ',', '.', '،' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = w.ToLowerInvariant(); if (WDepStop.Contains(t) || t.Any(char.IsDigit)) continue;
                // A leading waw is stripped from tokens longer than 3 characters, then a leading
                // al- from tokens still longer than 4, so a five-letter al- token leaves a
                // three-letter stem that is kept.
                if (t.StartsWith("و", StringComparison.Ordinal) && t.Length > 3) t = t.Substring(1);
                if (t.StartsWith("ال", StringComparison.Ordinal) && t.Length > 4) t = t.Substring(2);
                if (t.Length >= 3 && !WDepStop.Contains(t)) toks.Add(t);
            }
            if (toks.Count == 0) return dflt;
            // Results are memoized per token set and default, including fallbacks to the default.
            string key = string.Join(" ", toks) + "|" + dflt; if (c.CtrMemo.TryGetValue(key, out var hit)) return hit;
            // Candidate homes are built once per context: every non-current-asset account by base
            // classification, excluding depreciation accounts, with its path depth.
            if (c.CtrHomes == null)
            {
                c.CtrHomes = new List<(string nn, string code, int lvl)>();
                foreach (var a in c.Accs.Values)
                    if (a.Atype != 32)
                    {
                        var code = ClassifyBase(c, a).Code;
                        // الأصول غير المتداولة وحدها.
                        if (code != "SFP_PPE" && code != "SFP_NCAO" && code != "SFP_INTG") continue;
                        string hh = NormAr(a.ANa) + NormAr(a.ENa); if (Any(hh, WCtrDep)) continue;   // حسابات مجمّع الإهلاك مستثناة
                        c.CtrHomes.Add((hh.ToLowerInvariant(), code, Path(c, a.Aid).Count));
                    }
            }
            // A candidate must contain every token; ties break by shallowest depth, then a name
            // starting with the first token (with or without al-), then the shortest name; no
            // candidate gives the default.
            var best = c.CtrHomes
                .Where(h => toks.All(t => h.nn.IndexOf(t, StringComparison.Ordinal) >= 0))
                .OrderBy(h => h.lvl).ThenBy(h => (h.nn.TrimStart().StartsWith(toks[0], StringComparison.Ordinal) || h.nn.TrimStart().StartsWith("ال" + toks[0], StringComparison.Ordinal)) ? 0 : 1)
                .ThenBy(h => h.nn.Length).Select(h => h.code).FirstOrDefault() ?? dflt;
            c.CtrMemo[key] = best; return best;
        }
    }
}
