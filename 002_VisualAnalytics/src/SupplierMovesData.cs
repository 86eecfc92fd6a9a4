/*
 * Builds the supplier dossier (purchases, sales and price moves of the items a supplier delivers)
 * and the supplier rating table from SQL Server, over one open connection per call. Each entry
 * point first reads the site's column catalogue into a Ctx. It then creates session temp tables
 * (#rn, #dn, #sn, #ml, #cl, #sm for the dossier; #rs, #ri, #rm for the rating), and every later
 * query's SQL fragment depends on those flags and tables. GetAsync runs a fixed sequence of
 * aggregate queries into in-memory dictionaries, drops its temp tables, then derives per-item and
 * per-invoice figures in Assemble, blanks profit when asked, and rounds last. RatingAsync
 * aggregates every supplier into an RAgg, shrinks each ratio toward the cohort, turns it into a
 * percentile, and averages the percentiles by fixed weights. Because temp tables live only in the
 * connection's session, the queries must run in this order on the same connection.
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
    /// <summary>
    /// The supplier-movement screen: tabs I and II (what was bought from the
    /// supplier, how its items sold, and how their prices moved) and tab IV
    /// (the supplier's rating against the other suppliers in the same period).
    ///
    /// Every total here follows the same rules:
    ///   Q = Quant + Ch
    ///   V = Q * LPrice * (1 - (Dis + Dis2) / 100)
    ///   buys  = IType 20; a posted receiving note (IType 42) counts as a buy
    ///           while no purchase invoice has been raised from it
    ///   sales = IType 22; a posted delivery note (IType 43) counts as a sale
    ///           while no sales invoice has been raised from it
    ///   purchase returns IType = 21,  sales returns IType = 23
    /// and the invoice's TaxTotal, TotExp and the line Expense are scaled by
    /// Rate, so a foreign-currency invoice is converted before it is added in.
    ///
    /// Tab IV scores suppliers against the other suppliers in the same period.
    ///
    ///   sell-through  how much of the items bought from the supplier in the
    ///                 period was sold back out, weighted by the value bought
    ///                 from it. Capped at 100%.
    ///   sales         the supplier's ESTIMATED share of the net sales of the
    ///                 items it supplied in the period: each item's sales are
    ///                 apportioned by the supplier's share of all purchases of it.
    ///   margin        the estimated profit on that share over its revenue.
    ///   sales_ret     the supplier's estimated share of sales RETURNS over its
    ///                 share of gross sales. High is bad.
    ///   pur_ret       purchase returns to the supplier over purchases from it.
    ///                 High is bad.
    ///
    /// Every metric is shrunk toward the cohort when its base is small, so a
    /// supplier does not top the table on three lines of data, and is then
    /// banded against the other suppliers. A supplier with no purchases in the
    /// period is left out: buying nothing is not a rating.
    /// </summary>
    public static class SupplierMovesData
    {
        // The sales-invoice list is capped; the totals above it are not.
        public const int SaleInvCap = 3000;

        // A price is only called a move when it passes a small band on both
        // counts: an absolute one for rounding noise, and a relative one.
        private const double BuyEpsPct = 0.1;
        /// <summary>
        /// Sales prices compared by Changed are monthly averages, so they need a wider relative
        /// band than single purchase prices before a month counts as a price move.
        /// </summary>
        private const double SaleEpsPct = 0.5;

        // Weights of the five tab-IV metrics. Profit is withheld from a user
        // who cannot see it, but the score is computed the same way either way,
        // so that two users looking at the screen agree about which supplier is
        // which - only the displayed figure changes. Purchase value is not one
        // of the metrics: it decides whether a supplier is ranked at all.
        private const double WSell = 30, WSales = 25, WMargin = 25,
                             WSaleRet = 10, WPurRet = 10;

        /// <summary>
        /// Both tests must pass for a move. With the buy band of 0.1%, 10 to 10.005 moves by 0.005,
        /// which clears the absolute floor but is only 0.05%, so it is no move; 10 to 10.02 is 0.2%
        /// and counts.
        /// </summary>
        private static bool Changed(double prev, double cur, double epsPct)
        {
            if (prev == 0) return cur != 0;                  // 0 -> x is a move
            return Math.Abs(cur - prev) >= 0.00005           // absolute floor: rounding noise
                && Math.Abs((cur - prev) / prev * 100) >= epsPct;
        }

        // ---------------------------------------------------------------- I + II

        /// <summary>Validates the request (a missing from/to defaults to the
        /// current year) and builds the dossier.</summary>
        public static async Task<SupMvResult> RunAsync(
            SupMvRequest req, bool ar, bool showProfit, string connectionString)
        {
            // A missing request or a non-positive account id is rejected before any date parsing
            // or database work.
            if (req == null || req.Aid <= 0)
                return new SupMvResult { Ok = false, Message = ar ? "اختر مورداً." : "Pick a supplier." };

            DateTime from, to;
            try
            {
                // The end date is resolved first so that a missing start can default to the first
                // day of the end date's year; an unparsable end falls back to today.
                if (!AiDate.ReqDate(req.To, ar, false, out to)) to = DateTime.Today;
                if (!AiDate.ReqDate(req.From, ar, true, out from)) from = new DateTime(to.Year, 1, 1);
                // The order check and both date parses can throw AiDateException; that message
                // becomes the failed result below instead of escaping to the caller.
                AiDate.CheckOrder(from, to, ar);
            }
            catch (AiDateException ex)
            {
                return new SupMvResult { Ok = false, Message = ex.Message };
            }
            // Validation ends here; the dossier itself is built by GetAsync, which can also be
            // called directly with dates already in hand.
            return await GetAsync(connectionString, req.Aid, from, to, req.Branch, ar, showProfit)
                .ConfigureAwait(false);
        }

        public static async Task<SupMvResult> GetAsync(
            string connectionString, int aid, DateTime from, DateTime to,
            int branch, bool ar, bool showProfit)
        {
            // Times are dropped and a reversed range is swapped, so a direct caller may pass the
            // dates in either order. The upper bound is made exclusive later: Cmd sends @t1 as the
            // day after to, so the whole last day is included.
            from = from.Date; to = to.Date;
            if (to < from) { var tmp = from; from = to; to = tmp; }

            // From and To echo the normalised range back as ISO dates, not the raw request
            // strings.
            var res = new SupMvResult
            {
                Ok = true, Aid = aid, Branch = branch, ShowProfit = showProfit,
                From = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                To = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
            // A fresh Ctx starts with every flag false and empty column sets; ColumnsAsync and
            // PrepAsync must fill it before any of its SQL fragments is built.
            var c = new Ctx { Ar = ar };

            var items = new Dictionary<int, SupMvItem>();
            // Lazily creates the item entry, so any query that mentions an item (own purchases,
            // other suppliers' deliveries, sales) adds it to the dossier.
            Func<int, SupMvItem> item = mid =>
            {
                SupMvItem it;
                if (!items.TryGetValue(mid, out it)) { it = new SupMvItem { Mid = mid }; items[mid] = it; }
                return it;
            };
            var hist = new Dictionary<int, List<SupMvPriceRow>>();     // item purchase history, for tab II
            var months = new Dictionary<int, List<SupMvMonth>>();      // item sales by month
            // Values are fractions from 0 to 1; an item with no entry here is later treated as
            // fully the supplier's.
            var share = new Dictionary<int, double>();                 // the supplier's share of an item's purchases

            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // Must run before anything else that builds SQL, since the fragments substitute 0
                // for absent optional columns.
                await ColumnsAsync(conn, c).ConfigureAwait(false);

                // An unknown account returns before any staging table exists, so nothing has to be
                // dropped on this path.
                if (!await SupplierAsync(conn, c, res).ConfigureAwait(false))
                {
                    res.Ok = false;
                    res.Message = ar ? "الحساب غير موجود." : "The account was not found.";
                    return res;
                }

                // Sets Card and NoteTbl, which change what SupInv, SupAny and H20 expand to; every
                // supplier-filtered query below depends on it having run.
                await PrepAsync(conn, c, aid).ConfigureAwait(false);
                // Every dossier query gets the same four parameters, so any of @aid, @f, @t1 and
                // @b can be referenced in its text.
                Func<string, SqlCommand> cmd = sql => Cmd(conn, sql, aid, from, to, branch);
                var branches = await BranchesAsync(conn, c).ConfigureAwait(false);
                // An unknown branch id reads as an empty name.
                Func<int, string> brName = id => { string n; return branches.TryGetValue(id, out n) ? n : ""; };

                // The set of items this supplier has ever supplied up to the end of the range.
                using (var k = new SqlCommand(
                    "IF OBJECT_ID('tempdb..#sm') IS NOT NULL DROP TABLE #sm; CREATE TABLE #sm (MID int NOT NULL PRIMARY KEY);",
                    conn)) { await k.ExecuteNonQueryAsync().ConfigureAwait(false); }

                // #sm has no lower date bound and no branch filter: it holds every item the
                // supplier has ever delivered up to the end of the range, and SupItemsJoin later
                // limits the item-level queries to this set.
                using (var k = cmd(
                    "INSERT INTO #sm (MID) SELECT DISTINCT m.MID " +
                    "FROM tblMatMoves m JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType " +
                    "WHERE " + c.BuyTypes("m") + " AND ISNULL(m.MID,0) > 0 AND " + c.SupAny + " AND " + c.BuyLine +
                    " AND b.IDate < @t1")) { await k.ExecuteNonQueryAsync().ConfigureAwait(false); }

                // The invoice headers of the period. TotExp and TaxTotal are
                // scaled by Rate before they are added in.
                var pinv = new Dictionary<string, SupMvInv>();         // type:iid
                // Kept apart from the header record because it is only used when the invoice's
                // lines carry no expense, and is scaled down first for a card invoice.
                var headExp = new Dictionary<string, double>();        // header expense, rate-scaled
                var allNet = new Dictionary<string, double>();         // a card invoice's net over all its lines
                // The key joins type and IID because the joins match invoices on both columns.
                // ByCard is 1 only when the invoice reaches the supplier through #cl and not
                // through its header accounts; without carded items the column is a constant 0.
                using (var k = cmd(
                    "SELECT b.IID, b.IType, b.INum, " +
                    (c.Bi.Contains("MyNum") ? "b.MyNum" : "NULL") + " AS MyNum, b.IDate, ISNULL(b.BranchID,0) AS BID, " +
                    c.BI("PropID") + " AS PropID, " + c.BI("TaxTotal") + " * " + c.Rate + " AS Tax, " +
                    c.BI("TotExp") + " * " + c.Rate + " AS TotExp, " +
                    (c.Card ? "CASE WHEN " + c.HAny + " THEN 0 ELSE 1 END" : "0") + " AS ByCard " +
                    "FROM tblBayInvoice b WHERE " + c.BuyTypes("b") + " AND " + c.SupInv +
                    " AND ISNULL(b.IsDelete,0) = 0 AND b.IDate >= @f AND b.IDate < @t1" + c.BBranch))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // Column 8 (the rate-scaled TotExp) is not stored on the header; it goes
                        // into headExp below.
                        var h = new SupMvInv
                        {
                            Iid = I(r, 0), Type = I(r, 1), No = S(r, 2), Ref = RefText(r, 3), Date = Iso(r, 4),
                            Branch = brName(I(r, 5)), PropId = I(r, 6), Tax = D(r, 7),
                            ByCard = I(r, 9) == 1
                        };
                        pinv[h.Type + ":" + h.Iid] = h;
                        headExp[h.Type + ":" + h.Iid] = D(r, 8);
                    }

                // The lines of those invoices.
                using (var k = cmd(
                    "SELECT m.IID, m.IType, ISNULL(m.MID,0), b.IDate, " +
                    c.PQ + " AS Q, ISNULL(m.LPrice,0) AS LP, " + c.Disc + " AS DP, " +
                    c.M("Expense") + " * " + c.Rate + " AS EX, " +
                    (c.Card ? "CASE WHEN " + c.SupAny + " THEN 1 ELSE 0 END" : "1") + " AS Mine " +
                    "FROM tblMatMoves m JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType " +
                    "WHERE " + c.BuyTypes("m") + " AND " + c.SupInv + " AND " + c.BuyLine +
                    " AND b.IDate >= @f AND b.IDate < @t1" + c.BBranch + " ORDER BY b.IDate, m.IID, m.VID"))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // p is the unit price after both discounts and v the line value. For
                        // example Quant 10, Ch 2, LPrice 5, Dis 10 and Dis2 0 give q = 12, p = 4.5
                        // and v = 54.
                        int iid = I(r, 0), t = I(r, 1), mid = I(r, 2);
                        double q = D(r, 4), p = D(r, 5) * (1 - D(r, 6) / 100), v = q * p, e = D(r, 7);
                        SupMvInv h;
                        // Lines whose header was not loaded above are skipped, which keeps line
                        // totals in step with the header list.
                        if (!pinv.TryGetValue(t + ":" + iid, out h)) continue;

                        // An invoice reached only through the supplier's item cards
                        // counts only the lines of those items; its full net is kept
                        // so the header figures can be apportioned.
                        if (h.ByCard)
                        {
                            // Every line of a card invoice adds to its full net, including lines
                            // of other items, because the header tax and expense are later split
                            // by the supplier's part of that net.
                            double invNet;
                            allNet.TryGetValue(t + ":" + iid, out invNet);
                            allNet[t + ":" + iid] = invNet + v;
                            // Mine is 1 only for lines whose item is carded to the supplier or
                            // that the header names the supplier for; other lines of a card
                            // invoice stop here.
                            if (I(r, 8) != 1) continue;
                        }

                        // Invoice totals include free-text lines; only the per-item figures below
                        // need an item id.
                        h.Lines++; h.Qty += q; h.Net += v; h.Exp += e;
                        if (mid <= 0) continue;   // a free-text line has no item to rate

                        var s = item(mid);
                        // Purchase-return lines feed only the item's return totals and never the
                        // price history. A receiving note (42) falls through and counts as a
                        // purchase.
                        if (t == 21) { s.PurRetQty += q; s.PurRetNet += v; continue; }
                        s.PurQty += q; s.PurNet += v; s.PurExp += e;
                        List<SupMvPriceRow> hr;
                        if (!hist.TryGetValue(mid, out hr)) { hr = new List<SupMvPriceRow>(); hist[mid] = hr; }
                        // The row's Exp is expense per unit, 0 for a zero-quantity line; rows
                        // arrive in date, invoice and line order from the query's ORDER BY.
                        hr.Add(new SupMvPriceRow
                        {
                            Date = Iso(r, 3), Iid = iid, Type = t, PropId = h.PropId, No = h.No,
                            Qty = q, Price = p, Exp = q != 0 ? e / q : 0
                        });
                    }

                // The last purchase from the supplier before the period, as the
                // base price of each item bought in it.
                using (var k = cmd(
                    "SELECT x.MID, x.IDate, x.Q, x.LP, x.DP, x.EX, x.IID, x.INum, x.PropID, x.IType FROM (" +
                    "SELECT m.MID, b.IDate, " + c.PQ + " AS Q, ISNULL(m.LPrice,0) AS LP, " + c.Disc + " AS DP, " +
                    c.M("Expense") + " * " + c.Rate + " AS EX, b.IID, b.INum, " + c.BI("PropID") + " AS PropID, m.IType, " +
                    "ROW_NUMBER() OVER (PARTITION BY m.MID ORDER BY b.IDate DESC, m.IID DESC, m.VID DESC) AS rn " +
                    "FROM tblMatMoves m" + c.SupItemsJoin +
                    " JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType WHERE " + c.Buy20("m") +
                    " AND " + c.Sup20 + " AND " + c.BuyLine + " AND b.IDate < @f" + c.BBranch + ") x WHERE x.rn = 1"))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // ROW_NUMBER keeps the latest purchase line per item before @f, newest by
                        // date, then invoice, then line. Only items that already have a purchase
                        // in the period take one, and inserting it at position 0 keeps it ahead of
                        // the period rows.
                        List<SupMvPriceRow> hr;
                        if (!hist.TryGetValue(I(r, 0), out hr)) continue;
                        // The base price is found with Buy20, so a return before the period is
                        // never the base.
                        double q = D(r, 2), p = D(r, 3) * (1 - D(r, 4) / 100), e = D(r, 5);
                        hr.Insert(0, new SupMvPriceRow
                        {
                            Date = Iso(r, 1), Iid = I(r, 6), Type = I(r, 9), No = S(r, 7), PropId = I(r, 8),
                            Qty = q, Price = p, Exp = q != 0 ? e / q : 0, Base = true
                        });
                    }

                // What other suppliers delivered of the same items in the period.
                using (var k = cmd(
                    "SELECT m.MID, SUM(" + c.PQ + ") FROM tblMatMoves m" + c.SupItemsJoin +
                    " JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType WHERE " + c.Buy20("m") +
                    " AND NOT " + c.Sup20 + " AND " + c.BuyLine +
                    " AND b.IDate >= @f AND b.IDate < @t1" + c.BBranch + " GROUP BY m.MID"))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        item(I(r, 0)).OtherQty += D(r, 1);

                // The supplier's share of all purchases of each item, up to the end of the range.
                using (var k = cmd(
                    "SELECT x.MID, SUM(x.Q), SUM(CASE WHEN x.Mine = 1 THEN x.Q ELSE 0 END) FROM (" +
                    "SELECT m.MID, " + c.PQ + " AS Q, CASE WHEN " + c.Sup20 + " THEN 1 ELSE 0 END AS Mine " +
                    "FROM tblMatMoves m" + c.SupItemsJoin +
                    " JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType WHERE " + c.Buy20("m") +
                    " AND " + c.BuyLine + " AND b.IDate < @t1" + c.BBranch + ") x GROUP BY x.MID"))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // The share is cumulative up to the end of the range and clamped to 0..1.
                        // For example 30 of 120 units bought from the supplier gives 0.25; when
                        // all purchases total zero or less the supplier is taken to own the item.
                        double all = D(r, 1), own = D(r, 2);
                        share[I(r, 0)] = all > 0 ? Math.Max(0, Math.Min(1, own / all)) : 1;
                    }

                // Sales and sales returns of the items in the period.
                using (var k = cmd(
                    "SELECT m.MID, SUM(CASE WHEN " + c.Sale22("m") + " THEN ISNULL(m.Quant,0) ELSE 0 END), SUM(CASE WHEN " + c.Sale22("m") + " THEN " + c.SaleNet + " ELSE 0 END), SUM(CASE WHEN " + c.Sale22("m") + " THEN " + c.Prof + " ELSE 0 END), SUM(CASE WHEN m.IType = 23 THEN ISNULL(m.Quant,0) ELSE 0 END), SUM(CASE WHEN m.IType = 23 THEN " + c.SaleNet + " ELSE 0 END), SUM(CASE WHEN m.IType = 23 THEN " + c.Prof + " ELSE 0 END) FROM tblMatMoves m" + c.SupItemsJoin +
                    " JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType " +
                    "WHERE " + c.SaleLine + " AND m.VDate >= @f AND m.VDate < @t1" + c.SBranch + " GROUP BY m.MID"))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // Sale quantities use Quant alone, unlike PQ on the purchase side. Sale22
                        // admits a delivery note (43) as a sale when Dn is set, and SaleLine
                        // limits such notes to those in #dn.
                        var s = item(I(r, 0));
                        s.SaleQty += D(r, 1); s.SaleNet += D(r, 2); s.SaleProfit += D(r, 3);
                        s.RetQty += D(r, 4); s.RetNet += D(r, 5); s.RetProfit += D(r, 6);
                    }

                // The sales invoices carrying those items, newest first.
                var sinv = new List<SupMvInv>();
                // The customer shown on a sales invoice is its CSAid when set, otherwise the
                // credited account for a return and the debited account for a sale.
                var saleAcc = "CASE WHEN " + c.SI("CSAid") + " > 0 THEN " + c.SI("CSAid") +
                              " WHEN s.IType = 23 THEN s.AIDcredit ELSE s.AIDdebt END";
                // Lines are grouped per invoice before the header join so each invoice comes back
                // once with its line count, quantity, net and profit.
                using (var k = cmd(
                    "SELECT x.IID, x.IType, x.Ln, x.Q, x.V, x.P, s.INum, s.IDate, ISNULL(s.BranchID,0) AS BID, " +
                    c.SI("PropID") + " AS PropID, ISNULL(a.ANa,'') AS ANa, ISNULL(a.ENa,'') AS ENa FROM (" +
                    "SELECT m.IID, m.IType, COUNT(*) AS Ln, SUM(ISNULL(m.Quant,0)) AS Q, SUM(" + c.SaleNet + ") AS V, SUM(" + c.Prof + ") AS P " +
                    "FROM tblMatMoves m" + c.SupItemsJoin + " JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType " +
                    "WHERE " + c.SaleLine + " AND m.VDate >= @f AND m.VDate < @t1" + c.SBranch + " GROUP BY m.IID, m.IType) x " +
                    "JOIN tblSaleInvoice s ON s.IID = x.IID AND s.IType = x.IType LEFT JOIN tblAccounts a ON a.AID = " + saleAcc +
                    " ORDER BY s.IDate DESC, s.IID DESC"))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int t = I(r, 1);
                        // Every invoice is counted, including the ones past the cap; a delivery
                        // note is counted as a sale invoice and again among the notes.
                        if (t == 23) res.RetInv++; else res.SaleInv++;
                        if (t == 43) { res.SaleNotes++; res.SaleNotesNet += D(r, 4); }
                        // Rows arrive newest first, so reaching the cap drops the oldest invoices
                        // from the list while the totals keep counting them.
                        if (sinv.Count < SaleInvCap)
                        {
                            var si = new SupMvInv
                            {
                                Iid = I(r, 0), Type = t, Lines = I(r, 2), Qty = D(r, 3), Net = D(r, 4), Profit = D(r, 5),
                                No = S(r, 6), Date = Iso(r, 7), Branch = brName(I(r, 8)), PropId = I(r, 9),
                                Ref = c.Nm(S(r, 10), S(r, 11))
                            };
                            // A sales invoice total is its net of these lines; no tax or expense
                            // is added on this side.
                            si.Total = si.Net;
                            sinv.Add(si);
                        }
                    }
                res.SaleInvoices = sinv;
                // True when the counters saw more invoices than the list kept.
                res.SaleInvCapped = res.SaleInv + res.RetInv > sinv.Count;

                // The items' sales by month.
                var priceExpr = "(ISNULL(m.LPrice,0) * (1 - " + c.Disc + " / 100.0))";
                // Returns are left out of the monthly rows. MIN and MAX see only positive-quantity
                // lines because the CASE has no ELSE and yields NULL, which the aggregates ignore;
                // a month with none reads as 0 through D.
                using (var k = cmd(
                    "SELECT m.MID, YEAR(m.VDate), MONTH(m.VDate), SUM(ISNULL(m.Quant,0)), SUM(" + c.SaleNet + "), SUM(" + c.Prof + "), " +
                    "MIN(CASE WHEN ISNULL(m.Quant,0) > 0 THEN " + priceExpr + " END), MAX(CASE WHEN ISNULL(m.Quant,0) > 0 THEN " + priceExpr + " END), COUNT(*) " +
                    "FROM tblMatMoves m" + c.SupItemsJoin + " JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType " +
                    "WHERE " + c.SaleLine + " AND " + c.Sale22("m") + " AND m.VDate >= @f AND m.VDate < @t1" + c.SBranch +
                    " GROUP BY m.MID, YEAR(m.VDate), MONTH(m.VDate) ORDER BY m.MID, YEAR(m.VDate), MONTH(m.VDate)"))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int mid = I(r, 0);
                        List<SupMvMonth> ml;
                        if (!months.TryGetValue(mid, out ml)) { ml = new List<SupMvMonth>(); months[mid] = ml; }
                        double q = D(r, 3), v = D(r, 4), pr = D(r, 5);
                        // Month is a sortable yyyy-MM key; months without sales produce no row at
                        // all.
                        ml.Add(new SupMvMonth
                        {
                            Month = I(r, 1).ToString("0000", CultureInfo.InvariantCulture) + "-" +
                                    I(r, 2).ToString("00", CultureInfo.InvariantCulture),
                            Qty = q, Net = v, Profit = pr, Lines = I(r, 8),
                            AvgPrice = q > 0 ? v / q : 0, MinPrice = D(r, 6), MaxPrice = D(r, 7)
                        });
                    }

                // Names are read through #sm, so this must run before #sm is dropped; an item left
                // without a name is shown as # and its id in Assemble.
                await ItemNamesAsync(conn, c, items).ConfigureAwait(false);

                // ItemsAll counts every item the supplier has ever supplied up to the end of the
                // range, not only the ones active in it.
                using (var k = new SqlCommand("SELECT COUNT(*) FROM #sm", conn))
                    res.ItemsAll = Convert.ToInt32(await k.ExecuteScalarAsync().ConfigureAwait(false), CultureInfo.InvariantCulture);
                using (var k = new SqlCommand("DROP TABLE #sm", conn))
                    await k.ExecuteNonQueryAsync().ConfigureAwait(false);
                // From here on the work is in memory; the connection is still open but no temp
                // table remains.
                await DropPrepAsync(conn).ConfigureAwait(false);

                // Invoice totals. A card invoice keeps its tax and header expense
                // in proportion to the supplier's lines on it.
                foreach (var kv in pinv)
                {
                    var h = kv.Value;
                    // Both dictionaries are filled from the same header row under the same key, so
                    // this lookup always finds a value.
                    double exp = headExp[kv.Key];
                    if (h.ByCard)
                    {
                        double net;
                        // part is the supplier's share of the card invoice's net, clamped to 0..1.
                        // Lines of 250 on an invoice netting 1000 give 0.25, so a tax of 150 is
                        // cut to 37.5; a near-zero invoice net gives 0.
                        double part = allNet.TryGetValue(kv.Key, out net) && Math.Abs(net) > 1e-9
                            ? Math.Max(0, Math.Min(1, h.Net / net)) : 0;
                        h.Tax *= part;
                        exp *= part;
                        res.PurInvByCard++;
                        // Card purchases add and card returns subtract, giving a net figure for
                        // invoices reached only through item cards.
                        res.PurByCardNet += h.Type != 21 ? h.Net : -h.Net;
                    }
                    // The header expense is used only when the lines carry none.
                    if (Math.Abs(h.Exp) < 0.005 && Math.Abs(exp) >= 0.005) { h.Exp = exp; h.ExpHead = true; }
                    h.Total = h.Net + h.Exp;
                    // A receiving note is counted among the notes and, since its type is not 21,
                    // also among the purchases below.
                    if (h.Type == 42) { res.PurNotes++; res.PurNotesNet += h.Net; }
                    if (h.Type != 21)
                    {
                        res.PurInv++;
                        res.PurQty += h.Qty; res.PurNet += h.Net; res.PurExp += h.Exp; res.PurTax += h.Tax;
                        if (Math.Abs(h.Exp) >= 0.005) res.PurExpInv++;
                        if (h.ExpHead) res.PurExpHead += h.Exp;
                    }
                    else
                    {
                        res.PurRetInv++;
                        res.PurRetQty += h.Qty; res.PurRetNet += h.Net; res.PurRetTax += h.Tax;
                    }
                }
                // Dates are ISO strings, so ordering them as strings is chronological; the invoice
                // id breaks ties.
                res.PurInvoices = pinv.Values.OrderByDescending(x => x.Date).ThenByDescending(x => x.Iid).ToList();
            }

            double pct;
            foreach (var it in items.Values)
                it.Share = share.TryGetValue(it.Mid, out pct) ? pct * 100 : 100;

            // The order matters: Assemble derives margins and estimates from unrounded figures,
            // HideProfit then zeroes every profit-derived value, and RoundAll runs last.
            Assemble(res, items, hist, months);
            if (!showProfit) HideProfit(res);
            RoundAll(res);
            return res;
        }

        /// <summary>Builds tab II's price histories and the item totals of tab I.</summary>
        private static void Assemble(SupMvResult res, Dictionary<int, SupMvItem> items,
            Dictionary<int, List<SupMvPriceRow>> hist, Dictionary<int, List<SupMvMonth>> months)
        {
            // One entry per item bought in the period; each row list holds the optional base row
            // first, then the period's purchases in order.
            var prices = new List<SupMvPriceItem>();
            foreach (var kv in hist)
            {
                var rows = kv.Value;
                SupMvPriceRow prev = null;
                foreach (var row in rows)
                {
                    // Cost is the discounted unit price plus the per-unit expense of that line.
                    row.Cost = row.Price + row.Exp;
                    // The first row is never marked; with a base row, the first period purchase is
                    // compared with the last price before the period. Rows within the band keep
                    // Dir 0.
                    if (prev != null && Changed(prev.Price, row.Price, BuyEpsPct))
                    {
                        row.Change = row.Price - prev.Price;
                        row.ChangePct = prev.Price != 0 ? row.Change / prev.Price * 100 : 0;
                        row.Dir = row.Change > 0 ? 1 : -1;
                    }
                    prev = row;
                }
                // Never empty: a history list is created only when a period purchase is added, so
                // Min and Max below have values.
                var buys = rows.Where(x => !x.Base).ToList();
                // The item exists because item(mid) was called before its history list was
                // created.
                var it = items[kv.Key];
                // first may be the base row, so the item's change is measured from the last price
                // before the period when there is one.
                var first = rows[0];
                var last = rows[rows.Count - 1];
                var pi = new SupMvPriceItem
                {
                    Mid = kv.Key, No = it.No, Name = it.Name, Unit = it.Unit, Rows = rows,
                    Buys = buys.Count,
                    Changes = buys.Count(x => x.Dir != 0),
                    Ups = buys.Count(x => x.Dir > 0),
                    Downs = buys.Count(x => x.Dir < 0),
                    BasePrice = rows[0].Base ? rows[0].Price : 0,
                    FirstPrice = first.Price, LastPrice = last.Price,
                    MinPrice = buys.Min(x => x.Price), MaxPrice = buys.Max(x => x.Price),
                    LastDate = last.Date
                };
                // From 8 to 10 gives 25%; a first price of 0 gives 0 rather than dividing.
                pi.ChangePct = first.Price != 0 ? (last.Price - first.Price) / first.Price * 100 : 0;
                it.FirstPrice = first.Price;
                it.LastPrice = last.Price;
                it.LastDate = last.Date;
                it.PriceChangePct = pi.ChangePct;
                it.PriceChanges = pi.Changes;
                prices.Add(pi);
            }
            // Items with most price moves come first, then the largest overall change.
            res.PurPrices = prices.OrderByDescending(x => x.Changes)
                                  .ThenByDescending(x => Math.Abs(x.ChangePct))
                                  .ThenBy(x => x.Name).ToList();
            res.PriceChanges = prices.Sum(x => x.Changes);
            res.PriceUps = prices.Sum(x => x.Ups);
            res.PriceDowns = prices.Sum(x => x.Downs);

            var sales = new List<SupMvSaleItem>();
            foreach (var kv in months)
            {
                var ms = kv.Value;
                SupMvMonth prev = null;
                foreach (var mo in ms)
                {
                    // AvgCost is the unit cost implied by RowProfit, and Margin is profit over net
                    // sales as a percentage.
                    mo.AvgCost = mo.Qty > 0 ? (mo.Net - mo.Profit) / mo.Qty : 0;
                    mo.UnitProfit = mo.Qty > 0 ? mo.Profit / mo.Qty : 0;
                    mo.Margin = mo.Net > 0 ? mo.Profit / mo.Net * 100 : 0;
                    // Both averages must be positive. The previous row is the previous month with
                    // sales, which need not be the calendar month before.
                    if (prev != null && prev.AvgPrice > 0 && mo.AvgPrice > 0 && Changed(prev.AvgPrice, mo.AvgPrice, SaleEpsPct))
                    {
                        mo.PriceChange = mo.AvgPrice - prev.AvgPrice;
                        mo.PriceChangePct = mo.PriceChange / prev.AvgPrice * 100;
                        mo.Dir = mo.PriceChange > 0 ? 1 : -1;
                    }
                    // The margin change is recorded every month after the first, whether or not
                    // the price moved.
                    if (prev != null) mo.MarginChange = mo.Margin - prev.Margin;
                    prev = mo;
                }
                SupMvItem it;
                if (!items.TryGetValue(kv.Key, out it)) continue;
                // First and last sale prices skip months with no positive average.
                var priced = ms.Where(x => x.AvgPrice > 0).ToList();
                var si = new SupMvSaleItem
                {
                    Mid = kv.Key, No = it.No, Name = it.Name, Unit = it.Unit, Months = ms,
                    Qty = ms.Sum(x => x.Qty), Net = ms.Sum(x => x.Net), Profit = ms.Sum(x => x.Profit),
                    FirstPrice = priced.Count > 0 ? priced[0].AvgPrice : 0,
                    LastPrice = priced.Count > 0 ? priced[priced.Count - 1].AvgPrice : 0,
                    Changes = ms.Count(x => x.Dir != 0)
                };
                // Margin here is for the whole period, from summed profit and net, not an average
                // of the monthly margins.
                si.Margin = si.Net > 0 ? si.Profit / si.Net * 100 : 0;
                si.ChangePct = si.FirstPrice > 0 ? (si.LastPrice - si.FirstPrice) / si.FirstPrice * 100 : 0;
                sales.Add(si);
            }
            // Items with the largest net sales come first.
            res.SalePrices = sales.OrderByDescending(x => x.Net).ToList();

            foreach (var it in items.Values)
            {
                // Net figures subtract returns. SellThrough is not capped here: more returns than
                // sales make it negative, and selling stock bought earlier can push it past 100.
                it.NetQty = it.SaleQty - it.RetQty;
                it.NetSales = it.SaleNet - it.RetNet;
                it.Profit = it.SaleProfit - it.RetProfit;
                it.Margin = it.NetSales > 0 ? it.Profit / it.NetSales * 100 : 0;
                // AvgCost includes expense: 10 units netting 45 with 5 of expense cost 5 each.
                it.AvgCost = it.PurQty > 0 ? (it.PurNet + it.PurExp) / it.PurQty : 0;
                it.AvgSale = it.SaleQty > 0 ? it.SaleNet / it.SaleQty : 0;
                it.SellThrough = it.PurQty > 0 ? it.NetQty / it.PurQty * 100 : 0;
                // Estimates apportion the item's net sales and profit by the supplier's share: net
                // sales of 1000 at a 40% share give 400.
                it.EstSales = it.NetSales * it.Share / 100;
                it.EstProfit = it.Profit * it.Share / 100;
                if (string.IsNullOrEmpty(it.Name))
                    it.Name = "#" + it.Mid.ToString(CultureInfo.InvariantCulture);
            }
            // Ordered by net sales, then purchase value, then name.
            res.Items = items.Values.OrderByDescending(x => x.NetSales)
                                    .ThenByDescending(x => x.PurNet)
                                    .ThenBy(x => x.Name).ToList();
            res.ItemsActive = res.Items.Count;
            res.ItemsBought = res.Items.Count(x => x.PurQty != 0);
            res.ItemsSold = res.Items.Count(x => x.SaleQty != 0);
            res.ItemsShared = res.Items.Count(x => x.OtherQty != 0);
            // An item counts as minor when the supplier holds less than half of its purchases but
            // it had sales or returns in the period.
            res.ItemsMinor = res.Items.Count(x => x.Share < 50 && (x.SaleQty != 0 || x.RetQty != 0));
            res.EstSales = res.Items.Sum(x => x.EstSales);
            res.EstProfit = res.Items.Sum(x => x.EstProfit);

            // Sale and return totals are summed over every item in the dossier, including items
            // with no purchase in the period.
            res.SaleQty = items.Values.Sum(x => x.SaleQty);
            res.SaleNet = items.Values.Sum(x => x.SaleNet);
            res.SaleProfit = items.Values.Sum(x => x.SaleProfit);
            res.RetQty = items.Values.Sum(x => x.RetQty);
            res.RetNet = items.Values.Sum(x => x.RetNet);
            res.RetProfit = items.Values.Sum(x => x.RetProfit);
            res.OtherQty = items.Values.Sum(x => x.OtherQty);
            res.NetSales = res.SaleNet - res.RetNet;
            res.Profit = res.SaleProfit - res.RetProfit;
            res.Margin = res.NetSales > 0 ? res.Profit / res.NetSales * 100 : 0;
            // ExpPct is expense over purchase net, and RetPct sales returns over gross sales; each
            // falls to 0 when its base is zero.
            res.PurTotal = res.PurNet + res.PurExp;
            res.PurNetAfterRet = res.PurNet - res.PurRetNet;
            res.ExpPct = res.PurNet != 0 ? res.PurExp / res.PurNet * 100 : 0;
            res.RetPct = res.SaleNet > 0 ? res.RetNet / res.SaleNet * 100 : 0;

            // Invoice margins are set after the list is built; any non-zero net has one, whatever
            // its sign.
            foreach (var inv in res.SaleInvoices)
                inv.Margin = inv.Net != 0 ? inv.Profit / inv.Net * 100 : 0;
        }

        /// <summary>Blanks every profit figure for a user who may not see profit.</summary>
        private static void HideProfit(SupMvResult res)
        {
            // Runs after Assemble so derived figures (margins, estimated profit, implied unit
            // costs) are zeroed along with the profits they came from; purchase invoices hold no
            // profit.
            res.SaleProfit = res.RetProfit = res.Profit = res.Margin = res.EstProfit = 0;
            foreach (var it in res.Items)
                it.SaleProfit = it.RetProfit = it.Profit = it.Margin = it.EstProfit = 0;
            foreach (var inv in res.SaleInvoices)
            {
                inv.Profit = 0;
                inv.Margin = 0;
            }
            foreach (var si in res.SalePrices)
            {
                si.Profit = si.Margin = 0;
                foreach (var mo in si.Months)
                    mo.Profit = mo.AvgCost = mo.UnitProfit = mo.Margin = mo.MarginChange = 0;
            }
        }

        /// <summary>Quantities and prices to four places, money and percentages to two.</summary>
        private static void RoundAll(SupMvResult res)
        {
            // Rounding comes after every derivation so sums and ratios use full precision; both
            // helpers round halves away from zero.
            res.PurQty = R4(res.PurQty);
            res.PurNet = R2(res.PurNet);
            res.PurExp = R2(res.PurExp);
            res.PurExpHead = R2(res.PurExpHead);
            res.PurTax = R2(res.PurTax);
            res.PurByCardNet = R2(res.PurByCardNet);
            res.PurNotesNet = R2(res.PurNotesNet);
            res.SaleNotesNet = R2(res.SaleNotesNet);
            res.PurTotal = R2(res.PurTotal);
            res.PurRetQty = R4(res.PurRetQty);
            res.PurRetNet = R2(res.PurRetNet);
            res.PurRetTax = R2(res.PurRetTax);
            res.PurNetAfterRet = R2(res.PurNetAfterRet);
            res.ExpPct = R2(res.ExpPct);
            res.RetPct = R2(res.RetPct);
            res.OtherQty = R4(res.OtherQty);
            res.SaleQty = R4(res.SaleQty);
            res.SaleNet = R2(res.SaleNet);
            res.SaleProfit = R2(res.SaleProfit);
            res.RetQty = R4(res.RetQty);
            res.RetNet = R2(res.RetNet);
            res.RetProfit = R2(res.RetProfit);
            res.NetSales = R2(res.NetSales);
            res.Profit = R2(res.Profit);
            res.Margin = R2(res.Margin);
            res.EstSales = R2(res.EstSales);
            res.EstProfit = R2(res.EstProfit);

            foreach (var it in res.Items)
            {
                it.PurQty = R4(it.PurQty);
                it.PurNet = R2(it.PurNet);
                it.PurExp = R2(it.PurExp);
                it.PurRetQty = R4(it.PurRetQty);
                it.PurRetNet = R2(it.PurRetNet);
                it.AvgCost = R4(it.AvgCost);
                it.FirstPrice = R4(it.FirstPrice);
                it.LastPrice = R4(it.LastPrice);
                it.PriceChangePct = R2(it.PriceChangePct);
                it.OtherQty = R4(it.OtherQty);
                it.SaleQty = R4(it.SaleQty);
                it.SaleNet = R2(it.SaleNet);
                it.RetQty = R4(it.RetQty);
                it.RetNet = R2(it.RetNet);
                it.NetQty = R4(it.NetQty);
                it.NetSales = R2(it.NetSales);
                it.SaleProfit = R2(it.SaleProfit);
                it.RetProfit = R2(it.RetProfit);
                it.Profit = R2(it.Profit);
                it.Margin = R2(it.Margin);
                it.AvgSale = R4(it.AvgSale);
                it.SellThrough = R2(it.SellThrough);
                it.Share = R2(it.Share);
                it.EstSales = R2(it.EstSales);
                it.EstProfit = R2(it.EstProfit);
            }

            // Purchase and sales invoices share one record type and are rounded together.
            foreach (var inv in res.PurInvoices.Concat(res.SaleInvoices))
            {
                inv.Qty = R4(inv.Qty);
                inv.Net = R2(inv.Net);
                inv.Exp = R2(inv.Exp);
                inv.Tax = R2(inv.Tax);
                inv.Total = R2(inv.Total);
                inv.Profit = R2(inv.Profit);
                inv.Margin = R2(inv.Margin);
            }

            foreach (var pi in res.PurPrices)
            {
                pi.BasePrice = R4(pi.BasePrice);
                pi.FirstPrice = R4(pi.FirstPrice);
                pi.LastPrice = R4(pi.LastPrice);
                pi.MinPrice = R4(pi.MinPrice);
                pi.MaxPrice = R4(pi.MaxPrice);
                pi.ChangePct = R2(pi.ChangePct);
                // Each price row is rounded in place, including the base row.
                foreach (var row in pi.Rows)
                {
                    row.Qty = R4(row.Qty);
                    row.Price = R4(row.Price);
                    row.Exp = R4(row.Exp);
                    row.Cost = R4(row.Cost);
                    row.Change = R4(row.Change);
                    row.ChangePct = R2(row.ChangePct);
                }
            }

            foreach (var si in res.SalePrices)
            {
                si.Qty = R4(si.Qty);
                si.Net = R2(si.Net);
                si.Profit = R2(si.Profit);
                si.Margin = R2(si.Margin);
                si.FirstPrice = R4(si.FirstPrice);
                si.LastPrice = R4(si.LastPrice);
                si.ChangePct = R2(si.ChangePct);
                foreach (var mo in si.Months)
                {
                    mo.Qty = R4(mo.Qty);
                    mo.Net = R2(mo.Net);
                    mo.Profit = R2(mo.Profit);
                    mo.AvgPrice = R4(mo.AvgPrice);
                    mo.MinPrice = R4(mo.MinPrice);
                    mo.MaxPrice = R4(mo.MaxPrice);
                    mo.AvgCost = R4(mo.AvgCost);
                    mo.UnitProfit = R4(mo.UnitProfit);
                    mo.Margin = R2(mo.Margin);
                    mo.PriceChange = R4(mo.PriceChange);
                    mo.PriceChangePct = R2(mo.PriceChangePct);
                    mo.MarginChange = R2(mo.MarginChange);
                }
            }
        }

        /// <summary>The lines of one invoice: a purchase (20/21/42) shows the
        /// supplier's lines on it, a sale (22/23/43) the lines of items bought
        /// from the supplier, each with the supplier's last price before the sale.</summary>
        public static async Task<SupMvLinesResult> LinesAsync(
            string connectionString, int aid, int iid, int itype, DateTime to,
            int branch, bool ar, bool showProfit)
        {
            // Lines starts as an empty list so a caller gets no null even when nothing matches.
            var res = new SupMvLinesResult { Ok = true, Lines = new List<SupMvLine>() };
            var c = new Ctx { Ar = ar };
            // Purchase types 20, 21 and 42 and sale types 22, 23 and 43 are accepted; any other
            // type fails before opening a connection.
            bool buy = itype == 20 || itype == 21 || itype == 42;
            bool sale = itype == 22 || itype == 23 || itype == 43;
            if (!buy && !sale)
            {
                res.Ok = false;
                res.Message = ar ? "نوع غير معروف." : "Unknown type.";
                return res;
            }

            // A separate connection with its own staging tables, since temp tables do not outlive
            // the connection GetAsync used; PrepAsync must run again so Card and NoteTbl match
            // this supplier.
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                await ColumnsAsync(conn, c).ConfigureAwait(false);
                await PrepAsync(conn, c, aid).ConfigureAwait(false);

                string sql;
                // A purchase shows only the supplier's lines on the invoice, with profit 0 and no
                // supplier price. A sale keeps only items the supplier delivered before @t1, and
                // OUTER APPLY adds the supplier's latest purchase price on or before the sale date
                // (NULL when there is none).
                if (buy)
                    sql = "SELECT ISNULL(m.MID,0), " + c.PQ + " AS Q, ISNULL(m.LPrice,0) AS LP, " + c.Disc + " AS DP, " +
                          c.M("Expense") + " * " + c.Rate + " AS EX, 0 AS P, ISNULL(t.MNo,'') AS MNo, ISNULL(t.ANa,'') AS ANa, " +
                          "ISNULL(t.ENa,'') AS ENa, ISNULL(u.ANa,'') AS UA, ISNULL(u.ENa,'') AS UE, NULL AS SP, NULL AS SD " +
                          "FROM tblMatMoves m JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType " +
                          "LEFT JOIN tblMats t ON t.MID = m.MID LEFT JOIN tblUnits u ON u.UID = t.UID " +
                          "WHERE m.IID = @iid AND m.IType = @tp AND " + c.BuyTypes("m") + " AND " + c.SupAny + " AND " +
                          c.BuyLine + c.BBranch + " ORDER BY m.VID";
                else
                    sql = "SELECT ISNULL(m.MID,0), ISNULL(m.Quant,0) AS Q, ISNULL(m.LPrice,0) AS LP, " + c.Disc + " AS DP, 0 AS EX, " +
                          c.Prof + " AS P, ISNULL(t.MNo,'') AS MNo, ISNULL(t.ANa,'') AS ANa, ISNULL(t.ENa,'') AS ENa, " +
                          "ISNULL(u.ANa,'') AS UA, ISNULL(u.ENa,'') AS UE, sp.SP, sp.SD " +
                          "FROM tblMatMoves m JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType " +
                          "LEFT JOIN tblMats t ON t.MID = m.MID LEFT JOIN tblUnits u ON u.UID = t.UID " +
                          "OUTER APPLY (SELECT TOP 1 ISNULL(pm.LPrice,0) * (1 - (" + c.MA("pm", "Dis") + " + " + c.MA("pm", "Dis2") +
                          ") / 100.0) AS SP, b.IDate AS SD FROM tblMatMoves pm JOIN tblBayInvoice b ON b.IID = pm.IID AND b.IType = pm.IType " +
                          "WHERE pm.MID = m.MID AND " + c.Buy20("pm") + " AND " + c.Sup20L("pm") + " AND " + c.LineOk("pm") +
                          " AND ISNULL(b.IsDelete,0) = 0 AND b.IDate <= s.IDate ORDER BY b.IDate DESC, pm.IID DESC, pm.VID DESC) sp " +
                          "WHERE m.IID = @iid AND m.IType = @tp AND " + c.SaleLine + c.SBranch +
                          " AND EXISTS (SELECT 1 FROM tblMatMoves pm JOIN tblBayInvoice b ON b.IID = pm.IID AND b.IType = pm.IType " +
                          "WHERE pm.MID = m.MID AND " + c.Buy20("pm") + " AND " + c.Sup20L("pm") + " AND " + c.LineOk("pm") +
                          " AND ISNULL(b.IsDelete,0) = 0 AND b.IDate < @t1) ORDER BY m.VID";

                // Neither query uses @f, so only the invoice, type, account, branch and the
                // exclusive upper bound are sent.
                using (var k = new SqlCommand(sql, conn) { CommandTimeout = 120 })
                {
                    k.Parameters.Add("@aid", SqlDbType.Int).Value = aid;
                    k.Parameters.Add("@iid", SqlDbType.Int).Value = iid;
                    k.Parameters.Add("@tp", SqlDbType.Int).Value = itype;
                    k.Parameters.Add("@b", SqlDbType.Int).Value = branch;
                    k.Parameters.Add("@t1", SqlDbType.DateTime).Value = to.Date.AddDays(1);
                    using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            // Same price derivation as the dossier: both discounts applied to
                            // LPrice, value is quantity times that price.
                            double q = D(r, 1), p = D(r, 2) * (1 - D(r, 3) / 100), v = q * p, e = D(r, 4);
                            // Profit is read only when it may be shown, so margin and implied cost
                            // below also stay 0.
                            double pr = showProfit ? D(r, 5) : 0;
                            var l = new SupMvLine
                            {
                                Mid = I(r, 0), No = S(r, 6), Name = c.Nm(S(r, 7), S(r, 8)), Unit = c.Nm(S(r, 9), S(r, 10)),
                                Qty = R4(q), Price = R4(p), Disc = R2(D(r, 3)), Net = R2(v),
                                Exp = R2(e), UnitExp = q != 0 ? R4(e / q) : 0,
                                Profit = R2(pr), Margin = showProfit && v > 0 ? R2(pr / v * 100) : 0
                            };
                            // A purchase line's cost is price plus per-unit expense; a sale line's
                            // is the unit cost implied by profit: value 100, profit 30 and 5 units
                            // give 14.
                            l.Cost = buy ? R4(p + (q != 0 ? e / q : 0)) : (showProfit && q != 0 ? R4((v - pr) / q) : 0);
                            // Column 11 is NULL for every purchase line and for a sale whose item
                            // has no earlier purchase from the supplier.
                            if (!r.IsDBNull(11)) { l.SupPrice = R4(D(r, 11)); l.SupDate = Iso(r, 12); }
                            res.Lines.Add(l);
                        }
                }
                // Drops the staging tables PrepAsync made so the pooled connection is returned
                // without them.
                await DropPrepAsync(conn).ConfigureAwait(false);
            }
            return res;
        }

        // ------------------------------------------------------------- helpers

        /// <summary>Which columns exist, so that an optional column missing on a
        /// site reads as 0 instead of failing the query.</summary>
        private static async Task ColumnsAsync(SqlConnection conn, Ctx c)
        {
            // Every column of the three main tables is read, but from tblMats only SupCode2, whose
            // mere presence sets CardCol.
            var sql = "SELECT OBJECT_NAME(object_id), name FROM sys.columns WHERE " +
                      "object_id IN (OBJECT_ID('tblMatMoves'), OBJECT_ID('tblBayInvoice'), " +
                      "OBJECT_ID('tblSaleInvoice')) OR (object_id = OBJECT_ID('tblMats') AND name = 'SupCode2')";
            using (var cmd = new SqlCommand(sql, conn))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    var tbl = S(r, 0); var col = S(r, 1);
                    // Table names are compared without regard to case; any row that is not from
                    // the first three tables lands in the sales-invoice set.
                    if (tbl.Equals("tblMatMoves", StringComparison.OrdinalIgnoreCase)) c.Mv.Add(col);
                    else if (tbl.Equals("tblBayInvoice", StringComparison.OrdinalIgnoreCase)) c.Bi.Add(col);
                    else if (tbl.Equals("tblMats", StringComparison.OrdinalIgnoreCase)) c.CardCol = true;
                    else c.Si.Add(col);
                }
        }

        /// <summary>Makes the staging tables the dossier needs:
        /// #sn - the receiving notes credited to the supplier;
        /// #ml - the items whose card names the supplier (tblMats.SupCode2);
        /// #cl - the purchase invoices and returns that name no supplier account
        ///       but carry such an item.</summary>
        private static async Task PrepAsync(SqlConnection conn, Ctx c, int aid)
        {
            // Rn and Dn are set first; Card and NoteTbl are reset here and set only from the
            // counts read at the end.
            await RecvNotesAsync(conn, c).ConfigureAwait(false);
            await DelivNotesAsync(conn, c).ConfigureAwait(false);
            c.Card = false; c.NoteTbl = false;

            // All three tables are created even when they stay empty, so DropPrepAsync can drop
            // them without checking.
            var sql = "IF OBJECT_ID('tempdb..#sn') IS NOT NULL DROP TABLE #sn; CREATE TABLE #sn (IID int NOT NULL PRIMARY KEY); " +
                      "IF OBJECT_ID('tempdb..#ml') IS NOT NULL DROP TABLE #ml; CREATE TABLE #ml (MID int NOT NULL PRIMARY KEY); " +
                      "IF OBJECT_ID('tempdb..#cl') IS NOT NULL DROP TABLE #cl; CREATE TABLE #cl (IID int NOT NULL, IType int NOT NULL, PRIMARY KEY (IType, IID));";
            using (var k = new SqlCommand(sql, conn)) { await k.ExecuteNonQueryAsync().ConfigureAwait(false); }
            var fill = "";
            // Only when a purchase invoice can point at a receiving note at all.
            if (c.Note) fill += "INSERT INTO #sn (IID) SELECT DISTINCT IID FROM tblBayInvoice WHERE IType = 42 AND (ISNULL(AIDcredit,0) = @aid" + (c.Cs ? " OR ISNULL(CSAid,0) = @aid" : "") + "); ";
            if (c.CardCol)
            {
                // #ml lists items whose card names the supplier. #cl takes purchase invoices and
                // returns of any date that carry such an item, are not of HowBill 2, 18 or 19, and
                // name no supplier account at all.
                fill += "INSERT INTO #ml (MID) SELECT DISTINCT MID FROM tblMats WHERE SupCode2 = @aid AND MID IS NOT NULL; " +
                        "IF EXISTS (SELECT 1 FROM #ml) INSERT INTO #cl (IID, IType) SELECT DISTINCT b.IID, b.IType FROM tblMatMoves m " +
                        "JOIN #ml k ON k.MID = m.MID JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType " +
                        "WHERE m.IType IN (20,21) AND " + c.BuyLine + " AND ((b.IType = 20 AND " + c.Unnamed(20) + ") OR (b.IType = 21 AND " + c.Unnamed(21) + ")); ";
            }
            // Filled and counted in the same round trip.
            sql = fill + "SELECT (SELECT COUNT(*) FROM #ml), (SELECT COUNT(*) FROM #sn)";
            // The INSERT statements return no result set, so the reader's first result is the
            // closing SELECT with both counts.
            using (var k = new SqlCommand(sql, conn) { CommandTimeout = 180 })
            {
                k.Parameters.Add("@aid", SqlDbType.Int).Value = aid;
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    if (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // A flag is true only when its table got rows, which keeps the fragments
                        // free of EXISTS tests on empty tables.
                        c.Card = I(r, 0) > 0; c.NoteTbl = I(r, 1) > 0;
                    }
            }
        }

        /// <summary>#rn: the posted receiving notes (IType 42) from which no
        /// purchase invoice has been raised yet. They count as purchases.</summary>
        private static async Task RecvNotesAsync(SqlConnection conn, Ctx c)
        {
            c.Rn = false;
            // Needs IsPost and a DRNoteID column on tblBayInvoice; otherwise Rn stays false and
            // notes are never counted as purchases.
            var has21 = c.Bi.Contains("IsPost") && c.Note;
            if (!has21) return;
            // #bn collects every note id that an undeleted invoice header, or an invoice line when
            // tblMatMoves has DRNoteID, points at; #rn keeps the posted undeleted notes missing
            // from it. #rn is created even when no posted note exists, and the final count decides
            // Rn.
            var sql = "IF OBJECT_ID('tempdb..#rn') IS NOT NULL DROP TABLE #rn; " +
                "CREATE TABLE #rn (IID int NOT NULL PRIMARY KEY); " +
                "IF EXISTS (SELECT 1 FROM tblBayInvoice WHERE IType = 42 AND ISNULL(IsPost,0) = 1 AND ISNULL(IsDelete,0) = 0) " +
                "BEGIN IF OBJECT_ID('tempdb..#bn') IS NOT NULL DROP TABLE #bn; CREATE TABLE #bn (IID int NOT NULL PRIMARY KEY); " +
                "INSERT INTO #bn (IID) SELECT DRNoteID FROM tblBayInvoice WHERE IType = 20 AND DRNoteID > 0 AND ISNULL(IsDelete,0) = 0" +
                (c.Mv.Contains("DRNoteID") ? " UNION SELECT DRNoteID FROM tblMatMoves WHERE IType = 20 AND DRNoteID > 0 AND " + c.MA("tblMatMoves","IsDelete") + " = 0" : "") +
                "; INSERT INTO #rn (IID) SELECT DISTINCT n.IID FROM tblBayInvoice n WHERE n.IType = 42 AND ISNULL(n.IsPost,0) = 1 AND ISNULL(n.IsDelete,0) = 0 " +
                "AND NOT EXISTS (SELECT 1 FROM #bn x WHERE x.IID = n.IID); DROP TABLE #bn; END SELECT COUNT(*) FROM #rn;";
            using (var k = new SqlCommand(sql, conn) { CommandTimeout = 180 })
                c.Rn = Convert.ToInt32(await k.ExecuteScalarAsync().ConfigureAwait(false), CultureInfo.InvariantCulture) > 0;
        }

        /// <summary>#dn: the posted delivery notes (IType 43) from which no sales
        /// invoice has been raised yet. They count as sales, the same way the
        /// receiving notes count as purchases.</summary>
        private static async Task DelivNotesAsync(SqlConnection conn, Ctx c)
        {
            c.Dn = false;
            // Requires IsPost, DRNoteID and IsDelete on tblSaleInvoice; otherwise no delivery note
            // ever counts as a sale.
            var has21 = c.Si.Contains("IsPost") && c.Si.Contains("DRNoteID") && c.Si.Contains("IsDelete");
            if (!has21) return;
            // Same pattern as the receiving notes, with sales invoices (22) as the documents
            // raised from a note.
            var sql = "IF OBJECT_ID('tempdb..#dn') IS NOT NULL DROP TABLE #dn; " +
                "CREATE TABLE #dn (IID int NOT NULL PRIMARY KEY); " +
                "IF EXISTS (SELECT 1 FROM tblSaleInvoice WHERE IType = 43 AND ISNULL(IsPost,0) = 1 AND ISNULL(IsDelete,0) = 0) " +
                "BEGIN IF OBJECT_ID('tempdb..#dbn') IS NOT NULL DROP TABLE #dbn; CREATE TABLE #dbn (IID int NOT NULL PRIMARY KEY); " +
                "INSERT INTO #dbn (IID) SELECT DRNoteID FROM tblSaleInvoice WHERE IType = 22 AND DRNoteID > 0 AND ISNULL(IsDelete,0) = 0" +
                (c.Mv.Contains("DRNoteID") ? " UNION SELECT DRNoteID FROM tblMatMoves WHERE IType = 22 AND DRNoteID > 0 AND " + c.MA("tblMatMoves","IsDelete") + " = 0" : "") +
                "; INSERT INTO #dn (IID) SELECT n.IID FROM tblSaleInvoice n WHERE n.IType = 43 AND ISNULL(n.IsPost,0) = 1 AND ISNULL(n.IsDelete,0) = 0 " +
                "AND NOT EXISTS (SELECT 1 FROM #dbn x WHERE x.IID = n.IID); DROP TABLE #dbn; END SELECT COUNT(*) FROM #dn;";
            using (var k = new SqlCommand(sql, conn) { CommandTimeout = 180 })
                c.Dn = Convert.ToInt32(await k.ExecuteScalarAsync().ConfigureAwait(false), CultureInfo.InvariantCulture) > 0;
        }

        private static async Task DropPrepAsync(SqlConnection conn)
        {
            // #sn, #ml and #cl are dropped unconditionally, so this may only follow PrepAsync; #rn
            // and #dn may not exist and are checked first.
            using (var k = new SqlCommand("DROP TABLE #sn; DROP TABLE #ml; DROP TABLE #cl; IF OBJECT_ID('tempdb..#rn') IS NOT NULL DROP TABLE #rn; IF OBJECT_ID('tempdb..#dn') IS NOT NULL DROP TABLE #dn;", conn))
                await k.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        private static async Task<bool> SupplierAsync(SqlConnection conn, Ctx c, SupMvResult res)
        {
            // Only checks that the account exists, and fills the dossier's number and name from
            // it.
            using (var k = new SqlCommand("SELECT ISNULL(ANo,''), ISNULL(ANa,''), ISNULL(ENa,'') FROM tblAccounts WHERE AID = @aid", conn))
            {
                k.Parameters.Add("@aid", SqlDbType.Int).Value = res.Aid;
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (!await r.ReadAsync().ConfigureAwait(false)) return false;
                    res.No = S(r, 0); res.Name = c.Nm(S(r, 1), S(r, 2));
                    return true;
                }
            }
        }

        private static async Task<Dictionary<int, string>> BranchesAsync(SqlConnection conn, Ctx c)
        {
            var d = new Dictionary<int, string>();
            // A missing branch table raises SqlException, which leaves the map empty so every
            // branch name reads as blank.
            try
            {
                using (var k = new SqlCommand("SELECT BID, ISNULL(ANa,''), ISNULL(ENa,'') FROM tblBranch", conn))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false)) d[I(r, 0)] = c.Nm(S(r, 1), S(r, 2));
            }
            catch (SqlException) { /* a build without the table: no branch names */ }
            return d;
        }

        /// <summary>Fills the code, name and unit labels of the items #sm lists.</summary>
        private static async Task ItemNamesAsync(SqlConnection conn, Ctx c, Dictionary<int, SupMvItem> items)
        {
            // With no items there is nothing to label.
            if (items.Count == 0) return;
            var sql = "SELECT t.MID, ISNULL(t.MNo,''), ISNULL(t.ANa,''), ISNULL(t.ENa,''), " +
                      "ISNULL(u.ANa,''), ISNULL(u.ENa,'') FROM tblMats t JOIN #sm k ON k.MID = t.MID " +
                      "LEFT JOIN tblUnits u ON u.UID = t.UID";
            using (var k = new SqlCommand(sql, conn) { CommandTimeout = 120 })
            using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    SupMvItem it;
                    if (!items.TryGetValue(I(r, 0), out it)) continue;
                    it.No = S(r, 1); it.Name = c.Nm(S(r, 2), S(r, 3)); it.Unit = c.Nm(S(r, 4), S(r, 5));
                }
        }

        private static SqlCommand Cmd(SqlConnection conn, string sql, int aid, DateTime from, DateTime to, int branch)
        {
            var k = new SqlCommand(sql, conn) { CommandTimeout = 180 };
            k.Parameters.Add("@aid", SqlDbType.Int).Value = aid;
            k.Parameters.Add("@f", SqlDbType.DateTime).Value = from;
            k.Parameters.Add("@t1", SqlDbType.DateTime).Value = to.AddDays(1);
            k.Parameters.Add("@b", SqlDbType.Int).Value = branch;
            return k;
        }

        /// <summary>The invoice's own reference number. It may be stored as a
        /// number: a value under 0.5 counts as empty, anything else is shown as a
        /// whole number.</summary>
        private static string RefText(IDataRecord r, int i)
        {
            // Examples: a stored 1234.0 gives 1234, 0.3 gives an empty reference, 12.6 gives 13;
            // Math.Round sends an exact half to the even number, so 12.5 gives 12.
            if (r.IsDBNull(i)) return "";
            var o = r.GetValue(i);
            var s = o as string;
            if (s != null) return s.Trim();
            double d;
            try { d = Convert.ToDouble(o, CultureInfo.InvariantCulture); }
            catch { return Convert.ToString(o, CultureInfo.InvariantCulture); }
            if (Math.Abs(d) < 0.5) return "";
            return Math.Round(d).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// I, D and S read NULL as 0, 0 and empty text, and S trims; every column read goes through
        /// these.
        /// </summary>
        private static int I(IDataRecord r, int i) { return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture); }
        private static double D(IDataRecord r, int i) { return r.IsDBNull(i) ? 0 : Convert.ToDouble(r.GetValue(i), CultureInfo.InvariantCulture); }
        private static string S(IDataRecord r, int i) { return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture).Trim(); }
        private static string Iso(IDataRecord r, int i) { return r.IsDBNull(i) ? "" : Convert.ToDateTime(r.GetValue(i), CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// R2 and R4 round halves away from zero rather than to the even number.
        /// </summary>
        private static double R2(double v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }
        private static double R4(double v) { return Math.Round(v, 4, MidpointRounding.AwayFromZero); }

        // ------------------------------------------------------------------ IV

        public static async Task<SupRateResult> RateAsync(
            SupMvRequest req, bool ar, bool showProfit, string connectionString)
        {
            // Same validation and defaults as the dossier request.
            if (req == null || req.Aid <= 0)
                return new SupRateResult { Ok = false, Message = ar ? "اختر مورداً." : "Pick a supplier." };
            DateTime from, to;
            try
            {
                if (!AiDate.ReqDate(req.To, ar, false, out to)) to = DateTime.Today;
                if (!AiDate.ReqDate(req.From, ar, true, out from)) from = new DateTime(to.Year, 1, 1);
                AiDate.CheckOrder(from, to, ar);
            }
            catch (AiDateException ex)
            {
                return new SupRateResult { Ok = false, Message = ex.Message };
            }
            return await RatingAsync(connectionString, req.Aid, from, to, req.Branch, ar, showProfit)
                .ConfigureAwait(false);
        }

        public static async Task<SupRateResult> RatingAsync(
            string connectionString, int aid, DateTime from, DateTime to,
            int branch, bool ar, bool showProfit)
        {
            // Same normalisation as GetAsync: whole days, swapped if reversed, end made exclusive
            // by Cmd.
            from = from.Date; to = to.Date;
            if (to < from) { var tmp = from; from = to; to = tmp; }

            var res = new SupRateResult
            {
                Ok = true, Aid = aid, Branch = branch, ShowProfit = showProfit,
                From = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                To = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
            var c = new Ctx { Ar = ar };

            // One aggregate per supplier id, created on demand by agg below.
            var sup = new Dictionary<int, RAgg>();
            Func<int, RAgg> agg = id =>
            {
                RAgg a; if (!sup.TryGetValue(id, out a)) { a = new RAgg { Aid = id }; sup[id] = a; } return a;
            };
            // The three purchase maps are cumulative up to the end of the range except perAll,
            // which covers only the range.
            var mine = new Dictionary<long, double>();   // (sid<<32|mid) -> the sid supplier's purchases of it, all time
            var cumAll = new Dictionary<int, double>();  // mid -> all suppliers' purchases of it, all time
            var perAll = new Dictionary<int, double>();  // mid -> all suppliers' purchases of it, in range
            // Each buy line is kept and tested only once every supplier's
            // purchases have been read.
            var buys = new List<Tuple<int, int, double, double>>();  // sid, mid, buyQty, buyValue
            // Pairs take part in the sales split even when nothing was bought in the period.
            var pairs = new List<Tuple<int, int>>();                 // sid, mid: every pair in #rm
            // mid -> sales qty / net / profit, then the same measures of the sales returns
            var sales = new Dictionary<int, double[]>();
            var names = new Dictionary<int, string[]>();

            // The supplier id fills the high 32 bits and the item id the low 32: supplier 3, item
            // 7 gives 3 times 2 to the 32 plus 7.
            Func<int, int, long> key = (s, m) => ((long)s << 32) | (uint)m;

            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                await ColumnsAsync(conn, c).ConfigureAwait(false);
                // PrepAsync is not run, so Card and NoteTbl stay false; attribution to suppliers
                // goes through #ri instead.
                await RecvNotesAsync(conn, c).ConfigureAwait(false);
                await DelivNotesAsync(conn, c).ConfigureAwait(false);
                Func<string, SqlCommand> cmd = sql => Cmd(conn, sql, aid, from, to, branch);

                // #ri has no key because one invoice can be listed under several suppliers, and
                // under one supplier once per carded item.
                using (var k = new SqlCommand(
                    "IF OBJECT_ID('tempdb..#rs') IS NOT NULL DROP TABLE #rs; CREATE TABLE #rs (AID int NOT NULL PRIMARY KEY); " +
                    "IF OBJECT_ID('tempdb..#ri') IS NOT NULL DROP TABLE #ri; CREATE TABLE #ri (IID int NOT NULL, IType int NOT NULL, SAID int NOT NULL, MID int NOT NULL DEFAULT 0); " +
                    "IF OBJECT_ID('tempdb..#rm') IS NOT NULL DROP TABLE #rm; CREATE TABLE #rm (SAID int NOT NULL, MID int NOT NULL, PRIMARY KEY (SAID, MID));",
                    conn))
                    await k.ExecuteNonQueryAsync().ConfigureAwait(false);

                // #rs: every supplier account, and the selected one.
                // #ri: each supplier's purchase invoices and returns - by the
                //      account the invoice credits (a return: debits), by its
                //      CSAid, or by the receiving note it was raised from; and,
                //      for an invoice naming no supplier, by the item cards of
                //      its lines (MID then limits it to those lines).
                // #rm: every (supplier, item) pair bought.
                var headSup = "CASE WHEN b.IType = 21 THEN ISNULL(b.AIDdebt,0) ELSE ISNULL(b.AIDcredit,0) END";
                var hasCs = c.Bi.Contains("CSAid");
                // An invoice raised from a receiving note is also credited to the note's supplier
                // account and, where the column exists, its CSAid.
                var noteSup = !c.Bi.Contains("DRNoteID") ? "" :
                    " UNION SELECT ISNULL(n.AIDcredit,0) FROM tblBayInvoice n WHERE b.IType = 20 AND n.IID = b.DRNoteID AND n.IType = 42" +
                    (hasCs ? " UNION SELECT ISNULL(n.CSAid,0) FROM tblBayInvoice n WHERE b.IType = 20 AND n.IID = b.DRNoteID AND n.IType = 42" : "");
                // Card attribution applies only to invoices no supplier has claimed by header,
                // CSAid or note, and it sets MID so that only lines of carded items count for that
                // supplier.
                var cardIns = !c.CardCol ? "" :
                    "INSERT INTO #ri (IID, IType, SAID, MID) SELECT DISTINCT b.IID, b.IType, t.SupCode2, m.MID FROM tblMatMoves m " +
                    "JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType JOIN tblMats t ON t.MID = m.MID JOIN #rs s ON s.AID = t.SupCode2 " +
                    "WHERE m.IType IN (20,21) AND " + c.BuyLine + " AND b.IDate < @t1 AND " + (c.Bi.Contains("HowBill") ? "ISNULL(b.HowBill,0)" : "0") + " NOT IN (2,18,19) " +
                    "AND NOT EXISTS (SELECT 1 FROM #ri h WHERE h.IID = b.IID AND h.IType = b.IType); ";
                // The selected account is added even when tblCustSupp does not list it as a
                // supplier. An invoice can be listed under several suppliers (header, CSAid and
                // note account), so its lines count for each. The index is built before the card
                // insert, whose NOT EXISTS probes #ri.
                using (var k = cmd(
                    "INSERT INTO #rs (AID) SELECT DISTINCT AID FROM tblCustSupp WHERE MType = 2 AND ISNULL(AID,0) > 0; " +
                    "IF NOT EXISTS (SELECT 1 FROM #rs WHERE AID = @aid) INSERT INTO #rs (AID) VALUES (@aid); " +
                    "INSERT INTO #ri (IID, IType, SAID) SELECT DISTINCT b.IID, b.IType, v.SAID FROM tblBayInvoice b " +
                    "CROSS APPLY (SELECT " + headSup + " AS SAID" + (hasCs ? " UNION SELECT ISNULL(b.CSAid,0)" : "") + noteSup + ") v " +
                    "JOIN #rs s ON s.AID = v.SAID WHERE " + c.BuyTypes("b") + " AND ISNULL(b.IsDelete,0) = 0 AND b.IDate < @t1; " +
                    "CREATE CLUSTERED INDEX IX_ri ON #ri (IType, IID); " + cardIns +
                    "INSERT INTO #rm (SAID, MID) SELECT DISTINCT r.SAID, m.MID FROM tblMatMoves m " +
                    "JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType JOIN #ri r ON r.IID = b.IID AND r.IType = b.IType AND (r.MID = 0 OR r.MID = m.MID) " +
                    "WHERE " + c.BuyTypes("m") + " AND ISNULL(m.MID,0) > 0 AND " + c.BuyLine + " AND b.IDate < @t1"))
                    await k.ExecuteNonQueryAsync().ConfigureAwait(false);

                // What each supplier has sold us of each item, up to the end of the range.
                using (var k = cmd(
                    "SELECT r.SAID, m.MID, SUM(" + c.PQ + ") FROM tblMatMoves m " +
                    "JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType JOIN #ri r ON r.IID = b.IID AND r.IType = b.IType AND (r.MID = 0 OR r.MID = m.MID) " +
                    "WHERE " + c.Buy20("m") + " AND ISNULL(m.MID,0) > 0 AND " + c.BuyLine +
                    " AND b.IDate < @t1" + c.BBranch + " GROUP BY r.SAID, m.MID"))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        mine[key(I(r, 0), I(r, 1))] = D(r, 2);

                // All purchases of those items, from anyone: all time and in the range.
                using (var k = cmd(
                    "SELECT m.MID, SUM(" + c.PQ + "), SUM(CASE WHEN b.IDate >= @f THEN " + c.PQ + " ELSE 0 END) " +
                    "FROM tblMatMoves m JOIN (SELECT DISTINCT MID FROM #rm) k ON k.MID = m.MID " +
                    "JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType WHERE " + c.Buy20("m") + " AND " + c.BuyLine +
                    " AND b.IDate < @t1" + c.BBranch + " GROUP BY m.MID"))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // cumAll is every purchase of the item up to the end of the range, perAll
                        // only those on or after @f.
                        cumAll[I(r, 0)] = D(r, 1); perAll[I(r, 0)] = D(r, 2);
                    }

                // Each supplier's purchases and purchase returns IN THE PERIOD.
                // A receiving note counts as a purchase.
                var buyT = c.Rn ? "CASE WHEN m.IType = 21 THEN 21 ELSE 20 END" : "m.IType";
                // With unbilled notes present, type 42 folds into 20, so a note counts as a
                // purchase in the grouping.
                using (var k = cmd(
                    "SELECT r.SAID, " + buyT + ", ISNULL(m.MID,0), SUM(" + c.PQ + "), " +
                    "SUM(" + c.PQ + " * ISNULL(m.LPrice,0) * (1 - " + c.Disc + " / 100.0)) " +
                    "FROM tblMatMoves m JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType " +
                    "JOIN #ri r ON r.IID = b.IID AND r.IType = b.IType AND (r.MID = 0 OR r.MID = m.MID) " +
                    "WHERE " + c.BuyTypes("m") + " AND " + c.BuyLine + " AND b.IDate >= @f AND b.IDate < @t1" + c.BBranch +
                    " GROUP BY r.SAID, " + buyT + ", ISNULL(m.MID,0)"))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // Each row is one supplier, type and item for the period.
                        var sid = I(r, 0); int mt = I(r, 1), bm = I(r, 2); double bq = D(r, 3), bv = D(r, 4);
                        var a = agg(sid);
                        // PurNet includes free-text lines; only item lines with positive quantity
                        // become buy lines and add to Items, which counts distinct items bought.
                        if (mt == 20) { a.PurNet += bv; if (bm > 0 && bq > 0) { a.Items++; buys.Add(Tuple.Create(sid, bm, bq, bv)); } }
                        else a.PurRet += bv;
                    }

                // The pairs that receive a slice of an item's sales.
                using (var k = new SqlCommand("SELECT SAID, MID FROM #rm", conn) { CommandTimeout = 180 })
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        pairs.Add(Tuple.Create(I(r, 0), I(r, 1)));

                // The sales split covers every item any supplier was paired with, independent of
                // the dossier's #sm.
                using (var k = cmd(
                    "SELECT m.MID, SUM(CASE WHEN " + c.Sale22("m") + " THEN ISNULL(m.Quant,0) ELSE 0 END), SUM(CASE WHEN " + c.Sale22("m") + " THEN " + c.SaleNet + " ELSE 0 END), SUM(CASE WHEN " + c.Sale22("m") + " THEN " + c.Prof + " ELSE 0 END), SUM(CASE WHEN m.IType = 23 THEN ISNULL(m.Quant,0) ELSE 0 END), SUM(CASE WHEN m.IType = 23 THEN " + c.SaleNet + " ELSE 0 END), SUM(CASE WHEN m.IType = 23 THEN " + c.Prof + " ELSE 0 END) FROM tblMatMoves m " +
                    "JOIN (SELECT DISTINCT MID FROM #rm) k ON k.MID = m.MID JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType " +
                    "WHERE " + c.SaleLine + " AND m.VDate >= @f AND m.VDate < @t1" + c.SBranch + " GROUP BY m.MID"))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        sales[I(r, 0)] = new[] { D(r, 1), D(r, 2), D(r, 3), D(r, 4), D(r, 5), D(r, 6) };

                using (var k = new SqlCommand("SELECT a.AID, ISNULL(a.ANo,''), ISNULL(a.ANa,''), ISNULL(a.ENa,'') FROM tblAccounts a JOIN #rs s ON s.AID = a.AID", conn))
                using (var r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        names[I(r, 0)] = new[] { S(r, 1), S(r, 2), S(r, 3) };

                // All rating staging tables go in one batch before the in-memory scoring.
                using (var k = new SqlCommand("DROP TABLE #rm; DROP TABLE #ri; DROP TABLE #rs; IF OBJECT_ID('tempdb..#rn') IS NOT NULL DROP TABLE #rn; IF OBJECT_ID('tempdb..#dn') IS NOT NULL DROP TABLE #dn;", conn))
                    await k.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // Sell-through of each buy line: the item's net sold quantity over
            // what was bought of it in the range (never less than this line),
            // capped at 100%, weighted by the line's value.
            foreach (var bl in buys)
            {
                // Lines of zero or negative value carry no weight and are skipped.
                if (bl.Item4 <= 0) continue;
                double cum;
                // The base is everything bought of the item in the range by anyone, never less
                // than this line. A line of 40 units worth 400 against 100 bought and 60 sold net
                // gives 0.6, adding 240 to the numerator and 400 to the denominator.
                if (!perAll.TryGetValue(bl.Item2, out cum) || cum < bl.Item3) cum = bl.Item3;
                double rest = 0;
                double[] sm;
                if (sales.TryGetValue(bl.Item2, out sm)) rest = sm[0] - sm[3];   // sold less returned
                // The share is clamped to 0..1; a zero base gives 0.
                var shr = cum > 0 ? Math.Max(0, Math.Min(1, rest / cum)) : 0;
                var a = sup[bl.Item1]; a.StNum += bl.Item4 * shr; a.StDen += bl.Item4;
            }

            // Estimated sales: each supplier takes its share of all purchases
            // of the item.
            foreach (var pr in pairs)
            {
                // An item with no sales or returns in the period gives nothing to split.
                double[] s;
                if (!sales.TryGetValue(pr.Item2, out s)) continue;
                double tcum, mineQty;
                // The share defaults to 1 when all-time purchases are missing or not positive; a
                // pair with no purchase row of its own gets 0 and is skipped.
                double fshr = 1;
                if (cumAll.TryGetValue(pr.Item2, out tcum) && tcum > 0)
                    fshr = Math.Max(0, Math.Min(1, (mine.TryGetValue(key(pr.Item1, pr.Item2), out mineQty) ? mineQty : 0) / tcum));
                if (fshr <= 0) continue;
                var a = agg(pr.Item1);
                // With a 0.25 share, net sales of 1000 and returns of 80 add 230 to estimated
                // sales, 250 to gross and 20 to returns.
                a.EstSales += fshr * (s[1] - s[4]);
                a.EstGross += fshr * s[1];
                a.EstRet += fshr * s[4];
                a.EstProfit += fshr * (s[2] - s[5]);
            }

            // Aggregates created only through the sales split, or holding only returns, fall out
            // here.
            var list = sup.Values.Where(a => a.PurNet > 0.005).ToList();
            foreach (var a in list)
            {
                // A supplier with no positive buy line has no sell-through, and its metric later
                // drops out of the score.
                a.Sell = a.StDen > 0 ? a.StNum / a.StDen * 100 : (double?)null;
                a.Sales = a.EstSales;
                a.Margin = a.EstSales > 0.005 ? a.EstProfit / a.EstSales * 100 : (double?)null;
                a.SaleRet = a.EstGross > 0.005 ? a.EstRet / a.EstGross * 100 : (double?)null;
                a.PurRetPct = a.PurNet > 0 ? a.PurRet / a.PurNet * 100 : (double?)null;
            }

            // The cohort figures are pooled ratios over the listed suppliers, not averages of each
            // one's ratio.
            double mStn = list.Sum(a => a.StNum), mStd = list.Sum(a => a.StDen);
            double mES = list.Sum(a => a.EstSales), mEG = list.Sum(a => a.EstGross), mER = list.Sum(a => a.EstRet), mEP = list.Sum(a => a.EstProfit), mPN = list.Sum(a => a.PurNet), mPR = list.Sum(a => a.PurRet);
            double mSell = mStd > 0 ? mStn / mStd * 100 : 0;
            double mMargin = mES > 0 ? mEP / mES * 100 : 0;
            double mSaleRet = mEG > 0 ? mER / mEG * 100 : 0;
            double mPurRet = mPN > 0 ? mPR / mPN * 100 : 0;
            // Each ratio is shrunk with its own base as weight; estimated sales go into the
            // percentile unshrunk.
            Shrink(list, a => a.Sell, a => a.StDen, (a, v) => a.ASell = v, mSell);
            Shrink(list, a => a.Margin, a => a.EstSales, (a, v) => a.AMargin = v, mMargin);
            Shrink(list, a => a.SaleRet, a => a.EstGross, (a, v) => a.ASaleRet = v, mSaleRet);
            Shrink(list, a => a.PurRetPct, a => a.PurNet, (a, v) => a.APurRet = v, mPurRet);

            // Percentiles are taken over the shrunk values. A metric that could
            // not be computed gets no rank and drops out of the score.
            Pctl(list, a => a.ASell, (a, v) => a.PSell = v, false);
            Pctl(list, a => a.Sales, (a, v) => a.PSales = v, false);
            Pctl(list, a => a.AMargin, (a, v) => a.PMargin = v, false);
            Pctl(list, a => a.ASaleRet, (a, v) => a.PSaleRet = v, true);
            Pctl(list, a => a.APurRet, (a, v) => a.PPurRet = v, true);

            foreach (var a in list)
            {
                // A weighted mean of the available percentiles. Sell 80, sales 60, margin missing,
                // sales returns 50 and purchase returns 100 give 5400 over 75, a score of 72.
                // Margin counts whether or not profit is shown.
                double w = 0, num = 0;
                Action<double, double> add = (p, wt) => { if (p >= 0) { num += p * wt; w += wt; } };
                add(a.PSell, WSell); add(a.PSales, WSales); add(a.PMargin, WMargin);
                add(a.PSaleRet, WSaleRet); add(a.PPurRet, WPurRet);
                a.Score = w > 0 ? num / w : 0;
            }

            // Among equal scores, who supplied more business ranks higher, then
            // who was bought from more.
            var ranked = list.OrderByDescending(a => Math.Round(a.Score, 4))
                             .ThenByDescending(a => a.EstSales).ThenByDescending(a => a.PurNet)
                             .ThenBy(a => a.Aid).ToList();

            res.Count = ranked.Count;
            for (int i = 0; i < ranked.Count; i++)
            {
                var a = ranked[i];
                string[] nm;
                names.TryGetValue(a.Aid, out nm);
                // Ratio columns with no value show as 0; margin is 0 unless profit is shown.
                res.Suppliers.Add(new SupRateRow
                {
                    Rank = i + 1, Aid = a.Aid, No = nm != null ? nm[0] : "",
                    Name = nm != null ? c.Nm(nm[1], nm[2]) : ("#" + a.Aid.ToString(CultureInfo.InvariantCulture)),
                    Score = R2(a.Score), Grade = GradeOf(a.Score), GradeText = GradeText(a.Score, ar), Me = a.Aid == aid,
                    PurNet = R2(a.PurNet), PurRet = R2(a.PurRet), PurRetPct = R2(a.PurRetPct ?? 0),
                    Items = a.Items, SellThrough = R2(a.Sell ?? 0), EstSales = R2(a.EstSales),
                    Margin = showProfit ? R2(a.Margin ?? 0) : 0,
                    SaleRetPct = R2(a.SaleRet ?? 0),
                    HasSales = a.EstGross > 0.005
                });
            }

            // The selected supplier is missing only when it had no purchases in the period, since
            // it is always in #rs.
            var me = ranked.FirstOrDefault(a => a.Aid == aid);
            if (me == null)
            {
                res.Rated = false;
                res.Message = ar ? "لم يُشترَ من المورد في الفترة، فلا تقييم له فيها."
                                 : "Nothing was bought from the supplier in the period, so it has no rating for it.";
                return res;
            }
            res.Rated = true;
            res.Rank = ranked.IndexOf(me) + 1;
            res.Score = R2(me.Score);
            res.Grade = GradeOf(me.Score); res.GradeText = GradeText(me.Score, ar);
            // The share of the other suppliers ranked below: rank 2 of 5 gives 3 over 4, 75%; a
            // lone supplier gets 100.
            res.Better = R2(res.Count > 1
                ? (double)(res.Count - res.Rank) / (res.Count - 1) * 100 : 100);

            // The weight shown is the one that was actually used: a metric whose
            // value could not be computed drops out, and the rest are rescaled.
            double wSum = (me.PSell >= 0 ? WSell : 0) + (me.PSales >= 0 ? WSales : 0) + (me.PMargin >= 0 ? WMargin : 0) +
                          (me.PSaleRet >= 0 ? WSaleRet : 0) + (me.PPurRet >= 0 ? WPurRet : 0);
            // Points are the percentile times the rescaled weight, so the points of all counted
            // metrics add up to the score before rounding. A metric is N/A when its value or
            // percentile is missing.
            Action<string, string, string, string, string, double, double?, double, double, bool, bool> metric = (k, nEN, nAR, hEN, hAR, wt, val, all, pct, lower, money) =>
            {
                var mt = new SupRateMetric
                {
                    Key = k, Name = ar ? nAR : nEN, Hint = ar ? hAR : hEN, LowerBetter = lower, Money = money,
                    Na = !val.HasValue || pct < 0,
                    Value = R2(val ?? 0), All = R2(all)
                };
                if (!mt.Na)
                {
                    mt.Pct = R2(pct);
                    mt.Weight = wSum > 0 ? R2(wt / wSum * 100) : 0;
                    mt.Points = wSum > 0 ? R2(pct * wt / wSum) : 0;
                    mt.Level = pct >= 75 ? "hi" : pct >= 40 ? "mid" : "lo";
                    mt.LevelText = pct >= 75 ? (ar ? "قوي" : "Strong") : pct >= 40 ? (ar ? "متوسط" : "Average") : (ar ? "ضعيف" : "Weak");
                }
                else mt.LevelText = ar ? "لا ينطبق" : "N/A";
                // The margin row keeps its place but loses every figure when profit is withheld.
                if (k == "margin" && !showProfit) { mt.Hidden = true; mt.Value = mt.All = mt.Pct = mt.Points = 0; mt.Level = null; mt.LevelText = ar ? "مخفي" : "Hidden"; }
                res.Metrics.Add(mt);
            };
            metric("sell", "Sell-through", "التصريف", "Sold ÷ bought of its items in the period (up to 100%), weighted by the purchase value from it",
              "ما بيع من مواده ÷ ما اشتُري منها في الفترة (حتى 100%)، بوزن قيمة الشراء منه", WSell, me.Sell, mSell, me.PSell, false, false);
            // The sales comparison is the mean estimated sales per listed supplier, not a ratio.
            metric("sales", "Sales volume", "حجم المبيعات", "Supplier estimated share of its items net sales; compared with the average supplier",
              "حصة المورد التقديرية من صافي مبيعات مواده؛ المقارنة بمتوسط المورد", WSales, me.Sales, list.Count > 0 ? mES / list.Count : 0, me.PSales, false, true);
            metric("margin", "Profit margin", "هامش الربح", "Profit of the estimated share ÷ its sales", "ربح الحصة التقديرية ÷ مبيعاتها",
              WMargin, me.Margin, mMargin, me.PMargin, false, false);
            metric("saleRet", "Sales returns", "مرتجع المبيعات", "Returns of the estimated share ÷ its sales before returns; lower is better",
              "مرتجع الحصة التقديرية ÷ مبيعاتها قبل المرتجع؛ الأقل أفضل", WSaleRet, me.SaleRet, mSaleRet, me.PSaleRet, true, false);
            metric("purRet", "Purchase returns", "مرتجع المشتريات", "Returned to the supplier ÷ bought from it in the period; lower is better",
              "ما أُرجع إلى المورد ÷ ما اشتُري منه في الفترة؛ الأقل أفضل", WPurRet, me.PurRetPct, mPurRet, me.PPurRet, true, false);
            return res;
        }

        /// <summary>Pulls each value toward the cohort figure, with the median
        /// base of the cohort as the cohort's weight, so a small base moves little.</summary>
        private static void Shrink(List<RAgg> set, Func<RAgg, double?> get, Func<RAgg, double> bas, Action<RAgg, double?> put, double all)
        {
            // The strength is the median base among suppliers that have a value and a positive
            // base. With bases 100, 400 and 1000 it is 400, so a raw 90 on a base of 100 against a
            // cohort 50 becomes (9000 + 20000) / 500 = 58.
            var vals = set.Where(a => get(a).HasValue && bas(a) > 0).Select(bas).OrderBy(x => x).ToList();
            double strength = vals.Count == 0 ? 0 : (vals.Count % 2 == 1 ? vals[vals.Count / 2]
                              : (vals[vals.Count / 2 - 1] + vals[vals.Count / 2]) / 2);
            foreach (var a in set)
            {
                double? raw = get(a);
                if (!raw.HasValue) { put(a, null); continue; }
                // A negative base counts as 0, which moves the value fully to the cohort figure
                // when the strength is positive.
                double lp = Math.Max(0, bas(a));
                put(a, (lp + strength > 0) ? (raw.Value * lp + all * strength) / (lp + strength) : raw.Value);
            }
        }

        /// <summary>The percentile of each value among the suppliers that have one:
        /// the share of the others it beats, a tie counting half; 50 when it is
        /// alone. A supplier without a value keeps -1 and is not ranked.</summary>
        private static void Pctl(List<RAgg> set, Func<RAgg, double?> get, Action<RAgg, double> put, bool lowerBetter)
        {
            // Values are rounded to four places so near-equal figures count as ties. Among 10, 20,
            // 20 and 30 with higher better, each 20 beats one and ties one: 1.5 of 3, so 50.
            var rows = set.Where(a => get(a).HasValue).Select(a => new { a, v = Math.Round(get(a).Value, 4) }).ToList();
            int n = rows.Count;
            foreach (var r in rows)
            {
                int better = 0, ties = 0;
                foreach (var o in rows)
                {
                    if (ReferenceEquals(o, r)) continue;
                    if (o.v == r.v) ties++;
                    else if (lowerBetter ? o.v > r.v : o.v < r.v) better++;
                }
                // Percentiles run from 0 to 100 among suppliers with a value; a lone value gets
                // 50.
                put(r.a, n <= 1 ? 50 : (better + 0.5 * ties) / (n - 1) * 100);
            }
        }

        /// <summary>
        /// Score bands at 80, 65, 50 and 35; GradeText uses the same bands and both must change
        /// together.
        /// </summary>
        private static string GradeOf(double s)
        {
            if (s >= 80) return "ex";
            if (s >= 65) return "vg";
            if (s >= 50) return "gd";
            if (s >= 35) return "ok";
            return "wk";
        }

        private static string GradeText(double s, bool ar)
        {
            if (s >= 80) return ar ? "ممتاز" : "Excellent";
            if (s >= 65) return ar ? "جيد جداً" : "Very good";
            if (s >= 50) return ar ? "جيد" : "Good";
            if (s >= 35) return ar ? "مقبول" : "Fair";
            return ar ? "ضعيف" : "Weak";
        }

        /// <summary>The request's language, the columns present on the site, and
        /// the SQL fragments built from them.</summary>
        private sealed class Ctx
        {
            public bool Ar;
            public bool CardCol;   // tblMats has SupCode2
            public bool NoteTbl;   // #sn holds receiving notes of the supplier
            public bool Card;      // #ml holds items carded to the supplier
            public bool Rn;        // #rn holds receiving notes counted as purchases
            public bool Dn;        // #dn holds delivery notes counted as sales

            /// <summary>
            /// Column names are matched without regard to case, whatever the catalogue returns.
            /// </summary>
            public HashSet<string> Mv = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Bi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Si = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public string M(string col) { return MA("m", col); }

            /// <summary>
            /// An absent column becomes the literal 0, so a test such as IsDelete = 0 still passes
            /// on a site without it.
            /// </summary>
            public string MA(string alias, string col)
            {
                return Mv.Contains(col) ? "ISNULL(" + alias + "." + col + ",0)" : "0";
            }

            /// <summary>
            /// Bound to the b and s aliases that the invoice-header joins use.
            /// </summary>
            public string BI(string col) { return Bi.Contains(col) ? "ISNULL(b." + col + ",0)" : "0"; }

            public string SI(string col) { return Si.Contains(col) ? "ISNULL(s." + col + ",0)" : "0"; }

            /// <summary>The name in the user's language, or the other one when it is empty.</summary>
            public string Nm(string arName, string enName)
            {
                // Nulls and whitespace read as empty, so a blank name in the chosen language falls
                // back to the other.
                arName = (arName ?? "").Trim();
                enName = (enName ?? "").Trim();
                if (Ar) return arName.Length > 0 ? arName : enName;
                return enName.Length > 0 ? enName : arName;
            }

            /// <summary>
            /// Only meaningful while #rn exists; the callers check Rn first.
            /// </summary>
            private static string InRn(string alias)
            {
                return "EXISTS (SELECT 1 FROM #rn rn WHERE rn.IID = " + alias + ".IID)";
            }

            /// <summary>
            /// Purchases and returns, plus unbilled receiving notes when Rn is set.
            /// </summary>
            public string BuyTypes(string alias)
            {
                if (!Rn) return alias + ".IType IN (20,21)";
                return "(" + alias + ".IType IN (20,21) OR (" + alias + ".IType = 42 AND " + InRn(alias) + "))";
            }

            public string Buy20(string alias)
            {
                if (!Rn) return alias + ".IType = 20";
                return "(" + alias + ".IType = 20 OR (" + alias + ".IType = 42 AND " + InRn(alias) + "))";
            }

            /// <summary>
            /// Bound to alias b; used for header tests of purchases.
            /// </summary>
            private string B20 { get { return Rn ? "b.IType IN (20,42)" : "b.IType = 20"; } }

            public string Sale22(string alias)
            {
                // Admits every 43 row; the queries that use it also carry SaleLine, whose
                // SaleTypes limits type 43 to notes in #dn.
                return Dn ? alias + ".IType IN (22,43)" : alias + ".IType = 22";
            }

            private string SaleTypes
            {
                get
                {
                    if (!Dn) return "m.IType IN (22,23)";
                    return "(m.IType IN (22,23) OR (m.IType = 43 AND EXISTS (SELECT 1 FROM #dn dn WHERE dn.IID = m.IID)))";
                }
            }

            /// <summary>
            /// A missing or zero rate counts as 1, so a local-currency invoice is left as it is.
            /// </summary>
            public string Rate { get { return "CASE WHEN ISNULL(b.Rate,0) = 0 THEN 1 ELSE b.Rate END"; } }

            public bool Cs { get { return Bi.Contains("CSAid"); } }

            public bool Note { get { return Bi.Contains("DRNoteID"); } }

            private string HowBill { get { return Bi.Contains("HowBill") ? "ISNULL(b.HowBill,0)" : "0"; } }

            /// <summary>A purchase header of the supplier.</summary>
            public string H20
            {
                get
                {
                    // The supplier is the credited account, the CSAid, or the supplier of a
                    // receiving note in #sn that the invoice was raised from.
                    return "(ISNULL(b.AIDcredit,0) = @aid" + (Cs ? " OR ISNULL(b.CSAid,0) = @aid" : "") +
                           (NoteTbl ? " OR EXISTS (SELECT 1 FROM #sn sn WHERE sn.IID = b.DRNoteID)" : "") + ")";
                }
            }

            /// <summary>A purchase-return header of the supplier.</summary>
            public string H21
            {
                // Returns name the supplier on the debit side or through CSAid; a note link is not
                // considered.
                get { return "(ISNULL(b.AIDdebt,0) = @aid" + (Cs ? " OR ISNULL(b.CSAid,0) = @aid" : "") + ")"; }
            }

            public string HAny
            {
                // Tests only the header, with no look at the lines.
                get { return "((" + B20 + " AND " + H20 + ") OR (b.IType = 21 AND " + H21 + "))"; }
            }

            /// <summary>An invoice of the given type that names no supplier account.</summary>
            public string Unnamed(int tp)
            {
                // True for invoices outside HowBill 2, 18 and 19 where no account on the header,
                // its CSAid or, for a purchase, its receiving note belongs to any supplier in
                // tblCustSupp.
                var acc = tp == 20 ? "b.AIDcredit" : "b.AIDdebt";
                var cond = "x.AID = ISNULL(" + acc + ",0)" + (Cs ? " OR x.AID = ISNULL(b.CSAid,0)" : "");
                if (tp == 20 && Note)
                    cond += " OR x.AID IN (SELECT ISNULL(n.AIDcredit,0) FROM tblBayInvoice n WHERE n.IID = b.DRNoteID AND n.IType = 42" +
                            (Cs ? " UNION ALL SELECT ISNULL(n.CSAid,0) FROM tblBayInvoice n WHERE n.IID = b.DRNoteID AND n.IType = 42" : "") + ")";
                return "(" + HowBill + " NOT IN (2,18,19) AND NOT EXISTS (SELECT 1 FROM tblCustSupp x WHERE x.MType = 2 AND x.AID > 0 AND (" + cond + ")))";
            }

            private static string CardLine(string alias)
            {
                // A line is carded when its invoice is in #cl and its item in #ml; requires both
                // tables, so only with Card set.
                return "(EXISTS (SELECT 1 FROM #cl cl WHERE cl.IID = b.IID AND cl.IType = b.IType) AND EXISTS (SELECT 1 FROM #ml ml WHERE ml.MID = " + alias + ".MID))";
            }

            public string Sup20L(string alias)
            {
                // With carded items a line counts for the supplier by header or by card; otherwise
                // by header alone.
                return Card ? "(" + H20 + " OR " + CardLine(alias) + ")" : H20;
            }

            public string Sup21L(string alias)
            {
                return Card ? "(" + H21 + " OR " + CardLine(alias) + ")" : H21;
            }

            public string Sup20 { get { return Sup20L("m"); } }

            public string SupAny
            {
                // A line belongs to the supplier as a purchase or note line, or as a return line.
                get { return "((" + B20 + " AND " + Sup20 + ") OR (b.IType = 21 AND " + Sup21L("m") + "))"; }
            }

            public string SupInv
            {
                get
                {
                    // A header-level filter that takes card invoices whole; the line query then
                    // narrows them with its Mine column.
                    if (!Card) return HAny;
                    return "(" + HAny + " OR EXISTS (SELECT 1 FROM #cl cl WHERE cl.IID = b.IID AND cl.IType = b.IType))";
                }
            }

            /// <summary>
            /// Purchase quantity includes Ch; sales quantities use Quant only.
            /// </summary>
            public string PQ { get { return "(ISNULL(m.Quant,0) + " + M("Ch") + ")"; } }

            public string Disc { get { return "(" + M("Dis") + " + " + M("Dis2") + ")"; } }

            public string LineOk(string alias)
            {
                // A line marked to ignore still counts when it carries a DRNoteID.
                return MA(alias, "IsDelete") + " = 0 AND (" + MA(alias, "IIgnore") + " = 0 OR " + MA(alias, "DRNoteID") + " <> 0)";
            }

            public string BuyLine { get { return LineOk("m") + " AND ISNULL(b.IsDelete,0) = 0"; } }

            public string SaleLine
            {
                get
                {
                    // Deleted and ignored lines, lines of MKind 11, and deleted invoices are left
                    // out of sales.
                    return SaleTypes + " AND " + M("IsDelete") + " = 0 AND " + M("IIgnore") + " = 0 AND " +
                           M("MKind") + " <> 11 AND ISNULL(s.IsDelete,0) = 0";
                }
            }

            public string SaleNet
            {
                get { return "(ISNULL(m.Quant,0) * ISNULL(m.LPrice,0) * (1 - " + Disc + " / 100.0))"; }
            }

            public string Prof { get { return M("RowProfit"); } }

            /// <summary>
            /// A branch of 0 means all branches; otherwise the header's branch must match, with a
            /// missing branch read as 0.
            /// </summary>
            public string BBranch { get { return " AND (@b = 0 OR ISNULL(b.BranchID,0) = @b)"; } }

            public string SBranch { get { return " AND (@b = 0 OR ISNULL(s.BranchID,0) = @b)"; } }

            /// <summary>
            /// Needs #sm, which only GetAsync creates.
            /// </summary>
            public string SupItemsJoin { get { return " JOIN #sm k ON k.MID = m.MID"; } }
        }

        /// <summary>One supplier's totals and scores for tab IV.</summary>
        private sealed class RAgg
        {
            public int Aid;
            public double PurNet, PurRet;
            /// <summary>
            /// Value-weighted sell-through numerator and denominator, summed over the supplier's
            /// buy lines.
            /// </summary>
            public double StNum, StDen;
            public double EstSales, EstGross, EstRet, EstProfit;
            public int Items;
            /// <summary>
            /// Raw ratios, null when their base is zero.
            /// </summary>
            public double? Sell, Sales, Margin, SaleRet, PurRetPct;
            /// <summary>
            /// The same ratios after shrinking toward the cohort; these feed the percentiles.
            /// </summary>
            public double? ASell, AMargin, ASaleRet, APurRet;
            public double Score;
            /// <summary>
            /// -1 marks a metric with no percentile; the score and the weights shown skip it.
            /// </summary>
            public double PSell = -1, PSales = -1, PMargin = -1, PSaleRet = -1, PPurRet = -1;
        }
    }
}
