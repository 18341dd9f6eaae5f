/*
 * Calls a remote agent API over HTTP, sending the agent token in a header on each of three
 * requests: an identity lookup, a heartbeat and a multipart file upload. The paths are relative,
 * so they depend on the injected HttpClient having a base address. The lookup and the heartbeat
 * reduce every failure to null or false after logging it. The upload sorts failures into transient
 * or permanent through UploadResult, so a caller can decide whether to retry. Responses are read
 * as a JSON envelope with Data, Succeeded and Messages, parsed case-insensitively through the
 * shared options.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;

namespace BrareNor.Agent.Service.HttpClients;

/// <summary>
/// The string fields are never null here, because the lookup maps missing values to empty strings.
/// </summary>
public record MyInstallationInfo(
    Guid Id,
    string Name,
    Guid CompanyId,
    string CompanyName,
    string CompanyCnpj,
    string TokenPrefix);

/// <summary>
/// IsPermanentFailure separates failures worth retrying from those that are not; build instances
/// through the three factories below.
/// </summary>
public record UploadResult(
    bool Succeeded,
    string? FileImportId,
    string? S3Path,
    string? ErrorMessage,
    int? HttpStatusCode,
    bool IsPermanentFailure)
{
    /// <summary>
    /// Always records 200, even when the server answered with another 2xx code such as 201.
    /// </summary>
    public static UploadResult Ok(string? fileImportId, string? s3Path) =>
        new(true, fileImportId, s3Path, null, 200, false);

    /// <summary>
    /// The status code stays null when the failure came from an exception rather than from an HTTP
    /// response.
    /// </summary>
    public static UploadResult Transient(string message, int? statusCode = null) =>
        new(false, null, null, message, statusCode, false);

    public static UploadResult Permanent(string message, int statusCode) =>
        new(false, null, null, message, statusCode, true);
}

public class BrareNorApiClient : IBrareNorApiClient
{
    private const string AgentTokenHeader = "X-Agent-Token";
    private readonly HttpClient _http;
    private readonly ILogger<BrareNorApiClient> _logger;

    public BrareNorApiClient(HttpClient http, ILogger<BrareNorApiClient> logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// A blank token returns null without any request. A non-2xx status, an unsuccessful envelope,
    /// missing data or any exception, including cancellation, also gives null, so callers cannot
    /// tell these cases apart.
    /// </summary>
    public async Task<MyInstallationInfo?> GetMyInstallationAsync(string token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "/api/v1/agent/me");
            req.Headers.Add(AgentTokenHeader, token);

            using var res = await _http.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode)
            {
                _logger.LogWarning("GET /agent/me retornou {Status}", (int)res.StatusCode);
                return null;
            }

            var body = await res.Content.ReadFromJsonAsync<ResultEnvelope<MyAgentInstallationDto>>(JsonOptions, ct);
            // Comparing with true also covers a null body, since a null Succeeded is not equal to
            // true.
            if (body?.Succeeded != true || body.Data is null)
            {
                _logger.LogWarning("GET /agent/me succeeded=false ou data null");
                return null;
            }

            var d = body.Data;
            return new MyInstallationInfo(
                d.Id,
                d.Name ?? string.Empty,
                d.CompanyId,
                d.CompanyName ?? string.Empty,
                d.CompanyCnpj ?? string.Empty,
                d.TokenPrefix ?? string.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao chamar /agent/me");
            return null;
        }
    }

    /// <summary>
    /// Returns true only for a 2xx status and ignores the response body; a blank token gives false
    /// without a request.
    /// </summary>
    public async Task<bool> HeartbeatAsync(string token, string machineHostname, string agentVersion, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/agent/heartbeat");
            req.Headers.Add(AgentTokenHeader, token);
            // The JSON field names come from the local variable names machineHostname and
            // agentVersion.
            req.Content = JsonContent.Create(new { machineHostname, agentVersion });

            using var res = await _http.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode)
            {
                _logger.LogWarning("POST /agent/heartbeat retornou {Status}", (int)res.StatusCode);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao chamar /agent/heartbeat");
            return false;
        }
    }

    /// <summary>
    /// Token and file checks happen before any request: a blank token gives Permanent with 401, and
    /// a missing file gives Permanent with 0.
    /// </summary>
    public async Task<UploadResult> UploadFileAsync(string token, string filePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token))
            return UploadResult.Permanent("token vazio", 401);

        if (!File.Exists(filePath))
            return UploadResult.Permanent("arquivo nao encontrado", 0);

        try
        {
            // Declared with await using, so the file stays open until the method returns, after
            // the response has arrived.
            await using var fileStream = File.OpenRead(filePath);
            using var content = new MultipartFormDataContent();

            var streamContent = new StreamContent(fileStream);
            streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(GuessContentType(filePath));
            content.Add(streamContent, "file", Path.GetFileName(filePath));

            using var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/agent/file-imports/upload");
            req.Headers.Add(AgentTokenHeader, token);
            req.Content = content;

            using var res = await _http.SendAsync(req, ct);

            string? rawMessage = null;
            string? rawJson = null;
            // Only an exact application/json media type is read. For any other type, rawJson stays
            // null and the message falls back to the HTTP code.
            if (res.Content.Headers.ContentType?.MediaType == "application/json")
            {
                try
                {
                    rawJson = await res.Content.ReadAsStringAsync(ct);
                    var env = System.Text.Json.JsonSerializer.Deserialize<ResultEnvelope<UploadResponseDto>>(rawJson, JsonOptions);
                    rawMessage = env?.Messages?.FirstOrDefault();
                }
                catch { /* usa o body cru como fallback */ }
            }

            var statusCode = (int)res.StatusCode;
            // Takes the first envelope message first, then the raw body, and otherwise text such
            // as "HTTP 503".
            var message = rawMessage ?? rawJson ?? $"HTTP {statusCode}";

            if (!res.IsSuccessStatusCode)
            {
                _logger.LogWarning("POST /agent/file-imports/upload retornou {Status}: {Msg}", statusCode, Truncate(message, 300));

                // For example, 503 or 429 becomes Transient and can be retried, while 400, 404 or
                // 413 becomes Permanent.
                if (statusCode == 408 || statusCode == 429 || statusCode >= 500)
                    return UploadResult.Transient(message, statusCode);

                return UploadResult.Permanent(message, statusCode);
            }

            // This second parse is outside the inner try. Malformed JSON on a 2xx response
            // therefore throws and reaches the general catch, which returns Transient. A 2xx
            // response that is not JSON leaves envelope null and yields Permanent.
            var envelope = !string.IsNullOrEmpty(rawJson)
                ? System.Text.Json.JsonSerializer.Deserialize<ResultEnvelope<UploadResponseDto>>(rawJson, JsonOptions)
                : null;

            if (envelope?.Succeeded != true || envelope.Data is null)
                return UploadResult.Permanent(envelope?.Messages?.FirstOrDefault() ?? "resposta invalida", statusCode);

            return UploadResult.Ok(envelope.Data.FileImportId?.ToString(), envelope.Data.S3Path);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Falha de rede no upload de {Path}", filePath);
            return UploadResult.Transient(ex.Message);
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogError(ex, "Timeout no upload de {Path}", filePath);
            return UploadResult.Transient("timeout");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao fazer upload de {Path}", filePath);
            return UploadResult.Transient(ex.Message);
        }
    }

    /// <summary>
    /// Shared by every parse in this class so that camelCase server fields match the PascalCase
    /// properties.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private class ResultEnvelope<T>
    {
        public T? Data { get; set; }
        public bool Succeeded { get; set; }
        public string[]? Messages { get; set; }
    }

    private class MyAgentInstallationDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public Guid CompanyId { get; set; }
        public string? CompanyName { get; set; }
        public string? CompanyCnpj { get; set; }
        public string? TokenPrefix { get; set; }
    }

    private class UploadResponseDto
    {
        public Guid? FileImportId { get; set; }
        public string? S3Path { get; set; }
        public string? Status { get; set; }
        public long? FileSize { get; set; }
    }

    /// <summary>
    /// The extension is lowercased, so ".XML" also maps to application/xml. Unknown extensions and
    /// names without one fall back to octet-stream.
    /// </summary>
    private static string GuessContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".xml" => "application/xml",
        ".zip" => "application/zip",
        ".pdf" => "application/pdf",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Keeps the first n characters and appends "...", so a 305-character message logged with n =
    /// 300 becomes 303 characters.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length <= n ? s : s[..n] + "...";
}
