/*
 * Assigns accounts to statement item codes (profit-and-loss codes starting "PL_" and
 * financial-position codes starting "SFP_") from the names along each account's tree path, a few
 * explicit account ids and per-account flags, then totals period movements by those codes.
 * ClassifyBase yields the AutoCls stored in c.Cls. ValsAsync either takes totals from ItemsAsync
 * when saved maps are in use, or sums the movements in mv using c.Cls. Inventory values come from
 * the material tables and are cached in c.StockMemo under an exclusive cut-off date:
 * PrefetchStockAsync fills many dates in one query, and StockAtAsync reads the cache and fills any
 * gaps. DepAsync totals the depreciation movements of the period.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    public static partial class FinAnalysisData
    {
        /// <summary>
        /// Decides in a fixed order: profit-and-loss or balance sheet first, then the
        /// profit-and-loss items, assets, equity and finally liabilities. The first test that
        /// matches returns. Weak marks a result reached by fallback rather than by direct evidence,
        /// and Dep marks expense items whose root name mentions depreciation.
        /// </summary>
        private static AutoCls ClassifyBase(AnaCtx c, Acc a)
        {
            // The code takes index 0 of this path as the root and the last entry as the account
            // itself, so a lower index means nearer the root.
            List<Acc> path = Path(c, a.Aid);
            // Joining the normalised Arabic and English names lets one keyword test cover both
            // languages.
            List<string> names = path.Select(x => NormAr(x.ANa) + NormAr(x.ENa)).ToList();
            HashSet<int> aids = new HashSet<int>(path.Select(x => x.Aid));
            Acc leaf = path[path.Count - 1];
            string own = names[names.Count - 1];
            int st;
            // If the first-level ancestor has no section entry, TryGetValue leaves st at 0, so
            // only ids and names decide.
            c.SecOf.TryGetValue(a.Faid1, out st);
            // True when any name on the path, from root to account, contains any of the keywords.
            Func<string[], bool> has = w => names.Any(n => Any(n, w));
            // أول انتماء بترتيب المسار؛ يُستثنى ما يحمل كلمات الاستثناء
            Func<string[], string[], int> rank = (w, not) =>
            {
                // Returns the index of the first path name that contains a keyword and none of the
                // excluded words, or -1 if none does. Comparing two ranks therefore tells which
                // evidence sits nearer the root.
                for (int j = 0; j < names.Count; j++)
                    if (Any(names[j], w) && (not == null || !Any(names[j], not))) return j;
                return -1;
            };

            // Explicit ids on the path come first, then words in the account's own name, and
            // sections 1 to 3 only as a last resort. For example, ids 74 or 75 on the path mean
            // profit and loss even when the name says asset.
            bool pl;
            if (aids.Contains(74) || aids.Contains(75)) pl = true;
            else if (aids.Contains(5) || aids.Contains(73) || aids.Contains(108) || aids.Contains(88) || aids.Contains(76)) pl = false;
            else if (Any(own, "موجودات", "اصول", "الاصول", "asset") || Any(own, WLiab) || Any(own, WEq)) pl = false;
            else if (Any(own, WRev) || Any(own, WExp)) pl = true;
            else pl = (st >= 1 && st <= 3);
            // أرصدة مجمّعة فلا تمثّل طبيعة الحساب نفسه
            if (!pl && st >= 1 && st <= 3 && has(new[] { "اول المده", "بدايه المده", "اخر المده", "نهايه المده" })) pl = true;

            // Profit-and-loss branch. The revenue side is handled first and the expense side falls
            // through after it.
            if (pl)
            {
                string root = names[0];
                // Revenue applies when id 75 is on the path, or when id 74 is absent and the
                // account's own name has revenue words but no expense words.
                if (aids.Contains(75) || (!aids.Contains(74) && Any(own, WRev) && !Any(own, WExp)))
                {
                    // Purchase returns and discounts received are tested before the general return
                    // words. The general list would also match them, since it contains "مردود" and
                    // "return".
                    if (has(new[] { "مردودات المشتريات", "مردود مشتريات", "مرتجع مشتريات", "مرتجعات المشتريات", "مرتجعات مشتريات", "مردودات مشتريات", "خصم مكتسب", "الخصم المكتسب", "خصومات مكتسبه", "purchase return", "discount received" }))
                        return new AutoCls { Code = "PL_PRET" };
                    // A root name that starts with discount words counts as a sales return unless
                    // it says the discount was earned ("مكتسب").
                    if (has(new[] { "مردود", "مرتجع", "مسترجع", "ارتجاع", "خصم مسموح", "خصومات المبيعات", "خصم المبيعات", "return", "allowed discount" }) || (Any(names[0], "خصم", "خصومات") && !Any(names[0], "مكتسب")))
                        return new AutoCls { Code = "PL_SRET" };
                    if (has(new[] { "ايرادات اخري", "ايرادات متنوعه", "ايرادات سنوات", "other income", "فوائد دائنه", "ارباح بيع", "ايرادات استثمار" }))
                        return new AutoCls { Code = "PL_INV" };
                    // In sections 2 or 3, revenue with no more specific wording is counted as
                    // sales.
                    if (st == 2 || st == 3 || has(new[] { "مبيعات", "المبيعات", "sales", "ايرادات النشاط", "ايرادات التشغيل", "ايرادات الخدمات", "ايرادات العقود", "ايراد العقود" }))
                        return new AutoCls { Code = "PL_SALES" };
                    // Revenue that matched none of the lists becomes other income, marked weak.
                    return new AutoCls { Code = "PL_INV", Weak = true };
                }
                // Opening and closing stock are tested before purchases, so a path that mentions
                // both goes to stock.
                if (has(new[] { "اول المده", "بدايه المده", "opening stock", "opening inventory" })) return new AutoCls { Code = "PL_OPEN" };
                if (has(new[] { "اخر المده", "نهايه المده", "closing stock", "closing inventory" })) return new AutoCls { Code = "PL_CLOSE" };
                if (has(new[] { "مردودات المشتريات", "مردود مشتريات", "مرتجع مشتريات", "مرتجعات المشتريات", "خصم مكتسب", "purchase return" })) return new AutoCls { Code = "PL_PRET" };
                // Purchases are accepted when the root itself names purchases. A deeper match
                // counts only if the root is not an expense heading.
                if (rank(new[] { "مشتريات", "purchases" }, null) == 0 || (rank(new[] { "مشتريات", "purchases" }, null) > 0 && !Any(root, WExp)))
                    return new AutoCls { Code = "PL_PUR" };
                // Finance costs and tax are checked before the section tests, so they override
                // sections 1 to 3.
                if (has(new[] { "فوائد", "فائده", "عمولات بنكيه", "مصاريف بنكيه", "مصروفات بنكيه", "رسوم بنكيه", "عمولات وفوائد", "تكاليف التمويل", "interest", "bank charge", "finance cost" }))
                    return new AutoCls { Code = "PL_FIN" };
                if (has(new[] { "زكاه", "ضريبه الدخل", "ضريبه دخل", "income tax", "zakat" }))
                    return new AutoCls { Code = "PL_TAX" };
                // Only the root name is searched for depreciation words. The flag rides along on
                // the expense codes below and is summed later by DepAsync.
                bool dep = Any(root, "اهلاك", "استهلاك", "اطفاء", "depreciation", "amortization");
                int iInd = rank(new[] { "غير مباشر", "غير المباشر", "عموميه", "اداريه", "بيع وتوزيع", "تسويق", "administrative", "selling", "general", "indirect" }, null);
                // Names that also carry indirect words are excluded, because "مباشر" is contained
                // in "غير مباشر" and "direct" is contained in "indirect".
                int iDir = rank(new[] { "تكلفه المبيعات", "تكلفه البضاعه", "تكلفه الايراد", "تكاليف مباشره", "مصاريف مباشره", "مصروفات مباشره", "مد مباشره", "مباشره وانتاجيه", "انتاج", "cost of sales", "cost of goods", "cost of revenue", "direct" }, new[] { "غير مباشر", "غير المباشر", "indirect" });
                // Expenses in sections 2 or 3 become cost of sales, except freight and customs,
                // which become purchase expenses.
                if (st == 2 || st == 3)
                {
                    if (rank(new[] { "شحن", "نقل مشتريات", "جمارك", "تخليص", "freight", "customs" }, null) >= 0)
                        return new AutoCls { Code = "PL_PEXP" };
                    return new AutoCls { Code = "PL_COGSD", Dep = dep };
                }
                if (st == 1) return new AutoCls { Code = "PL_OPEX", Dep = dep };
                // غير المباشر بلا قرينة على المباشر ⇒ لا يُلحَق بالتكلفة ضمناً
                if (iDir >= 0) { if (iInd < 0 || iDir < iInd) return new AutoCls { Code = "PL_COGSD", Dep = dep, Weak = true }; }
                // Example: with the root matching a direct-cost word (iDir=0) and a child matching
                // "general" (iInd=1), the result is weak cost of sales. With the root matching
                // "general" (iInd=0) and a child matching "direct" (iDir=1), the code ends here,
                // unclassified.
                return new AutoCls { Code = "PL_UNCL", Dep = dep, Weak = true };
            }

            // Asset side: ids 5, 88 or 76 decide it. Asset words in the account's own name count
            // only when ids 73 and 108 are both absent and no liability words appear.
            bool sfp = aids.Contains(5) || aids.Contains(88) || aids.Contains(76);
            if (!sfp && !aids.Contains(73) && !aids.Contains(108))
                sfp = Any(own, "موجودات", "اصول", "الاصول", "asset") && !Any(own, WLiab);
            if (sfp)
            {
                // Single-party balances take priority, unless the root name carries customer
                // words. In that case deeper matches are ignored.
                if (rank(WIb, null) == 0 || (rank(WIb, null) > 0 && !Any(names[0], WCust)))
                    return new AutoCls { Code = "SFP_IB" };
                // شيكات برسم الدفع في الجهة المدينة: التزام
                if (has(WChqP)) return new AutoCls { Code = "SFP_OCL" };
                // Flag values stored per account (cash-flow type 4, customer type 1) decide before
                // any name matching.
                if (c.CashFlow.ContainsKey(a.Aid) && c.CashFlow[a.Aid] == 4) return new AutoCls { Code = "SFP_CASH" };
                if (c.CustType.ContainsKey(a.Aid) && c.CustType[a.Aid] == 1) return new AutoCls { Code = "SFP_AR" };
                // حسابات الطريق: شيكات تحت التحصيل — أصول متداولة
                if (has(WGit)) return new AutoCls { Code = "SFP_GIT" };
                // Cash words are ignored on names mentioning accumulated depreciation, and
                // inventory words are ignored on opening or closing stock names.
                int iC = rank(WCash, new[] { "مجمع", "اهلاك" }), iAr = rank(WAr, null), iInv = rank(WInv, new[] { "اول المده", "اخر المده" }), iPpe = rank(WPpe, null), iIg = rank(WIntg, null);
                // الأسبق في المسار يُقدَّم؛ وعند التساوي ترتيب القائمة
                string best = new[] { ("SFP_CASH", iC), ("SFP_AR", iAr), ("SFP_INV", iInv), ("SFP_PPE", iPpe), ("SFP_INTG", iIg) }
                    .Where(t => t.Item2 >= 0).OrderBy(t => t.Item2).Select(t => t.Item1).FirstOrDefault();
                // Example: if the cash words first match at index 1 and the receivable words at
                // index 2, the result is SFP_CASH.
                if (best != null) return new AutoCls { Code = best };
                int iNcur = rank(new[] { "غير متداول", "غير المتداول", "طويل", "استثمار", "non current", "non-current" }, null);
                int iCur = rank(WCur, new[] { "غير" });
                // Id 88 forces current assets and id 76 forces non-current. Otherwise non-current
                // applies only when a non-current word appears nearer the root than any current
                // word.
                if (!aids.Contains(88) && (aids.Contains(76) || iNcur >= 0 && (iCur < 0 || iNcur < iCur)))
                    return new AutoCls { Code = "SFP_NCAO", Weak = !aids.Contains(76) && iNcur < 0 };
                // Weak unless id 88 is present or a current word was found.
                return new AutoCls { Code = "SFP_OCA", Weak = !aids.Contains(88) && iCur < 0 };
            }

            // حقوق الملكية: بنوعٍ صريح، وإلا بأول اسم في المسار يدل على الحقوق دون الالتزامات
            bool eq = aids.Contains(108);
            // Names that match both equity and liability words, or neither, are skipped and the
            // scan goes on.
            if (!eq) for (int t = 0; t < names.Count; t++)
            {
                bool ieq = Any(names[t], WEq), ilb = Any(names[t], WLiab);
                if (ieq && !ilb) { eq = true; break; }
                if (ilb && !ieq) break; // التزام خارجي ⇒ حساب خصم
            }
            if (eq)
            {
                // The earliest match on the path wins. Ties keep the listed order (capital,
                // reserves, retained earnings, partners). With no match the result is SFP_EQO.
                int iQ = rank(new[] { "راس المال", "راس مال", "capital" }, null), iR = rank(new[] { "احتياطي", "reserve" }, null), iRe = rank(new[] { "ارباح", "خسائر", "مبقاه", "محتجزه", "مرحله", "retained" }, null), iP = rank(new[] { "جاري", "مسحوبات", "drawing" }, null);
                string ebest = new[] { ("SFP_CAP", iQ), ("SFP_RES", iR), ("SFP_RE", iRe), ("SFP_PART", iP) }
                    .Where(t => t.Item2 >= 0).OrderBy(t => t.Item2).Select(t => t.Item1).FirstOrDefault();
                return new AutoCls { Code = ebest ?? "SFP_EQO" };
            }
            // ذمم بطرف مفرد يسبق الأرصدة المختلطة: صافيه يفصل المستحَقّ الموجب من الالتزام
            if (rank(WIb, null) >= 0 && !Any(names[0], WCust)) return new AutoCls { Code = "SFP_IB" };
            // Customer type 2 decides payables before any name matching.
            if (c.CustType.ContainsKey(a.Aid) && c.CustType[a.Aid] == 2) return new AutoCls { Code = "SFP_AP" };
            // Provision matching skips depreciation names, so accumulated depreciation is not
            // taken as a provision.
            int iAp = rank(WAp, null), iTax = rank(WTax, null), iLoan = rank(WLoan, null), iProv = rank(WProv, new[] { "اهلاك" }), iAccr = rank(WAccr, null);
            // "LOAN" is a placeholder here. It is resolved to a long-term or current loan below.
            string lbest = new[] { ("SFP_AP", iAp), ("SFP_TAXP", iTax), ("LOAN", iLoan), ("SFP_PROV", iProv), ("SFP_ACCR", iAccr) }
                .Where(t => t.Item2 >= 0).OrderBy(t => t.Item2).Select(t => t.Item1).FirstOrDefault();
            // القروض الطويلة الأجل: صريحة، أو بالاسم قبل المتداولة
            int iLong = rank(WLong, null);
            int iCurL = rank(WCur, new[] { "غير" });
            // Id 106 forces long-term. Id 101 blocks name evidence. Otherwise long-term words must
            // appear nearer the root than any current word.
            bool loanL = aids.Contains(106) || (!aids.Contains(101) && iLong >= 0 && (iCurL < 0 || iLong < iCurL));
            if (lbest == "LOAN") return new AutoCls { Code = loanL ? "SFP_LOANL" : "SFP_LOANC" };
            if (lbest == "SFP_PROV") return new AutoCls { Code = "SFP_PROV" };
            if (lbest != null) return new AutoCls { Code = lbest };
            // With no specific liability, the long/current choice still applies. The result is
            // weak unless id 101 or 106 gave it.
            return new AutoCls { Code = loanL ? "SFP_NCLO" : "SFP_OCL", Weak = !aids.Contains(101) && !aids.Contains(106) };
        }

        // قراءة الحركة من قاعدة البيانات
        private static async Task<AnaVals> ValsAsync(SqlConnection conn, AnaCtx c, int stmt, Dictionary<int, (double, double)> mv, DateTime from, DateTime to, bool main)
        {
            // stmt 1 gives profit-and-loss values and stmt 2 gives financial-position values. In
            // mv, Item1 is treated as the debit side and Item2 as the credit side. When main is
            // set, diagnostic keys starting with "__" are added.
            AnaVals v = new AnaVals();

            // مسار الخرائط المحفوظة: بنود محسوبة من الرصيد
            if (c.UseMap)
            {
                // With saved maps, ItemsAsync supplies the item totals and this branch returns
                // early.
                ItemVals iv = await ItemsAsync(conn, stmt, c.Accs, c.Kids, mv, c.SecOf, c.Ar, main).ConfigureAwait(false);
                // When an inventory price column is set, the stock rows are replaced by a
                // valuation from the material tables.
                if (c.InvPrice > 0)
                {
                    Func<string, DateTime, bool, Task> fix = async (code, d, up) =>
                    {
                        FinItemRow r;
                        // Nothing changes when the code has no row, or when c.InvAcc is set and
                        // the row already has accounts mapped to it.
                        if (!iv.ByCode.TryGetValue(code, out r) || (c.InvAcc && r.Accounts > 0)) return;
                        // Opening stock on or before c.Epoch is zero. Closing values (up set) are
                        // still looked up.
                        if (d <= c.Epoch && !up) r.Net = 0;
                        else r.Net = await StockAtAsync(conn, c, d, up).ConfigureAwait(false);
                    };
                    // The income statement values opening stock before `from` and closing stock
                    // through `to`. The balance sheet values inventory through `to`.
                    if (stmt == 1) { await fix("PL_OPEN", from, false).ConfigureAwait(false); await fix("PL_CLOSE", to, true).ConfigureAwait(false); }
                    else await fix("SFP_INV", to, true).ConfigureAwait(false);
                }
                foreach (FinItemRow r in iv.All)
                {
                    // ارتجاع المبيعات طبيعته مدينة فيُسلَّم سالباً ليعاكس حسابه الدائن
                    v.Add(r.Code, string.Equals(r.Code, "PL_SRET", StringComparison.OrdinalIgnoreCase) ? (r.Debit - r.Credit) : r.Net);
                    // Section totals 1 to 5 are built from Net for the balance sheet only.
                    if (stmt == 2 && r.Section >= 1 && r.Section <= 5) v.Sec[r.Section] += r.Net;
                }
                if (main)
                {
                    // Unmapped balances, their count and the count of doubled rows are reported so
                    // callers can show what the maps did not cover.
                    v.Add("__UNMAPPED", iv.Unmapped.Sum(x => x.Debit - x.Credit));
                    v.Add("__UNMAPPEDN", iv.Unmapped.Count);
                    v.Add("__DOUBLED", iv.Doubled.Count);
                }
                return v;
            }

            // Count and absolute total of values that came from weak classifications.
            int weakN = 0; double weakV = 0;
            double ib = 0, invCtr = 0; // ذمم أطراف مفردة تُصنّف بالصافي في الميزانية؛ حسابات جرد عاكسة

            foreach (KeyValuePair<int, (double, double)> p in mv)
            {
                AutoCls cl;
                // Accounts with no classification, or a null code, add nothing.
                if (!c.Cls.TryGetValue(p.Key, out cl) || cl.Code == null) continue;
                bool isPl = cl.Code.StartsWith("PL_", StringComparison.Ordinal);
                // Statement 1 keeps only PL_ codes, and any other statement keeps only the rest.
                if (stmt == 1 != isPl) continue;
                string code = cl.Code;
                // Single-party balances are netted across all accounts and placed on one side
                // after the loop.
                if (code == "SFP_IB") { ib += p.Value.Item1 - p.Value.Item2; continue; }
                // Example: debit 100 and credit 250 on a credit-nature code gives 150. On other
                // codes it gives -150.
                double val = CreditNature.Contains(code) ? p.Value.Item2 - p.Value.Item1 : p.Value.Item1 - p.Value.Item2;
                // Amounts below half a cent are dropped, including from the weak totals.
                if (Math.Abs(val) < 0.005) continue;
                // الموجودات السالبة (النقد الدائن وحسابات النقل) التزامات (التطبيع)
                if (!isPl && val < 0 && !cl.Contra)
                {
                    // Example: cash at -300 becomes a current loan of 300. Negative payables or
                    // accruals move to other current assets, and other codes keep their sign.
                    if (code == "SFP_CASH") { code = "SFP_LOANC"; val = -val; }
                    else if (code == "SFP_AR" || code == "SFP_OCA" || code == "SFP_INV" || code == "SFP_GIT") { code = "SFP_OCL"; val = -val; }
                    else if (code == "SFP_AP" || code == "SFP_ACCR" || code == "SFP_OCL" || code == "SFP_TAXP") { code = "SFP_OCA"; val = -val; }
                }
                // Contra inventory is kept apart and added back at the end, after any periodic
                // overwrite of SFP_INV.
                if (cl.Contra && code == "SFP_INV") invCtr += val;
                else v.Add(code, val);
                if (cl.Weak) { weakN++; weakV += Math.Abs(val); }
            }

            // Periodic inventory: stock comes from valuation rather than from booked movements.
            if (stmt == 1 && c.Periodic)
            {
                // When the period starts at or before c.Epoch, opening stock is the net debit of
                // accounts whose current or earlier (Was) code is SFP_INV.
                if (from <= c.Epoch)
                {
                    double op = 0;
                    foreach (KeyValuePair<int, (double, double)> p in mv)
                    { AutoCls cl; if (c.Cls.TryGetValue(p.Key, out cl) && (cl.Was ?? cl.Code) == "SFP_INV") op += p.Value.Item1 - p.Value.Item2; }
                    v.Add("PL_OPEN", op);
                }
                else if (Math.Abs(v.Get("PL_OPEN")) < 0.005) v.V["PL_OPEN"] = await StockAtAsync(conn, c, from, false).ConfigureAwait(false);
                // Closing stock is valued only when no account already supplied a non-zero amount.
                if (Math.Abs(v.Get("PL_CLOSE")) < 0.005) v.V["PL_CLOSE"] = await StockAtAsync(conn, c, to, true).ConfigureAwait(false);
            }

            if (stmt == 2)
            {
                // The net of single-party balances goes to current assets if it is a debit and to
                // current liabilities if it is a credit.
                if (ib > 0.005) v.Add("SFP_OCA", ib);
                else if (ib < -0.005) v.Add("SFP_OCL", -ib);
                // This assignment replaces, rather than adds to, any account-based inventory
                // gathered above.
                if (c.Periodic) v.V["SFP_INV"] = await StockAtAsync(conn, c, to, true).ConfigureAwait(false);
                if (Math.Abs(invCtr) >= 0.005) v.Add("SFP_INV", invCtr);
                // سلع الطريق أصل مخزني كالمخزون
                v.Add("SFP_INV", v.Get("SFP_GIT"));
                // Section sums run after every adjustment, so they include the normalised, netted
                // and stock values.
                foreach (string x in SecCA) v.Sec[1] += v.Get(x);
                foreach (string x in SecNCA) v.Sec[2] += v.Get(x);
                foreach (string x in SecCL) v.Sec[3] += v.Get(x);
                foreach (string x in SecNCL) v.Sec[4] += v.Get(x);
                foreach (string x in SecEQ) v.Sec[5] += v.Get(x);
            }

            if (main)
            {
                // Reported only for the main call.
                v.Add("__WEAKN", weakN);
                v.Add("__WEAKV", weakV);
            }
            return v;
        }

        // قراءة دفعة واحدة: رصيد المخزون لحدود زمنية عدة في استعلام واحد
        private static async Task PrefetchStockAsync(SqlConnection conn, AnaCtx c, IEnumerable<DateTime> cutsExclusive)
        {
            // Only price columns 1 to 9 are valid, which keeps the column name built below to one
            // digit.
            if (c.InvPrice < 1 || c.InvPrice > 9) return;
            // Dates are cut to midnight and only uncached dates after c.Epoch are kept, sorted and
            // de-duplicated. Only the earliest 40 are fetched, and later ones are left for
            // StockAtAsync.
            List<DateTime> cuts = cutsExclusive.Select(d => d.Date).Where(d => d > c.Epoch && !c.StockMemo.ContainsKey(d)).Distinct().OrderBy(d => d).Take(40).ToList();
            if (cuts.Count == 0) return;
            // Without the three material tables, every cut is cached as zero so later lookups do
            // not query again.
            if (!await HasTableAsync(conn, "tblMats").ConfigureAwait(false) || !await HasTableAsync(conn, "tblMatPrices").ConfigureAwait(false) || !await HasTableAsync(conn, "tblMatMoves").ConfigureAwait(false))
            {
                foreach (DateTime d in cuts) c.StockMemo[d] = 0;
                return;
            }
            // Movement-value mode: one scalar gives the opening balance fbal, then one row holds
            // the value up to each cut.
            if (c.InvMoves)
            {
                Tuple<string, string> mv = await MovesValueSqlAsync(conn, c.InvPrice, c.Branch, c.InvPrzTax).ConfigureAwait(false);
                double fbal = 0;
                using (SqlCommand cmd = new SqlCommand(mv.Item1, conn) { CommandTimeout = 300 })
                {
                    if (c.Branch > 0) cmd.Parameters.Add("@b", SqlDbType.Int).Value = c.Branch;
                    object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    if (o != null && o != DBNull.Value) fbal = Convert.ToDouble(o, CultureInfo.InvariantCulture);
                }
                // صف واحد بعمود لكل حد: رصيد البداية + صافي الحركة قبل الحد
                StringBuilder sb5 = new StringBuilder("SELECT ");
                // Example: two cuts produce columns V0 and V1, each summing only the movements
                // dated before @d0 or @d1.
                for (int k = 0; k < cuts.Count; k++) sb5.Append((k > 0 ? ", " : "") + "SUM(CASE WHEN x.VDate < @d" + k + " THEN x.V ELSE 0 END) AS V" + k);
                // @dmax, the latest cut, bounds the scan because no column needs later rows.
                sb5.Append(" FROM (" + mv.Item2 + " AND mv.VDate < @dmax) x");
                using (SqlCommand cmd = new SqlCommand(sb5.ToString(), conn) { CommandTimeout = 300 })
                {
                    for (int k = 0; k < cuts.Count; k++) cmd.Parameters.Add("@d" + k, SqlDbType.DateTime).Value = cuts[k];
                    cmd.Parameters.Add("@dmax", SqlDbType.DateTime).Value = cuts[cuts.Count - 1];
                    if (c.Branch > 0) cmd.Parameters.Add("@b", SqlDbType.Int).Value = c.Branch;
                    using (SqlDataReader r5 = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // If no row comes back, nothing is cached and StockAtAsync falls back to
                        // StockValueAsync.
                        if (await r5.ReadAsync().ConfigureAwait(false))
                            for (int k = 0; k < cuts.Count; k++)
                                c.StockMemo[cuts[k]] = fbal + (r5.IsDBNull(k) ? 0 : Convert.ToDouble(r5.GetValue(k), CultureInfo.InvariantCulture));
                    }
                }
                return;
            }
            // Quantity mode: value = (opening quantity + net movement before the cut) × price,
            // summed over materials.
            bool hasIs = await HasColStkAsync(conn, "tblMats", "IsMat").ConfigureAwait(false);
            StringBuilder sb = new StringBuilder("SELECT ");
            StringBuilder agg = new StringBuilder("SELECT MID");
            for (int k = 0; k < cuts.Count; k++)
            {
                // Movements of the first IType list add Quant + Ch and those of the second
                // subtract it. Any other type contributes nothing.
                agg.Append(", SUM(CASE WHEN VDate < @d" + k + " AND IType IN (20,23,32,38,40,42,120) THEN (Quant + Ch) WHEN VDate < @d" + k + " AND IType IN (21,22,33,39,41,43,122) THEN -(Quant + Ch) ELSE 0 END) AS N" + k);
                sb.Append((k > 0 ? ", " : "") + "SUM((ISNULL(m.FBalance,0) + ISNULL(mv.N" + k + ",0)) * ISNULL(pr.Prc,0)) AS V" + k);
            }
            agg.Append(" FROM tblMatMoves WHERE DRNoteID = 0 AND IIgnore = 0 AND MKind <> 11 AND VDate < @dmax" + (c.Branch > 0 ? " AND BranchID = @b" : "") + " GROUP BY MID");
            string pc = "Price" + c.InvPrice.ToString(CultureInfo.InvariantCulture);
            // Each material's price is the largest value of the chosen column among its price rows
            // for this branch, or for branch 0 when no branch is set. The IsMat filter is applied
            // only when that column exists.
            sb.Append(" FROM tblMats m LEFT JOIN (" + agg + ") mv ON mv.MID = m.MID LEFT JOIN (SELECT MID, MAX(" + pc + ") AS Prc FROM tblMatPrices WHERE BranchID = " + (c.Branch > 0 ? "@b" : "0") + " GROUP BY MID) pr ON pr.MID = m.MID WHERE 1=1" + (hasIs ? " AND m.IsMat IN (1,15)" : ""));
            using (SqlCommand cmd = new SqlCommand(sb.ToString(), conn) { CommandTimeout = 300 })
            {
                for (int k = 0; k < cuts.Count; k++) cmd.Parameters.Add("@d" + k, SqlDbType.DateTime).Value = cuts[k];
                cmd.Parameters.Add("@dmax", SqlDbType.DateTime).Value = cuts[cuts.Count - 1];
                if (c.Branch > 0) cmd.Parameters.Add("@b", SqlDbType.Int).Value = c.Branch;
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await r.ReadAsync().ConfigureAwait(false))
                        for (int k = 0; k < cuts.Count; k++)
                            c.StockMemo[cuts[k]] = r.IsDBNull(k) ? 0 : Convert.ToDouble(r.GetValue(k), CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// The cache key is an exclusive cut-off. Up-to day D is stored under D+1, and "before D"
        /// is stored under D, so closing stock at D and opening stock at D+1 share one entry and
        /// match the keys PrefetchStockAsync writes.
        /// </summary>
        private static async Task<double> StockAtAsync(SqlConnection conn, AnaCtx c, DateTime d, bool upTo)
        {
            DateTime key = upTo ? d.Date.AddDays(1) : d.Date;
            double x;
            if (c.StockMemo.TryGetValue(key, out x)) return x;
            // On a cache miss the value is computed and stored, so repeat calls for the same
            // cut-off run no query.
            x = await StockValueAsync(conn, d, upTo, c.InvPrice, c.Branch, c.InvMoves, c.InvPrzTax).ConfigureAwait(false);
            c.StockMemo[key] = x;
            return x;
        }

        // إهلاكات الفترة: مصروف الإهلاك (المدينة) مقابل مجمّعه (الدائنة) — تدفق غير نقدي
        private static async Task<double> DepAsync(SqlConnection conn, AnaCtx c, Dictionary<int, (double, double)> mv)
        {
            // With saved maps, the CF_DEP item of statement 4 is used, taken as an absolute value.
            if (c.UseMap)
            {
                ItemVals iv = await ItemsAsync(conn, 4, c.Accs, c.Kids, mv, c.SecOf, c.Ar, false).ConfigureAwait(false);
                FinItemRow r;
                return iv.ByCode.TryGetValue("CF_DEP", out r) ? Math.Abs(r.Net) : 0;
            }
            // Net debit of the accounts flagged Dep. A net credit total returns 0.
            double s = 0;
            foreach (KeyValuePair<int, (double, double)> p in mv)
            { AutoCls cl; if (c.Cls.TryGetValue(p.Key, out cl) && cl.Dep) s += p.Value.Item1 - p.Value.Item2; }
            return Math.Max(0, s);
        }
    }
}
