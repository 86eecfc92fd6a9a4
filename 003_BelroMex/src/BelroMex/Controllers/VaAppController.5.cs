/*
 * Serves the VAT audit app's JSON endpoints: rechecking an invoice's pre-upload hold, listing a
 * period's invoices for upload, and checking, sending and inspecting one invoice's upload. Every
 * action goes through Run. Run loads the session, refuses writes on a read-only subscription,
 * loads the subscriber context with its license check, then applies the stage, license-bit and
 * per-return period gates in that order before it calls the action's body. Any exception from the
 * context load or the body becomes a Fail reply. TrialNeed and StageOf map action names to gates,
 * so a new action name has to be added to both switches to be gated. UpSend also holds a
 * per-company upload lock for the whole request, and the nested classes are plain holders for form
 * input and for results passed between helpers.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using BelroMex.Data;
using Visual.Analytics.VatAudit;
using roocontext = BelroMex.Data.VatAuditData.Ctx;
using appsession = BelroMex.Data.VaAppSession;
using System.Threading;

namespace BelroMex.Controllers
{
    public partial class VaAppController : Controller
    {
        // =========================================================================
        //  قبل الرفع
        // =========================================================================

        /// <summary>{type, iid}</summary>
        [HttpPost]
        public Task<ActionResult> PreRecheck(int iid, int tp)
        {
            // Because write is true and the name is "PreRecheck", Run forces a fresh license load,
            // blocks read-only sessions, and needs stage 1 (StageOf) and bit 16 (TrialNeed) before
            // this body runs.
            return Run("PreRecheck", false, true, async (s, c, ar) =>
            {
                // Non-positive ids and types that SaleType rejects are refused before any database
                // work.
                if (iid <= 0 || !SaleType(tp))
                    return BadInvoice(ar);

                // A null user name is passed on as an empty string, so Recheck never receives
                // null.
                string user = s.UserName ?? "";
                // The time is taken once here, so the recheck runs with a single timestamp.
                System.DateTime now = Clock.Now;

                // Recheck is synchronous, so it runs on a pool thread via Task.Run and the request
                // only awaits it.
                HoldCheck r = await Task.Run(() => VatPreHold.Recheck(c.Cs, iid, tp,
                    0.05m, now, user, PreVia, ar, false)).ConfigureAwait(false);

                // Recheck's result is always turned into a reply with ok true; a missing invoice
                // is reported through the gone flag, not as a failure.
                return CheckJson(r);
            }, write: true);
        }

        /// <summary>
        /// Maps a HoldCheck to the reply; gone is derived, true exactly when r.Invoice is null, so
        /// the client gets an explicit flag next to the null invoice.
        /// </summary>
        private JsonResult CheckJson(HoldCheck r)
        {
            return Json(new
            {
                ok        = true,
                invoice   = r.Invoice,
                held      = r.Held,
                released  = r.Released,
                newlyHeld = r.NewlyHeld,
                why       = r.Why,
                gone      = r.Invoice == null
            });
        }

        // =========================================================================
        //  رفع zatca: قائمة الفترة وفحص الفاتورة وإرسالها
        // =========================================================================

        /// <summary>{from, to, kind?, state?, form?, branch?}</summary>
        [HttpPost]
        public Task<ActionResult> UpList(string from, string to, int kind = 3, int state = 0, int form = 0, int branch = 0)
        {
            // Passing from and to lets Run apply the per-return period check; this is a read, so
            // TrialNeed gives 0, but StageOf still requires stage 16.
            return Run("UpList", false, true, async (s, c, ar) =>
            {
                // t is treated as an exclusive end: it is echoed back with one day subtracted, and
                // Run's coverage check also subtracts one day.
                DateTime f, t;
                if (!VatAuditData.Range(from, to, out f, out t))
                    return BadRange(ar);
                // The span is measured up to the exclusive end, so a full year of 365 or 366 days
                // passes, while a 426-day span is refused with a message rather than an error.
                if ((t - f).TotalDays > 400)
                    return Json(new { ok = false, message = ar ? "اختر فترة لا تزيد على سنة." : "Choose a period of a year at most." });

                // The stopwatch times only the listing call, and its value is returned as ms.
                Stopwatch clock = Stopwatch.StartNew();
                VaUpload.ListResult r = await VaUpload.ListAsync(c.Cs, f, t,
                    kind, state, form, branch, Clock.Now, ar).ConfigureAwait(false);

                // tax is true only when a license exists and lacks bit 32, the bit UpSend needs;
                // the list still loads, but sending is turned off. A null license leaves tax
                // false.
                bool tax = c.Check.License != null && !c.Check.License.Allows(32);

                // items is cut to MaxRows while itemsCount reports the full count, so the client
                // can tell the list was shortened; canSend needs both a writable session and no
                // missing bit.
                return Json(new
                {
                    ok = true,
                    from  = f.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    to    = t.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ms    = clock.ElapsedMilliseconds,

                    env  = r.Env.Env,
                    cert = r.Env.HasCertificate,

                    seller   = r.Seller,
                    counts   = r.Counts,
                    branches = r.Branches,

                    items = r.Items.Take(MaxRows).ToList(),
                    itemsCount = r.Items.Count,

                    canSend = (s.ReadOnly == false) && tax == false,
                    trialOff = tax
                });
            }, from: from, to: to);
        }

        /// <summary>{iid, type}</summary>
        [HttpPost]
        public Task<ActionResult> UpCheck(int iid, int tp)
        {
            // Read-only check of one invoice: no license bit, but stage 16 is required.
            return Run("UpCheck", false, true, async (s, c, ar) =>
            {
                if (iid <= 0 || !SaleType(tp))
                    return BadInvoice(ar);

                // Validates the invoice without sending it; messages are produced in the request
                // language.
                ZatcaData.UploadResult r =
                    await ZatcaData.CheckInvoiceAsync(c.Cs, iid, ar).ConfigureAwait(false);

                // ok only says the request ran; the validation outcome is in valid, and null
                // status or message become empty strings.
                return Json(new
                {
                    ok       = true,
                    valid    = r.Ok,
                    form     = r.Status ?? "",
                    errors   = r.Errors,
                    message  = r.Message ?? ""
                });
            });
        }

        /// <summary>
        /// {iid, type}: ترسل فاتورة واحدة إلى زاتكا.
        /// يأخذ قفل الرفع طوال الطلب، فلا يتزامن رفعان لشركة واحدة.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> UpSend(int iid, int tp)
        {
            // Needs bit 32 and stage 16, and write is true, so a read-only session never reaches
            // the lock.
            return Run("UpSend", false, true, async (s, c, ar) =>
            {
                if (iid <= 0 || !SaleType(tp))
                    return BadInvoice(ar);

                // The lock is taken before anything else, so at most one send per connection
                // string is in progress.
                VaUpload.UploadLock gate;
                // Waits up to 90 seconds for the lock; a failure while taking it is reported as
                // skipped with ok true, so the client sees "not sent" rather than a failed
                // request.
                try   { gate = await VaUpload.UploadLock.TakeAsync(c.Cs, TimeSpan.FromSeconds(90)).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    return Json(new { ok = true, sent = false, skipped = true,
                        message = (ar ? "تعذّر حجز الرفع، فلم تُرسل: " : "Could not reserve the upload, so it was not sent: ") + ex.Message });
                }
                // A null gate means the lock is held elsewhere; this is also a skip, not an error.
                if (gate == null)
                    return Json(new { ok = true, sent = false, skipped = true,
                        message = ar ? "رفعٌ آخر جارٍ لهذه الشركة الآن، أعد المحاولة بعد قليل." : "Another upload is running for this company now, try again shortly." });

                // using releases the lock on every exit, including exceptions, which then reach
                // Run's catch.
                using (gate)
                {
                    // The environment is read inside the lock; IsSimulation goes to the guard and
                    // SessionSimulation to the upload.
                    ZatcaData.EnvInfo env = await ZatcaData.EnvironmentAsync(c.Cs).ConfigureAwait(false);

                    // head is filled only if GuardAsync invokes the callback, so it can stay null
                    // and the license check below is then skipped.
                    VaUpload.Head head = null;
                    // GuardAsync returns null when the invoice may be sent, or otherwise a message
                    // explaining why not.
                    string blocked = await VaUpload.GuardAsync(c.Cs, iid, tp,
                        s.IsAdmin, env.IsSimulation, ar, h => head = h).ConfigureAwait(false);

                    // الترخيص الفصلي لا يرفع فاتورة من فترة لم يشترك فيها.
                    if (blocked == null && head != null && c.Check.License != null
                        && c.Check.License.IsPerReturn && !c.Check.License.Covers(head.Date, head.Date))
                        blocked = VatPlan.OutOfPeriod(c.Check.License, ar);

                    // Any refusal, from the guard or the license period, returns before anything
                    // is sent.
                    if (blocked != null)
                        return Json(new { ok = true, sent = false, skipped = true, message = blocked });

                    // Argument order differs from the other calls: the invoice id comes first and
                    // the connection string last.
                    ZatcaData.UploadResult r =
                        await ZatcaData.UploadInvoiceAsync(iid, env.SessionSimulation, ar, c.Cs).ConfigureAwait(false);

                    // sent mirrors r.Ok; null status, invoice number and message become empty
                    // strings, and env is echoed back so the client knows where the invoice went.
                    return Json(new
                    {
                        ok        = true,
                        sent      = r.Ok,
                        status    = r.Status ?? "",
                        apiNumber = r.ApiNumber,
                        vatInvNum = r.VatInvNum ?? "",
                        message   = r.Message ?? "",
                        warnings  = r.Warnings,
                        errors    = r.Errors,
                        env       = env.Env
                    });
                }
            }, write: true);
        }

        /// <summary>{iid, type}: سجل محاولات فاتورة واحدة.</summary>
        [HttpPost]
        public Task<ActionResult> UpInfo(int iid, int tp)
        {
            // Read-only attempt history; needs stage 16 and no license bit.
            return Run("UpInfo", false, true, async (s, c, ar) =>
            {
                if (iid <= 0 || !SaleType(tp))
                    return BadInvoice(ar);

                // The current environment is read first and passed in, so the history is reported
                // for that environment.
                ZatcaData.EnvInfo env = await ZatcaData.EnvironmentAsync(c.Cs).ConfigureAwait(false);
                VaUpload.InfoResult r =
                    await VaUpload.InfoAsync(c.Cs, iid, tp, env).ConfigureAwait(false);

                // Fields are copied from InfoAsync's result as they are, without replacing nulls.
                return Json(new { ok = true, env = r.Env, apiCode = r.ApiCode, vatInvNum = r.VatInvNum,
                                  status = r.Status, attempts = r.Attempts });
            });
        }

        // =========================================================================
        //  السنة المرجعية: قاعدة أخرى مربوطة بالسنة في القاعدة الرئيسة
        // =========================================================================

        private static object SourceJson(Target t)
        {
            // Null slug or name become empty strings; main tells the client whether this is the
            // session's own database.
            return new
            {
                slug = t.Slug ?? "",
                name = t.Name ?? "",
                main = t.Main
            };
        }

        /// <summary>
        /// Opens a new connection for each call and disposes it after reading the primary TRN;
        /// exceptions propagate, and TargetAsync turns them into a message.
        /// </summary>
        private static string TrnOf(string cs)
        {
            using (SqlConnection cn = new SqlConnection(cs))
            {
                cn.Open();
                return VatAuditLicenses.PrimaryTrn(cn);
            }
        }

        /// <summary>
        /// يختار قاعدة هذا الطلب: السنة تعني قاعدة مربوطة بها.
        /// يتحقق الرقم الضريبي قبل القراءة، فيرفض برسالة، لا بخطإ.
        /// </summary>
        private async Task<Target> TargetAsync(appsession s, roocontext c, string year, bool ar)
        {
            // An empty year, or one equal to the session slug ignoring case, selects the main
            // database without any lookup.
            string y = (year ?? "").Trim();
            if (y.Length == 0 || string.Equals(y, s.Slug, StringComparison.OrdinalIgnoreCase))
                return new Target { Cs = c.Cs, Slug = s.Slug, Name = s.StoreName, Main = true };

            // رابط السنة في القاعدة الرئيسة.
            YearLink link = await Task.Run(() => VatAuditYears.Get(c.Cs, y)).ConfigureAwait(false);
            // Without a link the Target carries only Error and a null Cs.
            if (link == null)
                return new Target { Slug = y, Name = y, Error = ar
                    ? "قاعدة السنة غير مربوطة بهذا المشترك. حدّث القائمة."
                    : "The year database is not linked to this subscriber. Refresh the list." };

            // A blank store name falls back to the linked slug for messages.
            string name = string.IsNullOrWhiteSpace(link.StoreName) ? link.Slug : link.StoreName;

            // The tenant is resolved from the link's slug, not from the raw year string.
            TenantCatalog.TenantInfo t = await TenantCatalog.ResolveAsync(link.Slug).ConfigureAwait(false);
            if (t == null)
                return new Target { Slug = link.Slug, Name = name, Error = ar
                    ? "مشترك السنة «" + name + "» غير موجود أو غير مفعّل."
                    : "The year subscriber «" + name + "» was not found or is not active." };

            // The year database uses the tenant's own credentials but the session's timeout.
            string cs = Db.BuildConnectionString(t.Server, t.Database, t.User, t.Password, s.Timeout);

            // TrnOf is synchronous, so it runs on a pool thread; an open or read failure becomes
            // an Error that includes the exception text.
            string trn;
            try { trn = await Task.Run(() => TrnOf(cs)).ConfigureAwait(false); }
            catch (Exception ex)
            {
                return new Target { Slug = t.Slug, Name = t.StoreName, Error = (ar
                    ? "تعذّر فتح قاعدة «" + t.StoreName + "»: "
                    : "Could not open «" + t.StoreName + "»: ") + ex.Message };
            }

            // Ordinal comparison with the main context's TRN (null is treated as empty); a
            // mismatch refuses the read, and an empty TRN is shown as unknown.
            if (!string.Equals(trn, c.Check.PrimaryTrn ?? "", StringComparison.Ordinal))
                return new Target { Slug = t.Slug, Name = t.StoreName, Error = ar
                    ? "الرقم الضريبي لقاعدة «" + t.StoreName + "» صار " + (trn.Length > 0 ? trn : "غير معروف") + "، لا رقم هذا الاشتراك، فلا تُقرأ."
                    : "The VAT number of «" + t.StoreName + "» is now " + (trn.Length > 0 ? trn : "unknown") + ", not this subscription's, so it is not read." };

            // Only this success path returns a Target with Main false and a usable Cs.
            return new Target { Cs = cs, Slug = t.Slug, Name = t.StoreName, Main = false };
        }

        // =========================================================================
        //  نقطة واحدة لكل استدعاء إجراء
        // =========================================================================

        /// <summary>
        /// فتح الجلسة، ثم سياق المشترك، ثم التحقق من الترخيص، ثم تنفيذ الإجراء.
        /// </summary>
        private async Task<ActionResult> Run(
            string webAction, bool refresh, bool needLicence,
            Func<appsession, roocontext, bool, Task<ActionResult>> body,
            bool write = false,
            string from = null, string to = null)
        {
            // The language flag is read once, so every message in this request uses the same
            // language.
            bool ar = Ar;

            // Without a session, the reply is 401 with auth false so the client can send the user
            // back to sign in.
            appsession s = appsession.Get(HttpContext);
            if (s == null)
            {
                Response.StatusCode = 401;
                // Setting TrySkipIisCustomErrors keeps IIS from replacing this JSON body with its
                // own error page.
                Response.TrySkipIisCustomErrors = true;
                return Json(new { ok = false, auth = false, message = T("انتهت الجلسة، سجّل الدخول من جديد", "The session ended, sign in again") });
            }

            // اشتراك منتهٍ: القراءة والطباعة فقط.
            if (s.ReadOnly && (write || SubscriptionGuard.Blocks("VaApp", webAction)))
                return Json(new
                {
                    ok = false, expired = true, message = ar
                        ? "انتهى اشتراككم، فالنظام الآن للقراءة والطباعة فقط: لا إضافة ولا تعديل ولا حذف. جدّدوا الاشتراك للمتابعة."
                        : "Your subscription has expired: the system is read-only (view and print). Adding, editing and deleting are disabled until you renew."
                });

            // The client IP is passed to the context load, with an empty string when none is
            // available.
            string fingerprint = LoginHandoff.ClientIp(Request) ?? "";
            // need is computed before the context load because it decides whether the license is
            // reloaded.
            int need = TrialNeed(webAction, write);

            // The session and read-only checks above stay outside the try; only the context load,
            // the gates and the body are caught here.
            try
            {
                // The refresh argument is true when the caller asks for it or when a licensed
                // action writes or needs a bit; plain licensed reads with no bit use only the
                // caller's flag.
                roocontext c = await VatAuditData.GetForAppAsync(s, fingerprint,
                        refresh || (needLicence && (write || need != 0))).ConfigureAwait(false);

                // The gates run in order: overall permission, then stage, then bit, then period;
                // each refusal includes license JSON for the client.
                if (needLicence && !c.Check.Allowed)
                    return Json(new
                    {
                        ok = false, denied = true,
                        message = c.Check.Reason(ar),
                        license = VatAuditData.LicenseJson(c.Check, ar)
                    });

                // الإذن بالمرحلة التي يتبعها الإجراء.
                int stage = StageOf(webAction);
                // The stage comes from StageOf, which returns 0 for actions it does not list.
                if (needLicence && c.Check.License != null && !c.Check.License.HasStage(stage))
                    return Json(new
                    {
                        ok = false, stage = true,
                        message = VatStages.Refusal(stage, ar),
                        license = VatAuditData.LicenseJson(c.Check, ar)
                    });

                // الترخيص لا يسمح بهذا الإجراء: رسالة بدل خطإ.
                if (needLicence && need != 0 && c.Check.License != null && !c.Check.License.Allows(need))
                    return Json(new
                    {
                        ok = false, trial = true,
                        message = VatTrial.Refusal(need, ar),
                        license = VatAuditData.LicenseJson(c.Check, ar)
                    });

                // ترخيص الفترة: لا يُفتح من فترة لم يشترك فيها.
                DateTime rngFrom, rngTo;
                // The period gate runs only when from is given and the range parses; an invalid
                // range passes here and is reported by the body, for example through BadRange.
                // Coverage uses the inclusive last day, t minus one.
                if (needLicence && c.Check.License != null && c.Check.License.IsPerReturn
                    && from != null && VatAuditData.Range(from, to, out rngFrom, out rngTo)
                    && !c.Check.License.Covers(rngFrom, rngTo.AddDays(-1)))
                    return Json(new
                    {
                        ok = false, period = true,
                        message = VatPlan.OutOfPeriod(c.Check.License, ar),
                        license = VatAuditData.LicenseJson(c.Check, ar)
                    });

                // Awaiting inside the try means exceptions thrown inside the async body also end
                // in Fail.
                return await body(s, c, ar).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The full exception is logged and the client gets a generic message with
                // ex.Message.
                return Fail(webAction, ex, ar);
            }
        }

        /// <summary>
        /// Shared reply for a period that Range could not parse.
        /// </summary>
        private JsonResult BadRange(bool ar)
        {
            return Json(new { ok = false, message = ar ? "الفترة غير صحيحة." : "Invalid period." });
        }

        /// <summary>البت المطلوب من الترخيص لكل إجراء، و0 لما لا يحتاج إذناً.</summary>
        private static int TrialNeed(string action, bool write)
        {
            // These cases are decided before the write check: CaseExcel needs bit 1 even as a
            // read, and PreCheckApply needs no bit even when it writes.
            switch (action)
            {
                case "CaseExcel":
                    return 1;

                case "PreCheckApply":
                    return 0;
            }

            // Any other read needs no bit.
            if (!write) return 0;

            switch (action)
            {
                // For writes, for example, PreRecheck gives 16 and UpSend gives 32, and any
                // unlisted writing action falls to the default, 2.
                case "CaseUpload":
                case "CaseStatus":
                case "CaseDelete":
                case "CaseRecon":
                case "CaseReply":           return 4;
                case "FixApply":
                case "PreBuyerSave":        return 8;
                case "PreHoldCfg":
                case "PreRelease":
                case "PreRecheck":          return 16;
                case "UpSend":              return 32;
                default:                    return 2;
            }
        }

        /// <summary>مرحلة كل إجراء، كل ما لا يخضع لمرحلة فيبقى بلا بوابة.</summary>
        private static int StageOf(string action)
        {
            // The result is compared by License.HasStage in Run; several actions share one value,
            // and unlisted names fall through to 0.
            switch (action)
            {
                case "PreCheckData":
                case "PreCheckApply":
                case "PreHoldCfg":
                case "PreRelease":
                case "PreRecheck":          return 1;

                case "PreBuyerSave":
                case "PreBuyer":            return 17;

                case "UpList":
                case "UpSend":
                case "UpInfo":
                case "UpCheck":             return 16;

                case "BranchTaxData":
                case "DashEntTx":
                case "DashData":
                case "FixApply":
                case "WizData":
                case "DashBuyRep":
                case "DupData":
                case "FixData":
                case "ReadyData":
                case "DashChks":
                case "DashItm":         return 2;

                case "ReviewSave":
                case "SnapTake":
                case "ReviewClear":         return 6;

                case "SnapDelete":
                case "YearUnlink":
                case "SnapData":
                case "YearList":
                case "YearLink":
                case "SnapFiled":
                case "ReturnsData":         return 4;

                case "CaseDelete":
                case "CaseUpload":
                case "CaseStatus":
                case "CaseList":
                case "CaseOpen":
                case "CaseRecon":
                case "CaseReply":
                case "CaseExcel":           return 8;
            }
            return 0;
        }

        /// <summary>ترخيص لا يسمح بالاحتجاز قبل الرفع.</summary>
        private static bool TrialNoHold(roocontext c)
        {
            // Uses the same bit 16 that TrialNeed requires for PreRecheck, PreRelease and
            // PreHoldCfg; a null license does not block.
            return c.Check.License != null && !c.Check.License.Allows(16);
        }

        /// <summary>
        /// LastIndexedAt is formatted invariantly to the minute, or sent as empty when it has no
        /// value.
        /// </summary>
        private static object IndexJson(Visual.Analytics.VatAudit.VatAuditIndex.StepResult r)
        {
            return new
            {
                total        = r.Total,
                indexed      = r.Indexed,
                added        = r.Added,
                removed      = r.Removed,
                remaining    = r.Remaining,
                parseErrors  = r.ParseErrors,
                done         = r.Done,
                noArchive    = r.NoArchive,
                last         = r.LastIndexedAt.HasValue ? r.LastIndexedAt.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : ""
            };
        }

        /// <summary>رقم اختياري: الفارغ مقبول بلا قيمة، والفواصل تُحذف.</summary>
        private static bool OptDec(string s, out decimal? v)
        {
            // v is reset first, so it is null on every false return and whenever the input is
            // empty.
            v = null;
            // Commas are removed before parsing, so "1,234.50" becomes 1234.50.
            s = (s ?? "").Trim().Replace(",", "");
            if (s.Length == 0)
                return true;

            decimal a;
            // Parsing uses the invariant culture; values with a magnitude above 999999999999 are
            // rejected like unparsable text.
            if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out a)
                || Math.Abs(a) > 999999999999m)
                return false;

            v = a;
            return true;
        }

        /// <summary>تاريخ اختياري بصيغة yyyy-MM-dd: الفارغ مقبول بلا قيمة.</summary>
        private static bool OptDate(string s, out DateTime? v)
        {
            // v starts as null and stays null both for empty input and for a rejected value.
            v = null;
            s = (s ?? "").Trim();
            if (s.Length == 0)
                return true;

            DateTime a;
            // The exact format with no styles means surrounding text, time parts or other
            // separators make it return false.
            if (!DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out a))
                return false;

            v = a;
            return true;
        }

        /// <summary>
        /// خطأ فنّي: يُدوَّن كاملاً مع اسم العملية إلى
        /// <see cref="System.Diagnostics.Trace"/>، وتصل الواجهة رسالة عامة مع نص الخطأ.
        /// </summary>
        private ActionResult Fail(global::System.String where, global::System.Exception ex, global::System.Nullable<global::System.Boolean> ar = null)
        {
            // The full exception, including its stack trace, goes to Trace with the action name,
            // while the client only gets the message text.
            System.Diagnostics.Trace.TraceError("LORMETRO VAT Audit " + where + ": " + (ex == null ? null : ex.ToString()));
            // The explicit ar wins; when none is passed, the request's Ar decides the language.
            bool en = !(ar ?? Ar);
            return Json(new { ok = false, message = (en ? "The request failed: " : "تعذّر تنفيذ الطلب: ") + ex.Message });
        }

        // =========================================================================
        //  نماذج الإدخال
        // =========================================================================

        /// <summary>{server, userName, password, secretKey, timeout}</summary>
        public class LoginModel
        {
            /// <summary>
            /// Server through Timeout match the summary's fields; the properties from BindKind on
            /// are not listed there.
            /// </summary>
            public string Server { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
            public string SecretKey { get; set; }
            public int Timeout { get; set; }

            public string BindKind { get; set; }
            public string BindId { get; set; }
            public string BindVat { get; set; }
            public string Platform { get; set; }
            public string BindDevice { get; set; }
            public string BindDeviceName { get; set; }
        }

        /// <summary>
        /// Carries tenant, login result, permissions, timeout and a ready JsonResult refusal in one
        /// object.
        /// </summary>
        private sealed class SignInCheck
        {
            public TenantCatalog.TenantInfo Tenant;
            public LoginResult Result;
            public UserPermissions Perms;
            public int Timeout;
            public JsonResult Refusal;
        }

        private sealed class OwnerPick
        {
            public string Kind;
            public string Platform;
            public string Name;
            public string OutId;
            public VatOwner Owner;
            public string DeskKey;
            public TenantCatalog.TenantInfo Tenant;
            public ActionResult Refusal;
            /// <summary>
            /// WebModule starts as true unless it is set to false.
            /// </summary>
            public bool WebModule = true;
        }

        private sealed class CaseRun
        {
            public ZCase Case;
            public FileMapping Map;
            public ReconResult Result;
            public string Error;
            public bool Gone;
        }

        /// <summary>
        /// From TargetAsync, a set Error comes with a null Cs, and Main is true only for the
        /// session's own database.
        /// </summary>
        private sealed class Target
        {
            public string Cs;
            public string Slug;
            public string Name;
            public string Error;
            public bool Main;
        }
    }
}
