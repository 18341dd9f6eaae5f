/*
 * Contract for holding the update workflow's current state, manifest, download progress and error,
 * readable as a snapshot, together with the states that workflow can be in.
 */
namespace BrareNor.Agent.Service.Update;

public interface IUpdateStateService
{
    UpdateSnapshot Snapshot();
    void SetState(UpdateState state, string? message = null);
    void SetManifest(UpdateManifest manifest);
    void SetDownloadProgress(double percent);
    void SetError(string message);
    void Reset();
    string InstalledVersion { get; }
}

public enum UpdateState
{
    Idle, Checking, UpToDate, Available, Downloading, InstallerLaunching, Failed, Disabled
}
