/*
 * Supports a chart-of-accounts correction flow. StOverrides works out which tree nodes would get a
 * new parent or final account when one node is moved or re-pointed. StEff and FamFits adjust and
 * test an account's classification code against its balance and an allowed family set, and
 * CodeName, Dir and OnItAr build the Arabic or English wording. Both preview and apply get their
 * plan from FxBuild, so the same request is computed the same way. Apply rebuilds inside one
 * transaction, checks the shown signature, stages old and new values in a temp table, rechecks
 * them under update locks, writes, audits and commits, rolling back on any mismatch or exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    public static partial class AiSkillData
    {
        /// <summary>
        /// Returns a map from account id to its new (parent id, final account id), or null when
        /// there is no fix, no tree, the fixed node is not in the tree, or the fix lacks its target
        /// (ToParent for a "move", ToFinal otherwise). The fixed node is always in the map, and a
        /// "move" without ToFinal keeps its current Faid1. Only when ToFinal names a known final
        /// are descendants walked and possibly re-pointed. fstmt maps a final account id to a
        /// number that is compared with tz.
        /// </summary>
        private static Dictionary<int, (int newPaid, int newFaid)> StOverrides(TreeOut o, AiSkFix fx,
            Func<int, int> fstmt)
        {
            if (fx == null || o.Nodes == null) return null;
            if (!o.Nodes.TryGetValue(fx.Aid, out var nd)) return null;
            bool mv = fx.Kind == "move";
            if (mv ? fx.ToParent <= 0 : fx.ToFinal <= 0) return null;
            var r = new Dictionary<int, (int, int)>();
            r[nd.Aid] = (mv ? fx.ToParent : nd.Paid, fx.ToFinal > 0 ? fx.ToFinal : nd.Faid1);
            if (fx.ToFinal > 0 && o.Finals != null && o.Finals.TryGetValue(fx.ToFinal, out var nf))
            {
                // tz is the value fstmt must return for a descendant's current final to be left as
                // it is: 1 when the target final's Type is 0, else 2.
                int tz = nf.Type == 0 ? 1 : 2;
                var ok = new Dictionary<int, bool>();
                // Depth-first walk with an explicit stack. Children are pushed only when their
                // parent is popped, so a parent's ok entry always exists before any child reads
                // it.
                var st = new Stack<TNode>();
                foreach (var k in nd.Kids) st.Push(k);
                int cap = 0;
                // cap stops the walk after 50000 pops, bounding the work on a very large or cyclic
                // tree; ok also skips an id already visited.
                while (st.Count > 0 && cap++ < 50000)
                {
                    var k = st.Pop();
                    if (ok.ContainsKey(k.Aid)) continue;
                    // A node is marked when it carries the TcStock flag itself or sits under a
                    // marked ancestor. The fixed node nd is excluded as an ancestor, so its direct
                    // children count only their own flag.
                    ok[k.Aid] = Has(k.N, TcStock) ||
                                (k.Parent != null && k.Parent != nd && ok.TryGetValue(k.Parent.Aid, out var pk) && pk);
                    foreach (var c2 in k.Kids) st.Push(c2);
                    // Children are already pushed, so skipping here still walks the subtree. A
                    // node is left alone when it already points at the target, when its final maps
                    // to tz, or when it is marked and its final maps to nonzero. Every other node
                    // keeps its parent and gets the target final. Example: target Type 0 gives tz
                    // 1, so an unmarked child whose final maps to 2 is re-pointed, while one
                    // mapping to 1 is not.
                    if (k.Faid1 == fx.ToFinal) continue;
                    int fk = fstmt(k.Faid1);
                    if (fk == tz) continue;
                    if (ok[k.Aid] && fk != 0) continue;
                    r[k.Aid] = (k.Paid, fx.ToFinal);
                }
            }
            return r;
        }

        /// <summary>
        /// Acts only when auto is set and the item has a code and is not Contra. A balance within
        /// ±0.005 counts as zero and changes nothing. The item is changed in place and the same
        /// instance returned, so every holder sees the new Code and Sec. Example: SFP_CASH with b =
        /// -120 becomes SFP_LOANC in section 3, and SFP_AP with b = 50 becomes SFP_OCA in section
        /// 1.
        /// </summary>
        private static FinAnalysisData.ProbeCls StEff(FinAnalysisData.ProbeCls k, double b, bool auto)
        {
            if (!auto || k.Code == null || k.Contra) return k;
            if (b < -0.005) // مدين معكوس: تصحيح إلى المقابل وحده
            {
                if (k.Code == "SFP_CASH") { k.Code = "SFP_LOANC"; k.Sec = 3; }
                else if (k.Code == "SFP_AR" || k.Code == "SFP_OCA" || k.Code == "SFP_INV" || k.Code == "SFP_GIT") { k.Code = "SFP_OCL"; k.Sec = 3; }
            }
            else if (b > 0.005) // دائن معكوس: تصحيح إلى المقابل وحده
            {
                if (k.Code == "SFP_AP" || k.Code == "SFP_ACCR" || k.Code == "SFP_OCL" || k.Code == "SFP_TAXP") { k.Code = "SFP_OCA"; k.Sec = 1; }
            }
            return k;
        }

        /// <summary>
        /// The family letter comes from the code prefix first, then from Sec: PL_ codes are 'P',
        /// sections 1–2 'A', 3–4 'L', 5 'E', anything else '?'. A 'P' item passes when allowed
        /// holds 'R' or 'X'; the others need their own letter. Example: SFP_AP with Sec 3 gives
        /// 'L', so "AL" passes and "AE" fails. A null code or empty allowed never passes.
        /// </summary>
        private static bool FamFits(FinAnalysisData.ProbeCls k, string allowed)
        {
            if (k.Code == null || string.IsNullOrEmpty(allowed)) return false;
            char fam = k.Code.StartsWith("PL_", StringComparison.Ordinal) ? 'P' :
                (k.Sec == 1 || k.Sec == 2) ? 'A' :
                (k.Sec == 3 || k.Sec == 4) ? 'L' :
                k.Sec == 5 ? 'E' : '?';
            if (fam == 'P') return allowed.IndexOf('R') >= 0 || allowed.IndexOf('X') >= 0;
            return allowed.IndexOf(fam) >= 0;
        }

        /// <summary>
        /// Counts 2 and 1 get their own Arabic forms; every other count, zero included, gets the
        /// plural form.
        /// </summary>
        private static string OnItAr(int n) { return n == 2 ? " عليهما حركة" : n == 1 ? " عليه حركة" : " عليها حركة"; }
        /// <summary>
        /// The sign picks the wording and N0 formats the absolute value, so -350 and 350 show the
        /// same number. Zero takes the "lower by" text.
        /// </summary>
        private static string Dir(Ctx c, double d) { return (d > 0 ? c.L("أعلى بـ ", "higher by ") : c.L("أقل بـ ", "lower by ")) + N0(Math.Abs(d)); }

        /// <summary>
        /// Labels come through c.L, so the language follows the context. Null and empty share the
        /// outside-the-analysis label, and an unknown code is returned unchanged.
        /// </summary>
        private static string CodeName(Ctx c, string code)
        {
            switch (code)
            {
                case "SFP_CASH": return c.L("النقدية", "Cash");
                case "SFP_AR": return c.L("الذمم المدينة", "Receivables");
                case "SFP_INV": return c.L("المخزون", "Inventory");
                case "SFP_GIT": return c.L("بضاعة بالطريق", "Goods in transit");
                case "SFP_OCA": return c.L("أصول متداولة أخرى", "Other current assets");
                case "SFP_IB": return c.L("جاري الفروع", "Inter-branch");
                case "SFP_PPE": return c.L("الممتلكات والمعدات", "Property and equipment");
                case "SFP_INTG": return c.L("أصول غير ملموسة", "Intangible assets");
                case "SFP_NCAO": return c.L("أصول غير متداولة أخرى", "Other non-current assets");
                case "SFP_AP": return c.L("الذمم الدائنة", "Payables");
                case "SFP_ACCR": return c.L("المصروفات المستحقة", "Accrued expenses");
                case "SFP_TAXP": return c.L("الضرائب المستحقة", "Taxes payable");
                case "SFP_LOANC": return c.L("قروض قصيرة الأجل", "Short-term loans");
                case "SFP_OCL": return c.L("مطلوبات متداولة أخرى", "Other current liabilities");
                case "SFP_LOANL": return c.L("قروض طويلة الأجل", "Long-term loans");
                case "SFP_PROV": return c.L("المخصصات", "Provisions");
                case "SFP_NCLO": return c.L("مطلوبات غير متداولة أخرى", "Other non-current liabilities");
                case "SFP_CAP": return c.L("رأس المال", "Capital");
                case "SFP_RES": return c.L("الاحتياطيات", "Reserves");
                case "SFP_RE": return c.L("الأرباح المبقاة", "Retained earnings");
                case "SFP_PART": return c.L("جاري الشركاء", "Partners' current accounts");
                case "SFP_EQO": return c.L("حقوق ملكية أخرى", "Other equity");
                case "PL_SALES": return c.L("المبيعات", "Sales");
                case "PL_SRET": return c.L("مردودات المبيعات", "Sales returns");
                case "PL_INV": return c.L("إيرادات أخرى", "Other income");
                case "PL_OPEN": return c.L("بضاعة أول المدة", "Opening stock");
                case "PL_CLOSE": return c.L("بضاعة آخر المدة", "Closing stock");
                case "PL_PUR": return c.L("المشتريات", "Purchases");
                case "PL_PEXP": return c.L("مصاريف المشتريات", "Purchase expenses");
                case "PL_PRET": return c.L("مردودات المشتريات", "Purchase returns");
                case "PL_COGSD": return c.L("تكلفة المبيعات", "Cost of sales");
                case "PL_OPEX": return c.L("المصروفات التشغيلية", "Operating expenses");
                case "PL_UNCL": return c.L("مصروفات غير مصنّفة", "Unclassified expenses");
                case "PL_FIN": return c.L("تكاليف التمويل", "Finance costs");
                case "PL_TAX": return c.L("الزكاة وضريبة الدخل", "Zakat and income tax");
                case "PL_OCI": return c.L("الدخل الشامل الآخر", "Other comprehensive income");
                case null:
                case "": return c.L("خارج التحليل", "Outside the analysis");
                default: return code;
            }
        }

        /// <summary>معاينة تصحيح شجرة الحسابات. معاينة فقط بلا كتابة.</summary>
        public static async Task<AiSkFixPreview> TreeFixPreviewAsync(AiSkFixReq q, bool ar, string connStr)
        {
            // A null request gets a not-ok preview without opening a connection. Here FxBuild gets
            // no transaction; apply runs the same builder inside its transaction, which is what
            // makes the signatures comparable.
            if (q == null) return new AiSkFixPreview { Ok = false, Message = ar ? "طلب فارغ" : "Empty request" };
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                return FxBuild(conn, null, q, ar).P;
            }
        }

        /// <summary>تطبيق تصحيح شجرة الحسابات بعد المعاينة</summary>
        public static async Task<AiSkFixResult> TreeFixApplyAsync(AiSkFixReq q, bool ar, string connStr, int userId, string userName)
        {
            // Picks the Arabic or English text by ar.
            string L(string a, string e) { return ar ? a : e; }
            if (q == null) return new AiSkFixResult { Message = L("طلب فارغ", "Empty request") };
            // Runs before the transaction's connection is opened. The audit insert below still
            // checks that its table exists.
            await AiSkillStore.EnsureAsync(connStr).ConfigureAwait(false);
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var tr = conn.BeginTransaction())
                {
                    try
                    {
                        // The plan is rebuilt inside the transaction rather than taken from the
                        // preview, so every check below works on current data.
                        var plan = FxBuild(conn, tr, q, ar);
                        var P = plan.P;
                        if (!P.Ok || !string.IsNullOrEmpty(P.Blocked))
                        {
                            tr.Rollback();
                            // Not-ok and blocked plans return Ok = true with Applied unset.
                            // Callers tell "nothing applied" from a failure (Ok = false, from the
                            // catch) by Applied.
                            return new AiSkFixResult { Ok = true, Message = !string.IsNullOrEmpty(P.Blocked) ? P.Blocked : P.Message, Preview = P };
                        }
                        // البصمة يجب أن تطابق ما عُرض: لا تطبيق على شجرة تغيّرت منذ المعاينة
                        if (!string.Equals(P.Sig, q.Sig ?? "", StringComparison.Ordinal))
                        {
                            tr.Rollback();
                            // The fresh preview is returned so the user reviews the changes as
                            // they now stand. A null Sig from the client was compared as empty.
                            return new AiSkFixResult { Ok = true, Preview = P,
                                Message = L("تغيّرت الشجرة منذ المعاينة: راجعوا التغييرات المعروضة الآن ثم طبّقوا مرة أخرى.",
                                    "The chart changed since the preview: review the changes shown now and apply again.") };
                        }
                        // القيم القديمة والجديدة في جدول مؤقت
                        Exec(conn, tr, "CREATE TABLE #fx (AID int NOT NULL PRIMARY KEY, OPaid int NOT NULL, OLvl int NOT NULL, OFaid int NOT NULL, ONo nvarchar(200) COLLATE DATABASE_DEFAULT NOT NULL, NPaid int NOT NULL, NLvl int NOT NULL, NFaid int NOT NULL, NNo nvarchar(200) COLLATE DATABASE_DEFAULT NOT NULL)");
                        // Columns are added in the same order as in #fx, because SqlBulkCopy
                        // without column mappings matches by position. Reordering either side
                        // would write values into the wrong columns. COLLATE DATABASE_DEFAULT on
                        // the temp columns keeps comparisons with tblAccounts.ANo from failing on
                        // a tempdb collation mismatch.
                        var dt = new DataTable();
                        foreach (var s in new[] { "AID", "OPaid", "OLvl", "OFaid" }) dt.Columns.Add(s, typeof(int));
                        dt.Columns.Add("ONo", typeof(string));
                        foreach (var s in new[] { "NPaid", "NLvl", "NFaid" }) dt.Columns.Add(s, typeof(int));
                        dt.Columns.Add("NNo", typeof(string));
                        foreach (var r in plan.Rows) dt.Rows.Add(r.Aid, r.OPaid, r.OLvl, r.OFaid, r.ONo, r.NPaid, r.NLvl, r.NFaid, r.NNo);
                        using (var bk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, tr)
                        { DestinationTableName = "#fx", BulkCopyTimeout = 300 }) bk.WriteToServer(dt);
                        // أي حساب تغيّر منذ بناء الخطة يوقف التطبيق
                        if (Convert.ToInt32(Scalar(conn, tr,
                            "SELECT COUNT(*) FROM dbo.tblAccounts a WITH (UPDLOCK, ROWLOCK) JOIN #fx t ON t.AID = a.AID WHERE ISNULL(a.PAID,0) = t.OPaid AND ISNULL(a.Alvl,0) = t.OLvl AND ISNULL(a.FAID1,0) = t.OFaid AND ISNULL(a.ANo,N'') = t.ONo")) != plan.Rows.Count)
                        {
                            // Reached when fewer rows than planned still hold their old PAID,
                            // Alvl, FAID1 and ANo, with nulls read as 0 or empty. UPDLOCK on the
                            // checked rows keeps them from changing between this check and the
                            // update, until commit or rollback.
                            tr.Rollback();
                            return new AiSkFixResult { Ok = true,
                                Message = L("عدّل أحدٌ هذه الحسابات للتو: أعيدوا المعاينة.", "Someone has just changed these accounts: preview again.") };
                        }
                        // Each column is written only where the plan changes it. A row staged for
                        // one field therefore keeps its other stored values, including nulls that
                        // staging read as 0 or empty.
                        Exec(conn, tr, "UPDATE a SET a.PAID = CASE WHEN t.NPaid <> t.OPaid THEN t.NPaid ELSE a.PAID END, a.Alvl = CASE WHEN t.NLvl <> t.OLvl THEN t.NLvl ELSE a.Alvl END, a.FAID1 = CASE WHEN t.NFaid <> t.OFaid THEN t.NFaid ELSE a.FAID1 END, a.ANo = CASE WHEN t.NNo <> t.ONo THEN t.NNo ELSE a.ANo END FROM dbo.tblAccounts a JOIN #fx t ON t.AID = a.AID");
                        // رقم جديد مكرر بعد الكتابة يلغي التطبيق كله
                        object dup = Scalar(conn, tr,
                            "SELECT TOP 1 a.ANo FROM dbo.tblAccounts a WHERE a.ANo IN (SELECT NNo FROM #fx WHERE NNo <> ONo) GROUP BY a.ANo HAVING COUNT(*) > 1");
                        // The check runs after the update, so it sees the new numbers alongside
                        // every other account. Any new number held by two or more rows rolls back
                        // the whole apply, the update included.
                        if (dup != null)
                        {
                            tr.Rollback();
                            return new AiSkFixResult { Ok = true,
                                Message = L("الرقم " + dup + " صار مكرراً، فلم يُطبَّق شيء: أعيدوا المعاينة أو طبّقوا بلا رقم جديد.", "Number " + dup + " would be duplicated, so nothing was applied: preview again or apply without a new number.") };
                        }
                        // عدّاد الأبناء BCnt يتبع نقل العقدة
                        if (plan.NewParent > 0 && plan.OldParent != plan.NewParent)
                        {
                            // Only when the fix gives a positive parent that differs from the old
                            // one. The old parent loses one child and the new parent gains one.
                            // The third statement clamps the old parent at zero if its count was
                            // already 0 or missing.
                            Exec(conn, tr, "UPDATE dbo.tblAccounts SET BCnt = ISNULL(BCnt,0) - 1 WHERE AID = " + plan.OldParent);
                            Exec(conn, tr, "UPDATE dbo.tblAccounts SET BCnt = ISNULL(BCnt,0) + 1 WHERE AID = " + plan.NewParent);
                            Exec(conn, tr, "UPDATE dbo.tblAccounts SET BCnt = 0 WHERE AID = " + plan.OldParent + " AND BCnt < 0");
                        }
                        // The audit row is written only if tblAiSkillFix exists, so without that
                        // table auditing is skipped instead of failing the apply.
                        using (var cmd = new SqlCommand("IF OBJECT_ID('dbo.tblAiSkillFix','U') IS NOT NULL INSERT INTO dbo.tblAiSkillFix (UserId, UserName, SkillKey, ItemKey, Kind, AID, Summary, RowsN, OldVals, NewVals) VALUES (@u, @un, N'acc.tree', @k, @kind, @aid, @s, @n, @o, @nv)", conn, tr))
                        {
                            // Formats one plan row as AID|PAID|Alvl|FAID1|ANo from either its new
                            // or its old values, matching the header line put in front of @o and
                            // @nv.
                            Func<FxRow, bool, string> line = (r, nw) => r.Aid + "|" + (nw ? r.NPaid : r.OPaid) + "|" + (nw ? r.NLvl : r.OLvl) + "|" + (nw ? r.NFaid : r.OFaid) + "|" + (nw ? r.NNo : r.ONo);
                            cmd.Parameters.AddWithValue("@u", userId);
                            cmd.Parameters.AddWithValue("@un", (object)userName ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@k", (object)q.ItemKey ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@kind", P.Kind);
                            cmd.Parameters.AddWithValue("@aid", P.Aid);
                            string sm = string.Join(" ", P.Changes);
                            // The summary joins all change texts and is cut to its first 2000
                            // characters.
                            cmd.Parameters.AddWithValue("@s", sm.Length > 2000 ? sm.Substring(0, 2000) : sm);
                            cmd.Parameters.AddWithValue("@n", plan.Rows.Count);
                            cmd.Parameters.Add("@o", SqlDbType.NVarChar, -1).Value = "AID|PAID|Alvl|FAID1|ANo\n" + string.Join("\n", plan.Rows.Select(r => line(r, false)));
                            cmd.Parameters.Add("@nv", SqlDbType.NVarChar, -1).Value = "AID|PAID|Alvl|FAID1|ANo\n" + string.Join("\n", plan.Rows.Select(r => line(r, true)));
                            cmd.ExecuteNonQuery();
                        }
                        // Dropped before commit, inside the same transaction that created it.
                        Exec(conn, tr, "DROP TABLE #fx");
                        tr.Commit();
                        // Applied is set to true only on this path, after commit.
                        return new AiSkFixResult { Ok = true, Applied = true, Rows = plan.Rows.Count,
                            Message = L("طُبّق التصحيح على " + AccsAr(plan.Rows.Count) + ". يُعاد تشغيل التقرير الآن.",
                                "Applied to " + AccsEn(plan.Rows.Count) + ". The report runs again now.") };
                    }
                    catch (Exception ex)
                    {
                        // A rollback error is swallowed so that the original exception's message
                        // is the one returned.
                        try { tr.Rollback(); } catch { }
                        return new AiSkFixResult { Ok = false, Message = ex.Message };
                    }
                }
            }
        }
    }
}
