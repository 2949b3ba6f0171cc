/*
 * Runs the launcher's startup update check and, when an update is available, stages it and hands
 * over to an external updater process. RunAsync loops on LauncherUpdateService.CheckForUpdateAsync
 * under a per-attempt timeout. Any result other than an available update or "not required" leads
 * to a retry-or-exit prompt, and only "not required" lets login proceed. With an update, a
 * callback run inside the progress dialog makes sure an updater executable exists, stages the
 * payload at most once and launches the updater with the current process ID. Results come back as
 * LauncherStartupUpdateOutcome values, and beforeUserPrompt and afterUserPrompt bracket each
 * dialog.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DalraVan
{
    /// <summary>
    /// In this file, ProceedToLogin is true only when no update is required, and Restarting is true
    /// only after the updater launched. Both false means the user exited or the update could not
    /// start, with MessageKey and ErrorDetail saying why.
    /// </summary>
    internal sealed record LauncherStartupUpdateOutcome(
        bool ProceedToLogin,
        bool Restarting,
        string MessageKey,
        string? ErrorDetail = null);

    internal static class LauncherStartupUpdateFlow
    {
        public const string SkipEnvironmentVariable = "DALRAVAN_SKIP_STARTUP_UPDATE";

        /// <summary>
        /// Used here only as the URL written to update-check log entries; the check itself is done
        /// by LauncherUpdateService.
        /// </summary>
        private const string ManifestUrl = "https://updates.example/DalraVan/launcher_manifest.json";

        /// <summary>
        /// Applied per attempt: each loop iteration makes a fresh linked source, so a retry gets
        /// another full 90 seconds.
        /// </summary>
        private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(90);

        /// <summary>
        /// reportStatus receives the localized checking text before each attempt. Awaits use
        /// ConfigureAwait(true), so the dialogs shown after them run on the captured context.
        /// </summary>
        public static async Task<LauncherStartupUpdateOutcome> RunAsync(
            LauncherLanguage language,
            CancellationToken cancellationToken = default,
            Action<string>? reportStatus = null,
            Action? beforeUserPrompt = null,
            Action? afterUserPrompt = null)
        {
            var currentVersion = GetCurrentLauncherVersion();
            var launcherDir = LauncherUpdateCoordinator.ResolveLauncherDirectory();
            // One service instance serves both the check and any download, and is disposed when
            // RunAsync exits.
            using var service = new LauncherUpdateService();

            LauncherUpdateServerCheckResult check;
            while (true)
            {
                // Linking the caller's token lets either caller cancellation or the timer cancel
                // the check.
                using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timeoutCts.CancelAfter(CheckTimeout);
                    try
                    {
                        reportStatus?.Invoke(language == LauncherLanguage.Turkish
                            ? "Güncellemeler kontrol ediliyor..."
                            : "Checking for updates...");
                        check = await service.CheckForUpdateAsync(
                            currentVersion,
                            cancellationToken: timeoutCts.Token).ConfigureAwait(true);
                    }
                    catch (OperationCanceledException ex)
                    {
                        // The outer token tells caller cancellation apart from the 90 s timer.
                        // Caller cancellation ends the flow; the timer becomes an ApiTimeout
                        // result and leads to the prompt rather than ending the loop.
                        LauncherUpdateService.WriteUpdateCheckLog(
                            cancellationToken.IsCancellationRequested ? "cancelled" : "timeout",
                            ManifestUrl,
                            null,
                            (long)CheckTimeout.TotalMilliseconds,
                            ex.GetType().Name,
                            ex.Message);
                        cancellationToken.ThrowIfCancellationRequested();
                        // The synthesized result is a failed check with no manifest and the
                        // ApiTimeout key, which FormatCheckFailure maps to the timeout text.
                        check = new LauncherUpdateServerCheckResult(
                            false,
                            currentVersion,
                            null,
                            null,
                            null,
                            false,
                            null,
                            0,
                            null,
                            "ApiTimeout",
                            language == LauncherLanguage.Turkish
                                ? "Güncelleme kontrolü zaman aşımına uğradı."
                                : "The update check timed out.");
                    }
                    catch (Exception ex)
                    {
                        // Any other exception becomes a failed result carrying its message as
                        // ErrorDetail, so the user still gets the retry prompt.
                        LauncherUpdateService.WriteUpdateCheckLog(
                            "flow-check-failed",
                            ManifestUrl,
                            null,
                            0,
                            ex.GetType().Name,
                            ex.Message);
                        check = new LauncherUpdateServerCheckResult(
                            false,
                            currentVersion,
                            null,
                            null,
                            null,
                            false,
                            null,
                            0,
                            null,
                            "LauncherUpdateCheckFailed",
                            ex.Message);
                    }
                }

                // Only an available update leaves the loop, and check.Manifest is used from that
                // point on.
                if (check.IsAvailable)
                {
                    break;
                }

                // Only this exact key lets the user reach login. Every other non-available result,
                // including unknown keys, goes to the retry prompt.
                if (string.Equals(check.MessageKey, "LauncherUpdateNotRequired", StringComparison.Ordinal))
                {
                    return new LauncherStartupUpdateOutcome(true, false, check.MessageKey, check.ErrorDetail);
                }

                beforeUserPrompt?.Invoke();
                // A true result means retry and repeats the check from the top of the loop; false
                // returns an outcome that keeps the user from login.
                var retry = LauncherStartupUpdateDialog.ShowRetryExit(
                    language,
                    FormatCheckFailure(language, check),
                    check.MessageKey,
                    check.ErrorDetail);
                afterUserPrompt?.Invoke();
                if (!retry)
                {
                    return new LauncherStartupUpdateOutcome(
                        false,
                        false,
                        "LauncherUpdateCheckFailed",
                        check.ErrorDetail);
                }
            }

            // The null-forgiving operator relies on an available result carrying a manifest.
            var manifest = check.Manifest!;
            var targetVersion = manifest.Version;

            beforeUserPrompt?.Invoke();
            // The dialog is given the callback below, which returns a
            // LauncherStartupUpdateOutcome, and RunAsync returns whatever outcome the dialog
            // yields.
            var outcome = await LauncherStartupUpdateDialog.ShowUpdateWithProgressAsync(
                language,
                currentVersion,
                targetVersion,
                manifest.PackageSize,
                async (progress, setStatus) =>
                {
                    setStatus(language == LauncherLanguage.Turkish
                        ? "Güncelleme indiriliyor..."
                        : "Downloading update...");

                    var updaterPath = LauncherUpdateCoordinator.ResolveUpdaterPath(launcherDir);
                    LauncherStagingResult? stageResult = null;
                    LauncherManifestFile? updaterFile = null;

                    // The manifest entry for the updater is matched by name, ignoring case. Its
                    // size and SHA-256 are what TryFinalizeNewUpdaterIfVerified is given.
                    foreach (var file in manifest.Files)
                    {
                        if (string.Equals(file.RelativePath, LauncherUpdateCoordinator.UpdaterExecutableName, StringComparison.OrdinalIgnoreCase))
                        {
                            updaterFile = file;
                            break;
                        }
                    }

                    // With no updater in place, it first tries to finalize one using the
                    // manifest's size and hash. The path is resolved again only when that reports
                    // success.
                    if (string.IsNullOrWhiteSpace(updaterPath) && updaterFile != null)
                    {
                        if (LauncherUpdateCoordinator.TryFinalizeNewUpdaterIfVerified(
                                launcherDir,
                                updaterFile.Size,
                                updaterFile.Sha256))
                        {
                            updaterPath = LauncherUpdateCoordinator.ResolveUpdaterPath(launcherDir);
                        }
                    }

                    // If there is still no updater, the payload must be staged now so the updater
                    // can be installed from it, after confirming the launcher directory is
                    // writable.
                    if (string.IsNullOrWhiteSpace(updaterPath))
                    {
                        var permission = LauncherUpdateCoordinator.CheckDirectoryWritePermission(launcherDir);
                        if (!permission.HasWritePermission)
                        {
                            return new LauncherStartupUpdateOutcome(
                                false,
                                false,
                                "LauncherUpdatePermissionDenied",
                                permission.ErrorDetail);
                        }

                        stageResult = await service.DownloadAndStagePayloadAsync(
                            launcherDir,
                            manifest,
                            progress,
                            cancellationToken).ConfigureAwait(true);
                        if (!stageResult.Success)
                        {
                            return new LauncherStartupUpdateOutcome(
                                false,
                                false,
                                stageResult.MessageKey,
                                stageResult.ErrorDetail);
                        }

                        // If installing from staging fails, updaterPath stays empty and the check
                        // below returns LauncherUpdaterMissing, even though the payload is staged.
                        if (LauncherUpdateCoordinator.TryInstallVerifiedUpdaterFromStaged(
                                launcherDir,
                                stageResult.StagedDirectory))
                        {
                            updaterPath = LauncherUpdateCoordinator.ResolveUpdaterPath(launcherDir);
                        }
                    }

                    if (string.IsNullOrWhiteSpace(updaterPath))
                    {
                        return new LauncherStartupUpdateOutcome(
                            false,
                            false,
                            "LauncherUpdaterMissing");
                    }

                    // A null stageResult means the updater was found without staging, so the
                    // payload is staged here. This way the download happens at most once in this
                    // callback.
                    if (stageResult == null)
                    {
                        var permission = LauncherUpdateCoordinator.CheckDirectoryWritePermission(launcherDir);
                        if (!permission.HasWritePermission)
                        {
                            return new LauncherStartupUpdateOutcome(
                                false,
                                false,
                                "LauncherUpdatePermissionDenied",
                                permission.ErrorDetail);
                        }

                        // Downloads use only the caller's token; the 90-second check timeout does
                        // not apply to them.
                        stageResult = await service.DownloadAndStagePayloadAsync(
                            launcherDir,
                            manifest,
                            progress,
                            cancellationToken).ConfigureAwait(true);
                        if (!stageResult.Success)
                        {
                            return new LauncherStartupUpdateOutcome(
                                false,
                                false,
                                stageResult.MessageKey,
                                stageResult.ErrorDetail);
                        }
                    }

                    setStatus(language == LauncherLanguage.Turkish
                        ? "Güncelleme hazırlanıyor..."
                        : "Preparing update...");

                    // The target is always DalraVan.exe in the launcher directory, regardless of
                    // the running executable's file name.
                    var targetLauncherPath = Path.Combine(launcherDir, LauncherUpdateCoordinator.LauncherExecutableName);
                    setStatus(language == LauncherLanguage.Turkish
                        ? "Launcher yeniden başlatılıyor..."
                        : "Restarting launcher...");
                    // Hands the updater the staged directory, the fixed target path and this
                    // process's ID.
                    var launchResult = LauncherUpdateCoordinator.LaunchUpdater(
                        updaterPath,
                        launcherDir,
                        stageResult.StagedDirectory,
                        targetLauncherPath,
                        false,
                        Environment.ProcessId);
                    if (!launchResult.Success)
                    {
                        return new LauncherStartupUpdateOutcome(
                            false,
                            false,
                            launchResult.MessageKey,
                            launchResult.ErrorDetail);
                    }

                    // Restarting is set with ProceedToLogin false, so the caller does not go on to
                    // login.
                    return new LauncherStartupUpdateOutcome(
                        false,
                        true,
                        "LauncherUpdateStarting");
                }).ConfigureAwait(true);
            afterUserPrompt?.Invoke();
            return outcome;
        }

        internal static string GetCurrentLauncherVersion()
        {
            return typeof(LauncherStartupUpdateFlow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }

        /// <summary>
        /// Builds the retry-dialog text: a localized sentence for known keys or a generic one for
        /// any other key, followed by a sentence saying login waits for a completed check.
        /// ErrorDetail is passed to the dialog separately and is not part of this text.
        /// </summary>
        private static string FormatCheckFailure(
            LauncherLanguage language,
            LauncherUpdateServerCheckResult check)
        {
            var baseMessage = check.MessageKey switch
            {
                "LauncherUpdateServerUnavailable" => language == LauncherLanguage.Turkish
                    ? "Güncelleme sunucusuna erişilemiyor veya manifest indirilemedi."
                    : "The update server is unreachable or the manifest could not be downloaded.",
                "LauncherUpdateConnectionError" => language == LauncherLanguage.Turkish
                    ? "Güncelleme sunucusuna bağlanılamadı."
                    : "Could not connect to the update server.",
                "ApiTimeout" => language == LauncherLanguage.Turkish
                    ? "Güncelleme kontrolü zaman aşımına uğradı."
                    : "The update check timed out.",
                "LauncherUpdateSignatureInvalid" => language == LauncherLanguage.Turkish
                    ? "Launcher güncelleme imzası doğrulanamadı."
                    : "The launcher update signature could not be verified.",
                "LauncherUpdateManifestInvalid" => language == LauncherLanguage.Turkish
                    ? "Launcher güncelleme bildirimi (manifest) geçersiz."
                    : "The launcher update manifest is invalid.",
                "LauncherUpdateVersionFormatError" => language == LauncherLanguage.Turkish
                    ? "Güncelleme sürüm bilgisi geçersiz."
                    : "The update version information is invalid.",
                _ => language == LauncherLanguage.Turkish
                    ? "Güncelleme kontrolü sırasında beklenmeyen bir hata oluştu."
                    : "An unexpected error occurred while checking for updates."
            };

            var blocker = language == LauncherLanguage.Turkish
                ? "Güvenlik nedeniyle güncelleme kontrolü tamamlanmadan giriş yapılamaz."
                : "For security reasons, you cannot sign in until the update check completes.";

            // Two NewLines leave one empty line between the reason and the blocking sentence.
            return baseMessage + Environment.NewLine + Environment.NewLine + blocker;
        }
    }
}
