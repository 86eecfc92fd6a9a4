/*
 * Decides whether a desk-bound copy of the auditor app may work against a company server. It
 * normalises the kind and build the client sends, flags copies that are too old, finds the desk's
 * row in the master database, and asks the central licence server to confirm the licence for the
 * VAT numbers read from the store database. LocalCheckAsync depends on the binding fields stored
 * in VaAppSession at activation. It fills one VatLicenseCheck step by step and returns early with
 * Arabic and English reasons at each failing stage. Any failure to reach the server is reported as
 * MasterError.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Visual.Analytics.VatAudit;

namespace BelroMex.Data
{
    //  Desks:   dbo.tblVisualAIData — the serial desk
    //           dbo.tblUsersData    — the dongle desk
    //  Validator  <licence server>/VaApp/LicCheck
    public static class VatAuditActivation
    {
        /// <summary>
        /// Kind returns exactly one of these three strings, or null.
        /// </summary>
        public const string KindWeb = "web";
        public const string KindDongle = "dongle";
        public const string KindSerial = "serial";

        /// <summary>
        /// Outside local mode, builds below this count as old, and both old-app messages quote this
        /// value.
        /// </summary>
        public const int MinAppBuild = 10;

        /// <returns>
        ///  true for a copy without a device id or below build 10, outside local mode.
        /// </returns>
        public static bool IsOldApp(string device, int build)
        {
            // With device "pc1" and build 9 the result is true; with build 10 it is false. A blank
            // device is always old, and local mode never is.
            return !LocalMode.Enabled &&
                   (string.IsNullOrWhiteSpace(device) || build < MinAppBuild);
        }

        /// <summary>
        ///  The build the client reports, else 11 for a copy that sends a device
        ///  id and 9 for one that does not.
        /// </summary>
        public static int AppBuild(string sent, string device)
        {
            int b;
            // NumberStyles.None refuses signs and separators, so "12" gives 12, while "-3", "0",
            // "1,2" or null fall through to the default.
            if (int.TryParse((sent ?? "").Trim(), NumberStyles.None,
                             CultureInfo.InvariantCulture, out b) && b > 0) return b;
            // With no reported build, a copy that sends a device id gets 11 and passes IsOldApp.
            // One without a device id gets 9, below MinAppBuild.
            return string.IsNullOrWhiteSpace(device) ? 9 : 11;
        }

        /// <summary>
        /// The Arabic text of the old-app message. Both texts embed MinAppBuild, so they follow any
        /// change to it.
        /// </summary>
        public static string OldAppAr
        {
            get
            {
                return "هذه النسخة من تطبيق LORMETRO VAT Audit قديمة وتوقّف العمل بها. " +
                       "ثبّت الإصدار الجديد (" + MinAppBuild + " أو أحدث) ثم أعد المحاولة، " +
                       "ويرسله لكم الدعم.";
            }
        }

        public static string OldAppEn
        {
            get
            {
                return "This copy of LORMETRO VAT Audit is out of date and no longer works. " +
                       "Install the new version (" + MinAppBuild + " or later), then try " +
                       "again; support can send it to you.";
            }
        }

        public static string Kind(string k)
        {
            // The check ignores case and surrounding spaces, so " Dongle " gives "dongle". Null,
            // empty or unknown values give null.
            var v = (k ?? "").Trim().ToLowerInvariant();
            return v == KindWeb || v == KindDongle || v == KindSerial ? v : null;
        }

        /// <summary>
        /// "web" is a valid kind but not a desk, so it never reaches the desk lookups.
        /// </summary>
        public static bool IsDesk(string kind) { return kind == KindDongle || kind == KindSerial; }

        public sealed class DeskReg
        {
            public string Kind, Number, Slug, Company;
            public int Did;
            public bool Active;
            /// <summary>
            /// Identity keys for the desk: "S:" plus DID for a serial desk, "D:" plus the number
            /// for a dongle desk, and "C:" plus the Slug when one is set.
            /// </summary>
            public List<string> Keys = new List<string>();
        }

        /// <summary>
        ///  Find a desk in the master database.
        ///  Dongle: the dongle serial. Serial: the number, else the BIOS serial.
        /// </summary>
        public static DeskReg FindDesk(string kind, string number, string biosSn = null)
        {
            number = (number ?? "").Trim();
            // A blank or over-long number returns null before any connection is opened.
            if (!IsDesk(kind) || number.Length == 0 || number.Length > 100) return null;
            var table = kind == KindSerial ? "dbo.tblVisualAIData" : "dbo.tblUsersData";

            using (var cn = new SqlConnection(TenantCatalog.MasterConnString("VisNet_Data")))
            {
                cn.Open();
                // COL_LENGTH returns NULL for a missing column, which lets the query below adapt
                // to tables without Slug or Pc_Bios.
                Func<string, bool> hasCol = delegate(string col)
                {
                    using (var q = new SqlCommand(
                        "SELECT COL_LENGTH(N'" + table + "', N'" + col + "')", cn))
                    {
                        q.CommandTimeout = 15;
                        var r = q.ExecuteScalar();
                        return r != null && r != DBNull.Value;
                    }
                };
                var hasSlug = hasCol("Slug");
                // The BIOS serial is used only for serial desks, only at 7 to 200 characters, and
                // only when the table has Pc_Bios.
                var sn = kind == KindSerial && biosSn != null && biosSn.Length > 6 && biosSn.Length <= 200
                         && hasCol("Pc_Bios") ? biosSn : null;

                // Takes one row: an exact number match ranks before a BIOS match, then active
                // rows, then the highest DID. A missing Slug column is selected as NULL and ends
                // up as "".
                using (var q = new SqlCommand(
                    "SELECT TOP 1 DID, LTRIM(RTRIM(Dnum)), " +
                    (hasSlug ? "Slug" : "CAST(NULL AS nvarchar(100))") + ", cANa, cENa," +
                    " ISNULL(CAST(IsActive AS int), 0) FROM " + table +
                    " WHERE LTRIM(RTRIM(Dnum)) = @n" +
                    (sn != null ? " OR (Pc_Bios IS NOT NULL AND Pc_Bios = @sn)" : "") +
                    " ORDER BY CASE WHEN LTRIM(RTRIM(Dnum)) = @n THEN 0 ELSE 1 END," +
                    " ISNULL(CAST(IsActive AS int), 0) DESC, DID DESC", cn))
                {
                    q.CommandTimeout = 15;
                    q.Parameters.AddWithValue("@n", number);
                    if (sn != null) q.Parameters.AddWithValue("@sn", sn);
                    using (var r = q.ExecuteReader())
                    {
                        if (!r.Read()) return null;
                        // Turns NULL into "" and trims, so later length checks never see null.
                        Func<int, string> s = delegate(int i)
                        {
                            return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i)).Trim();
                        };
                        var reg = new DeskReg
                        {
                            Kind = kind,
                            Did = Convert.ToInt32(r.GetValue(0)),
                            Number = s(1),
                            Slug = s(2),
                            Company = s(3).Length > 0 ? s(3) : s(4),
                            Active = Convert.ToInt32(r.GetValue(5)) != 0
                        };
                        // For example, a serial desk with DID 42 gets "S:42"; a dongle numbered
                        // "X1" with slug "s1" gets "D:X1" and "C:s1".
                        reg.Keys.Add(kind == KindSerial ? "S:" + reg.Did : "D:" + reg.Number);
                        if (reg.Slug.Length > 0) reg.Keys.Add("C:" + reg.Slug);
                        return reg;
                    }
                }
            }
        }

        /// <summary>
        /// One client is shared by all calls; each request gives up after 25 seconds.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };

        public static string CentralUrl
        {
            get
            {
                // LocalMode.LicenceUrl wins over the App:VaLicenceUrl setting. Trailing slashes
                // are removed so the path can be appended, and an empty result falls back to the
                // built-in address.
                var c = ((LocalMode.LicenceUrl
                          ?? ConfigurationManager.AppSettings["App:VaLicenceUrl"])
                         ?? "").Trim().TrimEnd('/');
                return c.Length > 0 ? c : "https://licensing.example";
            }
        }

        static DateTime? DayOf(JObject l, string k)
        {
            DateTime d;
            // Only the exact yyyy-MM-dd form is accepted; a missing key or any other form gives
            // null.
            return DateTime.TryParseExact(
                       l.Value<string>(k) ?? "", "yyyy-MM-dd",
                       CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ?
                   d : (DateTime?)null;
        }

        /// <summary>
        ///  Ask the licence server's /VaApp/LicCheck. Failure to reach it is
        ///  "can't verify" (MasterError), never "not licensed".
        /// </summary>
        public static async Task<VatLicenseCheck> LocalCheckAsync(VaAppSession s, string cs, string from)
        {
            // The synchronous ReadTrns runs on a pool thread. Its result is the object every later
            // step fills in and returns.
            VatLicenseCheck res = await System.Threading.Tasks.Task.Run(() => VatAuditLicenses.ReadTrns(cs)).ConfigureAwait(false);
            // Without a valid primary TRN, the result is returned as read and the licence server
            // is never called.
            if (!VatTrn.IsValid(res.PrimaryTrn)) return res;      // not a tenant of this site
            // The session must carry a desk kind, an id and a valid VAT number. Otherwise only the
            // reasons are set and nothing is sent.
            if (!IsDesk(s.BindKind) || string.IsNullOrWhiteSpace(s.BindId) ||
                !VatTrn.IsValid(s.BindVat))
            {
                res.ReasonAr = "خادم الشركة يعمل بنسخة من التطبيق مفعّلة لدونجل أو سيريال.";
                res.ReasonEn = "The company server works with a copy of the app activated for a dongle or a serial.";
                return res;
            }

            // Every value is a string: the archive map goes as JSON, absent values as "", and a
            // build of 0 as "".
            Dictionary<string, string> b = new Dictionary<string, string> {
                { "kind", s.BindKind },
                { "id", s.BindId },
                { "vat", s.BindVat },
                { "primary", res.PrimaryTrn },
                { "mismatch", res.MismatchTrn ?? "" },
                { "archive", JsonConvert.SerializeObject(res.ArchiveTrns ?? new Dictionary<string,int>()) },
                { "from", from ?? "" },
                { "device", s.BindDevice ?? "" },
                { "deviceName", s.BindDeviceName ?? "" },
                { "platform", s.BindPlatform ?? "" },
                { "build", s.AppBuild > 0 ? s.AppBuild.ToString(CultureInfo.InvariantCulture) : "" }
            };
            JObject j;
            try
            {
                // This adds TLS 1.2 to the process-wide protocol set, and any error in doing so is
                // ignored.
                try { System.Net.ServicePointManager.SecurityProtocol
                          |= System.Net.SecurityProtocolType.Tls12; } catch { }
                using (var post = new FormUrlEncodedContent(b))
                using (var hr = await Http.PostAsync(CentralUrl + "/VaApp/LicCheck", post)
                                           .ConfigureAwait(false))
                {
                    var txt = await hr.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The body is read first. A non-success status is then thrown, so it lands in
                    // the same catch as a network error.
                    if (!hr.IsSuccessStatusCode)
                        throw new Exception("HTTP " + (int)hr.StatusCode);
                    // A body that is not a JSON object also throws here and is treated as
                    // unreachable.
                    j = JObject.Parse(txt);
                }
            }
            catch (Exception e)
            {
                // Timeouts, DNS failures, error statuses and bad JSON all end here. Each is
                // flagged MasterError, with the URL and exception text in both reasons.
                res.MasterError = true;
                res.ReasonAr = "تعذّر الوصول إلى " + CentralUrl +
                               " للتحقق من ترخيص المدقق (يلزم اتصال بالإنترنت): " + e.Message;
                res.ReasonEn = "Could not reach " + CentralUrl +
                               " to verify the auditor licence (an internet connection is needed): " + e.Message;
                return res;
            }

            // When "ok" is missing or false, the server answered but refused. Its masterError flag
            // passes through, and each reason falls back to "message", then to fixed text.
            if (j.Value<bool?>("ok") != true)
            {
                res.MasterError = j.Value<bool?>("masterError") == true;
                res.ReasonAr = j.Value<string>("reasonAr") ?? j.Value<string>("message") ??
                               "رفض خادم التراخيص الفحص.";
                res.ReasonEn = j.Value<string>("reasonEn") ?? j.Value<string>("message") ??
                               "The licence server refused the check.";
                return res;
            }

            // Allowed is set only when "allowed" is literally true; null or a missing key mean no.
            res.Allowed       = j.Value<bool?>("allowed") == true;
            res.MasterError   = j.Value<bool?>("masterError") == true;
            res.ReasonAr      = j.Value<string>("reasonAr");
            res.ReasonEn      = j.Value<string>("reasonEn");
            // A missing or non-array "licensed" gives an empty list, and null or empty entries are
            // dropped.
            res.LicensedTrns  = ((JArray)(j["licensed"] as JArray ?? new JArray()))
                .Select(delegate(JToken t) { return (string)t; })
                .Where(delegate(string t) { return !string.IsNullOrEmpty(t); }).ToList();
            // These are archive TRNs the server did not license: archive {A, B} with licensed [A]
            // gives [B].
            res.ExcludedTrns  = res.ArchiveTrns.Keys.Where(delegate(string k) {
                return !res.LicensedTrns.Contains(k); }).ToList();

            var l = j["license"] as JObject;
            if (l != null)
            {
                Func<string, DateTime?> day = delegate(string k)
                { return DayOf(l, k); };
                // Optional fields become null when absent or out of range. planKind and maxDevices
                // must be above 0, and stages at least 0, so 0 stages is kept. Trial holds
                // trialPerms, or 0, only when trial is true, and source defaults to 1.
                res.License = new VatLicense {
                    VatNumber = l.Value<string>("vat") ?? "",
                    Company   = l.Value<string>("company"),
                    StartDate = day("start"),
                    ExpiryDate = day("expiry"),
                    IsActive  = l.Value<bool?>("active") == true,
                    Source    = l.Value<int?>("source") ?? 1,
                    Trial     = l.Value<bool?>("trial") == true ?
                                (l.Value<int?>("trialPerms") ?? 0) : (int?)null,
                    PlanKind  = (l.Value<int?>("planKind") ?? 0) > 0 ?
                                l.Value<int?>("planKind") : (int?)null,
                    ReturnFrom = day("returnFrom"),
                    ReturnTo   = day("returnTo"),
                    Stages = (l.Value<int?>("stages") ?? -1) >= 0 ?
                             l.Value<int?>("stages") : (int?)null,
                    MaxDevices = (l.Value<int?>("maxDevices") ?? 0) > 0 ?
                                 l.Value<int?>("maxDevices") : (int?)null
                };
                // Devices stays at its prior value when there is no license object, and is 0 when
                // the key is missing.
                res.Devices = l.Value<int?>("devices") ?? 0;
            }
            res.DeviceRefused = j.Value<bool?>("deviceRefused") == true;
            // LicensedTrns is cleared after ExcludedTrns was built from it, so ExcludedTrns still
            // reflects the server's list.
            if (!res.Allowed) res.LicensedTrns = new List<string>();
            return res;
        }
    }
}
