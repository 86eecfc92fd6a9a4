/*
 * Plain data types for a drill-down with no logic of their own. A request carries From and To as
 * strings, a numeric Branch, Aid and the Kids flag. A result holds status, a title, a row list, a
 * count, a Truncated flag and Debit and Credit totals.
 */
using System.Collections.Generic;

namespace Visual.Analytics
{
    // Drill-down: the postings behind a figure of the analysis, for verification.
    public class ExpAnaEntriesRequest
    {
        public string From { get; set; }
        public string To { get; set; }
        public int Branch { get; set; }
        public int Aid { get; set; }
        public bool Kids { get; set; }
    }

    public class ExpAnaEntry
    {
        public int Tid { get; set; }              // transaction id
        public string Date { get; set; }
        public string Account { get; set; }
        public string Doc { get; set; }           // document number
        public string DocKind { get; set; }
        public double Amount { get; set; }
        public string Note { get; set; }
        public string Counter { get; set; }
        /// <summary>
        /// The entry's Branch is a string, while the request's Branch is an int.
        /// </summary>
        public string Branch { get; set; }
        public string CostCenter { get; set; }
    }

    public class ExpAnaEntriesResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Rows starts as an empty list, so a new result never has null Rows. Count is set
        /// separately and is not tied to Rows.Count here.
        /// </summary>
        public List<ExpAnaEntry> Rows { get; set; } = new List<ExpAnaEntry>();
        public int Count { get; set; }
        public bool Truncated { get; set; }
        public double Debit { get; set; }
        public double Credit { get; set; }
    }
}
