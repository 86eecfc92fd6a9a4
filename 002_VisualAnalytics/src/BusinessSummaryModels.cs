/*
 * Plain request and result shapes for the business summary: a request carrying the period, branch
 * and five permission flags, and a result holding scored pillars with their metrics, text lists,
 * risks and a monthly series, with no logic of their own.
 */
using System.Collections.Generic;

namespace Visual.Analytics
{
    /// <summary>Business summary request; From/To are yyyy-MM-dd, empty From/To mean the year to date.</summary>
    public class BizSumRequest
    {
        public string From { get; set; }
        public string To { get; set; }
        public int Branch { get; set; }
        public bool AllowSales { get; set; }
        public bool AllowFinance { get; set; }
        public bool AllowCustomers { get; set; }
        public bool AllowStock { get; set; }
        public bool AllowProfit { get; set; }
    }

    /// <summary>The six pillars of the business with their score, reading and monthly series.</summary>
    public class BizSumResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string PrevFrom { get; set; }
        public string PrevTo { get; set; }
        public int Days { get; set; }
        public bool HasPrev { get; set; }
        public int Score { get; set; }
        public string Status { get; set; }
        public string StatusText { get; set; }
        /// <summary>
        /// All the lists start empty, so a newly made result never holds a null list.
        /// </summary>
        public List<BizSumPillar> Pillars { get; set; } = new List<BizSumPillar>();
        public List<string> Reading { get; set; } = new List<string>();
        public List<string> Notes { get; set; } = new List<string>();
        public List<string> Positives { get; set; } = new List<string>();
        public List<string> Actions { get; set; } = new List<string>();
        /// <summary>
        /// Risks are held as FinAnaFinding items rather than as a type of this file.
        /// </summary>
        public List<FinAnaFinding> Risks { get; set; } = new List<FinAnaFinding>();
        public List<BizSumMonth> Months { get; set; } = new List<BizSumMonth>();
        public long Millis { get; set; }
    }

    public class BizSumPillar
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Screen { get; set; }
        public int Weight { get; set; }
        public int Score { get; set; }
        public string Status { get; set; }
        public string StatusText { get; set; }
        public string Verdict { get; set; }
        public List<BizSumMetric> Metrics { get; set; } = new List<BizSumMetric>();
    }

    public class BizSumMetric
    {
        public string Key { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Value and Prev are plain doubles, so a missing previous value reads as 0 and only
        /// HasPrev tells it apart.
        /// </summary>
        public double Value { get; set; }
        public double Prev { get; set; }
        public bool HasPrev { get; set; }
        public string Unit { get; set; }
        public bool UpIsBad { get; set; }
        public string Sub { get; set; }
    }

    public class BizSumMonth
    {
        public string Label { get; set; }
        public double Sales { get; set; }
        public double Net { get; set; }
        public double Cash { get; set; }
        public double Expenses { get; set; }
        public bool HasFin { get; set; }
    }
}
