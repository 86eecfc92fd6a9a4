/*
 * Runs an out-of-process engine that reads one JSON request per line from stdin and writes one
 * JSON answer per line to stdout. Main decodes each line and handles Engine/Config itself on the
 * reader thread, so a new connection is in place before any later line is dispatched. Every other
 * path goes to HandleAsync on the thread pool, so answers can come back out of order and are
 * matched by id. VaApp/<Action> calls reach Host, which binds parameters and invokes a
 * VaAppController action on a fresh controller with engine-made request, response and context
 * objects, plus a session shared across calls. EngineConfig holds the current connection and
 * replaces that shared session whenever the connection's key changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelroMex.Controllers;
using BelroMex.Data;
using Visual.Analytics.VatAudit;

namespace CalteRo
{
    /// <summary>
    /// The engine runs out of process and talks to its parent over
    /// stdin/stdout: one JSON line in, one JSON line out.
    /// </summary>
    /// <remarks>
    /// Wire format: { "id":N, "path":"VaApp/Action", "ct":"content type",
    /// "body":"<base64>", "headers":{...} } answered by
    /// { "id":N, "status":200, "body":"<base64>" }.
    /// </remarks>
    internal static class Program
    {
        /// <summary>Where the engine keeps its troubleshooting log. No path = no log.</summary>
        private static readonly string LogPath = Environment.GetEnvironmentVariable("SLSVA_ENGINE_LOG");

        /// <summary>
        /// Appends one timestamped line, and only when SLSVA_ENGINE_LOG names a file. Any failure
        /// to write is swallowed, so logging can never stop an answer from going out.
        /// </summary>
        internal static void Log(string s)
        {
            if (string.IsNullOrEmpty(LogPath)) return;
            try
            {
                // Log is called from the reader thread and from handler tasks through Write, so
                // the lock keeps appended lines from interleaving.
                lock (LogPath)
                    File.AppendAllText(LogPath,
                        DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>The stream the answers are written to.</summary>
        private static StreamWriter _out;

        /// <summary>_out is shared by all answers; one stream, one lock.</summary>
        private static readonly object WriteLock = new object();

        /// <summary>
        /// Returns the process's standard handle for StdIn or StdOut.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetStdHandle(int n);

        /// <summary>
        /// The long[2] receives the I/O status block, and info receives the four-byte value that
        /// IsOverlapped asks for.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationFile(IntPtr h, long[] iosb, out int info, int len, int cls);

        /// <summary>Is the handle opened for overlapped I/O.</summary>
        private static bool IsOverlapped(IntPtr h, out int mode)
        {
            // Asks for the handle's mode flags with information class 16. The handle counts as
            // overlapped only when the call succeeds and neither bit of 0x30 is set. If the call
            // fails, the result is false, so the handle is treated as sync.
            return NtQueryInformationFile(h, new long[2], out mode, 4, 16) == 0
                && (mode & 0x30) == 0;
        }

        /// <summary>The handle's mode, spelled for the log.</summary>
        private static string Mode(IntPtr h)
        {
            int mode;
            // For example, a mode of 0x20 has a bit of 0x30 set, so it is logged as "sync 0x20".
            return (IsOverlapped(h, out mode) ? "overlapped" : "sync") + " 0x" + mode.ToString("x");
        }

        /// <summary>
        /// These are the Windows standard-handle ids passed to GetStdHandle and OpenStd.
        /// </summary>
        private const int StdIn = -10, StdOut = -11;

        /// <summary>
        /// The parent watch starts first, so the engine still exits with its parent even if opening
        /// the streams or reading stdin blocks. Main returns 0 once stdin reaches its end.
        /// </summary>
        private static int Main(string[] args)
        {
            WatchParent(args);
            // Adds TLS 1.2 to the enabled protocols for outgoing calls. If the platform rejects
            // this, it is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            var outStream = OpenStd(StdOut, FileAccess.Write);
            // UTF-8 is written without a BOM so the first answer has no extra bytes in front.
            // NewLine is "\n" so each answer is exactly one line. AutoFlush is off because Write
            // flushes under its own lock.
            _out = new StreamWriter(outStream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = false };
            // Anything the application code prints through Console is discarded, so it cannot mix
            // into the protocol. _out writes to the stdout stream directly and is not affected.
            Console.SetOut(TextWriter.Null);
            // Reads stdin as UTF-8 with a 64 KiB buffer, without BOM detection.
            var stdin = new StreamReader(OpenStd(StdIn, FileAccess.Read), new UTF8Encoding(false), false, 1 << 16);

            Log("start, stdin " + Mode(GetStdHandle(StdIn)) + ", stdout " + Mode(GetStdHandle(StdOut)));

            string line;
            // ReadLine returns null when the parent closes stdin, which ends the loop.
            while ((line = stdin.ReadLine()) != null)
            {
                Log("line " + line.Length);
                // Blank lines are skipped. Lines that are not valid JSON are dropped without an
                // answer.
                if (line.Trim().Length == 0) continue;
                JObject msg;
                try { msg = JObject.Parse(line); } catch (Exception) { continue; }

                // A request without an id is answered with id 0.
                var id = msg.Value<long?>("id") ?? 0;
                // Whitespace is trimmed first, then slashes, so " /VaApp/Save/ " becomes
                // "VaApp/Save".
                var path = (msg.Value<string>("path") ?? "").Trim().Trim('/');
                byte[] body;
                // A missing body decodes to an empty array, and so does a body that is not valid
                // base64.
                try { body = Convert.FromBase64String(msg.Value<string>("body") ?? ""); }
                catch (FormatException) { body = new byte[0]; }

                // Header names are matched case-insensitively, both here and for the X-Va-Lang
                // lookup below.
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var hdr = msg["headers"] as JObject;
                if (hdr != null)
                    foreach (var p in hdr.Properties()) headers[p.Name] = (string)p.Value;

                // The content type is kept as sent, and Host uses it to choose how to read the
                // body.
                var ctx = msg.Value<string>("ct") ?? "";
                // Arabic is the default: ar is false only when X-Va-Lang equals "en" in any case.
                // For example, "EN" gives English, while "fr" or a missing header gives Arabic.
                bool ar = !string.Equals(
                    headers.ContainsKey("X-Va-Lang") ? headers["X-Va-Lang"] : "ar",
                    "en", StringComparison.OrdinalIgnoreCase);

                // Config runs inline and is answered before the next line is read, so every later
                // request sees the new connection and session.
                if (string.Equals(path, "Engine/Config", StringComparison.OrdinalIgnoreCase))
                {
                    Write(id, Safe(() => EngineConfig.Apply(Parse(body)), ar));
                    continue;
                }
                // The task is not awaited. HandleAsync catches its own failures and writes its own
                // answer.
                _ = Task.Run(() => HandleAsync(id, path, ctx, body, headers, ar));
            }
            Log("stdin ended");
            return 0;
        }

        /// <summary>Opens a standard handle as a stream that matches its mode:
        /// an overlapped handle is wrapped with isAsync:true, anything else goes
        /// through the console's own streams.</summary>
        private static Stream OpenStd(int which, FileAccess access)
        {
            // Checks the handle's mode, and the branch below picks a stream that matches it.
            var h = GetStdHandle(which);
            int mode;
            if (IsOverlapped(h, out mode))
                return new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(h, false), access, 1 << 16, true);
            return which == StdIn ? Console.OpenStandardInput() : Console.OpenStandardOutput();
        }

        /// <summary>The parent's process id, from --parent. The engine exits
        /// when the parent does.</summary>
        private static void WatchParent(string[] args)
        {
            // Without a --parent flag followed by a number, nothing is watched and the engine runs
            // until stdin ends.
            var i = Array.IndexOf(args, "--parent");
            // For example, "--parent 1234" watches process 1234, while "--parent" as the last
            // argument, or "--parent x", skips the watch.
            if (i < 0 || i + 1 >= args.Length || !int.TryParse(args[i + 1], out var pid)) return;
            Process parent;
            // If no process has that id, the parent is taken to be gone already and the engine
            // exits at once.
            try { parent = Process.GetProcessById(pid); }
            catch (ArgumentException) { Environment.Exit(0); return; }
            // The thread is a background thread so it never keeps the process alive by itself. It
            // exits with 0 whether the wait ends normally or throws.
            new Thread(() =>
            {
                try { parent.WaitForExit(); } catch (Exception) { }
                Environment.Exit(0);
            }) { IsBackground = true, Name = "parent-watch" }.Start();
        }

        /// <summary>One question and one answer.</summary>
        private static async Task HandleAsync(long id, string path, string ct, byte[] body,
            Dictionary<string, string> headers, bool ar)
        {
            // Routes the path. Only exactly two segments starting with VaApp reach Host, so
            // "VaApp/A/B" falls through to 404. Engine/Test and Engine/Databases read a connection
            // from the body.
            Host.Reply reply;
            try
            {
                var seg = path.Split('/');
                if (seg.Length == 2 && seg[0].Equals("VaApp", StringComparison.OrdinalIgnoreCase))
                {
                    // ConfigureAwait(false) lets the continuation run on any pool thread. Write's
                    // lock is what orders the output.
                    reply = await Host.CallAsync(seg[1], ct, body, headers).ConfigureAwait(false);
                }
                else if (path.Equals("Engine/Test", StringComparison.OrdinalIgnoreCase))
                    reply = Json(EngineConfig.Test(EngineConfig.Conf.From(Parse(body)), ar));
                else if (path.Equals("Engine/Databases", StringComparison.OrdinalIgnoreCase))
                    reply = Json(EngineConfig.ListJson(EngineConfig.Conf.From(Parse(body)), ar));
                else
                    reply = new Host.Reply { Status = 404 };
            }
            catch (Exception ex)
            {
                // A failure becomes a status-200 answer whose JSON body carries ok false and the
                // message in the caller's language.
                reply = Fault(ex, ar);
            }
            // Write is reached both on success and after a fault, so the parent gets an answer for
            // this id either way.
            Write(id, reply);
        }

        /// <summary>Runs f and turns a failure into the usual fault answer.</summary>
        private static Host.Reply Safe(Func<object> f, bool ar)
        {
            // Serializes f's result into a 200 answer. An exception from f or from serializing
            // becomes a Fault answer instead.
            try { return Json(f()); }
            catch (Exception ex) { return Fault(ex, ar); }
        }

        /// <summary>
        /// Status keeps the Reply default of 200.
        /// </summary>
        private static Host.Reply Json(object o) { return new Host.Reply { Body = JsonConvert.SerializeObject(o) }; }

        /// <summary>
        /// The full exception goes to the trace listeners, while the caller sees only its Message,
        /// after a localized prefix.
        /// </summary>
        private static Host.Reply Fault(Exception ex, bool ar)
        {
            Trace.TraceError("CalteRo: " + ex);
            return Json(new { ok = false, message = (ar ? "تعذّر تنفيذ الطلب: " : "The request failed: ") + ex.Message });
        }

        /// <summary>
        /// An empty or whitespace body becomes an empty object, so Conf.From reads every field as
        /// missing. Invalid JSON throws, and the caller turns that into a fault.
        /// </summary>
        private static JObject Parse(byte[] body)
        {
            var s = Encoding.UTF8.GetString(body ?? new byte[0]);
            return s.Trim().Length == 0 ? new JObject() : JObject.Parse(s);
        }

        /// <summary>
        /// The reply body is sent as base64 of its UTF-8 bytes. A null Body is sent as an empty
        /// string.
        /// </summary>
        private static void Write(long id, Host.Reply r)
        {
            var line = JsonConvert.SerializeObject(new
            {
                id = id,
                status = r.Status,
                body = Convert.ToBase64String(Encoding.UTF8.GetBytes(r.Body ?? "")),
            });
            // Concurrent handlers share _out. Writing and flushing inside the lock keeps each
            // answer on its own whole line.
            lock (WriteLock)
            {
                _out.WriteLine(line);
                _out.Flush();
            }
            // Logs the id and status after the answer is flushed.
            Log("answered " + id + " " + r.Status);
        }
    }

    /// <summary>
    /// The engine's connection configuration, and the connection checks.
    /// </summary>
    internal static class EngineConfig
    {
        /// <summary>The connection the engine serves, or null when none is named.</summary>
        public static volatile Conf Current;

        /// <summary>The licence API's origin, or null when none was sent.</summary>
        public static volatile string LicenceUrl;

        /// <summary>
        /// Every field defaults to "" rather than null, so Key and the length checks in this class
        /// need no null tests.
        /// </summary>
        public sealed class Conf
        {
            public string Server = "", Database = "", User = "", Password = "";
            public bool Windows;

            /// <summary>The server, the database and the login, as one key.</summary>
            public string Key
            {
                get
                {
                    // Server and database are lowercased, but user and password are not. Windows
                    // sign-in ignores both. For example, SRV, Co1 and Windows give "srv|co1|*|",
                    // while user sa with password x gives "srv|co1|sa|x".
                    return Server.ToLowerInvariant() + "|" +
                           Database.ToLowerInvariant() + "|" +
                           (Windows ? "*" : User) + "|" + (Windows ? "" : Password);
                }
            }

            /// <summary>The connection named in a request body.</summary>
            public static Conf From(JObject j)
            {
                // Server, database and user are trimmed, and a missing or null member gives "".
                // The password is taken as sent, untrimmed.
                Func<string, string> s = k => ((string)j[k] ?? "").Trim();
                // Windows is true only when the member converts to true. A missing or null member
                // leaves it false.
                return new Conf
                {
                    Server = s("server"),
                    Database = s("database"),
                    User = s("user"),
                    Password = (string)j["password"] ?? "",
                    Windows = (bool?)j["windows"] == true,
                };
            }
        }

        /// <summary>The connection string for a connection, optionally against
        /// another database.</summary>
        public static string Cs(Conf c, string database = null, int timeout = 15)
        {
            // For Windows sign-in, the user and password passed on are empty. The database
            // argument, when given, replaces the configured one for this string only.
            var b = new SqlConnectionStringBuilder(Db.BuildConnectionString(c.Server, database ?? c.Database,
                                       c.Windows ? "" : c.User, c.Windows ? "" : c.Password, timeout));
            // Re-parsing the string with the builder lets ConnectRetryCount be set to 0, so a
            // refused open fails on the first try.
            b.ConnectRetryCount = 0;
            return b.ConnectionString;
        }

        /// <summary>
        /// Takes the connection and the licence address the portal sends. A new
        /// connection gets a fresh session.
        /// </summary>
        public static object Apply(JObject j)
        {
            // The request's connection is read first. LicenceUrl and Current are then replaced
            // whole, each in a single assignment.
            var next = Conf.From(j);
            // Surrounding whitespace and trailing slashes are removed, and an empty value clears
            // LicenceUrl to null.
            var home = ((string)j["licenceUrl"] ?? "").Trim().TrimEnd('/');
            LicenceUrl = home.Length > 0 ? home : null;

            // A connection that names no server or no database is no connection.
            var replaced = Current;
            // Current becomes null unless both server and database are non-empty.
            Current = next.Server.Length > 0 && next.Database.Length > 0 ? next : null;
            // The session is kept only when both the old and new connections exist and have the
            // same Key. Sending the same settings twice keeps it, while going from none to none,
            // or changing any part of the key, starts a fresh EngineSession.
            if (replaced == null || Current == null || replaced.Key != Current.Key)
                Host.Session = new EngineSession();
            return new { ok = true };
        }

        /// <summary>The company databases on the server that the login can open:
        /// online user databases that hold a users table.</summary>
        public static List<string> Databases(Conf c)
        {
            // Connects to the configured database, or to master when none is named.
            var list = new List<string>();
            using (var conn = new SqlConnection(Cs(c, c.Database.Length > 0 ? c.Database : "master")))
            {
                // database_id > 4 skips the built-in system databases. The remaining filters keep
                // only databases that are online, that this login can open, and that have a
                // dbo.tblUsers table. Results come back sorted by name.
                var cmd = new SqlCommand(
                    "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1 AND OBJECT_ID(QUOTENAME(name) + N'.dbo.tblUsers', N'U') IS NOT NULL ORDER BY name", conn);
                // The command timeout is 60 seconds, separate from the 15-second connect timeout
                // in Cs.
                cmd.CommandTimeout = 60;
                using (cmd)
                {
                    conn.Open();
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) list.Add(r.GetString(0));
                }
            }
            return list;
        }

        /// <summary>
        /// The server's company list, for the connection screen's dropdown.
        /// </summary>
        public static object ListJson(Conf c, bool ar)
        {
            // Only the server is required here, because the database may be left blank and
            // Databases then falls back to master.
            if (c.Server.Length == 0)
                return new { ok = false, field = "server",
                    message = ar ? "اكتب اسم خادم SQL." : "Enter the SQL server name." };
            // Only SqlException is turned into a Refusal. Any other exception reaches HandleAsync
            // and becomes a fault answer.
            try { return new { ok = true, databases = Databases(c) }; }
            catch (SqlException ex) { return Refusal(c, ex, ar, true); }
        }

        /// <summary>
        /// Checks that the connection opens, that the database is a company
        /// database, and returns its name and primary TRN.
        /// </summary>
        public static object Test(Conf c, bool ar)
        {
            // The inputs are checked in order: server, then database, then SQL user. The first
            // missing one is reported with its field, before any connection is tried.
            if (c.Server.Length == 0)
                return new { ok = false, field = "server",
                    message = ar ? "اكتب اسم خادم SQL." : "Enter the SQL server name." };
            if (c.Database.Length == 0)
                return new { ok = false, field = "database",
                    message = ar ? "اكتب اسم قاعدة البيانات أو اخترها من القائمة." : "Enter the database name or pick it from the list." };
            // A SQL login needs a user name; turned away without asking the server.
            if (!c.Windows && c.User.Length == 0)
                return new { ok = false, field = "login",
                    message = ar ? "اكتب مستخدم SQL، أو اختر دخول Windows." : "Enter the SQL user, or choose Windows sign-in." };
            try
            {
                using (var conn = new SqlConnection(Cs(c)))
                {
                    // Opening the connection is where a bad server, login or database surfaces as
                    // a SqlException.
                    conn.Open();
                    string name;
                    bool tables;
                    // DB_NAME() returns the database's name as the server spells it. The second
                    // column is 1 when dbo.tblUsers exists.
                    var cmd = new SqlCommand(
                        "SELECT DB_NAME(), CASE WHEN OBJECT_ID(N'dbo.tblUsers', N'U') IS NULL THEN 0 ELSE 1 END", conn);
                    cmd.CommandTimeout = 30;
                    using (cmd)
                    using (var r = cmd.ExecuteReader())
                    {
                        r.Read();
                        name = r.GetString(0);
                        tables = r.GetInt32(1) == 1;
                    }
                    // A database that opens but has no users table is reported against the
                    // database field, using the name the server returned.
                    if (!tables)
                        return new { ok = false, field = "database",
                            message = ar ? "«" + name + "» ليست قاعدة شركة (لا جدول مستخدمين فيها)."
                                     : "«" + name + "» is not a company database (it has no users table)." };
                    // The TRN is read on the same open connection, and a null result is sent as
                    // "".
                    var trn = Visual.Analytics.VatAudit.VatAuditLicenses.PrimaryTrn(conn) ?? "";
                    return new { ok = true, database = name, trn = trn };
                }
            }
            catch (SqlException ex) { return Refusal(c, ex, ar, false); }
        }

        /// <summary>Says what a refused connection means, in words for the
        /// person who typed it.</summary>
        private static object Refusal(Conf c, SqlException ex, bool ar, bool listing)
        {
            // Chooses the field the connection screen should mark. The listed login error numbers
            // point to the login, whether Windows or SQL. 4060 points to the database, but only
            // for a Test, since a listing may not name one. Anything else points to the server.
            int e = ex.Number;

            // login refused
            if (e == 18456 || e == 18452 || e == 18470 ||
                e == 18487 || e == 18488)
                return new { ok = false, field = "login",
                    message = c.Windows
                        ? (ar ? "رفض الخادم دخول مستخدم Windows هذا. اختر مستخدم SQL أو اطلب منحه الوصول."
                              : "The server refused this Windows user. Choose a SQL user or ask for access.")
                        : (ar ? "رفض الخادم مستخدم SQL أو كلمة مروره."
                              : "The server refused the SQL user or its password.") };

            // the database is not on this server
            if (e == 4060 && !listing)
                return new { ok = false, field = "database",
                    message = ar ? "قاعدة البيانات «" + c.Database + "» غير موجودة على الخادم أو لا يصلها هذا المستخدم."
                             : "The database «" + c.Database + "» is not on the server, or this user cannot open it." };

            // The fallback message appends the server's own error text in parentheses after the
            // localized advice.
            return new { ok = false, field = "server",
                message = (ar ? "تعذّر الاتصال بخادم SQL «" + c.Server + "». تأكّد من اسمه وأنه يعمل ويقبل الاتصال من هذا الجهاز. "
                          : "Could not connect to the SQL server «" + c.Server + "». Check its name, that it is running and accepts connections from this PC. ") +
                     "(" + ex.Message + ")" };
        }
    }

    /// <summary>
    /// Finds the application actions by their HttpPost attribute. Per call:
    /// binds JSON, multipart or form parameters and runs the action on a
    /// controller with engine-made session, request and response objects.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Built once, when Host is first used. It holds the public instance methods declared on
        /// VaAppController that carry HttpPost, keyed by name case-insensitively. When overloads
        /// share a name, only the first one found is kept.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> Actions =
            typeof(VaAppController).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => m.GetCustomAttributes(typeof(HttpPostAttribute), true).Any())
                .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The session shared by every call until the connection changes.
        /// </summary>
        public static EngineSession Session = new EngineSession();

        /// <summary>
        /// Status defaults to 200 and Body to "", so a reply built with only a Body is a successful
        /// answer.
        /// </summary>
        public sealed class Reply { public int Status = 200; public string Body = ""; }

        /// <summary>
        /// Reads the body according to the content type, builds a controller bound to an
        /// EngineContext, binds each parameter, invokes the action, and turns the result into a
        /// Reply.
        /// </summary>
        public static async Task<Reply> CallAsync(string action, string contentType, byte[] body,
            IDictionary<string, string> headers)
        {
            // An unknown or null action gets 404 with an empty body before the body is read.
            if (!Actions.TryGetValue(action ?? "", out var method))
                return new Reply { Status = 404, Body = "" };

            var form = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            var files = new Dictionary<string, EngineFile>(StringComparer.OrdinalIgnoreCase);
            JObject json = null;

            // Content types are matched by lowercased prefix, so "application/json; charset=utf-8"
            // counts as JSON. Multipart receives the original string, and fills form and files
            // from the body.
            var ty = (contentType ?? "").ToLowerInvariant();
            if (ty.StartsWith("application/json"))
            {
                var s = Encoding.UTF8.GetString(body ?? new byte[0]);
                json = s.Trim().Length == 0 ? new JObject() : JObject.Parse(s);
            }
            else if (ty.StartsWith("multipart/form-data"))
            {
                Multipart.Parse(body ?? new byte[0], contentType, form, files);
            }
            else
            {
                // Anything else, including a missing content type, is read as a URL-encoded form
                // in UTF-8.
                form.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body ?? new byte[0]), Encoding.UTF8));
            }

            // Each call gets a new context and controller, but all of them share the current
            // Host.Session.
            var ctx = new EngineContext(headers, form, Session);
            var controller = new VaAppController();
            controller.ControllerContext = new ControllerContext(ctx, new System.Web.Routing.RouteData(), controller);

            // Each parameter is bound in declaration order. Bind never throws for bad scalar text
            // and falls back to a default instead.
            var ps = method.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++) args[i] = Bind(ps[i], form, json, files);

            object raw;
            // The action's own exception is unwrapped, so Fault reports its real message rather
            // than the reflection wrapper's.
            try { raw = method.Invoke(controller, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }

            // Only a Task<ActionResult> return is awaited. Any other return that is not an
            // ActionResult becomes null, which gives an empty body.
            var task = raw as Task<ActionResult>;
            ActionResult result = task != null ? await task.ConfigureAwait(false) : raw as ActionResult;

            // The status is whatever the action set on Response.StatusCode, or 200 if it set
            // nothing.
            var reply = new Reply { Status = ctx.EngineResponse.StatusCode };
            if (result is JsonResult j)
            {
                // MaxJsonLength is raised to int.MaxValue so a large result is not cut off by the
                // serializer's default limit. The JsonResult's RecursionLimit is carried over when
                // it is set.
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                if (j.RecursionLimit.HasValue) ser.RecursionLimit = j.RecursionLimit.Value;
                reply.Body = j.Data == null ? "" : ser.Serialize(j.Data);
            }
            else if (result != null && !(result is EmptyResult))
            {
                // Results other than JSON or empty throw, and HandleAsync turns that into a fault
                // answer.
                throw new NotSupportedException("Unsupported result " + result.GetType().Name);
            }
            return reply;
        }

        /// <summary>Parameter binding: the parameter's name is the field's;
        /// complex types take JSON members, scalars take the raw field. JSON
        /// wins when it arrives.</summary>
        private static object Bind(ParameterInfo p, NameValueCollection form,
            JObject json, Dictionary<string, EngineFile> files)
        {
            var t = p.ParameterType;

            // File parameters are looked up in the uploaded files by the parameter's name, and are
            // null when no file has that name.
            if (typeof(HttpPostedFileBase).IsAssignableFrom(t))
            {
                EngineFile f;
                return files.TryGetValue(p.Name, out f) ? f : null;
            }

            var scalar = Nullable.GetUnderlyingType(t) ?? t;
            // A non-scalar type with a JSON body is deserialized from the whole body, not from a
            // member named after the parameter. Otherwise it is created through its parameterless
            // constructor, and its writable public properties are filled from form fields with the
            // same names.
            if (!(scalar.IsPrimitive || scalar == typeof(string) || scalar == typeof(decimal) || scalar == typeof(DateTime)))
            {
                if (json != null) return json.ToObject(t);
                var o = Activator.CreateInstance(t);
                foreach (var prop in t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                       .Where(x => x.CanWrite))
                {
                    var v = form[prop.Name];
                    // Properties get no default value, so a field that fails to convert gives
                    // null, or a new value for a non-nullable value type when the field is empty.
                    if (v != null) prop.SetValue(o, Convert(v, prop.PropertyType, null));
                }
                return o;
            }

            string raw = null;
            if (json != null)
            {
                // JSON member names match case-insensitively. A JSON null counts as absent.
                // Non-string tokens are rendered compactly, so 42 becomes "42" and true becomes
                // "true".
                var tok = json.Properties().FirstOrDefault(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase))?.Value;
                if (tok != null && tok.Type != JTokenType.Null)
                    raw = tok.Type == JTokenType.String ? (string)tok : tok.ToString(Formatting.None);
            }
            else raw = form[p.Name];

            // The declared default wins. Otherwise a value type gets its zero value and a
            // reference type gets null, so int gets 0 and int? gets null.
            var dflt = p.HasDefaultValue ? p.DefaultValue
                     : t.IsValueType ? Activator.CreateInstance(t) : null;
            return Convert(raw, t, dflt);
        }

        private static object Convert(string raw, Type t, object dflt)
        {
            // Empty or whitespace input returns null for strings. Other types get the given
            // default, or a new value for a non-nullable value type. Unparsable text returns the
            // default.
            var scalar = Nullable.GetUnderlyingType(t) ?? t;
            if (raw == null || raw.Trim().Length == 0)
                return scalar == typeof(string) ? null : (dflt ?? (t.IsValueType && Nullable.GetUnderlyingType(t) == null ? Activator.CreateInstance(t) : null));
            if (scalar == typeof(string)) return raw;

            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // All parsing uses the invariant culture. For example, decimal accepts "1,234.5" as
            // 1234.5, but int rejects "1,000" with a FormatException, which returns dflt.
            try
            {
                if (scalar == typeof(bool))
                {
                    // A hidden field posts "true,false"; a checkbox posts "on".
                    var s = raw.Split(',')[0].Trim();
                    // Only the first comma-separated part is read. "true,false" gives true, "on"
                    // or "1" gives true, and "0" gives false.
                    return bool.TryParse(s, out var b) ? b : (s == "on" || s == "1");
                }
                if (scalar == typeof(int)) return int.Parse(raw.Trim(), System.Globalization.NumberStyles.Integer, inv);
                if (scalar == typeof(long)) return long.Parse(raw.Trim(), System.Globalization.NumberStyles.Integer, inv);
                if (scalar == typeof(decimal)) return decimal.Parse(raw.Trim(), System.Globalization.NumberStyles.Number, inv);
                if (scalar == typeof(double)) return double.Parse(raw.Trim(), System.Globalization.NumberStyles.Float, inv);
                if (scalar == typeof(DateTime)) return DateTime.Parse(raw.Trim(), inv);
                // Other primitive types, such as byte or float, go through ChangeType with the
                // invariant culture.
                return System.Convert.ChangeType(raw, scalar, inv);
            }
            catch (FormatException) { return dflt; }
            catch (OverflowException) { return dflt; }
        }

    }

    /// <summary>The engine's in-memory session.</summary>
    internal sealed class EngineSession : HttpSessionStateBase
    {
        /// <summary>
        /// Keys are case-insensitive, and every access locks because concurrent handlers share this
        /// instance.
        /// </summary>
        private readonly Dictionary<string, object> _d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public override object this[string name]
        {
            get { lock (_d) { object v; return _d.TryGetValue(name, out v) ? v : null; } }
            // Assigning null removes the key, so reading a missing key and reading a removed key
            // both give null.
            set { lock (_d) { if (value == null) _d.Remove(name); else _d[name] = value; } }
        }
        public override void Remove(string name) { lock (_d) _d.Remove(name); }
        public override void Clear() { lock (_d) _d.Clear(); }
        /// <summary>
        /// Abandoning only empties this instance. Host keeps using it until EngineConfig.Apply
        /// replaces it.
        /// </summary>
        public override void Abandon() { Clear(); }
        public override int Count { get { lock (_d) return _d.Count; } }
    }

    /// <summary>The engine's request: the caller's headers and form fields.</summary>
    internal sealed class EngineRequest : HttpRequestBase
    {
        /// <summary>
        /// Headers are copied into a case-insensitive collection. The form collection is shared
        /// with CallAsync, not copied.
        /// </summary>
        private readonly NameValueCollection _headers;
        private readonly NameValueCollection _form;
        private readonly NameValueCollection _query = new NameValueCollection();

        public EngineRequest(IDictionary<string, string> headers, NameValueCollection form)
        {
            _headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            if (headers != null)
                foreach (var kv in headers) _headers[kv.Key] = kv.Value;
            _form = form;
        }
        public override NameValueCollection Headers { get { return _headers; } }
        public override NameValueCollection Form { get { return _form; } }
        public override NameValueCollection QueryString { get { return _query; } }
        /// <summary>
        /// The method, host address, host name and IsLocal are fixed values, whatever the parent
        /// sends.
        /// </summary>
        public override string HttpMethod { get { return "POST"; } }
        public override string UserHostAddress { get { return "127.0.0.1"; } }
        public override string UserHostName { get { return Environment.MachineName; } }
        public override bool IsLocal { get { return true; } }
        /// <summary>
        /// Form fields are checked before headers, so a key present in both returns the form value.
        /// </summary>
        public override string this[string key] { get { return _form[key] ?? _headers[key]; } }
    }

    /// <summary>The engine's response: only the status code is kept.</summary>
    internal sealed class EngineResponse : HttpResponseBase
    {
        /// <summary>
        /// Starts at 200 and is read back by CallAsync after the action runs.
        /// </summary>
        private int _status = 200;
        public override int StatusCode { get { return _status; } set { _status = value; } }
        public override bool TrySkipIisCustomErrors { get; set; }
        public override string ContentType { get; set; }
        public override Encoding ContentEncoding { get; set; }
        /// <summary>
        /// Written text is discarded. Only a JsonResult's data reaches the reply.
        /// </summary>
        public override void Write(string s) { }
    }

    /// <summary>The engine's context: request, response and session for one call.</summary>
    internal sealed class EngineContext : HttpContextBase
    {
        private readonly EngineRequest _req;
        private readonly EngineSession _session;
        /// <summary>
        /// Kept public so CallAsync can read the status without a cast.
        /// </summary>
        public readonly EngineResponse EngineResponse = new EngineResponse();
        /// <summary>
        /// Items starts empty for each call and lasts only as long as that call's context.
        /// </summary>
        private readonly Hashtable _items = new Hashtable();

        public EngineContext(IDictionary<string, string> headers, NameValueCollection form, EngineSession session)
        {
            _req = new EngineRequest(headers, form);
            _session = session;
        }
        public override HttpRequestBase Request { get { return _req; } }
        public override HttpResponseBase Response { get { return EngineResponse; } }
        public override HttpSessionStateBase Session { get { return _session; } }
        public override IDictionary Items { get { return _items; } }
    }

    /// <summary>An uploaded file, held in memory.</summary>
    internal sealed class EngineFile : HttpPostedFileBase
    {
        /// <summary>
        /// Holds an uploaded file's name, type and bytes in memory.
        /// </summary>
        private readonly byte[] _data;
        private readonly string _name;
        private readonly string _type;
        public EngineFile(string name, string type, byte[] data) { _name = name; _type = type; _data = data; }
        public override int ContentLength { get { return _data.Length; } }
        public override string ContentType { get { return _type; } }
        public override string FileName { get { return _name; } }
        /// <summary>
        /// Each read of InputStream returns a new read-only MemoryStream at position 0, so reading
        /// it twice starts from the beginning both times.
        /// </summary>
        public override Stream InputStream { get { return new MemoryStream(_data, false); } }
    }
}
