using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;

namespace Visual.Analytics
{
    /// <summary>
    /// The defined-rules engine — the ranking + impact + narrative pass,
    /// replayed over a STORED definition instead of a compiled checker, so a
    /// defined rule's findings rank, drill and narrate like a compiled skill's.
    /// </summary>
    public static partial class AiSkillData
    {
        static string FieldVal(AiRuleField f, object row)
        {
            if (!f.IsNum) return f.Txt(row);
            double v = f.Num(row);
            // Fields in PctFields are formatted as percentages, and other numbers with N2.
            return PctFields.Contains(f.Key) ? Pc(v) : N2(v);
        }

        /// <summary>
        /// Runs a stored definition over one fetched universe. Customer findings are
        /// keyed by the row's own identity (Aid), so they drill into the same panel
        /// a compiled finding does.
        /// </summary>
        static List<AiSkillData.Raw> DefinedSkill(AiSkillData.Ctx c, AiRuleSpec s,
            List<StkAnaRow> stock, List<CustAnaRow> cust)
        {
            var res = new List<AiSkillData.Raw>();
            // The fields the condition actually reads become the finding's evidence —
            // a rule is transparent because you can see exactly which numbers fired it.
            // Identity fields (Name, code) are already the finding's own Code/Subject,
            // so they are not repeated as evidence rows.
            var used = s.Conditions
                .Select(x => x.Field)
                .Concat(s.Conditions.Where(x => !string.IsNullOrEmpty(x.Field2)).Select(x => x.Field2))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(k => AiRule.Field(s.Source, k))
                .Where(f => f != null && f.Key != "Name" && f.Key != "No")
                .ToList();
            var impF = AiRule.Field(s.Source, s.ImpactField);
            string impName = c.Ar ? s.ImpactAr : s.ImpactEn;
            // Only label the impact figure in the sentence when it is NOT already one of
            // the evidence rows below — otherwise the sentence and a row would say the
            // same thing twice.
            bool impShown = impF != null && !used.Any(f =>
                string.Equals(f.Key, impF.Key, StringComparison.OrdinalIgnoreCase));
            Func<object, double, string> narr = (row, imp) =>
                c.L("تنطبق القاعدة: ", "The rule holds: ") +
                string.Join(c.L("، ", ", "), used.Select(f => f.Name(c.Ar) + " " + FieldVal(f, row))) +
                (impShown ? c.L("؛ ", "; ") + impName + " " + N2(imp) : "") + ".";

            // Any source other than "customers" falls through to the stock path.
            if (s.Source == "customers")
            {
                foreach (var r in cust ?? new List<CustAnaRow>())
                {
                    if (!AiRule.Matches(s, r)) continue;
                    // The impact is taken as an absolute value so negative figures rank by size.
                    // With no impact field it is 0, and any positive MinImpact then drops every
                    // match.
                    double impact = impF == null ? 0 : Math.Abs(impF.Num(r));
                    // A MinImpact of zero or less turns the floor off.
                    if (s.MinImpact > 0 && impact < s.MinImpact) continue;
                    // Group is empty when the customer has no salesman.
                    var f = new AiSkillData.Raw { Sev = s.Severity, Key = "A" + r.Aid,
                        Entity = "A" + r.Aid, Group = r.DelegId > 0 ? "D:" + r.DelegId : "",
                        Code = r.No, Subject = r.Name, Impact = impact, Text = narr(r, impact) };
                    f.Facts.Add(F(c.L("العميل", "Customer"), (r.No + " " + r.Name).Trim()));
                    if (!string.IsNullOrEmpty(r.Delegate)) f.Facts.Add(F(c.L("المندوب", "Salesman"), r.Delegate));
                    f.Facts.Add(F(c.L("الرصيد", "Balance"), N2(r.Balance)));
                    f.Facts.Add(F(c.L("صافي المبيعات في الفترة", "Net sales in the period"), N2(r.Net)));
                    // Balance and Net are already fixed facts, so they are not repeated as
                    // evidence.
                    foreach (var fl in used.Where(fl => fl.Key != "Balance" && fl.Key != "Net"))
                        f.Facts.Add(F(fl.Name(c.Ar), FieldVal(fl, r)));
                    res.Add(f);
                }
                return res;
            }
            foreach (var r in stock ?? new List<StkAnaRow>())
            {
                if (!AiRule.Matches(s, r)) continue;
                double impact = impF == null ? 0 : Math.Abs(impF.Num(r));
                if (s.MinImpact > 0 && impact < s.MinImpact) continue;
                var f = ItemRaw(c, r, s.Severity, impact, narr(r, impact));
                // These stock keys are left out of the evidence rows, as Balance and Net are for
                // customers.
                var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    { "Cat", "Balance", "Cost", "Value", "NetQty", "Status" };
                foreach (var fl in used.Where(fl => !shown.Contains(fl.Key)))
                    f.Facts.Add(F(fl.Name(c.Ar), FieldVal(fl, r)));
                res.Add(f);
            }
            return res;
        }

        // The definition's fingerprint — the first 8 bytes of a SHA-1 over its JSON,
        // as lower-case hex.
        static string DefSig(AiRuleSpec s)
        {
            // Sixteen lower-case hex characters taken from the first 8 bytes; a null spec is
            // hashed as an empty string.
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s == null ? "" : s.ToJson())), 0, 8)
                    .Replace("-", "").ToLowerInvariant();
        }

        // One-shot test of a draft — builds it (validated), runs it over a fetched
        // universe, and hands back both the headline numbers and the ranked findings.
        public static async Task<AiRuleTest> TestRuleAsync(AiRuleSpec s, AiSkRequest req,
            bool ar, string connStr)
        {
            var t = new AiRuleTest();
            string err = AiRule.Validate(s, ar);
            if (err != null) { t.Error = err; return t; }
            var c = new AiSkillData.Ctx { Ar = ar };
            // A missing or unreadable end date becomes today. A missing start becomes 1 January of
            // the end date's year, so an end of 2 March gives 1 January to 2 March.
            if (!AiDate.ReqDate(req.To, ar, false, out var to)) to = DateTime.Today;
            if (!AiDate.ReqDate(req.From, ar, true, out var from)) from = new DateTime(to.Year, 1, 1);
            AiDate.CheckOrder(from, to, ar);
            // To1 is the day after the end date.
            c.From = from.Date; c.To = to.Date; c.To1 = to.Date.AddDays(1);
            c.Branch = req.Branch; c.Profit = req.AllowProfit;
            bool customers = s.Source == "customers";
            if (customers ? !req.AllowCustomers : !req.AllowStock)
            { t.Error = c.L("لا صلاحية لبيانات هذه القاعدة.", "No permission for this rule's data."); return t; }
            // A rule that reads the profit needs the profit permission, so the
            // definition cannot become a way around it.
            if (AiRule.NeedsProfit(s) && !req.AllowProfit)
            { t.Error = c.L("القاعدة تقرأ الربح، ولا صلاحية لك عليه.", "The rule reads profit, which you have no permission for."); return t; }
            // Timing starts after validation and permission checks, and Millis is read before the
            // sample is sorted, so it covers only the fetch, the rule run and the total.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            List<AiSkillData.Raw> all; int rows;
            if (customers)
            {
                var p = await CustomerAnalysisData.PortfolioAsync(new CustAnaRequest
                { From = Iso(c.From), To = Iso(c.To), Branch = c.Branch }, ar, false, connStr).ConfigureAwait(false);
                // The unused list is passed as null, which DefinedSkill treats as empty.
                rows = p.Rows.Count; all = DefinedSkill(c, s, null, p.Rows);
            }
            else
            {
                // Profit fields are fetched only under the profit permission. Lead and cover days
                // are fixed at 14 and 30 for a trial.
                var p = await StockAnalysisData.PortfolioAsync(new StkAnaRequest
                { From = Iso(c.From), To = Iso(c.To), Branch = c.Branch, LeadDays = 14, CoverDays = 30 },
                    ar, req.AllowProfit, connStr).ConfigureAwait(false);
                rows = p.Rows.Count; all = DefinedSkill(c, s, p.Rows, null);
            }
            t.Ok = true; t.Rows = rows; t.Count = all.Count;
            t.Impact = Math.Round(all.Sum(r => Math.Abs(r.Impact)), 2);
            t.Millis = sw.ElapsedMilliseconds; t.From = Iso(c.From); t.To = Iso(c.To);
            t.Rule = AiRule.Describe(s, ar);
            int sevW = s.Severity == "bad" ? 3 : s.Severity == "warn" ? 2 : 1;
            // The sample keeps the 15 largest impacts, with ties ordered by subject.
            t.Sample = all.OrderByDescending(r => Math.Abs(r.Impact)).ThenBy(r => r.Subject).Take(15)
                .Select(r => new AiSkFinding { Skill = "draft",
                    SkillName = c.Ar ? s.NameAr : s.NameEn,
                    Area = customers ? "acc" : "stock", Sev = r.Sev, Subject = r.Subject, Code = r.Code,
                    Text = r.Text, Impact = Math.Round(r.Impact, 2), ItemKey = r.Key, Facts = r.Facts,
                    Score = Math.Round(Math.Abs(r.Impact) * sevW / 2.0, 2) }).ToList();
            return t;
        }
    }
}
