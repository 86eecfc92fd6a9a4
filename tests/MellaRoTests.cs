/*
 * Runs MellaRo.exe under mono on a machine without its dongle library and checks that it still
 * exits with code 0. The output must be one JSON object that reports the dongle failure as "nodll"
 * and leaves the remaining fields empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class MellaRoTests
{
    [Fact]
    public void PrintsOneJsonObjectWithTheDongleFailureAndEmptyWmiFields()
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MellaRo.exe");
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        using (var p = Process.Start(psi))
        {
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, p.StandardError.ReadToEnd() + text);
            var o = JObject.Parse(text);
            // The property names are compared as a sequence, so both their order and the absence
            // of extra properties are checked.
            Assert.Equal(new[] { "dongle", "dongleErr", "uuid", "biosSn" }, o.Properties().Select(x => x.Name));
            Assert.Equal("", (string)o["dongle"]);
            Assert.Equal("nodll", (string)o["dongleErr"]);
            Assert.Equal("", (string)o["uuid"]);
            Assert.Equal("", (string)o["biosSn"]);
        }
    }
}
