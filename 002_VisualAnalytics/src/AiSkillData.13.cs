/*
 * Holds the static reference data for AiSkillData: the skill catalog and the lookup tables that go
 * with it. Catalog lists twelve skills, six keyed "acc." and six keyed "stk.", each given in
 * Arabic and English with a description, an impact label and its tunable parameters. NatDefs
 * gives, for each nature key, a severity of bad, warn or info with causes and a standards
 * reference in both languages, and TreeCls pairs each account role with side letters and the names
 * of the groups it belongs under. The many short word arrays hold Arabic and English stems,
 * phrases and exclusion words for recognising accounts by name. Every field is static readonly and
 * filled by its initialiser.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Visual.Analytics
{
    // The skill catalog: what each skill does and what it may be adapted by.
    public static partial class AiSkillData
    {
        /// <summary>
        /// Static initialisers in this file run in textual order, so this list is built before
        /// NiceM, NatDefs and the word arrays below; anything Def, MinP or Adapt read from those
        /// fields would still be null at this point. Each Def gets a key, a group (acc or stock), a
        /// category, a number, an Arabic and English title, description and impact label, then
        /// parameters. Adapt() appears only in acc.aging, stk.dead and stk.pricespike, the three
        /// whose texts fall back from a usual pattern to a fixed limit. The acc.nature keys cust,
        /// emp and pl match the third field of the info entries in NatDefs.
        /// </summary>
        public static readonly IReadOnlyList<SkillDef> Catalog = new List<SkillDef>
        {
            new Func<SkillDef>(() =>
            {
                // Built inside a Func that is called at once, so ImpParam can be set on the result
                // before it joins the list. Its ParamDef has the shape every ParamDef here keeps:
                // a key, an Arabic and an English label, then three numbers of which the first
                // lies within the other two (0.01 within 0 to 10; days in acc.aging is 90 within
                // 90 to 180), then a code that matches the label: b on 0-to-1 flags, d on day
                // counts, x on multiples or counts, % on percentages.
                SkillDef c = Def("acc.unbalanced", "acc", "fin", 5,
                    "قيود غير متوازنة", "Unbalanced entries",
                    "قيد في الأستاذ مجموع مدينه لا يساوي مجموع دائنه حتى تاريخ النهاية. يفسد الميزان والقوائم المالية.",
                    "A ledger entry whose debits do not equal its credits up to the end date. It breaks the trial balance and the statements.",
                    "الفرق بين المدين والدائن", "Debit and credit difference",
                    new ParamDef("tol", "فرق التسامح", "Tolerance", 0.01, 0, 10, "n"));
                // ImpParam names a parameter by its key, here "tol" from the ParamDef above, so
                // renaming that key means changing this string as well; no other catalog entry
                // sets ImpParam.
                c.ImpParam = "tol";
                // The trailing () runs the delegate while the list is being built, so the entry
                // stored is the SkillDef c and not the Func; without it the code would not
                // compile, because a Func<SkillDef> is not a SkillDef.
                return c;
            })(),
            Def("acc.tree", "acc", "fin", 2,
                "فحص شجرة الحسابات", "Chart of accounts check",
                "هل كل حساب في مكانه المحاسبي الذي تبني عليه التقارير أرقامها؟ يقارن جانب الحساب في الشجرة بما يدل على مكانه (بطاقة العميل والمورد، والصندوق والبنك من السندات والدفاتر، وحساب الضريبة، ثم الاسم والرقم: مجمع إهلاك تحت المطلوبات، عميل تحت المصروفات، مصروف (رواتب، كهرباء، إيجار…) خارج أبيه في المصروفات، شيكات برسم الدفع أو مصروفات مستحقة أو مسحوبات الشركاء تحت الموجودات…)، والحساب الختامي المخالف لمكانه، وأخطاء البيانات (حركة على حساب غير موجود، أب مفقود، ترحيل على رئيسي، الترقيم والمستويات وتصنيف التدفقات النقدية)، وعائدية الحسابات (بطاقة عميل أو مورد أو خانة في دفتر فواتير تشير إلى حساب غير موجود أو رئيسي أو موقوف، وحساب لأكثر من طرف، وعميل بين الموردين، وحساب المبيعات والمشتريات في غير مكانه)، وصفة الحساب (موقوف عليه رصيد، ورصيد بعكس صفته في البطاقة)، والحسابات المكررة، مع المكان والختامي المقترحين ومقترح تحسين مرتّب بالأولوية. يقرأ فقط، والنقل بزر للمدير.",
                "Is every account where the reports expect it? It compares each account's side in the tree with what shows its place (customer and supplier cards, cash and bank accounts from vouchers and books, the tax account, then the name and number: accumulated depreciation under liabilities, a customer under expenses, an expense (salaries, electricity, rent…) outside its parent in expenses, cheques payable, accrued expenses or partners' drawings under assets…), final accounts that contradict the place, data errors (movements on a missing account, a missing parent, posting to a main account, numbering, levels and cash flow classes), account links (a customer or supplier card or an invoice-book field pointing to a missing, main or stopped account, one account for several parties, a customer among the suppliers, and sales or purchases accounts out of place), the account nature (a stopped account with a balance, a balance against the nature in the card) and duplicate accounts, with a suggested place and final account and a prioritised improvement plan. Read only; moving is a button for administrators.",
                "الرصيد في غير مكانه", "Balance out of place",
                MinP("أقل رصيد", "Minimum balance", 0),
                new ParamDef("idle", "يشمل الحسابات التي لا حركة عليها", "Include accounts without movement", 0, 0, 1, "b"),
                new ParamDef("names", "يستدل بأسماء الحسابات", "Use account names as evidence", 1, 0, 1, "b"),
                new ParamDef("nums", "يفحص الترقيم والمستويات", "Check numbering and levels", 1, 0, 1, "b"),
                new ParamDef("links", "يفحص ربط البطاقات والدفاتر وصفة الحساب والتكرار", "Check card and book links, account nature and duplicates", 1, 0, 1, "b")),
            Def("acc.nature", "acc", "fin", 1,
                "حسابات بعكس طبيعتها", "Balances against their nature",
                "حساب رصيده بعكس طبيعته بحسب المعايير الدولية: صندوق أو بنك أو نقاط بيع أو شيكات تحت التحصيل برصيد دائن، ومورد ومصروف مستحق وقرض ومقبوض مقدماً برصيد مدين، وجاري شريك مدين (يُجمع كل شريك بحساباته، ولا مقاصة بين شريكين)، ورأس مال أو احتياطي مدين، ومجمع إهلاك أو مخصص مدين، وأصل ثابت أو مخزون أو مدفوع مقدماً برصيد دائن، ومعها اختيارياً العملاء الدائنون وعهد الموظفين والإيرادات والمصروفات المعكوسة. الطبيعة من البطاقة والاستعمال، ثم اسم الحساب أو أبيه ومكانه في الشجرة، والتفاصيل تذكر المعيار وكيف يُعرض الرصيد في القوائم.",
                "An account whose balance is against its nature under IFRS: cash, bank, card terminal or cheques under collection in credit; a supplier, accrued expense, loan or unearned revenue in debit; a partner's current account in debit (each partner with all their accounts, never netted between partners); capital or a reserve in debit; accumulated depreciation or a provision in debit; a fixed asset, inventory or prepayment in credit; and optionally customers in credit, employee custody and reversed revenue and expense accounts. The nature comes from the card and use, then the account's or its parent's name and its place in the tree; the details give the standard and how the balance is presented.",
                "الرصيد المعكوس", "Reversed balance",
                MinP("أقل رصيد يُبلَّغ عنه", "Minimum balance", 100),
                new ParamDef("cust", "يشمل العملاء برصيد دائن", "Include customers with a credit balance", 1, 0, 1, "b"),
                new ParamDef("emp", "يشمل عهد الموظفين وسلفهم برصيد دائن", "Include employee custody and advances in credit", 1, 0, 1, "b"),
                new ParamDef("pl", "يشمل الإيرادات والمصروفات بعكس طبيعتها", "Include revenue and expense accounts against their nature", 1, 0, 1, "b")),
            Def("acc.duppay", "acc", "fin", 1.5,
                "دفعات مكررة محتملة", "Possible duplicate payments",
                "سندان للطرف نفسه (عميل أو مورد) بالمبلغ نفسه خلال أيام قليلة في الفترة: دفع مكرر لمورد أو قبض مسجّل مرتين. الدفعات الدورية (إيجار أو أقساط بإيقاع ثابت) ودفعة الشيكات في يوم واحد لا تُعدّ تكراراً.",
                "Two vouchers for the same customer or supplier with the same amount within a few days in the period: a supplier paid twice or a receipt recorded twice. Recurring payments (rent or instalments on a steady rhythm) and a batch of cheques on one day are not counted.",
                "مبلغ السند المكرر", "Duplicated amount",
                new ParamDef("days", "الفارق بالأيام", "Days apart", 3, 0, 60, "d"),
                MinP("أقل مبلغ", "Minimum amount", 50),
                new ParamDef("recur", "سلسلة دورية من (عدد المرات، 0 لا استبعاد)", "Recurring series from (count, 0 = off)", 3, 0, 50, "x")),
            Def("acc.credit", "acc", "cust", 1,
                "عملاء تجاوزوا حد الائتمان", "Customers over the credit limit",
                "عميل له حد ائتمان في بطاقته ورصيده المدين تجاوزه (من تحليل حالة العملاء).",
                "A customer with a credit limit on the card whose debit balance is above it (from Customer analysis).",
                "التجاوز فوق الحد", "Amount over the limit",
                new ParamDef("pct", "سماح فوق الحد %", "Allowance over the limit %", 0, 0, 100, "%"),
                MinP("أقل تجاوز", "Minimum excess", 0)),
            Def("acc.aging", "acc", "cust", 1,
                "ديون متأخرة", "Overdue debts",
                "دين عميل تجاوز «مدة الدين» في بطاقته إن كانت أكبر من صفر، بعمر كل دين باليوم. ومن لا مدة في بطاقته فبنمط سداده المعتاد (مثلاً ضعفا المدة التي يسدّد فيها عادةً)، ومن لا نمط له فبالحد الثابت 90 يوماً. والموردون مثلهم (اختياري): ما لهم أقدم من مدة الدين في بطاقة المورد، وبلا مدة أقدم من الحد الثابت. الدائن يسدّد الأقدم أولاً.",
                "Customer debt past the debt term on the customer's card when it is above zero, aging each debt by the day. Without a term, the customer's usual payment pattern (for example twice the days they usually take); without a pattern, the fixed 90 days. Suppliers likewise (optional): what is owed to them past the debt term on the supplier card, or past the fixed age without one. Credits settle the oldest first.",
                "المتأخر فوق المدة", "Amount past the age",
                new ParamDef("days", "الحد الثابت بالأيام (90 أو 180)", "Fixed age in days (90 or 180)", 90, 90, 180, "d"),
                MinP("أقل مبلغ متأخر", "Minimum overdue amount", 500),
                Adapt(),
                new ParamDef("mult", "أضعاف مدة سداده المعتادة", "Times the usual payment days", 2, 1, 10, "x"),
                new ParamDef("mindays", "أقل عمر يُعدّ تأخراً بالأيام", "Shortest age that counts as late (days)", 30, 15, 180, "d"),
                new ParamDef("sup", "يشمل الموردين", "Include suppliers", 1, 0, 1, "b")),

            Def("stk.negative", "stock", "stock", 2,
                "أرصدة سالبة", "Negative stock",
                "مادة رصيدها بالسالب في نهاية الفترة: صرف بلا إدخال أو إدخال لم يُسجَّل. يفسد الكلفة والجرد.",
                "An item with a negative balance at the end of the period: issued without a receipt, or a receipt not recorded. It corrupts cost and counts.",
                "قيمة العجز بالكلفة", "Shortage at cost",
                MinP("أقل عجز بالكلفة", "Minimum shortage at cost", 0)),
            Def("stk.belowcost", "stock", "profit", 1.5,
                "بيع تحت الكلفة", "Sales below cost",
                "أسطر مبيع في الفترة ربحها سالب (السعر بعد الخصم أقل من الكلفة).",
                "Sale lines in the period with a negative profit (the price after discount is below cost).",
                "الخسارة", "Loss",
                MinP("أقل خسارة", "Minimum loss", 0)),
            Def("stk.lowmargin", "stock", "profit", 1,
                "هامش أقل من المعتاد", "Margin below usual",
                "مادة هامشها في آخر شهر باعت فيه أقل بوضوح من هامشها المعتاد في الأشهر السابقة (بتذبذب هامشها نفسه): خصم زائد أو سعر لم يُحدَّث بعد ارتفاع الكلفة.",
                "An item whose margin in the last month it sold is clearly below its usual margin in earlier months (judged by its own margin volatility): too much discount, or a price not updated after a cost increase.",
                "الربح الضائع", "Profit lost",
                new ParamDef("drop", "أقل هبوط بالنقاط", "Minimum drop in points", 5, 0.5, 100, "%"),
                new ParamDef("z", "أضعاف تذبذب الهامش", "Times the margin volatility", 3, 1, 20, "x"),
                MinP("أقل ربح ضائع", "Minimum profit lost", 50)),
            Def("stk.dead", "stock", "stock", 0.5,
                "مخزون راكد", "Dead stock",
                "مادة لها رصيد وانقطع بيعها أطول من إيقاعها المعتاد (أضعاف فاصل بيعها، ولا أقل من أطول انقطاع سابق)، ومن لا إيقاع لها فبالحد الثابت. المواد الأولية التي تُستهلك في التصنيع وبضاعة الطريق لا تُعدّ.",
                "An item with stock whose sales stopped for longer than its usual rhythm (a multiple of its gap between sales, and never less than its longest earlier gap); items without a rhythm use the fixed days. Raw materials consumed in production and goods in transit do not count.",
                "رأس المال المجمّد بالكلفة", "Capital tied at cost",
                new ParamDef("days", "الحد الثابت: أيام بلا بيع", "Fixed limit: days without a sale", 180, 30, 1095, "d"),
                MinP("أقل قيمة", "Minimum value", 100),
                Adapt(),
                new ParamDef("mult", "أضعاف فاصل البيع المعتاد", "Times the usual gap between sales", 3, 1, 20, "x"),
                new ParamDef("mindays", "أقل انقطاع يُبلَّغ عنه بالأيام", "Shortest gap reported (days)", 30, 7, 365, "d")),
            Def("stk.pricespike", "stock", "stock", 1,
                "قفزة في سعر آخر إدخال", "Last purchase price spikes",
                "آخر سعر شراء أعلى بوضوح من سعر المادة المعتاد قياساً بتذبذب سعرها نفسه (مادة يتغيّر سعرها كثيراً تحتاج قفزة أكبر)، ومن لا تاريخ أسعار لها فبنسبة ثابتة عن السعر الذي قبله.",
                "The last purchase price is clearly above the item's usual price, judged by the item's own price volatility (an item whose price moves a lot needs a bigger jump); items without a price history use a fixed percentage over the previous price.",
                "فرق السعر على الكمية", "Price difference on the quantity",
                new ParamDef("pct", "الحد الثابت: نسبة الزيادة %", "Fixed limit: increase %", 15, 1, 1000, "%"),
                Adapt(),
                new ParamDef("z", "أضعاف تذبذب السعر المعتاد", "Times the usual price volatility", 3, 1, 50, "x"),
                MinP("أقل أثر", "Minimum impact", 0)),
            Def("stk.reorder", "stock", "stock", 0.5,
                "اقتراح إعادة الطلب", "Reorder suggestions",
                "مادة لها طلب فعلي ورصيدها نفد أو نزل عن نقطة إعادة الطلب، مع الكمية المقترحة (من التحليل الذكي للمخزون).",
                "An item with real demand that is out of stock or below its reorder point, with the suggested quantity (from Inventory intelligence).",
                "قيمة بيع الكمية المقترحة", "Sales value of the suggested quantity",
                new ParamDef("lead", "مدة التوريد بالأيام", "Lead time in days", 14, 1, 365, "d"),
                new ParamDef("cover", "أيام التغطية", "Cover days", 30, 1, 365, "d"),
                MinP("أقل قيمة", "Minimum value", 0))
        };

        /// <summary>
        /// Eleven values in strictly ascending order from 1.0 to 8; a value added here should go in
        /// its sorted place so the order holds.
        /// </summary>
        static readonly double[] NiceM = { 1.0, 1.2, 1.5, 2, 2.5, 3, 4, 5, 6, 7.5, 8 };

        // One reversed nature balance the sweep reports: the likely causes, the relevant standard
        // and how the balance is presented.
        static readonly Dictionary<string, NDef> NatDefs = new Dictionary<string, NDef>(StringComparer.Ordinal)
        {
            { "cash", ND(true, "bad", "", "K:cash", "حساب نقدي", "A cash account",
                "الصرف منه سُجّل قبل قبضه، أو سند قبض لم يُسجَّل، أو قيد معكوس.",
                "payments were recorded before the money came in, a receipt was not recorded, or an entry is reversed.",
                "IAS 7: النقد وما في حكمه لا يكون سالباً؛ يُصحَّح قبل إعداد القوائم لأن النقدية في الميزانية وقائمة التدفقات النقدية تقلّ بقدره.",
                "IAS 7: cash and cash equivalents are never negative; fix it before preparing the statements, since cash in the balance sheet and the cash flow statement is understated by it.") },
            { "box", ND(true, "bad", "", "K:cash", "صندوق", "A cash box",
                "النقد في الصندوق لا يكون سالباً: صرف سُجّل قبل قبضه، أو سند قبض لم يُسجَّل، أو صرف سُجّل على غير الصندوق الذي دُفع منه، أو قيد معكوس.",
                "cash in a box is never negative: a payment recorded before the receipt, a receipt not recorded, a payment posted to the wrong box, or a reversed entry.",
                "IAS 7: النقد وما في حكمه لا يكون سالباً؛ يُصحَّح قبل إعداد القوائم لأن النقدية في الميزانية وقائمة التدفقات النقدية تقلّ بقدره.",
                "IAS 7: cash and cash equivalents are never negative; fix it before preparing the statements, since cash in the balance sheet and the cash flow statement is understated by it.") },
            { "bank", ND(true, "bad", "", "K:cash", "حساب بنك", "A bank account",
                "إن لم يكن على الحساب تسهيل سحب على المكشوف فهو إيداع لم يُسجَّل، أو شيك أو تحويل سُجّل على غير بنكه، أو قيد معكوس: طابقوه مع كشف البنك.",
                "unless the account has an overdraft facility, it is a deposit not recorded, a cheque or transfer posted to the wrong bank, or a reversed entry: reconcile it with the bank statement.",
                "IAS 7 وIAS 1: السحب على المكشوف التزام يُعرض في المطلوبات المتداولة، ولا يُقاص برصيد بنك آخر مدين (IAS 32.42)، فالنقدية تظهر بأقل من حقيقتها إن جُمع معها.",
                "IAS 7 and IAS 1: an overdraft is a liability shown in current liabilities and is not offset against another bank's debit balance (IAS 32.42); added to cash, it understates cash.") },
            { "pos", ND(true, "warn", "", "K:cash", "حساب نقاط بيع أو شبكة", "A card terminal (POS) account",
                "ما سُوّي منه إلى البنك أكثر مما حُصّل بالبطاقات: مبيعات شبكة سُجّلت على حساب آخر، أو تسوية مكررة، أو قيد معكوس.",
                "more was settled to the bank than was collected by card: card sales posted to another account, a duplicate settlement, or a reversed entry.",
                "يُعرض ضمن النقد وما في حكمه أو الذمم على البنك (IAS 7)، ولا يكون دائناً إلا خطأً.",
                "It is shown in cash and cash equivalents or as a receivable from the bank (IAS 7); a credit balance is always an error.") },
            { "petty", ND(true, "warn", "", "K:cash", "عهدة نقدية أو سلفة مستديمة", "Petty cash or an imprest",
                "صُرف منها أكثر مما سُلّم لحاملها، أو تعويض للعهدة لم يُسجَّل: الفرق مستحق لحاملها.",
                "more was spent than was handed to its holder, or a top-up was not recorded: the difference is owed to the holder.",
                "IAS 1.32: الرصيد الدائن التزام لحامل العهدة لا نقد، ولا يُطرح من النقدية.",
                "IAS 1.32: a credit balance is owed to the holder, not cash, and is not deducted from cash.") },
            { "chqr", ND(true, "warn", "", "K:chq", "شيكات تحت التحصيل", "Cheques under collection",
                "ما أُودع منها أو رُدّ أكثر مما استُلم: شيك مستلم لم يُسجَّل على هذا الحساب، أو قيد معكوس.",
                "more was deposited or returned than was received: a cheque received not recorded here, or a reversed entry.",
                "IFRS 9: ذمة مدينة تُعرض في الموجودات المتداولة، ولا تكون دائنة.",
                "IFRS 9: a receivable shown in current assets; never a credit balance.") },
            { "chqp", ND(false, "warn", "", "K:chq", "شيكات برسم الدفع (أوراق دفع)", "Cheques payable (notes payable)",
                "ما صُرف من البنك أكثر من الشيكات المحررة عليه: شيك صادر لم يُسجَّل، أو صرف سُجّل مرتين، أو قيد معكوس.",
                "more cleared from the bank than the cheques written on it: an issued cheque not recorded, a payment recorded twice, or a reversed entry.",
                "IFRS 9: التزام يُعرض في المطلوبات المتداولة، ولا يكون مديناً.",
                "IFRS 9: a liability shown in current liabilities; never a debit balance.") },
            { "supp", ND(false, "warn", "", "K:sup", "مورد", "A supplier",
                "دُفع له أكثر من فواتيره، أو فاتورة شراء لم تُسجَّل، أو دفعة مكررة.",
                "paid more than billed, a purchase bill not recorded, or a duplicate payment.",
                "IAS 1.32: الرصيد المدين دفعة مقدمة لمورد تُعرض في الموجودات، ولا تُطرح من أرصدة الموردين الدائنة.",
                "IAS 1.32: a debit balance is an advance to a supplier shown in assets, not deducted from the other suppliers' credit balances.") },
            { "cust", ND(true, "info", "cust", "K:cust", "عميل", "A customer",
                "دفعة مقدمة، أو فاتورة مبيع لم تُسجَّل، أو قبض مكرر.",
                "an advance payment, a sale not recorded, or a duplicate receipt.",
                "IFRS 15 وIAS 1.32: الرصيد الدائن التزام (دفعات مقدمة من العملاء، التزام عقد) يُعرض في المطلوبات، ولا يُطرح من الذمم المدينة.",
                "IFRS 15 and IAS 1.32: a credit balance is a liability (customer advances, a contract liability) shown in liabilities, not deducted from receivables.") },
            { "advs", ND(true, "warn", "", "K:adv", "دفعة مقدمة لمورد", "An advance to a supplier",
                "المورد أصدر فواتير أكثر من دفعته المقدمة، أو دفعة سُجّلت على غير هذا الحساب: الفرق مستحق للمورد.",
                "the supplier billed more than the advance, or a payment was posted elsewhere: the difference is owed to the supplier.",
                "IAS 1.32: الرصيد الدائن التزام يُعرض في الموردين (المطلوبات)، ولا يُطرح من الدفعات المقدمة.",
                "IAS 1.32: a credit balance is a liability shown with suppliers (liabilities), not deducted from advances.") },
            { "une", ND(false, "warn", "", "K:adv", "إيراد أو دفعة مقبوضة مقدماً", "Unearned revenue or a customer advance",
                "ما اعتُرف به إيراداً أو سُوّي منه أكثر مما قُبض مقدماً، أو قيد معكوس.",
                "more was recognised as revenue or settled than was received in advance, or an entry is reversed.",
                "IFRS 15: الرصيد المدين ذمة مدينة أو أصل عقد يُعرض في الموجودات، لا التزام.",
                "IFRS 15: a debit balance is a receivable or contract asset shown in assets, not a liability.") },
            { "pre", ND(true, "warn", "", "K:pre", "مصروف مدفوع مقدماً", "A prepaid expense",
                "ما حُمّل منه على المصروفات أكثر مما دُفع، أو دفعة سُجّلت على غيره: المصروف في قائمة الدخل أكبر من حقيقته أو التزام لم يُسجَّل.",
                "more was charged to expenses than was paid, or a payment was posted elsewhere: expenses are overstated or a liability is missing.",
                "IAS 1: أصل متداول طبيعته مدينة، والدائن يُعرض مصروفاً مستحقاً في المطلوبات.",
                "IAS 1: a current asset with a debit nature; a credit balance is shown as an accrued expense in liabilities.") },
            { "accr", ND(false, "warn", "", "K:accr", "مصروف مستحق", "An accrued expense",
                "ما دُفع أكثر مما استُحق، أو استحقاق لم يُسجَّل، أو قيد معكوس.",
                "more was paid than accrued, an accrual was not recorded, or an entry is reversed.",
                "IAS 1 وIAS 37: التزام طبيعته دائنة، والمدين مدفوع مقدماً يُعرض في الموجودات.",
                "IAS 1 and IAS 37: a liability with a credit nature; a debit balance is a prepayment shown in assets.") },
            { "part", ND(false, "warn", "", "K:part", "جاري شريك", "A partner's current account",
                "سحب الشريك أكثر مما له من أرباح وتمويل، أو مصروفات شخصية حُمّلت عليه، أو توزيع أرباح لم يُسجَّل.",
                "the partner drew more than their profits and funding, personal expenses were charged to them, or a profit distribution was not recorded.",
                "IAS 32.42 وIAS 24: الرصيد المدين لا يُقاص بأرصدة الشركاء الدائنة؛ يُعرض ذمة مدينة على طرف ذي علاقة مع الإفصاح عنها، أو يُطرح من حقوق الملكية إن كان مسحوبات.",
                "IAS 32.42 and IAS 24: a debit balance is not offset against other partners' credit balances; it is shown as a receivable from a related party and disclosed, or deducted from equity if it is drawings.") },
            { "partA", ND(true, "warn", "", "K:part", "جاري شريك تحت الموجودات", "A partner's current account under assets",
                "حساب الشريك تحت الموجودات ورصيده دائن: المبلغ مستحق للشريك لا عليه.",
                "the partner's account is under assets with a credit balance: the amount is owed to the partner, not by them.",
                "IAS 32: يُعرض في حقوق الملكية أو المطلوبات، ولا يُطرح من الموجودات.",
                "IAS 32: it is shown in equity or liabilities, not deducted from assets.") },
            { "draw", ND(true, "warn", "", "K:part", "مسحوبات", "Drawings",
                "المسحوبات تُخفّض حقوق الملكية وطبيعتها مدينة: الدائن قيد معكوس، أو أرباح أو تمويل سُجّل على المسحوبات بدل جاري الشريك.",
                "drawings reduce equity and are debit by nature: a credit balance is a reversed entry, or profits or funding posted to drawings instead of the partner's current account.",
                "IAS 1: تُعرض المسحوبات طرحاً من حقوق الملكية، والدائن يُنقل إلى جاري الشريك.",
                "IAS 1: drawings are shown as a deduction from equity; a credit balance belongs in the partner's current account.") },
            { "capital", ND(false, "bad", "", "K:eq", "رأس المال", "Share capital",
                "رأس المال المصدر طبيعته دائنة: المدين قيد معكوس، أو سحب أو مصروف أو خسائر سُجّلت عليه.",
                "issued capital is credit by nature: a debit balance is a reversed entry, or drawings, expenses or losses posted to it.",
                "IAS 1.79: رأس المال بقيمته المصدرة، وغير المدفوع منه أو المسحوب يُسجَّل في حساب مستقل يُطرح منه.",
                "IAS 1.79: capital at its issued amount; unpaid or withdrawn capital goes to a separate account deducted from it.") },
            { "resv", ND(false, "warn", "", "K:eq", "احتياطي", "A reserve",
                "استُعمل منه أكثر من رصيده، أو خسائر حُمّلت عليه بلا قرار، أو قيد معكوس.",
                "more was used than its balance, losses were charged to it without a resolution, or an entry is reversed.",
                "IAS 1: الاحتياطيات من حقوق الملكية وطبيعتها دائنة، والاحتياطي النظامي لا يُستعمل إلا بقرار الجمعية.",
                "IAS 1: reserves are part of equity with a credit nature; the statutory reserve is used only by a shareholders' resolution.") },
            { "ppe", ND(true, "bad", "", "K:ppe", "أصل غير متداول (الكلفة)", "A non-current asset (cost)",
                "بيع أو استبعاد بأكثر من الكلفة المسجلة، أو إهلاك سُجّل على حساب الكلفة بدل مجمع الإهلاك، أو قيد معكوس.",
                "a sale or disposal above the recorded cost, depreciation posted to the cost account instead of accumulated depreciation, or a reversed entry.",
                "IAS 16: كلفة الأصل لا تكون سالبة؛ الإهلاك يُسجَّل في مجمع الإهلاك، والاستبعاد يُقفل الكلفة ومجمعها معاً.",
                "IAS 16: an asset's cost is never negative; depreciation goes to accumulated depreciation, and a disposal closes both cost and its accumulated depreciation.") },
            { "dep", ND(false, "bad", "", "K:ppe", "مجمع إهلاك", "Accumulated depreciation",
                "ما استُبعد منه مع الأصول المبيعة أكثر مما جُمع لها، أو إهلاك سُجّل بعكس طرفيه.",
                "more was removed with disposed assets than was accumulated for them, or depreciation was posted with its sides reversed.",
                "IAS 16: مجمع الإهلاك طبيعته دائنة ويُطرح من كلفة الأصل؛ المدين يكبّر القيمة الدفترية في الميزانية.",
                "IAS 16: accumulated depreciation is credit by nature and deducted from cost; a debit balance overstates the carrying amount.") },
            { "allow", ND(false, "warn", "", "K:allow", "مخصص ديون أو مخزون", "A bad-debt or inventory allowance",
                "ما أُعدم أو استُعمل منه أكثر مما كُوّن، أو قيد معكوس.",
                "more was written off or used than was provided, or an entry is reversed.",
                "IFRS 9 (خسائر الائتمان المتوقعة) وIAS 2 (صافي القيمة القابلة للتحقق): المخصص المقابل طبيعته دائنة ويُطرح من الأصل.",
                "IFRS 9 (expected credit losses) and IAS 2 (net realisable value): the allowance is credit by nature and deducted from the asset.") },
            { "inv", ND(true, "warn", "", "K:inv", "مخزون", "Inventory",
                "الصادر بكلفته أكثر من الوارد: فاتورة شراء أو إدخال لم يُسجَّل، أو بيع قبل إدخاله، أو تحويل بين المستودعات من طرف واحد.",
                "more went out at cost than came in: a purchase or receipt not recorded, a sale before the receipt, or a one-sided transfer between warehouses.",
                "IAS 2: المخزون لا يكون سالباً، فتختلّ كلفته في الميزانية وكلفة المبيعات في قائمة الدخل بقدره.",
                "IAS 2: inventory is never negative; its balance sheet value and the cost of sales are both off by it.") },
            { "loan", ND(false, "warn", "", "K:loan", "قرض أو تمويل", "A loan or financing",
                "ما سُدّد أكثر من أصل القرض، أو فوائد وعمولات سُجّلت عليه بدل المصروف، أو قيد معكوس: طابقوه مع كشف الجهة المموّلة.",
                "more was repaid than the principal, interest or fees were posted to it instead of expense, or an entry is reversed: reconcile it with the lender's statement.",
                "IFRS 9 وIAS 1: القرض التزام طبيعته دائنة، والمدين لا يُقاص بقرض آخر.",
                "IFRS 9 and IAS 1: a loan is a liability with a credit nature; a debit balance is not offset against another loan.") },
            { "eosb", ND(false, "warn", "", "K:prov", "مخصص مكافأة نهاية الخدمة", "End-of-service benefit provision",
                "ما صُرف للموظفين المنتهية خدمتهم أكثر مما كُوّن: المخصص أقل من الالتزام.",
                "more was paid to leavers than was provided: the provision is below the obligation.",
                "IAS 19: يُكوَّن الالتزام بقيمته في كل فترة قبل الصرف منه، ولا يكون مديناً.",
                "IAS 19: the obligation is provided each period before paying from it; it is never a debit balance.") },
            { "prov", ND(false, "warn", "", "K:prov", "مخصص", "A provision",
                "ما استُعمل منه أكثر مما كُوّن، أو مصروف حُمّل عليه.",
                "more was used than was provided, or an expense was charged to it.",
                "IAS 37: المخصص التزام طبيعته دائنة، والمدين يعني التزاماً أقل من حقيقته أو مصروفاً لم يُحمَّل على قائمة الدخل.",
                "IAS 37: a provision is a liability with a credit nature; a debit balance means an understated liability or an expense not charged to profit or loss.") },
            { "emp", ND(true, "info", "emp", "K:emp", "عهدة أو سلفة موظف", "An employee custody or advance",
                "صرف الموظف أكثر مما سُلّم له، أو خُصم من راتبه أكثر من سلفته: الفرق مستحق له.",
                "the employee spent more than was handed over, or more was deducted from salary than advanced: the difference is owed to them.",
                "IAS 1.32: الرصيد الدائن مستحق للموظف يُعرض في المطلوبات، ولا يُطرح من ذمم الموظفين المدينة.",
                "IAS 1.32: a credit balance is owed to the employee and shown in liabilities, not deducted from employee receivables.") },
            { "rev", ND(false, "info", "pl", "K:pl", "حساب إيراد", "A revenue account",
                "مردودات أو خصومات أو تسويات سُجّلت على الإيراد نفسه بأكثر منه، أو قيد معكوس.",
                "returns, discounts or adjustments were posted to the revenue account itself and exceed it, or an entry is reversed.",
                "IFRS 15: يُعرض الإيراد صافياً بعد المردودات والخصومات من حساباتها، والإيراد المدين يُنقص صافي الربح.",
                "IFRS 15: revenue is shown net of returns and discounts kept in their own accounts; a debit revenue balance reduces net profit.") },
            { "crev", ND(true, "info", "pl", "K:pl", "مردودات أو خصم مسموح به", "Sales returns or discounts",
                "طبيعته مدينة (يُطرح من المبيعات): الدائن قيد معكوس أو إيراد سُجّل عليه.",
                "debit by nature (deducted from sales): a credit balance is a reversed entry or revenue posted to it.",
                "IFRS 15: يُطرح من الإيراد في قائمة الدخل.",
                "IFRS 15: it is deducted from revenue in profit or loss.") },
            { "exp", ND(true, "info", "pl", "K:pl", "حساب مصروف", "An expense account",
                "ما رُدّ منه أو حُمّل أكثر مما صُرف، أو إيراد أو استرداد سُجّل عليه، أو قيد معكوس.",
                "more was refunded or allocated than was spent, revenue or a recovery was posted to it, or an entry is reversed.",
                "IAS 1: المصروف طبيعته مدينة، والدائن يُنقص المصروفات ويُكبّر صافي الربح؛ الإيراد يُسجَّل في حساب إيراد.",
                "IAS 1: an expense is debit by nature; a credit balance reduces expenses and inflates net profit; revenue belongs in a revenue account.") },
            { "cexp", ND(false, "info", "pl", "K:pl", "مردودات مشتريات أو خصم مكتسب", "Purchase returns or discounts received",
                "طبيعته دائنة (يُطرح من المشتريات): المدين قيد معكوس أو مشتريات سُجّلت عليه.",
                "credit by nature (deducted from purchases): a debit balance is a reversed entry or purchases posted to it.",
                "IAS 2: يُطرح من كلفة المشتريات.",
                "IAS 2: it is deducted from the cost of purchases.") }
        };

        /// <summary>
        /// Partner current account phrases. Like every Arabic word list below, entries use a plain
        /// spelling: bare alef for أ and إ (راس, اهلاك) and final ه for ة (تسويه, بضاعه), so a new
        /// entry must be written the same way; رأس or بضاعة would not equal the same word in this
        /// spelling. English entries are all lower case.
        /// </summary>
        static readonly string[] NwPart = { "جاري الشريك", "جاري الشركاء", "جواري الشركاء", "جاري شريك", "جاري المالك",
            "جاري الملاك", "جاري صاحب", "جاري المساهم", "حساب الشريك", "ح الشريك", "حسابات الشركاء",
            "partner current", "partners current", "owner current", "shareholder current" };
        /// <summary>
        /// Bare plural words for partners, owners and shareholders, plus the plural جواري; unlike
        /// the NwPart phrases they need no account word such as جاري or حساب beside them.
        /// </summary>
        static readonly string[] NwPartPl = { "الشركاء", "الملاك", "المساهمين", "شركاء", "جواري" };
        // A "جاري …" account at a stock warehouse moves goods, not money.
        static readonly string[] NwDrawX = { "مستودع", "مخزون", "بضاعه", "مواد", "اسفلت", "بيتومين", "خرسانه" };
        /// <summary>
        /// Suspense, intermediary, temporary, on-account, current (جاري, جواري), difference,
        /// settlement and clearing words. It shares جاري and جواري with most NwPart phrases, so a
        /// partner current account name such as "جاري الشريك" also contains a word from here, and
        /// the order in which the two lists are tried decides which one applies. The trailing space
        /// in "فرق " requires a space after that word.
        /// </summary>
        static readonly string[] NwSkip = { "معلق", "تحت التسويه", "وسيط", "مؤقت", "تحت الحساب", "مراقبه", "جاري", "جواري",
            "فروق", "فرق ", "تسويه", "تسويات", "مقاصه", "suspense", "clearing" };
        /// <summary>
        /// Tax and zakat stems. ضريب is cut short so it covers ضريبه and ضريبي; " vat " and " tax "
        /// carry a space on each side, so they match only as separate words and never inside a
        /// longer one.
        /// </summary>
        static readonly string[] NwTax = { "ضريب", "زكاه", " vat ", " tax ", "zakat" };
        /// <summary>
        /// Share capital phrases, with and without the article; راس المال also appears in TwE and
        /// TcEq.
        /// </summary>
        static readonly string[] NwCapital = { "راس المال", "راس مال", "share capital", "paid up capital" };
        /// <summary>
        /// Words that, next to a capital phrase, name another kind of account: unpaid, due,
        /// required, working, operating, provision, withdrawn, expense and current. For example
        /// "راس المال العامل" (working capital) contains "راس المال" from NwCapital and "عامل" from
        /// here.
        /// </summary>
        static readonly string[] NwCapitalX = { "غير مدفوع", "غير مسدد", "مستحق", "مطلوب", "عامل", "تشغيل", "مخصص", "مسحوب", "مصروف", "مصاريف", "جاري" };
        /// <summary>
        /// Depreciation, consumption and amortisation stems with no accumulated marker, so they
        /// occur both in the expense name "مصروف اهلاك" and in the contra name "مجمع اهلاك"; TcDep
        /// and TcPpe below hold the phrases that tell those two apart.
        /// </summary>
        static readonly string[] NwDepW = { "اهلاك", "استهلاك", "اطفاء", "depreciation", "amortization" };
        /// <summary>
        /// Petty cash and imprest phrases. Several contain سلفه or عهده, which NwEmp also lists,
        /// and "عهده نقديه" contains نقديه from NwCashG, so a petty cash name matches those lists
        /// too.
        /// </summary>
        static readonly string[] NwPetty = { "سلفه مستديمه", "السلفه المستديمه", "سلفه نثريه", "السلفه النثريه",
            "عهده نقديه", "العهده النقديه", "نثريه", "petty" };
        /// <summary>
        /// Cash box and safe words, in both Arabic spellings خزينه and خزنه and two English
        /// phrases. A fund name such as "صندوق التنميه" contains صندوق from here and تنميه from
        /// NwBoxX.
        /// </summary>
        static readonly string[] NwBox = { "صندوق", "صناديق", "خزينه", "خزنه", "cash on hand", "cash box" };
        // Development, investment, savings or charity funds are not a cash box.
        static readonly string[] NwBoxX = { "تنميه", "موارد", "هدف", "استثمار", "قلاب", "خيري", "ادخار", "fund" };
        /// <summary>
        /// Bank words. " بنك" has a leading space so it needs a space before it, while "البنك"
        /// covers the word with its article and مصرف is the other Arabic word for a bank.
        /// </summary>
        static readonly string[] NwBank = { " بنك", "البنك", "بنوك", "مصرف", "bank" };
        /// <summary>
        /// Credit and credit-card words; a card or credit facility name may also hold a bank word
        /// from NwBank.
        /// </summary>
        static readonly string[] NwBankX = { "ائتمان", "credit card" };
        /// <summary>
        /// General cash words. " نقد " and "النقد " are padded so نقد counts only as a word of its
        /// own; نقديه and "اموال جاهزه" (ready funds) cover the other usual forms.
        /// </summary>
        static readonly string[] NwCashG = { " نقد ", "النقد ", "نقديه", "اموال جاهزه", " cash " };
        /// <summary>
        /// Card terminal, card network and electronic payment words. " مدي " and " pos " are padded
        /// so they match only as whole words; the other entries are phrases or names long enough to
        /// stand alone.
        /// </summary>
        static readonly string[] NwPos = { "شبكه", " مدي ", "نقاط البيع", "نقاط بيع", "فيزا", "ماستر", "visa",
            "mada", " pos ", "stc pay", "تابي", "تمارا", "مدفوعات الكترونيه" };
        /// <summary>
        /// Phrases for advances paid to suppliers. Every Arabic entry carries a supplier word
        /// (مورد, موردين), and several begin with "دفعات مقدمه" or "دفعه مقدمه", which NwAdvC lists
        /// on their own, so those names match both lists.
        /// </summary>
        static readonly string[] NwAdvS = { "دفعات مقدمه لموردين", "دفعات مقدمه للموردين", "دفعات مقدمه لمورد",
            "دفعه مقدمه لمورد", "مقدمه للموردين", "سلف الموردين", "سلف موردين", "دفعات للموردين",
            "advances to suppliers", "supplier advances" };
        /// <summary>
        /// Advance phrases with no party, plus ones naming customers; "مقدمه من العملاء" and
        /// "customer advances" also appear in TcUne.
        /// </summary>
        static readonly string[] NwAdvC = { "دفعات مقدمه", "دفعه مقدمه", "مقدمه من العملاء", "مقدمه من عملاء",
            "customer advances", "advances from customers" };
        /// <summary>
        /// Employee receivable, advance, custody and loan phrases, then the short forms سلفه, "سلف
        /// ", عهده and "عهد ". The short forms are the broadest entries; عهد and سلف also appear in
        /// TcClear, TcCashX and TcExpX.
        /// </summary>
        static readonly string[] NwEmp = { "ذمم الموظفين", "ذمم موظفين", "سلف الموظفين", "سلف موظفين", "عهد الموظفين",
            "عهد موظفين", "قروض الموظفين", "قروض موظفين", "سلفه", "سلف ", "عهده", "عهد ", "employee advance" };
        /// <summary>
        /// Loan, facility, murabaha and financing words. قرض and قروض are listed separately because
        /// the plural does not contain the singular's letters in a row.
        /// </summary>
        static readonly string[] NwLoan = { "قرض", "قروض", "تسهيلات", "مرابحه", "تمويل", "loan", "borrowing" };
        // Loan words that refer to lending to an employee, customer or supplier: an asset, not a loan.
        static readonly string[] NwLoanX = { "موظف", "عملاء", "مورد" };
        /// <summary>
        /// Words for differences, settlements, profit and loss, currency, revaluation, transfers,
        /// allocations, recoveries, rounding, stock counts, period end, disposals, capital items,
        /// internal transfers and clearing. An account such as exchange differences (فروق عمله) can
        /// carry a balance on either side in normal use.
        /// </summary>
        static readonly string[] NwPlEither = { "فروق", "فرق ", "تسويه", "تسويات", "ارباح وخسائر",
            "ارباح و خسائر", "ارباح او خسائر", "عمله", "تقييم", "تحويل", "محمل", "تحميل", "توزيع", "مسترد",
            "استرداد", "تقريب", "جرد", "اخر المده", "استبعاد", "بيع اصول", "راسمالي", "مناقل", "صرف فروع",
            "صرف داخلي", "داخليه", "مراقبه", "مقاصه" };
        /// <summary>
        /// Sales contra words: returns (مردود, مرتجع, رجيع), discounts (خصم, حسم) and allowed
        /// (مسموح). Most NwExpC entries contain one of them too (مردود, مرتجع, خصم, حسم, discount,
        /// return), so a purchase returns name matches both lists; only مكتسب and "خصومات مكتسبه"
        /// do not.
        /// </summary>
        static readonly string[] NwRevC = { "مردود", "مرتجع", "رجيع", "خصم", "حسم", "مسموح", "discount", "return" };
        // Purchase returns and discounts received: a purchase contra.
        static readonly string[] NwExpC = { "مردودات المشتريات", "مردود المشتريات", "مردودات مشتريات", "مرتجع المشتريات", "مرتجعات المشتريات", "مرتجع مشتريات", "خصم مكتسب", "الخصم المكتسب", "خصومات مكتسبه", "حسم مكتسب", "مكتسب", "purchase return", "discount received" };
        /// <summary>
        /// Income words beyond ايراد: return (عائد), compensation, scrap in two spellings,
        /// penalties, and English income and revenue.
        /// </summary>
        static readonly string[] NwPlIncome = { "ايراد", "عائد", "تعويض", "سكراب", "خرده", "جزاءات",
            "income", "revenue" };
        /// <summary>
        /// Top-level section words, one array per side: assets here, then liabilities, equity,
        /// revenue and expenses. The final letters of their names, A, L, E, R and X, are the
        /// letters that make up the side codes in TreeCls.
        /// </summary>
        static readonly string[] TwA = { "موجودات", "اصول", "assets" };
        /// <summary>
        /// Liability words. خصوم is padded on both sides, alone and with its article, so it matches
        /// only as a whole word; "liabilit" is cut short to cover both liability and liabilities.
        /// </summary>
        static readonly string[] TwL = { "مطلوبات", "مطاليب", "التزامات", " خصوم ", " الخصوم ", "liabilit" };
        /// <summary>
        /// Equity words in the common Arabic phrasings and English. راس المال also stands here, so
        /// a capital account's own name can read like this section heading.
        /// </summary>
        static readonly string[] TwE = { "حقوق الملكيه", "حقوق المساهمين", "حقوق الشركاء", "حقوق الملاك",
            "حقوق المالك", "راس المال", "راس مال", "equity" };
        /// <summary>
        /// Revenue words that include the sales words مبيعات and sales.
        /// </summary>
        static readonly string[] TwR = { "ايراد", "مبيعات", "revenue", "income", "sales" };
        /// <summary>
        /// TwR without مبيعات and sales; TcRev below holds the same three words.
        /// </summary>
        static readonly string[] TwRs = { "ايراد", "revenue", "income" };
        /// <summary>
        /// Expense words, including cost and purchases. تكلف is a stem covering تكلفه, while تكاليف
        /// has to be listed on its own because it does not contain تكلف.
        /// </summary>
        static readonly string[] TwX = { "مصروف", "مصاريف", "نفقات", "تكلف", "تكاليف", "مشتريات", "expense", "cost", "purchase" };
        /// <summary>
        /// Cash, bank and card terminal words in one array, overlapping NwBox, NwBank and NwPos.
        /// Here "نقد" has no spaces, unlike " نقد " in NwCashG, so it also occurs inside longer
        /// words such as نقديه.
        /// </summary>
        static readonly string[] TcCash = { "صندوق", "صناديق", "خزينه", "خزنه", " بنك", "البنك", "بنوك", "مصرف",
            "نقد", "شبكه", " مدي ", "نقاط البيع", "نقاط بيع", "فيزا", "cash", "bank", "visa", " pos " };
        /// <summary>
        /// Words that share a name with a cash word yet point elsewhere: commissions, fees,
        /// interest, revenue, discounts, loans, financing, letters of credit, insurance,
        /// guarantees, deposits, development, sales, purchases, current, cheques, notes,
        /// provisions, custody and advances. For example "مصاريف بنكيه" contains " بنك" from TcCash
        /// and مصاريف from here.
        /// </summary>
        static readonly string[] TcCashX = { "عمول", "مصروف", "مصاريف", "رسوم", "فوائد", "فائده", "ايراد",
            "خصم", "حسم", "قرض", "قروض", "تسهيل", "تمويل", "مرابح", "اعتماد", "تامين", "كفال", "ودائع", "وديعه",
            "تنميه", "مبيعات", "مشتريات", "جاري", "شيكات", "اوراق", "مخصص", "عهد", "سلف" };
        /// <summary>
        /// Expense words. مصروف also occurs inside مصروفات, so the plural needs no entry, while
        /// مصاريف is a separate form.
        /// </summary>
        static readonly string[] TcExp = { "مصروف", "مصاريف", "نفقات", "expense" };
        /// <summary>
        /// Words that, beside an expense word, describe a balance sheet item or an internal
        /// account: prepaid, accrued, deferred, capitalised, projects, establishment, provisions,
        /// custody, advances, tax, accumulated, suspense and the like. For example "مصروفات مدفوعه
        /// مقدما" contains مصروف from TcExp and both مدفوع and مقدما from here.
        /// </summary>
        static readonly string[] TcExpX = { "مدفوع", "مقدما", "مقدمه", "مقدم ", "مستحق", "مؤجل", "تحت التسويه",
            "تحت التنفيذ", "قبل التشغيل", "تاسيس", "اصدار", "مشروعات", "مشاريع", "راسمالي", "رسمله", "مخصص",
            "عهد", "سلف", "مسترد", "تحميل", "ضريب", "مجمع", "تجهيز", "تحت الانشاء", "صندوق", "نثري", "خزين",
            "معلق", "وسيط", "مؤقت", "تحت الحساب", "prepaid", "accrued", "deferred" };
        /// <summary>
        /// The same three words as TwRs; ايراد also occurs inside ايرادات.
        /// </summary>
        static readonly string[] TcRev = { "ايراد", "revenue", "income" };
        /// <summary>
        /// Words that move a revenue-looking name elsewhere: accrued, received in advance,
        /// deferred, under collection, tax, cost, commission, discounts, returns and receivables.
        /// For example "ايرادات مقدمه" in TcUne contains ايراد from TcRev and مقدم from here.
        /// </summary>
        static readonly string[] TcRevX = { "مستحق", "مقدم", "مقبوض", "مؤجل", "تحت التحصيل", "ضريب", "تكلف",
            "تكاليف", "عمول", "خصم", "حسم", "مردود", "مرتجع", "ذمم", "unearned", "deferred", "accrued",
            "receivable", "cost", "tax" };
        /// <summary>
        /// Capital, reserve, and retained earnings or accumulated losses phrases, each listed with
        /// and without the article. "احتياطي " has a trailing space so a word must follow it, and
        /// "احتياطيات" covers the plural.
        /// </summary>
        static readonly string[] TcEq = { "راس المال", "راس مال", "احتياطي ", "احتياطيات", "ارباح مدوره", "ارباح مرحله",
            "ارباح محتجزه", "ارباح مبقاه", "الارباح المدوره", "الارباح المرحله", "الارباح المحتجزه", "الارباح المبقاه",
            "خسائر مدوره", "خسائر مرحله", "الخسائر المدوره", "الخسائر المرحله", "share capital", "retained earnings" };
        /// <summary>
        /// Words that show an equity word used for something else, such as a stock or provision.
        /// For example "احتياطي قطع غيار" (spare parts held in reserve) contains "احتياطي " from
        /// TcEq and both قطع and غيار from here.
        /// </summary>
        static readonly string[] TcEqX = { "مخصص", "قطع", "غيار", "مستودع", "مخزون", "عامل", "تشغيل", "محطه",
            "مصروف", "مصاريف", "ايراد" };
        /// <summary>
        /// VAT phrases for the tax itself, input tax and output tax, with and without the article;
        /// " vat " is padded so it stands as a whole word.
        /// </summary>
        static readonly string[] TcVat = { "ضريبه القيمه المضافه", "القيمه المضافه", "ضريبه المدخلات", "ضريبه المخرجات",
            "ضريبه مدخلات", "ضريبه مخرجات", " vat ", "value added" };
        /// <summary>
        /// Words for VAT expense, fines and non-recoverable tax. For example "ضريبه القيمه المضافه
        /// غير مسترده" contains a TcVat phrase and "غير مسترد" from here.
        /// </summary>
        static readonly string[] TcVatX = { "مصروف", "مصاريف", "غرام", "غير مسترد", "غير قابل" };
        /// <summary>
        /// Every pairing of مصروف, مصاريف or مصروفات with اهلاك, الاهلاك, استهلاك or الاستهلاك,
        /// twelve in all, plus two English phrases. Each contains an expense word from TcExp, and
        /// none contains a TcPpeStrong word.
        /// </summary>
        static readonly string[] TcDep = { "مصروف اهلاك", "مصروف الاهلاك", "مصاريف اهلاك", "مصاريف الاهلاك",
            "مصروفات اهلاك", "مصروفات الاهلاك", "مصروف استهلاك", "مصروف الاستهلاك", "مصاريف استهلاك",
            "مصاريف الاستهلاك", "مصروفات استهلاك", "مصروفات الاستهلاك", "depreciation expense", "amortization expense" };
        // Only the accumulated forms are marks: the depreciation word alone names the expense.
        static readonly string[] TcPpe = { "مجمع اهلاك", "مجمع الاهلاك", "مجمع استهلاك", "مجمع الاستهلاك",
            "مجمع اطفاء", "مجمع الاطفاء", "مخصص اهلاك", "مخصص الاهلاك", "مخصص استهلاك", "مخصص الاستهلاك",
            "اهلاك متراكم", "الاهلاك المتراكم", "استهلاك متراكم", "الاستهلاك المتراكم", "اطفاء متراكم",
            "الاطفاء المتراكم", "accumulated depreciation", "accumulated amortization" };
        /// <summary>
        /// The three accumulated markers on their own. Each TcPpe phrase built on مجمع, متراكم or
        /// accumulated contains one of them, while the مخصص forms such as "مخصص الاهلاك" contain
        /// none.
        /// </summary>
        static readonly string[] TcPpeStrong = { "مجمع", "متراكم", "accumulated" };
        /// <summary>
        /// Allowance phrases for doubtful debts and expected credit losses; every Arabic entry
        /// opens with مخصص followed by a debts, credit loss, receivables, debtors or customers
        /// word. The cust and car roles in TreeCls share the parent words عملاء, "ذمم مدينه",
        /// مدينون and receivable.
        /// </summary>
        static readonly string[] TcAr = { "مخصص ديون", "مخصص الديون", "مخصص خسائر ائتمان", "مخصص الخسائر الائتمانيه",
            "مخصص خسائر الائتمان", "مخصص الذمم", "مخصص ذمم", "مخصص مدينين", "مخصص المدينين", "مخصص العملاء",
            "مخصص عملاء", "allowance for doubtful", "doubtful debts", "expected credit loss" };
        /// <summary>
        /// Inventory allowance phrases: مخصص with a goods, stock, decline, fall, obsolescence,
        /// damage or slow-moving word, plus English forms; "obsolete" stands alone without an
        /// allowance word.
        /// </summary>
        static readonly string[] TcInv = { "مخصص بضاعه", "مخصص البضاعه", "مخصص بضائع", "مخصص مخزون", "مخصص المخزون",
            "مخصص هبوط", "مخصص انخفاض", "مخصص تقادم", "مخصص تلف", "مخصص راكد", "inventory allowance",
            "inventory provision", "obsolete" };
        /// <summary>
        /// Prepaid expense phrases; endings مقدما and مقدم and the feminine مدفوعه are each listed
        /// as separate spellings.
        /// </summary>
        static readonly string[] TcPre = { "مدفوعه مقدما", "مدفوع مقدما", "مدفوعه مقدم", "مدفوعات مقدمه", "مصاريف مقدمه",
            "مصروفات مقدمه", "prepaid", "prepayment" };
        /// <summary>
        /// Unearned and deferred revenue and customer advance phrases. "مقدمه من العملاء" and
        /// "customer advances" also appear in NwAdvC.
        /// </summary>
        static readonly string[] TcUne = { "مقبوضه مقدما", "مقبوض مقدما", "مقبوضه مقدم", "ايرادات مقدمه", "الايرادات المقدمه",
            "ايرادات مؤجله", "الايرادات المؤجله", "ايرادات مقبوضه", "ايراد مقدم", "ايراد مؤجل", "ايراد مقبوض",
            "ايرادات غير مكتسبه", "مقدمه من العملاء", "مقدمه من عملاء", "unearned", "deferred revenue",
            "deferred income", "customer advances" };
        /// <summary>
        /// Suspense, intermediary, temporary, on-account, custody, advance and current words; all
        /// but عهد and سلف also appear in NwSkip.
        /// </summary>
        static readonly string[] TcClear = { "معلق", "تحت التسويه", "وسيط", "مؤقت", "تحت الحساب", "عهد", "سلف", "جاري",
            "suspense", "clearing" };
        /// <summary>
        /// Non-current, fixed, under construction and capital words. ثابت also occurs inside ثابته,
        /// the first parent word of the cppe role in TreeCls.
        /// </summary>
        static readonly string[] TcCap = { "غير متداول", "ثابت", "تحت التنفيذ", "تحت الانشاء", "انشاءات", "راسمالي",
            "non current", "fixed" };

        /// <summary>
        /// Stock, warehouse, goods, work in progress and raw material words. TcInv phrases such as
        /// "مخصص مخزون" and "مخصص بضاعه" contain مخزون and بضاعه, so an inventory allowance name
        /// matches this list as well.
        /// </summary>
        static readonly string[] TcStock = { "مخزون", "مخازن", "بضاعه", "بضائع", "inventory", "stock",
            "مستودع", "تحت التشغيل", "تحت التصنيع", "انتاج تحت", "مواد خام", "خامات" };
        /// <summary>
        /// Cheques payable and notes payable phrases; each Arabic entry pairs شيكات or اوراق with a
        /// payment word. The bare شيكات is a parent word of both chqpay and chqrec in TreeCls.
        /// </summary>
        static readonly string[] TcChqPay = { "شيكات برسم الدفع", "اوراق دفع", "اوراق الدفع", "شيكات صادره",
            "شيكات مؤجله الدفع", "notes payable", "cheques payable" };
        /// <summary>
        /// Cheques under collection and notes receivable phrases; the forms "تحت الحصيل" and "تحت
        /// التحصيل" are listed as separate spellings, as are the entries with and without the
        /// article.
        /// </summary>
        static readonly string[] TcChqRec = { "شيكات تحت التحصيل", "شيكات برسم التحصيل", "شيكات تحت الحصيل", "اوراق قبض", "اوراق القبض",
            "شيكات وارده", "notes receivable", "cheques under collection" };
        /// <summary>
        /// The drawings word alone, in Arabic and English.
        /// </summary>
        static readonly string[] TcDraw = { "مسحوبات", "drawings" };
        /// <summary>
        /// Personal, partner, owner, shareholder and profit words, with drawings repeated, so an
        /// English name that is only "drawings" matches both TcDraw and TcDrawQ.
        /// </summary>
        static readonly string[] TcDrawQ = { "شخصي", "شريك", "شركاء", "مالك", "ملاك", "صاحب", "ارباح", "مساهم",
            "drawings" };

        /// <summary>
        /// End-of-service and employee benefit phrases; "نهايه الخدمه" and "منافع الموظفين" are
        /// also the first parent words of the eosb role in TreeCls.
        /// </summary>
        static readonly string[] TcEosb = { "نهايه الخدمه", "نهايه خدمه", "ترك الخدمه", "منافع الموظفين",
            "end of service" };
        /// <summary>
        /// Revenue, collection, debtor, receipt, refund, customer, tax and zakat words, and لدى
        /// (held with). For example "ايرادات مستحقه" contains ايراد from here and مستحق, the first
        /// parent word of the accrued role in TreeCls.
        /// </summary>
        static readonly string[] TcAccrX = { "ايراد", "لدى", "تحصيل", "مدين", "قبض", "مسترد", "استرداد", "عملاء",
            "ضريب", "زكاه", "receivable", "revenue", "income" };
        /// <summary>
        /// Everyday expense words: salaries, wages, electricity (the stem كهربا, found in كهرباء
        /// and كهربائي), water, telephone, communications, internet, stationery, hospitality,
        /// cleaning, fuel, advertising, maintenance and rent.
        /// </summary>
        static readonly string[] TcExpNat = { "رواتب", "اجور", "كهربا", "مياه", "هاتف", "اتصالات",
            "انترنت", "قرطاسيه", "ضيافه", "نظافه", "محروقات", "وقود", "بنزين", "ديزل", "دعايه", "اعلان", "صيانه",
            "ايجار" };
        /// <summary>
        /// Four of the TcExpNat words: salaries, wages, hospitality and stationery; every entry
        /// here is also in TcExpNat.
        /// </summary>
        static readonly string[] TcExpNatR = { "رواتب", "اجور", "ضيافه", "قرطاسيه" };
        /// <summary>
        /// Words showing that an everyday expense word names something else: accrued, prepaid,
        /// deferred, provisions, receivables, deposits, contractors, suppliers, customers, loans,
        /// cards, company and office names, equipment, vehicles and cash places. For example "رواتب
        /// مستحقه" contains رواتب from TcExpNat and مستحق from here, and "ايجار سيارات" contains
        /// ايجار and سيارات.
        /// </summary>
        static readonly string[] TcExpNatX = { "مستحق", "مقدم", "مدفوع", "مؤجل", "تحت التسويه", "مخصص", "ذمم",
            "تامين", "مسترد", "ضريب", "مجمع", "دائن", "مدين", "مقاول", "مورد", "عميل", "عملاء", "ايراد", "قرض",
            "تمويل", "شيكات", "كفال", "اعتماد", "ودائع", "وديعه", "حجوز", "حق استخدام", "عقود", "مراقبه", "قطع",
            "غيار", "بطاقه", "بطاقات", "كوبون", "رصيد", "شركه", "مؤسسه", "مصنع", "مكتب", "محلات", "مجموعه",
            "اجهزه", "معدات", "لوحات", "سيارات", "صندوق", "صناديق", "خزينه", "خزنه", "نقد", "بنك", "بنوك",
            "مصرف", "شبكه" };

        /// <summary>
        /// Account roles for the chart of accounts check, each with an Arabic and an English label,
        /// a side code and parent group words in the plain spelling. Each side code is one or two
        /// of the letters A, L, E, R and X. The vat and vatrole entries carry identical values, so
        /// a change meant for both goes in both. Keys use ordinal comparison, so case and exact
        /// spelling matter.
        /// </summary>
        static readonly Dictionary<string, TCls> TreeCls = new Dictionary<string, TCls>(StringComparer.Ordinal)
        {
            { "cust", new TCls("حساب عميل", "A customer account", "AL", new[] { "عملاء", "ذمم مدينه", "مدينون", "receivable", "customer" }) },
            { "supp", new TCls("حساب مورد", "A supplier account", "LA", new[] { "موردين", "موردون", "ذمم دائنه", "دائنون", "payable", "supplier" }) },
            { "cash", new TCls("صندوق أو بنك", "A cash or bank account", "A", new[] { "نقد", "صندوق", "بنوك", "اموال جاهزه", "cash" }) },
            { "vatrole", new TCls("حساب ضريبة القيمة المضافة", "A VAT account", "LA", new[] { "ضريب", "دائنه اخرى", "ذمم دائنه", "متداوله", "tax", "current" }) },
            { "vat", new TCls("حساب ضريبة القيمة المضافة", "A VAT account", "LA", new[] { "ضريب", "دائنه اخرى", "ذمم دائنه", "متداوله", "tax", "current" }) },
            { "cppe", new TCls("مجمع إهلاك", "Accumulated depreciation", "A", new[] { "ثابته", "غير متداوله", "ممتلكات", "fixed", "non current" }) },
            { "car", new TCls("مخصص ديون مشكوك فيها", "An allowance for doubtful debts", "A", new[] { "عملاء", "ذمم مدينه", "مدينون", "receivable" }) },
            { "cinv", new TCls("مخصص مخزون", "An inventory allowance", "A", new[] { "مخزون", "مخازن", "بضاعه", "inventory" }) },
            { "depexp", new TCls("مصروف إهلاك", "A depreciation expense", "X", new[] { "اهلاك", "استهلاك", "عموميه", "اداريه", "depreciation" }) },
            { "prepaid", new TCls("مصروف مدفوع مقدماً", "A prepaid expense", "A", new[] { "مقدما", "مقدمه", "prepaid", "متداوله" }) },
            { "unearned", new TCls("إيراد مقبوض مقدماً", "Unearned revenue", "L", new[] { "مقدما", "مقدمه", "مؤجله", "unearned", "متداوله" }) },
            { "equity", new TCls("حساب حقوق ملكية", "An equity account", "E", new[] { "حقوق الملكيه", "equity", "راس المال", "احتياطي" }) },
            { "rev", new TCls("حساب إيراد", "A revenue account", "R", new[] { "ايرادات اخرى", "ايرادات متنوعه", "ايرادات", "revenue", "income" }) },
            { "exp", new TCls("حساب مصروف", "An expense account", "X", new[] { "عموميه", "اداريه", "مصاريف", "مصروفات", "expense" }) },
            { "chqpay", new TCls("شيكات برسم الدفع (أوراق دفع)", "Cheques payable (notes payable)", "L", new[] { "اوراق دفع", "شيكات", "دائنه", "متداوله", "payable" }) },
            { "chqrec", new TCls("شيكات تحت التحصيل (أوراق قبض)", "Cheques under collection (notes receivable)", "A", new[] { "اوراق قبض", "شيكات", "مدينه", "متداوله", "receivable" }) },
            { "drawings", new TCls("مسحوبات الشركاء أو المالك", "Partners' or owner's drawings", "EL", new[] { "جاري الشركاء", "جاري الشريك", "مسحوبات", "حقوق الملكيه", "equity" }) },
            { "accrued", new TCls("مصروف مستحق", "An accrued expense", "L", new[] { "مستحق", "دائنه", "متداوله", "accrued" }) },
            { "eosb", new TCls("مخصص مكافأة نهاية الخدمة", "End-of-service benefit provision", "L", new[] { "نهايه الخدمه", "منافع الموظفين", "مخصص", "غير متداوله" }) },
            { "salerole", new TCls("حساب المبيعات في دفاتر الفواتير", "The sales account of invoice books", "RX", new[] { "مبيعات", "ايرادات", "sales", "revenue" }) },
            { "purrole", new TCls("حساب المشتريات في دفاتر الفواتير", "The purchases account of invoice books", "XA", new[] { "مشتريات", "تكلفه", "تكاليف", "purchase", "cost" }) }
        };

        /// <summary>
        /// Business words (company, establishment, factory, office, shops, group) padded on both
        /// sides so they count only as whole words; TcExpNatX holds the same words without spaces.
        /// </summary>
        static readonly string[] TcParty = { " شركه ", " مؤسسه ", " مصنع ", " مكتب ", " محلات ", " مجموعه " };

        /// <summary>
        /// Four field names compared without regard to case, so "margin" or "MARGIN" counts the
        /// same as Margin.
        /// </summary>
        static readonly HashSet<string> PctFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Margin", "TrendPct", "ReturnPct", "LimitUse" };
    }
}
