/*
 * Turns one entity's precomputed sales figures into bilingual findings and recommendations, and
 * builds the SQL pieces and display names used when a report is drilled into or grouped.
 * EntityFindings reads a filled LormetroAnaEntityResult and appends to its Findings and Recs
 * lists, comparing the entity with the company rates stored on the same object; RoundEntity passes
 * its numeric fields through R2 or R1. Spec maps a drill filter kind to a where fragment plus
 * flags, and GroupKind, GroupName and GroupNamesAsync turn grouping keys into labels, querying
 * name tables in batches. LoadColsAsync fills the Ctx column sets that Spec checks for an optional
 * IsDelete column, so it must run before Spec handles "pairs". CatMapsAsync, MatCatsAsync and
 * ChainOf load the category tree and walk a category's ancestors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Visual.Analytics
{
    /// <summary>Drill / progressive disclosure and per-entity findings (customer, item,
    /// user, delegate, branch profiles) for the sales-analysis report.</summary>
    public static partial class SalesAnalysisData
    {
        /// <summary>Verdict lines and recommendations of an entity profile, same thresholds as
        /// the company analysis, applied to this entity against the company's own rates.</summary>
        private static void EntityFindings(LormetroAnaEntityResult x, Ctx c, bool showProfit)
        {
            // Findings and recommendations are appended to the lists already on the result, so
            // entries added before this call are kept and count against the empty-list fallbacks
            // at the end.
            var findings = x.Findings;
            var recs = x.Recs;
            // Each finding carries a severity ("info", "good", "warn" or "bad"), the Arabic and
            // English text passed through c.L, and an optional drill kind that Spec understands,
            // or null when the finding has no drill.
            Action<string, string, string, string> add = (sev, ar, en, drill) =>
                findings.Add(new LormetroAnaFinding { Sev = sev, Text = c.L(ar, en), Drill = drill });
            Action<string, string> rec = (ar, en) => recs.Add(c.L(ar, en));
            // Only these kinds get the invoice-count versus basket-value explanation of a trend;
            // items are left out.
            bool principal = x.Kind == "customer" || x.Kind == "user" || x.Kind == "delegate" || x.Kind == "branch";
            // Any kind not matched earlier falls through to the branch wording.
            string subj = x.Kind == "customer" ? c.L("العميل", "the customer")
                : x.Kind == "item" ? c.L("المادة", "the item")
                : x.Kind == "user" ? c.L("المستخدم", "the user")
                : x.Kind == "delegate" ? c.L("المندوب", "the delegate")
                : c.L("الفرع", "the branch");

            // An entity with neither sales nor return invoices has no meaningful rates, so only
            // the inactivity notes are produced and every later check is skipped.
            if (x.Invoices == 0 && x.ReturnInvoices == 0)
            {
                add("info", "لا حركة لـ" + subj + " في الفترة.", "No activity for " + subj + " in the period.", null);
                // Prior net above RecEps with nothing now marks an entity that stopped; it adds a
                // warning and a follow-up recommendation before returning.
                if (x.PrevNet > RecEps)
                {
                    add("warn", "كان له في الفترة السابقة " + N(x.PrevNet) + " ثم توقّف.", "Had " + N(x.PrevNet) + " in the previous period, then stopped.", null);
                    rec("تواصل معه لمعرفة سبب التوقّف.", "Reach out to learn why activity stopped.");
                }
                return;
            }
            // Trend versus the same days one period earlier.
            if (x.HasTrend)
            {
                // Changes within 15% either way produce no trend finding. Example: TrendPct -22
                // gives a "bad" line reading "Down 22%" with a month drill; +18 gives a "good"
                // line.
                if (x.TrendPct <= -15) add("bad", "تراجع " + P(-x.TrendPct) + " عن الفترة السابقة (" + N(x.Net) + " مقابل " + N(x.PrevNet) + ").", "Down " + P(-x.TrendPct) + " vs the previous period (" + N(x.Net) + " vs " + N(x.PrevNet) + ").", "month");
                else if (x.TrendPct >= 15) add("good", "نمو " + P(x.TrendPct) + " عن الفترة السابقة (" + N(x.Net) + " مقابل " + N(x.PrevNet) + ").", "Up " + P(x.TrendPct) + " vs the previous period (" + N(x.Net) + " vs " + N(x.PrevNet) + ").", "month");
                // Percentage change in invoice count, left at 0 when there were no previous
                // invoices. Example: 8 invoices now versus 10 before gives -20.
                double invTrend = x.PrevInvoices > 0 ? (x.Invoices - x.PrevInvoices) * 100.0 / x.PrevInvoices : 0;
                // Percentage change in average basket, left at 0 when the previous basket is not
                // above RecEps.
                double avgTrend = x.PrevAvgBasket > RecEps ? (x.AvgBasket - x.PrevAvgBasket) / x.PrevAvgBasket * 100.0 : 0;
                // Names whichever driver moved more in absolute terms as the main cause, with ties
                // going to invoice count. Example: invTrend -20 and avgTrend -5 says the change
                // comes more from invoice count (-20) than basket value (-5).
                if (principal && x.PrevInvoices > 0 && Math.Abs(x.TrendPct) >= 15)
                    add("info", "التغير من " + (Math.Abs(invTrend) >= Math.Abs(avgTrend) ? "عدد الفواتير (" + Sg(invTrend) + ")" : "قيمة الفاتورة (" + Sg(avgTrend) + ")") + " أكثر من " + (Math.Abs(invTrend) >= Math.Abs(avgTrend) ? "قيمتها (" + Sg(avgTrend) + ")" : "عددها (" + Sg(invTrend) + ")") + ".",
                        "The change comes more from " + (Math.Abs(invTrend) >= Math.Abs(avgTrend) ? "invoice count (" + Sg(invTrend) + ")" : "basket value (" + Sg(avgTrend) + ")") + " than " + (Math.Abs(invTrend) >= Math.Abs(avgTrend) ? "basket value (" + Sg(avgTrend) + ")" : "invoice count (" + Sg(invTrend) + ")") + ".", null);
            }
            else if (x.PrevNet <= RecEps && x.Net > RecEps)
                add("info", "لا مبيعات في الفترة السابقة (جديد أو عائد).", "No sales in the previous period (new or returning).", null);

            // A share of 25% or more is reported as info, and from 40% it becomes a warning about
            // concentration.
            if (x.Share >= 25)
                add(x.Share >= 40 ? "warn" : "info",
                    "يصنع " + P(x.Share) + " من مبيعات الشركة في الفترة" + (x.Share >= 40 ? "؛ تركّز مرتفع." : "."),
                    "Makes " + P(x.Share) + " of company sales in the period" + (x.Share >= 40 ? "; high concentration." : "."), null);

            // Discounting against the company's own rate for the same entity.
            if (x.Discount > RecEps && x.DiscPct >= Math.Max(3, x.CoDiscPct * 1.5))
            {
                // The discount bar is the larger of 3 points and 1.5 times the company rate: a
                // company rate of 4% needs 6%, a rate of 1% still needs 3%. When the bar is
                // missed, a "good" line is added only if the company rate is at least 2% and the
                // entity stays at half of it or less.
                add("warn", "يخصم " + P(x.DiscPct) + " مقابل " + P(x.CoDiscPct) + " للشركة (" + N(x.Discount) + ").",
                    "Discounts " + P(x.DiscPct) + " vs the company's " + P(x.CoDiscPct) + " (" + N(x.Discount) + ").", "discount");
                // Only users, delegates and customers get a discount recommendation; items and
                // branches get the finding alone.
                if (x.Kind == "user" || x.Kind == "delegate") rec("راجع صلاحية «أقصى خصم» في بطاقة المستخدم وقارن خصمه بهامشه.", "Review the maximum-discount permission on the user card and compare the discount with the margin.");
                else if (x.Kind == "customer") rec("راجع مستوى سعر هذا العميل: خصم دائم يعني أن سعر القائمة لا يعبّر عن سعره الفعلي.", "Review this customer's price level: a permanent discount means the list price is not the real price.");
            }
            else if (x.Discount > RecEps && x.CoDiscPct >= 2 && x.DiscPct <= x.CoDiscPct * 0.5)
                add("good", "خصمه " + P(x.DiscPct) + " دون معدّل الشركة " + P(x.CoDiscPct) + ".", "Discount " + P(x.DiscPct) + " below the company's " + P(x.CoDiscPct) + ".", null);

            // The returns bar is the larger of 5 points and 1.5 times the company return rate; 15%
            // or more raises the severity from "warn" to "bad". Example: a company rate of 4%
            // gives a bar of 6%.
            if (x.Returns > RecEps && x.ReturnPct >= Math.Max(5, x.CoReturnPct * 1.5))
            {
                add(x.ReturnPct >= 15 ? "bad" : "warn",
                    "مرتجعاته " + P(x.ReturnPct) + " (" + N(x.Returns) + "، " + x.ReturnInvoices + " فاتورة) مقابل " + P(x.CoReturnPct) + " للشركة.",
                    "Returns " + P(x.ReturnPct) + " (" + N(x.Returns) + ", " + x.ReturnInvoices + " invoices) vs the company's " + P(x.CoReturnPct) + ".", "returns");
                rec(x.Kind == "item" ? "تتبّع سبب إرجاع هذه المادة (جودة، مطابقة، تسعير)." : "تتبّع أسباب المرتجعات (جودة، خطأ توريد، تسعير) وناقشها.",
                    x.Kind == "item" ? "Trace why this item is returned (quality, fit, pricing)." : "Trace the return reasons (quality, wrong supply, pricing) and discuss them.");
            }

            // Margin checks run only when profit is shown and the entity has positive net sales,
            // so a zero or negative Net never reaches the margin comparisons.
            if (showProfit && x.Net > RecEps)
            {
                // A company margin of 0.5 or less disables the low-margin test. Otherwise the
                // entity is flagged below 60% of the company margin: 20% at company level flags
                // anything under 12%. The "good" branch needs both 1.3 times the company margin
                // and at least 10%.
                if (x.CoMargin > 0.5 && x.Margin < x.CoMargin * 0.6)
                {
                    add("warn", "هامشه " + P(x.Margin) + " دون معدّل الشركة " + P(x.CoMargin) + ".", "Margin " + P(x.Margin) + " below the company's " + P(x.CoMargin) + ".", null);
                    rec("راجع سعر البيع أو الكلفة" + (x.Kind == "item" ? " لهذه المادة." : " للمواد التي يبيعها بهامش ضعيف (أعلى المواد أدناه)."),
                        "Review the selling price or cost" + (x.Kind == "item" ? " of this item." : " of the items sold at a weak margin (top items below)."));
                }
                else if (x.Margin >= x.CoMargin * 1.3 && x.Margin >= 10)
                    add("good", "هامشه " + P(x.Margin) + " فوق معدّل الشركة " + P(x.CoMargin) + ".", "Margin " + P(x.Margin) + " above the company's " + P(x.CoMargin) + ".", null);
                // Erosion means more than 3 points below the previous period's margin, and it is
                // tested only when trend data exists and the previous margin was above 0.5.
                if (x.HasTrend && x.PrevMargin > 0.5 && x.Margin < x.PrevMargin - 3)
                    add("warn", "الهامش تآكل من " + P(x.PrevMargin) + " إلى " + P(x.Margin) + ".", "Margin eroded from " + P(x.PrevMargin) + " to " + P(x.Margin) + ".", null);
                // The loss amount is shown negated, so LossValue is expected to be negative when
                // loss lines exist.
                if (x.LossLines > 0)
                {
                    // The "bad" bar is a loss larger than both 500 and 1% of Net. Example: Net
                    // 100000 gives a bar of 1000, so LossValue -1500 is "bad" and -800 stays
                    // "warn".
                    add(x.LossValue < -Math.Max(500, x.Net * 0.01) ? "bad" : "warn",
                        x.LossLines + " سطراً بيعت دون الكلفة بخسارة " + N(-x.LossValue) + ".",
                        x.LossLines + " lines sold below cost, losing " + N(-x.LossValue) + ".", "loss");
                    // Items get a minimum-price recommendation, while the other kinds are pointed
                    // at the loss drill attached to this finding.
                    rec(x.Kind == "item" ? "ضع حدّاً أدنى لسعر هذه المادة (الكلفة + هامش) في بطاقتها." : "افتح سطور الخسارة (انقر الملاحظة) وضع حدّاً أدنى للسعر أو قيّد الخصم لمن يبيع دون الكلفة.",
                        x.Kind == "item" ? "Set a minimum price (cost + margin) on this item's card." : "Open the loss lines (click the finding) and set a minimum price or cap the discount for whoever sells below cost.");
                }
            }
            // Needs at least 3 below-list lines that also make up 30% or more of all lines.
            // Example: 20 lines need 6, and 5 lines still need 3; the percentage shown falls back
            // to 0 when Lines is 0.
            if (x.BelowListLines > 0 && x.BelowListLines >= Math.Max(3, x.Lines * 0.3) && x.BelowListValue > RecEps)
                add("info", "بيع دون سعر القائمة في " + x.BelowListLines + " سطراً (" + P(x.Lines > 0 ? 100.0 * x.BelowListLines / x.Lines : 0) + ") بتنازل " + N(x.BelowListValue) + ".",
                    "Sold below list price in " + x.BelowListLines + " lines (" + P(x.Lines > 0 ? 100.0 * x.BelowListLines / x.Lines : 0) + "), giving up " + N(x.BelowListValue) + ".", "belowlist");

            // Items get price checks, while the other kinds get recency, dominance, basket and
            // editing checks.
            if (x.Kind == "item")
            {
                // A price spread is reported when the highest price exceeds 1.2 times a positive
                // lowest price and some quantity was sold. Example: min 10 needs max above 12.
                if (x.MinPrice > 0 && x.MaxPrice > x.MinPrice * 1.2 && x.Qty > 0.0005)
                {
                    // The highest per-user entry is taken from all prices, but the lowest ignores
                    // entries whose average is zero or below. The user names are shown only when
                    // both exist and are different objects.
                    var hi = x.Prices.OrderByDescending(pr => pr.AvgPrice).FirstOrDefault();
                    var lo = x.Prices.Where(pr => pr.AvgPrice > 0).OrderBy(pr => pr.AvgPrice).FirstOrDefault();
                    add("warn", "تشتّت سعر البيع: من " + Q(x.MinPrice) + " إلى " + Q(x.MaxPrice) + " (متوسط " + Q(x.AvgPrice) + ")" +
                        (hi != null && lo != null && !ReferenceEquals(hi, lo) ? "؛ الأعلى عند " + hi.User + " (" + Q(hi.AvgPrice) + ") والأدنى عند " + lo.User + " (" + Q(lo.AvgPrice) + ")" : "") + ".",
                        "Selling price varies from " + Q(x.MinPrice) + " to " + Q(x.MaxPrice) + " (average " + Q(x.AvgPrice) + ")" +
                        (hi != null && lo != null && !ReferenceEquals(hi, lo) ? "; highest with " + hi.User + " (" + Q(hi.AvgPrice) + "), lowest with " + lo.User + " (" + Q(lo.AvgPrice) + ")" : "") + ".", null);
                    rec("وحّد سعر هذه المادة أو قيّد تعديله يدوياً؛ التشتّت بين المستخدمين يعني تسعيراً اجتهادياً.",
                        "Unify this item's price or restrict manual overrides; variation between users means ad-hoc pricing.");
                }
                // A 3% tolerance below list price is allowed. Example: list 100 and average 96 is
                // reported as 4% below, while 98 is not.
                if (x.ListPrice > RecEps && x.AvgPrice > RecEps && x.AvgPrice < x.ListPrice * 0.97)
                    add("info", "متوسط سعر البيع " + Q(x.AvgPrice) + " دون سعر القائمة " + Q(x.ListPrice) + " (" + P((1 - x.AvgPrice / x.ListPrice) * 100) + ").",
                        "Average selling price " + Q(x.AvgPrice) + " below the list price " + Q(x.ListPrice) + " (" + P((1 - x.AvgPrice / x.ListPrice) * 100) + ").", null);
                // The first top-customer entry is the one tested; Id > 0 keeps the entry with no
                // account out of this finding.
                var topC = x.TopCustomers.FirstOrDefault();
                if (topC != null && topC.Id > 0 && topC.Share >= 50)
                    add("info", "عميل واحد (" + topC.Name + ") يشتري " + P(topC.Share) + " من هذه المادة.",
                        "One customer (" + topC.Name + ") buys " + P(topC.Share) + " of this item.", null);
            }
            else
            {
                // Thirty or more days since the last invoice is info, and sixty or more is a
                // warning. Only customers get the call-back recommendation.
                if (x.DaysSinceLast >= 30)
                {
                    add(x.DaysSinceLast >= 60 ? "warn" : "info", "لا حركة منذ " + x.DaysSinceLast + " يوماً (آخر فاتورة " + x.LastDate + ").",
                        "No activity for " + x.DaysSinceLast + " days (last invoice " + x.LastDate + ").", null);
                    if (x.Kind == "customer") rec("اتصل بالعميل قبل أن يتحوّل إلى «خامل».", "Call the customer before they go dormant.");
                }
                // Dominance by one item is reported only when the entity sold at least two items,
                // so a single-item entity is not flagged at 100%.
                if (x.TopItems.FirstOrDefault() is { } domItem && domItem.Share >= 50 && x.Items >= 2)
                    add("info", "مادة واحدة (" + domItem.Name + ") تصنع " + P(domItem.Share) + " من مبيعاته.",
                        "One item (" + domItem.Name + ") makes " + P(domItem.Share) + " of its sales.", null);
                // Skipped for customers themselves; for other kinds it needs a real account (Id >
                // 0) and at least two customers.
                if (x.Kind != "customer" && x.TopCustomers.FirstOrDefault() is { } domCust && domCust.Id > 0 && domCust.Share >= 50 && x.Customers >= 2)
                    add("info", "عميل واحد (" + domCust.Name + ") يمثّل " + P(domCust.Share) + " من مبيعاته.",
                        "One customer (" + domCust.Name + ") is " + P(domCust.Share) + " of its sales.", null);
                // Basket comparisons need at least five invoices. Under half the company average
                // is info, and twice or more is "good"; values in between produce nothing.
                if (x.Invoices >= 5 && x.CoAvgBasket > RecEps && x.AvgBasket < x.CoAvgBasket * 0.5)
                    add("info", "متوسط فاتورته " + N(x.AvgBasket) + " مقابل " + N(x.CoAvgBasket) + " للشركة.",
                        "Average invoice " + N(x.AvgBasket) + " vs the company's " + N(x.CoAvgBasket) + ".", null);
                else if (x.Invoices >= 5 && x.CoAvgBasket > RecEps && x.AvgBasket >= x.CoAvgBasket * 2)
                    add("good", "متوسط فاتورته " + N(x.AvgBasket) + " ضعف معدّل الشركة " + N(x.CoAvgBasket) + ".",
                        "Average invoice " + N(x.AvgBasket) + " is double the company's " + N(x.CoAvgBasket) + ".", null);
                // Editing after saving is flagged at 20% of invoices or more, again only from five
                // invoices, with a drill into the edited invoices.
                if (x.Invoices >= 5 && x.EditedPct >= 20)
                    add("warn", P(x.EditedPct) + " من فواتيره عُدّلت بعد حفظها (" + x.EditedInvoices + ").",
                        P(x.EditedPct) + " of its invoices were edited after saving (" + x.EditedInvoices + ").", "edited");
            }
            // Both lists end non-empty: a neutral "good" finding and a generic recommendation are
            // added when no rule fired.
            if (findings.Count == 0) add("good", "لا ملاحظات: الأداء ضمن معدّلات الشركة.", "No findings: performance within company norms.", null);
            if (recs.Count == 0) rec("لا توصية خاصة؛ تابعه ضمن التقرير العام.", "No specific recommendation; follow it in the main report.");
        }

        /// <summary>
        /// Passes the amounts, quantities and prices through R2 and the percentages and margins
        /// through R1; the comparisons in EntityFindings use whatever values the fields hold when
        /// it runs.
        /// </summary>
        private static void RoundEntity(LormetroAnaEntityResult x)
        {
            x.Net = R2(x.Net); x.PrevNet = R2(x.PrevNet); x.TrendPct = R1(x.TrendPct);
            x.Gross = R2(x.Gross); x.Discount = R2(x.Discount); x.DiscPct = R1(x.DiscPct);
            x.Returns = R2(x.Returns); x.ReturnPct = R1(x.ReturnPct);
            x.Profit = R2(x.Profit); x.PrevProfit = R2(x.PrevProfit); x.Margin = R1(x.Margin); x.PrevMargin = R1(x.PrevMargin);
            x.Qty = R2(x.Qty); x.RetQty = R2(x.RetQty); x.AvgBasket = R2(x.AvgBasket); x.PrevAvgBasket = R2(x.PrevAvgBasket);
            x.AvgPrice = R2(x.AvgPrice); x.ListPrice = R2(x.ListPrice); x.MinPrice = R2(x.MinPrice); x.MaxPrice = R2(x.MaxPrice);
            x.LossValue = R2(x.LossValue); x.BelowListValue = R2(x.BelowListValue);
            x.EditedPct = R1(x.EditedPct); x.Share = R1(x.Share);
            x.CoDiscPct = R1(x.CoDiscPct); x.CoReturnPct = R1(x.CoReturnPct); x.CoMargin = R1(x.CoMargin); x.CoAvgBasket = R2(x.CoAvgBasket);
        }

        /// <summary>Where clause for one transactions drill group. Every clause starts with a
        /// space; where the Sale condition applies, it is carried inside the clause.</summary>
        private static DrillSpec Spec(Ctx c, LormetroAnaDrillFilter f, int i, Plan p)
        {
            // Each case sets only the fields it needs, so the other DrillSpec fields keep the
            // values the object starts with.
            var r = new DrillSpec();
            // The group index i is appended to every parameter name so that several drill groups
            // in one command each get distinct names, for example @id0 and @id1.
            string iv = i.ToString(CultureInfo.InvariantCulture);
            string P1 = "@id" + iv, P2 = "@id2" + iv, PK = "@key" + iv, PT = "@tp" + iv;
            // The Sale condition on alias m is built once and prepended only by the cases that
            // carry it, such as dow, hour, discount, band and loss, and by the default.
            string sale = " AND " + c.Sale("m");
            // A null kind becomes an empty string, and the kind is trimmed and lower-cased; an
            // unknown or empty kind reaches the default and gets only the Sale condition.
            switch ((f.Kind ?? "").Trim().ToLowerInvariant())
            {
                case "item": r.Where = " AND m.MID = " + P1; r.Line = true; break;
                // Returned-item lines are limited to IType 23 and flagged RetOnly.
                case "retitem": r.Where = " AND m.MID = " + P1 + " AND m.IType = 23"; r.Line = true; r.RetOnly = true; break;
                // Category drills add no SQL here; only GroupId carries the category, taken from
                // the filter's numeric Id.
                case "group": r.Line = true; r.GroupId = (int)f.Id; break;
                // A single invoice is matched by id and type without the date range (Dated is
                // false), and it counts as returns-only when its type is 23.
                case "invoice": r.Where = " AND m.IID = " + P1 + " AND m.IType = " + PT; r.Line = true; r.Dated = false; r.RetOnly = (f.Type == 23); break;
                // The key is expected as year-month; "-01" is appended and the range runs from the
                // first of that month to the first of the next. A key that does not parse leaves
                // Lo and Hi untouched.
                case "month":
                    DateTime mo;
                    if (DateTime.TryParseExact(f.Key + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out mo))
                    {
                        r.Lo = mo; r.Hi = mo.AddMonths(1);
                    }
                    break;
                // A day key is trimmed and parsed as year-month-day, giving a one-day range; a
                // null or unparsable key adds no range.
                case "day":
                    DateTime dayD;
                    if (DateTime.TryParseExact((f.Key ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dayD))
                    {
                        r.Lo = dayD; r.Hi = dayD.AddDays(1);
                    }
                    break;
                case "dow": r.Where = sale + " AND " + p.Dow + " = " + P1; break;
                // The hour comes from the filter's Id, clamped into 0 to 23, so -5 becomes 0 and
                // 30 becomes 23; only the Sale condition goes into Where.
                case "hour": r.Where = sale; r.Hour = (int)Math.Max(0, Math.Min(23, f.Id)); break;
                case "delegate": r.Where = " AND " + c.SI("DelegateID") + " = " + P1; break;
                case "branch": r.Where = " AND ISNULL(s.BranchID,0) = " + P1; break;
                // Users are matched by trimmed name through the key parameter, not by numeric id.
                case "user": r.Where = " AND LTRIM(RTRIM(" + c.ST("UserName") + ")) = " + PK; break;
                // A positive Id matches that account; 0 or less matches rows whose account
                // expression is 0 or below, which GroupName labels as cash customer or no account.
                case "customer": r.Where = f.Id > 0 ? " AND " + p.Caid + " = " + P1 : " AND " + p.Caid + " <= 0"; break;
                case "retcust": r.Where = " AND m.IType = 23 AND ISNULL(s.AIDcredit,0) = " + P1; r.RetOnly = true; break;
                case "paykind": r.Where = " AND " + p.PayKey + " = " + P1; break;
                case "returns": r.Where = " AND m.IType = 23"; r.RetOnly = true; break;
                case "discount": r.Where = sale + " AND " + p.Dis + " > 0"; r.Line = true; break;
                case "band": r.Where = sale + " AND " + p.Band + " = " + P1; r.Line = true; break;
                case "loss": r.Where = sale + " AND " + p.Prof + " < 0"; r.Line = true; break;
                case "missingcost": r.Where = sale + " AND " + p.Miss + " > 0"; r.Line = true; break;
                // Below-list lines are those with a positive P4 value and an LPrice, with null
                // treated as 0, under it.
                case "belowlist": r.Where = sale + " AND " + p.P4 + " > 0 AND ISNULL(m.LPrice,0) < " + p.P4; r.Line = true; break;
                case "zero": r.Where = sale + " AND ISNULL(m.LPrice,0) <= 0"; r.Line = true; break;
                case "edited": r.Where = sale + " AND " + c.SI("EditCnt") + " > 0"; break;
                case "nocust": r.Where = sale + " AND ISNULL(s.AIDdebt,0) <= 0"; break;
                // Matches invoices that contain both items P1 and P2 on lines of the same IType,
                // using a self-join on tblMatMoves. The IsDelete filters are added only when
                // LoadColsAsync found that column.
                case "pairs": r.Where = sale + " AND m.IID IN (SELECT pa.IID FROM tblMatMoves pa JOIN tblMatMoves pb ON pb.IID = pa.IID AND pb.IType = pa.IType WHERE "
                    + c.Sale("pa") + " AND pa.MID = " + P1 + " AND pb.MID = " + P2 + (c.Mv.Contains("IsDelete") ? " AND ISNULL(pa.IsDelete,0) = 0 AND ISNULL(pb.IsDelete,0) = 0" : "")
                    + ")"; break;
                // "all" adds no condition at all, not even the Sale condition.
                case "all": break;
                default: r.Where = sale; break;
            }
            return r;
        }

        /// <summary>
        /// Accepts only these grouping names and returns an empty string for anything else,
        /// including null.
        /// </summary>
        private static string GroupKind(string groupBy)
        {
            switch (groupBy)
            {
                case "customer": case "delegate": case "user": case "item": case "hour": case "band": case "branch": case "group": case "month": case "day": case "dow": case "paykind":
                    return groupBy;
                default: return "";
            }
        }

        /// <summary>
        /// Builds the display label for one group key, using the names map from GroupNamesAsync
        /// where one applies and falling back to "#" plus the key.
        /// </summary>
        private static string GroupName(Ctx c, string groupBy, string key, Dictionary<string, string> names)
        {
            switch (groupBy)
            {
                case "customer": return key == "0" ? c.L("زبون نقدي / بلا حساب", "Cash customer / no account") : (names.TryGetValue(key, out string n) && n != "" ? n : "#" + key);
                case "user": return key == "" ? c.L("بلا مستخدم", "No user") : key;
                case "delegate": return key == "0" ? c.L("بلا مندوب", "No delegate") : (names.TryGetValue(key, out string dn) && dn != "" ? dn : "#" + key);
                // Branches try the name map first, even for key "0", and use the no-branch label
                // only when no name is found.
                case "branch": return names.TryGetValue(key, out string brn) && brn != "" ? brn : (key == "0" ? c.L("بلا فرع", "No branch") : "#" + key);
                case "item": return names.TryGetValue(key, out string im) && im != "" ? im : "#" + key;
                case "group": return key == "0" ? c.L("بلا مجموعة", "No category") : (names.TryGetValue(key, out string cn) && cn != "" ? cn : "#" + key);
                case "month": case "day": return key;
                case "dow":
                {
                    string[] dAr = { "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" };
                    string[] dEn = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
                    int dn7;
                    // Day-of-week keys 0 to 6 index a list that starts with Sunday; any other
                    // value is returned as it stands.
                    return int.TryParse(key, out dn7) && dn7 >= 0 && dn7 < 7 ? (c.Ar ? dAr : dEn)[dn7] : key;
                }
                case "hour":
                {
                    int h;
                    // Hour keys are printed as two digits followed by ":00". A negative or
                    // unparsable key gets the label for returns or an unreadable time.
                    return int.TryParse(key, out h) && h >= 0 ? h.ToString("00", CultureInfo.InvariantCulture) + ":00" : c.L("مرتجع أو وقت غير مقروء", "Returns or unreadable time");
                }
                // Numeric payment keys are passed to HowBillText; non-numeric keys are shown as
                // they stand.
                case "paykind": { int pk; return int.TryParse(key, out pk) ? HowBillText(pk, c.Ar) : key; }
                case "band":
                {
                    string[] bAr = { "بلا خصم", "أقل من 5%", "5% إلى 10%", "10% إلى 20%", "20% فأكثر" };
                    string[] bEn = { "No discount", "Under 5%", "5% to 10%", "10% to 20%", "20% and more" };
                    int bi;
                    // Discount bands 0 to 4 map to the five labels in order; other values come
                    // back unchanged.
                    return int.TryParse(key, out bi) && bi >= 0 && bi < 5 ? (c.Ar ? bAr : bEn)[bi] : key;
                }
                default: return key;
            }
        }

        /// <summary>
        /// Returns a key-to-name map for the grouping; kinds without a name table return an empty
        /// map.
        /// </summary>
        private static async Task<Dictionary<string, string>> GroupNamesAsync(SqlConnection conn, Ctx c, string groupBy, List<string> keys, Dictionary<int, string> catName)
        {
            var names = new Dictionary<string, string>();
            // Category names come from the preloaded catName map without a query; keys that do not
            // parse or are missing are left out.
            if (groupBy == "group")
            {
                foreach (var k in keys)
                {
                    int gid;
                    if (int.TryParse(k, out gid) && catName != null && catName.TryGetValue(gid, out string cn)) names[k] = cn;
                }
                return names;
            }
            string sql;
            switch (groupBy)
            {
                case "customer": sql = "SELECT AID AS K, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblAccounts WHERE AID IN ({0})"; break;
                case "delegate": sql = "SELECT NatID AS K, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblEmpProf WHERE Tp = 12 AND NatID IN ({0})"; break;
                case "branch": sql = "SELECT BID AS K, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblBranch WHERE BID IN ({0})"; break;
                case "item": sql = "SELECT MID AS K, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblMats WHERE MID IN ({0})"; break;
                default: return names;
            }
            // Only keys that parse as positive integers are queried, so "0" and text keys such as
            // user names never reach the IN list.
            var ids = keys.Where(k => { long x; return long.TryParse(k, out x) && x > 0; }).ToList();
            // The ids are queried in chunks of DrillInvTop. For example, if that value were 500,
            // 1,200 ids would take three queries.
            for (int i = 0; i < ids.Count; i += DrillInvTop)
            {
                string inList = string.Join(",", ids.Skip(i).Take(DrillInvTop));
                using (var cmd = new SqlCommand(string.Format(CultureInfo.InvariantCulture, sql, inList), conn) { CommandTimeout = 120 })
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // The returned id is turned back into invariant integer text to match the
                        // string keys, and the first row for a key wins.
                        string k = Convert.ToInt64(r["K"], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                        if (!names.ContainsKey(k)) names[k] = Nm(c, S(r, "ANa"), S(r, "ENa"));
                    }
            }
            return names;
        }

        /// <summary>
        /// Lists the columns of tblMatMoves and tblSaleInvoice into c.Mv and c.Si. It does nothing
        /// if either set already holds entries, so repeated calls on the same Ctx query once.
        /// </summary>
        private static async Task LoadColsAsync(SqlConnection conn, Ctx c)
        {
            if (c.Mv.Count > 0 || c.Si.Count > 0) return;
            using (var cmd = new SqlCommand("SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME IN ('tblMatMoves','tblSaleInvoice')", conn))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    (S(r, "TABLE_NAME").Equals("tblMatMoves", StringComparison.OrdinalIgnoreCase) ? c.Mv : c.Si).Add(S(r, "COLUMN_NAME"));
                }
        }

        /// <summary>
        /// Reads the whole category table synchronously and returns an already-completed task;
        /// async methods cannot have out parameters, so the maps are handed back through out
        /// arguments.
        /// </summary>
        private static Task CatMapsAsync(SqlConnection conn, Ctx c, out Dictionary<int, int> parent, out Dictionary<int, string> name)
        {
            var par = new Dictionary<int, int>();
            var nm = new Dictionary<int, string>();
            using (var cmd = new SqlCommand("SELECT CATID, ISNULL(CATPID,0) AS P, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblMatCategory", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    int id = I(r, "CATID"), p = I(r, "P");
                    // A category that names itself as parent is stored with parent 0, so walks up
                    // the tree end there.
                    par[id] = p == id ? 0 : p;
                    nm[id] = Nm(c, S(r, "ANa"), S(r, "ENa"));
                }
            parent = par;
            name = nm;
            return Task.FromResult(0);
        }

        /// <summary>
        /// Maps every item to its category, with a null category stored as 0; if an item id
        /// appeared twice, the later row would overwrite the earlier one.
        /// </summary>
        private static async Task<Dictionary<int, int>> MatCatsAsync(SqlConnection conn)
        {
            var dict = new Dictionary<int, int>();
            using (var cmd = new SqlCommand("SELECT MID, ISNULL(CATID,0) AS CATID FROM tblMats", conn) { CommandTimeout = 180 })
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false)) dict[I(r, "MID")] = I(r, "CATID");
            return dict;
        }

        /// <summary>
        /// Lists the category and its ancestors, starting with the category itself, and stops at 0,
        /// at an id missing from the map, or after 30 steps. Example: with 5→3 and 3→0 the chain of
        /// 5 is [5, 3]; a cycle is cut off at 30 entries.
        /// </summary>
        private static List<int> ChainOf(Dictionary<int, int> parent, int id)
        {
            var chain = new List<int>();
            int guard = 0;
            while (id > 0 && parent.ContainsKey(id) && guard++ < 30)
            {
                chain.Add(id);
                id = parent[id];
            }
            return chain;
        }
    }
}
