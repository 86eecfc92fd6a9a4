/*
 * Turns a finished reconciliation into three things: an advice object weighing what the
 * differences point at, an Arabic reply letter with its subject line, and a workbook of summary
 * and detail sheets. All three read the same ReconSummary, whose Counts and Effects arrays are
 * indexed by category number 1 to 9 and whose totals (FileAsGiven, OurForFile, OurInRange,
 * MissingFromFile) supply the money figures. The letter and the workbook list categories in the
 * same order, duplicates first, then positive credit notes, then amount differences. CategoryName
 * and KindName are shared by the letter-free workbook and by callers, so one number maps to one
 * label everywhere. No call depends on another having run first; each takes the result as it
 * stands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Visual.Analytics.VatAudit
{
    // The reply to ZATCA's VAT audit, written from the reconciliation the program
    // itself produced. Nothing here reads the database: the report is the
    // reconciliation that has been run, the input is who is writing and to whom.
    //
    // Every figure is decimal, so every sum and every difference is exact.
    public static class VatAuditReply
    {
        /// <summary>
        /// Maps a reconciliation category number to its label in Arabic or English; 0 and anything
        /// outside 1 to 9 give an empty string, which the workbook then shows as a blank reason
        /// cell.
        /// </summary>
        public static string CategoryName(int c, bool ar)
        {
            switch (c)
            {
                case 1: return ar ? "مطابق"                          : "Matched";
                case 2: return ar ? "فرق مبلغ"                       : "Amount difference";
                case 3: return ar ? "إشعار دائن بمبلغ موجب"          : "Credit note with a positive amount";
                case 4: return ar ? "مكرر في الملف"                  : "Duplicate in the file";
                case 5: return ar ? "غير موجود في أرشيفنا"           : "Not in our archive";
                case 6: return ar ? "مرفوض وفق إيصالاتنا"            : "Rejected per our receipts";
                case 7: return ar ? "رقم ضريبي آخر"                  : "Another VAT number";
                case 8: return ar ? "مقبول لدينا وغائب عن الملف"     : "Accepted by us, missing from the file";
                case 9: return ar ? "بلا معرّف فريد ولا رقم مطابق"    : "No UUID and no matching number";
                default: return "";
            }
        }

        /// <summary>
        /// Maps a document kind (1 invoice, 2 credit note, 3 debit note) to its label; an unknown
        /// kind, such as a line with no signed document of ours, gives an empty cell.
        /// </summary>
        public static string KindName(int k, bool ar)
        {
            switch (k)
            {
                case 1: return ar ? "فاتورة"       : "Invoice";
                case 2: return ar ? "إشعار دائن"    : "Credit note";
                case 3: return ar ? "إشعار مدين"    : "Debit note";
                default: return "";
            }
        }

        /// <summary>
        /// Picks an Arabic count phrase: 1 and 2 return the word alone with no digits, otherwise
        /// the number is prefixed and the ending follows the last two digits, so 5 and 103 take few
        /// while 0, 11 and 250 take many.
        /// </summary>
        static string N(int n, string one, string two, string few, string many)
        {
            if (n == 1) return one;
            if (n == 2) return two;
            int m = n % 100;
            return n.ToString(CultureInfo.InvariantCulture) + " " + (m >= 3 && m <= 10 ? few : many);
        }
        /// <summary>
        /// Fills N with the forms for "line"; for example, 7 file rows read as "7" followed by the
        /// few form.
        /// </summary>
        static string Lines(int n)  { return N(n, "سطر واحد", "سطران", "أسطر", "سطراً"); }
        /// <summary>
        /// Formats money with thousands separators and two decimals regardless of the machine's
        /// culture, so 1234.5 prints as 1,234.50 and -0.3 as -0.30.
        /// </summary>
        static string M(decimal d)  { return d.ToString("#,##0.00", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Only "vat" and "total" are recognised; any other basis, null included, is described as
        /// amounts before tax.
        /// </summary>
        static string BasisAr(string basis)
        {
            return basis == "vat" ? "الضريبة" : basis == "total" ? "المبالغ شاملة الضريبة" : "المبالغ قبل الضريبة";
        }

        // ---------------------------------------------------------------------
        // The advice: weigh the reconciliation
        // ---------------------------------------------------------------------
        public static ReplyAdvice Advise(ReconSummary s)
        {
            // Parts starts as an empty list, so a refused or null summary returns Code -1, Diff 0
            // and no parts.
            ReplyAdvice a = new ReplyAdvice();
            if (s == null || s.Refused) { a.Code = -1; return a; }

            // A missing array is replaced by ten zeros so every index below reads as nothing
            // found; a supplied array must still hold at least ten entries.
            int[] k = s.Counts ?? new int[10];
            decimal[] e = s.Effects ?? new decimal[10];
            // Positive when the file nets more than the accepted documents it names, for example
            // 10,500.00 given against 10,000.00 ours gives 500.00.
            a.Diff = s.FileAsGiven - s.OurForFile;

            // Each call appends one part, so the order of the calls below is the order the caller
            // receives: verify, then ours, then file, then info.
            Action<string, string, int, int, int, decimal, decimal> put =
                (key, side, sev, cat, n, amt, amt2) => a.Parts.Add(new AdvicePart {
                    Key = key, Side = side, Severity = sev,
                    Category = cat, Count = n, Amount = amt, Amount2 = amt2 });

            // What the file nets that the accepted documents do not back.
            if (k[5] > 0) put("miss", "verify", 1, 5, k[5], e[5], 0m);
            // Severity 1 marks the lines whose origin is in doubt; these same three categories
            // later force Code 2.
            if (k[7] > 0) put("trn",  "verify", 1, 7, k[7], e[7], 0m);
            if (k[9] > 0) put("nokey", "verify", 1, 9, k[9], e[9], 0m);

            // Something of ours the file does not carry, or that carries nothing of ours.
            if (k[6] > 0) put("rej", "ours", 2, 6, k[6], e[6], 0m);
            // Reuses category 4 with a zero amount, because the effect of the duplicates is
            // already carried by the "dup" part.
            if (s.DupWeSentTwice > 0)
                put("dupours", "ours", 2, 4, s.DupWeSentTwice, 0m, 0m);
            // Only on a VAT basis with a period: books and accepted documents in range must differ
            // by at least 0.05; this part has Category 0 and Count 0, and Amount holds the books
            // figure while Amount2 holds ours.
            if (s.Basis == "vat" && !string.IsNullOrEmpty(s.DateFrom) && Math.Abs(s.BooksInRange - s.OurInRange) >= 0.05m)
                put("books", "ours", 2, 0, 0, s.BooksInRange, s.OurInRange);

            // Lines they changed or sent in our name.
            if (k[2] > 0) put("amt", "file", 3, 2, k[2], e[2], 0m);
            if (k[4] > 0) put("dup", "file", 3, 4, k[4], e[4], 0m);
            if (k[3] > 0) put("crn", "file", 3, 3, k[3], e[3], 0m);
            // Matched lines still report their rounding drift once it reaches one halala, whatever
            // their count.
            if (Math.Abs(e[1]) >= 0.01m) put("penny", "file", 3, 1, k[1], e[1], 0m);

            // Our records the file does not carry.
            if (k[8] > 0) put("absent", "info", 3, 8, k[8], s.MissingFromFile, 0m);

            // Any line not in our archive, under another VAT number or without a usable key makes
            // the whole reply one to verify.
            bool refuse = k[5] + k[7] + k[9] > 0;
            // A total gap of 0.05 or more, or any amount, credit-note, duplicate or rejected line,
            // asks for a look; rounding alone under 0.05 and absent documents do not.
            bool think = Math.Abs(a.Diff) >= 0.05m || k[2] + k[3] + k[4] + k[6] > 0;
            // Refuse wins over think, so a summary with both a category 5 line and an amount
            // difference yields 2.
            a.Code = refuse ? 2 : think ? 1 : 0;
            return a;
        }

        // ---------------------------------------------------------------------
        // The Arabic letter and the workbook
        // ---------------------------------------------------------------------
        public static Output BuildAr(ReconResult r, Input inp)
        {
            // Reads the summary straight from the result and, unlike Advise, does not guard
            // against null arrays, so Counts and Effects must hold ten entries here.
            ReconSummary s = r.Summary;
            string basis  = BasisAr(s.Basis);
            // Without a start date the period phrase is empty and every later check on
            // period.Length drops it from subject and body.
            string period = !string.IsNullOrEmpty(s.DateFrom) ? "عن الفترة من " + s.DateFrom + " إلى " + s.DateTo : "";

            // A blank company name falls back to a generic Arabic phrase; the VAT number and
            // ticket are trimmed and may stay empty.
            string co  = string.IsNullOrWhiteSpace(inp.Company) ? "منشأتنا" : inp.Company.Trim();
            string trn = (inp.Trn ?? "").Trim();
            string tkt = (inp.TicketNo ?? "").Trim();

            Output o = new Output();
            // The subject adds the ticket in parentheses and the period only when each is present,
            // so the shortest form ends with the VAT number.
            o.Subject = "الرد على ملاحظة مطابقة الفواتير الإلكترونية للرقم الضريبي " + trn + (tkt.Length > 0 ? " (البلاغ رقم " + tkt + ")" : "") + (period.Length > 0 ? " " + period : "");

            StringBuilder b = new StringBuilder();
            b.AppendLine("السادة هيئة الزكاة والضريبة والجمارك المحترمين،");
            b.AppendLine("السلام عليكم ورحمة الله وبركاته،");
            b.AppendLine();
            b.Append("إشارةً إلى ").Append(tkt.Length > 0 ? "البلاغ رقم " + tkt : "ملاحظتكم")
             .Append(" بخصوص مطابقة الفواتير الإلكترونية المرسلة إلى منصة فاتورة من ").Append(co).Append(" ذات الرقم الضريبي ").Append(trn);
            if (period.Length > 0) b.Append(" ").Append(period);
            // The file's row count goes through Lines so the opening uses the Arabic singular,
            // dual or plural form.
            b.Append("، فقد طابقنا الملف المرسل منكم (").Append(Lines(s.FileRows)).AppendLine(") مع المستندات الموقّعة وإيصالات القبول المحفوظة لدينا لكل مستند، ونوضح ما يلي:");
            b.AppendLine();

            b.AppendLine("أولاً: الملخص");
            b.Append("- مجموع ").Append(basis).Append(" في الملف كما ورد: ").Append(M(s.FileAsGiven)).AppendLine(" ريال.");
            b.Append("- صافي ").Append(basis).Append(" للمستندات نفسها كما قبلتها المنصة وفق إيصالات القبول، بعد احتساب كل مستند مرة واحدة وطرح الإشعارات الدائنة: ").Append(M(s.OurForFile)).AppendLine(" ريال.");
            b.Append("- الفرق: ").Append(M(s.FileAsGiven - s.OurForFile)).AppendLine(" ريال، وتفسيره في البنود التالية.");
            b.AppendLine();

            b.AppendLine("ثانياً: أسباب الفرق");
            // Numbers each reason as it is written; n counts how many were emitted and is checked
            // after the list.
            int n = 0; Action<string> item = t => { b.Append((++n).ToString(CultureInfo.InvariantCulture)).Append(". ").AppendLine(t); };
            // Short aliases for the arrays and for culture-free integer text used inside the
            // reason sentences.
            int[] k = s.Counts; decimal[] e = s.Effects; Func<int, string> L = x => x.ToString(CultureInfo.InvariantCulture);

            if (k[4] > 0)
            {
                string txt = "تكرار المعرّف الفريد (UUID) في الملف: أسطر تحمل معرّفاً ورد في سطر سابق من الملف نفسه، وعددها " + L(k[4]) + "، بأثر " + M(e[4]) + " ريال. المستند الواحد يُحتسب مرة واحدة.";
                // The resent count is told inside the duplicate item rather than as its own
                // number.
                if (s.DupWeSentTwice > 0)
                    txt += " ومنها " + L(s.DupWeSentTwice) + " أُعيد إرسالها إلى المنصة بالمعرّف الفريد نفسه، والمستند المعاد إرساله مستند واحد لا مستندان.";
                item(txt);
            }
            if (k[3] > 0) item("إشعارات دائنة (نوع المستند 381) وردت في الملف بمبالغ موجبة فأُضيفت إلى المجموع بدل طرحها، وعددها " + L(k[3]) + "، بأثر " + M(e[3]) + " ريال. الإشعار الدائن يخفّض المستحق ولا يزيده.");
            if (k[2] > 0) item("مستندات تختلف قيمتها في الملف عن قيمتها في المستند الموقّع المقبول، وعددها " + L(k[2]) + "، بفرق صافٍ " + M(e[2]) + " ريال. القيمة المعتمدة هي الواردة في المستند الموقّع، وتفاصيل كل مستند في الملف المرفق.");
            if (k[5] > 0) item("أسطر لا يقابلها مستند مرسل من منشأتنا بالمعرّف الفريد نفسه، وعددها " + L(k[5]) + "، بأثر " + M(e[5]) + " ريال، ونرجو التحقق من نسبتها إلى رقمنا الضريبي.");
            if (k[6] > 0) item("مستندات لم تقبلها المنصة وفق إيصالاتنا (حالة الرفض)، وعددها " + L(k[6]) + "، بأثر " + M(e[6]) + " ريال، فلا تُحتسب ضمن المقبول.");
            if (k[7] > 0) item("أسطر برقم ضريبي غير رقمنا، وعددها " + L(k[7]) + "، بأثر " + M(e[7]) + " ريال، ونرجو التحقق منها.");
            if (k[9] > 0) item("أسطر بلا معرّف فريد ولا رقم مستند يطابق مستنداتنا، وعددها " + L(k[9]) + "، بأثر " + M(e[9]) + " ريال، ونرجو التحقق منها.");
            // The rounding item appears on the same one-halala threshold Advise uses, independent
            // of the matched count.
            if (Math.Abs(e[1]) >= 0.01m) item("فروق تقريب في الهللات بين القيم في الملف والمستندات الموقّعة مجموعها " + M(e[1]) + " ريال.");
            // When nothing was listed, a single numbered sentence says there is no difference, so
            // the section is never empty.
            if (n == 0) item("لا يوجد فرق بين الملف والمستندات المقبولة لدينا.");
            b.AppendLine();

            // The absent-documents section exists only when category 8 has lines, which is why the
            // next heading's ordinal depends on it.
            if (k[8] > 0)
            {
                b.AppendLine("ثالثاً: مستندات لم ترد في الملف");
                b.Append("مستندات مقبولة لدى المنصة وفق إيصالاتنا خلال الفترة نفسها ولم ترد في الملف، وعددها ").Append(L(k[8])).Append("، وصافي ").Append(basis).Append(" لها ").Append(M(s.MissingFromFile)).AppendLine(" ريال، وتفاصيلها في الملف المرفق.");
                b.AppendLine();
            }
            // Third or fourth, so headings stay consecutive whether or not the absent section was
            // written.
            b.AppendLine(k[8] > 0 ? "رابعاً: الخلاصة" : "ثالثاً: الخلاصة");
            b.Append("صافي ").Append(basis).Append(" الصحيح للمستندات الواردة في الملف ").Append(M(s.OurForFile)).Append(" ريال");
            // The period-wide accepted net is only meaningful with a date range, so it is added
            // only then.
            if (!string.IsNullOrEmpty(s.DateFrom)) b.Append("، وصافي ").Append(basis).Append(" لكل المستندات المقبولة لدى المنصة خلال الفترة وفق سجلاتنا ").Append(M(s.OurInRange)).Append(" ريال");
            b.AppendLine(".");
            b.AppendLine("مرفق ملف Excel بتفاصيل كل سطر: رقم السطر في ملفكم، والمعرّف الفريد، ورقم المستند، وقيمته في ملفكم، وقيمته في المستند الموقّع، وسبب الفرق.");
            b.AppendLine();
            b.AppendLine("نأمل التكرم بمراجعة ما ورد أعلاه وإغلاق الملاحظة، ونحن على استعداد لتزويدكم بأي مستند أو إيضاح إضافي.");
            b.AppendLine();
            b.AppendLine("وتفضلوا بقبول فائق الاحترام والتقدير،");
            b.AppendLine(co);
            // The signature adds the VAT number, contact and phone only when each is non-blank.
            if (trn.Length > 0) b.AppendLine("الرقم الضريبي: " + trn);
            if (!string.IsNullOrWhiteSpace(inp.Contact)) b.AppendLine(inp.Contact.Trim());
            if (!string.IsNullOrWhiteSpace(inp.Phone))   b.AppendLine("الجوال: " + inp.Phone.Trim());

            o.Body = b.ToString();
            return o;
        }

        /// <summary>
        /// Builds one summary sheet and then detail sheets, all right-to-left when ar is true, and
        /// hands the list to VatSheetWriter.Write for the bytes.
        /// </summary>
        public static byte[] Workbook(ReconResult r, Input inp, bool ar)
        {
            ReconSummary s = r.Summary;
            List<VatSheetWriter.Sheet> sheets = new List<VatSheetWriter.Sheet>();

            // -------------------------------------------------------------
            // The summary sheet: the reconciliation's own net, line by line
            // -------------------------------------------------------------
            VatSheetWriter.Sheet sum = new VatSheetWriter.Sheet { Name = ar ? "الملخص" : "Summary", Rtl = ar };
            // A header row of three columns; label rows below leave the count or amount cell null
            // where it does not apply.
            sum.Rows.Add(new object[] { ar ? "البند" : "Item", ar ? "العدد" : "Count", ar ? "المبلغ" : "Amount" });
            sum.Rows.Add(new object[] { ar ? "المنشأة"       : "Company",       inp.Company ?? "", null });
            sum.Rows.Add(new object[] { ar ? "الرقم الضريبي" : "VAT number",    inp.Trn     ?? "", null });
            // The period row appears only when a start date exists, matching the letter.
            if (!string.IsNullOrEmpty(s.DateFrom))
                sum.Rows.Add(new object[] { ar ? "الفترة" : "Period", s.DateFrom + " .. " + s.DateTo, null });
            // In English the basis is shown as its raw code, in Arabic through BasisAr.
            sum.Rows.Add(new object[] { ar ? "أساس المقارنة" : "Basis", ar ? BasisAr(s.Basis) : s.Basis, null });
            // Starts the walk from the file's total down to the accepted net; the rows between are
            // the effects that explain the gap.
            sum.Rows.Add(new object[] { ar ? "مجموع الملف كما ورد" : "File total as given", s.FileRows, s.FileAsGiven });
            // Category 1 is listed only once its rounding reaches a halala; others show when they
            // have a count or a nonzero effect, so a category with lines but zero effect still
            // appears.
            foreach (int c in new int[] { 4, 3, 2, 5, 6, 7, 9, 1 })
                if (c == 1 ? Math.Abs(s.Effects[c]) >= 0.01m : s.Counts[c] > 0 || s.Effects[c] != 0m)
                    sum.Rows.Add(new object[] { (ar ? "ناقص: " : "Less: ") + CategoryName(c, ar), s.Counts[c], s.Effects[c] });
            // The count here is the number of distinct UUIDs, not file rows, since each document
            // counts once.
            sum.Rows.Add(new object[] { ar ? "المقبول لدى المنصة للمستندات نفسها" : "Accepted by ZATCA for the same documents", s.UniqueUuids, s.OurForFile });
            // Absent documents are shown after the accepted row and without "Less:", because they
            // are not part of the file's total.
            if (s.Counts[8] > 0)
                sum.Rows.Add(new object[] { CategoryName(8, ar), s.Counts[8], s.MissingFromFile });
            if (!string.IsNullOrEmpty(s.DateFrom))
                sum.Rows.Add(new object[] { ar ? "كل المقبول لدينا خلال الفترة" : "All accepted by us in the period", null, s.OurInRange });
            sheets.Add(sum);

            // -------------------------------------------------------------
            // The detail sheets: one per thing found, and one holding every line
            // -------------------------------------------------------------
            Func<string, IEnumerable<ReconLine>, VatSheetWriter.Sheet> make = (name, lines) => {
                // Every detail sheet shares the same eighteen columns, file values first, then our
                // signed values, then status, reason and effect.
                VatSheetWriter.Sheet d = new VatSheetWriter.Sheet { Name = name, Rtl = ar };
                d.Rows.Add(new object[] { ar ? "السطر في الملف" : "File line", ar ? "المعرّف الفريد" : "UUID",
                    ar ? "رقم المستند في الملف" : "File document no.", ar ? "التاريخ" : "Date", ar ? "النوع في الملف" : "File type",
                    ar ? "الصافي في الملف" : "File net", ar ? "الضريبة في الملف" : "File VAT", ar ? "الإجمالي في الملف" : "File total",
                    ar ? "رقم المستند الموقّع" : "Signed document no.", ar ? "رقم الفاتورة لدينا" : "Our invoice no.", ar ? "النوع لدينا" : "Our type",
                    ar ? "الصافي الموقّع" : "Signed net", ar ? "الضريبة الموقّعة" : "Signed VAT", ar ? "الإجمالي الموقّع" : "Signed total",
                    ar ? "حالة القبول" : "Acceptance", ar ? "مرات القبول" : "Times accepted", ar ? "السبب" : "Reason", ar ? "الأثر" : "Effect" });
                // Line numbers of zero or below become empty cells; the cast to object lets the
                // conditional mix an int with null.
                foreach (ReconLine l in lines)
                    d.Rows.Add(new object[] { l.Line > 0 ? (object)l.Line : null, l.Uuid, l.Number, l.Date,
                        KindName(l.FileKind, ar), l.FileNet, l.FileVat, l.FileTotal, l.OurXmlId, l.OurInvNum, KindName(l.OurKind, ar),
                        l.OurNet, l.OurVat, l.OurTotal, l.OurStatus, l.OurAccepted, CategoryName(l.Category, ar), l.Effect });
                return d;
            };
            // The all-lines sheet comes first and holds every line whatever its category.
            sheets.Add(make(ar ? "كل الأسطر" : "All lines", r.Lines));
            // One sheet per category that has lines, in the letter's order plus category 8;
            // matched lines get no sheet of their own.
            foreach (int cat in new int[] { 4, 3, 2, 5, 6, 7, 8, 9 })
            {
                int c = cat;
                // ToList runs the filter at once, so the lambda reads c only during this
                // iteration.
                List<ReconLine> g = r.Lines.Where(l => l.Category == c).ToList();
                if (g.Count > 0) sheets.Add(make(CategoryName(c, ar), g));
            }
            return VatSheetWriter.Write(sheets);
        }

        /// <summary>
        /// Who is writing; every field may be null or blank, and the letter and workbook fall back
        /// or omit accordingly.
        /// </summary>
        public sealed class Input
        {
            public string Company  { get; set; }
            public string Trn      { get; set; }
            public string TicketNo { get; set; }
            public string Contact  { get; set; }
            public string Phone    { get; set; }
        }

        /// <summary>
        /// The letter as a subject line and a body whose lines end with the platform's line
        /// separator.
        /// </summary>
        public sealed class Output
        {
            public string Subject { get; set; }
            public string Body    { get; set; }
        }
    }

    // The advice: which consequence the reconciliation points at and what backs it. The code:
    //   -1  the file would not reconcile at all
    //    0  the file agrees with its documents
    //    1  there is a difference to look into
    //    2  the difference holds lines that have to be verified against the file
    // A part carries the numbers the sentence is built from and not the wording: that belongs to the caller.
    public sealed class ReplyAdvice
    {
        /// <summary>
        /// -1, 0, 1 or 2 as set by Advise; the meanings are given above this class.
        /// </summary>
        public int Code { get; set; }
        /// <summary>
        /// File total as given minus our net for the same documents; left at 0 when the summary is
        /// refused.
        /// </summary>
        public decimal Diff { get; set; }
        /// <summary>
        /// Filled in Advise's fixed order; the constructor makes it an empty list, never null,
        /// until a caller replaces it.
        /// </summary>
        public List<AdvicePart> Parts { get; set; }
        public ReplyAdvice() { Parts = new List<AdvicePart>(); }
    }

    // One way the file comes out above the documents it carries. Side is who the line in our reply points at:
    // "file" for something they sent wrong, "ours" for something on our side, "info" for what needs no action,
    // and "verify" for what has to be checked against their records before we know. The key says what Amount
    // and Amount2 are.
    public sealed class AdvicePart
    {
        public string Key { get; set; }
        public string Side { get; set; }
        /// <summary>
        /// Set by Advise as 1 for verify parts, 2 for ours and 3 for file and info parts, so a
        /// lower number ranks as more serious.
        /// </summary>
        public int Severity { get; set; }
        /// <summary>
        /// The reconciliation category the part speaks for, or 0 for the books comparison, which
        /// has no category.
        /// </summary>
        public int Category { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Usually the category's net effect; for "absent" it is the net of the missing documents
        /// and for "books" the books total.
        /// </summary>
        public decimal Amount { get; set; }
        /// <summary>
        /// Used only by the "books" part, where it holds our accepted net for the period; zero
        /// elsewhere.
        /// </summary>
        public decimal Amount2 { get; set; }
    }
}
