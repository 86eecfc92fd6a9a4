/*
 * Defines the input and output of a report on a single item, customer or user. The request extends
 * LormetroAnaRequest with Kind, Id, Key and Title. The result repeats Kind, Id and Key and adds
 * totals for the range, values for a baseline range, figures that belong to one kind only, and
 * ranked lists. These types only hold data and none computes or checks its own values, so the code
 * that fills them sets every figure and flag.
 */
using System.Collections.Generic;

namespace Visual.Analytics
{
    // Parameters of an entity (item / customer / user) report.
    public class LormetroAnaEntityRequest : LormetroAnaRequest
    {
        public string Kind { get; set; }
        /// <summary>
        /// Id is a long both here and in LormetroAnaEntityResult.
        /// </summary>
        public long Id { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
    }

    // One sold price level of an item.
    public class LormetroAnaEntityPrice
    {
        /// <summary>
        /// Each row carries a User, so a price level can be tied to one sales agent.
        /// </summary>
        public string User { get; set; }        // the sales agent
        public int Invoices { get; set; }
        public double Qty { get; set; }
        public double Net { get; set; }
        public double AvgPrice { get; set; }
        public double MinPrice { get; set; }
        public double MaxPrice { get; set; }
        public double DiscPct { get; set; }
        public int BelowListLines { get; set; }
    }

    // Full report of one item / customer / user over the chosen range.
    public class LormetroAnaEntityResult
    {
        public string Kind { get; set; }
        public long Id { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Info { get; set; }

        /// <summary>
        /// All dates are strings, so their format and any parsing are left to the code that writes
        /// and reads them.
        /// </summary>
        public string From { get; set; }
        public string To { get; set; }
        public string PrevFrom { get; set; }
        public string PrevTo { get; set; }
        public bool HasPrev { get; set; }

        /// <summary>
        /// Money, quantity and percentage figures are double, so sums may carry binary rounding
        /// error.
        /// </summary>
        public double Net { get; set; }
        public double PrevNet { get; set; }
        public bool HasTrend { get; set; }
        public double TrendPct { get; set; }
        public double Gross { get; set; }
        public double Discount { get; set; }
        public double DiscPct { get; set; }
        public double Returns { get; set; }
        public double ReturnPct { get; set; }
        public double Profit { get; set; }
        public double PrevProfit { get; set; }
        public double Margin { get; set; }
        public double PrevMargin { get; set; }
        public int Invoices { get; set; }
        public int PrevInvoices { get; set; }
        public int ReturnInvoices { get; set; }
        public int Lines { get; set; }
        public double Qty { get; set; }
        public double RetQty { get; set; }
        public double AvgBasket { get; set; }
        public double PrevAvgBasket { get; set; }
        public int Customers { get; set; }
        public int Items { get; set; }
        public int Users { get; set; }
        public string FirstDate { get; set; }
        public string LastDate { get; set; }
        public int DaysSinceLast { get; set; }
        public int ActiveDays { get; set; }
        public double AvgPrice { get; set; }

        // item only
        public double ListPrice { get; set; }
        /// <summary>
        /// These item-only fields, like the customer-only and user-only ones below, stay at their
        /// default of zero unless the filling code sets them.
        /// </summary>
        public double MinPrice { get; set; }
        public double MaxPrice { get; set; }
        public int LossLines { get; set; }
        public double LossValue { get; set; }
        public int BelowListLines { get; set; }
        public double BelowListValue { get; set; }

        // customer only
        public int EditedInvoices { get; set; }
        public double EditedPct { get; set; }

        // user only (co = colleagues)
        public double Share { get; set; }
        public double CoDiscPct { get; set; }
        public double CoReturnPct { get; set; }
        public double CoMargin { get; set; }
        public double CoAvgBasket { get; set; }

        /// <summary>
        /// Every list starts empty rather than null, so readers can iterate it without a null check
        /// unless a caller assigns null.
        /// </summary>
        public List<LormetroAnaFinding> Findings { get; set; }
            = new List<LormetroAnaFinding>();
        public List<string> Recs { get; set; }
            = new List<string>();   // recommendations
        public List<LormetroAnaMonth> Months { get; set; }
            = new List<LormetroAnaMonth>();
        /// <summary>
        /// The four top lists reuse LormetroAnaDrillGroup, the same row type as the drilldown
        /// result's Groups.
        /// </summary>
        public List<LormetroAnaDrillGroup> TopItems { get; set; }
            = new List<LormetroAnaDrillGroup>();
        public List<LormetroAnaDrillGroup> TopCustomers { get; set; }
            = new List<LormetroAnaDrillGroup>();
        public List<LormetroAnaDrillGroup> TopUsers { get; set; }
            = new List<LormetroAnaDrillGroup>();
        public List<LormetroAnaDrillGroup> TopDelegates { get; set; }
            = new List<LormetroAnaDrillGroup>();
        /// <summary>
        /// Prices holds rows of the LormetroAnaEntityPrice type declared above.
        /// </summary>
        public List<LormetroAnaEntityPrice> Prices { get; set; }
            = new List<LormetroAnaEntityPrice>();
    }
}
