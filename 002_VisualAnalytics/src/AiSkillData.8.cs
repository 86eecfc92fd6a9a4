/*
 * Builds the remediation plan and the health sentence for a chart-of-accounts tree check. TreePlan
 * groups the visible findings by the category that o.Cat gives each item key, and emits one step
 * per category in a fixed order. It then asks TreeBad which accounts with movement are touched by
 * findings in the placement categories, and turns that into a percentage written to run.Health.
 * Arabic and English texts are passed to c.L as pairs. Both run.Plan and run.Health are
 * overwritten, and the two closing tip steps come after every category step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
namespace Visual.Analytics
{
    public static partial class AiSkillData
    {
        // الخطة والسلامة: خطوة لكل فئة من الملاحظات الظاهرة، ثم نسبة الحسابات التي عليها حركة
        // وهي في مكانها وبحسابها الختامي الصحيح. لا تبلغ النسبة 100 ما بقي حساب متضرر.
        private static void TreePlan(Ctx c, AiSkRun run, TreeOut o, List<AiSkFinding> visible)
        {
            // A fresh list replaces any earlier plan on the run, so calling this twice does not
            // duplicate steps.
            run.Plan = new List<AiSkStep>();
            // The array order is the plan order: data errors come first and cash-flow classes
            // last, whatever the severity of each group.
            foreach (var s in new[]
            {
                new { Cat = "data", Ar = "أخطاء في البيانات", En = "Data errors",
                  TAr = "صحّحوها أولاً: حركة على حسابات غير موجودة، أو حسابات أبوها مفقود أو في شجرة الختامي أو في حلقة، لا تُجمَّع في أي مجموع فيختل ميزان المراجعة وكل القوائم. أعيدوا ربط كل حساب بأبيه الصحيح من شاشة شجرة الحسابات، وراجعوا مستندات الحركة على الحسابات غير الموجودة.",
                  TEn = "Fix these first: movements on accounts that do not exist, and accounts whose parent is missing, in the closing-accounts tree or in a loop, are added to no total, so the trial balance and every statement are off. Relink each account to its correct parent in the chart of accounts screen, and review the documents posted to missing accounts." },
                new { Cat = "final", Ar = "الحساب الختامي", En = "Final accounts",
                  TAr = "عدّلوا «الحساب الختامي» في بطاقة كل حساب ليطابق مكانه (المقترح في تفاصيل الملاحظة): الحسابات الختامية وقائمة الدخل تقرأ الحساب الختامي للحساب الفرعي، فالخطأ فيه ينقل المبلغ بين قائمة الدخل والميزانية ويغيّر صافي الربح.",
                  TEn = "Set each account's final account to match its place (suggested in the finding details): the closing accounts and income statement read the final account of each sub-account, so an error there moves the amount between the income statement and the balance sheet and changes net profit." },
                new { Cat = "post", Ar = "بنية الترحيل", En = "Posting structure",
                  TAr = "حسابات رئيسية عليها حركة مباشرة، أو فرعية تحتها حسابات، أو حسابات تحت الجذر التجميعي: انقلوا الحركة إلى حساب فرعي واجعلوا الرئيسي للتجميع وحده.",
                  TEn = "Main accounts with direct movements, sub-accounts with accounts under them, or accounts under the aggregate root: move the movements to a sub-account and keep main accounts for totals only." },
                new { Cat = "link", Ar = "ربط البطاقات والدفاتر بحساباتها", En = "Card and book account links",
                  TAr = "بطاقات عملاء وموردين أو خانات في دفاتر الفواتير تشير إلى حساب غير موجود أو رئيسي أو موقوف، أو حساب واحد لأكثر من طرف، أو عميل بين حسابات الموردين: صحّحوا الحساب في بطاقة الطرف (دليل العملاء والموردين) أو في شاشة خصائص الدفاتر، فتُرحَّل الفواتير والسندات إلى حسابها ويكتمل كشف كل طرف وأعمار ديونه.",
                  TEn = "Customer and supplier cards or invoice-book fields pointing to a missing, main or stopped account, one account shared by several parties, or a customer among the suppliers: correct the account in the party card (customers and suppliers directory) or in the book properties screen, so invoices and vouchers post to their account and every party's statement and aging are complete." },
                new { Cat = "use", Ar = "حسابات يدل استعمالها على مكانها", En = "Accounts whose use shows their place",
                  TAr = "صناديق وبنوك وعملاء وموردون وحسابات ضريبة في غير جانبها: انقلوها إلى المكان المقترح، فتعود إلى بابها في الميزانية وفي تصنيف التحليل المالي AI (النقدية والذمم والالتزامات).",
                  TEn = "Cash, bank, customer, supplier and tax accounts on the wrong side: move them to the suggested place so they return to their section in the balance sheet and in the AI financial analysis (cash, receivables, liabilities)." },
                new { Cat = "contra", Ar = "الحسابات المقابلة للأصول", En = "Contra-asset accounts",
                  TAr = "مجمعات الإهلاك ومخصصات الديون والمخزون تُطرح من الأصل الذي تقابله: انقلوها تحت مجموعته في الموجودات (رصيدها دائن هناك)، فيعود مجموع الأصول والمطلوبات إلى حقيقته وتصح نسب السيولة والمديونية.",
                  TEn = "Accumulated depreciation and allowances for doubtful debts and inventory are deducted from the asset they offset: move them under that asset's group in assets (with their credit balance), so total assets and liabilities return to their true size and the liquidity and leverage ratios are right." },
                new { Cat = "name", Ar = "حسابات يدل اسمها أو رقمها على مكان آخر", En = "Accounts whose name or number points elsewhere",
                  TAr = "راجعوها واحداً واحداً: الاسم والرقم قرينة لا دليل، فانقلوا ما في غير مكانه، وما كان في مكانه عن قصد قيّموه «خطأ» فلا يعود.",
                  TEn = "Review them one by one: a name or number is a hint, not proof. Move what is out of place, and rate «wrong» what is there on purpose so it does not come back." },
                new { Cat = "type", Ar = "صفة الحساب", En = "Account nature",
                  TAr = "حسابات موقوفة وعليها رصيد، أو رصيدها بعكس صفتها في البطاقة (مدين أو دائن): سوّوا رصيد الموقوف بقيد إلى حسابه الصحيح قبل إيقافه، وراجعوا حركات ما رصيده بعكس صفته، وصحّحوا الصفة في البطاقة إن كانت هي الخطأ.",
                  TEn = "Stopped accounts that still have a balance, or balances against the nature declared in the card (debit or credit): settle a stopped account's balance with an entry to its proper account before stopping it, review the movements of accounts whose balance is against their nature, and correct the nature in the card where it is the error." },
                new { Cat = "dup", Ar = "حسابات مكررة", En = "Duplicate accounts",
                  TAr = "حسابات بالاسم نفسه تحت الأب نفسه: إن كانت لطرف أو بند واحد فانقلوا رصيد المكرر بقيد إلى حساب واحد ثم أوقفوه، وإلا فميّزوا أسماءها، لكي لا يتوزّع الرصيد على حسابين.",
                  TEn = "Accounts with the same name under the same parent: if they are one party or item, move the duplicate's balance to one account with an entry and stop it; otherwise give them distinct names, so the balance is not split between two accounts." },
                new { Cat = "tidy", Ar = "الترقيم والمستويات", En = "Numbering and levels",
                  TAr = "وحّدوا الترقيم (رقم الحساب يبدأ برقم أبيه، بلا تكرار ولا فراغ) والمستوى (مستوى الأب + 1)، واحذفوا الحسابات الرئيسية الفارغة أو أضيفوا تحتها حساباتها: التقارير ترتّب بالرقم وتصفّي بالمستوى.",
                  TEn = "Make numbering consistent (an account number starts with its parent's, with no duplicates or blanks) and levels (parent level + 1), and delete empty main accounts or add their accounts under them: reports sort by number and filter by level." },
                new { Cat = "cf", Ar = "تصنيف التدفقات النقدية", En = "Cash flow classes",
                  TAr = "صنّفوا الحساب الفرعي لا الرئيسي، وأخرجوا حسابات قائمة الدخل من التصنيف (صافي الربح أول القائمة يشملها)، وصنّفوا الصناديق والبنوك «النقدية».",
                  TEn = "Class the sub-accounts rather than the main account, take income statement accounts out of the classes (the net profit at the top already includes them), and class cash and bank accounts as «cash»." }
            })
            {
                // A finding joins a category only when it has an item key and o.Cat maps that key
                // to exactly this category. Findings with a null or unmapped key appear in no
                // step.
                var items = visible.Where(f => f.ItemKey != null && o.Cat.TryGetValue(f.ItemKey, out var k) && k == s.Cat).ToList();
                // A category with no matching finding yields no step, so the plan only lists
                // categories that actually occur.
                if (items.Count == 0) continue;
                // Severity is the worst in the group: any bad makes the step bad, otherwise any
                // warn makes it warn, otherwise info. Count adds o.Units for each finding's key
                // and defaults to 1, so one finding with units 5 and one without give 6. Impact
                // adds absolute values, so -100 and 40 give 140 rather than cancelling to -60.
                run.Plan.Add(new AiSkStep
                {
                    Sev = items.Any(f => f.Sev == "bad") ? "bad" : items.Any(f => f.Sev == "warn") ? "warn" : "info",
                    Title = c.L(s.Ar, s.En), Text = c.L(s.TAr, s.TEn),
                    Count = items.Sum(f => o.Units.TryGetValue(f.ItemKey, out var u) ? u : 1),
                    Impact = Math.Round(items.Sum(f => Math.Abs(f.Impact)), 2)
                });
            }
            {
                // Only accounts that carry movement and are touched by a data, final, use, contra
                // or name finding count against health. The other categories shape the plan but
                // not the percentage.
                var present = TreeBad(o, visible);
                // Movements on accounts missing from the tree are reported in the sentence only;
                // they do not change the percentage.
                int outsideCount = visible.Count(f => f.ItemKey == "tree:outside");
                // An account touched by several findings counts once, because TreeBad returns a
                // set.
                int movedTotal = o.Moving.Count, movedBad = present.Count;
                // Absolute values keep debit and credit balances from offsetting, so the affected
                // amount is compared with the gross size of all moving balances.
                double naif = o.Moving.Values.Sum(v => Math.Abs(v));
                // Indexing o.Moving cannot miss here, because TreeBad only adds keys it found in
                // o.Moving.
                double affected = present.Sum(k => Math.Abs(o.Moving[k]));

                // With no moving account, the percentage below would divide by zero, so the
                // sentence only reports that the structure alone was checked.
                if (movedTotal == 0)
                    run.Health = c.L("لا حركة حتى تاريخ النهاية، ففُحصت بنية الشجرة وحدها (" + AccsNomAr(o.Accounts) + ").",
                                  "There is no movement up to the end date, so only the tree structure was checked (" + AccsEn(o.Accounts) + ").");
                else
                {
                    // لا تظهر 100% ما بقي حساب متضرر واحد، وتُقطع إلى منزلة عشرية واحدة دون تقريب إلى الأعلى.
                    double health = (movedTotal - movedBad) * 100d / movedTotal;
                    // Any bad account keeps the figure below 100, however many accounts move: 1
                    // bad out of 10,000 gives 99.99, which is held at 99.9.
                    if (movedBad > 0 && health > 99.9) health = 99.9;
                    // Truncates to one decimal instead of rounding: 3 bad of 7 gives 4*100/7 =
                    // 57.142..., shown as 57.1, and 99.95 is shown as 99.9, never rounded up to
                    // 100.0.
                    health = Math.Floor(health * 10d) / 10d;

                    // The balance clause is added only when some account is bad, and the
                    // missing-account clause only when findings keyed tree:outside exist, so a
                    // clean tree gets a short sentence.
                    run.Health = c.L(
                        "سلامة الشجرة: " + Pc(health) + " من الحسابات التي عليها حركة في مكانها وبحسابها الختامي الصحيح (" + N0(movedTotal - movedBad) + " من " + N0(movedTotal) + ")" +
                        (movedBad > 0 ? "، والباقي " + N0(movedBad) + " أرصدتها " + N0(affected) + " من مجموع أرصدة " + N0(naif) : "") +
                        (outsideCount > 0 ? "، ومعها حركة على " + AccsAr(outsideCount) + " غير موجودة في الشجرة" : "") +
                        ".",
                        "Tree health: " + Pc(health) + " of accounts with movement are in their place with the right final account (" + N0(movedTotal - movedBad) + " of " + N0(movedTotal) + ")" +
                        (movedBad > 0 ? "; the other " + N0(movedBad) + " hold " + N0(affected) + " of " + N0(naif) + " in total balances" : "") +
                        (outsideCount > 0 ? ", plus movements on " + AccsEn(outsideCount) + " missing from the tree" : "") +
                        ".");
                }

                // The closing tips are added only when at least one category step exists, so a
                // check with no grouped findings leaves the plan empty.
                if (run.Plan.Count > 0)
                {
                    // Tip steps carry severity tip and are added after all category steps, so they
                    // always close the plan.
                    run.Plan.Add(new AiSkStep
                    {
                        Sev = "tip",
                        Title = c.L("بعد كل تصحيح", "After each fix"),
                        Text = c.L("انقلوا الحساب إلى أبيه الصحيح بزر «نقل الحساب» في تفاصيل الملاحظة (للمدير) أو من شاشة شجرة الحسابات، ثم راجعوا حسابه الختامي ورقمه ليتبعا الأب الجديد، وأعيدوا هذا الفحص: ما أصلحتموه يظهر في «حُلّت»، والهدف ألا تبقى ملاحظة مهمة قبل الإقفال السنوي وإعداد القوائم والإقرارات.",
                                     "Move the account to its correct parent with the «Move account» button in the finding details (administrators) or in the chart of accounts screen, then check its final account and number follow the new parent, and run this check again: what you fixed shows under «resolved», and the goal is no critical finding left before the year-end close, the statements and the returns.")
                    });
                    // This second tip follows the first, giving the plan exactly two trailing tips
                    // whenever it has any category step.
                    run.Plan.Add(new AiSkStep
                    {
                        Sev = "tip",
                        Title = c.L("لكي لا يتكرر", "So it does not happen again"),
                        Text = c.L("اجعلوا إنشاء الحسابات الرئيسية وربطها بالحساب الختامي بيد مستخدم مؤهل، وتأكدوا عند إنشاء أي حساب جديد من أبيه وحسابه الختامي وتصنيف تدفقه النقدي.",
                                         "Keep creating main accounts and linking them to final accounts in the hands of one qualified user, and check the parent, final account and cash flow class of every new account.")
                    });
                }
            }
        }

        // الحسابات التي عليها حركة وتمسّها ملاحظة من فئة يُصلحها نقل الحساب أو تصحيح حسابه الختامي.
        private static HashSet<int> TreeBad(TreeOut o, List<AiSkFinding> visible)
        {
            // A finding contributes only if its key has one of the five placement categories and
            // also an entry in o.Leaves. Each account listed there is added only when it appears
            // in o.Moving, so accounts without movement never lower health.
            var bad = new HashSet<int>();
            // A finding whose key has no o.Leaves entry adds nothing, even when its category is
            // one of the five.
            foreach (var f in visible)
                if (f.ItemKey != null && o.Cat.TryGetValue(f.ItemKey, out var k) &&
                    (k == "data" || k == "final" || k == "use" || k == "contra" || k == "name") && o.Leaves.TryGetValue(f.ItemKey, out var ks)) foreach (var h in ks) if (o.Moving.ContainsKey(h)) bad.Add(h);
            // The set drops duplicates when several findings list the same account, which keeps
            // movedBad from exceeding the number of moving accounts.
            return bad;
        }

        private static double Floor1(double v)
        {
            // Floors to one decimal: 57.19 gives 57.1, and a negative value moves away from zero,
            // so -0.05 gives -0.1. This is the same truncation applied inline to the health
            // figure.
            return Math.Floor(v * 10d) / 10d;
        }
    }
}
