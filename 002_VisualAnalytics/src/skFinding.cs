using System.Collections.Generic;
namespace Visual.Analytics
{
    public class AiSkFinding
    {
        public int Id { get; set; }
        public string Skill { get; set; }
        public string SkillName { get; set; }
        public string Area { get; set; }
        public string Sev { get; set; }             // critical / warn / info
        public string Subject { get; set; }
        public string Code { get; set; }
        public string Text { get; set; }
        public double Impact { get; set; }
        public double Score { get; set; }           // درجة تقدير من 0 الى 100
        /// <summary>
        /// AiSkFixReq and AiSkFeedback carry an ItemKey too, so this value must stay the same
        /// across runs for one item.
        /// </summary>
        public string ItemKey { get; set; }         // المفتاح المستقر للبند
        /// <summary>
        /// Verdict is kept as a plain int, so a finding with no verdict yet reads as 0 unless the
        /// sender writes one.
        /// </summary>
        public int Verdict { get; set; }             // الحكم
        public string VerdictBy { get; set; }
        public string VerdictDate { get; set; }
        public bool Hidden { get; set; }
        public bool Back { get; set; }               // اعادة بعد اخفاء
        public string Entity { get; set; }          // فاتورة / فترة بدلا من بند
        public string Group { get; set; }           // مجموعة الفاتورة
        public bool Measured { get; set; }
        public string Why { get; set; }             // لماذا ظهر
        /// <summary>
        /// Facts starts empty, so a finding without numbered facts still serialises as an array.
        /// </summary>
        public List<AiSkFact> Facts { get; set; } = new List<AiSkFact>();   // ارقام مرقمة
        /// <summary>
        /// Fix has no default and is null when a finding offers no direct action, so check it
        /// before building a fix request.
        /// </summary>
        public AiSkFix Fix { get; set; }             // حل مباشر

        //  دليل الاستمرار: هل هذا البند جديد في هذا التحليل او كان موجودا قبله.
        public bool IsNew { get; set; }
        /// <summary>
        /// Since and VerdictDate are text, not dates, so sorting or comparing them depends on the
        /// format the sender writes.
        /// </summary>
        public string Since { get; set; }           // تاريخ اول ظهور
        /// <summary>
        /// Compare this with Impact to see how the risk moved since the item first showed; for
        /// example, FirstImpact 1200 and Impact 1500 means it grew by 300.
        /// </summary>
        public double FirstImpact { get; set; }     // قيمة الخطر عند اول ظهور لنقارن معها
    }

    //…<حل مباشر معتمد>……………………………………………………………………………
    public class AiSkFix
    {
       public string Kind { get; set; }          // sugClose / sugMerge / sugReparent
       public int Aid { get; set; }
       public int ToParent { get; set; }         // الى حساب موجود
       public int ToFinal { get; set; }          // او الى حساب ختامي
    }

    //…<طلب معالجة واحدة أو معاينتها>……………………………………………………………………
    public class AiSkFixReq
    {
        public string Kind { get; set; }         // sugClose / sugMerge / sugReparent / sugReclass
        public int Aid { get; set; }
        public int Parent { get; set; }          // المختار من القائمة
        /// <summary>
        /// The default is -1 rather than 0, so a request that never names a final account can be
        /// told apart from one that sends 0.
        /// </summary>
        public int Final { get; set; } = -1;     // ختامي إن وجد
        public int SugParent { get; set; }       // الاقتراح الذي عُرض للإدارة… لنعرف ما
        public int SugFinal { get; set; }        // غيّرته الإدارة فعلا
        public int Renumber { get; set; } = -1;  // -1 يعني بحسب رغبة الإدارة… 0 لا… 1 نعم
        public string ItemKey { get; set; }      // المفتاح المستقر للبند
        public string Sig { get; set; }          // توقيع الشجرة وقت العرض
    }

    //…<خيارات الحساب الناتج>……………………………………………………………………………
    public class AiSkFixOpt
    {
        public int Id { get; set; }
        public string Text { get; set; }
        public string Group { get; set; }
        public bool Sug { get; set; }            // اقتراح النظام
    }

    //…<معاينة تظهر للإدارة قبل المعالجة>…………………………………………………………
    public class AiSkFixPreview
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string Kind { get; set; }
        public int Aid { get; set; }
        public string Account { get; set; }
        public string FromPath { get; set; }     // المصدر
        public string ToPath { get; set; }       // الهدف لتعرف الإدارة أين يذهب
        public int Parent { get; set; }
        /// <summary>
        /// This uses the same -1 default as Final in AiSkFixReq, so a preview that picks no final
        /// account does not read as account 0.
        /// </summary>
        public int Final { get; set; } = -1;
        public List<AiSkFixOpt> Parents { get; set; } = new List<AiSkFixOpt>();
        public List<AiSkFixOpt> Finals { get; set; } = new List<AiSkFixOpt>();
        public bool CanRenumber { get; set; }
        public bool Renumber { get; set; }
        public string NewNo { get; set; }
        public string RenumberText { get; set; }
        public string Blocked { get; set; }      // سبب المنع
        public int Rows { get; set; }            // ما يتأثر فعلا
        /// <summary>
        /// Sig has the same name as in AiSkFixReq, where it is the tree signature taken when the
        /// preview is shown.
        /// </summary>
        public string Sig { get; set; }
        public List<string> Changes { get; set; } = new List<string>();   // ما يتغير بالنص
    }

    public class AiSkFixResult
    {
        public bool Ok { get; set; }
        public bool Applied { get; set; }
        public string Message { get; set; }
        public int Rows { get; set; }
        /// <summary>
        /// Preview has no default and may be null, so read it only after checking it exists.
        /// </summary>
        public AiSkFixPreview Preview { get; set; }
    }

    //…<عنصر اختفى منذ التحليل السابق>……………………………………………………………
    public class AiSkGone
    {
       public string Skill { get; set; }
       public string SkillName { get; set; }
       public string Area { get; set; }
       public string Subject { get; set; }
       public string Code { get; set; }
       public string Sev { get; set; }
       public double Impact { get; set; }          // قيمته عند اخر ظهور
       public string Since { get; set; }           // اول ظهور
       public string GoneDate { get; set; }        // متى اختفى
    }

    //…<سطر من سجل التحاليل الماضية>……………………………………………………………………
    public class AiSkRunLog
    {
        public string Date { get; set; }
        public string User { get; set; }
        public string To { get; set; }              // تاريخ حتى وقت التحليل
        public int Total { get; set; }
        public int Critical { get; set; }
        public double Impact { get; set; }
        public int New { get; set; }                // جديد عن الماضي
        public int Gone { get; set; }               // اختفى عنه
    }

    //…<مقارنة واضحة مع تحليل ماضي>……………………………………………………………………
    public class AiSkCompare
    {
        public string Date { get; set; }            // تاريخ التحليل الماضي
        public string User { get; set; }
        public int Total { get; set; }
        public double Impact { get; set; }
        public int New { get; set; }                // ظهر الان
        public int Gone { get; set; }               // كان وزال الان
        public int Ongoing { get; set; }            // موجود فيهما
    }
}
