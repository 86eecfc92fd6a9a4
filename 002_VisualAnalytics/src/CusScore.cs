/*
 * Plain data holders for a customer rating. CusRateResult carries the filter, the customer's
 * score, grade and Rank among Count customers, and lists of CusRateMetric scoring components,
 * CusRateNote remarks, recommendation strings and CusRateRow entries for the compared customers.
 * No type computes anything: Score, Grade and each row's Rank are set by the producer, and each
 * list starts empty per instance.
 */
using System.Collections.Generic;

namespace Visual.Analytics
{
    // ===== Customer rating =====

    // النتيجة
    public sealed class CusRateResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public int Aid { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public int Branch { get; set; }
        public bool ShowProfit { get; set; }
        public bool Rated { get; set; }

        /// <summary>
        /// Rank and Count start at zero, which is also the int default, so a result left unfilled
        /// reports rank 0 of 0.
        /// </summary>
        public int Rank { get; set; } = 0;
        public int Count { get; set; } = 0;

        /// <summary>
        /// The 0..100 range is not enforced. Any double can be stored in Score.
        /// </summary>
        public double Score { get; set; }     // 0..100 من 100
        public string Grade { get; set; }     // A+ .. F
        public string GradeText { get; set; } // ممتاز..ضعيف
        public double Better { get; set; }
        public List<CusRateMetric> Metrics { get; set; } = new List<CusRateMetric>();
        public List<CusRateNote> Notes { get; set; } = new List<CusRateNote>();
        public List<string> Recs { get; set; } = new List<string>();
        public List<CusRateRow> Customers { get; set; } = new List<CusRateRow>();
    }

    // ملاحظة وصفية مفسّرة (ليست نقطة في الدرجة)
    public sealed class CusRateNote
    {
        public string Sev { get; set; } // info | good | warn | bad
        public string Text { get; set; }
    }

    public sealed class CusRateMetric
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Hint { get; set; }
        /// <summary>
        /// Weight, Value, All, Pct and Points are independent. Nothing here derives Points from
        /// Weight and Pct or checks the weights across metrics.
        /// </summary>
        public double Weight { get; set; }
        public double Value { get; set; }
        public double All { get; set; }
        public double Pct { get; set; }
        public double Points { get; set; }
        public string Level { get; set; }
        public string LevelText { get; set; }
        public bool LowerBetter { get; set; }
        public string Fmt { get; set; }
        /// <summary>
        /// Na and Hidden are separate flags, and no relation between them is enforced here.
        /// </summary>
        public bool Na { get; set; }
        public bool Hidden { get; set; }
    }

    public sealed class CusRateRow
    {
        public int Rank { get; set; }
        public int Aid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public double Score { get; set; }
        public string Grade { get; set; }
        public string GradeText { get; set; }
        /// <summary>
        /// Me is a plain flag. Nothing here guarantees that exactly one row is marked or that it
        /// matches CusRateResult.Aid.
        /// </summary>
        public bool Me { get; set; }
        public double Net { get; set; }
        public double Profit { get; set; }
        public double Margin { get; set; }
        public int Invoices { get; set; }
        public int Days { get; set; }
        public double RetPct { get; set; }
        public double Balance { get; set; }
        public double Dso { get; set; }
    }
}
