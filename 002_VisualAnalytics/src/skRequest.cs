/*
 * Holds the inputs of one analysis run (date range, branch, area permission switches, display and
 * tracking flags) and the per-skill result returned for it. AiSkRun carries counts, impact,
 * feedback tallies, tunable parameters, an optional suggested parameter change, a study and a plan
 * of steps. AiSkStudy nests AiSkArea and AiSkShift, and AiSkStep fills the plan. The types hold
 * data and no behaviour, so any check on ranges or consistency falls to the code that fills or
 * reads them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
//نقاط طلب التحليل والنتيجة فقط، بدون منطق تحليل هنا
namespace Visual.Analytics
{
    //…<طلب التحليل>……………………………………………………………………………………………
 
    public class AiSkRequest
    {
       /// <summary>
       /// From and To are plain strings, so nothing here parses them or checks that From comes
       /// before To.
       /// </summary>
       public string From { get; set; }
       public string To { get; set; }
       public int Branch { get; set; }
       /// <summary>
       /// These boolean switches default to false when a caller does not set them, so each
       /// permission is off unless sent.
       /// </summary>
       public bool AllowFinance { get; set; }
       public bool AllowCustomers { get; set; }
       public bool AllowStock { get; set; }
       public bool AllowProfit { get; set; }
       public bool ShowHidden { get; set; }
       public bool IsAdmin { get; set; }
       public bool NoTrack { get; set; }
    }

    //…<عرض تفضيلات المستخدم لكل مهارة>………………………………………………………………………
    public class AiSkParam
    {
       public string Key { get; set; }
       public string Name { get; set; }
       /// <summary>
       /// Nothing in this class clamps Value or Def to the Min and Max range; whoever fills it must
       /// keep that.
       /// </summary>
       public double Value { get; set; }
       public double Def { get; set; }
       public double Min { get; set; }
       public double Max { get; set; }
       public string Unit { get; set; }               // ايام day/ نسبة % percent
    }
   
    public class AiSkSuggest
    {
        public string Kind { get; set; }
        public string Param { get; set; }
        public string ParamName { get; set; }
        /// <summary>
        /// Current and Value sit side by side so the current setting and the proposed one can be
        /// shown together; nothing here relates them.
        /// </summary>
        public double Current { get; set; }
        public double Value { get; set; }
        public int HidesNow { get; set; }
        public int CoversNotImportant { get; set; }
        public string Text { get; set; }
    }

    //…<نتيجة مهارة>………………………………………………………………………………
    public class AiSkRun
    {
        public string Key { get; set; }
        public string Area { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public string ImpactName { get; set; }
        public bool Enabled { get; set; }
        public bool Allowed { get; set; }
        public bool Ran { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Count, Hidden and Shown are stored independently, so nothing here enforces that Hidden
        /// plus Shown equals Count.
        /// </summary>
        public int Count { get; set; }
        public int Hidden { get; set; }
        public int Shown { get; set; }
        public double Impact { get; set; }
        public long Millis { get; set; }
        public double Weight { get; set; }
        public double Factor { get; set; }
        public int Useful { get; set; }
        public int NotImportant { get; set; }
        public int Wrong { get; set; }
        public bool Adaptive { get; set; }
        public int Measured { get; set; }
        public int Excluded { get; set; }
        /// <summary>
        /// Suggest and Study are reference properties with no initializer, so they stay null unless
        /// set, while Params and Plan always start as empty lists.
        /// </summary>
        public AiSkSuggest Suggest { get; set; }
        public bool Defined { get; set; }
        /// <summary>
        /// Rule has no initializer either, so a reader must allow for null here, unlike the other
        /// lists in this class.
        /// </summary>
        public List<string> Rule { get; set; }            // منطق التطابق
        public string Health { get; set; }                 // strong/weak/deleted/off
        public AiSkStudy Study { get; set; }               // الصورة العامة + التعرف على الأداء
        public List<AiSkParam> Params { get; set; } = new List<AiSkParam>();
        //  عدد العناصر التي ظهرت/اختفت منذ التحليل الماضي.
        //  -1 يعني ليست مقارنة فلا تظهر.
        public int New { get; set; } = -1;
        public int Gone { get; set; } = -1;
        public List<AiSkStep> Plan { get; set; } = new List<AiSkStep>();
    }

    //…<الدراسة والتعرف على الأداء>……………………………………………………………………
    public class AiSkStudy
    {
        /// <summary>
        /// Score is an int here, while AiSkFinding.Score is a double on the same 0 to 100 scale.
        /// </summary>
        public int Score { get; set; }              // 0 الى 100
        public string Grade { get; set; }           // جيد / مستقر / يحتاج عناية
        public string GradeText { get; set; }
        public string Headline { get; set; }
        public int Moving { get; set; }             // ارقام تحركت بشدة
        public int InPlace { get; set; }            // ارقام ثابتة
        public double AccPct { get; set; }
        public double BalPct { get; set; }
        public double ReadPct { get; set; }         // نسبة البنود التي قرأها النظام
        public string Source { get; set; }          // قاعدة محسوبة / حفظ سريع
        public string SourceText { get; set; }
        /// <summary>
        /// All three lists start empty, so a caller can add to them without a null check.
        /// </summary>
        public List<AiSkArea> Areas { get; set; } = new List<AiSkArea>();
        public List<AiSkShift> Shifts { get; set; } = new List<AiSkShift>();   // اين تحركت الارقام فعلا
        public List<string> Strengths { get; set; } = new List<string>();
    }

    //…<حال جزء من اجزاء الاداء>……………………………………………………………………………
    // كل جزء: يتحول او ينتشر غيره او ثابت او نشيط
    public class AiSkArea
    {
        public string Key { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }          // moved / shifted / steady / active
        public string StatusText { get; set; }
        public int Count { get; set; }
        public double Delta { get; set; }
        public double Share { get; set; }
        public string Text { get; set; }
        public List<string> Top { get; set; } = new List<string>();
    }
    // من جزء الى جزء
    public class AiSkShift
    {
        public string From { get; set; }
        public string To { get; set; }
        /// <summary>
        /// Amount and Count are both kept, so a shift can be reported by value and by number of
        /// items.
        /// </summary>
        public double Amount { get; set; }
        public int Count { get; set; }
        public string Sev { get; set; }
    }

    //…<نقطة مقترحة>………………………………………………………………………………
    public class AiSkStep
    {
        public string Sev { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public int Count { get; set; }
        public double Impact { get; set; }
    }

    //…<حقيقة مرقمة>………………………………………………………………………………
    public class AiSkFact
    {
        /// <summary>
        /// Both parts are strings with no initializer, so either may be null until a producer sets
        /// it.
        /// </summary>
        public string L { get; set; }
        public string V { get; set; }
    }
}
