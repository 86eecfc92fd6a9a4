/*
 * Builds the portfolio-level findings on a stock-analysis summary from totals already computed on
 * the summary and from the per-item rows. Each rule checks one threshold and, when it is met,
 * appends a finding with a severity, text picked through c.L from an Arabic and an English
 * version, and optionally a view key with the item or warehouse ids that the line opens. Three
 * local helpers do the appending, and they differ only in where the ids come from. Findings are
 * appended to s.Findings, so entries already in the list stay. At the end the whole list is
 * re-sorted by severity rank.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics
{
    public static partial class StockAnalysisData
    {
        /// <summary>
        /// الملاحظات وقائمة الإجراءات: تربط كل سطر بأبرز المواد التي تقيّمها حتى تفتح من الصفحة من غير بحث.
        /// </summary>
        private static void PortfolioFindings(StkAnaSummary s, List<StkAnaRow> rows, Ctx c)
        {
            // A plain note: no view and no ids, so the line opens nothing.
            Action<string, string> addNote = (sev, t) => s.Findings.Add(new StkAnaFinding { Sev = sev, Text = t });
            // Takes row Mid values, removes duplicates and then keeps the first 500 in the
            // caller's order. Each caller's sort therefore decides which rows survive the cap: 600
            // tied rows sorted by tied value keep the 500 largest.
            Action<string, string, string, IEnumerable<StkAnaRow>> addRows = (sev, t, view, list) => s.Findings.Add(new StkAnaFinding
            {
                Sev = sev, Text = t, View = view, Mids = list.Select(r => r.Mid).Distinct().Take(500).ToList()
            });
            // Same 500-id cap as addRows, but for sources that are not item rows: transfers,
            // prices, serials and a warehouse id.
            Action<string, string, string, IEnumerable<int>> addKeys = (sev, t, view, keys) => s.Findings.Add(new StkAnaFinding
            {
                Sev = sev, Text = t, View = view, Mids = keys.Distinct().Take(500).ToList()
            });
            // Shown only when the previous period is partial and a first-movement date is known;
            // that date appears in the text.
            if (c.PrevPartial && c.DataStart != null)
                addNote("info", c.L("لا مقارنة بالفترة السابقة: تبدأ قبل أول حركة في هذه القاعدة (" + Ltr(Iso(c.DataStart.Value)) + ").",
                    "No comparison with the previous period: it starts before the first movement in this database (" + Ltr(Iso(c.DataStart.Value)) + ")."));
            // The 0.005 tolerance treats rounding residue as no sales. The Items > 0 check keeps
            // this warning off an analysis with no items.
            if (s.NetSales <= 0.005 && s.Items > 0)
                addNote("warn", c.L("لا مبيعات في هذه الفترة: مؤشرات الطلب والدوران والنفاد وإعادة الطلب تحتاج فترة فيها بيع.",
                    "No sales in this period: demand, turnover, stock-out and reorder indicators need a period with sales."));
            // A negative Health skips the note. Severity bands are 75 and up good, 50 to 74 warn,
            // and below 50 bad; for example 62 gives warn.
            if (s.Health >= 0)
                addNote(s.Health >= 75 ? "good" : s.Health >= 50 ? "warn" : "bad",
                    c.L("مؤشر صحة المخزون " + s.Health + " من 100 (يُخصم للمجمّد والنافد من الفئة A والأرصدة السالبة والصلاحية).",
                        "Inventory health " + s.Health + "/100 (penalised for tied-up capital, class-A stock-outs, negative balances and expiry)."));
            // The finding links every row with tied value, largest first. Only the top three names
            // appear in the text.
            if (s.TiedValue > 0.005)
            {
                // This is lazy and is enumerated separately by each language's string.Join.
                var top = rows.Where(r => r.TiedValue > 0).OrderByDescending(r => r.TiedValue).Take(3).Select(r => r.Name);
                // Severity is bad once tied value reaches 25% of stock value. For example, 30,000
                // tied out of 100,000 gives 0.30, so bad. The s.Value > 0 guard avoids a division
                // by zero; with zero value the severity is warn and the percentage is left out.
                // The stagnant part is summed from the rows here rather than read from the
                // summary.
                addRows(s.Value > 0 && s.TiedValue / s.Value >= 0.25 ? "bad" : "warn",
                    c.L("رأس مال مجمّد " + N(s.TiedValue) + (s.Value > 0 ? " (" + P(s.TiedValue / s.Value * 100) + " من قيمة المخزون)" : "")
                        + ": ميت " + N(s.DeadValue) + "، وراكد " + N(rows.Where(r => r.Status == "stagnant").Sum(r => r.TiedValue)) + "، وفائض " + N(s.ExcessValue)
                        + ". أكبرها: " + string.Join("، ", top) + ".",
                        "Tied-up capital " + N(s.TiedValue) + (s.Value > 0 ? " (" + P(s.TiedValue / s.Value * 100) + " of stock value)" : "")
                        + ": dead " + N(s.DeadValue) + ", stagnant " + N(rows.Where(r => r.Status == "stagnant").Sum(r => r.TiedValue))
                        + ", excess " + N(s.ExcessValue) + ". Largest: " + string.Join(", ", top) + "."),
                    "tied", rows.Where(r => r.TiedValue > 0).OrderByDescending(r => r.TiedValue));
            }
            // Any class-A stock-out raises the severity to bad. Linked rows put class A first,
            // then B, then the rest, with higher lost sales first inside each class.
            if (s.OutCount > 0)
                addRows(s.OutA > 0 ? "bad" : "warn",
                    c.L(Items(c, s.OutCount) + " نافدة وعليها طلب" + (s.OutA > 0 ? "، منها " + s.OutA + " من الفئة A" : "") + "؛ المبيعات المهدَّدة خلال مدة التوريد ≈ " + N(s.LostSales) + ".",
                        s.OutCount + " items out of stock with demand" + (s.OutA > 0 ? ", " + s.OutA + " of them class A" : "") + "; ≈ " + N(s.LostSales) + " of sales at risk during the lead time."),
                    "out", rows.Where(r => r.Status == "out").OrderBy(r => r.Abc == "A" ? 0 : r.Abc == "B" ? 1 : 2).ThenByDescending(r => r.LostSales));
            // Links rows with a positive order quantity, highest order value first. The lead and
            // cover days shown come from the context.
            if (s.ReorderCount > 0)
                addRows("warn",
                    c.L(Items(c, s.ReorderCount) + " تحتاج طلب شراء الآن؛ قيمة الطلب المقترح ≈ " + N(s.OrderValue) + " (مدة توريد " + c.Lead + " يوماً وتغطية " + c.Cover + " يوماً).",
                        s.ReorderCount + " items need a purchase order now; suggested order ≈ " + N(s.OrderValue) + " (" + c.Lead + "-day lead time, " + c.Cover + "-day cover)."),
                    "reorder", rows.Where(r => r.OrderQty > 0).OrderByDescending(r => r.OrderValue));
            // Always rated good. Several transfers can name the same item; addKeys collapses the
            // repeats. Cnt supplies the Arabic count wording.
            if (s.Transfers.Count > 0)
                addKeys("good",
                    c.L(Cnt(c, s.Transfers.Count, "اقتراح مناقلة واحد", "اقتراحا مناقلة", "اقتراحات مناقلة", "اقتراح مناقلة", "", "") + " بقيمة " + N(s.TransferValue) + " تسد نقصاً في مستودع من فائض مستودع آخر بدل الشراء.",
                        s.Transfers.Count + " transfer suggestions worth " + N(s.TransferValue) + " fill a shortage from another warehouse's surplus instead of buying."),
                    "transfers", s.Transfers.Select(t => t.Mid));
            // Needs orders data. Severity is bad when some committed items are short, otherwise
            // info. Rows are ordered by shortage value (ShortQty × Cost), so uncovered items lead;
            // ties are broken by committed quantity.
            if (s.HasOrders && s.CommitItems > 0)
                addRows(s.ShortItems > 0 ? "bad" : "info",
                    c.L(Items(c, s.CommitItems) + " عليها التزامات لطلبيات بيع معتمدة غير منتهية (" + Cnt(c, s.OpenOrders, "طلبية واحدة", "طلبيتان", "طلبيات", "طلبية", "", "") + ") بقيمة " + N(s.CommitValue)
                        + (s.ShortItems > 0 ? "؛ منها " + Items(c, s.ShortItems) + " رصيدها لا يغطي الطلبيات (عجز ≈ " + N(s.ShortValue) + ")." : "؛ الرصيد يغطيها كلها."),
                        s.CommitItems + " items are committed to approved, unfinished sales orders (" + s.OpenOrders + " orders) worth " + N(s.CommitValue)
                        + (s.ShortItems > 0 ? "; " + s.ShortItems + " of them cannot be covered by stock (short ≈ " + N(s.ShortValue) + ")." : "; stock covers all of them.")),
                    "commit", rows.Where(r => r.Committed > 0.001).OrderByDescending(r => r.ShortQty * r.Cost).ThenByDescending(r => r.Committed));
            // Severity is warn only when rises outnumber falls; a tie gives info. The text joins
            // the rise and fall clauses, so with falls only it starts with the fall clause. The
            // linked ids cover every price moving 5% or more in either direction.
            if (s.PriceUp > 0 || s.PriceDown > 0)
                addKeys(s.PriceUp > s.PriceDown ? "warn" : "info",
                    c.L((s.PriceUp > 0 ? "ارتفع سعر شراء " + Items(c, s.PriceUp) + " بنسبة 5% فأكثر في آخر شراء (كلفة إضافية على كمية الفترة ≈ " + N(s.PriceUpImpact) + ")" : "")
                        + (s.PriceUp > 0 && s.PriceDown > 0 ? "، و" : "") + (s.PriceDown > 0 ? "انخفض سعر شراء " + Items(c, s.PriceDown) : "") + ".",
                        (s.PriceUp > 0 ? "Purchase price rose 5% or more on the last purchase of " + s.PriceUp + " items (extra cost on the period quantity ≈ " + N(s.PriceUpImpact) + ")" : "")
                        + (s.PriceUp > 0 && s.PriceDown > 0 ? "; " : "") + (s.PriceDown > 0 ? "it fell on " + s.PriceDown + " items" : "") + "."),
                    "price", s.Prices.Where(p => Math.Abs(p.ChangePct) >= 5).Select(p => p.Mid));
            // Links every price entry with a positive overpay percentage.
            if (s.Overpay > 0)
                addKeys("warn",
                    c.L(Items(c, s.Overpay) + " تُشترى من مورد أغلى بـ5% فأكثر من أرخص مورد لها في الفترة؛ الفرق على كميات الفترة ≈ " + N(s.OverpayValue) + ".",
                        s.Overpay + " items are bought from a supplier at least 5% dearer than their cheapest supplier in the period; the difference on the period quantities ≈ " + N(s.OverpayValue) + "."),
                    "overpay", s.Prices.Where(p => p.OverPct > 0).Select(p => p.Mid));
            // Only the a181 aging bucket is used. If that bucket is absent, ag is null and the
            // rule is skipped.
            var ag = s.Aging.FirstOrDefault(a => a.Key == "a181");
            // Severity is warn when this bucket holds 25% or more of stock value. Only bucket rows
            // that still have a positive balance are linked, most valuable first.
            if (ag != null && ag.Items > 0 && s.Value > 0.005)
                addRows(ag.Pct >= 25 ? "warn" : "info",
                    c.L(P(ag.Pct) + " من قيمة المخزون (" + N(ag.Value) + " في " + Items(c, ag.Items) + ") لم يُصرف منها شيء منذ أكثر من 180 يوماً.",
                        P(ag.Pct) + " of stock value (" + N(ag.Value) + " in " + ag.Items + " items) has had no issue for over 180 days."),
                    "aging", rows.Where(r => r.AgeBucket == "a181" && r.Balance > 0.001).OrderByDescending(r => r.Value));
            // Applies only when serial data exists. The linked ids are the items behind the serial
            // issues.
            if (s.HasSerials && s.OrphanSerials > 0)
                addKeys("warn",
                    c.L(Cnt(c, s.OrphanSerials, "سيريال واحد", "سيريالان", "سيريالات", "سيريالاً", "serial", "serials") + " بلا مستند دخول ولا خروج في " + Items(c, s.OrphanSerialItems) + "؛ راجعها في تبويب السيريال.",
                        s.OrphanSerials + " serials with neither a receipt nor an issue document across " + s.OrphanSerialItems + " items; review them in the serial tab."),
                    "serial", s.SerialIssues.Select(z => z.Mid));
            // Turnover bands are below 2 warn, 6 and up good, and info between. The "0.#"
            // invariant format prints 4.0 as "4" and 2.5 as "2.5". Days in stock are cut to whole
            // days before display.
            if (s.Turnover > 0)
                addNote(s.Turnover < 2 ? "warn" : s.Turnover >= 6 ? "good" : "info",
                    c.L("يدور المخزون " + s.Turnover.ToString("0.#", CultureInfo.InvariantCulture) + " مرة سنوياً"
                        + (s.Dio > 0 ? "، أي تبقى البضاعة نحو " + Days(c, (int)s.Dio) + " قبل بيعها" : "") + ".",
                        "Stock turns " + s.Turnover.ToString("0.#", CultureInfo.InvariantCulture) + " times a year" + (s.Dio > 0 ? ", goods stay about " + (int)s.Dio + " days" : "") + "."));
            // Severity is warn at −10% or lower, good at +10% or higher, and info between. The
            // sign character is chosen from TrendPct before P formats the value.
            if (s.HasTrend)
                addNote(s.TrendPct <= -10 ? "warn" : s.TrendPct >= 10 ? "good" : "info",
                    c.L("صافي مبيعات المواد " + N(s.NetSales) + " مقابل " + N(s.PrevSales) + " في الفترة السابقة (" + (s.TrendPct >= 0 ? "+" : "−") + P(s.TrendPct) + ").",
                        "Net item sales " + N(s.NetSales) + " vs " + N(s.PrevSales) + " in the previous period (" + (s.TrendPct >= 0 ? "+" : "−") + P(s.TrendPct) + ")."));
            // This count of items with sales above the 0.005 tolerance is the denominator for the
            // class-A share. For example, 40 A items out of 200 sold shows 20%.
            int soldItems = rows.Count(r => r.NetSales > 0.005);
            if (s.ACount > 0 && soldItems > 0)
                addRows("info",
                    c.L(Items(c, s.ACount) + " فقط (" + P(100.0 * s.ACount / soldItems) + " من المواد المبيعة) تصنع 80% من المبيعات؛ هذه أولوية التوفر.",
                        "Only " + s.ACount + " items (" + P(100.0 * s.ACount / soldItems) + " of items sold) make 80% of sales; keep them available first."),
                    "abc", rows.Where(r => r.Abc == "A").OrderByDescending(r => r.NetSales));
            // Sorting by Balance × Cost ascending puts the most negative stock value first.
            if (s.Negative > 0)
                addRows("bad",
                    c.L(Items(c, s.Negative) + " برصيد سالب: صرف قبل الإدخال أو حركات بمستودع خاطئ؛ الأرقام لا تُعتمد لها قبل التصحيح.",
                        s.Negative + " items with a negative balance: issued before receipt or posted to the wrong warehouse."),
                    "negative", rows.Where(r => r.Status == "negative").OrderBy(r => r.Balance * r.Cost));
            // Any expired stock makes the finding bad; 90-day expiry alone makes it warn. Rows
            // with expired quantity come first, then rows by expiry value.
            if (s.ExpiredValue > 0.005 || s.Exp90Value > 0.005)
                addRows(s.ExpiredValue > 0.005 ? "bad" : "warn",
                    c.L((s.ExpiredValue > 0.005 ? "مواد منتهية الصلاحية في المخزون بقيمة " + N(s.ExpiredValue) + (s.Exp90Value > 0.005 ? "، و" : ".") : "")
                        + (s.Exp90Value > 0.005 ? "تنتهي خلال 90 يوماً مواد بقيمة " + N(s.Exp90Value) + "." : ""),
                        (s.ExpiredValue > 0.005 ? "Expired stock worth " + N(s.ExpiredValue) + (s.Exp90Value > 0.005 ? "; " : ".") : "")
                        + (s.Exp90Value > 0.005 ? "stock worth " + N(s.Exp90Value) + " expires within 90 days." : "")),
                    "expiry", rows.Where(r => r.ExpiredQty > 0.001 || r.Exp90Qty > 0.001)
                        .OrderByDescending(r => r.ExpiredQty > 0.001 ? 1 : 0).ThenByDescending(r => r.ExpValue));
            // The −0.5 threshold ignores small adjustment noise. The value is negated for display,
            // and the largest loss value (most negative AdjQty × Cost) comes first.
            if (s.AdjValue < -0.5)
                addRows("warn", c.L("نقص جردي بالتسويات في الفترة بقيمة " + N(-s.AdjValue) + ".", "Stock-count shrinkage of " + N(-s.AdjValue) + " in the period."),
                    "adj", rows.Where(r => r.AdjQty < -0.0001).OrderBy(r => r.AdjQty * r.Cost));
            // Shown only when profit display is on. LossValue is negative, so it is negated for
            // the text, and ascending order lists the biggest loss first.
            if (c.ShowProfit && s.LossItems > 0)
                addRows("bad", c.L(Items(c, s.LossItems) + " بيعت بخسارة في بعض الأسطر (إجمالي الخسارة " + N(-s.LossValue) + ").", s.LossItems + " items sold at a loss on some lines (total loss " + N(-s.LossValue) + ")."),
                    "loss", rows.Where(r => r.LossLines > 0).OrderBy(r => r.LossValue));
            // Also gated on ShowProfit. Rows are ranked by the quantity sold without a cost.
            if (c.ShowProfit && s.MissingCost > 0)
                addRows("warn", c.L(Items(c, s.MissingCost) + " بيعت بلا كلفة مسجّلة؛ ربحها مبالغ فيه.", s.MissingCost + " items sold with no recorded cost; their profit is overstated."),
                    "cost", rows.Where(r => r.MissingCostQty > 0.001).OrderByDescending(r => r.MissingCostQty));
            // Links stocked rows whose cost source is "none", largest balance first.
            if (s.NoCost > 0)
                addRows("info", c.L(Items(c, s.NoCost) + " في المخزون بلا كلفة في كرت الأسعار؛ قيمتها غير محسوبة في الإجمالي.", s.NoCost + " stocked items have no cost on the price card; their value is not counted."),
                    "nocost", rows.Where(r => r.CostSrc == "none" && r.Balance > 0.001).OrderByDescending(r => r.Balance));
            // Candidate warehouses are those that are not in transit and hold at least 5% of total
            // stock value, and only when there is more than one warehouse. For example, 8,000 of
            // 100,000 is 8%, so it qualifies. The candidate with the highest tied share is picked.
            var wRisk = s.Stocks.Where(w => !w.IsTransit && w.Value > 0 && s.Value > 0 && w.Value / s.Value >= 0.05 && s.Stocks.Count > 1)
                .OrderByDescending(w => w.TiedPct).FirstOrDefault();
            // Reported only from a 30% tied share. The single id passed is a warehouse id, not an
            // item id.
            if (wRisk != null && wRisk.TiedPct >= 30)
                addKeys("warn", c.L("أعلى نسبة مخزون مجمّد في مستودع " + wRisk.Name + ": " + P(wRisk.TiedPct) + " من قيمته " + N(wRisk.Value) + ".",
                    "Highest tied-up share in warehouse " + wRisk.Name + ": " + P(wRisk.TiedPct) + " of its " + N(wRisk.Value) + "."), "stocks",
                    new[] { wRisk.Wid });
            // Links rows holding transit quantity, ranked by transit value (TransitQty × Cost).
            if (s.TransitValue > 0.005)
                addRows("info", c.L("بضاعة في الطريق لم تُستلم بقيمة " + N(s.TransitValue) + (string.IsNullOrEmpty(s.TransitStocks) ? "" : " في " + s.TransitStocks)
                    + "؛ رصيد مستودع الطريق المفروض صفر بعد الاستلام، فراجع المناقلات غير المستلمة. لا تُعدّ مجمّدة.",
                    "Goods in transit not yet received worth " + N(s.TransitValue) + (string.IsNullOrEmpty(s.TransitStocks) ? "" : " in " + s.TransitStocks)
                    + "; an in-transit warehouse should be empty once received, so review unreceived transfers. Not counted as tied up."), "transit",
                    rows.Where(r => r.TransitQty > 0.001).OrderByDescending(r => r.TransitQty * r.Cost));
            // Links raw-material rows, most valuable first.
            if (s.RawItems > 0)
                addRows("info", c.L(Items(c, s.RawItems) + " أولية للتصنيع بقيمة " + N(s.RawValue) + ": استهلاكها في الإنتاج يُعدّ طلباً وصرفاً، فلا تُحسب مجمّدة إلا إن لم تُستهلك ولم تُبع 90 يوماً فأكثر.",
                    s.RawItems + " raw materials worth " + N(s.RawValue) + ": production use counts as demand, so they're tied up only after 90+ days without use or sale."),
                    "raw", rows.Where(r => r.IsRaw).OrderByDescending(r => r.Value));
            // This uses the same "expiry" view key as the 90-day finding, so two findings open
            // that view with different id lists.
            if (s.Exp30Value > 0.005)
                addRows("warn", c.L("تنتهي خلال 30 يوماً مواد بقيمة " + N(s.Exp30Value) + "؛ اعرضها أو اصرفها أولاً (تفصيلها في تبويب اللوت والسيريال).",
                    "Stock worth " + N(s.Exp30Value) + " expires within 30 days; sell or issue it first (details in the lots & serials tab)."),
                    "expiry", rows.Where(r => r.Exp30Qty > 0.001).OrderByDescending(r => r.Exp30Qty * r.Cost));
            if (s.SerialsInStock + s.SerialsReserved > 0)
            {
                // Counts in-stock serials on items whose oldest serial is older than 180 days. Any
                // such serial turns the severity to warn.
                int old = s.SerialStock.Where(z => z.OldestDays > 180).Sum(z => z.InStock);
                // The vehicle count appears only when vehicle data is present and non-empty.
                // Linked items are ordered by oldest serial age first.
                addKeys(old > 0 ? "warn" : "info",
                    c.L(Cnt(c, s.SerialsInStock, "سيريال واحد", "سيريالان", "سيريالات", "سيريالاً", "serial", "serials") + " في المخزون" + (s.SerialsReserved > 0 ? " و" + s.SerialsReserved + " محجوز" : "")
                        + (s.HasVehicles && s.Vehicles.Count > 0 ? " (منها مركبات " + s.Vehicles.Count(v => v.IsVehicle) + ")" : "")
                        + (old > 0 ? "؛ مواد لها سيريالات أقدم من 180 يوماً." : "."),
                        s.SerialsInStock + " serials in stock" + (s.SerialsReserved > 0 ? ", " + s.SerialsReserved + " reserved" : "")
                        + (s.HasVehicles && s.Vehicles.Count > 0 ? " (" + s.Vehicles.Count(v => v.IsVehicle) + " vehicles)" : "")
                        + (old > 0 ? "; some items hold serials older than 180 days." : ".")),
                    "serialstock", s.SerialStock.OrderByDescending(z => z.OldestDays).Select(z => z.Mid));
            }
            // Replaces the list with a copy ordered by SevOrder rank. LINQ OrderBy is stable, so
            // findings of equal severity keep the order in which the rules above ran.
            s.Findings = s.Findings.OrderBy(z => SevOrder(z.Sev)).ToList();
        }
    }
}
