/*
 * Computes replenishment figures and a stock status for each item row, loads expiry lots from the
 * database, and builds bilingual (Arabic or English) labels and counts. Plan fills a row's plan
 * fields from its demand, balance and the context's lead time and cover days. It records safety
 * days in the shared model and attaches the most severe finding as the row's note. ExpiryAsync
 * first checks that the expiry table exists, then reads net quantities per item, warehouse, lot
 * and expiry date. It spreads each warehouse's balance over those lots, earliest expiry first, and
 * fills the model's Lots and ExpCell.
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
    public static partial class StockAnalysisData
    {
        /// <summary>
        /// Safety days as a fraction of lead time: "X" gives 0.25, "Z" gives 1.0, and any other
        /// value, null included, gives 0.5.
        /// </summary>
        private static double SafetyFactor(string xyz)
        {
            return xyz == "X" ? 0.25 : xyz == "Z" ? 1.0 : 0.5;
        }

        // ── Replenishment plan ─────────────────────────────────
        private static void Plan(StkAnaRow x, Ctx c, Model m)
        {
            double d = x.DailyDemand;
            // Safety days are lead days times the factor, e.g. lead 10 with "Z" gives 10 days.
            double safety = c.Lead * SafetyFactor(x.Xyz);
            m.SafetyDays[x.Mid] = safety;
            x.SafetyStock  = R2(d * safety);
            // Reorder point is demand over lead plus safety days, e.g. d=2, lead 10, safety 5
            // gives 30; Bmin then acts as a floor.
            x.Rop          = R2(d * (c.Lead + safety));
            if (x.Bmin > x.Rop) x.Rop = x.Bmin;                 // the control floor is never beaten
            // Target adds the cover days, e.g. d=2, lead 10, safety 5, cover 15 gives 60. A
            // positive Bmax caps it, but the cap never drops it below Rop.
            x.Target       = R2(d * (c.Lead + safety + c.Cover));
            if (x.Bmax > 0 && x.Target > x.Bmax) x.Target = Math.Max(x.Rop, x.Bmax);
            // With no demand the target is 0 and Rop may come only from Bmin, so the target is
            // raised to Bmax when that exceeds Rop, otherwise to Rop.
            if (x.Target < x.Rop) x.Target = x.Bmax > x.Rop ? x.Bmax : x.Rop;

            // Negative balances count as zero on hand for order, shortage and excess sizing.
            double ordered = Math.Max(0, x.Balance);
            string st;
            // The first matching branch wins, with 0.001 as the zero tolerance. A zero balance is
            // "out" only if the item had net or consumption quantity, otherwise "idle". "new"
            // needs a first move on or after the period start and, when the data start is known,
            // later than seven days after it.
            if (x.Balance < -0.001) st = "negative";
            else if (x.Balance <= 0.001) st = x.NetQty + x.ConsQty > 0.001 ? "out" : "idle";
            else if ((d > 0 || x.Bmin > 0) && x.Balance <= x.Rop) st = "reorder";
            else if (x.DaysNoSale > 180) st = "dead";
            else if (x.DaysNoSale > 90) st = "stagnant";
            else if (x.FirstMove != "" && string.CompareOrdinal(x.FirstMove, Iso(c.From)) >= 0
                     && (!c.DataStart.HasValue || string.CompareOrdinal(x.FirstMove, Iso(c.DataStart.Value.AddDays(7))) > 0))
                st = "new";
            else if (d <= 0) st = "slow";
            else if (x.CoverDays > c.ExcessCover) st = "excess";
            else st = "healthy";
            x.Status = st;
            x.StatusText = StatusText(st, c.Ar);

            // Only out, reorder or negative rows with demand or a Bmin floor get an order, rounded
            // up, e.g. target 60 and balance 12.5 gives 48.
            if ((st == "out" || st == "reorder" || st == "negative") && (d > 0 || x.Bmin > 0))
            {
                x.OrderQty  = Math.Ceiling(Math.Max(0, x.Target - ordered));
                x.OrderValue = Math.Round(x.OrderQty * x.Cost, 2);
            }
            x.Available = R2(x.Balance - x.Committed);
            // Shortage is committed quantity beyond the non-negative balance; it then raises the
            // order to at least its ceiling.
            x.ShortQty  = x.Committed > 0.001 ? R2(Math.Max(0, x.Committed - ordered)) : 0;
            if (x.ShortQty > 0 && x.OrderQty < x.ShortQty)
            {
                x.OrderQty  = Math.Ceiling(x.ShortQty);
                x.OrderValue = Math.Round(x.OrderQty * x.Cost, 2);
            }

            // Quantity in transit is not counted as tied-up stock. For "excess", the part covered
            // by ExcessCover days of demand is also kept out.
            double excess = Math.Max(0, ordered - Math.Max(0, x.TransitQty));
            if (st == "dead" || st == "stagnant") x.TiedValue = Math.Round(excess * x.Cost, 2);
            else if (st == "excess")
            {
                x.ExcessQty  = R2(Math.Max(0, excess - d * c.ExcessCover));
                x.TiedValue  = Math.Round(x.ExcessQty * x.Cost, 2);
            }
            // Lost sales estimate one lead time of demand at the sale price.
            if (st == "out") x.LostSales = Math.Round(d * c.Lead * x.SalePrice, 2);

            // Demand is rounded only here, after every figure above used the unrounded value.
            x.DailyDemand = Math.Round(d, 3);
            // Profit figures are cleared before the findings are built, so no note is drawn from
            // hidden profit data.
            if (!c.ShowProfit) { x.Profit = 0; x.Margin = 0; x.Gmroi = 0; x.LossValue = 0; }
            // OrderBy is stable, so among findings of equal severity the first one from
            // RowFindings becomes the note.
            var top = RowFindings(x, c).OrderBy(z => SevOrder(z.Sev)).FirstOrDefault();
            x.Note = top != null ? top.Text : "";
            x.NoteSev = top != null ? top.Sev : "";
        }

        private static string MoveScope(Ctx c, string a)
        {
            // A warehouse filter wins over a branch filter, and the branch filter is used only
            // when c.Mv contains "BranchID".
            if (c.Stock > 0) return " AND " + a + ".WID = @w";
            return c.Branch > 0 && c.Mv.Contains("BranchID") ? " AND " + a + ".BranchID = @b" : "";
        }

        private static async Task ExpiryAsync(SqlConnection conn, Ctx c, Model m)
        {
            // Without the expiry table the method returns early and HasLots stays unset.
            using (var chk = new SqlCommand("SELECT CASE WHEN OBJECT_ID('tblMatMovesExpiry') IS NULL THEN 0 ELSE 1 END", conn))
                if (Convert.ToInt32(await chk.ExecuteScalarAsync().ConfigureAwait(false), CultureInfo.InvariantCulture) == 0) return;
            m.HasLots = true;
            string where = c.Stock > 0 ? " AND e.WID = @w" : (c.Branch > 0 && c.Ex.Contains("tblMatMovesExpiry.BranchId") ? " AND e.BranchId = @b" : "");
            string lotCol = c.Ex.Contains("tblMatMovesExpiry.SubCode") ? "ISNULL(CONVERT(nvarchar(100), e.SubCode),'')" : "''";
            string del = c.Ex.Contains("tblMatMovesExpiry.IsDelete") ? "ISNULL(e.IsDelete,0)" : "0";
            // The first IType list adds quantity, the second subtracts it, and other types count
            // zero.
            string net = "SUM(CASE WHEN e.IType IN (20,23,42,32,38) THEN ISNULL(e.Quant,0) WHEN e.IType IN (21,22,43,33,39) THEN -ISNULL(e.Quant,0) ELSE 0 END)";
            string sql = "SELECT e.MID, ISNULL(e.WID,0) AS WID, " + lotCol + " AS Lot, e.ExpDate, " + net + " AS Q "
                       + "FROM tblMatMovesExpiry e JOIN tblMats i ON i.MID = e.MID "
                       + "WHERE " + del + " = 0 AND e.ExpDate IS NOT NULL AND ISNULL(i.Opt2,0) & 16 = 16" + where + " "
                       + "GROUP BY e.MID, ISNULL(e.WID,0), " + lotCol + ", e.ExpDate HAVING " + net + " > 0.001";
            var raw = new Dictionary<string, List<StkAnaLot>>();
            try
            {
                using (var cmd = Cmd(conn, sql, c))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int mid = I(r, "MID");
                        DateTime? ed = Dt(r, "ExpDate");
                        // Rows with no expiry date or for items not loaded in m.Mats are skipped.
                        if (ed == null || !m.Mats.ContainsKey(mid)) continue;
                        // Days are counted from c.To, so a negative value marks an expired lot.
                        int days = (ed.Value.Date - c.To).Days, wid = I(r, "WID");
                        string k = mid + ":" + wid;
                        if (!raw.TryGetValue(k, out var list)) raw[k] = list = new List<StkAnaLot>();
                        list.Add(new StkAnaLot { Mid = mid, Wid = wid, Lot = S(r, "Lot"), ExpDate = Iso(ed.Value.Date), Days = days, Qty = D(r, "Q") });
                        if (days >= 0)
                        {
                            // The "n:" key holds, in slot 0, the earliest unexpired expiry date as
                            // an OLE Automation date, where 0 means not set yet. It shares ExpCell
                            // with the "mid:wid" buckets, and the prefix keeps the keys apart.
                            if (!m.ExpCell.TryGetValue("n:" + mid, out var pn)) m.ExpCell["n:" + mid] = pn = new double[3];
                            double dayOADate = ed.Value.Date.ToOADate();
                            if (pn[0] == 0 || dayOADate < pn[0]) pn[0] = dayOADate;     // the earliest unexpired lot
                        }
                    }
            }
            catch (SqlException) { return; }
            foreach (var kv in raw)
            {
                var ids = kv.Key.Split(':');
                int mid = int.Parse(ids[0], CultureInfo.InvariantCulture), wid = int.Parse(ids[1], CultureInfo.InvariantCulture);
                m.Cells.TryGetValue(mid, out var ce); var cell = ce?.FirstOrDefault(z => z.Wid == wid);
                // A warehouse with no cell or a non-positive balance keeps none of its lots.
                double remaining = cell == null ? 0 : Math.Max(0, cell.Bal);
                var bucket = new double[3];
                // ISO dates sort by ordinal order in date order, so the balance goes to the
                // earliest expiry first, e.g. balance 50 over lots of 30 and 40 keeps 30 and 20.
                // Later lots are dropped.
                foreach (var lot in kv.Value.OrderBy(z => z.ExpDate, StringComparer.Ordinal))
                {
                    if (remaining <= 0.001) break;
                    double q = Math.Min(lot.Qty, remaining); remaining -= q; lot.Qty = R2(q);
                    lot.St = LotStatus(lot.Days); lot.StText = LotStatusText(lot.St, c.Ar);
                    // Slot 0 is expired, slot 1 is 0 to 90 days, and slot 2 is 0 to 30 days, which
                    // is a subset of slot 1.
                    if (lot.Days < 0) bucket[0] += q;
                    else if (lot.Days <= 90) { bucket[1] += q; if (lot.Days <= 30) bucket[2] += q; }
                    if (!m.Lots.TryGetValue(mid, out var lots)) m.Lots[mid] = lots = new List<StkAnaLot>();
                    lots.Add(lot);
                }
                // A bucket is stored only when some quantity is expired or due within 90 days.
                if (bucket[0] > 0 || bucket[1] > 0) m.ExpCell[kv.Key] = bucket;
            }
        }

        /// <summary>
        /// Unknown statuses sort after every known one.
        /// </summary>
        private static int LotOrder(string st)
        { int i = Array.IndexOf(LotStatusOrder, st); return i < 0 ? 9 : i; }

        /// <summary>
        /// Limits are inclusive: day 30 is "d30", day 31 and day 90 are "d90", and day 91 is "ok".
        /// </summary>
        public static string LotStatus(int days)
        { return days < 0 ? "expired" : days <= 30 ? "d30" : days <= 90 ? "d90" : "ok"; }

        public static string LotStatusText(string st, bool ar)
        {
            switch (st)
            {
                case "expired": return ar ? "منتهية" : "Expired";
                case "d30":     return ar ? "قريبة (30 يوماً)" : "Near (30 days)";
                case "d90":     return ar ? "خلال 90 يوماً" : "Within 90 days";
                default:        return ar ? "سليمة" : "Valid";
            }
        }

        /// <summary>
        /// A negative age gives an empty key, which AgeLabel turns into an empty label.
        /// </summary>
        public static string AgeKey(int days)
        { return days < 0 ? "" : days <= 30 ? "a30" : days <= 60 ? "a60" : days <= 90 ? "a90" : days <= 180 ? "a180" : "a181"; }

        public static string AgeLabel(string key, bool ar)
        {
            switch (key)
            {
                case "a30":  return ar ? "0 - 30 يوماً" : "0 - 30 days";
                case "a60":  return ar ? "31 - 60 يوماً" : "31 - 60 days";
                case "a90":  return ar ? "61 - 90 يوماً" : "61 - 90 days";
                case "a180": return ar ? "91 - 180 يوماً" : "91 - 180 days";
                case "a181": return ar ? "أكثر من 180 يوماً" : "Over 180 days";
                default:     return "";
            }
        }

        public static string StatusText(string st, bool ar)
        {
            switch (st)
            {
                case "negative": return ar ? "رصيد سالب" : "Negative";
                case "out":      return ar ? "نافد" : "Out of stock";
                case "reorder":  return ar ? "أعد الطلب" : "Reorder";
                case "dead":     return ar ? "ميت" : "Dead";
                case "stagnant": return ar ? "راكد" : "Stagnant";
                case "new":      return ar ? "جديد" : "New";
                case "slow":     return ar ? "بطيء" : "Slow";
                case "excess":   return ar ? "فائض" : "Excess";
                case "healthy":  return ar ? "سليم" : "Healthy";
                // The default covers "idle" and any unknown status.
                default:         return ar ? "بلا رصيد ولا طلب" : "Idle";
            }
        }

        /// <summary>
        /// Lower values sort first, so "bad" findings come before "warn", then "good", then any
        /// others.
        /// </summary>
        private static int SevOrder(string s) { return s == "bad" ? 0 : s == "warn" ? 1 : s == "good" ? 2 : 3; }

        // ── Wording ───────────────────────────────────────────
        private static string Ltr(string d) { return string.IsNullOrEmpty(d) ? d : "\u2066" + d + "\u2069"; }
        private static string N(double v) { return v.ToString("#,##0", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Values within 0.005 of a whole number show no decimals, e.g. 3.004 gives "3", while 3.25
        /// gives "3.25".
        /// </summary>
        private static string Q(double v) { return Math.Abs(v - Math.Round(v)) < .005 ? N(v) : v.ToString("#,##0.##", CultureInfo.InvariantCulture); }
        /// <summary>
        /// The sign is dropped, e.g. -12.34 gives "12.3%".
        /// </summary>
        private static string P(double v) { return Math.Abs(v).ToString("0.#", CultureInfo.InvariantCulture) + "%"; }

        private static string Cnt(Ctx c, int n, string one, string two, string few, string many, string en1, string enN)
        {
            if (!c.Ar) return n + " " + (n == 1 ? en1 : enN);
            // In Arabic, 1 and 2 use their own words with no numeral. When n mod 100 is 3 to 10
            // the "few" form is used, e.g. 5 or 103, and any other n uses "many", e.g. 0 or 11.
            return n == 1 ? one : n == 2 ? two : (n % 100 >= 3 && n % 100 <= 10) ? n + " " + few : n + " " + many;
        }
        private static string Items(Ctx c, int n) { return Cnt(c, n, "مادة واحدة", "مادتان", "مواد", "مادة", "item", "items"); }
        private static string Days(Ctx c, int n)  { return Cnt(c, n, "يوماً واحداً", "يومين", "أيام", "يوماً", "day", "days"); }
    }
}
