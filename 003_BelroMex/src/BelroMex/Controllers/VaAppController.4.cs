/*
 * Serves the Z-file case desk and the before-sending checks. Each action hands a lambda to Run,
 * which passes in the session, the data context and an Arabic flag; that flag picks the Arabic or
 * English message in every reply. The case actions for reconciling, replying and Excel export all
 * go through RunCaseAsync. RunCaseAsync loads the case, settles the column mapping, checks it,
 * waits on the documents index, then parses and reconciles the sheets on a background thread. The
 * pre-check actions validate a period and tolerance, then check or hold invoices through
 * VatPreHold. The buyer actions read or save an invoice's buyer details and recheck it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Visual.Analytics.VatAudit;
using BelroMex.Data;

namespace BelroMex.Controllers
{
    public partial class VaAppController
    {
        /// <summary>Load a Z-file case, check its column mapping and reconcile its rows with the invoices.</summary>
        private static async Task<CaseRun> RunCaseAsync(VatAuditData.Ctx c, int id, FileMapping m, bool ar)
        {
            // Callers test Gone first (case or its sheets missing), then Error; only when both are
            // clear is Result safe to use. A refused reconciliation sets both Result and Error.
            var run = new CaseRun();
            // Blocking data calls run on the thread pool. ConfigureAwait(false) lets each
            // continuation resume without the captured request context.
            run.Case = await Task.Run(() => VatAuditCases.Get(c.Cs, id)).ConfigureAwait(false);
            if (run.Case == null)
            {
                run.Gone = true;
                return run;
            }
            // A mapping posted by the page wins. Otherwise the mapping stored on the case is
            // parsed, and null there means the file was never mapped.
            run.Map = m ?? VatAuditCases.ParseMap(run.Case.Map);
            if (run.Map == null)
            {
                run.Error = ar ? "طابق ملف الهيئة أولاً." : "Reconcile the ZATCA file first.";
                return run;
            }
            // A negative index means the column was not chosen. Rows need a UUID or a document
            // number column to be matched to invoices.
            if (run.Map.Uuid < 0 && run.Map.Number < 0)
            {
                run.Error = ar ? "حدد عمود المعرّف الفريد (UUID) أو رقم المستند." : "Choose the UUID column or the document number column.";
                return run;
            }
            // At least one amount column must be chosen, or no row would carry a figure to
            // compare.
            if (run.Map.Vat < 0 && run.Map.Total < 0 && run.Map.Net < 0)
            {
                run.Error = ar ? "حدد عمود الضريبة أو المبلغ." : "Choose the VAT or amount column.";
                return run;
            }
            // Reconciling is refused while the uploaded documents index is still incomplete,
            // rather than running against partial data.
            var index = await Task.Run(() => VatAuditIndex.Status(c.Cs)).ConfigureAwait(false);
            if (!index.Done)
            {
                run.Error = ar ? "فهرس المستندات المرفوعة لم يكتمل بعد، فالمطابقة تنتظره (افتح «الإقرار الجديد» ليُبنى)." : "The uploaded documents index is not complete yet, so reconciling waits for it (open «New return» to build it).";
                return run;
            }
            var cs = c.Cs;
            var allowed = c.Allowed;
            var map = run.Map;
            var fileName = run.Case.FileName;
            run.Result = await Task.Run(() =>
            {
                // A null from CaseSheets makes the lambda return null, which is reported below as
                // a gone case.
                var sheets = CaseSheets(c, id, fileName);
                if (sheets == null) return null;
                var rows = VatAuditRecon.ParseRows(sheets, map);
                // An out-of-range sheet index gives an empty sheet name: with two sheets, Sheet =
                // 2 passes "".
                var sheetName = map.Sheet >= 0 && map.Sheet < sheets.Count ? sheets[map.Sheet].Name : "";
                return VatAuditRecon.Reconcile(cs, rows, allowed, sheetName);
            }).ConfigureAwait(false);
            if (run.Result == null)
            {
                run.Gone = true;
                return run;
            }
            var sum = run.Result.Summary;
            // A refused summary still leaves Result set, so CaseRecon can report the refused flag
            // alongside the message.
            if (sum.Refused)
                run.Error = ar ? sum.RefusedAr : sum.RefusedEn;
            return run;
        }

        /// <summary>Reconcile one uploaded ZATCA file with the invoices. save = store the result.</summary>
        [HttpPost]
        public Task<ActionResult> CaseRecon(int id, bool save = false,
            int sheet = 0, int header = -1, int uuid = -2,
            int number = -1, int date = -1, int type = -1, int net = -1,
            int vat = -1, int total = -1, int status = -1, int seller = -1)
            => Run("CaseRecon", false, true, async (s, c, ar) =>
        {
            // The uuid default of -2 differs from the -1 used for "not chosen". When the page
            // posts no uuid, map stays null and the stored mapping is used. Any other value builds
            // a new mapping from the posted fields, where -1 leaves a column unchosen.
            var map = uuid == -2 ? null : new FileMapping
            {
                Sheet = sheet, HeaderRow = header, Uuid = uuid, Number = number, Date = date,
                Type = type, Net = net, Vat = vat, Total = total, Status = status, Seller = seller,
            };
            CaseRun run;
            // A NotSupportedException raised while loading or reading the case becomes the
            // XlsMessage reply instead of failing the request.
            try { run = await RunCaseAsync(c, id, map, ar).ConfigureAwait(false); }
            catch (NotSupportedException) { return Json(new { ok = false, message = XlsMessage(ar) }); }
            if (run.Gone) return NoCase(ar);
            // The error reply carries the case and the refused flag. Refused is true only when a
            // result exists and its summary was refused.
            if (run.Error != null)
                return Json(new { ok = false, refused = run.Result != null && run.Result.Summary.Refused, message = run.Error, @case = run.Case });

            var advice = VatAuditReply.Advise(run.Result.Summary);
            var c2 = run.Case;
            // On save, the mapping, summary and advice code are stored, then the case is read back
            // so the reply shows its stored state. If the read-back returns null, the case loaded
            // earlier is kept.
            if (save)
            {
                var user = s.UserName ?? "";
                await Task.Run(() => VatAuditCases.SaveRecon(c.Cs, id, run.Map, run.Result.Summary, advice.Code, user)).ConfigureAwait(false);
                var saved = await Task.Run(() => VatAuditCases.Get(c.Cs, id)).ConfigureAwait(false);
                c2 = saved ?? c2;
            }
            return Json(ResultJson(run, c2, advice, saved: save, c, s, ar));
        }, save, null, null);

        /// <summary>The parts of a reconciliation result the reconciliation's page needs.</summary>
        private static Dictionary<string, object> ResultJson(CaseRun run, ZCase cs, ReplyAdvice advice, bool saved,
            VatAuditData.Ctx c, VaAppSession s, bool ar)
        {
            // Matched lines are dropped. If more unmatched lines remain than MaxRows, only the
            // first MaxRows are sent and capped is true, telling the page the list was cut.
            var lines = run.Result.Lines.Where(l => l.Category != Cat.Matched).ToList();
            return new Dictionary<string, object>
            {
                { "ok", true }, { "saved", saved }, { "case", cs }, { "sum", run.Result.Summary }, { "advice", advice },
                { "map", new { sheet = run.Map.Sheet, header = run.Map.HeaderRow } },
                { "lines", lines.Take(MaxRows).ToList() },
                { "capped", lines.Count > MaxRows },
                { "checks", VatSelfChecks.Recon(run.Result, ar) },
                { "trn", c.Check.PrimaryTrn ?? "" },
                { "admin", s.IsAdmin },
            };
        }

        // ---------- reply ----------

        private VatAuditReply.Input ReplyInput(VatAuditData.Ctx c, string company, string ticket, string contact, string phone)
            => new VatAuditReply.Input
            {
                Company = (company ?? "").Trim(),
                Trn = c.Check.PrimaryTrn,
                TicketNo = (ticket ?? "").Trim(),
                Contact = (contact ?? "").Trim(),
                Phone = (phone ?? "").Trim(),
            };

        /// <summary>
        /// Reconciles again with the stored mapping and builds the reply letter. It then saves the
        /// reconciliation and the reply and returns both with the refreshed case.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> CaseReply(int id, string company, string ticket, string contact, string phone)
            => Run("CaseReply", false, true, async (s, c, ar) =>
        {
            CaseRun run;
            // A null mapping forces RunCaseAsync to use the mapping stored on the case.
            try { run = await RunCaseAsync(c, id, null, ar).ConfigureAwait(false); }
            catch (NotSupportedException) { return Json(new { ok = false, message = XlsMessage(ar) }); }
            if (run.Gone) return NoCase(ar);
            if (run.Error != null) return Json(new { ok = false, message = run.Error });

            var inp = ReplyInput(c, company, ticket, contact, phone);
            var body = VatAuditReply.BuildAr(run.Result, inp);
            var advice = VatAuditReply.Advise(run.Result.Summary);
            var user = s.UserName ?? "";
            // Both saves run in one background step, the reconciliation first and then the reply
            // built from it.
            await Task.Run(() =>
            {
                VatAuditCases.SaveRecon(c.Cs, id, run.Map, run.Result.Summary, advice.Code, user);
                VatAuditCases.SaveReply(c.Cs, id, inp, body, user);
            }).ConfigureAwait(false);
            var saved = await Task.Run(() => VatAuditCases.Get(c.Cs, id)).ConfigureAwait(false);
            // saved is always true here, since both saves have run. The subject and body are added
            // to the same dictionary as the result.
            var j = ResultJson(run, saved ?? run.Case, advice, saved: true, c, s, ar);
            j["subject"] = body.Subject;
            j["body"] = body.Body;
            return Json(j);
        }, true, null, null);

        /// <summary>The "Excel" button of the Z-file case page: the Excel download of the file
        /// against the invoices system.</summary>
        [HttpPost]
        public Task<ActionResult> CaseExcel(int id, string company, string ticket)
        {
            // The workbook goes back as base64 inside JSON with a suggested name, not as a file
            // response. The id is formatted with the invariant culture, and a null TRN leaves an
            // empty segment in the name.
            return Run("CaseExcel", false, true, async (s, c, ar) =>
            {
                CaseRun run;
                try { run = await RunCaseAsync(c, id, null, ar).ConfigureAwait(false); }
                catch (NotSupportedException) { return Json(new { ok = false, message = XlsMessage(ar) }); }
                if (run.Gone) return NoCase(ar);
                if (run.Error != null) return Json(new { ok = false, message = run.Error });

                // Contact and phone are passed as null, and ReplyInput turns them into empty
                // strings.
                var inp = ReplyInput(c, company, ticket, null, null);
                var bytes = await Task.Run(() => VatAuditReply.Workbook(run.Result, inp, true)).ConfigureAwait(false);
                return Json(new
                {
                    ok = true,
                    name = "VAT-reconciliation-" + c.Check.PrimaryTrn + "-" + id.ToString(CultureInfo.InvariantCulture) + ".xlsx",
                    file = Convert.ToBase64String(bytes),
                });
            }, false, null, null);
        }

        /// <summary>Set the Z-file case's status, sending date and note.</summary>
        [HttpPost]
        public Task<ActionResult> CaseStatus(int id, int status, string sentOn, string note)
            => Run("CaseStatus", false, true, async (s, c, ar) =>
        {
            DateTime? sent;
            // Only a failed parse of the sending date is refused here.
            if (!OptDate(sentOn, out sent)) return Json(new { ok = false, message = ar ? "تاريخ الإرسال غير صحيح." : "The sending date is not valid." });
            // SetStatus answers with a code: 0 is success, 1 means no such case, and 2 means the
            // reply is not prepared yet. Any other value is reported as an invalid request.
            var err = await Task.Run(() => VatAuditCases.SetStatus(c.Cs, id, status, sent, note)).ConfigureAwait(false);
            if (err == 1) return NoCase(ar);
            if (err == 2) return Json(new { ok = false, message = ar ? "أعدّ الرد أولاً." : "Prepare the reply first." });
            if (err != 0) return Json(new { ok = false, message = ar ? "طلب غير صحيح." : "Invalid request." });
            // The case is read back so the page shows the status, date and note as stored.
            var saved = await Task.Run(() => VatAuditCases.Get(c.Cs, id)).ConfigureAwait(false);
            return Json(new { ok = true, @case = saved });
        }, true, null, null);

        /// <summary>Delete a Z file from the desk (the administrator only).</summary>
        [HttpPost]
        public Task<ActionResult> CaseDelete(int id)
            => Run("CaseDelete", false, true, async (s, c, ar) =>
        {
            // The admin check comes before any deletion is tried.
            if (!s.IsAdmin) return Json(new { ok = false, message = ar ? "حذف ملف الهيئة للمدير وحده." : "Only the administrator can delete a ZATCA file." });
            var gone = await Task.Run(() => VatAuditCases.Delete(c.Cs, id)).ConfigureAwait(false);
            // ForgetSheets runs for this id whether or not a row was deleted.
            ForgetSheets(c, id);
            return gone ? Json(new { ok = true }) : NoCase(ar);
        }, true, null, null);

        // ---------- before sending ----------

        /// <summary>Check the period's invoices before sending, without holding any.</summary>
        [HttpPost]
        public Task<ActionResult> PreCheckData(string from, string to, string tol = null)
            => Run("PreCheckData", false, true, (s, c, ar) => PreAnswer(s, c, ar, from, to, tol, false), false, from, to);

        /// <summary>Check the period's invoices and hold the failing ones, unless the trial turns holding off.</summary>
        [HttpPost]
        public Task<ActionResult> PreCheckApply(string from, string to, string tol = null)
            => Run("PreCheckApply", false, true, (s, c, ar) => PreAnswer(s, c, ar, from, to, tol, !TrialNoHold(c)), true, from, to);

        /// <summary>
        /// Shared by PreCheckData and PreCheckApply. It validates the period and tolerance, runs
        /// the check or the hold in the background, and returns the results with the hold switch
        /// state.
        /// </summary>
        private async Task<ActionResult> PreAnswer(VaAppSession s, VatAuditData.Ctx c, bool ar, string from, string to, string tol, bool apply)
        {
            DateTime f, t;
            decimal? tv;
            if (!VatAuditData.Range(from, to, out f, out t))
                return BadRange(ar);
            // The 400-day limit gives slack over one year. 1 Jan to 31 Dec, 364 days, passes,
            // while a two-year range fails.
            if ((t - f).TotalDays > 400)
                return Json(new { ok = false, message = ar ? "اختر فترة لا تزيد على سنة." : "Choose a period of a year at most." });
            // Because && binds tighter than ||, the 0 to 5 range applies only to a parsed value.
            // An unparsable tol is refused, and an empty one passes as null.
            if (!OptDec(tol, out tv) || tv.HasValue && (tv.Value < 0 || tv.Value > 5))
                return Json(new { ok = false, message = ar ? "فرق الضريبة المقبول بين 0 و5 ريال." : "The accepted VAT difference is between 0 and 5 SAR." });
            // The time and user are taken once, so every write in the background step shares them.
            var now = Clock.Now;
            var user = s.UserName ?? "";
            var sw = Stopwatch.StartNew();
            var p = await Task.Run(() =>
            {
                PreResult res;
                HoldView view;
                if (apply)
                {
                    // Applying holds the failing invoices using the posted tolerance, or 0.05 when
                    // none is given. The check result comes back through res.
                    view = VatPreHold.Apply(c.Cs, f, t, tv ?? 0.05m, now, user, PreVia, ar, out res);
                }
                else
                {
                    var cfg = VatPreHold.ReadCfg(c.Cs);
                    // When holding is enabled, the configured tolerance overrides the posted one.
                    // For example, a config Tol of 1.00 beats a posted 0.10. The apply branch
                    // above does not read the config.
                    var useTol = cfg.Enabled ? cfg.Tol : (tv ?? 0.05m);
                    res = VatPreCheck.Run(c.Cs, f, t, useTol, now, ar);
                    view = VatPreHold.Look(c.Cs, res, useTol, now, ar);
                }
                return Tuple.Create(res, view);
            }).ConfigureAwait(false);
            var r = p.Item1;
            var v = p.Item2;
            // A null Odd list is sent as empty, so oddCount is 0.
            var odd = r.Odd ?? new List<PreOdd>();
            // Each list is capped at MaxRows, with its full count sent alongside. applied stays
            // null when the view carries no applied counts.
            return Json(new
            {
                ok = true, from = r.From, to = r.To, tol = r.Tolerance, ms = sw.ElapsedMilliseconds,
                noUploads = r.NoUploads, standard = r.Standard, simplified = r.Simplified, seller = r.Seller, byCode = r.ByCode,
                items = r.Items.Take(MaxRows).ToList(), itemsCount = r.Items.Count,
                odd = odd.Take(MaxRows).ToList(), oddCount = odd.Count, oddItems = r.OddItems, oddUsual = r.OddUsual ?? "",
                hold = HoldJson(s, v.Cfg, TrialNoHold(c)),
                held = v.Holds.Take(MaxRows).Select(HeldJson).ToList(), heldCount = v.Holds.Count,
                applied = v.Applied == null ? null : new
                {
                    held = v.Applied.Held,
                    released = v.Applied.Released,
                    closed = v.Applied.Closed,
                    skippedNoUploads = v.Applied.SkippedNoUploads,
                },
            });
        }

        /// <summary>The hold switch as the card shows it: who changed it last, and what the viewer may do.</summary>
        private static object HoldJson(VaAppSession s, HoldCfg g, bool trialOff = false)
        {
            // trialOff defaults to false, so callers that omit it, such as PreHoldCfg, report it
            // as off. Editing is allowed to any session that is not read-only.
            return new
            {
                enabled = g.Enabled,
                tol = g.Tol,
                changedBy = g.ChangedBy ?? "",
                changedAt = g.ChangedAt ?? "",
                admin = s.IsAdmin,
                canEdit = !s.ReadOnly,
                trialOff = trialOff,
            };
        }

        /// <summary>One held invoice as the card lists it.</summary>
        private static object HeldJson(HoldRow h)
        {
            // Null strings become "", so the card never receives a null text field.
            return new
            {
                id = h.Id,
                iid = h.Iid,
                tp = h.Tp,
                num = h.Num ?? "",
                date = h.Date ?? "",
                codes = h.Codes ?? "",
                reason = h.Reason ?? "",
                heldAt = h.HeldAt ?? "",
                heldBy = h.HeldBy ?? "",
                via = h.Via ?? "",
                now = h.Now,
            };
        }

        /// <summary>Turn holding on or off and set its accepted VAT difference (the administrator only).</summary>
        [HttpPost]
        public Task<ActionResult> PreHoldCfg(bool enabled, string tol = null)
            => Run("PreHoldCfg", false, true, async (s, c, ar) =>
        {
            decimal? tv;
            if (!s.IsAdmin)
                return Json(new { ok = false, message = ar ? "تفعيل الحجز وتعطيله للمدير وحده." : "Only the administrator can turn holding on or off." });
            // The same 0 to 5 rule as the pre-check applies. An omitted tol keeps the current
            // tolerance read just below.
            if (!OptDec(tol, out tv) || tv.HasValue && (tv.Value < 0 || tv.Value > 5))
                return Json(new { ok = false, message = ar ? "فرق الضريبة المقبول بين 0 و5 ريال." : "The accepted VAT difference is between 0 and 5 SAR." });
            var user = s.UserName ?? "";
            var cfg = await Task.Run(() =>
            {
                // The current config is read and the new one written in the same background step.
                var before = VatPreHold.ReadCfg(c.Cs);
                return VatPreHold.SetCfg(c.Cs, enabled, tv ?? before.Tol, user, PreVia);
            }).ConfigureAwait(false);
            return Json(new { ok = true, hold = HoldJson(s, cfg) });
        }, true, null, null);

        /// <summary>Release held invoices without a correction (the administrator only).</summary>
        [HttpPost]
        public Task<ActionResult> PreRelease(int id = 0)
            => Run("PreRelease", false, true, async (s, c, ar) =>
        {
            if (!s.IsAdmin)
                return Json(new { ok = false, message = ar ? "فكّ الحجز بلا تصحيح للمدير وحده." : "Only the administrator can release without a correction." });
            var user = s.UserName ?? "";
            // Negative ids are clamped to 0, the same value as an omitted id.
            var n = await Task.Run(() => VatPreHold.ReleaseManual(c.Cs, Math.Max(0, id), user, PreVia)).ConfigureAwait(false);
            return Json(new { ok = true, released = n });
        }, true, null, null);

        private static bool SaleType(int tp)
        {
            // Only types 22 and 23 pass. PreBuyer and PreBuyerSave refuse any other type.
            return tp == 22 || tp == 23;
        }

        private JsonResult BadInvoice(bool ar)
        {
            return Json(new { ok = false, message = ar ? "الفاتورة غير صحيحة." : "Invalid invoice." });
        }

        private static object BuyerJson(BuyerData d)
        {
            // A missing buyer is sent as null, so the page can tell absent details from empty
            // fields.
            return d == null ? (object)null : new
            {
                name = d.Name ?? "", vat = d.Vat ?? "", idNo = d.IdNo ?? "", idType = d.IdType ?? "",
                street = d.Street ?? "", building = d.Building ?? "", addNo = d.AddNo ?? "",
                postal = d.Postal ?? "", city = d.City ?? "", district = d.District ?? "",
            };
        }

        /// <summary>Read an invoice's buyer details, from the invoice and from the customer card.</summary>
        [HttpPost]
        public Task<ActionResult> PreBuyer(int iid, int tp)
            => Run("PreBuyer", false, true, async (s, c, ar) =>
        {
            // A non-positive invoice id or a type that SaleType rejects is refused before any
            // read.
            if (iid <= 0 || !SaleType(tp))
                return Json(new { ok = false, message = ar ? "الفاتورة غير صحيحة." : "Invalid invoice." });
            var v = await Task.Run(() => VatPreHold.ReadBuyer(c.Cs, iid, tp, ar)).ConfigureAwait(false);
            // An invoice is editable only when the invoice allows it and the session is not
            // read-only. why gives the invoice's own reason if it is locked, the subscription
            // message if only the session blocks editing, and otherwise "".
            return Json(new
            {
                ok = true, iid = v.Iid, tp = v.Tp, num = v.Num ?? "", date = v.Date ?? "",
                editable = v.Editable && !s.ReadOnly, why = v.Editable ? (s.ReadOnly ? (ar ? "الاشتراك للقراءة فقط." : "The subscription is read-only.") : "") : (v.Why ?? ""),
                invoice = BuyerJson(v.Invoice), card = BuyerJson(v.Card), cardAid = v.CardAid, cardName = v.CardName ?? "", holdId = v.HoldId,
            });
        }, false, null, null);

        /// <summary>
        /// Saves the posted buyer fields, also to the customer card when card is true, then
        /// rechecks the invoice and returns that check.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> PreBuyerSave(int iid, int tp, string name = null, string vat = null, string idNo = null, string idType = null,
            string street = null, string building = null, string addNo = null, string postal = null, string city = null, string district = null, bool card = false)
            => Run("PreBuyerSave", false, true, async (s, c, ar) =>
        {
            if (iid <= 0 || !SaleType(tp))
                return Json(new { ok = false, message = ar ? "الفاتورة غير صحيحة." : "Invalid invoice." });
            // The fields are passed as posted, and an omitted field stays null.
            var app = new BuyerData { Name = name, Vat = vat, IdNo = idNo, IdType = idType, Street = street, Building = building, AddNo = addNo, Postal = postal, City = city, District = district };
            var user = s.UserName ?? "";
            var now = Clock.Now;
            var save = await Task.Run(() =>
            {
                string blank;
                // SaveBuyer returns a message on failure and names the offending field in blank.
                // The tuple carries either that pair or the recheck result.
                var bad = VatPreHold.SaveBuyer(c.Cs, iid, tp, app, card, user, PreVia, ar, out blank);
                // The recheck runs only after a successful save and always uses a tolerance of
                // 0.05, whatever the hold config says.
                return bad != null ? new Tuple<string, string, HoldCheck>(bad, blank, null)
                                   : new Tuple<string, string, HoldCheck>(null, "", VatPreHold.Recheck(c.Cs, iid, tp, 0.05m, now, user, PreVia, ar, false));
            }).ConfigureAwait(false);
            // field tells the page which input to point at.
            if (save.Item1 != null)
                return Json(new { ok = false, message = save.Item1, field = save.Item2 });
            return CheckJson(save.Item3);
        }, true, null, null);
    }
}
