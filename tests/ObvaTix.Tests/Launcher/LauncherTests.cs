/*
 * Runs the built launcher under mono inside a virtual X display and checks that it leaves the
 * server answering on port 5080 and opens the browser at the local address. A stub browser placed
 * first on PATH records the URL it receives in a temporary file.
 */
using System.Diagnostics;
using System.Reflection;

namespace ObvaTix.Tests.Launcher;

public class LauncherTests
{
    [Fact]
    public async Task Launcher_under_mono_starts_the_server_from_app_and_opens_the_browser()
    {
        var launcher = Metadata("Launcher");
        var server = Path.Combine(Path.GetDirectoryName(launcher)!, "app", "ObvaTix.Api.exe");
        var browserLog = Path.GetTempFileName();
        using var http = new HttpClient();
        // Port 5080 must be free beforehand, so a later answer can only come from the server the
        // launcher started.
        Assert.False(await AnswersAsync(http), "something already answers on port 5080");
        try
        {
            var start = new ProcessStartInfo("xvfb-run") { ArgumentList = { "-a", "mono", launcher } };
            start.Environment["PATH"] = Path.GetFullPath(Metadata("BrowserStub")) + ":" + start.Environment["PATH"];
            start.Environment["OBVATIX_BROWSER_LOG"] = browserLog;
            using var run = Process.Start(start)!;
            // A launcher still running after two minutes is killed with its whole process tree so
            // the test cannot hang.
            if (!run.WaitForExit(120_000))
            {
                run.Kill(entireProcessTree: true);
                Assert.Fail("the launcher did not finish; its error box may be up");
            }

            Assert.True(await AnswersAsync(http));
            Assert.Equal("http://localhost:5080", File.ReadAllText(browserLog).Trim());
        }
        finally
        {
            // The server outlives the launcher, so any instance started from the app path is
            // stopped here even when an assertion failed.
            foreach (var process in Process.GetProcessesByName("ObvaTix.Api.exe").Where(p => p.MainModule?.FileName == server))
            {
                process.Kill();
                process.WaitForExit();
            }

            File.Delete(browserLog);
        }
    }

    private static string Metadata(string key) =>
        typeof(LauncherTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    private static async Task<bool> AnswersAsync(HttpClient http)
    {
        try
        {
            return (await http.GetAsync("http://127.0.0.1:5080/health")).IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }
}
