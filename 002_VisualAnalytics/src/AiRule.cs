/*
 * A rule engine that checks, evaluates and displays filter rules over computed rows of item
 * analysis (StkAnaRow) or customer analysis (CustAnaRow). Two static field lists map each allowed
 * key to a getter on the row, plus labels and a profit flag. A rule spec arrives from the model
 * and goes through Validate, which rejects it or normalises it in place. Matches and Test then
 * evaluate it against rows, ImpactOf ranks matched rows, and CondText and Describe turn it back
 * into readable text. The JSON schema builders and FieldGuide give the model the same field keys
 * and operators, so it can only pick from what Validate accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Visual.Analytics
{
    /// <summary>
    /// محرّك القواعد المخصّصة للمساعد الذكي. يقرأ المتغيّرات المحسوبة في صفوف تحليل
    /// المواد والعملاء (StkAnaRow / CustAnaRow) ولا يخترع رقماً أبداً.
    ///
    /// النموذج لا يكتب كلاماً بل يختار حقولاً من قائمة مسموحة ويبني شروطاً؛ المحرّك يدقّق
    /// الشروط ويقيّمها. الحقول التي تقيس ربحاً تُستبعد حين لا يحق للمستخدم رؤية الأرباح.
    /// </summary>
    public static class AiRule
    {
        /// <summary>حدّ الشروط في القاعدة الواحدة (يحميها من الانفجار ويجبر على البساطة).</summary>
        public const int MaxConditions = 6;

        /// <summary>عمليات الحقول الرقمية.</summary>
        public static readonly string[] NumOps = { "gt", "gte", "lt", "lte", "eq", "neq" };
        /// <summary>عمليات الحقول النصية.</summary>
        public static readonly string[] TextOps = { "eq", "neq", "contains", "not_contains" };

        /// <summary>
        /// Builds a number field from a typed getter. The stored Num delegate takes object and
        /// casts it to TRow, so a row of the other source's type throws InvalidCastException; rows
        /// must match the rule's source.
        /// </summary>
        static AiRuleField N<TRow>(string key, string ar, string en, string dAr, string dEn,
                                    Func<TRow, double> f, bool profit = false)
        {
            // Passing true for profit marks the field as a profit measure; NeedsProfit and Allowed
            // read that flag.
            return new AiRuleField
            {
                Key = key, Ar = ar, En = en, DescAr = dAr, DescEn = dEn, Type = "n", Profit = profit,
                Num = o => f((TRow)o)
            };
        }
        /// <summary>
        /// Builds a text field from a typed getter, with the same object-to-row cast as N.
        /// </summary>
        static AiRuleField T<TR>(string key, string ar, string en, string dAr, string dEn,
                                  Func<TR, string> f)
        {
            // A null string from the row becomes "", so Test always compares against a real
            // string.
            return new AiRuleField
            {
                Key = key, Ar = ar, En = en, DescAr = dAr, DescEn = dEn, Type = "t",
                Txt = o => f((TR)o) ?? ""
            };
        }

        /// <summary>حقول المواد: المتغيّرات المحسوبة في StkAnaRow.</summary>
        public static readonly IReadOnlyList<AiRuleField> StockFields = new List<AiRuleField>
        {
            T<StkAnaRow>("No",  "رقم المادة", "Item code",  "رقم المادة", "item code", r => r.No),
            T<StkAnaRow>("Name","اسم المادة", "Item name",  "اسم المادة", "item name", r => r.Name),
            T<StkAnaRow>("Cat", "المجموعة",   "Group",      "اسم مجموعة المادة", "item group name", r => r.Cat),
            T<StkAnaRow>("Unit","الوحدة",     "Unit",       "وحدة المادة", "unit", r => r.Unit),
            T<StkAnaRow>("Status","الحالة",   "Status",     "حالة المخزون: negative رصيد سالب، out نافد، reorder أعد الطلب، dead ميت (بلا بيع أكثر من 180 يوماً)، stagnant راكد (أكثر من 90)، new جديد، slow بطيء، excess فائض، healthy سليم، idle بلا رصيد ولا طلب", "stock status: negative, out, reorder, dead (no sale for over 180 days), stagnant (over 90), new, slow, excess, healthy, idle", r => r.Status),
            T<StkAnaRow>("Abc", "تصنيف ABC", "ABC class", "A/B/C بقيمة المبيعات، «-» بلا مبيعات", "A/B/C by sales value, '-' without sales", r => r.Abc),
            T<StkAnaRow>("Xyz", "تصنيف XYZ", "XYZ class", "X ثابت الطلب، Y متذبذب، Z غير منتظم، «-» بلا تاريخ كافٍ", "X steady demand, Y variable, Z erratic, '-' not enough history", r => r.Xyz),

            N<StkAnaRow>("Balance",   "الرصيد",              "Balance",            "الكمية في نهاية الفترة", "quantity at the end of the period", r => r.Balance),
            N<StkAnaRow>("OpenBal",   "رصيد أول الفترة",     "Opening balance",    "الكمية في بداية الفترة", "quantity at the start of the period", r => r.OpenBal),
            N<StkAnaRow>("Cost",      "كلفة الوحدة",          "Unit cost",          "كلفة الوحدة", "unit cost", r => r.Cost),
            N<StkAnaRow>("Value",     "قيمة الرصيد",          "Stock value",        "الرصيد × كلفة الوحدة", "balance x unit cost", r => r.Value),
            N<StkAnaRow>("SalePrice", "متوسط سعر البيع",      "Average sale price", "متوسط سعر البيع الفعلي في الفترة", "actual average sale price in the period", r => r.SalePrice),
            N<StkAnaRow>("SaleQty",   "الكمية المباعة",       "Quantity sold",      "المبيع وإشعارات التسليم", "sold and delivered quantity", r => r.SaleQty),
            N<StkAnaRow>("RetQty",    "كمية المرتجع",         "Returned quantity",  "مرتجع المبيعات", "sales returns quantity", r => r.RetQty),
            N<StkAnaRow>("NetQty",    "صافي الكمية المباعة",  "Net quantity sold",  "المباع ناقص المرتجع", "sold minus returned", r => r.NetQty),
            N<StkAnaRow>("PrevQty",   "صافي الكمية في الفترة السابقة", "Net quantity in the previous period", "الفترة المماثلة السابقة", "the previous period of the same length", r => r.PrevQty),
            N<StkAnaRow>("NetSales",  "صافي المبيعات",        "Net sales",          "صافي المبيعات بالقيمة قبل الضريبة", "net sales value before tax", r => r.NetSales),
            N<StkAnaRow>("PrevSales", "صافي مبيعات الفترة السابقة", "Previous period net sales", "الفترة المماثلة السابقة", "the previous period of the same length", r => r.PrevSales),
            N<StkAnaRow>("TrendPct",  "تغيّر المبيعات %",     "Sales change %",     "نسبة تغيّر صافي المبيعات عن الفترة السابقة (0 إن لم تُبع فيها)", "percent change of net sales vs the previous period (0 if no previous sales)", r => r.TrendPct),
            N<StkAnaRow>("ReturnPct", "نسبة المرتجع %",       "Return rate %",      "المرتجع من الكمية المباعة", "returned share of the sold quantity", r => r.ReturnPct),
            N<StkAnaRow>("Profit",    "الربح",                 "Profit",            "صافي المبيعات ناقص كلفتها", "net sales minus their cost", r => r.Profit, true),
            N<StkAnaRow>("Margin",    "هامش الربح %",          "Margin %",          "الربح ÷ صافي المبيعات × 100", "profit / net sales x 100", r => r.Margin, true),
            N<StkAnaRow>("Cogs",      "كلفة المبيعات",        "Cost of sales",      "كلفة البضاعة المباعة في الفترة", "cost of goods sold in the period", r => r.Cogs),
            N<StkAnaRow>("SaleDays",  "أيام البيع",            "Days with sales",    "عدد الأيام التي بيعت فيها في الفترة", "number of days with a sale in the period", r => r.SaleDays),
            N<StkAnaRow>("DailyDemand","الطلب اليومي",         "Daily demand",       "متوسط الكمية المباعة يومياً", "average quantity sold per day", r => r.DailyDemand),
            N<StkAnaRow>("CoverDays", "أيام التغطية",          "Cover days",         "كم يوماً يكفي الرصيد بالطلب الحالي (\u200E-1 لا طلب)", "how many days the balance lasts at current demand (-1 no demand)", r => r.CoverDays),
            N<StkAnaRow>("Turnover",  "معدل الدوران السنوي",   "Annual turnover",    "كلفة المبيعات ÷ متوسط المخزون سنوياً", "cost of sales / average stock, annualised", r => r.Turnover),
            N<StkAnaRow>("Dio",       "أيام بقاء المخزون",     "Days inventory outstanding", "\u200E-1 غير قابل للحساب", "-1 not computable", r => r.Dio),
            N<StkAnaRow>("Gmroi",     "عائد هامش الربح على المخزون", "GMROI",       "الربح ÷ متوسط المخزون", "profit / average stock", r => r.Gmroi, true),
            N<StkAnaRow>("BuyQty",    "الكمية المشتراة",      "Quantity bought",    "المشتريات في الفترة", "purchases in the period", r => r.BuyQty),
            N<StkAnaRow>("BuyValue",  "قيمة المشتريات",        "Purchase value",    "المشتريات في الفترة بالقيمة", "purchase value in the period", r => r.BuyValue),
            N<StkAnaRow>("TrIn",      "المناقلات الواردة",     "Transfers in",      "الكمية الواردة بالمناقلة", "quantity transferred in", r => r.TrIn),
            N<StkAnaRow>("TrOut",     "المناقلات الصادرة",     "Transfers out",     "الكمية الصادرة بالمناقلة", "quantity transferred out", r => r.TrOut),
            N<StkAnaRow>("AdjQty",    "التسويات الجردية",      "Stock adjustments", "+ زيادة، − نقص", "+ surplus, - shortage", r => r.AdjQty),
            N<StkAnaRow>("FacQty",    "التصنيع",                "Manufacturing",    "+ إنتاج، − استهلاك", "+ produced, - consumed", r => r.FacQty),
            N<StkAnaRow>("DaysNoSale","أيام بلا بيع",          "Days without a sale","منذ آخر بيع (أو منذ وصولها إن لم تُبع)", "since the last sale (or since arrival if never sold)", r => r.DaysNoSale),
            N<StkAnaRow>("MissingCostQty","كمية مبيعة بلا كلفة","Quantity sold without cost","أسطر مبيع لم تُعرف كلفتها", "sold lines with an unknown cost", r => r.MissingCostQty),
            N<StkAnaRow>("LossLines", "أسطر بيع بخسارة",        "Lines sold at a loss","عدد أسطر المبيع تحت الكلفة", "sale lines below cost", r => r.LossLines, true),
            N<StkAnaRow>("LossValue", "خسارة البيع تحت الكلفة","Loss below cost",   "مجموع خسارة تلك الأسطر", "total loss of those lines", r => r.LossValue, true),
            N<StkAnaRow>("Cv",        "معامل تذبذب الطلب",     "Demand variation",  "الانحراف ÷ المتوسط للطلب الشهري", "std dev / mean of monthly demand", r => r.Cv),
            N<StkAnaRow>("Bmin",      "الحد الأدنى في الكرت",  "Card minimum",      "الحد الأدنى المسجّل في بطاقة المادة", "minimum level on the item card", r => r.Bmin),
            N<StkAnaRow>("Bmax",      "الحد الأعلى في الكرت",  "Card maximum",      "الحد الأعلى المسجّل في بطاقة المادة", "maximum level on the item card", r => r.Bmax),
            N<StkAnaRow>("Rop",       "نقطة إعادة الطلب",      "Reorder point",     "من الطلب ومدة التوريد ومخزون الأمان", "from demand, lead time and safety stock", r => r.Rop),
            N<StkAnaRow>("OrderQty",  "الكمية المقترحة للطلب", "Suggested order quantity","حتى المستوى المستهدف", "up to the target level", r => r.OrderQty),
            N<StkAnaRow>("OrderValue","قيمة الطلب المقترح",    "Suggested order value","الكمية المقترحة × الكلفة", "suggested quantity x cost", r => r.OrderValue),
            N<StkAnaRow>("ExcessQty", "الكمية الفائضة",        "Excess quantity",   "فوق حاجة أيام التغطية", "above the cover days need", r => r.ExcessQty),
            N<StkAnaRow>("TiedValue", "رأس المال المجمّد",     "Capital tied",      "الراكد والميت كاملاً والفائض بقدر زيادته", "dead and stagnant in full, excess by its surplus", r => r.TiedValue),
            N<StkAnaRow>("LostSales", "مبيعات مهدّدة",         "Sales at risk",     "مبيعات مدة التوريد للنافد", "lead-time sales of out-of-stock items", r => r.LostSales),
            N<StkAnaRow>("ExpiredQty","كمية منتهية الصلاحية",  "Expired quantity",  "من الدفعات المنتهية", "from expired lots", r => r.ExpiredQty),
            N<StkAnaRow>("Exp90Qty",  "كمية تنتهي خلال 90 يوماً", "Quantity expiring within 90 days", "من الدفعات", "from lots", r => r.Exp90Qty),
            N<StkAnaRow>("Committed", "الملتزم لطلبيات",       "Committed to orders","غير المسلَّم من طلبيات البيع المفتوحة", "undelivered on open sales orders", r => r.Committed),
            N<StkAnaRow>("Available", "المتاح",                 "Available",         "الرصيد ناقص الملتزم", "balance minus committed", r => r.Available),
        };

        /// <summary>حقول العملاء: المتغيّرات المحسوبة في CustAnaRow.</summary>
        public static readonly IReadOnlyList<AiRuleField> CustFields = new List<AiRuleField>
        {
            T<CustAnaRow>("No",   "رقم العميل", "Customer code", "رقم الحساب", "account code", r => r.No),
            T<CustAnaRow>("Name", "اسم العميل", "Customer name", "اسم العميل", "customer name", r => r.Name),
            T<CustAnaRow>("Delegate","المندوب", "Salesman",      "اسم المندوب", "salesman name", r => r.Delegate),
            T<CustAnaRow>("City", "المدينة",    "City",          "المدينة", "city", r => r.City),
            T<CustAnaRow>("Status","الحالة",    "Status",        "دورة حياة العميل: new جديد، none لم يشترِ، lost مفقود (أكثر من 180 يوماً بلا شراء)، dormant خامل (أكثر من 90)، declining متراجع، champion الأفضل، returning عائد، growing نامٍ، loyal وفيّ، regular عادي", "customer lifecycle: new, none (never bought), lost (no purchase for over 180 days), dormant (over 90), declining, champion, returning, growing, loyal, regular", r => r.Status),
            T<CustAnaRow>("RiskLevel","مستوى المخاطرة","Risk level","high مرتفعة، med متوسطة، low منخفضة", "high, med, low", r => r.RiskLevel),
            T<CustAnaRow>("LegalFormText","الشكل القانوني","Legal form", "من بطاقة العميل", "from the customer card", r => r.LegalFormText),
            T<CustAnaRow>("CardStatusName","حالة البطاقة","Card status", "الحالة التي يضعها المستخدم على البطاقة", "the status the user sets on the card", r => r.CardStatusName),

            N<CustAnaRow>("Sales",    "المبيعات",            "Sales",            "مبيعات الفترة قبل الضريبة", "period sales before tax", r => r.Sales),
            N<CustAnaRow>("Returns",  "المرتجعات",           "Returns",          "مرتجعات الفترة", "period returns", r => r.Returns),
            N<CustAnaRow>("Net",      "صافي المبيعات",       "Net sales",        "المبيعات ناقص المرتجع", "sales minus returns", r => r.Net),
            N<CustAnaRow>("Invoices", "عدد الفواتير",        "Invoices",         "في الفترة", "in the period", r => r.Invoices),
            N<CustAnaRow>("AvgInvoice","متوسط الفاتورة",      "Average invoice",  "صافي المبيعات ÷ عدد الفواتير", "net sales / invoices", r => r.AvgInvoice),
            N<CustAnaRow>("PrevNet",  "صافي الفترة السابقة", "Previous period net","الفترة المماثلة السابقة", "the previous period of the same length", r => r.PrevNet),
            N<CustAnaRow>("TrendPct", "تغيّر المبيعات %",    "Sales change %",   "عن الفترة السابقة (0 إن لم يشترِ فيها)", "vs the previous period (0 if no previous purchases)", r => r.TrendPct),
            N<CustAnaRow>("ReturnPct","نسبة المرتجع %",      "Return rate %",    "المرتجع من المبيعات", "returns share of sales", r => r.ReturnPct),
            N<CustAnaRow>("RecencyDays","أيام منذ آخر شراء", "Days since last purchase","\u200E-1 لم يشترِ قط", "-1 never bought", r => r.RecencyDays),
            N<CustAnaRow>("PurchDays","أيام الشراء",        "Purchase days",    "عدد الأيام المختلفة التي اشترى فيها", "number of distinct purchase days", r => r.PurchDays),
            N<CustAnaRow>("AvgGap",   "متوسط الأيام بين الشراءين","Average days between purchases","\u200E-1 أقل من 3 أيام شراء", "-1 fewer than 3 purchase days", r => r.AvgGap),
            N<CustAnaRow>("LateDays", "تأخّر عن موعد شرائه",  "Days late for usual purchase","أكثر من صفر = تأخّر عن موعده المعتاد", "above zero = later than usual", r => r.LateDays),
            N<CustAnaRow>("AtRisk",   "القيمة المهدَّدة",    "Value at risk",    "ما يُتوقع فقده من عميل متراجع أو خامل", "expected loss from a declining or dormant customer", r => r.AtRisk),
            N<CustAnaRow>("LostValue","القيمة المفقودة",     "Lost value",       "من عميل مفقود", "from a lost customer", r => r.LostValue),
            N<CustAnaRow>("Balance",  "الرصيد",               "Balance",          "رصيد الذمة من كشف الحساب (موجب = مدين)", "receivable balance from the ledger (positive = owes us)", r => r.Balance),
            N<CustAnaRow>("Overdue",  "المتأخر",              "Overdue",          "ما تجاوز مدة ائتمانه", "past the credit term", r => r.Overdue),
            N<CustAnaRow>("Over90",   "أقدم من 90 يوماً",    "Older than 90 days","الدين الأقدم من 90 يوماً", "debt older than 90 days", r => r.Over90),
            N<CustAnaRow>("A0",       "عمر 0-30",             "Age 0-30",         "الدين بعمر 0-30 يوماً", "debt aged 0-30 days", r => r.A0),
            N<CustAnaRow>("A30",      "عمر 31-60",            "Age 31-60",        "الدين بعمر 31-60 يوماً", "debt aged 31-60 days", r => r.A30),
            N<CustAnaRow>("A60",      "عمر 61-90",            "Age 61-90",        "الدين بعمر 61-90 يوماً", "debt aged 61-90 days", r => r.A60),
            N<CustAnaRow>("A90",      "عمر 91-180",          "Age 91-180",       "الدين بعمر 91-180 يوماً", "debt aged 91-180 days", r => r.A90),
            N<CustAnaRow>("A180",     "أقدم من 180",        "Older than 180",   "الدين الأقدم من 180 يوماً", "debt older than 180 days", r => r.A180),
            N<CustAnaRow>("CreditLimit","حد الائتمان",       "Credit limit",     "من البطاقة (0 بلا حد)", "from the card (0 = none)", r => r.CreditLimit),
            N<CustAnaRow>("LimitUse", "استهلاك الحد %",      "Limit used %",     "الرصيد ÷ الحد × 100", "balance / limit x 100", r => r.LimitUse),
            N<CustAnaRow>("TermDays", "مدة الائتمان",        "Credit term days", "من البطاقة أو 30 افتراضياً", "from the card or 30 by default", r => r.TermDays),
            N<CustAnaRow>("Dso",      "أيام التحصيل",        "Days sales outstanding","\u200E-1 غير قابل للحساب", "-1 not computable", r => r.Dso),
            N<CustAnaRow>("Receipts", "المقبوضات",           "Receipts",         "سندات القبض في الفترة", "receipts in the period", r => r.Receipts),
            N<CustAnaRow>("LastPayDays","أيام منذ آخر سداد", "Days since last payment","\u200E-1 لا سند قبض", "-1 no receipt", r => r.LastPayDays),
            N<CustAnaRow>("Risk",     "درجة المخاطرة",       "Risk score",       "0-100", "0-100", r => r.Risk),
            N<CustAnaRow>("IsLate",   "متأخر عن شرائه المعتاد","Late buyer",       "1 نعم، 0 لا", "1 yes, 0 no", r => r.IsLate ? 1 : 0),
            N<CustAnaRow>("PayLate",  "متأخر في السداد",     "Late payer",        "1 نعم، 0 لا", "1 yes, 0 no", r => r.PayLate ? 1 : 0),
        };

        /// <summary>حقول مصدر البيانات: العملاء، وإلاّ المواد.</summary>
        public static IReadOnlyList<AiRuleField> FieldsOf(string source)
        {
            // The match is exact and case-sensitive, and any other value, including null, gets the
            // stock list; Validate lowercases Source first so "Customers" still reaches the
            // customer fields.
            return source == "customers" ? CustFields : StockFields;
        }

        /// <summary>الحقل بمفتاحه ضمن مصدر بيانات، أو null.</summary>
        public static AiRuleField Field(string source, string key)
        {
            // A null or empty key returns null without searching. FieldsOf is still called for any
            // other key, even when it does not exist.
            if (string.IsNullOrEmpty(key)) return null;
            // Keys match case-insensitively and the first hit in list order wins, so "balance"
            // finds the Balance entry of the chosen source.
            return FieldsOf(source).FirstOrDefault(
                f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>هل تقيس القاعدة ربحاً أو هامشاً أو GMROI (تدخل تحت صلاحية رؤية الأرباح)؟</summary>
        public static bool NeedsProfit(AiRuleSpec s)
        {
            // A missing spec needs no profit permission.
            if (s == null) return false;
            // An unknown or empty key counts as non-profit. In the lists shown, only the stock
            // fields Profit, Margin, Gmroi, LossLines and LossValue carry the flag.
            Func<string, bool> Prof = k => { var f = Field(s.Source, k); return f != null && f.Profit; };
            // The impact field counts as well as condition fields, because the reported amount
            // alone can reveal profit.
            if (Prof(s.ImpactField)) return true;
            // Both sides of a field-to-field comparison are checked, since a profit field used as
            // Field2 also exposes profit.
            return s.Conditions.Any(c => Prof(c.Field) || Prof(c.Field2));
        }

        /// <summary>
        /// Trims and truncates a string to at most n characters; null becomes "".
        /// </summary>
        static string Clip(string s, int n)
        {
            // Trimming happens before the length test, so surrounding spaces never use up the
            // limit.
            s = (s ?? "").Trim();
            // Example: Clip("  abcdef ", 3) trims to "abcdef" and returns "abc".
            return s.Length <= n ? s : s.Substring(0, n);
        }

        /// <summary>
        /// يُدقّق القاعدة ويُصلح ما يمكن. null = سليمة؛ وإلاّ سبب الرفض.
        /// </summary>
        public static string Validate(AiRuleSpec s, bool ar)
        {
            // Picks the Arabic or English text of each message by the ar flag.
            Func<string, string, string> L = (a, e) => ar ? a : e;
            // A null spec means the reply could not be parsed into an AiRuleSpec.
            if (s == null) return L("لم يُفهم رد النموذج.", "The model's reply could not be read.");
            // When the model itself reports failure, its own reason is passed on as the rejection,
            // trimmed, with a default message if the reason is blank.
            if (!s.Ok)
            {
                // A non-null return is the rejection text; Validate returns null only on success.
                return string.IsNullOrWhiteSpace(s.Reason) ? L("تعذّرت صياغة القاعدة بالحقول المتاحة.", "The rule cannot be expressed with the available fields.") : s.Reason.Trim();
            }
            // Normalises the source before any field lookup, because FieldsOf compares
            // case-sensitively and falls back to stock.
            s.Source = (s.Source ?? "").Trim().ToLowerInvariant();
            // Only the two known sources pass, so later lookups never silently use stock for an
            // unknown source.
            if (s.Source != "stock" && s.Source != "customers")
                return L("مصدر القاعدة غير معروف.", "Unknown rule source.");

            // Names are capped at 120 characters after trimming.
            s.NameAr = Clip(s.NameAr, 120);
            s.NameEn = Clip(s.NameEn, 120);
            // At least one language must supply a name.
            if (s.NameAr.Length == 0 && s.NameEn.Length == 0)
                return L("القاعدة بلا اسم.", "The rule has no name.");
            // A missing name is copied from the other language, so both names are non-empty after
            // this point.
            if (s.NameAr.Length == 0) s.NameAr = s.NameEn;
            if (s.NameEn.Length == 0) s.NameEn = s.NameAr;
            // Descriptions are capped at 600 characters; an empty one is allowed.
            s.DescAr = Clip(s.DescAr, 600);
            s.DescEn = Clip(s.DescEn, 600);
            // Any severity other than "bad" or "info", including null, becomes "warn"; Describe
            // shows that as Warning.
            s.Severity = (s.Severity == "bad" || s.Severity == "info") ? s.Severity : "warn";
            // Only the exact value "any" keeps OR logic; everything else becomes "all".
            s.Match = s.Match == "any" ? "any" : "all";
            // Reason is kept, capped at 400 characters, even on success, where it holds the
            // one-sentence reading of the rule.
            s.Reason = Clip(s.Reason, 400);

            // A rule with no conditions is rejected here; Matches would also never fire on it.
            if (s.Conditions == null || s.Conditions.Count == 0)
                return L("القاعدة بلا شروط.", "The rule has no conditions.");
            // Example: seven conditions exceed MaxConditions (6) and are rejected.
            if (s.Conditions.Count > MaxConditions)
                return L("القاعدة فيها أكثر من " + MaxConditions + " شروط.", "The rule has more than " + MaxConditions + " conditions.");

            // Each condition is checked in order, and the first bad one rejects the whole rule;
            // earlier conditions may already have been normalised in place.
            foreach (var c in s.Conditions)
            {
                if (c == null) return L("شرط فارغ.", "An empty condition.");
                // The field must belong to the rule's own source, even though the draft schema
                // lists keys from both sources together.
                var f = Field(s.Source, c.Field);
                if (f == null) return L("حقل غير معروف: " + c.Field, "Unknown field: " + c.Field);
                // Stores the canonical key, so later lookups and stored rules use the list's
                // spelling.
                c.Field = f.Key;            // بأحرفه الصحيحة
                // Lowercases the operator, because Test and OpText switch on lowercase names only.
                c.Op = (c.Op ?? "").Trim().ToLowerInvariant();
                // Text is clipped to 100 characters for every field, then cleared below for number
                // fields.
                c.Text = Clip(c.Text, 100);
                // Number and text fields allow different operator sets and different condition
                // parts.
                if (f.IsNum)
                {
                    // A text-only operator such as "contains" on a number field is rejected.
                    if (!NumOps.Contains(c.Op)) return L("عملية غير صالحة على حقل رقمي: " + c.Op, "Invalid operator on a number field: " + c.Op);
                    // NaN or infinite values are rejected, since no comparison with them would
                    // behave meaningfully.
                    if (double.IsNaN(c.Value) || double.IsInfinity(c.Value)) return L("قيمة غير صالحة.", "Invalid value.");
                    // Looked up before the blank check; a blank or unknown Field2 gives null here.
                    var f2 = Field(s.Source, c.Field2);
                    // A non-blank Field2 turns the comparison into field-to-field: the right side
                    // becomes Value + Factor × Field2.
                    if (!string.IsNullOrWhiteSpace(c.Field2))
                    {
                        // The second field must exist in the same source and be numeric.
                        if (f2 == null || !f2.IsNum) return L("حقل المقارنة غير معروف: " + c.Field2, "Unknown comparison field: " + c.Field2);
                        // Stores the canonical key of the second field.
                        c.Field2 = f2.Key;
                        // The factor must be finite and within ±1000.
                        if (double.IsNaN(c.Factor) || double.IsInfinity(c.Factor) || Math.Abs(c.Factor) > 1000)
                            return L("معامل غير صالح.", "Invalid factor.");
                        // A factor of (near) zero becomes 1, so a set Field2 always takes part;
                        // example: Factor 0 with Field2 Bmax compares against Value + 1 × Bmax.
                        if (Math.Abs(c.Factor) < 1e-9) c.Factor = 1;
                    }
                    else { c.Field2 = ""; c.Factor = 0; }
                    // Number conditions carry no text.
                    c.Text = "";
                }
                else
                {
                    // A number operator such as "gt" on a text field is rejected.
                    if (!TextOps.Contains(c.Op)) return L("عملية غير صالحة على حقل نصي: " + c.Op, "Invalid operator on a text field: " + c.Op);
                    // Text conditions have their numeric parts zeroed, so CondText and Test use
                    // only Op and Text.
                    c.Field2 = ""; c.Factor = 0; c.Value = 0;
                }
            }

            // The impact field is optional; when set it must be a number field of the same source.
            if (!string.IsNullOrWhiteSpace(s.ImpactField))
            {
                var f = Field(s.Source, s.ImpactField);
                if (f == null || !f.IsNum) return L("حقل الأثر غير معروف: " + s.ImpactField, "Unknown impact field: " + s.ImpactField);
                // Stores the canonical key for ImpactOf and Describe.
                s.ImpactField = f.Key;
                // Impact labels are capped at 80 characters.
                s.ImpactAr = Clip(s.ImpactAr, 80);
                s.ImpactEn = Clip(s.ImpactEn, 80);
                // An empty label falls back to the field's own label in that language.
                if (s.ImpactAr.Length == 0) s.ImpactAr = f.Ar;
                if (s.ImpactEn.Length == 0) s.ImpactEn = f.En;
            }
            else { s.ImpactField = ""; s.ImpactAr = ""; s.ImpactEn = ""; }

            // A missing, non-finite or negative minimum becomes 0, which Describe treats as "no
            // threshold".
            if (double.IsNaN(s.MinImpact) || double.IsInfinity(s.MinImpact) || s.MinImpact < 0) s.MinImpact = 0;
            // Success: the spec has been normalised in place.
            return null;
        }

        /// <summary>هل ينطبق شرط واحد على صف؟ بأرقام المحرّك مباشرة.</summary>
        internal static bool Test(AiRuleSpec s, AiRuleCond c, object row)
        {
            // An unknown field makes the condition false instead of throwing.
            var f = Field(s.Source, c.Field);
            if (f == null) return false;
            // Text fields compare strings; the rest of the method handles number fields.
            if (!f.IsNum)
            {
                // Both sides are trimmed, and all comparisons ignore case with ordinal rules, so
                // "Dead" equals "dead".
                string a = (f.Txt(row) ?? "").Trim();
                string b = (c.Text ?? "").Trim();
                switch (c.Op)
                {
                    case "eq": return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
                    case "neq": return !string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
                    // An empty search text never "contains", so a blank condition matches nothing.
                    case "contains": return b.Length > 0 && a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;
                    // This mirrors contains: an empty search text always passes not_contains.
                    case "not_contains": return b.Length == 0 || a.IndexOf(b, StringComparison.OrdinalIgnoreCase) < 0;
                    // An operator that passed no validation, such as an uppercase one, makes the
                    // condition false.
                    default: return false;
                }
            }
            // Without a second field, the right side is the constant Value.
            double x = f.Num(row), y = c.Value;
            // With a second field, the right side is computed per row.
            if (!string.IsNullOrEmpty(c.Field2))
            {
                var f2 = Field(s.Source, c.Field2);
                // A second field missing from this source makes the condition false.
                if (f2 == null) return false;
                // Example: Value 10, Factor 2 and a Field2 of 50 give y = 110, so "gt" needs x
                // above 110.
                y = c.Value + c.Factor * f2.Num(row);
            }
            // Every comparison allows the tolerance EPS, so values that differ only by
            // floating-point noise count as equal.
            switch (c.Op)
            {
                // gt needs x to exceed y by more than EPS; gte accepts x up to EPS below y.
                case "gt": return x > y + EPS;
                case "gte": return x >= y - EPS;
                // lt and lte follow the same pattern from the other side.
                case "lt": return x < y - EPS;
                case "lte": return x <= y + EPS;
                // eq and neq are exact complements: |x − y| ≤ EPS, or above it.
                case "eq": return Math.Abs(x - y) <= EPS;
                case "neq": return Math.Abs(x - y) > EPS;
                default: return false;
            }
        }
        /// <summary>
        /// Comparison tolerance used by Test.
        /// </summary>
        const double EPS = 1e-6;

        /// <summary>هل ينطبق الصف على القاعدة (كل الشروط أو أحدها)؟ شروط فارغة لا تنطبق.</summary>
        internal static bool Matches(AiRuleSpec s, object row)
        {
            // A null or empty condition list never matches, whatever Match says.
            if (s.Conditions == null || s.Conditions.Count == 0) return false;
            // "any" stops at the first true condition, and "all" at the first false one.
            return s.Match == "any" ? s.Conditions.Any(c => Test(s, c, row)) : s.Conditions.All(c => Test(s, c, row));
        }

        /// <summary>أثر الصف (القيمة المطلقة لحقل الأثر) لترتيب النتائج.</summary>
        internal static double ImpactOf(AiRuleSpec s, object row)
        {
            // Looks up the impact field; an empty ImpactField gives null here.
            var f = Field(s.Source, s.ImpactField);
            // The absolute value is used, so a loss of −500 ranks like a gain of 500; with no
            // impact field every row gets 0.
            return f == null ? 0 : Math.Abs(f.Num(row));
        }

        /// <summary>رمز العملية للعرض.</summary>
        public static string OpText(string op, bool ar)
        {
            // Number operators map to math symbols; only the two text operators have
            // language-specific words.
            switch (op)
            {
                case "gt": return ">";
                case "gte": return "≥";
                case "lt": return "<";
                case "lte": return "≤";
                case "eq": return "=";
                case "neq": return "≠";
                case "contains": return ar ? "يحتوي" : "contains";
                case "not_contains": return ar ? "لا يحتوي" : "does not contain";
                // An unknown operator is shown as typed.
                default: return op;
            }
        }

        /// <summary>عدد للعرض: بلا كسور من 1000 فأكثر، مع فاصل.</summary>
        public static string Num(double v)
        {
            // Uses invariant culture, so the group separator is always a comma and the decimal
            // separator a dot. Example: 2500.4 shows as "2,500", 7.25 as "7.25" and 3 as "3".
            return v.ToString(Math.Abs(v) >= 1000 ? "#,##0" : "#,##0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>الشرط كنص للمستخدم.</summary>
        public static string CondText(AiRuleSpec s, AiRuleCond c, bool ar)
        {
            // An unknown field falls back to its raw key, so text can still be built for an
            // unvalidated rule.
            var f = Field(s.Source, c.Field);
            string fn = f != null ? f.Name(ar) : c.Field;
            // Text conditions read as field, operator and the quoted text.
            if (f != null && !f.IsNum) return fn + " " + OpText(c.Op, ar) + " «" + c.Text + "»";
            // Without a second field, the right side is just the value.
            string rhs = Num(c.Value);
            if (!string.IsNullOrEmpty(c.Field2))
            {
                var f2 = Field(s.Source, c.Field2);
                string fn2 = f2 != null ? f2.Name(ar) : c.Field2;
                // A factor of 1 is left out; example: Factor 1.5 gives "1.5 × " before the second
                // field's name.
                string right = (Math.Abs(c.Factor - 1) < 1e-9 ? "" : Num(c.Factor) + " × ") + fn2;
                // A zero offset is dropped; otherwise its sign is written out and the absolute
                // value added, so Value −5 appends "− 5".
                rhs = Math.Abs(c.Value) < 1e-9 ? right : right + " " + (c.Value >= 0 ? "+ " : "− ") + Num(Math.Abs(c.Value));
            }
            // Example output: a Balance condition with "gt" and Value 0 reads as the field's name,
            // ">" and "0".
            return fn + " " + OpText(c.Op, ar) + " " + rhs;
        }

        /// <summary>القاعدة كأسطر للعرض.</summary>
        public static List<string> Describe(AiRuleSpec s, bool ar)
        {
            // Builds up to four lines: source, conditions, impact and severity.
            var outp = new List<string>();
            // A null spec gives an empty list.
            if (s == null) return outp;
            Func<string, string, string> L = (a, e) => ar ? a : e;
            // Any source other than "customers" is described as items, matching FieldsOf.
            outp.Add(L("المصدر: ", "Source: ") + (s.Source == "customers"
                ? L("العملاء (تحليل حالة العملاء)", "Customers (Customer analysis)")
                : L("المواد (التحليل الذكي للمخزون)", "Items (Inventory intelligence)")));
            // Joins the conditions with the word for OR or AND, following Match.
            string join = s.Match == "any" ? L(" أو ", " or ") : L(" و ", " and ");
            outp.Add(L("الشرط: ", "Condition: ") + string.Join(join, s.Conditions.Select(c => CondText(s, c, ar)).ToArray()));
            if (!string.IsNullOrEmpty(s.ImpactField))
                outp.Add(L("الأثر: ", "Impact: ") + (ar ? s.ImpactAr : s.ImpactEn) + (s.MinImpact > 0 ? L("، ولا يُبلَّغ عمّا دون ", ", nothing reported below ") + Num(s.MinImpact) : ""));
            else
                outp.Add(L("الأثر: بلا مبلغ (تُرتَّب الملاحظات بالخطورة وحدها)", "Impact: no amount (findings ranked by severity only)"));
            // Severity labels match Validate's normalisation: anything other than "bad" or "info"
            // reads as a warning.
            outp.Add(L("الخطورة: ", "Severity: ") + (s.Severity == "bad" ? L("مهمة", "Critical") : s.Severity == "info" ? L("معلومة", "Info") : L("تنبيه", "Warning")));
            return outp;
        }

        // ------------------------------------------------------------------
        //  مخططات JSON التي يصوغ النموذج بها قواعده
        // ------------------------------------------------------------------

        static JObject Str(string desc, IEnumerable<string> en = null)
        {
            // Schema for a string property; enum values, when given, restrict the model to that
            // list.
            var o = new JObject { ["type"] = "string", ["description"] = desc };
            // The values are cast to object to fit the JArray constructor, which takes object
            // items.
            if (en != null) o["enum"] = new JArray(en.Cast<object>().ToArray());
            return o;
        }
        /// <summary>
        /// Schema for a number property with a description.
        /// </summary>
        static JObject NumS(string desc) { return new JObject { ["type"] = "number", ["description"] = desc }; }
        /// <summary>
        /// Wraps properties into an object schema.
        /// </summary>
        static JObject Obj(JObject props)
        {
            // Every property is listed as required and extras are forbidden, so the model must
            // send each key and use "" or 0 for unused ones, as the descriptions tell it.
            return new JObject
            {
                ["type"] = "object",
                ["properties"] = props,
                ["required"] = new JArray(props.Properties().Select(p => (object)p.Name).ToArray()),
                ["additionalProperties"] = false
            };
        }

        /// <summary>مخطط شرط واحد على حقول معيّنة.</summary>
        public static JObject CondSchema(IEnumerable<AiRuleField> fields)
        {
            // Materialised once, because the field list is enumerated several times below.
            var fs = fields.ToList();
            // Distinct is needed because some keys exist in both sources; Balance, Status,
            // TrendPct and others would otherwise repeat in the enum.
            var numKeys = fs.Where(f => f.IsNum).Select(f => f.Key).Distinct().ToList();
            // The schema limits keys and operators but not which operator fits which field type;
            // Validate checks that.
            var props = new JObject
            {
                ["field"] = Str("Field to test (number or text field)", fs.Select(f => f.Key).Distinct()),
                ["op"] = Str("gt, gte, lt, lte, eq, neq for number fields; eq, neq, contains, not_contains for text fields", NumOps.Concat(TextOps).Distinct()),
                ["value"] = NumS("Number to compare with (number fields). When field2 is set, the right side is value + factor x field2. Percent fields take whole numbers (20 means 20%). Use 0 for text fields."),
                ["field2"] = Str("Optional second number field for field-to-field comparisons, or an empty string", new[] { "" }.Concat(numKeys)),
                ["factor"] = NumS("Multiplier of field2 (1 when comparing directly, 0 when field2 is empty)"),
                ["text"] = Str("Text to compare with for text fields; an empty string for number fields", null),
            };
            // Required and additionalProperties apply to each condition object as well.
            return Obj(props);
        }

        /// <summary>الحقول المسموح بها للمستخدم: تُستبعد حقول الربح عنه.</summary>
        public static IEnumerable<AiRuleField> Allowed(IReadOnlyList<AiRuleField> fields, bool profit)
        {
            // When profit is true every field passes; otherwise fields flagged Profit are dropped.
            return fields.Where(f => profit || !f.Profit);
        }

        /// <summary>مخطط صياغة قاعدة على كل الحقول المسموح بها (بدون الربح إن حُجب).</summary>
        public static JObject DraftSchema(bool profit)
        {
            // One schema covers both sources, so Validate must still check that each field belongs
            // to the chosen source.
            var all = Allowed(StockFields, profit).Concat(Allowed(CustFields, profit)).ToList();
            // Only number keys can serve as impact_field, matching Validate's IsNum check.
            var numKeys = all.Where(f => f.IsNum).Select(f => f.Key).Distinct();
            // The property names use snake_case (name_ar, impact_field) and differ from the spec's
            // property names; the mapping between them is not in this class.
            var props = new JObject
            {
                ["ok"] = new JObject { ["type"] = "boolean", ["description"] = "false when the rule cannot be expressed with the listed fields" },
                ["reason"] = Str("When ok is false: why, in the admin's language. When ok is true: one sentence on how the rule reads.", null),
                ["source"] = Str("stock for items, customers for customers", new[] { "stock", "customers" }),
                ["name_ar"] = Str("Short Arabic skill name", null),
                ["name_en"] = Str("Short English skill name", null),
                ["desc_ar"] = Str("One or two Arabic sentences: what the skill finds and why it matters", null),
                ["desc_en"] = Str("The same in English", null),
                ["severity"] = Str("bad = critical, warn = warning, info = information", new[] { "bad", "warn", "info" }),
                ["match"] = Str("all = every condition must hold, any = at least one", new[] { "all", "any" }),
                ["conditions"] = new JObject
                {
                    ["type"] = "array",
                    ["description"] = "1 to 6 conditions, all on fields of the chosen source",
                    ["items"] = CondSchema(all)
                },
                ["impact_field"] = Str("Number field whose absolute value is the money impact of a finding, or an empty string", new[] { "" }.Concat(numKeys)),
                ["impact_name_ar"] = Str("Arabic label of the impact (empty when impact_field is empty)", null),
                ["impact_name_en"] = Str("English label of the impact (empty when impact_field is empty)", null),
                ["min_impact"] = NumS("Findings with a smaller impact are not reported; 0 for none"),
            };
            // The top level is strict in the same way as the conditions.
            return Obj(props);
        }

        /// <summary>دليل الحقول للنموذج.</summary>
        public static string FieldGuide(IEnumerable<AiRuleField> fields)
        {
            // One line per field, such as "- Balance (number): Balance, quantity at the end of the
            // period", joined with newlines; only the English texts are used.
            return string.Join("\n", fields.Select(f => "- " + f.Key + " (" + (f.IsNum ? "number" : "text") + "): " + f.En + ", " + f.DescEn));
        }
    }
}
