using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace DalraVan
{
    /// <summary>
    /// Detects the package execution environment (MSIX or unpackaged win-x64) using
    /// GetCurrentPackageFullName and resolves the game directory for that environment.
    /// </summary>
    public static class LauncherEnvironment
    {
        // ---------------------------------------------------------------------------
        // Win32 externs for environment detection
        // ---------------------------------------------------------------------------

        [DllImport("kernel32.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(
            ref int packageFullNameLength,
            StringBuilder? packageFullName);

        // ---------------------------------------------------------------------------
        // Win32 error constants
        // ---------------------------------------------------------------------------

        private const int ErrorSuccess = 0;
        private const int ErrorInsufficientBuffer = 122;
        /// <summary>
        /// Returned when the calling process has no package identity, which is how a loose-folder
        /// launch is recognized.
        /// </summary>
        private const int AppModelErrorNoPackage = 15700;
        private const int ErrorInvalidParameter = 87;

        // ---------------------------------------------------------------------------
        // Cached detection result (computed once, reused everywhere)
        // ---------------------------------------------------------------------------

        private static readonly Lazy<PackageExecutionMode> CachedMode = new(DetectPackageExecutionModeInternal);

        // ---------------------------------------------------------------------------
        // Public query properties
        // ---------------------------------------------------------------------------

        /// <summary>Gets the current package execution mode (cached after first detection).</summary>
        public static PackageExecutionMode CurrentExecutionMode => CachedMode.Value;

        /// <summary>Gets a value indicating whether the launcher is running as an MSIX packaged application.</summary>
        public static bool IsPackaged => CurrentExecutionMode == PackageExecutionMode.Packaged;

        /// <summary>Gets a value indicating whether the launcher is running as a standalone (unpackaged) executable.</summary>
        public static bool IsUnpackaged => CurrentExecutionMode == PackageExecutionMode.Unpackaged;

        /// <summary>Gets a value indicating whether package execution mode detection encountered an unknown error.</summary>
        public static bool IsDetectionError => CurrentExecutionMode == PackageExecutionMode.DetectionError;

        // ---------------------------------------------------------------------------
        // Detection logic
        // ---------------------------------------------------------------------------

        /// <summary>
        /// Determines the current package execution environment using the public GetCurrentPackageFullName API.
        /// </summary>
        public static PackageExecutionMode DetectPackageExecutionMode()
        {
            // Runs the probe again on every call instead of reading CachedMode, so each call costs
            // a native call.
            return DetectPackageExecutionModeInternal();
        }

        // ---------------------------------------------------------------------------
        // Private implementation: Win32 P/Invoke to kernel32.GetCurrentPackageFullName
        // ---------------------------------------------------------------------------

        private static PackageExecutionMode DetectPackageExecutionModeInternal()
        {
            // Off Windows there is no kernel32 to ask. Reporting DetectionError makes
            // ResolveGameDirectory refuse to hand out any folder.
            if (!OperatingSystem.IsWindows())
                return PackageExecutionMode.DetectionError;

            try
            {
                // Probe only: with length 0 and a null buffer, a packaged process gets
                // ERROR_INSUFFICIENT_BUFFER (122) back, so the package name itself is never read.
                var length = 0;
                int gpResult = GetCurrentPackageFullName(ref length, null);

                // Success also maps to Packaged. Any code not listed, including invalid parameter,
                // counts as a detection failure.
                return gpResult switch
                {
                    ErrorSuccess => PackageExecutionMode.Packaged,
                    ErrorInsufficientBuffer => PackageExecutionMode.Packaged,
                    AppModelErrorNoPackage => PackageExecutionMode.Unpackaged,
                    ErrorInvalidParameter => PackageExecutionMode.DetectionError,
                    _ => PackageExecutionMode.DetectionError
                };
            }
            catch (DllNotFoundException)
            {
                return PackageExecutionMode.DetectionError;
            }
            catch (EntryPointNotFoundException)
            {
                return PackageExecutionMode.DetectionError;
            }
            catch (Exception)
            {
                // Nothing may escape. Lazy<T> caches an exception thrown by its factory, so one
                // failure would make every later CurrentExecutionMode read throw.
                return PackageExecutionMode.DetectionError;
            }
        }

        // ---------------------------------------------------------------------------
        // Path helpers for game directory resolution
        // ---------------------------------------------------------------------------

        /// <summary>
        /// Returns the MSIX game directory under local app data.
        /// Path: %LOCALAPPDATA%\RENSAVIA\&lt;install directory name&gt;
        /// </summary>
        /// <exception cref="DirectoryNotFoundException">LocalApplicationData folder path could not be resolved.</exception>
        public static string GetMsixGameDirectory()
        {
            return GetMsixGameDirectory(GameProfileRegistry.RensaviaTdm);
        }

        /// <summary>
        /// A null profile falls back to the default game profile, as in every overload here.
        /// </summary>
        internal static string GetMsixGameDirectory(GameProfile profile)
        {
            profile ??= GameProfileRegistry.RensaviaTdm;
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
                throw new DirectoryNotFoundException("LocalApplicationData folder path could not be resolved.");

            var rensaviaPath = Path.Combine(appData, "RENSAVIA", profile.InstallDirectoryName);
            return Path.TrimEndingDirectorySeparator(rensaviaPath);
        }

        /// <summary>
        /// Resolves the game directory based on the current package execution mode.
        /// Packaged: uses MSIX private app data path.
        /// Unpackaged: uses the launcher executable's directory.
        /// DetectionError: returns a failure result with diagnostic information.
        /// </summary>
        public static GameDirectoryResult ResolveGameDirectory()
        {
            return ResolveGameDirectory(GameProfileRegistry.RensaviaTdm);
        }

        internal static GameDirectoryResult ResolveGameDirectory(GameProfile profile)
        {
            profile ??= GameProfileRegistry.RensaviaTdm;
            // Reads the cached mode, so the native probe runs at most once however often the
            // directory is resolved.
            var mode = CurrentExecutionMode;

            switch (mode)
            {
                case PackageExecutionMode.Packaged:
                    try
                    {
                        // GetFullPath normalizes the path. Any exception here or from the app data
                        // lookup becomes a failed result instead of propagating.
                        var msixDir = Path.GetFullPath(GetMsixGameDirectory(profile));
                        return new GameDirectoryResult(true, msixDir, mode);
                    }
                    catch (Exception ex)
                    {
                        return new GameDirectoryResult(false, null, mode,
                            $"Failed to resolve MSIX game directory: {ex.Message}");
                    }

                case PackageExecutionMode.Unpackaged:
                    try
                    {
                        // Side-by-side layout: the launcher executable is placed directly in the target directory
                        var resolvedRoot = LauncherUpdateCoordinator.ResolveLauncherDirectory();
                        // Checked before GetFullPath, which throws on an empty string, so a blank
                        // root gets its own message.
                        if (string.IsNullOrWhiteSpace(resolvedRoot))
                            return new GameDirectoryResult(false, null, mode,
                                "Failed to resolve standalone launcher directory.");
                        var unpackagedDir = Path.GetFullPath(resolvedRoot);
                        return new GameDirectoryResult(true, unpackagedDir, mode);
                    }
                    catch (Exception ex)
                    {
                        return new GameDirectoryResult(false, null, mode,
                            $"Failed to resolve standalone directory: {ex.Message}");
                    }

                // Any mode not handled above is reported as DetectionError and no directory is
                // returned, so callers never fall back to a guessed folder.
                case PackageExecutionMode.DetectionError:
                default:
                    return new GameDirectoryResult(false, null,
                        PackageExecutionMode.DetectionError,
                        "Package execution mode detection failed; halting directory resolution to prevent unsafe folder access.");
            }
        }

        /// <summary>
        /// Bool wrapper around ResolveGameDirectory().
        /// Outputs directory path, mode, and an optional error message via out parameters.
        /// </summary>
        public static bool TryResolveGameDirectory(out string directory, out PackageExecutionMode mode, out string errorMessage)
        {
            return TryResolveGameDirectory(GameProfileRegistry.RensaviaTdm, out directory, out mode, out errorMessage);
        }

        internal static bool TryResolveGameDirectory(GameProfile profile, out string directory, out PackageExecutionMode mode, out string errorMessage)
        {
            var result = ResolveGameDirectory(profile ?? GameProfileRegistry.RensaviaTdm);
            mode = result.Mode;
            errorMessage = result.ErrorMessage;

            // A success with a blank path still returns false. directory is never null and is set
            // to empty on every failure.
            if (result.Success && !string.IsNullOrWhiteSpace(result.Path))
            {
                directory = result.Path;
                return true;
            }

            directory = string.Empty;
            return false;
        }
    }

    public enum PackageExecutionMode
    {
        Unpackaged,
        Packaged,
        DetectionError
    }

    public sealed record GameDirectoryResult(
        bool Success,
        string? Path,
        PackageExecutionMode Mode,
        string? ErrorMessage = null);
}
