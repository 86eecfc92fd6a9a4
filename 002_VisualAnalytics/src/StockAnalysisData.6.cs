/*
 * Builds one portfolio summary for the stock analysis from the per-item rows and the shared model.
 * Summarize first folds the rows into totals, counts, ratios and a health score. It then adds
 * ranked lists for committed stock, purchase prices, stock aging, serials, lots, stocks and
 * groups. Period bounds and flags come from m.C, and per-item details come from m's dictionaries
 * keyed by item id. StockBoard, GroupBoard and Transfers run near the end, and PortfolioFindings
 * runs last on the filled summary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Visual.Analytics
{
    public static partial class StockAnalysisData
    {
        static StkAnaSummary Summarize(Model m, List<StkAnaRow> rows)
        {
            var cx = m.C;
            // Thresholds such as 0.001 treat floating residue as zero. OpenValue clamps negative
            // opening balances to zero. MultiStock is true only when no single stock is selected
            // (Stock == 0) and the cells reference more than one distinct Wid.
            var r = new StkAnaSummary
            {
                From = Iso(cx.From), To = Iso(cx.To),
                PrevFrom = Iso(cx.PrevFrom), PrevTo = Iso(cx.PrevTo1.AddDays(-1)),
                LeadDays = cx.Lead, CoverDays = cx.Cover, ShowProfit = cx.ShowProfit,
                Items = rows.Count,
                InStock = rows.Count(x => x.Balance > 0.001),
                Moving = rows.Count(x => x.NetQty > 0.001),
                Value = rows.Sum(x => x.Value),
                OpenValue = rows.Sum(x => Math.Max(0d, x.OpenBal) * x.Cost),
                NetSales = rows.Sum(x => x.NetSales),
                PrevSales = rows.Sum(x => x.PrevSales),
                Profit = rows.Sum(x => x.Profit),
                Cogs = rows.Sum(x => x.Cogs),
                TiedValue = rows.Sum(x => x.TiedValue),
                DeadValue = rows.Where(x => x.Status == "dead").Sum(x => x.TiedValue),
                ExcessValue = rows.Where(x => x.Status == "excess").Sum(x => x.TiedValue),
                OutCount = rows.Count(x => x.Status == "out"),
                OutA = rows.Count(x => x.Status == "out" && x.Abc == "A"),
                LostSales = rows.Sum(x => x.LostSales),
                ReorderCount = rows.Count(x => x.OrderQty > 0),
                OrderValue = rows.Sum(x => x.OrderValue),
                Negative = rows.Count(x => x.Status == "negative"),
                NoCost = rows.Count(x => x.CostSrc == "none" && x.Balance > 0.001),
                MissingCost = cx.ShowProfit ? rows.Count(x => x.MissingCostQty > 0.001) : 0,
                LossItems = cx.ShowProfit ? rows.Count(x => x.LossLines > 0) : 0,
                LossValue = rows.Sum(x => x.LossValue),
                AdjValue = rows.Sum(x => x.AdjQty * x.Cost),
                ExpiredValue = rows.Sum(x => x.ExpiredQty * x.Cost),
                Exp90Value = rows.Sum(x => x.Exp90Qty * x.Cost),
                Exp30Value = rows.Sum(x => x.Exp30Qty * x.Cost),
                ACount = rows.Count(x => x.Abc == "A"),
                MultiStock = cx.Stock == 0 && m.Cells.Values.SelectMany(l => l).Select(z => z.Wid).Distinct().Count() > 1
            };
            // The A share is measured against items that sold, not against all items: 12 A items
            // among 80 selling items gives 15.0.
            int sales = rows.Count(x => x.NetSales > 0.005);
            r.AShare = sales > 0 ? Math.Round(100.0 * r.ACount / sales, 1) : 0;
            // Trend is suppressed when the previous period is partial or had no sales, which also
            // avoids dividing by zero below.
            r.HasTrend = r.PrevSales > 0.005 && !cx.PrevPartial;
            r.TrendPct = r.HasTrend ? Math.Round((r.NetSales - r.PrevSales) / r.PrevSales * 100, 1) : 0;
            // Average stock value is taken as the mean of the opening and closing values.
            double avgStock = (r.OpenValue + r.Value) / 2;
            if (avgStock > 0.005)
            {
                // Turnover is annualised over the period length, for example Cogs 50000, average
                // 20000 and Len 90 give 2.5 * 365 / 90 = 10.14.
                r.Turnover = Math.Round(r.Cogs / avgStock * 365 / cx.Len, 2);
                r.Gmroi = cx.ShowProfit ? Math.Round(r.Profit / avgStock, 2) : 0;
            }
            // -1 marks days-of-inventory as undefined when there was no cost of goods; 20000 /
            // 50000 * 90 gives 36.
            r.Dio = r.Cogs > 0.005 ? Math.Round(avgStock / r.Cogs * cx.Len, 0) : -1;
            // Only statuses listed in StatusOrder get a count.
            foreach (var s in StatusOrder) r.ByStatus[s] = rows.Count(x => x.Status == s);
            foreach (var abc in new[] { "A", "B", "C" })
                foreach (var xyz in new[] { "X", "Y", "Z" })
                {
                    // Keys combine the two classes, such as "AX"; rows with any other class value
                    // fall outside the matrix.
                    r.Matrix[abc + xyz] = rows.Count(x => x.Abc == abc && x.Xyz == xyz);
                    r.MatrixValue[abc + xyz] = Math.Round(rows.Where(x => x.Abc == abc && x.Xyz == xyz).Sum(x => x.NetSales), 2);
                }
            double tiedShare = r.Value > 0 ? r.TiedValue / r.Value : 0;
            // Service loss counts out-of-stock A items fully and A items at reorder status as
            // half.
            double svcLoss = r.ACount > 0 ? (r.OutA + rows.Count(x => x.Abc == "A" && x.Status == "reorder") * 0.5) / r.ACount : 0;
            // The Math.Max(1, ...) guard keeps the denominator nonzero even when nothing is in
            // stock or negative.
            double negShare = r.Items > 0 ? (double)r.Negative / Math.Max(1, r.InStock + r.Negative) : 0;
            double expShare = r.Value > 0 ? (r.ExpiredValue + r.Exp90Value * 0.5) / r.Value : 0;
            // Penalties are capped at 45, 25, 15 and 15; the negative and expiry shares are scaled
            // by 5, so 20% already costs the full 15. With tiedShare 0.3, svcLoss 0.1, negShare
            // 0.02 and no expiry, the score is 100 - 13.5 - 2.5 - 1.5 = 82.5. Math.Round's default
            // to-even rounding turns that into 82.
            r.Health = (int)Math.Round(Math.Max(0, 100 - 45 * Math.Min(1, tiedShare) - 25 * Math.Min(1, svcLoss) - 15 * Math.Min(1, negShare * 5) - 15 * Math.Min(1, expShare * 5)));
            // -1 flags the score as not meaningful when there are no items or no sales.
            if (r.Items == 0 || r.NetSales <= 0.005) r.Health = -1;
            r.HasOrders = cx.HasOrders;
            r.OpenOrders = m.OpenOrders;
            r.HasSerials = cx.HasSerial;
            r.CommitItems = rows.Count(x => x.Committed > 0.001);
            r.CommitValue = Math.Round(rows.Sum(x => x.Committed * x.Cost), 2);
            r.ShortItems = rows.Count(x => x.ShortQty > 0.001);
            r.ShortValue = Math.Round(rows.Sum(x => x.ShortQty * x.Cost), 2);
            // CoverAfter is days of demand covered by available stock, with negative availability
            // clamped to zero; it is -1 without demand. Only the 300 largest shortages are kept.
            r.Commits = rows.Where(x => x.Committed > 0.001)
                .Select(x => new StkAnaCommit
                {
                    Mid = x.Mid, No = x.No, Name = x.Name, Abc = x.Abc, Balance = x.Balance, Committed = x.Committed,
                    Available = x.Available, OpenOrders = x.OpenOrders,
                    ShortQty = x.ShortQty, ShortValue = Math.Round(x.ShortQty * x.Cost, 2),
                    CoverAfter = x.DailyDemand > 0 ? Math.Round(Math.Max(0, x.Available) / x.DailyDemand, 0) : -1,
                    FirstOrder = FirstOrder(m, x.Mid)
                })
                .OrderByDescending(x => x.ShortValue).ThenByDescending(x => x.ShortQty).ThenByDescending(x => x.Committed).Take(300).ToList();
            string since = Iso(cx.From);
            var priceL = new List<StkAnaPrice>();
            foreach (var x in rows)
            {
                // A buy-price change counts only if the last purchase falls on or after the period
                // start. The check is an ordinal string comparison against Iso(cx.From), so
                // LastBuy must use the same format.
                bool hasBuyChange = x.HasBuyChange && x.LastBuy != "" && string.CompareOrdinal(x.LastBuy, since) >= 0;
                // Prices count as dispersed with at least two suppliers and an overpay of 5% or
                // more.
                bool dispersed = x.SupplierCount >= 2 && x.OverPct >= 5;
                if (!hasBuyChange && !dispersed) continue;
                var pr = new StkAnaPrice
                {
                    Mid = x.Mid, No = x.No, Name = x.Name, Abc = x.Abc,
                    LastDate = x.LastBuy, LastPrice = x.LastBuyPrice, LastSupplier = x.LastSupplier,
                    PrevDate = hasBuyChange ? x.PrevBuyDate : "", PrevPrice = hasBuyChange ? x.PrevBuyPrice : 0,
                    ChangePct = hasBuyChange ? x.BuyChangePct : 0, BuyQty = R2(x.BuyQty),
                    Impact = hasBuyChange ? Math.Round((x.LastBuyPrice - x.PrevBuyPrice) * Math.Max(0, x.BuyQty), 2) : 0,
                    BestSupplier = x.BestSupplier, BestPrice = x.BestPrice, OverPct = dispersed ? x.OverPct : 0,
                    SupplierCount = x.SupplierCount
                };
                List<SupAgg> sups;
                BuyLast bl;
                // The current price is the average V/Q of the supplier aggregate matching the last
                // purchase's Aid. For example, V 1100, Q 100 and best price 10 give CurPrice 11
                // and OverValue (11 - 10) * 100 = 100.
                if (dispersed && m.Sups.TryGetValue(x.Mid, out sups) && m.Buys.TryGetValue(x.Mid, out bl))
                {
                    SupAgg last = sups.FirstOrDefault(a => a.Aid == bl.LastAid && a.Q > 0.001);
                    if (last != null) { pr.CurPrice = Math.Round(last.V / last.Q, 2); pr.OverValue = Math.Round((last.V / last.Q - x.BestPrice) * last.Q, 2); }
                }
                priceL.Add(pr);
                // A change of 5% or more either way counts as a rise or a fall; only positive
                // impacts and overpay values add to the totals.
                if (hasBuyChange && x.BuyChangePct >= 5) { r.PriceUp++; r.PriceUpImpact += Math.Max(0, pr.Impact); }
                else if (hasBuyChange && x.BuyChangePct <= -5) r.PriceDown++;
                if (dispersed) { r.Overpay++; r.OverpayValue += Math.Max(0, pr.OverValue); }
            }
            r.PriceUpImpact = Math.Round(r.PriceUpImpact, 2);
            r.OverpayValue = Math.Round(r.OverpayValue, 2);
            // Ranking uses absolute impact plus overpay value, then the size of the percentage
            // change.
            r.Prices = priceL.OrderByDescending(p => Math.Abs(p.Impact) + p.OverValue).ThenByDescending(p => Math.Abs(p.ChangePct)).Take(300).ToList();
            // Aging covers only items with a positive balance, and each bucket's Pct is its share
            // of that value.
            var open = rows.Where(x => x.Balance > 0.001).ToList();
            double openMoney = open.Sum(x => x.Value);
            foreach (var k in AgeOrder)
            {
                var list = open.Where(x => x.AgeBucket == k).ToList();
                var a = new StkAnaAge { Key = k, Label = AgeLabel(k, cx.Ar), Items = list.Count, Qty = R2(list.Sum(x => x.Balance)), Value = Math.Round(list.Sum(x => x.Value), 2) };
                a.Pct = openMoney > 0.005 ? Math.Round(a.Value / openMoney * 100, 1) : 0;
                r.Aging.Add(a);
            }
            // Orphans maps item id to a count, so the item total is the dictionary size.
            r.OrphanSerials = m.Orphans.Values.Sum();
            r.OrphanSerialItems = m.Orphans.Count;
            r.SerialIssues = m.Orphans.OrderByDescending(kv => kv.Value).Take(50)
                .Select(kv =>
                {
                    // The name comes from the row if present, else the material's name in the
                    // selected language with the other language as fallback, else "#" plus the id.
                    Mat mt; m.Mats.TryGetValue(kv.Key, out mt); StkAnaRow sr; m.Rows.TryGetValue(kv.Key, out sr);
                    return new StkAnaSerialItem { Mid = kv.Key, Count = kv.Value,
                        No = sr != null ? sr.No : (mt != null ? mt.No : ""),
                        Name = sr != null ? sr.Name : (mt != null ? (cx.Ar ? (mt.ArName != "" ? mt.ArName : mt.EnName) : (mt.EnName != "" ? mt.EnName : mt.ArName)) : "#" + kv.Key) };
                }).ToList();
            r.TransitValue = Math.Round(rows.Sum(x => x.TransitQty * x.Cost), 2);
            r.RawItems = rows.Count(x => x.IsRaw);
            r.RawValue = Math.Round(rows.Where(x => x.IsRaw).Sum(x => x.Value), 2);
            r.HasLots = m.HasLots;
            // Only lots with remaining quantity are counted; every LotStatusOrder key gets an
            // entry, zero if empty.
            var lotL = m.Lots.Values.SelectMany(l => l).Where(l => l.Qty > 0.001).ToList();
            foreach (var k in LotStatusOrder)
            {
                var ls = lotL.Where(l => l.St == k).ToList();
                r.ExpByStatus[k] = Math.Round(ls.Sum(l => l.Value), 2);
                r.ExpCount[k] = ls.Count;
            }
            r.LotTotal = lotL.Count;
            // Lots are grouped by status in LotOrder order and sorted by expiry date ascending,
            // then value descending. At most 500 are kept per status.
            r.LotList = lotL.GroupBy(l => l.St).OrderBy(g => LotOrder(g.Key)).SelectMany(g => g.OrderBy(l => l.ExpDate, StringComparer.Ordinal).ThenByDescending(l => l.Value).Take(500)).ToList();
            // Each SerialCnt array holds in-stock at index 0 and reserved at index 1; index 2 is
            // the oldest-days figure used for sorting.
            r.SerialsInStock = m.SerialCnt.Values.Sum(v => v[0]);
            r.SerialsReserved = m.SerialCnt.Values.Sum(v => v[1]);
            r.SerialStock = m.SerialCnt.Where(kv => kv.Value[0] + kv.Value[1] > 0)
                .OrderByDescending(kv => kv.Value[2]).ThenByDescending(kv => kv.Value[0]).Take(300)
                .Select(kv =>
                {
                    StkAnaRow sr; m.Rows.TryGetValue(kv.Key, out sr);
                    Mat mt; m.Mats.TryGetValue(kv.Key, out mt);
                    return new StkAnaSerialStock { Mid = kv.Key, InStock = kv.Value[0], Reserved = kv.Value[1], OldestDays = kv.Value[2],
                        No = sr != null ? sr.No : (mt != null ? mt.No : ""),
                        Name = sr != null ? sr.Name : (mt != null ? (cx.Ar ? (mt.ArName != "" ? mt.ArName : mt.EnName) : (mt.EnName != "" ? mt.EnName : mt.ArName)) : "#" + kv.Key),
                        Balance = sr != null ? sr.Balance : 0, Value = sr != null ? Math.Round((kv.Value[0] + kv.Value[1]) * sr.Cost, 2) : 0 };
                }).ToList();
            r.HasVehicles = m.HasVehicles;
            r.Vehicles = m.Vehicles;
            r.Stocks = StockBoard(m, rows);
            // Lists transit stocks holding value, joined with an Arabic or Latin comma per cx.Ar.
            r.TransitStocks = string.Join(cx.Ar ? "، " : ", ", r.Stocks.Where(w => w.IsTransit && w.Value > 0.005).Select(w => w.Name));
            r.Groups = GroupBoard(rows, cx);
            // Transfers are built only when several stocks are involved.
            r.Transfers = r.MultiStock ? Transfers(m) : new List<StkAnaTransfer>();
            r.TransferValue = r.Transfers.Sum(t => t.Value);
            // PortfolioFindings receives the completed summary, so it must stay after every field
            // above is set.
            PortfolioFindings(r, rows, cx);
            return r;
        }
    }
}
