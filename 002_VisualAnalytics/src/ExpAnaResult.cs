/*
 * Holds the whole output of the expense analysis as settable properties, with no logic. It covers
 * period bounds as strings for the current, previous and year-over-year ranges, and headline
 * totals. It also carries the cost-to-sales ratio, the fixed and variable split with break-even
 * figures, projections, budget totals, and lists of KPIs, findings, recommendations, breakdowns,
 * budget lines and checks. Every list property starts as an empty list, so a new instance has no
 * null collections.
 */
using System.Collections.Generic;

namespace Visual.Analytics
{
    public class ExpAnaResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string PrevFrom { get; set; }
        public string PrevTo { get; set; }
        public string YoyFrom { get; set; }
        public string YoyTo { get; set; }
        public int Days { get; set; }
        /// <summary>
        /// Prev and Yoy are doubles that default to 0. A 0 alone cannot tell a missing comparison
        /// from a zero amount, so read HasPrev and HasYoy first.
        /// </summary>
        public bool HasPrev { get; set; }
        public bool HasYoy { get; set; }
        public bool WithDirect { get; set; }
        public bool LastIncomplete { get; set; }
        public string SourceText { get; set; }
        public int Health { get; set; }
        public string HealthText { get; set; }
        public double Total { get; set; }
        public double Prev { get; set; }
        public double Yoy { get; set; }

        // ---- Costs against revenue ----
        public double Sales { get; set; }
        public double SalesPrev { get; set; }
        public double Ratio { get; set; }           // cost / sales %
        public double RatioPrev { get; set; }
        /// <summary>
        /// HasRatio and HasRatioPrev guard Ratio and RatioPrev the same way, since both ratios
        /// default to 0.
        /// </summary>
        public bool HasRatio { get; set; }
        public bool HasRatioPrev { get; set; }
        public string SalesSource { get; set; }

        // ---- Fixed / variable split & break-even ----
        public double MonthAvg { get; set; }        // average monthly outlay
        public double FixedMonthly { get; set; }
        public double VariableShare { get; set; }
        /// <summary>
        /// BreakEven and SafetyMargin also default to 0, so HasBreakEven says whether they hold a
        /// figure.
        /// </summary>
        public bool HasBreakEven { get; set; }
        public double BreakEven { get; set; }
        public double SafetyMargin { get; set; }
        public double ContribRatio { get; set; }

        // ---- Projections ----
        public double Ytd { get; set; }
        public double ProjYear { get; set; }
        public double LastYearTotal { get; set; }
        public bool HasProj { get; set; }

        // ---- Budget plan vs actual ----
        public bool HasBudget { get; set; }
        public double BudgetTotal { get; set; }
        public double BudgetActual { get; set; }

        public List<ExpAnaKpi> Kpis { get; set; } = new List<ExpAnaKpi>();
        public List<FinAnaFinding> Findings { get; set; } = new List<FinAnaFinding>();
        public List<string> Recs { get; set; } = new List<string>();

        // ---- Breakdowns ----
        public List<ExpAnaCat> Categories { get; set; } = new List<ExpAnaCat>();
        /// <summary>
        /// Groups and Accounts share the ExpAnaAcc row type.
        /// </summary>
        public List<ExpAnaAcc> Groups { get; set; } = new List<ExpAnaAcc>();
        public List<ExpAnaAcc> Accounts { get; set; } = new List<ExpAnaAcc>();
        public List<ExpAnaMonth> Months { get; set; } = new List<ExpAnaMonth>();
        public List<ExpAnaAnomaly> Anomalies { get; set; } = new List<ExpAnaAnomaly>();
        public List<ExpAnaParty> Payees { get; set; } = new List<ExpAnaParty>();
        /// <summary>
        /// Branches, CostCenters and DocKinds share the ExpAnaSlice row type.
        /// </summary>
        public List<ExpAnaSlice> Branches { get; set; } = new List<ExpAnaSlice>();
        public List<ExpAnaSlice> CostCenters { get; set; } = new List<ExpAnaSlice>();
        public List<ExpAnaSlice> DocKinds { get; set; } = new List<ExpAnaSlice>();

        /// <summary>
        /// Nothing here keeps the Budget lines in step with BudgetTotal and BudgetActual.
        /// </summary>
        public List<ExpAnaBudget> Budget { get; set; } = new List<ExpAnaBudget>();
        public List<FinAnaCheck> Checks { get; set; } = new List<FinAnaCheck>();
    }
}
