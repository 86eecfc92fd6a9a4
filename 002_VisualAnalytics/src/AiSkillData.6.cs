/*
 * Builds bilingual finding records for two checks: suppliers whose credit balances have aged past
 * a term, and accounts whose balance sits on the side opposite to the nature given to them. For
 * the account check, TLink first links the loaded nodes into a tree. A recursive walk then sets
 * each node's inherited flags, family, nature category, partner unit and subtree totals. After
 * that, leaves and partner units are scanned, a definition is looked up per category, and NatRaw
 * turns each hit into a Raw. The scans read Visited, NCat, PUnit and the S-totals, so they only
 * work after TLink and the walk have run.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    public static partial class AiSkillData
    {
        // ── Aging of the suppliers ──────────────────────────────────────
        // A supplier's own debt term is read off its card; when the card carries none, 90 days
        // (180 when d180 is set) counts as late. `min` filters dust.
        private static void AgingSuppliers(Ctx ctx, AgOut ag, bool d180, double min, List<Raw> list)
        {
            // Every age below, including buckets, the late amount and days since last payment, is
            // measured against this one reference date.
            DateTime refDate = AgRef(ctx);
            // Suppliers are taken largest balance first, so findings land in the list in
            // descending balance order.
            foreach (AgParty sup in ag.Sup.Values.OrderByDescending(z => z.Bal))
            {
                // The card's own term wins when positive. Otherwise the fallback is 180 or 90. For
                // example, Term 0 with d180 false gives 90, and Term 45 gives 45 whatever d180 is.
                int term = sup.Term > 0 ? sup.Term : d180 ? 180 : 90;
                double late, veryLate;
                int oldestDays;
                DateTime? oldest;
                // AgSplit fills these five slots, and their order must match the 0-30 … >180
                // labels written to the facts below.
                double[] buckets = new double[5];
                AgSplit(sup, refDate, term, out late, out veryLate, out oldestDays, out oldest, buckets);
                // The threshold applies to the late part only, not the full balance. With min 100,
                // a supplier owed 50,000 but only 80 late is skipped.
                if (late < min) continue;

                // -1 marks "no payment". Math.Max clamps a payment dated after the reference date
                // to 0 days.
                int sincePay = sup.LastPay.HasValue ? Math.Max(0, (refDate - sup.LastPay.Value).Days) : -1;
                string payAr = sincePay >= 0 ? "، وآخر سند صرف له قبل " + DaysAr(sincePay) : "، ولا سند صرف مسجّل له";
                string payEn = sincePay >= 0 ? "; last payment " + DaysEn(sincePay) + " ago" : "; no payment recorded";

                // Severity is "bad" when the term is 180 or more, or when at least half of the
                // late amount is very late. For example, late 1,000 with veryLate 500 is bad,
                // while veryLate 499 is warn. The text has two wordings, depending on whether the
                // card carries its own term.
                Raw raw = new Raw
                {
                    Sev = term >= 180 || veryLate >= late * 0.5 ? "bad" : "warn",
                    Key = "A" + sup.Aid.ToString(),
                    Entity = "A" + sup.Aid.ToString(),
                    Group = "K:sup",
                    Code = sup.No,
                    Subject = sup.Name,
                    Impact = late,
                    Text = sup.Term > 0
                        ? ctx.L("مدة الدين في بطاقة المورد " + DaysAr(term) + "، وله " + N2(late) + " تجاوزها من رصيده الدائن " + N2(sup.Bal) + "، وعمر أقدمه " + DaysAr(oldestDays) + payAr + ".",
                            "The supplier card's debt term is " + DaysEn(term) + ", and " + N2(late) + " of the " + N2(sup.Bal) + " owed to them is past it, the oldest " + DaysEn(oldestDays) + " old" + payEn + ".")
                        : ctx.L(N2(late) + " من رصيد المورد الدائن " + N2(sup.Bal) + " عمره أكثر من " + DaysAr(term) + "، ولا مدة دين في بطاقته" + payAr + ".",
                            N2(late) + " of the " + N2(sup.Bal) + " owed to the supplier is older than " + DaysEn(term) + ", with no debt term on the card" + payEn + ".")
                };
                // Trim removes the joining space when either the number or the name is empty.
                raw.Facts.Add(F(ctx.L("المورد", "Supplier"), (sup.No + " " + sup.Name).Trim()));
                raw.Facts.Add(F(ctx.L("المستحق للمورد", "Owed to the supplier"), N2(sup.Bal)));
                // Shows "-" when the card has no term, while the next fact shows the term actually
                // applied.
                raw.Facts.Add(F(ctx.L("مدة الدين في البطاقة", "Debt term on the card"), sup.Term > 0 ? ctx.L(DaysAr(sup.Term), DaysEn(sup.Term)) : "-"));
                raw.Facts.Add(F(ctx.L("العمر الذي يُعدّ تأخراً", "Age that counts as late"), ctx.L(DaysAr(term), DaysEn(term))));
                raw.Facts.Add(F(ctx.L("المتأخر عن المدة", "Past the term"), N2(late)));
                raw.Facts.Add(F(ctx.L("المتأخر أكثر من ضعف المدة", "Past twice the term"), N2(veryLate)));
                raw.Facts.Add(F("0-30", N2(buckets[0])));
                raw.Facts.Add(F("31-60", N2(buckets[1])));
                raw.Facts.Add(F("61-90", N2(buckets[2])));
                raw.Facts.Add(F("91-180", N2(buckets[3])));
                raw.Facts.Add(F("> 180", N2(buckets[4])));
                // The oldest-debt fact is added only when AgSplit reported an oldest date.
                if (oldest.HasValue)
                    raw.Facts.Add(F(ctx.L("أقدم دين غير مسدّد", "Oldest unpaid debt"), Iso(oldest.Value) + " (" + ctx.L(DaysAr(oldestDays), DaysEn(oldestDays)) + ")"));
                raw.Facts.Add(F(ctx.L("آخر سند صرف", "Last payment"), sup.LastPay.HasValue ? Iso(sup.LastPay.Value) : "-"));
                if (!string.IsNullOrEmpty(sup.Phone))
                    raw.Facts.Add(F(ctx.L("الهاتف", "Phone"), sup.Phone));
                list.Add(raw);
            }
        }

        /// <summary>
        /// Packs its arguments into an NDef. Dr is the debit-nature flag tested against the balance
        /// sign in NatureSkillAsync, and Gate is matched there against "cust", "emp" and "pl" to
        /// switch definitions off.
        /// </summary>
        private static NDef ND(bool dr, string sev, string gate, string grp, string ar, string en, string causeAr, string causeEn, string stdAr, string stdEn)
        {
            return new NDef { Dr = dr, Sev = sev, Gate = gate, Grp = grp, Ar = ar, En = en, CauseAr = causeAr, CauseEn = causeEn, StdAr = stdAr, StdEn = stdEn };
        }

        // ── the nature category a node's own name gives it ──
        private static string NRule(TNode node)
        {
            // Rules are tried in order and the first match wins, so a balance-sheet name matching
            // both TcPpe and TcAr gets "dep". A "-" result excludes the node. A null result lets
            // the walk inherit the parent's category instead.
            string name = node.N;
            // Pos, the family inherited strictly from above, is preferred; Fam is used only when
            // Pos is empty.
            char fam = node.Pos != '\0' ? node.Pos : node.Fam;
            // A, L and E are the balance-sheet families, and several rules apply only to them.
            bool sheet = fam == 'A' || fam == 'L' || fam == 'E';

            // A capital-line asset qualifies by NwDepW words alone, but only when no TcExp word is
            // present.
            if (sheet && (Has(name, TcPpe) || fam == 'A' && node.CapLine && Has(name, NwDepW) && !Has(name, TcExp))) return "dep";
            if (sheet && (Has(name, TcAr) || Has(name, TcInv))) return "allow";
            if ((fam == 'L' || fam == 'E') && name.IndexOf("مخصص", StringComparison.Ordinal) >= 0 && Has(name, TcEosb) && !Has(name, TcExp)) return "eosb";
            if (Has(name, TcDraw) && (Has(name, TcDrawQ) || fam == 'E') && !Has(name, NwDrawX)) return "draw";
            if (Has(name, NwPart)) return "part";
            if (Has(name, NwSkip) || Has(name, NwTax)) return "-";
            if ((fam == 'E' || fam == 'L') && Has(name, NwCapital) && !Has(name, NwCapitalX)) return "capital";
            if (fam == 'E' && name.IndexOf("احتياطي", StringComparison.Ordinal) >= 0 && !Has(name, TcEqX)) return "resv";
            if (sheet && Has(name, TcChqPay)) return "chqp";

            if (fam == 'A')
            {
                if (Has(name, TcChqRec)) return "chqr";
                if (Has(name, NwPetty)) return "petty";
                // The cash-like tests are skipped under stock or capital lines and for names
                // carrying TcCashX words.
                if (!node.StockLine && !node.CapLine && !Has(name, TcCashX))
                {
                    bool box = Has(name, NwBox) && !Has(name, NwBoxX);
                    bool bank = Has(name, NwBank) && !Has(name, NwBankX);
                    // A name with both box and bank words gets the generic "cash" category rather
                    // than either one.
                    if (box && bank) return "cash";
                    if (box) return "box";
                    if (bank) return "bank";
                    if (Has(name, NwPos)) return "pos";
                    if (Has(name, NwCashG)) return "cash";
                }
                if (Has(name, NwAdvS)) return "advs";
                if (Has(name, TcPre)) return "pre";
                if (Has(name, NwEmp)) return "emp";
            }

            if (fam == 'L')
            {
                // In the liability family, either TcUne or NwAdvC words give "une".
                if (Has(name, TcUne) || Has(name, NwAdvC)) return "une";
                if (name.IndexOf("مستحق", StringComparison.Ordinal) >= 0 && !Has(name, TcAccrX)) return "accr";
                if (Has(name, NwLoan) && !Has(name, NwLoanX)) return "loan";
                if (name.IndexOf("مخصص", StringComparison.Ordinal) >= 0 && !Has(name, TcVat)) return "prov";
            }
            // No rule matched, so the caller will inherit the parent's category, if there is a
            // parent.
            return null;
        }

        // ── accounts whose balance runs against their nature ──
        private static async Task<List<Raw>> NatureSkillAsync(Ctx ctx, string connStr, Func<string, double> param, AiSkRun run)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The threshold is floored at 0.01, so a zero or negative parameter still drops tiny
            // balances. It also serves as the margin in the side test further down.
            double min = Math.Max(0.01, param("min"));
            // Each switch counts as on when its parameter is at least 0.5.
            bool withCust = param("cust") >= 0.5;
            bool withEmp = param("emp") >= 0.5;
            bool withPl = param("pl") >= 0.5;

            TreeSrc src = await Load(connStr, ctx, false).ConfigureAwait(false);
            List<TNode> roots = TLink(src.Nodes);

            // The delegate is declared as null first so the lambda can call itself recursively.
            Action<TNode, TNode, char, bool, TNode, bool> walk = null;
            walk = (node, par, famUp, aggr, unit, parGroup) =>
            {
                // Visited is set for every node reached from a root, and both scans below require
                // it.
                node.Visited = true;
                TSide(node, par, famUp, aggr);
                // Nodes in an aggregation tree get no rule of their own, so they can only inherit
                // a category.
                string own = aggr ? null : NRule(node);
                if (own != null)
                {
                    node.NCat = own;
                    node.NFrom = node;
                }
                else if (par != null)
                {
                    // NFrom keeps pointing at the node whose name gave the category; the "why"
                    // text and the draw test below compare it with the node itself.
                    node.NCat = par.NCat;
                    node.NFrom = par.NFrom;
                }

                // Once an ancestor is a partner unit, every descendant shares it. A main "part"
                // node with NwPartPl words becomes a group instead, and each of its
                // non-aggregation children becomes its own unit through parGroup. Any other "part"
                // node becomes a unit itself.
                if (unit != null)
                    node.PUnit = unit;
                else if (own == "part" && node.Main && Has(node.N, NwPartPl))
                    node.PGroup = true;
                else if (own == "part" || parGroup && !aggr)
                    node.PUnit = node;

                // Each child receives this node's Fam as famUp, so a family set high up flows to
                // all descendants.
                foreach (TNode kid in node.Kids)
                    walk(kid, node, node.Fam, aggr, node.PUnit, node.PGroup);

                // Totals are gathered after the children's walks, which makes this a post-order
                // pass. SCount counts all descendants but not the node itself, and SLast keeps the
                // latest date found anywhere in the subtree.
                node.SBal = node.Bal;
                node.SMov = node.Mov;
                node.SCount = 0;
                node.SLast = node.Last;
                foreach (TNode kid in node.Kids)
                {
                    node.SBal += kid.SBal;
                    node.SMov += kid.SMov;
                    node.SCount += 1 + kid.SCount;
                    if (kid.SLast.HasValue && (!node.SLast.HasValue || kid.SLast.Value > node.SLast.Value))
                        node.SLast = kid.SLast;
                }
            };
            // TAggrRoot decides the aggregation flag once per root, and that flag holds for the
            // whole tree below it.
            foreach (TNode root in roots)
                walk(root, null, '\0', TAggrRoot(root), null, false);

            List<Raw> found = new List<Raw>();
            string toWhen = Ltr(Iso(ctx.To));

            // Only moving leaves outside any partner unit are checked here. Partner units are
            // judged as wholes in the second loop.
            foreach (TNode leaf in src.Nodes.Values.Where(x => x.Visited && x.Leaf && x.Mov > 0 && x.PUnit == null && Math.Abs(x.Bal) >= min))
            {
                char fam = leaf.Pos != '\0' ? leaf.Pos : leaf.Fam;
                string cat = null;
                string why = null;
                int card;
                // A missing entry leaves card at 0 and books at null. A card value of 1 marks a
                // customer and 2 marks a supplier.
                src.Card.TryGetValue(leaf.Aid, out card);
                List<string> books;
                src.BoxBooks.TryGetValue(leaf.Aid, out books);

                if (card == 1)
                {
                    cat = "cust";
                    why = ctx.L("له بطاقة عميل", "It has a customer card");
                }
                else if (card == 2)
                {
                    cat = "supp";
                    why = ctx.L("له بطاقة مورد", "It has a supplier card");
                }
                else if (!leaf.Aggr && (src.Recv.Contains(leaf.Aid) || books != null) && (fam == 'A' || fam == '\0'))
                {
                    string own = leaf.NCat;
                    if (own == null || own == "box" || own == "bank" || own == "pos" || own == "cash")
                    {
                        cat = own ?? "cash";
                        // The reason names the books when there are any; otherwise it cites
                        // receipts.
                        why = books != null && books.Count > 0
                            ? ctx.L("صندوق أو بنك في " + Books(ctx, books), "Cash or bank account in " + Books(ctx, books))
                            : ctx.L("تُقبض فيه سندات القبض", "Receipts are deposited to it");
                    }
                }

                // The fallback order is: the name-derived category, then position. Under a stock
                // line the result is "inv", unless the name has a fixed phrase. Under a capital
                // line it is "ppe", unless TCtx holds any of the listed words. Revenue and expense
                // leaves become "rev", "crev", "cexp" or "exp", excluding TcVat and NwPlEither
                // names.
                if (cat == null)
                {
                    cat = leaf.NCat;
                    // An expense leaf with NwPlIncome words or a RevAbbr prefix stays null and is
                    // therefore skipped.
                    if (cat == null && !leaf.Aggr)
                    {
                        if (fam == 'A' && leaf.StockLine && leaf.N.IndexOf("اخر المده", StringComparison.Ordinal) < 0)
                            cat = "inv";
                        else if (fam == 'A' && leaf.CapLine && !Has(TCtx(leaf), new string[] { "ودائع", "وديعه", "تامين", "مقدم" }))
                            cat = "ppe";
                        else if (fam == 'R' && !Has(leaf.N, TcVat) && !Has(leaf.N, NwPlEither))
                            cat = Has(leaf.N, NwRevC) ? "crev" : "rev";
                        else if (fam == 'X' && !Has(leaf.N, TcVat) && !Has(leaf.N, NwPlEither))
                            cat = Has(leaf.N, NwExpC) ? "cexp" : Has(leaf.N, NwPlIncome) || RevAbbr(leaf) ? null : "exp";

                        if (cat != null)
                            why = ctx.L("مكانه تحت «" + FamAr(fam) + "»" + (cat == "inv" ? " في المخزون" : cat == "ppe" ? " في الأصول غير المتداولة" : ""),
                                "It is under " + FamEn(fam) + (cat == "inv" ? " in inventory" : cat == "ppe" ? " in non-current assets" : ""));
                    }
                    else if (cat != null && cat != "-")
                    {
                        // "Its name" is used when the leaf's own rule gave the category; otherwise
                        // the reason names the ancestor it inherited from.
                        why = ReferenceEquals(leaf.NFrom, leaf)
                            ? ctx.L("اسمه", "Its name")
                            : ctx.L("تحت «" + TLabel(ctx, leaf.NFrom) + "»", "It is under «" + TLabel(ctx, leaf.NFrom) + "»");
                    }
                }

                // A partner-group leaf arrives here with "part" and is dropped, as are excluded
                // "-" nodes.
                if (cat == null || cat == "-" || cat == "part") continue;
                // The indexer throws if a category has no definition, so every category produced
                // above needs an entry in NatDefs.
                NDef def = NatDefs[cat];
                if (def.Gate == "cust" && !withCust) continue;
                if (def.Gate == "emp" && !withEmp) continue;
                if (def.Gate == "pl" && !withPl) continue;
                // Positive balances are debit. A debit-natured account is reported only when Bal ≤
                // -min, and a credit-natured one only when Bal ≥ min. With min 1 and a debit
                // nature, -0.5 is skipped and -5 is reported.
                if (def.Dr ? leaf.Bal > -min : leaf.Bal < min) continue;
                found.Add(NatRaw(ctx, leaf, def, leaf.Bal, why, toWhen, leaf.Dr, leaf.Cr, leaf.Last));
            }

            // Units are the nodes whose PUnit is themselves, and they are judged on subtree totals
            // rather than their own balance.
            foreach (TNode unit in src.Nodes.Values.Where(x => x.Visited && ReferenceEquals(x.PUnit, x) && x.SMov > 0 && Math.Abs(x.SBal) >= min))
            {
                char fam = unit.Pos != '\0' ? unit.Pos : unit.Fam;
                // A unit whose own name yielded "draw" uses the draw definition. Other units use
                // "partA" in the asset family and "part" elsewhere.
                string key = unit.NCat == "draw" && ReferenceEquals(unit.NFrom, unit) ? "draw" : fam == 'A' ? "partA" : "part";
                NDef def = NatDefs[key];
                if (def.Dr ? unit.SBal > -min : unit.SBal < min) continue;

                List<TNode> moving = MovingLeaves(unit);
                string why = ReferenceEquals(unit.NFrom, unit) && unit.NCat == "part"
                    ? ctx.L("اسمه", "Its name")
                    : unit.Parent != null && unit.Parent.PGroup
                        ? ctx.L("تحت «" + TLabel(ctx, unit.Parent) + "»", "It is under «" + TLabel(ctx, unit.Parent) + "»")
                        : ctx.L("اسمه", "Its name");

                // Debit and credit are summed over the whole subtree with an explicit stack;
                // visiting order does not affect the sums.
                double dr = 0d;
                double cr = 0d;
                Stack<TNode> stack = new Stack<TNode>();
                stack.Push(unit);
                while (stack.Count > 0)
                {
                    TNode top = stack.Pop();
                    dr += top.Dr;
                    cr += top.Cr;
                    foreach (TNode kid in top.Kids)
                        stack.Push(kid);
                }

                Raw raw = NatRaw(ctx, unit, def, unit.SBal, why, toWhen, dr, cr, unit.SLast);
                // The account list appears only when something other than the unit itself moves.
                // It then shows at most 12 accounts, largest absolute balance first.
                if (moving.Count > 1 || moving.Count == 1 && !ReferenceEquals(moving[0], unit))
                {
                    raw.Facts.Add(F(ctx.L("حسابات الشريك", "The partner's accounts"), N0(moving.Count)));
                    foreach (TNode acc in moving.OrderByDescending(q => Math.Abs(q.Bal)).Take(12))
                        raw.Facts.Add(F(TLabel(ctx, acc), BalText(ctx, acc.Bal)));
                }
                found.Add(raw);
            }

            // The elapsed time covers loading, linking, the walk and both scans.
            run.Millis = sw.ElapsedMilliseconds;
            return found;
        }

        private static bool RevAbbr(TNode node)
        {
            // Both prefixes begin with a space, so a match depends on the stored name keeping its
            // leading space.
            Func<string, bool> abbr = n => n.StartsWith(" ا.", StringComparison.Ordinal) || n.StartsWith(" ا ", StringComparison.Ordinal);
            // The node's own name or its parent's name is enough.
            return abbr(node.N) || node.Parent != null && abbr(node.Parent.N);
        }

        private static Raw NatRaw(Ctx ctx, TNode node, NDef def, double bal, string why, string toW, double dr, double cr, DateTime? last)
        {
            // Zero or negative balances read as credit; Impact and the text use the absolute
            // amount.
            string side = bal > 0d ? ctx.L("مدين", "debit") : ctx.L("دائن", "credit");
            string nature = def.Dr ? ctx.L("مدينة", "debit") : ctx.L("دائنة", "credit");
            Raw raw = new Raw
            {
                Sev = def.Sev,
                Key = "A" + node.Aid.ToString(),
                Entity = "A" + node.Aid.ToString(),
                Group = def.Grp,
                Code = node.No,
                Subject = TName(ctx, node),
                Impact = Math.Abs(bal),
                Text = ctx.L(def.Ar + " رصيده " + side + " " + N2(Math.Abs(bal)) + " وطبيعته " + nature + ": " + def.CauseAr,
                    def.En + " with a " + side + " balance of " + N2(Math.Abs(bal)) + " although it is " + nature + " by nature: " + def.CauseEn)
            };
            raw.Facts.Add(F(ctx.L("رقم الحساب", "Account no."), node.No));
            raw.Facts.Add(F(ctx.L("الحساب", "Account"), raw.Subject));
            raw.Facts.Add(F(ctx.L("النوع", "Kind"), ctx.L(def.Ar, def.En)));
            raw.Facts.Add(F(ctx.L("طبيعته", "Normal balance"), nature));
            if (!string.IsNullOrEmpty(why))
                raw.Facts.Add(F(ctx.L("ما يدل على طبيعته", "Evidence"), why));
            raw.Facts.Add(F(ctx.L("الموضع", "Place"), TPath(ctx, node, false)));
            raw.Facts.Add(F(ctx.L("مجموع المدين", "Total debit"), N2(dr)));
            raw.Facts.Add(F(ctx.L("مجموع الدائن", "Total credit"), N2(cr)));
            raw.Facts.Add(F(ctx.L("الرصيد في ", "Balance at ") + toW, BalText(ctx, bal)));
            // With no movement date the fact is an empty string, not "-".
            raw.Facts.Add(F(ctx.L("آخر حركة", "Last movement"), last.HasValue ? Iso(last.Value) : ""));
            raw.Facts.Add(F(ctx.L("المعيار والعرض", "Standard and presentation"), ctx.L(def.StdAr, def.StdEn)));
            return raw;
        }

        /// <summary>
        /// Matching is an ordinal substring search that stops at the first hit. An empty word list
        /// gives false, and a null name throws.
        /// </summary>
        private static bool Has(string n, params string[] words)
        {
            foreach (string word in words)
                if (n.IndexOf(word, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        // ── family from the name alone: A assets, L liabilities, E equity, R revenue, X expenses ──
        private static char NameFam(string n)
        {
            // Each family word list sets its own bit, and only a single bit maps to a family. A
            // name matching both TwA and TwL gives 3, which means no family.
            int bits = 0;
            if (Has(n, TwA)) bits |= 1;
            if (Has(n, TwL)) bits |= 2;
            if (Has(n, TwE)) bits |= 4;
            bool rev = Has(n, TwR);
            bool exp = Has(n, TwX);
            // When both revenue and expense words appear, TwRs words cancel the family. Otherwise
            // the name counts as expense.
            if (rev && exp)
            {
                if (Has(n, TwRs)) return '\0';
                bits |= 16;
            }
            else
            {
                if (rev) bits |= 8;
                if (exp) bits |= 16;
            }
            switch (bits)
            {
                case 1: return 'A';
                case 2: return 'L';
                case 4: return 'E';
                case 8: return 'R';
                case 16: return 'X';
                default: return '\0';
            }
        }

        /// <summary>
        /// 1 is the balance sheet and 2 is the income statement, matching the codes StmtAr and
        /// StmtEn expect; any other letter gives 0.
        /// </summary>
        private static int StmtOfFam(char f)
        {
            switch (f)
            {
                case 'A':
                case 'L':
                case 'E':
                    return 1;
                case 'R':
                case 'X':
                    return 2;
                default:
                    return 0;
            }
        }

        private static string FamAr(char f)
        {
            switch (f)
            {
                case 'A': return "الموجودات";
                case 'L': return "المطلوبات";
                case 'E': return "حقوق الملكية";
                case 'R': return "الإيرادات";
                case 'X': return "المصروفات والتكاليف";
                default: return "";
            }
        }

        private static string FamEn(char f)
        {
            switch (f)
            {
                case 'A': return "assets";
                case 'L': return "liabilities";
                case 'E': return "equity";
                case 'R': return "revenue";
                case 'X': return "expenses and costs";
                default: return "";
            }
        }

        private static string StmtAr(int s)
        {
            switch (s)
            {
                case 2: return "قائمة الدخل";
                case 1: return "الميزانية";
                default: return "";
            }
        }

        private static string StmtEn(int s)
        {
            switch (s)
            {
                case 2: return "income statement";
                case 1: return "balance sheet";
                default: return "";
            }
        }

        /// <summary>
        /// This and AccsNomAr pass Cnt the same forms except the second one.
        /// </summary>
        private static string AccsAr(double n)
        {
            return Cnt(n, "حساب واحد", "حسابين", "حسابات", "حساباً", "حساب");
        }

        private static string AccsNomAr(double n)
        {
            return Cnt(n, "حساب واحد", "حسابان", "حسابات", "حساباً", "حساب");
        }

        private static string AccsEn(double n)
        {
            // The count is rounded first, so 1.4 reads as one account and 0 takes the plural.
            long count = (long)Math.Round(n);
            return N0(count) + (count == 1L ? " account" : " accounts");
        }

        private static string MovesAr(double n)
        {
            return Cnt(n, "حركة واحدة", "حركتين", "حركات", "حركة", "حركة");
        }

        // ── links the tree: parents, kids in account-number order, and the roots ──
        private static List<TNode> TLink(Dictionary<int, TNode> nodes)
        {
            // Type-32 nodes are marked Visited and never linked. Their children get FParent and,
            // like orphans and nodes with no parent id, stay parentless and so become roots.
            foreach (TNode node in nodes.Values)
            {
                if (node.Atype == 32)
                {
                    node.Visited = true;
                }
                else if (node.Paid > 0)
                {
                    TNode parent;
                    if (!nodes.TryGetValue(node.Paid, out parent))
                        node.Orphan = true;
                    else if (parent.Atype == 32)
                        node.FParent = true;
                    else
                    {
                        node.Parent = parent;
                        parent.Kids.Add(node);
                    }
                }
            }
            // Children are ordered by account number with an ordinal comparison, which fixes walk
            // order and subtree listing order.
            foreach (TNode node in nodes.Values)
                node.Kids.Sort((x, y) => string.CompareOrdinal(x.No, y.No));

            return nodes.Values
                .Where(n => n.Atype != 32 && n.Parent == null)
                .OrderBy(n => n.No, StringComparer.Ordinal)
                .ToList();
        }

        private static bool TAggrRoot(TNode root)
        {
            // A root counts as aggregation when its name contains the fixed word, or when it has
            // non-type-32 children and all of them are type 4.
            List<TNode> kids = root.Kids.Where(k => k.Atype != 32).ToList();
            if (root.N.IndexOf("تجميع", StringComparison.Ordinal) >= 0) return true;
            return kids.Count > 0 && kids.All(k => k.Atype == 4);
        }

        private static void TSide(TNode node, TNode par, char famUp, bool aggr)
        {
            node.Aggr = aggr;
            // These line flags are sticky: once set on an ancestor, they stay true for every
            // descendant.
            node.StockLine = Has(node.N, TcStock) || par != null && par.StockLine;
            node.ClearLine = Has(node.N, TcClear) || par != null && par.ClearLine;
            node.CapLine = Has(node.N, TcCap) || par != null && par.CapLine;
            node.Own = NameFam(node.N);
            // Pos takes only the inherited family and may stay empty, while Fam falls back to the
            // node's own name. For a root with no family word, a child named with a TwL word gets
            // Pos empty and Fam 'L', and its own children then inherit 'L'.
            node.Pos = aggr ? '\0' : par == null ? node.Own : famUp;
            node.Fam = aggr ? '\0' : par == null ? node.Own : famUp != '\0' ? famUp : node.Own;
        }
    }
}
