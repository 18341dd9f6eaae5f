/*
 * Configures and starts the agent as a Windows service host. It registers the config store, a
 * SQLite context whose file sits in the store's config directory, typed HTTP clients for the API
 * and for updates, the upload queue and five hosted background services. After building the host,
 * it creates the data directory and the database schema in a short-lived scope. Only then does it
 * run the host until the service stops.
 */
using BrareNor.Agent.Service.Configuration;
using BrareNor.Agent.Service.HttpClients;
using BrareNor.Agent.Service.HttpHost;
using BrareNor.Agent.Service.Storage;
using BrareNor.Agent.Service.Update;
using BrareNor.Agent.Service.Workers;
using Microsoft.EntityFrameworkCore;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory, // appsettings.json fica ao lado do executavel
});
builder.Services.AddWindowsService();

builder.Services.AddSingleton<IConfigStore, ConfigStore>();
// The connection string is built each time a context is created, from
// IConfigStore.ConfigDirectory. That directory must exist before SQLite opens agent.db, which the
// startup block below ensures.
builder.Services.AddDbContext<AgentDbContext>((sp, o) => o.UseSqlite(
    $"Data Source={Path.Combine(sp.GetRequiredService<IConfigStore>().ConfigDirectory, "agent.db")}"));

// The ! only silences the nullable warning; the Uri constructor throws if BrareNorApi:BaseUrl is
// absent.
builder.Services.AddHttpClient<IBrareNorApiClient, BrareNorApiClient>(c =>
    c.BaseAddress = new Uri(builder.Configuration["BrareNorApi:BaseUrl"]!));

builder.Services.Configure<UpdateChannelOptions>(builder.Configuration.GetSection("UpdateChannel"));
builder.Services.AddSingleton<IUpdateStateService, UpdateStateService>();
builder.Services.AddSingleton<IUpdateChecker, UpdateChecker>();
// Registers a named client under the name UpdateChecker exposes, separate from the typed installer
// client on the next line.
builder.Services.AddHttpClient(UpdateChecker.HttpClientName);
builder.Services.AddHttpClient<IUpdateInstaller, UpdateInstaller>();

builder.Services.AddSingleton<IUploadQueue, UploadQueue>();
builder.Services.AddHostedService<LocalHttpHostService>();
builder.Services.AddHostedService<FolderScanWorker>();
builder.Services.AddHostedService<UploadWorker>();
builder.Services.AddHostedService<HeartbeatWorker>();
builder.Services.AddHostedService<UpdateCheckWorker>();

var host = builder.Build();

// Cria a pasta de dados e as tabelas do SQLite antes de subir os workers
using (var scope = host.Services.CreateScope())
{
    Directory.CreateDirectory(scope.ServiceProvider.GetRequiredService<IConfigStore>().ConfigDirectory);
    // EnsureCreated creates the schema only when the database does not exist yet; it does not
    // change the tables of an existing file.
    scope.ServiceProvider.GetRequiredService<AgentDbContext>().Database.EnsureCreated();
}

host.Run();
