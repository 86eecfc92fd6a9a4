/*
 * Plain data shapes for a portfolio analysis, with no logic of their own. CustAnaRequest carries
 * the filters for one query, and CustAnaRow holds the figures for one entry. CustAnaSummary rolls
 * up totals, per-delegate breakdowns (CustAnaDelegate) and CustAnaFinding notes. CustAnaPortfolio
 * pairs one summary with its rows, while CustAnaDetail wraps one row with the whole summary for
 * comparison, monthly points and item lists. Every collection property except CustAnaFinding.Aids
 * starts as an empty instance, so a freshly built object can be enumerated without a null check.
 */
using System;
using System.Collections.Generic;

namespace Visual.Analytics
{
    /// <summary>معلمات تحليل الزمالء من Flutter.</summary>
    public class CustAnaRequest
    {
        /// <summary>بداية الفترة (YYYY-MM-DD).</summary>
        public string From { get; set; }

        /// <summary>نهاية الفترة.</summary>
        public string To { get; set; }

        /// <summary>مجموعة C (0 = الكل).</summary>
        public int Branch { get; set; }

        /// <summary>المندوب (0 = الكل / لوحة مدراء).</summary>
        public int Delegate { get; set; }

        /// <summary>العميل الفردي (0 = المحفظة).</summary>
        public int Aid { get; set; }

        /// <summary>حالة البطاقة arstatus: -1=الكل(الافتراضي)، 1=سارية، 2=مؤقتة، 0=غير سارية.</summary>
        public int CardStatus { get; set; } = -1;

        /// <summary>
        /// Plain int with no initializer, so it is 0 unless set; CustAnaSummary has a PayAlertDays
        /// field of the same name and type. Unlike CardStatus above, which starts at -1 through its
        /// initializer, every other int filter here starts at 0, the value the existing comments
        /// treat as "all".
        /// </summary>
        public int PayAlertDays { get; set; }
    }

    /// <summary>صف زميل واحد في المحفظة.</summary>
    public class CustAnaRow
    {
        /// <summary>
        /// The only field in these types rather than a property, and internal, so code outside this
        /// assembly cannot read or set it. It has no initializer, so it is null until something
        /// assigns an array, and nothing here fixes the array's length.
        /// </summary>
        internal double[] AgeRem;

        public int Aid { get; set; }
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Delegate is text here, while DelegId carries the numeric id; CustAnaRequest.Delegate is
        /// an int filter, so the two types do not share a type for that name.
        /// </summary>
        public string Delegate { get; set; }
        public string City { get; set; }
        public string Phone { get; set; }
        public string Mobile { get; set; }
        public string Tel { get; set; }
        public int DelegId { get; set; }
        public string Wa { get; set; }

        // ── هوية الزميل ──
        public string CardDate { get; set; }         // تاريخ عمل البطاقة cardate
        public int LegalForm { get; set; }           // 0 فرد / 1 شركة نفع عام / 2 شركة هة
        /// <summary>
        /// LegalFormText and the CardStatusName/CardStatusColor pair are free strings set next to
        /// their int codes; nothing in this type keeps text and code consistent.
        /// </summary>
        public string LegalFormText { get; set; }
        public int CardStatus { get; set; }          // 1 سارية / 2 مؤقتة / 0 غير سارية
        public string CardStatusName { get; set; }
        public string CardStatusColor { get; set; }

        // ── الفترة الحالية ──
        public double Sales { get; set; }
        public double Returns { get; set; }
        public double Net { get; set; }
        public double Profit { get; set; }
        public double Margin { get; set; }
        public int Invoices { get; set; }
        public double AvgInvoice { get; set; }

        // ── مقارنة الفترة السابقة ──
        public double PrevNet { get; set; }
        /// <summary>
        /// HasTrend and TrendPct are independent values. The same pair appears in CustAnaSummary
        /// and CustAnaDelegate, and nothing here links the flag to the percentage.
        /// </summary>
        public bool HasTrend { get; set; }
        public double TrendPct { get; set; }
        public double ReturnPct { get; set; }

        // ── إيقاع الشراء والتوقع ──
        public string FirstDate { get; set; }
        /// <summary>
        /// All dates in the row are stored as strings, so this type neither parses nor checks their
        /// format or order.
        /// </summary>
        public string LastDate { get; set; }
        public int RecencyDays { get; set; }
        public int PurchDays { get; set; }
        public double AvgGap { get; set; }
        public string NextDate { get; set; }
        public int LateDays { get; set; }
        public bool IsLate { get; set; }
        public double AtRisk { get; set; }
        public double LostValue { get; set; }

        // ── الذمة والأعمار ──
        public double Balance { get; set; }
        public double Overdue { get; set; }
        public double Over90 { get; set; }
        public double A0 { get; set; }
        public double A30 { get; set; }
        public double A60 { get; set; }
        public double A90 { get; set; }
        public double A180 { get; set; }
        public double CreditLimit { get; set; }
        public double LimitUse { get; set; }
        public int CreditDays { get; set; }
        public int TermDays { get; set; }
        public double Dso { get; set; }
        public double Receipts { get; set; }
        public string LastReceipt { get; set; }
        public int LastPayDays { get; set; }

        // ── المديون بلا حركة (التزام بتحصيل) ──
        public double CallScore { get; set; }
        /// <summary>
        /// These three are bools per row, whereas CustAnaSummary holds int properties with the same
        /// names (PayLate, SoleRisk, ProfitDebt).
        /// </summary>
        public bool PayLate { get; set; }
        public bool SoleRisk { get; set; }
        public bool ProfitDebt { get; set; }
        // ── RFM ──
        public int R { get; set; }
        public int F { get; set; }
        public int M { get; set; }
        public string Status { get; set; }
        public string StatusText { get; set; }
        public int Risk { get; set; }
        public string RiskLevel { get; set; }
        public string RiskText { get; set; }
        public string Note { get; set; }
        public string NoteSev { get; set; }
    }

    /// <summary>مهارات قائمة الزملاء.</summary>
    public class CustAnaSummary
    {
        public int Customers { get; set; }
        public int Active { get; set; }
        public int New { get; set; }
        public double Net { get; set; }
        public double PrevNet { get; set; }
        public bool HasTrend { get; set; }
        public double TrendPct { get; set; }
        public double Profit { get; set; }
        public double Receivables { get; set; }
        public double Overdue { get; set; }
        public double Over90 { get; set; }
        public double Receipts { get; set; }
        public int OverLimit { get; set; }
        public int HighRisk { get; set; }
        public int MedRisk { get; set; }
        public double Top10Share { get; set; }
        public double AtRisk { get; set; }
        public int AtRiskCust { get; set; }
        public double LostValue { get; set; }
        public int LostCust { get; set; }
        public int LateBuyers { get; set; }
        public int CallCount { get; set; }

        // ── الالتزام بالتحصيل ──
        public int PayAlertDays { get; set; }
        public int PayLate { get; set; }
        public int SoleRisk { get; set; }
        public int ProfitDebt { get; set; }

        public string TopHow { get; set; }
        public string RiskHow { get; set; }
        /// <summary>
        /// Keyed by string and starting empty, so a status key that was never added is simply
        /// absent rather than present with 0.
        /// </summary>
        public Dictionary<string, int> ByStatus { get; set; } = new Dictionary<string, int>();
        public List<CustAnaDelegate> Delegates { get; set; } = new List<CustAnaDelegate>();
        public List<CustAnaFinding> Findings { get; set; } = new List<CustAnaFinding>();
        /// <summary>
        /// Period bounds are kept as text, the same way as in CustAnaRequest; nothing here checks
        /// that From precedes To or that the previous period precedes the current one.
        /// </summary>
        public string From { get; set; }
        public string To { get; set; }
        public string PrevFrom { get; set; }
        public string PrevTo { get; set; }
        public bool ShowProfit { get; set; }
    }

    /// <summary>مندوب في لوحة المدير مع مهاراتها.</summary>
    public class CustAnaDelegate
    {
        /// <summary>
        /// Both a numeric Id and a string Key are carried for each delegate.
        /// </summary>
        public int Id { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public int Customers { get; set; }
        public int Active { get; set; }
        public double Net { get; set; }
        public double PrevNet { get; set; }
        public bool HasTrend { get; set; }
        public double TrendPct { get; set; }
        public double Profit { get; set; }
        public double Receivables { get; set; }
        public double Overdue { get; set; }
        public double Over90 { get; set; }
        public double OverduePct { get; set; }
        public double Receipts { get; set; }
        public int New { get; set; }
        public int AtRiskCust { get; set; }
        public double AtRisk { get; set; }
        public int Lost { get; set; }
        public int HighRisk { get; set; }
        public int Late { get; set; }
    }

    /// <summary>ملاحظة حاسمة. Sev: danger/warn/ok/info.</summary>
    public class CustAnaFinding
    {
        /// <summary>
        /// Sev is an open string rather than an enum, so any text is accepted, not only the values
        /// listed in the summary.
        /// </summary>
        public string Sev { get; set; }
        /// <summary>
        /// Aids, below, has no initializer, unlike the other collections in these types, so it
        /// stays null until it is set.
        /// </summary>
        public string Text { get; set; }

        /// <summary>زملاء الملاحظة — يفتحها Flutter برسالة ca1 واحدة.</summary>
        public List<int> Aids { get; set; }

        /// <summary>فلتر جاهز لعرض المحفظة: '', 'late', 'lost', 'risk'.</summary>
        public string View { get; set; }
    }

    /// <summary>رصيد شهر للرسم.</summary>
    public class CustAnaMonth
    {
        /// <summary>
        /// Label is free text; the type imposes no month format or ordering.
        /// </summary>
        public string Label { get; set; }
        public double Sales { get; set; }
        public double Returns { get; set; }
        public double Receipts { get; set; }
    }

    /// <summary>بند صنف في تحليل الزميل.</summary>
    public class CustAnaItem
    {
        /// <summary>
        /// Code and Name are both strings; CustAnaDetail keeps TopItems and Stopped as separate
        /// lists of this same type.
        /// </summary>
        public string Code { get; set; }
        public string Name { get; set; }
        public double Qty { get; set; }
        public double Value { get; set; }
        public double PrevValue { get; set; }
        public string LastDate { get; set; }
    }

    /// <summary>تحليل زميل واحد.</summary>
    public class CustAnaDetail
    {
        /// <summary>
        /// Row and Summary have no initializer and are null on a new detail, while its list
        /// properties start empty.
        /// </summary>
        public CustAnaRow Row { get; set; }
        public CustAnaSummary Summary { get; set; }       // المحفظة كلها (للمقارنة)
        /// <summary>
        /// Rank and RankOf are separate ints with no check here that Rank falls between 1 and
        /// RankOf.
        /// </summary>
        public int Rank { get; set; }
        public int RankOf { get; set; }
        public double SharePct { get; set; }
        public List<CustAnaFinding> Findings { get; set; } = new List<CustAnaFinding>();
        public List<string> Recs { get; set; } = new List<string>();
        public List<CustAnaMonth> Months { get; set; } = new List<CustAnaMonth>();
        public List<CustAnaItem> TopItems { get; set; } = new List<CustAnaItem>();
        public List<CustAnaItem> Stopped { get; set; } = new List<CustAnaItem>();
    }

    /// <summary>
    /// Summary starts null here while Rows starts as an empty list, so a new portfolio has rows to
    /// enumerate but no summary until one is assigned.
    /// </summary>
    public class CustAnaPortfolio
    {
        public CustAnaSummary Summary { get; set; }
        public List<CustAnaRow> Rows { get; set; } = new List<CustAnaRow>();
    }
}
