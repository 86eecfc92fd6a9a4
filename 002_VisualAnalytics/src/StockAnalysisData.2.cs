/*
 * Builds the stock analysis model for one context on a single open connection. It first records
 * which columns exist on several tables into the context's column sets. It then loads warehouse
 * names, the category tree, and the items inside the chosen category. Movements are aggregated in
 * SQL per item and warehouse, along with sale days, card prices and monthly quantities, and the
 * awaited helpers fill the rest of the model in between. Each cell list is then folded into one
 * StkAnaRow carrying cost, turnover, ageing, XYZ, expiry and supplier figures. A final pass adds
 * next expiries, lot details and ABC classes, and Plan runs on every finished row.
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
    public static partial class StockAnalysisData
    {
        /// <summary>
        /// Every query runs in sequence, and each reader is disposed before the next command
        /// starts, because a SqlConnection without MARS allows only one open reader at a time.
        /// </summary>
        private static async Task<Model> BuildAsync(SqlConnection conn, Ctx c)
        {
            // The model keeps the context, so helpers that take only the model can still reach it.
            var m = new Model { C = c };
            /* ---------- capabilities ---------- */
            using (var cmd = new SqlCommand(
                "SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS " +
                "WHERE TABLE_NAME IN ('tblMatMoves','tblMatPrices','tblSaleInvoice'," +
                "'tblBayInvoice','tblOrders','tblOrderTaf','tblMatSerial')", conn))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    string tbl = S(r, "TABLE_NAME"), col = S(r, "COLUMN_NAME");
                    // Table names are matched case-insensitively. The final else collects the only
                    // name left in the IN list, tblBayInvoice.
                    if (tbl.Equals("tblMatMoves", StringComparison.OrdinalIgnoreCase)) c.Mv.Add(col);
                    else if (tbl.Equals("tblMatPrices", StringComparison.OrdinalIgnoreCase)) c.Pr.Add(col);
                    else if (tbl.Equals("tblSaleInvoice", StringComparison.OrdinalIgnoreCase)) c.Si.Add(col);
                    else if (tbl.Equals("tblOrders", StringComparison.OrdinalIgnoreCase)) c.Or.Add(col);
                    else if (tbl.Equals("tblOrderTaf", StringComparison.OrdinalIgnoreCase)) c.Ot.Add(col);
                    else if (tbl.Equals("tblMatSerial", StringComparison.OrdinalIgnoreCase)) c.Se.Add(col);
                    else c.Bi.Add(col);
                }
            // This second probe stores columns as "Table.Column" in one set, so a single lookup
            // can test for a column on any of these tables.
            using (var cmd = new SqlCommand(
                "SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS " +
                "WHERE TABLE_NAME IN ('tblPropMatTrans','tblMatTransfer','tblMatCode'," +
                "'tblMatMovesExpiry','tblDlrVehicle','tblStocks')", conn))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                    c.Ex.Add(S(r, "TABLE_NAME") + "." + S(r, "COLUMN_NAME"));
            // Runs before the movement cells are built, because each cell later checks m.Transit
            // to mark its warehouse as in transit.
            await TransitAsync(conn, c, m).ConfigureAwait(false);

            /* stocks */
            using (var cmd = new SqlCommand("SELECT WID, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblStocks", conn))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                    m.Stocks[I(r, "WID")] = c.Ar
                        ? (S(r, "ANa") != "" ? S(r, "ANa") : S(r, "ENa"))
                        : (S(r, "ENa") != "" ? S(r, "ENa") : S(r, "ANa"));

            /* categories */
            var catName = new Dictionary<int, string>();
            var catParent = new Dictionary<int, int>();
            // A null parent becomes 0, which marks a root category.
            using (var cmd = new SqlCommand("SELECT CATID, ISNULL(CATPID,0) AS P, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblMatCategory", conn))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    int id = I(r, "CATID");
                    // In Arabic mode the Arabic name is used and English fills in when it is
                    // empty; otherwise the order is reversed. Stocks, items and units follow the
                    // same rule.
                    catName[id] = c.Ar
                        ? (S(r, "ANa") != "" ? S(r, "ANa") : S(r, "ENa"))
                        : (S(r, "ENa") != "" ? S(r, "ENa") : S(r, "ANa"));
                    // A category that names itself as parent is stored as a root, so chain cannot
                    // loop on it.
                    catParent[id] = I(r, "P") == id ? 0 : I(r, "P");
                }
            // Returns the path from the root down to id, for example [1, 5, 9] when 9's parent is
            // 5 and 5's parent is 1. The walk stops at 0, at an unknown id, or after 30 steps so
            // that a parent cycle cannot hang it. An unknown id gives an empty list.
            Func<int, List<int>> chain = id =>
            {
                var o = new List<int>();
                int g = 0;
                while (id > 0 && catName.ContainsKey(id) && g++ < 30)
                {
                    o.Add(id);
                    id = catParent.TryGetValue(id, out int pp) ? pp : 0;
                }
                o.Reverse();
                return o;
            };
            // Starting from the chosen category, this moves down while the current node has
            // exactly one child, at most 10 levels. Example: if Cat 1 has only child 5, and 5 has
            // children 9 and 10, groupParent becomes 5 and rows are grouped by 9 and 10. With Cat
            // 0 it starts from the roots.
            int groupParent = c.Cat;
            for (int lv = 0; lv < 10; lv++)
            {
                int gp = groupParent;
                var kids = catParent.Where(kv => kv.Value == gp && kv.Key != gp).Select(kv => kv.Key).ToList();
                if (kids.Count != 1) break;
                groupParent = kids[0];
            }

            /* mats (IsMat 1 and 15), read with an extended timeout */
            using (var cmd = new SqlCommand(
                "SELECT m.MID, ISNULL(m.MNo,'') AS MNo, ISNULL(m.ANa,'') AS ANa, ISNULL(m.ENa,'') AS ENa, " +
                "ISNULL(m.CATID,0) AS CATID, " +
                "ISNULL(m.Bmin,0) AS Bmin, ISNULL(m.Bmax,0) AS Bmax, " +
                "ISNULL(u.ANa,'') AS UA, ISNULL(u.ENa,'') AS UE " +
                "FROM tblMats m LEFT JOIN tblUnits u ON u.UID = m.UID " +
                "WHERE ISNULL(m.IsMat,1) IN (1,15)", conn) { CommandTimeout = 180 })
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    int cat = I(r, "CATID");
                    // With a category chosen, an item is kept only when the category lies on its
                    // path. Items whose category is unknown have an empty chain and are dropped.
                    if (c.Cat > 0 && !chain(cat).Contains(c.Cat)) continue;
                    int mid = I(r, "MID");
                    // Negative Bmin and Bmax values are stored as 0.
                    m.Mats[mid] = new Mat
                    {
                        Mid = mid, No = S(r, "MNo"),
                        ArName = S(r, "ANa"), EnName = S(r, "ENa"),
                        CatId = cat,
                        Bmin = Math.Max(0, D(r, "Bmin")), Bmax = Math.Max(0, D(r, "Bmax")),
                        Unit = c.Ar ? (S(r, "UA") != "" ? S(r, "UA") : S(r, "UE"))
                                    : (S(r, "UE") != "" ? S(r, "UE") : S(r, "UA"))
                    };
                }
            // Trace is an optional callback that receives the name of each finished stage.
            if (Trace != null) Trace("mats");

            /* ---------- data start -----------------------------------------
               The first real buy or sale movement; the previous period counts
               as partial when it begins more than a week before it. */
            using (var cmd = new SqlCommand(
                "SELECT MIN(m.VDate) FROM tblMatMoves m WHERE " + c.M("IsDelete") +
                " = 0 AND m.IType IN (20,22,42,43)", conn) { CommandTimeout = 180 })
            {
                // A table with no matching movements returns NULL, which leaves DataStart null and
                // PrevPartial false.
                object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                c.DataStart = (o != null && o != DBNull.Value)
                    ? (DateTime?)Convert.ToDateTime(o, CultureInfo.InvariantCulture).Date
                    : null;
                // Example: if PrevFrom is 8 days before DataStart, the previous period is partial;
                // at 7 days or fewer it is not.
                c.PrevPartial = c.DataStart.HasValue && c.PrevFrom < c.DataStart.Value.AddDays(-7);
            }

            // qx is the quantity expression used for every quantity sum below; it adds the Ch
            // column expression to Quant.
            string qx = "(ISNULL(m.Quant,0) + " + c.M("Ch") + ")";
            // Net line value after both percentage discounts. Example: quantity 10, LPrice 5, Dis
            // 10 and Dis2 5 gives 10 × 5 × 0.85 = 42.5.
            string val = "(ISNULL(m.Quant,0) * " + c.M("LPrice") + " * (1 - (" + c.M("Dis") + " + " + c.M("Dis2") + ") / 100.0))";
            // @t1 is applied once in the WHERE clause, so rng only adds the lower bound of the
            // current period. prv bounds the previous period on both sides.
            string rng = "m.VDate >= @f";
            string prv = "m.VDate >= @pf AND m.VDate < @pt1";
            // Inbound types count +1 and outbound types −1. Any other type adds nothing to the
            // balances.
            string signQ = "(CASE WHEN m.IType IN (20,23,32,38,40,42,120) THEN 1 WHEN m.IType IN (21,22,33,39,41,43,122) THEN -1 ELSE 0 END)";
            // One row per item and warehouse, with a null WID grouped as 0. Bal covers all
            // movements before @t1, which makes it the closing balance; Bal0 covers those before
            // @f, the opening balance. Returns (type 23) are subtracted in PrevQ, NetV, PrevV and
            // Prof but kept apart in SaleQ and RetQ. The Last* and FirstMove dates ignore @f and
            // look at all history up to @t1.
            string sql = "SELECT m.MID, ISNULL(m.WID,0) AS WID, " +
                "SUM(" + signQ + " * " + qx + ") AS Bal, " +
                "SUM(CASE WHEN m.VDate < @f THEN " + signQ + " * " + qx + " ELSE 0 END) AS Bal0, " +
                "SUM(CASE WHEN m.IType IN (22,43) AND " + rng + " THEN " + qx + " ELSE 0 END) AS SaleQ, " +
                "SUM(CASE WHEN m.IType = 23 AND " + rng + " THEN " + qx + " ELSE 0 END) AS RetQ, " +
                "SUM(CASE WHEN m.IType IN (22,43) AND " + prv + " THEN " + qx + " WHEN m.IType = 23 AND " + prv + " THEN -" + qx + " ELSE 0 END) AS PrevQ, " +
                "SUM(CASE WHEN m.IType IN (22,43) AND " + rng + " THEN " + val + " WHEN m.IType = 23 AND " + rng + " THEN -" + val + " ELSE 0 END) AS NetV, " +
                "SUM(CASE WHEN m.IType IN (22,43) AND " + prv + " THEN " + val + " WHEN m.IType = 23 AND " + prv + " THEN -" + val + " ELSE 0 END) AS PrevV, " +
                "SUM(CASE WHEN m.IType IN (22,43) AND " + rng + " THEN " + c.M("RowProfit") + " WHEN m.IType = 23 AND " + rng + " THEN -" + c.M("RowProfit") + " ELSE 0 END) AS Prof, " +
                "SUM(CASE WHEN m.IType IN (20,42) AND " + rng + " THEN " + qx + " WHEN m.IType = 21 AND " + rng + " THEN -" + qx + " ELSE 0 END) AS BuyQ, " +
                "SUM(CASE WHEN m.IType IN (20,42) AND " + rng + " THEN " + val + " WHEN m.IType = 21 AND " + rng + " THEN -" + val + " ELSE 0 END) AS BuyV, " +
                "SUM(CASE WHEN m.IType = 32 AND " + rng + " THEN " + qx + " ELSE 0 END) AS TrIn, " +
                "SUM(CASE WHEN m.IType = 33 AND " + rng + " THEN " + qx + " ELSE 0 END) AS TrOut, " +
                "SUM(CASE WHEN m.IType IN (40,120) AND " + rng + " THEN " + qx + " WHEN m.IType IN (41,122) AND " + rng + " THEN -" + qx + " ELSE 0 END) AS AdjQ, " +
                "SUM(CASE WHEN m.IType = 38 AND " + rng + " THEN " + qx + " WHEN m.IType = 39 AND " + rng + " THEN -" + qx + " ELSE 0 END) AS FacQ, " +
                "SUM(CASE WHEN m.IType = 39 AND " + rng + " THEN " + qx + " ELSE 0 END) AS ConsQ, " +
                "MAX(CASE WHEN m.IType = 39 THEN m.VDate END) AS LastCons, " +
                "SUM(CASE WHEN m.IType IN (22,43) AND " + rng + " THEN " + c.M("MissingCostQty") + " ELSE 0 END) AS MissQ, " +
                "SUM(CASE WHEN m.IType IN (22,43) AND " + rng + " AND " + c.M("RowProfit") + " < 0 THEN 1 ELSE 0 END) AS LossLn, " +
                "SUM(CASE WHEN m.IType IN (22,43) AND " + rng + " AND " + c.M("RowProfit") + " < 0 THEN " + c.M("RowProfit") + " ELSE 0 END) AS LossV, " +
                "MAX(CASE WHEN m.IType IN (22,43) THEN m.VDate END) AS LastSale, " +
                "MAX(CASE WHEN m.IType IN (20,42) THEN m.VDate END) AS LastBuy, " +
                "MAX(CASE WHEN m.IType IN (22,43,33,39) THEN m.VDate END) AS LastOut, " +
                "MAX(m.VDate) AS LastMove, MIN(m.VDate) AS FirstMove " +
                "FROM tblMatMoves m WHERE " + c.M("DRNoteID") + " = 0 AND " + c.M("IIgnore") + " = 0 AND " +
                "" + c.M("MKind") + " <> 11 AND " +
                c.M("IsDelete") + " = 0 " +
                " AND m.VDate < @t1" + MoveScope(c, "m") + " GROUP BY m.MID, ISNULL(m.WID,0)";
            // Cmd builds the command from the SQL and the context; the @-parameters used here are
            // bound on it, except @ms, which is added later.
            using (var cmd = Cmd(conn, sql, c))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    int mid = I(r, "MID");
                    // Movements of items removed by the category or IsMat filter are skipped, so
                    // every cell belongs to an item in Mats.
                    if (!m.Mats.ContainsKey(mid)) continue;
                    var x = new Cell
                    {
                        Mid = mid, Wid = I(r, "WID"),
                        Bal = D(r, "Bal"), Bal0 = D(r, "Bal0"), SaleQ = D(r, "SaleQ"),
                        RetQ = D(r, "RetQ"), PrevQ = D(r, "PrevQ"), NetV = D(r, "NetV"),
                        PrevV = D(r, "PrevV"), Prof = D(r, "Prof"),
                        BuyQ = D(r, "BuyQ"), BuyV = D(r, "BuyV"), TrIn = D(r, "TrIn"),
                        TrOut = D(r, "TrOut"), AdjQ = D(r, "AdjQ"), FacQ = D(r, "FacQ"),
                        MissQ = D(r, "MissQ"), LossLn = I(r, "LossLn"), LossV = D(r, "LossV"),
                        LastSale = Dt(r, "LastSale"), LastBuy = Dt(r, "LastBuy"),
                        LastMove = Dt(r, "LastMove"), FirstMove = Dt(r, "FirstMove"),
                        LastOut = Dt(r, "LastOut"),
                        ConsQ = D(r, "ConsQ"), LastCons = Dt(r, "LastCons")
                    };
                    x.Transit = m.Transit.Contains(x.Wid);
                    // Any consumption move (type 39) before @t1, even outside the period, marks
                    // the item as raw.
                    if (x.LastCons != null) m.Raw.Add(mid);
                    List<Cell> lst;
                    // Each item keeps one cell per warehouse; row building later sums over this
                    // list.
                    if (!m.Cells.TryGetValue(mid, out lst)) { lst = new List<Cell>(); m.Cells[mid] = lst; }
                    lst.Add(x);
                }
            if (Trace != null) Trace("moves");
            // DATEDIFF(day,0,VDate) reduces each timestamp to a day number, so several sales on
            // one day count as one sale day.
            var saleDays = new Dictionary<int, int>();
            using (var cmd = Cmd(conn,
                "SELECT m.MID, COUNT(DISTINCT DATEDIFF(day,0,m.VDate)) AS SaleDays " +
                "FROM tblMatMoves m WHERE " + c.M("DRNoteID") + " = 0 AND " + c.M("IIgnore") + " = 0 AND " + c.M("MKind") + " <> 11 AND " + c.M("IsDelete") + " = 0 " +
                " AND m.IType IN (22,43) AND " + rng + " AND m.VDate < @t1" + MoveScope(c, "m") + " GROUP BY m.MID", c))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                    saleDays[I(r, "MID")] = I(r, "SaleDays");

            // These run after the cells are built.
            await RawAsync(conn, c, m).ConfigureAwait(false);
            await CommitsAsync(conn, c, m).ConfigureAwait(false);
            if (Trace != null) Trace("commits");

            /* prices */
            var prices = new Dictionary<int, double[]>();
            // Each item gets a six-slot array. Slots 0–2 hold P1, P3 and P4 for the selected
            // branch, and slots 3–5 hold them for branch 0. With Branch 0, every row goes to slots
            // 0–2. Duplicate rows keep the highest value. Example: with Branch 4, a B=4 row with
            // P1 12 sets v[0]=12, and a B=0 row with P1 10 sets v[3]=10.
            using (var cmd = Cmd(conn,
                "SELECT MID, " + c.PB + " AS B, ISNULL(Price1,0) AS P1, ISNULL(Price3,0) AS P3, " +
                "ISNULL(Price4,0) AS P4 FROM tblMatPrices WHERE " + c.PB + " IN (0, @b)", c))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    int mid = I(r, "MID");
                    double[] v;
                    if (!prices.TryGetValue(mid, out v)) { v = new double[6]; prices[mid] = v; }
                    int pr = I(r, "B") == c.Branch && c.Branch > 0 ? 0 : 3;
                    if (c.Branch == 0) pr = 0;
                    v[pr] = Math.Max(v[pr], D(r, "P1"));
                    v[pr + 1] = Math.Max(v[pr + 1], D(r, "P3"));
                    v[pr + 2] = Math.Max(v[pr + 2], D(r, "P4"));
                }
            /* monthly sold quantity, to the last month already closed */
            var monthEnd = new DateTime(c.To.Year, c.To.Month, 1);
            // monthEnd is the first day of To's month, so a month still in progress is left out.
            // When To is the last day of its month, that month counts as closed and monthEnd moves
            // to the next month.
            if (c.To.AddDays(1).Month != c.To.Month) monthEnd = monthEnd.AddMonths(1);
            // The window covers twelve months, but never starts before the month of DataStart.
            var monthStart = monthEnd.AddMonths(-12);
            if (c.DataStart != null)
            {
                var firstMonth = new DateTime(c.DataStart.Value.Year, c.DataStart.Value.Month, 1);
                if (firstMonth > monthStart) monthStart = firstMonth;
            }
            var monthly = new Dictionary<int, Dictionary<string, double>>();
            using (var cmd = Cmd(conn,
                "SELECT m.MID, CONVERT(char(7), m.VDate, 126) AS Ym, " +
                "SUM(CASE WHEN m.IType IN (22,43,39) THEN 1 ELSE -1 END * " + qx + ") AS Q " +
                "FROM tblMatMoves m WHERE " + c.M("DRNoteID") + " = 0 AND " + c.M("IIgnore") + " = 0 AND " + c.M("MKind") + " <> 11 AND " + c.M("IsDelete") + " = 0 " +
                " AND m.IType IN (22,23,43,39) AND m.VDate >= @ms AND m.VDate < @t1" + MoveScope(c, "m") +
                " GROUP BY m.MID, CONVERT(char(7), m.VDate, 126)", c))
            {
                // @ms is added here because only this query uses the month window.
                cmd.Parameters.Add("@ms", SqlDbType.DateTime).Value = monthStart;
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int mid = I(r, "MID");
                        Dictionary<string, double> mo;
                        if (!monthly.TryGetValue(mid, out mo)) { mo = new Dictionary<string, double>(); monthly[mid] = mo; }
                        mo[S(r, "Ym")] = D(r, "Q");
                    }
            }
            if (Trace != null) Trace("monthly");
            // The row building below reads m.ExpCell, m.Buys, m.Sups, m.SerialCnt, m.Lots and
            // m.Orphans, so all these calls finish first.
            await ExpiryAsync(conn, c, m).ConfigureAwait(false);
            if (Trace != null) Trace("expiry");
            await BuysAsync(conn, c, m).ConfigureAwait(false);
            await SerialsAsync(conn, c, m).ConfigureAwait(false);
            await SerialStockAsync(conn, c, m).ConfigureAwait(false);
            if (Trace != null) Trace("buys");

            /* ---------- build rows ---------- */
            foreach (var kv in m.Cells)
            {
                // The moves loop only adds cells for items present in Mats.
                var mt = m.Mats[kv.Key];
                var lst = kv.Value;
                var r = new StkAnaRow
                {
                    Mid = mt.Mid, No = mt.No, Unit = mt.Unit, Bmin = mt.Bmin, Bmax = mt.Bmax,
                    Name = c.Ar ? (mt.ArName != "" ? mt.ArName : mt.EnName) : (mt.EnName != "" ? mt.EnName : mt.ArName),
                    Cat = catName.ContainsKey(mt.CatId) ? catName[mt.CatId] : "",
                    Balance = R2(lst.Sum(z => z.Bal)),
                    OpenBal = R2(lst.Sum(z => z.Bal0)),
                    SaleQty = lst.Sum(z => z.SaleQ), RetQty = lst.Sum(z => z.RetQ),
                    PrevQty = lst.Sum(z => z.PrevQ),
                    NetSales = lst.Sum(z => z.NetV), PrevSales = lst.Sum(z => z.PrevV),
                    Profit = lst.Sum(z => z.Prof),
                    BuyQty = lst.Sum(z => z.BuyQ), BuyValue = lst.Sum(z => z.BuyV),
                    TrIn = lst.Sum(z => z.TrIn), TrOut = lst.Sum(z => z.TrOut),
                    AdjQty = lst.Sum(z => z.AdjQ), FacQty = lst.Sum(z => z.FacQ),
                    MissingCostQty = lst.Sum(z => z.MissQ),
                    LossLines = lst.Sum(z => z.LossLn), LossValue = lst.Sum(z => z.LossV),
                    SaleDays = saleDays.TryGetValue(kv.Key, out int sdays) ? sdays : 0,
                    LastSale = IsoN(lst.Max(z => z.LastSale)),
                    LastBuy = IsoN(lst.Max(z => z.LastBuy)),
                    LastMove = IsoN(lst.Max(z => z.LastMove)),
                    FirstMove = IsoN(lst.Min(z => z.FirstMove)),
                    CoverDays = -1, Dio = -1, Abc = "-", Xyz = "-", NextExpiry = ""
                };
                // Net units sold in the period, after returns.
                r.NetQty = r.SaleQty - r.RetQty;
                r.Committed = R2(lst.Sum(z => z.Commit));
                r.OpenOrders = lst.Sum(z => z.OrdN);
                /* Raw materials are the items drawn on by consumption moves. */
                r.IsRaw = m.Raw.Contains(mt.Mid);
                r.ConsQty = R2(lst.Sum(z => z.ConsQ));
                r.LastUse = IsoN(lst.Max(z => z.LastCons));
                // Only positive balances in transit warehouses count; a negative transit cell does
                // not reduce the total.
                r.TransitQty = R2(lst.Where(z => z.Transit).Sum(z => Math.Max(0, z.Bal)));
                int[] ser;
                // The first entry is used as the count in stock and the second as the count
                // reserved.
                if (m.SerialCnt.TryGetValue(mt.Mid, out ser)) { r.SerialsInStock = ser[0]; r.SerialsReserved = ser[1]; }
                List<StkAnaLot> lot;
                if (m.Lots.TryGetValue(mt.Mid, out lot)) r.Lots = lot.Count;

                /* Age of the balance: runs from the last outbound move, or from
                   the first movement when nothing ever left. */
                if (r.Balance > 0.001)
                {
                    // LastOut covers sales, transfers out and consumption (types 22, 43, 33 and
                    // 39).
                    DateTime? lastIn = lst.Max(z => z.LastOut);
                    DateTime? first = lst.Min(z => z.FirstMove);
                    // Example: a last outbound move 40 days before To gives AgeDays 40. A date
                    // after To is floored to 0.
                    r.AgeDays = Math.Max(0, (lastIn ?? first) != null
                        ? (int)(c.To - (lastIn ?? first).Value).TotalDays : 0);
                    r.AgeBucket = AgeKey(r.AgeDays);
                }
                else { r.AgeDays = -1; r.AgeBucket = ""; }

                /* Last buy + supplier trend */
                BuyLast bl;
                if (m.Buys.TryGetValue(mt.Mid, out bl))
                {
                    r.LastBuyPrice = Math.Round(bl.LastP, 2);
                    r.LastSupplier = bl.LastName ?? "";

                    /* Compare the previous purchase only when both lines
                       actually carry a price. */
                    if (bl.PrevD != null && bl.PrevP > 0 && bl.LastP > 0)
                    {
                        r.HasBuyChange = true;
                        r.PrevBuyPrice = Math.Round(bl.PrevP, 2);
                        r.PrevBuyDate = Iso(bl.PrevD.Value);
                        r.BuyChangePct = Math.Round((bl.LastP - bl.PrevP) / bl.PrevP * 100.0, 1);
                    }
                }

                /* Supplier overpay check */
                List<SupAgg> su;
                if (m.Sups.TryGetValue(mt.Mid, out su))
                {
                    // Only suppliers with positive quantity and value are compared. The best
                    // supplier is the one with the lowest average unit price, V / Q.
                    var sl = su.Where(a => a.Q > 0.001 && a.V > 0).ToList();
                    r.SupplierCount = sl.Count;
                    if (sl.Count > 0)
                    {
                        var best = sl.OrderBy(a => a.V / a.Q).First();
                        r.BestSupplier = best.Name;
                        r.BestPrice = Math.Round(best.V / best.Q, 2);
                        // bl is null when the item has no Buys entry, so no last supplier is
                        // matched.
                        var last = bl != null ? sl.FirstOrDefault(a => a.Aid == bl.LastAid) : null;
                        // Example: best average 4 and the last supplier's average 5 give OverPct
                        // 25.0. When the last supplier is the best one, OverPct is left unset.
                        if (sl.Count >= 2 && last != null && last.Aid != best.Aid)
                        {
                            double lp = last.V / last.Q;
                            if (lp > r.BestPrice && r.BestPrice > 0)
                                r.OverPct = Math.Round((lp - r.BestPrice) / r.BestPrice * 100.0, 1);
                        }
                    }
                }
                int orp; if (m.Orphans.TryGetValue(mt.Mid, out orp)) r.OrphanSerials = orp;

                /* group at requested depth */
                var chain1 = chain(mt.CatId);
                // Picks the category just below groupParent on the item's path. Example: chain [1,
                // 5, 9] with groupParent 5 gives idx 2, so the group is 9. When groupParent is
                // absent from the chain, IndexOf returns −1 and idx becomes 0, the root of the
                // chain. When the item sits on groupParent itself, idx runs past the end, and the
                // name of groupParent is used.
                int idx = groupParent > 0 ? chain1.IndexOf(groupParent) + 1 : 0;
                r.Group = idx >= 0 && idx < chain1.Count
                    ? catName[chain1[idx]]
                    : (groupParent > 0 && catName.ContainsKey(groupParent) ? catName[groupParent] : c.L("بلا مجموعة", "No category"));

                /* cost: branch card, any-branch card, last purchase, average */
                double[] pz; prices.TryGetValue(mt.Mid, out pz); pz = pz ?? new double[6];
                // Cost comes from the first positive value in this order: branch P1, then branch-0
                // P1, then P3 (branch first, then branch 0).
                if (pz[0] > 0) { r.Cost = pz[0]; r.CostSrc = "card"; }
                else if (pz[3] > 0) { r.Cost = pz[3]; r.CostSrc = "card0"; }
                else if (pz[1] > 0 || pz[4] > 0) { r.Cost = pz[1] > 0 ? pz[1] : pz[4]; r.CostSrc = "last"; }
                else r.CostSrc = "none";

                // The price actually achieved in the period, NetSales / NetQty. When nothing sold
                // it falls back to P4, branch first and then branch 0.
                r.SalePrice = r.NetQty > 0.001 && r.NetSales > 0 ? r.NetSales / r.NetQty :
                              (pz[2] > 0 ? pz[2] : pz[5]);

                r.Value = Math.Round(Math.Max(0, r.Balance) * r.Cost, 2);
                // Example: net sales of 30 plus no consumption over a Len of 30 give 1 a day, and
                // a balance of 45 then gives CoverDays 45.
                r.DailyDemand = Math.Max(0, r.NetQty + r.ConsQty) / c.Len;
                if (r.DailyDemand > 0)
                    r.CoverDays = Math.Round(Math.Max(0, r.Balance) / r.DailyDemand, 0);

                /* COGS = units used (net sale + consumption) × cost. */
                r.Cogs = Math.Round(Math.Max(0, r.NetQty + r.ConsQty) * r.Cost, 2);
                // Average stock value is the mean of the opening and closing balances, each
                // floored at 0, multiplied by cost.
                double invVal = (Math.Max(0, r.OpenBal) + Math.Max(0, r.Balance)) / 2.0 * r.Cost;
                // Annualised. Example: Cogs 300, invVal 100 and Len 30 give Turnover 36.5, and DIO
                // below gives 100 / 300 × 30 = 10.
                if (invVal > 0.005) r.Turnover = Math.Round(r.Cogs / invVal * 365.0 / c.Len, 2);
                /* DIO = average stock ÷ cost of what leaves it per day */
                if (r.Cogs > 0.005) r.Dio = Math.Round(invVal / r.Cogs * c.Len, 0);
                if (invVal > 0.005) r.Gmroi = Math.Round(r.Profit / invVal, 2);
                r.Margin = r.NetSales > 0.005 ? Math.Round(r.Profit / r.NetSales * 100.0, 1) : 0;
                r.ReturnPct = r.SaleQty > 0 ? Math.Round(r.RetQty / r.SaleQty * 100.0, 1) : 0;
                // Trend is withheld when the previous period lies partly before DataStart, because
                // its sales would look too low.
                r.HasTrend = r.PrevSales > 0.005 && !c.PrevPartial;
                r.TrendPct = r.HasTrend
                    ? Math.Round((r.NetSales - r.PrevSales) / r.PrevSales * 100.0, 1) : 0;

                /* Dead stock: days since the last sale; a raw material is
                   judged by the last time anyone drew on it instead. */
                string lastUse = r.IsRaw && string.CompareOrdinal(r.LastUse ?? "", r.LastSale ?? "") > 0
                    ? r.LastUse : r.LastSale;
                DateTime lu;
                // Without a usable last-use date, the count runs from the first movement; -1 means
                // neither date was usable.
                if (lastUse != "" && TryDate(lastUse, out lu)) r.DaysNoSale = Math.Max(0, (int)(c.To - lu).TotalDays);
                else if (r.FirstMove != "" && TryDate(r.FirstMove, out lu)) r.DaysNoSale = Math.Max(0, (int)(c.To - lu).TotalDays);
                else r.DaysNoSale = -1;

                /* Demand stability (XYZ): variation of monthly consumption. */
                Dictionary<string, double> mo;
                DateTime fm;
                if (monthly.TryGetValue(mt.Mid, out mo) && TryDate(r.FirstMove, out fm))
                {
                    var firstMonth = new DateTime(fm.Year, fm.Month, 1);
                    // A first movement after day 7 drops its month, so a partial first month does
                    // not drag the series down.
                    if (fm.Day > 7) firstMonth = firstMonth.AddMonths(1);
                    if (firstMonth < monthStart) firstMonth = monthStart;
                    var series = new List<double>();
                    // Months with no row count as 0, and negative net months are floored to 0.
                    for (var d = firstMonth; d < monthEnd; d = d.AddMonths(1))
                    {
                        double q;
                        mo.TryGetValue(d.ToString("yyyy-MM", CultureInfo.InvariantCulture), out q);
                        series.Add(Math.Max(0, q));
                    }
                    double mean = series.Count > 0 ? series.Average() : 0;
                    // XYZ needs at least 3 months and a positive mean. The deviation is the
                    // population form. Example: 10, 10 and 40 give mean 20 and sd about 14.14, so
                    // Cv is 0.71 and the class is Y.
                    if (series.Count >= 3 && mean > 0)
                    {
                        var sd = Math.Sqrt(series.Sum(v => (v - mean) * (v - mean)) / series.Count);
                        r.Cv = Math.Round(sd / mean, 2);
                        r.Xyz = r.Cv <= 0.5 ? "X" : (r.Cv <= 1.0 ? "Y" : "Z");
                    }
                }

                /* Expiry, per lot: only the part already past its date is lost;
                   what is still to come is discounted, not written off */
                foreach (var lv in lst)
                {
                    double[] ex;
                    // ExpCell is keyed by "mid:wid" for per-warehouse lots. ex[0] feeds
                    // ExpiredQty, ex[1] feeds Exp90Qty and ex[2] feeds Exp30Qty.
                    if (!m.ExpCell.TryGetValue(lv.Mid + ":" + lv.Wid, out ex)) continue;
                    double live = Math.Max(0, lv.Bal);
                    // Each share is capped by what is left of the live balance. Example: balance
                    // 10 with ex [4, 8, 3] gives expired 4, Exp90 min(8, 6) = 6, and Exp30 min(3,
                    // 6) = 3.
                    double dead = Math.Min(ex[0], live);
                    r.ExpiredQty += dead;
                    r.Exp90Qty += Math.Min(ex[1], live - dead);
                    r.Exp30Qty += Math.Min(ex[2], Math.Max(0, live - dead));
                }
                r.ExpiredQty = R2(r.ExpiredQty);
                r.Exp90Qty = R2(r.Exp90Qty);
                // Exp30Qty can never exceed Exp90Qty.
                r.Exp30Qty = R2(Math.Min(r.Exp30Qty, r.Exp90Qty));
                // Only expired and 90-day quantities enter ExpValue; the 30-day amount is already
                // part of the 90-day amount.
                r.ExpValue = Math.Round((r.ExpiredQty + r.Exp90Qty) * r.Cost, 2);

                // One row per item, keyed by MID; the passes below look rows up by that key.
                m.Rows[mt.Mid] = r;
            }

            /* attach loose serial expiries to their item rows, and give each
               lot its item No and stock name for the nested view */
            foreach (var kv in m.Rows)
            {
                double[] ne;
                // Keys starting with "n:" hold an item's next loose serial expiry as an OLE
                // Automation date; 0 means there is none.
                if (m.ExpCell.TryGetValue("n:" + kv.Key, out ne) && ne[0] > 0)
                    kv.Value.NextExpiry = Iso(DateTime.FromOADate(ne[0]));
            }
            foreach (var kv in m.Lots)
            {
                StkAnaRow row;
                // A lot whose item has no row is labelled "#MID", with an empty No and a value of
                // 0.
                m.Rows.TryGetValue(kv.Key, out row);
                foreach (var ln in kv.Value)
                {
                    ln.No = row != null ? row.No : "";
                    ln.Name = row != null ? row.Name : ("#" + kv.Key);
                    ln.Stock = StockName(m, ln.Wid);
                    ln.Value = row != null ? Math.Round(ln.Qty * row.Cost, 2) : 0;
                }
            }

            /* ABC by sales contribution */
            var ranked = m.Rows.Values.Where(x => x.NetSales > 0.005).OrderByDescending(x => x.NetSales).ToList();
            double tot = ranked.Sum(x => x.NetSales), acc = 0;
            // The class depends on the share of sales before the item. Example: sales of 70, 20
            // and 10 give shares 0, 0.7 and 0.9, so the classes are A, A and B.
            foreach (var x in ranked) { double p = acc / tot; acc += x.NetSales;
                x.Abc = p < 0.8 ? "A" : (p < 0.95 ? "B" : "C"); }

            // Plan runs only after every row has its ABC class and all other figures set.
            foreach (var x in m.Rows.Values) Plan(x, c, m);
            if (Trace != null) Trace("rows");
            return m;
        }
    }
}
