/*
 * Plain data carriers for a delivery-note analysis: a single note with the invoices it was
 * converted into, an aggregate per grouping key, and a result holding period totals, conversion
 * and open figures, groupings and note lists. They hold no logic, so every total, percentage and
 * day count is whatever the code filling them computes.
 */
using System;
using System.Collections.Generic;

namespace Visual.Analytics
{
    // ملخص إشعارات التسليم.
    // كل إشعار = سجل واحد: صافٍ + ضريبة. الإشعارات بدون فاتورة = مفتوحة.

    public class LormetroAnaDNoteInv
    {
        /// <summary>
        /// One invoice a note was converted into. Net and Tax are that invoice's own amounts, kept
        /// per invoice so a note converted into several invoices can list each one.
        /// </summary>
        public int    Iid     { get; set; }
        public int    PropId  { get; set; }
        public string No      { get; set; }
        public string Date    { get; set; }
        public double Net     { get; set; }
        public double Tax     { get; set; }
    }

    public class LormetroAnaDNote
    {
        public int    Iid       { get; set; }
        public int    PropId    { get; set; }
        public string No        { get; set; }
        public string Date      { get; set; }
        /// <summary>
        /// Each party is carried both as an id and as display text, and nothing here keeps the two
        /// consistent.
        /// </summary>
        public int    Caid      { get; set; }
        public string Customer  { get; set; }
        public int    DelegId   { get; set; }
        public string Delegate  { get; set; }
        public int    BranchId  { get; set; }
        public string Branch    { get; set; }
        public double Net       { get; set; }
        public double Tax       { get; set; }
        /// <summary>
        /// Total is a stored value; this class does not derive it from Net and Tax.
        /// </summary>
        public double Total     { get; set; }
        public bool   Converted { get; set; }     // مقابل بفاتورة
        /// <summary>
        /// Days and ConvDays are separate fields, and nothing here relates them to Date or InvDate.
        /// </summary>
        public int    Days      { get; set; }     // عمر المفتوح
        // الفاتورة المقابلة (لو متحول)
        public string InvNo       { get; set; }   // رقم الفاتورة
        public string InvDate     { get; set; }   // تاريخ الفاتورة
        public double InvNet      { get; set; }   // صافي الفاتورة
        public double InvTax      { get; set; }   // ضريبة الفاتورة
        public double Diff        { get; set; }   // الفرق بين صافي الفاتورة وصافي الإشعار
        public int    ConvDays    { get; set; }   // أيام التحويل لفاتورة

        // الفواتير المتحوَّل إليها هذا الإشعار
        public List<LormetroAnaDNoteInv> Invoices { get; set; } = new List<LormetroAnaDNoteInv>();
    }

    // تجميع بمفتاح واحد (عميل / مندوب / فرع / شهر).
    public class LormetroAnaDNoteGroup
    {
        /// <summary>
        /// Key is the grouping value and Name its display text. Count, Net and Tax cover every note
        /// in the group, alongside separate converted and open counts and sums.
        /// </summary>
        public string Key         { get; set; }
        public string Name        { get; set; }
        public int    Count       { get; set; }
        public double Net         { get; set; }
        public double Tax         { get; set; }
        public int    ConvCount   { get; set; }
        public double ConvNet     { get; set; }
        public int    OpenCount   { get; set; }
        public double OpenNet     { get; set; }
        public double OpenTax     { get; set; }
        public int    OldestDays  { get; set; }
    }

    public class LormetroAnaDNoteResult
    {
        /// <summary>
        /// From and To are kept as strings, so their format is set by whatever fills the result.
        /// </summary>
        public string From  { get; set; }
        public string To    { get; set; }

        // الإجماليات
        public int    Count     { get; set; }     // عدد إشعارات
        public double Net       { get; set; }
        public double Tax       { get; set; }
        public double Total     { get; set; }     // صافي + ضريبة
        public int    InvCount  { get; set; }     // عدد الفواتير التي تحوّلت إليها

        // النتائج
        public int    ConvCount {get;set;}        // عدد متحوّل
        public double ConvNet { get; set; }
        public double ConvTax { get; set; }       // ضريبة المتحوّل
        public double ConvTotal{ get; set; }
        public double InvNet { get; set; }        // صافي الفواتير المقابلة
        public double InvTax { get; set; }        // ضريبة الفواتير المقابلة
        /// <summary>
        /// Both percentages are plain doubles; whether they hold a 0–1 or a 0–100 scale is decided
        /// by the filling code.
        /// </summary>
        public double ConvPctCount{ get; set; }   // ٪ العدد
        public double ConvPctValue{ get; set; }   // ٪ القيمة
        public double AvgConvDays { get; set; }
        public int    DiffCount   { get; set; }     // عدد المتحوّل اللي فرق صافيه
        public double DiffValue   { get; set; }   // إجمالي الفرق

        public int    OpenCount { get; set; }     // مفتوح
        public double OpenNet   { get; set; }
        public double OpenTax   { get; set; }
        public double OpenTotal { get; set; }
        public int    OldestOpenDays { get; set; }

        /// <summary>
        /// Truncated and NoLink are flags only; nothing in these classes acts on them.
        /// </summary>
        public bool Truncated { get; set; }       // تجاوز حد الجلب
        public bool NoLink { get;set; }

        /// <summary>
        /// Every list starts empty, so readers can iterate without a null check unless a list is
        /// reassigned.
        /// </summary>
        public List<LormetroAnaFinding> Findings { get; set; }   = new List<LormetroAnaFinding>();
        public List<LormetroAnaDNoteGroup> OpenAging { get; set; } = new List<LormetroAnaDNoteGroup>();
        public List<LormetroAnaDNoteGroup> Months    { get; set; } = new List<LormetroAnaDNoteGroup>();
        public List<LormetroAnaDNoteGroup> Customers { get; set; } = new List<LormetroAnaDNoteGroup>();
        public List<LormetroAnaDNoteGroup> Delegates { get; set; } = new List<LormetroAnaDNoteGroup>();
        public List<LormetroAnaDNoteGroup> Branches  { get; set; } = new List<LormetroAnaDNoteGroup>();
        public List<LormetroAnaDNote>      Open      { get; set; } = new List<LormetroAnaDNote>();
        public List<LormetroAnaDNote>      Conv      { get; set; } = new List<LormetroAnaDNote>();
    }
}
