using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics
{
    // The account-tree study's helpers: names and places of accounts, the kind an account's use or
    // name gives it, and the findings it raises (one account, or an aggregate of many).
    public static partial class AiSkillData
    {
        private static string TName(Ctx c, TNode a) { return c.Ar ? (a.Ar != "" ? a.Ar : a.En) : (a.En != "" ? a.En : a.Ar); }
        private static string TLabel(Ctx c, TNode a) { return a == null ? "" : (a.No != "" ? a.No + " " : "") + TName(c, a); }

        /// <summary>The chain of parents from the top of the tree, with the account itself when self is set.</summary>
        private static string TPath(Ctx c, TNode a, bool self)
        {
            var list = new List<string>();
            var seen = new HashSet<int>();
            TNode root = a;
            TNode p = self ? a : a.Parent;
            while (p != null && seen.Add(p.Aid)) { list.Add(TLabel(c, p)); root = p; p = p.Parent; }
            list.Reverse();
            // Only an orphan's parent is missing; one under the closing tree has its parent there.
            if (root.Orphan) list.Insert(0, c.L("أب مفقود (#" + root.Paid + ")", "Missing parent (#" + root.Paid + ")"));
            return list.Count == 0 ? c.L("في أعلى الشجرة", "At the top of the tree") : string.Join(c.L(" ← ", " → "), list);
        }

        /// <summary>The account's name with those of all its parents: the words around it.</summary>
        private static string TCtx(TNode a)
        {
            var seen = new HashSet<int>();
            string s = "";
            for (TNode p = a; p != null && seen.Add(p.Aid); p = p.Parent) s += p.N + " ";
            return s;
        }

        private static TNode RootOf(TNode a)
        {
            var seen = new HashSet<int>();
            while (a.Parent != null && seen.Add(a.Aid)) a = a.Parent;
            return a;
        }

        /// <summary>True when ancestor is above a in the tree.</summary>
        private static bool IsUnder(TNode a, TNode ancestor)
        {
            var seen = new HashSet<int>();
            for (TNode p = a.Parent; p != null && seen.Add(p.Aid); p = p.Parent)
                if (ReferenceEquals(p, ancestor)) return true;
            return false;
        }

        /// <summary>The accounts with movement in a's subtree, a included, that are posted to.</summary>
        private static List<TNode> MovingLeaves(TNode a)
        {
            var list = new List<TNode>();
            var seen = new HashSet<int>();
            var stack = new Stack<TNode>();
            stack.Push(a);
            while (stack.Count > 0)
            {
                TNode t = stack.Pop();
                if (!seen.Add(t.Aid)) continue;
                if (t.Leaf && t.Mov > 0) list.Add(t);
                foreach (TNode k in t.Kids) stack.Push(k);
            }
            return list;
        }

        /// <summary>The parent a move fix proposes: none when there is no place, or the place is the account, under it, or already its parent.</summary>
        private static int FixParent(TNode a, TNode home)
        {
            if (home == null || ReferenceEquals(home, a) || ReferenceEquals(home, a.Parent) || IsUnder(home, a)) return 0;
            return home.Aid;
        }

        /// <summary>The final account most of a's siblings use on a's statement, or 0.</summary>
        private static int SiblingFinal(TNode a, Func<int, int> fstmt)
        {
            if (a.Parent == null || a.Stmt == 0) return 0;
            var g = a.Parent.Kids.Where(k => !ReferenceEquals(k, a) && k.Checkable && fstmt(k.Faid1) == a.Stmt)
                .GroupBy(k => k.Faid1).OrderByDescending(x => x.Count()).FirstOrDefault();
            return g == null ? 0 : g.Key;
        }

        /// <summary>The parent chain of an account in a loop, by its recorded parents, until it repeats.</summary>
        private static string ChainText(Ctx c, TNode a, Dictionary<int, TNode> nodes)
        {
            var list = new List<string>();
            var seen = new HashSet<int>();
            TNode p = a;
            while (p != null && list.Count < 12)
            {
                list.Add(TLabel(c, p));
                if (!seen.Add(p.Aid)) break;
                nodes.TryGetValue(p.Paid, out p);
            }
            return string.Join(c.L(" ← ", " → "), list);
        }

        private static string BalText(Ctx c, double bal)
        {
            if (Math.Abs(bal) < 0.005) return "0";
            return N2(Math.Abs(bal)) + " " + (bal > 0 ? c.L("مدين", "debit") : c.L("دائن", "credit"));
        }

        private static string Books(Ctx c, List<string> books)
        {
            var d = books.Distinct().ToList();
            return string.Join(c.L("، ", ", "), d.Take(5).Select(b => "«" + b + "»")) + (d.Count > 5 ? c.L(" وغيرها", " and others") : "");
        }

        private static string CfName(Ctx c, int cf)
        {
            switch (cf)
            {
                case 1: return c.L("تشغيلي", "Operating");
                case 2: return c.L("استثماري", "Investing");
                case 3: return c.L("تمويلي", "Financing");
                case 4: return c.L("النقدية", "Cash");
                default: return c.L("بلا تصنيف", "Unclassified");
            }
        }

        private static string Idle(Ctx c) { return c.L(" لا حركة عليه، فالتصحيح وقائي.", " It has no movements, so the fix is preventive."); }

        private static void AddRole(Dictionary<int, List<string>> map, int aid, string book)
        {
            if (aid <= 0) return;
            List<string> l;
            if (!map.TryGetValue(aid, out l)) map[aid] = l = new List<string>();
            if (!l.Contains(book)) l.Add(book);
        }

        /// <summary>These are the two codes labelled as suppliers in CardTypeName.</summary>
        private static bool CardSupp(int t) { return t == 2 || t == 64; }

        /// <summary>
        /// The kind an account is, from its use first (a customer or supplier card, the tax, cash,
        /// sales or purchases account of invoice books, receipts deposited to it) and then, with
        /// names, from its own name. Sets Cls (a TreeCls key) and Why (the evidence).
        /// </summary>
        private static void TClassify(Ctx c, TNode a, int cardType, bool recv, List<string> boxBooks, List<string> taxBooks,
            List<string> saleBooks, List<string> purBooks, bool names)
        {
            a.Cls = null; a.Why = null;
            Action<string, string, string> set = (cls, ar, en) => { a.Cls = cls; a.Why = c.L(ar, en); };
            if (cardType == 1) set("cust", "له بطاقة عميل", "It has a customer card");
            else if (cardType == 2) set("supp", "له بطاقة مورد", "It has a supplier card");
            else if (taxBooks != null && taxBooks.Count > 0) set("vatrole", "حساب الضريبة في " + Books(c, taxBooks), "The tax account in " + Books(c, taxBooks));
            else if ((boxBooks != null && boxBooks.Count > 0 || recv) && !Has(a.N, TcCashX))
                set("cash", boxBooks != null && boxBooks.Count > 0 ? "صندوق أو بنك في " + Books(c, boxBooks) : "تُقبض فيه سندات القبض",
                    boxBooks != null && boxBooks.Count > 0 ? "Cash or bank account in " + Books(c, boxBooks) : "Receipts are deposited to it");
            else if (saleBooks != null && saleBooks.Count > 0) set("salerole", "حساب المبيعات في " + Books(c, saleBooks), "The sales account in " + Books(c, saleBooks));
            else if (purBooks != null && purBooks.Count > 0) set("purrole", "حساب المشتريات في " + Books(c, purBooks), "The purchases account in " + Books(c, purBooks));
            if (a.Cls != null || !names) return;

            string n = a.N, cls = null;
            // A مخصص form alone is accumulated depreciation only where no expense word names the charge.
            if (Has(n, TcPpe) && (Has(n, TcPpeStrong) || !Has(n, TcExp))) cls = "cppe";
            else if (Has(n, TcAr)) cls = "car";
            else if (Has(n, TcInv)) cls = "cinv";
            else if (Has(n, TcDep)) cls = "depexp";
            else if (Has(n, TcVat) && !Has(n, TcVatX)) cls = "vat";
            else if (Has(n, TcChqPay)) cls = "chqpay";
            else if (Has(n, TcChqRec)) cls = "chqrec";
            else if (Has(n, TcEosb) && n.IndexOf("مخصص", StringComparison.Ordinal) >= 0 && !Has(n, TcExp)) cls = "eosb";
            else if (Has(n, TcDraw) && Has(n, TcDrawQ) && !Has(n, NwDrawX)) cls = "drawings";
            else if (Has(n, TcPre)) cls = "prepaid";
            else if (Has(n, TcUne)) cls = "unearned";
            else if (n.IndexOf("مستحق", StringComparison.Ordinal) >= 0 && Has(n, TcExp) && !Has(n, TcAccrX)) cls = "accrued";
            else if (Has(n, TcEq) && !Has(n, TcEqX)) cls = "equity";
            else if (Has(n, TcRev) && !Has(n, TcRevX)) cls = "rev";
            // A party (company, shop, office) named after a bank or cash word is not a cash account.
            else if (Has(n, TcCash) && !Has(n, TcCashX) && !Has(n, TcParty)) cls = "cash";
            // Every expense by nature counts on the expense side; elsewhere only the words that name nothing else.
            else if (Has(n, TcExp) && !Has(n, TcExpX) || Has(n, a.Pos == 'X' ? TcExpNat : TcExpNatR) && !Has(n, TcExpNatX)) cls = "exp";
            if (cls != null) set(cls, "اسمه «" + TName(c, a) + "»", "Its name «" + TName(c, a) + "»");
        }

        /// <summary>
        /// The severity of a kind found on the wrong side, or null when the side allows it. A
        /// kind known from use is bad there; one known from the name only warns, and not at all
        /// when the name itself names the side it is on. Cash has one kind for both, so a cash or
        /// bank name that TcCashX leaves standing is bad as well.
        /// </summary>
        private static string PlaceSev(string cls, char pos, string n)
        {
            if (TreeCls[cls].Allowed.IndexOf(pos) >= 0) return null;
            if (cls == "cust" || cls == "supp" || cls == "cash" || cls == "vatrole" || cls == "salerole" || cls == "purrole") return "bad";
            return NameFam(n) == pos ? null : "warn";
        }

        private static string PlaceText(Ctx c, string clsName, TNode a, char fam, int stmt)
        {
            bool otherStmt = stmt != 0 && stmt != StmtOfFam(fam);
            return c.L(clsName + " تحت «" + FamAr(a.Pos) + "» ومكانه «" + FamAr(fam) + "»: ميزان المراجعة والقوائم تجمع رصيده (" + BalText(c, a.SBal) + ") في غير جانبه"
                    + (otherStmt ? "، وحسابه الختامي في " + StmtAr(stmt) : "") + ".",
                clsName + " under " + FamEn(a.Pos) + " that belongs in " + FamEn(fam) + ": the trial balance and statements add its balance (" + BalText(c, a.SBal) + ") to the wrong side"
                    + (otherStmt ? ", and its final account is in the " + StmtEn(stmt) : "") + ".");
        }

        /// <summary>The facts and the fix of a placement finding: where it is, where it belongs, and the final account that goes with that.</summary>
        private static void PlaceFacts(Ctx c, Raw r, TNode a, string why, TNode anchor, char fam, Func<int, int> fstmt,
            Func<char, int, int> famFinalOf, Func<int, string> finName, string asAt, string repVat, string repPost)
        {
            if (!string.IsNullOrEmpty(why)) r.Facts.Add(F(c.L("ما يدل على نوعه", "Evidence"), why));
            r.Facts.Add(F(c.L("الموضع الحالي", "Current place"), TPath(c, a, false)));
            if (anchor != null) r.Facts.Add(F(c.L("المكان المقترح", "Suggested place"), TPath(c, anchor, true)));
            int stmt = StmtOfFam(fam), fi = fstmt(a.Faid1), toFinal = 0;
            if (stmt != 0 && fi != stmt)
            {
                toFinal = famFinalOf(fam, stmt);
                r.Facts.Add(F(c.L("الحساب الختامي الحالي", "Current final account"), finName(a.Faid1)));
                if (toFinal > 0) r.Facts.Add(F(c.L("الحساب الختامي المقترح", "Suggested final account"), finName(toFinal)));
            }
            r.Fix = new AiSkFix { Kind = "move", Aid = a.Aid, ToParent = FixParent(a, anchor), ToFinal = toFinal };
            AddMoveFacts(c, r, a, true, asAt);
            r.Facts.Add(F(c.L("التقارير المتأثرة", "Affected reports"), stmt != 0 && fi != stmt ? repPost : repVat));
        }

        /// <summary>The balance, movements and last movement of the account, or of its whole subtree.</summary>
        private static void AddMoveFacts(Ctx c, Raw r, TNode a, bool subtree, string toW)
        {
            double bal = subtree ? a.SBal : a.Bal;
            int mov = subtree ? a.SMov : a.Mov;
            DateTime? last = subtree ? a.SLast : a.Last;
            r.Facts.Add(F(c.L("الرصيد في ", "Balance at ") + toW, BalText(c, bal)));
            r.Facts.Add(F(c.L("عدد الحركات", "Movements"), N0(mov)));
            if (last.HasValue) r.Facts.Add(F(c.L("آخر حركة", "Last movement"), Iso(last.Value)));
            if (subtree && a.SCount > 0) r.Facts.Add(F(c.L("حسابات تحته", "Accounts under it"), N0(a.SCount)));
        }

        /// <summary>A finding on one account; its key is the account and the check.</summary>
        private static Raw AccRaw(Ctx c, TNode a, string op, string sev, double impact, string text)
        {
            var r = new Raw
            {
                Sev = sev, Key = "A" + a.Aid.ToString(CultureInfo.InvariantCulture) + ":" + op, Entity = "A" + a.Aid.ToString(CultureInfo.InvariantCulture),
                Group = "K:" + op, Code = a.No, Subject = TName(c, a), Impact = impact, Text = text
            };
            r.Facts.Add(F(c.L("الحساب", "Account"), TLabel(c, a)));
            return r;
        }

        /// <summary>One finding that gathers many accounts under one check.</summary>
        private static Raw Agg(Ctx c, string op, string sev, string subject, double impact, string text)
        {
            return new Raw { Sev = sev, Key = "G:" + op, Entity = "", Group = "K:" + op, Code = "", Subject = subject, Impact = impact, Text = text };
        }

        /// <summary>Adds a finding to the study with its category (the step of the plan), the moving accounts it affects and how many accounts it counts.</summary>
        private static void Emit(TreeOut o, Raw r, string op, List<int> aids, int count)
        {
            o.Raws.Add(r);
            o.Cat[r.Key] = op;
            o.Leaves[r.Key] = aids;
            o.Units[r.Key] = count;
        }
    }
}
