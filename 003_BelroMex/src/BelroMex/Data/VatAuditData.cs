/*
 * Builds the per-session VAT audit licence context for the web host. GetForAppAsync derives a
 * cache key from the session's tenant and binding, then refuses read-only sessions and old app
 * builds outright. Otherwise it reuses a one-minute cached evaluation or computes a new one: it
 * first checks the central tenant row through SubscriberStopped, then runs the local or central
 * licence evaluation. The result is wrapped in a Ctx that carries the connection string, the
 * evaluation, the licensed TRN set and the key, which Forget later uses to evict the cache entry.
 * CentralJson and LicenseJson shape an evaluation for responses, while SplitIds and Range parse
 * request inputs.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using Visual.Analytics.VatAudit;

namespace BelroMex.Data
{
    /// <summary>
    /// The web host's access to the VAT-return-audit module. Licence evaluation
    /// lives in Visual.Analytics.VatAudit; this class resolves the connection
    /// strings, checks the subscription, caches the licence evaluations and
    /// shapes them as JSON.
    /// </summary>
    public static class VatAuditData
    {
        /// <summary>
        /// Parses positive integer ids separated by commas, spaces or semicolons, and null input
        /// gives an empty list. Tokens that fail to parse, or that are zero or negative, are
        /// dropped, and duplicates collapse in first-seen order, so "3, 7;x;3;-2" yields [3, 7].
        /// </summary>
        public static List<int> SplitIds(string iids)
        {
            return (iids ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x =>
                {
                    int i;
                    // Invariant culture keeps parsing independent of the server locale. Values
                    // outside the int range fail TryParse and become 0, which the following filter
                    // removes.
                    return int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : 0;
                })
                .Where(v => v > 0)
                .Distinct()
                .ToList();
        }

        /// <summary>The licence evaluation for an app session, cached for a
        /// minute unless a refresh is asked for.</summary>
        public static async Task<VatAuditData.Ctx> GetForAppAsync(VaAppSession s, string ip, bool refresh = false)
        {
            // The key covers slug, server, database and the whole binding, so two sessions share a
            // cached evaluation only when every one of these parts matches.
            string key = s.Slug + "|" + s.Server + "|" + s.Database + "|"
                + s.BindKind + ":" + s.BindId + ":" + s.BindVat + ":" + s.BindDevice;
            // A caller description passed to the evaluator; the bind part and the build appear
            // only when set, giving for example "app:t1/Db1/user1 K:5 b40" followed by the IP.
            string from = "app:" + s.Slug + "/" + s.Database + "/" + s.UserName
                + (string.IsNullOrEmpty(s.BindKind) ? "" : " " + s.BindKind + ":" + s.BindId)
                + (s.AppBuild > 0 ? " b" + s.AppBuild : "") + " " + ip;
            string cs = s.ConnectionString;
            string cacheKey = "vatlic:" + key;
            VatLicenseCheck chk;
            // Read-only sessions are refused before any cache lookup or database read, and this
            // refusal is built anew on each call rather than cached.
            if (s.ReadOnly)
                // Read-only ≡ expired: same refusal.
                chk = new VatLicenseCheck
                {
                    ReasonAr = "انتهى اشتراككم، فإدارة تحليل ومطابقة الإقرار الضريبي متوقفة حتى التجديد.",
                    ReasonEn = "Your subscription has expired, so the VAT return reconciliation module is stopped until you renew.",
                };
            else if (VatAuditActivation.IsOldApp(s.BindDevice, s.AppBuild > 0 ? s.AppBuild : VatAuditActivation.AppBuild(null, s.BindDevice)))
                // An app build older than the minimum: refusal, no cache.
                chk = new VatLicenseCheck
                {
                    DeviceRefused = true,
                    ReasonAr = VatAuditActivation.OldAppAr,
                    ReasonEn = VatAuditActivation.OldAppEn,
                };
            else
            {
                // A refresh bypasses the cached entry but still stores the new result below, where
                // Insert replaces the old entry under the same key.
                chk = refresh ? null : HttpRuntime.Cache[cacheKey] as VatLicenseCheck;
                if (chk == null)
                {
                    // The catalog connection string used both for the tenant-stop check and for
                    // the central evaluation.
                    string master = TenantCatalog.MasterConnString("ZallaRia");
                    string slug = s.Slug, srv = s.Server, db = s.Database,
                        bound = s.BindVat, dev = s.BindDevice,
                        devName = s.BindDeviceName, plat = s.BindPlatform;
                    // Tenant-stopped = hard refusal even if the per-client row
                    // is fine (one read of the small Tenants row).
                    chk = LocalMode.NoMaster ? null : await Task.Run(() => SubscriberStopped(master, slug, srv, db)).ConfigureAwait(false);
                    // Only a tenant that is not stopped reaches the full licence evaluation. When
                    // LocalMode.NoMaster is set, the stop check is skipped and this branch always
                    // runs.
                    if (chk == null)
                    {
                        chk = LocalMode.Enabled
                            ? await VatAuditActivation.LocalCheckAsync(s, cs, from).ConfigureAwait(false)
                            : await Task.Run(() => VatAuditLicenses.Evaluate(cs, master,
                                VatOwner.Web(slug, bound).WithDevice(dev, plat, devName), from)).ConfigureAwait(false);
                    }
                    // Results flagged MasterError are not cached, so the next call tries the
                    // catalog again. Every other result, refusals included, is held for one minute
                    // with absolute, not sliding, expiry.
                    if (!chk.MasterError) HttpRuntime.Cache.Insert(cacheKey, chk, null,
                        DateTime.UtcNow.AddMinutes(1), Cache.NoSlidingExpiration);
                }
            }
            // Allowed is an ordinal, case-sensitive set of licensed TRNs. A null LicensedTrns
            // yields an empty set instead of an exception.
            return new VatAuditData.Ctx
            {
                Cs = cs, Check = chk, Key = key,
                Allowed = new HashSet<string>(chk.LicensedTrns ?? new List<string>(), StringComparer.Ordinal),
            };
        }

        /// <summary>Reads the tenant's IsActive flag in the central Tenants
        /// catalog for this server and database. A missing row or an active
        /// tenant is fine; an unreachable catalog or an inactive tenant refuses.
        /// Returns null when the tenant is fine, else a refusal to serve.</summary>
        private static VatLicenseCheck SubscriberStopped(string master, string slug, string server, string database)
        {
            // Any exception while opening or querying the catalog becomes a MasterError refusal
            // carrying the exception message, which GetForAppAsync then leaves uncached.
            try
            {
                using (SqlConnection mc = new SqlConnection(master))
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT TOP 1 ISNULL(CAST(IsActive AS int), 1) FROM dbo.Tenants "
                    + "WHERE Slug = @s AND ServerName = @srv AND DatabaseName = @db", mc))
                {
                    cmd.CommandTimeout = 30;
                    // Only the slug is trimmed; server and database are sent as given, with null
                    // sent as an empty string.
                    cmd.Parameters.AddWithValue("@s", (slug ?? "").Trim());
                    cmd.Parameters.AddWithValue("@srv", server ?? "");
                    cmd.Parameters.AddWithValue("@db", database ?? "");
                    mc.Open();
                    object r = cmd.ExecuteScalar();
                    // ISNULL turns a NULL IsActive into 1, so only a row reading exactly 0 falls
                    // through to the suspended refusal. No row (a null scalar) or any nonzero
                    // value means the tenant is fine.
                    if (r == null || r == DBNull.Value || Convert.ToInt32(r) != 0) return null;
                }
            }
            catch (Exception ex)
            {
                return new VatLicenseCheck
                {
                    MasterError = true,
                    ReasonAr = "تعذّر الاتصال بخادم التراخيص للتحقق من الاشتراك: " + ex.Message,
                    ReasonEn = "Could not reach the licence server to verify the subscription: " + ex.Message,
                };
            }
            // Reached only when IsActive reads 0. This refusal has no MasterError flag, so
            // GetForAppAsync caches it for a minute like any other evaluation.
            return new VatLicenseCheck
            {
                ReasonAr = "اشتراككم موقوف، فإدارة تحليل ومطابقة الإقرار الضريبي متوقفة. تواصل مع الدعم.",
                ReasonEn = "Your subscription is suspended, so the VAT return reconciliation module is stopped. Contact support.",
            };
        }

        /// <summary>JSON of the central licence view.</summary>
        public static object CentralJson(VatLicenseCheck c)
        {
            // Dates are sent as yyyy-MM-dd, or empty when unset, and nullable counts default to 0.
            // Stages defaults to -1, so an unset value differs from zero, and license is null when
            // the evaluation carries none.
            VatLicense lic = c.License;
            return new
            {
                ok = true,
                allowed = c.Allowed,
                masterError = c.MasterError,
                deviceRefused = c.DeviceRefused,
                reasonAr = c.ReasonAr, reasonEn = c.ReasonEn,
                licensed = c.LicensedTrns,
                license = lic == null ? null : new
                {
                    vat = lic.VatNumber, company = lic.Company,
                    start = lic.StartDate.HasValue ? lic.StartDate.Value.ToString("yyyy-MM-dd") : "",
                    expiry = lic.ExpiryDate.HasValue ? lic.ExpiryDate.Value.ToString("yyyy-MM-dd") : "",
                    active = lic.IsActive, source = lic.Source,
                    trial = lic.IsTrial, trialPerms = lic.Trial.GetValueOrDefault(), planKind = lic.PlanKind.GetValueOrDefault(),
                    returnFrom = lic.ReturnFrom.HasValue ? lic.ReturnFrom.Value.ToString("yyyy-MM-dd") : "",
                    returnTo = lic.ReturnTo.HasValue ? lic.ReturnTo.Value.ToString("yyyy-MM-dd") : "",
                    stages = lic.Stages.GetValueOrDefault(-1),
                    devices = c.Devices, maxDevices = lic.MaxDevices.GetValueOrDefault(),
                },
            };
        }

        /// <summary>Drop this tenant's cached evaluation so the UI sees a change now.</summary>
        public static void Forget(VatAuditData.Ctx c)
        {
            // Uses the same "vatlic:" prefix and Key as GetForAppAsync, so it removes exactly the
            // entry that session's evaluation was stored under. A null context does nothing.
            if (c != null) HttpRuntime.Cache.Remove("vatlic:" + c.Key);
        }

        /// <summary>The day-ISO range the report pages send, parsed into the
        /// start day and the exclusive end (the day after 'to'); false when a
        /// day is invalid, the range is reversed or longer than 3700 days.</summary>
        public static bool Range(string from, string to, out DateTime f, out DateTime tEx)
        {
            // Both outputs are set first so that every false return leaves them at MinValue.
            f = DateTime.MinValue; tEx = DateTime.MinValue;
            DateTime a, b;
            string ft = from ?? "", tt = to ?? "";
            // Exact parsing rejects times, other separators and unpadded parts such as "2024-1-5".
            if (!DateTime.TryParseExact(ft, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out a)) return false;
            if (!DateTime.TryParseExact(tt, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out b)) return false;
            // Equal days form a valid one-day range. The limit counts whole days between the two
            // dates, so a span of 3700 days passes and 3701 fails.
            if (b < a || (b - a).TotalDays > 3700) return false;
            // The exclusive end lets callers filter with >= f and < tEx; a range ending on the
            // 31st gives a tEx of the 1st of the next month.
            f = a.Date; tEx = b.Date.AddDays(1);
            return true;
        }

        /// <summary>JSON of a license evaluation for the UI.</summary>
        public static object LicenseJson(VatLicenseCheck c, bool ar)
        {
            // Unlike CentralJson, this resolves codes into UI values. Trial permissions, plan and
            // stages become key lists or names, the reason and banners follow the ar flag, and
            // archive TRNs become {trn, count} pairs.
            VatLicense lic = c.License;
            return new
            {
                allowed = c.Allowed,
                reason = c.Reason(ar),
                settingsTrn = c.SettingsTrn,
                primaryTrn = c.PrimaryTrn,
                licensed = c.LicensedTrns,
                excluded = c.ExcludedTrns,
                archiveTrns = c.ArchiveTrns.Select(k => new { trn = k.Key, count = k.Value }).ToList(),
                autoBound = c.AutoBound,
                masterError = c.MasterError,
                deviceRefused = c.DeviceRefused,
                license = lic == null ? null : new
                {
                    vat = lic.VatNumber, company = lic.Company,
                    start = lic.StartDate.HasValue ? lic.StartDate.Value.ToString("yyyy-MM-dd") : "",
                    expiry = lic.ExpiryDate.HasValue ? lic.ExpiryDate.Value.ToString("yyyy-MM-dd") : "",
                    active = lic.IsActive, source = lic.Source, trial = lic.IsTrial,
                    trialAllows = VatTrial.Keys(lic.Trial),
                    trialNote = lic.IsTrial ? VatTrial.Banner(ar) : "",
                    plan = VatPlan.Key(lic.PlanKind),
                    planName = VatPlan.Name(lic.PlanKind, ar),
                    returnFrom = lic.ReturnFrom.HasValue ? lic.ReturnFrom.Value.ToString("yyyy-MM-dd") : "",
                    returnTo = lic.ReturnTo.HasValue ? lic.ReturnTo.Value.ToString("yyyy-MM-dd") : "",
                    stages = VatStages.Keys(lic.Stages),
                    devices = c.Devices, maxDevices = lic.MaxDevices.GetValueOrDefault(),
                },
            };
        }

        /// <summary>The tenant's connection string, licence evaluation and licensed TRN set.</summary>
        public sealed class Ctx
        {
            public string Cs;
            public VatLicenseCheck Check;
            public HashSet<string> Allowed;
            /// <summary>
            /// Holds the cache key without the "vatlic:" prefix, which Forget adds back when
            /// evicting.
            /// </summary>
            public string Key;
        }

    }
}
