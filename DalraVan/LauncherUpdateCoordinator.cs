/*
 * Prepares and runs an external updater for the launcher. It finds the updater executable and can
 * install a copy of it from a verified side file or from the staging folder. It copies update
 * files into <target>/.rensavia-update/staged, checking each relative path and any expected
 * SHA-256 hash. It then starts the updater with the target, staged and restart paths, and the
 * launcher PID the updater should wait on. Afterwards, the updater's exit code becomes a result
 * code and a localized message, and the tail of its log can be read from the same state folder.
 * All members are static, and the only shared field is a read-only compiled regex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DalraVan;

/// <summary>
/// Stateless helper class: every result is returned as a value or result record, and failures are
/// mostly reported through those records rather than thrown.
/// </summary>
internal static class LauncherUpdateCoordinator
{
    public const string UpdaterExecutableName = "RensaviaUpdater.exe";
    public const string LauncherExecutableName = "DalraVan.exe";
    /// <summary>
    /// Both the staging folder and the updater log live under this subfolder of the target
    /// directory, so its name appears in staging, permission checks and log reading.
    /// </summary>
    public const string StateDirectoryName = ".rensavia-update";
    public const string StagingDirectoryName = "staged";
    public const string LockFileName = ".updater.lock";
    public const string LogFileName = "updater.log";

    // Çıkış Kodları
    public const int ExitSuccess = 0;
    /// <summary>
    /// These exit codes are interpreted by MapExitCode after the updater process ends; 0 means
    /// success and the rest select a failure message.
    /// </summary>
    public const int ExitParameterError = 1;
    public const int ExitConcurrencyError = 2;
    public const int ExitSecurityError = 3;
    public const int ExitLauncherWaitTimeout = 4;
    public const int ExitUpdateFailedRollbackSuccess = 5;
    public const int ExitUpdateFailedRollbackFailed = 6;
    public const int ExitGeneralError = 7;

    /// <summary>
    /// Matches one path segment that is a reserved device name, with or without an extension:
    /// "nul.txt", "aux" and "COM3" match, while "CONSOLE" and "COM0" do not, because the name must
    /// end or be followed by a dot.
    /// </summary>
    private static readonly Regex ReservedDeviceNamePattern = new Regex(
        "^(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\..*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Prefers the running executable's directory and falls back to the app domain base directory
    /// when the process path is blank, has no directory part, or GetFullPath throws; the trailing
    /// separator is trimmed so results combine and compare uniformly.
    /// </summary>
    public static string ResolveLauncherDirectory()
    {
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath))
        {
            try
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(processPath));
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    return Path.TrimEndingDirectorySeparator(dir);
                }
            }
            catch
            {
                // Ignore and fallback
            }
        }

        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory));
    }

    /// <summary>
    /// Returns the first existing candidate as a full path, or null. An invalid customBaseDir
    /// throws from GetFullPath, because that call is outside any try block.
    /// </summary>
    public static string? ResolveUpdaterPath(string? customBaseDir = null)
    {
        var baseDir = !string.IsNullOrWhiteSpace(customBaseDir)
            ? Path.GetFullPath(customBaseDir)
            : ResolveLauncherDirectory();

        // 1. Beklenen nihai yerleşim
        var candidate = Path.Combine(baseDir, UpdaterExecutableName);
        // The normal installed location beside the launcher wins over any of the build-output
        // locations below.
        if (File.Exists(candidate))
        {
            return candidate;
        }

        // 2. Repo/publish debug-release çıktı yolları (üst dizinlerde arama)
        var testPaths = new[]
        {
            Path.Combine(baseDir, "..", "RensaviaUpdater", "publish", UpdaterExecutableName),
            Path.Combine(baseDir, "..", "..", "..", "..", "RensaviaUpdater", "publish", UpdaterExecutableName),
            Path.Combine(baseDir, "..", "..", "..", "..", "..", "RensaviaUpdater", "publish", UpdaterExecutableName)
        };

        // GetFullPath collapses the ".." segments. For example, base
        // C:\src\DalraVan\bin\Release\net8.0 gives
        // C:\src\RensaviaUpdater\publish\RensaviaUpdater.exe for the four-level candidate. Each
        // candidate has its own try, so one bad path does not end the search.
        foreach (var path in testPaths)
        {
            try
            {
                var fullPath = Path.GetFullPath(path);
                if (File.Exists(fullPath))
                {
                    return fullPath;
                }
            }
            catch
            {
                // Devam et
            }
        }

        return null;
    }

    /// <summary>
    /// Promotes RensaviaUpdater.new.exe to the final updater name only when its length equals a
    /// positive expectedSize and its hash equals expectedSha256, ignoring case. An already present
    /// final updater returns true without touching the side file. Any exception yields false.
    /// </summary>
    public static bool TryFinalizeNewUpdaterIfVerified(string baseDir, long expectedSize, string expectedSha256)
    {
        try
        {
            var dir = Path.GetFullPath(baseDir);
            var finalPath = Path.Combine(dir, UpdaterExecutableName);
            if (File.Exists(finalPath))
            {
                return true;
            }

            var newPath = Path.Combine(dir, "RensaviaUpdater.new.exe");
            if (!File.Exists(newPath))
            {
                return false;
            }

            var fi = new FileInfo(newPath);
            if (expectedSize <= 0 || fi.Length != expectedSize)
            {
                return false;
            }

            // A hex SHA-256 digest is exactly 64 characters, and CalculateSha256 returns
            // lower-case hex, so the comparison below is case-insensitive.
            if (string.IsNullOrWhiteSpace(expectedSha256) || expectedSha256.Length != 64)
            {
                return false;
            }

            var actualSha256 = CalculateSha256(newPath);
            if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Throws UnauthorizedAccessException if either path leaves dir or contains a
            // device-name segment; the outer catch turns that into false.
            ValidatePathSecurity(dir, finalPath, "UpdaterExe");
            ValidatePathSecurity(dir, newPath, "NewUpdater");

            // Copying to a GUID-named temp file in the same folder, then moving it, means the
            // final name only appears once a complete copy exists.
            var tempPath = finalPath + ".tmp." + Guid.NewGuid().ToString("N");
            File.Copy(newPath, tempPath, overwrite: false);
            try
            {
                File.Move(tempPath, finalPath);
            }
            catch
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                // File.Move throws if the final name appeared in the meantime. This fallback also
                // refuses to overwrite, so a second failure reaches the outer catch and returns
                // false.
                File.Copy(newPath, finalPath, overwrite: false);
            }

            // Removing the side file is best effort; the result depends only on whether the final
            // updater now exists.
            try { File.Delete(newPath); } catch { }

            return File.Exists(finalPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the whole file and returns 64 lower-case hex characters, the same format that the
    /// comparisons in this class expect.
    /// </summary>
    public static string CalculateSha256(string filePath)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var stream = System.IO.File.OpenRead(filePath);
        var hash = sha.ComputeHash(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Same output format as CalculateSha256; the token can cancel hashing mid-stream.
    /// </summary>
    public static async Task<string> CalculateSha256Async(string filePath, CancellationToken cancellationToken = default)
    {
        using var sha = SHA256.Create();
        await using var stream = File.OpenRead(filePath);
        var hash = await sha.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Copies the updater from the staging folder into the launcher directory when it is not there
    /// yet. This method does no size or hash check of its own, and PrepareStagingAreaAsync hashes
    /// only the entries that carry an expected hash.
    /// </summary>
    public static bool TryInstallVerifiedUpdaterFromStaged(string launcherDir, string stagedDirectory)
    {
        try
        {
            var dir = Path.GetFullPath(launcherDir);
            var staged = Path.GetFullPath(stagedDirectory);

            var stagedUpdaterPath = Path.Combine(staged, UpdaterExecutableName);
            var finalUpdaterPath = Path.Combine(dir, UpdaterExecutableName);

            if (!File.Exists(stagedUpdaterPath))
            {
                return false;
            }

            // A missing staged updater is checked first, so the result is false even if the final
            // updater already exists.
            if (File.Exists(finalUpdaterPath))
            {
                return true;
            }

            ValidatePathSecurity(dir, finalUpdaterPath, "UpdaterExe");
            ValidatePathSecurity(staged, stagedUpdaterPath, "StagedUpdater");

            var tempPath = finalUpdaterPath + ".tmp." + Guid.NewGuid().ToString("N");
            File.Copy(stagedUpdaterPath, tempPath, overwrite: false);
            try
            {
                File.Move(tempPath, finalUpdaterPath);
            }
            catch
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                File.Copy(stagedUpdaterPath, finalUpdaterPath, overwrite: false);
            }

            return File.Exists(finalUpdaterPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the given path or falls back to ResolveUpdaterPath. The result is true only for an
    /// existing, non-empty file whose name ends in .exe.
    /// </summary>
    public static bool CheckUpdaterAvailability(string? updaterPath = null)
    {
        var path = !string.IsNullOrWhiteSpace(updaterPath) ? updaterPath : ResolveUpdaterPath();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            var fi = new FileInfo(path);
            return fi.Length > 0 && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates the directory and its state subfolder when missing, and leaves them in place even on
    /// success. It then writes and deletes a GUID-named probe file there.
    /// </summary>
    public static LauncherWritePermissionResult CheckDirectoryWritePermission(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return new LauncherWritePermissionResult(false, "Dizin yolu bos.");
        }

        try
        {
            var fullPath = Path.GetFullPath(directoryPath);
            if (!Directory.Exists(fullPath))
            {
                Directory.CreateDirectory(fullPath);
            }

            // State dizini yazılabilirlik testi
            var stateDir = Path.Combine(fullPath, StateDirectoryName);
            if (!Directory.Exists(stateDir))
            {
                Directory.CreateDirectory(stateDir);
            }

            var testFile = Path.Combine(stateDir, $".perm_test_{Guid.NewGuid():N}.tmp");
            File.WriteAllText(testFile, "test", Encoding.UTF8);
            
            if (File.Exists(testFile))
            {
                File.Delete(testFile);
            }

            return new LauncherWritePermissionResult(true, null);
        }
        catch (UnauthorizedAccessException uex)
        {
            // Access denial gets its own message asking for administrator rights; every other I/O
            // error falls through to the generic message below.
            return new LauncherWritePermissionResult(false, $"Yonetici izni gereklidir (Erisim reddedildi): {uex.Message}");
        }
        catch (Exception ex)
        {
            return new LauncherWritePermissionResult(false, $"Yazma izni hatasi: {ex.Message}");
        }
    }

    /// <summary>
    /// Throws unless targetPath resolves strictly below rootDir. The root itself is rejected,
    /// because it lacks the appended separator.
    /// </summary>
    public static void ValidatePathSecurity(string rootDir, string targetPath, string paramName)
    {
        if (string.IsNullOrWhiteSpace(rootDir))
        {
            throw new ArgumentException("Kok dizin bos olamaz.", nameof(rootDir));
        }

        if (string.IsNullOrWhiteSpace(targetPath))
        {
            throw new ArgumentException("Hedef yol bos olamaz.", nameof(targetPath));
        }

        var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDir));
        // Appending the separator stops prefix tricks: root C:\app would otherwise accept
        // C:\app2\x.
        var rootWithSep = normalizedRoot + Path.DirectorySeparatorChar;
        var normalizedTarget = Path.GetFullPath(targetPath);

        // The device-name check runs on the whole normalized target, so a reserved segment
        // anywhere in the path is rejected, including segments of the root.
        ValidateNoReservedDeviceNames(normalizedTarget, paramName);

        if (!normalizedTarget.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException(
                $"Guvenlik Ihlali: '{paramName}' ({normalizedTarget}) hedef kok dizinin ({rootWithSep}) disinda yer alamaz!");
        }
    }

    /// <summary>
    /// Throws InvalidOperationException rather than UnauthorizedAccessException. Inside
    /// PrepareStagingAreaAsync, a bad relative path therefore reports LauncherUpdateStagingFailed,
    /// not LauncherUpdatePermissionDenied.
    /// </summary>
    public static void ValidateRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new InvalidOperationException("Goreli yol bos olamaz.");
        }

        if (Path.IsPathRooted(relativePath) || relativePath.StartsWith("\\") || relativePath.StartsWith("/"))
        {
            throw new InvalidOperationException($"Mutlak veya kok bagimli yol kabul edilmez: {relativePath}");
        }

        // The split keeps empty entries, which pass both checks. For example, "bin/../x" fails on
        // "..", "lib/nul.dll" fails on the device name, and "a//b" passes.
        var parts = relativePath.Split(new[] { '/', '\\' });
        foreach (var part in parts)
        {
            if (part == ".." || part == ".")
            {
                throw new InvalidOperationException($"Dizin asimi tespit edildi ('{part}'): {relativePath}");
            }

            if (ReservedDeviceNamePattern.IsMatch(part))
            {
                throw new InvalidOperationException($"Windows ozel aygit ismi kullanilamaz ('{part}'): {relativePath}");
            }
        }
    }

    /// <summary>
    /// Empty entries are dropped, so doubled separators and the separator after a drive letter
    /// produce no segment to test.
    /// </summary>
    private static void ValidateNoReservedDeviceNames(string path, string paramName)
    {
        var parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            if (ReservedDeviceNamePattern.IsMatch(part))
            {
                throw new UnauthorizedAccessException($"Yol icinde Windows ozel aygit ismi tespit edildi ({paramName}): {part}");
            }
        }
    }

    /// <summary>
    /// Rebuilds the staging folder from scratch, copies each source file to its relative path, and
    /// verifies hashes where given. On success it returns the staged folder and file count, which
    /// LaunchUpdater then receives as stagedDir.
    /// </summary>
    public static async Task<LauncherStagingResult> PrepareStagingAreaAsync(
        string targetDir,
        IReadOnlyList<LauncherUpdateStagedFile> files,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(targetDir))
        {
            return new LauncherStagingResult(false, string.Empty, 0, "LauncherUpdateInvalidPath", "Target directory is empty.");
        }

        var normalizedTarget = Path.GetFullPath(targetDir);
        var stagedDir = Path.Combine(normalizedTarget, StateDirectoryName, StagingDirectoryName);

        try
        {
            ValidatePathSecurity(normalizedTarget, stagedDir, "StagedDir");

            // Any previous staging content is deleted, so only the files from this call end up
            // staged.
            if (Directory.Exists(stagedDir))
            {
                Directory.Delete(stagedDir, recursive: true);
            }

            Directory.CreateDirectory(stagedDir);

            // With no files, the folder is still recreated empty, and the result is success with
            // code LauncherUpdateNotRequired.
            if (files == null || files.Count == 0)
            {
                return new LauncherStagingResult(true, stagedDir, 0, "LauncherUpdateNotRequired", null);
            }

            foreach (var file in files)
            {
                // A cancellation throws OperationCanceledException, which the general catch
                // reports as LauncherUpdateStagingFailed.
                cancellationToken.ThrowIfCancellationRequested();

                ValidateRelativePath(file.RelativePath);

                if (!File.Exists(file.SourceFilePath))
                {
                    // This early return leaves the files copied so far in the staging folder. Only
                    // a hash mismatch deletes the folder.
                    return new LauncherStagingResult(false, stagedDir, 0, "LauncherUpdateStagingFailed", $"Kaynak dosya bulunamadi: {file.SourceFilePath}");
                }

                var destinationFile = Path.Combine(stagedDir, file.RelativePath);
                // The relative path was already checked syntactically; this confirms that the
                // combined path still resolves below the staging folder.
                ValidatePathSecurity(stagedDir, destinationFile, "StagedDestinationFile");

                var destinationDir = Path.GetDirectoryName(destinationFile);
                if (!string.IsNullOrEmpty(destinationDir) && !Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                // File.Create overwrites, so a duplicate relative path keeps the last copy. The
                // using blocks close both streams before the file is reopened for hashing.
                await using (var srcStream = File.OpenRead(file.SourceFilePath))
                await using (var dstStream = File.Create(destinationFile))
                {
                    await srcStream.CopyToAsync(dstStream, cancellationToken).ConfigureAwait(false);
                }

                // Entries with no expected hash are copied without verification.
                if (!string.IsNullOrWhiteSpace(file.ExpectedSha256))
                {
                    var hash = await CalculateSha256Async(destinationFile, cancellationToken).ConfigureAwait(false);
                    if (!string.Equals(hash, file.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        try { Directory.Delete(stagedDir, recursive: true); } catch { }
                        return new LauncherStagingResult(false, stagedDir, 0, "LauncherUpdateHashMismatch", $"SHA-256 uyusmazligi ({file.RelativePath}): Beklenen={file.ExpectedSha256}, Hesaplanan={hash}");
                    }
                }
            }

            // The count reports the number of list entries, even when duplicate relative paths
            // wrote fewer distinct files.
            return new LauncherStagingResult(true, stagedDir, files.Count, "LauncherUpdateStarting", null);
        }
        catch (UnauthorizedAccessException uex)
        {
            // Both a containment failure from ValidatePathSecurity and an access error from the
            // file system end up here.
            return new LauncherStagingResult(false, stagedDir, 0, "LauncherUpdatePermissionDenied", uex.Message);
        }
        catch (Exception ex)
        {
            return new LauncherStagingResult(false, stagedDir, 0, "LauncherUpdateStagingFailed", ex.Message);
        }
    }

    /// <summary>
    /// Starts the updater without a window and returns its Process object, which is not disposed
    /// here. The caller can wait for the process to exit and pass the exit code to MapExitCode.
    /// </summary>
    public static LauncherUpdateLaunchResult LaunchUpdater(
        string updaterPath,
        string targetDir,
        string stagedDir,
        string restartExe,
        bool noRestart = false,
        int? launcherPid = default)
    {
        try
        {
            if (!File.Exists(updaterPath))
            {
                return new LauncherUpdateLaunchResult(false, null, null, "LauncherUpdaterMissing", $"Updater bulunamadi: {updaterPath}");
            }

            // A null launcherPid means the updater waits on this process. A value of zero or less
            // omits --launcher-pid entirely.
            var pidToWait = launcherPid ?? Environment.ProcessId;
            var normalizedTarget = Path.GetFullPath(targetDir);
            var normalizedStaged = Path.GetFullPath(stagedDir);
            var normalizedRestart = Path.GetFullPath(restartExe);

            // Both paths must lie strictly inside the target. The staging folder built by
            // PrepareStagingAreaAsync, <target>/.rensavia-update/staged, satisfies this.
            // updaterPath itself is not checked.
            ValidatePathSecurity(normalizedTarget, normalizedStaged, "StagedDir");
            ValidatePathSecurity(normalizedTarget, normalizedRestart, "RestartExe");

            var startInfo = new ProcessStartInfo
            {
                FileName = updaterPath,
                WorkingDirectory = normalizedTarget,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            if (pidToWait > 0)
            {
                startInfo.ArgumentList.Add("--launcher-pid");
                startInfo.ArgumentList.Add(pidToWait.ToString());
            }

            // ArgumentList passes each value as its own argument, so paths containing spaces need
            // no manual quoting.
            startInfo.ArgumentList.Add("--target-dir");
            startInfo.ArgumentList.Add(normalizedTarget);

            startInfo.ArgumentList.Add("--staged-dir");
            startInfo.ArgumentList.Add(normalizedStaged);

            startInfo.ArgumentList.Add("--restart-exe");
            startInfo.ArgumentList.Add(normalizedRestart);

            if (noRestart)
            {
                startInfo.ArgumentList.Add("--no-restart");
            }

            var process = Process.Start(startInfo);
            if (process == null)
            {
                return new LauncherUpdateLaunchResult(false, null, null, "LauncherUpdateFailed", "Updater islemi baslatilamadi.");
            }

            return new LauncherUpdateLaunchResult(true, process.Id, process, "LauncherUpdateStarting", null);
        }
        catch (UnauthorizedAccessException uex)
        {
            return new LauncherUpdateLaunchResult(false, null, null, "LauncherUpdatePermissionDenied", uex.Message);
        }
        catch (Exception ex)
        {
            return new LauncherUpdateLaunchResult(false, null, null, "LauncherUpdateFailed", ex.Message);
        }
    }

    /// <summary>
    /// Returns the last maxLines lines of the updater log, joined with the platform newline. A
    /// missing log or any read error yields null.
    /// </summary>
    public static string? ReadLatestLog(string targetDir, int maxLines = 40)
    {
        try
        {
            var logPath = Path.Combine(targetDir, StateDirectoryName, LogFileName);
            if (!File.Exists(logPath))
            {
                return null;
            }

            var allLines = File.ReadAllLines(logPath, Encoding.UTF8);
            if (allLines.Length <= maxLines)
            {
                return string.Join(Environment.NewLine, allLines);
            }

            var lastLines = new string[maxLines];
            Array.Copy(allLines, allLines.Length - maxLines, lastLines, 0, maxLines);
            return string.Join(Environment.NewLine, lastLines);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turkish text is used only for LauncherLanguage.Turkish, and English otherwise. Several exit
    /// codes share LauncherUpdateFailed, so only the message tells them apart. Exit code 7
    /// (ExitGeneralError) has no arm and maps through the default to "Unknown error (Code: 7).".
    /// </summary>
    public static (string Code, string Message) MapExitCode(int exitCode, LauncherLanguage language)
    {
        return exitCode switch
        {
            ExitSuccess => ("LauncherUpdateCompleted", language == LauncherLanguage.Turkish ? "Başlatıcı başarıyla güncellendi." : "Launcher updated successfully."),
            ExitParameterError => ("LauncherUpdateFailed", language == LauncherLanguage.Turkish ? "Güncelleyici parametre hatası." : "Updater parameter error."),
            ExitConcurrencyError => ("LauncherUpdateBusy", language == LauncherLanguage.Turkish ? "Başka bir güncelleme işlemi zaten çalışıyor." : "Another update instance is currently running."),
            ExitSecurityError => ("LauncherUpdateInvalidPath", language == LauncherLanguage.Turkish ? "Güvenlik veya dosya erişim hatası." : "Security or path access violation."),
            ExitLauncherWaitTimeout => ("LauncherUpdateFailed", language == LauncherLanguage.Turkish ? "Başlatıcı zamanında kapanmadı." : "Launcher process shutdown timed out."),
            ExitUpdateFailedRollbackSuccess => ("LauncherUpdateFailed", language == LauncherLanguage.Turkish ? "Güncelleme tamamlanamadı; eski sürüm geri yüklendi." : "Update failed; previous version was restored."),
            ExitUpdateFailedRollbackFailed => ("LauncherUpdateFailedRollbackFailed", language == LauncherLanguage.Turkish ? "Kritik hata: Güncelleme ve geri alma başarısız oldu." : "Critical error: Update and rollback both failed."),
            _ => ("LauncherUpdateFailed", language == LauncherLanguage.Turkish ? $"Bilinmeyen hata (Kod: {exitCode})." : $"Unknown error (Code: {exitCode}).")
        };
    }
}
