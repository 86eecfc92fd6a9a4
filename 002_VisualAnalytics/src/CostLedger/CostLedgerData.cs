/*
 * Builds a cost-centre ledger from the tblTeacher entry table and returns it as a flat list of
 * typed rows. ReadAsync opens one connection, loads every centre from tblCosts and resolves the
 * discount account to exclude, then hands off to either the detailed or the summary builder. Both
 * builders share the same WHERE fragment from Filters and the same parameter set from Cmd, so the
 * two must stay in step. Each builder closes with Finish, which stores the overall debit and
 * credit totals and adds a grand-total row when more than one centre was reported.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics.CostLedger
{
    /// <summary>كشف حساب مراكز الكلفة — بدون نماذج العرض.</summary>
    public static class CostLedgerData
    {
        /// <summary>أنواع الصفوف: القيمة الموجبة رقم الحساب نفسه، والسالبة ثوابت التجميع.</summary>
        public const int KindHeader = -3;   // رأس مركز الكلفة
        /// <summary>
        /// Negative kinds mark computed rows. Item rows carry their account id as Kind instead, or
        /// 1 when the entry has no account.
        /// </summary>
        public const int KindTotal = -2;    // المجموع
        public const int KindMonth = -1;    // مجموع الشهر
        public const int KindBudget = -10;  // الموازنة / الباقي
        public const int KindGrand = -6;    // الإجمالي الكلي

        /// <summary>
        /// These are the tblTeacher.Ttype values that mark a credit or a debit entry.
        /// </summary>
        private const int AccCredit = 2;
        private const int AccDebt = 1;

        /// <summary>
        /// These are values of CostLedgerRequest.Cid. Only CurMain is tested, in AmountCol, where
        /// it switches amounts to the main-currency column.
        /// </summary>
        private const int CurLocal = -1;
        private const int CurMain = -2;

        public static async Task<CostLedgerResult> ReadAsync(string connStr, CostLedgerRequest q)
        {
            q = q ?? new CostLedgerRequest();
            // SharedOr is set only when widening is requested and a branch is chosen. Filters
            // appends it inside the branch condition as an extra alternative; when it is empty, a
            // plain branch equality is used.
            q.SharedOr = q.WidenShared && q.Branch > 0 ? CustAllBranchStore.AccountOr(connStr, "t.AID") : "";
            var res = new CostLedgerResult();
            // Centre ids are reduced to distinct positive values. In summary mode an empty list
            // means every centre with ProjID > 0. In detailed mode it means there is nothing to
            // report, so the empty result returns before any connection is opened.
            var costs = (q.Costs ?? new List<int>()).Where(c => c > 0).Distinct().ToList();
            if (q.Mode == CostLedgerMode.Detailed && costs.Count == 0) { return res; }

            using (var cn = new SqlConnection(connStr))
            {
                await cn.OpenAsync().ConfigureAwait(false);
                var centres = await CentresAsync(cn, q.Arabic).ConfigureAwait(false);
                // When WithDiscount is set, disAid is 0 and nothing is excluded. Otherwise an
                // explicit DiscountAid is used, and only when that is 0 is the account looked up.
                int disAid = q.WithDiscount ? 0 : (q.DiscountAid > 0 ? q.DiscountAid :
                    await DiscountAidAsync(cn, q.Branch).ConfigureAwait(false));

                if (q.Mode == CostLedgerMode.Detailed)
                    await DetailedAsync(cn, q, costs, centres, disAid, res).ConfigureAwait(false);
                else
                    await SummaryAsync(cn, q, costs, centres, disAid, res).ConfigureAwait(false);
            }
            return res;
        }

        // ================= تفصيلي =================
        private static async Task DetailedAsync(SqlConnection cn, CostLedgerRequest q, List<int> costs,
            Dictionary<int, Centre> centres, int disAid, CostLedgerResult res)
        {
            // allD and allC accumulate the totals across all centres for Finish. d, c and run
            // below are reset for each centre.
            double allD = 0, allC = 0;
            foreach (var cid in costs)
            {
                // An unknown centre id still gets a header, with an empty name and the bare id in
                // its note.
                Centre ce; centres.TryGetValue(cid, out ce);
                string name = ce != null ? ce.Name : "";

                // رأس مركز الكلفة
                res.Rows.Add(new CostLedgerRow { Kind = KindHeader, CostId = cid, CostCenter = name,
                    Note = q.T("كشف حساب مركز الكلفة", "Cost center ledger") + " " +
                           (ce != null ? (ce.No + " " + ce.Name).Trim() : cid.ToString(CultureInfo.InvariantCulture)) });

                string amt = AmountCol(q);
                string sql =
                    "SELECT t.Ttype, t.Mnum, t.Mtype, t.Tdate, " + amt + " AS Amt, t.TDoc, t.Note, t.AID, " +
                    "       t.Mno, t.Lic, t.PropID, t.MyNum, t.BranchID, " +
                    "       a.ANo, a.ANa, a.ENa " +
                    "FROM tblTeacher t LEFT JOIN tblAccounts a ON a.AID = t.AID " +
                    "WHERE t.ProjID = " + cid + Filters(q, disAid) +
                    " ORDER BY CAST(t.Tdate AS date), t.Mtype, t.Mnum, t.TOrd";

                // run is the running balance shown on each item row. Debits add and credits
                // subtract, so a debit of 100 followed by a credit of 30 gives 100, then 70.
                double d = 0, c = 0, run = 0, md = 0, mc = 0;
                DateTime? month = null;
                using (var cmd = Cmd(cn, sql, q))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        double amount = Dbl(r["Amt"]) * q.Factor;
                        // Zero amounts after scaling produce no row, do not count, and do not
                        // advance the month tracking.
                        if (amount == 0) { continue; }
                        // Entries without a date cannot start a month break, and they leave the
                        // current month unchanged.
                        DateTime? dt = r["Tdate"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(r["Tdate"], CultureInfo.InvariantCulture) : null;

                        // اختراق الشهر: إذا تغيّر يُسجّل مجموعه
                        if (q.MonthlyTotals && dt.HasValue)
                        {
                            // When the year or month changes, the previous month's totals are
                            // emitted before the current entry is added. For example, a March
                            // entry arriving after February entries first adds February's row,
                            // then resets md and mc.
                            if (month.HasValue && (dt.Value.Month != month.Value.Month || dt.Value.Year != month.Value.Year))
                            {
                                res.Rows.Add(MonthRow(q, md, mc, month.Value, cid, name));
                                md = mc = 0;
                            }
                            month = dt;
                        }

                        int tt = Int(r["Ttype"]);
                        // Any Ttype other than AccDebt is treated as a credit here.
                        bool debit = tt == AccDebt;
                        if (debit) { d += amount; md += amount; run = run + amount; }
                        else { c += amount; mc += amount; run = run - amount; }

                        int aid = Int(r["AID"]);
                        res.Rows.Add(new CostLedgerRow {
                            Kind = aid > 0 ? aid : 1, Aid = aid,
                            Iid = Int(r["Mnum"]), Tp = Int(r["Mtype"]), PropId = Int(r["PropID"]), BranchId = Int(r["BranchID"]),
                            CostId = cid, CostCenter = name, Date = dt,
                            Debit = debit ? (double?)amount : null,
                            Credit = !debit ? (double?)amount : null,
                            Balance = run,
                            Note = Str(r["Note"]), Number = Str(r["Mno"]), Statement = Str(r["TDoc"]), MyNum = Str(r["MyNum"]),
                            Account = (Str(r["ANo"]) + " " + (q.Arabic || Str(r["ENa"]) == "" ? Str(r["ANa"]) : Str(r["ENa"]))).Trim(),
                            Masked = q.Lic > 0 && Int(r["Lic"]) < q.Lic
                        });
                        // Count counts item rows only, never header, month, total or budget rows.
                        res.Count++;
                    }
                }
                // This flushes the last month, because the loop emits a month row only when the
                // next month begins.
                if (q.MonthlyTotals && month.HasValue && (md != 0 || mc != 0)) { res.Rows.Add(MonthRow(q, md, mc, month.Value, cid, name)); }

                // The total row shows the balance as an absolute value and puts the side in Note.
                // For example, d = 100 and c = 250 give bal = -150, which is shown as 150 with a
                // "Credit" note.
                double bal = d - c;
                res.Rows.Add(new CostLedgerRow {
                    Kind = KindTotal, CostId = cid, CostCenter = name,
                    Debit = d, Credit = c, Balance = Math.Abs(bal), Note = SideText(q, bal) });
                if (q.Budget)
                {
                    // الموازنة مبلغ ثابت من بيانات مركز الكلفة
                    double budget = ce != null ? ce.Budget : 0;
                    res.Rows.Add(new CostLedgerRow { Kind = KindBudget, CostId = cid, CostCenter = name, Balance = budget, Note = q.T("الموازنة", "Budget") });
                    // Remaining uses the signed balance. A budget of 1000 with bal = 700 leaves
                    // 300; bal = -200 gives 1200.
                    res.Rows.Add(new CostLedgerRow { Kind = KindBudget, CostId = cid, CostCenter = name, Balance = budget - bal, Note = q.T("الباقي", "Remaining") });
                }
                allD += d; allC += c;
            }
            // The number of requested centres is passed, so the grand row appears even when some
            // of those centres had no entries.
            Finish(q, res, allD, allC, costs.Count);
        }

        // ================= موجز =================
        private static async Task SummaryAsync(SqlConnection cn, CostLedgerRequest q, List<int> costs,
            Dictionary<int, Centre> centres, int disAid, CostLedgerResult res)
        {
            string amt = AmountCol(q);
            // The same WHERE text is reused for both grouped queries below, so both see identical
            // filters.
            string where = "WHERE " + (costs.Count > 0 ? "t.ProjID IN (" + string.Join(",", costs) + ")" : "t.ProjID > 0") + Filters(q, disAid);

            // مجاميع كل مركز أولاً (لمجموع كل مركز)
            var tot = new Dictionary<int, double[]>();  // CostId -> [D, C]
            // Unlike the detailed loop, D counts only Ttype = AccDebt and C counts only Ttype =
            // AccCredit. Entries with any other type fall into neither sum.
            string sums = "SUM(CASE WHEN t.Ttype = " + AccDebt + " THEN " + amt + " ELSE 0 END) AS D, " +
                          "SUM(CASE WHEN t.Ttype = " + AccCredit + " THEN " + amt + " ELSE 0 END) AS C ";
            // The first pass gives per-centre totals, which are used for the centre header rows
            // and for skipping empty centres.
            using (var cmd = Cmd(cn, "SELECT t.ProjID, " + sums + "FROM tblTeacher t " + where + " GROUP BY t.ProjID", q))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                    tot[Int(r["ProjID"])] = new[] { Dbl(r["D"]) * q.Factor, Dbl(r["C"]) * q.Factor };

            // تصنيف الحسابات داخل كل مركز
            var accs = new Dictionary<int, List<AccSum>>();
            // The second pass gives one sum per centre and account. MAX simply lifts the account
            // columns through the GROUP BY, since they depend only on AID.
            string sql = "SELECT t.ProjID, t.AID, MAX(a.ANo) AS ANo, MAX(a.ANa) AS ANa, MAX(a.ENa) AS ENa, " + sums +
                         "FROM tblTeacher t LEFT JOIN tblAccounts a ON a.AID = t.AID " + where +
                         " GROUP BY t.ProjID, t.AID";
            using (var cmd = Cmd(cn, sql, q))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    int cid = Int(r["ProjID"]);
                    // A centre's list is created on its first account row.
                    List<AccSum> l; if (!accs.TryGetValue(cid, out l)) accs[cid] = l = new List<AccSum>();
                    l.Add(new AccSum { Aid = Int(r["AID"]), No = Str(r["ANo"]),
                        Name = q.Arabic || Str(r["ENa"]) == "" ? Str(r["ANa"]) : Str(r["ENa"]),
                        D = Dbl(r["D"]) * q.Factor, C = Dbl(r["C"]) * q.Factor });
                }

            var cs = costs.Count > 0
                ? costs
                : tot.Keys.OrderBy(k => centres.ContainsKey(k) ? centres[k].No : "\uFFFF", StringComparer.Ordinal).ThenBy(k => k).ToList();

            double allD = 0, allC = 0; int used = 0;
            foreach (var cid in cs)
            {
                // Centres with no totals, or whose debit plus credit is zero, are skipped entirely
                // and do not count toward used.
                double[] t; if (!tot.TryGetValue(cid, out t) || t[0] + t[1] == 0) continue;
                Centre ce; centres.TryGetValue(cid, out ce);
                string name = ce != null ? ce.Name : "";
                // Unlike the detailed total row, the summary header carries the centre totals with
                // a signed balance.
                res.Rows.Add(new CostLedgerRow {
                    Kind = KindHeader, CostId = cid, CostCenter = name,
                    Debit = t[0], Credit = t[1], Balance = t[0] - t[1],
                    Note = ce != null ? (ce.No + " " + ce.Name).Trim() : cid.ToString(CultureInfo.InvariantCulture) });

                List<AccSum> l;
                if (accs.TryGetValue(cid, out l))
                    foreach (var a in l.OrderBy(x => x.No, StringComparer.Ordinal).ThenBy(x => x.Aid))
                    {
                        string accLabel = (a.No + " " + a.Name).Trim();
                        // Grouped mode gives one row per account with a signed balance and nulls
                        // for zero sides. Otherwise each non-zero side becomes its own row without
                        // a balance.
                        if (q.GroupAccounts)
                            Add(res, a, cid, name, accLabel, a.D == 0 ? (double?)null : a.D, a.C == 0 ? (double?)null : a.C, a.D - a.C);
                        else
                        {
                            if (a.D != 0) Add(res, a, cid, name, accLabel, a.D, null, null);
                            if (a.C != 0) Add(res, a, cid, name, accLabel, null, a.C, null);
                        }
                    }

                allD += t[0]; allC += t[1]; used++;
            }
            // Here only centres that actually produced rows decide whether a grand row is added.
            Finish(q, res, allD, allC, used);
        }

        /// <summary>
        /// Add appends one account row in summary mode and increments Count, matching how item rows
        /// are counted in detailed mode.
        /// </summary>
        private static void Add(CostLedgerResult res, AccSum a, int cid, string centre, string acc, double? d, double? c, double? bal)
        {
            res.Rows.Add(new CostLedgerRow {
                Kind = a.Aid > 0 ? a.Aid : 1, Aid = a.Aid,
                CostId = cid, CostCenter = centre, Note = acc, Account = acc, Debit = d, Credit = c, Balance = bal });
            res.Count++;
        }

        private static void Finish(CostLedgerRequest q, CostLedgerResult res, double d, double c, int centres)
        {
            // Debits and Credits are always set, even when the grand row is not added.
            res.Debits = d; res.Credits = c;
            // The grand row follows the same absolute-balance-plus-side convention as the
            // per-centre totals.
            if (centres > 1)
                res.Rows.Add(new CostLedgerRow { Kind = KindGrand, Debit = d, Credit = c, Balance = Math.Abs(d - c), Note = SideText(q, d - c) });
        }

        private static CostLedgerRow MonthRow(CostLedgerRequest q, double d, double c, DateTime m, int cid, string centre)
        {
            // A caller-supplied MonthName callback takes precedence. Otherwise the Arabic table or
            // the invariant English month name is used, and m.Month - 1 converts the 1-based month
            // into an array index.
            string mn = q.MonthName != null ? q.MonthName(m.Month)
                : (q.Arabic ? ArMonths[m.Month - 1] : CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(m.Month));
            return new CostLedgerRow { Kind = KindMonth, CostId = cid, CostCenter = centre,
                Debit = d, Credit = c, Balance = d - c,
                Note = q.T("مجموع شهر", "Total month") + " " + mn + " " + m.Year.ToString(CultureInfo.InvariantCulture) };
        }

        private static string SideText(CostLedgerRequest q, double bal)
        {
            // The balance is rounded to two decimals first, so a residue such as 0.004 reads as no
            // balance rather than a tiny debit.
            if (Math.Round(bal, 2) == 0) { return q.T("لا يوجد رصيد", "No balance"); }
            return q.T("الرصيد", "Balance") + "  " + (bal > 0 ? q.T("مدين", "Debit") : q.T("دائن", "Credit"));
        }

        // ================= المساعدات =================
        private static string AmountCol(CostLedgerRequest q)
        {
            // Cid -2 selects MTotal and any positive Cid selects Total. Everything else, including
            // -1 and 0, falls through to LTotal.
            if (q.Cid == CurMain) { return "ISNULL(t.MTotal, 0)"; }
            if (q.Cid > 0) { return "ISNULL(t.Total, 0)"; } // عملة محددة: الإجمالي بعملة القيد
            return "ISNULL(t.LTotal, 0)";                   // العملة المحلية
        }

        private static string Filters(CostLedgerRequest q, int disAid)
        {
            // Each clause begins with " AND ", so the result can be appended directly after a
            // ProjID condition.
            string s = "";
            DateTime tmp;
            // Each placeholder added here is bound in Cmd under exactly the same test. Changing a
            // condition on one side only would leave a parameter unbound or unused.
            if (TryDate(q.FromDate, out tmp)) { s += " AND t.Tdate >= @df"; }
            // The end bound is exclusive. Cmd binds it to the day after ToDate, so entries at any
            // time on the end day are included.
            if (TryDate(q.ToDate, out tmp)) { s += " AND t.Tdate < @dt"; }
            if (q.Cid > 0) { s += " AND t.CID = " + q.Cid; }
            if (q.Branch > 0) { s += string.IsNullOrEmpty(q.SharedOr) ? " AND t.BranchID = " + q.Branch : " AND ((t.BranchID = " + q.Branch + ")" + q.SharedOr + ")"; }
            var aids = (q.Aids ?? new List<int>()).Where(a => a > 0).Distinct().ToList();
            if (aids.Count > 0) { s += " AND t.AID IN (" + string.Join(",", aids) + ")"; }
            if (disAid > 0) { s += " AND t.AID <> " + disAid; }
            if (!string.IsNullOrWhiteSpace(q.NoteWith)) { s += " AND t.Note LIKE @n1"; }
            if (!string.IsNullOrWhiteSpace(q.NoteWithout)) { s += " AND ISNULL(t.Note, '') NOT LIKE @n2"; }
            // The comparison operator is used only when it exactly matches one of the entries in
            // Ops. Otherwise no value filter is added, even when Value is positive.
            if (q.Value > 0 && Ops.Contains((q.ValueOp ?? "").Trim())) { s += " AND " + AmountCol(q) + " " + q.ValueOp.Trim() + " @val"; }
            return s;
        }

        private static SqlCommand Cmd(SqlConnection cn, string sql, CostLedgerRequest q)
        {
            // سقف زمني صريح أطول من المهلة الافتراضية لتحميل المستودعات الكبيرة
            var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
            DateTime v;
            if (TryDate(q.FromDate, out v)) { cmd.Parameters.AddWithValue("@df", v.Date); }
            // Adding one day to the date turns an inclusive end date into the exclusive bound used
            // by Filters.
            if (TryDate(q.ToDate, out v)) { cmd.Parameters.AddWithValue("@dt", v.Date.AddDays(1)); }
            // The note text is wrapped in % so LIKE matches it anywhere in the note.
            if (!string.IsNullOrWhiteSpace(q.NoteWith)) { cmd.Parameters.AddWithValue("@n1", "%" + q.NoteWith.Trim() + "%"); }
            if (!string.IsNullOrWhiteSpace(q.NoteWithout)) { cmd.Parameters.AddWithValue("@n2", "%" + q.NoteWithout.Trim() + "%"); }
            if (q.Value > 0) { cmd.Parameters.AddWithValue("@val", q.Value); }
            return cmd;
        }

        /// <summary>حساب الخصم: تعريف الفرع المحدد ثم التعريف العام بلا فرع.</summary>
        private static async Task<int> DiscountAidAsync(SqlConnection cn, int branch)
        {
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT TOP 1 AID FROM tblAccDef WHERE ANa = 'acc417' AND ISNULL(AID, 0) > 0 " +
                    "ORDER BY CASE WHEN ISNULL(BranchID, 0) = @b THEN 0 WHEN ISNULL(BranchID, 0) = 0 THEN 1 ELSE 2 END", cn))
                {
                    // Rows for the given branch rank first, then rows with no branch, then all
                    // others. When branch is 0, the first two ranks are the same.
                    cmd.Parameters.AddWithValue("@b", branch);
                    object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    // No match, or any failure in the catch below, yields 0, which Filters treats
                    // as no account to exclude.
                    return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture);
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Budget holds the Cost column of tblCosts, which is shown as the budget in detailed mode.
        /// </summary>
        private sealed class Centre { public string No = "", Name = ""; public double Budget; }

        private static async Task<Dictionary<int, Centre>> CentresAsync(SqlConnection cn, bool ar)
        {
            var d = new Dictionary<int, Centre>();
            // Every centre is loaded regardless of the request, since the summary may list centres
            // that were not named. A repeated COID keeps the last row read.
            using (var cmd = new SqlCommand("SELECT COID, CONo, ANa, ENa, Cost FROM tblCosts", cn))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                    d[Int(r["COID"])] = new Centre { No = Str(r["CONo"]), Name = ar || Str(r["ENa"]) == "" ? Str(r["ANa"]) : Str(r["ENa"]), Budget = Dbl(r["Cost"]) };
            return d;
        }

        /// <summary>
        /// Holds one account's scaled debit and credit within a single centre, taken from the
        /// second summary query.
        /// </summary>
        private sealed class AccSum { public int Aid; public string No = "", Name = ""; public double D, C; }

        /// <summary>
        /// Dates are parsed with the invariant culture. An empty or unparsable string fails, which
        /// simply drops that date bound.
        /// </summary>
        private static bool TryDate(string s, out DateTime d) { return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d); }
        /// <summary>
        /// Null and DBNull read as 0 here, as 0 in Dbl, and as an empty trimmed string in Str, so
        /// missing columns never throw.
        /// </summary>
        private static int Int(object o) { return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture); }
        private static double Dbl(object o) { return o == null || o == DBNull.Value ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        private static string Str(object o) { return o == null || o == DBNull.Value ? "" : Convert.ToString(o, CultureInfo.InvariantCulture).Trim(); }
        /// <summary>
        /// These are the only comparison operators accepted from ValueOp.
        /// </summary>
        private static readonly string[] Ops = { "=", "<>", ">", "<", ">=", "<=" };
        /// <summary>
        /// Arabic month names ordered from January, indexed by month minus one in MonthRow.
        /// </summary>
        private static readonly string[] ArMonths = { "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو", "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر" };
    }
}
