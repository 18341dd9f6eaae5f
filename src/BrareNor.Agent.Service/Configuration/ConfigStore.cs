/*
 * Reads and writes the agent configuration as an indented, camelCase JSON file in the machine-wide
 * application data folder, or in the per-user local folder when that path is empty. One semaphore
 * slot is shared by LoadAsync and SaveAsync, so a load never reads a half-finished save and two
 * saves never overlap. Loading falls back to an empty AgentConfig on any failure. Saving writes a
 * temporary file first and then swaps it into place.
 */
using System.Text.Json;

namespace BrareNor.Agent.Service.Configuration;

public class ConfigStore : IConfigStore
{
    private readonly ILogger<ConfigStore> _logger;
    /// <summary>
    /// The gate is awaited before each try block, so cancelling while waiting throws without ever
    /// reaching the Release in finally.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public string ConfigDirectory { get; }
    public string ConfigFilePath { get; }

    public ConfigStore(ILogger<ConfigStore> logger)
    {
        _logger = logger;
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrEmpty(programData))
            programData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        ConfigDirectory = Path.Combine(programData, "BrareNorAgent");
        ConfigFilePath = Path.Combine(ConfigDirectory, "config.json");
    }

    public async Task<AgentConfig> LoadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (!File.Exists(ConfigFilePath))
            {
                _logger.LogInformation("Config file nao encontrado em {Path}, usando default vazio", ConfigFilePath);
                return new AgentConfig();
            }

            await using var stream = File.OpenRead(ConfigFilePath);
            // A file whose whole content is the JSON literal null deserializes to null, which is
            // why the fallback below is needed.
            var loaded = await JsonSerializer.DeserializeAsync<AgentConfig>(stream, JsonOptions, ct);
            return loaded ?? new AgentConfig();
        }
        catch (Exception ex)
        {
            // This catch also swallows cancellation and malformed JSON, so callers cannot tell a
            // broken file from a missing one.
            _logger.LogError(ex, "Falha ao ler config.json — usando default vazio");
            return new AgentConfig();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(AgentConfig config, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(ConfigDirectory);

            // File.Replace needs an existing destination, hence the Move branch below; errors here
            // propagate and are not caught.
            var tmpPath = ConfigFilePath + ".tmp";
            await using (var stream = File.Create(tmpPath))
            {
                await JsonSerializer.SerializeAsync(stream, config, JsonOptions, ct);
            }

            if (File.Exists(ConfigFilePath))
                File.Replace(tmpPath, ConfigFilePath, null);
            else
                File.Move(tmpPath, ConfigFilePath);

            _logger.LogInformation("Config salvo em {Path} ({Count} empresas configuradas)",
                ConfigFilePath, config.ConfiguredCompanies.Count);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
