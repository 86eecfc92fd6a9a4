/*
 * Helpers behind the sales drill-down and analysis results. They clear profit figures from a
 * finished result, resolve display names from a loaded Model, format numbers and read nullable
 * columns. They also assemble SQL for a drill-down. PlanAsync builds a Plan of movement-line SQL
 * fragments and narrows the Ctx period from the filters; HeadOf rebinds that Plan to invoice
 * headers; TotalsAsync and GroupExpr supply the aggregate query and the grouping key. PlanAsync
 * mutates the shared Ctx (period bounds, Dn, Mids), so every later command built from that Ctx
 * sees the narrowed period. SaleNotesAsync leaves the #sdn temp table on the connection for later
 * queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics
{
    // Sales analysis queries over tblMatMoves and their tblSaleInvoice headers.
    public static partial class SalesAnalysisData
    {
        // Hide every profit figure. Margin would let profit be back-calculated, so it goes too.
        private static void HideProfit(LormetroAnaResult res)
        {
            res.Summary.Profit = res.Summary.PrevProfit = 0;
            res.Summary.Cogs = 0;
            res.Summary.LossValue = 0;
            res.Summary.LossLines = 0;
            res.Summary.Margin = res.Summary.PrevMargin = 0;
            res.Summary.MissingCostQty = res.Summary.MissingCostShare = 0;
            foreach (var it in res.Items) { it.Profit = 0; it.Cogs = 0; it.LossValue = 0; it.LossLines = 0; it.Margin = 0; it.MissingCostQty = 0; }
            // The six dimension lists share one element type, so a single loop clears them; only
            // Profit, Margin and LossLines exist to clear there.
            var sumLists = new List<LormetroAnaDim>[] { res.Groups, res.Branches, res.Delegates, res.Users, res.Customers, res.PayKinds };
            foreach (var l in sumLists) foreach (var d in l) { d.Profit = 0; d.Margin = 0; d.LossLines = 0; }
            // Time buckets and the top-discounted list carry only a Profit figure.
            foreach (var m in res.Months) m.Profit = 0;
            foreach (var w in res.Weekdays) w.Profit = 0;
            foreach (var h in res.Hours) h.Profit = 0;
            foreach (var t in res.TopDiscounted) t.Profit = 0;
        }

        /// <summary>
        /// An unknown category id yields an empty string rather than throwing.
        /// </summary>
        private static string CatOf(Model m, int catId) { string n; return m.CatName.TryGetValue(catId, out n) ? n : ""; }

        // The child of the configured top-level category along a category chain.
        private static string GroupOf(Model m, int catId) { int g = GroupIdOf(m, catId); string n; return g > 0 && m.CatName.TryGetValue(g, out n) ? n : ""; }

        // Returns 0 when the chain does not pass through the parent, unless no parent is configured.
        private static int GroupIdOf(Model m, int catId)
        {
            var chain = Chain(m, catId); chain.Reverse(); // top to bottom
            int i = chain.IndexOf(m.GroupParent);
            // Example with the chain top to bottom [1,5,9]: GroupParent 5 gives i=1 and returns 9.
            // GroupParent 9 is the last link, so the result is 0. A GroupParent of 0 that is not
            // in the chain returns the top category, 1.
            if (i < 0 || i + 1 >= chain.Count) return m.GroupParent == 0 && chain.Count > 0 ? chain[0] : 0;
            return chain[i + 1];
        }

        // Visible name for a material, or a placeholder when it is unknown.
        private static string ItemName(Model m, int mid) { Mat x; return m.Mats.TryGetValue(mid, out x) ? Nm(m.C, x.ArName, x.EnName) : "#" + mid; }
        /// <summary>
        /// Tries the customer name first, then the account name, then "#" plus the id; an empty
        /// name counts as missing, so lookup falls through.
        /// </summary>
        private static string CustName(Model m, int aid)
        {
            string n; if (m.Cust.TryGetValue(aid, out n) && n != "") return n;
            if (m.Acc.TryGetValue(aid, out n) && n != "") return n;
            return "#" + aid;
        }
        /// <summary>
        /// Same empty-as-missing rule as CustName, with the caller's default as the last resort.
        /// </summary>
        private static string Name(Dictionary<int, string> d, int id, string dflt) { string n; return d.TryGetValue(id, out n) && n != "" ? n : dflt; }
        /// <summary>
        /// When c.Ar is set, a is preferred and e is the fallback; otherwise the order is reversed.
        /// Both empty gives "".
        /// </summary>
        private static string Nm(Ctx c, string a, string e) { return c.Ar ? (a != "" ? a : e) : (e != "" ? e : a); }

        /// <summary>
        /// Rounds with Math.Round first, which rounds halves to even: 2.5 becomes 2 and prints "2";
        /// 1234567.4 prints "1,234,567".
        /// </summary>
        private static string N(double v) { return Math.Round(v).ToString("#,##0", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Up to two decimals with trailing zeros dropped: 1234.5 prints "1,234.5", 3 prints "3".
        /// </summary>
        private static string Q(double v) { return v.ToString("#,##0.##", CultureInfo.InvariantCulture); }
        private static string P(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture) + "%"; }
        /// <summary>
        /// Adds "+" for zero and positives; negatives keep their own minus: 12 gives "+12%", -4.5
        /// gives "-4.5%".
        /// </summary>
        private static string Sg(double v) { return (v >= 0 ? "+" : "") + P(v); }
        private static double R2(double v) { return Math.Round(v, 2); }
        private static double R1(double v) { return Math.Round(v, 1); }
        /// <summary>
        /// Invariant culture keeps a Gregorian yyyy-MM-dd whatever the thread culture is.
        /// </summary>
        private static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        /// <summary>
        /// A null, empty or whitespace string throws ArgumentException with parameter name
        /// "connStr".
        /// </summary>
        private static string Need(string cs) { if (string.IsNullOrWhiteSpace(cs)) throw new ArgumentException("connection string is required", "connStr"); return cs; }

        // One command shape: every query binds all of these, timed the same.
        private static SqlCommand Cmd(SqlConnection conn, string sql, Ctx c)
        {
            // All five parameters are always bound, so any query text built here may reference any
            // of them; callers filter on @b only when Branch is positive.
            var cmd = new SqlCommand(sql, conn) { CommandTimeout = 300 };
            cmd.Parameters.Add("@f", SqlDbType.DateTime).Value = c.From;
            cmd.Parameters.Add("@t1", SqlDbType.DateTime).Value = c.To1;
            cmd.Parameters.Add("@pf", SqlDbType.DateTime).Value = c.PrevFrom;
            cmd.Parameters.Add("@pt1", SqlDbType.DateTime).Value = c.PrevTo1;
            cmd.Parameters.Add("@b", SqlDbType.Int).Value = c.Branch;
            return cmd;
        }
        /// <summary>
        /// A NULL or DBNull column reads as 0 here, as 0 in D, as "" (trimmed otherwise) in S, and
        /// as null in Dt.
        /// </summary>
        private static int I(IDataRecord r, string c) { var v = r[c]; return v == null || v is DBNull ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture); }
        private static double D(IDataRecord r, string c) { var v = r[c]; return v == null || v is DBNull ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture); }
        private static string S(IDataRecord r, string c) { var v = r[c]; return v == null || v is DBNull ? "" : Convert.ToString(v, CultureInfo.InvariantCulture).Trim(); }
        private static DateTime? Dt(IDataRecord r, string c) { var v = r[c]; return v == null || v is DBNull ? (DateTime?)null : Convert.ToDateTime(v, CultureInfo.InvariantCulture); }

        // Collects posted delivery notes that no sale refers back to in #sdn and records whether any exist.
        private static async System.Threading.Tasks.Task SaleNotesAsync(SqlConnection conn, Ctx c)
        {
            // Cleared first so every early return leaves Dn false.
            c.Dn = false;
            // Without these three columns on tblSaleInvoice no note table is built; a #sdn from an
            // earlier call on the connection is neither counted nor removed.
            if (!c.Si.Contains("IsPost") || !c.Si.Contains("DRNoteID") || !c.Si.Contains("IsDelete")) return;
            // Movement rows are added as references only when tblMatMoves has DRNoteID, and their
            // delete filter only when it has IsDelete.
            string drMove = c.Mv.Contains("DRNoteID") ? " UNION SELECT DRNoteID FROM tblMatMoves WHERE IType = 22 AND DRNoteID > 0" + (c.Mv.Contains("IsDelete") ? " AND ISNULL(IsDelete,0) = 0" : "") : "";
            // #sdn is created only once per session; a later call on the same connection skips the
            // build and just recounts. #sbn holds every note id referenced by a non-deleted IType
            // 22 row, so only notes absent from it land in #sdn.
            string sql =
                "IF OBJECT_ID('tempdb..#sdn') IS NULL BEGIN " +
                " CREATE TABLE #sdn (IID int NOT NULL PRIMARY KEY); " +
                " IF EXISTS (SELECT 1 FROM tblSaleInvoice WHERE IType = " + NoteHowBill + " AND ISNULL(IsPost,0) = 1 AND ISNULL(IsDelete,0) = 0) BEGIN " +
                "  IF OBJECT_ID('tempdb..#sbn') IS NOT NULL DROP TABLE #sbn; CREATE TABLE #sbn (IID int NOT NULL PRIMARY KEY); " +
                "  INSERT INTO #sbn (IID) SELECT DRNoteID FROM tblSaleInvoice WHERE IType = 22 AND DRNoteID > 0 AND ISNULL(IsDelete,0) = 0" + drMove + "; " +
                "  INSERT INTO #sdn (IID) SELECT n.IID FROM tblSaleInvoice n WHERE n.IType = " + NoteHowBill + " AND ISNULL(n.IsPost,0) = 1 AND ISNULL(n.IsDelete,0) = 0" +
                "    AND NOT EXISTS (SELECT 1 FROM #sbn x WHERE x.IID = n.IID); " +
                "  DROP TABLE #sbn; " +
                " END " +
                "END; SELECT COUNT(*) FROM #sdn;";
            using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 300 })
            {
                object v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                // Dn is true only when the count is a positive number.
                c.Dn = v != null && !(v is DBNull) && Convert.ToInt32(v, CultureInfo.InvariantCulture) > 0;
            }
            // Trace is optional and is called only when set.
            if (Trace != null) Trace("sdn " + c.Dn);
        }

        #region Delivery notes

        /// <summary>
        /// Notes are grouped by key, and the name comes from the group's first note. Open figures
        /// cover only unconverted notes. OldestDays is the largest Days among them, so open ages 3
        /// and 10 give 10, and an all-converted group gives 0.
        /// </summary>
        private static List<LormetroAnaDNoteGroup> Groups(List<LormetroAnaDNote> notes, Func<LormetroAnaDNote, string> key, Func<LormetroAnaDNote, string> name)
        {
            return notes.GroupBy(key).Select(g => new LormetroAnaDNoteGroup
            {
                Key = g.Key,
                Name = name(g.First()),
                Count = g.Count(),
                Net = R2(g.Sum(n => n.Net)),
                Tax = R2(g.Sum(n => n.Tax)),
                ConvCount = g.Count(n => n.Converted),
                ConvNet = R2(g.Where(n => n.Converted).Sum(n => n.Net)),
                OpenCount = g.Count(n => !n.Converted),
                OpenNet = R2(g.Where(n => !n.Converted).Sum(n => n.Net)),
                OpenTax = R2(g.Where(n => !n.Converted).Sum(n => n.Tax)),
                OldestDays = g.Where(n => !n.Converted).Select(n => n.Days).DefaultIfEmpty(0).Max()
            }).ToList();
        }
        #endregion

        // Resolves names for an id set into the supplied dictionary, in chunks. An id already in the
        // dictionary keeps its name.
        private static async System.Threading.Tasks.Task NamesAsync(SqlConnection conn, Ctx c, string sqlFmt, HashSet<int> ids, Dictionary<int, string> into)
        {
            // Ids are split into runs of DrillInvTop; for n ids that means n divided by the chunk
            // size, rounded up, statements. An empty set runs none. sqlFmt takes the comma-joined
            // ids at {0} and must return columns K, ANa and ENa.
            var list = ids.ToList();
            const int chunk = DrillInvTop;
            for (int off = 0; off < list.Count; off += chunk)
            {
                string csv = string.Join(",", list.Skip(off).Take(chunk).Select(x => x.ToString(CultureInfo.InvariantCulture)));
                try
                {
                    using (var cmd = new SqlCommand(string.Format(CultureInfo.InvariantCulture, sqlFmt, csv), conn))
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            int k = I(r, "K");
                            // The first name seen wins, whether it was preset or came from an
                            // earlier chunk or row.
                            if (!into.ContainsKey(k)) into[k] = Nm(c, S(r, "ANa"), S(r, "ENa"));
                        }
                }
                // A failing chunk leaves its ids unnamed.
                catch (SqlException) { }
            }
        }

        // N0(): thousands, no decimals. P1(): percentage with at most one decimal.
        private static string N0(double v) { return v.ToString("#,##0", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Unlike N, N0 leaves rounding to the format string.
        /// </summary>
        private static string P1(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture) + "%"; }

        // Builds the line-level query parts for a drill-down: filters, joins, period and aggregate columns.
        private static async System.Threading.Tasks.Task<Plan> PlanAsync(SqlConnection conn, Ctx c, List<LormetroAnaDrillFilter> filters, bool needCats)
        {
            // PlanAsync rewrites c.From, c.To1, c.To, c.Len, c.PrevFrom, c.PrevTo1 and possibly
            // c.Mids, so the Ctx must not be reused expecting the original period.
            var p = new Plan { C = c, Filters = filters };
            await LoadColsAsync(conn, c).ConfigureAwait(false);
            await SaleNotesAsync(conn, c).ConfigureAwait(false);
            p.Q = "ISNULL(m.Quant,0)";
            p.Gross = "(" + p.Q + " * ISNULL(m.LPrice,0))";
            // Discount is % + %: summing can exceed 100 and make net negative on a positive row.
            p.Dis = "(" + c.M("Dis") + " + " + c.M("Dis2") + ")";
            // Example: Quant 10 and LPrice 5 give gross 50; Dis 10 and Dis2 5 give net 50 * (1 -
            // 15/100) = 42.5.
            p.Net = "(" + p.Gross + " * (1 - " + p.Dis + " / 100.0))";
            // Profit is the stored row profit.
            p.Prof = c.M("RowProfit");
            p.P4 = c.M("Price4");
            p.Miss = c.M("MissingCostQty");
            p.Caid = "CASE WHEN s.IType = 23 THEN ISNULL(s.AIDcredit,0) ELSE ISNULL(s.AIDdebt,0) END";
            // Pay kind from HowBill with legacy codes mapped; delivery notes get their own key.
            p.PayKey = "(CASE " + c.SI("HowBill") + " WHEN 19 THEN 4 WHEN 10 THEN 9 WHEN 11 THEN 5 WHEN 18 THEN 5 ELSE " + c.SI("HowBill") + " END)";
            if (c.Dn) p.PayKey = "(CASE WHEN s.IType = " + NoteHowBill + " THEN " + NoteHowBill + " ELSE " + p.PayKey + " END)";
            // Interval ladder over the same expression.
            p.Band = "(CASE WHEN " + p.Dis + " <= 0 THEN 0 WHEN " + p.Dis + " < 5 THEN 1 WHEN " + p.Dis + " < 10 THEN 2 WHEN " + p.Dis + " < 20 THEN 3 ELSE 4 END)";
            // Day of week counted from a Sunday, independent of @@DATEFIRST.
            p.Dow = "(DATEDIFF(day, '19000107', s.IDate) % 7)";
            var specs = new List<DrillSpec>();
            for (int i = 0; i < filters.Count; i++) specs.Add(Spec(c, filters[i], i, p));
            // A filter's date bounds may only narrow the period.
            foreach (var sp in specs)
            {
                if (sp.Lo.HasValue && sp.Lo.Value > c.From) c.From = sp.Lo.Value;
                if (sp.Hi.HasValue && sp.Hi.Value < c.To1) c.To1 = sp.Hi.Value;
            }
            // Bounds that cross collapse the period to empty instead of inverting it. Example:
            // From 10 Jan and To1 1 Feb give Len 22, PrevFrom 19 Dec and PrevTo1 10 Jan. Len never
            // drops below 1, so an empty period still has a one-day previous period.
            if (c.From >= c.To1) c.To1 = c.From;
            c.To = c.To1.AddDays(-1);
            c.Len = Math.Max(1, (c.To1 - c.From).Days);
            c.PrevTo1 = c.From;
            c.PrevFrom = c.From.AddDays(-c.Len);
            // A single undated spec drops the VDate range from the whole line query.
            p.Undated = specs.Any(sp => !sp.Dated);
            p.Line = specs.Any(sp => sp.Line);
            p.RetOnly = specs.Any(sp => sp.RetOnly);
            // The taxonomy is needed when the caller, a category or a group filter asks.
            if (needCats || c.Cat > 0 || specs.Any(sp => sp.GroupId != int.MinValue))
            {
                Dictionary<int, int> parent; Dictionary<int, string> name;
                await CatMapsAsync(conn, c, out parent, out name).ConfigureAwait(false);
                p.CatParent = parent; p.CatName = name;
                p.MatCat = await MatCatsAsync(conn).ConfigureAwait(false);
            }
            // Mids becomes every material whose category chain contains c.Cat; the condition above
            // guarantees the maps are loaded whenever Cat is positive.
            if (c.Cat > 0) c.Mids = new HashSet<int>(p.MatCat.Where(kv => { var ch = ChainOf(p.CatParent, kv.Value); return ch.Contains(c.Cat); }).Select(kv => kv.Key));
            string join = await MidsJoinAsync(conn, c).ConfigureAwait(false);
            // Each group filter adds its own join.
            for (int i = 0; i < specs.Count; i++) if (specs[i].GroupId != int.MinValue) join += await GroupJoinAsync(conn, c, p.CatParent, p.MatCat, specs[i].GroupId, i).ConfigureAwait(false);
            // A negative Hour means the spec has no hour filter; duplicate hours share one join.
            var hours = new HashSet<int>(specs.Where(sp => sp.Hour >= 0).Select(sp => sp.Hour));
            // The join text is kept on the Plan so HeadOf can rebind it to headers.
            if (hours.Count > 0) join += p.HourJoin = await HourJoinAsync(conn, c, hours).ConfigureAwait(false);
            p.SpecWhere = string.Concat(specs.Select(sp => sp.Where));
            // Header aggregation is allowed only when no spec needs line columns and no material
            // set restricts the rows.
            p.HeadOk = !p.Line && c.Mids == null;
            p.From = "FROM tblMatMoves m JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType" + join;
            p.Where = LineWhere(c, false) + (p.Undated ? "" : " AND m.VDate >= @f AND m.VDate < @t1") + string.Concat(specs.Select(sp => sp.Where));
            // NI counts distinct IID-IType pairs. Sales add and other types subtract through
            // c.Sale, while Ret sums IType 23 net as a positive amount.
            p.SumCols = " COUNT(*) AS N, COUNT(DISTINCT CONVERT(varchar(20), m.IID) + '-' + CONVERT(varchar(4), m.IType)) AS NI, " +
                " SUM(CASE WHEN " + c.Sale("m") + " THEN " + p.Q + " ELSE -" + p.Q + " END) AS Qty, " +
                " SUM(CASE WHEN " + c.Sale("m") + " THEN " + p.Gross + " ELSE -" + p.Gross + " END) AS Gross, " +
                " SUM(CASE WHEN " + c.Sale("m") + " THEN " + p.Net + " ELSE -" + p.Net + " END) AS Net, " +
                " SUM(CASE WHEN " + c.Sale("m") + " THEN " + p.Prof + " ELSE -" + p.Prof + " END) AS Prof, " +
                " SUM(CASE WHEN m.IType = 23 THEN " + p.Net + " ELSE 0 END) AS Ret ";
            return p;
        }

        // The same predicate set bound to the header table, for aggregates that should not repeat per line.
        private static Plan HeadOf(Plan p)
        {
            // Headers have no quantity, so Qty is 0; NI equals N because each row is one invoice.
            // Net is Total less Dis, signed the same way as the line plan.
            var c = p.C;
            string sgn = "(CASE WHEN " + c.Sale("s") + " THEN 1 ELSE -1 END)";
            string net = "(ISNULL(s.Total,0) - ISNULL(s.Dis,0))";
            var h = new Plan
            {
                C = c, Filters = p.Filters, Undated = p.Undated, Line = false, RetOnly = p.RetOnly, Head = true, HeadOk = true,
                Q = p.Q, Gross = p.Gross, Dis = p.Dis, Net = p.Net, Prof = p.Prof, P4 = p.P4, Miss = p.Miss, Caid = p.Caid,
                PayKey = p.PayKey, Band = p.Band, Dow = p.Dow, MatCat = p.MatCat, CatParent = p.CatParent, CatName = p.CatName,
                SpecWhere = p.SpecWhere, HourJoin = p.HourJoin,
                From = "FROM tblSaleInvoice s" + p.HourJoin.Replace("hh.IID = m.IID AND " + c.Sale("m"), "hh.IID = s.IID AND " + c.Sale("s")),
                Where = " WHERE " + c.Types("s") + " AND ISNULL(s.IsDelete,0) = 0" + (c.Branch > 0 ? " AND ISNULL(s.BranchID,0) = @b" : "") + (p.Undated ? "" : " AND s.IDate >= @f AND s.IDate < @t1") + p.SpecWhere.Replace("m.IType", "s.IType").Replace("m.IID", "s.IID"),
                SumCols = " COUNT(*) AS N, COUNT(*) AS NI, 0 AS Qty, " +
                    " SUM(" + sgn + " * ISNULL(s.Total,0)) AS Gross, " +
                    " SUM(" + sgn + " * " + net + ") AS Net, " +
                    " SUM(" + sgn + " * ISNULL(s.Profit,0)) AS Prof, " +
                    " SUM(CASE WHEN s.IType = 23 THEN " + net + " ELSE 0 END) AS Ret "
            };
            return h;
        }

        // Quantity and line calculations live on movement rows; a header row prices once per invoice.
        private static bool HeadGroup(string groupBy) { return groupBy != "item" && groupBy != "group" && groupBy != "band"; }

        private static Agg2 ReadAgg(IDataRecord r) { return new Agg2 { N = I(r, "N"), NI = I(r, "NI"), Qty = D(r, "Qty"), Gross = D(r, "Gross"), Net = D(r, "Net"), Prof = D(r, "Prof"), Ret = D(r, "Ret") }; }

        private static async System.Threading.Tasks.Task<Agg2> TotalsAsync(SqlConnection conn, Plan p, bool prev)
        {
            // The prev flag goes to Plan.Cmd along with the query; a missing row yields a zeroed
            // Agg2.
            using (var cmd = p.Cmd(conn, "SELECT " + p.SumCols + p.From + p.Where, prev, null, null))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                return await r.ReadAsync().ConfigureAwait(false) ? ReadAgg(r) : new Agg2();
        }

        // The SQL expression a row is grouped by. Null for an unknown grouping.
        private static string GroupExpr(Plan p, string groupBy, out bool isStr, out bool byMid, out bool byTime)
        {
            // All three flags are reset so every return, including null, leaves them defined.
            isStr = false; byMid = false; byTime = false;
            switch (groupBy)
            {
                // AIDcredit for a return (IType 23), AIDdebt otherwise.
                case "customer": return p.Caid;
                // Trimmed text, flagged as a string key.
                case "user": isStr = true; return "LTRIM(RTRIM(" + p.C.ST("UserName") + "))";
                case "delegate": return p.C.SI("DelegateID");
                case "branch": return "ISNULL(s.BranchID,0)";
                case "item": return "m.MID";
                // Grouped by material; the category chain is walked afterwards.
                case "group": byMid = true; return "m.MID";
                // Style 126 truncated to char(10) gives yyyy-mm-dd, and to char(7) below gives
                // yyyy-mm. Header plans read s.IDate and line plans read m.VDate.
                case "day": isStr = true; return "CONVERT(char(10), " + (p.Head ? "s.IDate" : "m.VDate") + ", 126)";
                case "month": isStr = true; return "CONVERT(char(7), " + (p.Head ? "s.IDate" : "m.VDate") + ", 126)";
                // Sunday-first week.
                case "dow": return p.Dow;
                // The hour is taken from the invoice time afterwards.
                case "hour": isStr = true; byTime = true; return "CONVERT(varchar(20), s.IID) + '|' + CONVERT(varchar(4), s.IType) + '|' + " + p.C.ST("Itime");
                case "paykind": return p.PayKey;
                case "band": return p.Band;
            }
            // Any other groupBy value, including null, returns null.
            return null;
        }
    }
}
