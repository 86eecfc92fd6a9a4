/*
 * Builds the sales summary for one analysis run from the model's invoice headers and item rows. It
 * also fills the result's item, dimension, weekday, hour and top-discount lists. Invoices flagged
 * Cur feed the current-period figures and the rest feed the comparison period. Type-22 sums add
 * and type-23 sums subtract. Items are ranked by net and given a share, a cumulative share and an
 * ABC class. Health runs on the unrounded summary before RoundSummary, and the method also sets
 * LowActivity on m.C as a side effect.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics
{
    /// <summary>
    /// تحليل المبيعات — طبقة البيانات: الملخص من رؤوس الفواتير (نوع 22 مبيع ونوع 23 مرتجع).
    /// </summary>
    public static partial class SalesAnalysisData
    {
        // ———————————————————————— الملخص الرئيسي (من الفواتير) ————————————————————————
        private static LormetroAnaSummary Summarize(Model m, LormetroAnaResult res)
        {
            // PrevTo is reported as the day before PrevTo1, so PrevTo1 works as an exclusive end
            // date.
            var c = m.C;
            var sm = new LormetroAnaSummary
            {
                From = Iso(c.From), To = Iso(c.To), PrevFrom = Iso(c.PrevFrom), PrevTo = Iso(c.PrevTo1.AddDays(-1)), ShowProfit = c.ShowProfit,
            };
            // Cur splits the rows into the selected period (true) and the comparison period
            // (false). ToList keeps each filter from running again for every sum below.
            var allInv = m.Invs.Where(v => v.Cur).ToList();
            var allPrev = m.Invs.Where(v => !v.Cur).ToList();

            var s22 = allInv.Where(v => v.Type == 22).ToList();
            var s23 = allInv.Where(v => v.Type == 23).ToList();
            // Returns are netted out by subtracting the type-23 sum, while Sales and Returns stay
            // apart. Example: sale net 1,000 and return net 100 give NetSales 900. Gross 1,200
            // minus return gross 120 gives GrossSales 1,080, so Discount is 180 and DiscPct is
            // 16.67.
            sm.GrossSales = s22.Sum(v => v.Gross) - s23.Sum(v => v.Gross);
            sm.Sales = s22.Sum(v => v.Net);
            sm.Returns = s23.Sum(v => v.Net);
            sm.NetSales = sm.Sales - sm.Returns;
            sm.Discount = sm.GrossSales - sm.NetSales;
            // Each ratio checks its denominator against RecEps, so a zero or near-zero base yields
            // 0 rather than a huge value or NaN.
            sm.DiscPct = sm.GrossSales > RecEps ? sm.Discount / sm.GrossSales * 100 : 0;
            sm.ReturnPct = sm.Sales > RecEps ? sm.Returns / sm.Sales * 100 : 0;

            sm.Tax = s22.Sum(v => v.Tax) - s23.Sum(v => v.Tax);
            sm.Profit = s22.Sum(v => v.Prof) - s23.Sum(v => v.Prof);
            // Cogs is derived as net sales minus profit rather than summed, so it follows whatever
            // basis Net and Prof use.
            sm.Cogs = sm.NetSales - sm.Profit;
            sm.Margin = sm.NetSales > RecEps ? sm.Profit / sm.NetSales * 100 : 0;

            sm.Invoices = s22.Count;
            sm.ReturnInvoices = s23.Count;
            // AvgBasket divides Sales, the sale invoices' net before returns, not NetSales.
            sm.AvgBasket = sm.Invoices > 0 ? sm.Sales / sm.Invoices : 0;
            sm.LinesPerInvoice = sm.Invoices > 0 ? (double)s22.Sum(v => v.Lines) / sm.Invoices : 0;
            // Only positive Caid values count as customers, and each is counted once however many
            // invoices it has.
            sm.Customers = s22.Where(v => v.Caid > 0).Select(v => v.Caid).Distinct().Count();
            sm.NoteInvoices = s22.Count(v => v.Note);
            sm.NoteNet = R2(s22.Where(v => v.Note).Sum(v => v.Net));
            sm.HeadNet = s22.Sum(v => v.HeadNet) - s23.Sum(v => v.HeadNet);
            sm.LineNet = s22.Sum(v => v.LNet) - s23.Sum(v => v.LNet);
            sm.HeadLineDiff = sm.HeadNet - sm.LineNet;
            sm.HeadBasis = c.Head;
            sm.Basis = c.Head
                ? c.L("المبيعات = الإجمالي − الخصم بلا ضريبة من رؤوس الفواتير كما في استعراض الفواتير؛ الربح = عمود الربح في الفاتورة؛ المرتجع يُطرح والمحذوفة لا تُعدّ. المواد والمجموعات وشرائح الخصم من سطور الفواتير.",
                      "Sales = total − discount, excluding tax, from invoice headers as in the invoice list; profit = the invoice profit column; returns are subtracted and deleted invoices are excluded. Items, categories and discount bands come from invoice lines.")
                : c.L("مع اختيار مجموعة تُحسب الأرقام كلها من سطور موادها (رأس الفاتورة يشمل مواد من مجموعات أخرى): المبيعات = الكمية × السعر بعد خصم السطر، والربح = ربح السطر.",
                      "With a category selected every figure comes from its items' lines (the invoice header includes other categories): sales = quantity × price after the line discount, profit = the line profit.");
            // The note count and value are appended only when note invoices exist, formatted with
            // the invariant culture so separators don't follow the machine settings.
            if (sm.NoteInvoices > 0)
                sm.Basis = sm.Basis + " "
                    + c.L("وأوامر التسليم المرحّلة التي لم تُفوتر تُعدّ فواتير مبيع (ترحيلها قيد مبيع على العميل) حتى تُفوتر: ",
                          "Posted delivery notes not yet invoiced count as sales invoices (their posting is a sale to the customer) until invoiced: ")
                    + sm.NoteInvoices.ToString("#,##0", CultureInfo.InvariantCulture)
                    + " · "
                    + sm.NoteNet.ToString("#,##0.##", CultureInfo.InvariantCulture)
                    + ".";
            // SaleDays counts distinct dates that have a sale invoice, so DailyAvg is per trading
            // day, not per calendar day in the period.
            sm.SaleDays = s22.Select(v => v.Date).Distinct().Count();
            sm.DailyAvg = sm.SaleDays > 0 ? sm.Sales / sm.SaleDays : 0;
            sm.EditedInvoices = s22.Count(v => v.Edited);
            sm.EditedPct = sm.Invoices > 0 ? 100.0 * sm.EditedInvoices / sm.Invoices : 0;
            // Only the HowBill codes listed here count towards CashShare.
            var cashNet = s22.Where(v => v.HowBill == 1 || v.HowBill == 5 || v.HowBill == 11 || v.HowBill == 18).Sum(v => v.Net);
            sm.CashShare = sm.Sales > RecEps ? cashNet / sm.Sales * 100 : 0;
            sm.LossLines = s22.Sum(v => v.LossLn);
            // LossValue is summed from the item rows, unlike the other loss fields, which come
            // from invoices.
            sm.LossValue = m.Items.Sum(x => x.LossValue);
            sm.MissingCostQty = s22.Sum(v => v.MissQ);
            var soldQty = s22.Sum(v => v.Qty);
            // A sold quantity at or below 0.0005 counts as zero, so the share stays 0.
            sm.MissingCostShare = soldQty > 0.0005 ? sm.MissingCostQty / soldQty * 100 : 0;
            sm.BelowListLines = s22.Sum(v => v.BelowLn);
            sm.BelowListValue = s22.Sum(v => v.BelowV);
            var lineCount = s22.Sum(v => v.Lines);
            sm.BelowListShare = lineCount > 0 ? 100.0 * sm.BelowListLines / lineCount : 0;

            // الفترة السابقة للمقارنة
            var p22 = allPrev.Where(v => v.Type == 22).ToList();
            var p23 = allPrev.Where(v => v.Type == 23).ToList();
            sm.PrevNetSales = p22.Sum(v => v.Net) - p23.Sum(v => v.Net);
            sm.PrevProfit = p22.Sum(v => v.Prof) - p23.Sum(v => v.Prof);
            sm.PrevMargin = sm.PrevNetSales > RecEps ? sm.PrevProfit / sm.PrevNetSales * 100 : 0;
            sm.PrevInvoices = p22.Count;
            sm.PrevAvgBasket = sm.PrevInvoices > 0 ? p22.Sum(v => v.Net) / sm.PrevInvoices : 0;
            sm.PrevCustomers = p22.Where(v => v.Caid > 0).Select(v => v.Caid).Distinct().Count();
            // A trend is reported only when the previous net is positive and c.PrevPartial is
            // false. Example: previous 800 and current 900 give TrendPct 12.5.
            sm.HasTrend = sm.PrevNetSales > RecEps && !c.PrevPartial;
            sm.TrendPct = sm.HasTrend ? (sm.NetSales - sm.PrevNetSales) / sm.PrevNetSales * 100 : 0;
            // This flag is set when there are fewer than 20 sale invoices in the selected period.
            c.LowActivity = sm.Invoices < 20;

            // المواد: الحصة والتراكم وتصنيف ABC
            var items = m.Items.OrderByDescending(x => x.Net).ToList();
            var positiveNet = items.Where(x => x.Net > 0).Sum(x => x.Net);
            double cumShare = 0;
            foreach (var it in items)
            {
                it.Share = positiveNet > RecEps && it.Net > 0 ? it.Net / positiveNet * 100 : 0;
                cumShare += it.Share;
                it.CumShare = it.Net > 0 ? cumShare : 0;
                // Non-positive items sort last, get "-" and a CumShare of 0, and add nothing to
                // cumShare.
                it.Abc = it.Net <= 0 ? "-" : it.CumShare <= 80.0001 ? "A" : it.CumShare <= 95.0001 ? "B" : "C";
                // ItemNote runs before Round, so it sees unrounded values.
                it.Note = ItemNote(it, c);
                Round(it);
            }
            res.Items = items;
            sm.ItemsSold = items.Count(x => x.Qty > 0.0005);
            sm.ACount = items.Count(x => x.Abc == "A");
            // Taking the first 20 gives the top 20 only because items is already sorted by Net in
            // descending order.
            sm.Top20Share = items.Where(x => x.Net > 0).Take(20).Sum(x => x.Share);
            sm.TopItemShare = items.Count > 0 && items[0].Net > 0 ? items[0].Share : 0;

            // Groups passes a constant key and an empty label, unlike the other dimensions.
            res.Groups = Dims(m, v => 0, v => "", null, sm, x => x, true);
            res.Branches = Dims(m, v => v.BranchId, v => Name(m.Branch, v.BranchId, c.L("بلا فرع", "No branch")), null, sm, null);
            res.Delegates = Dims(m, v => v.DelegId, v => v.DelegId > 0 ? Name(m.Deleg, v.DelegId, "#" + v.DelegId) : c.L("بلا مندوب", "No delegate"), null, sm, null);
            res.Users = DimsByText(m, v => v.User, c.L("بلا مستخدم", "No user"), sm);
            res.Customers = Dims(m, v => v.Caid, v => v.Caid > 0 ? CustName(m, v.Caid) : c.L("زبون نقدي / بلا حساب", "Cash customer / no account"), 30, sm, null);
            res.PayKinds = Dims(m, v => PayKey(v.HowBill), v => HowBillText(v.HowBill, c.Ar), null, sm, null);

            // أعلى زبون
            var topC = res.Customers.Where(d => d.Id > 0 && m.Cust.ContainsKey(d.Id)).OrderByDescending(d => d.Net).FirstOrDefault();
            if (topC != null && sm.NetSales > RecEps) { sm.TopCustomerShare = topC.Net / sm.NetSales * 100; sm.TopCustomer = topC.Name; }

            // أيام الأسبوع والساعات
            var ds = c.Ar ? new[] { "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" } : new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
            // d follows DayOfWeek, with Sunday as 0, which matches the order of both label arrays.
            for (var d = 0; d < 7; d++)
            {
                var bk = s22.Where(v => (int)v.Date.DayOfWeek == d).ToList();
                res.Weekdays.Add(new LormetroAnaSlot { Key = d, Label = ds[d], Net = R2(bk.Sum(v => v.Net)), Profit = R2(bk.Sum(v => v.Prof)), Invoices = bk.Count, Share = sm.Sales > RecEps ? R2(bk.Sum(v => v.Net) / sm.Sales * 100) : 0 });
            }
            // Hours are filled only when at least half of HourTotal had a parsed hour. Otherwise
            // Hours stays empty and BestHour becomes -1.
            sm.HasHours = m.HourTotal > 0 && m.HourParsed >= m.HourTotal * 0.5;
            if (sm.HasHours)
                for (var h = 0; h < 24; h++)
                {
                    var bk = s22.Where(v => v.Hour == h).ToList();
                    res.Hours.Add(new LormetroAnaSlot { Key = h, Label = h.ToString("00", CultureInfo.InvariantCulture), Net = R2(bk.Sum(v => v.Net)), Profit = R2(bk.Sum(v => v.Prof)), Invoices = bk.Count, Share = sm.Sales > RecEps ? R2(bk.Sum(v => v.Net) / sm.Sales * 100) : 0 });
                }
            // OrderByDescending is stable, so on a tie the lowest key wins. When no slot has
            // positive net, the result is -1.
            var bd = res.Weekdays.OrderByDescending(x => x.Net).FirstOrDefault();
            sm.BestDow = bd != null && bd.Net > 0 ? bd.Key : -1;
            var bh = res.Hours.OrderByDescending(x => x.Net).FirstOrDefault();
            sm.BestHour = bh != null && bh.Net > 0 ? bh.Key : -1;

            // Requiring Gross above RecEps keeps the DiscPct division safe. Delivery notes are
            // labelled with NoteHowBill instead of 22.
            res.TopDiscounted = s22.Where(v => v.Disc > RecEps && v.Gross > RecEps).OrderByDescending(v => v.Disc).Take(ExplainRowsTop)
                .Select(v => new LormetroAnaInvoice { Iid = v.Iid, Type = v.Note ? NoteHowBill : 22, No = v.No, Date = Iso(v.Date), User = v.User, Customer = v.Caid > 0 ? CustName(m, v.Caid) : "", Gross = R2(v.Gross), Discount = R2(v.Disc), DiscPct = R2(v.Disc / v.Gross * 100), Net = R2(v.Net), Profit = R2(v.Prof), Lines = v.Lines }).ToList();

            // Health runs before rounding, so its checks see full precision.
            Health(sm, c);
            RoundSummary(sm);
            return sm;
        }
    }
}
