/*
 * Contract for loading and saving the agent configuration and exposing its file location.
 */
namespace BrareNor.Agent.Service.Configuration;

public interface IConfigStore
{
    Task<AgentConfig> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(AgentConfig config, CancellationToken ct = default);
    string ConfigDirectory { get; }
    string ConfigFilePath { get; }
}
