using System.Collections.Generic;
namespace Visual.Analytics
{
    //…<وصف الاساس>………………………………………………………………………………………
    // تاريخ احدث قيد يدخل في التحليل، والقاعدة المحسوبة التي يقرأها التحليل فعلا.
    public class AiSkBaseInfo
    {
        public string AsOf { get; set; }
        public string DataFrom { get; set; }        // من اول القيود
        public string CalcDate { get; set; }        // متى اجريت العمليات
        public bool Fresh { get; set; }
        public bool Saved { get; set; }
        public int Months { get; set; }
        public int PriceItems { get; set; }
        public int MarginItems { get; set; }
        public int RhythmItems { get; set; }
        public int Customers { get; set; }
        public long Millis { get; set; }
        public string Error { get; set; }
    }

    //…<نتيجة التحليل>……………………………………………………………………………
    public class AiSkResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public int Total { get; set; }          // كل العناصر قبل الاخفاء
        public int Critical { get; set; }
        public int Warnings { get; set; }
        public int Infos { get; set; }
        /// <summary>
        /// Total counts items before hiding and Hidden counts those hidden at display, so with
        /// Total 40 and Hidden 6 there are 34 items on view.
        /// </summary>
        public int Hidden { get; set; }         // عناصر خفية وقت العرض
        public double Impact { get; set; }
        public double AccImpact { get; set; }
        public double StockImpact { get; set; }
        public int SkillsRun { get; set; }
        public int SkillsEnabled { get; set; }
        public int Rated { get; set; }          // عناصر بها حكم سابق
        /// <summary>
        /// Its base is Rated, so when Rated is 0 there is nothing to divide by and this figure
        /// carries no meaning.
        /// </summary>
        public double UsefulPct { get; set; }   // نسبة المفيد من المحكوم
        public bool Store { get; set; }
        public long Millis { get; set; }
        /// <summary>
        /// Base also starts null and has to be checked before use.
        /// </summary>
        public AiSkBaseInfo Base { get; set; }
        public List<string> Reading { get; set; } = new List<string>();       // قراءة طبيعية قبل الدراسة
        public List<AiSkRun> Skills { get; set; } = new List<AiSkRun>();
        public List<AiSkFinding> Findings { get; set; } = new List<AiSkFinding>();
        public List<string> Notes { get; set; } = new List<string>();
        public bool Tracked { get; set; }          // تمت مقارنته بتحليل سابق
        /// <summary>
        /// Compare has no default and stays null, so read it together with Tracked.
        /// </summary>
        public AiSkCompare Compare { get; set; }
        public int New { get; set; }               // ظهر الان ولم يكن في الماضي
        public int Ongoing { get; set; }           // موجود في الحالين
        public int Gone { get; set; }              // كان وزال الان
        //  عناصر زالت منذ التحليل السابق.
        public List<AiSkGone> Resolved { get; set; } = new List<AiSkGone>();
        // سجل كل التحاليل الماضية، للرجوع الى اي تحليل سابق.
        public List<AiSkRunLog> History { get; set; } = new List<AiSkRunLog>();
    }

    //…<حفظ اعدادات المستخدم>…………………………………………………………
    public class AiSkSetting
    {
        public string Key { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Keys use the default string comparer, which is ordinal and case-sensitive, so a key that
        /// differs only in case becomes a separate entry.
        /// </summary>
        public Dictionary<string, double> Params { get; set; } = new Dictionary<string, double>();
    }

    //…<حكم المستخدم على عنصر>………………………………………………………
    public class AiSkFeedback
    {
        public string Skill { get; set; }
        public string ItemKey { get; set; }
        /// <summary>
        /// Like AiSkFinding.Verdict, this is a plain int, and it reads as 0 when the sender leaves
        /// it out.
        /// </summary>
        public int Verdict { get; set; }
        public double Impact { get; set; }
        public string Note { get; set; }
        public string Entity { get; set; }
        public string Group { get; set; }
    }
}
