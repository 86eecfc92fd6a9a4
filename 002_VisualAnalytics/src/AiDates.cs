/*
 * Turns dates typed as free text into a DateTime and builds date text for messages and reports.
 * Parse first passes the text through Normalize, which maps Arabic-Indic and Extended Arabic-Indic
 * digits to ASCII, drops direction marks and tatweel, folds letter variants and rewrites two-word
 * month names, so later steps see one spelling per month. The text is then split into number and
 * word tokens. MonthOf resolves the words, and the count and lengths of the numbers choose a
 * year/month/day rule, with Pair settling the order of day and month. ReqDate and CheckOrder serve
 * the From/To boxes and throw AiDateException with messages built from OrderName, Example, Long
 * and Clip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Visual.Analytics
{
    /// <summary>
    /// Reads dates typed as free text (digits, Arabic or English month names, Arabic-Indic digits)
    /// and the From/To date boxes, checks their order, and formats dates for reports in Arabic or English.
    /// </summary>
    public static class AiDate
    {
        /// <summary>
        /// This is fixed at true, so Pair, Example and OrderName all use month/day/year and never
        /// reach their day-first branches.
        /// </summary>
        public static readonly bool MonthFirst = true;

        /// <summary>
        /// Long indexes these arrays by Month - 1, so both must keep exactly 12 entries in calendar
        /// order.
        /// </summary>
        public static readonly string[] MonthsAr = { "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو", "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر" };
        public static readonly string[] MonthsEn = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        /// <summary>
        /// MonthOf matches these by prefix, so "sep" and "september" both give 9. They must stay
        /// lowercase because Normalize lowercases the input.
        /// </summary>
        readonly static string[] MonthsEnFull = { "january", "february", "march", "april", "may", "june", "july", "august", "september", "october", "november", "december" };

        /// <summary>
        /// Lookups are ordinal against normalized text, so each key must already be in the folded
        /// form that Normalize produces.
        /// </summary>
        static readonly Dictionary<string, int> ArMonth = BuildArMonths();
        /// <summary>
        /// These words are dropped while tokenizing, so "11th of March" reduces to 11 plus a month.
        /// Any other word that is not a month makes Parse fail.
        /// </summary>
        static readonly string[] Ignored = { "st", "nd", "rd", "th", "of", "م" };

        static Dictionary<string, int> BuildArMonths()
        {
            var m = new Dictionary<string, int>(StringComparer.Ordinal);
            // Splits a space-separated list and maps every spelling in it to the same month. A
            // repeated spelling would overwrite the earlier month.
            Action<int, string> add = (mo, names) => { foreach (var n in names.Split(' ')) m[n] = mo; };
            add(1,  "يناير جانفي");
            add(2,  "فبراير فبرير شباط فيفري");
            add(3,  "مارس اذار");
            add(4,  "ابريل نيسان افريل");
            add(5,  "مايو ماي ايار");
            add(6,  "يونيو يونيه حزيران جوان");
            add(7,  "يوليو يوليه تموز يوليوز جويليه جويلية");
            add(8,  "اغسطس اب غشت اوت");
            add(9,  "سبتمبر ايلول شتنبر");
            add(10, "اكتوبر");
            add(11, "نوفمبر نونبر");
            add(12, "ديسمبر دجنبر");
            return m;
        }

        /// <summary>
        /// When Ok is false the other fields keep their defaults. Ambiguous is true only when two
        /// numbers could each be the month and differ.
        /// </summary>
        public sealed class Result
        {
            public bool Ok { get; set; }
            public DateTime Date { get; set; }
            public bool Ambiguous { get; set; }
        }

        /// <summary>yyyy-MM-dd, invariant culture.</summary>
        public static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        /// <summary>11 مارس 2026 / 11 Mar 2026, in the requested language.</summary>
        public static string Long(DateTime d, bool ar)
        {
            return d.Day.ToString(CultureInfo.InvariantCulture) + " "
                 + (ar ? MonthsAr[d.Month - 1] : MonthsEn[d.Month - 1])
                 + " " + d.Year.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The order both messages use when sample dates are needed.</summary>
        public static string Example()
        {
            return MonthFirst ? "11/30/2026" : "30/11/2026";
        }

        public static string OrderName(bool ar)
        {
            return ar ? (MonthFirst ? "شهر/يوم/سنة" : "يوم/شهر/سنة") : (MonthFirst ? "month/day/year" : "day/month/year");
        }

        // -------- free text --------

        /// <summary>refYear is used when the text names a month but no year.</summary>
        public static Result Parse(string text, int refYear)
        {
            // res stays Ok=false and is returned unchanged on every rejection path.
            var res = new Result();
            string s = Normalize(text);
            if (s.Length == 0) return res;

            var nums = new List<string>();
            int mo = 0, moCount = 0;
            // Only digit runs and runs of Latin or Arabic letters become tokens. Separators such
            // as '/', '-', '.', ',' and spaces are skipped, so "30-11-2026" and "30 11 2026" give
            // the same tokens.
            foreach (Match t in Regex.Matches(s, @"[0-9]+|[a-zء-ي]+"))
            {
                string w = t.Value;
                if (Char.IsDigit(w[0])) { nums.Add(w); continue; }
                if (Array.IndexOf(Ignored, w) >= 0) continue;
                int m = MonthOf(w);
                if (m == 0) return res;               // unknown word
                mo = m; moCount++;
            }
            // Two month words, as in "March April", are rejected rather than resolved.
            if (moCount > 1) return res;

            int y, mm, d;
            bool amb = false;

            if (mo > 0)
            {
                // With a month word and one number, that number is the day and refYear supplies
                // the year. For example, "11 March" with refYear 2026 gives 2026-03-11.
                if (nums.Count == 1) { d = Int(nums[0]); y = refYear; }
                else if (nums.Count == 2)
                {
                    int a = Int(nums[0]), b = Int(nums[1]);
                    // A value with three or more digits, or above 31, is the year, so "2026 March
                    // 11" and "11 March 2026" both give day 11. Otherwise the first number is the
                    // day, so "5 Mar 26" gives 5 March 2026 after the two-digit step below.
                    if (nums[0].Length >= 3 || a > 31) { y = a; d = b; } else { d = a; y = b; }
                }
                else return res;
                mm = mo;
            }
            else if (nums.Count == 1 && nums[0].Length == 8)
            {
                // A leading 19 or 20 that forms a valid yyyyMMdd wins, as in "20261130". Otherwise
                // the first four digits go through Pair and the last four are the year, so
                // "11302026" gives 30 Nov 2026.
                string s8 = nums[0];
                if ((s8.StartsWith("19", StringComparison.Ordinal) || s8.StartsWith("20", StringComparison.Ordinal)) && Valid(Int(s8.Substring(0, 4)), Int(s8.Substring(4, 2)), Int(s8.Substring(6, 2))))
                { y = Int(s8.Substring(0, 4)); mm = Int(s8.Substring(4, 2)); d = Int(s8.Substring(6, 2)); }
                else if (Pair(Int(s8.Substring(0, 2)), Int(s8.Substring(2, 2)), out mm, out d, out amb))
                    y = Int(s8.Substring(4, 4));
                else return res;
            }
            else if (nums.Count == 3)
            {
                // The year-first form is read as y/m/d. Month and day are swapped only when the
                // middle value cannot be a month and the last can, so 2026/30/11 gives 30 Nov.
                if (nums[0].Length == 4) { y = Int(nums[0]); mm = Int(nums[1]); d = Int(nums[2]); if (mm > 12 && d <= 12) { int tmp = mm; mm = d; d = tmp; } }
                else if (nums[2].Length == 4 || nums[2].Length == 2)
                {
                    // The last token is the year when it has two or four digits, and the first two
                    // numbers go through Pair.
                    y = Int(nums[2]);
                    if (!Pair(Int(nums[0]), Int(nums[1]), out mm, out d, out amb)) return res;
                }
                else return res;
            }
            else if (nums.Count == 2)
            {
                // Two bare numbers take refYear, so "11/30" gives 30 Nov of that year.
                y = refYear;
                if (!Pair(Int(nums[0]), Int(nums[1]), out mm, out d, out amb)) return res;
            }
            else return res;

            // Two-digit years are read as 20xx, so 26 becomes 2026. Valid then rejects
            // out-of-range parts, including int.MaxValue from Int.
            if (y < 100) y += 2000;
            if (!Valid(y, mm, d)) return res;

            return new Result { Ok = true, Date = new DateTime(y, mm, d), Ambiguous = amb };
        }

        // first/second of the pair; both values fit a month → the configured order decides, ambiguous.
        static bool Pair(int p, int q, out int mo, out int d, out bool amb)
        {
            amb = false;
            // Traces: (30, 11) gives day 30, month 11, not ambiguous. (3, 4) gives month 3, day 4,
            // ambiguous. (5, 5) is not ambiguous because the order does not matter. (13, 14)
            // fails.
            if (p > 12 && q <= 12) { d = p; mo = q; return true; }
            if (q > 12 && p <= 12) { mo = p; d = q; return true; }
            if (p <= 12 && q <= 12)
            {
                if (MonthFirst) { mo = p; d = q; } else { d = p; mo = q; }
                amb = p != q;
                return true;
            }
            mo = d = 0;
            return false;
        }

        static int MonthOf(string w)
        {
            int m;
            if (ArMonth.TryGetValue(w, out m)) return m;
            // Latin words need at least three letters, so "ma" and "ju" match nothing. "mar"
            // returns March as the first prefix match. Arabic words skip this loop because their
            // first character is not a-z.
            if (w.Length >= 3 && w[0] >= 'a' && w[0] <= 'z')
                for (int i = 0; i < 12; i++)
                {
                    if (MonthsEnFull[i].StartsWith(w, StringComparison.Ordinal) || (i == 8 && w == "sept")) return i + 1;
                }
            return 0;
        }

        static bool Valid(int y, int m, int d)
        {
            // Applies the same 20xx rule as Parse, so it gives the same answer before or after
            // Parse's own step. DaysInMonth rejects dates such as 30 February.
            if (y < 100) y += 2000;
            return y >= 1900 && y <= 2100 && m >= 1 && m <= 12 && d >= 1 && d <= DateTime.DaysInMonth(y, m);
        }

        /// <summary>
        /// Text that is non-numeric or longer than nine digits yields int.MaxValue, which later
        /// fails range checks instead of throwing. NumberStyles.None rejects signs and spaces.
        /// </summary>
        static int Int(string s) { int r; return s.Length <= 9 && int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out r) ? r : int.MaxValue; }

        static string Normalize(string text)
        {
            var sb = new StringBuilder((text ?? "").Length);
            foreach (char ch in text ?? "")
            {
                // Both digit ranges are shifted to ASCII by their offset from their zero
                // character.
                if (ch >= '٠' && ch <= '٩') sb.Append((char)('0' + ch - '٠'));
                else if (ch >= '۰' && ch <= '۹') sb.Append((char)('0' + ch - '۰'));
                else if (ch == '\u200E' || ch == '\u200F' || ch == '\u061C' || ch == '\u0640' || (ch >= '\u202A' && ch <= '\u202E') || (ch >= '\u2066' && ch <= '\u2069')) { }
                else if (ch == 'أ' || ch == 'إ' || ch == 'آ' || ch == '\u0671') sb.Append('ا');
                else if (ch == 'ى') sb.Append('ي');
                else if (ch == 'ة') sb.Append('ه');
                else sb.Append(Char.ToLowerInvariant(ch));
            }
            // The rewrites run after folding, so their patterns need only plain alef. They must
            // run before tokenizing, because the two-word forms are not keys in ArMonth.
            string keepThis = sb.ToString().Trim();
            keepThis = Regex.Replace(keepThis, "كانون\\s*(ال)?ثاني", "يناير");
            keepThis = Regex.Replace(keepThis, "كانون\\s*(ال)?اول", "ديسمبر");
            keepThis = Regex.Replace(keepThis, "تشرين\\s*(ال)?اول", "اكتوبر");
            keepThis = Regex.Replace(keepThis, "تشرين\\s*(ال)?ثاني", "نوفمبر");
            return keepThis;
        }

        /// <summary>
        /// Reads one date box (From/To): empty returns false, yyyy-MM-dd is accepted,
        /// anything else throws with a message naming the box and the expected order.
        /// </summary>
        public static bool ReqDate(string s, bool ar, bool isFrom, out DateTime d)
        {
            // d is DateTime.MinValue whenever the method returns false.
            d = DateTime.MinValue;
            string t = (s ?? "").Trim();
            if (t.Length == 0) return false;
            // Only exact yyyy-MM-dd is accepted, within the same 1900–2100 range as Valid. Free
            // text such as "11/30/2026" throws here rather than going through Parse.
            if (DateTime.TryParseExact(t, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) && d.Year >= 1900 && d.Year <= 2100) return true;
            string which = isFrom ? (ar ? "«من تاريخ»" : "\"From\"") : (ar ? "«إلى تاريخ»" : "\"To\"");
            throw new AiDateException(ar
                ? "التاريخ في " + which + " غير مفهوم: «\u200E" + Clip(t) + "». اكتبه " + OrderName(true) + " مثل \u200E" + Example() + "، أو اختره من التقويم."
                : "The " + which + " date is not understood: \"" + Clip(t) + "\". Type it as " + OrderName(false) + ", e.g. " + Example() + ", or pick it from the calendar.");
        }

        /// <summary>
        /// Throws when «From» is after «To». Same-day From=To is not an error.
        /// </summary>
        public static void CheckOrder(DateTime from, DateTime to, bool ar)
        {
            // Only the date parts are compared, so times of day never cause this error.
            if (from.Date <= to.Date) return;
            throw new AiDateException(ar
                ? "«من تاريخ» (" + Long(from, true) + ") بعد «إلى تاريخ» (" + Long(to, true) + "). صحّح أحدهما."
                : "\"From\" (" + Long(from, false) + ") is after \"To\" (" + Long(to, false) + "). Correct one of them.");
        }

        /// <summary>
        /// Input longer than 40 characters is cut to 40 characters plus an ellipsis.
        /// </summary>
        static string Clip(string s) { return s.Length <= 40 ? s : s.Substring(0, 40) + "…"; }
    }

    /// <summary>
    /// Because this derives from ArgumentException, handlers for that type also catch it. The
    /// message text is written to be shown to the user.
    /// </summary>
    public sealed class AiDateException : ArgumentException
    {
        public AiDateException(string message) : base(message) { }
    }
}
