/*
 * Request bodies carrying a token alone, a token with optional watched folders, or folders alone;
 * Token defaults to empty and the lists may be null.
 */
namespace BrareNor.Agent.Service.HttpHost;

public class TestTokenRequest
{
    public string Token { get; set; } = string.Empty;
}

public class AddCompanyRequest
{
    public string Token { get; set; } = string.Empty;
    public List<string>? WatchedFolders { get; set; }
}

public class UpdateFoldersRequest
{
    public List<string>? WatchedFolders { get; set; }
}
