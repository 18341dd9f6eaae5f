using BrareNor.Agent.Service.Update;
using Microsoft.Extensions.Options;

namespace BrareNor.Agent.Service.Workers;

/// <summary>
/// Checa o canal de update ao subir e depois a cada CheckInterval (lido de novo a cada volta).
/// Canal desabilitado ou sem ManifestUrl o proprio checker responde.
/// </summary>
public class UpdateCheckWorker(IUpdateChecker checker, IOptionsMonitor<UpdateChannelOptions> options)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await checker.CheckNowAsync(stoppingToken);
            await Task.Delay(options.CurrentValue.CheckInterval, stoppingToken);
        }
    }
}
