/*
 * Holds shared constants and small factory helpers for building skill and parameter definitions in
 * the partial AiSkillData class, plus a shorter AnalyseAsync overload. Def copies its arguments
 * into a SkillDef and turns the params array into a list. Adapt and MinP return preset ParamDef
 * values. The short overload forwards to the fuller AnalyseAsync.
 */
using System; using System.Collections.Generic; using System.Data; using System.Linq; using System.Threading.Tasks;
namespace Visual.Analytics
{
    public static partial class AiSkillData
    {
        public const int MaxPerSkill = 200;
        private const string EngineVer = "2";

        const char FamAst = 'A', FamLia = 'L', FamEqt = 'E',
                   FamRev = 'R', FamExp = 'X';

        /// <summary>
        /// Arabic and English texts of the same IAS 7 rule on negative cash, kept as a pair like
        /// the other Ar/En fields.
        /// </summary>
        const string Ias7Ar =
            "IAS 7: النقد وما في حكمه لا يكون سالباً؛ يُصحَّح قبل إعداد القوائم لأن النقدية في الميزانية وقائمة التدفقات النقدية تقلّ بقدره.";
        const string Ias7En =
            "IAS 7: cash and cash equivalents are never negative; fix it before preparing the statements, since cash in the balance sheet and the cash flow statement is understated by it.";


        /// <summary>
        /// With no trailing ParamDef arguments, ps is an empty array, so Params becomes an empty
        /// list rather than null.
        /// </summary>
        static SkillDef Def(string key, string area, string perm, double weight,
            string nAr, string nEn, string dAr, string dEn, string iAr, string iEn,
            params ParamDef[] ps) => new SkillDef {
            Key = key, Area = area, Perm = perm, Weight = weight,
            NameAr = nAr, NameEn = nEn, DescAr = dAr, DescEn = dEn,
            ImpAr = iAr, ImpEn = iEn, Params = ps.ToList() };

        static ParamDef Adapt() => new ParamDef("adapt",
            "القياس بمعتاد الشركة", "Measure against the company's own normal",
            1, 0, 1, "b");

        /// <summary>
        /// Every parameter built here has the key "min" and the bounds 0 and 1e9. Only the labels
        /// and the default differ.
        /// </summary>
        static ParamDef MinP(string ar, string en, double def) => new ParamDef(
            "min", ar, en, def, 0, 1e9, "n");
        public static Task<AiSkResult> AnalyseAsync(AiSkRequest req, bool ar, string connStr)
        {
            // Passes 0 and null for the fuller overload's two extra arguments.
            return AnalyseAsync(req, ar, connStr, 0, null);
        }
    }
}
