using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics
{
    /// <summary>
    /// Stock analysis lab. Whole-stock health for the period: per-item movement,
    /// profit, velocity (turnover / days-on-hand / cover-days), ABC-XYZ, a per-item
    /// status, lots with their expiry, serials and stock-in-transit.
    /// </summary>
    public static partial class StockAnalysisData
    {
        /// <summary>
        /// Each reader maps null or DBNull to a neutral value (0, "" or null). A missing join or
        /// empty column therefore never throws here. Invariant culture keeps numeric and date text
        /// from parsing differently per machine locale. Convert.ToInt32 rounds a fractional value
        /// rather than truncating it.
        /// </summary>
        static int I(IDataRecord r, string c) { object o = r[c]; return o == null || o is DBNull ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture); }
        static double D(IDataRecord r, string c) { object o = r[c]; return o == null || o is DBNull ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// The result is trimmed, so padded text columns compare equal to their unpadded form.
        /// </summary>
        static string S(IDataRecord r, string c) { object o = r[c]; return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture).Trim(); }
        /// <summary>
        /// Unlike the numeric readers, a missing date stays null rather than a default date. This
        /// lets "never happened" be told apart from a real date.
        /// </summary>
        static DateTime? Dt(IDataRecord r, string c) { object o = r[c]; return o == null || o is DBNull ? (DateTime?)null : Convert.ToDateTime(o, CultureInfo.InvariantCulture); }

        // Lot status order (most urgent first) and age-bucket order, for sorting.
        public static readonly string[] LotStatusOrder = new[] { "expired", "d30", "d90", "ok" };
        /// <summary>
        /// These keys are the same strings carried in StkAnaRow.AgeBucket and StkAnaAge.Key.
        /// Renaming one requires renaming all of them.
        /// </summary>
        public static readonly string[] AgeOrder = new[] { "a30", "a60", "a90", "a180", "a181" };
        // Item status order, for sorting.
        public static readonly string[] StatusOrder = new[] { "out", "reorder", "negative", "dead", "stagnant", "excess", "slow", "new", "healthy", "idle" };

        // One item (material leaf) and its warehouse rollup for the period.
        class Mat { public int Mid, CatId; public double Bmin, Bmax; public string No, ArName, EnName, Unit; }
        // One item × warehouse cell for the period - filled by the SQL fragments.
        class Cell
        {
            public int Mid, Wid;
            public double Bal, Bal0;                  // balance now / at period start
            public double SaleQ, RetQ, PrevQ;         // sale qty, return qty, prior-window qty
            public double NetV, PrevV, Prof;          // net sales / prev net sales / profit
            public double BuyQ, BuyV;                 // goods-in qty and cost value
            public double TrIn, TrOut;                // transfers in / out (absolute qty)
            /// <summary>
            /// MissQ is the quantity sold with no cost behind it. Profit on that quantity cannot be
            /// trusted.
            /// </summary>
            public double AdjQ, FacQ, MissQ;          // adjust qty / factor-out qty / sold w/o cost
            public double LossV; public int LossLn;   // issue-voucher value / lines
            public int OrdN;
            public double Commit, ConsQ;              // committed on open orders; consumption
            /// <summary>
            /// True when the cell's warehouse is flagged as transit.
            /// </summary>
            public bool Transit;                      // stock flagged as a transit warehouse
            public DateTime? LastSale, LastBuy, LastMove, FirstMove, LastOut, OrdFirst, LastCons;
            /// <summary>
            /// Net can go negative when returns in the window exceed sales. For example, SaleQ 3
            /// and RetQ 5 give -2.
            /// </summary>
            public double NetQ { get { return SaleQ - RetQ; } }
            /// <summary>
            /// Demand including consumption. SaleQ 10, RetQ 2, ConsQ 5 gives NetQ 8 and UseQ 13.
            /// </summary>
            public double UseQ { get { return SaleQ - RetQ + ConsQ; } }
        }
        // Period date window, column presence of the *cmd tables, thresholds.
        class Ctx
        {
            public bool Ar, ShowProfit;
            /// <summary>
            /// From/To bound the analysed window. PrevFrom/PrevTo1 bound the comparison window of
            /// equal length before it.
            /// </summary>
            public DateTime From, To, To1, PrevFrom, PrevTo1;
            public int Len, Branch, Stock, Cat, Lead, Cover;
            /// <summary>
            /// Null means no movement history at all, not a zero date.
            /// </summary>
            public DateTime? DataStart;             // first stock movement ever; null = no history
            /// <summary>
            /// When set, the prior window starts before the first recorded movement. Its totals are
            /// then partial and must not feed a trend.
            /// </summary>
            public bool PrevPartial;                // prev window reaches back past data start -> not comparable
            /// <summary>
            /// Returns the first text when Ar is set, otherwise the second.
            /// </summary>
            public string L(string a, string e) { return Ar ? a : e; }
            /// <summary>
            /// Excess threshold in days, never below 180. Lead 14 + Cover 30 gives 3*44 = 132, so
            /// it stays at 180. Lead 30 + Cover 45 gives 3*75 = 225.
            /// </summary>
            public int ExcessCover { get { return Math.Max(180, 3 * (Lead + Cover)); } }
            /// <summary>
            /// The order features need OID in both tables (to join them) plus Quant1 on the type
            /// table. If any one is missing, all order figures stay off rather than half-loaded.
            /// </summary>
            public bool HasOrders { get { return Or.Contains("OID") && Ot.Contains("OID") && Ot.Contains("Quant1"); } }
            public bool HasSerial { get { return Se.Contains("MID"); } }
            /// <summary>
            /// Emits a literal 0 instead of the column when the order table lacks it, so one query
            /// text runs against schemas with or without that column. ISNULL also turns stored
            /// NULLs into 0. The "o." prefix must match the alias the SQL gives that table.
            /// </summary>
            public string O(string col) { return Or.Contains(col) ? "ISNULL(o." + col + ",0)" : "0"; }
            /// <summary>
            /// Same guard for the order-type table. The SQL must alias that table as "t".
            /// </summary>
            public string OT(string col) { return Ot.Contains(col) ? "ISNULL(t." + col + ",0)" : "0"; }
            /// <summary>
            /// Same guard for the stock movement table. The SQL must alias it as "m".
            /// </summary>
            public string M(string col) { return Mv.Contains(col) ? "ISNULL(m." + col + ",0)" : "0"; }
            /// <summary>
            /// Same guard for invoice lines. The SQL must alias them as "s".
            /// </summary>
            public string SI(string col) { return Si.Contains(col) ? "ISNULL(s." + col + ",0)" : "0"; }
            /// <summary>
            /// Same guard for goods-received lines. The SQL must alias them as "b".
            /// </summary>
            public string BI(string col) { return Bi.Contains(col) ? "ISNULL(b." + col + ",0)" : "0"; }
            /// <summary>
            /// Unlike the helpers above, this adds no table prefix, so it fits only a query where
            /// BranchId is unambiguous.
            /// </summary>
            public string PB { get { return Pr.Contains("BranchId") ? "ISNULL(BranchId,0)" : "0"; } }
            /// <summary>
            /// All column sets ignore case, so a column matches however the schema spells its case.
            /// </summary>
            public HashSet<string> Mv = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // *cmd.TblStock columns
            public HashSet<string> Pr = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // *cmd.TblStockPrivate columns
            public HashSet<string> Si = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // *cmd.TblInvoicesItem columns
            public HashSet<string> Bi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // *cmd.TblGoodsRecievedItem columns
            public HashSet<string> Or = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // *cmd.TblOrderReorder columns
            public HashSet<string> Ot = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // *cmd.TblOrderReorderType columns
            public HashSet<string> Se = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Ex = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        // per-supplier rollup of goods-in for the period
        class SupAgg { public int Aid; public string Name; public double Q, V, MinP; public DateTime? Last; }
        /// <summary>
        /// LastD is always set but PrevD can be null, so the previous price and date may be absent
        /// while the latest buy is known.
        /// </summary>
        class BuyLast { public double LastP, PrevP; public DateTime LastD; public DateTime? PrevD; public int LastAid; public string LastName; }
        // Everything loaded for one analysis run.
        class Model
        {
            public Ctx C;
            public int OpenOrders;
            public bool HasLots, HasVehicles;
            public Dictionary<int, int> Orphans = new Dictionary<int, int>();
            public Dictionary<int, List<SupAgg>> Sups = new Dictionary<int, List<SupAgg>>();
            public Dictionary<int, BuyLast> Buys = new Dictionary<int, BuyLast>();
            public Dictionary<int, Mat> Mats = new Dictionary<int, Mat>();
            public Dictionary<int, string> Stocks = new Dictionary<int, string>();
            public Dictionary<int, List<Cell>> Cells = new Dictionary<int, List<Cell>>();
            public Dictionary<int, StkAnaRow> Rows = new Dictionary<int, StkAnaRow>();
            public Dictionary<int, double> SafetyDays = new Dictionary<int, double>();
            public Dictionary<string, double[]> ExpCell = new Dictionary<string, double[]>();
            /// <summary>
            /// Warehouse ids flagged as transit.
            /// </summary>
            public HashSet<int> Transit = new HashSet<int>();
            /// <summary>
            /// Item ids treated as raw material; these feed StkAnaRow.IsRaw.
            /// </summary>
            public HashSet<int> Raw = new HashSet<int>();
            public Dictionary<int, List<StkAnaLot>> Lots = new Dictionary<int, List<StkAnaLot>>();
            public Dictionary<int, int[]> SerialCnt = new Dictionary<int, int[]>();
            public List<StkAnaSerial> Vehicles = new List<StkAnaSerial>();
        }
    }

    public class StkAnaRequest
    {
        public string From { get; set; }
        public string To { get; set; }
        public int Branch { get; set; }
        public int Stock { get; set; }
        public int Cat { get; set; }
        public int LeadDays { get; set; }
        public int CoverDays { get; set; }
        public int Mid { get; set; }       // item focus for the detail view (one item in context)
    }
    public class AnaOption { public string Value { get; set; } public string Text { get; set; } }

    public class StkAnaRow
    {
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public string Cat { get; set; }
        // Catalog group - the rung above Cat. Empty when none assigned.
        public string Group { get; set; }
        /// <summary>
        /// Can be below zero; the "negative" status and the Negative counts exist for that case.
        /// </summary>
        public double Balance { get; set; }      // quantity now
        public double OpenBal { get; set; }      // quantity at the start of the window
        // Unit cost and where it came from.
        public double Cost { get; set; }
        public string CostSrc { get; set; }
        // Inventory value = Balance * Cost.
        public double Value { get; set; }
        public double SalePrice { get; set; }    // latest sale unit price
        // Movement in the window.
        public double SaleQty { get; set; }
        public double RetQty { get; set; }       // returns only
        public double NetQty { get; set; }       // sale - return
        public double PrevQty { get; set; }      // same measure, prior equal window (the trend base)
        public double NetSales { get; set; }
        public double PrevSales { get; set; }
        /// <summary>
        /// TrendPct carries meaning only when this is true. Without prior-window data there is no
        /// base to compare against.
        /// </summary>
        public bool HasTrend { get; set; }       // prior window had data for this item
        public double TrendPct { get; set; }     // period-over-period NetSales change
        public double ReturnPct { get; set; }    // return rate
        public double Profit { get; set; }
        /// <summary>
        /// A fraction of NetSales. Profit 200 on NetSales 1,000 gives 0.2.
        /// </summary>
        public double Margin { get; set; }       // Profit / NetSales
        public double Cogs { get; set; }
        public int SaleDays { get; set; }
        /// <summary>
        /// NetQty 90 over a 30-day window gives 3 per day.
        /// </summary>
        public double DailyDemand { get; set; }  // NetQty / window days
        // Velocity: only meaningful while there is demand.
        public double CoverDays { get; set; }    // Balance / DailyDemand
        /// <summary>
        /// COGS is scaled from the window to a year before dividing. COGS 5,000 over a 73-day
        /// window is 25,000 a year; against a Value of 5,000 that gives a Turnover of 5.
        /// </summary>
        public double Turnover { get; set; }     // annualized COGS / Value
        public double Dio { get; set; }          // days of inventory on hand
        public double Gmroi { get; set; }        // Profit / Value
        // Goods-in for the window: qty in and cost value.
        public double BuyQty { get; set; }
        public double BuyValue { get; set; }
        // Transfers in / out for the window (absolute qty).
        public double TrIn { get; set; }
        public double TrOut { get; set; }
        // Adjustments: correction qty and factor-out qty.
        public double AdjQty { get; set; }
        public double FacQty { get; set; }
        public string LastSale { get; set; }
        public string LastBuy { get; set; }
        public string LastMove { get; set; }
        public string FirstMove { get; set; }
        public int DaysNoSale { get; set; }
        // Profit correctness: sold qty with no recorded cost, and issue-voucher lines/value.
        public double MissingCostQty { get; set; }
        public int LossLines { get; set; }
        public double LossValue { get; set; }
        // ABC (value share) x XYZ (demand variability) combo.
        public string Abc { get; set; }
        public string Xyz { get; set; }
        public double Cv { get; set; }
        public string Status { get; set; }
        public string StatusText { get; set; }
        public double Bmin { get; set; }
        public double Bmax { get; set; }
        // Reorder maths: safety stock, reorder point, target and the qty/value to order.
        public double SafetyStock { get; set; }
        public double Rop { get; set; }
        public double Target { get; set; }
        public double OrderQty { get; set; }
        public double OrderValue { get; set; }
        public double ExcessQty { get; set; }
        public double TiedValue { get; set; }
        public double LostSales { get; set; }
        // Lots: expired qty on hand, qty expiring within 90 days, their value, nearest expiry.
        public double ExpiredQty { get; set; }
        public double Exp90Qty { get; set; }
        public double ExpValue { get; set; }
        public string NextExpiry { get; set; }
        public double Committed { get; set; }
        /// <summary>
        /// Goes negative when open orders exceed stock on hand.
        /// </summary>
        public double Available { get; set; }    // Balance - Committed
        public int OpenOrders { get; set; }
        /// <summary>
        /// Balance 40 with Committed 55 gives Available -15 and ShortQty 15. With Committed 30 it
        /// gives Available 10 and ShortQty 0.
        /// </summary>
        public double ShortQty { get; set; }     // max(0, Committed - Balance)
        public int AgeDays { get; set; }         // days since latest stock move
        /// <summary>
        /// Uses the same keys as AgeOrder.
        /// </summary>
        public string AgeBucket { get; set; }    // a30 / a60 / a90 / a180 / a181
        // Buy change: the latest purchase unit price vs the previous one.
        public bool HasBuyChange { get; set; }
        public double LastBuyPrice { get; set; }
        public double PrevBuyPrice { get; set; }
        public string PrevBuyDate { get; set; }
        public double BuyChangePct { get; set; }
        // Overpay vs the cheapest supplier this item was bought from in the window.
        public string LastSupplier { get; set; }
        public string BestSupplier { get; set; }
        public double BestPrice { get; set; }
        public double OverPct { get; set; }
        public int SupplierCount { get; set; }
        public int OrphanSerials { get; set; }   // serials not linked to a stock document
        public bool IsRaw { get; set; }          // raw-material item
        // Consumption in the window.
        public double ConsQty { get; set; }
        public string LastUse { get; set; }
        public double TransitQty { get; set; }
        // 30/90d expiry buckets are disjoint (<30 here, 30-90 in Exp90Qty).
        public double Exp30Qty { get; set; }
        // Serial counts on hand / reserved.
        public int SerialsInStock { get; set; }
        public int SerialsReserved { get; set; }
        public int Lots { get; set; }
        // The flagged action: why it needs attention, what to do.
        public string Note { get; set; }
        /// <summary>
        /// Uses the same severity words as StkAnaFinding.Sev.
        /// </summary>
        public string NoteSev { get; set; }      // warn/opp/good/info
    }
    public class StkAnaFinding
    {
        /// <summary>
        /// Shared severity set with StkAnaRow.NoteSev.
        /// </summary>
        public string Sev { get; set; }          // warn / opp / good / info
        public string Text { get; set; }
        public List<int> Mids { get; set; }      // related item ids (drill-down)
        public string View { get; set; }         // detail target tab
    }
    public class StkAnaStock
    {
        public int Wid { get; set; }
        public string Name { get; set; }
        public int Items { get; set; }
        public double Value { get; set; }
        public double Cogs { get; set; }
        public double NetSales { get; set; }
        public double Turnover { get; set; }
        public double Dio { get; set; }
        public double TiedValue { get; set; }
        public double TiedPct { get; set; }
        public int Out { get; set; }
        public int Reorder { get; set; }
        public int Negative { get; set; }
        public int Dead { get; set; }
        // Transfers over the window.
        public double TrIn { get; set; }
        public double TrOut { get; set; }
        public double AdjValue { get; set; }
        public double ExpValue { get; set; }      // past expiry value on hand here
        public bool IsTransit { get; set; }       // flagged transit warehouse
    }
    public class StkAnaLot
    {
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public int Wid { get; set; }             // stock/warehouse this lot sits in
        public string Stock { get; set; }        // warehouse display name
        public string Lot { get; set; }
        public string ExpDate { get; set; }
        /// <summary>
        /// Days below zero means the expiry date has passed.
        /// </summary>
        public int Days { get; set; }            // days from today to expiry (negative = expired)
        public double Qty { get; set; }
        public double Value { get; set; }
        public string St { get; set; }           // expired / d30 / d90 / ok
        public string StText { get; set; }
    }
    // One serial being tracked: on hand at a warehouse or reserved.
    public class StkAnaSerial
    {
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public int Wid { get; set; }             // warehouse the serial currently sits in
        public string Stock { get; set; }
        public string Serial { get; set; }
        public string Date { get; set; }
        public int AgeDays { get; set; }
        public bool Reserved { get; set; }
        public bool IsVehicle { get; set; }
        public string ModelYear { get; set; }
        public string Color { get; set; }
        public string Plate { get; set; }
        public string EngineNo { get; set; }
    }
    public class StkAnaSerialStock
    {
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public int InStock { get; set; }
        public int Reserved { get; set; }
        public int OldestDays { get; set; }
        public double Balance { get; set; }
        public double Value { get; set; }
    }
    public class StkAnaGroup
    {
        public string Name { get; set; }
        public int Items { get; set; }
        public double Value { get; set; }
        public double NetSales { get; set; }
        public double Profit { get; set; }
        public double Margin { get; set; }
        public double Turnover { get; set; }
        public double TiedValue { get; set; }
        public double TiedPct { get; set; }
        public int Out { get; set; }
        public int A { get; set; }
    }
    public class StkAnaTransfer
    {
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public int FromWid { get; set; }
        public string From { get; set; }
        public int ToWid { get; set; }
        public string To { get; set; }
        public double Qty { get; set; }
        public double Value { get; set; }
        /// <summary>
        /// Cover days at the receiving warehouse, using the same Balance / DailyDemand measure as
        /// the item row.
        /// </summary>
        public double ToCover { get; set; }      // days cover at the receiving warehouse
        public string Abc { get; set; }
    }
    public class StkAnaPrice
    {
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public string Abc { get; set; }
        public string LastDate { get; set; }
        public double LastPrice { get; set; }
        public string LastSupplier { get; set; }
        public string PrevDate { get; set; }
        public double PrevPrice { get; set; }
        public double ChangePct { get; set; }
        public double BuyQty { get; set; }
        /// <summary>
        /// Last 12 against prev 10 on 50 received gives an Impact of 100. A price drop gives a
        /// negative Impact.
        /// </summary>
        public double Impact { get; set; }       // (last - prev) * qty received
        // Overpay vs the cheapest supplier at the latest buy.
        public string BestSupplier { get; set; }
        public double BestPrice { get; set; }
        public double CurPrice { get; set; }
        public double OverPct { get; set; }
        public double OverValue { get; set; }
        public int SupplierCount { get; set; }
    }
    public class StkAnaCommit
    {
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public string Abc { get; set; }
        public double Balance { get; set; }
        public double Committed { get; set; }
        public double Available { get; set; }
        public int OpenOrders { get; set; }
        public double ShortQty { get; set; }
        /// <summary>
        /// ShortQty 15 at unit cost 20 gives 300.
        /// </summary>
        public double ShortValue { get; set; }   // ShortQty * unit cost
        public double CoverAfter { get; set; }
        public string FirstOrder { get; set; }
    }
    public class StkAnaAge
    {
        public string Key { get; set; }          // a30 / a60 / a90 / a180 / a181
        public string Label { get; set; }
        public int Items { get; set; }
        public double Qty { get; set; }
        public double Value { get; set; }
        public double Pct { get; set; }          // share of inventory value
    }
    public class StkAnaSerialItem
    {
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
    }
    public class StkAnaSummary
    {
        public string From { get; set; }
        public string To { get; set; }
        public string PrevFrom { get; set; }
        public string PrevTo { get; set; }
        public int LeadDays { get; set; }
        public int CoverDays { get; set; }
        public bool ShowProfit { get; set; }     // user may see profit figures
        public int Items { get; set; }           // distinct items in scope
        public int InStock { get; set; }         // distinct items with a positive current balance
        public int Moving { get; set; }          // distinct items with a movement in the window
        public double Value { get; set; }        // inventory value on hand now
        public double OpenValue { get; set; }    // inventory value at the window start
        public double NetSales { get; set; }
        public double PrevSales { get; set; }
        public bool HasTrend { get; set; }
        public double TrendPct { get; set; }
        public double Profit { get; set; }
        public double Cogs { get; set; }
        public double Turnover { get; set; }     // annualized COGS / inventory value
        public double Dio { get; set; }
        public double Gmroi { get; set; }
        public double TiedValue { get; set; }
        public double DeadValue { get; set; }
        public double ExcessValue { get; set; }
        public int OutCount { get; set; }
        public int OutA { get; set; }
        public double LostSales { get; set; }
        public int ReorderCount { get; set; }    // balance at/under ROP
        public double OrderValue { get; set; }   // cost of the order list above
        public int Negative { get; set; }        // negative current balance set
        public int NoCost { get; set; }          // items with no recorded cost
        public int MissingCost { get; set; }
        public int LossItems { get; set; }
        public double LossValue { get; set; }
        // Stock adjustments over the window, value at item cost.
        public double AdjValue { get; set; }
        public double ExpiredValue { get; set; }  // past-expiry lot value on hand
        /// <summary>
        /// Covers only 30-90 days. Under-30 value is held in Exp30Value, so these two do not
        /// overlap.
        /// </summary>
        public double Exp90Value { get; set; }    // 30-90d lot value
        public int ACount { get; set; }
        /// <summary>
        /// Share of movement value, not of stock on hand.
        /// </summary>
        public double AShare { get; set; }       // A items' share of movement value
        public Dictionary<string, double> ExpByStatus { get; set; } = new Dictionary<string, double>();  // lot on-hand value per status
        public Dictionary<string, int> ExpCount { get; set; } = new Dictionary<string, int>();           // lot count per status
        public int Health { get; set; }          // 0-100 composite
        public double TransferValue { get; set; }
        public bool MultiStock { get; set; }
        public bool HasOrders { get; set; }      // reorder-register tables present
        public int OpenOrders { get; set; }
        public int CommitItems { get; set; }
        public double CommitValue { get; set; }
        public int ShortItems { get; set; }      // committed beyond balance
        public double ShortValue { get; set; }
        public int PriceUp { get; set; }
        public int PriceDown { get; set; }
        public double PriceUpImpact { get; set; }
        public int Overpay { get; set; }
        public double OverpayValue { get; set; }
        public bool HasSerials { get; set; }
        public int OrphanSerials { get; set; }       // serials not linked to a stock document
        public int OrphanSerialItems { get; set; }   // distinct affected items
        public double TransitValue { get; set; }     // value on transit warehouses now
        /// <summary>
        /// Several names are joined with ", ", so any split must use the same separator.
        /// </summary>
        public string TransitStocks { get; set; }    // display name(s) of those warehouses (", " joined)
        public int RawItems { get; set; }            // raw-material items
        public double RawValue { get; set; }         // value on hand of those raw items
        public double Exp30Value { get; set; }
        public bool HasLots { get; set; }            // expiring-lot tables present
        public int LotTotal { get; set; }
        public int SerialsInStock { get; set; }
        public int SerialsReserved { get; set; }
        public bool HasVehicles { get; set; }        // vehicle fields in use
        public List<StkAnaFinding> Findings { get; set; } = new List<StkAnaFinding>();
        public List<StkAnaStock> Stocks { get; set; } = new List<StkAnaStock>();
        public List<StkAnaGroup> Groups { get; set; } = new List<StkAnaGroup>();
        public List<StkAnaTransfer> Transfers { get; set; } = new List<StkAnaTransfer>();
        public List<StkAnaCommit> Commits { get; set; } = new List<StkAnaCommit>();
        public List<StkAnaPrice> Prices { get; set; } = new List<StkAnaPrice>();
        public List<StkAnaAge> Aging { get; set; } = new List<StkAnaAge>();
        public List<StkAnaSerialItem> SerialIssues { get; set; } = new List<StkAnaSerialItem>();
        public List<StkAnaLot> LotList { get; set; } = new List<StkAnaLot>();
        public List<StkAnaSerialStock> SerialStock { get; set; } = new List<StkAnaSerialStock>();
        public List<StkAnaSerial> Vehicles { get; set; } = new List<StkAnaSerial>();
        public Dictionary<string, int> Matrix { get; set; } = new Dictionary<string, int>();             // movers: ABC|XYZ counts
        public Dictionary<string, double> MatrixValue { get; set; } = new Dictionary<string, double>();  // movers: ABC|XYZ movement value
        public Dictionary<string, int> ByStatus { get; set; } = new Dictionary<string, int>();           // status counts
    }
    public class StkAnaPortfolio
    {
        public StkAnaSummary Summary { get; set; }
        public List<StkAnaRow> Rows { get; set; } = new List<StkAnaRow>();
    }
    public class StkAnaMonth { public string Label { get; set; } public double In { get; set; } public double Out { get; set; } public double Balance { get; set; } }
    public class StkAnaWh { public int Wid { get; set; } public string Name { get; set; } public double Balance { get; set; } public double NetQty { get; set; } public double DailyDemand { get; set; } public double CoverDays { get; set; } public string LastSale { get; set; } }
    public class StkAnaParty { public string Name { get; set; } public double Qty { get; set; } public double Value { get; set; } public string Date { get; set; } public double Price { get; set; } }

    public class StkAnaDetail
    {
        public StkAnaRow Row { get; set; }
        public StkAnaSummary Summary { get; set; }
        /// <summary>
        /// 1 is the highest value. RankOf holds the count ranked.
        /// </summary>
        public int Rank { get; set; }            // value rank in the window (1 = highest)
        public int RankOf { get; set; }
        public double SharePct { get; set; }
        public List<StkAnaFinding> Findings { get; set; } = new List<StkAnaFinding>();
        public List<string> Recs { get; set; } = new List<string>();  // the item's verdict reasons, one line each
        public List<StkAnaMonth> Months { get; set; } = new List<StkAnaMonth>();
        public List<StkAnaWh> Stocks { get; set; } = new List<StkAnaWh>();
        public List<StkAnaTransfer> Transfers { get; set; } = new List<StkAnaTransfer>();
        public List<StkAnaParty> Customers { get; set; } = new List<StkAnaParty>();
        public List<StkAnaParty> Purchases { get; set; } = new List<StkAnaParty>();   // purchase documents this item was bought on
        public List<StkAnaParty> Suppliers { get; set; } = new List<StkAnaParty>();
        public List<StkAnaLot> Lots { get; set; } = new List<StkAnaLot>();
        public List<StkAnaSerial> Serials { get; set; } = new List<StkAnaSerial>();
    }

    // Single-document value-flow trace (stock lab -> Trace button).
    public class StkTraceRequest
    {
        public string Kind { get; set; }     // invoice / transfer / closing
        public int Mid { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// An empty value means every lot of the item at that warehouse.
        /// </summary>
        public string ExpDate { get; set; }  // lot-balance trace: one lot (empty = all)
        public int Wid { get; set; }         // lot-balance trace: stock (warehouse)
    }
    public class StkTraceFact
    {
        public string Label { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Tone affects shading only, not the meaning of the fact.
        /// </summary>
        public string Tone { get; set; }     // ok / warn / bad / info (shade only)
    }
    public class StkTraceMove
    {
        public string Date { get; set; }
        public int Tp { get; set; }
        public string TypeName { get; set; }
        public int Iid { get; set; }
        public int PropId { get; set; }
        public string DocNo { get; set; }
        public string Stock { get; set; }    // warehouse name
        public string Party { get; set; }    // supplier / customer / account / project
        /// <summary>
        /// In and Out are both non-negative. Direction is shown by which field holds the quantity,
        /// not by sign.
        /// </summary>
        public double In { get; set; }       // absolute, qty only
        public double Out { get; set; }
        /// <summary>
        /// A running balance after this move, for the same item and warehouse only. Moves at other
        /// warehouses do not change it.
        /// </summary>
        public double Balance { get; set; }  // post-move, within that item+warehouse
        public string Note { get; set; }
    }
    public class StkTraceStock
    {
        public string Stock { get; set; }
        public double Qty { get; set; }
        public bool Current { get; set; }
    }
    public class StkTraceResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string Kind { get; set; }
        public string Title { get; set; }
        public string ItemNo { get; set; }   // the traced item's code
        public string ItemName { get; set; } // the traced item's name
        public List<StkTraceFact> Facts { get; set; } = new List<StkTraceFact>();
        public List<StkTraceStock> Stocks { get; set; } = new List<StkTraceStock>();
        public List<StkTraceMove> Moves { get; set; } = new List<StkTraceMove>();
    }
}
