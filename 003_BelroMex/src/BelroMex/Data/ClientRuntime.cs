using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;

namespace BelroMex.Data
{
    /// <summary>
    /// Local-engine adapters: the small surface the ported library scripts rely on, backed by the
    /// local runtime.
    /// </summary>
    public static class LocalMode
    {
        /// <summary>Always on: the engine runs locally.</summary>
        public static bool Enabled { get { return true; } }

        /// <summary>Local profiles have no production/demo master gate.</summary>
        public static bool NoMaster { get { return true; } }

        public static string LicenceUrl { get { return CalteRo.EngineConfig.LicenceUrl; } }

        /// <summary>Locally no feature needs the internet, so there is never a message to show.</summary>
        public static Task<string> NeedsInternetAsync(string serviceUrl, bool arabic, string featureAr, string featureEn)
        {
            // This is an already completed task with a null result, meaning no message.
            return Task.FromResult<string>(null);
        }
    }
}
namespace BelroMex.Data
{
    /// <summary>Minimal arabic/english switch the scripts only read.</summary>
    public static class AppCulture
    {
        /// <summary>
        /// This is always true, so callers choosing text by it get the Arabic variant.
        /// </summary>
        public static bool IsArabic { get { return true; } }
    }

    /// <summary>Clock adapter: local time, same DD/MM/YYYY convention as the client.</summary>
    public static class Clock
    {
        /// <summary>
        /// This is local time, not UTC, so it follows the machine's time zone and clock changes.
        /// </summary>
        public static System.DateTime Now { get { return System.DateTime.Now; } }
        public static System.DateTime Today { get { return System.DateTime.Today; } }
    }

    public static class Loc
    {
        public static string TriB(bool arabic, string ar, string en)
        {
            return arabic ? ar : en;
        }
    }

    public static class MasterAccount
    {
        public static bool MatchesUserAndPassword(string user, string password)
        {
            // This always returns false, so no user and password pair ever matches.
            return false;
        }
    }

    public static class AuthSession { public const string FreeUser = "Admin"; public const string FreePassword = "123"; public static bool IsFreePlanKey(string planKey) { return false; } }
    /// <summary>
    /// The machine name is returned in place of an address, and the request is not read.
    /// </summary>
    public static class LoginHandoff { public static string ClientIp(System.Web.HttpRequestBase request) { return System.Environment.MachineName; } }
    /// <summary>
    /// This completes at once without doing any schema work.
    /// </summary>
    public static class LoginSchema { public static System.Threading.Tasks.Task EnsureAllAsync(string server, string database, string user, string password, TenantCatalog.TenantInfo tenant) { return System.Threading.Tasks.Task.FromResult(0); } }


    /// <summary>
    /// Failures per key (an address, "vareg|" + address, a server token), kept in memory over a
    /// window of a quarter of an hour: a key is held back once it has reached its limit within
    /// the window, and a good sign-in resets it.
    /// </summary>
    public static class LoginThrottle
    {
        internal static TimeSpan Window = TimeSpan.FromMinutes(15);
        /// <summary>Sign-in failures from one address before it must wait.</summary>
        public const int CaptchaAfter = 5;
        private static readonly Dictionary<string, List<DateTime>> Fails =
            new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How many failures the key has within the window, dropping older ones.</summary>
        private static int Count(string key)
        {
            List<DateTime> l;
            if (!Fails.TryGetValue(key ?? "", out l)) return 0;
            var since = DateTime.UtcNow - Window;
            l.RemoveAll(t => t <= since);
            if (l.Count == 0) Fails.Remove(key ?? "");
            return l.Count;
        }

        public static bool Reached(string key, int max) { lock (Fails) return Count(key) >= max; }
        public static bool NeedsCaptcha(string key) { return Reached(key, CaptchaAfter); }

        public static void RegisterFailure(string key)
        {
            lock (Fails)
            {
                Count(key);
                List<DateTime> l;
                if (!Fails.TryGetValue(key ?? "", out l)) Fails[key ?? ""] = l = new List<DateTime>();
                l.Add(DateTime.UtcNow);
            }
        }

        public static void Reset(string key) { lock (Fails) Fails.Remove(key ?? ""); }
    }

    /// <summary>
    /// One call at the editor routes: nothing is blocked locally.
    /// </summary>
    public static class SubscriptionGuard
    {
        public static bool Blocks(string controller, string action)
        {
            // No controller and action pair is ever blocked.
            return false;
        }
    }

    /// <summary>Builds the SQL Server connection string for the given server and database.</summary>
    public static class Db
    {
        public static string BuildConnectionString(string server = null, string database = null,
            string user = null, string password = null, int? timeout = null)
        {
            // A server or database that is whitespace-only counts as missing and throws before
            // anything is built.
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(database))
                throw new System.InvalidOperationException(
                    "No database connection, set the database first.");
            var b = new SqlConnectionStringBuilder
            {
                DataSource = server.Trim(),
                InitialCatalog = database.Trim(),
                ConnectTimeout = timeout.HasValue && timeout.Value > 0 ? timeout.Value : 30,
                TrustServerCertificate = true,
                ApplicationName = "LORMETRO VAT Audit"
            };
            // With a blank user the password is ignored. Otherwise a null password becomes empty,
            // and unlike server and database the user name is not trimmed.
            if (string.IsNullOrWhiteSpace(user)) b.IntegratedSecurity = true;    // Windows authentication; no SQL logins required of clients
            else { b.UserID = user; b.Password = password ?? ""; }
            return b.ConnectionString;
        }

        /// <summary>
        /// A setting of the company database by key (dbo.tblSettings: [Key], [Value]); the default
        /// when the setting, its value or its table is absent.
        /// </summary>
        public static string SettingsValue(string cs, string key, string defaultValue)
        {
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                using (var cmd = new SqlCommand("IF OBJECT_ID(N'dbo.tblSettings', N'U') IS NOT NULL SELECT TOP 1 [Value] FROM dbo.tblSettings WHERE [Key] = @k", cn))
                {
                    cmd.Parameters.AddWithValue("@k", key);
                    var v = cmd.ExecuteScalar();
                    var text = v == null || v == DBNull.Value ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture).Trim();
                    return text.Length > 0 ? text : defaultValue;
                }
            }
        }
    }
}
namespace BelroMex.Data
{
    /// <summary>
    /// Outcome of a login: success, token and session, or the reason it was refused.
    /// </summary>
    public class LoginResult
    {
        public bool Success { get; set; }
        public string Token { get; set; }
        public string DisplayName { get; set; }
        public UserPermissions Permissions { get; set; }
        public bool ConnectionError { get; set; }
        public bool Expired { get; set; }
        public UserSession Session { get; set; }
    }
}
