/*
 * Builds a preview plan for moving an account, together with everything under it, to another main
 * parent, or for switching that branch's closing-statement account. FxBuild reads tblAccounts and
 * tblFinalAcc inside the caller's transaction and links them into an in-memory tree. It then
 * checks the request and computes new parent, level, final account and, optionally, number for
 * each node of the branch. It keeps only the rows that really change and signs them with a SHA1
 * hash. The helpers below build the parent choices, the next free number, ancestry checks and
 * display labels, plus small SQL and naming utilities shared by the partial class.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Visual.Analytics
{
// =====================================================================
//  تصحيح الشجرة — نقل حساب إلى حساب رئيسي آخر أو إلى حساب ختامي آخر.
//
//  الشجرة: tblAccounts (AID ← PAID، والختامي FAID1 ← tblFinalAcc).
//    • PAID يحدد موقع الحساب في الشجرة (الأب الرئيسي).
//    • FAID يحدد القائمة الختامية التي يظهر فيها الحساب.
//    • ANo هو رقم الحساب، وقد يكون مشتقاً من رقم أبيه.
//  العملية تنقل الفرع كاملاً (الحساب وما تحته)، لا حقلاً واحداً.
//
//  لا يُمَسّ tblVouchers ولا أي مستند: المبالغ لا تتغير، بل موضع الحساب في
//  التقارير. ولكل خطة توقيع (SHA1) على الصفوف التي ستتغيّر.
// =====================================================================
public static partial class AiSkillData
{

    // ــــــــــــ معاينة تغيير الأب ـــــــــــ
    static FxPlan FxBuild(SqlConnection conn, SqlTransaction tran, AiSkFixReq q, bool ar)
    {
        // Every message is built in both languages, and L keeps the Arabic text when ar is true
        // and the English otherwise.
        var L = (Func<string, string, string>)(delegate (string x, string e) { return ar ? x : e; });
        var plan = new FxPlan();
        var re = plan.P;
        // Any Kind other than "final" is treated as a move, so mv is true for unknown or empty
        // kinds too.
        re.Kind = q.Kind == "final" ? "final" : "move";
        re.Aid = q.Aid;
        re.Parent = q.Parent;
        // A non-positive Final is stored as -1 in the preview and means "leave final accounts
        // alone" in the checks further down.
        re.Final = q.Final > 0 ? q.Final : -1;
        bool mv = re.Kind == "move";

        var nodes = new Dictionary<int, FxNode>();
        var finals = new Dictionary<int, FxFinal>();

        using (var cmd = new SqlCommand("SELECT AID, ISNULL(PAID,0), ISNULL(ANo,N''), ISNULL(ANa,N''), ISNULL(ENa,N''), ISNULL(Alvl,0), ISNULL(AType,0), ISNULL(FAID1,0) FROM dbo.tblAccounts", conn, tran))
        {
            cmd.CommandTimeout = 120;
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                {
                    // The ISNULL defaults in the query keep the Convert calls away from DBNull.
                    // RawNo keeps the stored number untrimmed so that row comparisons and the
                    // signature see the exact old value.
                    var n = new FxNode { Aid = Convert.ToInt32(rd.GetValue(0)), Paid = Convert.ToInt32(rd.GetValue(1)), RawNo = Convert.ToString(rd.GetValue(2)), Ar = Convert.ToString(rd.GetValue(3)).Trim(), En = Convert.ToString(rd.GetValue(4)).Trim(), Lvl = Convert.ToInt32(rd.GetValue(5)), Type = Convert.ToInt32(rd.GetValue(6)), Faid = Convert.ToInt32(rd.GetValue(7)) };
                    n.No = n.RawNo.Trim();
                    // N joins the normalized Arabic and English names, and the stock keyword test
                    // on the branch runs against it.
                    n.N = FinAnalysisData.NormAr(n.Ar) + FinAnalysisData.NormAr(n.En);
                    nodes[n.Aid] = n;
                }
        }
        using (var cmd = new SqlCommand("SELECT FAID, ISNULL(FANo,N''), ISNULL(ANa,N''), ISNULL(ENa,N''), ISNULL(FAType,0) FROM dbo.tblFinalAcc", conn, tran))
        using (var rd = cmd.ExecuteReader())
            while (rd.Read())
            {
                var f = new FxFinal { Id = Convert.ToInt32(rd.GetValue(0)), No = Convert.ToString(rd.GetValue(1)).Trim(), Ar = Convert.ToString(rd.GetValue(2)).Trim(), En = Convert.ToString(rd.GetValue(3)).Trim(), Type = Convert.ToInt32(rd.GetValue(4)) };
                finals[f.Id] = f;
            }

        // الربط والترتيب — ترتيب الأبناء حسب رقم الحساب
        foreach (var n in nodes.Values)
        {
            FxNode p;
            // A node whose parent is itself or is missing is not linked. It stays with Parent
            // null, so FxReaches and FxPath can detect it as cut off.
            if (n.Paid > 0 && n.Paid != n.Aid && nodes.TryGetValue(n.Paid, out p))
            {
                n.Parent = p;
                p.Kids.Add(n);
            }
        }
        // Children are sorted by number so that pushing them in reverse onto a stack pops them in
        // ascending order. For example, kids 1203 and 1201 are visited as 1201 then 1203.
        foreach (var n in nodes.Values)
            n.Kids.Sort(delegate (FxNode a, FxNode b) { return string.CompareOrdinal(a.No, b.No); });

        // Maps a final account id to a statement style: 0 when the id is unset or unknown, 1 when
        // its FAType is 0 (balance sheet), 2 for any other type (income statement).
        Func<int, int> styleOf = delegate (int f)
        {
            FxFinal fa;
            return f > 0 && finals.TryGetValue(f, out fa) ? (fa.Type == 0 ? 1 : 2) : 0;
        };

        FxNode self;
        // A node of Type 32 is refused exactly like an absent one.
        if (!nodes.TryGetValue(q.Aid, out self) || self.Type == 32)
            { re.Blocked = L("الحساب غير موجود في شجرة الحسابات.", "The account is not in the chart of accounts."); return plan; }
        re.Account = FxLabel(ar, self);
        re.FromPath = FxPath(ar, self, false);

        // الفرع كاملاً (الحساب وما تحته) مع علامة المخزون لكل عقدة
        var sub = new List<FxNode>();
        var hasStock = new Dictionary<int, bool>();
        var seen = new HashSet<int>();
        var st = new Stack<FxNode>();
        st.Push(self);
        while (st.Count > 0)
        {
            var n = st.Pop();
            // The seen set stops the walk from repeating or looping if the stored parent links
            // contain a cycle.
            if (!seen.Add(n.Aid)) continue;
            sub.Add(n);
            // The stock flag is inherited from a flagged parent but never from self. A child of a
            // stock-named account under the moved account is flagged; the moved account itself is
            // never flagged.
            hasStock[n.Aid] = n != self && (Has(n.N, TcStock) || (n.Parent != null && n.Parent != self && hasStock.ContainsKey(n.Parent.Aid) && hasStock[n.Parent.Aid]));
            for (int i = n.Kids.Count - 1; i >= 0; i--)
                if (!seen.Contains(n.Kids[i].Aid)) st.Push(n.Kids[i]);
        }
        // inSub holds the whole branch, so no node in it can be offered or accepted as the new
        // parent.
        var inSub = new HashSet<int>(sub.Select(delegate (FxNode x) { return x.Aid; }));

        if (mv) re.Parents = FxParents(ar, nodes, inSub, q.SugParent);
        re.Finals = finals.Values.OrderBy(delegate (FxFinal f) { return f.No; }, StringComparer.Ordinal).ThenBy(delegate (FxFinal f) { return f.Id; })
            .Select(delegate (FxFinal f) { return new AiSkFixOpt { Id = f.Id, Text = (f.No != "" ? f.No + " " : "") + (ar ? (f.Ar != "" ? f.Ar : f.En) : (f.En != "" ? f.En : f.Ar)), Group = f.Type == 0 ? L("الميزانية", "Balance sheet") : L("قائمة الدخل", "Income statement"), Sug = f.Id == q.SugFinal }; }).ToList();

        FxNode up = null;
        if (mv)
        {
            // The checks run in order and only the first failure is reported. Requirements: a
            // parent id is given, it exists with Type 2, it lies outside the branch, its chain
            // reaches a root, and it is not already the parent.
            if (q.Parent <= 0) { re.Blocked = L("اختاروا الأب الجديد.", "Choose the new parent."); }
            else if (!nodes.TryGetValue(q.Parent, out up) || up.Type != 2) { re.Blocked = L("الأب الجديد يجب أن يكون حساباً رئيسياً موجوداً.", "The new parent must be an existing main account."); }
            else if (inSub.Contains(up.Aid)) { re.Blocked = L("لا يُنقل الحساب تحت نفسه ولا تحت حساب من حساباته.", "An account cannot move under itself or under one of its own accounts."); }
            else if (!FxReaches(up)) { re.Blocked = L("الأب الجديد خارج الشجرة (أبوه مفقود أو في حلقة).", "The new parent is outside the tree (its parent is missing or in a loop)."); }
            else if (self.Paid == up.Aid) { re.Blocked = L("الحساب تحت هذا الأب الآن.", "The account is already under this parent."); }
            if (up != null && string.IsNullOrEmpty(re.Blocked)) re.ToPath = FxPath(ar, up, true);
        }
        FxFinal nf = null;
        // This runs for both kinds. A move may also change the final account, but only when a
        // positive Final is sent.
        if (q.Final > 0 && !finals.TryGetValue(q.Final, out nf) && string.IsNullOrEmpty(re.Blocked))
            re.Blocked = L("الحساب الختامي المختار غير موجود.", "The chosen final account does not exist.");
        // Only the "final" kind insists on a final account; a move without one keeps every final
        // account.
        if (!mv && nf == null && string.IsNullOrEmpty(re.Blocked))
            re.Blocked = L("اختاروا الحساب الختامي.", "Choose the final account.");
        if (!string.IsNullOrEmpty(re.Blocked)) return plan;

        // المستويات
        var lvl = new Dictionary<int, int>();
        if (mv)
        {
            // Levels are rebuilt from the new parent downward. sub is in preorder, so each
            // parent's new level is already set before its children are reached. Example: parent
            // level 2 gives self 3 and grandchildren 5.
            lvl[self.Aid] = up.Lvl + 1;
            foreach (var n in sub)
                if (n != self) lvl[n.Aid] = lvl[n.Parent.Aid] + 1;
        }
        // الختاميات: الجديد يبسط الأصل على كامل الفرع، لكن حسابات المخزون تبقى في ختاميها (طريقة الجرد الدوري)
        var nfi = new Dictionary<int, int>();
        int keep = 0;
        if (nf != null)
        {
            // want is the statement style of the chosen final account, using the same 1/2 coding
            // as styleOf.
            int want = nf.Type == 0 ? 1 : 2;
            foreach (var n in sub)
            {
                if (n.Faid == nf.Id) continue;
                int cur = styleOf(n.Faid);
                // The moved account always takes the new final, and this check comes before the
                // style test. Descendants only take it when their current style differs.
                if (n == self) { nfi[n.Aid] = nf.Id; continue; }
                if (cur == want) continue;                                        // من نوع الختامي نفسه
                // A stock descendant that already has a final account keeps it and is counted in
                // keep. Example: moving to an income-statement final (want 2), a stock child
                // linked to a balance-sheet final (cur 1) stays put.
                if (hasStock[n.Aid] && cur != 0) { keep++; continue; }            // مخزون في قائمته
                nfi[n.Aid] = nf.Id;
            }
        }
        // الأرقام — ترقيم الشركة: رقم الحساب يتكوّن من رقم أبيه + لاحقة
        var newNo = new Dictionary<int, string>();
        if (mv)
        {
            // Pairs of numbered accounts with a numbered parent, both outside Type 32, serve as
            // the sample for detecting the chart's numbering habit.
            var companyNo = nodes.Values.Where(delegate (FxNode x) { return x.Parent != null && x.Parent.Type != 32 && x.Type != 32 && x.No != "" && x.Parent.No != ""; }).ToList();
            Func<FxNode, bool> prefixOfParent = delegate (FxNode x) { return x.No.Length > x.Parent.No.Length && x.No.StartsWith(x.Parent.No, StringComparison.Ordinal); };
            var prefOk = companyNo.Where(prefixOfParent).ToList();
            // Company style needs at least 20 pairs and at least 85% of them prefixed by the
            // parent's number. Example: 40 of 45 gives 88.9%, which is true; 15 of 15 is false
            // because the sample is too small.
            bool companyStyle = companyNo.Count >= 20 && prefOk.Count * 100.0 / companyNo.Count >= 85.0;
            if (up.No == "")
                re.RenumberText = L("الأب الجديد بلا رقم، فيبقى رقم الحساب كما هو.", "The new parent has no number, so the account keeps its number.");
            else if (self.No.Length > up.No.Length && self.No.StartsWith(up.No, StringComparison.Ordinal))
                re.RenumberText = L("رقمه يتبع أباه الجديد، فلا يتغيّر.", "Its number already follows the new parent.");
            else
            {
                // Descendants keep their suffix after the old prefix. Example: self 1203 with new
                // number 2105 turns child 120305 into 210505. A child not starting with 1203 keeps
                // its number.
                string nn = FxNextNo(nodes, up, self);
                newNo[self.Aid] = nn;
                if (self.No != "")
                    foreach (var n in sub)                                       // الأبناء تغيّر بادئتهم
                        if (n != self && n.No.Length > self.No.Length && n.No.StartsWith(self.No, StringComparison.Ordinal))
                            newNo[n.Aid] = nn + n.No.Substring(self.No.Length);
                // لا تصادم مع رقم قائم ولا بين الأرقام الجديدة نفسها
                var taken = new Dictionary<string, FxNode>(StringComparer.OrdinalIgnoreCase);
                // taken lists existing numbers apart from those about to be replaced, so a branch
                // number that is being freed does not count as a clash.
                foreach (var n in nodes.Values) if (n.No != "" && !newNo.ContainsKey(n.Aid) && !taken.ContainsKey(n.No)) taken[n.No] = n;
                string clash = null; FxNode who = null; var seenNo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in newNo)
                {
                    // A clash is a new number longer than MaxPerSkill, one already held by an
                    // account outside the renumbered set, or a duplicate among the new numbers.
                    // Comparison ignores case.
                    if (kv.Value.Length > AiSkillData.MaxPerSkill || taken.TryGetValue(kv.Value, out who) || !seenNo.Add(kv.Value)) { clash = kv.Value; break; }
                }
                // On any clash no number changes at all; the move itself can still go ahead.
                if (clash != null) { re.RenumberText = L("لا يمكن إعطاؤه رقماً جديداً: الرقم " + clash + " مستعمل" + (who != null ? " للحساب «" + FxLabel(ar, who) + "»" : "") + ".", "It cannot get a new number: " + clash + " is already used" + (who != null ? " by «" + FxLabel(ar, who) + "»" : "") + "."); newNo.Clear(); }
                else
                {
                    re.CanRenumber = true; re.NewNo = nn;
                    re.RenumberText = L("رقم جديد تحت أبيه الجديد: " + nn + (newNo.Count > 1 ? "، وتأخذ أرقام " + AccsAr(newNo.Count - 1) + " تحته البادئة نفسها" : "") + (companyStyle ? " (ترقيم الشركة: رقم الحساب يبدأ برقم أبيه)" : "") + ".",
                        "A new number under the new parent: " + nn + (newNo.Count > 1 ? ", and " + AccsEn(newNo.Count - 1) + " under it take the same prefix" : "") + (companyStyle ? " (company numbering: an account number starts with its parent's)" : "") + ".");
                }
            }
            // Renumber 1 forces renumbering and -1 leaves it to companyStyle. Any other value
            // turns it off, and so does a failed CanRenumber.
            re.Renumber = re.CanRenumber && (q.Renumber == 1 || (q.Renumber == -1 && companyStyle));
            if (!re.Renumber) newNo.Clear();
        }
        foreach (var n in sub)
        {
            // Each row pairs old and new values. Only the moved account gets a new parent id;
            // descendants keep their parent and change only level, final or number.
            var ro = new FxRow { Aid = n.Aid, OPaid = n.Paid, OLvl = n.Lvl, OFaid = n.Faid, ONo = n.RawNo, NPaid = mv && n == self ? up.Aid : n.Paid, NLvl = lvl.ContainsKey(n.Aid) ? lvl[n.Aid] : n.Lvl, NFaid = nfi.ContainsKey(n.Aid) ? nfi[n.Aid] : n.Faid, NNo = newNo.ContainsKey(n.Aid) ? newNo[n.Aid] : n.RawNo };
            // Unchanged nodes are left out, so Rows and the signature cover only real updates.
            if (ro.NPaid != ro.OPaid || ro.NLvl != ro.OLvl || ro.NFaid != ro.OFaid || !string.Equals(ro.NNo, ro.ONo, StringComparison.Ordinal)) plan.Rows.Add(ro);
        }
        if (mv) { plan.OldParent = self.Paid; plan.NewParent = up.Aid; }

        // ــــــ الوقائع تُسرد من الحسابات التي ستُمسّ لا من حقل واحد ـــــــ
        int relN = plan.Rows.Count(delegate (FxRow r) { return r.NLvl != r.OLvl; });
        int finN = plan.Rows.Count(delegate (FxRow r) { return r.NFaid != r.OFaid; });
        if (mv)
        {
            re.Changes.Add(L("ينتقل «" + re.Account + "»" + (sub.Count > 1 ? " ومعه " + AccsNomAr(sub.Count - 1) + " تحته" : "") + " من «" + re.FromPath + "» إلى «" + re.ToPath + "».",
                "«" + re.Account + "»" + (sub.Count > 1 ? " and " + AccsEn(sub.Count - 1) + " under it" : "") + " move from «" + re.FromPath + "» to «" + re.ToPath + "»."));
        }
        if (relN > 0)
            re.Changes.Add(L("يُضبط مستوى " + AccsAr(relN) + " ليكون مستوى الأب + 1.", "The level of " + AccsEn(relN) + " is set to the parent's level + 1."));
        if (nf != null)
        {
            string fname = FxFinalLabel(ar, nf);
            if (finN > 0) re.Changes.Add(L("يصير الحساب الختامي «" + fname + "» في " + AccsAr(finN) + ".", "The final account becomes «" + fname + "» for " + AccsEn(finN) + "."));
            else re.Changes.Add(L("الحساب الختامي لا يتغيّر: الحسابات مربوطة بقائمة «" + fname + "» نفسها.", "The final account does not change: the accounts are already linked to the statement of «" + fname + "»."));
            if (keep > 0) re.Changes.Add(L("ويبقى ختامي " + AccsAr(keep) + " من حسابات المخزون كما هو (طريقة الجرد الدوري).", "The final account of " + AccsEn(keep) + " inventory accounts stays as it is (periodic method)."));
        }
        else if (mv)
        {
            // With no final chosen, a move compares the statement style of the account and of its
            // new parent. A mismatch gives a warning instead of the "stays as it is" message.
            int ws = styleOf(up.Faid), ws2 = styleOf(self.Faid);
            if (ws != 0 && ws2 != 0 && ws != ws2) re.Changes.Add(L("تنبيه: حسابه الختامي من " + StmtAr(ws2) + " وأبوه الجديد مربوط بـ" + StmtAr(ws) + "، فاختاروا الحساب الختامي المناسب وإلا اختلف صافي الربح بين التقارير.",
                "Note: its final account is in the " + StmtEn(ws2) + " while the new parent is linked to the " + StmtEn(ws) + ": choose the right final account, or net profit will differ between reports."));
            else re.Changes.Add(L("الحساب الختامي يبقى كما هو.", "The final account stays as it is."));
        }
        if (re.Renumber)
        {
            // renN counts renumbered rows. The first one is the account itself, so renN - 1 are
            // its descendants.
            int renN = plan.Rows.Count(delegate (FxRow r) { return !string.Equals(r.NNo, r.ONo, StringComparison.Ordinal); });
            re.Changes.Add(L("يصير رقمه " + re.NewNo + (renN > 1 ? "، وتتغيّر أرقام " + AccsAr(renN - 1) + " تحته بالبادئة نفسها" : "") + ".",
                "Its number becomes " + re.NewNo + (renN > 1 ? ", and the numbers of " + AccsEn(renN - 1) + " under it take the same prefix" : "") + "."));
        }
        // A request that passes every check but changes no row is still blocked, and no signature
        // is produced.
        if (plan.Rows.Count == 0) { re.Blocked = L("لا شيء يتغيّر بهذا الاختيار.", "Nothing changes with this choice."); return plan; }
        re.Changes.Add(mv ? L("لا تتغيّر الحركات ولا الأرصدة: يتغيّر موضع الحساب في التقارير وحده.", "Movements and balances do not change: only the account's place in the reports changes.")
            : L("لا تتغيّر الحركات ولا الأرصدة: تتغيّر القائمة الختامية التي يظهر فيها وحدها.", "Movements and balances do not change: only the closing statement it appears in changes."));
        re.Rows = plan.Rows.Count;

        // توقيع الخطة من الصفوف التي ستتغيّر
        var blob = new StringBuilder(re.Kind);
        // The signature text holds the kind, then each changed row's id with old>new parent,
        // level, final and number, then the old and new branch parent. Any change in the plan
        // gives a different hash.
        foreach (var r in plan.Rows) blob.Append(';').Append(r.Aid).Append(':').Append(r.OPaid).Append('>').Append(r.NPaid).Append(':').Append(r.OLvl).Append('>').Append(r.NLvl).Append(':').Append(r.OFaid).Append('>').Append(r.NFaid).Append(':').Append(r.ONo).Append('>').Append(r.NNo);
        blob.Append("|bc:").Append(plan.OldParent).Append('>').Append(plan.NewParent);
        using (var sha = SHA1.Create())
            re.Sig = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(blob.ToString())).Select(delegate (byte b) { return b.ToString("x2"); }));
        return plan;
    }

    /// <summary>
    /// Lists the accounts that can be chosen as the new parent, grouped under their top-level
    /// roots, with roots sorted by number then id.
    /// </summary>
    static List<AiSkFixOpt> FxParents(bool ar, Dictionary<int, FxNode> nodes, HashSet<int> inSub, int sug)
    {
        var outp = new List<AiSkFixOpt>();
        var done = new HashSet<int>();
        // Only nodes with Paid 0 start a walk, so accounts under a missing or looping parent are
        // never offered.
        foreach (var root in nodes.Values.Where(delegate (FxNode x) { return x.Paid == 0 && x.Type != 32; }).OrderBy(delegate (FxNode x) { return x.No; }, StringComparer.Ordinal).ThenBy(delegate (FxNode x) { return x.Aid; }))
        {
            string grp = FxLabel(ar, root);
            var stk = new Stack<KeyValuePair<FxNode, int>>();
            stk.Push(new KeyValuePair<FxNode, int>(root, 0));
            while (stk.Count > 0)
            {
                var it = stk.Pop(); var n = it.Key;
                if (!done.Add(n.Aid)) continue;
                // Skipping a node also skips everything under it, because its children are pushed
                // only after these checks pass. A branch under the moved account or under a
                // non-main account is left out.
                if (inSub.Contains(n.Aid) || n.Type != 2) continue;
                // Depth is shown as three non-breaking spaces per level, which keeps the indent
                // from being collapsed like normal spaces.
                outp.Add(new AiSkFixOpt { Id = n.Aid, Text = new string('\u00A0', it.Value * 3) + FxLabel(ar, n), Group = grp, Sug = n.Aid == sug });
                for (int i = n.Kids.Count - 1; i >= 0; i--) stk.Push(new KeyValuePair<FxNode, int>(n.Kids[i], it.Value + 1));
            }
        }
        return outp;
    }

    // أكبر رقم عددي بين أبناء الأب + 1، وإلا رقم الأب + 001؛ ثم أول رقم غير مستعمل.
    static string FxNextNo(Dictionary<int, FxNode> nodes, FxNode p, FxNode self)
    {
        // Example: kids 2101 and 2103 give 2104. With no numeric kid and parent 21 the candidate
        // is 21001. Leading zeros are lost when a number is parsed, so 0101 is followed by 102.
        long best = 0; bool any = false;
        foreach (var k in p.Kids)
        {
            if (k == self || !FxDigits(k.No)) continue;
            long v;
            if (long.TryParse(k.No, NumberStyles.None, CultureInfo.InvariantCulture, out v)) { if (!any || v > best) { best = v; any = true; } }
        }
        string c = any ? (best + 1).ToString(CultureInfo.InvariantCulture) : p.No + "001";
        // Numbers of the other children are compared case-insensitively, the same way as in the
        // clash check in FxBuild. Only self is excluded.
        var taken = new HashSet<string>(nodes.Values.Where(delegate (FxNode x) { return x.No != "" && x != self; }).Select(delegate (FxNode x) { return x.No; }), StringComparer.OrdinalIgnoreCase);
        // A taken candidate is increased by one while it stays numeric, otherwise a "1" is
        // appended. The search stops after 100000 tries and returns the last candidate even if it
        // is taken.
        for (int i = 0; i < 100000 && taken.Contains(c); i++)
        {
            long v;
            c = FxDigits(c) && long.TryParse(c, NumberStyles.None, CultureInfo.InvariantCulture, out v) ? (v + 1).ToString(CultureInfo.InvariantCulture) : c + "1";
        }
        return c;
    }

    static bool FxDigits(string s)
    {
        // At most 18 digits are accepted, so any accepted string fits in a long and the increment
        // in FxNextNo cannot overflow.
        if (string.IsNullOrEmpty(s) || s.Length > 18) return false;
        foreach (char c in s) if (c < '0' || c > '9') return false;
        return true;
    }

    /// <summary>
    /// Walks up the ancestor chain and returns true only on reaching a node with Paid 0. It returns
    /// false on a loop, on a Type 32 ancestor, or when a nonzero Paid has no linked Parent.
    /// </summary>
    static bool FxReaches(FxNode p)
    {
        var seen = new HashSet<int>();
        FxNode n = p;
        while (n != null)
        {
            if (!seen.Add(n.Aid) || n.Type == 32) return false;
            if (n.Paid == 0) return true;
            n = n.Parent;
        }
        return false;
    }

    /// <summary>
    /// Falls back to the other language's name when the preferred one is empty.
    /// </summary>
    static string FxName(bool ar, FxNode n) { return ar ? (n.Ar != "" ? n.Ar : n.En) : (n.En != "" ? n.En : n.Ar); }
    static string FxLabel(bool ar, FxNode n) { return (n.No != "" ? n.No + " " : "") + FxName(ar, n); }
    static string FxFinalLabel(bool ar, FxFinal f) { return (f.No != "" ? f.No + " " : "") + (ar ? (f.Ar != "" ? f.Ar : f.En) : (f.En != "" ? f.En : f.Ar)); }
    /// <summary>
    /// Builds the ancestor path from the root down. With self true the node itself closes the path,
    /// which is used for the destination parent; with self false only its ancestors are shown,
    /// giving the account's current location.
    /// </summary>
    static string FxPath(bool ar, FxNode n, bool self)
    {
        var list = new List<string>();
        var seen = new HashSet<int>();
        FxNode root = n;
        FxNode p = self ? n : n.Parent;
        while (p != null && seen.Add(p.Aid)) { list.Add(FxLabel(ar, p)); root = p; p = p.Parent; }
        list.Reverse();
        // When the walk stops at a node whose Paid points to a missing account, a marker with that
        // id is put first.
        if (root.Paid != 0 && root.Parent == null) list.Insert(0, ar ? "أب مفقود (#" + root.Paid + ")" : "Missing parent (#" + root.Paid + ")");
        // An account with no ancestors gets a "top of the tree" text. Arabic paths use a left
        // arrow to suit right-to-left reading.
        return list.Count == 0 ? (ar ? "في أعلى الشجرة" : "At the top of the tree") : string.Join(ar ? " ← " : " → ", list);
    }

    static void Exec(SqlConnection conn, SqlTransaction tran, string sql)
    {
        using (var c = new SqlCommand(sql, conn, tran)) { c.CommandTimeout = 300; c.ExecuteNonQuery(); }
    }
    static object Scalar(SqlConnection conn, SqlTransaction tran, string sql)
    {
        // Both an empty result and a SQL NULL come back as null to the caller.
        using (var c = new SqlCommand(sql, conn, tran)) { c.CommandTimeout = 300; var o = c.ExecuteScalar(); return o == DBNull.Value ? null : o; }
    }

    // طبيعة الرصيد المتوقع لكل بند رقابي — للتنبيه على الرصيد مقلوباً، من دون إفراد كل حساب بقاعدة.
    static char ClsNature(string cls)
    {
        switch (cls)
        {
            case "cust": case "cash": case "chqrec": case "depexp": case "prepaid": case "drawings": case "exp": return 'D';
            case "supp": case "cppe": case "cinv": case "eosb": case "chqpay": case "equity": case "accrued": case "unearned": case "car": case "rev": return 'C';
            // Any class not listed has no expected side and returns the zero character.
            default: return '\0';
        }
    }

    static string StyleName(Ctx c, int? st)
    {
        // Only 1, 2 and 4 have their own names; null and every other value read as debit/credit.
        switch (st) { case 1: return c.L("مدين", "Debit"); case 2: return c.L("دائن", "Credit"); case 4: return c.L("موقوف", "Stopped"); default: return c.L("مدين / دائن", "Debit / credit"); }
    }
    static string CardTypeName(Ctx c, int t)
    {
        switch (t) { case 1: return c.L("عميل", "Customer"); case 2: return c.L("مورد", "Supplier"); case 16: return c.L("عميل مجمّع", "Summary customer"); case 64: return c.L("مورد مجمّع", "Summary supplier"); default: return c.L("طرف", "Party"); }
    }
    /// <summary>
    /// Codes 1 and 16 are the customer kinds in CardTypeName.
    /// </summary>
    static bool CardCust(int t) { return t == 1 || t == 16; }
    static string BookTypeName(Ctx c, int tp)
    {
        switch (tp)
        {
            case 20: return c.L("فواتير شراء", "Purchase invoices");
            case 21: return c.L("مرتجع شراء", "Purchase returns");
            case 22: return c.L("فواتير مبيع", "Sales invoices");
            case 23: return c.L("مرتجع مبيع", "Sales returns");
            case 31: return c.L("مناقلة", "Transfer");
            case 36: return c.L("طلب شراء", "Purchase order");
            case 37: return c.L("طلب بيع", "Sales order");
            case 42: return c.L("إشعار استلام", "Receive note");
            case 43: return c.L("إشعار تسليم", "Delivery note");
            // Unknown book types show their numeric code after the word "Type".
            default: return c.L("نوع ", "Type ") + tp.ToString(CultureInfo.InvariantCulture);
        }
    }
}
}
