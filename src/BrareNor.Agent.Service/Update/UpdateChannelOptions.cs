/*
 * Update channel settings that UpdateChecker reads fresh on every check through
 * IOptionsMonitor.CurrentValue.
 */
namespace BrareNor.Agent.Service.Update;

public class UpdateChannelOptions
{
    public bool AllowPrerelease { get; set; }
    public string ManifestUrl { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromHours(6);
}
