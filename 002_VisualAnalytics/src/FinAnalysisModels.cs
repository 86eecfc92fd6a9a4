/*
 * Defines the request and result shapes of the financial analysis. FinAnaRequest carries the
 * period as strings, a branch number, an entity number, and several inventory and comparison
 * switches. InvPrice, InvAcc and CompareSales get non-zero defaults, so an omitted value is not
 * read as 0 or false. FinAnaResult gathers a status, period details, headline scores and lists of
 * the other classes here: KPI cards, findings, statement lines, ratios, DuPont lines,
 * classification suggestions, monthly rows, top parties and data checks. Its list properties start
 * empty, and TaxEst starts null.
 */
using System.Collections.Generic;

namespace Visual.Analytics
{
    /// <summary>طلب التحليل المالي: الفترة والفرع وخيارات الاحتساب.</summary>
    public class FinAnaRequest
    {
        /// <summary>تاريخ البداية.</summary>
        public string From { get; set; }
        /// <summary>تاريخ النهاية.</summary>
        public string To { get; set; }
        /// <summary>كود الفرع.</summary>
        public int Branch { get; set; }
        /// <summary>
        /// InvBasis starts at 0 when omitted, whereas InvPrice starts at 2 and InvAcc at true.
        /// </summary>
        public int InvBasis { get; set; }
        public int InvPrice { get; set; } = 2;
        public bool InvAcc { get; set; } = true;
        public bool InvPrzTax { get; set; }
        /// <summary>
        /// Entity, like Branch, defaults to 0 when a caller leaves it out.
        /// </summary>
        public int Entity { get; set; }
        public bool CompareSales { get; set; } = true;
    }

    /// <summary>تقدير الزكاة/الضريبة.</summary>
    public class FinAnaTaxEst
    {
        public int Kind { get; set; }
        public string Name { get; set; }
        public string BaseName { get; set; }
        public double Base { get; set; }
        public double Rate { get; set; }
        public double Amount { get; set; }
        public string Text { get; set; }
        public string Note { get; set; }
    }

    /// <summary>سطر في قائمة مالية بمقارنة الفترة الحالية بالسابقة.</summary>
    public class FinAnaLine
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public int Kind { get; set; }
        public double Cur { get; set; }
        public double Prev { get; set; }
        public double Pct { get; set; }
        public double PrevPct { get; set; }
        /// <summary>الفرق بين الحالية والسابقة.</summary>
        public double Change { get; set; }
        /// <summary>
        /// HasChange tells whether ChangePct holds a value, because a double cannot be null. By the
        /// summary on Change, Cur 120 against Prev 100 gives a Change of 20.
        /// </summary>
        public bool HasChange { get; set; }
        /// <summary>نسبة التغيّر٪.</summary>
        public double ChangePct { get; set; }
        public bool Minus { get; set; }
    }

    /// <summary>نسبة مالية مقارنة.</summary>
    public class FinAnaRatio
    {
        public string Group { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        /// <summary>معادلة النسبة.</summary>
        public string Formula { get; set; }
        public double Value { get; set; }
        public double Prev { get; set; }
        /// <summary>
        /// HasValue and HasPrev tell a missing ratio apart from a real zero in Value and Prev.
        /// </summary>
        public bool HasValue { get; set; }
        public bool HasPrev { get; set; }
        public string Unit { get; set; }
        public string Grade { get; set; }
        public string Note { get; set; }
    }

    /// <summary>ملاحظة تحليلية آلية.</summary>
    public class FinAnaFinding
    {
        public string Sev { get; set; }
        public string Text { get; set; }
        public string View { get; set; }
        /// <summary>
        /// Keys has no initializer, so it is null unless set, unlike the lists in FinAnaResult.
        /// </summary>
        public List<string> Keys { get; set; }
    }

    /// <summary>سطر من السلسلة الشهرية.</summary>
    public class FinAnaMonth
    {
        public string Label { get; set; }
        public double Revenue { get; set; }
        public double Gross { get; set; }
        public double Opex { get; set; }
        public double Net { get; set; }
        public double CashIn { get; set; }
        public double CashOut { get; set; }
        public double CashEnd { get; set; }
    }

    /// <summary>طرف في قوائم الأعلى قيمة: مصروفات/ذمم مدينة/ذمم دائنة.</summary>
    public class FinAnaParty
    {
        public string No { get; set; }
        public string Name { get; set; }
        public double Value { get; set; }
        public double Prev { get; set; }
        public double Share { get; set; }
    }

    /// <summary>فحص تشخيصي للبيانات المصدر.</summary>
    public class FinAnaCheck
    {
        public string Sev { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public double Value { get; set; }
        public int Count { get; set; }
    }

    /// <summary>اقتراح تصنيف تلقائي لحساب.</summary>
    public class FinAnaClass
    {
        public string No { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Item { get; set; }
        public double Amount { get; set; }
        public bool Weak { get; set; }
        public int Stmt { get; set; }
    }

    /// <summary>مؤشر أداء رئيسي (KPI) — لبطاقات العرض.</summary>
    public class FinAnaKpi
    {
        /// <summary>
        /// This has the same shape as ExpAnaKpi except that it has no UpIsBad flag.
        /// </summary>
        public string Key { get; set; }
        public string Name { get; set; }
        public double Value { get; set; }
        public double Prev { get; set; }
        public bool HasPrev { get; set; }
        public string Unit { get; set; }
        public string Sub { get; set; }
        public string Grade { get; set; }
    }

    /// <summary>نتيجة التحليل المالي.</summary>
    public class FinAnaResult
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Message has no default and stays null unless it is set.
        /// </summary>
        public string Message { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string PrevFrom { get; set; }
        public string PrevTo { get; set; }
        public string OpenDate { get; set; }
        public int Days { get; set; }
        public bool HasPrev { get; set; }
        public string Source { get; set; }
        public string SourceText { get; set; }
        public string InvBasis { get; set; }
        public int Health { get; set; }
        public string HealthText { get; set; }
        /// <summary>مؤشر التعثر Z (Altman).</summary>
        public double ZScore { get; set; }
        /// <summary>
        /// HasZ tells whether ZScore holds a figure, since a score of zero is itself a possible
        /// value.
        /// </summary>
        public bool HasZ { get; set; }
        public string ZZone { get; set; }
        /// <summary>أيام تغطية النقد.</summary>
        public double Runway { get; set; }
        public double Burn { get; set; }
        /// <summary>
        /// The list starts empty, so producers can add cards and readers can enumerate without a
        /// null check. The other list properties below do the same.
        /// </summary>
        public List<FinAnaKpi> Kpis { get; set; } = new List<FinAnaKpi>();
        public bool CogsFromInvoices { get; set; }
        public bool InvOk { get; set; }
        public double InvSales { get; set; }
        public double InvProfit { get; set; }
        public List<FinAnaFinding> Findings { get; set; } = new List<FinAnaFinding>();
        /// <summary>توصيات عملية.</summary>
        public List<string> Recs { get; set; } = new List<string>();
        /// <summary>قائمة الدخل بالمقارنة.</summary>
        public List<FinAnaLine> Income { get; set; } = new List<FinAnaLine>();
        /// <summary>المركز المالي بالمقارنة.</summary>
        public List<FinAnaLine> Position { get; set; } = new List<FinAnaLine>();
        /// <summary>النسب المالية بالمقارنة.</summary>
        public List<FinAnaRatio> Ratios { get; set; } = new List<FinAnaRatio>();
        /// <summary>تحليل ديوبون.</summary>
        public List<FinAnaLine> Dupont { get; set; } = new List<FinAnaLine>();
        /// <summary>
        /// Unlike the list properties, TaxEst has no initializer and is null unless an estimate is
        /// assigned.
        /// </summary>
        public FinAnaTaxEst TaxEst { get; set; }
        public List<FinAnaClass> Classes { get; set; } = new List<FinAnaClass>();
        public List<FinAnaMonth> Months { get; set; } = new List<FinAnaMonth>();
        public List<FinAnaParty> TopExpenses { get; set; } = new List<FinAnaParty>();
        public List<FinAnaParty> TopReceivables { get; set; } = new List<FinAnaParty>();
        public List<FinAnaParty> TopPayables { get; set; } = new List<FinAnaParty>();
        /// <summary>فحوص جودة البيانات.</summary>
        public List<FinAnaCheck> Checks { get; set; } = new List<FinAnaCheck>();
    }
}
