// Stand-in do BrareNor cloud API (nao e o servico real): responde so o que o
// BrareNorApiClient do agent chama, com o envelope { data, succeeded, messages }.
// As instalacoes vem de installations.json; os uploads ficam em storage/ ao lado dele;
// wwwroot/ (ou --webroot DIR) serve manifest e installer de update como arquivos estaticos.
using System.Text.Json;
using System.Xml;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.UseStaticFiles();

var dataDir = app.Environment.ContentRootPath;
var installations = JsonSerializer.Deserialize<List<Installation>>(
    File.ReadAllText(Path.Combine(dataDir, "installations.json")), JsonSerializerOptions.Web)!;

Installation? Authenticate(HttpRequest req) =>
    installations.FirstOrDefault(i => i.Token == req.Headers["X-Agent-Token"].ToString());

IResult Ok(object data) => Results.Json(new { data, succeeded = true, messages = Array.Empty<string>() });

IResult Fail(int status, string message) =>
    Results.Json(new { data = (object?)null, succeeded = false, messages = new[] { message } }, statusCode: status);

app.MapGet("/api/v1/agent/me", (HttpRequest req) =>
    Authenticate(req) is not { } i
        ? Fail(401, "Token de agent invalido")
        : Ok(new
        {
            id = i.InstallationId,
            name = i.InstallationName,
            i.CompanyId,
            i.CompanyName,
            i.CompanyCnpj,
            tokenPrefix = i.Token[..Math.Min(8, i.Token.Length)],
        }));

app.MapPost("/api/v1/agent/heartbeat", (HttpRequest req, Heartbeat body) =>
{
    if (Authenticate(req) is not { } i) return Fail(401, "Token de agent invalido");
    app.Logger.LogInformation("Heartbeat de {Installation} ({Company}): machineHostname={Machine} agentVersion={Version}",
        i.InstallationName, i.CompanyName, body.MachineHostname, body.AgentVersion);
    return Ok(new { receivedAt = DateTime.UtcNow });
});

app.MapPost("/api/v1/agent/file-imports/upload", async (HttpRequest req) =>
{
    if (Authenticate(req) is not { } i) return Fail(401, "Token de agent invalido");
    if (!req.HasFormContentType) return Fail(400, "Esperado multipart/form-data com o campo file");

    var file = (await req.ReadFormAsync()).Files["file"];
    if (file is null || file.Length == 0) return Fail(400, "Arquivo ausente ou vazio");

    var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
    if (ext is not (".xml" or ".zip")) return Fail(415, $"Extensao nao aceita: {ext}");

    if (ext == ".xml")
    {
        try
        {
            await using var s = file.OpenReadStream();
            using var reader = XmlReader.Create(s, new XmlReaderSettings { Async = true });
            while (await reader.ReadAsync()) { }
        }
        catch (XmlException ex)
        {
            return Fail(422, $"XML invalido: {ex.Message}");
        }
    }

    var fileImportId = Guid.NewGuid();
    var s3Path = Path.Combine("storage", i.CompanyId.ToString(), fileImportId.ToString(), Path.GetFileName(file.FileName));
    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dataDir, s3Path))!);
    await using (var dst = File.Create(Path.Combine(dataDir, s3Path)))
    {
        await file.CopyToAsync(dst);
    }

    app.Logger.LogInformation("Upload de {Company}: {File} ({Size} bytes) -> {Path}",
        i.CompanyName, file.FileName, file.Length, s3Path);
    return Ok(new { fileImportId, s3Path, status = "Received", fileSize = file.Length });
});

app.Run();

record Installation(string Token, Guid InstallationId, string InstallationName, Guid CompanyId, string CompanyName, string CompanyCnpj);

record Heartbeat(string? MachineHostname, string? AgentVersion);
