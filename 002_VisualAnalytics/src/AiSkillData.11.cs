/*
 * Builds bilingual warning text about accounts linked to roles. It maps role keys to display
 * names, joins roles into a quoted list and normalizes account names into duplicate-detection
 * keys. LinkBad checks a linked account id and returns a fault code ("miss", "final", "main",
 * "stop") or null, along with the found node. The code and node then feed LinkBadText, which names
 * the account, and LinkBadEffect, which supplies the trailing consequence clause. Both text
 * methods return an empty string for any other code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Visual.Analytics
{
    public static partial class AiSkillData
    {
        /// <summary>
        /// أسماء أدوار الحسابات الظاهرة في الرسائل، والدور غير المعروف يُعاد
        /// كما هو.
        /// </summary>
        private static string RoleName(Ctx c, string role)
        {
            // Known keys map to an Arabic/English pair through c.L. Any other key falls to default
            // and is shown to the user as the raw key.
            switch (role)
            {
                case "AIDsale": return c.L("حساب المبيعات", "Sales account");
                case "AIDpurchase": return c.L("حساب المشتريات", "Purchases account");
                case "AIDdis": return c.L("الخصم", "Discount");
                case "AIDbox": return c.L("حساب الصندوق", "Cash account");
                case "AIDBank": return c.L("حساب البنك", "Bank account");
                case "AIDVisa": return c.L("حساب الفيزا", "Visa account");
                case "AIDtax": return c.L("حساب الضريبة", "Tax account");
                case "AIDTaxLn": return c.L("ضريبة السطر", "Line tax account");
                case "AIDexp": return c.L("النفقات", "Expense");
                case "MatAcc1": return c.L("الجرد المستمر: المشتريات", "Perpetual inventory: purchases");
                case "MatAcc2": return c.L("الجرد المستمر: مرتجع المشتريات", "Perpetual inventory: purchase returns");
                case "MatAcc3": return c.L("الجرد المستمر: المبيعات", "Perpetual inventory: sales");
                case "MatAcc4": return c.L("الجرد المستمر: مرتجع المبيعات", "Perpetual inventory: sales returns");
                case "MatAcc5": return c.L("الجرد المستمر: المخزون", "Perpetual inventory: inventory");
                case "MatAcc6": return c.L("الجرد المستمر: التكلفة", "Perpetual inventory: cost");
                default: return role;
            }
        }

        private static string RolesText(Ctx c, IEnumerable<TRole> rs)
        {
            // Each name is quoted in «» before Distinct, so roles that produce the same quoted
            // name appear once. The separator is the Arabic comma or ", " depending on language.
            return string.Join(c.L("، ", ", "), rs.Select(r => "«" + RoleName(c, r.Role) + "»").Distinct());
        }

        /// <summary>
        /// مفتاح تجاهل التكرار: الاسم العربي (أو الإنجليزي إن خلا) موحَّدًا
        /// قبل المقارنة، ثم فراغ واحد بين كل كلمة.
        /// </summary>
        private static string DupKey(TNode a)
        {
            // Falls back to En only when Ar is exactly empty, so a whitespace-only Ar is kept and
            // reduces to an empty key below.
            string n = FinAnalysisData.NormAr(a.Ar != "" ? a.Ar : a.En);
            // Splitting on spaces and tabs with RemoveEmptyEntries collapses runs and drops
            // leading and trailing gaps, e.g. " a\t\tb " becomes "a b".
            return string.Join(" ", n.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// يصنف عيب الحساب المرتبط: غير موجود في الشجرة (miss)، من شجرة
        /// الحسابات الختامية atype 32 (final)، غير فرعي (main)، موقوف (stop)،
        /// أو null إن كان سليمًا.
        /// </summary>
        private static string LinkBad(Dictionary<int, TNode> nodes, int aid, out TNode a)
        {
            // A missing id and a negative Atype both count as "miss", and a is forced to null.
            // Callers must therefore not read a for that code.
            if (!nodes.TryGetValue(aid, out a) || a.Atype < 0) { a = null; return "miss"; }
            // The checks run in a fixed order, so an account that is in tree 32 and is also
            // non-leaf or stopped reports only "final".
            if (a.Atype == 32) return "final";
            if (!a.Leaf) return "main";
            if (a.Style == 4) return "stop";
            return null;
        }

        /// <summary>
        /// اسم الحساب مع وصف عيبه في التحذير، والأثر يُضاف في آخر الجملة
        /// منفصلًا.
        /// </summary>
        private static string LinkBadText(Ctx c, string why, TNode a, int aid)
        {
            switch (why)
            {
                // Uses aid rather than a here because a is null for "miss".
                case "miss": return c.L(
                    "حساب غير موجود في الشجرة (الرقم الداخلي " + aid.ToString() + ")",
                    "an account that is not in the chart of accounts (internal id " + aid.ToString() + ")");
                case "final": return c.L(
                    "حساب من شجرة الحسابات الختامية «" + TLabel(c, a) + "»",
                    "an account from the closing-accounts tree «" + TLabel(c, a) + "»");
                // The wording depends on a.Main: a flagged main account versus any other non-leaf
                // account.
                case "main": return c.L(
                    (a.Main ? "الحساب الرئيسي" : "حساب غير فرعي") + " «" + TLabel(c, a) + "»",
                    (a.Main ? "the main account" : "a non-posting account") + " «" + TLabel(c, a) + "»");
                case "stop": return c.L(
                    "الحساب الموقوف «" + TLabel(c, a) + "»",
                    "the stopped account «" + TLabel(c, a) + "»");
                default: return "";
            }
        }

        /// <summary>
        /// الأثر في آخر جملة الحساب بحسب عيبه.
        /// </summary>
        private static string LinkBadEffect(Ctx c, string why)
        {
            switch (why)
            {
                // "miss" and "final" share one effect, since the amounts reach no total either
                // way.
                case "miss":
                case "final":
                    // Each effect starts with a space or comma so it can be appended straight
                    // after the LinkBadText phrase.
                    return c.L(" فلا تُجمَّع في أي مجموع في ميزان المراجعة والقوائم", ", so they are added to no total in the trial balance and statements");
                case "main":
                    return c.L(" مباشرة وهو للتجميع، والتقارير التي تبني أرقامها من الحسابات الفرعية قد تُسقطها", " directly although it is a totals account, and reports built from sub-accounts may leave them out");
                case "stop":
                    return c.L(" وهو موقوف لإغلاقه، فيعود عليه رصيد من غير قصد", " although it is stopped to close it, so a balance builds up on it unintentionally");
                default: return "";
            }
        }
    }
}
