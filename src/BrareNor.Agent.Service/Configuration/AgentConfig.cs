/*
 * Holds the configured companies list, which starts empty rather than null.
 */
namespace BrareNor.Agent.Service.Configuration;

public class AgentConfig
{
    public List<ConfiguredCompany> ConfiguredCompanies { get; set; } = new();
}
