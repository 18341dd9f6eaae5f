/*
 * Declares three asynchronous, cancellable operations for implementations to supply, each taking a
 * token string as its first argument.
 */
namespace BrareNor.Agent.Service.HttpClients;

public interface IBrareNorApiClient
{
    /// <summary>
    /// The nullable result lets an implementation return null instead of a MyInstallationInfo.
    /// </summary>
    Task<MyInstallationInfo?> GetMyInstallationAsync(string token, CancellationToken ct = default);
    Task<bool> HeartbeatAsync(string token, string machineHostname, string agentVersion, CancellationToken ct = default);
    Task<UploadResult> UploadFileAsync(string token, string filePath, CancellationToken ct = default);
}
