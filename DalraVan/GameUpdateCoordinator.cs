/*
 * Brings an installed game to the server's current version while holding an exclusive lock file.
 * It refuses while the game runs, while another update holds the lock, or while this game's
 * journal is still present. It downloads and verifies the signed manifest and checks its version
 * and minimum launcher version. It then backs up each mismatched existing file and writes a
 * journal of the mismatched paths before GameInstallService changes anything. A failed install is
 * rolled back from that journal, while a successful one marks the journal installed and reports
 * the version; journal and backups are deleted only after the server accepts the report, and
 * RecoverPendingTransactionAsync finishes either path later from the same journal.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalraVan;

/// <summary>
/// Updates an installed game as one transaction. A journal of the files to be replaced or
/// created, with backups of the replaced ones, is written before any file changes, so an
/// interrupted update can be rolled back and a version report that failed can be made again.
/// Both games may share one install root, so each game has its own journal and backups.
/// </summary>
internal sealed class GameUpdateCoordinator : IDisposable
{
    /// <summary>
    /// The lock sits in the shared state directory, so both games on one root contend for it, while
    /// journal and backup names carry the game code.
    /// </summary>
    internal const string LockFileName = "game-update.lock";
    private const string StateDirectoryName = ".rensavia-update";
    private const string JournalPrefix = "update-journal-";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _installRoot;
    private readonly GameProfile _profile;
    private readonly GameInstallService _installService;

    internal GameUpdateCoordinator(
        string installRoot,
        UpdateConfiguration configuration,
        HttpClient? httpClient = null,
        GameProfile? profile = null)
    {
        // Normalizing the root and trimming its trailing separator makes derived paths the same
        // however the caller wrote it.
        _installRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
        // Without a profile the coordinator acts for RensaviaTdm.
        _profile = profile ?? GameProfileRegistry.RensaviaTdm;
        _installService = new GameInstallService(configuration, httpClient, _profile);
    }

    internal async Task<GameUpdateResult> UpdateAsync(
        GameAccessStatus status,
        Func<string, CancellationToken, Task<InstalledVersionReportResult>> reportInstalledVersion,
        IProgress<UpdateProgressReport>? progress,
        CancellationToken cancellationToken)
    {
        // A running game refuses the update before the lock or any file is touched.
        if (GameLaunchCoordinator.IsGameRunning(_profile))
            return Refused("UpdateGameRunning");

        // The using holds the lock stream through install and version report and releases it when
        // the method returns.
        using var updateLock = TryAcquireLock(_installRoot);
        if (updateLock is null)
            return Refused("UpdateAlreadyRunning");

        var journalPath = JournalPath(_installRoot, _profile);
        // A leftover journal must go through recovery first; otherwise its backups would be
        // deleted below and could no longer be restored.
        if (File.Exists(journalPath))
            return Refused("UpdateRecoveryRequired");

        var backupRoot = BackupRoot(_installRoot, _profile);
        UpdateJournal journal;
        try
        {
            var manifest = await _installService.DownloadVerifiedManifestAsync(cancellationToken).ConfigureAwait(false);
            // Ordinal comparison means 1.2.0 and 1.2 differ; the signed manifest must name exactly
            // the version the status reports.
            if (!string.Equals(manifest.Version, status.GuncelVersiyon, StringComparison.Ordinal))
                return Refused("UpdateFailed", $"Signed manifest version {manifest.Version} differs from the current version {status.GuncelVersiyon}.");

            // Read as LauncherStartupUpdateFlow.GetCurrentLauncherVersion reads it.
            var launcherVersion = typeof(GameUpdateCoordinator).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            // An unparsable minimum is not enforced; a minimum of 1.4.0 against launcher 1.3.9
            // refuses with LauncherUpdateRequired.
            if (Version.TryParse(manifest.MinLauncherVersion, out var required) && required > Version.Parse(launcherVersion))
                return Refused("LauncherUpdateRequired", $"Launcher {manifest.MinLauncherVersion} or newer is required.");

            // Backups left without a journal are cleared so they cannot mix with this
            // transaction's.
            if (Directory.Exists(backupRoot))
                Directory.Delete(backupRoot, recursive: true);

            journal = new UpdateJournal(_profile.GameCode, manifest.Version, false, []);
            foreach (var file in manifest.Files)
            {
                var localPath = SignedManifestVerifier.ResolveContainedPath(_installRoot, file.Path);
                // Files already matching size and hash are neither journaled nor backed up.
                if (await SignedManifestVerifier.GetLocalMismatchReasonAsync(localPath, file, cancellationToken).ConfigureAwait(false) is null)
                    continue;

                // A missing file is journaled as created, so rollback deletes it instead of
                // restoring a backup.
                var created = !File.Exists(localPath);
                if (!created)
                {
                    // Backups mirror the manifest path under this game's backup root, and
                    // ResolveContainedPath throws for a path outside it.
                    var backupPath = SignedManifestVerifier.ResolveContainedPath(backupRoot, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                    File.Copy(localPath, backupPath, overwrite: true);
                }

                journal.Files.Add(new JournalEntry(file.Path, created));
            }

            // The journal is written only after every backup was copied, so a failure before this
            // line leaves no journal behind.
            WriteJournal(journalPath, journal);
        }
        catch (OperationCanceledException)
        {
            // No game file has changed yet, so only this attempt's journal and backups are
            // removed.
            DeleteTransaction(journalPath, backupRoot);
            return Refused("UpdateCancelled");
        }
        catch (Exception exception) when (
            exception is HttpRequestException or InvalidDataException or IOException or
            UnauthorizedAccessException or CryptographicException)
        {
            DeleteTransaction(journalPath, backupRoot);
            return Refused("UpdateFailed", exception.Message);
        }

        (bool Success, string MessageKey, string? Version, string? ErrorDetail) install;
        try
        {
            // Any exception from the install becomes a failure so the rollback below still runs.
            install = await _installService.InstallAsync(_installRoot, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            install = (false, "UpdateFailed", null, exception.Message);
        }

        if (!install.Success)
        {
            // Every failure other than a cancellation is reported as UpdateFailed, whatever key
            // the install gave.
            var key = install.MessageKey == "UpdateCancelled" ? "UpdateCancelled" : "UpdateFailed";
            // A rollback that fails keeps the journal, so recovery tries again and blocks play.
            if (!RollBack(_installRoot, journal, backupRoot))
                return Refused(key, install.ErrorDetail + " Rollback was incomplete; recovery is required.");

            DeleteTransaction(journalPath, backupRoot);
            return Refused(key, install.ErrorDetail);
        }

        // Installed is saved before the report, so after a failed report or a crash recovery
        // reports again instead of rolling back.
        journal = journal with { Installed = true };
        WriteJournal(journalPath, journal);
        return await ReportAndFinishAsync(journalPath, backupRoot, journal, reportInstalledVersion, "UpdateComplete", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike recovery this counts journals of every game under the root, not one profile's.
    /// </summary>
    internal static bool HasPendingTransaction(string installRoot)
    {
        var stateDirectory = Path.Combine(Path.GetFullPath(installRoot), StateDirectoryName);
        return Directory.Exists(stateDirectory) && Directory.EnumerateFiles(stateDirectory, JournalPrefix + "*.json").Any();
    }

    /// <summary>
    /// Acts on this profile's journal only: an install that was cut off is rolled back, and an
    /// installed one whose version report is pending is reported again.
    /// </summary>
    internal static async Task<GameUpdateResult> RecoverPendingTransactionAsync(
        string installRoot,
        Func<string, CancellationToken, Task<InstalledVersionReportResult>> reportInstalledVersion,
        GameProfile profile)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
        var journalPath = JournalPath(root, profile);
        // No journal for this profile means nothing to recover, which counts as success.
        if (!File.Exists(journalPath))
            return new GameUpdateResult(true, false, false, "UpdateRecoveryNotNeeded");

        // Recovery takes the same lock as an update, so neither runs while the other holds it.
        using var updateLock = TryAcquireLock(root);
        if (updateLock is null)
            return Refused("UpdateRecoveryBusy");

        UpdateJournal? journal;
        try
        {
            journal = JsonSerializer.Deserialize<UpdateJournal>(File.ReadAllText(journalPath), JsonOptions);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return Refused("UpdateRecoveryFailed", exception.Message);
        }

        // A null journal or a missing Files list fails; an empty list passes and its rollback
        // touches nothing.
        if (journal?.Files is null)
            return Refused("UpdateRecoveryFailed", "The update journal is empty.");

        var backupRoot = BackupRoot(root, profile);
        // An installed journal is never rolled back; only its version report is retried, with no
        // cancellation.
        if (journal.Installed)
            return await ReportAndFinishAsync(journalPath, backupRoot, journal, reportInstalledVersion, "UpdateRecoveryCompleted", CancellationToken.None)
                .ConfigureAwait(false);

        if (!RollBack(root, journal, backupRoot))
            return Refused("UpdateRecoveryFailed", "Backups of the interrupted update could not be restored.");

        DeleteTransaction(journalPath, backupRoot);
        return new GameUpdateResult(true, true, false, "UpdateRecoveryRolledBack", journal.Version);
    }

    private static async Task<GameUpdateResult> ReportAndFinishAsync(
        string journalPath,
        string backupRoot,
        UpdateJournal journal,
        Func<string, CancellationToken, Task<InstalledVersionReportResult>> reportInstalledVersion,
        string completedKey,
        CancellationToken cancellationToken)
    {
        InstalledVersionReportResult report;
        try
        {
            // A thrown exception, cancellation included, becomes a failed report, which keeps the
            // journal for the next recovery.
            report = await reportInstalledVersion(journal.Version, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            report = new InstalledVersionReportResult(false, 0, exception.Message);
        }

        // The journal stays until the server has the version, so the next recovery reports again.
        if (!report.Success)
            return new GameUpdateResult(false, true, true, "UpdateVersionReportPending", journal.Version,
                $"Installed version report failed (http={report.StatusCode}, code={report.ErrorCode}).");

        DeleteTransaction(journalPath, backupRoot);
        return new GameUpdateResult(true, true, false, completedKey, journal.Version);
    }

    /// <summary>
    /// Created files are removed and replaced ones restored from their backups; false when any
    /// of them fails.
    /// </summary>
    private static bool RollBack(string root, UpdateJournal journal, string backupRoot)
    {
        // Every entry is tried even after one fails, so as many files as possible are restored
        // before false is returned.
        var restored = true;
        foreach (var entry in journal.Files)
        {
            try
            {
                var target = SignedManifestVerifier.ResolveContainedPath(root, entry.Path);
                // File.Delete does not throw for a missing file, so a created file the install
                // never wrote does not fail rollback.
                if (entry.Created)
                    File.Delete(target);
                else
                    File.Copy(SignedManifestVerifier.ResolveContainedPath(backupRoot, entry.Path), target, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                restored = false;
            }
        }

        return restored;
    }

    /// <summary>
    /// FileShare.None makes a second launcher on the same install fail with IOException while this
    /// stream is open.
    /// </summary>
    private static FileStream? TryAcquireLock(string root)
    {
        var stateDirectory = Path.Combine(root, StateDirectoryName);
        Directory.CreateDirectory(stateDirectory);
        try
        {
            // OpenOrCreate leaves an existing lock file in place; exclusivity comes from the share
            // mode, not from whether the file exists.
            return new FileStream(Path.Combine(stateDirectory, LockFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static void WriteJournal(string journalPath, UpdateJournal journal)
        => File.WriteAllText(journalPath, JsonSerializer.Serialize(journal, JsonOptions));

    private static void DeleteTransaction(string journalPath, string backupRoot)
    {
        // Backups are deleted before the journal and errors are swallowed, so a journal that could
        // not be deleted stays for recovery to find.
        try
        {
            if (Directory.Exists(backupRoot))
                Directory.Delete(backupRoot, recursive: true);
            File.Delete(journalPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string JournalPath(string root, GameProfile profile)
        => Path.Combine(root, StateDirectoryName, JournalPrefix + profile.GameCode + ".json");

    private static string BackupRoot(string root, GameProfile profile)
        => Path.Combine(root, StateDirectoryName, "update-backup-" + profile.GameCode);

    /// <summary>
    /// A refusal carries no version and puts the diagnostic text in the last field.
    /// </summary>
    private static GameUpdateResult Refused(string messageKey, string? diagnostic = null)
        => new(false, false, false, messageKey, null, diagnostic);

    public void Dispose() => _installService.Dispose();

    private sealed record UpdateJournal(string GameCode, string Version, bool Installed, List<JournalEntry> Files);

    private sealed record JournalEntry(string Path, bool Created);
}
