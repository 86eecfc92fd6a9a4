/*
 * Turns one analysed stock row into an ordered list of findings, each a severity tag ("bad",
 * "warn", "info" or "good") plus a message handed to c.L as an Arabic and an English text. The
 * row's Status picks at most one opening finding from the switch; a status matching no case, such
 * as "healthy", adds nothing there. Independent checks then run in a fixed order, each able to
 * append its own finding, so one row can yield many. Quantities are compared with 0.001 rather
 * than zero, so tiny leftovers count as empty. The profit-related checks run only when
 * c.ShowProfit is set.
 */
using System;
using System.Collections.Generic;

namespace Visual.Analytics
{
    public static partial class StockAnalysisData
    {
        /// <summary>
        /// Builds a fresh list on every call and never returns null; the list is empty when no
        /// status case and no later check fires.
        /// </summary>
        private static List<StkAnaFinding> RowFindings(StkAnaRow x, Ctx c)
        {
            List<StkAnaFinding> fs = new List<StkAnaFinding>();
            // The lambda closes over fs, so every check appends to the same list, and the order of
            // the checks below is the order of the returned findings.
            var add = (Action<string, string>)((sev, t) => fs.Add(new StkAnaFinding { Sev = sev, Text = t }));

            // Only one status finding can be added, because each case ends in break and Status
            // holds a single value.
            switch (x.Status)
            {
                case "negative":
                    add("bad", c.L("رصيد سالب " + Q(x.Balance) + ": صُرف أكثر مما أُدخل؛ مشتريات لم تُسجَّل بعد أو خطأ في الحركات.",
                                   "Negative balance " + Q(x.Balance) + ": more issued than received; unrecorded purchases or wrong movements."));
                    break;
                case "stagnant":
                    add("warn", c.L("راكد: " + (x.IsRaw ? "آخر بيع أو استهلاك قبل " : "آخر بيع قبل ") + Days(c, x.DaysNoSale) + "، ورصيده " + Q(x.Balance) + " بقيمة " + N(x.TiedValue) + ".",
                                    "Stagnant: last " + (x.IsRaw ? "sale or production use " : "sale ") + x.DaysNoSale + " days ago, " + Q(x.Balance) + " in stock worth " + N(x.TiedValue) + "."));
                    break;
                case "dead":
                    add("bad", c.L("ميت: " + (x.IsRaw ? "" : "لم يُبع ") +
                                   (x.IsRaw ? "لم يُبع ولم يُستهلك في التصنيع منذ " : "منذ ") + Days(c, x.DaysNoSale)
                                   + " ورصيده " + Q(x.Balance) + " بقيمة " + N(x.TiedValue) + " مجمّدة.",
                                   "Dead: no " + (x.IsRaw ? "sale or production use" : "sale") + " for " + x.DaysNoSale + " days, " + Q(x.Balance) + " in stock worth " + N(x.TiedValue) + "."));
                    break;
                // A slow row gets an info finding whose wording depends on IsRaw; the Arabic text
                // clamps DaysNoSale at zero with Math.Max.
                case "slow":
                    if (x.IsRaw)
                        add("info", c.L("مادة أولية لم تُستهلك ولم تُبع في الفترة؛ آخر صرف قبل " + Days(c, Math.Max(0, x.DaysNoSale)) + ".",
                                        "Raw material not used or sold in the period; last issue " + x.DaysNoSale + " days ago."));
                    else add("info", c.L("لم يُبع في الفترة؛ آخر بيع قبل " + Days(c, Math.Max(0, x.DaysNoSale)) + ".",
                                         "Not sold in the period; last sale " + x.DaysNoSale + " days ago."));
                    break;
                case "out":
                    // Severity escalates to "bad" when the item is class "A" and stays "warn"
                    // otherwise. The same rule is used for "reorder" and for sales-order
                    // shortages.
                    add(x.Abc == "A" ? "bad" : "warn", c.L(
                        "نافد وعليه طلب: " + (x.IsRaw && x.ConsQty > 0.001 ? ("استُهلك منه في التصنيع " + Q(x.ConsQty) + (x.NetQty > 0.001 ? " وبيع " + Q(x.NetQty) : "")) : ("بيع منه " + Q(x.NetQty))) + " في الفترة (≈ " + Q(Math.Round(x.DailyDemand, 2)) + " يومياً)؛ المبيعات المهدَّدة خلال مدة التوريد ≈ " + N(x.LostSales) + ".",
                        "Out of stock with demand: " + Q(x.NetQty) + " sold in the period (≈ " + Q(Math.Round(x.DailyDemand, 2)) + "/day); ≈ " + N(x.LostSales) + " of sales at risk during the lead time."));
                    break;
                case "reorder":
                    // The cover phrase is added only when CoverDays is zero or more, and the order
                    // value only when OrderValue is positive. For example, CoverDays -1 drops the
                    // "covers only" part.
                    add(x.Abc == "A" ? "bad" : "warn", c.L(
                        "وصل نقطة إعادة الطلب: الرصيد " + Q(x.Balance) + (x.CoverDays >= 0 ? " يغطي " + Days(c, (int)x.CoverDays) + " فقط" : "") + "، والنقطة " + Q(x.Rop) + "؛ اطلب " + Q(x.OrderQty) + (x.OrderValue > 0 ? " (≈ " + N(x.OrderValue) + ")" : "") + ".",
                        "At the reorder point: balance " + Q(x.Balance) + (x.CoverDays >= 0 ? " covers only " + x.CoverDays + " days" : "") + " vs ROP " + Q(x.Rop) + "; order " + Q(x.OrderQty) + (x.OrderValue > 0 ? " (≈ " + N(x.OrderValue) + ")" : "") + "."));
                    break;
                case "excess":
                    add("warn", c.L(
                        "فائض: الرصيد يغطي " + Days(c, (int)x.CoverDays) + " من الطلب الحالي؛ الزائد على حاجة " + Days(c, c.ExcessCover) + " " + Q(x.ExcessQty) + " بقيمة " + N(x.TiedValue) + ".",
                        "Excess: stock covers " + x.CoverDays + " days of current demand; " + Q(x.ExcessQty) + " beyond " + c.ExcessCover + " days of need worth " + N(x.TiedValue) + "."));
                    break;
                case "new":
                    add("good", c.L("مادة جديدة: أول حركة " + Ltr(x.FirstMove) + ".", "New item: first movement on " + Ltr(x.FirstMove) + "."));
                    break;
            }

            // Reports in-transit quantity on top of any status finding. The value part appears
            // only when Cost is positive: TransitQty 10 at Cost 3 shows a value of 30.
            if (x.TransitQty > 0.001)
                add("info", c.L("منه " + Q(x.TransitQty) + (x.Cost > 0 ? " بقيمة " + N(x.TransitQty * x.Cost) : "") + " في مستودع بضاعة بالطريق لم تُستلم بعد (لا تُعدّ مجمّدة).",
                                Q(x.TransitQty) + (x.Cost > 0 ? " worth " + N(x.TransitQty * x.Cost) : "") + " sits in an in-transit warehouse, not yet received (not counted as tied up)."));

            // A shortage takes precedence over the plain commitment note. With Committed 50,
            // Balance 30, ShortQty 20 and Cost 4, the shortage finding shows ≈ 80. Only when
            // ShortQty is at most 0.001 can the info about committed quantity and free
            // availability appear.
            if (x.ShortQty > 0.001)
                add(x.Abc == "A" ? "bad" : "warn", c.L(
                    "طلبيات بيع معتمدة تحتاج " + Q(x.Committed) + " والرصيد " + Q(x.Balance) + ": عجز " + Q(x.ShortQty) + (x.Cost > 0 ? " (≈ " + N(x.ShortQty * x.Cost) + ")" : "") + " عن تغطيتها.",
                    "Approved sales orders need " + Q(x.Committed) + " vs a balance of " + Q(x.Balance) + ": short by " + Q(x.ShortQty) + (x.Cost > 0 ? " (≈ " + N(x.ShortQty * x.Cost) + ")" : "") + "."));
            else if (x.Committed > 0.001)
                add("info", c.L("ملتزم بـ" + Q(x.Committed) + " لطلبيات بيع معتمدة (" + Cnt(c, x.OpenOrders, "طلبية واحدة", "طلبيتان", "طلبيات", "طلبية", "", "") + ")؛ المتاح للبيع الحر " + Q(x.Available) + ".",
                                Q(x.Committed) + " committed to approved sales orders (" + x.OpenOrders + "); " + Q(x.Available) + " available for free sale."));

            // Price moves between -10% and +10% add nothing. BuyChangePct 12 gives "warn", -15
            // gives "good", and 5 gives no finding.
            if (x.HasBuyChange && x.BuyChangePct >= 10)
                add("warn", c.L("آخر سعر شراء " + Q(x.LastBuyPrice) + " أعلى بـ" + P(x.BuyChangePct) + " من الشراء السابق (" + Q(x.PrevBuyPrice) + " في " + Ltr(x.PrevBuyDate) + ").",
                                "Last purchase price " + Q(x.LastBuyPrice) + " is " + P(x.BuyChangePct) + " above the previous purchase (" + Q(x.PrevBuyPrice) + " on " + Ltr(x.PrevBuyDate) + ")."));
            else if (x.HasBuyChange && x.BuyChangePct <= -10)
                add("good", c.L("آخر سعر شراء " + Q(x.LastBuyPrice) + " أقل بـ" + P(x.BuyChangePct) + " من الشراء السابق (" + Q(x.PrevBuyPrice) + ").",
                                "Last purchase price " + Q(x.LastBuyPrice) + " is " + P(x.BuyChangePct) + " below the previous purchase (" + Q(x.PrevBuyPrice) + ")."));

            // This needs at least two suppliers and a gap of 5% or more between the last
            // supplier's price and the cheapest one.
            if (x.SupplierCount >= 2 && x.OverPct >= 5)
                add("warn", c.L("يُشترى من " + x.LastSupplier + " بسعر أعلى بـ" + P(x.OverPct) + " من أرخص مورد في الفترة " + x.BestSupplier + " (متوسط " + Q(x.BestPrice) + ").",
                                "Bought from " + x.LastSupplier + " at " + P(x.OverPct) + " above the cheapest supplier in the period, " + x.BestSupplier + " (avg " + Q(x.BestPrice) + ")."));

            // OrphanSerials is a count of serials with neither a receipt nor an issue document;
            // zero or less adds nothing.
            if (x.OrphanSerials > 0)
                add("warn", c.L(Cnt(c, x.OrphanSerials, "سيريال واحد", "سيريالان", "سيريالات", "سيريالاً", "serial", "serials") + " مسجّل بلا مستند دخول ولا خروج.",
                                x.OrphanSerials + " serial(s) recorded with neither a receipt nor an issue document."));

            // The three expiry checks are independent, so a row can receive an expired finding, a
            // 30-day finding and a 90-day finding together.
            if (x.ExpiredQty > 0.001)
                add("bad", c.L("منتهي الصلاحية في المخزون: " + Q(x.ExpiredQty) + (x.Cost > 0 ? " بقيمة " + N(x.ExpiredQty * x.Cost) : "") + ".",
                               "Expired stock on hand: " + Q(x.ExpiredQty) + (x.Cost > 0 ? " worth " + N(x.ExpiredQty * x.Cost) : "") + "."));
            if (x.Exp30Qty > 0.001)
                add("warn", c.L("تنتهي صلاحية " + Q(x.Exp30Qty) + " خلال 30 يوماً.", Q(x.Exp30Qty) + " expire within 30 days."));
            // The 90-day finding drops to "info" when a 30-day finding was already added, so the
            // more urgent warning stands alone. The nearest date is shown only when NextExpiry is
            // non-empty.
            if (x.Exp90Qty > 0.001)
                add(x.Exp30Qty > 0.001 ? "info" : "warn", c.L("تنتهي صلاحية " + Q(x.Exp90Qty) + " خلال 90 يوماً" + (x.NextExpiry != "" ? "، أقربها " + Ltr(x.NextExpiry) : "") + ".",
                                                Q(x.Exp90Qty) + " expire within 90 days" + (x.NextExpiry != "" ? ", first on " + Ltr(x.NextExpiry) : "") + "."));

            // The message shows -LossValue, so a LossValue of -120 is displayed as 120.
            if (c.ShowProfit && x.LossLines > 0)
                add("bad", c.L("بيع بخسارة في " + Cnt(c, x.LossLines, "سطر واحد", "سطرين", "أسطر", "سطراً", "", "") + " (الخسارة " + N(-x.LossValue) + ").",
                               "Sold at a loss on " + x.LossLines + " lines (loss " + N(-x.LossValue) + ")."));
            if (c.ShowProfit && x.MissingCostQty > 0.001)
                add("warn", c.L("بيع " + Q(x.MissingCostQty) + " بلا كلفة مسجّلة؛ ربحه مبالغ فيه وغير موثوق.",
                                Q(x.MissingCostQty) + " sold with no recorded cost; its profit is overstated."));
            // This runs whatever ShowProfit is, but only when there is stock on hand with no cost
            // source, since only then is the stock value left out.
            if (x.CostSrc == "none" && x.Balance > 0.001)
                add("warn", c.L("لا كلفة في كرت الأسعار ولا سعر شراء؛ قيمته في المخزون غير محسوبة.",
                                "No cost on the price card nor a purchase price; its stock value is not counted."));

            // A negative AdjQty is reported as shrinkage with its sign flipped. AdjQty -8 at Cost
            // 2.5 shows 8 worth 20.
            if (x.AdjQty < -0.001)
                add("warn", c.L("نقص جردي بالتسويات: " + Q(-x.AdjQty) + (x.Cost > 0 ? " بقيمة " + N(-x.AdjQty * x.Cost) : "") + " في الفترة.",
                                "Stock-count shrinkage: " + Q(-x.AdjQty) + (x.Cost > 0 ? " worth " + N(-x.AdjQty * x.Cost) : "") + " in the period."));
            // Requires some quantity sold. A ReturnPct of 10 up to under 20 is "warn", and 20 or
            // more is "bad".
            if (x.SaleQty > 0 && x.ReturnPct >= 10)
                add(x.ReturnPct >= 20 ? "bad" : "warn", c.L("مرتجعات مرتفعة: " + P(x.ReturnPct) + " من الكمية المبيعة.",
                                                            "High returns: " + P(x.ReturnPct) + " of the quantity sold."));

            // Margin is judged only with profit shown, positive net sales and no unpriced
            // quantity, because a missing cost would distort the margin already flagged above.
            if (c.ShowProfit && x.NetSales > 0 && x.MissingCostQty <= 0.001)
            {
                if (x.Margin < 0)
                {
                    // A negative margin is reported only when no loss lines exist, since with
                    // LossLines above zero the loss finding above has already been added.
                    if (x.LossLines == 0)
                        add("bad", c.L("هامش سالب: " + P(x.Margin) + ".", "Negative margin: " + P(x.Margin) + "."));
                }
                else if (x.Margin < 5)
                    add("warn", c.L("هامش منخفض: " + P(x.Margin) + ".", "Low margin: " + P(x.Margin) + "."));
                else if (x.Margin >= 90)
                    add("info", c.L("هامش " + P(x.Margin) + " غير طبيعي؛ غالباً كلفته غير مسجّلة.", "A " + P(x.Margin) + " margin is abnormal; cost is probably missing."));
            }

            // A fall of 40% or more needs PrevSales above zero. A rise of 40% or more gives
            // "good". Values in between add nothing.
            if (x.HasTrend && x.TrendPct <= -40 && x.PrevSales > 0)
                add("warn", c.L("تراجعت مبيعاته " + P(x.TrendPct) + " عن الفترة السابقة.", "Sales fell " + P(x.TrendPct) + " vs the previous period."));
            else if (x.HasTrend && x.TrendPct >= 40)
                add("good", c.L("نمت مبيعاته " + P(x.TrendPct) + " عن الفترة السابقة.", "Sales grew " + P(x.TrendPct) + " vs the previous period."));

            // A positive note is added only for class "A" rows whose Status is "healthy", a status
            // that gets no finding from the switch.
            if (x.Abc == "A" && x.Status == "healthy")
                add("good", c.L("من مواد الفئة A (تصنع معظم المبيعات) ومخزونه في المستوى الصحيح.", "Class A item (drives most sales) with healthy stock."));

            return fs;
        }
    }
}
