/*
 * Runs the built program in a child process with an empty configuration to see it stop at the
 * licence check. Also checks the update service against a local server whose reported version each
 * call sets.
 */
using System.Diagnostics;
using Encoder.Models;
using Encoder.Services;
using Xunit;

namespace Encoder.Tests;

public class StartTests
{
    [Fact]
    public void ProgramStopsAtTheLicenceCheckWithoutAKey()
    {
        var start = new ProcessStartInfo("dotnet", [typeof(AudioEngine).Assembly.Location])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        // A fresh configuration folder holds no saved licence. Closing standard input keeps the
        // process from waiting on the console.
        start.Environment["XDG_CONFIG_HOME"] = TestSupport.NewFolder();

        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Contains("Lisans kodu girilmemiş.", output);
        Assert.Equal(1, process.ExitCode);
    }

    [Fact]
    public async Task UpdateCheckComparesTheServersVersion()
    {
        var latest = string.Empty;
        // The reply is built on each request from the captured latest variable, so Check can
        // change the reported version between calls.
        using var server = new TestServer(_ => TestServer.Http(200,
            $"{{\"latest_version\":\"{latest}\",\"download_url\":\"http://127.0.0.1/kur.zip\",\"message\":\"Yeni\",\"force\":false}}", "application/json"));
        // The environment variable points UpdateService at the test server's update path.
        Environment.SetEnvironmentVariable("ENCODER_UPDATE_URL", $"http://127.0.0.1:{server.Port}/api/update.php");

        async Task<UpdateInfo> Check(string version)
        {
            latest = version;
            return await new UpdateService().CheckAsync();
        }

        var newer = await Check("v99");
        Assert.True(newer.UpdateAvailable);
        Assert.Equal("v99", newer.LatestVersion);
        Assert.Equal("http://127.0.0.1/kur.zip", newer.DownloadUrl);
        Assert.StartsWith("GET /api/update.php ", server.Connections[0].FirstLine);
        Assert.False((await Check("0.9")).UpdateAvailable);
        Assert.Equal("Güncelleme bilgisi alınamadı.", (await Check(" ")).Message);
    }
}
