/*
 * Holds one configured company entry. A new instance gets a random Id and the current UTC time as
 * AddedAt, while AgentInstallationId and CompanyId stay empty Guids until set.
 */
namespace BrareNor.Agent.Service.Configuration;

public class ConfiguredCompany
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Token { get; set; } = string.Empty;
    public Guid AgentInstallationId { get; set; }
    public Guid CompanyId { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    public string CompanyCnpj { get; set; } = string.Empty;
    public string InstallationName { get; set; } = string.Empty;
    public List<string> WatchedFolders { get; set; } = [];
    public bool Paused { get; set; }
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.UtcNow;
}
