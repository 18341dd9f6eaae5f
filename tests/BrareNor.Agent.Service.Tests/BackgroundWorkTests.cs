/*
 * Tests the agent's background work from the outside: each test writes files into fresh temp
 * folders registered through ConfigureAsync, then polls /uploads until items settle and checks
 * statuses, counters and the bytes stored by the stub. Scanning and uploading run asynchronously
 * in the agent, so every read of results goes through Settled or Eventually rather than a single
 * request. Some tests also stop the stub or restart the agent, and they restore the shared host
 * before they finish.
 */
using System.Net.Http.Json;
using System.Text.Json;
using static BrareNor.Agent.Service.Tests.AgentHost;

namespace BrareNor.Agent.Service.Tests;

/// <summary>Pastas observadas, fila de uploads, envio, retry e heartbeat.</summary>
[Collection("agent")]
public class BackgroundWorkTests(AgentHost host)
{
    private const string AlfaCompanyId = "a1f0e6d2-3c4b-4e5f-8a9b-0c1d2e3f4a01";
    private readonly HttpClient _http = host.Http;

    [Fact]
    public async Task Watched_files_are_uploaded_or_failed_and_counted()
    {
        var folder = NewFolder();
        var id = (await host.ConfigureAsync((AlfaToken, [folder])))[0];
        // sentToday and failedToday also include uploads from earlier tests, so the test compares
        // the values after its files with the values before them.
        var before = await _http.GetFromJsonAsync<JsonElement>("/status");

        // A file inside a subfolder checks that the scan is recursive.
        Directory.CreateDirectory(Path.Combine(folder, "2026-12"));
        File.WriteAllText(Path.Combine(folder, "nfe.xml"), "<nfe><total>10.50</total></nfe>");
        // Only the .zip extension matters here; the stub accepts any non-empty zip without reading
        // it.
        File.WriteAllBytes(Path.Combine(folder, "2026-12", "lote.zip"), [0x50, 0x4B, 0x03, 0x04, 1, 2, 3]);
        // The stub answers this truncated XML with 422.
        File.WriteAllText(Path.Combine(folder, "quebrado.xml"), "<nfe><total>");
        // Neither the .txt file nor the empty .xml is expected to be queued, so only three items
        // appear below.
        File.WriteAllText(Path.Combine(folder, "leia-me.txt"), "nao e fiscal");
        File.WriteAllText(Path.Combine(folder, "vazio.xml"), "");

        var items = await Settled(id, 3);
        // An exact list of three names proves that the text file and the empty XML were skipped.
        Assert.Equal(["lote.zip", "nfe.xml", "quebrado.xml"], items.Select(i => i.GetProperty("fileName").GetString()).Order());

        foreach (var name in new[] { "nfe.xml", "lote.zip" })
        {
            var item = items.Single(i => i.GetProperty("fileName").GetString() == name);
            Assert.Equal("Completed", item.GetProperty("status").GetString());
            var remoteId = item.GetProperty("remoteFileImportId").GetString()!;
            var stored = Path.Combine(host.StubDir, "storage", AlfaCompanyId, remoteId, name);
            // GetFiles with AllDirectories finds lote.zip in its subfolder, so the stored bytes
            // are compared with the original file at either depth.
            Assert.Equal(File.ReadAllBytes(Directory.GetFiles(folder, name, SearchOption.AllDirectories)[0]), File.ReadAllBytes(stored));
        }

        var failed = items.Single(i => i.GetProperty("fileName").GetString() == "quebrado.xml");
        Assert.Equal("Failed", failed.GetProperty("status").GetString());
        // The agent is expected to keep the stub's 422 message and mark the item Failed instead of
        // retrying it.
        Assert.StartsWith("XML invalido:", failed.GetProperty("lastError").GetString());

        var after = await _http.GetFromJsonAsync<JsonElement>("/status");
        // Two completed uploads and one failed one raise the counters by exactly 2 and 1.
        Assert.Equal(before.GetProperty("sentToday").GetInt32() + 2, after.GetProperty("sentToday").GetInt32());
        Assert.Equal(before.GetProperty("failedToday").GetInt32() + 1, after.GetProperty("failedToday").GetInt32());
        Assert.NotEqual(JsonValueKind.Null, after.GetProperty("lastSyncAt").ValueKind);
    }

    [Fact]
    public async Task Uploads_are_filtered_by_company_and_status_and_paged()
    {
        var (alfaFolder, betaFolder) = (NewFolder(), NewFolder());
        var ids = await host.ConfigureAsync((AlfaToken, [alfaFolder]), (BetaToken, [betaFolder]));
        File.WriteAllText(Path.Combine(alfaFolder, "a1.xml"), "<a/>");
        // This XML is never closed, so a2 fails and a1 becomes the only Completed item of the
        // first company.
        File.WriteAllText(Path.Combine(alfaFolder, "a2.xml"), "<a>");
        File.WriteAllText(Path.Combine(betaFolder, "b1.xml"), "<b/>");
        await Settled(ids[0], 2);
        // The test waits on each company separately, because Settled counts only one company's
        // items.
        await Settled(ids[1], 1);

        // The filter is written in lowercase while items report "Completed", so the test expects
        // matching that ignores case.
        var completed = await Uploads($"companyId={ids[0]}&status=completed");
        Assert.Equal(1, completed.GetProperty("total").GetInt32());
        Assert.Equal("a1.xml", completed.GetProperty("items")[0].GetProperty("fileName").GetString());

        var all = (await Uploads($"companyId={ids[0]}")).GetProperty("items").EnumerateArray().ToArray();
        var page = await Uploads($"companyId={ids[0]}&offset=1&limit=1");
        // total counts every match (here 2) while items holds only the page, so with offset=1 and
        // limit=1 the page is the second item of the unpaged list.
        Assert.Equal(2, page.GetProperty("total").GetInt32());
        Assert.Equal(all[1].GetProperty("id").GetGuid(), page.GetProperty("items").EnumerateArray().Single().GetProperty("id").GetGuid());
        // Items are expected newest first by discoveredAt.
        Assert.True(all[0].GetProperty("discoveredAt").GetDateTime() >= all[1].GetProperty("discoveredAt").GetDateTime());
    }

    [Fact]
    public async Task A_paused_company_is_not_scanned_until_resumed()
    {
        var (pausedFolder, activeFolder) = (NewFolder(), NewFolder());
        // A pausada vem antes: quando o arquivo da ativa entra na fila, a varredura ja passou pela pausada
        var ids = await host.ConfigureAsync((AlfaToken, [pausedFolder]), (BetaToken, [activeFolder]));
        (await _http.PostAsync($"/companies/{ids[0]}/pause", null)).EnsureSuccessStatusCode();
        File.WriteAllText(Path.Combine(pausedFolder, "espera.xml"), "<a/>");
        File.WriteAllText(Path.Combine(activeFolder, "vai.xml"), "<b/>");

        await Settled(ids[1], 1);
        // The paused company must still have no items at all, not even a Pending one.
        Assert.Equal(0, (await Uploads($"companyId={ids[0]}")).GetProperty("total").GetInt32());

        (await _http.PostAsync($"/companies/{ids[0]}/resume", null)).EnsureSuccessStatusCode();
        // After resume, the next scan picks up the file that waited and uploads it.
        Assert.Equal("Completed", (await Settled(ids[0], 1))[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task An_unreachable_api_sends_the_upload_back_to_pending_for_later()
    {
        var folder = NewFolder();
        var id = (await host.ConfigureAsync((AlfaToken, [folder])))[0];
        // With the stub down, every upload attempt fails to connect.
        host.StopStub();
        try
        {
            File.WriteAllText(Path.Combine(folder, "nfe.xml"), "<nfe/>");
            // The test waits for the first recorded attempt, since the item is Pending both before
            // and after it.
            var item = (await Eventually(() => Uploads($"companyId={id}"),
                u => u.GetProperty("items").EnumerateArray().Any(i => i.GetProperty("attemptCount").GetInt32() > 0)))
                .GetProperty("items")[0];

            Assert.Equal("Pending", item.GetProperty("status").GetString());
            Assert.Equal(1, item.GetProperty("attemptCount").GetInt32());
            Assert.False(string.IsNullOrEmpty(item.GetProperty("lastError").GetString()));
            // The failed attempt is expected to schedule the next try more than 10 s after
            // discovery, not immediately.
            Assert.True(item.GetProperty("nextAttemptAt").GetDateTime() > item.GetProperty("discoveredAt").GetDateTime().AddSeconds(10));
        }
        finally
        {
            // The stub is restarted even if an assertion fails, because later tests share it.
            host.StartStub();
        }
    }

    [Fact]
    public async Task Heartbeat_is_sent_at_start_for_each_company()
    {
        // Beta gets no folders, so only the heartbeat can make the stub write anything about it.
        await host.ConfigureAsync((BetaToken, []));
        // Only log text written after this offset counts, so heartbeats from earlier starts cannot
        // satisfy the check.
        var seen = Log(host.StubLog).Length;
        // Restarting the agent triggers the heartbeat that is sent at start.
        host.StartAgent();

        // This matches the stub's log template, with the machine hostname and the agent version
        // that the agent reports.
        var expected = $"Heartbeat de PC Escritorio Filial (Beta Distribuidora S.A.): machineHostname={Environment.MachineName} agentVersion=1.0.0";
        Assert.True(await LogShows(host.StubLog, seen, expected));
    }

    private static string NewFolder() => Directory.CreateTempSubdirectory("brarenor-watch").FullName;

    private async Task<JsonElement> Uploads(string query) =>
        await _http.GetFromJsonAsync<JsonElement>("/uploads?" + query);

    /// <summary>Espera os uploads da empresa chegarem a Completed ou Failed.</summary>
    private async Task<JsonElement[]> Settled(Guid companyId, int count)
    {
        // Pending items do not count, so the wait ends only once at least count items are
        // Completed or Failed; on timeout the unsettled list is returned and the caller's asserts
        // fail.
        var uploads = await Eventually(() => Uploads($"companyId={companyId}"), u =>
            u.GetProperty("items").EnumerateArray().Count(i => i.GetProperty("status").GetString() is "Completed" or "Failed") >= count);
        return uploads.GetProperty("items").EnumerateArray().ToArray();
    }
}
