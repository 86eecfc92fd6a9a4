/*
 * Turns an already computed sales summary and its per-item, per-user, per-delegate and time-slot
 * breakdowns into readable verdicts. BuildChecks appends checks on data quality and coverage to
 * res.Checks. Each check carries a severity string ("good", "warn", "bad" or "info"), a value, a
 * count and sometimes a drill key. BuildFindings appends executive findings to s.Findings and
 * advice to s.Recs. Both methods read figures from the result and the model and write nothing
 * except those lists, so the summary and breakdown lists must be filled before either runs. Every
 * text is passed to c.L as an Arabic/English pair.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Visual.Analytics
{
    // تحليل المبيعات (النسخة التنفيذية) — يفكّك حركة البيع ليُجيب عن: ما الربح؟ من أين يأتي؟ ما الذي ينزف الهامش؟ من يبيع ومن يخسر؟ أين مواضع الهدر والخسارة وسوء التقدير؟
    public static partial class SalesAnalysisData
    {
        // التحذيرات والمؤشرات (الحكم التلقائي: good|warn|bad|info في كل تحذير).
        static void BuildChecks(Model m, LormetroAnaResult res)
        {
            Ctx c = m.C;
            LormetroAnaSummary s = res.Summary;
            List<LormetroAnaCheck> ch = res.Checks;
            // Both helpers append one check and pass the value through R2. The only difference is
            // that adp also sets Drill; callers pass null when there is nothing to drill into.
            Action<string, string, string, double, int> add = (sev, n, t, v, k) => { ch.Add(new LormetroAnaCheck { Sev = sev, Name = n, Text = t, Value = R2(v), Count = k }); };
            Action<string, string, string, double, int, string> adp = (sev, n, t, v, k, drill) => { ch.Add(new LormetroAnaCheck { Sev = sev, Name = n, Text = t, Value = R2(v), Count = k, Drill = drill }); };

            // The gap is the header-versus-line difference as a percentage of header net, using
            // absolute values so the sign does not matter. It is 0 when HeadNet is within RecEps,
            // which avoids dividing by a near-zero total. Example: HeadNet 10,000 and HeadLineDiff
            // -300 give 3, which is above 2 and so gives "warn".
            double gap = Math.Abs(s.HeadNet) > RecEps ? Math.Abs(s.HeadLineDiff) / Math.Abs(s.HeadNet) * 100 : 0;
            // The explanation sentence depends on c.Head. The stored value is the raw
            // HeadLineDiff, not the percentage, and the count is 0.
            add(gap > 2 ? "warn" : "good", c.L("رؤوس الفواتير مقابل سطورها", "Invoice headers vs lines"),
                c.L("مجموع رؤوس الفواتير " + N(s.HeadNet) + " مقابل مجموع سطورها " + N(s.LineNet) + " (فرق " + P(gap) + ")."
                    + (c.Head ? " المؤشرات والأبعاد من الرؤوس كما في استعراض الفواتير؛ المواد والمجموعات وشرائح الخصم من السطور، فقد يختلف مجموعها عن المؤشر بهذا الفرق." : " مع اختيار مجموعة تُحسب الأرقام كلها من السطور."),
                    "Invoice headers total " + N(s.HeadNet) + " vs their lines " + N(s.LineNet) + " (" + P(gap) + " apart)."
                    + (c.Head ? " KPIs and dimensions use the headers, as in the invoice list; items, categories and discount bands use the lines, so their sum may differ from the KPI by this gap." : " With a category selected every figure comes from the lines.")),
                s.HeadLineDiff, 0);

            // This check is added only when deleted invoices exist. Its value is their net and its
            // count is how many there are.
            if (m.DelCount > 0)
                add("info", c.L("فواتير محذوفة في الفترة", "Deleted invoices in the period"),
                    c.L(m.DelCount + " فاتورة محذوفة بصافي " + N(m.DelNet) + " لا تُحسب هنا؛ استعراض الفواتير يعرضها ضمن مجاميعه ما لم تُستثنَ، فاطرحها عند المطابقة.",
                        m.DelCount + " deleted invoices with a net of " + N(m.DelNet) + " are not counted here; the invoice list includes them in its totals unless filtered, so subtract them when reconciling."),
                    m.DelNet, m.DelCount);

            // Both profit checks are skipped entirely unless c.ShowProfit is true.
            if (c.ShowProfit)
            {
                // A share above 5% gives "bad"; otherwise any quantity above 0.0005 gives "warn";
                // otherwise "good". The 0.0005 tolerance treats rounding residue as zero. Example:
                // share 3% with 12 uncosted units gives "warn" and the drill key "missingcost".
                adp(s.MissingCostShare > 5 ? "bad" : (s.MissingCostQty > 0.0005 ? "warn" : "good"), c.L("بيع بلا كلفة مسجّلة", "Sales without a recorded cost"),
                    s.MissingCostQty > 0.0005
                        ? c.L(Q(s.MissingCostQty) + " وحدة (" + P(s.MissingCostShare) + " من الكمية) بيعت بلا كلفة؛ ربحها مبالغ فيه.", Q(s.MissingCostQty) + " units (" + P(s.MissingCostShare) + " of quantity) sold with no cost; their profit is overstated.")
                        : c.L("كل المبيع بكلفة مسجّلة.", "All sales have a recorded cost."),
                    s.MissingCostQty, 0, s.MissingCostQty > 0.0005 ? "missingcost" : null);

                // LossValue is negative. It is "bad" when it falls below minus the larger of 1000
                // and NetSales*RecEps, so losses are never "bad" until they exceed 1000. It is
                // negated so the check shows a positive loss amount.
                adp(s.LossLines > 0 ? (s.LossValue < -Math.Max(1000, s.NetSales * RecEps) ? "bad" : "warn") : "good", c.L("بيع بخسارة", "Sales at a loss"),
                    s.LossLines > 0
                        ? c.L(s.LossLines + " سطراً بيعت دون الكلفة بخسارة " + N(-s.LossValue) + ".", s.LossLines + " lines sold below cost, losing " + N(-s.LossValue) + ".")
                        : c.L("لا بيع دون الكلفة.", "No sales below cost."),
                    -s.LossValue, s.LossLines, s.LossLines > 0 ? "loss" : null);
            }

            // This check is always added, even with no lines. Above 25% it is "warn", otherwise
            // "info". The drill key is set only when such lines exist.
            adp(s.BelowListShare > 25 ? "warn" : "info", c.L("بيع دون سعر القائمة", "Sales below list price"),
                c.L(s.BelowListLines + " سطراً (" + P(s.BelowListShare) + ") بسعر أقل من سعر القائمة وقت البيع؛ التنازل " + N(s.BelowListValue) + ".", s.BelowListLines + " lines (" + P(s.BelowListShare) + ") priced below the list price at the time; " + N(s.BelowListValue) + " given up."),
                s.BelowListValue, s.BelowListLines, s.BelowListLines > 0 ? "belowlist" : null);

            // The value is 0 because the count carries the figure. The 20% threshold matches the
            // edited-invoice finding in BuildFindings.
            adp(s.EditedPct > 20 ? "warn" : "info", c.L("فواتير عُدّلت بعد حفظها", "Invoices edited after saving"),
                c.L(s.EditedInvoices + " فاتورة (" + P(s.EditedPct) + ") عُدّلت بعد الحفظ.", s.EditedInvoices + " invoices (" + P(s.EditedPct) + ") were edited after saving."),
                0, s.EditedInvoices, s.EditedInvoices > 0 ? "edited" : null);

            // Counts invoices with Cur true, Type equal to 22 and Caid not greater than zero.
            int nocust = m.Invs.Count(v => v.Cur && v.Type == 22 && !(v.Caid > 0));
            adp(nocust > 0 ? "info" : "good", c.L("فواتير بلا حساب عميل", "Invoices without a customer account"),
                c.L(nocust + " فاتورة بلا حساب عميل (نقدي)؛ تُجمع تحت «زبون نقدي».", nocust + " invoices have no customer account (cash); grouped under \"Cash customer\"."),
                0, nocust, nocust > 0 ? "nocust" : null);

            // ZeroLines is summed over all items. The check appears only when the total is
            // positive, and then always as "warn".
            int zero = m.Items.Sum(x => x.ZeroLines);
            if (zero > 0) adp("warn", c.L("سطور بسعر صفر", "Zero-price lines"),
                c.L(zero + " سطراً بسعر صفر (هدايا أو خطأ إدخال).", zero + " lines with a zero price (gifts or entry errors)."), 0, zero, "zero");

            // Coverage is HourParsed/HourTotal*100, forced to 0 when HourTotal is 0. Example: 450
            // of 500 invoices gives 90. Both branches add a check whose count is HourParsed.
            add(s.HasHours ? "good" : "info", c.L("وقت الفاتورة", "Invoice time"),
                s.HasHours
                    ? c.L("قُرئ وقت " + P(m.HourTotal > 0 ? 100.0 * m.HourParsed / m.HourTotal : 0) + " من الفواتير؛ توزيع الساعات متاح.", "Time read for " + P(m.HourTotal > 0 ? 100.0 * m.HourParsed / m.HourTotal : 0) + " of invoices; the hourly profile is available.")
                    : c.L("وقت الفاتورة غير مقروء في أغلب الفواتير؛ توزيع الساعات غير متاح.", "Invoice time unreadable on most invoices; the hourly profile is unavailable."),
                0, m.HourParsed);

            // Added only when c.PrevPartial is set; it has no value or count.
            if (c.PrevPartial) add("info", c.L("الفترة السابقة", "Previous period"),
                c.L("الفترة السابقة تبدأ قبل أول قيد في القاعدة فلا مقارنة.", "The previous period starts before the first entry, so there is no comparison."), 0, 0);
        }

        // الخلاصة التنفيذية + الملاحظات + الإجراءات: حكم تلقائي ورقمي على كل بند.
        static void BuildFindings(Model m, LormetroAnaResult res)
        {
            Ctx c = m.C;
            LormetroAnaSummary s = res.Summary;
            List<LormetroAnaFinding> f = s.Findings;
            List<string> rec = s.Recs;
            // fd adds a finding with no drill, fdp adds one with a drill key, and rc adds a
            // recommendation. Each one builds its text through c.L.
            Action<string, string, string> fd = (sev, ar, en) => { f.Add(new LormetroAnaFinding { Sev = sev, Text = c.L(ar, en) }); };
            Action<string, string, string, string> fdp = (sev, ar, en, drill) => { f.Add(new LormetroAnaFinding { Sev = sev, Text = c.L(ar, en), Drill = drill }); };
            Action<string, string> rc = (ar, en) => { rec.Add(c.L(ar, en)); };

            // With c.LowActivity set, only this single warning is added. The method then returns
            // before any other finding or recommendation, including the fallback at the end.
            if (c.LowActivity)
            {
                fd("warn", "عدد الفواتير في الفترة " + s.Invoices + " فقط؛ النسب غير معبّرة ولا حكم صحة. اختر فترة أطول.", "Only " + s.Invoices + " invoices in the period; ratios are not meaningful and no health verdict is given. Pick a longer period.");
                return;
            }

            // A negative Health means no score and no finding. Scores of 75 and above give "good",
            // 50 to 74 give "info", and lower scores give "warn". Example: 62 gives "info".
            if (s.Health >= 0) fd(s.Health >= 75 ? "good" : (s.Health >= 50 ? "info" : "warn"),
                "مؤشر صحة المبيعات " + s.Health + " من 100 (" + s.HealthText + "): الهامش والاتجاه والخصم والمرتجع والبيع بخسارة والتركّز.",
                "Sales health " + s.Health + "/100 (" + s.HealthText + "): margin, trend, discount, returns, loss-making sales and concentration.");

            // Everything comparing against the previous period needs s.HasTrend.
            if (s.HasTrend)
            {
                // A fall of 15% or more gives "bad" and growth of 10% or more gives "good".
                // Between -15 and 10 nothing is reported here. TrendPct is negated so a fall
                // prints as a positive percentage.
                if (s.TrendPct <= -15) fdp("bad", "تراجعت المبيعات " + P(-s.TrendPct) + " عن الفترة السابقة (" + N(s.NetSales) + " مقابل " + N(s.PrevNetSales) + ").", "Sales fell " + P(-s.TrendPct) + " vs the previous period (" + N(s.NetSales) + " vs " + N(s.PrevNetSales) + ").", "net");
                else if (s.TrendPct >= 10) fdp("good", "نمت المبيعات " + P(s.TrendPct) + " عن الفترة السابقة (" + N(s.NetSales) + " مقابل " + N(s.PrevNetSales) + ").", "Sales grew " + P(s.TrendPct) + " vs the previous period (" + N(s.NetSales) + " vs " + N(s.PrevNetSales) + ").", "net");
                // سبب التغير: عدد الفواتير وحجم الفاتورة
                double cntDelta = s.PrevInvoices > 0 ? (s.Invoices - s.PrevInvoices) * 100.0 / s.PrevInvoices : 0;
                // Change in average basket value as a percentage; it is 0 when the previous basket
                // is within RecEps.
                double basketDelta = s.PrevAvgBasket > RecEps ? (s.AvgBasket - s.PrevAvgBasket) / s.PrevAvgBasket * 100 : 0;
                // The driver note needs previous invoices and a change of at least 10% either way.
                // A fall between 10% and 15% therefore gets a driver note without the "fell"
                // finding.
                if (s.PrevInvoices > 0 && Math.Abs(s.TrendPct) >= 10)
                {
                    // Whichever change has the larger magnitude is named first, and ties go to
                    // invoice count. Example: 120 invoices against 100 is +20, and basket 95
                    // against 100 is -5, so invoice count is named as the main driver.
                    fd("info", "التغير من " + (Math.Abs(cntDelta) >= Math.Abs(basketDelta) ? "عدد الفواتير (" + Sg(cntDelta) + ")" : "قيمة الفاتورة (" + Sg(basketDelta) + ")") + " أكثر من " + (Math.Abs(cntDelta) >= Math.Abs(basketDelta) ? "قيمتها (" + Sg(basketDelta) + ")" : "عددها (" + Sg(cntDelta) + ")") + ".",
                        "The change comes more from " + (Math.Abs(cntDelta) >= Math.Abs(basketDelta) ? "invoice count (" + Sg(cntDelta) + ")" : "basket value (" + Sg(basketDelta) + ")") + " than " + (Math.Abs(cntDelta) >= Math.Abs(basketDelta) ? "basket value (" + Sg(basketDelta) + ")" : "invoice count (" + Sg(cntDelta) + ")") + ".");
                }
                // Warns when fewer than 85% of the previous buying customers remain. Example: 100
                // down to 84 warns, but 85 does not.
                if (s.PrevCustomers > 0 && s.Customers < s.PrevCustomers * 0.85)
                    fd("warn", "عدد العملاء المشترين تراجع من " + s.PrevCustomers + " إلى " + s.Customers + ".", "Buying customers fell from " + s.PrevCustomers + " to " + s.Customers + ".");
            }

            if (c.ShowProfit)
            {
                // A margin below 10 is "bad" and 30 or more is "good". Margins between 10 and 30
                // produce no margin finding.
                if (s.Margin < 10) fd("bad", "هامش الربح " + P(s.Margin) + " منخفض؛ الربح " + N(s.Profit) + " على مبيعات " + N(s.NetSales) + ".", "Gross margin " + P(s.Margin) + " is low; profit " + N(s.Profit) + " on sales of " + N(s.NetSales) + ".");
                else if (s.Margin >= 30) fd("good", "هامش الربح " + P(s.Margin) + " جيد (الربح " + N(s.Profit) + ").", "Gross margin " + P(s.Margin) + " is healthy (profit " + N(s.Profit) + ").");
                // Needs a previous margin above 0.5 and a drop of more than 3 points. Example: 25
                // to 21.5 warns. The sign of TrendPct picks "growing" or "falling" in the text.
                if (s.HasTrend && s.PrevMargin > 0.5 && s.Margin < s.PrevMargin - 3)
                {
                    fd("warn", "الهامش تآكل من " + P(s.PrevMargin) + " إلى " + P(s.Margin) + " رغم " + (s.TrendPct >= 0 ? "نمو" : "تراجع") + " المبيعات.", "Margin eroded from " + P(s.PrevMargin) + " to " + P(s.Margin) + " despite " + (s.TrendPct >= 0 ? "growing" : "falling") + " sales.");
                    rc("راجع أسعار البيع أو كلفة الشراء للمواد التي انخفض هامشها (تبويب الربحية، رتّب بالهامش).", "Review selling prices or purchase costs for items whose margin fell (Profitability tab, sort by margin).");
                }
                // Takes the three items with the most negative LossValue. The -0.005 cut ignores
                // rounding-level losses. The list is used only to name items in the loss finding.
                List<LormetroAnaItem> loss = res.Items.Where(x => x.LossLines > 0 && x.LossValue < -0.005).OrderBy(x => x.LossValue).Take(3).ToList();
                if (s.LossLines > 0)
                {
                    // Uses the same severity rule as the loss check in BuildChecks, so the check
                    // and the finding never disagree.
                    fdp(s.LossValue < -Math.Max(1000, s.NetSales * RecEps) ? "bad" : "warn",
                        s.LossLines + " سطراً بيعت دون الكلفة بخسارة " + N(-s.LossValue) + (loss.Count > 0 ? "؛ أكثرها: " + string.Join("، ", loss.Select(x => x.Name)) : "") + ".",
                        s.LossLines + " lines sold below cost, losing " + N(-s.LossValue) + (loss.Count > 0 ? "; mostly: " + string.Join(", ", loss.Select(x => x.Name)) : "") + ".", "loss");
                    rc("ضع حدّاً أدنى للسعر (الكلفة + هامش) في بطاقة المادة أو صلاحية «أقصى خصم سطر» للمستخدمين الذين يبيعون بخسارة.", "Set a minimum price (cost + margin) on the item card, or cap the line discount for users who sell at a loss.");
                }
                // Above 5%, a finding and a recommendation are both added. Smaller shares appear
                // only among the checks.
                if (s.MissingCostShare > 5)
                {
                    fdp("warn", P(s.MissingCostShare) + " من الكمية المبيعة بلا كلفة مسجّلة؛ أرقام الربح غير موثوقة حتى تُسجَّل الكلفة.", P(s.MissingCostShare) + " of sold quantity has no recorded cost; profit figures are unreliable until costs are recorded.", "missingcost");
                    rc("سجّل كلفة المواد بلا كلفة (كرت الأسعار أو فاتورة شراء) قبل الاعتماد على هامش هذا التقرير.", "Record the cost of items without one (price card or a purchase invoice) before relying on this report's margin.");
                }
                // Selects class-A items with positive net, no uncosted quantity and a margin below
                // the larger of 5 and half the company margin. Uncosted items are left out because
                // their margin is overstated. Example: a company margin of 24 gives a threshold of
                // 12, while a company margin of 8 gives 5. Only the top three by net are kept.
                List<LormetroAnaItem> weakA = res.Items.Where(x => x.Abc == "A" && x.Net > RecEps && x.MissingCostQty <= 0.0005 && x.Margin < Math.Max(5, s.Margin * 0.5)).OrderByDescending(x => x.Net).Take(3).ToList();
                if (weakA.Count > 0) fd("warn", "مواد من الفئة A بهامش دون نصف معدّل الشركة: " + string.Join("، ", weakA.Select(x => x.Name + " (" + P(x.Margin) + ")")) + ".",
                    "Class-A items with a margin under half the company's: " + string.Join(", ", weakA.Select(x => x.Name + " (" + P(x.Margin) + ")")) + ".");
            }

            // A discount share of 5% or more gives "warn", and 10% or more gives "bad". This block
            // always adds exactly one of the two recommendations below.
            if (s.DiscPct >= 5)
            {
                fdp(s.DiscPct >= 10 ? "bad" : "warn", "الخصومات " + N(s.Discount) + " أي " + P(s.DiscPct) + " من قيمة المبيع قبل الخصم.", "Discounts " + N(s.Discount) + ", " + P(s.DiscPct) + " of pre-discount sales.", "discount");
                // Selects users with at least 10 invoices whose discount rate is at least the
                // larger of 5 and 1.5 times the company rate. Example: a company rate of 8
                // requires 12 or more. The top three by discount amount are kept.
                List<LormetroAnaDim> heavy = res.Users.Where(u => u.Invoices >= 10 && u.DiscPct >= Math.Max(5, s.DiscPct * 1.5)).OrderByDescending(u => u.Discount).Take(3).ToList();
                if (heavy.Count > 0)
                {
                    fd("warn", "أكثر المستخدمين خصماً: " + string.Join("، ", heavy.Select(u => u.Name + " (" + P(u.DiscPct) + ")")) + " مقابل " + P(s.DiscPct) + " للشركة.",
                        "Heaviest discounters: " + string.Join(", ", heavy.Select(u => u.Name + " (" + P(u.DiscPct) + ")")) + " vs the company's " + P(s.DiscPct) + ".");
                    rc("راجع صلاحية «أقصى خصم» لهؤلاء المستخدمين في بطاقة المستخدم، وقارن خصمهم بمبيعاتهم في تبويب الفريق.", "Review the maximum-discount permission for these users in the user card, and compare their discount with their sales in the Team tab.");
                }
                else rc("الخصم موزّع على الجميع: راجع سياسة الأسعار (سعر القائمة مرتفع فيُخصم دائماً؟) بدل المستخدمين.", "Discounting is spread across everyone: review the pricing policy (a list price that is always discounted?) rather than the users.");
            }
            else if (s.Discount > RecEps)
                fd("good", "الخصومات تحت السيطرة: " + P(s.DiscPct) + " من قيمة المبيع.", "Discounts are under control: " + P(s.DiscPct) + " of sales value.");

            // Above 15% adds a finding and a recommendation: "warn" above 40%, otherwise "info".
            if (s.BelowListShare > 15)
            {
                fdp(s.BelowListShare > 40 ? "warn" : "info", P(s.BelowListShare) + " من السطور بيعت بأقل من سعر القائمة وقت البيع، بتنازل " + N(s.BelowListValue) + " عن سعر القائمة.", P(s.BelowListShare) + " of lines were sold below the list price at the time, " + N(s.BelowListValue) + " under list price in total.", "belowlist");
                rc("إن كان سعر القائمة لا يُطبَّق فعلاً (بيع جملة بسعر آخر) فحدّث كرت الأسعار كي يعبّر الرقم عن التنازل الحقيقي؛ وإلا قيّد تعديل السعر يدوياً بصلاحية.", "If the list price is never actually applied (wholesale at another level), update the price card so the figure reflects real concessions; otherwise restrict manual price overrides with a permission.");
            }

            // A return share of 5% or more gives "warn", and 10% or more gives "bad". A
            // recommendation is always added in this case.
            if (s.ReturnPct >= 5)
            {
                // Names only items with returns, a return rate of at least 10% and at least 3
                // units sold, so items sold in tiny quantities are not named. The top three by
                // return value are kept.
                List<LormetroAnaItem> rt = res.Items.Where(x => x.Returns > RecEps && x.ReturnPct >= 10 && x.Qty >= 3).OrderByDescending(x => x.Returns).Take(3).ToList();
                fdp(s.ReturnPct >= 10 ? "bad" : "warn", "المرتجعات " + N(s.Returns) + " (" + P(s.ReturnPct) + " من المبيع، " + s.ReturnInvoices + " فاتورة مرتجع)" + (rt.Count > 0 ? "؛ أكثرها: " + string.Join("، ", rt.Select(x => x.Name)) : "") + ".",
                    "Returns " + N(s.Returns) + " (" + P(s.ReturnPct) + " of sales, " + s.ReturnInvoices + " return invoices)" + (rt.Count > 0 ? "; mostly: " + string.Join(", ", rt.Select(x => x.Name)) : "") + ".", "returns");
                // Only delegates with a positive Id and at least 10 invoices are considered. Their
                // return rate must reach the larger of 5 and 1.5 times the company rate. The top
                // two by return value are kept.
                List<LormetroAnaDim> rtu = res.Delegates.Where(d => d.Id > 0 && d.Invoices >= 10 && d.ReturnPct >= Math.Max(5, s.ReturnPct * 1.5)).OrderByDescending(d => d.Returns).Take(2).ToList();
                if (rtu.Count > 0) fd("warn", "مندوبون ترتفع مرتجعاتهم: " + string.Join("، ", rtu.Select(d => d.Name + " (" + P(d.ReturnPct) + ")")) + ".",
                    "Delegates with high returns: " + string.Join(", ", rtu.Select(d => d.Name + " (" + P(d.ReturnPct) + ")")) + ".");
                rc("تتبّع سبب المرتجعات للمواد الأكثر إرجاعاً (جودة، خطأ توريد، تسعير) وناقشها مع المندوب صاحب أعلى نسبة.", "Trace the return reasons for the most-returned items (quality, wrong supply, pricing) and discuss them with the delegate with the highest rate.");
            }
            else if (s.Returns > RecEps) fd("good", "المرتجعات منخفضة: " + P(s.ReturnPct) + " من المبيع.", "Returns are low: " + P(s.ReturnPct) + " of sales.");

            // A single customer holding 25% or more gives "warn", and 40% or more gives "bad".
            if (s.TopCustomerShare >= 25)
            {
                fd(s.TopCustomerShare >= 40 ? "bad" : "warn", "تركّز: " + s.TopCustomer + " وحده " + P(s.TopCustomerShare) + " من المبيعات؛ فقده يهزّ الفترة كلها.", "Concentration: " + s.TopCustomer + " alone is " + P(s.TopCustomerShare) + " of sales; losing them would shake the whole period.");
                rc("وسّع قاعدة العملاء النشطين وراقب هذا العميل في «تحليل حالة العملاء».", "Broaden the active customer base and watch this customer in Customer analysis.");
            }

            if (s.ACount > 0) fd("info", s.ACount + " مادة (الفئة A) تصنع 80% من المبيعات، وأعلى 20 مادة " + P(s.Top20Share) + ".", s.ACount + " items (class A) make 80% of sales, and the top 20 items " + P(s.Top20Share) + ".");
            // BestDow indexes Weekdays directly, so it needs a non-negative value and exactly
            // seven slots.
            if (s.BestDow >= 0 && res.Weekdays.Count == 7)
            {
                LormetroAnaSlot bd = res.Weekdays[s.BestDow];
                // The weakest day is the lowest net among days with invoices. It is reported only
                // when it differs from the best day and the best exceeds 1.8 times its net.
                // Example: 18,000 against 9,000 is reported because 18,000 > 16,200.
                LormetroAnaSlot wd = res.Weekdays.Where(x => x.Invoices > 0).OrderBy(x => x.Net).FirstOrDefault();
                if (wd != null && wd.Key != bd.Key && bd.Net > wd.Net * 1.8) fd("info", "أقوى يوم " + bd.Label + " (" + P(bd.Share) + " من المبيع) وأضعفه " + wd.Label + " (" + P(wd.Share) + ").", "Strongest day " + bd.Label + " (" + P(bd.Share) + " of sales), weakest " + wd.Label + " (" + P(wd.Share) + ").");
            }
            if (s.HasHours && s.BestHour >= 0)
            {
                // Sums the Share of the three hours with the highest Net.
                double p3 = res.Hours.OrderByDescending(x => x.Net).Take(3).Sum(x => x.Share);
                // The hour is padded to two digits, so 9 prints as "09:00".
                fd("info", "ذروة البيع الساعة " + s.BestHour.ToString("00") + ":00؛ أعلى ثلاث ساعات تصنع " + P(p3) + " من المبيع.", "Peak selling hour " + s.BestHour.ToString("00") + ":00; the top three hours make " + P(p3) + " of sales.");
            }

            // Selects delegates with a positive Id and a trend who fell by 25% or more. Their
            // previous net must be at least 5% of the company's previous net, so swings of small
            // delegates are ignored. Example: a company previous net of 200,000 requires at least
            // 10,000. The three largest falls are kept.
            List<LormetroAnaDim> down = res.Delegates.Where(d => d.Id > 0 && d.HasTrend && d.TrendPct <= -25 && d.PrevNet >= s.PrevNetSales * 0.05).OrderBy(d => d.TrendPct).Take(3).ToList();
            if (down.Count > 0) fd("warn", "مندوبون تراجعت مبيعاتهم: " + string.Join("، ", down.Select(d => d.Name + " (" + P(d.TrendPct) + ")")) + ".", "Delegates whose sales fell: " + string.Join(", ", down.Select(d => d.Name + " (" + P(d.TrendPct) + ")")) + ".");
            // Uses the same 20% threshold as the edited-invoice check, adding a finding with the
            // "edited" drill key and a recommendation.
            if (s.EditedPct > 20)
            {
                fdp("warn", P(s.EditedPct) + " من الفواتير عُدّلت بعد حفظها (" + s.EditedInvoices + " فاتورة).", P(s.EditedPct) + " of invoices were edited after saving (" + s.EditedInvoices + ").", "edited");
                rc("راجع من يعدّل الفواتير بعد الحفظ ولماذا (تبويب الفريق، عمود «معدَّلة»).", "Review who edits invoices after saving and why (Team tab, Edited column).");
            }

            // The bundling advice appears whenever res.Pairs has any entry.
            if (res.Pairs.Count > 0) rc("اعرض المواد التي تُشترى معاً كحزمة أو ضعها متجاورة (تبويب الخصومات والمرتجعات ← «ما يُشترى معاً»).", "Offer the items bought together as a bundle or place them side by side (Discounts & returns tab, Bought together).");
            // The healthy-picture fallback is added only when s.Recs is still empty, counting any
            // entries it held before this method ran.
            if (rec.Count == 0) rc("الصورة سليمة: حافظ على الهامش وراقب الخصومات والمرتجعات شهرياً.", "The picture is healthy: keep the margin and watch discounts and returns monthly.");
        }
    }
}
