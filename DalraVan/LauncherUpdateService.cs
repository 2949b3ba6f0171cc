/*
 * Checks a remote update server for a newer launcher build, then downloads and verifies its files
 * into a staging folder. CheckForUpdateAsync fetches a manifest and a detached signature relative
 * to one base address, verifies them with LauncherManifestVerifier, and compares versions. The
 * manifest it returns is the input to DownloadAndStagePayloadAsync, which fetches each listed
 * file, checks its size and SHA-256, and wipes the staging folder on any failure. Both methods
 * share one HttpClient, and each step is appended to a local diagnostic log. Failures come back as
 * result objects with a code string rather than as exceptions.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DalraVan;

internal sealed class LauncherUpdateService : IDisposable
{
    public const string DefaultDownloadBaseUrl = "https://updates.example/DalraVan/";
    public const string DefaultManifestName = "launcher_manifest.json";
    public const string DefaultSignatureName = "launcher_manifest.sig";

    /// <summary>
    /// Always ends with a slash, so relative names resolve inside the base path and do not replace
    /// its last segment.
    /// </summary>
    private readonly Uri _downloadBaseUri;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor built the client itself; Dispose uses it so an injected
    /// client is left to its caller.
    /// </summary>
    private readonly bool _ownsHttpClient;

    public LauncherUpdateService(Uri? downloadBaseUri = null, HttpClient? httpClient = null)
    {
        // An explicit URI wins, then an environment variable, then the built-in default; an
        // invalid value from any source makes NormalizeBaseUri throw here.
        var baseUrl = downloadBaseUri?.AbsoluteUri
                      ?? Environment.GetEnvironmentVariable("DALRAVAN_DOWNLOAD_BASE_URL")
                      ?? DefaultDownloadBaseUrl;
        _downloadBaseUri = NormalizeBaseUri(baseUrl);
        _httpClient = httpClient ?? CreateSecureHttpClient();
        _ownsHttpClient = httpClient == null;
    }

    public async Task<LauncherUpdateServerCheckResult> CheckForUpdateAsync(
        string currentVersion,
        string? manifestRelativePath = null,
        string? signatureRelativePath = null,
        string? customPublicKeySpkiBase64 = null,
        string? customExpectedKeyId = null,
        CancellationToken cancellationToken = default)
    {
        var manifestName = manifestRelativePath ?? DefaultManifestName;
        var sigName = signatureRelativePath ?? DefaultSignatureName;

        var manifestUri = new Uri(_downloadBaseUri, manifestName);
        var sigUri = new Uri(_downloadBaseUri, sigName);

        // Runs across the whole check and feeds the elapsed time in the error and result log
        // entries, while sw below times each individual request.
        var totalSw = System.Diagnostics.Stopwatch.StartNew();
        WriteUpdateCheckLog("check-start", manifestUri.AbsoluteUri, null, 0, null, $"currentVersion={currentVersion}");

        byte[] manifestBytes;
        byte[] signatureBytes;

        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // ResponseContentRead buffers the full body before returning, so the read that follows
            // does not wait on the network again.
            using var manifestResp = await _httpClient.GetAsync(manifestUri, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
            var manifestStatus = (int)manifestResp.StatusCode;
            // Only 2xx counts as success; because the internally built client does not follow
            // redirects, a 3xx also ends up here.
            if (!manifestResp.IsSuccessStatusCode)
            {
                sw.Stop();
                WriteUpdateCheckLog("manifest-http-error", manifestUri.AbsoluteUri, manifestStatus, sw.ElapsedMilliseconds, null, "Manifest HTTP hatasi");
                return new LauncherUpdateServerCheckResult(false, currentVersion, null, null, null, false, null, 0,
                    null, "LauncherUpdateServerUnavailable", $"Aşama=manifest-indirme; HTTP={manifestStatus}; URL={manifestUri}");
            }
            manifestBytes = await manifestResp.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            sw.Stop();
            WriteUpdateCheckLog("manifest-downloaded", manifestUri.AbsoluteUri, manifestStatus, sw.ElapsedMilliseconds, null, $"bytes={manifestBytes.Length}");

            // The signature is requested only after the manifest succeeds, so a manifest failure
            // never produces a signature request.
            sw.Restart();
            using var sigResp = await _httpClient.GetAsync(sigUri, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
            var sigStatus = (int)sigResp.StatusCode;
            if (!sigResp.IsSuccessStatusCode)
            {
                sw.Stop();
                WriteUpdateCheckLog("signature-http-error", sigUri.AbsoluteUri, sigStatus, sw.ElapsedMilliseconds, null, "Imza HTTP hatasi");
                return new LauncherUpdateServerCheckResult(false, currentVersion, null, null, null, false, null, 0,
                    null, "LauncherUpdateServerUnavailable", $"Aşama=imza-indirme; HTTP={sigStatus}; URL={sigUri}");
            }
            signatureBytes = await sigResp.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            sw.Stop();
            WriteUpdateCheckLog("signature-downloaded", sigUri.AbsoluteUri, sigStatus, sw.ElapsedMilliseconds, null, $"bytes={signatureBytes.Length}");
        }
        catch (HttpRequestException ex)
        {
            totalSw.Stop();
            WriteUpdateCheckLog("connection-error", manifestUri.AbsoluteUri, null, totalSw.ElapsedMilliseconds, ex.GetType().Name, ex.Message);
            return new LauncherUpdateServerCheckResult(false, currentVersion, null, null, null, false, null, 0,
                null, "LauncherUpdateConnectionError", $"Aşama=baglanti; URL={manifestUri}; Hata={ex.Message}");
        }
        catch (TaskCanceledException ex)
        {
            totalSw.Stop();
            // HttpClient.Timeout also surfaces as TaskCanceledException; checking the caller's
            // token tells a real cancel from a timeout, and both map to the same result code.
            var stage = cancellationToken.IsCancellationRequested ? "cancelled" : "timeout";
            WriteUpdateCheckLog(stage, manifestUri.AbsoluteUri, null, totalSw.ElapsedMilliseconds, ex.GetType().Name, ex.Message);
            return new LauncherUpdateServerCheckResult(false, currentVersion, null, null, null, false, null, 0,
                null, "ApiTimeout", $"Aşama={stage}; URL={manifestUri}; Hata={ex.Message}");
        }
        catch (Exception ex)
        {
            totalSw.Stop();
            WriteUpdateCheckLog("check-failed", manifestUri.AbsoluteUri, null, totalSw.ElapsedMilliseconds, ex.GetType().Name, ex.Message);
            return new LauncherUpdateServerCheckResult(false, currentVersion, null, null, null, false, null, 0,
                null, "LauncherUpdateCheckFailed", $"Aşama=kontrol; URL={manifestUri}; Hata={ex.Message}");
        }

        LauncherManifest manifest;
        try
        {
            // A CryptographicException from verification is reported as a bad signature; any other
            // exception (for example a malformed manifest body) is reported as an invalid
            // manifest.
            manifest = LauncherManifestVerifier.Verify(manifestBytes, signatureBytes, customPublicKeySpkiBase64, customExpectedKeyId);
            WriteUpdateCheckLog("manifest-verified", manifestUri.AbsoluteUri, null, totalSw.ElapsedMilliseconds, null, $"version={manifest.Version}");
        }
        catch (CryptographicException ex)
        {
            totalSw.Stop();
            WriteUpdateCheckLog("signature-invalid", manifestUri.AbsoluteUri, null, totalSw.ElapsedMilliseconds, ex.GetType().Name, ex.Message);
            return new LauncherUpdateServerCheckResult(false, currentVersion, null, null, null, false, null, 0,
                null, "LauncherUpdateSignatureInvalid", $"Aşama=imza-dogrulama; URL={manifestUri}; Hata={ex.Message}");
        }
        catch (Exception ex)
        {
            totalSw.Stop();
            WriteUpdateCheckLog("manifest-invalid", manifestUri.AbsoluteUri, null, totalSw.ElapsedMilliseconds, ex.GetType().Name, ex.Message);
            return new LauncherUpdateServerCheckResult(false, currentVersion, null, null, null, false, null, 0,
                null, "LauncherUpdateManifestInvalid", $"Aşama=manifest-dogrulama; URL={manifestUri}; Hata={ex.Message}");
        }

        // Version.TryParse needs two to four numeric parts, so a value such as "1" or "1.2-beta"
        // on either side gives a format error that still carries the verified manifest.
        if (!Version.TryParse(currentVersion, out var curV) || !Version.TryParse(manifest.Version, out var remV))
        {
            totalSw.Stop();
            WriteUpdateCheckLog("version-parse-error", manifestUri.AbsoluteUri, null, totalSw.ElapsedMilliseconds, null, $"current={currentVersion}; remote={manifest.Version}");
            return new LauncherUpdateServerCheckResult(false, currentVersion, manifest.Version, manifest.MinimumSupportedVersion, manifest.ReleaseDate, false, manifest.PackageUrl, manifest.PackageSize,
                manifest, "LauncherUpdateVersionFormatError", "Surum formati ayristirilamadi.");
        }

        // Equal versions also need no update: current 1.2.0 and remote 1.2.0 returns not-required.
        if (remV <= curV)
        {
            totalSw.Stop();
            WriteUpdateCheckLog("not-required", manifestUri.AbsoluteUri, null, totalSw.ElapsedMilliseconds, null, $"current={currentVersion}; remote={manifest.Version}");
            return new LauncherUpdateServerCheckResult(false, currentVersion, manifest.Version, manifest.MinimumSupportedVersion, manifest.ReleaseDate, false, manifest.PackageUrl, manifest.PackageSize,
                manifest, "LauncherUpdateNotRequired", null);
        }

        var mandatory = manifest.MandatoryUpdate;
        // Being below the minimum forces the update even if the manifest does not flag it: current
        // 1.2.0, remote 1.3.0, minimum 1.2.5 gives mandatory. An unparseable minimum leaves the
        // manifest's own flag unchanged.
        if (Version.TryParse(manifest.MinimumSupportedVersion, out var minV) && curV < minV)
        {
            mandatory = true;
        }

        totalSw.Stop();
        WriteUpdateCheckLog("update-available", manifestUri.AbsoluteUri, null, totalSw.ElapsedMilliseconds, null, $"current={currentVersion}; remote={manifest.Version}; mandatory={mandatory}");
        return new LauncherUpdateServerCheckResult(true, currentVersion, manifest.Version, manifest.MinimumSupportedVersion, manifest.ReleaseDate, mandatory, manifest.PackageUrl, manifest.PackageSize,
            manifest, mandatory ? "RequiredUpdate" : "LauncherUpdateAvailable", null);
    }

    public async Task<LauncherStagingResult> DownloadAndStagePayloadAsync(
        string targetDir,
        LauncherManifest manifest,
        IProgress<LauncherDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Files are staged beneath the coordinator's state directory inside targetDir, not
        // directly in targetDir.
        var stagedDir = Path.Combine(targetDir, LauncherUpdateCoordinator.StateDirectoryName, LauncherUpdateCoordinator.StagingDirectoryName);

        // Runs before the try block, so a permission failure returns without touching or deleting
        // any existing staging folder.
        var permResult = LauncherUpdateCoordinator.CheckDirectoryWritePermission(targetDir);
        if (!permResult.HasWritePermission)
        {
            return new LauncherStagingResult(false, stagedDir, 0, "LauncherUpdatePermissionDenied", permResult.ErrorDetail);
        }

        try
        {
            LauncherUpdateCoordinator.ValidatePathSecurity(targetDir, stagedDir, "StagedDir");

            // Leftovers from an earlier attempt are removed so the folder holds only files
            // verified in this run.
            if (Directory.Exists(stagedDir))
            {
                Directory.Delete(stagedDir, recursive: true);
            }
            Directory.CreateDirectory(stagedDir);

            // Same trailing-slash rule as the base URI, so each relative path is resolved inside
            // the package folder.
            var packageBaseUri = new Uri(manifest.PackageUrl.EndsWith('/') ? manifest.PackageUrl : manifest.PackageUrl + "/");

            // Progress totals come from the manifest's declared package size, not from summing the
            // file sizes, so reported percentages depend on the manifest keeping them consistent.
            long totalBytes = manifest.PackageSize;
            long downloadedBytes = 0;
            int completedFiles = 0;

            foreach (var file in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Each relative path is checked both on its own and after combining with
                // stagedDir, so a path cannot place a file outside the staging folder.
                LauncherUpdateCoordinator.ValidateRelativePath(file.RelativePath);

                var destinationPath = Path.Combine(stagedDir, file.RelativePath);
                LauncherUpdateCoordinator.ValidatePathSecurity(stagedDir, destinationPath, "StagedFile");

                var destDir = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                var fileUri = new Uri(packageBaseUri, file.RelativePath);

                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // in 81920-byte chunks instead of held in memory.
                using (var response = await _httpClient.GetAsync(fileUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // Any failure discards the whole staging folder, and cleanup errors are
                        // swallowed so the original failure code is what gets returned.
                        try { Directory.Delete(stagedDir, recursive: true); } catch { }
                        return new LauncherStagingResult(false, stagedDir, 0, "LauncherUpdateDownloadFailed",
                            $"Dosya indirilemedi (HTTP {(int)response.StatusCode}): {file.RelativePath}");
                    }

                    await using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                    await using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    {
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                            downloadedBytes += read;
                            // completedFiles here excludes the file being downloaded; it only
                            // rises after that file passes both checks.
                            progress?.Report(new LauncherDownloadProgress(downloadedBytes, totalBytes, completedFiles, manifest.Files.Count, file.RelativePath, "Downloading"));
                        }
                    }
                }

                progress?.Report(new LauncherDownloadProgress(downloadedBytes, totalBytes, completedFiles, manifest.Files.Count, file.RelativePath, "Verifying"));

                // Both streams are disposed by this point, so the length read from disk includes
                // every written byte.
                var fileInfo = new FileInfo(destinationPath);
                // The size is compared before hashing, so a truncated or oversized file fails
                // without reading it again.
                if (fileInfo.Length != file.Size)
                {
                    try { Directory.Delete(stagedDir, recursive: true); } catch { }
                    return new LauncherStagingResult(false, stagedDir, 0, "LauncherUpdateSizeMismatch",
                        $"Dosya boyutu uyusmuyor ({file.RelativePath}): Beklenen={file.Size}, Indirilen={fileInfo.Length}");
                }

                var hash = await LauncherUpdateCoordinator.CalculateSha256Async(destinationPath, cancellationToken).ConfigureAwait(false);
                // Hex digests are compared ignoring case, so upper- and lower-case forms of the
                // same digest both match.
                if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    try { Directory.Delete(stagedDir, recursive: true); } catch { }
                    return new LauncherStagingResult(false, stagedDir, 0, "LauncherUpdateHashMismatch",
                        $"SHA-256 uyusmuyor ({file.RelativePath}): Beklenen={file.Sha256}, Indirilen={hash}");
                }

                completedFiles++;
                progress?.Report(new LauncherDownloadProgress(downloadedBytes, totalBytes, completedFiles, manifest.Files.Count, file.RelativePath, "Verifying"));
            }

            // On success the count equals manifest.Files.Count, since any failing file returns
            // early.
            return new LauncherStagingResult(true, stagedDir, completedFiles, "LauncherUpdateStarting", null);
        }
        // Only the caller's token means a cancel; a client timeout falls through to a failed download.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            try { if (Directory.Exists(stagedDir)) Directory.Delete(stagedDir, recursive: true); } catch { }
            return new LauncherStagingResult(false, stagedDir, 0, "UpdateCancelled", "Guncelleme indirme islemi iptal edildi.");
        }
        catch (Exception ex)
        {
            // Any other error, including a client timeout, cleans up and reports its message as a
            // download failure.
            try { if (Directory.Exists(stagedDir)) Directory.Delete(stagedDir, recursive: true); } catch { }
            return new LauncherStagingResult(false, stagedDir, 0, "LauncherUpdateDownloadFailed", ex.Message);
        }
    }

    private static Uri NormalizeBaseUri(string url)
    {
        // Relative or malformed addresses are rejected here, which makes the constructor throw
        // instead of failing later on the first request.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            throw new ArgumentException("Gecersiz temel indirme adresi: " + url);
        }
        return new Uri(uri.AbsoluteUri.EndsWith('/') ? uri.AbsoluteUri : uri.AbsoluteUri + "/", UriKind.Absolute);
    }

    /// <summary>
    /// Writes one pipe-separated line per call to a log file under the user's local application
    /// data folder. Every error is swallowed, so logging can never break an update check.
    /// </summary>
    internal static void WriteUpdateCheckLog(string stage, string? url, int? httpStatus, long elapsedMs, string? exceptionType, string? message)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENSAVIA", "Launcher");
            Directory.CreateDirectory(dir);
            var logFile = Path.Combine(dir, "launcher_update_check.log");
            // Exception messages can span lines; cleaning them keeps each log entry on exactly one
            // line.
            var safeMessage = SanitizeLogMessage(message);
            var line = string.Join(" | ",
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}",
                $"stage={stage}",
                $"url={url ?? "-"}",
                $"http={(httpStatus.HasValue ? httpStatus.Value.ToString() : "-")}",
                $"elapsedMs={elapsedMs}",
                $"exception={exceptionType ?? "-"}",
                $"message={(safeMessage ?? "-")}") + Environment.NewLine;
            File.AppendAllText(logFile, line, System.Text.Encoding.UTF8);
        }
        catch
        {
        }
    }

    private static string? SanitizeLogMessage(string? message)
    {
        // Null and whitespace-only messages are returned as they are; null then prints as "-",
        // while whitespace is written unchanged.
        if (string.IsNullOrWhiteSpace(message))
        {
            return message;
        }

        var clean = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Long messages are cut to 500 characters plus "...", so an entry's message is at most 503
        // characters.
        if (clean.Length > 500)
        {
            clean = clean[..500] + "...";
        }

        return clean;
    }

    private static HttpClient CreateSecureHttpClient()
    {
        // Redirects are off, so a 3xx response is handled as a failed status. ConnectTimeout
        // limits only the connection phase, and pooled connections are replaced after two minutes.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };

        // The 100-second Timeout covers each whole request; in CheckForUpdateAsync exceeding it is
        // reported as a timeout.
        var client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(100),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DalraVan-Updater/1.0");
        return client;
    }

    public void Dispose()
    {
        // A client passed in by the caller is never disposed here; only one built by
        // CreateSecureHttpClient is.
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }
}
