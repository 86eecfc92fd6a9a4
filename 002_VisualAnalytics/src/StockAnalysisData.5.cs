/*
 * Builds the findings and recommendations for one stock item from its summary row x, its detail d
 * and the context c. It starts from the findings that RowFindings returns for the row and adds
 * severity-tagged notes about rank, turnover, warehouse imbalance, customer reliance, suppliers,
 * production use, lots, serials and sales days, then sorts them into d.Findings. Next it appends
 * action texts to d.Recs. Most of these depend on x.Status, and the others on quantities, prices
 * and expiry fields of the row. Every text goes to c.L in both an Arabic and an English wording.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Visual.Analytics
{
    // ══════════ تحليل المواد والمخزون ══════════
    public static partial class StockAnalysisData
    {
        /// <summary>
        /// Needs d.Stocks, d.Transfers, d.Customers, d.Suppliers, d.Lots, d.Serials and d.Recs to
        /// be non-null, because their counts are read directly. d.Recs is appended to rather than
        /// replaced, so any entries it already holds stay in place and stop the closing fallback
        /// line from being added.
        /// </summary>
        static void BuildFindings(StkAnaRow x, StkAnaDetail d, Ctx c)
        {
            var fin = RowFindings(x, c);
            // The local F appends one finding to fin with a severity and a text. This method uses
            // only the severities "good", "info" and "warn".
            Action<string, string> F = (sev, t) => fin.Add(new StkAnaFinding { Sev = sev, Text = t });
            // A rank of zero or less skips this finding. Only class A items get "good". An Xyz of
            // "-" leaves out the demand clause, and any value other than X or Y is worded as
            // erratic.
            if (d.Rank > 0) F(x.Abc == "A" ? "good" : "info",
                c.L("ترتيبه " + d.Rank + " من " + Items(c, d.RankOf) + " بقيمة المبيعات (" + P(d.SharePct) + " منها)، الفئة " + x.Abc + (x.Xyz != "-" ? " وطلبه " + (x.Xyz == "X" ? "ثابت" : x.Xyz == "Y" ? "متذبذب" : "متقطّع") + " (" + x.Xyz + ")" : "") + ".",
                    "Ranked " + d.Rank + " of " + d.RankOf + " items by sales (" + P(d.SharePct) + "), class " + x.Abc + (x.Xyz != "-" ? ", demand " + (x.Xyz == "X" ? "steady" : x.Xyz == "Y" ? "variable" : "erratic") + " (" + x.Xyz + ")" : "") + "."));
            // The "0.#" invariant format keeps at most one decimal, so 4.26 prints as 4.3 and 6.0
            // prints as 6. The cast to int truncates the days, so a Dio of 45.9 prints as 45.
            if (x.Turnover > 0) F("info",
                c.L("يدور مخزونه " + x.Turnover.ToString("0.#", CultureInfo.InvariantCulture) + " مرة سنوياً" + (x.Dio > 0 ? "، أي يبقى نحو " + Days(c, (int)x.Dio) + " قبل بيعه" : "") + ".",
                    "Stock turns " + x.Turnover.ToString("0.#", CultureInfo.InvariantCulture) + " times a year" + (x.Dio > 0 ? ", staying about " + (int)x.Dio + " days" : "") + "."));
            // Transfer opportunity: one warehouse lacks what another has
            var pilled = d.Stocks.Where(w => w.Balance > 0.001).ToList();
            // A warehouse counts as drained when its balance would not last through the lead time.
            // For example, a daily demand of 2 with a Lead of 7 marks any balance of 14 or less.
            // Warehouses with no demand are never included.
            var drained = d.Stocks.Where(w => w.DailyDemand > 0 && w.Balance <= w.DailyDemand * c.Lead).ToList();
            // The warning needs stock somewhere, a drained warehouse and at least one suggested
            // transfer. The source names come from the transfers' From values and not from the
            // pilled list. Each list of names is capped at three.
            if (pilled.Count > 0 && drained.Count > 0 && d.Transfers.Count > 0)
                F("warn", c.L("ينفد في " + string.Join("، ", drained.Select(w => w.Name).Take(3)) + " بينما يتكدّس في " + string.Join("، ", d.Transfers.Select(t => t.From).Distinct().Take(3)) + ".",
                    "Running out in " + string.Join(", ", drained.Select(w => w.Name).Take(3)) + " while piled up in " + string.Join(", ", d.Transfers.Select(t => t.From).Distinct().Take(3)) + "."));
            // The NetSales guard prevents division by zero. Only the first customer in d.Customers
            // is checked.
            if (d.Customers.Count > 0 && x.NetSales > 0)
            {
                // For example, a customer value of 600 against net sales of 1000 gives 60, which
                // reaches the 50 threshold and is reported.
                var top = d.Customers[0]; double sh = top.Value / x.NetSales * 100;
                if (sh >= 50) F("info", c.L("يعتمد على زبون واحد: " + top.Name + " (" + P(sh) + " من مبيعاته).", "Depends on one customer: " + top.Name + " (" + P(sh) + " of its sales)."));
            }
            // When the row has no buy change, chg is 0. It is used only in the margin
            // recommendation, where it must reach 10.
            double chg = x.HasBuyChange ? x.BuyChangePct : 0;
            if (d.Suppliers.Count >= 2) F("info", c.L("اشترى في الفترة من " + Cnt(c, d.Suppliers.Count, "مورد واحد", "موردين", "موردين", "مورداً", "supplier", "suppliers") + "؛ أرخصهم " + x.BestSupplier + " بمتوسط " + Q(x.BestPrice) + ".",
                "Bought from " + d.Suppliers.Count + " suppliers in the period; cheapest " + x.BestSupplier + " at an average of " + Q(x.BestPrice) + "."));
            // Raw material that is being consumed in production: that is
            // Demand, not dead or slow-moving, so it is NOT marked frozen
            // while it is being used. It would be wrong to push to clear
            // what production is about to consume.
            if (x.IsRaw) F("info", c.L("مادة أولية: استُهلك منها في التصنيع " + Q(x.ConsQty) + " في الفترة" + (x.LastUse != "" ? "، آخر استهلاك " + Ltr(x.LastUse) : "") + "؛ الاستهلاك يُعدّ طلباً فلا تُحسب مجمّدة ما دامت تُستهلك.",
                "Raw material: " + Q(x.ConsQty) + " used in production in the period" + (x.LastUse != "" ? ", last on " + Ltr(x.LastUse) : "") + "; consumption counts as demand, so it isn't tied up while it is being used."));
            if (d.Lots.Count > 0) F("info", c.L("رصيده موزّع على " + Cnt(c, d.Lots.Count, "لوت واحد", "لوتين", "لوتات", "لوتاً", "lot", "lots") + " بتواريخ صلاحية؛ الأقرب انتهاءً يُصرف أولاً.",
                "Its stock spans " + d.Lots.Count + " lots with expiry dates; issue the earliest first."));
            if (d.Serials.Count > 0)
            {
                // Only unreserved serials older than 180 days count. Any such serial raises the
                // finding from "info" to "warn". The stock count shown comes from
                // x.SerialsInStock, not from d.Serials.Count.
                int oldStk = d.Serials.Count(z => !z.Reserved && z.AgeDays > 180);
                F(oldStk > 0 ? "warn" : "info", c.L(Cnt(c, x.SerialsInStock, "سيريال واحد", "سيريالان", "سيريالات", "سيريالاً", "serial", "serials") + " في المخزون" + (x.SerialsReserved > 0 ? " و" + x.SerialsReserved + " محجوز" : "") + (oldStk > 0 ? "؛ منها " + oldStk + " أقدم من 180 يوماً" : "") + ".",
                    x.SerialsInStock + " serials in stock" + (x.SerialsReserved > 0 ? ", " + x.SerialsReserved + " reserved" : "") + (oldStk > 0 ? "; " + oldStk + " older than 180 days" : "") + "."));
            }
            if (x.SaleDays > 0)
                F("info", c.L("بيع في " + Cnt(c, x.SaleDays, "يوم واحد", "يومين", "أيام", "يوماً", "", "") + " من " + Days(c, c.Len) + " في الفترة، بمتوسط سعر " + N(x.SalePrice) + " للوحدة.",
                    "Sold on " + x.SaleDays + " of " + c.Len + " days in the period, average price " + N(x.SalePrice) + " per unit."));
            // OrderBy is stable, so findings with the same SevOrder keep the order in which they
            // were added.
            d.Findings = fin.OrderBy(z => SevOrder(z.Sev)).ToList();

            var recs = d.Recs;
            // trIn is the total quantity of all suggested transfers. It is subtracted from the
            // order quantity below.
            double trIn = d.Transfers.Sum(t => t.Qty);
            // Transfers and purchase orders are proposed only for items that are out of stock or
            // at their reorder point.
            if (x.Status == "out" || x.Status == "reorder")
            {
                if (trIn > 0) recs.Add(c.L("ناقل أولاً " + string.Join("، ", d.Transfers.Select(t => Q(t.Qty) + " من " + t.From + " إلى " + t.To)) + " قبل الشراء.",
                    "Transfer first: " + string.Join(", ", d.Transfers.Select(t => Q(t.Qty) + " from " + t.From + " to " + t.To)) + ", before buying."));
                // When transfers leave less than one unit of the order uncovered, no purchase is
                // suggested. For example, an OrderQty of 10 with trIn of 9.5 leaves 0.5. Otherwise
                // the remainder is ordered and clamped at zero. For example, 30 − 12 = 18 units at
                // a Cost of 5 shows as 90. OrderValue only decides whether that value is shown.
                if (x.OrderQty > 0 && x.OrderQty - trIn < 1) recs.Add(c.L("المناقلة تكفي حاجته الآن؛ لا شراء قبل أن ينزل الرصيد الإجمالي مجدداً.", "The transfer covers the need; no purchase until the total balance drops again."));
                else if (x.OrderQty > 0) recs.Add(c.L("اطلب " + Q(Math.Max(0, x.OrderQty - trIn)) + " " + x.Unit + (x.OrderValue > 0 ? " (≈ " + N(Math.Max(0, x.OrderQty - trIn) * x.Cost) + ")" : "") + " الآن: يكفي مدة التوريد " + c.Lead + " + مخزون أمان + " + c.Cover + " يوماً تغطية.",
                    "Order " + Q(Math.Max(0, x.OrderQty - trIn)) + " " + x.Unit + (x.OrderValue > 0 ? " (≈ " + N(Math.Max(0, x.OrderQty - trIn) * x.Cost) + ")" : "") + " now: covers the " + c.Lead + "-day lead time + safety stock + " + c.Cover + " days."));
            }
            // A key item without a minimum is one the system cannot alert on:
            // suggest one rather than leave the stock depending on a count.
            if (x.Abc == "A" && x.Bmin <= 0 && x.Rop > 0) recs.Add(c.L("مادة رئيسية بلا حد أدنى في كرتها: اضبط الحد الأدنى على " + Q(Math.Ceiling(x.Rop)) + " ليُنبَّه النظام تلقائياً.",
                "Key item with no minimum on its card: set the minimum to " + Q(Math.Ceiling(x.Rop)) + " for automatic alerts."));
            // The dead, stagnant, excess and negative cases all test the single Status value, so
            // at most one of them adds a line.
            if (x.Status == "dead") recs.Add(c.L("صفِّه: عرض أو تخفيض، أو بيع مجمّع مع مادة سريعة، أو إرجاع للمورد، وأوقف شراءه؛ القيمة المجمّدة " + N(x.Value) + ".",
                "Clear it: promotion or markdown, bundle with a fast mover, or return to the supplier, and stop buying; " + N(x.Value) + " is tied up."));
            if (x.Status == "stagnant") recs.Add(c.L("روّج له الآن قبل أن يصبح ميتاً، ولا تُعد طلبه حتى يتحرك.", "Promote it now before it goes dead, and don't reorder until it moves."));
            if (x.Status == "excess") recs.Add(c.L("أوقف شراءه حتى ينزل الرصيد إلى نحو " + Q(Math.Ceiling(x.Target)) + "، وانقل الفائض إلى مستودع يحتاجه إن وُجد.",
                "Stop buying until stock falls to about " + Q(Math.Ceiling(x.Target)) + ", and move the surplus to a warehouse that needs it."));
            if (x.Status == "negative") recs.Add(c.L("راجع حركة المادة (كشف حركة المادة): أدخل المشتريات أو التسويات الناقصة وصحّح المستودع في الحركات الخاطئة.", "Review the item ledger: post missing purchases or adjustments and fix the warehouse on wrong movements."));
            // The 0.001 tolerance keeps rounding residue from producing a shortage line. The
            // expiry checks below use the same tolerance.
            if (x.ShortQty > 0.001) recs.Add(c.L("غطِّ الطلبيات المعتمدة أولاً: ينقص " + Q(x.ShortQty) + " " + x.Unit + "؛ ناقل أو اشترِ قبل البيع الحر من الرصيد.", "Cover the open orders first: short by " + Q(x.ShortQty) + " " + x.Unit + "; transfer or buy before selling freely from the balance."));
            // A supplier switch is advised only when at least two suppliers were used and the last
            // one costs 5% or more above the cheapest.
            if (x.SupplierCount >= 2 && x.OverPct >= 5) recs.Add(c.L("حوّل الشراء إلى " + x.BestSupplier + " (متوسط " + Q(x.BestPrice) + ") بدل " + x.LastSupplier + "؛ الفرق " + P(x.OverPct) + " على كل وحدة.",
                "Switch purchasing to " + x.BestSupplier + " (avg " + Q(x.BestPrice) + ") instead of " + x.LastSupplier + "; " + P(x.OverPct) + " per unit."));
            if (x.OrphanSerials > 0) recs.Add(c.L("اربط السيريالات غير المرتبطة بمستند دخولها أو خروجها أو احذفها؛ وإلا يختلّ تتبّع الضمان والجرد بالسيريال.", "Link the unlinked serials to their receipt or issue document or delete them; otherwise warranty and serial counts are unreliable."));
            if (x.ExpiredQty > 0.001) recs.Add(c.L("اعزل الكمية المنتهية واعمل لها تسوية إتلاف أو إرجاع للمورد.", "Quarantine the expired quantity and post a write-off or a supplier return."));
            if (x.Exp90Qty > 0.001) recs.Add(c.L("اصرف الأقرب انتهاءً أولاً (FEFO) واعرضه بسعر خاص قبل " + Ltr(x.NextExpiry) + ".", "Issue earliest-expiry first (FEFO) and offer it before " + Ltr(x.NextExpiry) + "."));
            // This applies only when profit is shown and there were sales. It triggers on a margin
            // below 5 or on any loss-making line. The wording about a price rise is added when chg
            // is 10 or more.
            if (c.ShowProfit && x.NetSales > 0 && (x.Margin < 5 || x.LossLines > 0)) recs.Add(c.L("راجع سعر بيعه وخصوماته" + (chg >= 10 ? " خاصة بعد ارتفاع سعر الشراء" : "") + "؛ الهامش لا يغطي كلفة التخزين والخدمة.",
                "Review its selling price and discounts" + (chg >= 10 ? ", especially after the purchase price rise" : "") + "; the margin doesn't cover holding costs."));
            // Only a net negative adjustment beyond the tolerance counts as shrinkage. Positive
            // adjustments add nothing.
            if (x.AdjQty < -0.001) recs.Add(c.L("تحقّق من أسباب النقص الجردي (تلف، سرقة، أخطاء صرف) وشدّد الجرد الدوري لهذه المادة.", "Investigate the shrinkage (damage, theft, issue errors) and tighten cycle counts for this item."));
            // Runs last, so the no-action line appears only when no other recommendation,
            // including any already in d.Recs, is present.
            if (recs.Count == 0) recs.Add(c.L("لا إجراء عاجل: مخزونه متوازن مع طلبه.", "No urgent action: stock is in balance with demand."));
        }
    }
}
