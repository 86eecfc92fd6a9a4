using System;
using System.Collections.Generic;

namespace Visual.Analytics
{
    // One suspicious item of an anomaly category.
    public class LormetroAnaAnomaly
    {
        /// <summary>
        /// Items and category rows share the Cat field, and that field ties an item to its
        /// LormetroAnaAnomalyCat row.
        /// </summary>
        public string Cat { get; set; }
        public string Sev { get; set; }
        public string Text { get; set; }    // one showing line
        /// <summary>
        /// Iid, Type, PropId and Mid read 0 when unset, because ints cannot be null.
        /// </summary>
        public int Iid { get; set; }        // invoice id
        public int Type { get; set; }       // document type
        public int PropId { get; set; }
        public string No { get; set; }      // document number
        public string Date { get; set; }
        public string Time { get; set; }
        public string User { get; set; }
        public string Customer { get; set; }
        public int Mid { get; set; }        // item id
        public string Item { get; set; }
        public double Qty { get; set; }
        public double Price { get; set; }   // this invoice's unit price
        public double Ref { get; set; }     // reference / second value
        public double Value { get; set; }   // impact
    }

    // One aggregate row of the anomaly category table.
    public class LormetroAnaAnomalyCat
    {
        public string Cat { get; set; }
        public string Label { get; set; }
        public int Count { get; set; }
        public double Value { get; set; }   // summed impact
    }

    // Response of the anomaly report: the sales-flow anomalies of the chosen
    // range, aggregated per category.
    public class LormetroAnaAnomalyResult
    {
        public int Total { get; set; }
        public string Sub { get; set; }
        public bool Truncated { get; set; }

        /// <summary>
        /// The lists start empty, so a range with no anomalies serializes Cats, Items and Findings
        /// as [] rather than null.
        /// </summary>
        public List<LormetroAnaAnomalyCat> Cats { get; set; }
            = new List<LormetroAnaAnomalyCat>();

        public List<LormetroAnaAnomaly> Items { get; set; }
            = new List<LormetroAnaAnomaly>();

        public List<LormetroAnaFinding> Findings { get; set; }
            = new List<LormetroAnaFinding>();
    }
}
