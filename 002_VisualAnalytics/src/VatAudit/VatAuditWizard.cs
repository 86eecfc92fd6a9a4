/*
 * Drives a per-period, step-by-step review of VAT readiness results and keeps its progress in one
 * database row per period. Run computes fresh readiness items, loads or starts the saved run, lets
 * Apply carry out one action, and stores the run only when it is new or the action succeeded.
 * Apply and Build are pure over their inputs: Build maps each readiness item into a check step,
 * overlays saved skips and step marks, and derives counts, statuses, locks and approval staleness.
 * Because the state is rebuilt from current readiness on every call, skips and approvals are
 * compared against live figures each time.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// The return-preparation wizard of one period: the readiness items grouped into numbered
    /// steps, walked through, checked, skipped with a reason, then approved. One run per period
    /// is kept in tblVatAuditWiz (the WizSaved state as JSON), created on first use.
    /// </summary>
    public static class VatAuditWizard
    {
        /// <summary>
        /// Also forms the constraint names in the DDL below, so renaming it changes those names
        /// too.
        /// </summary>
        public const string Table = "tblVatAuditWiz";
        /// <summary>
        /// Tolerance for comparing money figures: a skip given at 100.000 still holds at 100.004
        /// (difference 0.004), but not at 100.006 (difference 0.006 ≥ 0.005).
        /// </summary>
        private const decimal Eps = 0.005m;
        /// <summary>
        /// Invariant-culture stamp format for the start, skip and approval times and the checked
        /// time shown.
        /// </summary>
        private const string Stamp = "yyyy-MM-dd HH:mm";

        /// <summary>The check steps by key, with the readiness item codes each holds. Approval is the step after them.</summary>
        private static readonly string[][] StepCodes =
        {
            new[] { "sales", "diff", "notacc", "held", "amtdiff", "dupinv", "parse", "hdr", "dupuuid", "excluded" },
            new[] { "checks", "datediff", "late", "buyer", "simpbuyer", "icv", "future", "maybelate" },
            new[] { "entries", "entcls", "itmcls" },
            new[] { "buys", "buytrn", "buynum", "buyrate", "buysame", "buyforeign" },
            new[] { "prev", "snapchg", "snapnone", "reviewed" },
        };

        /// <summary>
        /// Picks the first text when ar is true and the second otherwise; every user-facing string
        /// goes through here.
        /// </summary>
        private static string L(bool ar, string a, string e) { return ar ? a : e; }

        /// <summary>
        /// The default branch covers "approve" and any key not listed.
        /// </summary>
        private static string StepTitle(string key, bool ar)
        {
            switch (key)
            {
                case "sales": return L(ar, "المبيعات المرفوعة والدفاتر", "Uploaded sales and the books");
                case "checks": return L(ar, "فحوص الفواتير", "Invoice checks");
                case "entries": return L(ar, "القيود والمواد", "Journal entries and items");
                case "buys": return L(ar, "المشتريات", "Purchases");
                case "prev": return L(ar, "الفترات السابقة", "Earlier periods");
                default: return L(ar, "الاعتماد", "Approval");
            }
        }

        private static string StepHint(string key, bool ar)
        {
            // Every key other than "approve" gets the same check-step hint.
            return key == "approve"
                ? L(ar, "راجع فحوص التماسك وأرقام الإقرار ثم اعتمده.", "Read the self checks and the return's figures, then approve it.")
                : L(ar, "عالج الأخطاء أو تخطَّها بسبب قبل المتابعة.", "Resolve the errors, or skip them with a reason, before going on.");
        }

        public static string StatusName(int status, bool ar)
        {
            // Status 2 has errors, 1 has warnings only, and any other value reads as ready; Build
            // sets statuses to 0, 1 or 2.
            return status == 2 ? L(ar, "أخطاء", "Errors") : status == 1 ? L(ar, "تنبيهات", "Warnings") : L(ar, "جاهز", "Ready");
        }

        /// <summary>
        /// Readiness is recomputed on every call, so all counts, statuses and staleness reflect the
        /// current data and not the figures at the time of the last save.
        /// </summary>
        public static WizState Run(string cs, DateTime from, DateTime toExclusive, ICollection<string> allowedTrns,
            int threshold, bool ar, WizAction action, VatIncl incl)
        {
            var sw = Stopwatch.StartNew();
            // Readiness runs before the connection opens, so its time is included in Ms but it
            // holds no wizard connection.
            var ready = VatAuditReadiness.Run(cs, from, toExclusive, allowedTrns, threshold, ar, incl);
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // Creates the table if absent before any read, so the first call for a new
                // database works.
                Ensure(cn);
                var saved = Load(cn, from, toExclusive);
                bool fresh = saved == null;
                // A new run is only kept in memory here; it is written below even when the action
                // is "load" or refused, so the first visit always creates the row.
                if (fresh) saved = new WizSaved { Started = DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture), StartedBy = action.User ?? "" };
                bool changed;
                var st = Apply(ready, saved, action, ar, out changed);
                // Both the state and the saved object take the id returned by Save, so the JSON
                // written next time also carries it.
                if (fresh || changed) st.RunId = saved.RunId = Save(cn, from, toExclusive, saved);
                st.Ms = sw.ElapsedMilliseconds;
                return st;
            }
        }

        /// <summary>Applies the action to the saved run over the readiness results and gives the state; changed when the run must be stored.</summary>
        internal static WizState Apply(VatReadiness ready, WizSaved saved, WizAction action, bool ar, out bool changed)
        {
            changed = false;
            string kind = string.IsNullOrWhiteSpace(action.Kind) ? "load" : action.Kind;
            // The state before the action is built first: refusals return it unchanged with
            // changed still false, so nothing is saved.
            var st = Build(ready, saved, action, ar);
            // The saved step is clamped to 1..step count in case the stored value is zero or
            // exceeds the steps now defined.
            int cur = Math.Max(1, Math.Min(saved.CurStep, st.Steps.Count));
            // A non-positive action.Step means the current step; n may still be out of range,
            // which leaves step null.
            int n = action.Step > 0 ? action.Step : cur;
            WizStep step = n >= 1 && n <= st.Steps.Count ? st.Steps[n - 1] : null;
            // The item is searched across all steps case-insensitively, matching the
            // case-insensitive Skips dictionary Load builds.
            WizItem item = action.Code == null ? null : st.Steps.SelectMany(s => s.Items).FirstOrDefault(i => string.Equals(i.Code, action.Code, StringComparison.OrdinalIgnoreCase));
            string now = DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture);
            string reason = (action.Reason ?? "").Trim();
            switch (kind)
            {
                case "load":
                    return st;
                case "next":
                    // Only errors on the current step block moving on; warnings do not.
                    if (st.Steps[cur - 1].Errors > 0)
                        return Refuse(st, 4, L(ar, "عالج أخطاء هذه الخطوة أو تخطَّها بسبب أولاً.", "Resolve this step's errors, or skip them with a reason, first."));
                    // Moved is recorded on the step being left, before CurStep advances.
                    StepOf(saved, cur).Moved = true;
                    // On the last step (approval) "next" stays there, while MaxStep still only
                    // ever grows.
                    saved.CurStep = Math.Min(cur + 1, st.Steps.Count);
                    saved.MaxStep = Math.Max(saved.MaxStep, saved.CurStep);
                    break;
                case "prev":
                    // Going back is never refused and never changes MaxStep.
                    saved.CurStep = Math.Max(1, cur - 1);
                    break;
                case "go":
                    // Any step up to the furthest reached may be revisited, including ones before
                    // steps that now have errors.
                    if (step == null || n > saved.MaxStep)
                        return Refuse(st, 1, L(ar, "لا يمكن الانتقال إلى هذه الخطوة بعد.", "This step cannot be reached yet."));
                    saved.CurStep = n;
                    break;
                case "check":
                    if (step == null) return Refuse(st, 1, L(ar, "خطوة غير معروفة.", "Unknown step."));
                    var ss = StepOf(saved, n);
                    // Stores the step's status as computed now, with the time and user; Build
                    // later shows only the time and user.
                    ss.Status = step.Status; ss.Checked = DateTime.Now; ss.By = action.User ?? "";
                    break;
                case "skip":
                    // Only items with severity 1 or 2 can be skipped; errors need a reason, and
                    // AdminOnly items need action.Admin.
                    if (item == null || !item.CanSkip)
                        return Refuse(st, 1, L(ar, "هذا البند لا يُتخطّى.", "This item cannot be skipped."));
                    if (item.AdminSkip && !action.Admin)
                        return Refuse(st, 2, L(ar, "تخطّي هذا البند للمدير وحده.", "Only the administrator can skip this item."));
                    if (item.NeedReason && reason.Length == 0)
                        return Refuse(st, 3, L(ar, "اكتب سبب تخطّي هذا البند.", "Write the reason for skipping this item."));
                    // The count and amount are kept so Build can mark the skip stale when the
                    // item's figures later change; a second skip of the same code replaces the
                    // first.
                    saved.Skips[item.Code] = new WizSkip { Count = item.Count, Amount = item.Amount, Reason = reason, User = action.User ?? "", At = now };
                    break;
                case "unskip":
                    // Remove returns false when no skip exists for the code, which is refused like
                    // an unknown code.
                    if (item == null || !saved.Skips.Remove(item.Code))
                        return Refuse(st, 1, L(ar, "هذا البند غير متخطّى.", "This item is not skipped."));
                    break;
                case "approve":
                    if (!action.CanApprove)
                        return Refuse(st, 2, L(ar, "ليست لديك صلاحية اعتماد الإقرار.", "You have no right to approve the return."));
                    // Errors covered by a current skip are not open, so they do not block
                    // approval.
                    if (st.Steps.Any(s => s.Errors > 0))
                        return Refuse(st, 4, L(ar, "بقيت أخطاء مفتوحة: عالجها أو تخطَّها بسبب قبل الاعتماد.", "Errors are still open: resolve them, or skip them with a reason, before approving."));
                    var t = ready.Totals;
                    saved.Approved = now; saved.ApprovedBy = action.User ?? ""; saved.ApproveNote = reason;
                    // The totals at approval are stored so Build can report when the live figures
                    // drift from them.
                    saved.AOut = t.OutVat; saved.AIn = t.InVat; saved.ANet = t.NetVat; saved.APrev = t.PrevAdj;
                    break;
                case "reopen":
                    if (!action.CanApprove)
                        return Refuse(st, 2, L(ar, "ليست لديك صلاحية إعادة فتح الإقرار.", "You have no right to reopen the return."));
                    // Clears the approval and its snapshot; skips, step marks and progress are
                    // kept.
                    saved.Approved = saved.ApprovedBy = saved.ApproveNote = null;
                    saved.AOut = saved.AIn = saved.ANet = saved.APrev = null;
                    break;
                default:
                    return Refuse(st, 1, L(ar, "طلب غير صحيح.", "Invalid request."));
            }
            // Every successful action rebuilds the state from the updated saved run and marks it
            // for saving.
            changed = true;
            return Build(ready, saved, action, ar);
        }

        /// <summary>
        /// Sets the refusal code and message on the already built state and returns it; the saved
        /// run is left untouched.
        /// </summary>
        private static WizState Refuse(WizState st, int code, string message) { st.Code = code; st.Message = message; return st; }

        private static WizStepSaved StepOf(WizSaved saved, int no)
        {
            WizStepSaved s;
            // Creates the saved entry for a step on first use, so step marks exist only for steps
            // acted on.
            if (!saved.Steps.TryGetValue(no, out s)) saved.Steps[no] = s = new WizStepSaved();
            return s;
        }

        /// <summary>
        /// The resulting step list always has StepCodes.Length check steps plus a final approval
        /// step; with the five keys above that is six steps.
        /// </summary>
        private static WizState Build(VatReadiness ready, WizSaved saved, WizAction action, bool ar)
        {
            var st = new WizState
            {
                From = ready.From, To = ready.To, RunId = saved.RunId, Started = saved.Started, StartedBy = saved.StartedBy,
                Totals = ready.Totals, SelfChecks = ready.SelfChecks, IsAdmin = action.Admin, CheckSteps = StepCodes.Length,
                NetWithPrev = ready.Totals.NetVat + ready.Totals.PrevAdj,
                PrevCorrectable = Math.Abs(ready.Totals.PrevAdj) < VatAuditSnap.CorrectionLimit
            };
            for (int i = 0; i <= StepCodes.Length; i++)
            {
                string key = i < StepCodes.Length ? StepCodes[i][0] : "approve";
                st.Steps.Add(new WizStep { No = i + 1, Key = key, Title = StepTitle(key, ar), Hint = StepHint(key, ar) });
            }
            foreach (var it in ready.Items)
            {
                // The first entry of each StepCodes row is the step key, so only the rest are
                // matched against item codes.
                int si = Array.FindIndex(StepCodes, c => c.Skip(1).Contains(it.Code));
                // Only severity 1 (error) and 2 (warning) items count as open; other severities
                // are shown but never open or skippable.
                bool open = it.Severity == 1 || it.Severity == 2;
                var w = new WizItem
                {
                    Code = it.Code, Severity = it.Severity, Title = it.Title, Count = it.Count, Amount = it.Amount, Tab = it.Tab,
                    Filter = it.Filter, AdminOnly = it.AdminOnly, Advice = it.Advice,
                    CanSkip = open, NeedReason = it.Severity == 1, AdminSkip = open && it.AdminOnly, Open = open
                };
                WizSkip sk;
                // A skip makes the item closed until its figures move, when Stale reopens it with
                // the skip still attached.
                if (open && saved.Skips.TryGetValue(it.Code, out sk))
                {
                    // A skip covers the figures it was given for; once they change the item is open again.
                    sk.Stale = sk.Count != it.Count || Math.Abs((sk.Amount ?? 0m) - (it.Amount ?? 0m)) >= Eps;
                    w.Skip = sk;
                    w.Open = sk.Stale;
                }
                // An item whose code is in no row goes to the last check step, not to the approval
                // step.
                st.Steps[si < 0 ? StepCodes.Length - 1 : si].Items.Add(w);
            }
            foreach (var s in st.Steps)
            {
                // Errors and warnings count only open items, so a step whose issues are all
                // validly skipped gets status 0.
                s.Errors = s.Items.Count(i => i.Open && i.Severity == 1);
                s.Warnings = s.Items.Count(i => i.Open && i.Severity == 2);
                s.Skipped = s.Items.Count(i => i.Skip != null && !i.Skip.Stale);
                s.Status = s.Errors > 0 ? 2 : s.Warnings > 0 ? 1 : 0;
                s.StatusName = StatusName(s.Status, ar);
                // Steps beyond the furthest step reached are locked; a run with MaxStep 0 has
                // every step locked.
                s.Locked = s.No > saved.MaxStep;
                WizStepSaved ss;
                if (saved.Steps.TryGetValue(s.No, out ss))
                {
                    s.Moved = ss.Moved;
                    // DateTime.MinValue means the step was never checked, because only "check"
                    // sets Checked.
                    if (ss.Checked != DateTime.MinValue) { s.Checked = ss.Checked.ToString(Stamp, CultureInfo.InvariantCulture); s.CheckedBy = ss.By; }
                }
            }
            st.CurStep = Math.Max(1, Math.Min(saved.CurStep, st.Steps.Count));
            // MaxStep is raised to at least the current step, so the state never shows the current
            // step as beyond the furthest reached.
            st.MaxStep = Math.Max(st.CurStep, Math.Min(saved.MaxStep, st.Steps.Count));
            // Counts ready check steps only; the approval step, which holds no items, is left out.
            st.Complete = st.Steps.Take(StepCodes.Length).Count(s => s.Status == 0);
            st.Approved = saved.Approved != null;
            if (st.Approved)
            {
                st.ApprovedAt = saved.Approved; st.ApprovedBy = saved.ApprovedBy; st.ApproveNote = saved.ApproveNote;
                st.ApprovedOutVat = saved.AOut; st.ApprovedInVat = saved.AIn; st.ApprovedNetVat = saved.ANet; st.ApprovedPrevAdj = saved.APrev;
                var t = ready.Totals;
                var why = new List<string>();
                // Adds one line per figure that moved by at least Eps since approval, with old and
                // new values in N2 form; a missing snapshot value counts as 0.
                Action<decimal?, decimal, string, string> cmp = (was, now, a, e) =>
                {
                    if (Math.Abs((was ?? 0m) - now) >= Eps)
                        why.Add(L(ar, a, e) + ": " + (was ?? 0m).ToString("N2", CultureInfo.InvariantCulture) + " → " + now.ToString("N2", CultureInfo.InvariantCulture));
                };
                cmp(saved.AOut, t.OutVat, "ضريبة المخرجات", "Output VAT");
                cmp(saved.AIn, t.InVat, "ضريبة المدخلات", "Input VAT");
                cmp(saved.ANet, t.NetVat, "صافي الضريبة", "Net VAT");
                cmp(saved.APrev, t.PrevAdj, "تصحيح الفترات السابقة", "Earlier periods' correction");
                st.ApprovedStale = why.Count > 0;
                if (st.ApprovedStale)
                    st.StaleWhy = L(ar, "تغيّرت الأرقام بعد الاعتماد: ", "The figures changed after approval: ") + string.Join("; ", why);
            }
            // Mirrors the "approve" checks in Apply and also requires that the run is not already
            // approved.
            st.CanApprove = action.CanApprove && !st.Approved && st.Steps.All(s => s.Errors == 0);
            return st;
        }

        /// <summary>
        /// Creates the wizard table when it does not exist; the unique constraint on the period is
        /// what keeps one run per period.
        /// </summary>
        private static void Ensure(SqlConnection cn)
        {
            try
            {
                string sql = "IF OBJECT_ID(N'dbo." + Table + "', N'U') IS NULL "
                    + "CREATE TABLE dbo." + Table + " ("
                    + "RunId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_" + Table + " PRIMARY KEY,"
                    + " PFrom date NOT NULL, PToEx date NOT NULL, State nvarchar(max) NOT NULL,"
                    + " Saved datetime NOT NULL CONSTRAINT DF_" + Table + "_Saved DEFAULT (GETDATE()),"
                    + " CONSTRAINT UQ_" + Table + "_Period UNIQUE (PFrom, PToEx))";
                // A SqlException with one of the three listed numbers is ignored; any other error
                // propagates to Run.
                using (var c = new SqlCommand(sql, cn) { CommandTimeout = 60 }) c.ExecuteNonQuery();
            }
            catch (SqlException e) when (e.Number == 2714 || e.Number == 1913 || e.Number == 2627) { }
        }

        /// <summary>
        /// Returns null when the period has no row, which Run treats as a fresh run.
        /// </summary>
        private static WizSaved Load(SqlConnection cn, DateTime from, DateTime toExclusive)
        {
            using (var c = new SqlCommand("SELECT RunId, State FROM dbo." + Table + " WHERE PFrom = @f AND PToEx = @t", cn))
            {
                c.Parameters.AddWithValue("@f", from.Date);
                c.Parameters.AddWithValue("@t", toExclusive.Date);
                using (var r = c.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    // Null JSON still yields an empty run, so a row always loads.
                    var s = JsonConvert.DeserializeObject<WizSaved>(r.GetString(1)) ?? new WizSaved();
                    // The identity column is authoritative over any RunId inside the JSON.
                    s.RunId = r.GetInt32(0);
                    // The skip map is rebuilt with a case-insensitive comparer, which the
                    // deserialized dictionary would not have, and an absent map becomes empty.
                    s.Skips = new Dictionary<string, WizSkip>(s.Skips ?? new Dictionary<string, WizSkip>(), StringComparer.OrdinalIgnoreCase);
                    return s;
                }
            }
        }

        /// <summary>
        /// Upserts the run for the period and returns its identity, in one batch on the same
        /// connection.
        /// </summary>
        private static int Save(SqlConnection cn, DateTime from, DateTime toExclusive, WizSaved s)
        {
            // The update matches by period dates; only when it touched no row is a new row
            // inserted, and the final select reads back the id either way.
            string sql = "UPDATE dbo." + Table + " SET State = @s, Saved = GETDATE() WHERE PFrom = @f AND PToEx = @t; "
                + "IF @@ROWCOUNT = 0 INSERT INTO dbo." + Table + " (PFrom, PToEx, State) VALUES (@f, @t, @s); "
                + "SELECT RunId FROM dbo." + Table + " WHERE PFrom = @f AND PToEx = @t";
            using (var c = new SqlCommand(sql, cn))
            {
                c.Parameters.AddWithValue("@f", from.Date);
                c.Parameters.AddWithValue("@t", toExclusive.Date);
                c.Parameters.AddWithValue("@s", JsonConvert.SerializeObject(s));
                return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }
    }
}
