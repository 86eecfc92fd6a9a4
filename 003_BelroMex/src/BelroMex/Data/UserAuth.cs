/*
 * Signs a user in against tblUsers and builds the session object and permission masks the rest of
 * the application checks. AuthenticateAsync reads one matching user row. It refuses accounts with
 * a non-zero CategoryID or an expired login, fills UserPermissions and UserSession, then loads the
 * user's menu denies on the same connection. LoadSessionDataAsync and LogLoginAsync take that
 * session (LoadSessionDataAsync needs its BranchID) and each opens its own connection and swallows
 * its own failures. UserPermissions turns the stored long masks into named yes/no gates through
 * HasBit: every int constant is a bit position, and Main, and usually Admin, bypass the bits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading.Tasks;
using BelroMex.Models;


namespace BelroMex.Data
{
    /// <summary>
    /// Stateless helpers: every public method gets its server, database and optional SQL
    /// credentials per call and builds its own connection string through Db.BuildConnectionString.
    /// </summary>
    public static class UserAuth
    {
        // ── Authenticate against the live server's tblUsers ─────
        // Trims ANa / Password, treats a connection failure as its own outcome
        // (rather than reporting it as a wrong password), refuses any CategoryID<>0
        // account and loads the user's permission masks and menu denies.
        public static async Task<LoginResult> AuthenticateAsync(string userName, string password,
            string server, string database, string sqlUser = null, string sqlPassword = null, int timeout = 30)
        {
            // Any exception inside this try reaches the catch below and comes back as
            // ConnectionError. That covers a refused connection, a SQL error from the query, or a
            // failure while reading the row.
            try
            {
                // The timeout argument goes only into the connection string; the commands below
                // keep their default command timeout.
                var cs = Db.BuildConnectionString(server, database, sqlUser, sqlPassword, timeout);
                using (var conn = new SqlConnection(cs))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    // Both stored sides are trimmed here and both inputs are trimmed below, so
                    // surrounding spaces never block a match. The name may match either ANa or
                    // ENa. TOP 1 with no ORDER BY means that if several rows match, the server
                    // picks which one is returned.
                    using (var cmd = new SqlCommand(
                        @"SELECT TOP 1 *
                                         FROM tblUsers
                                         WHERE (LTRIM(RTRIM(ANa)) = @u OR LTRIM(RTRIM(ENa)) = @u)
                                           AND LTRIM(RTRIM(Password)) = @p", conn))
                    {
                        // A null user name or password becomes an empty string before trimming, so
                        // the parameter is never null.
                        cmd.Parameters.Add("@u", SqlDbType.NVarChar, 256).Value = (userName ?? string.Empty).Trim();
                        cmd.Parameters.Add("@p", SqlDbType.NVarChar, 256).Value = (password ?? string.Empty).Trim();
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            // No row means wrong credentials. Success is false with neither
                            // Expired nor ConnectionError set, which is how callers tell this case
                            // apart from the other refusals.
                            if (!await r.ReadAsync().ConfigureAwait(false))
                                return new LoginResult { Success = false };   // wrong name / password

                            // Only CategoryID = 0 accounts may log in here.
                            if (GetLong(r, "CategoryID") != 0) return new LoginResult { Success = false };

                            // Built before the expiry check because the Main exemption reads
                            // IsMain from it. GetLong returns 0 for a null or missing column, so a
                            // missing Opt column grants no bits. MenuHide starts empty and is
                            // replaced once the reader is closed.
                            var perms = new UserPermissions
                            {
                                Opt1 = GetLong(r, "Opt1"),
                                Opt2 = GetLong(r, "Opt2"),
                                Opt3 = GetLong(r, "Opt3"),
                                Opt4 = GetLong(r, "Opt4"),
                                Opt6 = GetLong(r, "Opt6"),
                                VatAuditPerm = GetLong(r, "VatAuditPerm"),
                                MenuHide = new List<string>(),
                                IsMain = GetLong(r, "IsMain") != 0
                            };

                            // Expired login — refused. The Main login (IsMain) is exempt so it can
                            // always get back in to fix the account.
                            var expDate0 = GetString(r, "ExpDate");
                            // Expiry is checked only for non-Main logins. An unparseable or blank
                            // ExpDate never expires (see IsExpired).
                            if (!perms.IsMain && IsExpired(expDate0))
                                return new LoginResult { Success = false, Expired = true };

                            // Either name is null when its column is NULL; the display-name choice
                            // below falls back to the other name when one is blank.
                            var an = GetString(r, "ANa");
                            var en = GetString(r, "ENa");
                            // Arabic users get the Arabic name, English users the English name
                            var display = AppCulture.IsArabic
                                ? (!string.IsNullOrWhiteSpace(an) ? an : en)
                                : (!string.IsNullOrWhiteSpace(en) ? en : an);
                            // UserName keeps the trimmed name the user typed, not the stored
                            // ANa/ENa. Integer columns are read as long and cast to int; a NULL or
                            // missing column reads as 0.
                            var session = new UserSession
                            {
                                UID = (int)GetLong(r, "UID"),
                                ANa = an,
                                ENa = en,
                                UserName = (userName ?? string.Empty).Trim(),
                                Email = GetString(r, "Email"),
                                Phone = GetString(r, "Phone"),
                                ExpDate = expDate0,
                                BranchID = (int)GetLong(r, "BranchID"),
                                ReturnDays = (int)GetLong(r, "ReturnDays"),
                                Aid = (int)GetLong(r, "Aid"),
                                PropDelegateID = (int)GetLong(r, "PropDelegateID"),
                                UserCategory = (int)GetLong(r, "UserCategory"),
                                CompanyGuid = GetString(r, "CompanyGuid")
                            };
                            // A company binding exists only when CompanyGuid is non-blank; a NULL
                            // column gives false.
                            session.IsCompanyBound = !string.IsNullOrWhiteSpace(session.CompanyGuid);
                            // The reader must be closed before another command runs on this
                            // connection, because a connection allows only one open reader unless
                            // multiple active result sets are enabled.
                            r.Close();
                            // Reuses the open connection. MenuHideAsync swallows its own errors,
                            // so a missing deny table cannot turn a valid login into a
                            // ConnectionError.
                            perms.MenuHide = await MenuHideAsync(conn, session.UID).ConfigureAwait(false);
                            // The token is the UID with a fixed prefix, e.g. UID 42 gives
                            // "sql:42". If both names are blank, DisplayName falls back to the
                            // userName argument exactly as passed, without trimming.
                            return new LoginResult
                            {
                                Success = true,
                                Token = "sql:" + session.UID,
                                DisplayName = string.IsNullOrWhiteSpace(display) ? userName : display,
                                Permissions = perms,
                                Session = session
                            };
                        }
                    }
                }
            }
            catch (Exception)
            {
                return new LoginResult { Success = false, ConnectionError = true };
            }
        }

        // The user's personal menu denies — values get trimmed (CanSeeMenuItem also
        // compares ignoring case).
        private static async Task<List<string>> MenuHideAsync(SqlConnection conn, int uid)
        {
            // Created up front so that every path, including a swallowed exception, returns a list
            // and never null.
            var menuHide = new List<string>();
            try
            {
                // Uses the caller's already-open connection and does not close it; the caller owns
                // the connection.
                using (var cmdMnu = new SqlCommand(
                    "SELECT MnuKey FROM tblUsersMenuHide WHERE UID = @u", conn))
                {
                    cmdMnu.Parameters.Add("@u", SqlDbType.Int).Value = uid;
                    using (var rMnu = await cmdMnu.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // NULL keys become empty strings and, like keys that are blank after
                        // trimming, are skipped. Duplicate keys are kept, which does no harm
                        // because readers only test for presence.
                        while (await rMnu.ReadAsync().ConfigureAwait(false))
                        {
                            var k = rMnu[0] == DBNull.Value ? "" : Convert.ToString(rMnu[0]).Trim();
                            if (k.Length > 0) menuHide.Add(k);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // tblUsersMenuHide might not exist on an older database — no denies, not a failure
            }

            // Rows read before a failure are still returned, so an error mid-read yields a partial
            // deny list.
            return menuHide;
        }

        // ── Pull the post-login settings into the session ─
        // Branch's "use invoice price" flag, the selected year's account defaults and
        // options, and the simulation/posting mode flag. Every failure leaves the
        // session's current values in place.
        public static async Task LoadSessionDataAsync(UserSession s,
            string server, string database, string sqlUser = null, string sqlPassword = null)
        {
            // A null session is ignored, with no connection opened.
            if (s == null) return;
            // One try covers all three queries, so an exception in an earlier step skips the later
            // ones. Values already assigned stay, and the rest keep whatever the session held
            // before.
            try
            {
                using (var conn = new SqlConnection(Db.BuildConnectionString(server, database, sqlUser, sqlPassword)))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    // Without a branch, UsePriceBranch is left unchanged rather than cleared.
                    if (s.BranchID > 0)
                    {
                        using (var cmd = new SqlCommand("SELECT PriceApproval FROM tblBranch WHERE BID = @b", conn))
                        {
                            cmd.Parameters.Add("@b", SqlDbType.Int).Value = s.BranchID;
                            var v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                            // Only a stored 1 turns the flag on; NULL, a missing row or any other
                            // number gives false. A value Convert.ToInt32 cannot read throws,
                            // which skips the year and simulation steps.
                            s.UsePriceBranch = v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
                        }
                    }
                    // tblYears has no "active" flag: YearId = 1 wins, otherwise the latest year.
                    using (var cmd = new SqlCommand(
                        "SELECT TOP 1 * FROM tblYears " +
                        "ORDER BY CASE WHEN YearId = 1 THEN 0 ELSE 1 END, YID DESC", conn))
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // If tblYears is empty, no year field is touched. Example: years with YID
                        // 3, 4 and 5, where only YID 3 has YearId = 1, select YID 3; with no
                        // YearId = 1 row, YID 5 is selected.
                        if (await r.ReadAsync().ConfigureAwait(false))
                        {
                            // Each account and option column goes through GetLong, so a NULL or
                            // missing column sets 0 rather than keeping the previous value.
                            s.YearID = (int)GetLong(r, "YID");
                            // The year bounds are stored as yyyy-MM-dd strings, or null when the
                            // column is NULL or missing.
                            s.YearStart = GetIsoDate(r, "StartDate");
                            s.YearEnd = GetIsoDate(r, "EndDate");
                            s.YearsAccounts1 = (int)GetLong(r, "PurchaseAcc");
                            s.YearsAccounts2 = (int)GetLong(r, "PurchaseRetAcc");
                            s.YearsAccounts3 = (int)GetLong(r, "SaleAcc");
                            s.YearsAccounts4 = (int)GetLong(r, "SaleRetAcc");
                            s.YearsAccounts5 = (int)GetLong(r, "StockAcc");
                            s.YearsAccounts6 = (int)GetLong(r, "CostAcc");
                            s.YearsOpt = (int)GetLong(r, "Opt");
                        }
                    }
                    // Server-wide rules (Face=208): No 96 = 1 turns simulation on,
                    // No 97 = 1 turns it off; 97 is applied last, so it wins a tie.
                    // Both 0 = the session keeps its own value.
                    using (var cmd = new SqlCommand(
                        "SELECT No, N_Txt1 FROM tblXXInfo WHERE Face = 208 AND No IN (96, 97)", conn))
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // Both start at 0, so a missing row counts as 'not 1' and leaves
                        // IsSimulation alone.
                        int no96 = 0, no97 = 0;
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            // A non-numeric or NULL N_Txt1 fails TryParse and leaves v at 0, so
                            // that row counts as off.
                            int.TryParse(GetString(r, "N_Txt1"), out var v);
                            // The query returns only numbers 96 and 97, so anything that is not 96
                            // is treated as 97. If a number appears on several rows, the last row
                            // read wins.
                            if ((int)GetLong(r, "No") == 96) no96 = v;
                            else no97 = v;
                        }
                        if (no96 == 1) s.IsSimulation = 1;
                        if (no97 == 1) s.IsSimulation = 0;
                    }
                }
            }
            catch (Exception) { /* keep provisional defaults */ }
        }

        // Branch rows for a branch list: a user bound to a branch sees only that branch;
        // otherwise the "not defined" row comes first, followed by every branch.
        public static async Task<List<ComboItem>> BranchOptionsAsync(int boundBranch, string server, string database, string sqlUser = null, string sqlPassword = null)
        {
            // The language is read once, so the placeholder and every row use the same culture.
            var ar = AppCulture.IsArabic;
            var rows = new List<ComboItem>();
            // The 'not defined' placeholder with value "0" is offered only to users without a
            // bound branch. It is added before the try, so it survives a failed query.
            if (boundBranch <= 0)
                rows.Add(new ComboItem { Value = "0", Text = Loc.TriB(ar, "بدون تحديد", "Not defined") });
            try
            {
                using (var conn = new SqlConnection(Db.BuildConnectionString(server, database, sqlUser, sqlPassword)))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    // A bound user's query filters on that branch id; if that branch does not
                    // exist, the list comes back empty.
                    using (var cmd = new SqlCommand(
                        boundBranch > 0
                            ? "SELECT BID, ANa, ENa FROM tblBranch WHERE BID = @b"
                            : "SELECT BID, ANa, ENa FROM tblBranch ORDER BY BID", conn))
                    {
                        // The @b parameter is added only for the filtered query, matching the SQL
                        // text chosen above.
                        if (boundBranch > 0)
                            cmd.Parameters.Add("@b", SqlDbType.Int).Value = boundBranch;
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            while (await r.ReadAsync().ConfigureAwait(false))
                            {
                                var a = GetString(r, "ANa");
                                var e = GetString(r, "ENa");
                                // Value is the BID as text. Text prefers the name in the current
                                // language and falls back to the other one when it is an empty
                                // string.
                                rows.Add(new ComboItem
                                {
                                    Value = GetLong(r, "BID").ToString(),
                                    Text = ar ? (a != "" ? a : e) : (e != "" ? e : a)
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception) { /* keep whatever was collected */ }
            // On a connection or query failure this holds the placeholder, when one was added,
            // plus any rows read before the error.
            return rows;
        }

        // ── Connected users (DB-level sessions) ───────
        // dm_exec_sessions holds one row per connection, so connections are grouped
        // by host_name to list each client once, ordered by host_name descending.
        public static async Task<List<string>> LiveDbUsersAsync(string server, string database, string sqlUser = null, string sqlPassword = null)
        {
            // Callers get an empty list, never null, when the server cannot be reached.
            var rows = new List<string>();
            try
            {
                using (var conn = new SqlConnection(Db.BuildConnectionString(server, database, sqlUser, sqlPassword)))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    // Rows are limited to user processes connected to this database. Blank or NULL
                    // host names are dropped, and each trimmed host name appears once. Without
                    // server-state permission, SQL Server shows only the caller's own session in
                    // this view.
                    var sql = @"SELECT LTRIM(RTRIM(host_name)) AS [UserName]
                          FROM sys.dm_exec_sessions
                          WHERE is_user_process = 1
                            AND DB_NAME(database_id) = @db
                            AND LTRIM(RTRIM(ISNULL(host_name, ''))) <> ''
                          GROUP BY LTRIM(RTRIM(host_name))
                          ORDER BY [UserName] DESC;";
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        // A null database name becomes an empty string, which matches no session,
                        // so the list comes back empty.
                        cmd.Parameters.Add("@db", SqlDbType.NVarChar, 256).Value = database ?? "";
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            while (await r.ReadAsync().ConfigureAwait(false))
                                if (!r.IsDBNull(0)) rows.Add(Convert.ToString(r.GetValue(0)));
                        }
                    }
                }
            }
            catch (Exception) { /* fail silent — the list just shows nothing */ }
            // Holds host names rather than application user names, in descending order.
            return rows;
        }

        // ── Record a login in the system-command log ─────
        // Leaves a "User Login (Success)" row in tblUserCommand.
        // Best-effort: a failed insert never gets in the way of actually logging in.
        public static async Task LogLoginAsync(UserSession s, string clientHost,
            string server, string database, string sqlUser = null, string sqlPassword = null)
        {
            // With no session there is nothing to attribute the row to, so the method does
            // nothing.
            if (s == null) return;
            try
            {
                using (var conn = new SqlConnection(Db.BuildConnectionString(server, database, sqlUser, sqlPassword)))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    // Only the user's names, the timestamp, the command text, the client host, the
                    // note and the user id vary. TP, TpID, TUserID and TPState are written as 0,
                    // and TpNum and DRem as empty strings.
                    using (var cmd = new SqlCommand(
                        @"INSERT INTO tblUserCommand (Ana, Ena, C_Date, C_Time, Command, ComputerName, Note, Tag, TP, TpID, FUserID, TUserID, TpNum, DRem, TPState) VALUES (@Ana, @Ena, @C_Date, @C_Time, @Command, @ComputerName, @Note, @Tag, 0, 0, @FUserID, 0, '', '', 0)", conn))
                    {
                        // A null name or client host is stored as SQL NULL instead of failing the
                        // parameter.
                        cmd.Parameters.Add("@Ana", SqlDbType.NVarChar, 256).Value = (object)s.ANa ?? DBNull.Value;
                        cmd.Parameters.Add("@Ena", SqlDbType.NVarChar, 256).Value = (object)s.ENa ?? DBNull.Value;
                        // The date column gets the current day and the time goes separately into a
                        // text column. ToShortTimeString formats with the current thread culture,
                        // so the stored text follows that culture.
                        cmd.Parameters.Add("@C_Date", SqlDbType.DateTime).Value = Clock.Today;
                        cmd.Parameters.Add("@C_Time", SqlDbType.NVarChar, 50).Value = Clock.Now.ToShortTimeString();
                        cmd.Parameters.Add("@Command", SqlDbType.NVarChar, 256).Value = "User Login (Success)";
                        cmd.Parameters.Add("@ComputerName", SqlDbType.NVarChar, 256).Value = (object)clientHost ?? DBNull.Value;
                        // The Command column always stores the English text, while Note follows
                        // the current UI language.
                        cmd.Parameters.Add("@Note", SqlDbType.NVarChar, 512).Value = Loc.TriB(AppCulture.IsArabic, "تسجيل دخول ناجح", "User Login (Success)");
                        cmd.Parameters.Add("@Tag", SqlDbType.NVarChar, 50).Value = "";
                        cmd.Parameters.Add("@FUserID", SqlDbType.Int).Value = s.UID;
                        // Any failure, including a missing table or column, ends in the catch
                        // below and never reaches the login flow.
                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception) { /* swallow — the logging table is best-effort */ }
        }

        // ExpDate is stored in tblUsers as dd/MM/yyyy text (any other invariant-culture
        // date is accepted too). True once the remaining whole days drop below zero.
        private static bool IsExpired(string expDate)
        {
            // A blank or NULL expiry date means the login never expires.
            if (string.IsNullOrWhiteSpace(expDate)) return false;
            // The exact dd/MM/yyyy form is tried first; only if it fails is a general
            // invariant-culture parse attempted. If both fail, the login is treated as not
            // expired.
            if (!DateTime.TryParseExact(expDate.Trim(), "dd/MM/yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dt))
                if (!DateTime.TryParse(expDate.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    return false;       // unparseable date — don't lock anyone out
            // The cast truncates toward zero before adding 1. Example: an expiry one day and ten
            // hours ago gives -1.42, truncated to -1, plus 1 = 0, so not yet expired. Two days and
            // ten hours ago gives -2.42, then -2, then -1, so expired.
            var days = (int)(dt - Clock.Now).TotalDays + 1;
            return days < 0;
        }
        /// <summary>
        /// Reads a column as long. A NULL value, a column absent from the result, or a value
        /// Convert cannot turn into a number all give 0, so callers never see an exception from it.
        /// </summary>
        private static long GetLong(IDataRecord r, string col)
        {
            try
            {
                var i = r.GetOrdinal(col);
                return r.IsDBNull(i) ? 0L : Convert.ToInt64(r.GetValue(i));
            }
            catch { return 0L; }
        }
        /// <summary>
        /// Same pattern as GetLong, but yields null for a NULL value, an absent column or a failed
        /// conversion.
        /// </summary>
        private static string GetString(IDataRecord r, string col)
        {
            try
            {
                var i = r.GetOrdinal(col);
                return r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i));
            }
            catch { return null; }
        }

        // "yyyy-MM-dd" via the invariant culture — never the server/OS culture;
        // the web client date-parses this.
        private static string GetIsoDate(IDataRecord r, string col)
        {
            try
            {
                var i = r.GetOrdinal(col);
                if (r.IsDBNull(i)) return null;
                var o = r.GetValue(i);
                // A real DateTime value is formatted directly. Text values are parsed with the
                // invariant culture and reformatted; text that cannot be parsed is returned
                // unchanged.
                if (o is DateTime d) return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return DateTime.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var p)
                    ? p.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : Convert.ToString(o, CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }
    }

    // ── Permission masks from tblUsers ────
    // Opt3 hide-bits — bit n set means that module is hidden from the user.
    public class UserPermissions
    {
        /// <summary>
        /// The values are bit positions handed to HasBit, not masks: MNUhideAll = 1 tests the mask
        /// value 2.
        /// </summary>
        public const int MNUhideAll = 1;
        public const int MNUhideFile = 2;
        public const int MNUhideAcc = 3;
        public const int MNUhideSnd = 4;
        public const int MNUhideStock = 5;
        public const int MNUhideInv = 6;
        public const int MNUhideTools = 7;
        public const int MNUhideSPoint = 8;
        public const int MNUhideOrder = 10;
        public const int MNUhideFac = 17;
        public const int MNUhideToolbar = 20;
        public const int MNUhideRest = 21;

        // Module hide bits — position n in Opt3 & (1 << n).
        public const int MOD_HR = 1;
        public const int MOD_Service = 2;
        public const int MOD_Crm = 3;
        public const int MOD_Delivery = 4;
        public const int MOD_Store = 5;
        public const int MOD_Events = 6;
        public const int MOD_Projects = 7;
        public const int MOD_Dealership = 8;
        public const int MOD_Restaurant = 9;
        public const int MOD_Help = 10;
        public const int MOD_Dashboard = 11;
        public const int MOB_AddCustomer = 12;
        public const int MOD_CarParts = 13;
        public const int MOD_Laundry = 14;
        public const int MOD_RealEstate = 15;
        public const int MOD_Transport = 16;
        public const int MOD_Rental = 17;
        public const int MOD_Mobile = 18;
        public const int MOB_PrintLedgerInv = 19;
        public const int MOD_Shipping = 20;

        // Report design — Opt6 bit 0.
        public const int RPT_Design = 0;

        // Shipping — Opt6 bits.
        public const int SHP_Dashboard = 21;
        public const int SHP_Shipments = 22;
        public const int SHP_Import = 23;
        public const int SHP_Carriers = 24;
        public const int SHP_Settings = 25;

        // Analysis screens — Opt6 bits.
        public const int AI_CustAnalysis = 26;
        public const int AI_StockAnalysis = 27;
        public const int AI_ShowProfit = 28;
        public const int AI_FinAnalysis = 29;
        public const int AI_SalesAnalysis = 30;
        public const int AI_ExpenseAnalysis = 29;
        public const int AI_GuarAnalysis = 29;
        /// <summary>
        /// When set, this blocks CanUseAi and CanUseAiSummary even for Main and Admin, and through
        /// them every AI gate built on those two.
        /// </summary>
        internal bool NoAiSub;

        /// <summary>
        /// These are string keys matched against MenuHide by AiDenied, not bit positions.
        /// </summary>
        public const string AIX_BizSummary = "aiDenyBizSummary";
        public const string AIX_Skills = "aiDenySkills";
        public const string AIX_Expense = "aiDenyExpense";
        public const string AIX_Guar = "aiDenyGuar";
        // VAT audit — tblUsers.VatAuditPerm bits.
        public const int VA_Use = 0;
        public const int VA_Approve = 1;
        // Opt1 bits.
        public const int ACC_User_ChPassword = 0;
        public const int ACC_User_Admin = 1;
        public const int ACC_User_Trans = 2;
        public const int ACC_User_ChPrice = 4;
        public const int ACC_User_Profit = 5;
        public const int ACC_User_Ticket = 7;
        public const int ACC_User_Recons = 14;
        public const int ACC_User_CustBal = 28;   // credit-limit gate

        // Opt1 bit of the first price approval level; level n uses bit User_Pr1 + n - 1.
        public const int User_Pr1 = 19;

        // Opt2 bit 29 — hide user's own branch/static accounts from branch-filtered lists
        public const int ACC_ShowHideAccounts = 29;

        /// <summary>
        /// The raw masks are copied from the tblUsers columns of the same names; a NULL or missing
        /// column gives 0.
        /// </summary>
        public long Opt1 { get; set; }
        public long Opt2 { get; set; }
        public long Opt3 { get; set; }
        public long Opt4 { get; set; }
        public long Opt6 { get; set; }

        /// <summary>
        /// After a successful login this is the list from MenuHideAsync: empty rather than null,
        /// with trimmed, non-blank keys.
        /// </summary>
        public List<string> MenuHide { get; set; }   // This user's own UsersMenuHide denials
        /// <summary>
        /// Main passes every gate below except CanUseAi/CanUseAiSummary when NoAiSub is set, and
        /// HideToolbar/HideMenu, which have no bypass.
        /// </summary>
        public bool IsMain { get; set; }
        /// <summary>
        /// Read by the VAT audit gates: bit 0 allows use and bit 1 allows approval.
        /// </summary>
        public long VatAuditPerm { get; set; }

        /// <summary>
        /// True for Main, or when Opt3 bit 1 (the MNUhideAll position) is set.
        /// </summary>
        public bool CanBackup => IsMain || HasBit(Opt3, MNUhideAll);

        /// <summary>Is one of the user's own UsersMenuHide denials on this menu?</summary>
        public bool CanSeeMenuItem(string key)
        {
            // Main and a null or empty key are allowed before the deny list is consulted.
            if (IsMain || string.IsNullOrEmpty(key)) return true;
            var h = MenuHide;
            // A missing or empty deny list allows everything.
            if (h == null || h.Count == 0) return true;
            // Returns false as soon as one stored key equals the requested key, ignoring case;
            // otherwise the item is visible.
            for (int i = 0; i < h.Count; i++)
                if (string.Equals(h[i], key, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>Menu-hide keys that deny individual analyses.</summary>
        public static readonly string[] AiDenyKeys = { AIX_BizSummary, AIX_Skills, AIX_Expense, AIX_Guar };

        /// <summary>Main and Admin pass every analysis role; others need the Opt6 bit.</summary>
        public bool CanUseAi(int bit)
        {
            // NoAiSub is checked before the Main and Admin bypasses, so it overrides them.
            if (NoAiSub) return false;
            // A bit of 0 or less grants nothing to ordinary users. Because AiBitForMenuTag returns
            // 0 for unknown tags, such tags pass only for Main or Admin.
            return IsMain || IsAdmin || (bit > 0 && HasBit(Opt6, bit));
        }
        /// <summary>The summary button per the roles: Main/Admin, or ANY analysis
        /// bit — the panel shows only the analyses the user holds.</summary>
        public bool CanUseAiSummary =>
            !NoAiSub && (IsMain || IsAdmin
                || HasBit(Opt6, AI_CustAnalysis) || HasBit(Opt6, AI_StockAnalysis)
                || HasBit(Opt6, AI_FinAnalysis) || HasBit(Opt6, AI_SalesAnalysis));
        /// <summary>Is this analysis key in the user's deny list?</summary>
        public bool AiDenied(string key)
        {
            // Main and Admin are never denied, and an empty key is never treated as denied.
            if (IsMain || IsAdmin || string.IsNullOrEmpty(key)) return false;
            var h = MenuHide;
            // Unlike CanSeeMenuItem, a null list is checked here but an empty list simply falls
            // through the loop to false.
            if (h == null) return false;
            for (int i = 0; i < h.Count; i++)
                if (string.Equals(h[i], key, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        // binary gates — a denied key hides what the bit would show
        public bool CanUseBizSummary => CanUseAiSummary && !AiDenied(AIX_BizSummary);
        /// <summary>
        /// The business-summary and skills gates build on the summary gate, while the expense and
        /// guarantee gates below build on their own Opt6 bit. All four are then narrowed by the
        /// deny list.
        /// </summary>
        public bool CanUseAiSkills => CanUseAiSummary && !AiDenied(AIX_Skills);
        /// <summary>
        /// The bit checked is the value of AI_ExpenseAnalysis (and AI_GuarAnalysis on the next
        /// line), read from Opt6 through CanUseAi.
        /// </summary>
        public bool CanUseAiExpense => CanUseAi(AI_ExpenseAnalysis) && !AiDenied(AIX_Expense);
        public bool CanUseAiGuar => CanUseAi(AI_GuarAnalysis) && !AiDenied(AIX_Guar);

        /// <summary>The single gate a screen for a given menu/tool uses.</summary>
        public bool CanUseAiMenu(string tag)
        {
            // The four tags that have a deny-list key are routed to their combined gates. Every
            // other tag is resolved to an Opt6 bit, e.g. "mnuStockAnalysis" to bit 27.
            switch (tag)
            {
                case "mnuBizSummary": return CanUseBizSummary;
                case "mnuAiSkills": return CanUseAiSkills;
                case "mnuExpenseAnalysis": return CanUseAiExpense;
                case "mnuGuarAnalysis": return CanUseAiGuar;
                // Any tag that AiBitForMenuTag does not list resolves to 0, which only Main or
                // Admin pass.
                default: return CanUseAi(AiBitForMenuTag(tag));
            }
        }
        /// <summary>Profit visibility for the analysis screens (User.Opt6 bit 28).</summary>
        public bool CanSeeAiProfit => IsMain || IsAdmin || HasBit(Opt6, AI_ShowProfit);

        /// <summary>Tag -> Opt6 bit for the six gated screens, 0 for public ones.</summary>
        public static int AiBitForMenuTag(string tag) => tag switch
        {
            "mnuAccCustAnalysis" => AI_CustAnalysis,
            "mnuStockAnalysis" => AI_StockAnalysis,
            "mnuFinAnalysis" => AI_FinAnalysis,
            "mnuSalesAnalysis" => AI_SalesAnalysis,
            "mnuExpenseAnalysis" => AI_ExpenseAnalysis,
            "mnuGuarAnalysis" => AI_GuarAnalysis,
            _ => 0
        };


        // ── VAT audit bits — tblUsers.VatAuditPerm ──
        // Bit 0 "Use", bit 1 "Approve" (approving also needs "Use").
        public bool CanUseVatAudit => IsMain || IsAdmin || HasBit(VatAuditPerm, VA_Use);
        /// <summary>
        /// Both bits are required for non-admins: VatAuditPerm = 2 (approve only) gives false,
        /// while 3 (use and approve) gives true.
        /// </summary>
        public bool CanApproveVatAudit => IsMain || IsAdmin || (HasBit(VatAuditPerm, VA_Use) && HasBit(VatAuditPerm, VA_Approve));

        // ── Shipping ──────────────
        // Main + Admin always pass. Opt6 bit `enableBit` is the sole gate for everyone
        // else; `enableBit` <= 0 grants nothing.
        public bool CanUseShipping(int enableBit)
        {
            // The bypass is checked before the bit range, so Main and Admin pass even for an
            // enableBit of 0.
            if (IsMain || IsAdmin) return true;
            // ShippingBitForAction lowercases the action and treats null as empty, and any action
            // it does not list maps to SHP_Shipments. An unknown API action therefore needs Opt6
            // bit 22.
            if (enableBit <= 0) return false;
            return HasBit(Opt6, enableBit);
        }

        // Sidebar nav tag -> Opt6 bit (0 for anything not Shipping).
        public static int ShippingBitForMenuTag(string tag) => tag switch
        {
            "mnuShpDash" => SHP_Dashboard,
            "mnuShpList" => SHP_Shipments,
            "mnuShpImport" => SHP_Import,
            "mnuShpCarriers" => SHP_Carriers,
            "mnuShpSettings" => SHP_Settings,
            _ => 0
        };
        // API action name -> Opt6 bit
        public static int ShippingBitForAction(string action) => (action ?? "").ToLowerInvariant() switch
        {
            "dashboard" or "positions" or "alerts" or "alertsread" => SHP_Dashboard,
            "import" or "importtemplate" or "importcheck" or "importapply" => SHP_Import,
            "carrierrows" or "carriersave" or "carriers" or "carrierdelete" or "carriersrefresh" => SHP_Carriers,
            "portalrows" or "portalsave" or "settings" or "settingssave" or "portaldelete" or "portalsecret" or "testapi" or "testais" => SHP_Settings,
            _ => SHP_Shipments
        };

        /// <summary>
        /// Opt1 bit 0; unlike most Opt1 gates, only Main bypasses it, not Admin.
        /// </summary>
        public bool CanChangePassword => IsMain || HasBit(Opt1, ACC_User_ChPassword);

        /// <summary>
        /// IsMain counts as Admin, so every gate that names only IsAdmin also passes for Main.
        /// </summary>
        public bool IsAdmin => IsMain || HasBit(Opt1, ACC_User_Admin);

        // Profit columns: Admin or the explicit bit-5 (ACC_User_Profit) flag.
        public bool CanSeeProfit => IsAdmin || HasBit(Opt1, ACC_User_Profit);

        // Can post / can edit price / credit limit / support tickets — Opt1 bits, Admin bypasses.
        public bool CanPost => IsAdmin || HasBit(Opt1, ACC_User_Trans);
        /// <summary>
        /// Each of these gates passes for Admin, or when its single Opt1 bit is set. Example: Opt1
        /// = 16 sets bit 4 and allows only price edits.
        /// </summary>
        public bool CanEditPrice => IsAdmin || HasBit(Opt1, ACC_User_ChPrice);
        public bool CanEditCreditLimit => IsAdmin || HasBit(Opt1, ACC_User_CustBal);
        public bool CanSupportTickets => IsAdmin || HasBit(Opt1, ACC_User_Ticket);
        /// <summary>
        /// Report design is read from Opt6 bit 0, not Opt1.
        /// </summary>
        public bool CanDesignReports => IsAdmin || HasBit(Opt6, RPT_Design);
        // The explicit report-design grant, without the Admin bypass.
        public bool DesignGranted => HasBit(Opt6, RPT_Design);
        /// <summary>
        /// Just another name for CanSupportTickets.
        /// </summary>
        public bool CanRaiseTicket => CanSupportTickets;
        /// <summary>
        /// Opt1 bit 14, with the Admin bypass.
        /// </summary>
        public bool CanBankRec => IsAdmin || HasBit(Opt1, ACC_User_Recons);

        // "Hide own static accounts": the flag (Opt2 & 2^29), with Main
        // bypassing, same shape as CanSeeProfit.
        public bool ShowHideAccounts => IsMain || HasBit(Opt2, ACC_ShowHideAccounts);

        // Can this user see the n-th approval-level column (1-11)? Admin, or the Opt1 bit.
        public bool CanSeePriceTier(int tier)
        {
            // Admin passes before the range check, so any tier number, even out of range, is
            // visible to Admin.
            if (IsAdmin) return true;
            // Tiers outside 1 to 11 are refused for everyone else.
            if (tier < 1 || tier > 11) return false;
            // Tier n reads Opt1 bit 18 + n: tier 1 is bit 19 and tier 11 is bit 29.
            return HasBit(Opt1, User_Pr1 + (tier - 1));   // bits 19..29
        }

        // Whether the user can see a given module: Main bypasses every gate, then either
        // "hide all" (Opt3 bit 1) or the module's own Opt3 hide bit denies.
        public bool CanSeeModule(int hideBit)
        {
            // The order matters: Main first, then hide-all, then the module bit.
            if (IsMain) return true;
            // Opt3 bit 1 (value 2) hides every module, even for a hideBit of 0.
            if (HasBit(Opt3, MNUhideAll)) return false;
            // A hideBit of 0 or less names no module, so it is visible unless hide-all is set.
            if (hideBit <= 0) return true;
            return !HasBit(Opt3, hideBit);
        }
        // same shape, with the module's hide bit read from Opt6
        public bool CanSeeModule6(int hideBit)
        {
            // Only Main bypasses this gate, and hide-all is still read from Opt3 even though the
            // module bit comes from Opt6.
            if (IsMain) return true;
            // The same Opt3 hide-all check as CanSeeModule, so one flag hides modules on both
            // masks.
            if (HasBit(Opt3, MNUhideAll)) return false;
            if (hideBit <= 0) return true;
            return !HasBit(Opt6, hideBit);
        }
        // Toolbar (قوائم التنفيذ) — Opt3 bit 20.
        public bool HideToolbar => HasBit(Opt3, MNUhideToolbar);
        // Explorer menu tree (القائمة الرئيسية) — Opt3 bit 30.
        public bool HideMenu => HasBit(Opt3, 30);

        /// <summary>
        /// Uses a 64-bit shift, so positions up to 63 can be tested. Example: a mask of 6 (binary
        /// 110) has bits 1 and 2 set. C# masks a long shift count to its low six bits, so position
        /// 64 tests bit 0.
        /// </summary>
        private static bool HasBit(long mask, int bitPosition)
            => (mask & (1L << bitPosition)) != 0;
    }

    // ── Session state stored in Session["user"] ──────────
    [Serializable]
    public class UserSession
    {
        /// <summary>
        /// The user id, copied from tblUsers at login; it is also the value used in the token and
        /// the FUserID log column.
        /// </summary>
        public int UID { get; set; }
        public string ANa { get; set; }
        public string ENa { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Kept as the raw ExpDate text from tblUsers, the same string IsExpired parsed at login.
        /// </summary>
        public string ExpDate { get; set; }
        public int BranchID { get; set; }
        public string CompanyGuid { get; set; }      // empty unless this user is bound to a company
        public string CompanyName { get; set; }      // the bound company's display name
        public bool IsCompanyBound { get; set; }
        public bool IsAdmin { get; set; }
        public int ReturnDays { get; set; }
        public int Aid { get; set; }
        public int PropDelegateID { get; set; }
        public int UserCategory { get; set; }

        // Simulation/posting mode flag; defaults to 1 (simulation on).
        public int IsSimulation { get; set; } = 1;
        /// <summary>
        /// Set only by LoadSessionDataAsync, and only for a user with a BranchID above 0 whose
        /// branch has PriceApproval = 1.
        /// </summary>
        public bool UsePriceBranch { get; set; }

        /// <summary>
        /// Filled by LoadSessionDataAsync from the selected tblYears row; stays 0 if that step
        /// never succeeds.
        /// </summary>
        public int YearID { get; set; }
        /// <summary>
        /// YearStart and YearEnd hold yyyy-MM-dd text built with the invariant culture, or null
        /// when the column is NULL.
        /// </summary>
        public string YearStart { get; set; }
        public string YearEnd { get; set; }
        /// <summary>
        /// YearsAccounts1 to 6 come from the year's PurchaseAcc, PurchaseRetAcc, SaleAcc,
        /// SaleRetAcc, StockAcc and CostAcc columns, in that order.
        /// </summary>
        public int YearsAccounts1 { get; set; }
        public int YearsAccounts2 { get; set; }
        public int YearsAccounts3 { get; set; }
        public int YearsAccounts4 { get; set; }
        public int YearsAccounts5 { get; set; }
        public int YearsAccounts6 { get; set; }
        /// <summary>
        /// The year row's Opt column, or 0 when it is NULL.
        /// </summary>
        public int YearsOpt { get; set; }
    }
}
