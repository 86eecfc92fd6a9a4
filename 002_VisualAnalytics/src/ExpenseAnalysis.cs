/*
 * Exposes two asynchronous entry points for expense analysis and defines the shapes of the request
 * and of the result parts they exchange. ExpenseAnalysisData holds no state. Each of its methods
 * hands its arguments unchanged to a matching FinAnalysisData method and returns that task as it
 * is. ExpAnaRequest carries the period as strings, a branch number and a WithDirect switch. The
 * other classes are plain property bags for KPIs, categories, accounts, monthly points, anomalies,
 * parties, slices and budget comparisons. Several pairs, such as Prev with HasPrev or Corr with
 * HasCorr, use the bool to tell a real zero from an absent value, because a double cannot be null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    /// <summary>واجهة تحليل المصروفات.</summary>
    public static class ExpenseAnalysisData
    {
        /// <summary>
        /// The task is returned without await. An exception that FinAnalysisData.ExpenseAsync
        /// throws before handing back its task therefore reaches the caller of AnalyseAsync
        /// directly rather than through the task. ar and showProfit pass through untouched.
        /// </summary>
        public static Task<ExpAnaResult> AnalyseAsync(ExpAnaRequest req, bool ar, bool showProfit, string connStr)
        {
            return FinAnalysisData.ExpenseAsync(req, ar, showProfit, connStr);
        }
        /// <summary>
        /// This is the same pass-through as AnalyseAsync, here to
        /// FinAnalysisData.ExpenseEntriesAsync, and it takes no showProfit switch.
        /// </summary>
        public static Task<ExpAnaEntriesResult> EntriesAsync(ExpAnaEntriesRequest req, bool ar, string connStr)
        {
            return FinAnalysisData.ExpenseEntriesAsync(req, ar, connStr);
        }
    }

    /// <summary>طلب تحليل المصروفات: الفترة والفرع.</summary>
    public class ExpAnaRequest
    {
        /// <summary>تاريخ البداية.</summary>
        public string From { get; set; }
        /// <summary>تاريخ النهاية.</summary>
        public string To { get; set; }
        /// <summary>كود الفرع.</summary>
        public int Branch { get; set; }
        /// <summary>تضمين التكلفة المباشرة في التحليل.</summary>
        public bool WithDirect { get; set; }
    }

    /// <summary>مؤشر أداء رئيسي.</summary>
    public class ExpAnaKpi
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public double Value { get; set; }
        public double Prev { get; set; }
        /// <summary>
        /// HasPrev tells a missing prior value apart from a real zero in Prev.
        /// </summary>
        public bool HasPrev { get; set; }
        public string Unit { get; set; }
        public string Sub { get; set; }
        public string Grade { get; set; }
        /// <summary>true عندما الزيادة في هذا المؤشر سيئة.</summary>
        public bool UpIsBad { get; set; }
    }

    /// <summary>فئة مصروف.</summary>
    public class ExpAnaCat
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public double Cur { get; set; }
        public double Prev { get; set; }
        public double Share { get; set; }
        public double ChangePct { get; set; }
        /// <summary>
        /// HasChange plays the same role for ChangePct, which has no null state of its own.
        /// </summary>
        public bool HasChange { get; set; }
    }

    /// <summary>حساب مصروف واحد.</summary>
    public class ExpAnaAcc
    {
        public int Aid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }   // المجموعة
        public int GroupAid { get; set; }
        public string Parent { get; set; }
        public string Cat { get; set; }     // الفئة
        public string CatName { get; set; }
        public double Cur { get; set; }
        public double Prev { get; set; }
        public double Yoy { get; set; }
        public bool HasChange { get; set; }
        public double ChangePct { get; set; }
        public double Share { get; set; }
        public double PctSales { get; set; }
        public double MonthAvg { get; set; }
        public double Cv { get; set; }
        public int ActiveMonths { get; set; }
        public string Behavior { get; set; }
        public string BehaviorName { get; set; }
        public double Corr { get; set; }
        /// <summary>
        /// HasCorr marks whether Corr holds a value, and HasBudget below does the same for Budget
        /// and BudgetPct.
        /// </summary>
        public bool HasCorr { get; set; }
        public int Entries { get; set; }
        public double AvgEntry { get; set; }
        public double MaxEntry { get; set; }
        public string LastDate { get; set; }   // آخر ترحيل
        public bool HasBudget { get; set; }
        public double Budget { get; set; }
        public double BudgetPct { get; set; }
        public bool Weak { get; set; }
        public bool IsParent { get; set; }
        /// <summary>
        /// The list starts empty, so code that reads a freshly built account can enumerate Flags
        /// without a null check.
        /// </summary>
        public List<string> Flags { get; set; } = new List<string>();
        /// <summary>
        /// The array starts at zero length rather than null, and its length is whatever the
        /// producer assigns, since nothing here fixes it.
        /// </summary>
        public double[] M { get; set; } = new double[0];   // المصروف لكل شهر
    }

    /// <summary>شهر من السلسلة الشهرية للمصروفات.</summary>
    public class ExpAnaMonth
    {
        public string Label { get; set; }
        public double Total { get; set; }
        public double Opex { get; set; }
        public double Direct { get; set; }
        public double Other { get; set; }
        public double Sales { get; set; }
        public double Ratio { get; set; }
        public double Budget { get; set; }
        public double LastYear { get; set; }
        public bool Partial { get; set; }
        /// <summary>
        /// Partial and NoData are independent flags, so a month can carry either one, both or
        /// neither.
        /// </summary>
        public bool NoData { get; set; }
    }

    /// <summary>بند شاذ.</summary>
    public class ExpAnaAnomaly
    {
        public string Kind { get; set; }
        public string KindName { get; set; }
        public string Sev { get; set; }
        public int Aid { get; set; }
        public string Account { get; set; }
        public string No { get; set; }
        public string Date { get; set; }
        public double Amount { get; set; }
        public double Ref { get; set; }
        public string Doc { get; set; }
        public string DocKind { get; set; }
        public string Note { get; set; }
        public string Text { get; set; }
    }

    /// <summary>جهة مرتبطة بالمصروفات.</summary>
    public class ExpAnaParty
    {
        public int Aid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public string KindName { get; set; }
        public double Amount { get; set; }
        public int Count { get; set; }
        public double Share { get; set; }
    }

    /// <summary>صف في شريحة تفصيلية.</summary>
    public class ExpAnaSlice
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public double Cur { get; set; }
        public double Prev { get; set; }
        public double Share { get; set; }
        public int Count { get; set; }
    }

    /// <summary>مقارنة بند بالموازنة.</summary>
    public class ExpAnaBudget
    {
        public int Aid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public double Budget { get; set; }
        public double Actual { get; set; }
        /// <summary>
        /// Using the definitions noted beside these fields, Budget 1000 with Actual 1200 gives Diff
        /// 200 and Pct 120, while an Actual of 800 gives Diff −200 and Pct 80.
        /// </summary>
        public double Diff { get; set; }     // الفعلي − المعتمد
        public double Pct { get; set; }      // الفعلي / المعتمد ٪
        public string Status { get; set; }
    }
}
