/*
 * Runs a catalogue of checks ("skills") over one branch and date range, and turns what they find
 * into ranked findings and a short written reading. The request is resolved into a Ctx of dates,
 * branch and language. Saved settings, past ratings and user-defined rules are read from the
 * store. One run record per skill is built, and the stock, customer, ledger, tree and baseline
 * queries are started in parallel. Each query is awaited in turn, and its rows go into raws keyed
 * by skill, while a failure is recorded on the skills it feeds. Ratings then set each skill's
 * learning factor, decide which findings stay hidden and nudge scores through shared items and
 * groups. Totals, suggestions, the tracked run log and the reading are built from the shared runs,
 * found and raws dictionaries.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    public static partial class AiSkillData
    {
        /// <summary>
        /// Builds the whole report for one request; ar selects the Arabic text in every c.L pair.
        /// Failures while reading settings, awaiting the data tasks, running the tree study or
        /// tracking are caught and turned into notes or per-skill errors, so one broken source
        /// leaves the other skills' findings in place.
        /// </summary>
        public static async Task<AiSkResult> AnalyseAsync(AiSkRequest req, bool ar, string connStr,
            int userId, string userName)
        {
            // Only the connection string is checked up front; an empty or whitespace value stops
            // the call before any query is made.
            if (string.IsNullOrWhiteSpace(connStr)) throw new ArgumentException("connection string is required", nameof(connStr));
            // A missing request is read as an empty one, so the later reads of req need no null
            // checks.
            req = req ?? new AiSkRequest();
            var sw = Stopwatch.StartNew();
            var res = new AiSkResult();
            var today = DateTime.Today;
            // An end date that cannot be read falls back to today.
            if (!AiDate.ReqDate(req.To, ar, false, out var to)) to = today;
            // A start date that cannot be read falls back to the first day of the end date's year,
            // so a mid-year end with no start covers that year to date.
            if (!AiDate.ReqDate(req.From, ar, true, out var from)) from = new DateTime(to.Year, 1, 1);
            // Runs after both fallbacks, so a defaulted bound is checked against the other bound
            // as well.
            AiDate.CheckOrder(from, to, ar);
            // From and To are cut to whole days, and To1 holds the day after To. Branch and the
            // profit permission travel with the context to the skill methods.
            var c = new Ctx { Ar = ar, From = from.Date, To = to.Date, To1 = to.Date.AddDays(1), Branch = req.Branch, Profit = req.AllowProfit };

            // The resolved range is written before the permission check, so even the early return
            // below reports which period was asked for.
            res.From = Iso(c.From); res.To = Iso(c.To);
            // With none of the three permissions there is nothing to run; the result goes back
            // carrying only this message, before res.Ok is set at the end.
            if (!req.AllowFinance && !req.AllowCustomers && !req.AllowStock)
            {
                res.Message = c.L("لا صلاحية لأي من مهارات التقرير.", "You have no permission for any of the report's skills.");
                return res;
            }

            // ============================= Catalogue ========================
            // A skill with no saved row runs with its shipped values.
            var settings = new Dictionary<string, AiSkillStore.Setting>(StringComparer.OrdinalIgnoreCase);
            // Verdicts are keyed "skill|item" and matched case-sensitively, unlike the
            // case-insensitive settings.
            var verdicts = new Dictionary<string, AiSkillStore.Verdict>(StringComparer.Ordinal);
            var defined = new List<AiSkillStore.DefinedSkill>();
            // When the rating tables cannot be ensured, no read is tried and every dictionary
            // stays empty, so all skills run on shipped values with no ratings.
            res.Store = await AiSkillStore.EnsureAsync(connStr).ConfigureAwait(false);
            if (res.Store) try
            {
                using (var conn = new SqlConnection(connStr))
                {
                    // One connection serves the three reads, one after another.
                    await conn.OpenAsync().ConfigureAwait(false);
                    settings = await AiSkillStore.SettingsAsync(conn).ConfigureAwait(false);
                    verdicts = await AiSkillStore.VerdictsAsync(conn).ConfigureAwait(false);
                    defined = await AiSkillStore.DefinedAsync(conn).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // The report still runs, with the shipped thresholds, but every
                // rating and setting has to be flagged as unavailable.
                res.Store = false;
                // Any dictionary assigned before the failing read keeps its rows. For example,
                // settings stay applied when only the verdict read fails.
                res.Notes.Add(c.L("تعذّرت قراءة إعداد المهارات وتقييماتها: ", "Reading the skill settings and ratings failed: ") + e.Message);
            }
            else res.Notes.Add(c.L("تعذّر إنشاء جداول التقييم في القاعدة، فالتقرير يعمل بلا تعلّم من التقييمات.",
                "The rating tables could not be created, so the report runs without learning from ratings."));

            // prm maps each skill key to a lookup from parameter key to value; runs maps it to the
            // record that collects the skill's state.
            var runs = new Dictionary<string, AiSkRun>(StringComparer.OrdinalIgnoreCase);
            var prm = new Dictionary<string, Func<string, double>>(StringComparer.OrdinalIgnoreCase);
            // Every shipped skill gets a run record, even one the user may not run, so the report
            // can show every card with its enabled and allowed state.
            foreach (var sk in Catalog)
            {
                // cfg stays null when the skill has no saved row; the skill is then enabled and
                // every parameter takes its default.
                settings.TryGetValue(sk.Key, out var cfg);
                // Allowed follows the skill's Perm: "fin", "cust" and "stock" each need their own
                // permission, and any other value needs both stock and profit.
                var run = new AiSkRun
                {
                    Key = sk.Key, Area = sk.Area, Name = c.L(sk.NameAr, sk.NameEn),
                    Desc = c.L(sk.DescAr, sk.DescEn), ImpactName = c.L(sk.ImpAr, sk.ImpEn),
                    Enabled = cfg == null || cfg.Enabled, Weight = sk.Weight, Factor = 1,
                    Allowed = sk.Perm == "fin" ? req.AllowFinance
                        : sk.Perm == "cust" ? req.AllowCustomers
                        : sk.Perm == "stock" ? req.AllowStock : (req.AllowStock && req.AllowProfit)
                };
                // Each parameter takes its saved value when there is one, otherwise its default.
                foreach (var pd in sk.Params)
                {
                    // The range is enforced here too, so a hand-edited row cannot push a
                    // value outside what its slider offers.
                    if (cfg == null || !cfg.Params.TryGetValue(pd.Key, out var v)) v = pd.Def;
                    // Clamped to the parameter's range: with Min 0 and Max 30, a saved 45 runs as
                    // 30 and a saved -5 as 0.
                    v = Math.Max(pd.Min, Math.Min(pd.Max, v));
                    run.Params.Add(new AiSkParam { Key = pd.Key, Name = c.L(pd.Ar, pd.En),
                        Value = v, Def = pd.Def, Min = pd.Min, Max = pd.Max, Unit = pd.Unit });
                }
                // The lookup reads the run's own parameter list at call time and gives 0 for a key
                // the skill does not have. For example, a skill with no "adapt" parameter is never
                // adaptive.
                var ps = run.Params; prm[sk.Key] = k => { var x = ps.FirstOrDefault(z => z.Key == k); return x != null ? x.Value : 0; };
                // res.Skills keeps catalogue order, with defined skills appended after, and later
                // loops and the reading follow this order.
                runs[sk.Key] = run; res.Skills.Add(run);
            }
            // The user's own skills. One whose key clashes with a shipped skill,
            // or whose rule could not be read, never joins.
            var defs = new Dictionary<string, AiRuleSpec>(StringComparer.OrdinalIgnoreCase);
            // Defined skills come after the catalogue, so the ContainsKey test below drops a
            // defined key that matches a shipped one.
            foreach (var d in defined)
            {
                if (d.Spec == null || runs.ContainsKey(d.Key)) continue;
                // Only the "customers" source makes a defined skill an account skill; every other
                // source is treated as stock.
                var fin = d.Spec.Source == "customers";
                var run = new AiSkRun
                {
                    Key = d.Key, Area = fin ? "acc" : "stock",
                    Name = c.L(d.Spec.NameAr, d.Spec.NameEn), Desc = c.L(d.Spec.DescAr, d.Spec.DescEn),
                    ImpactName = string.IsNullOrEmpty(d.Spec.ImpactField) ? c.L("بلا أثر مالي", "No money impact")
                        : c.L(d.Spec.ImpactAr, d.Spec.ImpactEn),
                    Enabled = d.Enabled, Weight = 1, Factor = 1, Defined = true,
                    Rule = AiRule.Describe(d.Spec, ar),
                    Allowed = (fin ? req.AllowCustomers : req.AllowStock)
                        && (!AiRule.NeedsProfit(d.Spec) || req.AllowProfit)
                };
                // A defined skill is registered in runs and res.Skills like a shipped one, so it
                // is rated, scored and tracked the same way.
                runs[d.Key] = run; res.Skills.Add(run);
                // Defined skills have no parameters, so every lookup gives 0 and none of them
                // counts as adaptive.
                prm[d.Key] = k => 0;
                // defs keeps the rule for each defined skill that joined, to be run later on the
                // portfolio its source names.
                defs[d.Key] = d.Spec;
            }
            // A skill runs only when it is both enabled and allowed. The key must be in runs, so
            // only catalogue or joined defined keys may be passed.
            Func<string, bool> on = k => runs[k].Enabled && runs[k].Allowed;
            // stk.lowmargin always uses the baseline when it runs. The other skills use it when
            // their "adapt" parameter is at least 0.5, so that slider works as an on/off switch.
            Func<string, bool> adaptOn = k => on(k) && (k == "stk.lowmargin" || prm[k]("adapt") >= 0.5);

            // ================================================= Stock skills ==
            // One stock portfolio serves all the stock skills, so they cost one
            // query between them.
            var stockKeys = new[] { "stk.negative", "stk.belowcost", "stk.lowmargin", "stk.dead", "stk.pricespike", "stk.reorder" };
            // The stock portfolio is fetched when any shipped stock skill, or any non-customer
            // defined skill, will run.
            var useStock = stockKeys.Any(on) || defs.Any(kv => kv.Value.Source != "customers" && on(kv.Key));
            // The customer portfolio feeds credit, aging and every customer-sourced defined skill.
            var useFin = on("acc.credit") || on("acc.aging") || defs.Any(kv => kv.Value.Source == "customers" && on(kv.Key));
            // The two ledger skills share one task.
            var useLedger = on("acc.unbalanced") || on("acc.duppay");
            // The normal is worth building only when a skill that uses it runs.
            var useBase = adaptOn("stk.pricespike") || adaptOn("stk.dead") || adaptOn("stk.lowmargin") || adaptOn("acc.aging");
            // raws collects each skill's unscored results. A skill with no entry produces no
            // findings and is never marked as run.
            var raws = new Dictionary<string, List<Raw>>(StringComparer.OrdinalIgnoreCase);
            // The checks run in parallel.
            var baseTask = useBase
                ? Task.Run(() => AiSkillBase.GetAsync(connStr, c.Branch, c.To, res.Store)) : null;
            // The stock and customer skills read the portfolios of the analysis modules.
            var stockTask = useStock
                ? TimedAsync(() => StockAnalysisData.PortfolioAsync(new StkAnaRequest
                {
                    From = res.From, To = res.To, Branch = c.Branch,
                    LeadDays = (int)prm["stk.reorder"]("lead"), CoverDays = (int)prm["stk.reorder"]("cover")
                }, ar, req.AllowProfit, connStr)) : null;
            // TimedAsync gives back a pair: Item1 is the portfolio and Item2 is the time it took,
            // later stored as each skill's Millis.
            var custTask = useFin
                ? TimedAsync(() => CustomerAnalysisData.PortfolioAsync(new CustAnaRequest
                {
                    From = res.From, To = res.To, Branch = c.Branch
                }, ar, false, connStr)) : null;
            // The ledger task returns raws keyed by skill, and these are merged into raws when
            // awaited.
            var ledTask = useLedger
                ? Task.Run(() => LedgerSkillsAsync(c, connStr, on, prm, runs)) : null;
            // The tree skill gets its own parameter lookup and run record, and returns a TreeOut
            // whose Raws and plan data are used later.
            var treeTask = on("acc.tree") ? Task.Run(() => TreeSkillAsync(c, connStr, prm["acc.tree"], runs["acc.tree"])) : null;
            // The tree study also reads the financial analysis classification.
            Task<FinAnalysisData.ClsProbe> probeTask = on("acc.tree")
                ? Task.Run(() => FinAnalysisData.ClsProbe.LoadAsync(connStr, c.Branch)) : null;
            // The nature skill returns its raws list directly.
            var natTask = on("acc.nature") ? Task.Run(() => NatureSkillAsync(c, connStr, prm["acc.nature"], runs["acc.nature"])) : null;
            // The "sup" parameter at 0.5 or more is passed as true, bringing suppliers into the
            // card-term aging.
            var agTask = on("acc.aging")
                ? Task.Run(() => AgingCardsAsync(c, connStr, prm["acc.aging"]("sup") >= 0.5)) : null;
            // Stays null unless the tree task succeeds, and the plan and study at the end run only
            // when it is set.
            AiSkillData.TreeOut tree = null;

            AiSkillBase.Base bs = null;
            // The baseline is awaited first because aging, dead stock, price spike and low margin
            // take it as an input.
            if (baseTask != null) try
            {
                // A baseline that was computed but could not be saved is still used; only its save
                // error becomes a note.
                bs = await baseTask.ConfigureAwait(false);
                res.Base = bs.Info();
                if (!string.IsNullOrEmpty(bs.Error)) res.Notes.Add(c.L(
                    "تعذّر حفظ معتاد الشركة (يُحسب في كل تشغيل): ",
                    "Saving the company baseline failed (it is computed on every run): ") + bs.Error);
            }
            catch (Exception e)
            {
                // A broken baseline must cost its skills a note, not the run.
                bs = null;
                res.Notes.Add(c.L("تعذّر حساب معتاد الشركة، فالمهارات تعمل بالحدود الثابتة: ",
                    "The company baseline could not be computed, so the skills use the fixed limits: ") + e.Message);
            }
            // A ledger failure is put on both ledger skills, though only on those that were set to
            // run.
            if (ledTask != null) try
            {
                foreach (var kv in await ledTask.ConfigureAwait(false))
                    raws[kv.Key] = kv.Value;
            }
            catch (Exception e)
            {
                foreach (var id in new[] { "acc.unbalanced", "acc.duppay" })
                    if (on(id)) runs[id].Error = e.Message;
            }
            // The tree's raws and its TreeOut are kept apart: raws feed findings now, and tree
            // feeds the plan and study after findings are settled.
            if (treeTask != null) try
            {
                tree = await treeTask.ConfigureAwait(false);
                raws["acc.tree"] = tree.Raws;
            }
            catch (Exception e) { runs["acc.tree"].Error = e.Message; }
            if (natTask != null) try
            {
                raws["acc.nature"] = await natTask.ConfigureAwait(false);
            }
            catch (Exception e) { runs["acc.nature"].Error = e.Message; }
            // Stays null when the card aging is off or fails, and AgingSkill then receives null
            // for it.
            AiSkillData.AgOut ag = null;
            // A failure here costs only a note. The aging skill still runs on the customer rows
            // with its default rules.
            if (agTask != null) try { ag = await agTask.ConfigureAwait(false); }
                catch (Exception e)
                {
                    res.Notes.Add(c.L("تعذّر حساب الديون بمدة البطاقة، فالديون المتأخرة بالشكل الافتراضي وبلا الموردين: ",
                        "Debt ages by the card's term could not be computed, so overdue debts use the default rules without suppliers: ") + e.Message);
                }

            // A failure of the customer task marks credit, aging and every customer-sourced
            // defined skill that was on.
            if (custTask != null) try
            {
                var r = await custTask.ConfigureAwait(false);
                // A null portfolio is read as no rows, so the skills run over an empty list.
                var rows = r.Item1 != null ? r.Item1.Rows : new List<CustAnaRow>();
                if (on("acc.credit")) { raws["acc.credit"] = CreditSkill(c, rows, prm["acc.credit"]); runs["acc.credit"].Millis = r.Item2; }
                // Aging reports the portfolio time plus the card computation time when there was
                // one.
                if (on("acc.aging")) { raws["acc.aging"] = AgingSkill(c, rows, prm["acc.aging"], adaptOn("acc.aging") ? bs : null, runs["acc.aging"], ag); runs["acc.aging"].Millis = r.Item2 + (ag != null ? ag.Ms : 0); }
                foreach (var kv in defs.Where(kv => kv.Value.Source == "customers" && on(kv.Key)))
                {
                    // Each defined rule is guarded on its own, so one bad rule marks only its own
                    // skill.
                    try { raws[kv.Key] = DefinedSkill(c, kv.Value, null, rows); runs[kv.Key].Millis = r.Item2; }
                    catch (Exception e) { runs[kv.Key].Error = e.Message; }
                }
            }
            catch (Exception e)
            {
                foreach (var id in new[] { "acc.credit", "acc.aging" }.Concat(defs.Where(kv => kv.Value.Source == "customers").Select(kv => kv.Key)))
                    if (on(id)) runs[id].Error = e.Message;
            }

            if (stockTask != null) try
            {
                var r = await stockTask.ConfigureAwait(false);
                // A null stock portfolio is likewise read as no rows.
                var rows = r.Item1 != null ? r.Item1.Rows : new List<StkAnaRow>();
                if (on("stk.negative")) raws["stk.negative"] = NegativeSkill(c, rows, prm["stk.negative"]);
                if (on("stk.belowcost")) raws["stk.belowcost"] = BelowCostSkill(c, rows, prm["stk.belowcost"]);
                // When low margin is on, the baseline was requested, so bs is null here only if
                // computing it failed.
                if (on("stk.lowmargin"))
                {
                    // Low margin is measured against the company baseline only.
                    if (bs != null) raws["stk.lowmargin"] = LowMarginSkill(c, rows, prm["stk.lowmargin"], bs, runs["stk.lowmargin"]);
                    else runs["stk.lowmargin"].Error = c.L("تحتاج معتاد الشركة، وتعذّر حسابه.", "It needs the company baseline, which could not be computed.");
                }
                if (on("stk.dead")) raws["stk.dead"] = DeadSkill(c, rows, prm["stk.dead"], adaptOn("stk.dead") ? bs : null, runs["stk.dead"]);
                if (on("stk.pricespike")) raws["stk.pricespike"] = PriceSpikeSkill(c, rows, prm["stk.pricespike"], adaptOn("stk.pricespike") ? bs : null, runs["stk.pricespike"]);
                if (on("stk.reorder")) raws["stk.reorder"] = ReorderSkill(c, rows, prm["stk.reorder"]);
                // Every stock skill that ran reports the shared portfolio time, since they split
                // one query.
                foreach (var id in stockKeys) if (on(id)) runs[id].Millis = r.Item2;
                foreach (var kv in defs.Where(kv => kv.Value.Source != "customers" && on(kv.Key)))
                {
                    try { raws[kv.Key] = DefinedSkill(c, kv.Value, rows, null); runs[kv.Key].Millis = r.Item2; }
                    catch (Exception e) { runs[kv.Key].Error = e.Message; }
                }
            }
            catch (Exception e)
            {
                // A failure of the stock task marks every stock skill and non-customer defined
                // skill that was on.
                foreach (var id in stockKeys.Concat(defs.Where(kv => kv.Value.Source != "customers").Select(kv => kv.Key)))
                    if (on(id)) runs[id].Error = e.Message;
            }

            // ================================================== Adaptation ===
            // Ratings steer back. A skill counts its own useful /
            // not-important / wrong record and is re-weighted by the share that
            // were useful. Nothing in the settings changes unless the user
            // applies a suggestion.
            var bySkill = new Dictionary<string, List<KeyValuePair<string, AiSkillStore.Verdict>>>(StringComparer.OrdinalIgnoreCase);
            // Verdict keys are split at the first '|' into skill key and item key. Verdicts for a
            // skill not in runs are ignored.
            foreach (var kv in verdicts)
            {
                var sep = kv.Key.IndexOf('|');
                var sid = kv.Key.Substring(0, sep);
                if (!runs.TryGetValue(sid, out var run)) continue;
                // 1 is useful, 2 not important and 3 wrong. Any other value is counted under none
                // of them but is still kept in bySkill.
                if (kv.Value.V == 1) run.Useful++;
                else if (kv.Value.V == 2) run.NotImportant++;
                else if (kv.Value.V == 3) run.Wrong++;
                // bySkill groups each skill's verdicts by item key, and the admin suggestions read
                // them.
                if (!bySkill.TryGetValue(sid, out var lst)) { lst = new List<KeyValuePair<string, AiSkillStore.Verdict>>(); bySkill[sid] = lst; }
                lst.Add(new KeyValuePair<string, AiSkillStore.Verdict>(kv.Key.Substring(sid.Length + 1), kv.Value));
            }
            foreach (var sk in res.Skills)
            {
                // rated counts only the three known verdict values.
                var rated = sk.Useful + sk.NotImportant + sk.Wrong;
                // Laplace on the share that were useful: 1 at no record, nearing 2
                // when every rater called it useful. The factor scales a finding's
                // points, never whether it is shown.
                sk.Factor = Math.Round((sk.Useful + 1.0) / (rated + 2.0) * 2, 2);
                res.Rated += rated;
            }
            var usefulN = res.Skills.Sum(s => s.Useful);
            // Gives -1 when nothing is rated, so a percentage can be told apart from "no ratings";
            // 3 useful of 4 gives 75.
            res.UsefulPct = res.Rated > 0 ? Math.Round(usefulN * 100.0 / res.Rated, 1) : -1;

            // ================================================== Findings =====
            var found = new Dictionary<string, List<AiSkFinding>>(StringComparer.OrdinalIgnoreCase);
            // each finding by its skill and item key, so a rating can be traced
            // to the item and group it points at
            var byItem = new Dictionary<string, AiSkFinding>(StringComparer.Ordinal);
            // Turns each skill's raws into findings and applies the hide-until-moved rule to rated
            // ones.
            foreach (var run in res.Skills)
            {
                List<Raw> raws0;
                // A skill with no raws entry is skipped, so Ran, Count and Measured are set only
                // for skills whose data arrived.
                if (!raws.TryGetValue(run.Key, out raws0) || raws0 == null) continue;
                // Ran is false when an error was recorded on the skill.
                run.Ran = run.Error == null; run.Count = raws0.Count;
                run.Measured = raws0.Count(r => r.Measured);
                var found1 = new List<AiSkFinding>();
                foreach (var r in raws0)
                {
                    var f = new AiSkFinding
                    {
                        Skill = run.Key, SkillName = run.Name, Area = run.Area,
                        Sev = r.Sev, Subject = r.Subject, Code = r.Code, Text = r.Text,
                        Impact = Math.Round(r.Impact, 2), ItemKey = r.Key, Facts = r.Facts,
                        Entity = r.Entity ?? "", Group = r.Group ?? "", Measured = r.Measured, Fix = r.Fix
                    };
                    // A finding rated not important or wrong stays hidden until
                    // its impact moves.
                    if (verdicts.TryGetValue(run.Key + "|" + r.Key, out var v0) && v0.V > 0)
                    {
                        f.Verdict = v0.V; f.VerdictBy = v0.By; f.VerdictDate = v0.Dt > DateTime.MinValue ? Iso(v0.Dt) : "";
                        if (v0.V >= 2)
                        {
                            // Compares sizes, not signs, so an impact that only flips sign counts
                            // as unmoved.
                            var newImp = Math.Abs(Math.Abs(f.Impact) - Math.Abs(v0.Impact));
                            // The basis is at least 1, so a rating on a tiny or zero impact does
                            // not turn any change into a huge percentage.
                            var basis = Math.Max(Math.Abs(v0.Impact), 1.0);
                            // What was rated is shown again when it has moved by a quarter
                            // of it and by at least one whole unit.
                            if (newImp / basis * 100 >= 25 && newImp >= 1) f.Back = true; else f.Hidden = true;
                        }
                    }
                    found1.Add(f);
                    // Only the first finding for each skill and item is indexed, and findings with
                    // no item key are never indexed.
                    if (!string.IsNullOrEmpty(r.Key) && !byItem.ContainsKey(run.Key + "|" + r.Key)) byItem[run.Key + "|" + r.Key] = f;
                }
                // Findings of a skill with an error are built but not kept.
                if (run.Ran) found[run.Key] = found1;
            }

            // The ratings that say anything about an item or a group. A useful
            // rating lifts what shares its item or group; a not-important or a
            // wrong one pulls it down.
            var byEntity = new Dictionary<string, List<KeyValuePair<string, int>>>(StringComparer.Ordinal);
            var byGroup = new Dictionary<string, List<KeyValuePair<string, int>>>(StringComparer.Ordinal);
            foreach (var kv in verdicts)
            {
                // Only verdicts with a positive value steer scores.
                if (kv.Value.V <= 0) continue;
                var sid = kv.Key.Substring(0, kv.Key.IndexOf('|'));
                if (!runs.TryGetValue(sid, out var run)) continue;
                var fkv = byItem.TryGetValue(kv.Key, out var f0) ? f0 : null;
                // The entity comes from the verdict first, then from the current finding, and
                // otherwise is derived from the item key by EntityOf.
                var ent = !string.IsNullOrEmpty(kv.Value.Entity) ? kv.Value.Entity
                    : fkv != null ? fkv.Entity : EntityOf(kv.Key.Substring(sid.Length + 1));
                var grp = !string.IsNullOrEmpty(kv.Value.Group) ? kv.Value.Group
                    : fkv != null ? fkv.Group : "";
                // Each list entry pairs the full verdict key with its value, so a finding can
                // later leave out its own rating.
                if (!string.IsNullOrEmpty(ent)) Push(byEntity, ent, kv.Key, kv.Value.V);
                if (!string.IsNullOrEmpty(grp)) Push(byGroup, run.Area + "|" + grp, kv.Key, kv.Value.V);
            }

            var findings = new List<AiSkFinding>();
            foreach (var run in res.Skills)
            {
                if (!found.TryGetValue(run.Key, out var lst)) continue;
                foreach (var f in lst)
                {
                    // The same "skill|item" form the verdicts use.
                    var key = f.Skill + "|" + f.ItemKey;
                    // The ratings around a finding steer its score: another
                    // rating on the same item, or findings rated in the same
                    // group of this area.
                    double avgF = 1, badF = 1; var fwhy = new List<string>();
                    if (!string.IsNullOrEmpty(f.Entity) && byEntity.TryGetValue(f.Entity, out var eo))
                    {
                        // The finding's own rating is left out; only the others count.
                        var oth = eo.Where(z => z.Key != key).ToList();
                        // Any useful rating of the item in another skill wins, giving 1.20 even
                        // when other ratings on it are bad.
                        if (oth.Any(z => z.Value == 1)) { avgF = 1.20; fwhy.Add(c.L("قيّمتم الكيان نفسه مفيداً في مهارة أخرى", "You rated the same item useful in another skill")); }
                        else if (oth.Any(z => z.Value >= 2)) { avgF = 0.85; fwhy.Add(c.L("قيّمتم الكيان نفسه غير مهم في مهارة أخرى", "You rated the same item not important in another skill")); }
                    }
                    if (!string.IsNullOrEmpty(f.Group) && byGroup.TryGetValue(f.Area + "|" + f.Group, out var go))
                    {
                        var oth = go.Where(z => z.Key != key).ToList();
                        var us = oth.Count(z => z.Value == 1); var bad = oth.Count(z => z.Value >= 2);
                        // At least two other ratings in the group are needed before they steer
                        // anything.
                        if (us + bad >= 2)
                        {
                            // Pulled toward the group's own record, within 30% down and 40% up,
                            // so a couple of ratings steer the score without settling it on their own.
                            badF = Math.Max(0.70, Math.Min(1.40, 2.0 * (us + 1) / (us + bad + 2)));
                            // Between 0.95 and 1.05 the factor still applies, but no reason is
                            // written.
                            if (badF > 1.05) fwhy.Add(c.L("مشابهة لملاحظات قيّمتموها مفيدة (" + us + "، " + GroupName(c, f.Group) + ")",
                                "Similar to " + us + " findings you rated useful (" + GroupName(c, f.Group) + ")"));
                            else if (badF < 0.95) fwhy.Add(c.L("مشابهة لملاحظات قيّمتموها غير مهمة أو خطأ (" + bad + "، " + GroupName(c, f.Group) + ")",
                                "Similar to " + bad + " findings you rated not important or wrong (" + GroupName(c, f.Group) + ")"));
                        }
                    }
                    f.Why = string.Join(c.L("؛ ", "; "), fwhy);
                    // Weight and severity scale the points, the learning factor too,
                    // and a useful rating raises them by a quarter.
                    var sevW = f.Sev == "bad" ? 3 : (f.Sev == "warn" ? 2 : 1);
                    // For example, impact -200, weight 1 and bad give 200*3/2 = 300. With factor
                    // 1.33, a useful rating and avgF 1.2, that is 300*1.33*1.25*1.2 = 598.5.
                    f.Score = Math.Round(Math.Abs(f.Impact) * run.Weight * sevW / 2.0 * run.Factor
                        * (f.Verdict == 1 ? 1.25 : 1.0) * avgF * badF, 2);
                    // Hidden findings add nothing to the skill's impact, while findings shown
                    // again count in full.
                    if (f.Hidden) run.Hidden++; else run.Impact += Math.Abs(f.Impact);
                }
                run.Impact = Math.Round(run.Impact, 2);
                // Each skill is cut on its own, so a skill with one large finding
                // cannot crowd out another skill's from the shared page.
                var shown = lst.Where(f => !f.Hidden).OrderByDescending(f => f.Score).Take(MaxPerSkill).ToList();
                run.Shown = shown.Count;
                findings.AddRange(shown);
                // ShowHidden appends up to MaxPerSkill hidden findings per skill, and the sort
                // below puts them last.
                if (req.ShowHidden) findings.AddRange(lst.Where(f => f.Hidden).OrderByDescending(f => f.Score).Take(MaxPerSkill));
            }
            // Visible findings come first by score, then hidden ones. Ids are numbered from 1
            // after this order is set.
            findings = findings.OrderBy(f => f.Hidden ? 1 : 0).ThenByDescending(f => f.Score).ToList();
            for (var i = 0; i < findings.Count; i++) findings[i].Id = i + 1;
            res.Findings = findings;
            // The tree skill's plan reads its own shown findings, so it is built
            // only after they are settled.
            if (tree != null)
            {
                // Only the tree skill's visible findings, before the per-skill cut, feed its plan
                // and study.
                var others = found.TryGetValue("acc.tree", out var tv) ? tv.Where(f => !f.Hidden).ToList() : new List<AiSkFinding>();
                TreePlan(c, runs["acc.tree"], tree, others);
                // A probe that failed leaves the study without a classification.
                FinAnalysisData.ClsProbe probe = null;
                // Awaited only here, after the findings are settled; a failure leaves probe null
                // for the study.
                try { if (probeTask != null) probe = await probeTask.ConfigureAwait(false); }
                catch (Exception e)
                {
                    res.Notes.Add(c.L("تعذّرت قراءة تصنيف التحليل المالي لدراسة الشجرة: ",
                        "Reading the financial analysis classification for the tree study failed: ") + e.Message);
                }
                // The study is a second opinion and must never cost the report
                // its findings.
                try { TreeStudy(c, runs["acc.tree"], tree, others, probe); }
                catch (Exception e)
                {
                    res.Notes.Add(c.L("تعذّرت دراسة حالة الشجرة: ", "The tree study failed: ") + e.Message);
                }
            }

            var ran = res.Skills.Where(s => s.Ran).ToList();
            // Total counts every visible finding, not only those within the per-skill cut.
            res.Total = res.Skills.Sum(s => s.Count - s.Hidden);
            res.Hidden = res.Skills.Sum(s => s.Hidden);
            // The severity counts read found, so they can exceed what res.Findings shows.
            var shown2 = found.Values.SelectMany(l => l).Where(f => !f.Hidden).ToList();
            res.Critical = shown2.Count(f => f.Sev == "bad");
            res.Warnings = shown2.Count(f => f.Sev == "warn");
            res.Infos = shown2.Count(f => f.Sev == "info");
            // Area impact sums only skills that ran, rounded at each level.
            res.AccImpact = Math.Round(ran.Where(s => s.Area == "acc").Sum(s => s.Impact), 2);
            res.StockImpact = Math.Round(ran.Where(s => s.Area == "stock").Sum(s => s.Impact), 2);
            res.Impact = Math.Round(res.AccImpact + res.StockImpact, 2);
            res.SkillsEnabled = res.Skills.Count(s => s.Enabled && s.Allowed);
            res.SkillsRun = res.Skills.Count(s => s.Ran);
            foreach (var f in res.Skills.Where(s => s.Error != null)) res.Notes.Add(f.Name + ": " + f.Error);
            // Whether each run's normal actually steered something.
            foreach (var run in res.Skills) run.Adaptive = run.Ran && run.Key == "acc.duppay" ? prm[run.Key]("recur") >= 1
                : run.Ran && (run.Key == "stk.lowmargin" || prm[run.Key]("adapt") >= 0.5) && bs != null && adaptOn(run.Key);
            // Only someone allowed to change the skills is shown the suggestions.
            if (req.IsAdmin && res.Store)
            {
                // Suggestions are made only for shipped skills that have at least one verdict;
                // defined skills never get one.
                foreach (var sk in Catalog)
                {
                    var run = runs[sk.Key];
                    if (!bySkill.TryGetValue(sk.Key, out var rated)) continue;
                    // A skill that did not run is given an empty findings list.
                    found.TryGetValue(sk.Key, out var fs);
                    run.Suggest = SuggestFor(c, sk, run, rated, fs ?? new List<AiSkFinding>());
                }
            }

            // Taken before tracking so the logged result has a time, and set again at the end to
            // include tracking.
            res.Millis = sw.ElapsedMilliseconds;
            if (res.Store && !req.NoTrack)
            {
                try
                {
                    // The settings a skill actually ran with, so the next run's
                    // comparison can say what its configuration changed as well
                    // as what the data did. Format v2.
                    var cfgSig = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // For example, an adaptive skill with min 5 and adapt 1 gives
                    // "2|a|min=5;adapt=1". The "R" format in the invariant culture writes each
                    // value the same way on every machine.
                    foreach (var k in found.Keys)
                        cfgSig[k] = runs[k].Defined && defs.ContainsKey(k) ? "2|d|" + DefSig(defs[k])
                            : "2|" + (runs[k].Adaptive ? "a" : "f") + "|" + string.Join(";",
                                 runs[k].Params.Select(p => p.Key + "=" + p.Value.ToString("R", CultureInfo.InvariantCulture)));
                    await AiSkillTrack.ApplyAsync(connStr, c.Branch, c.From, c.To, userId, userName,
                        found, cfgSig, runs, res, ar).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Tracked is cleared so the reading below does not claim a logged run or
                    // comparison.
                    res.Tracked = false;
                    res.Notes.Add(c.L("تعذّر تحديث سجل التشغيل: ", "Updating the run log failed: ") + e.Message);
                }
            }

            // The first reading line picks one of three cases: nothing ran, nothing was found, or
            // the counts.
            if (res.SkillsRun == 0) res.Reading.Add(c.L("لم تعمل أي مهارة: كلها موقوفة أو خارج صلاحيتك.",
                "No skill ran: all are disabled or outside your permissions."));
            else if (res.Total == 0) res.Reading.Add(c.L("عملت " + SkillsAr(res.SkillsRun) + " ولم تجد أي ملاحظة في الفترة.",
                res.SkillsRun + " skills ran and found nothing in the period."));
            else
            {
                res.Reading.Add(c.L("عملت " + SkillsAr(res.SkillsRun) + " ووجدت " + NotesAr(res.Total) + "، منها " + N0(res.Critical) + " مهمة و" + N0(res.Warnings) + " تنبيه.",
                    res.SkillsRun + " skills ran and found " + N0(res.Total) + " findings: " + N0(res.Critical) + " critical and " + N0(res.Warnings) + " warnings."));
                // Names the top three skills by impact times weight times learning factor, among
                // those with visible findings.
                foreach (var r in ran.Where(s => s.Count - s.Hidden > 0).OrderByDescending(s => s.Impact * s.Weight * s.Factor).Take(3))
                    res.Reading.Add(c.L(r.Name + ": " + NotesAr(r.Count - r.Hidden) + "، " + r.ImpactName + " " + N0(r.Impact) + ".",
                        r.Name + ": " + N0(r.Count - r.Hidden) + " findings, " + r.ImpactName.ToLowerInvariant() + " " + N0(r.Impact) + "."));
            }
            // The tree's health line is added only when it ran, and the plan hint only when the
            // plan holds something other than tips.
            var tr0 = runs["acc.tree"];
            if (tr0.Ran && !string.IsNullOrEmpty(tr0.Health))
            {
                if (tr0.Plan.Any(p => p.Sev != "tip"))
                    res.Reading.Add(c.L(tr0.Health + " ومقترح تحسينها مرتّب بالأولوية في بطاقة «مقترح التحسين».",
                        tr0.Health + " Its improvement plan, in priority order, is on the «Improvement plan» card."));
            }
            // With a previous run, the new, resolved, total and impact changes are given; with
            // none, this run is named the first logged one.
            if (res.Tracked && res.Compare != null) res.Reading.Add(c.L(
                "مقارنةً بتشغيل " + Ltr(res.Compare.Date) + ": الجديدة " + N0(res.New) + "، والمحلولة " + N0(res.Gone) + "، والملاحظات من " + N0(res.Compare.Total) + " إلى " + N0(res.Total) + "، والأثر من " + N0(res.Compare.Impact) + " إلى " + N0(res.Impact) + ".",
                "Compared with the run of " + res.Compare.Date + ": " + N0(res.New) + " new and " + N0(res.Gone) + " resolved; findings went from " + N0(res.Compare.Total) + " to " + N0(res.Total) + " and the impact from " + N0(res.Compare.Impact) + " to " + N0(res.Impact) + "."));
            else if (res.Tracked) res.Reading.Add(c.L("هذا أول تشغيل مسجّل لهذه الفترة وهذا الفرع، والتشغيلات القادمة تُقارن به (الجديد والمستمر والمحلول).",
                "This is the first logged run for this period and branch; later runs are compared with it (new, ongoing and resolved)."));
            if (bs != null)
            {
                // Only adaptive skills are summed, matching what the baseline actually steered.
                var meas = ran.Where(s => s.Adaptive).Sum(s => s.Measured);
                // The findings the fixed limits would have shown, now left out
                // because the item is normal for the company.
                var off = ran.Where(s => s.Adaptive).Sum(s => s.Excluded);
                res.Reading.Add(c.L("المعتاد من بيانات الشركة نفسها" + (bs.DataFrom.HasValue ? " منذ " + Ltr(Iso(bs.DataFrom.Value)) : "") + " (" + MonthsAr(bs.Months) + "): قيست به " + NotesAr(meas)
                    + (off > 0 ? "، واستُبعدت " + N0(off) + " كانت الحدود الثابتة ستعرضها وهي طبيعية لعنصرها" : "") + ".",
                    "The normal comes from the company's own data" + (bs.DataFrom.HasValue ? " since " + Iso(bs.DataFrom.Value) : "") + " (" + bs.Months + " months): " + N0(meas) + " findings were measured against it"
                    + (off > 0 ? ", and " + N0(off) + " that the fixed limits would show were left out as normal for their item" : "") + "."));
            }
            // Excluded on duplicate payments counts the pairs set aside as recurring or same-day
            // cheque batches.
            var dup0 = runs["acc.duppay"].Ran ? runs["acc.duppay"].Excluded : 0;
            if (dup0 > 0) res.Reading.Add(c.L("استُبعد من «الدفعات المكررة» " + PairsAr(dup0) + " لأنها دفعات دورية بإيقاع ثابت أو دفعة شيكات في يوم واحد.",
                N0(dup0) + " pairs were left out of duplicate payments as recurring payments on a steady rhythm or a batch of cheques on one day."));
            // The 25% here matches the threshold used when hiding rated findings.
            if (res.Hidden > 0) res.Reading.Add(c.L("أخفت تقييماتكم " + NotesAr(res.Hidden) + " (غير مهمة أو خطأ)، وتعود الملاحظة إن تغيّر أثرها " + N0(25d) + "% أو أكثر.",
                "Your ratings hid " + N0(res.Hidden) + " findings (not important or wrong); a finding returns if its impact moves by " + N0(25d) + "% or more."));
            var sugN = res.Skills.Count(s => s.Suggest != null);
            // The Arabic text picks dual and singular forms for two and one; the English uses one
            // form for all counts.
            if (sugN > 0) res.Reading.Add(c.L("من تقييماتكم " + (sugN == 2 ? "اقتراحان" : sugN == 1 ? "اقتراح واحد" : sugN + " اقتراحات") + " لضبط المهارات (في بطاقاتها)، ولا يتغيّر شيء إلا إذا طبّقتموه.",
                "Your ratings give " + sugN + " suggestion(s) to tune the skills (on their cards); nothing changes unless you apply it."));

            // Ok is set only on reaching the end.
            res.Ok = true; res.Millis = sw.ElapsedMilliseconds;
            return res;
        }
    }
}
