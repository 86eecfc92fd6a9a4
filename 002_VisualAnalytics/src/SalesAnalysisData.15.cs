/*
 * Clears bit value 4 of Opt2 on chosen tblMatMoves lines in one ReadCommitted transaction. The
 * requested VIDs are staged in #mf and read with their material's Opt2. Each line is matched to
 * its invoice head from the sales table, and from the purchase table when that exists, and checked
 * against tblTeacher postings and locked months. Lines that fail a check are grouped under their
 * first failing reason. The rest are updated together, with old and new values captured in #mo and
 * written to tblAiSkillFix; if the updated count differs from the checked count, everything is
 * rolled back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Visual.Analytics
{
    public static partial class SalesAnalysisData
    {
        /// <summary>تصفير «استخدام حسابات المادة ضمن الحركات» (Opt2 بتّ 2) من سطور فواتير محدّدة، وفرع الفاتورة شرط.</summary>
        public static async Task<LormetroMatAccFixResult> LormetroMatAccFixAsync(LormetroMatAccFixReq q, string connStr, int userId, string userName, bool ar)
        {
            // Picks the Arabic or English text of each message by the ar flag.
            Func<string, string, string> L = delegate (string a, string e) { return ar ? a : e; };
            // A null request or null list gives an empty list, which returns at the next line;
            // non-positive ids are dropped and duplicates removed, so the primary key on #mf
            // cannot be violated by the inserts.
            var vids = (q == null || q.Vids == null ? new List<int>() : q.Vids).Where(delegate (int v) { return v > 0; }).Distinct().ToList();
            if (vids.Count == 0) return new LormetroMatAccFixResult { Ok = false, Message = L("لم يُحدَّد سطر.", "No line was selected.") };
            // Caps one call at MatAccTop distinct lines; q is known to be non-null from here on,
            // since a null q yields no ids.
            if (vids.Count > MatAccTop) return new LormetroMatAccFixResult { Ok = false, Message = L("الحد " + MatAccTop + " سطر في المرة.", "At most " + MatAccTop + " lines at a time.") };
            int branch = q.Branch;
            // سجلّ التدقيق يُكتب في tblAiSkillFix: تهيئة الجداول قبل الاتصال.
            await AiSkillStore.EnsureAsync(connStr).ConfigureAwait(false);
            using (var conn = new SqlConnection(Need(connStr)))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // Without the option columns nothing is opened in a transaction; cols also
                // supplies the invoice column sets and the type list used in later SQL.
                MaCols cols = await MaColsAsync(conn).ConfigureAwait(false);
                if (!cols.Ok) return new LormetroMatAccFixResult { Ok = false, Message = L("القاعدة لا تحمل أعمدة الخيار.", "The database lacks the option columns.") };
                // Joins ids with invariant culture so the text can go straight into an IN (...)
                // list.
                Func<IEnumerable<int>, string> list = xs => string.Join(",", xs.Select(v => v.ToString(CultureInfo.InvariantCulture)));
                // Locked month keys are loaded once, before the transaction, and used for every
                // invoice head.
                HashSet<int> mlLocked = await MonthLock.LockedKeysAsync(conn).ConfigureAwait(false);
                using (var tran = conn.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // Every statement runs inside the same transaction with a 300-second
                        // timeout, so the temp tables and updates share one session and roll back
                        // together.
                        Func<string, Task> exec = delegate (string s) { var c = new SqlCommand(s, conn, tran); c.CommandTimeout = 300; return c.ExecuteNonQueryAsync(); };
                        // #mf holds the requested VIDs; #mo receives one row per updated line with
                        // its Opt2 before and after.
                        await exec("IF OBJECT_ID('tempdb..#mf') IS NOT NULL DROP TABLE #mf; IF OBJECT_ID('tempdb..#mo') IS NOT NULL DROP TABLE #mo; CREATE TABLE #mf (VID int PRIMARY KEY); CREATE TABLE #mo (VID int, IType int, IID int, MID int, OldOpt2 int, NewOpt2 int);").ConfigureAwait(false);
                        // Inserts at most 900 rows per statement, e.g. 2000 VIDs give three
                        // inserts of 900, 900 and 200.
                        for (int i = 0; i < vids.Count; i += 900)
                            await exec("INSERT INTO #mf (VID) VALUES " + string.Join(",", vids.Skip(i).Take(900).Select(delegate (int v) { return "(" + v.ToString(CultureInfo.InvariantCulture) + ")"; }))).ConfigureAwait(false);
                        var rows = new List<MaFxRow>();
                        // LEFT JOIN keeps a VID with no move row, which then reads back with IID 0
                        // and is reported as no longer existing; UPDLOCK holds the found move rows
                        // until the transaction ends.
                        using (var cmdFx = new SqlCommand("SELECT k.VID, ISNULL(mm.IID,0) AS IID, ISNULL(mm.IType,0) AS IType, ISNULL(mm.MID,0) AS MID, ISNULL(mm.Opt2,0) AS Opt2, ISNULL(m.Opt2,0) AS MOpt2 FROM #mf k LEFT JOIN tblMatMoves mm WITH (UPDLOCK, ROWLOCK) ON mm.VID = k.VID LEFT JOIN tblMats m ON m.MID = mm.MID", conn, tran))
                        {
                            cmdFx.CommandTimeout = 300;
                            using (var rd = await cmdFx.ExecuteReaderAsync().ConfigureAwait(false))
                                while (await rd.ReadAsync().ConfigureAwait(false))
                                    rows.Add(new MaFxRow { Vid = I(rd, "VID"), Iid = I(rd, "IID"), IType = I(rd, "IType"), Mid = I(rd, "MID"), Opt2 = I(rd, "Opt2"), MOpt2 = I(rd, "MOpt2") });
                        }
                        // Invoice heads keyed by type and invoice id; a later row with the same
                        // key overwrites the earlier one.
                        var heads = new Dictionary<long, MaFxRow>();
                        // Packs type and id into one long, e.g. type 1 and id 57 give 10000000057.
                        Func<int, int, long> key = delegate (int tp, int iid) { return (long)tp * 10000000000L + iid; };
                        // Loads heads of one invoice table for the given types; a missing or short
                        // column set (fewer than six) adds nothing, so those lines later fail as
                        // not being invoice lines.
                        Func<HashSet<string>, string, int[], Task> headsOf = async delegate (HashSet<string> cs, string tb, int[] ts)
                        {
                            if (cs == null || cs.Count < 6) return;
                            // eb prefers EnBranch, then BranchId, else a literal 0; br prefers
                            // Branch, then BranchId, else falls back to eb.
                            string eb = cs.Contains("EnBranch") ? "h.EnBranch" : cs.Contains("BranchId") ? "h.BranchId" : "0", br = cs.Contains("Branch") ? "h.Branch" : cs.Contains("BranchId") ? "h.BranchId" : eb;
                            // Missing Deleted, IsDeliv or Posted columns read as 0, that is, not
                            // deleted, not delivered, not posted.
                            string del = cs.Contains("Deleted") ? "h.Deleted" : "0", dlv = cs.Contains("IsDeliv") ? "ISNULL(h.IsDeliv,0)" : "0", pstd = cs.Contains("Posted") ? "ISNULL(h.Posted,0)" : "0";
                            string opdt = cs.Contains("OpDate") ? ", CONVERT(varchar(10), h.OpDate, 23) AS OpDate" : ", '' AS OpDate";
                            // The server refuses a literal in GROUP BY, so a fallback 0 stays out of it.
                            Func<string, string> grp = e => e == "0" ? "" : ", " + e;
                            // Lines counts distinct MIDs in the matching Deal table per head; the
                            // GROUP BY repeats each selected expression so the aggregate is valid.
                            string sql = "SELECT h.IType, h.Imid, h.IsManual, " + del + " AS Deleted, " + pstd + " AS Posted, " + br + " AS Branch, h.No, CASE WHEN " + eb + " = 0 THEN 0 WHEN h.Imid <> 0 THEN CASE WHEN EXISTS (SELECT 1 FROM " + tb + " o WHERE o.Imid = h.Imid AND ISNULL(o.IsManual,0) = 0) THEN 1 ELSE 2 END ELSE CASE WHEN (SELECT COUNT(*) FROM " + tb + " o WHERE ISNULL(o.InvoiceOrder,'') = ISNULL(h.InvoiceOrder,'') AND o.IType IN (" + string.Join(",", ts) + ") AND " + eb + " = " + eb + ") > 1 THEN 1 ELSE 2 END END AS Must, CASE WHEN " + (cs.Contains("ntype_bit") ? "ISNULL(h.ntype_bit,0)" : "0") + " IN (6,44) THEN 6 WHEN " + dlv + " = 1 THEN 2 WHEN " + dlv + " = 2 THEN 3 WHEN " + dlv + " = 3 THEN 4 WHEN UPPER(ISNULL(h.NType,'')) LIKE 'POS%' THEN 5 ELSE 1 END AS Pay, COUNT(DISTINCT d.MID) AS Lines" + opdt + " FROM " + tb + " h LEFT JOIN " + tb + "Deal d ON d.Imid = h.Imid WHERE h.IType IN (" + string.Join(",", ts) + ") GROUP BY h.IType, h.Imid, h.IsManual" + grp(del) + grp(pstd) + grp(br) + ", h.No" + (cs.Contains("OpDate") ? ", CONVERT(varchar(10), h.OpDate, 23)" : "") + grp(eb) + ", h.InvoiceOrder" + (cs.Contains("ntype_bit") ? ", h.ntype_bit" : "") + grp(dlv) + ", h.NType";
                            var c = new SqlCommand(sql, conn, tran);
                            c.CommandTimeout = 300;
                            // The month-lock key is year × 100 + month of the OpDate text ('' when the
                            // table has no OpDate, which is never locked), as MonthLock.LockedKeysAsync gives it.
                            using (var rd = await c.ExecuteReaderAsync().ConfigureAwait(false))
                                while (await rd.ReadAsync().ConfigureAwait(false))
                                    heads[key(I(rd, "IType"), I(rd, "Imid"))] = new MaFxRow { No = S(rd, "No"), OpDate = S(rd, "OpDate"), Must = I(rd, "Must"), Pay = I(rd, "Pay"), Lines = I(rd, "Lines"), Deleted = I(rd, "Deleted") == 1, Posted = I(rd, "Posted") == 1, Branch = I(rd, "Branch"), Locked = DateTime.TryParseExact(S(rd, "OpDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var od) && mlLocked.Contains(MonthLock.Key(od)) };
                        };
                        // Sales heads are always loaded; purchase heads only when the purchase
                        // table is present.
                        await headsOf(cols.Si, "tblSaleInvoice", MaSaleTypes).ConfigureAwait(false);
                        if (cols.Buy) await headsOf(cols.Bi, "tblBayInvoice", MaBuyTypes).ConfigureAwait(false);
                        // Only ids of lines that still exist are checked for postings.
                        var iids = rows.Where(delegate (MaFxRow x) { return x.Iid > 0; }).Select(delegate (MaFxRow x) { return x.Iid; }).Distinct().ToList();
                        var postedKeys = new HashSet<long>();
                        for (int i = 0; i < iids.Count; i += 900)
                        {
                            // An invoice whose type and number appear in tblTeacher counts as
                            // posted, in addition to the head's own Posted flag.
                            var c = new SqlCommand("SELECT DISTINCT t.Mtype, t.Mnum FROM tblTeacher t WITH (READCOMMITTEDLOCK) WHERE t.Mtype IN (" + cols.Types + ") AND t.Mnum IN (" + list(iids.Skip(i).Take(900)) + ")", conn, tran);
                            c.CommandTimeout = 300;
                            using (c)
                            using (var rd = await c.ExecuteReaderAsync().ConfigureAwait(false))
                                while (await rd.ReadAsync().ConfigureAwait(false))
                                    postedKeys.Add(key(I(rd, "Mtype"), I(rd, "Mnum")));
                        }
                        // Skipped lines grouped by the reason text, each with a VID and invoice
                        // label.
                        var skip = new Dictionary<string, List<string>>();
                        Action<string, MaFxRow> bad = delegate (string why, MaFxRow x)
                        {
                            // Type 22 labels use a slash between type name and number; other types
                            // use a space.
                            string lab = x.IType == 22 ? RecTypeName(22, true) + " / " + x.No : RecTypeName(x.IType, true) + " " + x.No;
                            List<string> l; if (!skip.TryGetValue(why, out l)) skip[why] = l = new List<string>();
                            l.Add("VID " + x.Vid + " · " + lab);
                        };
                        // Lines that pass every check and will be updated.
                        var fix = new List<MaFxRow>();
                        foreach (var x in rows)
                        {
                            MaFxRow h;
                            // Copies the head's number, flags and branch onto the line; HasInv
                            // marks that a head was found.
                            if (x.Iid > 0 && heads.TryGetValue(key(x.IType, x.Iid), out h))
                            { x.No = h.No; x.Posted = h.Posted; x.Deleted = h.Deleted; x.Branch = h.Branch; x.Locked = h.Locked; x.HasInv = true; }
                            // Checks run in this order and the first failing one names the reason,
                            // so a deleted invoice from another branch is reported as from another
                            // branch.
                            if (x.Iid == 0) bad(L("السطر لم يعد موجوداً (عُدّلت فاتورته)", "the line no longer exists (its invoice was edited)"), x);
                            else if (!x.HasInv) bad(L("ليس سطر فاتورة مبيع أو مشتريات أو مرتجع أحدهما", "not a sales, purchase or return invoice line"), x);
                            else if (branch > 0 && x.Branch != branch) bad(L("من فرع آخر", "from another branch"), x);
                            else if (x.Deleted) bad(L("الفاتورة محذوفة", "the invoice is deleted"), x);
                            else if (x.Locked) bad(L("الفاتورة في شهر مقفل (قفل السنوات)", "the invoice is in a locked month (year lock)"), x);
                            else if ((x.Opt2 & 4) == 0) bad(L("الخيار ملغى في السطر من قبل", "the option was already off on the line"), x);
                            else if ((x.MOpt2 & 4) != 0) bad(L("بطاقة المادة عادت تستخدم الخيار", "the item card uses the option again"), x);
                            else if (x.Posted || postedKeys.Contains(key(x.IType, x.Iid))) bad(L("الفاتورة مرحّلة: فكّ ترحيلها أولاً", "the invoice is posted: unpost it first"), x);
                            else fix.Add(x);
                        }
                        // invoices counts distinct type and id pairs, e.g. lines on (1,57), (1,57)
                        // and (2,9) give 2.
                        int fixed_ = 0, invoices = fix.Select(delegate (MaFxRow x) { return key(x.IType, x.Iid); }).Distinct().Count();
                        // Per type, the number of distinct invoices, used in the summary text.
                        var perType = fix.GroupBy(delegate (MaFxRow x) { return x.IType; })
                            .Select(delegate (IGrouping<int, MaFxRow> g) { return new KeyValuePair<int, int>(g.Key, g.Select(delegate (MaFxRow x) { return x.Iid; }).Distinct().Count()); }).ToList();
                        if (fix.Count > 0)
                        {
                            // Trims #mf to the passing lines so the update touches only those.
                            await exec("DELETE FROM #mf WHERE VID NOT IN (" + list(fix.Select(delegate (MaFxRow x) { return x.Vid; })) + ")").ConfigureAwait(false);
                            // ~4 is -5, so ANDing clears only the bit of value 4, e.g. Opt2 7
                            // becomes 3; the WHERE repeats the bit and type checks.
                            var cmd = new SqlCommand("UPDATE mm SET mm.Opt2 = mm.Opt2 & " + (~4).ToString(CultureInfo.InvariantCulture) + " OUTPUT deleted.VID, deleted.IType, deleted.IID, deleted.MID, deleted.Opt2, inserted.Opt2 INTO #mo (VID, IType, IID, MID, OldOpt2, NewOpt2) FROM tblMatMoves mm JOIN #mf k ON k.VID = mm.VID WHERE mm.IType IN (" + cols.Types + ") AND (mm.Opt2 & " + 4 + ") <> 0", conn, tran);
                            cmd.CommandTimeout = 300;
                            using (cmd) fixed_ = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                            // إن تغيّرت السطور بين الفحص والتعديل: لا يُعدَّل شيء نصف معدَّل.
                            if (fixed_ != fix.Count)
                            {
                                // Rolling back undoes the partial update together with the #mo
                                // rows.
                                tran.Rollback();
                                return new LormetroMatAccFixResult { Ok = true, Message = L("تغيّرت بعض السطور أثناء التعديل فلم يُعدَّل شيء: حدّث التاب وأعد المحاولة.", "Some lines changed meanwhile, so nothing was changed: refresh the tab and try again.") };
                            }
                            // سجلّ التدقيق بالقيم القديمة والجديدة كما طُبِّقت في #mo.
                            var aOld = new List<string>(); var aNew = new List<string>();
                            // Each audit line is VID|IType|IID|MID|Opt2, ordered by invoice, once
                            // with the old value and once with the new.
                            using (var cmdAp = new SqlCommand("SELECT VID, IType, IID, MID, OldOpt2, NewOpt2 FROM #mo ORDER BY IType, IID, VID", conn, tran))
                                using (var rd = await cmdAp.ExecuteReaderAsync().ConfigureAwait(false))
                                    while (await rd.ReadAsync().ConfigureAwait(false))
                                    { var at = I(rd, "VID") + "|" + I(rd, "IType") + "|" + I(rd, "IID") + "|" + I(rd, "MID") + "|"; aOld.Add(at + I(rd, "OldOpt2")); aNew.Add(at + I(rd, "NewOpt2")); }
                            // The audit insert runs only when tblAiSkillFix exists, and inside the
                            // same transaction, so it commits or rolls back with the update.
                            using (var cmdAud = new SqlCommand("IF OBJECT_ID('dbo.tblAiSkillFix','U') IS NOT NULL INSERT INTO dbo.tblAiSkillFix (UserId, UserName, SkillKey, ItemKey, Kind, AID, Summary, RowsN, OldVals, NewVals) VALUES (@u, @un, N'sla.matacc', N'tblMatMoves.Opt2', 'matacc', 0, @s, @n, @o, @nv)", conn, tran))
                            {
                                // The summary names at most 60 distinct invoices and is written in
                                // Arabic regardless of ar.
                                string s = "إلغاء «استخدام حسابات المادة ضمن الحركات» (Opt2 بتّ 2) من " + MaLinesAr(fixed_) + " في " + MaInvsAr(invoices) + " (" + MaTypesTxt(perType, true) + "): " + string.Join("، ", fix.Select(delegate (MaFxRow x) { return (x.IType != 22 ? RecTypeName(x.IType, true) + " " : "") + x.No; }).Distinct().Take(60));
                                cmdAud.Parameters.AddWithValue("@u", userId);
                                cmdAud.Parameters.AddWithValue("@un", userName == null ? (object)DBNull.Value : userName);
                                cmdAud.Parameters.AddWithValue("@s", s.Length > MatAccTop ? s.Substring(0, MatAccTop) : s);
                                cmdAud.Parameters.AddWithValue("@n", fixed_);
                                // Size -1 makes the parameter nvarchar(max), so long value lists
                                // are not cut.
                                cmdAud.Parameters.Add("@o", SqlDbType.NVarChar, -1).Value = "VID|IType|IID|MID|Opt2\n" + string.Join("\n", aOld);
                                cmdAud.Parameters.Add("@nv", SqlDbType.NVarChar, -1).Value = "VID|IType|IID|MID|Opt2\n" + string.Join("\n", aNew);
                                await cmdAud.ExecuteNonQueryAsync().ConfigureAwait(false);
                            }
                        }
                        // The temp tables are dropped before the commit so a reused connection
                        // starts without them.
                        await exec("DROP TABLE #mf; DROP TABLE #mo;").ConfigureAwait(false);
                        tran.Commit();
                        // Skipped is the total across all reasons.
                        var res = new LormetroMatAccFixResult { Ok = true, Fixed = fixed_, Invoices = invoices, Skipped = skip.Sum(delegate (KeyValuePair<string, List<string>> x) { return x.Value.Count; }) };
                        // The Arabic text uses the MaLinesAr and MaInvsAr wordings; the English
                        // text uses plain counts.
                        string msg = fixed_ > 0
                            ? L("أُلغي الخيار من " + MaLinesAr(fixed_) + " في " + MaInvsAr(invoices) + " (" + MaTypesTxt(perType, true) + "). أعد ترحيل هذه الفواتير ليُكتب قيدها بلا حسابات المادة.", "The option was removed from " + fixed_ + " lines in " + invoices + " invoices (" + MaTypesTxt(perType, false) + "). Re-post these invoices so their entry is written without the item accounts.")
                            : L("لم يُعدَّل أي سطر.", "No line was changed.");
                        // Each reason lists up to ExplainRowsTop lines and ends with an ellipsis
                        // when more were skipped for it.
                        foreach (var x in skip) msg += "\n" + L("لم يُعدَّل (", "Not changed (") + x.Key + "): " + string.Join(ar ? "، " : ", ", x.Value.Take(ExplainRowsTop)) + (x.Value.Count > ExplainRowsTop ? "…" : "");
                        res.Message = msg;
                        return res;
                    }
                    catch (Exception ex) { try { tran.Rollback(); } catch { } return new LormetroMatAccFixResult { Ok = false, Message = ex.Message }; }
                }
            }
        }
    }
}
