/*
 * Applies a staged update to an installed application folder from the command line. Main parses
 * the arguments with UpdaterParameters.Parse and opens an UpdaterLogger that writes under the
 * target's .rensavia-update folder. It then hands control to UpdaterEngine.Execute, whose integer
 * result becomes the process exit code. Execute waits for the launcher, normalizes and contains
 * the paths, takes a lock file, backs up each target file a staged file will replace, copies,
 * verifies size and SHA-256, then cleans staging and restarts the launcher, rolling back from the
 * backups when copying or verification fails. The updater's own executable is never overwritten in
 * place; a detached cmd script moves the new copy in after this process exits.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RensaviaUpdater
{
    /// <summary>
    /// Holds the entry point and the exit codes returned to whatever started the updater; every
    /// return in Main and UpdaterEngine.Execute yields one of these constants.
    /// </summary>
    public static class Program
    {
        // Exit Codes
        public const int ExitSuccess = 0;
        public const int ExitParameterError = 1;
        public const int ExitConcurrencyError = 2;
        public const int ExitSecurityError = 3;
        public const int ExitLauncherWaitTimeout = 4;
        /// <summary>
        /// Codes 5 and 6 tell whether PerformRollback restored every backed-up file; the
        /// backup-phase failure path also returns 5.
        /// </summary>
        public const int ExitUpdateFailedRollbackSuccess = 5;
        public const int ExitUpdateFailedRollbackFailed = 6;
        public const int ExitGeneralError = 7;

        /// <summary>
        /// The logger is declared outside the try so the outer catch can still write to it when the
        /// exception comes after logging started; before that point the error goes to the console
        /// only.
        /// </summary>
        public static int Main(string[] args)
        {
            UpdaterLogger? logger = null;
            try
            {
                // 1. Parse command line arguments
                var parseResult = UpdaterParameters.Parse(args);
                // Both are checked so a failed parse, which always returns null Parameters, can
                // never reach the engine.
                if (!parseResult.Success || parseResult.Parameters == null)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine($"[ERROR] Parametre hatasi: {parseResult.Error}");
                    Console.ResetColor();
                    PrintUsage();
                    return ExitParameterError;
                }

                var parameters = parseResult.Parameters;

                // 2. Setup Logging
                string logDir = Path.Combine(parameters.TargetDir, ".rensavia-update");
                // A failure to create the log folder (for example, access denied) is reported as a
                // security error before any logger exists.
                try
                {
                    // A missing target is not created here; the engine refuses it, and the log
                    // then reaches the console only.
                    if (Directory.Exists(parameters.TargetDir) && !Directory.Exists(logDir))
                    {
                        Directory.CreateDirectory(logDir);
                    }
                }
                catch (Exception dirEx)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine($"[ERROR] Erisim izni hatasi: Log dizini olusturulamadi ({logDir}): {dirEx.Message}");
                    Console.ResetColor();
                    return ExitSecurityError;
                }

                string logFilePath = Path.Combine(logDir, "updater.log");
                logger = new UpdaterLogger(logFilePath);
                logger.LogInfo("=== RensaviaUpdater Baslatildi ===");
                // The arguments are joined with single spaces and no quoting, so a path containing
                // spaces appears split in the log.
                logger.LogInfo($"Komut Satiri: {string.Join(" ", args)}");
                logger.LogInfo($"TargetDir: {parameters.TargetDir}");
                logger.LogInfo($"StagedDir: {parameters.StagedDir}");
                logger.LogInfo($"RestartExe: {parameters.RestartExe}");
                if (parameters.LauncherPid.HasValue)
                {
                    logger.LogInfo($"LauncherPid: {parameters.LauncherPid.Value}");
                }

                // 3. Execute update process
                var engine = new UpdaterEngine(logger);
                // Execute handles its own failures and returns one of the Program exit codes; only
                // exceptions it does not catch reach the outer handler below.
                int exitCode = engine.Execute(parameters);

                logger.LogInfo($"RensaviaUpdater sonlandi. Cikis Kodu: {exitCode}");
                return exitCode;
            }
            catch (Exception ex)
            {
                // The whole exception is interpolated, so the log gets its type, message and stack
                // trace.
                string errorMessage = $"Beklenmeyen genel hata: {ex}";
                if (logger != null)
                {
                    logger.LogError(errorMessage);
                }
                else
                {
                    Console.WriteLine($"[CRITICAL ERROR] {ex}");
                }
                return ExitGeneralError;
            }
        }

        /// <summary>
        /// Printed only after a parse failure; it documents the five options, which are the same
        /// set Parse accepts.
        /// </summary>
        private static void PrintUsage()
        {
            Console.WriteLine();
            Console.WriteLine("Kullanim:");
            Console.WriteLine("  RensaviaUpdater.exe --launcher-pid <PID> --target-dir <YOL> --staged-dir <YOL> --restart-exe <YOL> [--no-restart]");
            Console.WriteLine();
            Console.WriteLine("Parametreler:");
            Console.WriteLine("  --launcher-pid  : Kapanmasi beklenecek Launcher process ID (istege bagli eger calismiyorsa)");
            Console.WriteLine("  --target-dir    : Guncellenecek uygulamanin kurulu oldugu hedef ana klasor");
            Console.WriteLine("  --staged-dir    : Yeni surum dosyalarinin bulundugu staging klasoru (target-dir altinda olmali)");
            Console.WriteLine("  --restart-exe   : Islem basarili oldugunda calistirilacak exe (target-dir altinda olmali)");
            Console.WriteLine("  --no-restart    : Test amacli; basarili guncelleme sonrasi uygulamayi baslatmaz");
        }
    }

    /// <summary>
    /// Path properties default to empty rather than null so Parse can test them with
    /// IsNullOrWhiteSpace after the loop; LauncherPid stays null when the option is absent, which
    /// makes Execute skip the wait.
    /// </summary>
    public sealed class UpdaterParameters
    {
        public int? LauncherPid { get; set; }
        public string TargetDir { get; set; } = string.Empty;
        public string StagedDir { get; set; } = string.Empty;
        public string RestartExe { get; set; } = string.Empty;
        public bool NoRestart { get; set; }

        /// <summary>
        /// Walks args once, matching options case-insensitively, and each value-taking option
        /// consumes the next element through args[++i]. The first malformed or unknown argument
        /// ends parsing with an error, and a repeated option overwrites the earlier value. Example:
        /// "--target-dir C:\App --no-restart" sets TargetDir and NoRestart, then fails because
        /// --staged-dir is missing.
        /// </summary>
        public static (bool Success, UpdaterParameters? Parameters, string? Error) Parse(string[] args)
        {
            var p = new UpdaterParameters();

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg.Equals("--launcher-pid", StringComparison.OrdinalIgnoreCase))
                {
                    // Checked before args[++i] so a trailing option with no value returns an error
                    // instead of throwing IndexOutOfRangeException.
                    if (i + 1 >= args.Length)
                        return (false, null, "--launcher-pid degeri eksik.");
                    // Zero and negative PIDs are rejected; a non-numeric value such as "abc" fails
                    // TryParse and gets the same message.
                    if (!int.TryParse(args[++i], out int pid) || pid <= 0)
                        return (false, null, "--launcher-pid pozitif bir sayi olmalidir.");
                    p.LauncherPid = pid;
                }
                else if (arg.Equals("--target-dir", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length)
                        return (false, null, "--target-dir degeri eksik.");
                    p.TargetDir = args[++i];
                }
                else if (arg.Equals("--staged-dir", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length)
                        return (false, null, "--staged-dir degeri eksik.");
                    p.StagedDir = args[++i];
                }
                else if (arg.Equals("--restart-exe", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length)
                        return (false, null, "--restart-exe degeri eksik.");
                    p.RestartExe = args[++i];
                }
                else if (arg.Equals("--no-restart", StringComparison.OrdinalIgnoreCase))
                {
                    p.NoRestart = true;
                }
                else
                {
                    return (false, null, $"Bilinmeyen parametre: '{arg}'");
                }
            }

            // Required options are checked only after the loop, so their order on the command line
            // does not matter; LauncherPid and NoRestart stay optional.
            if (string.IsNullOrWhiteSpace(p.TargetDir))
                return (false, null, "--target-dir parametresi zorunludur.");
            if (string.IsNullOrWhiteSpace(p.StagedDir))
                return (false, null, "--staged-dir parametresi zorunludur.");
            if (string.IsNullOrWhiteSpace(p.RestartExe))
                return (false, null, "--restart-exe parametresi zorunludur.");

            return (true, p, null);
        }
    }

    /// <summary>
    /// Each message gets a millisecond timestamp and a level tag, goes to the console in a color
    /// chosen by level, and is appended to one UTF-8 file that is opened and closed for every
    /// message.
    /// </summary>
    public sealed class UpdaterLogger
    {
        private readonly string _logFilePath;
        /// <summary>
        /// Serializes color changes and file appends so concurrent calls cannot interleave lines or
        /// leave the console in another call's color.
        /// </summary>
        private readonly object _lock = new();

        public UpdaterLogger(string logFilePath)
        {
            _logFilePath = logFilePath;
        }

        public void LogInfo(string message) => Log("INFO", message);
        public void LogWarning(string message) => Log("WARN", message);
        public void LogError(string message) => Log("ERROR", message);

        private void Log(string level, string message)
        {
            // Local time is used here, while Execute names backup folders in UTC, so the two
            // timestamps can differ by the time-zone offset.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            string formatted = $"[{timestamp}] [{level}] {message}";

            lock (_lock)
            {
                // Any console or file failure is swallowed, so logging never throws into its
                // caller; when the log folder is missing only the file copy of the line is lost.
                try
                {
                    // Console Output
                    if (level == "ERROR")
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(formatted);
                        Console.ResetColor();
                    }
                    else if (level == "WARN")
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine(formatted);
                        Console.ResetColor();
                    }
                    else
                    {
                        Console.WriteLine(formatted);
                    }

                    // File Output
                    File.AppendAllText(_logFilePath, formatted + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Static path checks run by the engine before it touches files: normalization to absolute
    /// form, containment under a root, and rejection of relative paths that climb out or name
    /// Windows reserved devices.
    /// </summary>
    public static class UpdaterSecurity
    {
        /// <summary>
        /// Matches one path segment that is a reserved device name, with or without any extension,
        /// such as "nul", "COM3" or "aux.txt"; "COM0" and "CONSOLE" do not match.
        /// </summary>
        private static readonly Regex ReservedDeviceNamePattern = new Regex(@"^(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\..*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Resolves the path against the current directory, then drops a trailing separator so
        /// "C:\App\" and "C:\App" come out equal; a bare root such as "C:\" keeps its separator,
        /// because TrimEndingDirectorySeparator leaves roots intact.
        /// </summary>
        public static string NormalizeDirectory(string dirPath, string paramName)
        {
            if (string.IsNullOrWhiteSpace(dirPath))
                throw new ArgumentException($"Dizin yolu bos olamaz: {paramName}");

            string fullPath = Path.GetFullPath(dirPath);
            fullPath = Path.TrimEndingDirectorySeparator(fullPath);
            ValidateNoReservedDeviceNames(fullPath, paramName);
            return fullPath;
        }

        /// <summary>
        /// Same as NormalizeDirectory but without trimming, since a file path has no trailing
        /// separator to remove.
        /// </summary>
        public static string NormalizeFile(string filePath, string paramName)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException($"Dosya yolu bos olamaz: {paramName}");

            string fullPath = Path.GetFullPath(filePath);
            ValidateNoReservedDeviceNames(fullPath, paramName);
            return fullPath;
        }

        /// <summary>
        /// The root gets a trailing separator before the prefix test, so for root "C:\App" a
        /// sibling such as "C:\AppOld\x" fails. The comparison ignores case as Windows paths do,
        /// and a target equal to the root itself fails because it lacks the separator. A failure
        /// throws UnauthorizedAccessException; success returns nothing.
        /// </summary>
        public static void ValidateContainedPath(string rootDir, string targetPath, string paramName)
        {
            string normRoot = NormalizeDirectory(rootDir, "Root");
            if (!normRoot.EndsWith(Path.DirectorySeparatorChar)) normRoot += Path.DirectorySeparatorChar;

            // The target is only made absolute here; it is not scanned for device names.
            string normTarget = Path.GetFullPath(targetPath);

            if (!normTarget.StartsWith(normRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException($"Guvenlik Ihiali: '{paramName}' ({normTarget}) hedef kok dizinin ({normRoot}) disinda yer alamaz!");
            }
        }

        /// <summary>
        /// Applied to each path computed relative to staging. It rejects rooted forms, any "." or
        /// ".." segment and reserved device segments: "bin\..\x.dll" fails on "..", while
        /// "bin\x.dll" passes. Empty segments from doubled separators are kept by Split and
        /// accepted.
        /// </summary>
        public static void ValidateRelativePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                throw new InvalidOperationException("Goreli yol bos olamaz.");

            if (Path.IsPathRooted(relativePath) || relativePath.StartsWith("\\") || relativePath.StartsWith("/"))
                throw new InvalidOperationException($"Mutlak veya kok bagimli yol kabul edilmez: {relativePath}");

            var parts = relativePath.Split(new[] { '/', '\\' });
            foreach (var part in parts)
            {
                if (part == ".." || part == ".")
                    throw new InvalidOperationException($"Dizin asimi tespit edildi ('{part}'): {relativePath}");

                if (ReservedDeviceNamePattern.IsMatch(part))
                    throw new InvalidOperationException($"Windows ozel aygit ismi kullanilamaz ('{part}'): {relativePath}");
            }
        }

        /// <summary>
        /// Used on absolute paths, so the empty segments from leading separators are dropped, and a
        /// drive segment such as "C:" never matches the pattern.
        /// </summary>
        private static void ValidateNoReservedDeviceNames(string path, string paramName)
        {
            var parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                if (ReservedDeviceNamePattern.IsMatch(part))
                    throw new UnauthorizedAccessException($"Yol icinde Windows ozel aygit ismi tespit edildi ({paramName}): {part}");
            }
        }
    }

    /// <summary>
    /// Runs a whole update as one call to Execute; the private helpers below are called only from
    /// Execute.
    /// </summary>
    public sealed class UpdaterEngine
    {
        private readonly UpdaterLogger _logger;

        public UpdaterEngine(UpdaterLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Steps run in a fixed order, and each one returns early with its own exit code: wait,
        /// validate, lock, back up, copy, verify, clean staging, schedule the self-update, release
        /// the lock, restart. The backup, copy and verify loops each recompute relPath and the
        /// target path from the same stagedFiles array, so they visit files in the same order and
        /// skip the same self entry.
        /// </summary>
        public int Execute(UpdaterParameters parameters)
        {
            // WAIT LAUNCHER EXIT
            if (parameters.LauncherPid.HasValue)
            {
                _logger.LogInfo($"Launcher process kapanmasi bekleniyor (PID: {parameters.LauncherPid.Value})...");
                // The 30-second limit is fixed here, and WaitForProcessExit also reports true for
                // a PID that is no longer running.
                bool exited = WaitForProcessExit(parameters.LauncherPid.Value, TimeSpan.FromSeconds(30));
                if (!exited)
                {
                    _logger.LogError($"Launcher process belirtilen surede (30s) kapanmadi! (PID: {parameters.LauncherPid.Value}). Guncelleme iptal edildi.");
                    return Program.ExitLauncherWaitTimeout;
                }
                _logger.LogInfo("Launcher process kapandi veya zaten sonlanmisti.");
            }

            // SECURITY & PATH NORMALIZATION
            string normTarget;
            string normStaged;
            string normRestart;
            try
            {
                // Normalization throws ArgumentException for blank input or
                // UnauthorizedAccessException for a device-name segment; the catch below maps
                // both, and any containment failure, to a security error.
                normTarget = UpdaterSecurity.NormalizeDirectory(parameters.TargetDir, "--target-dir");
                normStaged = UpdaterSecurity.NormalizeDirectory(parameters.StagedDir, "--staged-dir");
                normRestart = UpdaterSecurity.NormalizeFile(parameters.RestartExe, "--restart-exe");

                if (!Directory.Exists(normTarget))
                {
                    _logger.LogError($"Erisim izni hatasi: Hedef dizin mevcut degil: {normTarget}");
                    return Program.ExitSecurityError;
                }
                if (!Directory.Exists(normStaged))
                {
                    _logger.LogError($"Erisim izni hatasi: Staging dizini mevcut degil: {normStaged}");
                    return Program.ExitSecurityError;
                }

                // The staging folder and the restart executable must both lie strictly inside the
                // target, so a staging folder equal to the target fails.
                UpdaterSecurity.ValidateContainedPath(normTarget, normStaged, "StagedDir");
                UpdaterSecurity.ValidateContainedPath(normTarget, normRestart, "RestartExe");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Guvenlik kontrolu basarisiz: {ex.Message}");
                return Program.ExitSecurityError;
            }

            // FILE LOCK (Single-Instance)
            string lockFilePath = Path.Combine(normTarget, ".updater.lock");
            FileStream? lockStream = null;
            try
            {
                // FileShare.None makes a second open fail with IOException while another process
                // holds the file, which is the single-instance test. The stream stays open for the
                // whole update and is disposed either just before the restart or in the finally.
                lockStream = new FileStream(lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex)
            {
                _logger.LogError($"Ayni hedefte baska bir Updater ornegi calisiyor! (.updater.lock kilitli): {ex.Message}");
                return Program.ExitConcurrencyError;
            }
            catch (Exception ex)
            {
                // IOException is caught first, so only non-IO failures such as
                // UnauthorizedAccessException land here as a security error.
                _logger.LogError($"Erisim izni hatasi: Kilit dosyasi acilamadi: {ex.Message}");
                return Program.ExitSecurityError;
            }

            // Ensure lock is released at the end
            string backupDir = Path.Combine(normTarget, ".rensavia-update", $"backup_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}");
            var backedUpFiles = new List<string>();
            var createdFiles = new List<string>();
            // backupMap maps each existing target file to its backup copy, and createdFiles lists
            // targets that did not exist; PerformRollback undoes the update from these two alone.
            // Keys ignore case, as Windows paths do.
            var backupMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Scan staged files
                var stagedFiles = Directory.GetFiles(normStaged, "*", SearchOption.AllDirectories);
                // An empty staging folder counts as success and also skips the restart; the
                // finally still releases the lock.
                if (stagedFiles.Length == 0)
                {
                    _logger.LogWarning("Staging klasorunde aktarilacak dosya bulunamadi.");
                    return Program.ExitSuccess;
                }

                _logger.LogInfo($"Staging klasorunde {stagedFiles.Length} adet dosya tespit edildi. Yedekleme baslatiliyor...");

                // Create Backup Folder
                try
                {
                    // Nothing in the target is written during this phase, so the rollback called
                    // from its catch restores copies of files that are still unchanged, and this
                    // path returns code 5.
                    if (!Directory.Exists(backupDir))
                    {
                        Directory.CreateDirectory(backupDir);
                    }

                    foreach (var stagedFile in stagedFiles)
                    {
                        string relPath = Path.GetRelativePath(normStaged, stagedFile);
                        // Runs before any target path is built, so one bad staged name aborts the
                        // whole update before copying starts.
                        UpdaterSecurity.ValidateRelativePath(relPath);

                        // The updater's own executable at the staging root is left for
                        // ScheduleUpdaterSelfUpdate, because this running process cannot overwrite
                        // its own file.
                        if (IsUpdaterSelf(relPath))
                        {
                            _logger.LogInfo($"Ertelendi (kendi calisan dosyasi): {relPath}");
                            continue;
                        }

                        string targetFile = Path.Combine(normTarget, relPath);
                        // A second containment check on the combined absolute path, on top of the
                        // relative-path check above.
                        UpdaterSecurity.ValidateContainedPath(normTarget, targetFile, "DestinationFile");

                        if (File.Exists(targetFile))
                        {
                            // File exists, backup it
                            string backupFile = Path.Combine(backupDir, relPath);
                            // The backup mirrors relPath under backupDir: "bin\a.dll" is copied to
                            // backupDir\bin\a.dll.
                            string backupSubDir = Path.GetDirectoryName(backupFile);
                            if (!string.IsNullOrEmpty(backupSubDir) && !Directory.Exists(backupSubDir))
                            {
                                Directory.CreateDirectory(backupSubDir);
                            }

                            File.Copy(targetFile, backupFile, overwrite: true);
                            backupMap[targetFile] = backupFile;
                            backedUpFiles.Add(targetFile);
                            _logger.LogInfo($"Yedeklendi: {relPath}");
                        }
                        else
                        {
                            // New file, track for rollback removal
                            createdFiles.Add(targetFile);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Yedekleme hatasi olustu: {ex.Message}");
                    PerformRollback(normTarget, backupMap, createdFiles);
                    return Program.ExitUpdateFailedRollbackSuccess;
                }

                // COPY FILES TO TARGET
                _logger.LogInfo("Yeni dosyalar hedef klasore kopyalaniyor...");
                try
                {
                    foreach (var stagedFile in stagedFiles)
                    {
                        string relPath = Path.GetRelativePath(normStaged, stagedFile);
                        if (IsUpdaterSelf(relPath))
                        {
                            continue;
                        }

                        string targetFile = Path.Combine(normTarget, relPath);
                        // Rollback deletes files only, so any directories made here remain after a
                        // rollback.
                        string targetSubDir = Path.GetDirectoryName(targetFile);
                        if (!string.IsNullOrEmpty(targetSubDir) && !Directory.Exists(targetSubDir))
                        {
                            Directory.CreateDirectory(targetSubDir);
                        }

                        try
                        {
                            // overwrite: true replaces the existing target, whose previous content
                            // is already in backupDir.
                            File.Copy(stagedFile, targetFile, overwrite: true);
                            _logger.LogInfo($"Guncellendi: {relPath}");
                        }
                        catch (IOException) when (IsUpdaterSelf(relPath))
                        {
                            _logger.LogInfo($"Kendi calisan dosyasi oldugu icin ertelendi: {relPath}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure partway through the loop leaves some files updated; the rollback
                    // result then decides between codes 5 and 6.
                    _logger.LogError($"Dosya tasima hatasi olustu: {ex.Message}");
                    return PerformRollback(normTarget, backupMap, createdFiles) ? Program.ExitUpdateFailedRollbackSuccess : Program.ExitUpdateFailedRollbackFailed;
                }

                // VERIFY COPIED FILES (Size & Hash)
                _logger.LogInfo("Guncellenen dosyalar dogrulaniyor (Boyut ve Hash)...");
                try
                {
                    foreach (var stagedFile in stagedFiles)
                    {
                        string relPath = Path.GetRelativePath(normStaged, stagedFile);
                        if (IsUpdaterSelf(relPath))
                        {
                            continue;
                        }

                        string targetFile = Path.Combine(normTarget, relPath);

                        // Verification re-reads both files from disk, and a missing target throws
                        // into the same rollback path as a mismatch.
                        if (!File.Exists(targetFile))
                        {
                            throw new FileNotFoundException($"Hedef dosya bulunamadi: {relPath}");
                        }

                        var stagedInfo = new FileInfo(stagedFile);
                        var targetInfo = new FileInfo(targetFile);

                        // Lengths are compared first so two files that already differ are not
                        // hashed.
                        if (stagedInfo.Length != targetInfo.Length)
                        {
                            throw new InvalidDataException($"Dosya boyutu uyusmuyor: {relPath} (Staged={stagedInfo.Length}, Dest={targetInfo.Length})");
                        }

                        string stagedHash = CalculateSha256(stagedFile);
                        string targetHash = CalculateSha256(targetFile);

                        // CalculateSha256 always returns lowercase hex, so both strings share a
                        // case before this comparison.
                        if (!string.Equals(stagedHash, targetHash, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException($"SHA-256 hash uyusmuyor: {relPath}");
                        }

                        // Only the first 12 hex characters (48 bits) of the hash are logged.
                        _logger.LogInfo($"Dogrulandi: {relPath} (Hash: {targetHash.Substring(0, 12)}...)");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Dogrulama hatasi olustu: {ex.Message}");
                    return PerformRollback(normTarget, backupMap, createdFiles) ? Program.ExitUpdateFailedRollbackSuccess : Program.ExitUpdateFailedRollbackFailed;
                }

                // COMMIT / CLEANUP
                _logger.LogInfo("Guncelleme basariyla dogrulandi. Staging temizleniyor...");
                // Cleanup runs after verification, so its failures never undo the update: each
                // File.Delete error is swallowed and the loop moves on. Only files are deleted;
                // the staging directories remain.
                try
                {
                    // Try to delete staging files (locked .exe will fail and be ignored, or can be cleaned later)
                    foreach (var stagedFile in stagedFiles)
                    {
                        // The staged updater is kept because ScheduleUpdaterSelfUpdate, called
                        // next, copies from it, and its script deletes it after a successful move.
                        if (IsUpdaterSelf(Path.GetRelativePath(normStaged, stagedFile)))
                        {
                            continue;
                        }
                        try { File.Delete(stagedFile); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"Staging temizleme uyarisi: {ex.Message}");
                }

                // A failed self-update only logs a warning; the exit code stays success, since the
                // application files are already verified.
                if (!ScheduleUpdaterSelfUpdate(normTarget, normStaged, stagedFiles))
                {
                    _logger.LogWarning("Updater kendini guncelleme adimi basarisiz oldu; eski RensaviaUpdater korunuyor.");
                }

                // Release lock and delete lock file before restarting exe to prevent false occupancy in relaunched app
                if (lockStream != null)
                {
                    // Disposing frees the FileShare.None handle, and setting null stops the
                    // finally from disposing and deleting a second time.
                    lockStream.Dispose();
                    lockStream = null;
                    // Deleting the file after releasing it lets the next run start with a fresh
                    // OpenOrCreate.
                    try { File.Delete(lockFilePath); } catch { }
                }

                if (!parameters.NoRestart)
                {
                    _logger.LogInfo($"Yeni Launcher baslatiliyor: {normRestart}...");
                    try
                    {
                        // UseShellExecute false starts the executable directly, and the working
                        // directory is the target, so the relaunched app resolves relative paths
                        // from its install folder.
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = normRestart,
                            WorkingDirectory = normTarget,
                            UseShellExecute = false
                        };
                        // The new process is not awaited, so the updater goes on to exit while the
                        // launcher runs.
                        var process = Process.Start(startInfo);
                        _logger.LogInfo($"Launcher yeniden baslatma sonucu: BASARILI (PID: {process?.Id})");
                    }
                    catch (Exception ex)
                    {
                        // This is reached after the files were updated and verified, and no
                        // rollback happens here.
                        _logger.LogError($"Launcher yeniden baslatma sonucu: BASARISIZ: {ex.Message}");
                        return Program.ExitGeneralError;
                    }
                }
                else
                {
                    _logger.LogInfo("NoRestart parametresi aktif: Launcher yeniden baslatilmadi.");
                }

                _logger.LogInfo("=== Guncelleme Islemi Basariyla Tamamlandi ===");
                return Program.ExitSuccess;
            }
            finally
            {
                // Runs on every return inside the try, including the early success and the
                // rollback paths; lockStream is non-null here only when the explicit release above
                // was not reached.
                if (lockStream != null)
                {
                    lockStream.Dispose();
                    try { File.Delete(lockFilePath); } catch { }
                }
            }
        }

        /// <summary>
        /// Matches only at the staging root. "sub\RensaviaUpdater.exe" is treated as an ordinary
        /// file.
        /// </summary>
        private static bool IsUpdaterSelf(string relativePath)
            => string.Equals(relativePath, "RensaviaUpdater.exe", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns true when there is nothing to schedule or the script process started, and false
        /// on any exception or a null process. It copies the staged executable to a ".new.exe"
        /// beside the running one, writes a batch script under .rensavia-update and starts it
        /// hidden through cmd.exe without waiting.
        /// </summary>
        private bool ScheduleUpdaterSelfUpdate(string targetDir, string stagedDir, string[] stagedFiles)
        {
            string? stagedSelf = null;
            // Takes the first staged file whose relative path is the updater's name at the staging
            // root, with the same case-insensitive test as IsUpdaterSelf.
            foreach (var stagedFile in stagedFiles)
            {
                if (IsUpdaterSelf(Path.GetRelativePath(stagedDir, stagedFile)))
                {
                    stagedSelf = stagedFile;
                    break;
                }
            }

            if (stagedSelf == null)
            {
                return true;
            }

            string targetSelf = Path.Combine(targetDir, "RensaviaUpdater.exe");
            string newSelf = Path.Combine(targetDir, "RensaviaUpdater.new.exe");
            // The script goes in the log folder, which exists only if Main created it; otherwise
            // WriteAllText throws into the catch and the method returns false.
            string scriptPath = Path.Combine(targetDir, ".rensavia-update", "apply-updater.cmd");

            try
            {
                UpdaterSecurity.ValidateContainedPath(targetDir, newSelf, "NewUpdater");
                // The new updater is written beside the running one. The script later moves it
                // over RensaviaUpdater.exe.
                File.Copy(stagedSelf, newSelf, overwrite: true);

                // Retry loop: up to 240 attempts, about one second apart (ping delay)
                string script =
                    "@echo off\r\n" +
                    "chcp 65001>nul\r\n" +
                    "setlocal\r\n" +
                    "set /a _tries=0\r\n" +
                    ":wait\r\n" +
                    "move /Y \"" + newSelf + "\" \"" + targetSelf + "\" >nul 2>&1\r\n" +
                    "if not errorlevel 1 goto done\r\n" +
                    "set /a _tries+=1\r\n" +
                    "if %_tries% GEQ 240 goto giveup\r\n" +
                    "ping -n 2 127.0.0.1 >nul\r\n" +
                    "goto wait\r\n" +
                    ":done\r\n" +
                    "del /F /Q \"" + stagedSelf + "\" >nul 2>&1\r\n" +
                    "del /F /Q \"" + scriptPath + "\" >nul 2>&1\r\n" +
                    "exit /b 0\r\n" +
                    ":giveup\r\n" +
                    "rem Keep RensaviaUpdater.new.exe for launcher-side verified recovery; do not delete staged copy on failure.\r\n" +
                    "del /F /Q \"" + scriptPath + "\" >nul 2>&1\r\n" +
                    "exit /b 1\r\n";
                // Written as UTF-8 without a byte-order mark so cmd does not read a BOM as part of
                // the first line; "chcp 65001" in the script lets cmd read the embedded paths as
                // UTF-8. "if not errorlevel 1" means the move returned 0. The script deletes
                // itself whether it succeeds or gives up.
                File.WriteAllText(scriptPath, script, new UTF8Encoding(false));

                // With UseShellExecute false, CreateNoWindow runs cmd without a console window,
                // and /c makes cmd exit once the script ends.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"{scriptPath}\"",
                    WorkingDirectory = targetDir,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // The script is not awaited. Its move can only succeed once this process has
                // exited and released RensaviaUpdater.exe, which is why it retries.
                var process = Process.Start(startInfo);
                _logger.LogInfo($"Updater kendini guncelleme gorevi baslatildi (PID: {process?.Id}). Yeni updater: {newSelf}");
                // Process.Start can return null, which counts as a scheduling failure here.
                return process != null;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Updater kendini guncelleme planlanamadi: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Undoes the update in two passes: it deletes each recorded new file that exists, then
        /// copies each backup back over its target. Every file is tried even after an error, and
        /// any failure or missing backup clears fullSuccess, which Execute maps to code 6 instead
        /// of 5. Backups are copied, not moved, so backupDir stays intact.
        /// </summary>
        private bool PerformRollback(string targetDir, Dictionary<string, string> backupMap, List<string> createdFiles)
        {
            _logger.LogWarning("ROLLBACK (Geri Alma) islemi baslatiliyor...");
            bool fullSuccess = true;

            // 1. Delete created files
            foreach (var createdFile in createdFiles)
            {
                try
                {
                    if (File.Exists(createdFile))
                    {
                        File.Delete(createdFile);
                        _logger.LogInfo($"Rollback: Yeni olusturulan dosya silindi: {createdFile}");
                    }
                }
                catch (Exception ex)
                {
                    fullSuccess = false;
                    _logger.LogError($"Rollback sirasinda dosya silinemedi ({createdFile}): {ex.Message}");
                }
            }

            // 2. Restore backed up files
            foreach (var kvp in backupMap)
            {
                string targetFilePath = kvp.Key;
                string backupFilePath = kvp.Value;

                try
                {
                    // A backup missing from disk cannot be restored, so it counts as a failure
                    // rather than being skipped.
                    if (File.Exists(backupFilePath))
                    {
                        // Ensure target directory exists before restoring
                        string targetDirPath = Path.GetDirectoryName(targetFilePath);
                        if (!string.IsNullOrEmpty(targetDirPath) && !Directory.Exists(targetDirPath))
                        {
                            Directory.CreateDirectory(targetDirPath);
                        }

                        File.Copy(backupFilePath, targetFilePath, overwrite: true);
                        _logger.LogInfo($"Rollback: Eski dosya geri yuklendi: {targetFilePath}");
                    }
                    else
                    {
                        fullSuccess = false;
                        _logger.LogError($"Rollback hatasi: Yedek dosya bulunamadi: {backupFilePath}");
                    }
                }
                catch (Exception ex)
                {
                    fullSuccess = false;
                    _logger.LogError($"Rollback sirasinda dosya geri yuklenemedi ({targetFilePath}): {ex.Message}");
                }
            }

            if (fullSuccess)
            {
                _logger.LogInfo("Rollback sonucu: BASARILI. Sistem eski durumuna eksiksiz donduruldu. Yedekler korundu.");
            }
            else
            {
                _logger.LogError("Rollback sonucu: KRITIK HATA. Bazi dosyalar geri yuklenemedi! Yedek klasoru incelenmelidir.");
            }

            return fullSuccess;
        }

        /// <summary>
        /// Returns true when the process has exited or cannot be found, and false on timeout or any
        /// other error. The TimeSpan becomes whole milliseconds, so 30 seconds waits up to 30000
        /// ms.
        /// </summary>
        private static bool WaitForProcessExit(int pid, TimeSpan timeout)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                if (p.HasExited) return true;
                return p.WaitForExit((int)timeout.TotalMilliseconds);
            }
            catch (ArgumentException)
            {
                // Process not running
                return true;
            }
            catch (InvalidOperationException)
            {
                // Process already exited
                return true;
            }
            catch (Exception)
            {
                // Access denied or other failure
                return false;
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 rather than loading it whole and returns the digest as
        /// 64 lowercase hex characters; the file is opened read-only and closed when the method
        /// returns.
        /// </summary>
        private static string CalculateSha256(string filePath)
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            byte[] hash = sha256.ComputeHash(stream);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }
}
