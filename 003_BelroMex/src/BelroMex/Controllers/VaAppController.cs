/*
 * Serves the desktop and phone app's JSON endpoints for the VAT return reconciliation module:
 * listing subscribers, signing in, activating a copy of the app and checking its subscription.
 * Login runs CheckSignInAsync and then CheckBinding, and only when both pass does it prepare the
 * database and store a VaAppSession in the HttpContext. Activate and Check both go through
 * PickOwner to resolve a web subscriber or a dongle or serial into an owner, then pass that owner
 * to VatAuditLicenses.Activate. Every reply is a JsonResult whose text follows the X-Va-Lang
 * header, and repeated failures are counted per IP by LoginThrottle.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Mvc;
using Visual.Analytics;
using Visual.Analytics.VatAudit;
using BelroMex.Data;
using BelroMex.Models;

namespace BelroMex.Controllers
{
    /// <summary>مدير تحليل ومطابقة الإقرار الضريبي.</summary>
    public partial class VaAppController : Controller
    {
        /// <summary>
        /// Sent to the client as "api" by Stores and Check.
        /// </summary>
        const int ApiVersion = 12;
        const int MaxRows = 3000;
        const int PreCheckMaxDays = 400;
        const string PreVia = "app";

        /// <summary>
        /// Builds a VatIncl in which the third flag falls back to the buy flag when not given, so
        /// Prz(true, false, null) gives VatIncl(true, false, false).
        /// </summary>
        static VatIncl Prz(bool przSale, bool przBuy, bool? przEnt) { return new VatIncl(przSale, przBuy, przEnt ?? przBuy); }

        static string VaDevice(string s)
        {
            // Removes control characters, then trims, so "  pc-1\r\n" becomes "pc-1".
            var d = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            // An empty result becomes null, which the callers read as "no device"; longer values
            // are cut to their first 100 characters.
            return d.Length == 0 ? null : (d.Length > 100 ? d.Substring(0, 100) : d);
        }

        static string VaDeviceName(string s)
        {
            // Same cleaning as VaDevice, but with room for 150 characters because it holds a
            // display name.
            var d = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            return d.Length == 0 ? null : (d.Length > 150 ? d.Substring(0, 150) : d);
        }

        int AppBuild(string device)
        {
            // Request may be null, and VatAuditActivation.AppBuild receives the X-Va-Build header
            // together with the already cleaned device.
            return VatAuditActivation.AppBuild(Request?.Headers["X-Va-Build"], device);
        }

        static string VaPlatform(string s)
        {
            // Case and spaces are ignored, so " Windows " matches "windows".
            var p = (s ?? "").Trim().ToLowerInvariant();
            // Anything other than the two known platforms, null included, collapses to "other".
            return p == "windows" || p == "android" ? p : "other";
        }

        /// <summary>
        /// Every Json(...) call in this controller comes through here, so no reply is cut off by
        /// the default JSON length limit.
        /// </summary>
        protected override JsonResult Json(object data, string contentType, Encoding contentEncoding,
            JsonRequestBehavior behavior)
        {
            return new JsonResult { Data = data, ContentType = contentType, ContentEncoding = contentEncoding,
                JsonRequestBehavior = behavior, MaxJsonLength = int.MaxValue };
        }

        /// <summary>لغة التطبيق: يُرسلها كل طلب ترويسة X-Va-Lang، وهكذا يُفتح الخادم عينه بلغتين من غير أن يذهب لغة إلى الآخر.</summary>
        bool Ar
        {
            get
            {
                // Read again on every access, so each request keeps its own language.
                var v = (Request?.Headers["X-Va-Lang"] ?? "").Trim().ToLowerInvariant();
                // "ar" forces Arabic and "en" forces English; a missing or other value falls back
                // to AppCulture.IsArabic.
                return v == "ar" || (v != "en" && AppCulture.IsArabic);
            }
        }

        /// <summary>نصّ على اللغة الجارية، لكل نصّ يعود إلى المستخدم من الخادم.</summary>
        string T(string ar, string en) { return Ar ? ar : en; }

        /// <summary>المشتركون المُتاحون للدخول.</summary>
        [HttpPost]
        public async Task<ActionResult> Stores()
        {
            // On any exception the error goes to Fail under the tag "stores" instead of a
            // subscriber list.
            try
            {
                var rows = await TenantCatalog.ListAsync();
                // A null country is sent as an empty string, so the client always gets a string.
                return Json(new { ok = true, api = ApiVersion,
                    stores = rows.Select(t => new { slug = t.Slug, name = t.Name, country = t.Country ?? "" }).ToList() });
            }
            catch (Exception ex) { return Fail("stores", ex); }
        }

        /// <summary>
        /// The steps run in a fixed order: old-build check, credentials and permissions, then
        /// binding, then throttle reset, schema, login log and session; each refusal returns before
        /// the later steps run.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Login(LoginModel model)
        {
            // Both values are captured before the try block so the catch can still answer in the
            // request's language.
            var ip = Request.UserHostAddress;
            var ar = Ar;
            try
            {
                // The device is cleaned before the build lookup, because AppBuild reads the build
                // together with the device.
                var device = VaDevice(model?.BindDevice);
                var build = AppBuild(device);
                // نسخة قديمة لا تفتح المدير، سواء كانت مفعّلة مسبقاً أو في طريقها للتفعيل.
                if (model != null && VatAuditActivation.Kind(model.BindKind) != null && VatAuditActivation.IsOldApp(device, build))
                    return Json(new { ok = false, oldApp = true, message = T(VatAuditActivation.OldAppAr, VatAuditActivation.OldAppEn) });
                // التحقق من الدخول وصحة المشترك والصلاحيات.
                var cheq = await CheckSignInAsync(model, ip, moduleBit: true);
                // A refusal from the shared sign-in check is already a finished JSON reply and is
                // returned unchanged.
                if (cheq.Refusal != null) return cheq.Refusal;
                var tenant = cheq.Tenant;
                string bindKind, bindId, bindVat;
                // CheckBinding can also rewrite the bound id to the tenant's slug through its out
                // parameters.
                var refusal = CheckBinding(model, tenant, out bindKind, out bindId, out bindVat);
                if (refusal != null) return refusal;
                var r = cheq.Result;
                var perms = cheq.Perms;
                // The failure counter is cleared only here, after credentials and binding both
                // pass, so a refused binding leaves earlier failures counted.
                LoginThrottle.Reset(ip);

                // الجداول والخانات تُهيّأ في القاعدة قبل فتح الجلسة.
                await LoginSchema.EnsureAllAsync(tenant.Server, tenant.Database, tenant.User, tenant.Password, tenant);

                // A missing session from authentication is replaced by an empty one, so the
                // IsAdmin flag and the login log always have an object.
                var s = r.Session ?? new UserSession();
                s.IsAdmin = perms.IsAdmin;
                // Any failure to log the login is swallowed, so logging can never block a sign-in.
                try { await UserAuth.LogLoginAsync(s, Request.UserHostName, tenant.Server, tenant.Database, tenant.User, tenant.Password); } catch { }

                // Only these four plan keys count as paid, compared trimmed and in lower case.
                var vaPlan = (tenant.PlanKey ?? "").Trim().ToLowerInvariant();
                // ReadOnly below is true only for a paid plan whose expiry date is before today,
                // so "pro" with yesterday's date is read-only, while a free plan or one expiring
                // today is not.
                var vaPaid = vaPlan == "micro" || vaPlan == "basic" || vaPlan == "pro" || vaPlan == "adv";
                // UserName falls back to what the client typed; on a free plan CheckSignInAsync
                // has already replaced that with "Admin".
                var session = new VaAppSession
                {
                    Slug = tenant.Slug, StoreName = tenant.StoreName,
                    Server = tenant.Server, Database = tenant.Database, SqlUser = tenant.User, SqlPass = tenant.Password,
                    Timeout = cheq.Timeout,
                    Uid = s.UID, UserName = string.IsNullOrWhiteSpace(s.UserName) ? model.UserName : s.UserName,
                    DisplayName = r.DisplayName, IsAdmin = perms.IsAdmin,
                    CanApprove = perms.CanApproveVatAudit,
                    ReadOnly = vaPaid && tenant.ExpiryDate.HasValue && tenant.ExpiryDate.Value.Date < DateTime.Today,
                    DaysLeft = tenant.DaysLeft ?? 0,
                    BindKind = bindKind, BindId = bindId, BindVat = bindVat,
                    BindDevice = bindKind == null ? null : VaDevice(model.BindDevice),
                    BindDeviceName = bindKind == null ? null : VaDeviceName(model.BindDeviceName),
                    AppBuild = build,
                    BindPlatform = VaPlatform(model.Platform),
                };
                // The session is stored before the reply is built, so the next request from this
                // client finds it.
                VaAppSession.Set(HttpContext, session);

                // The reply is built from the session just stored.
                return Json(Who(session));
            }
            catch (Exception ex) { return Fail("login", ex, ar); }
        }

        /// <summary>التحقق المشترك لكل الطلبات التي يدخل فيها مستخدم: المشترك، حدّ المحاولات، القاعدة، الصلاحيات.</summary>
        async Task<SignInCheck> CheckSignInAsync(LoginModel model, string ip, bool moduleBit)
        {
            // Collects the outcome: either Refusal is set and the rest is empty, or Tenant,
            // Result, Perms and Timeout are all filled.
            var r = new SignInCheck();
            // Puts a JSON refusal on the shared result and returns it, so each check below can
            // stop in one statement.
            Func<object, SignInCheck> no = o => { r.Refusal = Json(o); return r; };
            // The same text serves the admin-account case and wrong credentials, so both replies
            // read the same.
            var bad = T("اسم المستخدم أو كلمة المرور غير صحيحة", "The user name or password is incorrect");
            // The Server field carries the subscriber identifier that is resolved below.
            if (model == null || string.IsNullOrWhiteSpace(model.Server))
                return no(new { ok = false, message = T("يرجى اختيار المشترك", "Please choose your subscriber") });
            // The throttle is checked before any tenant or database work.
            if (LoginThrottle.NeedsCaptcha(ip))
                return no(new { ok = false, message = T("محاولات دخول كثيرة، انتظر قليلاً ثم أعد المحاولة", "Too many sign-in attempts, wait a little and try again") });
            var tenant = await TenantCatalog.ResolveAsync(model.Server.Trim());
            if (tenant == null)
                return no(new { ok = false, notFound = true, message = T("المشترك غير موجود أو غير مفعّل", "The subscriber was not found or is not active") });
            // حساب الإدارة لا يدخل مشتركاً كائناً ما كان.
            if (MasterAccount.MatchesUserAndPassword(model.UserName, model.Password))
            {
                // Using the admin credentials against a subscriber counts as a failed attempt.
                LoginThrottle.RegisterFailure(ip);
                return no(new { ok = false, rejected = true, message = bad });
            }
            // بطاقة مجّانية → بلا رمز سري (دخول Admin / 123) مثل الفرع الداخلي.
            if (AuthSession.IsFreePlanKey(tenant.PlanKey)) { model.UserName = "Admin"; model.Password = "123"; model.SecretKey = ""; }
            else if (!string.IsNullOrWhiteSpace(tenant.SecretKey))
            {
                // الرمز السري يُقارَن بحالته.
                if (!string.Equals((model.SecretKey ?? "").Trim(), tenant.SecretKey.Trim(), StringComparison.Ordinal))
                {
                    // The secret key is compared only when the tenant has one; both sides are
                    // trimmed and compared case-sensitively.
                    LoginThrottle.RegisterFailure(ip);
                    return no(new { ok = false, rejected = true, secretKey = true, message = T("الرمز السري غير صحيح", "The secret key is incorrect") });
                }
            }

            // A positive timeout is capped at 600 and anything else becomes 30, so 0 gives 30, 900
            // gives 600 and 45 stays 45.
            var timeout = model.Timeout > 0 ? Math.Min(model.Timeout, 600) : 30;
            var lr = await UserAuth.AuthenticateAsync(model.UserName, model.Password,
                tenant.Server, tenant.Database, tenant.User, tenant.Password, timeout);
            if (!lr.Success)
            {
                // A database connection error does not count as a failed attempt, since the
                // credentials were never tested.
                if (!lr.ConnectionError) LoginThrottle.RegisterFailure(ip);
                return no(new { ok = false,
                    rejected = !lr.ConnectionError,
                    message = lr.ConnectionError ? T("تعذر الاتصال بقاعدة البيانات", "Could not connect to the database")
                          : lr.Expired ? T("انتهت صلاحية المستخدم", "The user has expired")
                          : bad });
            }

            // Missing permissions become an empty permission set, which the module checks below
            // then test.
            var perms = lr.Permissions ?? new UserPermissions();
            // الاشتراك يأذن بالوحدة: عبر الإنترنت يمنحها المشترك، وفي الخادم المحلي لا يُفحص هنا.
            if (moduleBit && !LocalMode.Enabled
                          && !tenant.HasVatAudit)
                return no(new { ok = false, rejected = true, message = T("اشتراككم لا يشمل إدارة تحليل ومطابقة الإقرار الضريبي.",
                    "Your subscription does not include the VAT return reconciliation module.") });
            // لا يُفتح المدير بلا صلاحية وحدة الفواتير.
            var invDt = DocTypeInfo.FromSlug("invoice");
            // If no "invoice" document type exists, the request is refused too.
            if (invDt == null || !perms.CanSeeModule(invDt.HideBit))
                return no(new { ok = false, rejected = true,
                    message = T("ليس لديك صلاحية وحدة الفواتير.", "You do not have permission for the invoices module.") });
            // صلاحية مستقلة تؤذن بفتح المدير.
            if (!perms.CanUseVatAudit)
                return no(new { ok = false, rejected = true,
                    message = T("ليس لديك صلاحية إدارة تحليل ومطابقة الإقرار الضريبي. يمنحها المدير من بطاقة المستخدم.",
                        "You do not have permission for the VAT return reconciliation module. An administrator grants it from the user card.") });

            // Reached only after every check has passed.
            r.Tenant = tenant; r.Result = lr; r.Perms = perms; r.Timeout = timeout;
            return r;
        }

        /// <summary>
        /// Turns the client's binding into kind, id and VAT, or refuses it. An id that is empty or
        /// longer than 100, or a VAT number that fails VatTrn.IsValid, drops the binding to
        /// unbound. A web binding for "Acme" on slug "acme" passes, since the match ignores case,
        /// and its id becomes "acme".
        /// </summary>
        JsonResult CheckBinding(LoginModel model, TenantCatalog.TenantInfo tenant, out string kind, out string id, out string vat)
        {
            // نسخة مفعّلة لا تفتح إلا على صاحب تفعيلها: إن اختلف المشترك أو اختفت الخانات بعد التفعيل فلا دخول.
            kind = VatAuditActivation.Kind(model.BindKind);
            id = (model.BindId ?? "").Trim();
            vat = VatTrn.Normalize(model.BindVat ?? "");
            if (kind != null && (id.Length == 0 || id.Length > 100 || !VatTrn.IsValid(vat)))
                kind = null;
            // An unbound copy carries no id or VAT, so nothing stale reaches the session.
            if (kind == null) { id = null; vat = null; }
            // Every binding refusal carries activate = true, telling the client to show
            // activation.
            JsonResult refuse(string ar, string en) { return Json(new { ok = false, activate = true, message = T(ar, en) }); }
            // On the company server only a dongle or serial binding is accepted; online, those are
            // refused, a web binding must name this tenant, and an unbound copy is refused.
            if (LocalMode.Enabled)
            {
                if (!VatAuditActivation.IsDesk(kind))
                    return refuse("خادم الشركة يعمل بنسخة من التطبيق مفعّلة لدونجل أو سيريال. فعّل النسخة لدونجلك أو سيريالك ثم ادخل.",
                        "The company server works with a copy of the app activated for a dongle or a serial. Activate the copy for your dongle or serial, then sign in.");
            }
            else if (VatAuditActivation.IsDesk(kind))
                return refuse("هذه النسخة مفعّلة لدونجل أو سيريال، فتتصل بخادم الشركة (BelroMex المحلي) لا بـ slserp.com.",
                    "This copy is activated for a dongle or a serial, so it connects to the company server (the local BelroMex), not to slserp.com.");
            else if (kind == "web" && !string.Equals(id, tenant.Slug, StringComparison.OrdinalIgnoreCase))
                return refuse("هذه النسخة مفعّلة للمشترك " + id + "، ولا يُدخل بها إلى مشترك آخر.",
                    "This copy is activated for subscriber " + id + " and cannot sign in to another subscriber.");
            else if (kind == null)
                return refuse("هذه النسخة تحتاج تفعيلاً لمشترك ويب أو دونجل أو سيريال برقمه الضريبي قبل الدخول. إن لم تظهر شاشة التفعيل فحدّث التطبيق.",
                    "This copy needs activating for a web subscriber, a dongle or a serial with its VAT number before signing in. If the activation screen does not show, update the app.");
            else if (kind != null)
                id = tenant.Slug; // النسخة بمعرّف المشترك لا باسمه المكتوب، كي لا يلتبس مشترك مع مشترك.
            // Null means the binding is accepted, and Login reads the out values.
            return null;
        }

        /// <summary>تفعيل النسخة: ربطها بمشترك ويب برقمه الضريبي، أو بدونجل أو سيريال من سجل التراخيص، ومعها رمز الجهاز.</summary>
        [HttpPost]
        public async Task<ActionResult> Activate(string kind, string id, string vat, string platform = null, string sn = null,
            string device = null, string deviceName = null)
        {
            // The client IP comes from LoginHandoff.ClientIp, then UserHostAddress, then an empty
            // string.
            var ar = Ar;
            var ip = LoginHandoff.ClientIp(Request) ?? Request.UserHostAddress ?? "";
            // Activation attempts have their own throttle key per IP, separate from sign-in and
            // checks.
            var tk = "vaact|" + ip;
            var build = AppBuild(VaDevice(device));
            try
            {
                // التفعيل لا يجري على خادم الشركة.
                if (LocalMode.Enabled)
                    return Json(new { ok = false, message = T("التفعيل من slserp.com، لا من خادم الشركة.",
                        "Activation is done on slserp.com, not on the company server.") });
                // An old build is refused before the throttle, so it uses no attempt.
                if (VatAuditActivation.IsOldApp(VaDevice(device), build))
                    return Json(new { ok = false, field = "", oldApp = true, message = T(VatAuditActivation.OldAppAr, VatAuditActivation.OldAppEn) });
                // Ten counted failures on this key stop further activations.
                if (LoginThrottle.Reached(tk, 10))
                    return Json(new { ok = false,
                        message = T("محاولات تفعيل كثيرة، انتظر ربع ساعة ثم أعد المحاولة.",
                            "Too many activation attempts, wait a quarter of an hour and try again.") });
                // The tag names the step when a licence registry read fails in PickOwner.
                var pick = await PickOwner(kind, id, vat, platform, sn, tk, ar, "activate");
                if (pick.Refusal != null) return pick.Refusal;
                var master = TenantCatalog.MasterConnString("VisualErp");
                // When the pick has no module, pending work for the owner is reported if any, or
                // else the subscription is refused.
                if (!pick.WebModule)
                {
                    // فحصٌ لا تفعيل.
                    var chk = await Task.Run(() => VatAuditLicenses.PendingFor(master, pick.Owner));
                    if (chk != null) return Json(new { ok = false, field = "", masterError = false, pending = true, message = chk.Reason(ar) });
                    return Json(new { ok = false,
                        message = T("اشتراك هذا المشترك لا يشمل إدارة تحليل ومطابقة الإقرار الضريبي.",
                            "This subscriber's subscription does not include the VAT return reconciliation module.") });
                }
                var k = pick.Kind;
                // The device, platform and device name are attached to the owner, so the licence
                // is tied to this device.
                var owner = pick.Owner.WithDevice(VaDevice(device), pick.Platform, VaDeviceName(deviceName));
                var name = pick.Name;
                var outId = pick.OutId;
                // The log line joins step, platform, kind, id, build and IP, for example
                // "activate:android web:acme b40 " followed by the IP.
                var from = "activate:" + pick.Platform + " " + k + ":" + outId + " b" + build + " " + ip;
                var r = await Task.Run(() => VatAuditLicenses.Activate(master, owner, from));
                if (!r.Allowed)
                {
                    // Only a plain refusal counts toward the throttle; registry errors, pending
                    // states and refused devices do not.
                    if (!r.MasterError && !r.Pending && !r.DeviceRefused) LoginThrottle.RegisterFailure(tk);
                    // Field "vat" points the client at the VAT box only for plain refusals.
                    return Json(new { ok = false, field = r.MasterError || r.Pending || r.DeviceRefused ? "" : "vat",
                        masterError = r.MasterError, pending = r.Pending, deviceRefused = r.DeviceRefused,
                        message = r.Reason(ar) });
                }
                var lic = r.License;
                // Company falls back to the picked name when the licence has none, and a missing
                // expiry is sent as an empty string.
                return Json(new {
                    ok = true, kind = k, id = outId, vat = owner.BoundVat,
                    company = string.IsNullOrWhiteSpace(lic.Company) ? (name ?? "") : lic.Company,
                    name = name ?? "",
                    expiry = lic.ExpiryDate.HasValue ? lic.ExpiryDate.Value.ToString("yyyy-MM-dd") : "",
                    trial = lic.IsTrial, trialNote = lic.IsTrial ? VatTrial.Banner(ar) : ""
                });
            }
            catch (Exception ex) { return Fail("activate", ex, ar); }
        }

        /// <summary>فحص الاشتراك للنسخة المفعّلة ورمز جهازها.</summary>
        [HttpPost]
        public async Task<ActionResult> Check(string kind, string id, string vat, string platform = null, string sn = null,
            string device = null, string deviceName = null)
        {
            var ar = Ar;
            var ip = LoginHandoff.ClientIp(Request) ?? Request.UserHostAddress ?? "";
            // Checks use their own throttle key, with a higher limit of 30.
            var tk = "vachk|" + ip;
            var build = AppBuild(VaDevice(device));
            try
            {
                // فحص الاشتراك لا يجري على خادم الشركة.
                if (LocalMode.Enabled)
                    return Json(new { ok = false, message = T("فحص الاشتراك على slserp.com، لا على خادم الشركة.",
                        "The subscription is checked on slserp.com, not on the company server.") });
                // An unactivated copy gets ok = true with allowed = false, so the client shows
                // activation instead of an error.
                if (string.IsNullOrWhiteSpace(kind))
                    return Json(new { ok = true, allowed = false, activate = true, api = ApiVersion,
                        message = T("فعّل النسخة أولاً.", "Activate the copy first.") });
                if (LoginThrottle.Reached(tk, 30))
                    return Json(new { ok = false,
                        message = T("فحوص كثيرة من هذا الجهاز، انتظر ربع ساعة ثم أعد المحاولة.",
                            "Too many checks from this device, wait a quarter of an hour and try again.") });
                // Check, unlike Activate, requires a device.
                var dev = VaDevice(device);
                // الفحص شرطه رمز الجهاز.
                if (dev == null)
                    return Json(new { ok = true, allowed = false, deviceRefused = true,
                        message = T("لم يصل رقم الجهاز. حدّث التطبيق ثم أعد المحاولة.",
                            "The device number did not arrive. Update the app, then try again.") });
                if (VatAuditActivation.IsOldApp(dev, build))
                    return Json(new { ok = true, allowed = false, deviceRefused = true, oldApp = true,
                        message = T(VatAuditActivation.OldAppAr, VatAuditActivation.OldAppEn) });
                var pick = await PickOwner(kind, id, vat, platform, sn, tk, ar, "check");
                if (pick.Refusal != null) return pick.Refusal;
                var master = TenantCatalog.MasterConnString("VisualErp");
                // Check refusals keep ok = true and set allowed = false, so the client can tell a
                // negative verdict from a failed call.
                Func<string, string, object> no = (a, e) => new { ok = true, allowed = false, message = T(a, e) };
                if (!pick.WebModule)
                {
                    var chk = await Task.Run(() => VatAuditLicenses.PendingFor(master, pick.Owner));
                    if (chk != null) return Json(new { ok = true, allowed = false, pending = true, message = chk.Reason(ar) });
                    return Json(no("اشتراك هذا المشترك لا يشمل إدارة تحليل ومطابقة الإقرار الضريبي.",
                        "This subscriber's subscription does not include the VAT return reconciliation module."));
                }
                var tenant = pick.Tenant;
                // Only the web path fills Tenant, so the expiry stop below never applies to a
                // dongle or serial.
                if (tenant != null)
                {
                    var vaPl = (tenant.PlanKey ?? "").Trim().ToLowerInvariant();
                    // The same rule as Login's ReadOnly, but here an expired paid plan stops the
                    // module instead of making it read-only.
                    if ((vaPl == "micro" || vaPl == "basic" || vaPl == "pro" || vaPl == "adv")
                        && tenant.ExpiryDate.HasValue && tenant.ExpiryDate.Value.Date < DateTime.Today)
                        return Json(no("انتهى اشتراككم، فإدارة تحليل ومطابقة الإقرار الضريبي متوقفة حتى التجديد.",
                            "Your subscription has expired, so the VAT return reconciliation module is stopped until you renew."));
                }
                var owner = pick.Owner.WithDevice(dev, pick.Platform, VaDeviceName(deviceName));
                var from = "check:" + pick.Platform + " " + pick.Kind + ":" + pick.OutId + " b" + build + " " + ip;
                // Check runs the same Activate call, so a check also records this device on the
                // owner's licence.
                var r = await Task.Run(() => VatAuditLicenses.Activate(master, owner, from));
                // The licence may be null, so every field read from it below is guarded.
                var lic = r.License;
                return Json(new {
                    ok = true, allowed = r.Allowed, api = ApiVersion,
                    pending = r.Pending, masterError = r.MasterError, deviceRefused = r.DeviceRefused,
                    message = r.Allowed ? "" : r.Reason(ar),
                    kind = pick.Kind, id = pick.OutId, vat = owner.BoundVat,
                    company = lic == null || string.IsNullOrWhiteSpace(lic.Company) ? (pick.Name ?? "") : lic.Company,
                    license = lic == null ? null : new {
                        start = lic.StartDate.HasValue ? lic.StartDate.Value.ToString("yyyy-MM-dd") : "",
                        expiry = lic.ExpiryDate.HasValue ? lic.ExpiryDate.Value.ToString("yyyy-MM-dd") : "",
                        active = lic.IsActive, plan = VatPlan.Key(lic.PlanKind), planName = VatPlan.Name(lic.PlanKind, ar),
                        trial = lic.IsTrial, trialNote = lic.IsTrial ? VatTrial.Banner(ar) : "",
                        stages = VatStages.Keys(lic.Stages),
                        devices = r.Devices, maxDevices = lic.MaxDevices ?? 0, newDevice = r.NewDevice
                    }
                });
            }
            catch (Exception ex) { return Fail("check", ex, ar); }
        }

        /// <summary>يعرّف المالك للتفعيل والفحص معاً: المشترك بمعرّفه، أو دونجل/سيريال من سجل التراخيص.</summary>
        async Task<OwnerPick> PickOwner(string kind, string id, string vat, string platform, string sn, string tk, bool ar, string tag)
        {
            // Like SignInCheck, the result carries either a Refusal or the resolved owner and its
            // details.
            var r = new OwnerPick();
            var k = VatAuditActivation.Kind(kind);
            id = (id ?? "").Trim();
            // The id is trimmed and limited to 1 to 100 characters before any lookup.
            if (k == null || id.Length == 0 || id.Length > 100)
                { r.Refusal = Json(new { ok = false, message = T("اختر نوع الاشتراك واكتب معرّفه.",
                    "Choose the subscription type and enter its identifier.") }); return r; }
            var plat = (platform ?? "").Trim().ToLowerInvariant();
            // The same normalization as VaPlatform, kept inline here.
            if (plat != "windows" && plat != "android") plat = "other";
            r.Kind = k; r.Platform = plat;
            // A dongle or serial is accepted only from the Windows copy.
            if (VatAuditActivation.IsDesk(k) && plat != "windows")
                { r.Refusal = Json(new { ok = false, message = T("الدونجل والسيريال لنسخة Windows وحدها، يُقرآن من الجهاز المرخّص. على الجوال فعّل لمشترك ويب.",
                    "A dongle or a serial is for the Windows copy only, read from the licensed PC. On a phone, activate for a web subscriber.") }); return r; }
            if (k == "web")
            {
                // A web owner is resolved by slug; an unknown one counts against the caller's
                // throttle key when one is given.
                var tenant = await TenantCatalog.ResolveAsync(id);
                if (tenant == null)
                    { if (tk != null) LoginThrottle.RegisterFailure(tk);
                      r.Refusal = Json(new { ok = false, field = "id", message = T("المشترك غير موجود أو غير مفعّل.",
                          "The subscriber was not found or is not active.") }); return r; }
                // WebModule mirrors the tenant's module flag, which Activate and Check test next.
                r.WebModule = tenant.HasVatAudit;
                r.Tenant = tenant;
                // The owner is keyed by slug, so the client's spelling of the id does not matter.
                r.Owner = VatOwner.Web(tenant.Slug, vat);
                // The store name is used when present, otherwise the slug.
                r.Name = string.IsNullOrWhiteSpace(tenant.StoreName) ? tenant.Slug : tenant.StoreName;
                r.OutId = tenant.Slug;
                return r;
            }
            // الدونجل والسيريال في قاعدة التراخيص، فتُقرأ من الخادم.
            VatAuditActivation.DeskReg reg;
            // The registry lookup runs on the thread pool with the serial trimmed; a failure is
            // logged through Fail, and its returned result is discarded.
            try { reg = await Task.Run(() => VatAuditActivation.FindDesk(k, id, (sn ?? "").Trim())); }
            catch (Exception ex) { Fail(tag + "-registry", ex, ar); r.Refusal = Json(new { ok = false, masterError = true,
                message = T("تعذّرت قراءة سجل التراخيص، أعد المحاولة بعد قليل.", "Could not read the licence registry, try again shortly.") }); return r; }
            // An unknown dongle or serial counts as a failed attempt, unlike the suspended case
            // below.
            if (reg == null)
                { if (tk != null) LoginThrottle.RegisterFailure(tk);
                  r.Refusal = Json(new { ok = false, field = "id", message = k == "dongle"
                      ? T("الدونجل الموصول بهذا الجهاز غير مسجّل في سجل التراخيص.", "The dongle plugged into this PC is not in the licence registry.")
                      : T("هذا الجهاز غير مسجّل بسيريال في سجل التراخيص.", "This PC is not registered with a serial in the licence registry.") }); return r; }
            if (!reg.Active)
                { r.Refusal = Json(new { ok = false, message = k == "dongle"
                    ? T("هذا الدونجل موقوف.", "This dongle is suspended.")
                    : T("هذا السيريال موقوف.", "This serial is suspended.") }); return r; }
            // A dongle or serial owner is keyed by all registry keys together with the VAT number.
            r.Owner = VatOwner.Desk(reg.Keys, vat);
            r.Name = reg.Company;
            r.OutId = reg.Number;
            // Null when the registry entry has no keys.
            r.DeskKey = reg.Keys.FirstOrDefault();
            return r;
        }

    }
}
