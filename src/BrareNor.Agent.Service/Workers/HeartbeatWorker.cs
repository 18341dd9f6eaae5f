/*
 * Every five minutes, reloads the configuration and sends one heartbeat per configured company,
 * paused companies included. Each heartbeat carries that company's token, the machine name and the
 * installed version from the update state. A rejected heartbeat is logged as a warning and the
 * loop goes on to the next company.
 */
using BrareNor.Agent.Service.Configuration;
using BrareNor.Agent.Service.HttpClients;
using BrareNor.Agent.Service.Update;

namespace BrareNor.Agent.Service.Workers;

/// <summary>
/// Avisa o BrareNor API, com o token de cada empresa configurada, que o agent desta maquina esta vivo.
/// </summary>
public class HeartbeatWorker(
    IServiceProvider services, IConfigStore configStore, IUpdateStateService updateState, ILogger<HeartbeatWorker> logger)
    : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var config = await configStore.LoadAsync(stoppingToken);
            // The API client is resolved from a new scope each round and disposed with it at the
            // end of the round.
            using (var scope = services.CreateScope())
            {
                var api = scope.ServiceProvider.GetRequiredService<IBrareNorApiClient>();
                foreach (var company in config.ConfiguredCompanies)
                {
                    if (!await api.HeartbeatAsync(company.Token, Environment.MachineName, updateState.InstalledVersion, stoppingToken))
                    {
                        logger.LogWarning("Heartbeat nao aceito para {Company}", company.CompanyName);
                    }
                }
            }

            await Task.Delay(Interval, stoppingToken);
        }
    }
}
