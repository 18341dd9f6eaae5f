/*
 * Checks each endpoint of the agent's local API that the UI calls, asserting status codes, JSON
 * bodies and, for writes, what reaches config.json in the data folder. Companies are reset through
 * ConfigureAsync at the start of each test that needs them, because the host is shared. Error
 * replies are expected to carry a JSON "error" code, which AssertError checks together with the
 * status. Some tests restart the agent to start it with other settings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static BrareNor.Agent.Service.Tests.AgentHost;

namespace BrareNor.Agent.Service.Tests;

/// <summary>A API local que a UI chama.</summary>
[Collection("agent")]
public class LocalApiTests(AgentHost host)
{
    private readonly HttpClient _http = host.Http;
    private static readonly string ConfigPath = Path.Combine(DataDir, "config.json");
    /// <summary>
    /// A random id that no configured company has, used to get 404 from every route that takes a
    /// company id.
    /// </summary>
    private static readonly Guid UnknownId = Guid.NewGuid();

    [Fact]
    public async Task Start_creates_the_data_folder_and_database()
    {
        // This only proves creation because AgentHost deleted the data folder before starting the
        // agent.
        Assert.True(File.Exists(Path.Combine(DataDir, "agent.db")));
        // /uploads le a tabela PendingUploads: so responde 200 se EnsureCreated criou o schema
        Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync("/uploads")).StatusCode);
    }

    [Fact]
    public async Task Health_reports_status_uptime_and_version()
    {
        var health = await _http.GetFromJsonAsync<JsonElement>("/health");
        Assert.Equal("ok", health.GetProperty("status").GetString());
        // Uptime is already above zero once the agent has answered /health at startup.
        Assert.True(health.GetProperty("uptimeSeconds").GetDouble() > 0);
        Assert.Equal("1.0.0", health.GetProperty("version").GetString());
    }

    [Fact]
    public async Task Info_reports_process_config_and_api()
    {
        var info = await _http.GetFromJsonAsync<JsonElement>("/info");
        // The agent runs inside the dotnet process that AgentHost started, so its pid equals that
        // process's Id.
        Assert.Equal(host.Agent!.Id, info.GetProperty("pid").GetInt32());
        Assert.Equal(ConfigPath, info.GetProperty("configPath").GetString());
        Assert.Equal(45821, info.GetProperty("port").GetInt32());
        // This equals the BrareNorApi__BaseUrl that StartAgent set, which shows the variable
        // overrides the agent's configuration.
        Assert.Equal(StubUrl, info.GetProperty("apiBaseUrl").GetString());
        Assert.Equal(Environment.MachineName, info.GetProperty("machineName").GetString());
    }

    [Fact]
    public async Task Status_counts_companies_and_folders_from_config()
    {
        await host.ConfigureAsync((AlfaToken, ["/tmp/a", "/tmp/b"]), (BetaToken, ["/tmp/c"]));

        var status = await _http.GetFromJsonAsync<JsonElement>("/status");
        Assert.Equal(2, status.GetProperty("companiesCount").GetInt32());
        // Two folders for the first company and one for the second make 3.
        Assert.Equal(3, status.GetProperty("watchedFoldersCount").GetInt32());
        // Only the type of queued is checked, because earlier tests may leave uploads behind.
        Assert.Equal(JsonValueKind.Number, status.GetProperty("queued").ValueKind);
    }

    [Fact]
    public async Task Test_token_asks_the_cloud_api()
    {
        // Testing a token reads the company from the stub's /me and adds nothing to the
        // configuration.
        var ok = await Json(await _http.PostAsJsonAsync("/companies/test", new { token = AlfaToken }));
        Assert.Equal("Alfa Comercio de Alimentos Ltda", ok.GetProperty("companyName").GetString());
        // The stub builds tokenPrefix from the first 8 characters of the token
        // (Token[..Math.Min(8, length)]), which gives "brn_alfa" for AlfaToken.
        Assert.Equal("brn_alfa", ok.GetProperty("tokenPrefix").GetString());

        // A blank token is refused with 400 before any call to the stub, while an unknown token
        // gets the stub's 401 mapped to invalid_token.
        await AssertError(_http.PostAsJsonAsync("/companies/test", new { token = " " }), 400, "token_required");
        await AssertError(_http.PostAsJsonAsync("/companies/test", new { token = "brn_nope" }), 401, "invalid_token");
    }

    [Fact]
    public async Task Add_company_saves_it_to_config_once()
    {
        // With no arguments, ConfigureAsync only removes the existing companies.
        await host.ConfigureAsync();
        // The blank entry is expected to be dropped, leaving two folders in their given order.
        var res = await _http.PostAsJsonAsync("/companies", new { token = AlfaToken, watchedFolders = new[] { "/tmp/a", " ", "/tmp/b" } });
        var added = await Json(res);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal(["/tmp/a", "/tmp/b"], added.GetProperty("watchedFolders").EnumerateArray().Select(f => f.GetString()));

        // The saved entry keeps the token and the CNPJ that the agent fetched from the stub.
        var saved = JsonDocument.Parse(File.ReadAllText(ConfigPath)).RootElement.GetProperty("configuredCompanies")[0];
        Assert.Equal(AlfaToken, saved.GetProperty("token").GetString());
        Assert.Equal("12.345.678/0001-90", saved.GetProperty("companyCnpj").GetString());

        // Adding a token that is already configured must give 409 and not a second entry.
        await AssertError(_http.PostAsJsonAsync("/companies", new { token = AlfaToken }), 409, "already_configured");
        await AssertError(_http.PostAsJsonAsync("/companies", new { token = "" }), 400, "token_required");
        await AssertError(_http.PostAsJsonAsync("/companies", new { token = "brn_nope" }), 401, "invalid_token");
    }

    [Fact]
    public async Task Companies_are_listed_without_their_tokens()
    {
        await host.ConfigureAsync((AlfaToken, ["/tmp/a"]));
        var body = await _http.GetStringAsync("/companies");
        Assert.Contains("Alfa Comercio de Alimentos Ltda", body);
        Assert.DoesNotContain(AlfaToken, body);
        // Neither the token value nor any "token" key may appear in the listing.
        Assert.DoesNotContain("\"token\"", body);
    }

    [Fact]
    public async Task Put_folders_replaces_the_watched_folders()
    {
        var id = (await host.ConfigureAsync((AlfaToken, ["/tmp/a", "/tmp/b"])))[0];
        // PUT replaces the whole list, so /tmp/a and /tmp/b must be gone afterwards.
        var res = await _http.PutAsJsonAsync($"/companies/{id}/folders", new { watchedFolders = new[] { "/tmp/c" } });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);

        Assert.Equal(["/tmp/c"], (await Company(id)).GetProperty("watchedFolders").EnumerateArray().Select(f => f.GetString()));
        Assert.Contains("/tmp/c", File.ReadAllText(ConfigPath));
        // The old folder must also be gone from the file on disk, not just from the API reply.
        Assert.DoesNotContain("/tmp/a", File.ReadAllText(ConfigPath));

        var missing = await _http.PutAsJsonAsync($"/companies/{UnknownId}/folders", new { watchedFolders = new[] { "/tmp/c" } });
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task Pause_and_resume_one_company()
    {
        var ids = await host.ConfigureAsync((AlfaToken, []), (BetaToken, []));

        (await _http.PostAsync($"/companies/{ids[0]}/pause", null)).EnsureSuccessStatusCode();
        Assert.True((await Company(ids[0])).GetProperty("paused").GetBoolean());
        Assert.False((await Company(ids[1])).GetProperty("paused").GetBoolean());
        // This exact text assumes config.json is written indented, with a space after the colon.
        Assert.Contains("\"paused\": true", File.ReadAllText(ConfigPath));

        (await _http.PostAsync($"/companies/{ids[0]}/resume", null)).EnsureSuccessStatusCode();
        Assert.False((await Company(ids[0])).GetProperty("paused").GetBoolean());

        Assert.Equal(HttpStatusCode.NotFound, (await _http.PostAsync($"/companies/{UnknownId}/pause", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.PostAsync($"/companies/{UnknownId}/resume", null)).StatusCode);
    }

    [Fact]
    public async Task Pause_all_and_resume_all()
    {
        await host.ConfigureAsync((AlfaToken, []), (BetaToken, []));

        // Uma pagina de outro site nao chama a API local; a UI (http://localhost:45821) chama.
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.SendAsync(FromOrigin("http://outro-site.example", "/pause-all"))).StatusCode);
        // The refused request must not have paused anything.
        Assert.All((await _http.GetFromJsonAsync<JsonElement[]>("/companies"))!, c => Assert.False(c.GetProperty("paused").GetBoolean()));

        var paused = await _http.SendAsync(FromOrigin("http://localhost:45821", "/pause-all"));
        // For the allowed origin, the agent echoes that origin back in the CORS header.
        Assert.Equal("http://localhost:45821", paused.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // The reply counts how many companies were paused; here both of them.
        Assert.Equal(2, (await Json(paused)).GetProperty("paused").GetInt32());
        Assert.All((await _http.GetFromJsonAsync<JsonElement[]>("/companies"))!, c => Assert.True(c.GetProperty("paused").GetBoolean()));

        // This request sends no Origin header and is accepted, so only a foreign Origin leads to
        // 403.
        Assert.Equal(2, (await Json(await _http.PostAsync("/resume-all", null))).GetProperty("resumed").GetInt32());
        Assert.All((await _http.GetFromJsonAsync<JsonElement[]>("/companies"))!, c => Assert.False(c.GetProperty("paused").GetBoolean()));
    }

    /// <summary>
    /// A POST with no body, carrying only the Origin header.
    /// </summary>
    private static HttpRequestMessage FromOrigin(string origin, string path) =>
        new(HttpMethod.Post, path) { Headers = { { "Origin", origin } } };

    [Fact]
    public async Task Delete_removes_the_company()
    {
        var id = (await host.ConfigureAsync((AlfaToken, ["/tmp/a"])))[0];

        Assert.Equal(HttpStatusCode.NoContent, (await _http.DeleteAsync($"/companies/{id}")).StatusCode);
        Assert.Empty(await _http.GetFromJsonAsync<JsonElement[]>("/companies") ?? []);
        Assert.DoesNotContain(AlfaToken, File.ReadAllText(ConfigPath));
        // Deleting the same id again gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.DeleteAsync($"/companies/{id}")).StatusCode);
    }

    [Fact]
    public async Task Update_status_is_disabled_without_a_manifest()
    {
        // The agent is restarted with no manifest, because an earlier test may have left it
        // running with one.
        host.StartAgent(manifestUrl: "");
        var status = await _http.GetFromJsonAsync<JsonElement>("/update-status");
        Assert.Equal("Disabled", status.GetProperty("state").GetString());
        Assert.Equal("ManifestUrl nao configurado", status.GetProperty("message").GetString());
        Assert.Equal("1.0.0", status.GetProperty("installedVersion").GetString());
    }

    private async Task<JsonElement> Company(Guid id) =>
        (await _http.GetFromJsonAsync<JsonElement[]>("/companies"))!.Single(c => c.GetProperty("id").GetGuid() == id);

    /// <summary>
    /// Takes the pending request so that each call fits on one line, then checks both the status
    /// code and the "error" field of the JSON body.
    /// </summary>
    private static async Task AssertError(Task<HttpResponseMessage> call, int status, string error)
    {
        var res = await call;
        Assert.Equal(status, (int)res.StatusCode);
        Assert.Equal(error, (await Json(res)).GetProperty("error").GetString());
    }
}
