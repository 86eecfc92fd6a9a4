using System.Collections.Generic;

namespace Visual.Analytics
{
    // One dimension value of "why did it change": current vs the comparable
    // baseline range, delta and the share of the net change.
    public class LormetroAnaExplainRow
    {
        public string Kind { get; set; }
        public long Id { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }      // display label
        public double Net { get; set; }
        public double PrevNet { get; set; }
        /// <summary>
        /// Net 120 and PrevNet 100 give Delta 20. A row with IsNew set and PrevNet 0 has Delta
        /// equal to its Net.
        /// </summary>
        public double Delta { get; set; }     // Net - PrevNet
        public double DeltaPct { get; set; }
        public double Share { get; set; }
        /// <summary>
        /// IsNew and IsLost describe opposite cases, so at most one of them is set on a row.
        /// </summary>
        public bool IsNew { get; set; }       // present now, absent before
        public bool IsLost { get; set; }      // present before, absent now
    }

    // One dimension of the explanation with its biggest movers.
    public class LormetroAnaExplainDim
    {
        public string Dim { get; set; }
        public string Label { get; set; }     // display title
        /// <summary>
        /// Count spans both periods, so a value sold only in the baseline range is still counted.
        /// </summary>
        public int Count { get; set; }        // values of the dimension over both periods
        public int New { get; set; }
        public int Lost { get; set; }
        public double LostNet { get; set; }
        public double NewNet { get; set; }
        public double TopShare { get; set; }
        public string Text { get; set; }      // the one-line summary of the dimension
        public List<LormetroAnaExplainRow> Rows { get; set; }
            = new List<LormetroAnaExplainRow>();   // top values for the drilldown
    }

    // Response of the explain report: why did net sales change between the
    // chosen range and the comparable baseline range of the same length right
    // before it.
    public class LormetroAnaExplainResult
    {
        public string From { get; set; }
        public string To { get; set; }
        public string PrevFrom { get; set; }
        public string PrevTo { get; set; }
        /// <summary>
        /// PrevNet, PrevInvoices, PrevAvgBasket and PrevReturns read 0 when unset, because value
        /// types cannot be null. Read them together with HasPrev.
        /// </summary>
        public bool HasPrev { get; set; }

        public double Net { get; set; }        // sales net of the range
        public double PrevNet { get; set; }
        /// <summary>
        /// Net 80 against PrevNet 100 gives Delta -20, so a drop is negative.
        /// </summary>
        public double Delta { get; set; }      // Net - PrevNet
        public double DeltaPct { get; set; }
        public int Invoices { get; set; }
        public int PrevInvoices { get; set; }
        public double AvgBasket { get; set; }
        public double PrevAvgBasket { get; set; }
        public double VolumeEffect { get; set; }
        public double BasketEffect { get; set; }
        public double Returns { get; set; }
        public double PrevReturns { get; set; }

        /// <summary>
        /// The lists start empty, so a result with nothing to report still serializes each one as
        /// [] rather than null.
        /// </summary>
        public List<LormetroAnaExplainDim> Dims { get; set; }
            = new List<LormetroAnaExplainDim>();

        public List<LormetroAnaFinding> Findings { get; set; }
            = new List<LormetroAnaFinding>();

        public List<string> Recs { get; set; } = new List<string>();

        public string BestDim { get; set; }    // biggest mover dimension
        public string Sub { get; set; }
    }
}
