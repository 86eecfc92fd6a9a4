/*
 * Loads the stock-analysis data behind a model: open-order commitments, purchase history and
 * supplier totals, serial counts and serial rows, warehouses with transfers, raw-material items,
 * and per-item monthly movement, top customers and recent purchases. Each loader builds SQL text
 * whose optional columns and filters are switched on by membership checks on the Ctx sets, and
 * most of them run it through Cmd, which binds the shared date, branch and stock parameters.
 * Several Model loaders merge rows only for items already in m.Mats, so the item list has to be
 * loaded first. The Model loaders swallow SqlException, so a failing query leaves that part of the
 * model empty, while the per-item list loaders let it propagate.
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
        // Commits: open, non-canceled sales orders remove stock availability.
        private static async Task CommitsAsync(SqlConnection conn, Ctx c, Model m)
        {
            // Without orders nothing is loaded, so m.OpenOrders and the cells' Commit fields keep
            // whatever values they already had.
            if (!c.HasOrders) return;
            // Each remaining quantity is multiplied by this factor when the Cu column exists; a
            // missing or non-positive Cu counts as 1, so a rest of 4 with Cu 12 commits 48 while a
            // rest of 4 with Cu 0 commits 4.
            string FacE = c.Ot.Contains("Cu") ? "(CASE WHEN ISNULL(t.Cu,0) <= 0 THEN 1 ELSE t.Cu END)" : "1";
            // Remaining quantity on an order line; only lines where it exceeds 0.0001 count, which
            // drops fully delivered lines and rounding leftovers.
            string RestE = "(ISNULL(t.Quant1,0) - " + c.OT("Quant2") + ")";
            // Without a WID column every row groups under warehouse 0.
            string Wid = c.Ot.Contains("WID") ? "ISNULL(t.WID,0)" : "0";
            // Shared FROM/WHERE text used by both queries below, so the per-item sums and the
            // order count apply the same filters: one order type, all status flags clear, quantity
            // left, dated within the 365 days before @t1, and scoped to the selected warehouse
            // when possible, else to the branch.
            string where = " FROM tblOrderTaf t JOIN tblOrders o ON o.OID = t.OID " +
                " WHERE ISNULL(o.Otype,0) = 37 AND " + c.O("IsOrder") + " = 1 AND " + c.O("IsDelete") + " = 0 AND " + c.O("IsFinish") + " = 0 AND " + c.O("IsStop") + " = 0 AND " + c.O("IsCanceled") + " = 0 AND " + c.O("IsClose") + " = 0 AND " + RestE + " > 0.0001" +
                " AND o.Odate1 >= DATEADD(day, -365, @t1) AND o.Odate1 < @t1" + // ignore very old forgotten orders
                (c.Stock > 0 && c.Ot.Contains("WID") ? " AND ISNULL(t.WID,0) = @w" : (c.Branch > 0 && c.Or.Contains("BranchID") ? " AND ISNULL(o.BranchID,0) = @b" : ""));
            // Any SqlException ends the load silently; cells already updated before the failure
            // stay in the model.
            try
            {
                // One row per item and warehouse: committed quantity Q, number of distinct orders
                // N and the oldest order date D0.
                using (var cmd = Cmd(conn,
                    "SELECT t.MID, " + Wid + " AS WID, SUM(" + RestE + " * " + FacE + ") AS Q, COUNT(DISTINCT t.OID) AS N, MIN(o.Odate1) AS D0" + where +
                    " GROUP BY t.MID, " + Wid, c))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int mid = I(r, "MID");
                        // Items outside m.Mats are skipped, so commitments never create cells for
                        // unknown items.
                        if (!m.Mats.ContainsKey(mid)) continue;
                        int wid = I(r, "WID");
                        List<Cell> cells;
                        // Cells are created on demand, one per item and warehouse; Commit and OrdN
                        // are added to rather than assigned, so values already in a cell are
                        // increased, not replaced.
                        if (!m.Cells.TryGetValue(mid, out cells)) { cells = new List<Cell>(); m.Cells[mid] = cells; }
                        var cl = cells.FirstOrDefault(z => z.Wid == wid);
                        if (cl == null) { cl = new Cell { Mid = mid, Wid = wid }; cells.Add(cl); }
                        cl.Commit += D(r, "Q"); cl.OrdN += I(r, "N");
                        // OrdFirst only moves earlier, keeping the oldest open-order date seen for
                        // the cell.
                        var d = Dt(r, "D0"); if (d.HasValue && (!cl.OrdFirst.HasValue || d.Value < cl.OrdFirst.Value)) cl.OrdFirst = d;
                    }
                // Counts distinct orders over the whole filter; summing N above would count an
                // order once per item it contains. A null or DBNull result becomes 0.
                using (var cmd = Cmd(conn, "SELECT COUNT(DISTINCT t.OID)" + where, c))
                { var o = await cmd.ExecuteScalarAsync().ConfigureAwait(false); m.OpenOrders = (o == null || o is DBNull) ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture); }
            }
            catch (SqlException) { }
        }
        /// <summary>
        /// Returns the oldest OrdFirst across all of the item's warehouse cells as yyyy-MM-dd, or
        /// an empty string when the item has no cells or none has an order date; DateTime.MinValue
        /// serves only as the empty marker.
        /// </summary>
        private static string FirstOrder(Model m, int mid)
        {
            List<Cell> cells; if (!m.Cells.TryGetValue(mid, out cells)) return "";
            DateTime d = cells.Where(z => z.OrdFirst.HasValue).Select(z => z.OrdFirst.Value).DefaultIfEmpty(DateTime.MinValue).Min();
            return d != DateTime.MinValue ? Iso(d) : "";
        }

        // Purchases: base price (invoice line price × (1 − discounts)), last 12 buys + 365-day summary per
        // (item, supplier) (supplier falls back to CSAid→AIDcredit).
        private static async Task BuysAsync(SqlConnection conn, Ctx c, Model m)
        {
            // Net unit price: list price less both discount percents added together, so LPrice 100
            // with Dis 10 and Dis2 5 gives 100 × (1 − 15/100) = 85.
            string price = "(" + c.M("LPrice") + " * (1 - (" + c.M("Dis") + " + " + c.M("Dis2") + ") / 100.0))";
            // Quantity adds the c.M("Ch") expression to Quant.
            string qty = "(ISNULL(m.Quant,0) + " + c.M("Ch") + ")";
            // Supplier id: the movement's own AID when that column exists and is positive,
            // otherwise the invoice's CSAid when positive, otherwise its AIDcredit or 0. The
            // opening and closing pieces are chosen by the same check, so the CASE nesting always
            // balances.
            string supExpr = (c.Mv.Contains("AID") ? ("CASE WHEN ISNULL(m.AID,0) > 0 THEN m.AID ELSE ") : "(") +
                "CASE WHEN " + c.BI("CSAid") + " > 0 THEN " + c.BI("CSAid") + " ELSE ISNULL(b.AIDcredit,0) END" + (c.Mv.Contains("AID") ? " END" : ")");
            // Shared FROM/WHERE for both purchase queries; the LEFT JOIN keeps movements whose
            // invoice row is missing, and only lines with a positive list price dated before @t1
            // count.
            string from = " FROM tblMatMoves m LEFT JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType" +
                " WHERE m.IType = 20 AND " + c.M("IsDelete") + " = 0 AND " + c.M("IIgnore") + " = 0 AND " + c.M("LPrice") + " > 0 AND m.VDate < @t1" + MoveScope(c, "m");
            try
            {
                // ROW_NUMBER ranks each item's purchases newest first, ties broken by VID, and
                // only ranks 1 to 12 come back in rank order, so the first row read for an item is
                // its latest purchase.
                using (var cmd = Cmd(conn,
                    "SELECT x.MID, x.VDate, x.P, x.AID, ISNULL(a.ANa,'') AS ANa, ISNULL(a.ENa,'') AS ENa FROM (" +
                    "SELECT m.MID, m.VDate, " + price + " AS P, " + supExpr + " AS AID, ROW_NUMBER() OVER (PARTITION BY m.MID ORDER BY m.VDate DESC, m.VID DESC) AS rn" + from + ") x" +
                    " LEFT JOIN tblAccounts a ON a.AID = x.AID WHERE x.rn <= 12 ORDER BY x.MID, x.rn", c))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int mid = I(r, "MID"); var d = Dt(r, "VDate"); double p = D(r, "P");
                        // Rows without a date or with a non-positive net price are skipped;
                        // discounts totalling 100 or more push the net price to 0 or below.
                        if (!d.HasValue || p <= 0) continue;
                        // The first accepted row per item sets the latest purchase and supplier
                        // name, preferring ANa when c.Ar is true and ENa otherwise, with the other
                        // as fallback. Later rows fill the previous purchase once, and only from a
                        // strictly earlier day, so several buys on the latest day never become the
                        // previous price.
                        BuyLast bl;
                        if (!m.Buys.TryGetValue(mid, out bl)) { bl = new BuyLast { LastP = p, LastD = d.Value.Date, LastAid = I(r, "AID"), LastName = c.Ar ? (S(r, "ANa") != "" ? S(r, "ANa") : S(r, "ENa")) : (S(r, "ENa") != "" ? S(r, "ENa") : S(r, "ANa")) }; m.Buys[mid] = bl; } // rn1 = latest
                        else if (!bl.PrevD.HasValue && d.Value.Date < bl.LastD) { bl.PrevP = p; bl.PrevD = d.Value.Date; }
                    }
                // Summary per item and supplier over purchases from @f: total quantity, value as
                // quantity × net price, lowest net price and last date; groups whose quantity is
                // 0.001 or less are dropped.
                using (var cmd = Cmd(conn,
                    "SELECT x.MID, x.AID, ISNULL(a.ANa,'') AS ANa, ISNULL(a.ENa,'') AS ENa, SUM(x.Q) AS Q, SUM(x.Q * x.P) AS V, MIN(x.P) AS MinP, MAX(x.VDate) AS LastD FROM (" +
                    "SELECT m.MID, m.VDate, " + qty + " AS Q, " + price + " AS P, " + supExpr + " AS AID" + from + " AND m.VDate >= @f) x" +
                    " LEFT JOIN tblAccounts a ON a.AID = x.AID GROUP BY x.MID, x.AID, a.ANa, a.ENa HAVING SUM(x.Q) > 0.001", c))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int mid = I(r, "MID");
                        List<SupAgg> list;
                        // Each item's list gets one SupAgg per returned supplier, in the order the
                        // server returns them; nothing here sorts them.
                        if (!m.Sups.TryGetValue(mid, out list)) { list = new List<SupAgg>(); m.Sups[mid] = list; }
                        string nm = c.Ar ? (S(r, "ANa") != "" ? S(r, "ANa") : S(r, "ENa")) : (S(r, "ENa") != "" ? S(r, "ENa") : S(r, "ANa"));
                        // An account id with no matching name yields empty names, which get a
                        // localized placeholder.
                        if (nm == "") nm = c.L("مورد غير محدد", "Unknown supplier");
                        list.Add(new SupAgg { Aid = I(r, "AID"), Name = nm, Q = D(r, "Q"), V = D(r, "V"), MinP = D(r, "MinP"), Last = Dt(r, "LastD") });
                    }
            }
            catch (SqlException) { }
        }

        // Quantity-only serials: orphaned IID=0 rows that never left stock.
        private static async Task SerialsAsync(SqlConnection conn, Ctx c, Model m)
        {
            // Counts per item the serial rows with IID and IID2 both 0 and not deleted, limited to
            // the selected warehouse when WID exists.
            if (!c.HasSerial) return;
            string del = c.Se.Contains("IsDelete") ? "ISNULL(s.IsDelete,0)" : "0";
            // When IID2 or IsDelete is absent, the constant 0 replaces it so that condition always
            // passes.
            string sql = "SELECT s.MID, COUNT(*) AS N FROM tblMatSerial s WHERE ISNULL(s.IID,0) = 0 AND " + (c.Se.Contains("IID2") ? "ISNULL(s.IID2,0)" : "0") + " = 0 AND " + del + " = 0" +
                (c.Stock > 0 && c.Se.Contains("WID") ? " AND ISNULL(s.WID,0) = @w" : "") + " GROUP BY s.MID";
            try
            {
                // Only loaded items with a positive count are stored, and by assignment, so a
                // repeated run overwrites each item's count.
                using (var cmd = Cmd(conn, sql, c)) using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    { int mid = I(r, "MID"), n = I(r, "N"); if (n > 0 && m.Mats.ContainsKey(mid)) m.Orphans[mid] = n; }
            }
            catch (SqlException) { }
        }

        // Stocks with goods in transit (tblMatTransfer.Wid); ids only.
        private static async Task TransitAsync(SqlConnection conn, Ctx c, Model m)
        {
            // Needs the Wid column of tblMatTransfer; the ids go into m.Transit without any item,
            // branch or warehouse scope, through a plain command with a 120-second timeout and no
            // bound parameters.
            if (!c.Ex.Contains("tblMatTransfer.Wid")) return;
            string del = c.Ex.Contains("tblMatTransfer.IsDelete") ? " AND ISNULL(IsDelete,0) = 0" : "";
            try
            {
                using (var cmd = new SqlCommand("SELECT DISTINCT Wid AS WID FROM tblMatTransfer WHERE ISNULL(Wid,0) > 0" + del, conn) { CommandTimeout = 120 })
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false)) m.Transit.Add(I(r, "WID"));
            }
            catch (SqlException) { }
        }
        // Items that are the raw material of another item (tblMatCode.MIDD)
        private static async Task RawAsync(SqlConnection conn, Ctx c, Model m)
        {
            // Collects each distinct positive MIDD in tblMatCode that is also a loaded item.
            if (!c.Ex.Contains("tblMatCode.MIDD")) return;
            try
            {
                using (var cmd = new SqlCommand("SELECT DISTINCT MIDD FROM tblMatCode WHERE ISNULL(MIDD,0) > 0", conn) { CommandTimeout = 120 })
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false)) { int mid = I(r, "MIDD"); if (m.Mats.ContainsKey(mid)) m.Raw.Add(mid); }
            }
            catch (SqlException) { }
        }

        /// <summary>
        /// Filter for serials counted as in stock: a positive IID, not deleted, and not also
        /// carrying a positive IID2 unless IsDelete2 marks that second link deleted. Each part is
        /// added only when its column exists; a is the table alias.
        /// </summary>
        private static string SerialInStockWhere(Ctx c, string a)
        {
            string w = "ISNULL(" + a + ".IID,0) > 0";
            if (c.Se.Contains("IsDelete")) w += " AND ISNULL(" + a + ".IsDelete,0) = 0";
            if (c.Se.Contains("IID2")) w += " AND NOT (ISNULL(" + a + ".IID2,0) > 0" + (c.Se.Contains("IsDelete2") ? " AND ISNULL(" + a + ".IsDelete2,0) = 0" : "") + ")";
            return w;
        }
        /// <summary>
        /// Scope for serial queries: the selected warehouse first, else the warehouses of the
        /// selected branch via tblStocks, else none; with no WID column nothing is filtered.
        /// </summary>
        private static string SerialScope(Ctx c, string a)
        {
            if (!c.Se.Contains("WID")) return "";
            if (c.Stock > 0) return " AND ISNULL(" + a + ".WID,0) = @w";
            if (c.Branch > 0 && c.Ex.Contains("tblStocks.BranchID")) return " AND " + a + ".WID IN (SELECT WID FROM tblStocks WHERE ISNULL(BranchID,0) = @b)";
            return "";
        }
        /// <summary>
        /// Blocked flag as an int, or the constant 0 when the column is absent, so every serial
        /// then counts as free.
        /// </summary>
        private static string Blocked(Ctx c, string a) { return c.Se.Contains("Blocked") ? "ISNULL(CONVERT(int," + a + ".Blocked),0)" : "0"; }

        /// <summary>
        /// Stores per item an array of free count, blocked count and age in m.SerialCnt, then
        /// optionally loads the vehicle-linked serial rows.
        /// </summary>
        private static async Task SerialStockAsync(SqlConnection conn, Ctx c, Model m)
        {
            if (!c.HasSerial || !c.Se.Contains("IID")) return;
            // Age is the largest day count from SDate1 to @t1 minus one, so a serial dated one day
            // before @t1 gives 1 − 1 = 0; without SDate1 it is −1, and the reader clamps anything
            // lower up to −1.
            string age = c.Se.Contains("SDate1") ? "MAX(DATEDIFF(day, s.SDate1, @t1) - 1)" : "-1";
            string sql = "SELECT s.MID, SUM(CASE WHEN " + Blocked(c, "s") + " = 1 THEN 0 ELSE 1 END) AS N, SUM(CASE WHEN " + Blocked(c, "s") + " = 1 THEN 1 ELSE 0 END) AS R, " + age + " AS Age FROM tblMatSerial s WHERE " + SerialInStockWhere(c, "s") + SerialScope(c, "s") + " GROUP BY s.MID";
            // If the count query fails the method returns, so the vehicle step is skipped as well.
            try
            {
                using (var cmd = Cmd(conn, sql, c)) using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    { int mid = I(r, "MID"); if (m.Mats.ContainsKey(mid)) m.SerialCnt[mid] = new[] { I(r, "N"), I(r, "R"), Math.Max(-1, I(r, "Age")) }; }
            }
            catch (SqlException) { return; }

            // sales extras (optional tables only)
            if (!c.Ex.Contains("tblDlrVehicle.Serial") || !c.Se.Contains("Serial")) return;
            // HasVehicles is set before the call and reset if the query fails, so it stays true
            // only when the vehicle rows loaded.
            m.HasVehicles = true;
            // mid 0 applies no item filter, and vehiclesOnly makes the join inner, so only serials
            // with a matching vehicle row come back.
            try { m.Vehicles = await SerialRowsAsync(conn, c, m, 0, true).ConfigureAwait(false); }
            catch (SqlException) { m.HasVehicles = false; }
        }

        /// <summary>In-stock serial rows: all of an item's, or only the ones attached to a vehicle.</summary>
        private static async Task<List<StkAnaSerial>> SerialRowsAsync(SqlConnection conn, Ctx c, Model m, int mid, bool vehiclesOnly)
        {
            var outv = new List<StkAnaSerial>();
            // The vehicle join and columns are used only when both tables carry Serial; otherwise
            // every vehicle field is '' and IsV is 0.
            bool hasV = c.Ex.Contains("tblDlrVehicle.Serial") && c.Se.Contains("Serial");
            // Each vehicle column is read as text of up to 60 characters, or '' when that column
            // is absent.
            Func<string, string> vc = col => hasV && c.Ex.Contains("tblDlrVehicle." + col) ? ("ISNULL(CONVERT(nvarchar(60), v." + col + "),'')") : "''";
            // At most 500 rows, oldest SDate1 first when that column exists; both Serial sides use
            // DATABASE_DEFAULT collation so the comparison does not fail on columns with different
            // collations.
            string sql =
                "SELECT TOP 500 s.MID, " + (c.Se.Contains("WID") ? "ISNULL(s.WID,0)" : "0") + " AS WID, " +
                (c.Se.Contains("Serial") ? "ISNULL(CONVERT(nvarchar(100), s.Serial),'')" : "''") + " AS Serial, " +
                (c.Se.Contains("SDate1") ? "s.SDate1" : "CAST(NULL AS datetime)") + " AS D1, " + Blocked(c, "s") + " AS Bl, " +
                (hasV ? "CASE WHEN v.Serial IS NULL THEN 0 ELSE 1 END" : "0") + " AS IsV, " +
                vc("ModelYear") + " AS MY, " + vc("ExtColor") + " AS Col, " + vc("PlateNo") + " AS Plate, " + vc("EngineNo") + " AS Eng" +
                " FROM tblMatSerial s " + (hasV ? ((vehiclesOnly ? "JOIN" : "LEFT JOIN") + " tblDlrVehicle v ON v.Serial COLLATE DATABASE_DEFAULT = s.Serial COLLATE DATABASE_DEFAULT ") : "") +
                " WHERE " + SerialInStockWhere(c, "s") + SerialScope(c, "s") + (mid > 0 ? " AND s.MID = @mid" : "") +
                " ORDER BY " + (c.Se.Contains("SDate1") ? "s.SDate1" : "s.MID");
            using (var cmd = Cmd(conn, sql, c))
            {
                // @mid is bound every time, even when mid is 0 and the SQL does not reference it.
                cmd.Parameters.Add("@mid", SqlDbType.Int).Value = mid;
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int midx = I(r, "MID");
                        // Rows for unloaded items are skipped, which also guarantees mm is found
                        // whenever no built row exists.
                        if (!m.Mats.ContainsKey(midx)) continue;
                        var d1 = Dt(r, "D1");
                        // No and Name come from the built row when there is one, else from the
                        // Mat, using the same ANa/ENa-style language preference.
                        StkAnaRow row; m.Rows.TryGetValue(midx, out row);
                        Mat mm; m.Mats.TryGetValue(midx, out mm);
                        // AgeDays counts days from SDate1's date to c.To, floored at 0, or −1
                        // without a date.
                        outv.Add(new StkAnaSerial
                        {
                            Mid = midx, No = row != null ? row.No : mm.No, Name = row != null ? row.Name : (c.Ar ? (mm.ArName != "" ? mm.ArName : mm.EnName) : (mm.EnName != "" ? mm.EnName : mm.ArName)),
                            Wid = I(r, "WID"), Stock = StockName(m, I(r, "WID")), Serial = S(r, "Serial"), Date = IsoN(d1), AgeDays = d1.HasValue ? Math.Max(0, (c.To - d1.Value.Date).Days) : -1,
                            Reserved = I(r, "Bl") == 1, IsVehicle = I(r, "IsV") == 1, ModelYear = S(r, "MY"), Color = S(r, "Col"), Plate = S(r, "Plate"), EngineNo = S(r, "Eng")
                        });
                    }
            }
            return outv;
        }

        /// <summary>All the serials of one item that are currently in stock (card click "Serials").</summary>
        private static async Task<List<StkAnaSerial>> SerialsOfItemAsync(SqlConnection conn, Ctx c, Model m, StkAnaRow row)
        {
            // Returns an empty list without querying when serials are unsupported or the item
            // shows no in-stock or reserved serials; a failed query also yields an empty list, so
            // callers always get a list.
            if (!c.HasSerial || !c.Se.Contains("IID") || (row.SerialsInStock + row.SerialsReserved) == 0) return new List<StkAnaSerial>();
            try { return await SerialRowsAsync(conn, c, m, row.Mid, false).ConfigureAwait(false); }
            catch (SqlException) { return new List<StkAnaSerial>(); }
        }

        /// <summary>
        /// 12 monthly buckets (YYYY-MM); everything that happened before them is folded into the opening
        /// balance, so the running balance carries on from it.
        /// </summary>
        private static async Task<List<StkAnaMonth>> MonthsAsync(SqlConnection conn, StkAnaRow x, Ctx c)
        {
            // The window is the 12 whole months ending with c.To's month: end is the first day of
            // the following month and first is 12 months before end.
            DateTime monthStart = new DateTime(c.To.Year, c.To.Month, 1), end = monthStart.AddMonths(1), first = end.AddMonths(-12);
            string qty = "(ISNULL(m.Quant,0) + " + c.M("Ch") + ")";
            // Types in the first list add stock, those in the second remove it, and any other type
            // counts as neither.
            string sign = "(CASE WHEN m.IType IN (20,23,32,38,40,42,120) THEN 1 WHEN m.IType IN (21,22,33,39,41,43,122) THEN -1 ELSE 0 END)";
            // Movements before the window all fall into the '0000-00' group, whose net becomes the
            // opening balance; the rest group by the first 7 characters of style 126, yyyy-MM,
            // matching the map keys.
            string sql = "SELECT CASE WHEN m.VDate < @ms THEN '0000-00' ELSE CONVERT(char(7), m.VDate, 126) END AS Ym, " +
                "SUM(CASE WHEN " + sign + " = 1 THEN " + qty + " ELSE 0 END) AS InQ, SUM(CASE WHEN " + sign + " = -1 THEN " + qty + " ELSE 0 END) AS OutQ" +
                " FROM tblMatMoves m WHERE m.MID = @mid AND " + c.M("DRNoteID") + " = 0 AND " + c.M("IIgnore") + " = 0 AND " + c.M("MKind") + " <> 11 AND " + c.M("IsDelete") + " = 0" +
                " AND m.VDate < @me" + MoveScope(c, "m") + " GROUP BY CASE WHEN m.VDate < @ms THEN '0000-00' ELSE CONVERT(char(7), m.VDate, 126) END";
            var map = new SortedDictionary<string, StkAnaMonth>(StringComparer.Ordinal);
            // Every month of the window gets an entry up front, so months without movement still
            // appear with zeros; ordinal order of yyyy-MM keys is chronological order.
            for (DateTime d = first; d < end; d = d.AddMonths(1)) map[d.ToString("yyyy-MM", CultureInfo.InvariantCulture)] = new StkAnaMonth { Label = d.ToString("yyyy-MM", CultureInfo.InvariantCulture) };
            double open = 0;
            using (var cmd = Cmd(conn, sql, c))
            {
                cmd.Parameters.Add("@mid", SqlDbType.Int).Value = x.Mid;
                cmd.Parameters.Add("@ms", SqlDbType.DateTime).Value = first;
                cmd.Parameters.Add("@me", SqlDbType.DateTime).Value = end;
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        string ym = S(r, "Ym");
                        if (ym == "0000-00") { open = D(r, "InQ") - D(r, "OutQ"); continue; } // pre-window: folded into opening
                        // Groups outside the prepared months are ignored.
                        StkAnaMonth mo; if (!map.TryGetValue(ym, out mo)) continue;
                        mo.In = D(r, "InQ"); mo.Out = D(r, "OutQ");
                    }
            }
            var list = map.Values.ToList();
            // The running total stays unrounded while each month shows it rounded; opening 5 then
            // a month with In 3 and Out 1 gives 7. Leading months with no movement and a near-zero
            // balance are then dropped, but at least one month always remains.
            double bal = open;
            foreach (var mo in list) { bal += mo.In - mo.Out; mo.Balance = R2(bal); mo.In = R2(mo.In); mo.Out = R2(mo.Out); }
            while (list.Count > 1 && list[0].In == 0 && list[0].Out == 0 && Math.Abs(list[0].Balance) < 0.001) list.RemoveAt(0); // drop empty leading months
            return list;
        }

        private static async Task<List<StkAnaParty>> CustomersAsync(SqlConnection conn, int mid, Ctx c)
        {
            // Value multiplies Quant alone by the net price, while quantity also adds c.M("Ch").
            string qty = "(ISNULL(m.Quant,0) + " + c.M("Ch") + ")", val = "(ISNULL(m.Quant,0) * " + c.M("LPrice") + " * (1 - (" + c.M("Dis") + " + " + c.M("Dis2") + ") / 100.0))";
            string sign = "(CASE WHEN m.IType = 23 THEN -1 ELSE 1 END)";
            // The account is the invoice's CSAid when positive, else AIDcredit for type 23 and
            // AIDdebt otherwise; names use MAX because grouping is by account id only.
            string sql = "SELECT TOP 10 k.AID, MAX(ISNULL(a.ANa,'')) AS ANa, MAX(ISNULL(a.ENa,'')) AS ENa, SUM(" + sign + " * " + qty + ") AS Q, SUM(" + sign + " * " + val + ") AS V, MAX(m.VDate) AS LastD FROM tblMatMoves m" +
                " JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType CROSS APPLY (SELECT CASE WHEN " + c.SI("CSAid") + " > 0 THEN " + c.SI("CSAid") + " WHEN s.IType = 23 THEN s.AIDcredit ELSE s.AIDdebt END AS AID) k" +
                " LEFT JOIN tblAccounts a ON a.AID = k.AID" +
                " WHERE m.MID = @mid AND m.IType IN (22,23) AND " + c.M("IsDelete") + " = 0 AND " + c.SI("IsDelete") + " = 0 AND m.VDate >= @f AND m.VDate < @t1" + MoveScope(c, "m") + " GROUP BY k.AID HAVING SUM(" + sign + " * " + val + ") > 0 ORDER BY SUM(" + sign + " * " + val + ") DESC";
            var outv = new List<StkAnaParty>();
            using (var cmd = Cmd(conn, sql, c))
            {
                cmd.Parameters.Add("@mid", SqlDbType.Int).Value = mid;
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        outv.Add(new StkAnaParty { Name = c.Ar ? (S(r, "ANa") != "" ? S(r, "ANa") : S(r, "ENa")) : (S(r, "ENa") != "" ? S(r, "ENa") : S(r, "ANa")), Qty = R2(D(r, "Q")), Value = Math.Round(D(r, "V"), 2), Date = IsoN(Dt(r, "LastD")) });
            }
            return outv;
        }

        private static async Task<List<StkAnaParty>> PurchasesAsync(SqlConnection conn, int mid, Ctx c)
        {
            string price = c.M("LPrice") + " * (1 - (" + c.M("Dis") + " + " + c.M("Dis2") + ") / 100.0)";
            string sql = "SELECT TOP 8 m.VDate, ISNULL(m.Quant,0) AS Q, " + price + " AS P, " +
                " ISNULL(a.ANa,'') AS ANa, ISNULL(a.ENa,'') AS ENa" +
                " FROM tblMatMoves m LEFT JOIN tblBayInvoice b ON b.IID = m.IID AND b.IType = m.IType" +
                " LEFT JOIN tblAccounts a ON a.AID = CASE WHEN " + c.BI("CSAid") + " > 0 THEN " + c.BI("CSAid") + " ELSE b.AIDcredit END" +
                " WHERE m.MID = @mid AND m.IType = 20 AND " + c.M("IsDelete") + " = 0 AND " + c.M("IIgnore") + " = 0 AND " + c.M("LPrice") + " > 0 AND m.VDate < @t1" + MoveScope(c, "m") + " ORDER BY m.VDate DESC, m.VID DESC";
            var outv = new List<StkAnaParty>();
            using (var cmd = Cmd(conn, sql, c))
            {
                cmd.Parameters.Add("@mid", SqlDbType.Int).Value = mid;
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // Value is computed from the unrounded q and p, so q 3 with p 2.333 gives
                        // 7.00, not 3 × 2.33 = 6.99.
                        double q = D(r, "Q"), p = D(r, "P");
                        outv.Add(new StkAnaParty { Name = c.Ar ? (S(r, "ANa") != "" ? S(r, "ANa") : S(r, "ENa")) : (S(r, "ENa") != "" ? S(r, "ENa") : S(r, "ANa")), Qty = R2(q), Price = Math.Round(p, 2), Value = Math.Round(q * p, 2), Date = IsoN(Dt(r, "VDate")) });
                    }
            }
            return outv;
        }

        /// <summary>
        /// A null, empty or whitespace connection string raises ArgumentNullException; otherwise it
        /// is returned unchanged.
        /// </summary>
        private static string Need(string cs)
        {
            if (string.IsNullOrWhiteSpace(cs)) throw new ArgumentNullException("connStr", "Analytics engine needs the company connection string");
            return cs;
        }
        /// <summary>
        /// Unnamed positive ids show as "#" plus the id; 0 or negative ids get a localized label.
        /// </summary>
        private static string StockName(Model m, int wid)
        {
            string n; if (m.Stocks.TryGetValue(wid, out n) && n != "") return n;
            return wid > 0 ? ("#" + wid) : m.C.L("بلا مستودع", "No warehouse");
        }
        private static SqlCommand Cmd(SqlConnection conn, string sql, Ctx c)
        {
            var cmd = new SqlCommand(sql, conn) { CommandTimeout = 300 };
            cmd.Parameters.Add("@f", SqlDbType.DateTime).Value = c.From;
            cmd.Parameters.Add("@t1", SqlDbType.DateTime).Value = c.To1;
            cmd.Parameters.Add("@pf", SqlDbType.DateTime).Value = c.PrevFrom;
            cmd.Parameters.Add("@pt1", SqlDbType.DateTime).Value = c.PrevTo1;
            cmd.Parameters.Add("@b", SqlDbType.Int).Value = c.Branch;
            cmd.Parameters.Add("@w", SqlDbType.Int).Value = c.Stock;
            return cmd;
        }

        /// <summary>
        /// Math.Round with no mode argument rounds midpoints to even.
        /// </summary>
        private static double R2(double v) { return Math.Round(v, 2); }
        private static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Dates are written as invariant yyyy-MM-dd, and a null date becomes an empty string.
        /// </summary>
        private static string IsoN(DateTime? d) { return d.HasValue ? Iso(d.Value) : ""; }
    }
}
