/*
 * Holds the update state shared by the checker and its callers, guarding every field with one lock
 * so that Snapshot copies a consistent moment. Writers each change one piece: state with message,
 * manifest, download percent, or Failed with a message.
 */
namespace BrareNor.Agent.Service.Update;

public class UpdateStateService : IUpdateStateService
{
    public string InstalledVersion { get; }

    private readonly object _gate = new();
    private UpdateState _state = UpdateState.Disabled;
    private UpdateManifest? _manifest;
    private DateTime? _lastCheckedAt;
    private double? _downloadPercent;
    private string? _message;

    public UpdateStateService()
    {
        InstalledVersion = typeof(UpdateStateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    public UpdateSnapshot Snapshot()
    {
        lock (_gate)
        {
            // Available is the stored manifest reference, not a copy.
            return new UpdateSnapshot
            {
                State = _state,
                InstalledVersion = InstalledVersion,
                Available = _manifest,
                LastCheckedAt = _lastCheckedAt,
                DownloadPercent = _downloadPercent,
                Message = _message,
            };
        }
    }

    public void SetState(UpdateState state, string? message = null)
    {
        lock (_gate)
        {
            _state = state;
            _message = message;
            // Only these two outcomes stamp LastCheckedAt; Failed, Checking and Disabled keep the
            // earlier time.
            if (state == UpdateState.UpToDate || state == UpdateState.Available)
            {
                _lastCheckedAt = DateTime.UtcNow;
            }
        }
    }

    public void SetManifest(UpdateManifest manifest)
    {
        lock (_gate) { _manifest = manifest; }
    }

    public void SetDownloadProgress(double percent)
    {
        lock (_gate) { _downloadPercent = percent; }
    }

    public void SetError(string message)
    {
        lock (_gate)
        {
            _state = UpdateState.Failed;
            _message = message;
        }
    }

    /// <summary>
    /// Clears progress and message only; state, manifest and last check time stay.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _downloadPercent = null;
            _message = null;
        }
    }
}

public class UpdateSnapshot
{
    public UpdateState State { get; init; }
    public string InstalledVersion { get; init; } = string.Empty;
    public UpdateManifest? Available { get; init; }
    public DateTime? LastCheckedAt { get; init; }
    public double? DownloadPercent { get; init; }
    public string? Message { get; init; }
}
