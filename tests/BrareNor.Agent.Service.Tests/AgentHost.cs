/*
 * Runs the built stub API and the built agent as child `dotnet` processes, after first deleting
 * the agent's data folder, and copies each process's stdout into a StringBuilder that tests can
 * search. The "agent" collection and the assembly-wide switch that turns off parallelization give
 * every test class one shared instance, so tests run one at a time against the same two processes.
 * Because state carries over between tests, each test resets the companies with ConfigureAsync and
 * may restart a process mid-test with StartAgent or StartStub. Eventually is the polling helper
 * that every wait here and in the tests is built on.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrareNor.Agent.Service.Tests;

/// <summary>
/// Every class marked [Collection("agent")] receives this same AgentHost, which is built before the
/// first such test and disposed after the last.
/// </summary>
[CollectionDefinition("agent")]
public class AgentCollection : ICollectionFixture<AgentHost>;

/// <summary>
/// Sobe o stand-in do BrareNor API e o agent compilados como processos, com a pasta de dados limpa,
/// e os encerra no fim. Os testes chamam o agent em 127.0.0.1:45821, como a UI.
/// </summary>
public sealed class AgentHost : IDisposable
{
    /// <summary>
    /// This value goes to the stub as --urls and to the agent as its API base URL, so both sides
    /// agree on it.
    /// </summary>
    public const string StubUrl = "http://127.0.0.1:5081";
    /// <summary>
    /// Both tokens have to match a Token entry in the stub's installations.json, because the stub
    /// authenticates by comparing X-Agent-Token with those entries.
    /// </summary>
    public const string AlfaToken = "brn_alfa_7f3c9a1e5b2d4c60";
    public const string BetaToken = "brn_beta_2e8d6f4b1a9c7e30";

    /// <summary>
    /// The constructor deletes this folder so that each run starts with no config.json and no
    /// agent.db.
    /// </summary>
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrareNorAgent");

    /// <summary>
    /// Tests pass relative paths such as "/companies", which resolve against the agent's local
    /// port.
    /// </summary>
    public readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:45821") };
    public readonly string Root;
    public readonly string StubDir;
    /// <summary>
    /// The stub serves this folder as its web root; UpdateTests writes manifests and installers
    /// into it, and Dispose deletes it.
    /// </summary>
    public readonly string WebRoot = Directory.CreateTempSubdirectory("brarenor-webroot").FullName;
    /// <summary>
    /// These builders are appended to from output-event threads, so readers go through Log, which
    /// locks the same builder.
    /// </summary>
    public readonly StringBuilder StubLog = new();
    public readonly StringBuilder AgentLog = new();
    public Process? Agent => _agent;
    private Process? _agent;
    private Process? _stub;
    private readonly string _binDir; // bin/<Configuration>/net10.0 dos testes, o mesmo do agent e do stand-in

    public AgentHost()
    {
        // The loop climbs from the binary folder until it reaches the folder holding the test
        // csproj, so tests must run from a build output inside the test project.
        var testDir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(testDir, "BrareNor.Agent.Service.Tests.csproj")))
            testDir = Path.GetDirectoryName(testDir)!;
        // For example, with the test project at tests/X and binaries in tests/X/bin/Debug/net10.0,
        // this gives bin/Debug/net10.0, and that path is then reused under the agent and stub
        // projects.
        _binDir = Path.GetRelativePath(testDir, AppContext.BaseDirectory);
        // Two levels above the test project is the folder that contains src, tests and stubs.
        Root = Path.GetFullPath(Path.Combine(testDir, "..", ".."));
        StubDir = Path.Combine(Root, "stubs", "BrareNorApi");

        if (Directory.Exists(DataDir)) Directory.Delete(DataDir, recursive: true);
        StartStub();
        StartAgent();
    }

    public void StartStub()
    {
        // The stub's working directory is StubDir, which makes it the content root, so
        // installations.json and storage/ resolve there; BackgroundWorkTests reads the stored
        // uploads from that folder.
        _stub = Start(Path.Combine(StubDir, _binDir, "BrareNorApi.dll"), StubDir, StubLog,
            $"--urls {StubUrl} --webroot {WebRoot}");
        // Any HTTP reply counts as ready, including the 401 that /me returns without a token.
        WaitUntil(() => Get(StubUrl + "/api/v1/agent/me"));
    }

    public void StopStub() => Stop(ref _stub);

    /// <summary>(Re)inicia o agent; manifestUrl vazio deixa o canal de update sem manifest.</summary>
    public void StartAgent(string manifestUrl = "")
    {
        // The running agent is stopped first, so a restart replaces it and only one agent ever
        // serves the local port.
        StopAgent();
        var dir = Path.Combine(Root, "src", "BrareNor.Agent.Service", _binDir);
        // .NET's environment configuration maps a double underscore to a section separator, so
        // these variables override BrareNorApi:BaseUrl and UpdateChannel:ManifestUrl.
        _agent = Start(Path.Combine(dir, "BrareNor.Agent.Service.dll"), dir, AgentLog, "", new()
        {
            ["BrareNorApi__BaseUrl"] = StubUrl,
            ["UpdateChannel__ManifestUrl"] = manifestUrl,
            // stubs/ no PATH: o xdg-open stand-in recebe o installer baixado
            ["PATH"] = Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
        });
        WaitUntil(() => Get(Http.BaseAddress + "health"));
    }

    public void StopAgent() => Stop(ref _agent);

    public static string Log(StringBuilder log)
    {
        lock (log) return log.ToString();
    }

    /// <summary>Espera o texto aparecer no log depois da posicao dada.</summary>
    public static async Task<bool> LogShows(StringBuilder log, int from, string text) =>
        (await Eventually(() => Task.FromResult(Log(log)[from..]), l => l.Contains(text), 15)).Contains(text);

    /// <summary>Remove as empresas que outro teste deixou e configura as dadas (token, pastas).</summary>
    public async Task<Guid[]> ConfigureAsync(params (string Token, string[] Folders)[] companies)
    {
        // Every company the agent lists is deleted first, and a failed delete throws, so a test
        // never starts with leftovers from another test.
        foreach (var c in await Http.GetFromJsonAsync<JsonElement[]>("/companies") ?? [])
            (await Http.DeleteAsync($"/companies/{c.GetProperty("id").GetGuid()}")).EnsureSuccessStatusCode();

        var ids = new List<Guid>();
        // The returned ids follow the order of the arguments, which tests rely on when they index
        // ids[0] and ids[1].
        foreach (var (token, folders) in companies)
        {
            var res = await Http.PostAsJsonAsync("/companies", new { token, watchedFolders = folders });
            res.EnsureSuccessStatusCode();
            ids.Add((await Json(res)).GetProperty("id").GetGuid());
        }
        return ids.ToArray();
    }

    public static async Task<JsonElement> Json(HttpResponseMessage res) => await res.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Reads once, then reads again every 500 ms until done is true or the deadline passes. It
    /// returns the last value even on timeout, so callers must still assert on the result; with the
    /// default 40 s that is about 80 extra reads.
    /// </summary>
    public static async Task<T> Eventually<T>(Func<Task<T>> read, Func<T, bool> done, int seconds = 40)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var value = await read();
        while (!done(value) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(500);
            value = await read();
        }
        return value;
    }

    public void Dispose()
    {
        // The agent is stopped before the stub, then the web root is removed.
        StopAgent();
        StopStub();
        Directory.Delete(WebRoot, recursive: true);
    }

    private static Process Start(string dll, string workDir, StringBuilder log, string args,
        Dictionary<string, string>? env = null)
    {
        // Capturing stdout requires both output redirection and turning off shell execute; stderr
        // is not captured.
        var p = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
            {
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            },
        };
        // These entries override same-named variables that the child would otherwise inherit.
        foreach (var (key, value) in env ?? []) p.StartInfo.Environment[key] = value;
        // At the end of the stream e.Data is null, and AppendLine(null) adds only a line break.
        p.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        return p;
    }

    private static void Stop(ref Process? p)
    {
        if (p is null) return;
        // Killing the whole tree also ends any children the process started.
        p.Kill(entireProcessTree: true);
        p.WaitForExit();
        p.Dispose();
        // Clearing the field through ref means a second Stop does nothing and the next Start sets
        // a new process.
        p = null;
    }

    /// <summary>
    /// Any response, even an error status, means the process is listening; a refused connection
    /// throws HttpRequestException and gives false, while other exceptions propagate.
    /// </summary>
    private static bool Get(string url)
    {
        try
        {
            using var http = new HttpClient();
            http.GetAsync(url).GetAwaiter().GetResult();
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    private static void WaitUntil(Func<bool> ready)
    {
        // Blocks for up to 30 s, checking every 500 ms, and throws TimeoutException if the process
        // never answers.
        if (!Eventually(() => Task.FromResult(ready()), r => r, 30).GetAwaiter().GetResult())
            throw new TimeoutException("processo nao respondeu em 30s");
    }
}
