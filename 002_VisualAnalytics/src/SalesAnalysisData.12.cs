/*
 * Scans the sales of a requested period and drill-down for nine kinds of anomaly and returns them
 * as one ranked, bilingual list with a per-category summary. Two query plans are built: one from
 * the request's drill filters and one covering the whole company. Per-invoice totals for the
 * drilled set are staged in the session temp table #setinv on a single open connection. Basket
 * statistics and a noise floor are read from that table before any check runs. Checks IA1 to IA9
 * then each append rows to one shared list through the common header columns and the baseRow
 * mapper, after which the list is rounded, grouped, ordered and cut to AnomalyTop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    public static partial class SalesAnalysisData
    {
        #region Anomalies
        /// <summary>
        /// The connection string passes through Need before use. Every query below runs on the one
        /// connection opened here, because #setinv is a session temp table that other connections
        /// cannot see.
        /// </summary>
        public static async Task<LormetroAnaAnomalyResult> AnomaliesAsync(LormetroAnaDrillRequest req, bool ar, bool showProfit, string connStr)
        {
            // A null request is replaced by a default request, so the rest of the method never has
            // to null-check req.
            req = req ?? new LormetroAnaDrillRequest();
            var c = MakeCtx(req, ar, showProfit);
            var res = new LormetroAnaAnomalyResult();
            // The drill filters taken from the request drive plan p. Plan pc below ignores them
            // and uses a single "all" filter.
            var filters = StackFilters(req);

            using (var conn = new SqlConnection(Need(connStr)))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                var p = await PlanAsync(conn, c, filters, false).ConfigureAwait(false);
                // Item average prices and the company hour mix are measured over the whole company in
                // the period — drilled to a customer or an item they would be meaningless.
                var pc = await PlanAsync(conn, c, new List<LormetroAnaDrillFilter> { new LormetroAnaDrillFilter { Kind = "all" } }, false).ConfigureAwait(false);

                // Holds the sale-invoice count, the average and standard deviation of invoice net,
                // and the set's net and gross totals. They are filled once from #setinv and later
                // used by the thresholds of IA5 to IA7 and by AnomalyFindings.
                var a = new AnoCtx();
                var items = new List<LormetroAnaAnomaly>();

                // The table is dropped first if it exists, so a second run on the same session
                // still creates it cleanly. The primary key on (IID, IType) matches the GROUP BY
                // that fills it, giving one row per invoice.
                using (var cmd = new SqlCommand("IF OBJECT_ID('tempdb..#setinv') IS NOT NULL DROP TABLE #setinv; CREATE TABLE #setinv (IID int NOT NULL, IType int NOT NULL, " +
                     "Lines int, Qty float, Gross float, Net float, Prof float, PRIMARY KEY (IID, IType));", conn))
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

                // Stages one row per invoice from the drilled plan, with line count and summed
                // quantity, gross, net and profit. No sale filter is applied here. Later queries
                // add c.Sale or IType = 23 themselves, so return rows are kept in the table.
                using (var cmd = p.Cmd(conn,
                     "INSERT INTO #setinv (IID, IType, Lines, Qty, Gross, Net, Prof) " +
                     "SELECT m.IID, m.IType, COUNT(*), SUM(" + p.Q + "), SUM(" + p.Gross + "), SUM(" + p.Net + "), SUM(" + p.Prof + ") " +
                     p.From + p.Where + " GROUP BY m.IID, m.IType"))
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

                // On an empty set AVG and SUM return NULL, and STDEV also returns NULL when there
                // are fewer than two rows. ISNULL turns all of these into 0, so the statistics are
                // zero rather than missing.
                using (var cmd = new SqlCommand(
                     "SELECT COUNT(*) AS N, ISNULL(AVG(Net),0) AS A, ISNULL(STDEV(Net),0) AS S, ISNULL(SUM(Net),0) AS T, ISNULL(SUM(Gross),0) AS G " +
                     "FROM #setinv v WHERE " + c.Sale("v"), conn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    if (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // These values are assigned only when the reader returns a row. Otherwise
                        // the AnoCtx fields keep their initial values.
                        a.SaleInv = I(r, "N"); a.AvgBasket = D(r, "A"); a.StdBasket = D(r, "S");
                        a.SetNet = D(r, "T"); a.SetGross = D(r, "G");
                    }

                // Small-noise floor: tiny impacts are not anomalies.
                double floor = Math.Max(50, a.SetNet * 0.001);
                // Shared column list for every check. It assumes the invoice table is aliased s
                // and that custApply is joined as alias a, so any new query that selects hdr must
                // include both for baseRow to read its columns.
                string hdr = "s.IID, s.IType, " + c.SI("PropID") + " AS PropId, " + c.ST("INum") + " AS INum, s.IDate, " + c.ST("Itime") + " AS Itime, " + c.ST("UserName") + " AS UserName, " +
                     "ISNULL(a.ANa,'') AS CAn, ISNULL(a.ENa,'') AS CEn";
                // For type 23 the customer comes from the credit account and for other types from
                // the debit account, with a null id treated as 0. TOP 1 keeps at most one name row
                // per invoice.
                string custApply = "OUTER APPLY (SELECT TOP 1 ANa, ENa FROM tblAccounts WHERE AID = CASE WHEN s.IType = 23 THEN ISNULL(s.AIDcredit,0) ELSE ISNULL(s.AIDdebt,0) END) a ";

                // Maps the hdr columns of any check's reader into a new anomaly. Each check then
                // fills in its own category, values and text.
                Func<IDataRecord, LormetroAnaAnomaly> baseRow = m =>
                {
                    var dd = Dt(m, "IDate");
                    var x = new LormetroAnaAnomaly
                    {
                        Iid = I(m, "IID"), Type = I(m, "IType"), PropId = I(m, "PropId"), No = S(m, "INum"),
                        Date = dd.HasValue ? Iso(dd.Value) : "", Time = TimeOnly(S(m, "Itime")), User = S(m, "UserName"),
                        Customer = Nm(c, S(m, "CAn"), S(m, "CEn"))
                    };
                    // An empty customer name on a non-type-23 invoice is shown as a cash or
                    // no-account customer. Type 23 rows keep the empty name.
                    if (x.Customer == "" && x.Type != 23) x.Customer = c.L("زبون نقدي / بلا حساب", "Cash customer / no account");
                    return x;
                };

                // IA1 sales priced above or below the item's own average price over the period.
                string ia = "SELECT m.MID, SUM(" + pc.Net + ") / NULLIF(SUM(" + pc.Q + "), 0) AS AvgP, COUNT(*) AS N " + pc.From + pc.Where + " AND " + c.Sale("m") + " AND ISNULL(m.LPrice,0) > 0 GROUP BY m.MID HAVING COUNT(*) >= 5";
                // IA1 keeps lines whose price differs from the company-wide item average by at
                // least 25% and whose impact reaches the floor. Averages come only from items with
                // 5 or more priced sale lines. For example, with an average of 10, a price of 13
                // and a quantity of 100, the gap is 3, which is at least 2.5, and the impact is
                // 300. It is kept if the floor is 200, and the 40 largest impacts are returned.
                string sql = "SELECT TOP 40 " + hdr + ", m.MID, ISNULL(t.ANa,'') AS MAn, ISNULL(t.ENa,'') AS MEn, " +
                     p.Q + " AS Qty, ISNULL(m.LPrice,0) AS Price, ia.AvgP, ABS(ISNULL(m.LPrice,0) - ia.AvgP) * " + p.Q + " AS Impact " +
                     p.From + " JOIN (" + ia + ") ia ON ia.MID = m.MID LEFT JOIN tblMats t ON t.MID = m.MID " + custApply + p.Where + " AND " + c.Sale("m") + " AND ISNULL(m.LPrice,0) > 0 AND ia.AvgP > 0 " +
                     "AND ABS(ISNULL(m.LPrice,0) - ia.AvgP) >= 0.25 * ia.AvgP AND ABS(ISNULL(m.LPrice,0) - ia.AvgP) * " + p.Q + " >= @floor ORDER BY Impact DESC";
                // The floor is sent as a float parameter rather than written into the SQL text.
                // For example, a set net of 200000 gives max(50, 200) = 200, and a set net of
                // 10000 gives the minimum of 50.
                using (var cmd = p.Cmd(conn, sql))
                {
                    cmd.Parameters.Add("@floor", SqlDbType.Float).Value = floor;
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            var x = baseRow(r);
                            x.Cat = "price"; x.Mid = I(r, "MID"); x.Item = Nm(c, S(r, "MAn"), S(r, "MEn"));
                            x.Qty = D(r, "Qty"); x.Price = D(r, "Price"); x.Ref = D(r, "AvgP"); x.Value = D(r, "Impact");
                            // Ref cannot be zero here because the SQL requires ia.AvgP > 0.
                            // Continuing the example, (13 - 10) / 10 * 100 = 30%, which is below
                            // 50 and so gives "warn".
                            double dev = (x.Price - x.Ref) / x.Ref * 100;
                            x.Sev = Math.Abs(dev) >= 50 ? "bad" : "warn";
                            x.Text = c.L("سعر " + Q(x.Price) + " مقابل متوسط المادة " + Q(x.Ref) + " (" + Sg(dev) + ") × " + Q(x.Qty) + " = أثر " + N(x.Value),
                                          "Price " + Q(x.Price) + " vs the item's average " + Q(x.Ref) + " (" + Sg(dev) + ") × " + Q(x.Qty) + " = impact " + N(x.Value));
                            items.Add(x);
                        }
                }

                // IA2 unusually high line discounts.
                string dq = "SELECT TOP 30 " + hdr + ", m.MID, ISNULL(t.ANa,'') AS MAn, ISNULL(t.ENa,'') AS MEn, " + p.Q + " AS Qty, ISNULL(m.LPrice,0) AS Price, " +
                     p.Dis + " AS Dis, (" + p.Gross + " - " + p.Net + ") AS DiscV " +
                     p.From + " LEFT JOIN tblMats t ON t.MID = m.MID " + custApply + p.Where + " AND " + c.Sale("m") + " AND " + p.Dis + " >= 10 AND (" + p.Gross + " - " + p.Net + ") >= @floor ORDER BY DiscV DESC";
                // IA2 keeps the 30 lines with the largest discount value (gross minus net) where
                // the discount figure is at least 10 and the discounted amount reaches the floor.
                // For example, gross 1000 and net 700 give DiscV 300. Severity becomes "bad" when
                // the discount figure is 25 or more.
                using (var cmd = p.Cmd(conn, dq))
                {
                    cmd.Parameters.Add("@floor", SqlDbType.Float).Value = floor;
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            var x = baseRow(r);
                            x.Cat = "discount"; x.Mid = I(r, "MID"); x.Item = Nm(c, S(r, "MAn"), S(r, "MEn"));
                            x.Qty = D(r, "Qty"); x.Price = D(r, "Price"); x.Ref = D(r, "Dis"); x.Value = D(r, "DiscV");
                            x.Sev = x.Ref >= 25 ? "bad" : "warn";
                            x.Text = c.L("خصم سطر " + P(x.Ref) + " = " + N(x.Value), "Line discount " + P(x.Ref) + " = " + N(x.Value));
                            items.Add(x);
                        }
                }

                // IA3 sales below cost.
                if (showProfit)
                {
                    // IA3 runs only when profit is shown and returns the 20 lines with the most
                    // negative profit. Unit cost is derived as (net minus profit) divided by
                    // quantity, and NULLIF makes it NULL rather than a divide error when the
                    // quantity is zero.
                    string lq = "SELECT TOP 20 " + hdr + ", m.MID, ISNULL(t.ANa,'') AS MAn, ISNULL(t.ENa,'') AS MEn, " + p.Q + " AS Qty, " +
                         "ISNULL(m.LPrice,0) AS Price, " + p.Prof + " AS Prof, (" + p.Net + " - " + p.Prof + ") / NULLIF(" + p.Q + ", 0) AS CostU " +
                         p.From + " LEFT JOIN tblMats t ON t.MID = m.MID " + custApply + p.Where + " AND " + c.Sale("m") + " AND " + p.Prof + " < 0 ORDER BY " + p.Prof + " ASC";
                    using (var cmd = p.Cmd(conn, lq))
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            var x = baseRow(r);
                            x.Cat = "loss"; x.Mid = I(r, "MID"); x.Item = Nm(c, S(r, "MAn"), S(r, "MEn"));
                            // Profit is negated so that the loss is stored as a positive value.
                            // This lets the final descending sort by Value put the largest losses
                            // first.
                            x.Qty = D(r, "Qty"); x.Price = D(r, "Price"); x.Ref = D(r, "CostU"); x.Value = -D(r, "Prof");
                            // The "bad" threshold scales with the floor. A floor of 200 gives
                            // max(500, 1000) = 1000, and a floor of 50 gives 500.
                            x.Sev = x.Value >= Math.Max(500, floor * 5) ? "bad" : "warn";
                            x.Text = c.L("بيع بـ" + Q(x.Price) + " والكلفة " + Q(x.Ref) + " للوحدة × " + Q(x.Qty) + " = خسارة " + N(x.Value),
                                          "Sold at " + Q(x.Price) + " with unit cost " + Q(x.Ref) + " × " + Q(x.Qty) + " = loss " + N(x.Value));
                            items.Add(x);
                        }
                }

                // IA4 zero-price lines.
                string z0 = "SELECT TOP 10 " + hdr + ", m.MID, ISNULL(t.ANa,'') AS MAn, ISNULL(t.ENa,'') AS MEn, " + p.Q + " AS Qty, " + p.P4 + " AS P4 " +
                     p.From + " LEFT JOIN tblMats t ON t.MID = m.MID " + custApply + p.Where + " AND " + c.Sale("m") + " AND ISNULL(m.LPrice,0) <= 0 AND " + p.Q + " > 0 ORDER BY " + p.P4 + " * " + p.Q + " DESC";
                // IA4 takes the 10 zero or negative price lines with positive quantity, ranked by
                // P4 times quantity.
                using (var cmd = p.Cmd(conn, z0))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        var x = baseRow(r);
                        x.Cat = "zero"; x.Mid = I(r, "MID"); x.Item = Nm(c, S(r, "MAn"), S(r, "MEn"));
                        // Value is the list-price worth of the free quantity, for example a P4 of
                        // 15 times a quantity of 4 gives 60. When P4 is 0 the value is 0 and the
                        // text leaves out the list-price part.
                        x.Qty = D(r, "Qty"); x.Price = 0; x.Ref = D(r, "P4"); x.Value = x.Ref * x.Qty; x.Sev = "warn";
                        x.Text = c.L("سطر بسعر صفر × " + Q(x.Qty) + (x.Ref > 0 ? " (سعر القائمة " + Q(x.Ref) + " = " + N(x.Value) + ")" : ""),
                                      "Zero-price line × " + Q(x.Qty) + (x.Ref > 0 ? " (list price " + Q(x.Ref) + " = " + N(x.Value) + ")" : ""));
                        items.Add(x);
                    }

                // IA5 to IA7 need at least 10 sale invoices so that the average and deviation mean
                // something. With fewer, these three checks are skipped entirely.
                if (a.SaleInv >= 10)
                {
                    // The limit is the larger of the mean plus three deviations and five times the
                    // mean. For example, an average of 400 and a deviation of 300 give max(1300,
                    // 2000) = 2000.
                    double lim = Math.Max(a.AvgBasket + 3 * a.StdBasket, a.AvgBasket * 5);

                    // IA5 unusually large invoices.
                    string big = "SELECT TOP 10 " + hdr + ", v.Net, v.Lines, " + c.SI("EditCnt") + " AS EditCnt FROM #setinv v " +
                         "JOIN tblSaleInvoice s ON s.IID = v.IID AND s.IType = v.IType " + custApply + "WHERE " + c.Sale("v") + " AND v.Net >= @lim ORDER BY v.Net DESC";
                    // IA5 returns the 10 largest sale invoices at or above the limit, and the text
                    // notes when the invoice was edited after saving.
                    using (var cmd = p.Cmd(conn, big))
                    {
                        cmd.Parameters.Add("@lim", SqlDbType.Float).Value = lim;
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                            {
                                var x = baseRow(r);
                                x.Cat = "big"; x.Value = D(r, "Net"); x.Ref = a.AvgBasket; x.Qty = I(r, "Lines"); x.Sev = "info";
                                x.Text = c.L("فاتورة " + N(x.Value) + " = " + Q(x.Ref > 0 ? x.Value / x.Ref : 0) + "× متوسط الفاتورة " + N(x.Ref) + (I(r, "EditCnt") > 0 ? "، معدَّلة بعد الحفظ" : ""),
                                              "Invoice " + N(x.Value) + " = " + Q(x.Ref > 0 ? x.Value / x.Ref : 0) + "× the average " + N(x.Ref) + (I(r, "EditCnt") > 0 ? ", edited after saving" : ""));
                                items.Add(x);
                            }
                    }

                    // IA6 large return invoices.
                    string big6 = "SELECT TOP 10 " + hdr + ", v.Net, v.Lines FROM #setinv v JOIN tblSaleInvoice s ON s.IID = v.IID AND s.IType = v.IType " +
                         custApply + "WHERE v.IType = 23 AND v.Net >= @lim ORDER BY v.Net DESC";
                    // Return rows are selected only by IType = 23 and do not pass through c.Sale.
                    using (var cmd = p.Cmd(conn, big6))
                    {
                        // The return threshold ignores the deviation. An average of 400 gives
                        // max(1000, 1200) = 1200.
                        cmd.Parameters.Add("@lim", SqlDbType.Float).Value = Math.Max(1000, a.AvgBasket * 3);
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                            {
                                var x = baseRow(r);
                                x.Cat = "return"; x.Value = D(r, "Net"); x.Ref = a.AvgBasket; x.Qty = I(r, "Lines"); x.Sev = "warn";
                                x.Text = c.L("مرتجع " + N(x.Value) + " = " + Q(x.Ref > 0 ? x.Value / x.Ref : 0) + "× متوسط فاتورة المبيع",
                                              "Return " + N(x.Value) + " = " + Q(x.Ref > 0 ? x.Value / x.Ref : 0) + "× the average sale invoice");
                                items.Add(x);
                            }
                    }

                    // IA7 invoices modified after they were saved.
                    string ed7 = "SELECT TOP 10 " + hdr + ", v.Net, v.Lines, " + c.SI("EditCnt") + " AS EditCnt FROM #setinv v JOIN tblSaleInvoice s " +
                         "ON s.IID = v.IID AND s.IType = v.IType " + custApply + "WHERE " + c.Sale("v") + " AND " + c.SI("EditCnt") + " > 0 AND v.Net >= @lim ORDER BY v.Net DESC";
                    // IA7 only counts edited invoices that are also large. An average of 400 and a
                    // floor of 200 give a limit of max(1200, 2000) = 2000.
                    using (var cmd = p.Cmd(conn, ed7))
                    {
                        cmd.Parameters.Add("@lim", SqlDbType.Float).Value = Math.Max(a.AvgBasket * 3, floor * 10);
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                            {
                                var x = baseRow(r);
                                x.Cat = "edited"; x.Value = D(r, "Net"); x.Ref = I(r, "EditCnt"); x.Qty = I(r, "Lines"); x.Sev = "warn";
                                x.Text = c.L("فاتورة " + N(x.Value) + " عُدّلت " + I(r, "EditCnt") + " مرة بعد الحفظ", "Invoice " + N(x.Value) + " edited " + I(r, "EditCnt") + " time(s) after saving");
                                items.Add(x);
                            }
                    }
                }

                // IA8 same customer + same day + same total (rounded to 2dp).
                string dup = "SELECT TOP 20 " + hdr + ", v.Net, g.Cnt FROM #setinv v JOIN tblSaleInvoice s ON s.IID = v.IID AND s.IType = v.IType " +
                     "JOIN (SELECT ISNULL(s2.AIDdebt, 0) AS CA, s2.IDate AS D, ROUND(v2.Net, 2) AS R, COUNT(*) AS Cnt FROM #setinv v2 JOIN tblSaleInvoice s2 " +
                     "ON s2.IID = v2.IID AND s2.IType = v2.IType WHERE " + c.Sale("v2") + " AND v2.Net > 0 GROUP BY ISNULL(s2.AIDdebt, 0), s2.IDate, ROUND(v2.Net, 2) HAVING COUNT(*) > 1) g " +
                     " ON g.CA = ISNULL(s.AIDdebt, 0) AND g.D = s.IDate AND g.R = ROUND(v.Net, 2) " + custApply +
                     "WHERE " + c.Sale("v") + " ORDER BY v.Net DESC, s.IDate, s.IID";
                // IA8 groups positive-net sale invoices in #setinv by debit account (null treated
                // as 0), date and net rounded to 2 decimals, keeping groups with more than one
                // invoice. It then joins back so that every member of each group is listed with
                // the group's count, up to 20 rows.
                using (var cmd = p.Cmd(conn, dup))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        var x = baseRow(r);
                        x.Cat = "dup"; x.Value = D(r, "Net"); x.Ref = I(r, "Cnt"); x.Sev = "warn";
                        x.Text = c.L(I(r, "Cnt") + " فواتير للعميل نفسه في اليوم نفسه بالمبلغ نفسه " + N(x.Value), I(r, "Cnt") + " invoices for the same customer on the same day with the same amount " + N(x.Value));
                        items.Add(x);
                    }

                // IA9 invoices in an hour the whole company normally does not use.
                {
                    // Builds an hour histogram from all company sale invoices through pc,
                    // independent of the drill filters. Deleted invoices are excluded and the
                    // range is limited to the period and, when set, the branch.
                    var hours = new Dictionary<int, int>();
                    int total = 0;
                    using (var cmd = pc.Cmd(conn,
                         "SELECT " + c.ST("Itime") + " AS Itime FROM tblSaleInvoice s WHERE ISNULL(s.IsDelete,0) = 0 AND " + c.SaleFull("s") +
                         " AND s.IDate >= @f AND s.IDate < @t1" + (c.Branch > 0 ? " AND ISNULL(s.BranchID,0) = @b" : ""), false))
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            int h = ParseHour(S(r, "Itime"));
                            // Total counts every row, including times that cannot be parsed. Only
                            // hours that parse to a value of 0 or more go into the histogram.
                            total++;
                            // TryGetValue leaves k at 0 for an hour not seen yet, so the first hit
                            // stores 1.
                            if (h >= 0) { int k; hours.TryGetValue(h, out k); hours[h] = k + 1; }
                        }
                    int parsed = hours.Values.Sum();
                    // The histogram is trusted only when at least half of the times parsed and at
                    // least 100 did. For example, 1000 rows with 400 parsed skip IA9 entirely.
                    if (total > 0 && parsed >= total * 0.5 && parsed >= 100)
                    {
                        // An hour is rare when it holds under 1% of the parsed invoices. With 1000
                        // parsed, any hour with fewer than 10 invoices counts, including hours
                        // that have none.
                        var rare = new HashSet<int>(Enumerable.Range(0, 24).Where(h => { int k; hours.TryGetValue(h, out k); return k < parsed * 0.01; }));
                        if (rare.Count > 0 && rare.Count < 24)
                        {
                            // Hour matching cannot be done in SQL because the time is parsed in
                            // C#. So every sale invoice in the set is read in descending net order
                            // and filtered here.
                            string tq = "SELECT " + hdr + ", v.Net, v.Lines FROM #setinv v JOIN tblSaleInvoice s ON s.IID = v.IID AND s.IType = v.IType " + custApply + "WHERE " + c.Sale("v") + " ORDER BY v.Net DESC";
                            int found = 0;
                            using (var cmd = p.Cmd(conn, tq))
                            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                                while (await r.ReadAsync().ConfigureAwait(false) && found < 20)
                                {
                                    int h = ParseHour(S(r, "Itime"));
                                    if (h >= 0 && rare.Contains(h))
                                    {
                                        var x = baseRow(r);
                                        x.Cat = "time"; x.Value = D(r, "Net"); x.Ref = h; x.Qty = I(r, "Lines"); x.Sev = "info";
                                        x.Text = c.L("فاتورة الساعة " + h.ToString("00") + ":00 (أقل من 1% من فواتير الشركة في هذه الساعة) بقيمة " + N(x.Value),
                                                      "Invoice at " + h.ToString("00") + ":00 (under 1% of company invoices fall in this hour) worth " + N(x.Value));
                                        items.Add(x);
                                        found++;
                                    }
                                }
                        }
                    }
                }

                // Sets the display rank of each category. A category not listed sorts last with
                // rank 99.
                var order = new Dictionary<string, int>
                {
                    { "price", 1 }, { "loss", 2 }, { "discount", 3 }, { "dup", 4 }, { "zero", 5 }, { "return", 6 }, { "edited", 7 }, { "big", 8 }, { "time", 9 }
                };
                foreach (var x in items)
                {
                    // All four numeric fields pass through R2 before the summary, so category sums
                    // are built from the processed values.
                    x.Qty = R2(x.Qty); x.Price = R2(x.Price); x.Ref = R2(x.Ref); x.Value = R2(x.Value);
                }
                res.Total = items.Count;
                // The category summary is built from every collected item before truncation. Its
                // counts and sums can therefore include rows that are missing from Items.
                res.Cats = items.GroupBy(x => x.Cat).Select(g => new LormetroAnaAnomalyCat { Cat = g.Key, Label = AnoLabel(c, g.Key), Count = g.Count(), Value = R2(g.Sum(x => x.Value)) })
                                .OrderBy(g => order.ContainsKey(g.Cat) ? order[g.Cat] : 99).ToList();
                // Items are ordered by category rank and then by value descending within each
                // category, so when the list is cut to AnomalyTop the later categories lose rows
                // first.
                res.Items = items.OrderBy(x => order.ContainsKey(x.Cat) ? order[x.Cat] : 99).ThenByDescending(x => x.Value).Take(AnomalyTop).ToList();
                res.Truncated = items.Count > res.Items.Count;
                // Receives the result after truncation, together with the context and the
                // statistics in a.
                AnomalyFindings(res, c, a);
                return res;
            }
        }

        /// <summary>
        /// Returns the bilingual label through c.L for each category key set above. Any other key
        /// is returned unchanged as its own label.
        /// </summary>
        static string AnoLabel(Ctx c, string cat)
        {
            switch (cat)
            {
                case "price": return c.L("سعر بعيد عن متوسط المادة", "Price far from the item's average");
                case "discount": return c.L("خصم غير معتاد", "Unusual discount");
                case "loss": return c.L("بيع دون الكلفة", "Sold below cost");
                case "zero": return c.L("سعر صفر", "Zero price");
                case "big": return c.L("فاتورة كبيرة غير معتادة", "Unusually large invoice");
                case "return": return c.L("مرتجع كبير", "Large return");
                case "dup": return c.L("تكرار محتمل", "Possible duplicate");
                case "time": return c.L("وقت غير معتاد", "Unusual time");
                case "edited": return c.L("معدَّلة بعد الحفظ (كبيرة)", "Edited after saving (large)");
                default: return cat;
            }
        }
        #endregion
    }
}
