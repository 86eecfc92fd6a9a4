/*
 * Holds the plain data shapes for a sales analysis: the request with its period, Branch and Cat,
 * the LormetroAnaResult built for it, and the drill request and row types. None of the types
 * carries logic. Every derived figure (shares, percentages, trends, margins) must be filled in by
 * whoever builds them, and nothing here checks that they agree. Every list property starts as an
 * empty list, while Summary and all strings start null. LormetroAnaDrillRequest inherits the
 * request's period and filters and adds its own selector plus a list of further filters.
 */
using System.Collections.Generic;

namespace Visual.Analytics
{
    public class LormetroAnaRequest
    {
        /// <summary>
        /// From and To are strings, so parsing and format checks fall to the code that reads them.
        /// </summary>
        public string From { get; set; }
        public string To { get; set; }
        public int Branch { get; set; }
        public int Cat { get; set; }
    }

    /// <summary>
    /// Also used by LormetroRecResult.Findings, so the analysis and the reconciliation share one
    /// finding shape.
    /// </summary>
    public class LormetroAnaFinding
    {
        public string Sev { get; set; }
        public string Text { get; set; }
        public string Drill { get; set; }
    }

    public class LormetroAnaItem
    {
        /// <summary>
        /// Mid is the int key for the item; LormetroAnaPair and LormetroAnaDrillLine carry Mid
        /// fields of the same type.
        /// </summary>
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Cat here is a string, while LormetroAnaRequest.Cat is an int, so the two cannot be
        /// compared directly.
        /// </summary>
        public string Cat { get; set; }
        public string Group { get; set; }
        public int GroupId { get; set; }
        public double Qty { get; set; }
        public double RetQty { get; set; }
        /// <summary>
        /// NetQty is stored rather than derived from Qty and RetQty, so all three have to be filled
        /// in together.
        /// </summary>
        public double NetQty { get; set; }

        public double Gross { get; set; }
        public double Discount { get; set; }
        /// <summary>
        /// DiscPct, ReturnPct, Margin and Share hold ready-made ratios; their scale is set by the
        /// producer, not by this type.
        /// </summary>
        public double DiscPct { get; set; }
        public double Returns { get; set; }
        public double ReturnPct { get; set; }
        public double Net { get; set; }

        public double PrevNet { get; set; }
        /// <summary>
        /// HasTrend is kept apart from TrendPct, whose default is 0, so readers should test the
        /// flag before using the percentage; the same trio recurs on LormetroAnaDim,
        /// LormetroAnaDrillGroup and the summary.
        /// </summary>
        public bool HasTrend { get; set; }
        public double TrendPct { get; set; }

        public double Cogs { get; set; }
        public double Profit { get; set; }
        public double Margin { get; set; }

        public double AvgPrice { get; set; }
        public double ListPrice { get; set; }

        public int Invoices { get; set; }
        public int Customers { get; set; }
        public double Share { get; set; }
        /// <summary>
        /// CumShare and Abc are stored values; nothing here keeps them in step with Share.
        /// </summary>
        public double CumShare { get; set; }
        public string Abc { get; set; }

        public int LossLines { get; set; }
        public double LossValue { get; set; }

        public double MissingCostQty { get; set; }
        public int BelowListLines { get; set; }
        public double BelowListValue { get; set; }
        public int ZeroLines { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// Shared row shape for the groups, branches, delegates, users, customers and pay kinds lists
    /// in LormetroAnaResult. Id and Name take the key of whichever breakdown holds the row.
    /// </summary>
    public class LormetroAnaDim
    {
        public int Id { get; set; }
        public string Name { get; set; }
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
        public double Margin { get; set; }
        public int Invoices { get; set; }
        public int ReturnInvoices { get; set; }
        public int Customers { get; set; }
        /// <summary>
        /// Items here is a count, not a list, unlike LormetroAnaResult.Items.
        /// </summary>
        public int Items { get; set; }
        public double AvgBasket { get; set; }
        public double LinesPerInvoice { get; set; }
        public double Share { get; set; }
        public int LossLines { get; set; }
        public int BelowListLines { get; set; }
        /// <summary>
        /// EditedInvoices and EditedPct also appear on the summary, and LormetroAnaDrillInv has a
        /// per-invoice Edited flag.
        /// </summary>
        public int EditedInvoices { get; set; }
        public double EditedPct { get; set; }
        public string Note { get; set; }
    }

    public class LormetroAnaMonth
    {
        /// <summary>
        /// Months are labelled by string, not by date, so their order is the order the producer
        /// adds them in.
        /// </summary>
        public string Label { get; set; }
        public double Net { get; set; }
        public double Profit { get; set; }
        public double Returns { get; set; }
        public double Discount { get; set; }
        public int Invoices { get; set; }
        public bool Partial { get; set; }
    }

    public class LormetroAnaSlot
    {
        /// <summary>
        /// Key is an int whose meaning depends on the list, since the same slot type fills both
        /// Weekdays and Hours.
        /// </summary>
        public int Key { get; set; }
        public string Label { get; set; }
        public double Net { get; set; }
        public double Profit { get; set; }
        public int Invoices { get; set; }
        public double Share { get; set; }
    }

    /// <summary>
    /// Used for DiscountBands; Label names the band, so the band limits are not kept as numbers.
    /// </summary>
    public class LormetroAnaBand
    {
        public string Label { get; set; }
        public int Lines { get; set; }
        public double Discount { get; set; }
        public double Net { get; set; }
        public double Share { get; set; }
    }

    public class LormetroAnaInvoice
    {
        public int Iid { get; set; }
        /// <summary>
        /// Type is an int kept next to Iid; LormetroAnaDrillInv and LormetroAnaDrillLine pair Iid
        /// with Type the same way.
        /// </summary>
        public int Type { get; set; }
        public string No { get; set; }
        /// <summary>
        /// Dates are strings across these types, so no format is enforced here.
        /// </summary>
        public string Date { get; set; }
        public string User { get; set; }
        public string Customer { get; set; }
        public double Gross { get; set; }
        public double Discount { get; set; }
        public double DiscPct { get; set; }
        public double Net { get; set; }
        public double Profit { get; set; }
        public int Lines { get; set; }
    }

    /// <summary>
    /// One row per pair of items, each side held by its Mid and name, with a stored Count and
    /// SupportPct.
    /// </summary>
    public class LormetroAnaPair
    {
        public int MidA { get; set; }
        public string NameA { get; set; }
        public int MidB { get; set; }
        public string NameB { get; set; }
        public int Count { get; set; }
        public double SupportPct { get; set; }
    }

    /// <summary>
    /// Shares Sev and Drill with LormetroAnaFinding and adds a Name, a numeric Value and a Count.
    /// </summary>
    public class LormetroAnaCheck
    {
        public string Sev { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public double Value { get; set; }
        public int Count { get; set; }
        public string Drill { get; set; }
    }

    /// <summary>
    /// Several measures (net sales, profit, margin, invoices, basket, customers) are paired with a
    /// Prev field, and PrevFrom and PrevTo are strings like From and To.
    /// </summary>
    public class LormetroAnaSummary
    {
        public string From { get; set; }
        public string To { get; set; }
        public string PrevFrom { get; set; }
        public string PrevTo { get; set; }
        public bool ShowProfit { get; set; }
        public int Health { get; set; }
        public string HealthText { get; set; }
        public double GrossSales { get; set; }
        public double Discount { get; set; }
        public double DiscPct { get; set; }
        public double Sales { get; set; }
        public double Returns { get; set; }
        public double ReturnPct { get; set; }
        public double NetSales { get; set; }
        public double PrevNetSales { get; set; }
        public bool HasTrend { get; set; }
        public double TrendPct { get; set; }
        public double Tax { get; set; }
        public double Cogs { get; set; }
        public double Profit { get; set; }
        public double PrevProfit { get; set; }
        public double Margin { get; set; }
        public double PrevMargin { get; set; }
        public int Invoices { get; set; }
        public int PrevInvoices { get; set; }
        public int ReturnInvoices { get; set; }
        public double AvgBasket { get; set; }
        public double PrevAvgBasket { get; set; }
        public double LinesPerInvoice { get; set; }
        public int Customers { get; set; }
        public int PrevCustomers { get; set; }
        public int ItemsSold { get; set; }
        public int ACount { get; set; }
        public double Top20Share { get; set; }
        public double TopCustomerShare { get; set; }
        public string TopCustomer { get; set; }
        public double TopItemShare { get; set; }
        public int LossLines { get; set; }
        public double LossValue { get; set; }
        public double MissingCostQty { get; set; }
        public double MissingCostShare { get; set; }
        public int BelowListLines { get; set; }
        public double BelowListValue { get; set; }
        public double BelowListShare { get; set; }
        public int EditedInvoices { get; set; }
        public double EditedPct { get; set; }
        public double CashShare { get; set; }
        public bool HasHours { get; set; }
        /// <summary>
        /// HeadNet and LineNet are kept side by side with HeadLineDiff, HeadBasis and the Basis
        /// string; which one the other figures rest on is not decided by this type.
        /// </summary>
        public double HeadLineDiff { get; set; }
        public int NoteInvoices { get; set; }
        public double NoteNet { get; set; }
        public double HeadNet { get; set; }
        public double LineNet { get; set; }
        public bool HeadBasis { get; set; }
        public string Basis { get; set; }
        /// <summary>
        /// Findings and Recs start empty, so the summary can be filled in without creating them.
        /// </summary>
        public List<LormetroAnaFinding> Findings { get; set; } = new List<LormetroAnaFinding>();
        public List<string> Recs { get; set; } = new List<string>();
        /// <summary>
        /// BestDow and BestHour are plain ints with no link in this type to the slot Key values.
        /// </summary>
        public int BestDow { get; set; }
        public int BestHour { get; set; }
        public double DailyAvg { get; set; }
        public int SaleDays { get; set; }
    }

    public class LormetroAnaResult
    {
        /// <summary>
        /// Summary has no initializer, so a new result has a null Summary while every list beside
        /// it is empty.
        /// </summary>
        public LormetroAnaSummary Summary { get; set; }
        public List<LormetroAnaItem> Items { get; set; } = new List<LormetroAnaItem>();
        public List<LormetroAnaDim> Groups { get; set; } = new List<LormetroAnaDim>();
        public List<LormetroAnaDim> Branches { get; set; } = new List<LormetroAnaDim>();
        public List<LormetroAnaDim> Delegates { get; set; } = new List<LormetroAnaDim>();
        public List<LormetroAnaDim> Users { get; set; } = new List<LormetroAnaDim>();
        public List<LormetroAnaDim> Customers { get; set; } = new List<LormetroAnaDim>();
        public List<LormetroAnaDim> PayKinds { get; set; } = new List<LormetroAnaDim>();
        public List<LormetroAnaMonth> Months { get; set; } = new List<LormetroAnaMonth>();
        public List<LormetroAnaSlot> Weekdays { get; set; } = new List<LormetroAnaSlot>();
        public List<LormetroAnaSlot> Hours { get; set; } = new List<LormetroAnaSlot>();
        public List<LormetroAnaBand> DiscountBands { get; set; } = new List<LormetroAnaBand>();
        public List<LormetroAnaInvoice> TopDiscounted { get; set; } = new List<LormetroAnaInvoice>();
        public List<LormetroAnaPair> Pairs { get; set; } = new List<LormetroAnaPair>();
        public List<LormetroAnaCheck> Checks { get; set; } = new List<LormetroAnaCheck>();
    }

    /// <summary>
    /// Inherits From, To, Branch and Cat, so a drill carries the same period and filters as the
    /// analysis request.
    /// </summary>
    public class LormetroAnaDrillRequest : LormetroAnaRequest
    {
        public string Kind { get; set; }
        /// <summary>
        /// Id and Id2 are long here and in LormetroAnaDrillFilter, wider than the int ids on the
        /// row types.
        /// </summary>
        public long Id { get; set; }
        public long Id2 { get; set; }
        public string Key { get; set; }
        public int Type { get; set; }
        public string Title { get; set; }
        public string GroupBy { get; set; }
        /// <summary>
        /// Filters starts empty; each entry repeats the Kind, Id, Id2, Key and Type selector the
        /// request itself carries.
        /// </summary>
        public List<LormetroAnaDrillFilter> Filters { get; set; } = new List<LormetroAnaDrillFilter>();
    }

    public class LormetroAnaDrillFilter
    {
        public string Kind { get; set; }
        public long Id { get; set; }
        public long Id2 { get; set; }
        public string Key { get; set; }
        public int Type { get; set; }
    }

    /// <summary>
    /// Kind, Id and Key mirror the selector fields of LormetroAnaDrillFilter, without Id2 and Type.
    /// </summary>
    public class LormetroAnaDrillGroup
    {
        public string Kind { get; set; }
        public long Id { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public int Invoices { get; set; }
        public int Lines { get; set; }
        public double Qty { get; set; }
        public double Gross { get; set; }
        public double Discount { get; set; }
        public double DiscPct { get; set; }
        public double Returns { get; set; }
        public double Net { get; set; }
        public double Profit { get; set; }
        public double Margin { get; set; }
        public double Share { get; set; }
        public double PrevNet { get; set; }
        public bool HasTrend { get; set; }
        public double TrendPct { get; set; }
    }

    /// <summary>
    /// Unlike LormetroAnaInvoice it adds Time, PropId and names for delegate, branch and pay kind,
    /// plus LossLines and an Edited flag.
    /// </summary>
    public class LormetroAnaDrillInv
    {
        public int Iid { get; set; }
        public int Type { get; set; }
        public int PropId { get; set; }
        public string No { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
        public string User { get; set; }
        public string Customer { get; set; }
        public string Delegate { get; set; }
        public string Branch { get; set; }
        public string PayKind { get; set; }
        public int Lines { get; set; }
        public double Qty { get; set; }
        public double Gross { get; set; }
        public double Discount { get; set; }
        public double DiscPct { get; set; }
        public double Net { get; set; }
        public double Profit { get; set; }
        public double Margin { get; set; }
        public int LossLines { get; set; }
        public bool Edited { get; set; }
    }

    /// <summary>
    /// Carries its invoice's Iid, Type, No and Date beside the item fields, so each line stands on
    /// its own.
    /// </summary>
    public class LormetroAnaDrillLine
    {
        public int Iid { get; set; }
        public int Type { get; set; }
        public int PropId { get; set; }
        public string No { get; set; }
        public string Date { get; set; }
        public string User { get; set; }
        public string Customer { get; set; }
        public int Mid { get; set; }
        public string ItemNo { get; set; }
        public string Item { get; set; }
        public double Qty { get; set; }
        public double Price { get; set; }
        public double ListPrice { get; set; }
        public double DiscPct { get; set; }
        public double Gross { get; set; }
        public double Net { get; set; }
        public double Cost { get; set; }
        public double Profit { get; set; }
        public double Margin { get; set; }
        /// <summary>
        /// Flag is a free string; its values are set by the producer.
        /// </summary>
        public string Flag { get; set; }
    }
}
