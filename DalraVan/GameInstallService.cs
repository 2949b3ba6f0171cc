/*
 * Downloads a signed file manifest, compares each listed file under the install root with its size
 * and SHA-256, and fetches only the files that differ into a staging folder inside the root's
 * state directory. InstallAsync drives the whole run. It verifies the manifest, writes a plan to
 * install_report.log, streams each needed file through DownloadFileAsync, validates the staged
 * set, moves each file into place and then calls VerifyInstallAsync, which fetches the manifest
 * again and hashes every listed file. The manifest, its signature and every payload file go
 * through one HttpClient, which this class disposes only when it created it. When files are
 * needed, progress is reported in stage order: Downloading, VerifyingStaged, Installing,
 * Finalizing.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace DalraVan;

/// <summary>Signed first-run / repair download.</summary>
internal sealed class GameInstallService : IDisposable
{
    /// <summary>
    /// Upper bound on the summed size of the files that still need downloading: 42 × 1024³ =
    /// 45,097,156,608 bytes. Files that already match the manifest do not count toward it.
    /// </summary>
    private const long MaximumTotalBytes = 42L * 1024 * 1024 * 1024;
    /// <summary>
    /// Hidden folder under the install root that holds install_report.log and, one level below, the
    /// staging folder.
    /// </summary>
    private const string StateDirectoryName = ".rensavia-update";
    private const string InstallStagingName = "install-staging";
    private readonly UpdateConfiguration _configuration;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor built the client itself, so Dispose leaves a caller-supplied
    /// client open.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly GameProfile _profile;

    internal GameInstallService(
        UpdateConfiguration configuration,
        HttpClient? httpClient = null,
        GameProfile? profile = null)
    {
        // A null profile falls back to RensaviaTdm. Every manifest check below uses this profile's
        // key id, public key and game code.
        _profile = profile ?? GameProfileRegistry.RensaviaTdm;
        _configuration = configuration;
        // Without a supplied client, a private one is built with redirects off and fixed connect
        // and request timeouts.
        _httpClient = httpClient ?? CreateStrictHttpClient();
        _ownsHttpClient = httpClient is null;
    }

    /// <summary>
    /// Shorthand that checks against the RensaviaTdm profile's executable name.
    /// </summary>
    internal static bool IsGameExecutableMissing(string installRoot)
    {
        return IsGameExecutableMissing(installRoot, GameProfileRegistry.RensaviaTdm);
    }

    /// <summary>
    /// Reports only whether the profile's executable is absent under the full install-root path; no
    /// other game file is looked at. A null profile falls back to RensaviaTdm.
    /// </summary>
    internal static bool IsGameExecutableMissing(string installRoot, GameProfile profile)
    {
        var path = Path.Combine(Path.GetFullPath(installRoot), (profile ?? GameProfileRegistry.RensaviaTdm).ExecutableName);
        return !File.Exists(path);
    }

    /// <summary>
    /// Staging resolves to &lt;root&gt;/.rensavia-update/install-staging, inside the install root
    /// itself, so staged files are moved within the same root.
    /// </summary>
    internal static string ResolveInstallStagingRoot(string installRoot)
    {
        return Path.Combine(
            Path.GetFullPath(installRoot),
            StateDirectoryName,
            InstallStagingName);
    }

    /// <summary>
    /// HTTP, data, IO, access and cryptographic failures come back as a message key and error
    /// detail instead of being thrown. Cancellation becomes UpdateCancelled after the staging
    /// folder is removed. Files that already match in size and hash are never touched.
    /// </summary>
    internal async Task<(bool Success, string MessageKey, string? Version, string? ErrorDetail)> InstallAsync(
        string installRoot,
        IProgress<UpdateProgressReport>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Trimming the trailing separator keeps root in one form, so C:\Game\ and C:\Game give the
        // same contained paths and the same root in the report.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
        var stagingRoot = ResolveInstallStagingRoot(root);
        var stateRoot = Path.Combine(root, StateDirectoryName);

        try
        {
            Directory.CreateDirectory(stateRoot);
            // Any staging folder left by an earlier, interrupted run is wiped first, so only files
            // downloaded in this run can be validated and moved.
            if (Directory.Exists(stagingRoot))
                Directory.Delete(stagingRoot, recursive: true);
            Directory.CreateDirectory(stagingRoot);

            // Every path, size and hash used below comes from this verified manifest.
            var manifest = await DownloadVerifiedManifestAsync(cancellationToken).ConfigureAwait(false);

            long totalBytes = 0;
            var requiredFiles = new List<ManifestFileRecord>();
            var alreadyMatching = new List<string>();
            var replaceNotes = new List<string>();

            // Plan pass: each manifest entry is resolved inside the root and compared with the
            // local copy. A null reason means the file already matches and is skipped; any other
            // reason puts it on the download list.
            foreach (var file in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var localPath = SignedManifestVerifier.ResolveContainedPath(root, file.Path);
                var mismatch = await SignedManifestVerifier.GetLocalMismatchReasonAsync(
                    localPath,
                    file,
                    cancellationToken).ConfigureAwait(false);
                if (mismatch is null)
                {
                    alreadyMatching.Add(file.Path);
                    continue;
                }

                requiredFiles.Add(file);
                // checked makes an overflow throw instead of wrapping to a negative total that
                // would pass the limit test. Example: with three 20 GiB files to fetch, the total
                // is 40 GiB after the second file and 60 GiB after the third, so the method
                // returns GameInstallTooLarge before anything is downloaded.
                totalBytes = checked(totalBytes + file.Size);
                if (totalBytes > MaximumTotalBytes)
                    return (false, "GameInstallTooLarge", null, "The signed install payload exceeds the size limit.");

                // Only reasons other than the exact text "file is missing" are logged as
                // replacements, so the report's replaced count leaves out files that simply did
                // not exist.
                if (!string.Equals(mismatch, "file is missing", StringComparison.Ordinal))
                    replaceNotes.Add(file.Path + ": " + mismatch);
            }

            // The report is written before any download, and WriteInstallReport swallows its own
            // IO and access errors, so those cannot stop the install.
            WriteInstallReport(stateRoot, root, manifest, requiredFiles.Count, alreadyMatching, replaceNotes);

            // Nothing to download: the install is still rechecked with VerifyInstallAsync, which
            // fetches the manifest again and hashes every file. A file that changed after the plan
            // pass therefore turns into GameInstallVerificationFailed.
            if (requiredFiles.Count == 0)
            {
                progress?.Report(new UpdateProgressReport(UpdateStage.Finalizing, 0, 0, 0, 0, 0, null));
                var complete = await VerifyInstallAsync(root, cancellationToken).ConfigureAwait(false);
                try { Directory.Delete(stagingRoot, recursive: true); } catch { }
                return complete.Complete
                    ? (true, "GameInstallComplete", manifest.Version, null)
                    : (false, "GameInstallVerificationFailed", manifest.Version, $"Missing={complete.MissingFiles}, Mismatched={complete.MismatchedFiles}");
            }

            var totalFiles = requiredFiles.Count;
            var index = 0;
            long downloaded = 0;
            progress?.Report(new UpdateProgressReport(UpdateStage.Downloading, 0, totalBytes, 0, totalFiles, 0, null));

            foreach (var file in requiredFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // EffectiveRemotePath picks the server location, while file.Path decides where the
                // file lands. Both the staging path and the final path go through
                // ResolveContainedPath against their own root.
                var uri = _configuration.ResolvePayloadUri(file.EffectiveRemotePath);
                var target = SignedManifestVerifier.ResolveContainedPath(stagingRoot, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                // before is declared inside the loop, so each progress callback adds this file's
                // running byte count to the bytes of the earlier files. Example: after two
                // 100-byte files, 30 bytes into the third reports 230.
                long before = downloaded;
                await DownloadFileAsync(
                    uri,
                    target,
                    file.Size,
                    file.Path,
                    value => progress?.Report(new UpdateProgressReport(
                        UpdateStage.Downloading,
                        before + value,
                        totalBytes,
                        index,
                        totalFiles,
                        0,
                        file.Path)),
                    cancellationToken).ConfigureAwait(false);

                // The manifest size is added rather than the streamed count, because
                // DownloadFileAsync has already thrown if the two differ for a non-negative size.
                downloaded += file.Size;
                index++;
                progress?.Report(new UpdateProgressReport(
                    UpdateStage.Downloading,
                    downloaded,
                    totalBytes,
                    index,
                    totalFiles,
                    0,
                    file.Path));
            }

            // This manifest is cut down to the downloaded files, so staged validation expects only
            // what is actually in the staging folder.
            var downloadedManifest = new VerifiedGameManifest(
                manifest.GameCode,
                manifest.Platform,
                manifest.Version,
                manifest.MinLauncherVersion,
                requiredFiles.AsReadOnly());

            progress?.Report(new UpdateProgressReport(
                UpdateStage.VerifyingStaged,
                totalBytes,
                totalBytes,
                totalFiles,
                totalFiles,
                0,
                null));

            // If this validation throws, no file has been moved yet and the installed files stay
            // as they were.
            await SignedManifestVerifier.ValidatePayloadFilesAsync(
                stagingRoot,
                downloadedManifest,
                cancellationToken).ConfigureAwait(false);

            progress?.Report(new UpdateProgressReport(UpdateStage.Installing, totalBytes, totalBytes, 0, totalFiles, 0, null));

            var completed = 0;
            // Files are moved one at a time with overwrite. A failure partway returns
            // GameInstallFailed, and the files moved before it stay replaced.
            foreach (var file in requiredFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var source = SignedManifestVerifier.ResolveContainedPath(stagingRoot, file.Path);
                var destination = SignedManifestVerifier.ResolveContainedPath(root, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(source, destination, overwrite: true);
                completed++;
                progress?.Report(new UpdateProgressReport(
                    UpdateStage.Installing,
                    totalBytes,
                    totalBytes,
                    completed,
                    totalFiles,
                    0,
                    file.Path));
            }

            progress?.Report(new UpdateProgressReport(
                UpdateStage.Finalizing,
                totalBytes,
                totalBytes,
                totalFiles,
                totalFiles,
                0,
                null));

            // Verification counts are reported in ErrorDetail, for example "Missing=0,
            // Mismatched=2".
            var verification = await VerifyInstallAsync(root, cancellationToken).ConfigureAwait(false);
            if (!verification.Complete)
                return (false, "GameInstallVerificationFailed", manifest.Version, $"Missing={verification.MissingFiles}, Mismatched={verification.MismatchedFiles}");

            // Staging cleanup is best effort; any error here is ignored and does not change the
            // success result.
            try { Directory.Delete(stagingRoot, recursive: true); } catch { }
            return (true, "GameInstallComplete", manifest.Version, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation removes staging so partial downloads are not kept. Files already moved
            // into the root are not rolled back.
            try
            {
                if (Directory.Exists(stagingRoot))
                    Directory.Delete(stagingRoot, recursive: true);
            }
            catch { }

            return (false, "UpdateCancelled", null, "Installation was cancelled.");
        }
        catch (Exception exception) when (
            exception is HttpRequestException or InvalidDataException or IOException or
            UnauthorizedAccessException or CryptographicException)
        {
            // Only the listed exception types become GameInstallFailed carrying the exception
            // message; any other type propagates to the caller.
            return (false, "GameInstallFailed", null, exception.Message);
        }
    }

    /// <summary>
    /// Checks every manifest file under the root: first whether it exists, then its exact length,
    /// then its lowercase hex SHA-256, compared ordinally with the manifest value. The length check
    /// avoids hashing files of the wrong size. Cancellation is rethrown. Any other failure,
    /// including a manifest download or signature error, returns Complete false with zero counts
    /// and the message in ErrorMessage.
    /// </summary>
    internal async Task<GameInstallVerificationResult> VerifyInstallAsync(
        string installRoot,
        CancellationToken cancellationToken = default)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
        try
        {
            var manifest = await DownloadVerifiedManifestAsync(cancellationToken).ConfigureAwait(false);

            var missing = 0;
            var mismatched = 0;
            var verified = 0;
            foreach (var file in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = SignedManifestVerifier.ResolveContainedPath(root, file.Path);
                if (!File.Exists(path))
                {
                    missing++;
                    continue;
                }

                var fileInfo = new FileInfo(path);
                if (fileInfo.Length != file.Size)
                {
                    mismatched++;
                    continue;
                }

                // The file is read sequentially with a 128 KiB buffer, and FileShare.Read lets
                // other readers keep it open while it is hashed. The stream is disposed at the end
                // of each iteration.
                await using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    128 * 1024,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false))
                    .ToLowerInvariant();
                if (!string.Equals(hash, file.Sha256, StringComparison.Ordinal))
                {
                    mismatched++;
                    continue;
                }

                verified++;
            }

            // Complete needs zero missing and zero mismatched files, so an empty manifest yields
            // Complete true with all counts at zero.
            return new GameInstallVerificationResult(
                missing == 0 && mismatched == 0,
                manifest.Files.Count,
                verified,
                missing,
                mismatched,
                null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            return new GameInstallVerificationResult(false, 0, 0, 0, 0, exception.Message);
        }
    }

    /// <summary>Returns approximate total bytes needed (files that do not match the signed manifest).</summary>
    internal async Task<long> GetSignedPackageSizeAsync(
        string installRoot,
        CancellationToken cancellationToken = default)
    {
        // Uses the same per-file check as the install plan and sums the manifest sizes of the
        // files that would be downloaded. Unlike InstallAsync, it applies no size limit, has no
        // cancellation check between files and lets every exception reach the caller.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
        var manifest = await DownloadVerifiedManifestAsync(cancellationToken).ConfigureAwait(false);

        long total = 0;
        foreach (var file in manifest.Files)
        {
            var path = SignedManifestVerifier.ResolveContainedPath(root, file.Path);
            var mismatch = await SignedManifestVerifier.GetLocalMismatchReasonAsync(
                path,
                file,
                cancellationToken).ConfigureAwait(false);
            if (mismatch is not null)
                total += file.Size;
        }

        return total;
    }

    /// <summary>
    /// Downloads the manifest and its signature and verifies them with this profile's key id,
    /// public key and game code. The platform is fixed to "win-x64".
    /// </summary>
    internal async Task<VerifiedGameManifest> DownloadVerifiedManifestAsync(CancellationToken cancellationToken)
    {
        // Size caps are 4 MiB for the manifest and 16 KiB for the signature, and
        // DownloadSmallFileAsync rejects an empty body for either.
        var manifestBytes = await DownloadSmallFileAsync(
            _configuration.ResolveManifestUri(),
            4 * 1024 * 1024,
            cancellationToken).ConfigureAwait(false);
        var signatureBytes = await DownloadSmallFileAsync(
            _configuration.ResolveSignatureUri(),
            16 * 1024,
            cancellationToken).ConfigureAwait(false);
        return SignedManifestVerifier.VerifyManifest(
            manifestBytes,
            signatureBytes,
            _profile.ManifestKeyId,
            _profile.ManifestPublicKeySpkiBase64,
            _profile.GameCode,
            "win-x64");
    }

    /// <summary>
    /// Appends a plain-text plan to install_report.log. It holds a header line with UTC time,
    /// version and root, a counts line, then one line per skipped file and one per replaced file.
    /// IO and access errors are swallowed; other exceptions still propagate.
    /// </summary>
    private static void WriteInstallReport(
        string stateRoot,
        string installRoot,
        VerifiedGameManifest manifest,
        int downloadCount,
        IReadOnlyList<string> alreadyMatching,
        IReadOnlyList<string> replaceNotes)
    {
        try
        {
            Directory.CreateDirectory(stateRoot);
            var log = new System.Text.StringBuilder();
            log.AppendLine($"[{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}] install plan version={manifest.Version} root={installRoot}");
            log.AppendLine($"files total={manifest.Files.Count} download={downloadCount} alreadyMatching={alreadyMatching.Count} replaced={replaceNotes.Count}");
            foreach (var path in alreadyMatching)
                log.AppendLine($"skip (intact): {path}");
            foreach (var note in replaceNotes)
                log.AppendLine($"replace existing file because {note}");
            File.AppendAllText(Path.Combine(stateRoot, "install_report.log"), log.ToString());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The whole body is buffered before its size is checked, so the byte limit is tested after
    /// reading. A non-success status becomes InvalidDataException; with the client built here, a
    /// redirect is not followed and falls into that case too.
    /// </summary>
    private async Task<byte[]> DownloadSmallFileAsync(
        Uri uri,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.GetAsync(
                uri,
                HttpCompletionOption.ResponseContentRead,
                cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                throw new InvalidDataException($"Metadata download failed (stage=manifest, http={(int)response.StatusCode}, url={uri})");

            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            if (bytes.Length == 0 || bytes.Length > maximumBytes)
                throw new InvalidDataException($"Metadata response invalid (stage=manifest, url={uri})");
            return bytes;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // With the token not cancelled, this is the connect or client timeout, so it is
            // reported as a failed download rather than a user cancel.
            throw new InvalidDataException($"Metadata download timed out (stage=manifest, url={uri})", exception);
        }
    }

    /// <summary>
    /// Streams the body to the destination in 80 KiB chunks, truncating any existing file, and
    /// reports the bytes written so far after each chunk. A negative expectedSize skips the final
    /// length check; otherwise a short or long body throws. HTTP errors and timeouts are rewrapped
    /// as InvalidDataException naming the manifest path, while a cancelled token passes through as
    /// cancellation.
    /// </summary>
    private async Task DownloadFileAsync(
        Uri uri,
        string destination,
        long expectedSize,
        string manifestPath,
        Action<long>? onProgress,
        CancellationToken cancellationToken)
    {
        try
        {
            // ResponseHeadersRead returns once headers arrive, so large payloads are streamed to
            // disk instead of buffered in memory.
            using var response = await _httpClient.GetAsync(
                uri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var code = (int)response.StatusCode;
                throw new InvalidDataException($"Payload download failed (stage=download, file={manifestPath}, http={code}, url={uri})");
            }

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var target = new FileStream(
                destination,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                FileOptions.Asynchronous);

            var buffer = new byte[81920];
            long written = 0;
            while (true)
            {
                int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
                if (read <= 0)
                    break;
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                written += read;
                onProgress?.Invoke(written);
            }

            if (expectedSize >= 0 && written != expectedSize)
            {
                throw new InvalidDataException(
                    $"Payload size mismatch (stage=download, file={manifestPath}, expected={expectedSize}, actual={written}, url={uri})");
            }
        }
        catch (HttpRequestException exception)
        {
            throw new InvalidDataException(
                $"Payload download failed (stage=download, file={manifestPath}, http=ERR, url={uri}): {exception.Message}",
                exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new InvalidDataException($"Payload download timed out (stage=download, file={manifestPath}, url={uri})", exception);
        }
    }

    /// <summary>
    /// With redirects off, a redirect answer fails the status check instead of being followed
    /// elsewhere. A connection attempt gives up after 15 seconds, and pooled connections are
    /// replaced after two minutes.
    /// </summary>
    private static HttpClient CreateStrictHttpClient()
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };

        var client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromMinutes(30),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DalraVan-Installer/1.0");
        return client;
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
            _httpClient.Dispose();
    }
}

/// <summary>
/// Counts come from one pass of VerifyInstallAsync. When ErrorMessage is set, every count is zero
/// and Complete is false.
/// </summary>
internal sealed record GameInstallVerificationResult(
    bool Complete,
    int TotalFiles,
    int VerifiedFiles,
    int MissingFiles,
    int MismatchedFiles,
    string? ErrorMessage);
