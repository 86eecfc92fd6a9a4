/*
 * Checks how customer and supplier cards and invoice-book fields link to accounts, and checks the
 * shape of the account tree. Each problem becomes a Raw finding, with a severity, key, group,
 * impact, subject, bilingual text and facts, and is handed to Emit under a category ("link",
 * "type", "dup" or "tidy") together with the number of accounts it covers. Each link is judged by
 * LinkBad against src.Nodes, while the tree checks walk the live node list. Serious cases get one
 * finding each. Minor ones are collected into lists and emitted at the end of each section as one
 * Agg summary. The shared switches are min, a balance threshold that is off when zero or negative;
 * idle, which also admits accounts with no movement; and nums, which turns on the empty-main
 * check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics;

public static partial class AiSkillData {
    /// <summary>
    /// ربط البطاقات والدفاتر بالحسابات، وشكل شجرة الحسابات (ربط خاطئ، خلط الأطراف،
    /// حسابات موقوفة، صفة مخالفة، تكرار، رئيسي فارغ).
    /// </summary>
    internal static void TreeLinks(Ctx c, TreeOut o, TreeSrc src, List<TNode> live,
                          double min, bool idle, bool nums,
                          string toW, Func<string, TNode?> homeOf,
                          string repAll, string repTree) {
        // §1 بطاقة عميل أو مورد تشير إلى حساب لا يصلح (غير موجود أو رئيسي أو في غير موضعه):
        // فواتيرها وسنداتها تُرحَّل إليه.
        var cards = src.Cards.Where(x => x.Aid != 0).ToList();
        // Only cards with a non-zero Aid are in this list. They are walked in ordinal name order
        // so the findings come out in a stable order. The same list is reused below for the
        // shared-account groups and for the twin lookup.
        foreach (var x in cards.OrderBy(x => x.Name, StringComparer.Ordinal)) {
            // LinkBad returns null when the recorded id is acceptable, and otherwise a code; this
            // method reacts to "miss", "main", "final" and "stop". It puts the matching node in g
            // when one exists.
            var bad = LinkBad(src.Nodes, x.Aid, out var g);
            // A card that points to a stopped account produces no finding in this loop.
            if (bad is null or "stop") continue;
            // When there is no node, the balance is summed from the src.Ghosts rows that carry the
            // same Aid. A visited node supplies its subtree total SBal, and any other node its own
            // Bal.
            double cb = g is null ? src.Ghosts.Where(t => t.Aid == x.Aid).Sum(t => t.Bal)
                                  : g.Visited ? g.SBal : g.Bal;
            // The movement count follows the same three-way choice as the balance just above:
            // Ghosts sum, SMov or Mov.
            int    cm = g is null ? src.Ghosts.Where(t => t.Aid == x.Aid).Sum(t => t.Mov)
                                  : g.Visited ? g.SMov : g.Mov;
            string rn = CardTypeName(c, x.Type);
            // Severity is warn when the account has movements or the problem is anything other
            // than "main". For example, bad "main" with cm 0 gives info, and bad "main" with cm 3
            // gives warn. The key is built from the card's Mid, so each card gives at most one
            // finding.
            var r = new Raw { Sev = cm > 0 || bad != "main" ? "warn" : "info",
                Key = $"C{x.Mid}:cardacc",
                Entity = $"M{x.Mid}", Group = "K:cardacc", Code = x.No, Impact = Math.Abs(cb),
                Subject = x.Name,
                Text = c.L($"بطاقة {rn} تشير إلى {LinkBadText(c, bad, g, x.Aid)}: فواتيره "
                         + $"وسنداته تُرحَّل إليه{LinkBadEffect(c, bad)}"
                         + (bad == "miss" ? "، وكشف حسابه وأعمار ديونه فارغة." : "."),
                           $"A {rn.ToLowerInvariant()} card that points to "
                         + $"{LinkBadText(c, bad, g, x.Aid)}: its invoices and vouchers post there"
                         + $"{LinkBadEffect(c, bad)}"
                         + (bad == "miss" ? ", and its statement and aging are empty." : ".")) };
            r.Facts.Add(F(c.L("نوع البطاقة", "Card type"), rn));
            // The card number fact is added only when the card has a number.
            if (x.No != "") r.Facts.Add(F(c.L("رقم البطاقة", "Card number"), x.No));
            // The raw id is always shown; the node's label is appended only when a node exists.
            r.Facts.Add(F(c.L("الحساب المسجّل (AID)", "Recorded account (AID)"),
                x.Aid.ToString(CultureInfo.InvariantCulture)
                + (g is null ? "" : $" {TLabel(c, g)}")));
            // The movement and balance fact appears only when the recorded account has at least
            // one movement.
            if (cm > 0) r.Facts.Add(F(c.L("حركات الحساب المسجّل", "Movements on the recorded account"),
                $"{N0(cm)} · {BalText(c, cb)}"));
            // حساب فرعي آخر بالاسم نفسه: اقتراح ملموس للنقل إليه
            string nk = FinAnalysisData.NormAr(x.Name).Trim();
            // Names shorter than 4 characters after normalisation get no suggestion. A candidate
            // must have another Aid, Type 0, not be visited, have no declared Style, not be of
            // class cust, supp, rev or exp, and have the same normalised name. When several match,
            // the highest Aid wins.
            var twin = nk.Length < 4 ? null : live
                .Where(t => t.Aid != x.Aid && t.Type == 0 && !t.Visited && !t.Style.HasValue
                         && t.Cls != "cust" && t.Cls != "supp" && t.Cls != "rev" && t.Cls != "exp"
                         && FinAnalysisData.NormAr(t.Name).Trim() == nk)
                .OrderByDescending(t => t.Aid).FirstOrDefault();
            if (twin is not null) {
                // Lists the distinct types of cards already linked to the suggested account, so
                // the reader sees whether another card uses it.
                var cards2 = cards.Where(t => t.Aid == twin.Aid).Select(t => CardTypeName(c, t.Type)).Distinct().ToList();
                r.Facts.Add(F(c.L("حساب فرعي بالاسم نفسه", "A sub-account with the same name"),
                    $"{TPath(c, twin, true)}{(cards2.Count > 0
                        ? c.L($" (مربوط ببطاقة {string.Join("، ", cards2)})",
                              $" (linked to a {string.Join(", ", cards2).ToLowerInvariant()} card)") : "")}"));
            }
            // The correction is given as text only; this finding carries no move instruction in
            // r.Fix.
            r.Facts.Add(F(c.L("التصحيح", "Fix"), c.L(
                $"اختاروا حسابها الفرعي الصحيح في بطاقة {rn} (دليل العملاء والموردين)",
                $"Pick its correct sub-account in the {rn.ToLowerInvariant()} card "
              + "(customers and suppliers directory)")));
            Emit(o, r, "link", new List<int>(), 1);
        }

        // §1ب حساب واحد تشير إليه بطاقة عميل وبطاقة مورد معاً، أو بطاقات أطراف عدّة:
        // كشف الحساب وأعمار الديون تخلط الأطراف معاً.
        foreach (var grp in cards.GroupBy(x => x.Aid).Where(g => g.Key != 0 && g.Count() > 1)) {
            // Groups whose id has no node are skipped, because each of those cards was already
            // reported as "miss" by the loop above.
            if (LinkBad(src.Nodes, grp.Key, out var g) == "miss") continue;
            var items = grp.ToList();
            // both is true when at least one customer card and at least one supplier card share
            // the account.
            bool both = items.Any(x => CardCust(x.Type)) && items.Any(x => CardSupp(x.Type));
            // Unless idle is set, a shared account with no movement produces no finding.
            if (((g!.Mov > 0) || idle) == false) continue;
            // Sharing between a customer and a supplier is info, because netting can be intended.
            // Sharing between parties of one side is warn only when the account moves. The side
            // named in the text comes from the first card's type.
            var r = AccRaw(c, g, "cardshare", both || g.Mov <= 0 ? "info" : "warn",
                Math.Abs(g.Bal),
                both
                    ? c.L($"حساب واحد لبطاقة عميل وبطاقة مورد معاً ({Cnt(items.Count, "بطاقة واحدة", "بطاقتان", "بطاقات", "بطاقة", "بطاقة")}): "
                        + "فواتير البيع والشراء تتقاص فيه، وهذا مقصود إن كان الطرف واحداً، "
                        + "وإلا فاجعلوا لكل بطاقة حسابها.",
                          $"One account for both a customer card and a supplier card "
                        + $"({N0(items.Count)} cards): sales and purchases net off in it. "
                        + "That is intended if it is the same party; otherwise give each card its own account.")
                    : c.L($"حساب واحد تشير إليه {Cnt(items.Count, "بطاقة واحدة", "بطاقتان", "بطاقات", "بطاقة", "بطاقة")} "
                        + $"من بطاقات {(CardCust(items[0].Type) ? "العملاء" : "الموردين")}: كشف الحساب وأعمار الديون والحد الائتماني تجمع الأطراف معاً "
                        + "فلا يُعرف رصيد كل منهم.",
                          $"One account for {N0(items.Count)} {CardTypeName(c, items[0].Type).ToLowerInvariant()} cards: the statement, "
                        + "aging and credit limit lump the parties together, so nobody's own balance is known."));
            // At most 25 cards are listed; each label is the card type, plus its number when it
            // has one.
            foreach (var x in items.Take(25))
                r.Facts.Add(F($"{CardTypeName(c, x.Type)}{(x.No != "" ? " " + x.No : "")}", x.Name));
            AddMoveFacts(c, r, g, false, toW);
            Emit(o, r, "link", new List<int>(), 1);
        }

        // §1ج حساب عميل بين حسابات موردين كثيرة تحت مجموعة واحدة (أو العكس):
        // إما أن البطاقة خطأ، أو الحساب في غير مكان أطرافه.
        foreach (var nd in live.Where(t => t.Cls == "cust" || t.Cls == "supp")) {
            // A node of class cust or supp acts as the group here. Only its leaf children are
            // counted and checked.
            var kids = nd.Kids.Where(t => t.Leaf).ToList();
            int nc = kids.Count(t => t.Cls == "cust"), ns = kids.Count(t => t.Cls == "supp");
            foreach (var g in kids) {
                // A child whose class is not "cust" takes the supplier side: home is ns and alien
                // is nc.
                int home = g.Cls == "cust" ? nc : ns;
                int alien = g.Cls == "cust" ? ns : nc;
                // A child is flagged only when the other side has at least 5 accounts and at least
                // four times as many as its own side, and it has no PlaceCover. For example, with
                // 12 suppliers and 3 customers, each customer is flagged (12 ≥ 12); with 4
                // customers, none is (12 < 16).
                if (alien < 5 || alien < 4 * home || g.PlaceCover is not null) continue;
                if (((g.Mov > 0) || idle) == false) continue;
                // The min threshold applies only to accounts with movement; an idle account
                // admitted by the flag passes whatever its balance.
                if (g.Mov > 0 && min > 0 && Math.Abs(g.Bal) < min) continue;
                bool cu = g.Cls == "cust";
                // Severity is warn when the account moves and info when it is idle. The text
                // quotes both counts and the group's label.
                var r = AccRaw(c, g, "cardmix", g.Mov > 0 ? "warn" : "info", Math.Abs(g.Bal),
                    c.L($"حساب {(cu ? "عميل" : "مورد")} (له بطاقة {(cu ? "عميل" : "مورد")}) بين حسابات "
                      + $"{(cu ? "الموردين" : "العملاء")} تحت «{TLabel(c, nd)}» ({N0(alien)} {(cu ? "مورداً" : "عميلاً")} "
                      + $"و{N0(home)} {(cu ? "عميل" : "مورد")}): مجموع "
                      + $"{(cu ? "الموردين" : "العملاء")} وكشوفهم وأعمار {(cu ? "الدائنين" : "المدينين")} تشمله، "
                      + $"ورصيده يُقاص معهم. إما أن البطاقة خطأ (الطرف {(cu ? "مورد" : "عميل")}) "
                      + $"فتُصحَّح، أو أنه {(cu ? "عميل" : "مورد")} فيُنقل إلى مكان {(cu ? "العملاء" : "الموردين")}.",
                        $"A {(cu ? "customer" : "supplier")} account (it has a {(cu ? "customer" : "supplier")} card) "
                      + $"among the {(cu ? "suppliers" : "customers")} under «{TLabel(c, nd)}» "
                      + $"({N0(alien)} {(cu ? "suppliers" : "customers")}, {N0(home)} {(cu ? "customer" : "supplier")}): "
                      + $"the {(cu ? "suppliers'" : "customers'")} total, statements and aging include it, "
                      + $"and its balance nets off against them. Either the card is wrong (the party is "
                      + $"a {(cu ? "supplier" : "customer")}) and should be corrected, or it is a "
                      + $"{(cu ? "customer" : "supplier")} and should move to where the "
                      + $"{(cu ? "customers" : "suppliers")} are."));
                r.Group = "K:cardmix";
                r.Facts.Add(F(c.L("الموضع الحالي", "Current place"), TPath(c, g, false)));
                // homeOf gives the node where accounts of this class belong. It is shown only when
                // it is not the current group.
                var home2 = homeOf(g.Cls);
                if (home2 is not null && !ReferenceEquals(home2, nd))
                    r.Facts.Add(F(c.L($"مكان {(cu ? "العملاء" : "الموردين")}", $"Where the {(cu ? "customers" : "suppliers")} are"), TPath(c, home2, true)));
                // FixParent gets null when the home is the current parent and the home node
                // otherwise. Its result becomes the move target, which makes this the only finding
                // in the method with a move in r.Fix.
                int np = FixParent(g, ReferenceEquals(home2, nd) ? null : home2);
                r.Fix = new AiSkFix { Kind = "move", Aid = g.Aid, ToParent = np };
                AddMoveFacts(c, r, g, false, toW);
                r.Facts.Add(F(c.L("التقارير المتأثرة", "Affected reports"),
                    c.L("مجاميع العملاء والموردين وكشوفهم وأعمار الديون، وتصنيف الذمم في التحليل المالي AI",
                        "Customer and supplier totals, statements and aging, and the receivables/payables lines of the AI financial analysis")));
                Emit(o, r, "link", new List<int>(), 1);
            }
        }

        // §1د خانة في دفتر فواتير تشير إلى حساب لا يصلح (غير موجود أو رئيسي أو موقوف):
        // ما رُحّل إليه يُذكر لكل حساب، وما لم يُرحَّل إليه بعد يُجمع في قائمة واحدة.
        var hits = new List<TRole>();
        // Holds the distinct account ids behind unposted fields; its size is the entity count of
        // the summary.
        var badIds = new HashSet<int>();
        // Only the first 25 unposted groups keep a fact row, while badBooks keeps counting past
        // that.
        var badRows = new List<KeyValuePair<string, string>>();
        // Counts unposted (type, option, account) groups rather than distinct books.
        int badBooks = 0;
        // Each group is one field slot of a book type pointing at one account id. Groups are
        // ordered by type, then by the first book's name.
        foreach (var grp in src.Roles.GroupBy(p => new { p.Tp, p.Opt, p.Aid })
                                     .OrderBy(g => g.Key.Tp).ThenBy(g => g.First().Book, StringComparer.Ordinal)) {
            var bad = LinkBad(src.Nodes, grp.Key.Aid, out var g);
            // Unlike the card loop, a stopped target is kept here.
            if (bad is null) continue;
            var first = grp.First();
            // The Hits of the first row stands for the whole group. A group with postings moves
            // all its rows into hits, to be reported per account.
            if (first.Hits > 0) { hits.AddRange(grp); continue; }
            badBooks++;
            badIds.Add(grp.Key.Aid);
            if (badRows.Count < 25)
                badRows.Add(new(
                    $"{first.Book} ({BookTypeName(c, first.Tp)}{c.L("، ", ", ")}"
                    + $"{(first.Docs > 0 ? c.L(MovesAr(first.Docs), $"{N0(first.Docs)} movements") : c.L("لم يُستعمل", "unused"))})",
                    RolesText(c, grp) + c.L(" ← ", " → ") + LinkBadText(c, bad, g, grp.Key.Aid)));
        }
        // Posted fields are regrouped by account, so each bad id gives one finding. Accounts with
        // the most documents overall come first.
        foreach (var grp in hits.GroupBy(p => p.Aid).OrderByDescending(g => g.Sum(p => p.Docs))) {
            var bad = LinkBad(src.Nodes, grp.Key, out var g);
            // Rows are regrouped per book slot and ordered by Hits, so books[0] is the slot that
            // posted the most.
            var books = grp.GroupBy(p => new { p.Tp, p.Opt }).Select(b => b.ToList())
                           .OrderByDescending(b => b[0].Hits).ToList();
            // One Hits value is taken per slot, so rows sharing a slot are not double counted. For
            // example, slots with 7 and 3 hits give posted 10.
            int posted = books.Sum(b => b[0].Hits);
            int nBooks = books.Count;
            // Severity is bad for "miss" and "final" and warn otherwise. With no node, Entity and
            // Code are empty and Impact is 0, and the subject shows the missing id instead of a
            // name.
            var r = new Raw {
                Sev = bad is "miss" or "final" ? "bad" : "warn",
                Key = $"B{grp.Key}", Entity = g is null ? "" : $"A{grp.Key}",
                Group = "K:bookacc", Code = g is null ? "" : g.No,
                Impact = g is null ? 0 : Math.Abs(g.Bal),
                Subject = g is null ? c.L("حساب غير موجود #", "Missing account #") + grp.Key : TName(c, g),
                Text = nBooks == 1
                    ? c.L((books[0].Count > 1 ? "الخانات " : "خانة ") + RolesText(c, books[0]) + " في دفتر "
                        + $"«{books[0][0].Book}» ({BookTypeName(c, books[0][0].Tp)}) تشير "
                        + $"إلى {LinkBadText(c, bad, g, grp.Key)}، "
                        + $"وقد رُحّل إليه من الدفتر {MovesAr(posted)}"
                        + $"{LinkBadEffect(c, bad)}.",
                          $"The {RolesText(c, books[0])}{(books[0].Count > 1 ? " fields" : " field")} of book "
                        + $"«{books[0][0].Book}» ({BookTypeName(c, books[0][0].Tp).ToLowerInvariant()}) "
                        + $"{(books[0].Count > 1 ? "point" : "points")} to "
                        + $"{LinkBadText(c, bad, g, grp.Key)}, and the "
                        + $"book has posted {N0(posted)} "
                        + $"{(posted == 1 ? "movement" : "movements")} there"
                        + $"{LinkBadEffect(c, bad)}.")
                    : c.L("خانات في " + (nBooks == 2 ? "دفترين" : N0(nBooks))
                        + " من دفاتر الفواتير تشير إلى "
                        + $"{LinkBadText(c, bad, g, grp.Key)}، "
                        + $"وقد رُحّل إليه منها {MovesAr(posted)}"
                        + $"{LinkBadEffect(c, bad)}.",
                          $"Fields in {N0(nBooks)} invoice books point to "
                        + $"{LinkBadText(c, bad, g, grp.Key)}, and they "
                        + $"have posted {N0(posted)} "
                        + $"{(posted == 1 ? "movement" : "movements")} there"
                        + $"{LinkBadEffect(c, bad)}.") };
            r.Facts.Add(F(c.L("الحساب المسجّل (AID)", "Recorded account (AID)"),
                $"{grp.Key.ToString(CultureInfo.InvariantCulture)}{(g is null ? "" : " " + TLabel(c, g))}"));
            // At most 25 slots are listed. In Arabic the plural word is used when Docs modulo 100
            // is 3 to 10 (for example 5 or 103) and the singular form otherwise (for example 11).
            foreach (var book in books.Take(25))
                r.Facts.Add(F($"{book[0].Book} ({BookTypeName(c, book[0].Tp)})",
                    $"{RolesText(c, book)} · {c.L("رُحّل منه إليه ", "posted to it ")}{N0(book[0].Hits)}"
                    + c.L($" من {N0(book[0].Docs)}"
                          + (book[0].Docs % 100 is >= 3 and <= 10 ? " حركات" : " حركة"),
                          $" of {N0(book[0].Docs)}"
                          + (book[0].Docs == 1 ? " movement" : " movements"))));
            // أكثر ما تشير إليه دفاتر النوع نفسه من حساب موجود: يُذكر ليقاس عليه التصحيح
            var r0 = books[0][0];
            // This finding's own book names are excluded, so the comparison comes only from other
            // books.
            var mine = new HashSet<string>(books.Select(b => b[0].Book));
            // Looks among other books of the same type for valid positive ids and picks the id
            // they reference most, counting every field of those books. On a tie, the first group
            // met is kept.
            var neigh = src.Roles.Where(p => p.Tp == r0.Tp && !mine.Contains(p.Book))
                .Where(p => p.Aid > 0 && src.Nodes.ContainsKey(p.Aid))
                .GroupBy(p => p.Aid).OrderByDescending(n => n.Count()).FirstOrDefault();
            // TryGetValue fetches the node so its label can be shown next to the role name of
            // books[0].
            if (neigh is not null && src.Nodes.TryGetValue(neigh.Key, out var ng))
                r.Facts.Add(F(c.L("في دفاتر النوع نفسه", "In books of the same type"),
                    $"«{RoleName(c, r0.Role)}» {TLabel(c, ng)}"
                    + c.L($" ({Cnt(neigh.Count(), "دفتر واحد", "دفتران", "دفاتر", "دفتراً", "دفتر")})",
                          $" ({N0(neigh.Count())}{(neigh.Count() == 1 ? " book)" : " books)")}")));
            r.Facts.Add(F(c.L("التصحيح", "Fix"), c.L("اختاروا الحساب الفرعي الصحيح للخانة في شاشة خصائص الدفاتر، "
                + "ثم انقلوا ما رُحّل إليه بقيد", "Pick the correct sub-account for the field in the "
                + "book properties screen, then move what was posted there with an entry")));
            // repAll is used when the account is missing or "final", and repTree for the other
            // codes.
            r.Facts.Add(F(c.L("التقارير المتأثرة", "Affected reports"),
                bad is "miss" or "final" ? repAll : repTree));
            Emit(o, r, "link", new List<int>(), 1);
        }
        // The summary is emitted only when at least one bad field has never been posted to.
        if (badBooks > 0) {
            var r = Agg(c, "bookidle", "info",
                c.L("خانات دفاتر تشير إلى حسابات لا تصلح ولم يُرحَّل إليها بعد",
                    "Book fields pointing to invalid accounts, not posted to yet"), 0,
                c.L($"{Cnt(badBooks, "خانة واحدة", "خانتان", "خانات", "خانة", "خانة")} في دفاتر الفواتير "
                  + $"تشير إلى حساب غير موجود أو رئيسي أو موقوف ولم يُرحَّل إليه منها "
                  + $"شيء بعد: صحّحوها في شاشة خصائص الدفاتر، فإن استُعملت الخانة يوماً رُحّلت فواتيرها إلى حيث لا تُجمَّع.",
                    $"{N0(badBooks)} invoice-book fields point to a missing, main or stopped account and nothing "
                  + $"has been posted there from them yet: correct them in the book properties screen, "
                  + $"because once a field is used its invoices post where they are not added up."));
            foreach (var kv in badRows) r.Facts.Add(F(kv.Key, kv.Value));
            // The entity count is the number of distinct accounts, not of fields. For example,
            // three fields pointing at one missing id give badBooks 3 and a count of 1.
            Emit(o, r, "link", new List<int>(), badIds.Count);
        }

        // §2 حساب موقوف وعليه رصيد: الإيقاف لإغلاقه، ورصيده باقٍ في التقارير بلا تسوية.
        foreach (var g in live.Where(t => t.Stopped && t.Bal != 0 && (min <= 0 || Math.Abs(t.Bal) >= min))
                              .OrderByDescending(t => Math.Abs(t.Bal)).ToList()) {
            // Covers every stopped account with a non-zero balance that passes min, largest
            // balances first. These findings go under the "type" category.
            var r = AccRaw(c, g, "stopbal", "warn", Math.Abs(g.Bal),
                c.L($"حساب موقوف في بطاقته وعليه رصيد {BalText(c, g.Bal)}: الإيقاف لإغلاق الحساب، ورصيده باقٍ في ميزان المراجعة والميزانية"
                  + (g.Cls is "cust" or "supp" ? " وكشوف الأعمار" : "")
                  + " بلا تسوية. سوّوا الرصيد بقيد إلى حسابه الصحيح ثم أوقفوه، أو أعيدوا تفعيله إن أُوقف خطأً.",
                    $"A stopped account with a balance of {BalText(c, g.Bal)}: stopping is meant to close the "
                  + $"account, yet its balance stays in the trial balance and balance sheet"
                  + (g.Cls is "cust" or "supp" ? " and the aging reports" : "")
                  + " unsettled. Settle it with an entry to its proper account and then stop it, or "
                  + "reactivate it if it was stopped by mistake."));
            r.Facts.Add(F(c.L("الصفة في البطاقة", "Nature in the card"), StyleName(c, g.Style)));
            r.Facts.Add(F(c.L("الموضع الحالي", "Current place"), TPath(c, g, false)));
            AddMoveFacts(c, r, g, false, toW);
            Emit(o, r, "type", new List<int>(), 1);
        }

        // §3 الصفة المعلنة في البطاقة (مدين/دائن) تخالف رصيد الحساب أو نوعه.
        var natCards = new List<TNode>();
        // Only accounts with a declared Style are checked, largest balances first.
        foreach (var g in live.Where(t => t.Style.HasValue)
                              .OrderByDescending(t => Math.Abs(t.Bal))) {
            // Style 1 means debit; any other value is read as credit.
            char exp    = g.Style == 1 ? 'D' : 'C';
            // Balances within ±0.01 count as zero. For example, 0.005 gives '\0' and is never a
            // contradiction.
            char actual = g.Bal > 0.01 ? 'D' : g.Bal < -0.01 ? 'C' : '\0';
            // kindN is the nature implied by the account's class, or '\0' when the class implies
            // none.
            char kindN  = ClsNature(g.Cls);
            if (actual != '\0' && actual != exp) {
                // When the balance contradicts the card but agrees with the class, only the card
                // is wrong, so the account joins the summary. For example, card credit, balance
                // 200 (so 'D') and class nature 'D' puts it in natCards.
                if (kindN == actual) natCards.Add(g);
                else if (kindN == '\0' && (min <= 0 || Math.Abs(g.Bal) >= min)) {
                    // A class with no nature of its own gives an individual finding, subject to
                    // min. If the class agrees with the card while the balance opposes both,
                    // nothing is emitted here.
                    var r = AccRaw(c, g, "natbal", "warn", Math.Abs(g.Bal),
                        c.L("صفته في بطاقته «" + StyleName(c, g.Style) + "» ورصيده " + BalText(c, g.Bal)
                          + ": رصيده بعكس الصفة التي أعلنتها الشركة له، فإما قُيّدت حركات في غير جانبها "
                          + "(راجعوا أكبرها في كشف الحساب)، أو أن الصفة خطأ فتُصحَّح في البطاقة.",
                            "Its card says «" + StyleName(c, g.Style) + "» but its balance is " + BalText(c, g.Bal)
                          + ": the balance is against the nature the company declared for it, so either movements "
                          + "were posted to the wrong side (check the largest in the account statement) or the "
                          + "nature is wrong and should be corrected in the card."));
                    r.Facts.Add(F(c.L("الصفة في البطاقة", "Nature in the card"), StyleName(c, g.Style)));
                    r.Facts.Add(F(c.L("الموضع الحالي", "Current place"), TPath(c, g, false)));
                    AddMoveFacts(c, r, g, false, toW);
                    Emit(o, r, "type", new List<int>(), 1);
                }
            } else if (kindN != '\0' && kindN != exp && (g.Mov > 0 | idle)) {
                // This branch is also reached when the balance matches the card; the account is
                // added only when its class nature differs from the card and it moves or idle is
                // set.
                natCards.Add(g);                                                    // رصيدٌ صفرٌ وهي تخالف نوعه
            }
        }
        if (natCards.Count > 0) {
            // Impact is the sum of the absolute balances. Up to 25 accounts are listed with their
            // card nature, class label from TreeCls and balance.
            var r = Agg(c, "natcard", "info",
                c.L("صفة الحساب في البطاقة تخالف نوعه", "Card nature that contradicts the account kind"),
                natCards.Sum(t => Math.Abs(t.Bal)),
                c.L((natCards.Count == 1 ? "حساب واحد صفته" : AccsNomAr(natCards.Count) + " صفتها")
                  + " في البطاقة (مدين أو دائن) تخالف ما " + (natCards.Count == 1 ? "هو" : "هي")
                  + " عليه (عميل «دائن»، مورد أو مجمع إهلاك «مدين»…)، ورصيد" + (natCards.Count == 1 ? "ه" : "ها")
                  + " لا يخالف نوع" + (natCards.Count == 1 ? "ه" : "ها")
                  + ": الصفة لا تدخل حساب التقارير، فصحّحوها في البطاقة لكي لا تضلّل من يقرؤها.",
                    AccsEn(natCards.Count) + " have a card nature (debit or credit) that contradicts what they are "
                  + "(a customer as «credit», a supplier or accumulated depreciation as «debit»…) while the balance "
                  + "does not contradict the kind: the nature does not enter any report's figures, so correct it "
                  + "in the card so it does not mislead."));
            foreach (var t in natCards.Take(25))
                r.Facts.Add(F(TLabel(c, t), c.L("الصفة ", "Nature ") + StyleName(c, t.Style) + " · "
                    + c.L(TreeCls[t.Cls].Ar, TreeCls[t.Cls].En) + " · " + BalText(c, t.Bal)));
            Emit(o, r, "type", new List<int>(), natCards.Count);
        }

        // §4 أكثر من حساب بالاسم نفسه تحت الأب نفسه: الحركة والرصيد موزّعان بينها.
        var dupG = new List<List<TNode>>();
        // Only Type 1 nodes are grouped, by parent and exact name. Unlike the twin search, names
        // are not normalised here.
        foreach (var grp in live.Where(t => t.Type == 1)
                                .GroupBy(t => new { t.Parent, t.Name })
                                .Where(g => g.Count() > 1)) {
            // Every name in a group is equal and OrderBy is stable, so items keeps its live order
            // and items[0] is the first copy met.
            var items = grp.OrderBy(t => t.Name, StringComparer.Ordinal).ToList();
            // A leaf is busy when it has movements of its own; any other node is busy when its
            // subtree has movements.
            int busy = items.Count(t => (t.Leaf ? t.Mov : t.SMov) > 0);
            // Groups with fewer than two busy copies go to the summary list, and only when one
            // copy moves or idle is set; they get no individual finding.
            if (busy < 2) { if ((busy > 0 || idle)) dupG.Add(items); continue; }
            // Signed balances are summed before the absolute value is taken. For example, copies
            // at +300 and −100 give 200.
            double bal = Math.Abs(items.Sum(t => t.Leaf ? t.Bal : t.SBal));
            // The threshold is checked against the absolute combined balance of all copies.
            if (!(min <= 0) && bal < min) continue;
            var first = items[0];
            // Severity is warn from a combined balance of 1 upward. The key joins up to three
            // account numbers, for example "D1101-1102". The text depends on whether the first
            // copy is a leaf.
            var r = new Raw { Sev = bal >= 1 ? "warn" : "info",
                Key = "D" + String.Join("-", items.Take(3).Select(t => t.No)),
                Entity = $"A{first.Aid}", Group = "K:dup", Code = first.No, Impact = bal,
                Subject = TName(c, first),
                Text = first.Leaf
                    ? c.L(AccsNomAr(items.Count) + " بالاسم نفسه تحت «" + TLabel(c, first.Parent) + "» "
                        + "وعلى كل منها حركة: الحركة والرصيد موزّعان بينها، فكشف كل منها ناقص"
                        + (first.Cls is "cust" or "supp" ? " وأعمار الديون والحد الائتماني لا تُظهر رصيد الطرف كاملاً" : "")
                        + ". إن كانت لطرف واحد فانقلوا رصيد المكرر بقيد إلى حساب واحد وأوقفوه، وإلا فميّزوا أسماءها.",
                          AccsEn(items.Count) + " with the same name under «" + TLabel(c, first.Parent) + "», "
                        + "each with movements: movements and balance are split between them, "
                        + "so each statement is incomplete" + (first.Cls is "cust" or "supp"
                        ? " and the aging and credit limit do not show the party's full balance" : "") + ". If they are one party, "
                        + "move the duplicate's balance to one account with an entry and stop it; "
                        + "otherwise give them distinct names.")
                    : c.L(AccsNomAr(items.Count) + " رئيسية بالاسم نفسه تحت «" + TLabel(c, first.Parent) + "» "
                        + "وتحت كل منها حسابات عليها حركة: الباب الواحد مقسوم على مجموعين في ميزان "
                        + "المراجعة والقوائم. انقلوا حسابات المكرر إلى أحدهما.",
                          AccsEn(items.Count) + " main accounts with the same name under «" + TLabel(c, first.Parent) + "», "
                        + "each with moving accounts under it: one heading is split into two "
                        + "totals in the trial balance and statements. Move the duplicate's accounts under one of them.") };
            // Each listed copy shows its own figures when it is a leaf and its subtree figures
            // otherwise, plus its last movement date when there is one.
            foreach (var t in items.Take(25)) {
                double tb = t.Leaf ? t.Bal : t.SBal;
                int tm = t.Leaf ? t.Mov : t.SMov;
                DateTime? tl = t.Leaf ? t.Last : t.SLast;
                r.Facts.Add(F(TLabel(c, t), $"{BalText(c, tb)} · {c.L(MovesAr(tm), $"{N0(tm)} " + (tm == 1 ? "movement" : "movements"))}"
                    + (tl.HasValue ? c.L(" · آخرها ", " · last ") + Iso(tl.Value) : "")));
            }
            r.Facts.Add(F(c.L("الموضع", "Place"), TPath(c, first, false)));
            // The entity count is the number of copies in the group.
            Emit(o, r, "dup", new List<int>(), items.Count);
        }
        // المكررات التي لا حركة على مكررها: قائمة واحدة مجمّعة
        if (dupG.Count > 0) {
            // dA is the total number of accounts across all idle duplicate groups.
            int dA = dupG.Sum(g => g.Count);
            // Impact adds the absolute subtree balance of each group.
            var r = Agg(c, "dupidle", "info",
                c.L("حسابات مكررة لا حركة على مكررها", "Duplicate accounts whose copy has no movement"),
                dupG.Sum(g => Math.Abs(g.Sum(t => t.SBal))),
                c.L($"{N0(dupG.Count)} {(dupG.Count == 1 ? "اسم مكرر" : "أسماء مكررة")} "
                  + $"تحت الأب نفسه ({AccsNomAr(dA)}) وليس على المكرر "
                  + "حركة: أوقفوا المكرر أو احذفوه لكي لا تُسجَّل عليه حركة بالخطأ فيتوزّع "
                  + "الرصيد.",
                    N0(dupG.Count) + " names repeated under the same parent ("
                  + AccsEn(dA) + ") where the copy has no movement: stop or delete the copy "
                  + "so nothing is posted to it by mistake and splits the balance."));
            // At most 25 groups are listed, ordered by name. Each one shows every copy as parent
            // label/name.
            foreach (var g in dupG.OrderBy(g => g[0].Name, StringComparer.Ordinal).Take(25))
                r.Facts.Add(F(TName(c, g[0]), String.Join(c.L("، ", ", "),
                    g.Select(t => $"{TLabel(c, t.Parent)}/{t.Name}"))));
            Emit(o, r, "dup", new List<int>(), dA);
        }
        // §5 حسابات رئيسية بلا حسابات تحتها
        if (nums) {
            // Runs only when nums is set. A main account qualifies when it has no children and no
            // subtree movement.
            var empty = live.Where(t => t.Main && t.SMov == 0 && t.Kids.Count == 0)
                            .OrderBy(t => t.Name, StringComparer.Ordinal).ToList();
            if (empty.Count > 0) {
                var r = Agg(c, "emptymain", "info",
                    c.L("حسابات رئيسية بلا حسابات تحتها", "Main accounts with nothing under them"), 0,
                    c.L((empty.Count == 1 ? "حساب رئيسي واحد" : AccsNomAr(empty.Count) + " رئيسية")
                      + " بلا أي حساب تحت" + (empty.Count == 1 ? "ه" : "ها")
                      + ": تظهر صفوفاً فارغة في ميزان المراجعة والقوائم بالمستوى. أضيفوا تحتها "
                      + "حساباتها أو احذفوها إن لم تعد لازمة.",
                        N0(empty.Count) + (empty.Count == 1 ? " main account has" : " main accounts have")
                      + " no account under them: they show as empty rows in the trial balance and the "
                      + "statements by level. Add their accounts under them or delete them if they "
                      + "are no longer needed."));
                foreach (var g in empty.Take(25))
                    r.Facts.Add(F(TLabel(c, g), TPath(c, g, false)));
                // Listed under the "tidy" category, counting one entity per empty main account.
                Emit(o, r, "tidy", new List<int>(), empty.Count);
            }
        }
    }
}
