/*
 * Builds the reasons that explain why the sales invoice list and the general-ledger figures for
 * the sales accounts disagree, each reason holding a titled, explained group of offending
 * documents. NewReason creates an empty reason for a string key and fills its texts and side.
 * AddInv and AddDoc then append one item per invoice or per entry document, raising the reason's
 * count and signed amount. Finish then orders the items and caps how many are kept, so it belongs
 * after the last Add call for that reason. RecExpected gives the sales amount an invoice's posting
 * should produce, and RecTypeName supplies the document-type labels that every item and the
 * fallback reason title use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Visual.Analytics
{
    /// <summary>
    /// The invoice reconciliation and the G/L cross-reference of the sales analysis.
    /// </summary>
    public static partial class SalesAnalysisData
    {
        /// <summary>
        /// Derives the amount an invoice's posting is expected to put on the sales accounts: the
        /// list total less whatever part of the discount stays inside the sales account, less VC.
        /// The discount and VC cases match the disInside, disNegative and vcomp reasons below.
        /// </summary>
        static double RecExpected(RecInv v)
        {
            // The discount counts against sales when it is negative, when AccDis is zero or
            // negative, or when AccDis equals Acc. Otherwise it is treated as going elsewhere and
            // acc is 0. For example, Dis 50 with AccDis 0 gives acc 50, Dis 50 with AccDis 5 and
            // Acc 3 gives acc 0, and Dis −30 always gives acc −30.
            var acc = v.Dis < 0 || v.AccDis <= 0 || v.AccDis == v.Acc ? v.Dis : 0;
            // Worked example with Total 1000 and VC 20: acc 50 yields 930, acc 0 yields 980, and
            // acc −30 yields 1010, so a negative discount raises the expected amount.
            return v.Total - acc - v.VC;
        }

        /// <summary>
        /// Records one invoice under reason x. The diff is the invoice's signed difference, and
        /// expected is the posting amount when the caller computed one. account is the account text
        /// shown on the item. The item is always typed 22, the sales code in RecTypeName.
        /// </summary>
        static void AddInv(LormetroRecReason x, RecInv v, double diff,
            double? expected, string account, Ctx c)
        {
            // Amount accumulates the signed diff, so opposite differences within one reason offset
            // each other, while Count counts every invoice added.
            x.Count++; x.Amount += diff;
            var note = "";
            // A deleted invoice is labelled only as deleted even if it is also unposted, because
            // the unposted check sits in the else branch.
            if (v.Deleted) note = c.L("محذوفة", "Deleted");
            else if (!v.Posted) note = c.L("غير مرحّلة", "Not posted");
            // Each later part of the note is joined with " · " only when the note already has
            // text, so a note never starts with the separator. The Arabic text picks a different
            // form for one edit, two edits, three to ten, and more than ten. The English text
            // always reads "edited N×".
            if (v.EditCnt > 0)
                note = (note == "" ? "" : note + " · ")
                    + c.L(v.EditCnt == 1 ? "عُدّلت مرة"
                        : v.EditCnt == 2 ? "عُدّلت مرتين"
                        : "عُدّلت " + v.EditCnt + (v.EditCnt <= 10 ? " مرات" : " مرة"),
                        "edited " + v.EditCnt + "×");
            // Discount and VC are mentioned only when their magnitude reaches RecEps, so tiny
            // residues do not clutter the note.
            if (Math.Abs(v.Dis) >= RecEps)
                note = (note == "" ? "" : note + " · ") + c.L("الخصم ", "discount ") + Q(R2(v.Dis));
            if (Math.Abs(v.VC) >= RecEps)
                note = (note == "" ? "" : note + " · ") + c.L("عمولة الشركة والسوق ", "company/market commission ") + Q(R2(v.VC));
            // ListValue is the list total and Posted comes from GAll. Entry stays null when NAll
            // is 0, which keeps an invoice with no entry rows apart from one whose entry value is
            // zero. Expected stays null when the caller passed none.
            x.Items.Add(new LormetroRecItem {
                Type = 22, DocId = v.Iid, PropId = v.PropId, No = v.No, Date = v.Date,
                EntryDate = v.EntryDate, ListValue = R2(v.Total),
                Entry = v.NAll > 0 ? (double?)R2(v.PT) : null,
                Posted = R2(v.GAll), Diff = R2(diff),
                Expected = expected.HasValue ? (double?)R2(expected.Value) : null,
                Account = account ?? "", Note = note,
                TypeName = RecTypeName(22, c.Ar),
            });
        }

        /// <summary>
        /// Records one entry document under reason x; it is used for rows seen from the ledger
        /// side. The item carries the posted value V, and ListValue, Entry and Expected are left
        /// unset.
        /// </summary>
        static void AddDoc(LormetroRecReason x, RecDoc d, double diff,
            Dictionary<int, string> accName, Ctx c)
        {
            x.Count++; x.Amount += diff;
            // An account id missing from accName gives an empty account name instead of failing.
            var an = accName.TryGetValue(d.Aid, out string a) ? a : "";
            var note = "";
            // Only sales documents (type 22) whose invoice was found get a note, giving the
            // invoice date and whether that invoice is deleted. Every other document gets an empty
            // note.
            if (d.Mtype == 22 && d.InvFound)
                note = c.L("تاريخ الفاتورة ", "invoice date ") + d.InvDate
                    + (d.InvDeleted ? " · " + c.L("محذوفة", "deleted") : "");
            x.Items.Add(new LormetroRecItem {
                Type = d.Mtype, DocId = d.Mnum, PropId = d.PropId, No = d.No,
                Date = d.Mtype == 22 && d.InvFound ? d.InvDate : d.TDate,
                EntryDate = d.TDate, Account = an, Posted = R2(d.V), Diff = R2(diff),
                Note = note, TypeName = RecTypeName(d.Mtype, c.Ar),
            });
        }

        /// <summary>
        /// Closes a reason after all its items are added. Count and Amount keep reflecting every
        /// item added, even when the item list is cut.
        /// </summary>
        static void Finish(LormetroRecReason x)
        {
            x.Amount = R2(x.Amount);
            // Orders by absolute difference, so the largest mismatches come first whatever their
            // sign; items with equal magnitude keep their insertion order.
            var all = x.Items.OrderByDescending(i => Math.Abs(i.Diff)).ToList();
            // Truncated tells the reader that Count exceeds the item list. For example, 450 added
            // items leave the 300 largest, Count 450 and Truncated true, while exactly 300 items
            // leave Truncated false.
            x.Truncated = all.Count > 300;
            x.Items = all.Take(300).ToList();
        }

        /// <summary>
        /// Creates an empty reason for key k with its title, explanation, side and, for some keys
        /// only, a fix text. The Fix field is not set for keys that have no fix text. The side is
        /// one of "list", "both", "gl" or "ledger", and each text is given as an Arabic and English
        /// pair to c.L.
        /// </summary>
        static LormetroRecReason NewReason(Ctx c, string k)
        {
            // Items starts empty here, so AddInv and AddDoc can add to it without a null check.
            var x = new LormetroRecReason { Key = k, Items = new List<LormetroRecItem>() };
            switch (k)
            {
                // The "list" keys (deleted, unposted, noEntryKind, otherAccount, itemBs,
                // bsAccount, postedNoEntry) describe invoice amounts that the list sums but that
                // do not reach the sales figures of the trial balance.
                case "deleted":
                    x.Title = c.L("فواتير محذوفة يعرضها الاستعراض", "Deleted invoices shown in the invoice list");
                    x.Explain = c.L("استعراض الفواتير يعرض المحذوفة ويجمعها ما لم يُختر «المحذوفة فقط»، وقيدها أُلغي فلا تصل إلى الميزان.",
                        "The invoice list shows and sums deleted invoices, while their entries were removed so they never reach the trial balance.");
                    x.Side = "list"; break;
                case "unposted":
                    x.Title = c.L("فواتير غير مرحّلة", "Unposted invoices");
                    x.Explain = c.L("الفاتورة في الاستعراض ولا قيد لها بعد، فلا تظهر في الميزان ولا الأستاذ.",
                        "The invoice is in the list but has no entry yet, so it is missing from the trial balance and the ledger.");
                    x.Fix = c.L("رحّلها من شاشة الترحيل.", "Post them from the posting screen.");
                    x.Side = "list"; break;
                // This key has no Fix, because per its text this payment kind never creates an
                // entry to post.
                case "noEntryKind":
                    x.Title = c.L("فواتير «بدون قيد»", "Invoices «without entry»");
                    x.Explain = c.L("طريقة الدفع «بدون قيد» لا تُنشئ قيداً أصلاً، فالفاتورة في الاستعراض وحده.",
                        "The «without entry» payment kind never creates an entry, so the invoice exists only in the list.");
                    x.Side = "list"; break;
                case "otherAccount":
                    x.Title = c.L("قيدها على حساب ليس من حسابات المبيعات", "Posted to an account outside the sales accounts");
                    x.Explain = c.L("للفاتورة قيد، لكن لا شيء منه على حساب مبيعات دفترها ولا على حسابات مبيعات المواد (تغيّر حساب الدفتر بعد الترحيل أو رُحّلت على حساب آخر)، وترحيلها الآن يقيّد «نتيجة الترحيل».",
                        "The invoice has an entry, but none of it is on its book's sales account or the item sales accounts (the book account changed after posting, or it was posted elsewhere); posting it now credits the «posting result».");
                    x.Fix = c.L("أعد ترحيل الفاتورة (فكّ الترحيل ثم الترحيل).", "Re-post the invoice (unpost, then post).");
                    x.Side = "list"; break;
                case "itemBs":
                    x.Title = c.L("سطور المواد رُحّلت على حساب ميزانية لا مبيعات", "Item lines posted to a balance-sheet account");
                    x.Explain = c.L("قيد الفاتورة مطابق لترحيلها: الترحيل يقيّد قيمة سطور المواد على «حساب مبيعات المواد» (حسابات المواد في خصائص الدفتر أو حساب المبيعات في بطاقة المادة) والباقي على حساب مبيعات الدفتر، وهذا الحساب حسابه الختامي «الميزانية» (مخزون أو غيره) فلا تظهر هذه القيمة في مبيعات الميزان.",
                        "The invoice entry matches its posting: posting credits the item lines to the «item sales account» (the book's item accounts, or the sales account on the item card) and the rest to the book's sales account, and that account closes to the balance sheet (inventory or similar), so this value never reaches the sales in the trial balance.");
                    x.Fix = c.L("اجعل حساب المبيعات في «حسابات المواد» بخصائص دفتر المبيعات (أو في بطاقة المادة) حساب إيرادات، ثم أعد ترحيل الفواتير.",
                        "Set a revenue account as the sales account in the sales book's item accounts (or on the item card), then re-post the invoices.");
                    x.Side = "list"; break;
                // This key and the other "both" keys describe a difference that affects the list
                // and the ledger figures together, such as amounts, currency, dates or branches.
                case "nonSaleRows":
                    x.Title = c.L("حركات أخرى من قيد الفاتورة على حسابات المبيعات", "Other rows of the invoice entry on the sales accounts");
                    x.Explain = c.L("قيد الفاتورة يمسّ حساب مبيعات بحركة ليست من سطور مبيعاتها (حساب الخصم أو التكلفة أو الصندوق في الدفتر هو حساب مبيعات).",
                        "The invoice entry touches a sales account with a row that is not one of its sales lines (the book's discount, cost or cash account is a sales account).");
                    x.Fix = c.L("راجع حسابات دفتر المبيعات في خصائصه.", "Review the accounts in the sales book properties.");
                    x.Side = "both"; break;
                // This reason matches the VC deduction in RecExpected, where the posting keeps the
                // commission out of the sales line.
                case "vcomp":
                    x.Title = c.L("عمولة الشركة والسوق مطروحة من المبيعات", "Company/market commission deducted from sales");
                    x.Explain = c.L("ترحيل الفاتورة يطرح عمولة الشركة والسوق من سطر حساب المبيعات، والاستعراض يعرض الإجمالي قبلها؛ القيد مطابق لترحيلها.",
                        "Posting deducts the company and market commission from the sales line, while the list shows the total before it; the entry matches its posting.");
                    x.Side = "both"; break;
                case "bsAccount":
                    x.Title = c.L("حساب مبيعات الدفتر حساب ميزانية لا إيرادات", "The book's sales account is a balance-sheet account");
                    x.Explain = c.L("دفتر هذه الفواتير يقيّد مبيعاتها على حساب حسابُه الختامي «الميزانية» (جاري شريك أو مستحقات أو غيرهما)، فلا تظهر مبيعاتها في حسابات الإيرادات في الميزان.",
                        "These invoices' book credits their sales to an account whose final account is the balance sheet (a partner current account, receivables…), so their sales never reach the revenue accounts in the trial balance.");
                    x.Fix = c.L("إن كانت مبيعات فعلاً فاجعل حساب المبيعات في خصائص الدفتر حساب إيرادات، أو صحّح الحساب الختامي للحساب.",
                        "If these are real sales, set a revenue account as the book's sales account, or fix the account's final account.");
                    x.Side = "list"; break;
                // Per its text, this reason gathers differences under half a cent, across many
                // documents, into one total instead of listing each as a separate cause.
                case "crumbs":
                    x.Title = c.L("فروق كسور صغيرة", "Small fraction differences");
                    x.Explain = c.L("فروق أقل من نصف هللة في مستندات كثيرة (تقريب الكسور بين الفاتورة وقيدها)، مجموعها هنا.",
                        "Differences under half a cent across many documents (rounding between the invoice and its entry), summed here.");
                    x.Side = "both"; break;
                case "postedNoEntry":
                    x.Title = c.L("معلَّمة مرحّلة ولا قيد لها", "Marked posted but no entry");
                    x.Explain = c.L("حالة الفاتورة «مرحّلة» ولا توجد أي حركة قيد لها: القيد حُذف أو لم يُكتب.",
                        "The invoice is flagged as posted but has no entry rows: the entry was deleted or never written.");
                    x.Fix = c.L("أعد ترحيل الفاتورة (فكّ الترحيل ثم الترحيل).", "Re-post the invoice (unpost, then post).");
                    x.Side = "list"; break;
                case "ltotal":
                    x.Title = c.L("المبلغ المحلي في القيد يخالف مبلغه", "Local amount in the entry differs from its amount");
                    x.Explain = c.L("قيد الفاتورة مطابق لإجماليها بالمبلغ، لكن عمود المبلغ بالعملة المحلية (LTotal) الذي يقرؤه الميزان والأستاذ مختلف.",
                        "The invoice entry matches its total in amount, but the local-currency column (LTotal) that the trial balance and ledger read is different.");
                    x.Fix = c.L("أعد ترحيل هذه الفواتير ليُكتب المبلغ المحلي صحيحاً.",
                        "Re-post these invoices so the local amount is written correctly.");
                    x.Side = "both"; break;
                case "currency":
                    x.Title = c.L("فواتير بعملة أخرى", "Invoices in another currency");
                    x.Explain = c.L("الاستعراض يجمع إجمالي الفاتورة بعملتها، والترحيل يكتب على حساب المبيعات مبلغها المحلي بسعر صرفها، والميزان والأستاذ يقرآن المحلي؛ القيد مطابق لترحيلها.",
                        "The list sums the invoice total in its own currency, while posting writes its local amount at its exchange rate to the sales account, and the trial balance and ledger read the local amount; the entry matches its posting.");
                    x.Side = "both"; break;
                case "ltotalUnbal":
                    x.Title = c.L("المبلغ المحلي لسطر المبيعات زائد، والقيد غير متوازن بالعملة المحلية",
                        "The sales line's local amount is inflated; the entry is unbalanced in local currency");
                    x.Explain = c.L("قيد الفاتورة مطابق لترحيلها بالمبلغ ومتوازن به، لكن الترحيل كتب المبلغ المحلي (LTotal) لسطر حساب مبيعات الدفتر = الإجمالي + قيمة سطور المواد بدل الإجمالي − قيمتها، فمدين القيد بالعملة المحلية لا يساوي دائنه بضعف قيمة سطور المواد، والميزان والأستاذ يقرآن المبلغ المحلي. هذا ما يكتبه ترحيل برنامج الديسكتوب حين تُرحَّل سطور المواد على حساب مستقل (الجرد المستمر أو حساب المادة).",
                        "The invoice entry matches its posting in amount and balances in it, but posting wrote the local amount (LTotal) of the book's sales line as total + item lines instead of total − item lines, so the entry's local debit differs from its local credit by twice the item lines, and the trial balance and ledger read the local amount. This is what the desktop posting writes when item lines post to a separate account (perpetual inventory or the item's account).");
                    x.Fix = c.L("إعادة الترحيل من برنامج الديسكتوب تكتبه كما هو؛ الترحيل من الويب يكتب المبلغ المحلي مساوياً للمبلغ.",
                        "Re-posting from the desktop writes it the same way again; posting from the web writes the local amount equal to the amount.");
                    x.Side = "both"; break;
                // This case matches RecExpected's zero-or-negative AccDis, and AccDis-equals-Acc,
                // branches, where the discount stays inside the sales account.
                case "disInside":
                    x.Title = c.L("الخصم مطروح من حساب المبيعات", "Discount deducted inside the sales account");
                    x.Explain = c.L("الاستعراض يعرض الإجمالي قبل الخصم، والترحيل يطرح الخصم من حساب المبيعات نفسه لأن الدفتر بلا حساب خصم مستقل (أو حساب الخصم = حساب المبيعات)؛ القيد مطابق لترحيلها.",
                        "The list shows the total before discount, while posting deducts the discount from the sales account itself because the book has no separate discount account (or it equals the sales account); the entry matches its posting.");
                    x.Fix = c.L("حدّد حساب «خصم مسموح به» مستقلاً في خصائص دفتر المبيعات إن أردت تطابق الرقمين.",
                        "Set a separate «discount allowed» account in the sales book properties if you want both figures to match.");
                    x.Side = "both"; break;
                // This case matches RecExpected's Dis < 0 branch, where subtracting a negative acc
                // adds the amount to sales.
                case "disNegative":
                    x.Title = c.L("خصم سالب (زيادة) أُضيف إلى حساب المبيعات", "Negative discount (surcharge) added to the sales account");
                    x.Explain = c.L("خانة الخصم بقيمة سالبة، والترحيل لا يكتب سطر خصم إلا لخصم موجب، فأضاف قيمتها إلى حساب المبيعات بينما يعرض الاستعراض الإجمالي بدونها؛ القيد مطابق لترحيلها.",
                        "The discount field is negative and posting writes a discount line only for a positive discount, so it added the amount to the sales account while the list shows the total without it; the entry matches its posting.");
                    x.Side = "both"; break;
                // Text for invoices whose entry differs from the posting result, with no discount,
                // commission, currency or local-amount case to explain the gap.
                case "mismatch":
                    x.Title = c.L("قيد الفاتورة لا يطابق نتيجة ترحيلها", "Invoice entry differs from its posting result");
                    x.Explain = c.L("ترحيل الفاتورة يقيّد على حساب مبيعات دفترها وحسابات مبيعات المواد «نتيجة الترحيل»، وقيدها الحالي يقيّد قيمة أخرى («في قيدها»): كُتب القيد بإصدار ترحيل أقدم أو عُدّلت الفاتورة بعد ترحيلها دون إعادة ترحيل.",
                        "Posting the invoice credits its book's sales account and the item sales accounts with the «posting result», while its current entry carries another value («in its entry»): the entry was written by an older posting version, or the invoice was edited after posting without re-posting.");
                    x.Fix = c.L("افتح الفاتورة وأعد ترحيلها (فكّ الترحيل ثم الترحيل)، فيُكتب قيدها بنتيجة الترحيل.",
                        "Open the invoice and re-post it (unpost, then post) so its entry is written with the posting result.");
                    x.Side = "both"; break;
                case "dateOut":
                    x.Title = c.L("قيد الفاتورة بتاريخ خارج الفترة", "Invoice entry dated outside the period");
                    x.Explain = c.L("الاستعراض يرشّح بتاريخ الفاتورة، والميزان بتاريخ القيد؛ قيد هذه الفواتير (أو جزء منه) بتاريخ خارج الفترة.",
                        "The list filters by invoice date and the trial balance by entry date; these invoices' entries (or part of them) fall outside the period.");
                    x.Side = "both"; break;
                case "branchOut":
                    x.Title = c.L("قيد الفاتورة على فرع آخر", "Invoice entry on another branch");
                    x.Explain = c.L("الاستعراض يرشّح بفرع الفاتورة، والميزان بفرع حركة القيد؛ القيد مسجّل على فرع غير فرع الفاتورة.",
                        "The list filters by the invoice branch and the trial balance by the entry row branch; the entry carries a different branch.");
                    x.Side = "both"; break;
                // The "gl" keys from here on describe rows that reach the sales accounts in the
                // trial balance without a matching invoice in the current list.
                case "tbExcludedInv":
                    x.Title = c.L("حركات فواتير يستبعدها الميزان", "Invoice entry rows the trial balance excludes");
                    x.Explain = c.L("حركات القيد معلَّمة «قديمة» (IsOld) أو على حساب ختامي، والميزان لا يجمعها.",
                        "The entry rows are flagged old (IsOld) or sit on a closing account, which the trial balance does not sum.");
                    x.Side = "gl"; break;
                case "orphan":
                    x.Title = c.L("قيود فواتير مبيع غير موجودة", "Entries of sales invoices that no longer exist");
                    x.Explain = c.L("حركات قيد مبيعات على حسابات المبيعات وفاتورتها غير موجودة (حُذفت نهائياً وبقي قيدها).",
                        "Sales entry rows on the sales accounts whose invoice no longer exists (deleted for good, entry left behind).");
                    x.Fix = c.L("احذف هذه القيود اليتيمة أو أعد إنشاء فواتيرها.",
                        "Remove these orphan entries or recreate their invoices.");
                    x.Side = "gl"; break;
                case "invOutside":
                    x.Title = c.L("فواتير بتاريخ خارج الفترة وقيدها داخلها", "Invoices dated outside the period, entry inside it");
                    x.Explain = c.L("تاريخ الفاتورة خارج الفترة فلا يعرضها الاستعراض، وتاريخ قيدها داخل الفترة فيجمعه الميزان.",
                        "The invoice date is outside the period so the list skips it, while its entry date is inside so the trial balance counts it.");
                    x.Side = "gl"; break;
                case "invOtherBranch":
                    x.Title = c.L("فواتير فرع آخر قيدها على هذا الفرع", "Other-branch invoices posted on this branch");
                    x.Explain = c.L("فرع الفاتورة غير الفرع المختار، وحركة قيدها على الفرع المختار.",
                        "The invoice belongs to another branch while its entry rows carry the selected branch.");
                    x.Side = "gl"; break;
                case "invOther":
                    x.Title = c.L("قيود فواتير مبيع أخرى", "Other sales invoice entries");
                    x.Explain = c.L("حركات قيد مبيعات لفواتير لا يعرضها الاستعراض بالفلتر الحالي.",
                        "Sales entry rows of invoices the list does not show with the current filter.");
                    x.Side = "gl"; break;
                case "returns":
                    x.Title = c.L("مرتجعات مبيعات مرحّلة على حساب المبيعات", "Sales returns posted to the sales account");
                    x.Explain = c.L("استعراض «المبيعات» لا يشمل المرتجعات، لكن دفتر المرتجع يقيّدها مديناً على حساب المبيعات نفسه فتنقص رصيده.",
                        "The «sales» list excludes returns, but the return book debits them to the sales account itself, reducing its balance.");
                    x.Fix = c.L("للمقارنة بالصافي اختر في الاستعراض نوع «مبيعات ومرتجعها»، أو خصّص حساب «مردودات المبيعات» في دفتر المرتجع.",
                        "To compare net figures choose «sales and returns» in the list, or set a separate «sales returns» account in the return book.");
                    x.Side = "gl"; break;
                case "manual":
                    x.Title = c.L("سندات قيد على حسابات المبيعات", "Journal vouchers on the sales accounts");
                    x.Explain = c.L("قيود يدوية (تسويات أو تصحيح أو إقفال أو تحويل) على حسابات المبيعات، تظهر في الميزان والأستاذ ولا مكان لها في استعراض الفواتير.",
                        "Manual entries (adjustments, corrections, closing or transfers) on the sales accounts: they show in the trial balance and ledger but not in the invoice list.");
                    x.Side = "gl"; break;
                case "dnotes":
                    x.Title = c.L("أوامر تسليم/استلام مرحّلة على حسابات المبيعات", "Delivery/receipt notes posted to the sales accounts");
                    x.Explain = c.L("أوامر التسليم ليست فواتير مبيع فلا يعرضها استعراض المبيعات، لكن قيدها وصل إلى حسابات المبيعات.",
                        "Delivery notes are not sales invoices so the sales list skips them, yet their entry reached the sales accounts.");
                    x.Side = "gl"; break;
                case "vouchers":
                    x.Title = c.L("سندات قبض/صرف/شيكات على حسابات المبيعات", "Receipts/payments/cheques on the sales accounts");
                    x.Explain = c.L("سندات مالية قُيّدت على حساب مبيعات، وهي ليست فواتير.",
                        "Money vouchers posted to a sales account; they are not invoices.");
                    x.Side = "gl"; break;
                case "noType":
                    x.Title = c.L("حركات بلا نوع مستند", "Rows without a document type");
                    x.Explain = c.L("حركات على حسابات المبيعات بلا نوع مستند (رصيد افتتاحي أو نقل أو إدخال مباشر).",
                        "Rows on the sales accounts without a document type (opening balance, transfer or direct insert).");
                    x.Side = "gl"; break;
                // The "ledger" keys (isOld, isOldNull, finalAcc) describe rows the ledger shows
                // but the trial balance drops, so the gap lies between those two views.
                case "isOld":
                    x.Title = c.L("حركات معلَّمة «قديمة» (IsOld)", "Rows flagged old (IsOld)");
                    x.Explain = c.L("الميزان يجمع الحركات IsOld = 0 وحدها، والأستاذ (كشف الحساب) يعرض كل الحركات.",
                        "The trial balance sums rows with IsOld = 0 only, while the ledger shows every row.");
                    x.Side = "ledger"; break;
                // Kept apart from isOld because a NULL IsOld fails the IsOld = 0 test as well, yet
                // it is not flagged old; per its Fix text, re-posting repairs these rows.
                case "isOldNull":
                    x.Title = c.L("حركات بلا قيمة في عمود IsOld", "Rows with an empty IsOld");
                    x.Explain = c.L("شرط الميزان IsOld = 0 يُسقط الحركة التي عمودها فارغ (NULL)، والأستاذ يعرضها.",
                        "The trial balance condition IsOld = 0 drops rows whose column is empty (NULL); the ledger shows them.");
                    x.Fix = c.L("هذه الحركات كُتبت ناقصة؛ إعادة ترحيل مستنداتها تصحّحها.",
                        "These rows were written incomplete; re-posting their documents fixes them.");
                    x.Side = "ledger"; break;
                case "finalAcc":
                    x.Title = c.L("حساب مبيعات من نوع «ختامي»", "Sales account of the closing type");
                    x.Explain = c.L("الميزان يستبعد الحسابات الختامية (أو بلا نوع)، والأستاذ يعرض حركاتها.",
                        "The trial balance skips closing (or untyped) accounts, while the ledger shows their rows.");
                    x.Fix = c.L("صحّح نوع الحساب في دليل الحسابات.", "Fix the account type in the chart of accounts.");
                    x.Side = "ledger"; break;
                // Every key not listed above ends up here, including the "mtype" keys built from a
                // document type, such as "mtype31".
                default:
                {
                    // Removing "mtype" leaves the type number, so "mtype31" gives 31. If the rest
                    // is not an integer, TryParse leaves t at 0, and the title then uses the "No
                    // type" label.
                    int.TryParse(k.Replace("mtype", ""),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out int t);
                    // The title uses the type label in the middle, for example "Rows of Transfer
                    // on the sales accounts" for type 31.
                    x.Title = c.L("حركات ", "Rows of ") + RecTypeName(t, c.Ar)
                        + c.L(" على حسابات المبيعات", " on the sales accounts");
                    x.Explain = c.L("مستندات من غير فواتير المبيع قُيّدت على حسابات المبيعات، فتظهر في الميزان لا في الاستعراض.",
                        "Documents other than sales invoices posted to the sales accounts: they show in the trial balance, not in the list.");
                    x.Side = "gl"; break;
                }
            }
            return x;
        }

        /// <summary>
        /// Returns the label for a document type code used on entry rows, with the first string
        /// when ar is true and the English one otherwise. It serves AddInv (always 22), AddDoc (the
        /// document's Mtype) and NewReason's fallback title. Codes not listed here get a generic
        /// label.
        /// </summary>
        public static string RecTypeName(int tp, bool ar)
        {
            switch (tp)
            {
                case 0: return ar ? "بلا نوع" : "No type";
                case 1: return ar ? "سند قيد" : "Entry voucher";
                case 2: return ar ? "سندات صرافة" : "Exchange voucher";
                case 6: return ar ? "يومية الصندوق" : "Cash";
                case 7: return ar ? "سند قبض" : "Receipt";
                case 8: return ar ? "سند دفع" : "Payment";
                case 9: return ar ? "تحصيل شيك قبض" : "Cheque receipt collection";
                case 10: return ar ? "تحصيل شيك دفع" : "Cheque payment collection";
                case 17: return ar ? "قيد أصول" : "Assets entry";
                case 20: return ar ? "مشتريات" : "Purchases";
                case 21: return ar ? "مرتجع مشتريات" : "Purchases return";
                case 22: return ar ? "مبيعات" : "Sales";
                case 23: return ar ? "مرتجع مبيعات" : "Sales return";
                case 31: return ar ? "مناقلة" : "Transfer";
                case 42: return ar ? "أمر استلام" : "Receipt note";
                case 43: return ar ? "أمر تسليم" : "Delivery note";
                // An unlisted code still gets a readable label, for example 99 gives "Type 99".
                // The invariant culture keeps the digits the same whatever the thread's culture.
                default: return (ar ? "نوع " : "Type ")
                    + tp.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
