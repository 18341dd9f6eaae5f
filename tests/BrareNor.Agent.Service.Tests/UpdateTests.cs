/*
 * Exercises the update channel end to end: Publish writes an installer and a manifest into the
 * stub's web root, the agent is restarted pointed at that manifest, and the tests trigger
 * /update-check and /update-now and then poll /update-status. Each Publish overwrites
 * manifest.json, so the next check sees only the latest version. The installer is expected to be
 * downloaded to a temp folder, verified against the manifest's sha256, and launched through the
 * xdg-open script that StartAgent puts first on PATH.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using static BrareNor.Agent.Service.Tests.AgentHost;

namespace BrareNor.Agent.Service.Tests;

/// <summary>O manifest e o installer publicados no web root do stand-in.</summary>
[Collection("agent")]
public class UpdateTests(AgentHost host)
{
    private const string ManifestUrl = StubUrl + "/manifest.json";
    private readonly HttpClient _http = host.Http;

    [Fact]
    public async Task The_channel_is_checked_at_start()
    {
        // The manifest is published before the restart because UpdateCheckWorker calls
        // CheckNowAsync before its first delay, so the check at start already finds 9.9.9.
        Publish("9.9.9");
        host.StartAgent(ManifestUrl);

        var status = await Eventually(() => _http.GetFromJsonAsync<JsonElement>("/update-status"),
            s => s.GetProperty("state").GetString() == "Available", 10);
        Assert.NotEqual(JsonValueKind.Null, status.GetProperty("lastCheckedAt").ValueKind);
    }

    [Fact]
    public async Task Update_check_compares_the_manifest_version()
    {
        host.StartAgent(ManifestUrl);

        // 9.9.9 is newer than the installed 1.0.0, so an update is offered; the same version then
        // gives UpToDate.
        Publish("9.9.9");
        var available = await Check();
        Assert.Equal("Available", available.GetProperty("state").GetString());
        Assert.Equal("9.9.9", available.GetProperty("available").GetProperty("version").GetString());

        Publish("1.0.0");
        Assert.Equal("UpToDate", (await Check()).GetProperty("state").GetString());

        // A prerelease is not offered even though it is higher, and the state stays UpToDate with
        // a message saying why.
        Publish("9.9.9-rc.1");
        var prerelease = await Check();
        Assert.Equal("UpToDate", prerelease.GetProperty("state").GetString());
        Assert.Equal("Aguardando proxima release estavel", prerelease.GetProperty("message").GetString());

        // A version that cannot be parsed makes the check fail instead of comparing it.
        Publish("nove");
        Assert.Equal("Failed", (await Check()).GetProperty("state").GetString());
    }

    [Fact]
    public async Task Update_now_downloads_checks_and_launches_the_installer()
    {
        // With no manifest, the stub's static files have nothing to serve, so no update is ever
        // Available and /update-now is refused with 400.
        File.Delete(Path.Combine(host.WebRoot, "manifest.json"));
        host.StartAgent(ManifestUrl);
        var refused = await _http.PostAsync("/update-now", null);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("no_update_available", (await Json(refused)).GetProperty("error").GetString());

        var installer = Publish("9.9.9");
        await Check();
        var seen = Log(host.AgentLog).Length;
        // 202 means the download runs in the background, which is why FinalState polls afterwards.
        Assert.Equal(HttpStatusCode.Accepted, (await _http.PostAsync("/update-now", null)).StatusCode);

        Assert.Equal("InstallerLaunching", await FinalState());
        // The installer is expected to be saved under the temp folder with the file name taken
        // from the manifest.
        var launched = Path.Combine(Path.GetTempPath(), "BrareNorAgent-update", "BrareNorAgentSetup-9.9.9.exe");
        Assert.True(await LogShows(host.AgentLog, seen, "xdg-open: " + launched));
        // The launched file must have the same bytes as the published installer.
        Assert.Equal(installer, File.ReadAllBytes(launched));
    }

    [Fact]
    public async Task A_wrong_or_missing_sha256_fails_and_launches_nothing()
    {
        host.StartAgent(ManifestUrl);
        // A digest that differs from the file's hash must end in Failed, with no installer left at
        // the final path.
        Publish("9.9.8", sha256: new string('0', 64));
        await Check();
        (await _http.PostAsync("/update-now", null)).EnsureSuccessStatusCode();

        Assert.Equal("Failed", await FinalState());
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "BrareNorAgent-update", "BrareNorAgentSetup-9.9.8.exe")));

        // An empty sha256 is treated as a failure too, not as a reason to skip the check.
        Publish("9.9.7", sha256: "");
        await Check();
        (await _http.PostAsync("/update-now", null)).EnsureSuccessStatusCode();
        Assert.Equal("Failed", await FinalState());
    }

    /// <summary>Publica no stand-in um installer e o manifest que aponta pra ele.</summary>
    private byte[] Publish(string version, string? sha256 = null)
    {
        var fileName = $"BrareNorAgentSetup-{version}.exe";
        // Fresh random bytes on each call give every published installer a different hash.
        var installer = RandomNumberGenerator.GetBytes(4096);
        File.WriteAllBytes(Path.Combine(host.WebRoot, fileName), installer);
        File.WriteAllText(Path.Combine(host.WebRoot, "manifest.json"), JsonSerializer.Serialize(new
        {
            version,
            downloadUrl = $"{StubUrl}/{fileName}",
            fileName,
            sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
            sizeBytes = installer.Length,
        }));
        return installer;
    }

    /// <summary>
    /// Returns the JSON body of /update-check, which tests read as the update status.
    /// </summary>
    private async Task<JsonElement> Check() => await Json(await _http.PostAsync("/update-check", null));

    /// <summary>
    /// Waits up to 15 s for one of the two terminal states and returns the last state seen, even if
    /// neither was reached.
    /// </summary>
    private async Task<string?> FinalState() =>
        (await Eventually(() => _http.GetFromJsonAsync<JsonElement>("/update-status"),
            s => s.GetProperty("state").GetString() is "InstallerLaunching" or "Failed", 15))
        .GetProperty("state").GetString();
}
