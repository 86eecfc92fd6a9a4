/*
 * Loads and aggregates stock data for the stock analysis page. PortfolioAsync and DetailAsync both
 * turn the request into a Ctx with MakeCtx, open one connection, and build a Model with
 * BuildAsync. They then summarize the rows of that model. DetailAsync keeps the connection open
 * for its further per-item queries, then fills supplier, lot and serial sections from the same
 * model, with BuildFindings last. CategoriesAsync reads the category table on its own connection
 * and flattens it into an indented, depth-first list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    /// <summary>
    /// SQL and aggregation for the Stock Analysis page.
    /// </summary>
    public static partial class StockAnalysisData
    {
        public static Action<string> Trace;

        private const string InTypes  = "20,23,32,38,40,42,120";
        private const string OutTypes = "21,22,33,39,41,43,122";

        public static async Task<StkAnaPortfolio> PortfolioAsync(StkAnaRequest req, bool ar, bool showProfit, string connStr)
        {
            Ctx c = MakeCtx(req, ar, showProfit);
            using (SqlConnection conn = new SqlConnection(Need(connStr)))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                Model m = await BuildAsync(conn, c).ConfigureAwait(false);
                List<StkAnaRow> all = m.Rows.Values.ToList();
                StkAnaSummary sum = Summarize(m, all);
                // Rows are ordered by Value from high to low, and rows with equal Value by
                // NetSales from high to low.
                return new StkAnaPortfolio { Summary = sum, Rows = all.OrderByDescending(r => r.Value).ThenByDescending(r => r.NetSales).ToList() };
            }
        }

        public static async Task<StkAnaDetail> DetailAsync(StkAnaRequest req, bool ar, bool showProfit, string connStr)
        {
            Ctx c = MakeCtx(req, ar, showProfit);
            using (SqlConnection conn = new SqlConnection(Need(connStr)))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                Model m = await BuildAsync(conn, c).ConfigureAwait(false);
                StkAnaRow row;
                // An item not present in the built model returns null instead of a detail.
                if (!m.Rows.TryGetValue(req.Mid, out row)) return null;

                List<StkAnaRow> all = m.Rows.Values.ToList();
                StkAnaDetail d = new StkAnaDetail { Row = row, Summary = Summarize(m, all) };
                // Ranking counts only items with positive net sales. If three items sold and this
                // one is second, Rank is 2 and RankOf is 3. An item with no positive sales gets
                // Rank 0.
                List<StkAnaRow> sellers = all.Where(r => r.NetSales > 0).OrderByDescending(r => r.NetSales).ToList();
                d.RankOf = sellers.Count;
                d.Rank = row.NetSales > 0 ? sellers.FindIndex(r => r.Mid == row.Mid) + 1 : 0;
                double tot = sellers.Sum(r => r.NetSales);
                // Share is this item's net sales over the total of all positive sellers. For
                // example, 50 out of 200 gives 25.
                d.SharePct = tot > 0 && row.NetSales > 0 ? row.NetSales / tot * 100 : 0;
                d.Transfers = d.Summary.Transfers.Where(t => t.Mid == row.Mid).ToList();

                List<Cell> cl;
                // Keeps warehouses whose balance is above 0.001 in size, whose usage is above
                // 0.001, or that have any last movement, so empty rows are dropped.
                if (m.Cells.TryGetValue(row.Mid, out cl))
                    d.Stocks = cl.Where(x => Math.Abs(x.Bal) > 0.001 || x.UseQ > 0.001 || x.LastMove != null).Select(x =>
                    {
                        // Daily demand is non-negative usage spread over the inclusive period
                        // length. For example, 90 used over 90 days gives 1 per day, and a balance
                        // of 30 then covers 30 days. CoverDays is -1 when there is no demand.
                        double dd = Math.Max(0, x.UseQ) / c.Len;
                        return new StkAnaWh
                        {
                            Wid = x.Wid, Name = StockName(m, x.Wid) + (x.Transit ? c.L(" (بالطريق)", " (in transit)") : ""),
                            Balance = R2(x.Bal), NetQty = R2(x.UseQ),
                            DailyDemand = Math.Round(dd, 3),
                            CoverDays = dd > 0 ? Math.Round(Math.Max(0, x.Bal) / dd, 0) : -1,
                            LastSale = x.LastSale != null ? Iso(x.LastSale.Value) : ""
                        };
                    }).OrderByDescending(x => x.Balance).ToList();

                d.Months = await MonthsAsync(conn, row, c).ConfigureAwait(false);
                d.Customers = await CustomersAsync(conn, row.Mid, c).ConfigureAwait(false);
                d.Purchases = await PurchasesAsync(conn, row.Mid, c).ConfigureAwait(false);
                List<SupAgg> sups;
                // Only suppliers with quantity above 0.001 are listed, so the average price V / Q
                // never divides by zero.
                if (m.Sups.TryGetValue(row.Mid, out sups))
                    d.Suppliers = sups.Where(a => a.Q > 0.001).OrderByDescending(a => a.Q).Select(a =>
                        new StkAnaParty { Name = a.Name, Qty = R2(a.Q), Value = Math.Round(a.V, 2), Price = Math.Round(a.V / a.Q, 2), Date = IsoN(a.Last) }).ToList();
                List<StkAnaLot> lots;
                // Lots are sorted first by the rank LotOrder gives their status, then by the
                // ExpDate text compared ordinally.
                if (m.Lots.TryGetValue(row.Mid, out lots))
                    d.Lots = lots.OrderBy(l => LotOrder(l.St)).ThenBy(l => l.ExpDate, StringComparer.Ordinal).ToList();

                d.Serials = await SerialsOfItemAsync(conn, c, m, row).ConfigureAwait(false);

                // Runs after every section is filled, so the findings can read the complete
                // detail.
                BuildFindings(row, d, c);
                return d;
            }
        }

        /// <summary>· The category filter lists the category tree, not just the category names.</summary>
        public static async Task<List<AnaOption>> CategoriesAsync(bool ar, string connStr)
        {
            List<AnaOption> outL = new List<AnaOption>();
            List<Tuple<int, int, string>> cats = new List<Tuple<int, int, string>>();
            using (SqlConnection conn = new SqlConnection(Need(connStr)))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (SqlCommand cmd = new SqlCommand("SELECT CATID, ISNULL(CATPID,0) AS P, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblMatCategory", conn))
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // Uses the name in the requested language and falls back to the other
                        // language when that one is empty.
                        string nm = ar ? (S(r, "ANa") != "" ? S(r, "ANa") : S(r, "ENa")) : (S(r, "ENa") != "" ? S(r, "ENa") : S(r, "ANa"));
                        cats.Add(Tuple.Create(I(r, "CATID"), I(r, "P"), nm));
                    }
            }
            HashSet<int> ids = new HashSet<int>(cats.Select(x => x.Item1));
            // A category whose parent id is unknown or equals its own id is grouped under root 0.
            // Each group's children are sorted by name.
            Dictionary<int, List<Tuple<int, int, string>>> kids = cats.GroupBy(x => ids.Contains(x.Item2) && x.Item2 != x.Item1 ? x.Item2 : 0)
                .ToDictionary(g => g.Key, g => g.OrderBy(x => x.Item3).ToList());
            HashSet<int> seen = new HashSet<int>();
            Action<int, int> walk = null;
            walk = (p, depth) =>
            {
                List<Tuple<int, int, string>> ch;
                // The depth limit of 12 and the seen set stop repeated or runaway descent.
                // Categories that only point to each other in a loop are never reached from root
                // 0, so they are left out.
                if (!kids.TryGetValue(p, out ch) || depth > 12) return;
                foreach (Tuple<int, int, string> x in ch)
                {
                    if (!seen.Add(x.Item1)) continue;
                    // Indents three non-breaking spaces per level, so a category at depth 2 gets
                    // six.
                    outL.Add(new AnaOption { Value = x.Item1.ToString(CultureInfo.InvariantCulture), Text = new string('\u00A0', depth * 3) + x.Item3 });
                    walk(x.Item1, depth + 1);
                }
            };
            walk(0, 0);
            return outL;
        }

        private static Ctx MakeCtx(StkAnaRequest req, bool ar, bool showProfit)
        {
            // · Left empty, the range covers the last three months up to today.
            DateTime today = DateTime.Today, to;
            // To defaults to today. From defaults to three months before To plus one day.
            if (!AiDate.ReqDate(req.To, ar, false, out to)) to = today;
            DateTime from;
            if (!AiDate.ReqDate(req.From, ar, true, out from)) from = to.AddMonths(-3).AddDays(1);
            AiDate.CheckOrder(from, to, ar);
            // Length counts both ends, so a range of a single day gives 1.
            int len = (to - from).Days + 1;
            // Lead and Cover fall back to 14 and 30 when they are outside 1..365. To1 is the
            // exclusive end of the range. PrevFrom to PrevTo1 is the period of equal length just
            // before From.
            return new Ctx
            {
                Ar = ar, ShowProfit = showProfit, Branch = req.Branch, Stock = req.Stock, Cat = req.Cat,
                Lead = req.LeadDays > 0 && req.LeadDays <= 365 ? req.LeadDays : 14,
                Cover = req.CoverDays > 0 && req.CoverDays <= 365 ? req.CoverDays : 30,
                From = from, To = to, To1 = to.AddDays(1), Len = len,
                PrevTo1 = from, PrevFrom = from.AddDays(-len)
            };
        }

        /// <summary>
        /// Accepts only the yyyy-MM-dd form in the invariant culture, after trimming. A null string
        /// fails as empty.
        /// </summary>
        private static bool TryDate(string s, out DateTime d)
        {
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }
    }
}
