/*
 * Record for one local file awaiting upload, with its path, size, write time, status, attempt
 * count, error text and remote import id.
 */
namespace BrareNor.Agent.Service.Storage;

public class PendingUpload
{
    /// <summary>
    /// Each new instance gets a fresh Guid unless one is assigned.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ConfiguredCompanyId { get; set; }
    public string FilePath { get; set; } = string.Empty;   // caminho absoluto (so dentro da maquina)
    public string FileName { get; set; } = string.Empty;   // so o nome (pra mandar pro back)
    public long FileSize { get; set; }
    public DateTime FileLastWriteTimeUtc { get; set; }
    /// <summary>
    /// Set to the UTC time of construction.
    /// </summary>
    public DateTime DiscoveredAt { get; set; } = DateTime.UtcNow;
    public PendingUploadStatus Status { get; set; }
    public int AttemptCount { get; set; }
    /// <summary>
    /// Null until assigned.
    /// </summary>
    public DateTime? NextAttemptAt { get; set; }
    public DateTime? UploadedAt { get; set; }
    public string? LastError { get; set; }
    public string? RemoteFileImportId { get; set; }
}
