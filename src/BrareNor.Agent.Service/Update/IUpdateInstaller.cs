/*
 * Contract for downloading the update described by a manifest and running it, optionally reporting
 * progress.
 */
namespace BrareNor.Agent.Service.Update;

public interface IUpdateInstaller
{
    Task<bool> DownloadAndRunAsync(UpdateManifest manifest, IProgress<double>? progress = null, CancellationToken ct = default);
}
