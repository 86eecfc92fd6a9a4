/*
 * Builds the breakdowns, notes, health score and time series for the sales analysis. Dims and
 * DimsByText fold the model's invoices, or its items when byGroup is set, into one row per key.
 * Finish turns each row's sums into ratios and a note, comparing them with the summary s, whose
 * NetSales, DiscPct, ReturnPct and Margin must already be filled in. DimNote and ItemNote return
 * the single highest-priority remark, and Health scores the summary out of 100. MonthsAsync,
 * BandsAsync and PairsAsync query an open connection, all shaped by the flags on the model's Ctx
 * (m.C).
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
    /// تحليل حركة المبيعات. داخل فئة SalesAnalysisData (tblMatMoves ⋈ tblSaleInvoice، رؤوساً معاً كان
    /// أو أسطراً فقط) لأنه يستعمل كل وسائلها.
    /// </summary>
    public static partial class SalesAnalysisData
    {
        #region أدوات

        /// <summary>بنود مجمّعة بحسب مفتاح من الفاتورة أو بحسب مجموعة المادة، مرتّبة بالصافي تنازلياً</summary>
        private static List<LormetroAnaDim> Dims(Model m, Func<Inv,int> key, Func<Inv,string> name, int? take, LormetroAnaSummary s, Func<LormetroAnaItem,LormetroAnaItem> a, bool byGroup = false)
        {
            Ctx c = m.C;
            var list = new List<LormetroAnaDim>();
            // The group path ignores key, name and take and sums item fields by GroupId; Invoices,
            // ReturnInvoices, Customers and the per-invoice averages stay at their defaults, and
            // no group is skipped.
            if (byGroup)
            {
                foreach (IGrouping<int,LormetroAnaItem> g in m.Items.GroupBy(x => x.GroupId))
                {
                    // The group name comes from the group's first item; a null or empty name is
                    // replaced by the result of c.L with the no-category pair.
                    string gn = g.First().Group ?? "";
                    LormetroAnaDim d = new LormetroAnaDim { Id = g.Key, Name = gn == "" ? c.L("بلا مجموعة","No category") : gn,
                        Items = g.Count(x => x.Qty > 0.0005),
                        Gross = g.Sum(x => x.Gross), Net = g.Sum(x => x.Net), PrevNet = g.Sum(x => x.PrevNet),
                        Returns = g.Sum(x => x.Returns), Profit = g.Sum(x => x.Profit),
                        LossLines = g.Sum(x => x.LossLines), BelowListLines = g.Sum(x => x.BelowListLines) };
                    Finish(d, s, c);
                    list.Add(d);
                }
                // Every group is returned, sorted by net; take does not apply here.
                return list.OrderByDescending(d => d.Net).ToList();
            }

            // agg holds the running totals per key, and nm holds the display name for the same
            // key.
            Dictionary<int,Agg> agg = new Dictionary<int,Agg>();
            Dictionary<int,string> nm = new Dictionary<int,string>();
            foreach (Inv v in m.Invs)
            {
                int k = key(v);
                // The name is captured only from the first invoice seen with a key, so a later
                // invoice with the same key but a different name does not change it.
                if (!agg.TryGetValue(k, out Agg ag)) { ag = new Agg(); agg[k] = ag; nm[k] = name(v); }
                ag.Add(v);
            }
            foreach (KeyValuePair<int,Agg> kv in agg)
            {
                Agg ag = kv.Value;
                // يُهمل البند الذي لا فواتير له ولا مرتجعات ولا صافي في الفترة السابقة
                if (ag.Inv == 0 && ag.RetInv == 0 && Math.Abs(ag.PrevNet) < RecEps) continue;
                LormetroAnaDim d = new LormetroAnaDim
                {
                    Id = kv.Key, Name = nm[kv.Key],
                    Gross = ag.Gross, Net = ag.Net, PrevNet = ag.PrevNet,
                    Returns = ag.Ret, Profit = ag.Prof,
                    Invoices = ag.Inv, ReturnInvoices = ag.RetInv, Customers = ag.Cust.Count,
                    LossLines = ag.LossLn, BelowListLines = ag.BelowLn, EditedInvoices = ag.Edited,
                    AvgBasket = ag.Inv > 0 ? (ag.Net + ag.Ret) / ag.Inv : 0,
                    LinesPerInvoice = ag.Inv > 0 ? (double)ag.Lines / ag.Inv : 0,
                    EditedPct = ag.Inv > 0 ? 100.0 * ag.Edited / ag.Inv : 0
                };
                Finish(d, s, c);
                list.Add(d);
            }
            list = list.OrderByDescending(d => d.Net).ToList();
            // take is applied after sorting, so it keeps the top N rows by net.
            return take.HasValue ? list.Take(take.Value).ToList() : list;
        }

        /// <summary>بنود مجمّعة بحسب عمود نصّي في الفاتورة. القيم الفارغة تُجمع في بند واحد اسمه empty ورقمه صفر</summary>
        private static List<LormetroAnaDim> DimsByText(Model m, Func<Inv,string> key, string empty, LormetroAnaSummary s)
        {
            Ctx c = m.C;
            // Keys compare case-insensitively, so "Cash" and "cash" share one bucket; the spelling
            // seen first becomes the Name.
            Dictionary<string,Agg> agg = new Dictionary<string,Agg>(StringComparer.OrdinalIgnoreCase);
            foreach (Inv v in m.Invs)
            {
                string k = (key(v) ?? "").Trim();
                // Blank or whitespace-only values go to the bucket named by empty, as does any
                // real value equal to it ignoring case.
                if (k.Length == 0) k = empty;
                if (!agg.TryGetValue(k, out Agg ag)) { ag = new Agg(); agg[k] = ag; }
                ag.Add(v);
            }
            var list = new List<LormetroAnaDim>();
            int next = 0;
            foreach (KeyValuePair<string,Agg> kv in agg)
            {
                Agg ag = kv.Value;
                if (ag.Inv == 0 && ag.RetInv == 0 && Math.Abs(ag.PrevNet) < RecEps) continue;
                LormetroAnaDim d = new LormetroAnaDim
                {
                    Id = kv.Key == empty ? 0 : ++next,
                    Name = kv.Key,
                    Gross = ag.Gross, Net = ag.Net, PrevNet = ag.PrevNet,
                    Returns = ag.Ret, Profit = ag.Prof,
                    Invoices = ag.Inv, ReturnInvoices = ag.RetInv, Customers = ag.Cust.Count,
                    LossLines = ag.LossLn, BelowListLines = ag.BelowLn, EditedInvoices = ag.Edited,
                    AvgBasket = ag.Inv > 0 ? (ag.Net + ag.Ret) / ag.Inv : 0,
                    LinesPerInvoice = ag.Inv > 0 ? (double)ag.Lines / ag.Inv : 0,
                    EditedPct = ag.Inv > 0 ? 100.0 * ag.Edited / ag.Inv : 0
                };
                Finish(d, s, c);
                list.Add(d);
            }
            return list.OrderByDescending(d => d.Net).ToList();
        }

        /// <summary>
        /// يحسب النسب والملاحظة من القيم المجمّعة. التقريب أخير وواحد لكل ناتج: لا يُقرّب المدخل
        /// ثم تحسب عليه نسبة.
        /// </summary>
        private static void Finish(LormetroAnaDim d, LormetroAnaSummary s, Ctx c)
        {
            // Discount is derived from the unrounded gross and net before anything else reads it.
            d.Discount = d.Gross - d.Net;
            // Example: Gross 1000, Net 920 gives Discount 80 and DiscPct 8.
            d.DiscPct = d.Gross > RecEps ? d.Discount / d.Gross * 100 : 0;
            double poss = d.Net + d.Returns;
            // Returns are measured against net plus returns, e.g. Net 900, Returns 100 gives 10.
            d.ReturnPct = poss > RecEps ? d.Returns / poss * 100 : 0;
            d.Margin = d.Net > RecEps ? d.Profit / d.Net * 100 : 0;
            // A row with non-positive net gets Share 0 even when the summary's net is positive.
            d.Share = s.NetSales > RecEps && d.Net > 0 ? d.Net / s.NetSales * 100 : 0;
            // لا اتجاه بلا صافٍ في الفترة السابقة أو إذا كانت الفترة السابقة ناقصة
            d.HasTrend = d.PrevNet > RecEps && !c.PrevPartial;
            // Example: PrevNet 800, Net 1000 gives TrendPct 25.
            d.TrendPct = d.HasTrend ? (d.Net - d.PrevNet) / d.PrevNet * 100 : 0;

            // The note is built before rounding, so DimNote's thresholds see exact figures; moving
            // this below the rounding lines would let rounded values flip a comparison.
            d.Note = DimNote(d, s, c);

            d.Gross = R2(d.Gross); d.Net = R2(d.Net); d.PrevNet = R2(d.PrevNet);
            d.Discount = R2(d.Discount); d.DiscPct = R1(d.DiscPct);
            d.Returns = R2(d.Returns); d.ReturnPct = R1(d.ReturnPct);
            d.Profit = R2(d.Profit); d.Margin = R1(d.Margin);
            d.AvgBasket = R2(d.AvgBasket); d.LinesPerInvoice = R1(d.LinesPerInvoice);
            d.Share = R1(d.Share); d.TrendPct = R1(d.TrendPct); d.EditedPct = R1(d.EditedPct);
        }

        /// <summary>أهم ملاحظة في البند، مرتّبة من الأعلى تبعةً إلى الأدنى</summary>
        private static string DimNote(LormetroAnaDim d, LormetroAnaSummary s, Ctx c)
        {
            // With Invoices still 0, as on the group path, a row with positive net passes this
            // check but can never get the loss-lines note below.
            if (d.Invoices == 0 && d.Net <= RecEps) return "";
            // The bar is the larger of 5 and twice the company rate: a company rate of 4 needs 8,
            // while a company rate of 2 still needs 5.
            if (d.Net > RecEps && d.DiscPct >= Math.Max(5, s.DiscPct * 2) && d.Discount > RecEps)
                return c.L("يخصم " + P(d.DiscPct) + " مقابل معدّل " + P(s.DiscPct) + " للشركة",
                           "Discounts " + P(d.DiscPct) + " vs the company's " + P(s.DiscPct));
            if (d.ReturnPct >= Math.Max(5, s.ReturnPct * 2) && d.Returns > RecEps)
                return c.L("مرتجعاته " + P(d.ReturnPct) + " مقابل " + P(s.ReturnPct) + " للشركة",
                           "Returns " + P(d.ReturnPct) + " vs the company's " + P(s.ReturnPct));
            // The margin note needs a company margin above 0.5 and a row margin under 60% of it,
            // e.g. company 20 flags rows below 12.
            if (c.ShowProfit && d.Net > RecEps && s.Margin > 0.5 && d.Margin < s.Margin * 0.6)
                return c.L("هامشه " + P(d.Margin) + " دون معدّل الشركة " + P(s.Margin),
                           "Margin " + P(d.Margin) + " below the company's " + P(s.Margin));
            // Loss lines must reach at least 3 and at least 5% of invoices, e.g. 200 invoices need
            // 10.
            if (c.ShowProfit && d.LossLines > 0 && d.Invoices > 0 && d.LossLines >= Math.Max(3, d.Invoices * 0.05))
                return c.L(d.LossLines + " سطراً بيعت بخسارة", d.LossLines + " lines sold at a loss");
            // The previous-period trend notes need a move of 25 or more in either direction, and
            // they come last, below cost and price problems.
            if (d.HasTrend && d.TrendPct <= -25)
                return c.L("تراجع " + P(-d.TrendPct) + " عن الفترة السابقة",
                           "Down " + P(-d.TrendPct) + " vs the previous period");
            if (d.HasTrend && d.TrendPct >= 25)
                return c.L("نمو " + P(d.TrendPct) + " عن الفترة السابقة",
                           "Up " + P(d.TrendPct) + " vs the previous period");
            return "";
        }

        /// <summary>أهم ملاحظة في المادة، مرتّبة من الأعلى تبعةً إلى الأدنى</summary>
        private static string ItemNote(LormetroAnaItem x, Ctx c)
        {
            // Missing cost is checked first, since it makes every later profit-based figure
            // unreliable; profit notes appear only when ShowProfit is set.
            if (c.ShowProfit && x.MissingCostQty > 0.0005)
                return c.L("بيع " + Q(x.MissingCostQty) + " بلا كلفة مسجّلة؛ الربح غير موثوق",
                           Q(x.MissingCostQty) + " sold without a recorded cost; profit unreliable");
            // LossValue is negative for a loss, so it is negated for display.
            if (c.ShowProfit && x.LossLines > 0 && x.LossValue < -0.005)
                return c.L(x.LossLines + " سطراً بخسارة " + N(-x.LossValue),
                           x.LossLines + " lines at a loss of " + N(-x.LossValue));
            if (x.ZeroLines > 0)
                return c.L(x.ZeroLines + " سطراً بسعر صفر", x.ZeroLines + " zero-price lines");
            // Below-list lines must reach at least 3 and at least 30% of invoices, e.g. 20
            // invoices need 6.
            if (x.BelowListLines > 0 && x.Qty > 0.0005 && x.BelowListLines >= Math.Max(3, x.Invoices * 0.3) && x.BelowListValue > RecEps)
                return c.L("بيع دون سعر القائمة في " + x.BelowListLines + " سطراً بتنازل " + N(x.BelowListValue),
                           "Sold below list price in " + x.BelowListLines + " lines, giving up " + N(x.BelowListValue));
            // Unlike DimNote, item thresholds are fixed numbers rather than relative to the
            // company summary: 15 for returns and discount, -30 and +50 for trend.
            if (x.ReturnPct >= 15 && x.Returns > RecEps)
                return c.L("مرتجعاته " + P(x.ReturnPct) + " من مبيعه", "Returns " + P(x.ReturnPct) + " of its sales");
            if (x.DiscPct >= 15 && x.Discount > RecEps)
                return c.L("خصم " + P(x.DiscPct) + " من قيمته", "Discounted " + P(x.DiscPct) + " of its value");
            if (x.HasTrend && x.TrendPct <= -30)
                return c.L("تراجع " + P(-x.TrendPct) + " عن الفترة السابقة",
                           "Down " + P(-x.TrendPct) + " vs the previous period");
            if (x.HasTrend && x.TrendPct >= 50)
                return c.L("نمو " + P(x.TrendPct) + " عن الفترة السابقة",
                           "Up " + P(x.TrendPct) + " vs the previous period");
            // Class A is reported only when no problem or trend note applies.
            if (x.Abc == "A")
                return c.L("من الفئة A: " + P(x.Share) + " من المبيعات", "Class A: " + P(x.Share) + " of sales");
            return "";
        }

        /// <summary>تقريب قيم المادة للعرض</summary>
        private static void Round(LormetroAnaItem x)
        {
            // Quantity and money fields pass through R2 and percentage fields through R1, except
            // Share, which uses R2; line counts are left as they are.
            x.Qty = R2(x.Qty); x.RetQty = R2(x.RetQty); x.NetQty = R2(x.NetQty);
            x.Gross = R2(x.Gross); x.Discount = R2(x.Discount); x.DiscPct = R1(x.DiscPct);
            x.Returns = R2(x.Returns); x.ReturnPct = R1(x.ReturnPct);
            x.Net = R2(x.Net); x.PrevNet = R2(x.PrevNet); x.TrendPct = R1(x.TrendPct);
            x.Cogs = R2(x.Cogs); x.Profit = R2(x.Profit); x.Margin = R1(x.Margin);
            x.AvgPrice = R2(x.AvgPrice); x.ListPrice = R2(x.ListPrice);
            x.Share = R2(x.Share); x.CumShare = R1(x.CumShare);
            x.LossValue = R2(x.LossValue); x.MissingCostQty = R2(x.MissingCostQty); x.BelowListValue = R2(x.BelowListValue);
        }

        /// <summary>تقريب قيم الملخّص للعرض</summary>
        private static void RoundSummary(LormetroAnaSummary s)
        {
            // Integer fields such as Health and the counts are not touched here.
            s.GrossSales = R2(s.GrossSales); s.Discount = R2(s.Discount); s.DiscPct = R1(s.DiscPct);
            s.Sales = R2(s.Sales); s.Returns = R2(s.Returns); s.ReturnPct = R1(s.ReturnPct);
            s.NetSales = R2(s.NetSales); s.PrevNetSales = R2(s.PrevNetSales); s.TrendPct = R1(s.TrendPct);
            s.Tax = R2(s.Tax); s.Cogs = R2(s.Cogs);
            s.Profit = R2(s.Profit); s.PrevProfit = R2(s.PrevProfit);
            s.Margin = R1(s.Margin); s.PrevMargin = R1(s.PrevMargin);
            s.AvgBasket = R2(s.AvgBasket); s.PrevAvgBasket = R2(s.PrevAvgBasket);
            s.LinesPerInvoice = R1(s.LinesPerInvoice);
            s.Top20Share = R1(s.Top20Share); s.TopCustomerShare = R1(s.TopCustomerShare); s.TopItemShare = R1(s.TopItemShare);
            s.LossValue = R2(s.LossValue);
            s.MissingCostQty = R2(s.MissingCostQty); s.MissingCostShare = R1(s.MissingCostShare);
            s.BelowListValue = R2(s.BelowListValue); s.BelowListShare = R1(s.BelowListShare);
            s.EditedPct = R1(s.EditedPct); s.CashShare = R1(s.CashShare);
            s.HeadLineDiff = R2(s.HeadLineDiff); s.HeadNet = R2(s.HeadNet); s.LineNet = R2(s.LineNet);
            s.DailyAvg = R2(s.DailyAvg);
        }

        /// <summary>درجة صحّة المبيعات من 0 إلى 100، أو -1 إذا لم يكفِ النشاط للحكم</summary>
        private static void Health(LormetroAnaSummary s, Ctx c)
        {
            // Health -1 marks no verdict, given when activity is low or net sales are not
            // positive.
            if (c.LowActivity || s.NetSales <= RecEps)
            {
                s.Health = -1;
                s.HealthText = c.L("لا حكم", "No verdict");
                return;
            }
            // موقع القيمة بين الحدّ السيئ والحدّ الجيد، محصوراً بين 0 و1 أياً كان اتجاههما
            Func<double,double,double,double> score = (v, bad, good) => good > bad
                ? Math.Max(0, Math.Min(1, (v - bad) / (good - bad)))
                : Math.Max(0, Math.Min(1, (bad - v) / (bad - good)));
            double total = 0;
            // The weights sum to 100: 25 for margin and 15 for each of the five other measures.
            total += 25 * score(s.Margin, 5, 30);
            // Without a trend, a fixed 10 of the 15 points is granted.
            total += s.HasTrend ? 15 * score(s.TrendPct, -20, 5) : 10;
            total += 15 * score(s.DiscPct, 10, 2);
            total += 15 * score(s.ReturnPct, 10, 2);
            // Total lines are estimated as invoices times lines per invoice, each floored at 1:
            // 100 invoices at 4 lines with 8 loss lines gives 2.
            double lossPct = s.Invoices > 0 ? 100.0 * s.LossLines / Math.Max(1, s.Invoices * Math.Max(1, s.LinesPerInvoice)) : 0;
            // The worse of the loss share and the missing-cost share is scored, from 5 as bad to
            // 0.5 as good.
            total += 15 * score(Math.Max(lossPct, s.MissingCostShare), 5, 0.5);
            total += 15 * score(s.TopCustomerShare, 50, 15);
            s.Health = (int)Math.Round(total);
            // 75 and above is strong, 50 to 74 moderate, below 50 weak.
            s.HealthText = s.Health >= 75 ? c.L("قوية", "Strong") : s.Health >= 50 ? c.L("متوسطة", "Moderate") : c.L("ضعيفة", "Weak");
        }
        #endregion

        #region سلاسل

        /// <summary>صافي الأشهر الاثني عشر المنتهية بشهر نهاية الفترة، والشهر غير المكتمل معلَّم</summary>
        private static async Task<List<LormetroAnaMonth>> MonthsAsync(SqlConnection conn, Model m)
        {
            Ctx c = m.C;
            // When c.Mids is set, lines are limited to the materials in the session temp table
            // #mids, which must already exist on conn.
            string mids = c.Mids == null ? "" : " JOIN #mids k ON k.MID = m.MID";
            // The window starts on the first of the month eleven months before c.To's month, so
            // twelve calendar months end with the month of To.
            DateTime start = new DateTime(c.To.Year, c.To.Month, 1).AddMonths(-11);
            string qty = "ISNULL(m.Quant,0)";
            string gross = "(" + qty + " * ISNULL(m.LPrice,0))";
            // Example: quantity 2 at price 50 with Dis 10 and Dis2 5 gives gross 100 and net 85.
            string net = "(" + gross + " * (1 - (" + c.M("Dis") + " + " + c.M("Dis2") + ") / 100.0))";
            string prof = c.M("RowProfit");
            // c.Head selects invoice-header totals; otherwise amounts are built from tblMatMoves
            // lines. Either way, rows matching c.Sale add and other types subtract, Ret sums only
            // type 23 as a positive amount, and Inv counts sale invoices only.
            string sql = c.Head
                ? "SELECT CONVERT(char(7), s.IDate, 126) AS Ym, " +
                  " SUM(CASE WHEN " + c.Sale("s") + " THEN 1 ELSE -1 END * (ISNULL(s.Total,0) - ISNULL(s.Dis,0))) AS Net, " +
                  " SUM(CASE WHEN " + c.Sale("s") + " THEN 1 ELSE -1 END * ISNULL(s.Total,0)) AS Gross, " +
                  " SUM(CASE WHEN s.IType = 23 THEN ISNULL(s.Total,0) - ISNULL(s.Dis,0) ELSE 0 END) AS Ret, " +
                  " SUM(CASE WHEN " + c.Sale("s") + " THEN 1 ELSE -1 END * ISNULL(s.Profit,0)) AS Prof, " +
                  " SUM(CASE WHEN " + c.Sale("s") + " THEN 1 ELSE 0 END) AS Inv" +
                  " FROM tblSaleInvoice s WHERE ISNULL(s.IsDelete,0) = 0 AND " + c.Types("s") +
                  " AND s.IDate >= @ms AND s.IDate < @t1" +
                  (c.Branch > 0 ? " AND ISNULL(s.BranchID,0) = @b" : "") +
                  " GROUP BY CONVERT(char(7), s.IDate, 126)"
                : "SELECT CONVERT(char(7), m.VDate, 126) AS Ym, " +
                  " SUM(CASE WHEN " + c.Sale("m") + " THEN " + net + " ELSE -" + net + " END) AS Net, " +
                  " SUM(CASE WHEN " + c.Sale("m") + " THEN " + gross + " ELSE -" + gross + " END) AS Gross, " +
                  " SUM(CASE WHEN m.IType = 23 THEN " + net + " ELSE 0 END) AS Ret, " +
                  " SUM(CASE WHEN " + c.Sale("m") + " THEN " + prof + " ELSE -" + prof + " END) AS Prof, " +
                  " COUNT(DISTINCT CASE WHEN " + c.Sale("m") + " THEN m.IID END) AS Inv" +
                  " FROM tblMatMoves m JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType" + mids +
                  LineWhere(c, false) + " AND m.VDate >= @ms AND m.VDate < @t1" +
                  " GROUP BY CONVERT(char(7), m.VDate, 126)";

            var got = new Dictionary<string,LormetroAnaMonth>();
            using (SqlCommand cmd = Cmd(conn, sql, c))
            {
                // Only @ms is bound here; CONVERT style 126 cut to char(7) yields a yyyy-MM key
                // that matches the one built in the loop below.
                cmd.Parameters.Add("@ms", SqlDbType.DateTime).Value = start;
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        got[S(r, "Ym")] = new LormetroAnaMonth { Label = S(r, "Ym"), Net = R2(D(r, "Net")), Profit = R2(D(r, "Prof")),
                            Returns = R2(D(r, "Ret")), Discount = R2(D(r, "Gross") - D(r, "Net")), Invoices = I(r, "Inv") };
            }

            var list = new List<LormetroAnaMonth>();
            // Exactly twelve months are returned, in order; a month with no rows is an empty entry
            // carrying only its label.
            for (int i = 0; i < 12; i++)
            {
                DateTime monthStart = start.AddMonths(i);
                string ym = monthStart.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                if (!got.TryGetValue(ym, out LormetroAnaMonth month)) month = new LormetroAnaMonth { Label = ym };
                DateTime monthEnd = monthStart.AddMonths(1).AddDays(-1);
                // A month is partial when the data starts after its first day or the period ends
                // before its last day.
                month.Partial = (c.DataStart.HasValue && c.DataStart.Value > monthStart) || c.To < monthEnd;
                list.Add(month);
            }
            return list;
        }

        /// <summary>توزيع أسطر البيع على شرائح نسبة الخصم</summary>
        private static async Task<List<LormetroAnaBand>> BandsAsync(SqlConnection conn, Model m)
        {
            Ctx c = m.C;
            string mids = c.Mids == null ? "" : " JOIN #mids k ON k.MID = m.MID";
            string qty = "ISNULL(m.Quant,0)";
            string gross = "(" + qty + " * ISNULL(m.LPrice,0))";
            string disc = "(" + c.M("Dis") + " + " + c.M("Dis2") + ")";
            string net = "(" + gross + " * (1 - " + disc + " / 100.0))";
            // Band indexes match the labels: a discount sum of 0 or less goes to 0, under 5 to 1,
            // under 10 to 2, under 20 to 3, and anything else to 4, e.g. 7 + 3 = 10 goes to band
            // 3.
            string band = "CASE WHEN " + disc + " <= 0 THEN 0 WHEN " + disc + " < 5 THEN 1 WHEN " + disc + " < 10 THEN 2 WHEN " + disc + " < 20 THEN 3 ELSE 4 END";
            string sql = "SELECT " + band + " AS B, COUNT(*) AS N, SUM(" + gross + " - " + net + ") AS Disc, SUM(" + net + ") AS Net" +
                         " FROM tblMatMoves m JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType" + mids +
                         LineWhere(c, true) + " AND m.VDate >= @f AND m.VDate < @t1 GROUP BY " + band;
            string[] labels = c.Ar
                ? new[] { "بلا خصم", "أقل من 5%", "5% إلى 10%", "10% إلى 20%", "20% فأكثر" }
                : new[] { "No discount", "Under 5%", "5% to 10%", "10% to 20%", "20% and more" };
            // All five bands are created up front, so a band with no lines keeps zero values.
            List<LormetroAnaBand> list = labels.Select(l => new LormetroAnaBand { Label = l }).ToList();

            using (SqlCommand cmd = Cmd(conn, sql, c))
            using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    int b = I(r, "B");
                    // Rows with an index outside 0..4 are ignored.
                    if (b >= 0 && b <= 4)
                    {
                        list[b].Lines = I(r, "N");
                        list[b].Discount = R2(D(r, "Disc"));
                        list[b].Net = R2(D(r, "Net"));
                    }
                }

            // Share is each band's share of line count, not of value: 30 of 120 lines gives 25.
            int lines = list.Sum(x => x.Lines);
            foreach (LormetroAnaBand bd in list)
                bd.Share = lines > 0 ? R1(100.0 * bd.Lines / lines) : 0;
            return list;
        }

        /// <summary>أكثر أزواج المواد بيعاً معاً في فاتورة واحدة؛ الخطأ يُسجَّل ولا يوقف التحليل</summary>
        private static async Task<List<LormetroAnaPair>> PairsAsync(SqlConnection conn, Model m)
        {
            Ctx c = m.C;
            var list = new List<LormetroAnaPair>();
            try
            {
                string mids = c.Mids == null ? "" : " JOIN #mids k ON k.MID = m.MID";
                // The sets a and b are distinct (invoice, material) pairs; b.MID > a.MID counts
                // each unordered pair once per invoice; z keeps only invoices with 2 to 30
                // distinct materials; pairs must occur in at least 3 invoices, and the top 20 are
                // kept.
                string sql = "SELECT TOP 20 a.MID AS A, b.MID AS B, COUNT(*) AS N" +
                    " FROM (SELECT DISTINCT m.IID, m.MID FROM tblMatMoves m JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType" + mids +
                    LineWhere(c, true) + " AND m.VDate >= @f AND m.VDate < @t1) a" +
                    " JOIN (SELECT DISTINCT m.IID, m.MID FROM tblMatMoves m JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType" + mids +
                    LineWhere(c, true) + " AND m.VDate >= @f AND m.VDate < @t1) b ON b.IID = a.IID AND b.MID > a.MID" +
                    " JOIN (SELECT m.IID, COUNT(DISTINCT m.MID) AS Cn FROM tblMatMoves m JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType" + mids +
                    LineWhere(c, true) + " AND m.VDate >= @f AND m.VDate < @t1 GROUP BY m.IID HAVING COUNT(DISTINCT m.MID) BETWEEN 2 AND 30) z ON z.IID = a.IID" +
                    " GROUP BY a.MID, b.MID HAVING COUNT(*) >= 3 ORDER BY COUNT(*) DESC";
                // Support is measured against the model's invoices with Cur set and Type 22: 6 of
                // 200 gives 3.0.
                int inv = m.Invs.Count(v => v.Cur && v.Type == 22);
                using (SqlCommand cmd = Cmd(conn, sql, c))
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int midA = I(r, "A");
                        int midB = I(r, "B");
                        int count = I(r, "N");
                        list.Add(new LormetroAnaPair { MidA = midA, NameA = ItemName(m, midA), MidB = midB, NameB = ItemName(m, midB),
                            Count = count, SupportPct = inv > 0 ? R1(100.0 * count / inv) : 0 });
                    }
            }
            catch (Exception ex)
            {
                // Any failure is reported through Trace when it is set, and whatever pairs were
                // read before the error are still returned.
                Trace?.Invoke("pairs: " + ex.Message);
            }
            return list;
        }
        #endregion
    }
}
