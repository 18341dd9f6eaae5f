namespace BrareNor.Agent.Service.Workers;

/// <summary>
/// A false result from EnqueueIfNewAsync is a dedup skip, not a failure.
/// </summary>
public interface IUploadQueue
{
    /// <summary>
    /// Enfileira o arquivo apenas se ele nao estiver no cache de dedup.
    /// Retorna false quando o arquivo foi silenciosamente ignorado (dedup hit).
    /// </summary>
    Task<bool> EnqueueIfNewAsync(Guid configuredCompanyId, string fullPath, CancellationToken ct = default);
}
