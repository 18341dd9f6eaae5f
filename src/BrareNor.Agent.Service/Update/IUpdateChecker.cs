/*
 * Contract for running an update check immediately and returning the resulting snapshot.
 */
namespace BrareNor.Agent.Service.Update;

public interface IUpdateChecker
{
    Task<UpdateSnapshot> CheckNowAsync(CancellationToken ct = default);
}
