/*
 * Builds two parts of the sales analysis. The first turns a finished reconciliation result into a
 * list of findings, each with a severity and a sentence given in Arabic and English to c.L. The
 * second lists invoice lines that carry the item-accounts movement option while the item card does
 * not. For that list, MatAccListAsync first checks the schema through MaColsAsync and builds the
 * invoice-head union with MaHead. It then runs one SQL batch whose four result sets must be read
 * in order. The Arabic count helpers and MaOrd's type order are shared by the findings text and
 * the table.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Visual.Analytics
{
    public static partial class SalesAnalysisData
    {
        // ------------------------------------------------------------------ reconciliation

        /// <summary>Human sentences for the sales reconciliation: what the invoice list, the trial balance
        /// and the ledger agree on, and what the largest differences mean, with how to reconcile them.</summary>
        private static List<LormetroAnaFinding> RecFindings(Ctx c, LormetroRecResult res, int delKept, double delKeptVal)
        {
            // Findings are appended in the order the checks below run, so that order is the order
            // the caller receives them in.
            var f = new List<LormetroAnaFinding>();
            void Add(string sev, string t) => f.Add(new LormetroAnaFinding { Sev = sev, Text = t });
            // d is the invoice-list-versus-trial-balance difference, where a positive value means
            // the list is higher. e is the trial-balance-versus-ledger difference. Anything under
            // 0.01 in absolute value counts as zero throughout.
            var d = res.DiffListTb;
            var e = res.DiffTbLedger;
            // When both differences are within a cent, one "good" sentence replaces the three
            // separate difference checks.
            if (Math.Abs(d) < 0.01 && Math.Abs(e) < 0.01)
                Add("good", c.L(
                    "الأرقام الثلاثة متطابقة: استعراض الفواتير = الميزان = الأستاذ (" + N0(res.ListTotal) + ").",
                    "All three figures match: invoice list = trial balance = ledger (" + N0(res.ListTotal) + ")."));
            else
            {
                if (Math.Abs(d) >= 0.01)
                {
                    // The largest named reason, however it scores.
                    var big = res.Reasons.FirstOrDefault();
                    // The severity is warn once |d| reaches the larger of 1 and 0.1% of
                    // |ListTotal|, and info below that. For example, with ListTotal 500,000 the
                    // threshold is 500, so d = 300 gives info. With ListTotal 200 the threshold
                    // floors at 1. The share uses absolute values, so a negative list total still
                    // yields a positive percentage.
                    Add(Math.Abs(d) >= Math.Max(1, Math.Abs(res.ListTotal) * 0.001) ? "warn" : "info", c.L(
                        "استعراض الفواتير " + (d > 0 ? "أعلى" : "أقل") + " من الميزان بـ " + Q(Math.Abs(d)) + " (" + PctTxt(c, Pct(Math.Abs(d), Math.Abs(res.ListTotal))) + ")" + (big != null ? "، وأكبر سبب: " + big.Title + " (" + Q(big.Amount) + ")." : "."),
                        "The invoice list is " + (d > 0 ? "higher" : "lower") + " than the trial balance by " + Q(Math.Abs(d)) + " (" + PctTxt(c, Pct(Math.Abs(d), Math.Abs(res.ListTotal))) + ")" + (big != null ? "; the largest reason: " + big.Title + " (" + Q(big.Amount) + ")." : ".")));
                }
                else Add("good", c.L("استعراض الفواتير = الميزان.", "Invoice list = trial balance."));
                // Unlike d, e is printed with its sign, because the sentence does not say which
                // side is higher.
                if (Math.Abs(e) >= 0.01)
                    Add("warn", c.L(
                        "الميزان يختلف عن الأستاذ بـ " + Q(e) + ": حركات يعرضها كشف الحساب ويستبعدها الميزان.",
                        "The trial balance differs from the ledger by " + Q(e) + ": rows the ledger shows and the trial balance excludes."));
                else Add("good", c.L("الميزان = الأستاذ (كلاهما يقرأ حركات حسابات المبيعات بالعملة المحلية).", "Trial balance = ledger (both read the sales account rows in local currency)."));
            }
            // At most five account names are printed, and an ellipsis marks that more exist.
            if (res.BsAccounts.Count > 0)
                Add("warn", c.L(
                    "حسابات «مبيعات» في دفاتر تُقفل إلى الميزانية فلا تُعدّ مبيعات في الميزان: " + string.Join("، ", res.BsAccounts.Take(5)) + (res.BsAccounts.Count > 5 ? "…" : "") + ".",
                    "Book «sales» accounts that close to the balance sheet, so they are not sales in the trial balance: " + string.Join(", ", res.BsAccounts.Take(5)) + (res.BsAccounts.Count > 5 ? "…" : "") + "."));
            // Same five-name cap, here for the item-sales accounts that posting credits.
            if (res.ItemBsAccounts.Count > 0)
                Add("warn", c.L(
                    "ترحيل الفواتير يقيّد سطور المواد على «حساب مبيعات المواد» وهو يُقفل إلى الميزانية، فلا تُعدّ قيمتها مبيعات في الميزان: " + string.Join("، ", res.ItemBsAccounts.Take(5)) + (res.ItemBsAccounts.Count > 5 ? "…" : "") + ".",
                    "Posting credits the item lines to an «item sales account» that closes to the balance sheet, so their value is not sales in the trial balance: " + string.Join(", ", res.ItemBsAccounts.Take(5)) + (res.ItemBsAccounts.Count > 5 ? "…" : "") + "."));
            // The invoice lines carrying "use the item accounts in movements" while the item card does not.
            var ma = res.MatAcc;
            // MatAcc may be null when the detail was not gathered. Fixable chooses between the
            // "can be cleared" ending and the "unpost first" ending.
            if (ma != null && ma.Count > 0)
                Add("warn", c.L(
                    MaLinesAr(ma.Count) + " في " + MaInvsAr(ma.Invoices) + " (" + MaTypesTxt(ma.Types.Select(x => new KeyValuePair<int, int>(x.Type, x.Invoices)), true) + ") لـ" + MaItemsAr(ma.ItemsCount) + " تحمل خيار «استخدام حسابات المادة ضمن الحركات» وبطاقة مادتها لا تحمله، فيرحّلها الترحيل بحسابات المادة؛ " + (ma.Fixable > 0 ? MaLinesAr(ma.Fixable) + " منها في فواتير غير مرحّلة تقبل الإلغاء من جدولها أدناه." : "كلها في فواتير مرحّلة: فكّ ترحيلها أولاً ثم ألغِ الخيار من جدولها أدناه."),
                    ma.Count + " lines in " + ma.Invoices + " invoices (" + MaTypesTxt(ma.Types.Select(x => new KeyValuePair<int, int>(x.Type, x.Invoices)), false) + ") for " + ma.ItemsCount + " items carry «use the item accounts in movements» while the item card does not, so posting uses the item accounts for them; " + (ma.Fixable > 0 ? ma.Fixable + " of them are in unposted invoices and can be cleared from the table below." : "all are in posted invoices: unpost them first, then clear the option from the table below.")));
            // UnbalancedLocal is printed signed as debit minus credit, the amount by which the
            // local-currency trial balance is off.
            if (res.UnbalancedCount > 0)
                Add("bad", c.L(res.UnbalancedCount + " فاتورة قيدها متوازن بالمبلغ وغير متوازن بالعملة المحلية (المدين − الدائن = " + Q(res.UnbalancedLocal) + ")، فالميزان بالعملة المحلية لا يتوازن بهذا المبلغ.",
                    res.UnbalancedCount + " invoices have an entry balanced in amount but not in local currency (debit − credit = " + Q(res.UnbalancedLocal) + "), so the local-currency trial balance is off by that amount."));
            // Either remainder reaching a cent raises one "bad" finding that shows both values,
            // list side first and ledger side second.
            if (Math.Abs(res.Unexplained) >= 0.01 || Math.Abs(res.LedgerUnexplained) >= 0.01)
                Add("bad", c.L("بقي فرق غير مفسَّر: " + Q(res.Unexplained) + " / " + Q(res.LedgerUnexplained) + ".", "An unexplained remainder: " + Q(res.Unexplained) + " / " + Q(res.LedgerUnexplained) + "."));
            // The account count is mentioned only when more than one sales account feeds the
            // figures.
            if (res.Accounts.Count > 1)
                Add("info", c.L("حسابات المبيعات " + res.Accounts.Count + " (حساب مبيعات كل دفتر)؛ رقم الميزان والأستاذ مجموعها، وتفصيلها في جدول الحسابات.", res.Accounts.Count + " sales accounts (each book's sales account); the trial balance and ledger figures are their total, detailed in the accounts table."));
            if (res.ListDeletedCount > 0)
                Add("info", c.L("الاستعراض يعرض " + res.ListDeletedCount + " فاتورة محذوفة ضمن مجموعه.", "The list includes " + res.ListDeletedCount + " deleted invoices in its total."));
            // delKept and delKeptVal come from the caller, not from res.
            if (delKept > 0)
                Add("warn", c.L(delKept + " فاتورة محذوفة ما زال قيدها قائماً (" + N0(delKeptVal) + ")، فلا تصنع فرقاً لكنها تبقى في الميزان.", delKept + " deleted invoices still have their entry (" + N0(delKeptVal) + "): no difference, but they stay in the trial balance."));
            // Only reasons with a non-empty Fix text are used, and at most the first four, in the
            // order Reasons holds them.
            foreach (var rs in res.Reasons.Where(r => !string.IsNullOrEmpty(r.Fix)).Take(4))
                Add("info", c.L("للتصحيح (", "To fix (") + rs.Title + "): " + rs.Fix);
            return f;
        }

        /// <summary>
        /// Returns 0 instead of dividing when the base is zero or negative. Callers pass absolute
        /// values, so a zero total shows 0.0%.
        /// </summary>
        private static double Pct(double a, double b) => b > 0 ? a / b * 100 : 0;
        /// <summary>«<a pct%>», or «أقل من 0.1%» (<b>less than 0.1%</b>) for a small but non-zero
        /// share, so the line does not print a «0.0%» that reads as its absence; exact zeros keep «0.0%».</summary>
        private static string PctTxt(Ctx c, double v) => (v > 0 && v < 0.05) ? c.L("أقل من 0.1%", "< 0.1%") : P1(v);

        // ------------------------------------------------------------------ matter_accounts

        /// <summary>The Arabic count form: 1 «سطر واحد» / 2 «سطرين» / 3–10 «N أسطر» / 11+ «N سطراً».</summary>
        private static string MaCnt(int n, string one, string two, string few, string many, string single)
        {
            // Exactly 1 and exactly 2 use the dual-free forms with no digits. The rest depends on
            // n mod 100: 3–10 uses few and 11–99 uses many. Anything else, such as 100, 101 or 102
            // (mod 0, 1, 2), uses single. For example, 105 gives "105 أسطر", 111 gives "111 سطراً"
            // and 200 gives "200 سطر".
            if (n == 1) return one;
            if (n == 2) return two;
            var m = n % 100;
            return N0(n) + " " + (m >= 3 && m <= 10 ? few : m >= 11 && m <= 99 ? many : single);
        }
        /// <summary>
        /// The five forms are one, two, few, many and single, in the order MaCnt expects them.
        /// </summary>
        private static string MaLinesAr(int n) => MaCnt(n, "سطر واحد", "سطرين", "أسطر", "سطراً", "سطر");
        private static string MaInvsAr(int n) => MaCnt(n, "فاتورة واحدة", "فاتورتين", "فواتير", "فاتورة", "فاتورة");
        private static string MaItemsAr(int n) => MaCnt(n, "مادة واحدة", "مادتين", "مواد", "مادة", "مادة");
        // Sale, SaleReturns, Buy, BuyReturns: the invoices a sales report means first.
        private static int MaOrd(int tp) => tp == 22 ? 0 : tp == 23 ? 1 : tp == 20 ? 2 : 3;
        /// <summary>
        /// Types with a zero count are dropped. The rest are ordered by MaOrd and joined with the
        /// Arabic comma when ar is set.
        /// </summary>
        private static string MaTypesTxt(IEnumerable<KeyValuePair<int, int>> byType, bool ar) =>
            string.Join(ar ? "، " : ", ", byType.Where(x => x.Value > 0).OrderBy(x => MaOrd(x.Key)).Select(x => RecTypeName(x.Key, ar) + " " + N0(x.Value)));

        /// <summary>
        /// Reads the column names of the four invoice and item tables into case-insensitive sets.
        /// Every row whose table is not one of the first three goes into Bi, which holds because
        /// the query names only these four tables.
        /// </summary>
        private static async Task<MaCols> MaColsAsync(SqlConnection conn, SqlTransaction tran = null)
        {
            HashSet<string> Set() => new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var x = new MaCols { Mm = Set(), Mats = Set(), Si = Set(), Bi = Set() };
            using (var cmd = new SqlCommand(
                "SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS " +
                "WHERE TABLE_NAME IN ('tblMatMoves','tblMats','tblSaleInvoice','tblBayInvoice')", conn, tran))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                    (S(r, "TABLE_NAME").Equals("tblMatMoves", StringComparison.OrdinalIgnoreCase) ? x.Mm
                        : S(r, "TABLE_NAME").Equals("tblMats", StringComparison.OrdinalIgnoreCase) ? x.Mats
                        : S(r, "TABLE_NAME").Equals("tblSaleInvoice", StringComparison.OrdinalIgnoreCase) ? x.Si : x.Bi)
                        .Add(S(r, "COLUMN_NAME"));
            // Ok requires the movement key, type, item and option columns, the item card's Opt2,
            // and IsPost on sale invoices. Without it, MatAccListAsync returns an empty info with
            // Available left false.
            x.Ok = x.Mm.Contains("VID") && x.Mm.Contains("IID") && x.Mm.Contains("IType") && x.Mm.Contains("MID")
                && x.Mm.Contains("Opt2") && x.Mats.Contains("Opt2") && x.Si.Contains("IsPost");
            // Purchases are added only when the purchase invoice table has all four head columns
            // that MaHead and the range filter need.
            x.Buy = x.Bi.Contains("IID") && x.Bi.Contains("IType") && x.Bi.Contains("IDate") && x.Bi.Contains("IsPost");
            // The invariant culture keeps the numbers in the IN list plain digits whatever the
            // thread culture is.
            x.Types = string.Join(",", (x.Buy ? MaSaleTypes.Concat(MaBuyTypes) : MaSaleTypes).Select(t => t.ToString(CultureInfo.InvariantCulture)));
            return x;
        }
        /// <summary>One invoice head select of the list; a column the table lacks reads as 0.</summary>
        private static string MaHead(HashSet<string> cs, string tbl, string types, string where, string hint)
        {
            // A missing column becomes the literal 0, so both branches of the UNION ALL keep the
            // same columns.
            Func<string, string> fl = col => cs.Contains(col) ? "ISNULL(h." + col + ",0)" : "0";
            // INum is cast to nvarchar(60) on both sides so the union branches agree on type even
            // when one table lacks the column.
            return "SELECT h.IID, h.IType, h.IDate, " + fl("IsPost") + " AS IsPost, " + fl("IsDelete") + " AS IsDel, "
                + fl("BranchID") + " AS BranchID, " + fl("PropID") + " AS PropId, "
                + (cs.Contains("INum") ? "ISNULL(CAST(h.INum AS nvarchar(60)),'')" : "CAST('' AS nvarchar(60))") + " AS INum"
                + " FROM " + tbl + " h" + hint + " WHERE h.IType IN (" + types + ")" + where;
        }
        /// <summary>The matter_accounts detail: the invoice lines of this range that carry the movement
        /// option while the item's own card does not, with the invoice, the item, the value and the
        /// posted state. The totals, the per-type groups, the 200-row item groups and the at most
        /// <see cref="MatAccTop" />+1 detail rows come back as four result sets on one connection;
        /// ordering the types for the table stays in C#.</summary>
        private static async Task<LormetroMatAccInfo> MatAccListAsync(SqlConnection conn, Ctx c)
        {
            var info = new LormetroMatAccInfo();
            // No transaction is passed, so the schema probe runs on the connection alone.
            var cols = await MaColsAsync(conn, null).ConfigureAwait(false);
            if (!cols.Ok) return info;
            info.Available = true;
            info.Purchases = cols.Buy;
            Func<string, string> mfl = col => cols.Mm.Contains(col) ? "ISNULL(mm." + col + ",0)" : "0";
            // The date range is half-open, from @f inclusive to @t1 exclusive. The branch test is
            // added only when c.Branch > 0, and deleted heads are always excluded. A table without
            // BranchID compares 0 to @b, so it matches no positive branch.
            Func<HashSet<string>, string> range = cs => " AND h.IDate >= @f AND h.IDate < @t1"
                + (c.Branch > 0 ? " AND " + (cs.Contains("BranchID") ? "ISNULL(h.BranchID,0)" : "0") + " = @b" : "")
                + " AND " + (cs.Contains("IsDelete") ? "ISNULL(h.IsDelete,0)" : "0") + " = 0";
            // Sale heads cover types 22 and 23, and purchase heads cover 20 and 21. The purchase
            // branch is added only when MaColsAsync found its columns.
            var head = MaHead(cols.Si, "tblSaleInvoice", "22,23", range(cols.Si), "")
                + (cols.Buy ? " UNION ALL " + MaHead(cols.Bi, "tblBayInvoice", "20,21", range(cols.Bi), "") : "");
            // A line counts as fixable only when its invoice is unposted and no tblTeacher row
            // exists for it. CanFix below applies the same rule in C#.
            var fx = "CASE WHEN x.IsPost = 0 AND x.HasEntry = 0 THEN 1 ELSE 0 END";
            // IK packs the type and IID into one key as type × 10^10 + IID. For example, type 22
            // with IID 5 gives 220000000005, so COUNT(DISTINCT IK) counts invoices across both
            // tables without collisions while IIDs stay below 10^10. Bit 4 of Opt2 is the option
            // tested on both the line and the item card. V is Quant × Price × (1 − (Dis +
            // Dis2)/100): 10 × 5 with discounts of 10 and 5 gives 42.5. Acc takes the line's
            // account for its invoice type. The temp table is dropped at the end of the batch.
            var sql =
                "SELECT mm.VID, mm.IID, mm.IType, CAST(mm.IType AS bigint) * 10000000000 + mm.IID AS IK, mm.MID, ISNULL(mm.Opt2,0) AS Opt2,"
                + " CASE WHEN (ISNULL(m.Opt2,0) & " + 4 + ") <> 0 THEN 1 ELSE 0 END AS CardOn,"
                + " h.IsPost, CAST(0 AS int) AS HasEntry,"
                + " CAST(" + mfl("Quant") + " AS float) * CAST(" + mfl("Price") + " AS float) * (1 - (CAST(" + mfl("Dis") + " AS float) + CAST(" + mfl("Dis2") + " AS float)) / 100.0) AS V,"
                + " CAST(" + mfl("Quant") + " AS float) AS Quant,"
                + " CASE mm.IType WHEN 22 THEN " + mfl("AIDsale") + " WHEN 23 THEN " + mfl("AIDsaleRet") + " WHEN 20 THEN " + mfl("AIDpurchase") + " ELSE " + mfl("AIDpurchRet") + " END AS Acc,"
                + " CASE WHEN " + mfl("ProjID") + " > 0 OR " + mfl("PlanID") + " > 0 THEN 1 ELSE 0 END AS PP,"
                + " h.PropId, h.INum, h.IDate"
                + " INTO #ma FROM tblMatMoves mm"
                + " JOIN (" + head + ") h ON h.IID = mm.IID AND h.IType = mm.IType"
                + " JOIN tblMats m ON m.MID = mm.MID"
                + " WHERE mm.IType IN (" + cols.Types + ") AND (ISNULL(mm.Opt2,0) & " + 4 + ") <> 0;"
                + " IF EXISTS (SELECT 1 FROM #ma) UPDATE x SET x.HasEntry = 1 FROM #ma x"
                + " WHERE EXISTS (SELECT 1 FROM tblTeacher t WHERE t.Mtype = x.IType AND t.Mnum = x.IID);"
                + " SELECT x.CardOn, COUNT(*) AS N, COUNT(DISTINCT x.MID) AS Items, COUNT(DISTINCT x.IK) AS Invs, SUM(" + fx + ") AS Fx"
                + " FROM #ma x GROUP BY x.CardOn;"
                + " SELECT x.IType, COUNT(*) AS N, COUNT(DISTINCT x.IK) AS Invs, SUM(" + fx + ") AS Fx, SUM(x.V) AS V"
                + " FROM #ma x WHERE x.CardOn = 0 GROUP BY x.IType;"
                + " SELECT TOP 200 x.MID, ISNULL(m.MNo,'') AS MNo, ISNULL(m.ANa,'') AS ANa, ISNULL(m.ENa,'') AS ENa,"
                + " COUNT(*) AS N, COUNT(DISTINCT x.IK) AS Invs, SUM(" + fx + ") AS Fx"
                + " FROM #ma x JOIN tblMats m ON m.MID = x.MID WHERE x.CardOn = 0 GROUP BY x.MID, m.MNo, m.ANa, m.ENa"
                + " ORDER BY COUNT(*) DESC, m.MNo;"
                + " SELECT TOP " + (MatAccTop + 1).ToString(CultureInfo.InvariantCulture)
                + " x.VID, x.IID, x.IType, x.MID, x.IsPost, x.HasEntry, x.V, x.Quant, x.PP, x.PropId, x.INum, x.IDate,"
                + " ISNULL(m.MNo,'') AS MNo, ISNULL(m.ANa,'') AS MANa, ISNULL(m.ENa,'') AS MENa,"
                + " ISNULL(a.ANo,'') AS ANo, ISNULL(a.ANa,'') AS AANa, ISNULL(a.ENa,'') AS AENa"
                + " FROM #ma x JOIN tblMats m ON m.MID = x.MID LEFT JOIN tblAccounts a ON a.AID = x.Acc"
                + " WHERE x.CardOn = 0 ORDER BY m.MNo, x.MID, x.IDate,"
                + " CASE x.IType WHEN 22 THEN 0 WHEN 23 THEN 1 WHEN 20 THEN 2 ELSE 3 END, x.IID, x.VID;"
                + " DROP TABLE #ma;";
            // The four result sets arrive in a fixed order: totals by CardOn, per-type groups,
            // item groups and detail rows. Each NextResultAsync below moves to the next one, so
            // the read order must match the SELECT order.
            using (var cmd = Cmd(conn, sql, c))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    // The CardOn = 1 row counts lines whose card also carries the option, which
                    // are not mismatches. The CardOn = 0 row supplies the mismatch totals. Either
                    // row may be absent, leaving its fields at their defaults.
                    if (I(r, "CardOn") == 1) { info.CardOnCount = I(r, "N"); info.CardOnItems = I(r, "Items"); }
                    else { info.Count = I(r, "N"); info.ItemsCount = I(r, "Items"); info.Invoices = I(r, "Invs"); info.Fixable = I(r, "Fx"); }
                }
                await r.NextResultAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    var tp = I(r, "IType");
                    info.Types.Add(new LormetroMatAccType { Type = tp, Name = RecTypeName(tp, c.Ar), Lines = I(r, "N"),
                        Invoices = I(r, "Invs"), Fixable = I(r, "Fx"), Value = R2(D(r, "V")) });
                }
                // SQL GROUP BY returns the types in no set order, so they are sorted here: sale,
                // sale return, purchase, then the rest.
                info.Types = info.Types.OrderBy(x => MaOrd(x.Type)).ToList();
                await r.NextResultAsync().ConfigureAwait(false);
                // The SQL already limits this set to the 200 items with the most lines.
                while (await r.ReadAsync().ConfigureAwait(false))
                    info.Items.Add(new LormetroMatAccItem { Mid = I(r, "MID"), No = S(r, "MNo"), Name = Nm(c, S(r, "ANa"), S(r, "ENa")),
                        Lines = I(r, "N"), Invoices = I(r, "Invs"), Fixable = I(r, "Fx") });
                await r.NextResultAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    // The SQL returns one row beyond MatAccTop, so reaching that row marks the
                    // list as truncated without a separate count query.
                    if (info.Lines.Count >= MatAccTop) { info.Truncated = true; break; }
                    // A missing invoice date becomes an empty string rather than a formatted date.
                    var d = Dt(r, "IDate");
                    var posted = I(r, "IsPost") != 0; var entry = I(r, "HasEntry") != 0; var tp = I(r, "IType");
                    // CanFix repeats the fx rule per line: not posted and without an entry.
                    info.Lines.Add(new LormetroMatAccLine {
                        Vid = I(r, "VID"), Iid = I(r, "IID"), Type = tp, TypeName = RecTypeName(tp, c.Ar),
                        Mid = I(r, "MID"), PropId = I(r, "PropId"), No = S(r, "INum"), Date = d.HasValue ? Iso(d.Value) : "",
                        ItemNo = S(r, "MNo"), ItemName = Nm(c, S(r, "MANa"), S(r, "MENa")),
                        Quant = Math.Round(D(r, "Quant"), 4), Value = R2(D(r, "V")),
                        Account = (S(r, "ANo") + " " + Nm(c, S(r, "AANa"), S(r, "AENa"))).Trim(),
                        Posted = posted, HasEntry = entry, CanFix = !posted && !entry, ProjPlan = I(r, "PP") != 0 });
                }
            }
            return info;
        }
    }
}
