/*
 * States a pending upload moves through, with fixed numeric values.
 */
namespace BrareNor.Agent.Service.Storage;

public enum PendingUploadStatus
{
    Pending = 0,
    Uploading = 1,
    Completed = 2,
    Failed = 3,
    Skipped = 4
}
