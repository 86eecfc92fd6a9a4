/*
 * Audits a chart of accounts as the reports actually roll it up. It loads the tree, links parents
 * to children, then walks each root depth-first to classify accounts, pass misplacement and
 * wrong-final-account covers down to descendants, and sum balances, movement counts, descendant
 * counts and last-movement dates from the bottom up. The later queries and findings read Visited,
 * PlaceCover, SubPlace and the S-prefixed totals that the walk sets, so the walk must run first.
 * After it, the code builds lookups for a suggested home parent per class and a dominant final
 * account per family. It then emits findings through Emit into one TreeOut in this order: ghosts,
 * tree inconsistencies, final accounts, posting, placement, numbering, cash flow and links.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    public static partial class AiSkillData
    {
        #region TREESKILL

        /// <summary>تدقيق شجرة الحسابات (مهارة treeskill). يقوّم الشجرة كما تُجمَّع فعلاً في
        /// ميزان المراجعة والقوائم: جمع كل حساب في من يعلوه حتى الجذر الأول. ثم يبحث
        /// عن الأخطاء فيها: الحسابات التي يخالف نوعها موضعها، والحسابات الختامية،
        /// والآباء المفقودة، والترقيم والمستويات، وتصنيف التدفقات النقدية.</summary>
        private static async Task<TreeOut> TreeSkillAsync(Ctx c, string connStr, Func<string, double> p, AiSkRun run)
        {
            // Times the whole audit. The elapsed milliseconds go into run.Millis just before the
            // result is returned.
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            TreeOut o = new TreeOut();
            // A negative threshold is clamped to zero. Every balance filter below checks min > 0,
            // so a value of zero turns all of them off.
            double min = Math.Max(0, p("min"));
            // p returns doubles, so each flag is on at 0.5 or above. For example, 1 gives true and
            // 0 gives false.
            bool idle = p("idle") >= 0.5;
            bool names = p("names") >= 0.5;
            bool nums = p("nums") >= 0.5;
            bool links = p("links") >= 0.5;
            TreeSrc src = await Load(connStr, c, links).ConfigureAwait(false);
            Dictionary<int, TNode> nodes = src.Nodes;
            Dictionary<int, TFinal> finals = src.Finals;
            Dictionary<int, int> card = src.Card;
            HashSet<int> recv = src.Recv;
            Dictionary<int, List<string>> boxBooks = src.BoxBooks;
            Dictionary<int, List<string>> taxBooks = src.TaxBooks;
            List<TNode> ghosts = src.Ghosts;
            bool hasCf = src.HasCf;
            // The walk starts only from the nodes TLink returns. Any account that cannot be
            // reached from them stays unvisited and is later picked up in rest.
            List<TNode> roots = TLink(nodes);

            // دفاتر المبيعات والمشتريات التي يقع الحساب فيها في دوره، مما له سندات
            var saleBooks = new Dictionary<int, List<string>>();
            // Maps an account id to the books in which it holds the sale or purchase role. These
            // maps are passed to TClassify together with the box and tax book maps.
            var purBooks = new Dictionary<int, List<string>>();
            foreach (TRole q in src.Roles)
            {
                // Roles with no documents, or flagged Same, are ignored. Only the AIDsale role
                // with Tp 22 or 23 and the AIDpurchase role with Tp 20 or 21 are recorded.
                if (q.Docs <= 0 || q.Same) continue;
                if (q.Role == "AIDsale" && (q.Tp == 22 || q.Tp == 23)) AddRole(saleBooks, q.Aid, q.Book);
                else if (q.Role == "AIDpurchase" && (q.Tp == 20 || q.Tp == 21)) AddRole(purBooks, q.Aid, q.Book);
            }

            // The walk fills these lists, and each one drives one kind of finding after it: place,
            // finalHits, noFinal, mainPost, leafKids and aggrLeaf.
            List<TNode> place = new List<TNode>();
            List<TNode> finalHits = new List<TNode>();
            List<TNode> noFinal = new List<TNode>();
            List<TNode> mainPost = new List<TNode>();
            List<TNode> leafKids = new List<TNode>();
            List<TNode> aggrLeaf = new List<TNode>();

            // Turns a final-account id into a statement code. It gives 0 when the id is not
            // positive or not in finals, 1 when the final's Type is 0, and 2 otherwise. For
            // example, an existing final with Type 3 gives 2.
            Func<int, int> fstmt = f => f <= 0 ? 0 : (finals.TryGetValue(f, out TFinal fa)
                ? (fa.Type == 0 ? 1 : 2) : 0);
            // المرحلة الأولى: من يعلوه حتى الجذر الأول، والمجاميع التراكمية
            Action<TNode, TNode, char, int, bool, TNode, TNode> walk = null;
            // famUp is the parent's Fam, rootStmt is the root's statement used when the position
            // gives none, and aggr marks an aggregate root's subtree. The covers are lambda
            // parameters, so a cover set on one node reaches only its descendants and never its
            // siblings.
            walk = (a, par, famUp, rootStmt, aggr, placeCover, finalCover) =>
            {
                // Visited is the reachability mark. After the walk it splits the checkable
                // accounts into live and rest.
                a.Visited = true;
                TSide(a, par, famUp, aggr);
                // The statement comes from the position family. Only when that gives 0 does the
                // root's final statement apply.
                a.Stmt = StmtOfFam(a.Pos);
                if (a.Stmt == 0) a.Stmt = rootStmt;
                // The classification and the per-account checks run only for checkable nodes.
                // Non-checkable nodes are still recursed into and summed.
                if (a.Checkable)
                {
                    // If a lookup misses, bas stays 0 and the book lists stay null. TClassify
                    // receives those defaults.
                    card.TryGetValue(a.Aid, out int bas);
                    boxBooks.TryGetValue(a.Aid, out List<string> bb);
                    taxBooks.TryGetValue(a.Aid, out List<string> tb);
                    saleBooks.TryGetValue(a.Aid, out List<string> sb);
                    purBooks.TryGetValue(a.Aid, out List<string> puB);
                    TClassify(c, a, bas, recv.Contains(a.Aid), bb, tb, sb, puB, names);
                    // الأعلى في موضع خاطئ يغطي من تحته
                    if (placeCover == null && a.Pos != 0 && a.Cls != null)
                    {
                        // PlaceSev returns null when the class fits the position. Otherwise this
                        // node becomes the cover, so its descendants are not reported again as
                        // misplaced.
                        string why = PlaceSev(a.Cls, a.Pos, a.N);
                        if (why != null)
                        {
                            a.PlaceSev = why;
                            placeCover = a;
                            place.Add(a);
                        }
                    }
                    // Every checkable node records its nearest misplaced ancestor-or-self, or
                    // null. homes and famFinal exclude covered accounts, and the final-account
                    // check is skipped under a cover.
                    a.PlaceCover = placeCover;
                    // الحسابات الختامية: أول حساب يخالف حسابه الختامي قائمة موضعه يغطي من
                    // تحته بالمخالفة نفسها
                    int ff = fstmt(a.Faid1);
                    // A statement code of 0 means there is no final account or it is unknown. Only
                    // leaves are reported for this, through noFinal.
                    if (ff == 0)
                    {
                        if (a.Leaf) noFinal.Add(a);
                    }
                    else if (a.Stmt != 0 && !a.StockLine && placeCover == null && ff != a.Stmt)
                    {
                        // A new finding starts only when no cover exists or the cover is wrong in
                        // a different direction. A descendant wrong the same way is folded into
                        // the ancestor's finding.
                        if (finalCover == null || finalCover.FinalWrong != ff)
                        {
                            a.FinalWrong = ff;
                            a.FLeaves = new List<TNode>();
                            finalCover = a;
                            finalHits.Add(a);
                        }
                        // Leaves are added to the current cover, which may be the node itself.
                        // This is why subC later excludes the node when counting the accounts
                        // under it.
                        if (a.Leaf) finalCover.FLeaves.Add(a);
                    }
                    // Main accounts are meant for totals, so a main account with its own movements
                    // is flagged for direct posting.
                    if (a.Main && a.Mov > 0) mainPost.Add(a);
                    // A leaf that has checkable children is both a posting account and a parent,
                    // and is reported as leafKids.
                    if (a.Leaf && a.Kids.Any(k => k.Checkable)) leafKids.Add(a);
                    // Leaves under an aggregate root are recorded when they have movement, or when
                    // idle accounts are included.
                    if (aggr && a.Leaf && (a.Mov > 0 || idle)) aggrLeaf.Add(a);
                }
                // Children are walked before the sums below, so each child's SBal, SMov and SCount
                // are already complete.
                foreach (TNode k in a.Kids) walk(k, a, a.Fam, rootStmt, aggr, placeCover, finalCover);
                // Example: own Bal 10 with two kids of SBal 5 and 7 and SCount 0 and 2 gives SBal
                // 22 and SCount (1+0)+(1+2)=4.
                a.SBal = a.Bal;
                a.SMov = a.Mov;
                a.SCount = 0;
                a.SLast = a.Last;
                a.SubPlace = a.PlaceSev != null;
                foreach (TNode k in a.Kids)
                {
                    a.SBal += k.SBal;
                    a.SMov += k.SMov;
                    a.SCount += 1 + k.SCount;
                    // SubPlace is true if this node or any descendant was reported as misplaced.
                    // It blocks the numbering-based move suggestion.
                    a.SubPlace = a.SubPlace || k.SubPlace;
                    // SLast keeps the latest non-null last-movement date found in the subtree.
                    if (k.SLast.HasValue && (!a.SLast.HasValue || k.SLast.Value > a.SLast.Value)) a.SLast = k.SLast;
                }
            };
            // Each root is walked with its own final statement and aggregate flag, and with no
            // covers yet.
            foreach (TNode r in roots) walk(r, null, '\0', fstmt(r.Faid1), TAggrRoot(r), null, null);
            // Checkable accounts the walk never reached. They are treated as loops in the
            // inconsistency findings and sorted ordinally by number.
            List<TNode> rest = nodes.Values.Where(a => !a.Visited && a.Checkable)
                .OrderBy(a => a.No, StringComparer.Ordinal).ToList();
            List<TNode> live = nodes.Values.Where(a => a.Visited && a.Checkable).ToList();
            // Only reachable checkable accounts are counted. Unreachable ones are reported
            // separately.
            o.Accounts = live.Count;
            o.Nodes = nodes;
            o.Finals = finals;
            foreach (TNode a in live)
                if (a.Leaf && a.Mov > 0) o.Moving[a.Aid] = a.Bal;
            // مكان كل نوع: الأب الذي يجمع أكثر حساباته، وإلا أكبر حساب رئيسي في عائلته
            // يحمل اسمه، وإلا أكبر جذر لعائلته
            var homes = new Dictionary<string, TNode>(StringComparer.Ordinal);
            // Only correctly placed accounts whose position is allowed for their class are used.
            // For each class, the parent holding the most of them wins, and ties go to the larger
            // subtree.
            foreach (var g in live.Where(a => a.Cls != null && a.PlaceCover == null && a.Parent != null
                && a.Pos != 0 && TreeCls[a.Cls].Allowed.IndexOf(a.Pos) >= 0).GroupBy(a => a.Cls))
            {
                TNode q = g.GroupBy(a => a.Parent).OrderByDescending(x => x.Count())
                    .ThenByDescending(x => x.Key.SCount).First().Key;
                homes[g.Key] = q;
            }
            // When there is no home, the code falls back to the largest main account in the
            // class's first allowed family whose name contains the class hint. Failing that, it
            // uses the largest root of that family. The result is cached in homes even when it is
            // null.
            Func<string, TNode> ancOf = cls =>
            {
                if (homes.TryGetValue(cls, out TNode q)) return q;
                TCls d = TreeCls[cls];
                TNode cid = live.Where(a => a.Main && a.Fam == d.Allowed[0] && a.PlaceCover == null
                    && Has(a.N, d.Hint)).OrderByDescending(a => a.SCount).FirstOrDefault();
                if (cid == null) cid = roots.Where(a => a.Own == d.Allowed[0]).OrderByDescending(a => a.SCount).FirstOrDefault();
                homes[cls] = cid;
                return cid;
            };
            // الحساب الختامي الغالب لكل عائلة بين حساباتها المربوطة صحيحاً، وإلا الغالب
            // بين حسابات قائمتها
            Dictionary<char, int> famFinal = live.Where(a => a.Leaf && a.Pos != 0 && a.PlaceCover == null
                && fstmt(a.Faid1) == StmtOfFam(a.Pos))
                .GroupBy(a => a.Pos).ToDictionary(g => g.Key,
                g => g.GroupBy(a => a.Faid1).OrderByDescending(x => x.Count()).First().Key);
            // Prefers the dominant final of the family. Without it, it returns the most common
            // final among leaves already mapped to the statement, or 0 when there are none.
            Func<char, int, int> famFinalOf = (fam, stmt) =>
            {
                if (fam != 0 && famFinal.TryGetValue(fam, out int q)) return q;
                var g = live.Where(a => a.Leaf && fstmt(a.Faid1) == stmt)
                    .GroupBy(a => a.Faid1).OrderByDescending(x => x.Count()).FirstOrDefault();
                return g == null ? 0 : g.Key;
            };
            // Builds a display name with the number prefix and a language fallback. A statement
            // suffix is added unless the normalized names contain a balance-sheet or profit
            // keyword.
            Func<int, string> finName = fi =>
            {
                if (fi <= 0) return c.L("لا يوجد", "None");
                if (!finals.TryGetValue(fi, out TFinal ff))
                    return c.L("غير موجود (#" + fi + ")", "Missing (#" + fi + ")");
                string nm = c.Ar
                    ? (ff.Ar != "" ? ff.Ar : ff.En)
                    : (ff.En != "" ? ff.En : ff.Ar);
                bool income = Has(FinAnalysisData.NormAr(ff.Ar) + FinAnalysisData.NormAr(ff.En),
                    "ميزاني", "ارباح", "balance", "profit");
                return (ff.No != "" ? ff.No + " " : "") + nm
                    + (income ? "" : " (" + c.L(StmtAr(ff.Type == 0 ? 1 : 2), StmtEn(ff.Type == 0 ? 1 : 2)) + ")");
            };
            // numsFix pairs an account with the main account its number points to, when that
            // suggests a move. numsOdd keeps the remaining misnumbered accounts.
            var numsFix = new List<KeyValuePair<TNode, TNode>>();
            var numsOdd = new List<KeyValuePair<TNode, TNode>>();
            var levelOdd = new List<TNode>();
            double compliance = 0;
            if (nums)
            {
                // ترقيم الشركة: رقم الحساب يبدأ برقم أبيه. ما خالفه ورقمه يتبع حساباً رئيسياً
                // في عائلة أخرى فموضعه خاطئ، وما سواه ترقيم شاذ فقط.
                var pnum = live.Where(a => a.Parent != null && a.Parent.Checkable
                    && a.No != "" && a.Parent.No != "").ToList();
                // An account conforms only if its number is strictly longer and starts with its
                // parent's. For example, parent "12" and child "1203" conform, but a child "12"
                // does not.
                int conformN = pnum.Count(a => a.No.Length > a.Parent.No.Length
                    && a.No.StartsWith(a.Parent.No, StringComparison.Ordinal));
                compliance = pnum.Count > 0 ? conformN * 100.0 / pnum.Count : 0;
                // The convention is enforced only with at least 20 parent-child pairs and 85%
                // compliance. For example, 17 of 20 gives 85% and passes, while 16 of 20 gives 80%
                // and does not.
                if (pnum.Count >= 20 && compliance >= 85)
                {
                    // When several main accounts share a number, the first one seen is kept.
                    var byNo = new Dictionary<string, TNode>(StringComparer.Ordinal);
                    foreach (TNode a in live.Where(x => x.Main && x.No != ""))
                        if (!byNo.ContainsKey(a.No)) byNo[a.No] = a;
                    foreach (TNode a in pnum.Where(x => !(x.No.Length > x.Parent.No.Length
                        && x.No.StartsWith(x.Parent.No, StringComparison.Ordinal))))
                    {
                        TNode spec = null;
                        // Tries the longest prefixes first. For "21034" it tries "2103", "210",
                        // "21" and "2", and stops at the first main account that is neither the
                        // account itself nor inside its own subtree.
                        for (int pl = a.No.Length - 1; pl >= 1 && spec == null; pl--)
                            if (byNo.TryGetValue(a.No.Substring(0, pl), out TNode q)
                                && !ReferenceEquals(q, a) && !IsUnder(q, a)) spec = q;
                        // A move is suggested only if the matched account is not the current
                        // parent and lies in another family. The account must also be uncovered,
                        // have no misplaced descendants, and have movement unless idle is set.
                        // Everything else, including a null match, is recorded as odd numbering.
                        if (spec != null && !ReferenceEquals(spec, a.Parent)
                            && spec.Fam != 0 && a.Pos != 0 && spec.Fam != a.Pos
                            && a.PlaceCover == null && !a.SubPlace && (a.SMov > 0 || idle))
                            numsFix.Add(new KeyValuePair<TNode, TNode>(a, spec));
                        else numsOdd.Add(new KeyValuePair<TNode, TNode>(a, spec));
                    }
                }
                // الحساب الفرعي مستواه مستوى أبيه مضافاً إليه واحد.
                List<TNode> lvl = live.Where(a => a.Parent != null && a.Parent.Checkable).ToList();
                // Levels use the same gate of at least 20 pairs and 85% compliance before
                // reporting the accounts whose level is not their parent's plus one.
                int conform = lvl.Count(a => a.Alvl == a.Parent.Alvl + 1);
                double levelOk = lvl.Count > 0 ? conform * 100.0 / lvl.Count : 0;
                if (lvl.Count >= 20 && levelOk >= 85)
                    levelOdd = lvl.Where(a => a.Alvl != a.Parent.Alvl + 1).OrderBy(a => a.No, StringComparer.Ordinal).ToList();
            }
            // أسماء التقارير المتأثرة، وتاريخ نهاية الفترة
            string repVat = c.L("ميزان المراجعة، والميزانية وقائمة الدخل بالشجرة، والقوائم المالية IFRS، والتحليل المالي AI (تصنيف البنود ونسبها)", "Trial balance, the tree-based balance sheet and income statement, IFRS statements, and the AI financial analysis (line classification and ratios)");
            string repRaw = c.L("الحسابات الختامية (التشغيل والمتاجرة والأرباح والخسائر والميزانية)، وقائمة الدخل، والتحليل المالي AI", "Closing accounts (operating, trading, profit and loss, balance sheet), the income statement, and the AI financial analysis");
            string repPost = c.L("ميزان المراجعة، والميزانية وقائمة الدخل بالشجرة، والحسابات الختامية، والقوائم المالية IFRS، والتحليل المالي AI (تصنيف البنود ونسبها)", "Trial balance, the tree-based balance sheet and income statement, closing accounts, IFRS statements, and the AI financial analysis (line classification and ratios)");
            string repAll = c.L("كل التقارير المحاسبية: ميزان المراجعة والحسابات الختامية والقوائم والتحليل المالي AI", "Every accounting report: trial balance, closing accounts, statements and the AI financial analysis");
            // The period-end date as text, used in the balance fact labels.
            string ar = Ltr(Iso(c.To));
            // حسابات عليها حركة وليست في الشجرة، فلا تصل إلى ميزان المراجعة ولا أي قائمة
            foreach (TNode a in ghosts.OrderByDescending(x => Math.Abs(x.Bal)))
            {
                // Ghosts are ledger ids with movement that are missing from the tree. They are
                // always "bad", with impact equal to the absolute balance, and the largest come
                // first.
                Raw rg = new Raw
                {
                    Sev = "bad",
                    Key = "X" + a.Aid,
                    Entity = "A" + a.Aid,
                    Group = "K:miss",
                    Impact = Math.Abs(a.Bal),
                    Code = "",
                    Subject = c.L("حساب غير موجود #", "Missing account #") + a.Aid,
                    Text = c.L("في الأستاذ " + MovesAr(a.Mov) + " على حساب رقمه الداخلي " + a.Aid + " وليس في شجرة الحسابات: رصيده (" + BalText(c, a.Bal) + ") لا يُجمَّع في أي مجموع، فلا يتوازن ميزان المراجعة ولا القوائم.", "The ledger has " + N0(a.Mov) + " movements on internal account id " + a.Aid + ", which is not in the chart of accounts: its balance (" + BalText(c, a.Bal) + ") is not added to any total, so the trial balance and statements do not balance.")
                };
                rg.Facts.Add(F(c.L("الرقم الداخلي (AID)", "Internal id (AID)"), a.Aid.ToString(CultureInfo.InvariantCulture)));
                rg.Facts.Add(F(c.L("عدد الحركات", "Movements"), N0(a.Mov)));
                rg.Facts.Add(F(c.L("الرصيد في ", "Balance at ") + ar, BalText(c, a.Bal)));
                if (a.Last.HasValue) rg.Facts.Add(F(c.L("آخر حركة", "Last movement"), Iso(a.Last.Value)));
                rg.Facts.Add(F(c.L("التقارير المتأثرة", "Affected reports"), repAll));
                Emit(o, rg, "data", new List<int>(), 1);
            }
            // Orphans and accounts with a final-tree parent are merged with the unreachable ones.
            // Distinct removes an account that appears in both sources.
            IEnumerable<TNode> inconsistent = nodes.Values.Where(a => a.Checkable && (a.Orphan || a.FParent))
                .Concat(rest).Distinct().OrderBy(a => a.No, StringComparer.Ordinal);
            foreach (TNode a in inconsistent)
            {
                // Any unvisited account here is described as a parent loop.
                bool cyc = !a.Visited;
                string gp = cyc ? "cycle" : (a.Orphan ? "orphan" : "fparent");
                nodes.TryGetValue(a.Paid, out TNode pr);
                // Rollups exist only for visited accounts. An unvisited account therefore counts
                // only its own movement and balance, and lists itself only if it moved.
                List<TNode> af = a.Visited ? MovingLeaves(a) : new List<TNode> { a }.Where(x => x.Mov > 0).ToList();
                int afMov = a.Visited ? a.SMov : a.Mov;
                double afBal = a.Visited ? a.SBal : a.Bal;
                // The severity is "bad" when the affected movement is positive and "warn"
                // otherwise. The impact is the absolute affected balance.
                Raw r = AccRaw(c, a, gp, afMov > 0 ? "bad" : "warn", Math.Abs(afBal),
                    cyc ? c.L("الحساب أبٌ لنفسه عبر سلسلة آبائه (حلقة): لا يصل إلى أي جذر، فلا يُجمَّع في ميزان المراجعة ولا القوائم.", "The account is its own ancestor through its parent chain (a loop): it never reaches a root, so the trial balance and statements do not include it.")
                    : (a.Orphan ? c.L("أبوه (الرقم الداخلي " + a.Paid + ") غير موجود: الحساب" + (a.SCount > 0 ? " وما تحته" : "") + " خارج الشجرة، فلا يُجمَّع" + (Math.Abs(afBal) > 0.004 ? " رصيده (" + BalText(c, afBal) + ")" : "") + " في أي مجموع في ميزان المراجعة والقوائم.", "Its parent (internal id " + a.Paid + ") does not exist: the account" + (a.SCount > 0 ? " and everything under it" : "") + " is outside the tree, so " + (Math.Abs(afBal) > 0.004 ? "its balance (" + BalText(c, afBal) + ")" : "it") + " is not added to any total in the trial balance and statements.") : c.L("أبوه «" + TLabel(c, pr) + "» من شجرة الحسابات الختامية لا من شجرة الحسابات: لا يُجمَّع مع أي جذر في ميزان المراجعة والقوائم.", "Its parent «" + TLabel(c, pr) + "» belongs to the closing-accounts tree, not the chart of accounts: it is not rolled up into any root in the trial balance and statements.")));
                if (!cyc)
                    r.Facts.Add(F(c.L("الأب المسجّل (PAID)", "Recorded parent (PAID)"), a.Paid.ToString(CultureInfo.InvariantCulture) + (pr != null ? " " + TLabel(c, pr) : "")));
                else r.Facts.Add(F(c.L("سلسلة الآباء", "Parent chain"), ChainText(c, a, nodes)));
                // The suggested parent comes from ancOf for the account's class, and may be null.
                // FixParent receives it either way.
                TNode id = a.Cls != null ? ancOf(a.Cls) : null;
                if (id != null) r.Facts.Add(F(c.L("المكان المقترح", "Suggested place"), TPath(c, id, true)));
                r.Fix = new AiSkFix { Kind = "move", Aid = a.Aid, ToParent = FixParent(a, id) };
                AddMoveFacts(c, r, a, a.Visited, ar);
                r.Facts.Add(F(c.L("التقارير المتأثرة", "Affected reports"), repAll));
                // A visited account's weight includes its whole subtree (1 + SCount). An unvisited
                // one weighs 1.
                Emit(o, r, "data", af.Select(x => x.Aid).ToList(), 1
                    + (a.Visited ? a.SCount : 0));
            }
            // حساب حسابه الختامي في غير قائمة موضعه من الشجرة
            foreach (TNode a in finalHits)
            {
                // Totals are over the leaves folded into this finding. subC excludes the node
                // itself, which can be one of those leaves.
                int sub = a.FLeaves.Sum(x => x.Mov);
                double subBal = a.FLeaves.Sum(x => x.Bal);
                int subC = a.FLeaves.Count(x => !ReferenceEquals(x, a));
                bool zfin = a.FLeaves.Count > 0 && Math.Abs(subBal) < 0.01;
                string sev;
                // Example: leaves with movement whose summed balance is 0.004 give "warn". No leaf
                // movement but a main account with subtree movement gives "warn". Otherwise the
                // finding is "info" only when idle is set, and skipped if not.
                if (sub > 0) sev = zfin ? "warn" : "bad";
                else if (a.Main && a.SMov > 0) sev = "warn";
                else if (idle) sev = "info";
                else continue;
                double iv = a.FLeaves.Count > 0 ? Math.Abs(subBal) : Math.Abs(a.SBal);
                // The threshold filter applies to "bad" and "warn" only. Idle "info" findings are
                // kept whatever their size.
                if (sev != "info" && min > 0 && iv < min) continue;
                string ix = a.Pos != 0 ? "«" + c.L(FamAr(a.Pos), FamEn(a.Pos)) + "»" : "«" + TLabel(c, RootOf(a)) + "»";
                string norm = a.FLeaves.Count > 0
                    ? c.L("مكانه في الشجرة تحت " + ix + " (" + StmtAr(a.Stmt) + ") وحسابه الختامي «" + finName(a.Faid1) + "»" + (subC > 0 ? "، وتحته " + AccsNomAr(subC) + " بالربط نفسه" : "") + ": الحسابات الختامية وقائمة الدخل تأخذه إلى " + StmtAr(a.FinalWrong) + " وميزان المراجعة يجمعه في " + StmtAr(a.Stmt) + "، فيختلف صافي الربح بين التقارير " + (zfin ? "متى كان له رصيد (رصيده الآن صفر)." : "بقدر " + BalText(c, subBal) + "."), "Its place in the tree is under " + ix + " (" + StmtEn(a.Stmt) + ") but its final account is «" + finName(a.Faid1) + "»" + (subC > 0 ? ", with " + AccsEn(subC) + " under it linked the same way" : "") + ": the closing accounts and income statement take it to the " + StmtEn(a.FinalWrong) + " while the trial balance adds it to the " + StmtEn(a.Stmt) + ", so net profit differs between reports " + (zfin ? "whenever it has a balance (it is zero now)." : "by " + BalText(c, subBal) + "."))
                    : c.L("حساب رئيسي مكانه تحت " + ix + " (" + StmtAr(a.Stmt) + ") وحسابه الختامي «" + finName(a.Faid1) + "»: يظهر سطره في الحسابات الختامية في غير قائمته، وحساباته الفرعية مربوطة صحيحاً.", "A main account placed under " + ix + " (" + StmtEn(a.Stmt) + ") whose final account is «" + finName(a.Faid1) + "»: its row appears in the closing accounts in the wrong statement, while its sub-accounts are linked correctly.");
                if (sev == "info") norm += Idle(c);
                Raw r = AccRaw(c, a, "final", sev, iv, norm);
                r.Facts.Add(F(c.L("الموضع الحالي", "Current place"), TPath(c, a, false)));
                r.Facts.Add(F(c.L("الحساب الختامي الحالي", "Current final account"), finName(a.Faid1)));
                // The suggested final comes from a sibling first, then from the family's dominant
                // final. It is shown and put in the fix only when it differs from the current one.
                int simF = SiblingFinal(a, fstmt);
                if (simF <= 0) simF = famFinalOf(a.Pos, a.Stmt);
                if (simF > 0 && simF != a.Faid1) r.Facts.Add(F(c.L("الحساب الختامي المقترح", "Suggested final account"), finName(simF)));
                r.Fix = new AiSkFix { Kind = "final", Aid = a.Aid, ToFinal = simF > 0 && simF != a.Faid1 ? simF : 0 };
                if (subC > 0)
                    r.Facts.Add(F(c.L("حسابات تحته بالربط نفسه", "Accounts under it linked the same way"), N0(subC)));
                AddMoveFacts(c, r, a, true, ar);
                r.Facts.Add(F(c.L("التقارير المتأثرة", "Affected reports"), repRaw));
                Emit(o, r, "final", a.FLeaves.Where(x => x.Mov > 0).Select(x => x.Aid).ToList(), Math.Max(1, a.FLeaves.Count));
            }
            // حساب فرعي بلا حساب ختامي أو حسابه الختامي غير موجود: حركته خارج الحسابات
            // الختامية وتبقى في ميزان المراجعة
            foreach (TNode a in noFinal.OrderByDescending(x => Math.Abs(x.Bal)))
            {
                // Leaves without movement are reported only when idle is set. Leaves with movement
                // below the threshold are dropped.
                if (a.Mov <= 0 && !idle) continue;
                if (a.Mov > 0 && min > 0 && Math.Abs(a.Bal) < min) continue;
                string norm = c.L("بلا حساب ختامي" + (a.Faid1 > 0 ? " (المسجّل " + a.Faid1 + " غير موجود)" : "") + ": الحسابات الختامية وقائمة الدخل تقرأ الحساب الختامي للحساب الفرعي، فرصيده (" + BalText(c, a.Bal) + ") لا يدخل أي قائمة ختامية.", "No final account" + (a.Faid1 > 0 ? " (the recorded " + a.Faid1 + " does not exist)" : "") + ": the closing accounts and income statement read the final account of each sub-account, so its balance (" + BalText(c, a.Bal) + ") is in no closing statement.");
                if (a.Mov <= 0) norm += Idle(c);
                Raw r = AccRaw(c, a, "nofinal", a.Mov > 0 ? "bad" : "info", Math.Abs(a.Bal), norm);
                r.Facts.Add(F(c.L("الموضع الحالي", "Current place"), TPath(c, a, false)));
                int simF = SiblingFinal(a, fstmt);
                if (simF <= 0) simF = famFinalOf(a.Pos, a.Stmt);
                if (simF > 0) r.Facts.Add(F(c.L("الحساب الختامي المقترح", "Suggested final account"), finName(simF)));
                // ToFinal is 0 when no suggestion was found.
                r.Fix = new AiSkFix { Kind = "final", Aid = a.Aid, ToFinal = simF > 0 ? simF : 0 };
                AddMoveFacts(c, r, a, false, ar);
                r.Facts.Add(F(c.L("التقارير المتأثرة", "Affected reports"), repRaw));
                Emit(o, r, "final", a.Mov > 0 ? new List<int> { a.Aid } : new List<int>(), 1);
            }
            // حساب رئيسي عليه حركة مباشرة
            foreach (TNode a in mainPost)
            {
                Raw r = AccRaw(c, a, "mainpost", "warn", Math.Abs(a.Bal), c.L("حساب رئيسي عليه " + MovesAr(a.Mov) + " مباشرة (رصيدها " + BalText(c, a.Bal) + "): الرئيسي للتجميع، فانقلوا حركته إلى حساب فرعي تحته؛ التقارير التي تبني أرقامها من الحسابات الفرعية قد تُسقطها.", "A main account with " + N0(a.Mov) + " direct movements (balance " + BalText(c, a.Bal) + "): main accounts are for totals, so move them to a sub-account under it; reports built from sub-accounts may leave them out."));
                AddMoveFacts(c, r, a, false, ar);
                Emit(o, r, "post", new List<int>(), 1);
            }
            // حساب فرعي تحته حسابات
            foreach (TNode a in leafKids)
            {
                // Counts only the checkable children, which is the same test used when the account
                // was added to leafKids.
                int subA = a.Kids.Count(k => k.Checkable);
                Raw r = AccRaw(c, a, "leafkids", "info", Math.Abs(a.SBal), c.L("حساب فرعي (يُرحَّل عليه) وتحته " + AccsNomAr(subA) + ": الحساب إما للتجميع أو للترحيل، فاجعلوه رئيسياً وانقلوا حركته إلى فرعي.", "A sub-account (posted to) with " + AccsEn(subA) + " under it: an account is either for totals or for posting, so make it a main account and move its movements to a sub-account."));
                AddMoveFacts(c, r, a, true, ar);
                Emit(o, r, "post", new List<int>(), 1);
            }
            // حساب فرعي تحت جذر تجميعي
            foreach (TNode a in aggrLeaf)
            {
                // The finding names the aggregate root above the leaf.
                TNode ar0 = RootOf(a);
                string norm = c.L("حساب فرعي تحت الجذر التجميعي «" + TLabel(c, ar0) + "»: الجذر التجميعي لتجميع الكشوف لا لجوانب الميزانية وقائمة الدخل، فلا يقع رصيده (" + BalText(c, a.Bal) + ") في بابه في التقارير التي تجمع بالشجرة.", "A sub-account under the aggregate root «" + TLabel(c, ar0) + "»: that root groups statements, not balance-sheet or income-statement sides, so its balance (" + BalText(c, a.Bal) + ") does not land in its section in reports that follow the tree.");
                if (a.Mov <= 0) norm += Idle(c);
                Raw r = AccRaw(c, a, "aggr", a.Mov > 0 ? "warn" : "info", Math.Abs(a.Bal), norm);
                AddMoveFacts(c, r, a, false, ar);
                r.Facts.Add(F(c.L("التقارير المتأثرة", "Affected reports"), repVat));
                Emit(o, r, "post", new List<int>(), 1);
            }
            // حساب نوعه لا يوافق موضعه في الشجرة
            foreach (TNode a in place)
            {
                // Placement is judged on the subtree's movement and balance, since the cover
                // stands for everything beneath it.
                if (a.SMov <= 0 && !idle) continue;
                if (a.SMov > 0 && min > 0 && Math.Abs(a.SBal) < min) continue;
                TCls d = TreeCls[a.Cls];
                char fam = d.Allowed[0];
                TNode anc = ancOf(a.Cls);
                string norm = PlaceText(c, c.L(d.Ar, d.En), a, fam, fstmt(a.Faid1));
                if (a.SMov <= 0) norm += Idle(c);
                // The action depends on the class. Role-bearing and cash classes map to "use", the
                // three contra classes to "contra", and the rest to "name".
                string op = a.Cls == "cust" || a.Cls == "supp" || a.Cls == "cash" || a.Cls == "vatrole" || a.Cls == "salerole" || a.Cls == "purrole"
                    ? "use" : (a.Cls == "cppe" || a.Cls == "car" || a.Cls == "cinv") ? "contra" : "name";
                int fi = fstmt(a.Faid1);
                // The finding is raised to "bad" when the linked final account's statement
                // disagrees with the position family's. Otherwise it keeps the severity from
                // PlaceSev.
                string sev = fi != 0 && fi != StmtOfFam(a.Pos) ? "bad" : a.PlaceSev;
                Raw r = AccRaw(c, a, "place", a.SMov > 0 ? sev : "info", Math.Abs(a.SBal), norm);
                r.Group = "K:" + a.Cls;
                PlaceFacts(c, r, a, a.Why, anc, fam, fstmt, famFinalOf, finName, ar, repVat, repPost);
                Emit(o, r, op, MovingLeaves(a).Select(x => x.Aid).ToList(), 1 + a.SCount);
            }
            foreach (KeyValuePair<TNode, TNode> kv in numsFix)
            {
                TNode a = kv.Key;
                TNode spec = kv.Value;
                // Idle filtering already happened when numsFix was built, so only the balance
                // threshold applies here.
                if (a.SMov > 0 && min > 0 && Math.Abs(a.SBal) < min) continue;
                string norm = c.L("رقمه " + a.No + " يتبع «" + TLabel(c, spec) + "» في «" + FamAr(spec.Fam) + "» وهو الآن تحت «" + TLabel(c, a.Parent) + "» في «" + FamAr(a.Pos) + "»: غالباً نُقل أو أُنشئ تحت غير أبيه، فيُجمَّع في غير جانبه.", "Its number " + a.No + " follows «" + TLabel(c, spec) + "» in " + FamEn(spec.Fam) + " but it is now under «" + TLabel(c, a.Parent) + "» in " + FamEn(a.Pos) + ": it was probably moved or created under the wrong parent, so it is added to the wrong side.");
                if (a.SMov <= 0) norm += Idle(c);
                Raw r = AccRaw(c, a, "place", a.SMov > 0 ? "warn" : "info", Math.Abs(a.SBal), norm);
                r.Group = "K:num";
                PlaceFacts(c, r, a, c.L("ترقيم الشركة: رقم الحساب يبدأ برقم أبيه في " + Pc(compliance) + " من الحسابات", "Company numbering: an account number starts with its parent's in " + Pc(compliance) + " of accounts"),
                    spec, spec.Fam, fstmt, famFinalOf, finName, ar, repVat, repPost);
                Emit(o, r, "name", MovingLeaves(a).Select(x => x.Aid).ToList(), 1 + a.SCount);
            }
            if (nums)
            {
                // Duplicate numbers are grouped ordinally among live accounts, including
                // duplicates of main accounts.
                foreach (var grp in live.Where(a => a.No != "").GroupBy(a => a.No, StringComparer.Ordinal)
                    .Where(q => q.Count() > 1).OrderBy(q => q.Key, StringComparer.Ordinal))
                {
                    List<TNode> accs = grp.ToList();
                    Raw r = new Raw
                    {
                        Sev = "warn",
                        Key = "N:" + grp.Key,
                        Entity = "",
                        Group = "K:dupno",
                        Code = grp.Key,
                        Impact = accs.Sum(a => Math.Abs(a.Bal)),
                        Subject = c.L("رقم حساب مكرر ", "Duplicate account number ") + grp.Key,
                        Text = c.L("الرقم " + grp.Key + " لـ" + AccsAr(accs.Count) + ": التقارير ترتّب وتبحث برقم الحساب فيختلط الحسابان، والربط والاستيراد بالرقم يقع على أحدهما.", "Number " + grp.Key + " is used by " + AccsEn(accs.Count) + ": reports sort and search by account number, so they get mixed up, and linking or importing by number lands on one of them.")
                    };
                    // The listed accounts are capped at 25, while the weight passed to Emit still
                    // counts all of them.
                    foreach (TNode a in accs.Take(25)) r.Facts.Add(F(TName(c, a), TPath(c, a, false)));
                    r.Facts.Add(F(c.L("التقارير المتأثرة", "Affected reports"), c.L("ترتيب الحسابات في كل التقارير والبحث برقم الحساب", "Account order in every report, and search by account number")));
                    Emit(o, r, "tidy", new List<int>(), accs.Count);
                }
                List<TNode> unnum = live.Where(a => a.No == "").ToList();
                if (unnum.Count > 0)
                {
                    // Accounts without a number are reported as a single aggregate finding,
                    // weighted by their count.
                    Raw r = Agg(c, "nono", "info", c.L("حسابات بلا رقم", "Accounts without a number"),
                        unnum.Sum(x => Math.Abs(x.SBal)),
                        c.L(unnum.Count == 1 ? "حساب واحد بلا رقم: يظهر أول التقارير المرتّبة بالرقم ولا يُبحث عنه برقمه." : AccsNomAr(unnum.Count) + " بلا رقم: تظهر أول التقارير المرتّبة بالرقم ولا يُبحث عنها برقمها.",
                            AccsEn(unnum.Count) + " have no number: they come first in reports sorted by number and cannot be found by number."));
                    foreach (TNode a in unnum.Take(25)) r.Facts.Add(F(TName(c, a), TPath(c, a, false)));
                    Emit(o, r, "tidy", new List<int>(), unnum.Count);
                }
                if (numsOdd.Count > 0)
                {
                    Raw r = Agg(c, "nums", "info", c.L("ترقيم لا يتبع الأب", "Numbers that do not follow the parent"),
                        numsOdd.Sum(x => Math.Abs(x.Key.SBal)),
                        c.L((numsOdd.Count == 1 ? "حساب واحد لا يبدأ رقمه برقم أبيه" : AccsNomAr(numsOdd.Count) + " لا يبدأ رقمها برقم أبيها") + " خلافاً لترقيم الشركة (" + Pc(compliance) + " من الحسابات تتبعه): التقارير ترتّب بالرقم فت" + (numsOdd.Count == 1 ? "ظهره" : "ظهرها") + " في غير موضعه" + (numsOdd.Count == 1 ? "" : "ا") + ".",
                            AccsEn(numsOdd.Count) + " do not start with their parent's number, unlike the company's numbering (" + Pc(compliance) + " of accounts follow it): reports sort by number, so they appear out of place."));
                    foreach (var kv in numsOdd.OrderBy(x => x.Key.No, StringComparer.Ordinal).Take(25))
                        r.Facts.Add(F(TLabel(c, kv.Key), c.L("تحت «", "Under «") + TLabel(c, kv.Key.Parent)
                            + "»" + (kv.Value != null && !ReferenceEquals(kv.Value, kv.Key.Parent)
                                ? c.L("، ورقمه يتبع «", "; its number follows «") + TLabel(c, kv.Value) + "»" : "")));
                    Emit(o, r, "tidy", new List<int>(), numsOdd.Count);
                }
                if (levelOdd.Count > 0)
                {
                    Raw r = Agg(c, "levels", "info", c.L("مستويات الحسابات", "Account levels"),
                        levelOdd.Sum(x => Math.Abs(x.SBal)),
                        c.L((levelOdd.Count == 1
                                ? "حساب واحد مستواه لا يساوي مستوى أبيه + 1"
                                : AccsNomAr(levelOdd.Count) + " مستواها لا يساوي مستوى أبيها + 1") + ": التقارير التي تُعرض حتى مستوى معيّن (ميزان المراجعة والحسابات الختامية بالمستوى) تُظهر" + (levelOdd.Count == 1 ? "ه" : "ها") + " في غير مستوا" + (levelOdd.Count == 1 ? "ه" : "ها") + " أو تُسقط" + (levelOdd.Count == 1 ? "ه" : "ها") + ".",
                            AccsEn(levelOdd.Count) + " have a level that is not their parent's level + 1: reports shown down to a level (trial balance and closing accounts by level) show them at the wrong level or leave them out."));
                    foreach (TNode a in levelOdd.Take(25))
                        r.Facts.Add(F(TLabel(c, a), c.L("مستواه ", "Level ") + a.Alvl + c.L(" وأبوه ", ", parent ") + a.Parent.Alvl));
                    Emit(o, r, "tidy", new List<int>(), levelOdd.Count);
                }
            }
            // تصنيف التدفقات النقدية: يُفحص متى صنّفت الشركة حساباتها فيه
            if (hasCf && (live.Any(a => a.Leaf && a.Cf == 4)
                || live.Count(a => a.Leaf && a.Mov > 0 && a.Cf >= 1 && a.Cf <= 4) >= Math.Max(1, o.Moving.Count / 10)))
            {
                // حساب رئيسي مصنّف وتحته حسابات فرعية عليها حركة بلا تصنيف: تصنيف الحساب
                // الفرعي وحده تعمل به قائمة التدفقات
                var planCf = new List<KeyValuePair<TNode, List<TNode>>>();
                // The cash-flow checks run only if some leaf has class 4 or at least a tenth of
                // the moving leaves (minimum 1) carry class 1–4. For example, 200 moving leaves
                // need 20. Only the topmost classified main account of each run is taken, meaning
                // one whose parent has a different class, so nested ones are not counted twice.
                foreach (TNode a in live.Where(x => x.Main && x.Cf != 0
                    && (x.Parent == null || x.Parent.Cf != x.Cf)))
                {
                    // Moving leaves anywhere under the main account that have no class of their
                    // own.
                    List<TNode> none = MovingLeaves(a).Where(x => x.Cf == 0).ToList();
                    if (none.Count > 0) planCf.Add(new KeyValuePair<TNode, List<TNode>>(a, none));
                }
                if (planCf.Count > 0)
                {
                    int noneM = planCf.Sum(x => x.Value.Count);
                    Raw rc = Agg(c, "cfmain", "warn", c.L("تصنيف التدفقات النقدية على الرئيسي وحده", "Cash flow class on the main account only"), planCf.Sum(x => x.Value.Sum(y => Math.Abs(y.Bal))),
                        c.L("تصنيف التدفقات النقدية على " + AccsAr(planCf.Count) + " من الحسابات الرئيسية، وتحتها " + AccsNomAr(noneM) + " عليها حركة بلا تصنيف: القائمة تقرأ حركة الحساب الفرعي بتصنيفه هو فتُسقطها.", AccsEn(planCf.Count) + " main accounts have a cash flow class while " + AccsEn(noneM) + " with movement under them have none: the statement reads each sub-account's own class, so it leaves them out."));
                    foreach (var one in planCf.Take(25)) rc.Facts.Add(F(TLabel(c, one.Key) + " (" + CfName(c, one.Key.Cf) + ")", c.L("بلا تصنيف تحته: ", "Unclassified under it: ") + N0(one.Value.Count)));
                    rc.Facts.Add(F(c.L("التقارير المتأثرة", "Affected reports"), c.L("قائمة التدفقات النقدية", "Cash flow statement")));
                    Emit(o, rc, "cf", new List<int>(), noneM);
                }
                // Moving leaves with a class from 1 to 4 whose final account maps to statement 2.
                List<TNode> cfpl = live.Where(a => a.Leaf && a.Mov > 0 && a.Cf >= 1 && a.Cf <= 4 && fstmt(a.Faid1) == 2).ToList();
                if (cfpl.Count > 0)
                {
                    Raw rc = Agg(c, "cfpl", "warn", c.L("حسابات قائمة الدخل في التدفقات النقدية", "Income statement accounts in the cash flow"), cfpl.Sum(x => Math.Abs(x.Bal)),
                        c.L("في أقسام التدفقات النقدية " + AccsNomAr(cfpl.Count) + " من حسابات قائمة الدخل: صافي الربح أول القائمة يشمل حركتها، فتُحسب مرتين.", AccsEn(cfpl.Count) + " income statement accounts have a cash flow class: the net profit at the top of the statement already includes them, so they are counted twice."));
                    foreach (TNode a in cfpl.OrderByDescending(q => Math.Abs(q.Bal)).Take(25)) rc.Facts.Add(F(TLabel(c, a) + " (" + CfName(c, a.Cf) + ")", BalText(c, a.Bal)));
                    rc.Facts.Add(F(c.L("التقارير المتأثرة", "Affected reports"), c.L("قائمة التدفقات النقدية", "Cash flow statement")));
                    Emit(o, rc, "cf", new List<int>(), cfpl.Count);
                }
                // Cash-class leaves not in class 4 are reported, including idle ones when the flag
                // is set.
                var cfinc = live.Where(a => a.Leaf && a.Cls == "cash" && a.Cf != 4 && (a.Mov > 0 || idle)).ToList();
                if (cfinc.Count > 0)
                {
                    Raw rc = Agg(c, "cfcash", "info", c.L("صناديق وبنوك خارج «النقدية»", "Cash and bank accounts outside «cash»"), cfinc.Sum(x => Math.Abs(x.Bal)),
                        c.L(N0(cfinc.Count) + " من الصناديق والبنوك (تُقبض فيها السندات) غير مصنّفة «النقدية» في التدفقات النقدية: لا تظهر في قسم الأنشطة النقدية" + (cfinc.Any(x => x.Cf >= 1 && x.Cf <= 3) ? "، وما صُنّف منها تشغيلياً أو استثمارياً أو تمويلياً يُحسب نشاطاً لا نقداً" : "") + ".", N0(cfinc.Count) + " cash and bank accounts (receipts are deposited to them) are not classed «cash» in the cash flow: they are missing from the cash activities section" + (cfinc.Any(x => x.Cf >= 1 && x.Cf <= 3) ? ", and those classed operating, investing or financing are counted as activity rather than cash" : "") + "."));
                    foreach (TNode a in cfinc.OrderByDescending(q => Math.Abs(q.Bal)).Take(25)) rc.Facts.Add(F(TLabel(c, a), CfName(c, a.Cf)));
                    rc.Facts.Add(F(c.L("التقارير المتأثرة", "Affected reports"), c.L("قائمة التدفقات النقدية", "Cash flow statement")));
                    Emit(o, rc, "cf", new List<int>(), cfinc.Count);
                }
            }
            // The link checks reuse the loaded source, the live set, ancOf and the report names,
            // and add their findings to the same output.
            if (links)
                TreeLinks(c, o, src, live, min, idle, nums, ar, ancOf, repAll, repVat);
            run.Millis = sw.ElapsedMilliseconds;
            return o;
        }

        #endregion
    }
}
