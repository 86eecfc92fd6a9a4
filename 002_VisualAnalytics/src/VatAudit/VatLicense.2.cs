/*
 * Maps subscription product flags and plan codes to keys, display names and refusal messages, each
 * text method taking an ar flag that picks Arabic or English. VatStages treats a subscription's
 * products as a bit mask of five single-bit flags, walks them in the fixed Order for display, and
 * uses the Legacy set when no mask is stored. VatPlan does the same for plan codes and builds the
 * message for a per-return subscription used outside its period.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// Which products a subscription includes, as a bit mask.
    /// </summary>
    public static class VatStages
    {
        public const int Daily = 1;
        public const int New = 2;
        public const int Past = 4;
        public const int File = 8;
        public const int Upload = 16;
        /// <summary>
        /// Legacy is every flag except Upload, 15; All adds Upload for 31.
        /// </summary>
        public const int Legacy = Daily | New | Past | File;
        public const int All = Daily | New | Past | File | Upload;

        /// <summary>What appears, and in what order.</summary>
        public static readonly int[] Order = { Daily, Upload, New, Past, File };

        /// <summary>A missing value grants the legacy set of products.</summary>
        public static int Effective(int? stages) { return stages ?? Legacy; }

        /// <summary>
        /// Matches only a single flag; a combined mask such as Legacy falls to default and yields
        /// an empty string, as does Name below.
        /// </summary>
        public static string Key(int s)
        {
            switch (s)
            {
                case Daily: return "daily";
                case New: return "new";
                case Past: return "past";
                case File: return "file";
                case Upload: return "upload";
                default: return "";
            }
        }

        public static string Name(int s, bool ar)
        {
            switch (s)
            {
                case Daily: return ar ? "المراقبة اليومية" : "Daily check";
                case New: return ar ? "الإقرار الجديد" : "New return";
                case Past: return ar ? "الإقرارات السابقة" : "Previous returns";
                case File: return ar ? "ملف الهيئة" : "ZATCA file";
                case Upload: return ar ? "رفع الفواتير" : "Invoice upload";
                default: return "";
            }
        }

        /// <summary>
        /// The message that names the given services as not enabled in the subscription.
        /// </summary>
        public static string Refusal(int stages, bool ar)
        {
            // Keeps each flag of Order that is fully set in stages, e.g. stages 10 (New|File)
            // gives New return and ZATCA file, joined with or; stages 0 leaves the list empty and
            // the message begins with no name.
            var got = (from s in Order where (stages & s) == s select Name(s, ar)).ToList();
            var joined = string.Join(ar ? " أو " : " or ", got);
            return ar
                ? "«" + joined + "» غير مفعّل في اشتراككم. لتفعيله تواصل مع مزوّد الخدمة."
                : joined + " is not enabled in your subscription. Contact your provider to enable it.";
        }

        /// <summary>The keys of the products a subscription includes.</summary>
        public static List<string> Keys(int? stages)
        {
            var on = Effective(stages);
            // With null stages this yields daily, new, past, file, never upload.
            return (from s in Order where (@on & s) == s select Key(s)).ToList();
        }
    }

    public static class VatPlan
    {
        public const int Return = 1;
        public const int Month = 2;
        public const int Quarter = 3;
        public const int Year = 4;

        public static string Key(int? p)
        {
            // A null plan becomes 0, which no constant uses, so it returns the empty key.
            switch (p ?? 0)
            {
                case Return: return "return";
                case Month: return "month";
                case Quarter: return "quarter";
                case Year: return "year";
                default: return "";
            }
        }

        public static string Name(int? p, bool ar)
        {
            switch (p ?? 0)
            {
                case Return: return ar ? "حسب الإقرار" : "Per return";
                case Month: return ar ? "شهري" : "Monthly";
                case Quarter: return ar ? "ربع سنوي" : "Quarterly";
                case Year: return ar ? "سنوي" : "Yearly";
                default: return "";
            }
        }

        /// <summary>
        /// A missing date yields empty text, leaving a gap in the period message.
        /// </summary>
        static string D(DateTime? d) { return d.HasValue ? d.Value.ToString("yyyy-MM-dd") : ""; }

        /// <summary>
        /// Reads only the license's ReturnFrom and ReturnTo to state the covered period.
        /// </summary>
        public static string OutOfPeriod(VatLicense l, bool ar)
        {
            return ar
                ? "اشتراككم حسب الإقرار للفترة من " + D(l.ReturnFrom) + " إلى " + D(l.ReturnTo) + "، والتدقيق متاح لبيانات هذه الفترة وحدها. لفترة أخرى تحتاج إلى اشتراك لها أو اشتراك شهري أو ربع سنوي أو سنوي."
                : "Your per-return subscription covers " + D(l.ReturnFrom) + " to " + D(l.ReturnTo) + ", and auditing is available for that period's data only. Another period needs its own subscription, or a monthly, quarterly or yearly one.";
        }
    }
}
