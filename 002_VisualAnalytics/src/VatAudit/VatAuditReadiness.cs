/*
 * Assembles the VAT return readiness report for one period. Run loads the e-invoice archive and
 * the books, runs each audit module over the same half-open range [from, toExclusive), and lays
 * the saved reviewed/justified marks onto their rows. The rows still open become one readiness
 * item per check, each with a count, a riyal effect, a target tab and a severity: 1 for an error,
 * 2 for a warning, 3 for a note, or 0 when the check found nothing. Verdict condenses the
 * severities, the items are sorted, self checks compare the modules' totals with each other, and
 * the return totals are copied from the branch totals plus adjustments from earlier snapshot
 * periods. The marks must be applied before any counting, since every open count reads RvOpen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// جاهزية إقرار الفترة: بند واحد لكل فحص بعدده وأثره بالريال، مع الحكم العام
    /// وفحوص تماسك الأرقام وإجماليات الإقرار.
    /// </summary>
    public static class VatAuditReadiness
    {
        /// <summary>
        /// Picks the Arabic text when ar is true and the English one otherwise. Every title and
        /// advice goes through it, so one run yields a single language.
        /// </summary>
        private static string L(bool ar, string a, string e) { return ar ? a : e; }
        /// <summary>
        /// Rounds to two decimals with midpoints away from zero, so 2.345 becomes 2.35 and -2.345
        /// becomes -2.35, not the banker's rounding that Math.Round uses by default.
        /// </summary>
        private static decimal R2(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// Appends an item to list and returns it. Severity becomes sevIfAny only when any is true
        /// and 0 otherwise, so a check that found nothing still appears as a passed item with its
        /// count and amount. At the call sites, filter receives the check or purchase kind number,
        /// such as 5 for date differences.
        /// </summary>
        private static VatReadyItem Item(List<VatReadyItem> list, string code, int sevIfAny, bool any,
            string title, int? count, decimal? amount, string tab, string advice, int filter = 0, bool adminOnly = false)
        {
            var x = new VatReadyItem
            {
                Code = code, Severity = any ? sevIfAny : 0, Title = title, Count = count, Amount = amount,
                Tab = tab, Filter = filter, AdminOnly = adminOnly, Advice = advice
            };
            list.Add(x);
            return x;
        }

        /// <summary>الحكم: 2 إن وُجد خطأ، و1 إن لم توجد إلا تنبيهات، وإلا 0.</summary>
        public static int Verdict(IEnumerable<VatReadyItem> items, out int errors, out int warnings)
        {
            // A null sequence counts as empty, which gives verdict 0 with both counts 0.
            var l = (items ?? Enumerable.Empty<VatReadyItem>()).ToList();
            // Severity 1 is an error and 2 a warning. Severity 3 notes and 0 passed items count
            // toward neither. For example, severities 1, 2, 2, 3, 0 give errors 1, warnings 2 and
            // verdict 2.
            errors = l.Count(i => i.Severity == 1);
            warnings = l.Count(i => i.Severity == 2);
            return errors > 0 ? 2 : (warnings > 0 ? 1 : 0);
        }

        /// <summary>
        /// Builds the readiness for the days from up to, but not including, toExclusive.
        /// allowedTrns is passed to the archive load, the checks and the fix finder. threshold goes
        /// only to the voucher-line module, and incl is passed unchanged to the entry, item, branch
        /// and purchase modules.
        /// </summary>
        public static VatReadiness Run(string cs, DateTime from, DateTime toExclusive,
            ICollection<string> allowedTrns, int threshold, bool ar, VatIncl incl = default(VatIncl))
        {
            var sw = Stopwatch.StartNew();
            // To shows the last included day, so an exclusive end on the first of a month prints
            // as the last day of the previous month. Both dates use the invariant culture so the
            // format does not follow the user's locale.
            var r = new VatReadiness
            {
                From = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                To = toExclusive.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
            // Index status is read first but used only at the end, for the index self checks and
            // the IndexDone, IndexRemaining and IndexTotal fields.
            var idx = VatAuditIndex.Status(cs);

            int noRows, otherRows;
            // noRows and otherRows come back from the archive load and are handed straight to the
            // dashboard together with the books.
            var arc = VatAuditStats.LoadArchive(cs, from, toExclusive, allowedTrns, out noRows, out otherRows);
            var books = VatAuditStats.LoadBooks(cs, from, toExclusive);
            // The dashboard's Total supplies the archive-versus-books figures used below: document
            // counts, Diff, BookNotAccepted, the duplicate counts and both net VAT values.
            var dash = VatAuditStats.DashboardOf(arc, books, from, toExclusive, true, noRows, otherRows);

            var chk = VatAuditChecks.Run(cs, arc, from, toExclusive, allowedTrns);
            var fix = VatAuditFix.Find(cs, from, toExclusive, allowedTrns);
            var ent = VatAuditBooks.EntryTax(cs, from, toExclusive, 0, threshold, ar, incl);
            var itm = VatAuditBooks.ItemTax(cs, from, toExclusive, 0, ar, incl);
            var brn = VatAuditBooks.BranchTax(cs, from, toExclusive, ar, incl);
            var buy = VatAuditBuys.Run(cs, from, toExclusive, 0, ar, incl);
            // CompareAll receives only toExclusive, not from, so its result is filtered by date
            // later: by overlap with this period for hasSnap and the filed snapshot, and by ending
            // at or before from for previous-period adjustments.
            var snaps = VatAuditSnap.CompareAll(cs, toExclusive, ar);

            var total = dash.Total;
            var items = r.Items;

            // علامات «رُوجع/مبرَّر» تُلصق بسطور كل فحص، فالسطر المُعلَّم يخرج من العدّ.
            var revm = VatAuditReview.LoadAll(cs);
            // Each module's rows are matched against their own mark group. The checks use two
            // groups, chk for rows and icv for counter groups, and every snapshot comparison
            // shares snp. This must run before any RvOpen is read below.
            VatAuditReview.Annotate(ent.Lines, revm["ent"], ar);
            VatAuditReview.Annotate(itm.Invoices, revm["itm"], ar);
            VatAuditReview.Annotate(chk.Rows, revm["chk"], ar);
            VatAuditReview.Annotate(chk.Counters, revm["icv"], ar);
            VatAuditReview.Annotate(buy.Rows, revm["buy"], ar);
            foreach (var sn in snaps) VatAuditReview.Annotate(sn.Rows, revm["snp"], ar);

            // ما خرج من العدّ بسبب «رُوجع/مبرَّر» يُعرض بنداً مستقلاً.
            int rvE = ent.Lines.Count(l => l.Natural && !l.RvOpen);
            // Reviewed counts are the rows no longer open. For voucher lines, only Natural lines
            // count, both on the reviewed side and the open side.
            int rvI = itm.Invoices.Count(i => !i.RvOpen);
            int rvC = chk.Rows.Count(x => !x.RvOpen);
            int rvV = chk.Counters.Count(g => !g.RvOpen);
            int rvB = buy.Rows.Count(x => !x.RvOpen);
            int rvS = snaps.Sum(sn => sn.Rows.Count(x => !x.RvOpen));
            // Sums the six reviewed counts. The total drives only the informational reviewed item
            // and never the error or warning counts.
            r.Reviewed = rvE + rvI + rvC + rvV + rvB + rvS;
            // تغيّرات اللقطات المفتوحة (غير المُراجَعة) لكل فترة حُفظت لقطتها.
            var sne = snaps.Select(sn => new { Snap = sn.Snap, Rows = sn.Rows.Where(x => x.RvOpen).ToList() })
                .Where(sn => sn.Rows.Count > 0).ToList();
            // sneSum counts open snapshot rows across all periods, and sneDelta is their rounded
            // net delta; deltas of 120.5 and -20.25 give 100.25.
            int sneSum = sne.Sum(sn => sn.Rows.Count);
            decimal sneDelta = R2(sne.Sum(sn => sn.Rows.Sum(x => x.Delta)));

            // Half-open overlap test: a snapshot counts for this period when it starts before
            // toExclusive and ends after from, so a snapshot ending exactly at from does not
            // count.
            bool hasSnap = snaps.Any(sn => sn.Snap.PFrom < toExclusive && sn.Snap.PToEx > from);

            // باقي السطور المفتوحة (غير المُراجَعة) لكل بند.
            List<VatAudit.EntryLineRow> entOpen = ent.Lines.Where(l => l.Natural && l.RvOpen).ToList();
            // When nothing is reviewed, the module's own totals are used as they are. Once any
            // line is reviewed, the count and VAT are recomputed from the open Natural lines only
            // and rounded.
            int entCountR = rvE == 0 ? ent.MissingLines : entOpen.Count;
            decimal entVatR = rvE == 0 ? ent.MissingVat : R2(entOpen.Sum(l => l.PotentialVat));

            List<ItemInvRow> itmOpen = itm.Invoices.Where(i => i.RvOpen).ToList();
            // Same pattern as the voucher lines: with no reviews the module total is used,
            // otherwise the unclassified lines of the open invoices are summed.
            int itmLinesR = rvI == 0 ? itm.Lines : itmOpen.Sum(i => i.LinesNoClass);
            // Effect is sales VAT minus purchase VAT. In the recount, invoices of IType 21 or 22
            // add their VAT and every other type subtracts it, so an open type 22 invoice with VAT
            // 15 and another-type invoice with VAT 4 give 11.
            decimal itmEffR = rvI == 0 ? itm.SaleVat - itm.BuyVat
                                       : R2(itmOpen.Sum(i => i.IType == 22 || i.IType == 21 ? i.Vat : -i.Vat));

            List<VatCheckRow> chkOpen = chk.Rows.Where(x => x.RvOpen).ToList();
            // ck(k) gives the open count of check kind k. Kind 4 is counted through counter groups
            // by summing each open group's Count, while other kinds count open rows of that kind.
            // With nothing reviewed in the relevant group, the module's Counts entry is used
            // directly.
            Func<int, int> ck = k => k == 4 ? (rvV == 0 ? chk.Counts[4] : chk.Counters.Where(g => g.RvOpen).Sum(g => g.Count))
                                            : (rvC == 0 ? chk.Counts[k] : chkOpen.Count(x => x.Kind == k));
            // VAT of date-difference rows (kind 5), recomputed from the open rows once any check
            // row has been reviewed.
            decimal dtVat = rvC == 0 ? chk.Vats[5] : R2(chkOpen.Where(x => x.Kind == 5).Sum(x => x.Vat));
            // إن وقع التاريخان في شهرين مختلفين انتقلت الضريبة إلى فترة أخرى لدى الهيئة،
            // فيصير البند خطأً لا تنبيهاً.
            int dtOther = rvC == 0 ? chk.OtherMonth : chkOpen.Count(x => x.Kind == 5 && x.OtherMonth);
            // Longest delay among open late rows (kind 1). DefaultIfEmpty gives 0 when every late
            // row is reviewed, instead of letting Max throw on an empty sequence.
            int lateMax = rvC == 0 ? chk.LateMaxDays : (chkOpen.Where(x => x.Kind == 1).Select(x => x.Days).DefaultIfEmpty(0).Max());

            // Number of open counter groups. The counter item's advice shows this as the count of
            // repeated values, while ck(4) sums the documents inside those groups.
            int gOpen = chk.Counters.Count(g => g.RvOpen);
            List<BuyCheckRow> buyOpen = buy.Rows.Where(x => x.RvOpen).ToList();
            // bk and bv read only open purchase rows and, unlike the checks, have no fallback to
            // module totals.
            Func<int, int> bk = k => buyOpen.Count(x => x.Kind == k);
            // Effect per purchase kind: kind 1 sums row VAT, and kind 4 sums the header
            // difference, negated for IType 21. Other kinds sum VAT only for rows flagged Extra,
            // so a group of three duplicates with two Extra rows at 15 each gives 30.
            Func<int, decimal> bv = k => R2(buyOpen.Where(x => x.Kind == k).Sum(x => k == 1 ? x.Vat : (k == 4 ? (x.IType == 21 ? -x.Diff : x.Diff) : (x.Extra ? x.Vat : 0m))));

            // دفاتر فارغة والأرشيف فيه مستندات للفترة: غالباً فُتحت قاعدة السنة الخطأ.
            bool noBooks = books.Count == 0 && total.InvCount + total.CrnCount + total.DbnCount > 0;
            // Diff is flagged only when its absolute value reaches 0.05, so 0.04 passes. With
            // empty books and archive documents present, the item drops to severity 3 and no
            // longer counts as an error.
            Item(items, "diff", noBooks ? 3 : 1, Math.Abs(total.Diff) >= 0.05m,
                L(ar, "الفرق بين ضريبة الدفاتر والمقبول لدى الهيئة",
                      "Difference between the books VAT and the VAT ZATCA accepted"),
                null, total.Diff, "dash",
                noBooks
                  ? L(ar, "لا فواتير في دفاتر هذه القاعدة للفترة، والأرشيف فيه مستندات مقبولة لها: افتح قاعدة السنة التي تحمل فواتيرها.",
                          "This database has no invoices for the period, while the archive holds accepted documents for it: open the year database that holds those invoices.")
                  : L(ar, "الدفاتر ناقص المقبول. يُفسَّر بالبنود التالية: فواتير بلا قبول، وفروق المبالغ، والمكرر بمعرّفين.",
                          "Books minus accepted. Explained by the items below: invoices without acceptance, amount differences and documents accepted twice."));
            // BookNotAccepted and its VAT come from the dashboard total. This item and the other
            // fix-tool items are marked admin only.
            Item(items, "notacc", 1, total.BookNotAccepted > 0,
                L(ar, "فواتير في الدفاتر بلا قبول لدى الهيئة", "Invoices in the books without ZATCA acceptance"),
                total.BookNotAccepted, total.BookNotAcceptedVat, "fix",
                L(ar, "لم تُرسل أو رُفضت: ارفعها قبل تقديم الإقرار، أو راجع سبب الرفض.",
                      "Never sent or rejected: upload them before filing, or review the rejection."), adminOnly: true);

            // فواتير محجوزة قبل الرفع: خارج الإقرار حتى تُفكّ.
            var heldR = VatPreHold.HeldIn(cs, from, toExclusive);
            // Held invoices are added only when there are some, so no passed item appears for
            // them. Item1 is the count and Item2 the amount, and the tab is left empty.
            if (heldR.Item1 > 0)
                Item(items, "held", 1, true,
                    L(ar, "فواتير محجوزة قبل الرفع (خارج الإقرار حتى تُفكّ)",
                          "Invoices held before upload (out of the return until released)"),
                    heldR.Item1, heldR.Item2, "",
                    L(ar, "حجزتها المراقبة اليومية لخطأ فيها: صحّحها من «المراقبة اليومية» وأعد فحصها فتُفكّ وتُرفع، ثم تدخل الإقرار.",
                          "The daily check held them for an error: correct them from «the daily check» and re-check them, so they are released and uploaded, then they enter the return."));

            Item(items, "amtdiff", 1, fix.Diffs.Count > 0,
                L(ar, "فواتير مقبولة بمبلغ يخالف الدفاتر", "Accepted invoices whose amount differs from the books"),
                fix.Diffs.Count, fix.Diffs.Sum(d => d.DiffVat), "fix",
                L(ar, "لا تُعدَّل الفاتورة المقبولة: يقرر المحاسب إشعاراً دائناً أو مديناً بالفرق.",
                      "An accepted invoice is not edited: the accountant decides a credit or debit note for the difference."), adminOnly: true);
            Item(items, "dupinv", 1, total.DupInvExtra > 0,
                L(ar, "فاتورة واحدة قُبلت بمعرّفين (احتسبتها الهيئة مرتين)", "One invoice accepted under two UUIDs (ZATCA counted it twice)"),
                total.DupInvExtra, total.DupInvVat, "dups",
                L(ar, "إشعار دائن بالمستند الزائد يعيد الضريبة المحتسبة مرتين.",
                      "A credit note against the extra document reverses the VAT counted twice."));
            // Parse errors carry no amount, so they sort after items of the same severity that
            // have an effect.
            Item(items, "parse", 1, dash.ParseErrors > 0,
                L(ar, "مستندات مرفوعة تعذّرت قراءتها", "Uploaded documents that could not be read"),
                dash.ParseErrors, null, "lic",
                L(ar, "لا تدخل أي رقم. أعد بناء الفهرس، وإن بقيت فالمستند الموقّع نفسه تالف في الأرشيف.",
                      "They are left out of every number. Rebuild the index; if they remain, the signed document itself is damaged in the archive."));
            // Severity is chosen by dtOther: one open row in another month makes this an error,
            // otherwise it is a warning. The count shown in the advice is dtOther itself.
            Item(items, "datediff", dtOther > 0 ? 1 : 2, ck(5) > 0, VatAuditChecks.KindName(5, ar),
                ck(5), dtVat, "chk",
                L(ar, "إن وقع التاريخان في شهرين مختلفين انتقلت الضريبة إلى فترة أخرى لدى الهيئة. " +
                      "العدد في شهر مختلف: ",
                 "When the two dates fall in different months the VAT moved to another period at ZATCA. " +
                 "Count in another month: ") +
                dtOther.ToString("#,##0", CultureInfo.InvariantCulture), 5);
            // Uses the review-adjusted entCountR and entVatR computed above, not the raw module
            // totals.
            Item(items, "entcls", 1, entCountR > 0,
                L(ar, "سطور قيود بلا تصنيف ضريبي على حسابات مرتبطة", "Voucher lines without a tax class on linked accounts"),
                entCountR, entVatR, "ent",
                L(ar, "لا تصل إلى خانات الإقرار. الأثر = الضريبة المحتملة لو صُنّفت.",
                      "They reach no box in the return. Effect = the potential VAT if classified."));
            // Net sales and purchases in the advice come straight from the module, with no review
            // adjustment.
            Item(items, "itmcls", 1, itmLinesR > 0,
                L(ar, "أسطر فواتير بلا تصنيف ضريبي", "Invoice lines without a tax class"),
                itmLinesR, itmEffR, "itm",
                L(ar, "لا تصل إلى خانات الإقرار، لا مبلغها ولا ضريبتها. الأثر = ضريبة المبيعات ناقص المشتريات منها. صافي المبيعات: ",
                      "Neither their amount nor their VAT reaches a box in the return. Effect = their sales VAT minus purchases VAT. Net sales: ") +
                itm.SaleAmount.ToString("#,##0.00", CultureInfo.InvariantCulture) +
                L(ar, "، صافي المشتريات: ", ", net purchases: ") +
                itm.BuyAmount.ToString("#,##0.00", CultureInfo.InvariantCulture));

            // Each purchase item passes its kind as the filter and uses bk and bv, so reviewed
            // rows drop out of both the count and the effect.
            Item(items, "buytrn", 1, bk(1) > 0, VatAuditBuys.KindName(1, ar), bk(1), bv(1), "buy",
                L(ar, "ضريبة المشتريات تُخصم بفاتورة ضريبية تحمل الرقم الضريبي للمورد. سجّل الرقم في بطاقة المورد أو في بيانات الفاتورة، أو علّمها «مبرَّرة» إن تحققت منه في الفاتورة الورقية. الأثر = الضريبة المعرّضة للرفض.",
                      "Purchase VAT is deducted on a tax invoice carrying the supplier's VAT number. Record it on the supplier card or in the invoice data, or mark the invoice justified once checked on the paper invoice. Effect = the VAT at risk of being disallowed."), 1);
            Item(items, "buynum", 1, bk(2) > 0, VatAuditBuys.KindName(2, ar), bk(2), bv(2), "buy",
                L(ar, "الفاتورة نفسها سُجّلت مرتين فخُصمت ضريبتها مرتين. احذف المكررة أو صحّح رقم الدفتر. الأثر = ضريبة الفواتير الزائدة (غير الأقدم في مجموعتها).",
                      "The same invoice was entered twice, so its VAT was deducted twice. Delete the copy or correct the book number. Effect = VAT of the extra invoices (all but the oldest in each group)."), 2);
            Item(items, "buyrate", 1, bk(4) > 0, VatAuditBuys.KindName(4, ar), bk(4), bv(4), "buy",
                L(ar, "ضريبة الرأس تخالف مجموع صافي الأسطر × نسبها: افتح الفاتورة وأعد حفظها أو صحّح النسبة. الأثر = الفرق في ضريبة المدخلات.",
                      "The header VAT differs from the sum of line net × line rate: open the invoice and save it again or correct the rate. Effect = the difference in input VAT."), 4);
            // The advice lists each period with open changes as From .. To followed by its rounded
            // net delta.
            Item(items, "snapchg", 1, sneSum > 0,
                L(ar, "تغيّرات بعد تقديم الإقرار في فترات حُفظت لقطتها",
                      "Changes after filing in periods whose snapshot was saved"),
                sneSum, sneDelta, "snap",
                L(ar, "مستندات أُضيفت إلى فترة سبق تقديم إقرارها أو خرجت منها أو عُدّل مبلغها. يجوز تصحيح خطأ صافي أثره أقل من 5,000 ريال في إقرار لاحق، وإلا يلزم إفصاح اختياري (تعديل الإقرار) لدى الهيئة. بعد التصحيح علّم السطور «مبرَّرة» مع ملاحظة. الفترات: ",
                      "Documents were added to, left, or changed in a period whose return was already filed. An error whose net effect is under SAR 5,000 may be corrected in a later return; otherwise a voluntary disclosure (return amendment) is needed at ZATCA. After correcting, mark the lines justified with a note. Periods: ") +
                string.Join(L(ar, "، ", ", "), sne.Select(sn =>
                    sn.Snap.From + " .. " + sn.Snap.To + " (" + R2(sn.Rows.Sum(x => x.Delta)).ToString("#,##0.00", CultureInfo.InvariantCulture) + ")")), 0);
            // Late acceptances carry no amount; lateMax is appended to the advice.
            Item(items, "late", 2, ck(1) > 0, VatAuditChecks.KindName(1, ar), ck(1), null, "chk",
                L(ar, "قُبلت بعد يومين فأكثر من إصدارها، فوق مهلة 24 ساعة للمبسطة. لا تغيّر الضريبة لكنها مخالفة قد تُغرَّم. أقصى تأخر بالأيام: ",
                      "Accepted two or more days after issue, beyond the 24-hour limit for simplified invoices. No VAT change, but a violation that may be fined. Longest delay in days: ") +
                lateMax.ToString(CultureInfo.InvariantCulture), 1);
            Item(items, "hdr", 2, fix.Headers.Count > 0,
                L(ar, "فواتير مقبولة ورأسها يقول غير مرفوعة", "Accepted invoices whose header says not uploaded"),
                fix.Headers.Count, null, "fix",
                L(ar, "قد تُرسل مرة ثانية فتتكرر لدى الهيئة. زامن حالتها من أدوات الإصلاح.",
                      "They may be sent again and duplicated at ZATCA. Sync their status from the fix tools."), adminOnly: true);
            Item(items, "dupuuid", 2, total.DupUuidExtra > 0,
                L(ar, "إرسالات مكررة بالمعرّف نفسه", "Repeated submissions with the same UUID"),
                total.DupUuidExtra, null, "dups",
                L(ar, "لا تحتسبها الهيئة مرتين، وقد تظهر مكررة في ملفها: الرد عليها في تبويب الرد.",
                      "ZATCA does not count them twice, but they may repeat in its file: answer them from the reply tab."));
            Item(items, "buyer", 2, ck(2) > 0, VatAuditChecks.KindName(2, ar), ck(2), null, "chk",
                L(ar, "الرقم 15 خانة يبدأ وينتهي بـ3. المشتري لا يستطيع خصم ضريبتها برقم خاطئ.",
                      "The number is 15 digits starting and ending with 3. The buyer cannot deduct the VAT with a wrong number."), 2);
            Item(items, "simpbuyer", 2, ck(3) > 0, VatAuditChecks.KindName(3, ar), ck(3), null, "chk",
                L(ar, "المشتري المسجّل يحتاج فاتورة ضريبية قياسية ليخصم ضريبتها.",
                      "A registered buyer needs a standard tax invoice to deduct its VAT."), 3);
            // The count is documents, from ck(4), while the advice shows gOpen, the number of
            // repeated counter values.
            Item(items, "icv", 2, ck(4) > 0, VatAuditChecks.KindName(4, ar), ck(4), null, "chk",
                L(ar, "مستندات مختلفة بقيمة العدّاد نفسها: خلل في برنامج الرفع لا يغيّر الضريبة. تأكد أن نسخة الرفع الحالية تزيد العدّاد. القيم المكررة: ",
                      "Different documents with the same counter value: an upload program fault that does not change the VAT. Make sure the current uploader increments the counter. Repeated values: ") +
                gOpen.ToString("#,##0", CultureInfo.InvariantCulture), 4);
            Item(items, "future", 2, ck(6) > 0, VatAuditChecks.KindName(6, ar), ck(6), null, "chk",
                L(ar, "تاريخ مستقبلي في المستند الموقّع: راجع ساعة الجهاز الذي أصدره.",
                      "A future date in the signed document: check the clock of the device that issued it."), 6);
            Item(items, "buysame", 2, bk(3) > 0, VatAuditBuys.KindName(3, ar), bk(3), bv(3), "buy",
                L(ar, "فواتير للمورد نفسه في اليوم نفسه بالمبلغ والضريبة نفسيهما، بلا رقم دفتر يميّزها. إن كانت توريدات متكررة فعلاً فعلّمها «مبرَّرة». الأثر إن ثبت التكرار = ضريبة الزائدة.",
                      "Invoices from the same supplier on the same day with the same amount and VAT, with no book number telling them apart. If they really are repeated supplies, mark them justified. Effect if confirmed = VAT of the extra ones."), 3);
            // Severity 3 items only inform; Verdict counts them as neither errors nor warnings.
            Item(items, "excluded", 3, dash.ExcludedRows > 0,
                L(ar, "إرسالات برقم ضريبي غير مشترك استُبعدت", "Submissions under an unsubscribed VAT number left out"),
                dash.ExcludedRows, null, "lic",
                L(ar, "لا تدخل أي رقم في الإدارة.", "They are not part of any number in this module."));
            Item(items, "maybelate", 3, chk.MaybeLate > 0,
                L(ar, "أُرسلت في اليوم التالي لإصدارها", "Sent the day after issue"),
                chk.MaybeLate, null, "",
                L(ar, "وقت الإرسال غير محفوظ في الأرشيف، فلا يُعرف أكانت ضمن 24 ساعة أم بعدها.",
                      "The send time is not kept in the archive, so whether they were within 24 hours is unknown."));
            Item(items, "buyforeign", 3, buy.Foreign > 0,
                L(ar, "مشتريات بضريبة من موردين خارج المملكة", "Purchases with VAT from suppliers outside the Kingdom"),
                buy.Foreign, null, "",
                L(ar, "مستبعدة من فحص الرقم الضريبي: ضريبة الاستيراد تُخصم ببيان الجمارك. ضريبتها: ",
                      "Left out of the VAT number check: import VAT is deducted on the customs declaration. Their VAT: ") +
                buy.ForeignVat.ToString("#,##0.00", CultureInfo.InvariantCulture), 0, false);
            // Raised only once the period has ended by the local clock, with toExclusive on or
            // before today, and no snapshot overlaps it.
            Item(items, "snapnone", 3, !hasSnap && toExclusive <= DateTime.Today,
                L(ar, "لم تُحفظ لقطة الإقرار المقدَّم لهذه الفترة", "No filed-return snapshot was saved for this period"),
                null, null, "snap",
                L(ar, "عند تقديم الإقرار احفظ لقطته من مرحلة «الإقرارات السابقة»، فيُكشف بعدها كل مستند يُضاف إلى الفترة أو يخرج منها أو يُعدَّل.",
                      "When the return is filed, save its snapshot from the Previous returns stage; every document later added to, removed from or changed in the period is then caught."));
            // r.Reviewed was set above, so it is already final when this item is built.
            Item(items, "reviewed", 3, r.Reviewed > 0,
                L(ar, "بنود عُلِّمت «رُوجع» أو «مبرَّر» فخرجت من العدّ", "Items marked reviewed or justified, left out of the counts"),
                r.Reviewed, null, "",
                L(ar, "تظهر في تبويباتها بخيار «إظهار المراجَع». يعود البند مفتوحاً إن تغيّر مبلغه بعد المراجعة.",
                      "They show in their tabs with Show reviewed. An item opens again if its amount changes after the review."));

            // ترتيب: أخطاء أولاً، ثم تنبيهات، ثم الناجح. داخل الصف: الأثر بالريال.
            int ec, wn;
            // Verdict runs on the unsorted list; ordering does not change the counts.
            r.Verdict = Verdict(items, out ec, out wn);
            r.Errors = ec; r.Warnings = wn;
            // Severity 0 maps to 9 so passed items fall last, after 1, 2 and 3. Ties are ordered
            // by absolute amount, largest first, with null amounts treated as 0. A new list
            // replaces r.Items.
            r.Items = items.OrderBy(i => i.Severity == 0 ? 9 : i.Severity).ThenByDescending(i => Math.Abs(i.Amount ?? 0)).ToList();

            // فحوص تماسك الأرقام: معادلات تربط مجاميع المراحل بعضها ببعض.
            var selfs = r.SelfChecks;
            // Self checks are appended in a fixed order: index, dashboard, the dashboard-to-branch
            // check, each module, snapshots, then purchases-to-branch.
            selfs.AddRange(VatSelfChecks.Index(idx, ar));
            selfs.AddRange(VatSelfChecks.Dashboard(cs, dash, from, toExclusive, allowedTrns, ar));
            // Compares the dashboard's books net VAT, rounded the same way as R2, with the branch
            // sales VAT, allowing 0.01.
            selfs.Add(VatSelfChecks.Make("dashBrn", L(ar, "صافي ضريبة الدفاتر: اللوحة = الفروع", "Books net VAT: dashboard = branches"),
                Math.Round(total.BookNetVat, 2, MidpointRounding.AwayFromZero), brn.Total.SalesVat, 0.01m, null));
            selfs.AddRange(VatSelfChecks.Entries(ent, ar));
            selfs.AddRange(VatSelfChecks.Items(itm, ar));
            selfs.AddRange(VatSelfChecks.Branches(cs, brn, from, toExclusive, ar));
            selfs.AddRange(VatSelfChecks.Buys(cs, buy, from, toExclusive, 0, ar));
            selfs.AddRange(VatAuditSnap.SelfChecks(cs, snaps, ar));
            // The purchase checks' input VAT must match the branch purchase VAT within 0.01.
            selfs.Add(VatSelfChecks.Make("buyBrn", L(ar, "ضريبة المشتريات ناقص مرتجعها: فحوص المشتريات = الفروع", "Purchases VAT less returns: purchase checks = branches"),
                buy.InputVat, brn.Total.BuyVat, 0.01m, null));
            // All returns true on an empty list, and any single failed check makes SelfOk false.
            r.SelfOk = selfs.All(c => c.Ok);

            // The return boxes come from the branch totals, not the dashboard; only the accepted
            // figures below come from the archive.
            var rt = brn.Total;
            var t = r.Totals;
            t.SalesNet = rt.SalesNet; t.SalesVat = rt.SalesVat; t.EntryOutVat = rt.EntryOutVat; t.OutVat = rt.OutVat;
            t.BuyNet = rt.BuyNet; t.BuyVat = rt.BuyVat; t.EntryInVat = rt.EntryInVat; t.InVat = rt.InVat;
            t.NetVat = rt.NetVat;
            t.AcceptedNetVat = R2(total.NetVat);
            t.BooksInvoiceVat = R2(total.BookNetVat);
            t.AcceptedDiff = R2(total.Diff);
            // Earlier periods are snapshots with open changes whose period ended at or before
            // from. Their deltas become the adjustment carried into this return, split into output
            // and input VAT as after minus before.
            var sln = sne.Where(sn => sn.Snap.PToEx <= from).ToList();
            t.PrevAdj = R2(sln.Sum(sn => sn.Rows.Sum(x => x.Delta)));
            t.PrevAdjOut = R2(sln.Sum(sn => sn.Rows.Sum(x => x.OutVatAfter - x.OutVatBefore)));
            t.PrevAdjIn = R2(sln.Sum(sn => sn.Rows.Sum(x => x.InVatAfter - x.InVatBefore)));
            t.PrevAdjCount = sln.Sum(sn => sn.Rows.Count);
            // PrevSnap is true only when a snapshot ends exactly where this period starts;
            // PrevSnapAny accepts any earlier end.
            t.PrevSnap = snaps.Any(sn => sn.Snap.PToEx == from.Date);
            t.PrevSnapAny = snaps.Any(sn => sn.Snap.PToEx <= from.Date);
            t.NoBooks = noBooks;
            t.IndexDone = idx.Done; t.IndexRemaining = idx.Remaining; t.IndexTotal = idx.Total;
            // لقطة الفترة المحفوظة: مرجع المقارنة عند تغيّر الأرقام بعد الإقرار.
            var snp = snaps.Where(sn => sn.Snap.PFrom < toExclusive && sn.Snap.PToEx > from).Select(sn => sn.Snap).FirstOrDefault();
            // Takes the first overlapping snapshot in CompareAll's order; the filed fields stay
            // unset when there is none.
            if (snp != null) { t.FiledSnapId = snp.SnapId; t.FiledFrom = snp.From; t.FiledTo = snp.To; t.FiledTaken = snp.Taken; }
            // The elapsed time covers all loading, checks and self checks.
            r.Ms = sw.ElapsedMilliseconds;
            return r;
        }
    }
}
