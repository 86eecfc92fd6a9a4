/*
 * Plain property holders with no behaviour, together describing one day summary. DaySummaryMetrics
 * is the root and nests DsDay totals, DsPoint trend points, DsRank ranking rows, and DsDeletion,
 * DsCheque and DsBackdated lists. Nothing here computes or checks a value: each one is whatever
 * the filling code assigns. Strings, arrays and nested objects stay null until they are set.
 */
namespace Visual.Analytics
{
    // Totals of one day (or one averaged day) for the day summary.
    public class DsDay
    {
        public double Sales { get; set; }
        public double RetSale { get; set; }
        public double NetSales { get; set; }
        public double Profit { get; set; }
        public double Discount { get; set; }
        public double Tax { get; set; }
        public int SaleCount { get; set; }
        public int RetCount { get; set; }
        /// <summary>
        /// AvgInvoice is stored as given. Nothing here derives it from Sales or NetSales and
        /// SaleCount, so it can disagree with them.
        /// </summary>
        public double AvgInvoice { get; set; }
        public int LossCount { get; set; }
        public double LossValue { get; set; }
        public double Gross { get; set; }
        public double PayCash { get; set; }
        public double PayVisa { get; set; }
        public double PayBank { get; set; }
        public double PayCredit { get; set; }
        public double RetCash { get; set; }
        public double Purchases { get; set; }
        public double RetPurchase { get; set; }
        public double NetPurchases { get; set; }
        public int BuyCount { get; set; }
        public double BuyCash { get; set; }
        public double Receipts { get; set; }
        public double Payments { get; set; }
        public int RecCount { get; set; }
        public int PayCount { get; set; }
    }

    /// <summary>
    /// Day is text, so the order and format of trend points depend entirely on whoever builds the
    /// Trend array.
    /// </summary>
    public class DsPoint
    {
        public string Day { get; set; }
        public double Net { get; set; }
        public double Profit { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// One row shape is shared by every ranking list in DaySummaryMetrics. A list that has no use
    /// for Qty or Profit leaves them at their default of 0.
    /// </summary>
    public class DsRank
    {
        public string Name { get; set; }
        public double Value { get; set; }
        public double Qty { get; set; }
        public double Profit { get; set; }
    }

    /// <summary>
    /// Every field is a string, Time included, so any sorting or date arithmetic has to parse these
    /// values first.
    /// </summary>
    public class DsDeletion
    {
        public string Type { get; set; }
        public string Num { get; set; }
        public string User { get; set; }
        public string Time { get; set; }
    }

    public class DaySummaryMetrics
    {
        public string Day { get; set; }
        /// <summary>
        /// This is only a flag. Nothing here blanks out the Profit fields when it is false.
        /// </summary>
        public bool ShowProfit { get; set; }
        /// <summary>
        /// Cur, Prev, Wk and Avg7 share the DsDay shape so the same totals can be compared field by
        /// field. Any of them may be null if it was never assigned.
        /// </summary>
        public DsDay Cur { get; set; }
        public DsDay Prev { get; set; }
        public DsDay Wk { get; set; }
        public DsDay Avg7 { get; set; }
        public double Target { get; set; }
        public int UnpostedSale { get; set; }
        public int UnpostedBuy { get; set; }
        public int UnpostedEntry { get; set; }
        public int UnpostedVoucher { get; set; }
        public DsPoint[] Trend { get; set; }
        /// <summary>
        /// The hourly series are bare arrays. Their length and which index stands for which hour
        /// are not fixed here, so HourCur and HourPrev must be filled the same way to be
        /// comparable.
        /// </summary>
        public double[] HourCur { get; set; }
        public double[] HourPrev { get; set; }
        public DsRank[] Branches { get; set; }
        public DsRank[] TopItems { get; set; }
        public DsRank[] TopCustomers { get; set; }
        public DsRank[] Users { get; set; }
        public double CashBal { get; set; }
        public double BankBal { get; set; }
        public double Receivables { get; set; }
        public double Payables { get; set; }
        public int ActAdd { get; set; }
        public int ActEdit { get; set; }
        public int ActDel { get; set; }
        public int ActUsers { get; set; }
        public int Logins { get; set; }
        public DsDeletion[] Deletions { get; set; }
        public int SaleOrders { get; set; }
        public double SaleOrdersVal { get; set; }
        public int BuyOrders { get; set; }
        public double BuyOrdersVal { get; set; }
        public int NegativeItems { get; set; }
        public DsRank[] NegativeTop { get; set; }
        public double MonthNet { get; set; }
        public double MonthProfit { get; set; }
        public int MonthCount { get; set; }
        public double PrevMonthNet { get; set; }
        public double PrevMonthProfit { get; set; }
        public double MonthTarget { get; set; }
        /// <summary>
        /// No relation between these two, such as MonthElapsed not exceeding MonthDays, is enforced
        /// here.
        /// </summary>
        public int MonthDays { get; set; }
        public int MonthElapsed { get; set; }
        public double Expenses { get; set; }
        public double MonthExpenses { get; set; }
        public double PrevMonthExpenses { get; set; }
        public double ExpTarget { get; set; }
        public double MonthExpTarget { get; set; }
        public DsRank[] ExpTop { get; set; }
        public int ChqInToday { get; set; }
        public double ChqInTodayVal { get; set; }
        public int ChqInWeek { get; set; }
        public double ChqInWeekVal { get; set; }
        public int ChqInOver { get; set; }
        public double ChqInOverVal { get; set; }
        public int ChqOutToday { get; set; }
        public double ChqOutTodayVal { get; set; }
        public int ChqOutWeek { get; set; }
        public double ChqOutWeekVal { get; set; }
        public int ChqOutOver { get; set; }
        public double ChqOutOverVal { get; set; }
        /// <summary>
        /// Refers to DsCheque, which is declared further down. Declaration order does not matter in
        /// C#.
        /// </summary>
        public DsCheque[] ChqNext { get; set; }
        public bool ZatcaOn { get; set; }
        public int ZatcaUnsent { get; set; }
        public int ZatcaRejected { get; set; }
        public int ZatcaFailed { get; set; }
        public int Backdated { get; set; }
        public DsBackdated[] BackdatedTop { get; set; }
    }

    public class DsCheque
    {
        public bool Pay { get; set; }
        public string No { get; set; }
        public string Party { get; set; }
        public string Bank { get; set; }
        /// <summary>
        /// Due is text, so any ordering of cheques by due date done on this field alone is a string
        /// comparison.
        /// </summary>
        public string Due { get; set; }
        public double Amount { get; set; }
    }

    public class DsBackdated
    {
        public string Type { get; set; }
        public string Num { get; set; }
        /// <summary>
        /// DocDate is the document's own date as text, kept separate from Time. Edit is a bare flag
        /// and adds no detail about what changed.
        /// </summary>
        public string DocDate { get; set; }
        public bool Edit { get; set; }
        public string User { get; set; }
        public string Time { get; set; }
    }
}
