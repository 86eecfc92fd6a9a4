/*
 * Builds the analysis card for one entity kind (customer, item, user, delegate or branch) from
 * sales data in SQL Server, over one open connection. EntityAsync first builds a line-level plan
 * for the entity. It fills identity, current and previous totals, company-wide comparison figures,
 * a 12-month trend and top-10 breakdowns, then applies findings, profit hiding and rounding. Where
 * the plan has a header layer, header-level totals overwrite the line-level money and invoice
 * figures. The helpers write straight into the shared result object, so their call order decides
 * which values survive.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    public static partial class SalesAnalysisData
    {
        #region ---------------------------------------------------- ENTITY CARD
        // بطاقة تحليل لكيان واحد (زبون / مادة / مستخدم / مندوب / فرع).

        public static async Task<LormetroAnaEntityResult> EntityAsync(LormetroAnaEntityRequest req, bool ar, bool showProfit, string connStr)
        {
            // A null request becomes an empty one, so every later field read is safe, and an empty
            // kind then fails the EntityKinds check below.
            req = req ?? new LormetroAnaEntityRequest();
            var kind = (req.Kind ?? "").Trim().ToLowerInvariant();
            Ctx c = MakeCtx(req, ar, showProfit);
            var res = new LormetroAnaEntityResult { Kind = kind, Id = req.Id, Key = req.Key ?? "", Name = req.Title ?? "" };
            // An unknown kind returns early with one info finding and no database work, leaving
            // the totals at their defaults.
            if (!EntityKinds.Contains(kind))
            {
                res.Findings.Add(new LormetroAnaFinding { Sev = "info", Text = c.L("نوع كيان غير معروف.", "Unknown entity kind.") });
                return res;
            }
            var filter = new LormetroAnaDrillFilter { Kind = kind, Id = req.Id, Key = req.Key ?? "" };
            using (var conn = new SqlConnection(Need(connStr)))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // The plan holds one filter for this entity; the same plan object serves both
                // periods, and each query picks its period by the flag it passes.
                Plan p = await PlanAsync(conn, c, new List<LormetroAnaDrillFilter> { filter }, false).ConfigureAwait(false);
                res.From = Iso(c.From); res.To = Iso(c.To);
                // PrevTo1 is used as an exclusive end, so one day is taken off to report an
                // inclusive last day.
                res.PrevFrom = Iso(c.PrevFrom); res.PrevTo = Iso(c.PrevTo1.AddDays(-1));
                res.HasPrev = true;

                // بيانات التعريف
                await EntityHeaderAsync(conn, c, kind, req, res).ConfigureAwait(false);

                // الإجماليات للفترة الحالية ثم السابقة
                await EntityTotalsAsync(conn, p, res, false).ConfigureAwait(false);
                // The second call reads the previous period; it sets only the Prev* fields and
                // leaves the current ones alone.
                await EntityTotalsAsync(conn, p, res, true).ConfigureAwait(false);

                // الإجماليات على مستوى الترويسة عند توفرها
                Plan hp = p.HeadOk ? HeadOf(p) : null;
                // The header branch replaces Net, Gross, Profit, Returns, invoice counts and
                // previous figures that EntityTotalsAsync already set from lines; line-only fields
                // such as Qty, Lines and price figures keep their line values.
                if (hp != null)
                {
                    // Both periods are totalled on the header plan so that current and previous
                    // come from the same level and the trend stays consistent.
                    Agg2 cur = await TotalsAsync(conn, hp, false).ConfigureAwait(false);
                    Agg2 pvv = await TotalsAsync(conn, hp, true).ConfigureAwait(false);
                    res.Net = cur.Net; res.Gross = cur.Gross; res.Profit = cur.Prof; res.Returns = cur.Ret;
                    res.Invoices = await ScalarIntAsync(conn, hp, "SELECT COUNT(*) " + hp.From + hp.Where + " AND " + c.Sale("s")).ConfigureAwait(false);
                    // Return invoices are the header rows with IType 23, the same code the line
                    // query uses for returns.
                    res.ReturnInvoices = await ScalarIntAsync(conn, hp, "SELECT COUNT(*) " + hp.From + hp.Where + " AND s.IType = 23").ConfigureAwait(false);
                    res.PrevNet = pvv.Net; res.PrevProfit = pvv.Prof;
                    // Margin is left at 0 when previous Net is at or below RecEps, which avoids
                    // dividing by zero or by a negative.
                    res.PrevMargin = pvv.Net > RecEps ? pvv.Prof / pvv.Net * 100 : 0;
                    // The third Cmd argument is true here, so this count uses the previous period,
                    // unlike ScalarIntAsync, which always passes false.
                    using (var cmdPI = hp.Cmd(conn, "SELECT COUNT(*) " + hp.From + hp.Where + " AND " + c.Sale("s"), true))
                    {
                        object pi = await cmdPI.ExecuteScalarAsync().ConfigureAwait(false);
                        // A null or DBNull scalar counts as 0 invoices.
                        res.PrevInvoices = (pi == null || pi is DBNull) ? 0 : Convert.ToInt32(pi, CultureInfo.InvariantCulture);
                    }
                    // Here the previous basket is Net plus Returns per invoice, while the
                    // line-level path used SaleNet; this value wins when the header exists.
                    res.PrevAvgBasket = res.PrevInvoices > 0 ? (pvv.Net + pvv.Ret) / res.PrevInvoices : 0;
                }
                // Discount is derived after the header override, so it reflects whichever level
                // supplied Gross and Net. Example: Gross 1000 and Net 900 give Discount 100 and
                // DiscPct 10.
                res.Discount = res.Gross - res.Net;
                res.DiscPct = res.Gross > RecEps ? res.Discount / res.Gross * 100.0 : 0.0;
                // Net plus Returns is the base for both return share and basket. Example: Net 900
                // and Returns 100 give a base of 1000, so ReturnPct is 10, and with 20 invoices
                // AvgBasket is 50.
                double retSales = res.Net + res.Returns;
                res.ReturnPct = retSales > RecEps ? res.Returns / retSales * 100.0 : 0.0;
                res.Margin = res.Net > RecEps ? res.Profit / res.Net * 100.0 : 0.0;
                res.AvgBasket = res.Invoices > 0 ? retSales / res.Invoices : 0.0;
                // A trend percentage is reported only when previous Net exceeds RecEps; otherwise
                // HasTrend is false and TrendPct stays 0.
                res.HasTrend = res.PrevNet > RecEps;
                res.TrendPct = res.HasTrend ? (res.Net - res.PrevNet) / res.PrevNet * 100.0 : 0.0;
                // EditedInvoices comes from the line query's distinct edited invoices but is
                // divided by the invoice count, which may have come from the header.
                res.EditedPct = res.Invoices > 0 ? 100.0 * res.EditedInvoices / res.Invoices : 0.0;

                // مقارنة بالإجمالي العام لنفس النطاق
                var pTot = await PlanAsync(conn, c, new List<LormetroAnaDrillFilter> { new LormetroAnaDrillFilter { Kind = "all" } }, false).ConfigureAwait(false);
                // The company totals use the header layer only when the entity itself used it, so
                // both sides of the comparison are measured at the same level.
                Plan hpTot = (hp != null && pTot.HeadOk) ? HeadOf(pTot) : null;
                // Only the current period is read for the company; the card carries no previous
                // company figures.
                Agg2 co = await TotalsAsync(conn, hpTot ?? pTot, false).ConfigureAwait(false);
                double coSales = co.Net + co.Ret;
                res.CoDiscPct = co.Gross > RecEps ? (co.Gross - co.Net) / co.Gross * 100.0 : 0;
                res.CoReturnPct = coSales > RecEps ? co.Ret / coSales * 100.0 : 0;
                res.CoMargin = co.Net > RecEps ? co.Prof / co.Net * 100.0 : 0;
                // With a header plan invoices are header rows; without one they are distinct
                // invoice ids among sale lines, since lines repeat per invoice.
                int coInv = hpTot != null
                    ? await ScalarIntAsync(conn, hpTot, "SELECT COUNT(*) " + hpTot.From + hpTot.Where + " AND " + c.Sale("s")).ConfigureAwait(false)
                    : await ScalarIntAsync(conn, pTot, "SELECT COUNT(DISTINCT m.IID) " + pTot.From + pTot.Where + " AND " + c.Sale("m")).ConfigureAwait(false);
                res.CoAvgBasket = coInv > 0 ? coSales / coInv : 0;
                // Share stays 0 when the entity's Net is zero or negative, even if the company
                // total is positive.
                res.Share = co.Net > RecEps && res.Net > 0 ? res.Net / co.Net * 100.0 : 0;

                // آخر 12 شهراً إلى الشهر الحالي (مملوء بالأصفار) — على الترويسة عند توفرها
                DateTime since = new DateTime(c.To.Year, c.To.Month, 1).AddMonths(-11);
                // Groups come back keyed by a "yyyy-MM" label; the loop builds the same labels so
                // months with no sales are found missing and filled with zeros.
                var trByM = await GroupsAsync(conn, hp ?? p, "month", false, since, c.To1).ConfigureAwait(false);
                // Profit is filled in only when showProfit is set; the other series are always
                // filled and rounded.
                for (int k = 0; k < 12; k++)
                {
                    // A month is marked Partial when its last day falls after To. Only the month
                    // containing To can be cut short, unless To is that month's last day.
                    DateTime dm = since.AddMonths(k);
                    string lbl = dm.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                    Agg2 a = null; trByM.TryGetValue(lbl, out a);
                    res.Months.Add(new LormetroAnaMonth
                    {
                        Label = lbl,
                        Net = a != null ? R2(a.Net) : 0, Profit = (a != null && showProfit) ? R2(a.Prof) : 0,
                        Returns = a != null ? R2(a.Ret) : 0, Discount = a != null ? R2(a.Gross - a.Net) : 0,
                        Invoices = a != null ? a.NI : 0,
                        Partial = c.To < dm.AddMonths(1).AddDays(-1)
                    });
                }

                // أعلى التفصيلات (بطبقة الترويسة عند توفرها)
                Func<string, Task<List<LormetroAnaDrillGroup>>> top = async gb =>
                {
                    // A breakdown uses the header plan only when one exists and HeadGroup accepts
                    // the grouping; other groupings fall back to the line plan.
                    Plan gp = (hp != null && HeadGroup(gb)) ? hp : p;
                    // Current and previous groupings are fetched separately and passed together,
                    // with 10 and showProfit, to BuildGroupsAsync.
                    var cm = await GroupsAsync(conn, gp, gb, false, null, null).ConfigureAwait(false);
                    var rm = await GroupsAsync(conn, gp, gb, true, null, null).ConfigureAwait(false);
                    return await BuildGroupsAsync(conn, gp, gb, cm, rm, true, 10, showProfit).ConfigureAwait(false);
                };
                // The entity's own kind is skipped, since breaking it down by itself gives one
                // row; delegates are also skipped for a user card.
                if (kind != "item") res.TopItems = await top("item").ConfigureAwait(false);
                if (kind != "customer") res.TopCustomers = await top("customer").ConfigureAwait(false);
                if (kind != "user") res.TopUsers = await top("user").ConfigureAwait(false);
                if (kind != "delegate" && kind != "user") res.TopDelegates = await top("delegate").ConfigureAwait(false);

                // مقارنة التسعير للمادة حسب المستخدم
                if (kind == "item") await PricesAsync(conn, p, res).ConfigureAwait(false);

                // Findings are computed before profit fields are cleared, so they see the real
                // profit even when it will not be shown.
                EntityFindings(res, c, showProfit);
                // When profit is hidden every profit-derived field, loss figures included, is
                // cleared before rounding and returning.
                if (!showProfit)
                {
                    res.Profit = res.PrevProfit = res.Margin = res.PrevMargin = res.CoMargin = 0;
                    res.LossValue = 0; res.LossLines = 0;
                }
                RoundEntity(res);
                return res;
            }
        }

        // عدد صحيح من استعلام ذي قيمة واحدة
        private static async Task<int> ScalarIntAsync(SqlConnection conn, Plan p, string sql)
        {
            // Always passes false, so these counts run against the current period.
            using (var cmd = p.Cmd(conn, sql, false))
            {
                object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return (o == null || o is DBNull) ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Fills Name and Info for the card. Any query or read failure is swallowed, so the card
        /// still returns with a fallback name.
        /// </summary>
        private static async Task EntityHeaderAsync(SqlConnection conn, Ctx c, string kind, LormetroAnaEntityRequest req, LormetroAnaEntityResult res)
        {
            try
            {
                string sql = null;
                // Only four kinds have a lookup query; user has none, and any other kind leaves
                // sql null.
                switch (kind)
                {
                    // Phone prefers Mobil unless it is empty, and city prefers Tawn. Several rows
                    // can share an AID, so ORDER BY MID picks the one with the lowest MID.
                    case "customer": sql = "SELECT TOP 1 ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa, ISNULL(MNo,'') AS No, ISNULL(NULLIF(Mobil,''), ISNULL(Phone,'')) AS Ph, ISNULL(NULLIF(Tawn,''), ISNULL(CityName,'')) AS City FROM tblCustSupp WHERE AID = @id ORDER BY MID"; break;
                    case "item": sql = "SELECT TOP 1 ISNULL(m.ANa,'') AS ANa, ISNULL(m.ENa,'') AS ENa, ISNULL(m.MNo,'') AS No, ISNULL(u.ANa,'') AS UA, ISNULL(u.ENa,'') AS UE, ISNULL(k.ANa,'') AS KA, ISNULL(k.ENa,'') AS KE FROM tblMats m LEFT JOIN tblUnits u ON u.UID = m.UID LEFT JOIN tblMatCategory k ON k.CATID = m.CATID WHERE m.MID = @id"; break;
                    // Delegates are employee rows with Tp 12, matched on NatID rather than a
                    // primary key.
                    case "delegate": sql = "SELECT TOP 1 ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblEmpProf WHERE Tp = 12 AND NatID = @id"; break;
                    case "branch": sql = "SELECT TOP 1 ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblBranch WHERE BID = @id"; break;
                }
                // User cards have no table lookup; the name is the trimmed key, or a no-user label
                // when the key is blank.
                if (kind == "user")
                {
                    // A title given in the request always wins over looked-up or fallback names.
                    if (res.Name == "") res.Name = ((req.Key ?? "").Trim() == "" ? c.L("بلا مستخدم", "No user") : req.Key.Trim());
                    return;
                }
                // A customer id of zero or below is a sale without an account, so no lookup is
                // run.
                if (kind == "customer" && req.Id <= 0) { if (res.Name == "") res.Name = c.L("زبون نقدي / بلا حساب", "Cash customer / no account"); return; }
                if (sql == null) return;
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.Add("@id", SqlDbType.BigInt).Value = req.Id;
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        if (await r.ReadAsync().ConfigureAwait(false))
                        {
                            string nm = Nm(c, S(r, "ANa"), S(r, "ENa"));
                            // The looked-up name fills Name only when it is still empty and the
                            // lookup is non-empty.
                            if (res.Name == "" && nm != "") res.Name = nm;
                            var parts = new List<string>();
                            if (kind == "customer")
                            {
                                if (S(r, "No") != "") parts.Add(c.L("رقم ", "No. ") + S(r, "No"));
                                if (S(r, "City") != "") parts.Add(S(r, "City"));
                                if (S(r, "Ph") != "") parts.Add(S(r, "Ph"));
                            }
                            else if (kind == "item")
                            {
                                if (S(r, "No") != "") parts.Add(c.L("رقم ", "No. ") + S(r, "No"));
                                string un = Nm(c, S(r, "UA"), S(r, "UE")); if (un != "") parts.Add(un);
                                string cat = Nm(c, S(r, "KA"), S(r, "KE")); if (cat != "") parts.Add(cat);
                            }
                            // Only the parts that have values are joined with " · "; delegate and
                            // branch cards get an empty Info.
                            res.Info = string.Join(" · ", parts);
                        }
                    }
                }
            }
            catch (Exception) { }
            // Reached after success, early return is skipped only for user and cash-customer
            // paths, which already set a name; any remaining empty name becomes "#" plus the id.
            if (res.Name == "") res.Name = "#" + req.Id.ToString();
        }

        // إجماليات الكيان للفترة الحالية أو السابقة
        private static async Task EntityTotalsAsync(SqlConnection conn, Plan p, LormetroAnaEntityResult res, bool prev)
        {
            // One aggregate row covers the whole period; sale lines are chosen by c.Sale and
            // returns by IType 23, so each measure is split by conditional sums instead of
            // separate queries.
            var c = p.C;
            string isSale = c.Sale("m");
            string sql = "SELECT " + p.SumCols
                + ", SUM(CASE WHEN " + isSale + " THEN " + p.Q + " ELSE 0 END) AS SaleQ"
                + ", SUM(CASE WHEN m.IType = 23 THEN " + p.Q + " ELSE 0 END) AS RetQ"
                + ", COUNT(DISTINCT CASE WHEN " + isSale + " THEN m.IID END) AS SInv"
                + ", COUNT(DISTINCT CASE WHEN m.IType = 23 THEN m.IID END) AS RInv"
                + ", COUNT(DISTINCT CASE WHEN " + isSale + " THEN " + p.Caid + " END) AS Cust"
                + ", COUNT(DISTINCT CASE WHEN " + isSale + " THEN m.MID END) AS Items"
                + ", COUNT(DISTINCT CASE WHEN " + isSale + " THEN " + c.ST("UserName") + " END) AS Users"
                + ", MIN(m.VDate) AS D1, MAX(m.VDate) AS D2, COUNT(DISTINCT CONVERT(char(10), m.VDate, 126)) AS Days"
                + ", SUM(CASE WHEN " + isSale + " AND " + p.Prof + " < 0 THEN 1 ELSE 0 END) AS LossLn"
                + ", SUM(CASE WHEN " + isSale + " AND " + p.Prof + " < 0 THEN " + p.Prof + " ELSE 0 END) AS LossV"
                + ", SUM(CASE WHEN " + isSale + " AND " + p.P4 + " > 0 AND ISNULL(m.LPrice,0) < " + p.P4 + " THEN 1 ELSE 0 END) AS BelowLn"
                + ", SUM(CASE WHEN " + isSale + " AND " + p.P4 + " > 0 AND ISNULL(m.LPrice,0) < " + p.P4 + " THEN (" + p.P4 + " - ISNULL(m.LPrice,0)) * " + p.Q + " ELSE 0 END) AS BelowV"
                + ", SUM(CASE WHEN " + isSale + " AND " + p.P4 + " > 0 THEN " + p.P4 + " * " + p.Q + " ELSE 0 END) AS ListV, SUM(CASE WHEN " + isSale + " AND " + p.P4 + " > 0 THEN " + p.Q + " ELSE 0 END) AS ListQ"
                + ", SUM(CASE WHEN " + isSale + " THEN " + p.Gross + " * (1 - " + p.Dis + " / 100.0) ELSE 0 END) AS SaleNet"
                + ", MIN(CASE WHEN " + isSale + " AND ISNULL(m.LPrice,0) > 0 THEN ISNULL(m.LPrice,0) END) AS MinP"
                + ", MAX(CASE WHEN " + isSale + " THEN ISNULL(m.LPrice,0) END) AS MaxP"
                + ", COUNT(DISTINCT CASE WHEN " + isSale + " AND " + c.SI("EditCnt") + " > 0 THEN m.IID END) AS Edited "
                + p.From + p.Where;
            // The prev flag goes to Cmd to choose the period; the same SQL text serves both
            // periods.
            using (var cmd = p.Cmd(conn, sql, prev))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
            {
                if (await r.ReadAsync().ConfigureAwait(false))
                {
                    var g = ReadAgg(r);
                    // The previous period keeps only Net, Profit, invoices, margin and basket, and
                    // returns before touching current fields.
                    if (prev)
                    {
                        res.PrevNet = g.Net; res.PrevProfit = g.Prof; res.PrevInvoices = I(r, "SInv");
                        res.PrevMargin = g.Net > RecEps ? g.Prof / g.Net * 100.0 : 0.0;
                        res.PrevAvgBasket = res.PrevInvoices > 0 ? D(r, "SaleNet") / res.PrevInvoices : 0.0;
                        return;
                    }
                    res.Lines = g.N;
                    res.Net = g.Net; res.Gross = g.Gross; res.Profit = g.Prof; res.Returns = g.Ret;
                    res.Qty = D(r, "SaleQ"); res.RetQty = D(r, "RetQ");
                    res.Invoices = I(r, "SInv"); res.ReturnInvoices = I(r, "RInv");
                    res.Customers = I(r, "Cust"); res.Items = I(r, "Items"); res.Users = I(r, "Users");
                    res.ActiveDays = I(r, "Days");
                    DateTime? d1 = Dt(r, "D1"), d2 = Dt(r, "D2");
                    res.FirstDate = d1.HasValue ? Iso(d1.Value) : ""; res.LastDate = d2.HasValue ? Iso(d2.Value) : "";
                    // Days since the last sale are measured to To and floored at 0; -1 means no
                    // dated line was found.
                    res.DaysSinceLast = d2.HasValue ? Math.Max(0, (c.To - d2.Value.Date).Days) : -1;
                    res.LossLines = I(r, "LossLn"); res.LossValue = D(r, "LossV");
                    res.BelowListLines = I(r, "BelowLn"); res.BelowListValue = D(r, "BelowV");
                    double listQ = D(r, "ListQ");
                    // The list price is quantity-weighted. Example: 2 units at 10 and 3 at 20 give
                    // ListV 80 and ListQ 5, so 16. Quantities at or below 0.0005 give 0 instead of
                    // a division.
                    res.ListPrice = listQ > 0.0005 ? D(r, "ListV") / listQ : 0.0;
                    res.AvgPrice = res.Qty > 0.0005 ? D(r, "SaleNet") / res.Qty : 0.0;
                    res.MinPrice = D(r, "MinP"); res.MaxPrice = D(r, "MaxP");
                    res.EditedInvoices = I(r, "Edited");
                }
            }
        }

        // مقارنة التسعير لمادة واحدة حسب المستخدم
        private static async Task PricesAsync(SqlConnection conn, Plan p, LormetroAnaEntityResult res)
        {
            var c = p.C;
            // Sale lines are grouped by user name trimmed on both sides, so names differing only
            // by surrounding spaces merge into one row, and rows are ordered by Net descending.
            string sql = "SELECT LTRIM(RTRIM(" + c.ST("UserName") + ")) AS U, COUNT(DISTINCT m.IID) AS Inv"
                + ", SUM(" + p.Q + ") AS Qty, SUM(" + p.Net + ") AS Net, SUM(" + p.Gross + ") AS Gross"
                + ", MIN(CASE WHEN ISNULL(m.LPrice,0) > 0 THEN ISNULL(m.LPrice,0) END) AS MinP, MAX(ISNULL(m.LPrice,0)) AS MaxP"
                + ", SUM(CASE WHEN " + p.P4 + " > 0 AND ISNULL(m.LPrice,0) < " + p.P4 + " THEN 1 ELSE 0 END) AS BelowLn "
                + p.From + p.Where + " AND " + c.Sale("m") + " GROUP BY LTRIM(RTRIM(" + c.ST("UserName") + ")) ORDER BY SUM(" + p.Net + ") DESC";
            using (var cmd = p.Cmd(conn, sql, false))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    var pr = new LormetroAnaEntityPrice
                    {
                        User = S(r, "U") == "" ? c.L("بلا مستخدم", "No user") : S(r, "U"),
                        Invoices = I(r, "Inv"), Qty = D(r, "Qty"), Net = D(r, "Net"),
                        MinPrice = D(r, "MinP"), MaxPrice = D(r, "MaxP"), BelowListLines = I(r, "BelowLn")
                    };
                    double gr = D(r, "Gross");
                    // Average price and discount use the unrounded values; rounding is applied
                    // only after both are derived.
                    pr.AvgPrice = pr.Qty > 0.0005 ? pr.Net / pr.Qty : 0.0;
                    pr.DiscPct = gr > RecEps ? (gr - pr.Net) / gr * 100.0 : 0.0;
                    pr.Qty = R2(pr.Qty); pr.Net = R2(pr.Net); pr.AvgPrice = R2(pr.AvgPrice);
                    pr.MinPrice = R2(pr.MinPrice); pr.MaxPrice = R2(pr.MaxPrice); pr.DiscPct = R1(pr.DiscPct);
                    res.Prices.Add(pr);
                }
            }
        }
        #endregion
    }
}
