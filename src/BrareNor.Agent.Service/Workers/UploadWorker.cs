/*
 * Every 5 seconds, loads the configured companies and processes every pending upload whose
 * NextAttemptAt has passed, oldest first, sending each file with its company's token. Each upload
 * is saved as Uploading before the send. It is then saved again as Completed, Failed, or back to
 * Pending with an exponentially growing retry time. Uploads of a company no longer configured
 * become Skipped; uploads of paused companies stay Pending untouched. Errors in a pass are logged,
 * and the next pass starts after the interval.
 */
using BrareNor.Agent.Service.Configuration;
using BrareNor.Agent.Service.HttpClients;
using BrareNor.Agent.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace BrareNor.Agent.Service.Workers;

/// <summary>
/// Drena a fila: envia os uploads pendentes vencidos pro BrareNor API com o token da empresa.
/// Falha transitoria volta pra Pending com retry cada vez mais espacado; permanente vira Failed.
/// </summary>
public class UploadWorker(IServiceProvider services, IConfigStore configStore, ILogger<UploadWorker> logger)
    : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromHours(1);
    private const int LastErrorMaxLength = 4000; // tamanho da coluna LastError

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await DrainAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Erro ao drenar a fila de uploads");
            }

            await Task.Delay(Interval, stoppingToken);
        }
    }

    private async Task DrainAsync(CancellationToken ct)
    {
        // Keyed by company Id; ToDictionary throws on duplicate Ids, which the catch in
        // ExecuteAsync logs, and the whole pass is skipped.
        var companies = (await configStore.LoadAsync(ct)).ConfiguredCompanies.ToDictionary(c => c.Id);

        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
        var api = scope.ServiceProvider.GetRequiredService<IBrareNorApiClient>();

        var now = DateTime.UtcNow;
        // The due list is read once per pass, so rows that become due while the pass runs wait for
        // the next pass.
        var due = await db.PendingUploads
            .Where(p => p.Status == PendingUploadStatus.Pending && p.NextAttemptAt <= now)
            .OrderBy(p => p.NextAttemptAt)
            .ToListAsync(ct);

        foreach (var upload in due)
        {
            if (!companies.TryGetValue(upload.ConfiguredCompanyId, out var company))
            {
                upload.Status = PendingUploadStatus.Skipped;
                await db.SaveChangesAsync(ct);
                logger.LogInformation("Ignorado (empresa nao configurada): {Path}", upload.FilePath);
                continue;
            }

            // Status and NextAttemptAt stay as they are, so these uploads are selected again in
            // every pass until the company is resumed.
            if (company.Paused) continue;

            upload.Status = PendingUploadStatus.Uploading;
            // AttemptCount includes the attempt about to start, so the first failure has count 1
            // and gets the first retry delay of 30 seconds.
            upload.AttemptCount++;
            // Saving Uploading before the network call records the attempt even if the send never
            // returns.
            await db.SaveChangesAsync(ct);

            var result = await api.UploadFileAsync(company.Token, upload.FilePath, ct);
            if (result.Succeeded)
            {
                upload.Status = PendingUploadStatus.Completed;
                upload.UploadedAt = DateTime.UtcNow;
                upload.RemoteFileImportId = result.FileImportId;
                upload.LastError = null;
                logger.LogInformation("Enviado: {Path} (fileImportId {Id})", upload.FilePath, result.FileImportId);
            }
            else
            {
                var error = result.ErrorMessage ?? $"HTTP {result.HttpStatusCode}";
                // Only the stored text is cut to the column size; the log lines below still get
                // the full message.
                upload.LastError = error.Length <= LastErrorMaxLength ? error : error[..LastErrorMaxLength];
                if (result.IsPermanentFailure)
                {
                    upload.Status = PendingUploadStatus.Failed;
                    logger.LogWarning("Upload falhou de vez: {Path}: {Error}", upload.FilePath, error);
                }
                else
                {
                    upload.Status = PendingUploadStatus.Pending;
                    // After the third failed attempt the delay is 30 × 2^2 = 120 seconds. From
                    // attempt 9 on, 30 × 256 = 7680 seconds exceeds MaxRetryDelay and is capped at
                    // 3600 seconds.
                    upload.NextAttemptAt = DateTime.UtcNow + RetryDelay(upload.AttemptCount);
                    logger.LogWarning("Upload falhou (tentativa {Attempt}), nova tentativa em {Next:u}: {Path}",
                        upload.AttemptCount, upload.NextAttemptAt, upload.FilePath);
                }
            }

            // Salva mesmo se o service estiver parando, pra nao deixar o upload preso em Uploading
            await db.SaveChangesAsync(CancellationToken.None);
        }
    }

    // 30s, 1min, 2min, 4min... ate 1h
    private static TimeSpan RetryDelay(int attemptCount) =>
        TimeSpan.FromSeconds(Math.Min(
            FirstRetryDelay.TotalSeconds * Math.Pow(2, attemptCount - 1), MaxRetryDelay.TotalSeconds));
}
