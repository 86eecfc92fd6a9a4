/*
 * Reads ledger data for financial analysis and never writes to it. ExpenseEntriesAsync resolves
 * the requested account and, if asked, its children, then narrows them to the branch ledger scope.
 * It queries entries in batches, signs debits positive and credits negative, and caps the merged
 * list at 2000 rows with an explicit truncation flag. ExpenseWindowsAsync classifies all accounts
 * once and picks the expense-category accounts, preferring the mapped opex set when the mapping
 * tables exist. It then sums debit-minus-credit movement for each date window and ranks the top
 * accounts of the first window. ClsProbe loads the same context, the mapping rows and the root
 * accounts over one connection, then classifies accounts after the connection is closed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Visual.Analytics
{
    // ── Financial Analysis — data layer (read-only) ──────────────────────────
    public static partial class FinAnalysisData
    {
        // ══ Q4 — قيود الحساب: سحب وعرض فقط ══
        internal static async Task<ExpAnaEntriesResult> ExpenseEntriesAsync(
            ExpAnaEntriesRequest req, bool ar, string connStr)
        {
            // The same result object is returned on every exit: early exits leave Ok false and may
            // set Message, and only a completed load sets Ok true.
            var res = new ExpAnaEntriesResult();
            // A null request or a non-positive account id stops before any connection is opened.
            if (req == null || req.Aid <= 0) { res.Message = "no account"; return res; }
            DateTime to, from;
            // An unparsable or missing To falls back to today.
            if (!AiDate.ReqDate(req.To, ar, false, out to)) to = DateTime.Today;
            // An unparsable or missing From falls back to January 1 of the resolved To year, so
            // the default range is year-to-date.
            if (!AiDate.ReqDate(req.From, ar, true, out from)) from = new DateTime(to.Year, 1, 1);
            AiDate.CheckOrder(from, to, ar);

            using (var conn = new SqlConnection(Need(connStr)))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // Item1 is the account lookup by id used for titles, names and counterparties;
                // Item2 goes to Expand and to the ledger scope.
                var ld = await LoadAccountsAsync(conn).ConfigureAwait(false);
                Acc own;
                // The id passed the earlier range check but must also exist in the loaded
                // accounts; otherwise the same message is returned.
                if (!ld.Item1.TryGetValue(req.Aid, out own))
                { res.Message = "no account"; return res; }
                res.Title = own.ANo + " · " + Nm(own.ANa, own.ENa, ar);
                // req.Kids decides whether child accounts are included alongside the requested
                // one.
                var ids = Expand(req.Aid, ld.Item2, req.Kids);
                // طبقة القيود نفسها عند الحساب: فرع ينظر لدفاتره فقط.
                var scope = await LedgerScopeAsync(conn, req.Branch, ld.Item1, ld.Item2)
                    .ConfigureAwait(false);
                // A null scope means no branch restriction; otherwise only ids inside the scope
                // survive.
                if (scope != null) ids = ids.Where(scope.Contains).ToList();
                // When nothing is left, this is a successful empty result with zero count and
                // totals, not an error.
                if (ids.Count == 0) { res.Ok = true; return res; }

                // الفروع ومراكز التكلفة (أسماء فقط — لا تغيير في الأنواع)
                var branches = new Dictionary<int, string>();
                // Both lookups map an id to a display name; a missing id later yields an empty
                // string rather than an exception.
                var ccs = new Dictionary<int, string>();
                // A SqlException while reading branches is swallowed, so branch names simply stay
                // blank.
                using (var cmd = new SqlCommand(
                    "SELECT BID, ISNULL(ANa,'') ANa, ISNULL(ENa,'') ENa FROM tblBranch", conn))
                {
                    try
                    {
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                                branches[I(r, "BID")] = Nm(S(r, "ANa"), S(r, "ENa"), ar);
                    }
                    catch (SqlException) { }
                }
                // The cost-centre table is optional; its existence is checked first, and read
                // errors are swallowed the same way as for branches.
                if (await HasTableAsync(conn, "tblCosts"))
                    try
                    {
                        using (var cmd = new SqlCommand(
                            "SELECT COID, ISNULL(ANa,'') ANa, ISNULL(ENa,'') ENa FROM tblCosts", conn))
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                                ccs[I(r, "COID")] = Nm(S(r, "ANa"), S(r, "ENa"), ar);
                    }
                    catch (SqlException) { }

                // Ids are grouped by position into chunks of 500 so each inline IN list stays
                // bounded. For example, 1200 ids give chunks of 500, 500 and 200, and each chunk
                // runs its own query.
                foreach (var grp in ids.Select((id, i) => new { id, i })
                    .GroupBy(x => x.i / 500).Select(g => g.Select(x => x.id).ToList()))
                {
                    // سقف فني +١: نميّز بين (مقيَّد) و(أكمل بالضبط). الترتيب
                    // بالتحديد لا بالفهرس يضمن القطع عند ٢٠٠٠ الأحدث فقط.
                    var sql =
                        "SELECT TOP (" + (2000 + 1) + ") " +
                        "t.TID, t.AID, t.Ttype, t.Ltotal, t.TDate, ISNULL(t.MNo,'') MNo, " +
                        "ISNULL(t.Mtype,0) Mtype, ISNULL(t.Note,'') Note, " +
                        "ISNULL(t.AIDDebt,0) AD, ISNULL(t.AIDCredit,0) AC, " +
                        "ISNULL(t.BranchID,0) BranchID, ISNULL(t.ProjID,0) ProjID " +
                        "FROM tblTeacher t WHERE t.IsOld = 0 AND t.Ttype IN (1, 2) " +
                        "AND t.TDate >= @f AND t.TDate < @t" +
                        (req.Branch > 0 ? " AND t.BranchID = @b" : "") +
                        " AND t.AID IN (" + string.Join(",", grp.Select(i => i.ToString(
                            System.Globalization.CultureInfo.InvariantCulture))) + ") " +
                        "ORDER BY t.TDate DESC, t.TID DESC";
                    // Each chunk asks for TOP 2001 rows, newest first. With several chunks the
                    // merged list can exceed 2001, which is why the cut happens again after
                    // merging. Ids are inlined with invariant formatting, while dates and branch
                    // go in as parameters.
                    using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 300 })
                    {
                        // The start is the From date at midnight and is inclusive.
                        cmd.Parameters.Add(P("@f", from.Date));
                        // The end bound is exclusive at midnight after the To date, so entries at
                        // any time on the To day are included.
                        cmd.Parameters.Add(P("@t", to.Date.AddDays(1)));
                        // The parameter is added only when the branch clause was appended to the
                        // SQL text.
                        if (req.Branch > 0) cmd.Parameters.Add(P("@b", req.Branch));
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                            {
                                var aid = I(r, "AID"); var tt = I(r, "Ttype");
                                var val = D(r, "Ltotal");
                                var ad = I(r, "AD"); var ac = I(r, "AC");
                                // For a debit row (Ttype 1) the counterparty is the credit account
                                // unless that is the row's own account, in which case the debit
                                // account is used; credit rows mirror this. For example, tt=1,
                                // aid=10, AD=10, AC=25 gives cp=25.
                                var cp = tt == 1 ? (ac != aid ? ac : ad) : (ad != aid ? ad : ac);
                                Acc a;
                                // An unknown account is shown as "#" plus its id. The counterparty
                                // is left blank when cp is 0, equals the row's own account, or is
                                // not in the lookup.
                                res.Rows.Add(new ExpAnaEntry
                                {
                                    Tid = I(r, "TID"),
                                    Date = Iso(Convert.ToDateTime(r["TDate"],
                                        System.Globalization.CultureInfo.InvariantCulture)),
                                    Account = ld.Item1.TryGetValue(aid, out a) ? Nm(a.ANa, a.ENa, ar) : "#" + aid,
                                    Doc = S(r, "MNo").Trim(),
                                    DocKind = DocKindName(I(r, "Mtype"), ar),
                                    // المدين موجب والدائن سالب.
                                    Amount = R(tt == 1 ? +val : -val),
                                    Note = S(r, "Note").Trim(),
                                    Counter = cp > 0 && cp != aid && ld.Item1.TryGetValue(cp, out a)
                                        ? Nm(a.ANa, a.ENa, ar) : "",
                                    Branch = branches.ContainsKey(I(r, "BranchID"))
                                        ? branches[I(r, "BranchID")] : "",
                                    CostCenter = ccs.ContainsKey(I(r, "ProjID"))
                                        ? ccs[I(r, "ProjID")] : ""
                                });
                            }
                    }
                }
                // Each chunk was ordered separately, so the merged rows are re-sorted by Date and
                // then Tid, both descending, before the cut.
                res.Rows = res.Rows.OrderByDescending(e => e.Date).ThenByDescending(e => e.Tid).ToList();
                // القطع يبقى إشارة صريحة حتى مع كفاية هذا الجزء لإلغائه؛
                // وإلا تقبل الصفحة/التصدير العد والمجاميع على أنها الحقيقة
                // الكاملة. (ترتيب الحفر يبدأ من الأحدث، فباقي القطع أقدم.)
                res.Truncated = res.Rows.Count > 2000;
                // Only the first 2000 rows after the re-sort are kept, so the rows dropped are the
                // oldest.
                if (res.Truncated) res.Rows = res.Rows.Take(2000).ToList();
                // Count and the totals are computed after the cut, so they describe only the
                // returned rows.
                res.Count = res.Rows.Count;
                // Debit adds the positive amounts, and Credit negates the sum of the negative
                // ones. For example, amounts +100, -40 and +5 give Debit 105 and Credit 40.
                res.Debit = R(res.Rows.Where(e => e.Amount > 0).Sum(e => e.Amount));
                res.Credit = R(-res.Rows.Where(e => e.Amount < 0).Sum(e => e.Amount));
                res.Ok = true;
            }
            return res;
        }

        // ══ فترات: مصروفات (= طرف مدين حساب من التصنيف) لكل فترة ══
        // windows يحمل (from,to) لكل فترة ويعاد المجموع + أكبر حسابات
        // الفترة الأولى. يحمّل الحسابات والربط مرة واحدة لكل الفترات.
        internal static async Task<(double[], List<(string, double)>)> ExpenseWindowsAsync(
            SqlConnection conn, bool ar, int branch, IList<(DateTime, DateTime)> windows, int topN)
        {
            // Has one slot per window, in the same order as windows, and is left at zero when no
            // expense accounts are found.
            var totals = new double[windows.Count];
            var top = new List<(string, double)>();
            // The shared context carries language, branch, accounts, sections and the sets filled
            // by classification.
            var c = new AnaCtx { Ar = ar, Branch = branch };
            var ld = await LoadAccountsAsync(conn).ConfigureAwait(false);
            c.Accs = ld.Item1; c.Kids = ld.Item2;
            c.SecOf = await SectionOfFinalAsync(conn).ConfigureAwait(false);
            await LoadSidesAsync(conn, c).ConfigureAwait(false);
            // Classify runs only after accounts, sections and sides are in c, because CashAids and
            // OpexAids are read from c right after.
            Classify(c);

            HashSet<int> mapOpex = null;
            if (await HasTableAsync(conn, "tblFinItem") && await HasTableAsync(conn, "tblFinMap"))
            {
                // The automatic sets are saved and emptied so MapSetsAsync fills c purely from the
                // mapping. Mapped opex is kept only if non-empty, cash falls back to the automatic
                // set when the mapping gave none, and c's opex is restored to the automatic set.
                var autoCash = c.CashAids; var autoOpex = c.OpexAids;
                c.CashAids = new HashSet<int>(); c.OpexAids = new HashSet<int>();
                await MapSetsAsync(conn, c).ConfigureAwait(false);
                if (c.OpexAids.Count > 0) mapOpex = new HashSet<int>(c.OpexAids);
                if (c.CashAids.Count == 0) c.CashAids = autoCash;
                c.OpexAids = autoOpex;
            }

            var cats = new HashSet<int>();
            foreach (var a in c.Accs.Values)
                if (a.Atype != 32 && ExpCat(c, a.Aid, false, mapOpex) != null) cats.Add(a.Aid);
            // Without categories, zero totals and an empty top list are returned and no movement
            // is queried.
            if (cats.Count == 0) return (totals, top);

            for (int i = 0; i < windows.Count; i++)
            {
                // Movement is fetched once per window over the same connection; each value pairs a
                // debit side (Item1) with a credit side (Item2).
                var mv = await MovementAsync(conn, windows[i].Item1, windows[i].Item2, branch, c.Accs, c.Kids)
                    .ConfigureAwait(false);
                double sum = 0;
                // A window total is debit minus credit over the category accounts, so net credits
                // reduce it.
                foreach (var kv in mv)
                    if (cats.Contains(kv.Key)) sum += kv.Value.Item1 - kv.Value.Item2;
                totals[i] = R(sum);
                // The top list comes only from the first window and keeps accounts whose net
                // exceeds 0.005. For example, nets 300, 120, 0.004 and -50 with topN 2 give the
                // first two.
                if (i == 0 && topN > 0)
                    top = mv.Where(kv => cats.Contains(kv.Key) && kv.Value.Item1 - kv.Value.Item2 > 0.005)
                        .OrderByDescending(kv => kv.Value.Item1 - kv.Value.Item2)
                        .Take(topN)
                        .Select(kv =>
                        {
                            Acc h;
                            // An account missing from the lookup is named "#" plus its id.
                            return (c.Accs.TryGetValue(kv.Key, out h) ? Nm(h.ANa, h.ENa, ar) : "#" + kv.Key,
                                R(kv.Value.Item1 - kv.Value.Item2));
                        })
                        .ToList();
            }
            return (totals, top);
        }

        /// <summary>
        /// Statement section codes grouped into current assets, non-current assets, current
        /// liabilities, non-current liabilities and equity.
        /// </summary>
        private static readonly string[] SecCA = { "SFP_CASH","SFP_AR","SFP_INV","SFP_OCA" };
        private static readonly string[] SecNCA = { "SFP_PPE","SFP_INTG","SFP_NCAO" };
        private static readonly string[] SecCL = { "SFP_AP","SFP_ACCR","SFP_TAXP","SFP_LOANC","SFP_OCL" };
        private static readonly string[] SecNCL = { "SFP_LOANL","SFP_PROV","SFP_NCLO" };
        private static readonly string[] SecEQ = { "SFP_CAP","SFP_RES","SFP_RE","SFP_PART","SFP_EQO" };
        /// <summary>
        /// These codes are credit-natured and compared without regard to case; the list includes
        /// some PL_ codes besides the liability and equity codes.
        /// </summary>
        private static readonly HashSet<string> CreditNature = new HashSet<string>(
            new[] { "SFP_AP","SFP_ACCR","SFP_TAXP","SFP_LOANC","SFP_OCL","SFP_LOANL","SFP_PROV","SFP_NCLO",
                "SFP_CAP","SFP_RES","SFP_RE","SFP_PART","SFP_EQO","PL_SALES","PL_INV","PL_PRET","PL_CLOSE","PL_OCI" },
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyword fragments in Arabic and English. The Arabic is spelled with bare alef and a
        /// final ه in place of ة, and some entries carry a leading or surrounding space as part of
        /// the string.
        /// </summary>
        private static readonly string[] WCash = { "صندوق", "نقد", "نقديه", " بنك", "البنك", "بنوك", "مصرف", "خزينه", "خزنه", "عهده", "cash", "bank" };
        private static readonly string[] WAr = { "عملاء", "العملاء", "ذمم مدين", "مدينون", "مدينين", "اوراق قبض", "شيكات تحت التحصيل", "receivable", "customer" };
        private static readonly string[] WInv = { "مخزون", "مخازن", "بضاعه", "بضائع", "inventory", " stock" };
        private static readonly string[] WPpe = { "اصول ثابته", "موجودات ثابته", "ممتلكات", "معدات", "الات", "سيارات", "اثاث", "مباني", "اراضي", "اجهزه", "مجمع", "اهلاك", "استهلاك", "fixed", "equipment", "property", "vehicle", "furniture", "building" };
        private static readonly string[] WIntg = { "غير ملموس", "شهره", "برامج", "تاسيس", "intangible", "goodwill", "software" };
        private static readonly string[] WEq = { "حقوق الملكيه", "حقوق المساهمين", "حقوق الشركاء", "راس المال", "راس مال", "جاري الشركاء", "جاري الشريك", "جاري المالك", "احتياطي", "ارباح محتجزه", "ارباح مبقاه", "ارباح مرحله", "الارباح المحتجزه", "الارباح المبقاه", "الارباح المرحله", "ارباح وخسائر مرحله", "مسحوبات", "equity", "capital", "retained" };
        private static readonly string[] WLiab = { "مطلوب", "مطاليب", "التزام", "خصوم", "دائن", "موردين", "موردون", "قرض", "قروض", "مستحق", "مخصص", "ضريبه", "زكاه", "liabilit", "payable" };
        private static readonly string[] WAp = { "موردين", "موردون", "الموردين", "ذمم دائن", "دائنون", "دائنين", "اوراق دفع", "payable", "supplier" };
        private static readonly string[] WTax = { "زكاه", "ضريبه", "ضرائب", "vat", " tax", "zakat" };
        private static readonly string[] WAccr = { "مستحق", "accrued" };
        private static readonly string[] WLoan = { "قرض", "قروض", "تمويل", "مرابحه", "تسهيلات", "loan", "borrow" };
        private static readonly string[] WLong = { "طويل", "غير متداول", "غير المتداول", "long" };
        private static readonly string[] WProv = { "مخصص", "نهايه الخدمه", "provision" };
        private static readonly string[] WCur = { "متداول" };
        private static readonly string[] WIb = { "جاري فرع", "جاري الفرع", "جاري الفروع", "جاري الاداره", "جاري المركز", "جاري مستودع", "جاري معرض", "جاري المستودع", "جاري المعرض", "branch current", "inter-branch", "intercompany" };
        private static readonly string[] WCust = { "عميل", "مورد", "customer", "supplier" };
        private static readonly string[] WChqP = { "برسم الدفع", "اوراق دفع", "شيكات صادره", "شيكات مؤجله", "شيكات اجله", "cheques payable", "notes payable" };
        private static readonly string[] WGit = { "شحنه", "شحنات", "اعتماد مستندي", "اعتمادات", "بضاعه بالطريق", "بضائع بالطريق", "بضاعه في الطريق", "goods in transit", "letter of credit" };

        /// <summary>
        /// Revenue and expense fragments; the WCtr lists hold contra-account phrases, and WCtrNot
        /// holds words that appear in expense or investment names.
        /// </summary>
        private static readonly string[] WRev = { "ايراد", "مبيعات", "revenue", "income", "sales" };
        private static readonly string[] WExp = { "مصروف", "مصاريف", "تكلف", "تكاليف", "مشتريات", "expense", "cost" };
        private static readonly string[] WCtrDep = { "مجمع اهلاك", "مجمع الاهلاك", "مجمع استهلاك", "مجمع الاستهلاك", "مجمع اطفاء", "مجمع الاطفاء", "مخصص اهلاك", "مخصص الاهلاك", "مخصص استهلاك", "مخصص الاستهلاك", "اهلاك متراكم", "الاهلاك المتراكم", "استهلاك متراكم", "الاستهلاك المتراكم", "اطفاء متراكم", "الاطفاء المتراكم", "accumulated depreciation", "accumulated amortization" };
        private static readonly string[] WCtrAr = { "مخصص ديون", "مخصص الديون", "مخصص خسائر ائتمان", "مخصص الخسائر الائتمانيه", "مخصص خسائر الائتمان", "مخصص الذمم", "مخصص ذمم", "مخصص مدينين", "مخصص المدينين", "مخصص العملاء", "مخصص عملاء", "allowance for doubtful", "doubtful debts", "expected credit loss" };
        private static readonly string[] WCtrInv = { "مخصص بضاعه", "مخصص البضاعه", "مخصص بضائع", "مخصص مخزون", "مخصص المخزون", "مخصص هبوط", "مخصص انخفاض", "مخصص تقادم", "مخصص تلف", "مخصص راكد", "inventory allowance", "inventory provision", "obsolete" };
        private static readonly string[] WCtrNot = { "مصروف", "مصاريف", "نفقات", "expense", "استثمار", "اوراق ماليه", "investment" };
        private static readonly string[] WParty = { " شركه ", " مؤسسه ", " مصنع ", " مكتب ", " محلات ", " مجموعه " };
        /// <summary>
        /// Asset codes are compared case-sensitively, unlike CreditNature, and include SFP_GIT,
        /// which none of the section arrays above contains.
        /// </summary>
        private static readonly HashSet<string> AssetCodes = new HashSet<string>(
            new[] { "SFP_CASH", "SFP_AR", "SFP_INV", "SFP_OCA", "SFP_GIT", "SFP_PPE", "SFP_INTG", "SFP_NCAO" },
            StringComparer.Ordinal);
        /// <summary>
        /// Exact-match word set of depreciation and allowance terms plus the English words "of" and
        /// "the".
        /// </summary>
        private static readonly HashSet<string> WDepStop = new HashSet<string>(
            new[] { "مخصص", "مجمع", "اهلاك", "الاهلاك", "استهلاك", "الاستهلاك", "اطفاء", "الاطفاء", "متراكم", "المتراكم", "قسط", "accumulated", "depreciation", "amortization", "of", "the" },
            StringComparer.Ordinal);
        /// <summary>
        /// One loaded account row. ANo appears in titles, ANa and ENa are chosen between by Nm, and
        /// Atype 32 is excluded by the queries and loops in this file.
        /// </summary>
        private sealed class Acc
        {
            public int Aid, Paid, Faid1, Alvl, Atype, Bcnt;
            public string ANo, ANa, ENa;
        }

        private sealed class ItemVals
        {
            /// <summary>
            /// Item rows keyed by code without regard to case, alongside the full list and the
            /// unmapped and doubled account rows.
            /// </summary>
            public Dictionary<string, FinItemRow> ByCode =
                new Dictionary<string, FinItemRow>(StringComparer.OrdinalIgnoreCase);
            public List<FinItemRow> All = new List<FinItemRow>();
            public List<FinUnmappedRow> Unmapped = new List<FinUnmappedRow>();
            public List<FinUnmappedRow> Doubled = new List<FinUnmappedRow>();
        }

        // ── استعلام بنمط التبويبات: هل يوجد حساب للندوز «مصروفات» ──
        // يملك نفس ناتج التبويب: الخريطة أو الخلايا أو الحيازة الحاسمة.
        internal sealed partial class ClsProbe
        {
            /// <summary>
            /// Exposes the context flag set during LoadAsync.
            /// </summary>
            public bool UseMap { get { return C.UseMap; } }
            private AnaCtx C;
            private bool HasMap;
            private HashSet<int> Tops;

            /// <summary>
            /// Everything is read over one connection that is closed before classification runs, so
            /// ClassifyOne does no database reads.
            /// </summary>
            internal static async Task<ClsProbe> LoadAsync(string connStr, int branch)
            {
                var p = new ClsProbe { C = new AnaCtx { Branch = branch } };
                using (var conn = new SqlConnection(Need(connStr)))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    var ld = await LoadAccountsAsync(conn).ConfigureAwait(false);
                    p.C.Accs = ld.Item1; p.C.Kids = ld.Item2;
                    p.C.SecOf = await SectionOfFinalAsync(conn).ConfigureAwait(false);
                    await LoadSidesAsync(conn, p.C).ConfigureAwait(false);
                    // Map rows are read only when both mapping tables exist; otherwise Map stays
                    // as initialised and UseMap stays at its default.
                    p.HasMap = await HasTableAsync(conn, "tblFinItem")
                        && await HasTableAsync(conn, "tblFinMap");
                    if (p.HasMap)
                    {
                        // Counts distinct mapped items per statement: Stmt 1 goes to inc and Stmt
                        // 2 to pos.
                        int inc = 0, pos = 0;
                        using (var cmd = new SqlCommand(
                            "SELECT i.Stmt, COUNT(DISTINCT i.ItemID) N FROM dbo.tblFinMap m " +
                            "JOIN dbo.tblFinItem i ON i.ItemID = m.ItemID GROUP BY i.Stmt", conn))
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                            {
                                if (I(r, "Stmt") == 1) inc = I(r, "N");
                                else if (I(r, "Stmt") == 2) pos = I(r, "N");
                            }
                        // The mapping is used only if each statement has at least 3 mapped items.
                        // For example, inc 5 and pos 2 leave UseMap false.
                        p.C.UseMap = inc >= 3 && pos >= 3;
                        // Builds Map as account id to a list of (code, statement, section,
                        // with-children, negative sign). A null WithKids defaults to true and a
                        // null Sign to not negative.
                        using (var cmd = new SqlCommand(
                            "SELECT m.AID, ISNULL(i.Code,'') Code, i.Stmt, ISNULL(i.Section,0) Section, " +
                            "ISNULL(m.WithKids,1) WK, ISNULL(m.Sign,1) SG FROM dbo.tblFinMap m " +
                            "JOIN dbo.tblFinItem i ON i.ItemID = m.ItemID WHERE i.Stmt IN (1,2)", conn))
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                            {
                                var aid = I(r, "AID");
                                List<(string, int, int, bool, bool)> l;
                                if (!p.Map.TryGetValue(aid, out l))
                                { l = new List<(string, int, int, bool, bool)>(); p.Map[aid] = l; }
                                l.Add((S(r, "Code"), I(r, "Stmt"), I(r, "Section"),
                                    I(r, "WK") == 1, I(r, "SG") < 0));
                            }
                    }
                    // Tops collects root accounts (PAID = 0) with Lic >= 0, excluding type 32.
                    // Under a branch filter, accounts with BranchID 0 are kept too.
                    p.Tops = new HashSet<int>();
                    using (var cmd = new SqlCommand(
                        "SELECT AID FROM tblAccounts WHERE (Lic >= 0) AND (AType <> 32) AND (PAID = 0)"
                        + (branch > 0 ? " AND ((BranchID = 0) OR (BranchID = @b))" : ""), conn)
                        { CommandTimeout = 300 })
                    {
                        if (branch > 0) cmd.Parameters.Add(P("@b", branch));
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                                p.Tops.Add(I(r, "AID"));
                    }
                }
                // حدود المصدر تُحمَّل مرة واحدة — لا قراءة في الربط الداخلي.
                foreach (var a in p.C.Accs.Values)
                    if (a.Atype != 32)
                    {
                        ClassifyOne(p.C, a);
                        // The loop stops at the first account after which CtrHomes is set, so
                        // later accounts are not passed to ClassifyOne here; if it is never set,
                        // every non-32 account is classified.
                        if (p.C.CtrHomes != null) break;
                    }
                return p;
            }
        }
    }
}
