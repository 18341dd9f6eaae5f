/*
 * Adds a discovered file to the persistent upload queue once per company and file version,
 * returning true only when a new Pending row is saved. It returns false for other extensions,
 * missing, empty or unreadable files, and files that already have a row with the same company,
 * path, size and last-write time. Each call takes its DbContext from a fresh DI scope.
 */
using BrareNor.Agent.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace BrareNor.Agent.Service.Workers;

public class UploadQueue : IUploadQueue
{
    // Extensoes aceitas pelo upload. Outras extensoes sao ignoradas.
    private static readonly string[] AcceptedExtensions = { ".xml", ".zip" };

    private readonly IServiceProvider _services;
    private readonly ILogger<UploadQueue> _logger;

    public UploadQueue(IServiceProvider services, ILogger<UploadQueue> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task<bool> EnqueueIfNewAsync(
        Guid configuredCompanyId, string fullPath, CancellationToken ct = default)
    {
        // Filtra extensoes nao aceitas no ponto de entrada.
        if (!IsAccepted(fullPath))
        {
            return false;
        }

        FileInfo info;
        try
        {
            info = new FileInfo(fullPath);
            // No row is written here, so a later call can still enqueue the file once it has
            // content.
            if (!info.Exists || info.Length == 0) return false; // skip files vazios
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Erro ao stat {Path}", fullPath);
            return false;
        }

        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();

        // Size and time come from the same FileInfo read, so the duplicate check and the saved row
        // use identical values.
        var size = info.Length;
        var lastWrite = info.LastWriteTimeUtc;

        // Dedup: mesmo (company, path, size, lastWrite) => ja enfileirado ou ja enviado
        var existing = await db.PendingUploads.AnyAsync(
            p => p.ConfiguredCompanyId == configuredCompanyId
              && p.FilePath == fullPath
              && p.FileSize == size
              && p.FileLastWriteTimeUtc == lastWrite,
            ct);

        if (existing) return false;

        var now = DateTime.UtcNow;
        // NextAttemptAt equals the discovery time, so the new row is due at once.
        var pu = new PendingUpload
        {
            ConfiguredCompanyId = configuredCompanyId,
            FilePath = fullPath,
            FileName = info.Name,
            FileSize = size,
            FileLastWriteTimeUtc = lastWrite,
            DiscoveredAt = now,
            Status = PendingUploadStatus.Pending,
            NextAttemptAt = now,
        };
        db.PendingUploads.Add(pu);

        try
        {
            // Any DbUpdateException, not only a duplicate, is logged at debug level and returns
            // false without a retry.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
        {
            // Race: outro thread enfileirou o mesmo arquivo entre o AnyAsync e o SaveChanges.
            _logger.LogDebug(ex, "Race ao enfileirar {Path}", fullPath);
            return false;
        }

        _logger.LogInformation("Enfileirado: {Path} ({Size} bytes)", fullPath, size);
        return true;
    }

    private static bool IsAccepted(string path)
    {
        // Only the last extension counts, ignoring case: "NFE.XML" passes, while "lote.xml.gz" and
        // names without an extension do not.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return Array.Exists(AcceptedExtensions, e => e == ext);
    }
}
