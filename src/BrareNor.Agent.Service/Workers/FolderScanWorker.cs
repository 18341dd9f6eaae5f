/*
 * Every 15 seconds, reloads the configuration and walks each watched folder of every company that
 * is not paused, recursing into subfolders. It hands each file path, with its company id, to the
 * upload queue. A missing folder is logged and skipped. Any other error ends the current pass, is
 * logged, and the loop waits for the next interval.
 */
using BrareNor.Agent.Service.Configuration;

namespace BrareNor.Agent.Service.Workers;

/// <summary>
/// Varre as pastas observadas de cada empresa ativa (nao pausada), subpastas incluidas,
/// e entrega cada arquivo pra fila. A fila filtra extensoes, vazios e repetidos.
/// </summary>
public class FolderScanWorker(IConfigStore configStore, IUploadQueue queue, ILogger<FolderScanWorker> logger)
    : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// IgnoreInaccessible makes the enumeration skip entries the service account cannot open
    /// instead of throwing in the middle of a pass.
    /// </summary>
    private static readonly EnumerationOptions AllFiles = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
    };

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var config = await configStore.LoadAsync(stoppingToken);
                foreach (var company in config.ConfiguredCompanies.Where(c => !c.Paused))
                {
                    foreach (var folder in company.WatchedFolders)
                    {
                        if (!Directory.Exists(folder))
                        {
                            logger.LogWarning("Pasta observada nao existe: {Folder} ({Company})", folder, company.CompanyName);
                            continue;
                        }

                        foreach (var path in Directory.EnumerateFiles(folder, "*", AllFiles))
                        {
                            await queue.EnqueueIfNewAsync(company.Id, path, stoppingToken);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Erro na varredura das pastas observadas");
            }

            // Cancellation, whether thrown here or inside the pass, ends ExecuteAsync, because the
            // catch above lets OperationCanceledException through.
            await Task.Delay(Interval, stoppingToken);
        }
    }
}
