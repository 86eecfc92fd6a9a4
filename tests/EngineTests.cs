/*
 * Runs the engine executable as a child process under mono and checks its request/response
 * protocol end to end, then unit-tests the engine's own rule helpers in-process. The Engine
 * fixture writes one JSON request per line to the child's standard input and matches each answer
 * line to its request by a numeric id. EngineTests shares one Engine process across all its tests,
 * so engine state such as the configured connection carries from one test to the next.
 * EngineRulesTests calls LoginThrottle, VatAuditData.SplitIds and Multipart.Parse directly, with
 * no process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelroMex.Data;
using CalteRo;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The engine as its parent runs it: mono CalteRo.exe, one JSON line each way.</summary>
public sealed class Engine : IDisposable
{
    readonly Process _p;
    /// <summary>
    /// Answers arrive on the output-reader thread and are taken on the test thread, hence the
    /// concurrent map; an answer whose id was already stored overwrites it.
    /// </summary>
    readonly ConcurrentDictionary<long, JObject> _answers = new ConcurrentDictionary<long, JObject>();
    long _id;

    public Engine()
    {
        // The engine is looked up in the sibling project's bin folder by swapping the path
        // segment; if the base directory lacks "/tests/bin/", nothing is replaced and CalteRo.exe
        // is expected next to the tests.
        string exe = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/bin/", "/003_BelroMex/bin/"), "CalteRo.exe");
        _p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        });
        // A null line marks the end of the output stream. Every other line must be one JSON object
        // with a numeric id, or JObject.Parse throws inside this handler.
        _p.OutputDataReceived += (s, e) => { if (e.Data != null) { var j = JObject.Parse(e.Data); _answers[(long)j["id"]] = j; } };
        _p.BeginOutputReadLine();
    }

    /// <summary>Sends a request and gives the whole answer line: id, status, body (base64).</summary>
    public JObject Raw(string path, string body = "", string ct = "application/json", string lang = "en")
    {
        // Ids only grow, so concurrent callers never wait on each other's answers.
        long id = Interlocked.Increment(ref _id);
        var msg = new JObject { ["id"] = id, ["path"] = path, ["ct"] = ct, ["body"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(body)), ["headers"] = new JObject { ["X-Va-Lang"] = lang } };
        // The failure text reads standard error only when the process has already exited, so a
        // dead engine reports why it died.
        Assert.False(_p.HasExited, _p.HasExited ? _p.StandardError.ReadToEnd() : "");
        _p.StandardInput.WriteLine(msg.ToString(Newtonsoft.Json.Formatting.None));
        _p.StandardInput.Flush();
        var sw = Stopwatch.StartNew();
        JObject a;
        // TryRemove consumes the answer, so each id is returned once. The loop polls every 20 ms
        // and fails after 60 seconds or as soon as the process exits.
        while (!_answers.TryRemove(id, out a))
        {
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(60) && !_p.HasExited, "no answer to " + path + (_p.HasExited ? _p.StandardError.ReadToEnd() : ""));
            Thread.Sleep(20);
        }
        return a;
    }

    public JObject Call(string path, object body = null)
    {
        // A null body is sent as an empty string rather than "{}". Any other object is serialized
        // through JObject.FromObject, so anonymous types become JSON objects.
        var a = Raw(path, body == null ? "" : JObject.FromObject(body).ToString());
        Assert.Equal(200, (int)a["status"]);
        return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)a["body"])));
    }

    /// <summary>
    /// Closing standard input ends the request stream. The process gets 5 seconds to exit before it
    /// is killed, and any error during shutdown is ignored.
    /// </summary>
    public void Dispose() { try { _p.StandardInput.Close(); if (!_p.WaitForExit(5000)) _p.Kill(); } catch (Exception) { } }
}

/// <summary>
/// Several tests first send Engine/Config, with an empty object or a connection that cannot
/// succeed, so they do not depend on what earlier tests configured in the shared process.
/// </summary>
public class EngineTests : IClassFixture<Engine>
{
    readonly Engine _e;
    public EngineTests(Engine e) { _e = e; }

    static int ClosedPort()
    {
        // Port 0 makes the system pick a free port. Stopping the listener right away leaves
        // nothing listening there, so a connection attempt is refused rather than answered.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public void FramingEchoesTheIdAndAnswersAnUnknownPathWith404()
    {
        var a = _e.Raw("VaApp/NoSuchAction");
        Assert.Equal(404, (int)a["status"]);
        // An empty body encodes to an empty base64 string, so a 404 carries no content at all.
        Assert.Equal("", (string)a["body"]);
        // An extra segment after a known action is not matched to that action.
        Assert.Equal(404, (int)_e.Raw("VaApp/Ping/Extra")["status"]);
        var ok = _e.Raw("Engine/Config", "{}");
        Assert.Equal("{\"ok\":true}", Encoding.UTF8.GetString(Convert.FromBase64String((string)ok["body"])));
    }

    [Fact]
    public void ConnectionSetUpRefusesBlankFieldsAndAClosedServer()
    {
        // The checks run in a fixed order: a blank server is reported first, then a missing
        // database, then a missing login. Each refusal still answers 200 with the offending field
        // named.
        Assert.True((bool)_e.Call("Engine/Config", new { server = "", database = "" })["ok"]);
        Assert.Equal("server", (string)_e.Call("Engine/Test", new { server = " " })["field"]);
        Assert.Equal("database", (string)_e.Call("Engine/Test", new { server = "127.0.0.1" })["field"]);
        Assert.Equal("login", (string)_e.Call("Engine/Test", new { server = "127.0.0.1", database = "co" })["field"]);
        Assert.Equal("server", (string)_e.Call("Engine/Databases", new { server = "" })["field"]);
        // The "host,port" form points the connection at the closed port. The failure is reported
        // against the server field, and the message quotes the address it tried.
        var r = _e.Call("Engine/Test", new { server = "127.0.0.1," + ClosedPort(), database = "co", user = "sa", password = "x" });
        Assert.False((bool)r["ok"]);
        Assert.Equal("server", (string)r["field"]);
        Assert.StartsWith("Could not connect to the SQL server «127.0.0.1,", (string)r["message"]);
    }

    [Fact]
    public void StoresWithoutAConnectionIsAnEmptyList()
    {
        _e.Call("Engine/Config", new { });
        // Without a connection the store list is empty and ok is true, not an error.
        var r = _e.Call("VaApp/Stores");
        Assert.True((bool)r["ok"]);
        Assert.Empty((JArray)r["stores"]);
    }

    [Fact]
    public void SignInRefusalsAndNoSession()
    {
        _e.Call("Engine/Config", new { });
        // With no server in the request, the login is refused before any lookup.
        Assert.Equal("Please choose your subscriber", (string)_e.Call("VaApp/Login", new { userName = "a", password = "b" })["message"]);
        Assert.True((bool)_e.Call("VaApp/Login", new { server = "co", userName = "a", password = "b" })["notFound"]);
        _e.Call("Engine/Config", new { server = "127.0.0.1," + ClosedPort(), database = "co", user = "sa", password = "x" });
        // The short timeout keeps the failed connection attempt brief. An ok of false together
        // with rejected of false shows that the connection failed, as opposed to a credential
        // refusal.
        var down = _e.Call("VaApp/Login", new { server = "co", userName = "a", password = "b", timeout = 2 });
        Assert.False((bool)down["ok"]);
        Assert.False((bool)down["rejected"]);
        // Logout answers ok even though no session exists.
        Assert.False((bool)_e.Call("VaApp/Ping")["auth"]);
        Assert.True((bool)_e.Call("VaApp/Logout")["ok"]);
    }

    [Fact]
    public void ActionsBehindRunAnswer401WithoutASession()
    {
        _e.Call("Engine/Config", new { });
        // Raw is used here because Call would fail the test on a non-200 status; the body still
        // carries JSON with auth set to false.
        var a = _e.Raw("VaApp/DashChks", "{\"from\":\"2026-01-01\",\"to\":\"2026-01-31\"}");
        Assert.Equal(401, (int)a["status"]);
        Assert.False((bool)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)a["body"])))["auth"]);
    }

    [Fact]
    public void CopyLicensingIsRefusedOnACompanyServer()
    {
        // Each licensing action answers 200 with a refusal message, not an error status.
        Assert.Equal("The subscription request is made on syrenia.com, not on the company server.", (string)_e.Call("VaApp/Register", new { kind = "web", id = "co", vat = "300000000000003" })["message"]);
        Assert.Equal("Activation is done on slserp.com, not on the company server.", (string)_e.Call("VaApp/Activate", new { kind = "web", id = "co" })["message"]);
        Assert.Equal("The subscription is checked on slserp.com, not on the company server.", (string)_e.Call("VaApp/Check", new { kind = "web", id = "co" })["message"]);
        var lic = _e.Call("VaApp/LicCheck", new { kind = "dongle", id = "1" });
        Assert.False((bool)lic["allowed"]);
        Assert.Equal("The licence server is syrenia.com, not a local server.", (string)lic["reasonEn"]);
    }

    [Fact]
    public void LoginBindsItsModelFromJsonFormAndMultipart()
    {
        _e.Call("Engine/Config", new { });
        Func<JObject, string> msg = a => (string)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)a["body"])))["message"];
        const string notFound = "The subscriber was not found or is not active";
        // Form field names are capitalized here, and both the urlencoded and multipart bodies bind
        // Server, so the login gets past the subscriber check and fails only on the lookup.
        Assert.Equal(notFound, msg(_e.Raw("VaApp/Login", "Server=co&UserName=a", "application/x-www-form-urlencoded")));
        Assert.Equal(notFound, msg(_e.Raw("VaApp/Login", "--b\r\nContent-Disposition: form-data; name=\"Server\"\r\n\r\nco\r\n--b--\r\n", "multipart/form-data; boundary=b")));
        // An empty content type is still read as a form. A Timeout that is not a number does not
        // stop binding, and the missing Server brings the first refusal.
        Assert.Equal("Please choose your subscriber", msg(_e.Raw("VaApp/Login", "UserName=a&Timeout=abc", "")));
    }
}

public class EngineRulesTests
{
    [Fact]
    public void ThrottleCountsFailuresWithinTheWindowUntilReset()
    {
        // LoginThrottle keeps its counts in static state, so a fresh Guid key keeps this test
        // apart from any other counts.
        string key = "test|" + Guid.NewGuid();
        for (int i = 0; i < LoginThrottle.CaptchaAfter - 1; i++) LoginThrottle.RegisterFailure(key);
        Assert.False(LoginThrottle.NeedsCaptcha(key));
        LoginThrottle.RegisterFailure(key);
        Assert.True(LoginThrottle.NeedsCaptcha(key));
        // With exactly CaptchaAfter failures recorded, Reached(key, CaptchaAfter + 1) is false,
        // which shows Reached compares the count against n.
        Assert.False(LoginThrottle.Reached(key, LoginThrottle.CaptchaAfter + 1));
        LoginThrottle.Reset(key);
        Assert.False(LoginThrottle.Reached(key, 1));

        var window = LoginThrottle.Window;
        try
        {
            // The window is static and shared, so it is shortened only inside this try and
            // restored in the finally. After 400 ms the single 300 ms failure no longer counts.
            LoginThrottle.Window = TimeSpan.FromMilliseconds(300);
            LoginThrottle.RegisterFailure(key);
            Assert.True(LoginThrottle.Reached(key, 1));
            Thread.Sleep(400);
            Assert.False(LoginThrottle.Reached(key, 1));
        }
        finally { LoginThrottle.Window = window; }
    }

    [Fact]
    public void SplitIdsKeepsPositiveDistinctIds()
    {
        // Commas, semicolons and spaces all split the text. The duplicate 5, the non-number x and
        // the negative -2 are dropped, leaving 5 then 7.
        Assert.Equal(new[] { 5, 7 }, VatAuditData.SplitIds("5, 5;x,-2 7"));
        Assert.Empty(VatAuditData.SplitIds(null));
    }

    [Fact]
    public void MultipartGivesFieldsAndFiles()
    {
        var form = new NameValueCollection();
        var files = new Dictionary<string, EngineFile>();
        byte[] body = Encoding.UTF8.GetBytes("--xx\r\nContent-Disposition: form-data; name=\"note\"\r\n\r\nمرحبا\r\n"
            + "--xx\r\nContent-Disposition: form-data; name=\"file\"; filename=\"z.csv\"\r\nContent-Type: text/csv\r\n\r\na,b\r\n1,2\r\n--xx--\r\n");
        // Text fields go into the collection and file parts into the dictionary, keyed by the
        // part's name. The UTF-8 text comes back intact.
        Multipart.Parse(body, "multipart/form-data; boundary=xx", form, files);
        Assert.Equal("مرحبا", form["note"]);
        var f = files["file"];
        Assert.Equal("z.csv", f.FileName);
        Assert.Equal("text/csv", f.ContentType);
        // The file content excludes the line break just before the closing boundary, while line
        // breaks inside the content stay.
        Assert.Equal("a,b\r\n1,2", new System.IO.StreamReader(f.InputStream).ReadToEnd());
    }
}
