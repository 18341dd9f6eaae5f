/*
 * Runs a small Kestrel web app inside the service process on a fixed loopback port, serving JSON
 * endpoints that read and change the company configuration through IConfigStore, query the
 * PendingUploads table through a scoped AgentDbContext, and drive the update checker and
 * installer. StartAsync first waits for the port to be free, then builds the app, installs one
 * middleware for origin checks, CORS headers and exception-to-JSON handling, maps every route and
 * starts listening; StopAsync stops and disposes the app. Each config endpoint loads the whole
 * config object, changes it in memory and saves it back. Company entries are returned through
 * SanitizeForUi, which leaves out the token.
 */
using System.Diagnostics;
using BrareNor.Agent.Service.Configuration;
using BrareNor.Agent.Service.HttpClients;
using BrareNor.Agent.Service.Storage;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BrareNor.Agent.Service.Update;

namespace BrareNor.Agent.Service.HttpHost;

/// <summary>
/// Sobe um HTTP host local (Kestrel) na porta 45821 dentro do mesmo processo do Windows Service.
/// Endpoints consumidos pela UI e por ferramentas locais.
/// </summary>
public class LocalHttpHostService(IServiceProvider services, ILogger<LocalHttpHostService> logger)
    : IHostedService
{
    /// <summary>
    /// Used both for the Kestrel bind and for the single accepted browser origin, so changing it
    /// changes both.
    /// </summary>
    public const int Port = 45821;
    private readonly IServiceProvider _services = services;
    private readonly ILogger<LocalHttpHostService> _logger = logger;
    /// <summary>
    /// Null until StartAsync builds it and again after StopAsync, so StopAsync does nothing if
    /// called before start or called twice.
    /// </summary>
    private WebApplication? _app;

    // Unica origem de browser aceita: a da UI (http://localhost:45821).
    private static readonly string UiOrigin = $"http://localhost:{Port}";

    // Versao instalada (Major.Minor.Build do assembly). Fallback "0.0.0".
    private static readonly string InstalledVersion =
        typeof(LocalHttpHostService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // On timeout this only logs and returns, so the bind below can still fail; a cancellation
        // during the wait throws out of StartAsync before anything is built.
        await WaitForPortAvailableAsync(TimeSpan.FromSeconds(20), cancellationToken);

        // The inner app's environment is set to Production here, while /info reports the
        // environment of the outer host resolved from _services.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            EnvironmentName = Environments.Production
        });

        builder.WebHost.ConfigureKestrel(options =>
        {
            // Binds to loopback only, so the endpoints are reachable only from this machine.
            options.ListenLocalhost(Port);
        });

        // The inner app's framework logging is silenced; the middleware and handlers log through
        // the service's own _logger.
        builder.Logging.ClearProviders();

        // The inner app has its own container; handlers resolve IConfigStore, AgentDbContext and
        // the update services from _services, the outer service's provider.
        _app = builder.Build();

        // CORS pra UI (consumindo de http://localhost:45821). Request com Origin de outro site volta 403.
        // Headers registrados via OnStarting pra entrarem mesmo em 404/500.
        // Exception nao tratada vai pro log e volta como JSON 500.
        _app.Use(async (context, next) =>
        {
            _logger.LogInformation("[CORS-MW] req {Method} {Path}",
                context.Request.Method, context.Request.Path);

            var origin = context.Request.Headers.Origin.ToString();
            if (origin.Length > 0 && origin != UiOrigin)
            {
                context.Response.StatusCode = 403;
                return;
            }

            // Registered before next() so the headers are added whenever the response starts,
            // including routing 404s and the JSON 500 written in the catch block.
            context.Response.OnStarting(() =>
            {
                _logger.LogInformation("[CORS-MW] OnStarting fired for {Path} status={Status}",
                    context.Request.Path, context.Response.StatusCode);
                context.Response.Headers["Access-Control-Allow-Origin"] = UiOrigin;
                context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";
                context.Response.Headers["Access-Control-Allow-Headers"] = "*";
                context.Response.Headers["Access-Control-Max-Age"] = "3600";
                return Task.CompletedTask;
            });

            // Preflight requests end here with 204 and never reach routing; their CORS headers
            // come from the callback above.
            if (HttpMethods.IsOptions(context.Request.Method))
            {
                context.Response.StatusCode = 204;
                return;
            }

            try
            {
                await next();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled em {Method} {Path}",
                    context.Request.Method, context.Request.Path);
                // Once the body has started, status and headers can no longer change, so the
                // exception is only logged and the response ends as it is.
                if (!context.Response.HasStarted)
                {
                    context.Response.StatusCode = 500;
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsJsonAsync(new
                    {
                        error = ex.GetType().Name,
                        detail = ex.Message,
                        stack = ex.StackTrace
                    });
                }
            }
        });

        // Uptime is the current local time minus the process start time, which Process also
        // reports in local time.
        _app.MapGet("/health", () => Results.Ok(new
        {
            status = "ok",
            uptimeSeconds = (DateTimeOffset.Now - Process.GetCurrentProcess().StartTime).TotalSeconds,
            version = InstalledVersion
        }));

        _app.MapGet("/status", async () =>
        {
            var configStore = _services.GetRequiredService<IConfigStore>();
            var config = await configStore.LoadAsync();

            // A fresh scope per request gives its own AgentDbContext, disposed when the handler
            // returns.
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();

            // Day boundary is UTC midnight, so in UTC-3 the "today" counts reset at 21:00 local
            // time.
            var todayStart = DateTime.UtcNow.Date;

            var queued = await db.PendingUploads.CountAsync(p =>
                p.Status == PendingUploadStatus.Pending || p.Status == PendingUploadStatus.Uploading);
            var sentToday = await db.PendingUploads.CountAsync(p =>
                p.Status == PendingUploadStatus.Completed && p.UploadedAt != null && p.UploadedAt >= todayStart);
            // Failures are counted by DiscoveredAt, not by a failure time, so a file discovered
            // yesterday that fails today is not counted here.
            var failedToday = await db.PendingUploads.CountAsync(p =>
                p.Status == PendingUploadStatus.Failed && p.DiscoveredAt >= todayStart);
            // Newest UploadedAt among completed uploads, or null when none are completed.
            var lastSyncAt = await db.PendingUploads
                .Where(p => p.Status == PendingUploadStatus.Completed && p.UploadedAt != null)
                .OrderByDescending(p => p.UploadedAt)
                .Select(p => p.UploadedAt)
                .FirstOrDefaultAsync();

            return Results.Ok(new
            {
                running = false,
                companiesCount = config.ConfiguredCompanies.Count,
                watchedFoldersCount = config.ConfiguredCompanies.Sum(c => c.WatchedFolders.Count),
                queued,
                sentToday,
                failedToday,
                lastSyncAt
            });
        });

        _app.MapGet("/companies", async () =>
        {
            var configStore = _services.GetRequiredService<IConfigStore>();
            var config = await configStore.LoadAsync();
            return Results.Ok(config.ConfiguredCompanies.Select(SanitizeForUi));
        });

        // Checks a token against the remote API without saving anything; a null result from the
        // API is reported as 401.
        _app.MapPost("/companies/test", async ([Microsoft.AspNetCore.Mvc.FromBody] TestTokenRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body?.Token))
            {
                return Results.BadRequest(new { error = "token_required" });
            }

            using var scope = _services.CreateScope();
            var api = scope.ServiceProvider.GetRequiredService<IBrareNorApiClient>();
            var info = await api.GetMyInstallationAsync(body.Token);

            if (info is null)
            {
                return Results.Json(new { error = "invalid_token" }, statusCode: 401);
            }

            return Results.Ok(new
            {
                name = info.Name,
                companyId = info.CompanyId,
                companyName = info.CompanyName,
                companyCnpj = info.CompanyCnpj,
                tokenPrefix = info.TokenPrefix
            });
        });

        // Same token validation as /companies/test, then the new entry is stored; duplicates are
        // detected by the installation id the API returns, so two different tokens for the same
        // installation give 409 with the existing entry's id.
        _app.MapPost("/companies", async ([Microsoft.AspNetCore.Mvc.FromBody] AddCompanyRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body?.Token))
            {
                return Results.BadRequest(new { error = "token_required" });
            }

            using var scope = _services.CreateScope();
            var api = scope.ServiceProvider.GetRequiredService<IBrareNorApiClient>();
            var info = await api.GetMyInstallationAsync(body.Token);

            if (info is null)
            {
                return Results.Json(new { error = "invalid_token" }, statusCode: 401);
            }

            var configStore = _services.GetRequiredService<IConfigStore>();
            var config = await configStore.LoadAsync();

            var existing = config.ConfiguredCompanies.FirstOrDefault(c => c.AgentInstallationId == info.Id);
            if (existing is not null)
            {
                return Results.Conflict(new { error = "already_configured", existingId = existing.Id });
            }

            // Id, AddedAt and Paused are not set here. Blank folder strings are dropped and a null
            // list becomes empty, e.g. ["C:\\xml", " ", ""] becomes ["C:\\xml"].
            var entry = new ConfiguredCompany
            {
                Token = body.Token,
                AgentInstallationId = info.Id,
                CompanyId = info.CompanyId,
                CompanyName = info.CompanyName,
                CompanyCnpj = info.CompanyCnpj,
                InstallationName = info.Name,
                WatchedFolders = body.WatchedFolders?.Where(f => !string.IsNullOrWhiteSpace(f)).ToList() ?? new()
            };

            config.ConfiguredCompanies.Add(entry);
            await configStore.SaveAsync(config);

            _logger.LogInformation("Empresa configurada: {Company} ({Cnpj}), {FolderCount} pastas",
                entry.CompanyName, entry.CompanyCnpj, entry.WatchedFolders.Count);

            return Results.Ok(SanitizeForUi(entry));
        });

        // Non-GUID ids fail the route constraint and never reach this handler. Only the config
        // entry is removed; PendingUploads rows for that company are left as they are.
        _app.MapDelete("/companies/{id:guid}", async (Guid id) =>
        {
            var configStore = _services.GetRequiredService<IConfigStore>();
            var config = await configStore.LoadAsync();

            var entry = config.ConfiguredCompanies.FirstOrDefault(c => c.Id == id);
            if (entry is null)
            {
                return Results.NotFound();
            }

            config.ConfiguredCompanies.Remove(entry);
            await configStore.SaveAsync(config);

            _logger.LogInformation("Empresa removida: {Company}", entry.CompanyName);
            return Results.NoContent();
        });

        _app.MapGet("/uploads", async (Guid? companyId, string? status, int? offset, int? limit) =>
        {
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();

            // Paging bounds: offset -5 becomes 0; limit 0 becomes 1, 500 becomes 200, and a
            // missing limit becomes 50.
            var skipValue = Math.Max(offset ?? 0, 0);
            var takeValue = Math.Clamp(limit ?? 50, 1, 200);

            IQueryable<PendingUpload> q = db.PendingUploads.AsQueryable();

            if (companyId.HasValue)
                q = q.Where(p => p.ConfiguredCompanyId == companyId.Value);

            // Status matches enum names case-insensitively, e.g. "failed"; an unparseable value
            // applies no status filter rather than returning 400.
            if (!string.IsNullOrWhiteSpace(status) &&
                Enum.TryParse<PendingUploadStatus>(status, ignoreCase: true, out var st))
                q = q.Where(p => p.Status == st);

            // Total is counted after filtering but before paging, so the UI can compute page
            // counts.
            var total = await q.CountAsync();

            // Newest discovered first, with Id as a tiebreak so equal timestamps keep the same
            // order across pages.
            var items = await q
                .OrderByDescending(p => p.DiscoveredAt)
                .ThenBy(p => p.Id)
                .Skip(skipValue)
                .Take(takeValue)
                .Select(p => new
                {
                    id = p.Id,
                    configuredCompanyId = p.ConfiguredCompanyId,
                    fileName = p.FileName,
                    fileSize = p.FileSize,
                    status = p.Status.ToString(),
                    attemptCount = p.AttemptCount,
                    discoveredAt = p.DiscoveredAt,
                    uploadedAt = p.UploadedAt,
                    nextAttemptAt = p.NextAttemptAt,
                    lastError = p.LastError,
                    remoteFileImportId = p.RemoteFileImportId
                })
                .ToListAsync();

            // Echoes the effective offset and limit after clamping, not the raw query values.
            return Results.Ok(new { items, total, offset = skipValue, limit = takeValue });
        });

        _app.MapPost("/companies/{id:guid}/pause", async (Guid id) => await TogglePausedAsync(id, paused: true));
        _app.MapPost("/companies/{id:guid}/resume", async (Guid id) => await TogglePausedAsync(id, paused: false));

        // Sets the flag on every entry; the returned count is the number of entries, including
        // those already paused.
        _app.MapPost("/pause-all", async () =>
        {
            var configStore = _services.GetRequiredService<IConfigStore>();
            var config = await configStore.LoadAsync();
            foreach (var c in config.ConfiguredCompanies) c.Paused = true;
            await configStore.SaveAsync(config);
            _logger.LogInformation("Pause global aplicado em {Count} empresas", config.ConfiguredCompanies.Count);
            return Results.Ok(new { paused = config.ConfiguredCompanies.Count });
        });

        _app.MapPost("/resume-all", async () =>
        {
            var configStore = _services.GetRequiredService<IConfigStore>();
            var config = await configStore.LoadAsync();
            foreach (var c in config.ConfiguredCompanies) c.Paused = false;
            await configStore.SaveAsync(config);
            _logger.LogInformation("Resume global aplicado em {Count} empresas", config.ConfiguredCompanies.Count);
            return Results.Ok(new { resumed = config.ConfiguredCompanies.Count });
        });

        // Retorna versao instalada, PID atual e caminho do config. Usado pela UI na tela
        // de Configuracoes (read-only).
        _app.MapGet("/info", () => Results.Ok(new
        {
            version = InstalledVersion,
            machineName = Environment.MachineName,
            pid = Environment.ProcessId,
            startedAt = Process.GetCurrentProcess().StartTime.ToUniversalTime(),
            configPath = _services.GetRequiredService<IConfigStore>().ConfigFilePath,
            port = Port,
            environment = _services.GetRequiredService<IHostEnvironment>().EnvironmentName,
            apiBaseUrl = _services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()["BrareNorApi:BaseUrl"]
        }));

        // Reads the current snapshot only, without triggering a check.
        _app.MapGet("/update-status", () =>
        {
            var state = _services.GetRequiredService<IUpdateStateService>();
            return Results.Ok(UpdateStatusPayload(state.Snapshot()));
        });

        // Runs a check immediately; the request's token is passed on, so an aborted request can
        // cancel the check.
        _app.MapPost("/update-check", async (CancellationToken ct) =>
        {
            var checker = _services.GetRequiredService<IUpdateChecker>();
            var snap = await checker.CheckNowAsync(ct);
            return Results.Ok(UpdateStatusPayload(snap));
        });

        // Requires an available update in the current snapshot, otherwise 400.
        _app.MapPost("/update-now", async () =>
        {
            var state = _services.GetRequiredService<IUpdateStateService>();
            var installer = _services.GetRequiredService<IUpdateInstaller>();
            var snapshot = state.Snapshot();
            if (snapshot.Available is null)
            {
                return Results.BadRequest(new { error = "no_update_available" });
            }
            // Run async — UI poll /update-status pra acompanhar Downloading → ...
            _ = Task.Run(async () =>
            {
                try
                {
                    // Runs detached from the request, which returns 202 at once; progress and
                    // outcome reach the UI only through the state service, and exceptions are
                    // stored with SetError instead of reaching the middleware.
                    state.SetState(UpdateState.Downloading);
                    state.SetDownloadProgress(0);
                    var progress = new Progress<double>(p => state.SetDownloadProgress(p));
                    // snapshot was read before Task.Run, so the download uses the update seen when
                    // the request arrived even if a later check changes the state.
                    var ok = await installer.DownloadAndRunAsync(snapshot.Available, progress);
                    if (ok)
                    {
                        state.SetState(UpdateState.InstallerLaunching,
                            "Installer disparado. Service vai reiniciar em breve.");
                    }
                    else
                    {
                        state.SetError("Download falhou ou SHA256 invalido");
                    }
                }
                catch (Exception ex)
                {
                    state.SetError(ex.Message);
                }
            });
            // 202 points the client to /update-status for polling.
            return Results.Accepted("/update-status", new { state = "Downloading" });
        });

        // Replaces the folder list wholesale; a null body or a null list clears it, e.g.
        // {"watchedFolders":null} becomes [].
        _app.MapPut("/companies/{id:guid}/folders", async (Guid id, [Microsoft.AspNetCore.Mvc.FromBody] UpdateFoldersRequest body) =>
        {
            var configStore = _services.GetRequiredService<IConfigStore>();
            var config = await configStore.LoadAsync();

            var entry = config.ConfiguredCompanies.FirstOrDefault(c => c.Id == id);
            if (entry is null)
            {
                return Results.NotFound();
            }

            entry.WatchedFolders = body?.WatchedFolders?
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .ToList() ?? new();

            await configStore.SaveAsync(config);
            return Results.Ok(SanitizeForUi(entry));
        });

        // Starts listening; the bind fails here if the port is still held.
        await _app.StartAsync(cancellationToken);
        _logger.LogInformation("Local HTTP host listening on http://127.0.0.1:{Port}", Port);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_app is not null)
        {
            await _app.StopAsync(cancellationToken);
            await _app.DisposeAsync();
            _app = null;
        }
    }

    /// <summary>
    /// Pausa enquanto outra instancia (ex: `dotnet run` de dev) ainda segura a porta.
    /// Bind imediato com a porta ocupada falha com "address already in use".
    /// </summary>
    private async Task WaitForPortAvailableAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Fast path when nothing listens on the port.
        if (!IsPortInUse()) return;

        _logger.LogWarning("Porta {Port} ocupada — aguardando ate {Timeout}s liberar",
            Port, timeout.TotalSeconds);
        // Polls every 500 ms until the deadline, about 40 checks for the 20-second timeout.
        var deadline = DateTime.UtcNow + timeout;

        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            // Delay uses the token, so cancellation throws here instead of ending the loop
            // quietly.
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
            if (!IsPortInUse())
            {
                _logger.LogInformation("Porta {Port} liberada", Port);
                return;
            }
        }

        // Only logs; StartAsync still goes on and the bind is expected to fail.
        _logger.LogError(
            "Porta {Port} continua ocupada apos {Timeout}s. Outra instancia do agent (ou um `dotnet run` de dev) esta rodando — o bind vai falhar.",
            Port, timeout.TotalSeconds);
    }

    /// <summary>
    /// Matches any active TCP listener with this port number on any local address, not only
    /// loopback.
    /// </summary>
    private static bool IsPortInUse() =>
        System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
            .GetActiveTcpListeners()
            .Any(e => e.Port == Port);

    /// <summary>
    /// Projeta UpdateSnapshot pro shape esperado pela UI.
    /// </summary>
    private static object UpdateStatusPayload(UpdateSnapshot snapshot) => new
    {
        state = snapshot.State.ToString(),
        installedVersion = snapshot.InstalledVersion,
        available = snapshot.Available,
        lastCheckedAt = snapshot.LastCheckedAt,
        downloadPercent = snapshot.DownloadPercent,
        message = snapshot.Message
    };

    /// <summary>
    /// Returns 404 for an unknown id; otherwise sets the flag and saves even when it already has
    /// that value.
    /// </summary>
    private async Task<IResult> TogglePausedAsync(Guid id, bool paused)
    {
        var configStore = _services.GetRequiredService<IConfigStore>();
        var config = await configStore.LoadAsync();
        var entry = config.ConfiguredCompanies.FirstOrDefault(c => c.Id == id);
        if (entry is null) return Results.NotFound();
        entry.Paused = paused;
        await configStore.SaveAsync(config);
        _logger.LogInformation("Empresa {Company} {Action}", entry.CompanyName, paused ? "PAUSADA" : "RETOMADA");
        return Results.Ok(SanitizeForUi(entry));
    }

    /// <summary>
    /// Projection returned for company entries; Token is not included, so it never appears in
    /// responses.
    /// </summary>
    private static object SanitizeForUi(ConfiguredCompany c)
    {
        return new
        {
            c.Id,
            c.AgentInstallationId,
            c.CompanyId,
            c.CompanyName,
            c.CompanyCnpj,
            c.InstallationName,
            c.WatchedFolders,
            c.AddedAt,
            c.Paused
        };
    }
}
