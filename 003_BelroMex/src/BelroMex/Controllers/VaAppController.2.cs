/*
 * Serves the Va app's JSON endpoints. Register files a VAT subscription request for a resolved
 * owner, and LicCheck judges the licence of a copy running on a company's local server against the
 * dongle or serial registry. Ping and Logout read or clear the per-request VaAppSession. Each
 * analysis action hands a lambda to Run, which supplies the session s, a context c carrying the
 * connection string, allowed set and licence check, and the language flag ar. The heavy
 * synchronous library calls run on Task.Run. Register and LicCheck throttle per client IP under
 * separate key prefixes, so their counts never mix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Newtonsoft.Json;

namespace BelroMex.Controllers
{
	/// <summary>The Va application's web endpoints (everything lives under /VaApp/* in one controller).</summary>
	/// <remarks>Arabic and English messages are chosen per request, so one controller serves both languages.</remarks>
	public partial class VaAppController : Controller
	{
		[HttpPost]
		public async Task<ActionResult> Register(string kind, string id, string vat, string platform = null, string sn = null, string name = null, string phone = null, int stages = 0, int plan = 0)
		{
			// Read once so the catch block answers in the same language as the body.
			bool ar = Ar;
			// Falls back to UserHostAddress, then to an empty string, so the throttle key is never
			// built from null.
			string ip = BelroMex.Data.LoginHandoff.ClientIp(Request) ?? (Request.UserHostAddress ?? "");
			string b = "vareg|" + ip;
			try
			{
				if (BelroMex.Data.LocalMode.Enabled) return Json(new { ok = false, message = T("طلب الاشتراك على syrenia.com، لا على خادم الشركة.", "The subscription request is made on syrenia.com, not on the company server.") });
				if (BelroMex.Data.LoginThrottle.Reached(b, 6)) return Json(new { ok = false, message = T("طلبات كثيرة من هذا الجهاز، انتظر ربع ساعة ثم أعد المحاولة.", "Too many requests from this device, wait a quarter of an hour and try again.") });
				// The attempt is recorded before any work, so every request counts toward the
				// limit of 6, successful ones included.
				BelroMex.Data.LoginThrottle.RegisterFailure(b);

				// PickOwner either yields an owner or a ready-made refusal result, which is
				// returned unchanged.
				OwnerPick p = await PickOwner(kind, id, vat, platform, sn, null, ar, "register");
				if (p.Refusal != null) return p.Refusal;
				string master = BelroMex.Data.TenantCatalog.MasterConnString("VisualErp");
				string from = "request:" + p.Platform + " " + p.Kind + ":" + p.OutId + " " + ip;
				Visual.Analytics.VatAudit.VatRequestResult res = await Task.Run(() =>
					Visual.Analytics.VatAudit.VatAuditLicenses.Request(master, p.Owner, p.DeskKey, p.Name, name, phone, stages, plan, from));
				if (!res.Ok)
				{
					// Only master-database errors are logged; Fail's own result is discarded so
					// the client still gets the structured JSON below.
					if (res.MasterError) Fail("register-master", new Exception(res.ReasonEn), ar);
					return Json(new { ok = false, field = res.Field ?? "", exists = res.Exists, masterError = res.MasterError, message = res.Reason(ar) });
				}
				// Updated tells a refreshed pending request apart from a new one, and each case
				// gets its own message.
				return Json(new
				{
					ok = true,
					updated = res.Updated,
					kind = p.Kind,
					id = p.OutId,
					vat = p.Owner.BoundVat,
					company = p.Name ?? "",
					message = res.Updated
						? T("طلبك السابق للرقم الضريبي " + p.Owner.BoundVat + " ما زال بانتظار تفعيل الإدارة، وحُدّثت بياناته.", "Your earlier request for VAT number " + p.Owner.BoundVat + " is still waiting for the administration to activate it, and its details were updated.")
						: T("أُرسل طلب الاشتراك للرقم الضريبي " + p.Owner.BoundVat + "، ويظهر لدى الإدارة غير مفعّل حتى تراجعه وتفعّله، ثم تُفعَّل النسخة به.", "The subscription request for VAT number " + p.Owner.BoundVat + " was sent. It shows to the administration as inactive until they review and activate it; then the copy is activated with it.")
				});
			}
			catch (Exception ex) { return Fail("register", ex, ar); }
		}

		/// <summary>Licence check for a copy served by a company's local server, activated for a dongle or a serial.</summary>
		[HttpPost]
		public async Task<ActionResult> LicCheck(string kind, string id, string vat, string primary, string mismatch, string archive, string from, string device = null, string deviceName = null, string platform = null, string build = null)
		{
			string ip = BelroMex.Data.LoginHandoff.ClientIp(Request) ?? (Request.UserHostAddress ?? "");
			string tk = "valic|" + ip;
			int appBuild = BelroMex.Data.VatAuditActivation.AppBuild(build, VaDevice(device));
			// Refusals answer ok=true with allowed=false, a definite verdict, unlike the
			// ok=false/masterError replies, which mean the server could not decide and the client
			// should retry.
			Func<string, string, JsonResult> refused = (a, e) => Json(new { ok = true, allowed = false, reasonAr = a, reasonEn = e, licensed = new string[0] });
			try
			{
				if (BelroMex.Data.LocalMode.Enabled) return refused("خادم التراخيص هو syrenia.com، لا خادم محلي.", "The licence server is syrenia.com, not a local server.");
			// The old-app refusal comes before the throttle check and carries deviceRefused and
			// oldApp flags for the client.
			if (BelroMex.Data.VatAuditActivation.IsOldApp(VaDevice(device), appBuild)) return Json(new { ok = true, allowed = false, deviceRefused = true, oldApp = true, reasonAr = BelroMex.Data.VatAuditActivation.OldAppAr, reasonEn = BelroMex.Data.VatAuditActivation.OldAppEn, licensed = new string[0] });
			// Hitting the limit of 30 is reported as a masterError, a transient state, not as a
			// licence refusal.
			if (BelroMex.Data.LoginThrottle.Reached(tk, 30))
				return Json(new { ok = false, masterError = true, reasonAr = "طلبات فحص كثيرة من هذا الخادم، أعد المحاولة بعد ربع ساعة.", reasonEn = "Too many checks from this server, try again in a quarter of an hour." });

			string k = BelroMex.Data.VatAuditActivation.Kind(kind);
			// Only desk kinds are checked here; below, "dongle" gets its own wording and any other
			// desk kind gets the serial wording.
			if (!BelroMex.Data.VatAuditActivation.IsDesk(k)) return refused("فحص الخادم المحلي لنسخة مفعّلة لدونجل أو سيريال وحدها.", "The local server check is for a copy activated for a dongle or a serial only.");
			BelroMex.Data.VatAuditActivation.DeskReg reg;
			try { reg = await Task.Run(() => BelroMex.Data.VatAuditActivation.FindDesk(k, id, null)); }
			catch (Exception e) { Fail("liccheck-registry", e, false); return Json(new { ok = false, masterError = true, reasonAr = "تعذّرت قراءة سجل التراخيص على syrenia.com، أعد المحاولة بعد قليل.", reasonEn = "Could not read the licence registry on syrenia.com, try again shortly." }); }
			if (reg == null)
			{
				// Only an unknown dongle or serial counts as a failure, so repeated probing of ids
				// that do not exist is what trips the throttle.
				BelroMex.Data.LoginThrottle.RegisterFailure(tk);
				return k == "dongle"
					? refused("الدونجل المفعّلة له هذه النسخة غير موجود في سجل التراخيص.", "The dongle this copy is activated for is not in the licence registry.")
					: refused("السيريال المفعّلة له هذه النسخة غير موجود في سجل التراخيص.", "The serial this copy is activated for is not in the licence registry.");
			}
			// A suspended registration is refused without counting as a failure.
			if (!reg.Active)
				return k == "dongle"
					? refused("الدونجل المفعّلة له هذه النسخة موقوف، فإدارة تحليل ومطابقة الإقرار متوقفة. تواصل مع الدعم.", "The dongle this copy is activated for is suspended, so the VAT return reconciliation module is stopped. Contact support.")
					: refused("السيريال المفعّلة له هذه النسخة موقوف، فإدارة تحليل ومطابقة الإقرار متوقفة. تواصل مع الدعم.", "The serial this copy is activated for is suspended, so the VAT return reconciliation module is stopped. Contact support.");

			Visual.Analytics.VatAudit.VatLicenseCheck res = new Visual.Analytics.VatAudit.VatLicenseCheck
			{
				PrimaryTrn = Visual.Analytics.VatAudit.VatTrn.Normalize(primary ?? ""),
				MismatchTrn = string.IsNullOrWhiteSpace(mismatch) ? null : Visual.Analytics.VatAudit.VatTrn.Normalize(mismatch)
			};
			try
			{
				// The archive is a JSON map of VAT number to count. At most 50 entries are read,
				// keys that normalize to empty are skipped, and a later key that normalizes to the
				// same number overwrites the earlier one.
				Dictionary<string, int> arch = string.IsNullOrWhiteSpace(archive) ? null : JsonConvert.DeserializeObject<Dictionary<string, int>>(archive);
				if (arch != null) foreach (KeyValuePair<string, int> a in arch.Take(50))
					{
						string t = Visual.Analytics.VatAudit.VatTrn.Normalize(a.Key ?? "");
						if (t.Length > 0) res.ArchiveTrns[t] = a.Value;
					}
			}
			catch (Exception) { }
			if (!Visual.Analytics.VatAudit.VatTrn.IsValid(res.PrimaryTrn))
				return refused("الرقم الضريبي لقاعدة خادم الشركة غير صالح.", "The VAT number of the company server's database is not valid.");

			// The owner combines the registry keys with the VAT number the client sent, plus the
			// device details.
			Visual.Analytics.VatAudit.VatOwner owner = Visual.Analytics.VatAudit.VatOwner.Desk(reg.Keys, vat).WithDevice(VaDevice(device), platform, VaDeviceName(deviceName));
			string master = BelroMex.Data.TenantCatalog.MasterConnString("VisualErp");
			string seen = "local:" + k + ":" + reg.Number + " b" + appBuild + " " + from + " via " + ip;
			// The audit trail is capped at 200 characters, so a long client-supplied "from" cannot
			// grow it without bound.
			if (seen.Length > 200) seen = seen.Substring(0, 200);

			Visual.Analytics.VatAudit.VatLicenseCheck j = await Task.Run(() =>
				Visual.Analytics.VatAudit.VatAuditLicenses.Judge(res, master, owner, seen));
			// Judge returns the verdict as a new check, which replaces the request object before
			// it is shaped by CentralJson.
			res = j;
			return Json(BelroMex.Data.VatAuditData.CentralJson(res));
			}
			catch (Exception ex)
			{
				Fail("liccheck", ex, false);
				// The exception text is echoed in both languages.
				return Json(new { ok = false, masterError = true, reasonAr = "خطأ في خادم التراخيص: " + ex.Message, reasonEn = "Licence server error: " + ex.Message });
			}
		}

		/// <summary>Keep-alive / state probe: the signed-in user, the database and its days left.</summary>
		[HttpPost]
		public ActionResult Ping()
		{
			BelroMex.Data.VaAppSession s = BelroMex.Data.VaAppSession.Get(HttpContext);
			// With no session the reply is auth=false, which the client reads as signed out.
			return s != null ? (ActionResult)Json(Who(s)) : Json(new { ok = false, auth = false });
		}

		/// <summary>End the session.</summary>
		[HttpPost]
		public ActionResult Logout()
		{
			// Setting the session to null ends it.
			BelroMex.Data.VaAppSession.Set(HttpContext, null);
			return Json(new { ok = true });
		}

		private static object Who(BelroMex.Data.VaAppSession s)
		{
			return new
			{
				ok = true,
				api = ApiVersion,
				user = new { uid = s.Uid, name = s.DisplayName ?? s.UserName, userName = s.UserName, isAdmin = s.IsAdmin, canApprove = s.CanApprove },
				store = new { slug = s.Slug, name = s.StoreName, daysLeft = s.DaysLeft },
				readOnly = s.ReadOnly,
				// The account's VAT bind, or null when the account carries no number.
				bind = string.IsNullOrEmpty(s.BindKind) ? null : new { kind = s.BindKind, id = s.BindId, vat = s.BindVat },
			};
		}

		// ============================ Analyses ============================

		[HttpPost]
		public Task<ActionResult> State(bool refresh = false)
		{
			// State is the only action passing refresh as Run's second argument and false as its
			// third. The others pass false and true.
			return Run("State", refresh, false, async (s, c, ar) =>
			{
				Visual.Analytics.VatAudit.VatAuditIndex.StepResult ix = await Task.Run(() =>
					Visual.Analytics.VatAudit.VatAuditIndex.Status(c.Cs)).ConfigureAwait(false);
				return Json(new { ok = true, license = BelroMex.Data.VatAuditData.LicenseJson(c.Check, ar), index = IndexJson(ix), admin = s.IsAdmin });
			}, false, null, null);
		}

		[HttpPost]
		public Task<ActionResult> IndexStep()
		{
			return Run("IndexStep", false, true, async (s, c, ar) =>
			{
				Visual.Analytics.VatAudit.VatAuditIndex.StepResult ix = await Task.Run(() =>
					Visual.Analytics.VatAudit.VatAuditIndex.Step(c.Cs, 8, 300)).ConfigureAwait(false);
				// Cached results are dropped only when indexing finished and actually added
				// entries, so a step that added nothing keeps them.
				if (ix.Done && ix.Added > 0) BelroMex.Data.VatAuditData.Forget(c);
				return Json(new { ok = true, index = IndexJson(ix) });
			}, false, null, null);
		}

		[HttpPost]
		public Task<ActionResult> IndexReset()
		{
			return Run("IndexReset", false, true, async (s, c, ar) =>
			{
				// The admin check sits inside the lambda, after Run has built the context.
				if (!s.IsAdmin) return Json(new { ok = false, message = ar ? "إعادة بناء الفهرس للمدير." : "Rebuilding the index is for an admin." });
				await Task.Run(() => Visual.Analytics.VatAudit.VatAuditIndex.Reset(c.Cs)).ConfigureAwait(false);
				// After a reset, cached results are forgotten so nothing computed from the old
				// index is reused.
				BelroMex.Data.VatAuditData.Forget(c);
				return Json(new { ok = true });
			}, false, null, null);
		}

		[HttpPost]
		public Task<ActionResult> TaxPeriodList()
		{
			return Run("TaxPeriodList", false, true, async (s, c, ar) =>
			{
				List<Visual.Analytics.VatAudit.TaxPeriodInfo> periods = await Task.Run(() =>
					Visual.Analytics.VatAudit.VatAuditBooks.TaxPeriods(c.Cs, ar)).ConfigureAwait(false);
				return Json(new { ok = true, periods = periods });
			}, false, null, null);
		}

		[HttpPost]
		public Task<ActionResult> ReadyData(string from, string to, int threshold = 50, bool przSale = false, bool przBuy = false, bool? przEnt = null)
		{
			return Run("ReadyData", false, true, async (s, c, ar) =>
			{
				DateTime f, t;
				// An unparsable or invalid range is answered by BadRange before any query runs.
				if (!BelroMex.Data.VatAuditData.Range(from, to, out f, out t)) return BadRange(ar);
				Visual.Analytics.VatAudit.VatReadiness ready = await Task.Run(() =>
					Visual.Analytics.VatAudit.VatAuditReadiness.Run(c.Cs, f, t, c.Allowed, threshold, ar, Prz(przSale, przBuy, przEnt))).ConfigureAwait(false);
				return Json(new { ok = true, ready = ready, admin = s.IsAdmin });
			}, false, from, to);
		}

		[HttpPost]
		public Task<ActionResult> WizData(string from, string to, string act, int step = 0, string code = null, string reason = null, int threshold = 50, bool przSale = false, bool przBuy = false, bool? przEnt = null)
		{
			// A blank act means "load". It is computed outside the lambda so Run's fifth argument
			// is true for every other action.
			string kind = string.IsNullOrWhiteSpace(act) ? "load" : act.Trim().ToLowerInvariant();
			return Run("WizData", false, true, async (s, c, ar) =>
			{
				DateTime f, t;
				if (!BelroMex.Data.VatAuditData.Range(from, to, out f, out t)) return BadRange(ar);
				Visual.Analytics.VatAudit.WizAction action = new Visual.Analytics.VatAudit.WizAction
				{
					Kind = kind,
					Step = step,
					Code = code,
					Reason = reason,
					User = s.UserName ?? "",
					Admin = s.IsAdmin,
					CanApprove = s.CanApprove
				};
				Visual.Analytics.VatAudit.WizState wiz = await Task.Run(() =>
					Visual.Analytics.VatAudit.VatAuditWizard.Run(c.Cs, f, t, c.Allowed, threshold, ar, action, Prz(przSale, przBuy, przEnt))).ConfigureAwait(false);
				return Json(new { ok = true, wiz = wiz, admin = s.IsAdmin });
			}, kind != "load", from, to);
		}

		[HttpPost]
		public Task<ActionResult> SnapTake(string from, string to, string filedOut, string filedIn, string filedOn, string filedRef, string note, bool replace = false, string year = null, bool przSale = false, bool przBuy = false, bool? przEnt = null)
		{
			return Run("SnapTake", false, true, async (s, c, ar) =>
			{
				DateTime f, t;
				if (!BelroMex.Data.VatAuditData.Range(from, to, out f, out t)) return BadRange(ar);
				// The snapshot is written through the connection TargetAsync resolves for the
				// requested year, not through c.Cs.
				Target tg = await TargetAsync(s, c, year, ar).ConfigureAwait(false);
				if (tg.Error != null) return Json(new { ok = false, message = tg.Error });
				// Replacing is checked only after the target resolves, so a bad year is reported
				// before a permission error.
				if (replace && !s.IsAdmin)
					return Json(new { ok = false, message = ar ? "استبدال لقطة محفوظة للمدير وحده." : "Only the administrator can replace a saved snapshot." });
				decimal? outVat, inVat;
				DateTime? on;
				// The parses short-circuit, so the first invalid figure or date rejects the whole
				// request.
				if (!OptDec(filedOut, out outVat) || !OptDec(filedIn, out inVat) || !OptDate(filedOn, out on))
					return Json(new { ok = false, message = ar ? "أرقام الإقرار المقدَّم أو تاريخه غير صحيحة." : "The filed return figures or date are not valid." });
				Visual.Analytics.VatAudit.SnapFiled filed = new Visual.Analytics.VatAudit.SnapFiled { OutVat = outVat, InVat = inVat, On = on, Ref = filedRef };
				Visual.Analytics.VatAudit.SnapTakeResult r = await Task.Run(() =>
					Visual.Analytics.VatAudit.VatAuditSnap.Take(tg.Cs, f, t, filed, note, s.UserName ?? "", PreVia, replace, ar, Prz(przSale, przBuy, przEnt))).ConfigureAwait(false);
				// Take reports success as Code 0; any other code returns ok=false with Take's
				// message.
				return Json(new { ok = r.Code == 0, code = r.Code, message = r.Message, snap = r.Snap, checks = r.Checks, admin = s.IsAdmin });
			}, true, from, to);
		}

		[HttpPost]
		public Task<ActionResult> BranchTaxData(string from, string to, bool przSale = false, bool przBuy = false, bool? przEnt = null)
		{
			return Run("BranchTaxData", false, true, async (s, c, ar) =>
			{
				DateTime f, t;
				if (!BelroMex.Data.VatAuditData.Range(from, to, out f, out t)) return BadRange(ar);
				// The branch totals and their self-checks run in one thread-pool task, and the
				// checks are given the same result object b.
				var d = await Task.Run(() =>
				{
					Visual.Analytics.VatAudit.BranchTaxResult b = Visual.Analytics.VatAudit.VatAuditBooks.BranchTax(c.Cs, f, t, ar, Prz(przSale, przBuy, przEnt));
					return new { r = b, checks = Visual.Analytics.VatAudit.VatSelfChecks.Branches(c.Cs, b, f, t, ar) };
				}).ConfigureAwait(false);
				return Json(new { ok = true, rows = d.r.Rows, total = d.r.Total, checks = d.checks });
			}, false, from, to);
		}

		[HttpPost]
		public Task<ActionResult> DupData(string from, string to)
		{
			return Run("DupData", false, true, async (s, c, ar) =>
			{
				DateTime f, t;
				if (!BelroMex.Data.VatAuditData.Range(from, to, out f, out t)) return BadRange(ar);
				List<Visual.Analytics.VatAudit.VatDupRow> d = await Task.Run(() =>
					Visual.Analytics.VatAudit.VatAuditStats.Duplicates(c.Cs, f, t, c.Allowed)).ConfigureAwait(false);
				// The count and the VAT and total sums cover every duplicate, while rows is cut to
				// MaxRows and capped flags that the list was cut.
				return Json(new
				{
					ok = true,
					count = d.Count,
					extraVat = d.Sum(r => r.ExtraVat),
					extraTotal = d.Sum(r => r.ExtraTotal),
					rows = d.Take(MaxRows).ToList(),
					capped = d.Count > MaxRows
				});
			}, false, from, to);
		}

		[HttpPost]
		public Task<ActionResult> DashData(string from, string to, bool quarterly = false)
		{
			return Run("DashData", false, true, async (s, c, ar) =>
			{
				DateTime f, t;
				if (!BelroMex.Data.VatAuditData.Range(from, to, out f, out t)) return BadRange(ar);
				var d = await Task.Run(() =>
				{
					// The quarterly flag goes to the dashboard builder, and the self-checks are
					// run against the dashboard it returns.
					Visual.Analytics.VatAudit.VatDashboard b = Visual.Analytics.VatAudit.VatAuditStats.Dashboard(c.Cs, f, t, quarterly, c.Allowed);
					return new { d = b, checks = Visual.Analytics.VatAudit.VatSelfChecks.Dashboard(c.Cs, b, f, t, c.Allowed, ar) };
				}).ConfigureAwait(false);
				return Json(new { ok = true, dash = d.d, checks = d.checks });
			}, false, from, to);
		}
	}
}
