/*
 * Downloads the installer named by a manifest into a fixed folder under the temp directory,
 * reporting percent progress. It then compares the file's SHA-256 with the manifest and starts the
 * file with silent-install switches. It returns false for a missing download URL, a hash mismatch
 * (the file is deleted) or a failed start, and true as soon as the process is launched, without
 * waiting for it. HTTP errors and cancellation surface as exceptions.
 */
using System.Security.Cryptography;

namespace BrareNor.Agent.Service.Update;

public class UpdateInstaller : IUpdateInstaller
{
    private readonly HttpClient _http;
    private readonly ILogger<UpdateInstaller> _logger;

    public UpdateInstaller(HttpClient http, ILogger<UpdateInstaller> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task<bool> DownloadAndRunAsync(
        UpdateManifest manifest, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
        {
            _logger.LogWarning("Manifest sem downloadUrl — abortando");
            return false;
        }

        // Without a manifest file name, the last segment of the URL path is used, e.g. a path
        // ending "/agent-setup.exe" gives "agent-setup.exe".
        var fileName = string.IsNullOrWhiteSpace(manifest.FileName)
            ? Path.GetFileName(new Uri(manifest.DownloadUrl).LocalPath)
            : manifest.FileName;

        var tempDir = Path.Combine(Path.GetTempPath(), "BrareNorAgent-update");
        Directory.CreateDirectory(tempDir);
        // File.Create overwrites any file of the same name left by an earlier run.
        var path = Path.Combine(tempDir, fileName);

        _logger.LogInformation("Baixando update v{Version} de {Url} -> {Path}",
            manifest.Version, manifest.DownloadUrl, path);

        // ResponseHeadersRead streams the body to disk in 81,920-byte chunks rather than buffering
        // it whole.
        using (var resp = await _http.GetAsync(manifest.DownloadUrl,
            HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            // Falls back to the manifest size when there is no Content-Length; if both are 0, no
            // progress is reported.
            var total = resp.Content.Headers.ContentLength ?? manifest.SizeBytes;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(path);

            var buffer = new byte[81920];
            long readTotal = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                readTotal += read;
                if (total > 0 && progress is not null)
                {
                    // With a total of 1,000,000, the first full chunk reports 8.192.
                    progress.Report((double)readTotal / total * 100.0);
                }
            }
        }

        // SHA256 verification (obrigatoria: manifest sem sha256 nao bate e o installer nao roda)
        var actual = await ComputeSha256Async(path, ct);
        // The using block above has already closed the file, so the hash covers the complete
        // download; the lowercase hex is compared ignoring case.
        if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError("SHA256 do download nao bate. Esperado={Expected} Atual={Actual}",
                manifest.Sha256, actual);
            // Deletion errors are swallowed so the false result still returns.
            try { File.Delete(path); } catch { }
            return false;
        }
        _logger.LogInformation("SHA256 verificado OK");

        // Roda silent mode — /SILENT mostra progress UI, /VERYSILENT fica invisivel total
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = path,
            Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        };

        try
        {
            System.Diagnostics.Process.Start(psi);
            _logger.LogInformation("Installer disparado em modo silent. Service vai ser substituido em breve.");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao disparar installer");
            return false;
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
