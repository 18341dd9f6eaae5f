/*
 * Fetches the JSON update manifest and records the outcome on the shared IUpdateStateService,
 * returning that service's snapshot on every completed path. A disabled channel or a blank URL
 * sets Disabled without any request, and a download or installer launch in progress is left
 * untouched. Checks are serialized by a semaphore, prereleases are skipped unless allowed, and the
 * remote version, cut at its first dash, is compared with the installed one. Any failure other
 * than cancellation becomes Failed with its message; cancellation propagates.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Options;

namespace BrareNor.Agent.Service.Update;

public class UpdateChecker : IUpdateChecker
{
    public const string HttpClientName = "update-checker";

    private readonly IOptionsMonitor<UpdateChannelOptions> _options;
    private readonly IUpdateStateService _state;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<UpdateChecker> _logger;
    /// <summary>
    /// Lets one check run at a time; it is released in the finally block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public UpdateChecker(
        IOptionsMonitor<UpdateChannelOptions> options,
        IUpdateStateService state,
        IHttpClientFactory httpFactory,
        ILogger<UpdateChecker> logger)
    {
        _options = options;
        _state = state;
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public async Task<UpdateSnapshot> CheckNowAsync(CancellationToken ct = default)
    {
        var options = _options.CurrentValue;

        if (!options.Enabled)
        {
            _state.SetState(UpdateState.Disabled, "Update checker desabilitado por configuracao");
            return _state.Snapshot();
        }

        if (string.IsNullOrWhiteSpace(options.ManifestUrl))
        {
            _state.SetState(UpdateState.Disabled, "ManifestUrl nao configurado");
            return _state.Snapshot();
        }

        // Nao compete com um download ja em andamento
        var current = _state.Snapshot();
        // This test runs before the gate, so in these two states the current snapshot comes back
        // unchanged and Checking is never set.
        if (current.State is UpdateState.Downloading or UpdateState.InstallerLaunching)
        {
            return current;
        }

        // If the token cancels while waiting, the exception leaves before the try, so Release is
        // not called for a gate that was never taken.
        await _gate.WaitAsync(ct);
        try
        {
            _state.SetState(UpdateState.Checking);

            var http = _httpFactory.CreateClient(HttpClientName);
            var manifest = await http.GetFromJsonAsync<UpdateManifest>(
                WithCacheBuster(options.ManifestUrl), ct);

            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                _state.SetError("Manifest invalido ou vazio");
                return _state.Snapshot();
            }

            // With prereleases disallowed, a version such as "1.5.0-rc.1" reports UpToDate and
            // keeps the previously stored manifest.
            if (!options.AllowPrerelease && manifest.Version.Contains('-'))
            {
                _logger.LogDebug("Manifest aponta pra prerelease {Version}, ignorado", manifest.Version);
                _state.SetState(UpdateState.UpToDate, "Aguardando proxima release estavel");
                return _state.Snapshot();
            }

            if (!Version.TryParse(StripPrereleaseSuffix(manifest.Version), out var remote))
            {
                _state.SetError($"Versao do manifest invalida: {manifest.Version}");
                return _state.Snapshot();
            }

            var installed = Version.Parse(_state.InstalledVersion);
            // The manifest is stored before the comparison, so the snapshot exposes it whether the
            // result is Available or UpToDate.
            _state.SetManifest(manifest);

            // Installed "1.4.0" against "1.4.0-rc.1", which becomes "1.4.0", is equal and gives
            // UpToDate. Against "1.5.0" it gives Available.
            if (remote > installed)
            {
                _state.SetState(UpdateState.Available,
                    $"Versao {manifest.Version} disponivel (instalada {installed})");
                _logger.LogInformation("Update disponivel: {Installed} -> {Available}",
                    installed, manifest.Version);
            }
            else
            {
                _state.SetState(UpdateState.UpToDate);
                _logger.LogDebug("Sem updates: instalado={Installed}, manifest={Manifest}",
                    installed, manifest.Version);
            }

            return _state.Snapshot();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Erro no check de update");
            _state.SetError($"Falha no check: {ex.Message}");
            return _state.Snapshot();
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string WithCacheBuster(string url)
    {
        // A URL without a query gets "?t=" plus the current UTC ticks, and one with a query gets
        // "&t=", so each request uses a new address.
        var sep = url.Contains('?') ? '&' : '?';
        return $"{url}{sep}t={DateTime.UtcNow.Ticks}";
    }

    // Aceita "0.1.0-rc.1" comparando como "0.1.0" (assim rc EXATO da mesma minor que instalado nao dispara update)
    private static string StripPrereleaseSuffix(string v)
    {
        // "1.5.0-rc.1" becomes "1.5.0", and text without a dash is returned unchanged.
        var dash = v.IndexOf('-');
        return dash < 0 ? v : v[..dash];
    }
}
