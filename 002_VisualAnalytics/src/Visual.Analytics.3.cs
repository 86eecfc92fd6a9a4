/*
 * Plain data shapes for an analytics request and its response, with no logic of their own.
 * XcAnaRequest carries the period, filters, selected ids and slow-stock threshold. XcAnaResult
 * holds the echoed settings, summary numbers and one list per section. Many row types repeat their
 * option's key and name in OptKey and Option, so each section is a flat list rather than nested
 * under options. Links between rows are only plain string keys, and these types enforce none of
 * them.
 */
using System.Collections.Generic;

namespace Visual.Analytics
{
    /// <summary>
    /// Properties are unvalidated auto-properties, so an unset int (Branch, Wid, Cat, XId, XId2,
    /// SlowDays) arrives as 0 and an unset date as null.
    /// </summary>
    public class XcAnaRequest
    {
        /// <summary>
        /// The period bounds are strings, so no date format is checked here.
        /// </summary>
        public string From { get; set; }
        public string To { get; set; }
        public int Branch { get; set; }
        public int Wid { get; set; }      // warehouse filter (0 = all)
        public int Cat { get; set; }

        public int XId { get; set; }
        public int XId2 { get; set; }
        public int SlowDays { get; set; } // "dead stock" threshold in days
    }

    /// <summary>
    /// One row of XcAnaResult.Questions. Lines and PeriodLines are separate counts, and nothing
    /// here keeps PeriodLines at or below Lines.
    /// </summary>
    public class XcAnaQuestion
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public string TypeName { get; set; }
        public int Lines { get; set; }
        public int PeriodLines { get; set; }   // lines with date in From..To
    }

    // ---- response parts
    public class XcAnaKpi
    {
        /// <summary>
        /// Value stays numeric while Unit, Sub and Grade travel as free text for the consumer to
        /// format.
        /// </summary>
        public string Key { get; set; }
        public string Name { get; set; }
        public double Value { get; set; }
        public string Unit { get; set; }
        public string Sub { get; set; }        // secondary line
        public string Grade { get; set; }      // colour hint
    }

    /// <summary>
    /// One aggregate row per option, with counts as ints and quantities and money as doubles. A
    /// plain 0 in PrevNet, Growth or CoverDays looks the same as an unset value, so HasPrev and
    /// HasCover are the only fields in these types that tell them apart.
    /// </summary>
    public class XcAnaOption
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public int Lines { get; set; }
        public int Invoices { get; set; }
        public int Items { get; set; }
        public int Customers { get; set; }
        public double SalesQty { get; set; }
        public double RetQty { get; set; }
        public double NetQty { get; set; }
        public double Sales { get; set; }
        public double Returns { get; set; }
        public double Net { get; set; }
        public double PrevNet { get; set; }
        public bool HasPrev { get; set; }
        public double Growth { get; set; }        // % vs prev
        public double Profit { get; set; }
        public double Margin { get; set; }        // %
        public double Share { get; set; }         // %
        public double CumShare { get; set; }      // cumulative %
        public string Abc { get; set; }
        public double RetRate { get; set; }
        public double PurQty { get; set; }
        public double PurNet { get; set; }
        public double Balance { get; set; }
        public double StockValue { get; set; }
        public double AvgDaily { get; set; }
        public double CoverDays { get; set; }
        public bool HasCover { get; set; }
        /// <summary>
        /// LastSale is a string and DaysSinceSale a separate int; nothing here derives one from the
        /// other.
        /// </summary>
        public string LastSale { get; set; }
        public int DaysSinceSale { get; set; }
        public string Status { get; set; }
        public string StatusName { get; set; }
    }

    public class XcAnaTrendRow
    {
        public string Key { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Both series start as empty lists, and nothing here ties their length to
        /// XcAnaResult.Months or to each other.
        /// </summary>
        public List<double> Net { get; set; } = new List<double>();
        public List<double> Qty { get; set; } = new List<double>();
        public double Total { get; set; }
    }

    /// <summary>
    /// The same shape serves both CrossRows and CrossCols in XcAnaResult.
    /// </summary>
    public class XcAnaAxis
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public double Qty { get; set; }
        public double Net { get; set; }
        public double Profit { get; set; }
        public double Balance { get; set; }
    }

    public class XcAnaCell
    {
        /// <summary>
        /// R and C are plain strings; nothing in these types checks them against XcAnaAxis.Key or
        /// XcAnaOption.Key.
        /// </summary>
        public string R { get; set; }             // option key
        public string C { get; set; }             // option key
        public double Qty { get; set; }
        public double Net { get; set; }
        public double Profit { get; set; }
        public double Balance { get; set; }
    }

    /// <summary>
    /// A flat row for XcAnaResult.Items, tagged with its option through OptKey and Option.
    /// </summary>
    public class XcAnaItem
    {
        public string OptKey { get; set; }
        public string Option { get; set; }
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public double Qty { get; set; }
        public double Net { get; set; }
        public double Profit { get; set; }
        public double Margin { get; set; }
        public double Share { get; set; }
        public double Balance { get; set; }
        public string LastSale { get; set; }
    }

    /// <summary>
    /// A flat row for XcAnaResult.Customers, keyed by the int Aid and tagged with its option like
    /// XcAnaItem.
    /// </summary>
    public class XcAnaCust
    {
        public string OptKey { get; set; }
        public string Option { get; set; }
        public int Aid { get; set; }
        public string Name { get; set; }
        public double Qty { get; set; }
        public double Net { get; set; }
        public int Invoices { get; set; }
        public double Share { get; set; }
        public bool IsCard { get; set; }
    }

    /// <summary>
    /// One warehouse's Balance and Value for one option, kept flat in XcAnaResult.Warehouses.
    /// </summary>
    public class XcAnaWh
    {
        public string OptKey { get; set; }
        public string Option { get; set; }
        public int Wid { get; set; }
        public string Warehouse { get; set; }
        public double Balance { get; set; }
        public double Value { get; set; }
    }

    /// <summary>
    /// Key is separate from OptKey and Mid, so a row has its own identifier beside its option and
    /// item.
    /// </summary>
    public class XcAnaSlow
    {
        public string Key { get; set; }
        public string OptKey { get; set; }
        public string Option { get; set; }
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public double Balance { get; set; }
        public double Value { get; set; }
        public string LastSale { get; set; }
        public int Days { get; set; }             // days since last sale
        public bool Never { get; set; }
    }

    /// <summary>
    /// Pct is stored, not computed, so nothing here keeps it consistent with Tagged and Lines;
    /// Value and TaggedValue give the same split by amount.
    /// </summary>
    public class XcAnaDocCov
    {
        public int Type { get; set; }
        public string Name { get; set; }
        public int Lines { get; set; }
        public int Tagged { get; set; }
        public double Pct { get; set; }
        public double Value { get; set; }
        public double TaggedValue { get; set; }
    }

    /// <summary>
    /// The missing counts and amounts sit beside the item's total Lines.
    /// </summary>
    public class XcAnaMissing
    {
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public int Lines { get; set; }
        public int MissingLines { get; set; }
        public double MissingQty { get; set; }
        public double MissingNet { get; set; }
    }

    /// <summary>
    /// Sev, Key and Text are free strings; no set of severities is defined in these types.
    /// </summary>
    public class XcAnaCheck
    {
        public string Sev { get; set; }
        public string Key { get; set; }
        public string Text { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Ok and Message report the outcome, while the remaining scalar fields echo request settings
    /// and summary figures; Ms is a long.
    /// </summary>
    public class XcAnaResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string PrevFrom { get; set; }
        public string PrevTo { get; set; }
        public int Days { get; set; }
        public int SlowDays { get; set; }
        public bool ShowProfit { get; set; }
        public int XId { get; set; }
        public string XName { get; set; }
        public int XType { get; set; }
        public int XId2 { get; set; }
        public string XName2 { get; set; }
        public bool MultiAnswer { get; set; }
        public bool BalanceReliable { get; set; }
        public int SlowCount { get; set; }
        public double SlowValue { get; set; }
        public long Ms { get; set; }

        /// <summary>
        /// Every list starts empty, so a default-built result can be read or appended to without
        /// null checks as long as no caller assigns null.
        /// </summary>
        public List<XcAnaQuestion> Questions { get; set; } = new List<XcAnaQuestion>();
        public List<XcAnaKpi> Kpis { get; set; } = new List<XcAnaKpi>();
        public List<XcAnaOption> Options { get; set; } = new List<XcAnaOption>();
        public List<string> Months { get; set; } = new List<string>();
        public List<XcAnaTrendRow> Trend { get; set; } = new List<XcAnaTrendRow>();
        public List<XcAnaAxis> CrossRows { get; set; } = new List<XcAnaAxis>();
        public List<XcAnaAxis> CrossCols { get; set; } = new List<XcAnaAxis>();
        public List<XcAnaCell> Cells { get; set; } = new List<XcAnaCell>();
        public List<XcAnaItem> Items { get; set; } = new List<XcAnaItem>();
        public List<XcAnaCust> Customers { get; set; } = new List<XcAnaCust>();
        public List<XcAnaWh> Warehouses { get; set; } = new List<XcAnaWh>();
        public List<XcAnaSlow> Slow { get; set; } = new List<XcAnaSlow>();
        public List<XcAnaDocCov> DocCoverage { get; set; } = new List<XcAnaDocCov>();
        public List<XcAnaMissing> Missing { get; set; } = new List<XcAnaMissing>();
        public List<FinAnaFinding> Findings { get; set; } = new List<FinAnaFinding>();
        public List<string> Recs { get; set; } = new List<string>();
        public List<XcAnaCheck> Checks { get; set; } = new List<XcAnaCheck>();
    }
}
