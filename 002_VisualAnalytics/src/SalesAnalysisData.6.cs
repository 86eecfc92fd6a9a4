/*
 * Builds the drill-down behind a clicked sales measure. DrillAsync merges the request and its
 * extra filters into one filter list, gets a Plan from PlanAsync, and reads totals for the current
 * period and, when the plan is dated, the previous one. It then either buckets rows with
 * GroupsAsync and shapes them with BuildGroupsAsync, or fills an invoice list (line aggregate or
 * head grain) and, in line mode, a line list. Every reader shares the one open SqlConnection and
 * the Plan's SQL fragments. A returns-only plan is negated once on the output side, and profit
 * fields are zeroed when the caller lacks profit permission.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    // =====================================================================
    // Sales Analysis - the Drill-Down.
    //
    // Click a KPI/trend/branch and the filtered list appears, with the measures recomputed
    // against THAT subset rather than filtered off the dashboard aggregate.
    // =====================================================================
    public static partial class SalesAnalysisData
    {
        // One grouped pass; several raw keys (item ids) can land in one bucket.
        // `prev` reuses the pass for the previous period.
        private static async Task<Dictionary<string, Agg2>> GroupsAsync(SqlConnection conn, Plan p,
            string groupBy, bool prev, DateTime? f = null, DateTime? t1 = null)
        {
            // Result maps each bucket key to its summed Agg2. Time and category groupings collapse
            // several raw keys into one bucket, so the same key can be met more than once while
            // reading.
            var agg = new Dictionary<string, Agg2>();
            bool isStr, byMid, byTime;
            // GroupExpr gives the SQL grouping expression and three flags: text key, item-id key
            // to remap to a category group, and time key to reduce to an hour. A null expression
            // means the groupBy is not handled, and the empty dictionary is returned.
            string expr = GroupExpr(p, groupBy, out isStr, out byMid, out byTime);
            if (expr == null) return agg;
            // The same expr appears in SELECT and GROUP BY, so both must stay textually identical
            // or SQL Server rejects the query.
            string sql = "SELECT " + expr + " AS G, " + p.SumCols + p.From + p.Where + " GROUP BY " + expr;
            // prev and the optional bounds go to the plan's command builder, so the same SQL runs
            // for whichever period the caller asked for.
            using (var cmd = p.Cmd(conn, sql, prev, f, t1))
            using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    // Numeric groups are read as Int64 and turned into invariant text, with DBNull
                    // becoming "0". For example, a G of 17 gives the key "17", which matches the
                    // numeric keys used elsewhere.
                    string key = isStr ? S(r, "G")
                                       : Convert.ToInt64(r["G"] is DBNull ? 0 : r["G"],
                                                         CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                    Agg2 cell = ReadAgg(r);
                    if (byTime)
                    {
                        // day|t<mtype>|yyyy-MM-dd HH:mm:ss.fff -> the hour
                        var sp = key.Split('|');
                        // The hour is parsed only when the key has at least three '|' parts and
                        // its second part is "22" or NoteHowBill. Every other row becomes -1, so
                        // all such rows pool into a single "-1" bucket.
                        int h = sp.Length > 2 && (sp[1] == "22" || sp[1] == NoteHowBill.ToString(CultureInfo.InvariantCulture)) ? ParseHour(sp[2]) : -1;
                        key = h.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (byMid)
                    {
                        // The key is an item id. MatCat gives its category and GroupIdOf lifts
                        // that to a group under p.C.Cat. Items with no category fall into group 0.
                        int mid = (int)long.Parse(key, CultureInfo.InvariantCulture);
                        int mat;
                        int gid = (p.MatCat.TryGetValue(mid, out mat) ? GroupIdOf(p.CatParent, p.C.Cat, mat) : 0);
                        key = gid.ToString(CultureInfo.InvariantCulture);
                    }

                    Agg2 into;
                    // The first cell for a key is stored as it is. Later cells are added onto that
                    // stored object, so no write-back to the dictionary is needed. NI summed here
                    // is only a placeholder for category groups and is replaced below.
                    if (!agg.TryGetValue(key, out into)) agg[key] = cell;
                    else
                    {
                        into.N += cell.N; into.NI += cell.NI; into.Qty += cell.Qty; into.Gross += cell.Gross;
                        into.Net += cell.Net; into.Prof += cell.Prof; into.Ret += cell.Ret;
                    }
                }
            }
            if (byMid)
            {
                // Several items can share one category group, so the invoice count is taken from
                // the distinct invoices of each group rather than summed per item.
                var invs = new Dictionary<string, HashSet<string>>();
                // Second pass over the same From/Where, using the plan's own parameters. expr
                // still yields the item id, which is remapped exactly as above so the group keys
                // match the first pass.
                string dsql = "SELECT DISTINCT " + expr + " AS G, m.IID, m.IType" + p.From + p.Where;
                using (var dcmd = p.Cmd(conn, dsql, prev, f, t1))
                using (SqlDataReader dr = await dcmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await dr.ReadAsync().ConfigureAwait(false))
                    {
                        int dmid = (int)Convert.ToInt64(dr["G"] is DBNull ? 0 : dr["G"], CultureInfo.InvariantCulture);
                        int dmat;
                        int dgid = (p.MatCat.TryGetValue(dmid, out dmat) ? GroupIdOf(p.CatParent, p.C.Cat, dmat) : 0);
                        string gk = dgid.ToString(CultureInfo.InvariantCulture);
                        HashSet<string> set;
                        if (!invs.TryGetValue(gk, out set)) invs[gk] = set = new HashSet<string>();
                        // An invoice is identified by IID plus IType joined with '|'. The same IID
                        // under two types counts as two invoices.
                        set.Add(Convert.ToString(dr["IID"], CultureInfo.InvariantCulture) + "|"
                              + Convert.ToString(dr["IType"], CultureInfo.InvariantCulture));
                    }
                }
                foreach (var kv in invs)
                {
                    Agg2 ga;
                    // Only groups already found by the sum pass are updated. A group seen only in
                    // the distinct pass is not added.
                    if (agg.TryGetValue(kv.Key, out ga)) ga.NI = kv.Value.Count;
                }
            }
            return agg;
        }

        private static async Task<List<LormetroAnaDrillGroup>> BuildGroupsAsync(SqlConnection conn, Plan p, string groupBy,
            Dictionary<string, Agg2> cur, Dictionary<string, Agg2> prv, bool hasPrev, int top, bool showProfit)
        {
            Ctx c = p.C;
            // Display names for all current keys are fetched in one call before the rows are
            // built.
            var names = await GroupNamesAsync(conn, c, groupBy, cur.Keys.ToList(), p.CatName).ConfigureAwait(false);
            // A returns-only drill shows its groups with amounts NEGATIVE - the sign is applied
            // HERE, once, on the output side (gross/net/profit/qty).
            int sign = p.RetOnly ? -1 : 1;
            // netSum counts only groups whose signed net is positive, so negative groups get a
            // share of 0. For example, nets of 300, 100 and -50 give netSum 400 and shares of 75,
            // 25 and 0.
            double netSum = cur.Values.Where(a => sign * a.Net > 0).Sum(a => sign * a.Net);

            var rows = new List<LormetroAnaDrillGroup>();
            foreach (var kv in cur)
            {
                Agg2 a = kv.Value;
                // A group with no previous-period entry leaves pa null, so PrevNet is 0 and no
                // trend is shown for it.
                Agg2 pa; prv.TryGetValue(kv.Key, out pa);
                var d = new LormetroAnaDrillGroup
                {
                    Kind = GroupKind(groupBy),
                    Key = kv.Key,
                    Name = GroupName(c, groupBy, kv.Key, names),
                    Invoices = a.NI,
                    Lines = a.N,
                    Qty = sign * a.Qty,
                    Gross = sign * a.Gross,
                    Net = sign * a.Net,
                    Profit = showProfit ? sign * a.Prof : 0,
                    Returns = a.Ret,
                    PrevNet = pa != null ? sign * pa.Net : 0,
                };
                long sid;
                // Id is the numeric key, or 0 for text keys. The dow/hour/band ordering below
                // sorts on this Id.
                d.Id = long.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out sid) ? sid : 0;
                d.Discount = d.Gross - d.Net;
                // The percentages are guarded by RecEps to avoid dividing by near-zero. For
                // example, gross 200 and net 150 give a discount of 50 and a DiscPct of 25.
                d.DiscPct = d.Gross > RecEps ? d.Discount / d.Gross * 100.0 : 0;
                d.Margin = showProfit && d.Net > RecEps ? d.Profit / d.Net * 100.0 : 0;
                d.Share = netSum > RecEps && d.Net > 0 ? d.Net / netSum * 100.0 : 0;
                // A trend needs a previous period and a previous net above RecEps. For example, a
                // previous net of 200 and a net of 250 give a TrendPct of 25.
                d.HasTrend = hasPrev && d.PrevNet > RecEps;
                d.TrendPct = d.HasTrend ? (d.Net - d.PrevNet) / d.PrevNet * 100.0 : 0;
                // These calls run only after every ratio above has been worked out, so the ratios
                // come from the unconverted amounts.
                d.Qty = R2(d.Qty); d.Gross = R2(d.Gross); d.Discount = R2(d.Discount); d.DiscPct = R1(d.DiscPct);
                d.Returns = R2(d.Returns); d.Net = R2(d.Net); d.Profit = R2(d.Profit); d.Margin = R1(d.Margin);
                d.Share = R1(d.Share); d.PrevNet = R2(d.PrevNet); d.TrendPct = R1(d.TrendPct);
                rows.Add(d);
            }

            // Ordering: chronological series by key, day-of-week/hour/band by their id, and
            // everything else by net, largest first.
            if (groupBy == "day" || groupBy == "month")
                rows = rows.OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
            else if (groupBy == "dow" || groupBy == "hour" || groupBy == "band")
                rows = rows.OrderBy(g => g.Id).ToList();
            else
                rows = rows.OrderByDescending(g => g.Net).ToList();
            // The cap is applied after sorting, so the top rows by the chosen order are kept. A
            // top of zero or less keeps every row.
            return top > 0 && rows.Count > top ? rows.Take(top).ToList() : rows;
        }

        /// <summary>
        /// The whole drill: the request's own filter plus any extra filters, the totals for
        /// the current and previous period, then either the groups or the invoice/line lists.
        /// </summary>
        public static async Task<LormetroAnaDrillResult> DrillAsync(LormetroAnaDrillRequest req, bool ar, bool showProfit, string connStr)
        {
            // A null request is treated as an empty one, so Kind and GroupBy fall back to "".
            req = req ?? new LormetroAnaDrillRequest();
            string kind = (req.Kind ?? "").Trim().ToLowerInvariant();
            string groupBy = (req.GroupBy ?? "").Trim().ToLowerInvariant();
            Ctx c = MakeCtx(req, ar, showProfit);
            var res = new LormetroAnaDrillResult { Kind = kind, Title = req.Title ?? "", Mode = "inv", GroupBy = groupBy };

            // The request's own fields always form the first filter, even when its kind is blank.
            // Extra filters are kept only when their Kind is non-blank, and they are trimmed and
            // lowercased.
            var filters = new List<LormetroAnaDrillFilter> {
                new LormetroAnaDrillFilter { Kind = kind, Id = req.Id, Id2 = req.Id2, Key = req.Key, Type = req.Type }
            };
            foreach (LormetroAnaDrillFilter f in req.Filters ?? new List<LormetroAnaDrillFilter>())
            {
                if (f != null && !string.IsNullOrWhiteSpace(f.Kind))
                    filters.Add(new LormetroAnaDrillFilter { Kind = f.Kind.Trim().ToLowerInvariant(),
                        Id = f.Id, Id2 = f.Id2, Key = f.Key, Type = f.Type });
            }
            // Loss and missing-cost filters reveal profit. Without permission the call returns
            // early with only the message, before any database work.
            if (filters.Any(f => (f.Kind == "loss" || f.Kind == "missingcost") && !showProfit))
            {
                res.Sub = c.L("لا صلاحية لعرض الربح.", "No permission to view profit.");
                return res;
            }

            using (var conn = new SqlConnection(Need(connStr)))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // The plan is told whether grouping is by "group", so it can prepare the category
                // lookups that GroupsAsync and BuildGroupsAsync read (MatCat, CatParent, CatName).
                Plan p = await PlanAsync(conn, c, filters, groupBy == "group").ConfigureAwait(false);
                res.Mode = p.Line ? "line" : "inv";
                res.PrevFrom = Iso(c.PrevFrom);
                // PrevTo1 is an exclusive end, so one day is subtracted to report the last day
                // actually included.
                res.PrevTo = Iso(c.PrevTo1.AddDays(-1));
                res.HasPrev = !p.Undated;

                // When the plan allows it the totals run at the head grain (one row per invoice);
                // the line count and quantity still come from the lines.
                Plan hp = p.HeadOk ? HeadOf(p) : null;
                // tp is the head plan when allowed and the line plan otherwise. The invoice count
                // and amounts below come from it.
                Plan tp = hp ?? p;
                Agg2 t = await TotalsAsync(conn, tp, false).ConfigureAwait(false);
                res.LineCount = t.N; res.InvoiceCount = t.NI; res.Qty = t.Qty;
                res.Gross = t.Gross; res.Net = t.Net; res.Profit = t.Prof;
                if (hp != null)
                {
                    // Head-grain totals cannot count lines or quantity, so a second line-grain
                    // pass overwrites just those two fields.
                    Agg2 la = await TotalsAsync(conn, p, false).ConfigureAwait(false);
                    res.LineCount = la.N; res.Qty = la.Qty;
                }
                if (res.HasPrev)
                {
                    // The previous period uses the same plan as the current totals, so the two are
                    // comparable.
                    Agg2 pt = await TotalsAsync(conn, tp, true).ConfigureAwait(false);
                    res.PrevInvoices = pt.NI; res.PrevNet = pt.Net; res.PrevProfit = pt.Prof;
                }
                if (p.RetOnly) // every reader above produces signed positives - one sign, here, once
                {
                    res.Qty = -res.Qty; res.Gross = -res.Gross; res.Net = -res.Net; res.Profit = -res.Profit;
                    res.PrevNet = -res.PrevNet; res.PrevProfit = -res.PrevProfit;
                }
                // Discount and trend are worked out after the sign flip, so a returns-only drill
                // compares negative nets.
                res.Discount = res.Gross - res.Net;
                res.HasTrend = res.HasPrev && res.PrevNet > RecEps;
                res.TrendPct = res.HasTrend ? (res.Net - res.PrevNet) / res.PrevNet * 100.0 : 0;

                if (groupBy != "")
                {
                    // The head plan is used for grouping only when HeadGroup accepts this groupBy.
                    // Otherwise grouping runs over the lines.
                    Plan gp = hp != null && HeadGroup(groupBy) ? hp : p;
                    Dictionary<string, Agg2> cur = await GroupsAsync(conn, gp, groupBy, false).ConfigureAwait(false);
                    Dictionary<string, Agg2> prv = res.HasPrev ? await GroupsAsync(conn, gp, groupBy, true).ConfigureAwait(false)
                                                               : new Dictionary<string, Agg2>();
                    // Groups are capped at 300.
                    List<LormetroAnaDrillGroup> groups = await BuildGroupsAsync(conn, gp, groupBy, cur, prv, res.HasPrev, 300, showProfit)
                                                         .ConfigureAwait(false);
                    res.Groups = groups;
                    // Truncated is set when more buckets exist than were returned.
                    res.Truncated = cur.Count > res.Groups.Count;
                }
                else
                {
                    // The head-grain list takes its amounts from the invoice header and line
                    // counts from the lines. The other path aggregates the filtered lines per
                    // invoice.
                    if (hp != null) await HeadInvoicesAsync(conn, hp, p, res).ConfigureAwait(false);
                    else await InvoicesAsync(conn, p, res, showProfit).ConfigureAwait(false);
                    if (p.Line) await LinesAsync(conn, p, res, showProfit).ConfigureAwait(false);
                    // Truncation is judged by comparing the totals' counts with the lengths of the
                    // lists actually filled.
                    res.Truncated = res.InvoiceCount > res.Invoices.Count
                                 || (p.Line && res.LineCount > res.Lines.Count);
                }

                // Profit columns without permission - hide, never fabricate.
                if (!showProfit)
                {
                    // The values were still read and computed above. This block overwrites them so
                    // that nothing derived from profit leaves the method.
                    res.Profit = res.PrevProfit = 0;
                    foreach (LormetroAnaDrillInv row in res.Invoices) { row.Profit = row.Margin = 0; row.LossLines = 0; }
                    foreach (LormetroAnaDrillLine row in res.Lines) { row.Profit = row.Margin = row.Cost = 0; }
                }

                // An up arrow is shown for a TrendPct of zero or more and a down arrow otherwise,
                // followed by the absolute percentage and the previous net.
                string trend = res.HasTrend ? " · " + (res.TrendPct >= 0 ? "▲ " : "▼ ") + P(Math.Abs(res.TrendPct))
                    + c.L(" عن السابقة ", " vs previous ") + N(res.PrevNet) : "";
                // Both the Arabic and the English summary are built from the same figures, which
                // have already been sign-adjusted and profit-masked.
                res.Sub = c.L(
                    N0(res.InvoiceCount) + " فاتورة · " + N0(res.LineCount) + " سطر · الصافي " + N(res.Net)
                        + (showProfit ? " · الربح " + N(res.Profit) : "") + trend + (res.Truncated ? " · القائمة مقصوصة" : ""),
                    N0(res.InvoiceCount) + " invoices · " + N0(res.LineCount) + " lines · net " + N(res.Net)
                        + (showProfit ? " · profit " + N(res.Profit) : "") + trend
                        + (res.Truncated ? " · list truncated" : ""));

                // RoundDrill runs last, after the summary text has been built from the values
                // before it.
                RoundDrill(res);
                return res;
            }
        }

        // ----- drill invoices ------------------------------------------------
        // The name lookups (customer/delegate/branch) run per output row only - TOP(500) in the outer select.
        private static async Task InvoicesAsync(SqlConnection conn, Plan p, LormetroAnaDrillResult res, bool showProfit)
        {
            Ctx c = p.C;
            // The inner derived table aggregates the filtered lines per (IID, IType). The outer
            // query joins each invoice header and does the name lookups, so only the TOP rows are
            // looked up. Type 23 takes its account from AIDcredit and the rest from AIDdebt.
            // Without a DelegateID column the delegate apply returns nulls, so the column list
            // stays the same. Rows are ordered by absolute net, then newest date.
            string sql = "SELECT TOP (" + DrillInvTop.ToString(CultureInfo.InvariantCulture) + ") "
                + "s.IID, s.IType, " + c.SI("PropID") + " AS PropId, " + c.ST("INum") + " AS INum, "
                + "s.IDate, " + c.ST("Itime") + " AS Itime, " + c.ST("UserName") + " AS UserName, "
                + c.SI("DelegateID") + " AS DelegID, ISNULL(s.BranchID,0) AS BranchID, "
                + c.SI("HowBill") + " AS HowBill, " + c.SI("EditCnt") + " AS EditCnt, "
                + "x.Lines, x.Qty, x.Gross, x.Net, x.Prof, x.LossLn, "
                + "ISNULL(a.ANa,'') AS CAn, ISNULL(a.ENa,'') AS CEn, ISNULL(e.ANa,'') AS DAn, "
                + "ISNULL(e.ENa,'') AS DEn, ISNULL(b.ANa,'') AS BAn, ISNULL(b.ENa,'') AS BEn "
                + "FROM tblSaleInvoice s JOIN ("
                + "  SELECT m.IID, m.IType, COUNT(*) AS Lines, SUM(" + p.Q + ") AS Qty, SUM(" + p.Gross
                + ") AS Gross, SUM(" + p.Net + ") AS Net, SUM(" + p.Prof + ") AS Prof, "
                + "   SUM(CASE WHEN " + p.Prof + " < 0 THEN 1 ELSE 0 END) AS LossLn " + p.From + p.Where
                + " GROUP BY m.IID, m.IType) x ON x.IID = s.IID AND x.IType = s.IType "
                + "OUTER APPLY (SELECT TOP 1 ANa, ENa FROM tblAccounts "
                + "  WHERE AID = CASE WHEN s.IType = 23 THEN ISNULL(s.AIDcredit,0) ELSE ISNULL(s.AIDdebt,0) END) a "
                + (c.Si.Contains("DelegateID")
                    ? "OUTER APPLY (SELECT TOP 1 ANa, ENa FROM tblEmpProf WHERE Tp = 12 AND NatID = s.DelegateID) e "
                    : "OUTER APPLY (SELECT NULL AS ANa, NULL AS ENa) e ")
                + "LEFT JOIN tblBranch b ON b.BID = ISNULL(s.BranchID,0) "
                + "ORDER BY ABS(x.Net) DESC, s.IDate DESC";

            // No prev or bound arguments are passed, so this list always covers the current
            // period.
            using (var cmd = p.Cmd(conn, sql))
            using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    DateTime? d = Dt(r, "IDate");
                    var inv = new LormetroAnaDrillInv
                    {
                        Iid = I(r, "IID"), Type = I(r, "IType"), PropId = I(r, "PropId"), No = S(r, "INum"),
                        Date = d.HasValue ? Iso(d.Value) : "", Time = TimeOnly(S(r, "Itime")), User = S(r, "UserName"),
                        Customer = Nm(c, S(r, "CAn"), S(r, "CEn")), Delegate = I(r, "DelegID") > 0 ? Nm(c, S(r, "DAn"), S(r, "DEn")) : "",
                        Branch = Nm(c, S(r, "BAn"), S(r, "BEn")),
                        PayKind = HowBillText(I(r, "IType") == NoteHowBill ? NoteHowBill : I(r, "HowBill"), c.Ar),
                        Edited = I(r, "EditCnt") > 0,
                        Lines = I(r, "Lines"), Qty = D(r, "Qty"), Gross = D(r, "Gross"), Net = D(r, "Net"),
                        Profit = D(r, "Prof"), LossLines = I(r, "LossLn"),
                    };
                    // A blank customer on any type other than 23 is labelled as a cash or
                    // no-account customer.
                    if (inv.Customer == "" && inv.Type != 23)
                        inv.Customer = c.L("زبون نقدي / بلا حساب", "Cash customer / no account");
                    inv.Discount = inv.Gross - inv.Net;
                    inv.DiscPct = inv.Gross > RecEps ? inv.Discount / inv.Gross * 100.0 : 0;
                    // Margin is computed here whatever the permission. DrillAsync zeroes it
                    // afterwards when profit is hidden.
                    inv.Margin = inv.Net > RecEps ? inv.Profit / inv.Net * 100.0 : 0;
                    res.Invoices.Add(inv);
                }
            }
        }

        // ----- drill invoices at the head grain ------------------------------
        // Amounts come from the invoice itself; line count, quantity and loss lines from its lines.
        private static async Task HeadInvoicesAsync(SqlConnection conn, Plan hp, Plan lp, LormetroAnaDrillResult res)
        {
            Ctx c = hp.C;
            // Net at head grain is the header total minus its Dis field. The same expression
            // drives both the Net column and the ordering.
            string net = "(ISNULL(s.Total,0) - ISNULL(s.Dis,0))";
            // Gross, net and profit come from the header. Lines, quantity and loss lines come from
            // a LEFT JOIN over move lines using lp's quantity and profit expressions, filtered to
            // live, non-ignored lines, MKind other than 11 and, when dated, the @f/@t1 window. An
            // invoice with no matching lines gets zeros through ISNULL.
            string sql = "SELECT TOP (" + DrillInvTop.ToString(CultureInfo.InvariantCulture) + ") "
                + "s.IID, s.IType, " + c.SI("PropID") + " AS PropId, " + c.ST("INum") + " AS INum, "
                + "s.IDate, " + c.ST("Itime") + " AS Itime, " + c.ST("UserName") + " AS UserName, "
                + c.SI("DelegateID") + " AS DelegID, ISNULL(s.BranchID,0) AS BranchID, "
                + c.SI("HowBill") + " AS HowBill, " + c.SI("EditCnt") + " AS EditCnt, "
                + "ISNULL(x.Lines,0) AS Lines, ISNULL(x.Qty,0) AS Qty, ISNULL(s.Total,0) AS Gross, "
                + net + " AS Net, ISNULL(s.Profit,0) AS Prof, ISNULL(x.LossLn,0) AS LossLn, "
                + "ISNULL(a.ANa,'') AS CAn, ISNULL(a.ENa,'') AS CEn, ISNULL(e.ANa,'') AS DAn, "
                + "ISNULL(e.ENa,'') AS DEn, ISNULL(b.ANa,'') AS BAn, ISNULL(b.ENa,'') AS BEn " + hp.From
                + " LEFT JOIN ("
                + "  SELECT m.IID, m.IType, COUNT(*) AS Lines, SUM(" + lp.Q + ") AS Qty, "
                + "SUM(CASE WHEN " + lp.Prof + " < 0 THEN 1 ELSE 0 END) AS LossLn FROM tblMatMoves m "
                + " WHERE " + c.Types("m") + " AND " + c.M("IsDelete") + " = 0 AND " + c.M("IIgnore") + " = 0 AND "
                + c.M("MKind") + " <> 11" + (hp.Undated ? "" : " AND m.VDate >= @f AND m.VDate < @t1")
                + " GROUP BY m.IID, m.IType) x ON x.IID = s.IID AND x.IType = s.IType "
                + "OUTER APPLY (SELECT TOP 1 ANa, ENa FROM tblAccounts "
                + "WHERE AID = CASE WHEN s.IType = 23 THEN ISNULL(s.AIDcredit,0) ELSE ISNULL(s.AIDdebt,0) END) a "
                + (c.Si.Contains("DelegateID")
                    ? "OUTER APPLY (SELECT TOP 1 ANa, ENa FROM tblEmpProf WHERE Tp = 12 AND NatID = s.DelegateID) e "
                    : "OUTER APPLY (SELECT NULL AS ANa, NULL AS ENa) e ")
                + "LEFT JOIN tblBranch b ON b.BID = ISNULL(s.BranchID,0)" + hp.Where
                + " ORDER BY ABS(" + net + ") DESC, s.IDate DESC";

            // The head plan's command supplies the @f/@t1 values used in the joined line subquery
            // as well as in hp.Where.
            using (var cmd = hp.Cmd(conn, sql))
            using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    DateTime? d = Dt(r, "IDate");
                    var inv = new LormetroAnaDrillInv
                    {
                        Iid = I(r, "IID"), Type = I(r, "IType"), PropId = I(r, "PropId"), No = S(r, "INum"),
                        Date = d.HasValue ? Iso(d.Value) : "", Time = TimeOnly(S(r, "Itime")), User = S(r, "UserName"),
                        Customer = Nm(c, S(r, "CAn"), S(r, "CEn")), Delegate = I(r, "DelegID") > 0 ? Nm(c, S(r, "DAn"), S(r, "DEn")) : "",
                        Branch = Nm(c, S(r, "BAn"), S(r, "BEn")),
                        PayKind = HowBillText(I(r, "IType") == NoteHowBill ? NoteHowBill : I(r, "HowBill"), c.Ar),
                        Edited = I(r, "EditCnt") > 0,
                        Lines = I(r, "Lines"), Qty = D(r, "Qty"), Gross = D(r, "Gross"), Net = D(r, "Net"),
                        Profit = D(r, "Prof"), LossLines = I(r, "LossLn"),
                    };
                    if (inv.Customer == "" && inv.Type != 23)
                        inv.Customer = c.L("زبون نقدي / بلا حساب", "Cash customer / no account");
                    inv.Discount = inv.Gross - inv.Net;
                    inv.DiscPct = inv.Gross > RecEps ? inv.Discount / inv.Gross * 100.0 : 0;
                    inv.Margin = inv.Net > RecEps ? inv.Profit / inv.Net * 100.0 : 0;
                    res.Invoices.Add(inv);
                }
            }
        }

        // ----- drill lines ---------------------------------------------------
        private static async Task LinesAsync(SqlConnection conn, Plan p, LormetroAnaDrillResult res, bool showProfit)
        {
            Ctx c = p.C;
            // One row per move line, capped at DrillLineTop and ordered by absolute gross, then
            // newest date. The customer is looked up through the plan's Caid expression.
            string sql = "SELECT TOP (" + DrillLineTop.ToString(CultureInfo.InvariantCulture) + ") "
                + "m.IID, m.IType, " + c.SI("PropID") + " AS PropId, " + c.ST("INum") + " AS INum, s.IDate, "
                + c.ST("UserName") + " AS UserName, m.MID, ISNULL(t.MNo,'') AS MNo, ISNULL(t.ANa,'') AS MAn, "
                + "ISNULL(t.ENa,'') AS MEn, " + p.Q + " AS Qty, ISNULL(m.LPrice,0) AS Price, " + p.P4 + " AS P4, " + p.Dis + " AS Dis, "
                + p.Gross + " AS Gross, " + p.Net + " AS Net, " + p.Prof + " AS Prof, " + p.Miss + " AS Miss, "
                + "ISNULL(a.ANa,'') AS CAn, ISNULL(a.ENa,'') AS CEn " + p.From
                + " LEFT JOIN tblMats t ON t.MID = m.MID OUTER APPLY (SELECT TOP 1 ANa, ENa FROM tblAccounts WHERE AID = " + p.Caid + ") a"
                + p.Where + " ORDER BY ABS(" + p.Gross + ") DESC, s.IDate DESC";

            using (var cmd = p.Cmd(conn, sql))
            using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    DateTime? d = Dt(r, "IDate");
                    var ln = new LormetroAnaDrillLine
                    {
                        Iid = I(r, "IID"), Type = I(r, "IType"), PropId = I(r, "PropId"), No = S(r, "INum"),
                        Date = d.HasValue ? Iso(d.Value) : "", User = S(r, "UserName"),
                        Customer = Nm(c, S(r, "CAn"), S(r, "CEn")),
                        Mid = I(r, "MID"), ItemNo = S(r, "MNo"), Item = Nm(c, S(r, "MAn"), S(r, "MEn")),
                        Qty = D(r, "Qty"), Price = D(r, "Price"), ListPrice = D(r, "P4"), DiscPct = D(r, "Dis"),
                        Gross = D(r, "Gross"), Net = D(r, "Net"), Profit = D(r, "Prof"),
                    };
                    // An item with no name falls back to "#" followed by its id, so the row is
                    // never blank.
                    if (ln.Item == "") ln.Item = "#" + ln.Mid;
                    if (ln.Customer == "" && ln.Type != 23) ln.Customer = c.L("زبون نقدي / بلا حساب", "Cash customer / no account");
                    // Cost is derived as net minus profit rather than read from the database.
                    ln.Cost = ln.Net - ln.Profit;
                    ln.Margin = ln.Net > RecEps ? ln.Profit / ln.Net * 100.0 : 0;
                    double miss = D(r, "Miss");
                    // The first matching flag wins, in this order: type 23, non-positive price,
                    // loss, missing cost above 0.0005, price below list. For example, a zero-price
                    // line sold at a loss shows only "Zero price". The loss and missing-cost flags
                    // appear only with profit permission.
                    ln.Flag = ln.Type == 23 ? c.L("مرتجع", "Return")
                        : ln.Price <= 0 ? c.L("سعر صفر", "Zero price")
                        : showProfit && ln.Profit < 0 ? c.L("بخسارة", "At a loss")
                        : showProfit && miss > 0.0005 ? c.L("بلا كلفة", "No cost")
                        : ln.ListPrice > 0 && ln.Price < ln.ListPrice ? c.L("دون القائمة", "Below list")
                        : "";
                    res.Lines.Add(ln);
                }
            }
        }
    }
}
