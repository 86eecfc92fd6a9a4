/*
 * Names the four financial statements and their sections in Arabic or English, and declares two
 * row shapes: one for catalogue items and one for accounts that are not mapped. FinStmt numbers
 * the statements 1 to 4. Name and SectionName turn those numbers into captions and fall back to a
 * default caption for any value they do not list.
 */
namespace Visual.Analytics
{
    internal static class FinStmt
    {
        /// <summary>
        /// Name and SectionName switch on these same numbers. Each maps an unknown statement to a
        /// listed caption: Name falls back to the income statement and SectionName to the cash-flow
        /// caption.
        /// </summary>
        public const int Income = 1, Position = 2, Equity = 3, Cash = 4;

        /// <summary>
        /// ar selects the Arabic caption. An s of 1, 0 or any unlisted value returns the
        /// income-statement caption.
        /// </summary>
        public static string Name(int s, bool ar)
        {
            switch (s)
            {
                case 2:  return ar ? "قائمة المركز المالي" : "Statement of financial position";
                case 3:  return ar ? "التغيرات في حقوق الملكية" : "Changes in equity";
                case 4:  return ar ? "التدفقات النقدية" : "Cash flows";
                default: return ar ? "قائمة الدخل" : "Income statement";
            }
        }

        /// <summary>
        /// Within statement 1, section 1 and unlisted sections give the operating caption; within
        /// statement 2 they give current assets. Statement 3 ignores sec altogether. Examples:
        /// SectionName(2, 3, false) returns "Current liabilities", and SectionName(4, 9, false)
        /// returns "Cash-flow specific items".
        /// </summary>
        public static string SectionName(int stmt, int sec, bool ar)
        {
            if (stmt == 1)
            {
                switch (sec)
                {
                    case 2: return ar ? "الفئة الاستثمارية" : "Investing category";
                    case 3: return ar ? "الفئة التمويلية" : "Financing category";
                    case 4: return ar ? "الضريبة والزكاة" : "Tax and Zakat";
                    case 5: return ar ? "الدخل الشامل الآخر" : "Other comprehensive income";
                    default: return ar ? "الفئة التشغيلية" : "Operating category";
                }
            }
            if (stmt == 2)
            {
                switch (sec)
                {
                    case 2: return ar ? "الأصول غير المتداولة" : "Non-current assets";
                    case 3: return ar ? "الالتزامات المتداولة" : "Current liabilities";
                    case 4: return ar ? "الالتزامات غير المتداولة" : "Non-current liabilities";
                    case 5: return ar ? "حقوق الملكية" : "Equity";
                    default: return ar ? "الأصول المتداولة" : "Current assets";
                }
            }
            if (stmt == 3)
                return ar ? "مكوّنات حقوق الملكية" : "Equity components";
            return ar ? "بنود خاصة بالتدفقات" : "Cash-flow specific items";
        }
    }

    /// <summary>سطر في كتالوج البنود القياسية + قيمته لفترة التحليل.</summary>
    internal sealed class FinItemRow
    {
        public int ItemID { get; set; }
        public string Code { get; set; }
        public int Stmt { get; set; }
        public int Section { get; set; }
        public string SectionName { get; set; }
        public string Name { get; set; }
        public int Ord { get; set; }
        public int Sign { get; set; }
        public int NoteNo { get; set; }
        public string Hint { get; set; }
        public double Debit { get; set; }
        public double Credit { get; set; }
        /// <summary>
        /// Net is stored beside Debit and Credit, and nothing here keeps the three consistent with
        /// one another.
        /// </summary>
        public double Net { get; set; }
        public int Accounts { get; set; }
    }

    /// <summary>حساب غير مربوط ببند قياسي.</summary>
    internal sealed class FinUnmappedRow
    {
        public int AID { get; set; }
        public string ANo { get; set; }
        public string AccName { get; set; }
        public double Debit { get; set; }
        public double Credit { get; set; }
        public double Net { get; set; }
        /// <summary>
        /// Faid1 shares its name with the Acc field that ClsProbe.Read can override for the length
        /// of a batch.
        /// </summary>
        public int Faid1 { get; set; }
    }
}
