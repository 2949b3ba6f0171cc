/*
 * Decides at startup whether game files need installing or repairing before login, and shows an
 * install window when they do. RunAsync returns early on the skip variable, an unresolvable game
 * directory or an update configuration error. When the executable exists, it first runs a full
 * hash verification and goes straight to login if that passes. Otherwise it hides the splash, runs
 * GameInstallService.InstallAsync with progress fed into the window, and maps the result to a
 * GameInstallOutcome whose ProceedToLogin gates the login screen.
 */
using System.Windows;

namespace DalraVan;

/// <summary>
/// ProceedToLogin is true on skip, when no install was needed and after a successful install;
/// GameInstalled is false on skip.
/// </summary>
internal sealed record GameInstallOutcome(
    bool ProceedToLogin,
    bool GameInstalled,
    string MessageKey,
    string? Version = null,
    string? ErrorDetail = null);

/// <summary>Install/repair on first run; login opens after install.</summary>
internal static class GameInstallStartupFlow
{
    public const string SkipEnvironmentVariable = "DALRAVAN_SKIP_STARTUP_INSTALL";

    public static async Task<GameInstallOutcome> RunAsync(
        LauncherLanguage language,
        CancellationToken cancellationToken = default,
        Action<string>? reportStatus = null,
        Action? hideSplash = null,
        GameProfile? profile = null)
    {
        profile ??= GameProfileRegistry.RensaviaTdm;
        // Only the exact value "1" skips; any other value, including "true", runs the normal flow.
        if (string.Equals(
            Environment.GetEnvironmentVariable(SkipEnvironmentVariable),
            "1",
            StringComparison.Ordinal))
        {
            return new GameInstallOutcome(true, false, "GameInstallSkipped");
        }

        var gameDirResult = LauncherEnvironment.ResolveGameDirectory(profile);
        if (!gameDirResult.Success || string.IsNullOrWhiteSpace(gameDirResult.Path))
        {
            return new GameInstallOutcome(
                false,
                false,
                "GameInstallPathUnavailable",
                ErrorDetail: gameDirResult.ErrorMessage);
        }

        var gameDir = gameDirResult.Path;
        UpdateConfiguration configuration;
        try
        {
            configuration = UpdateConfiguration.FromEnvironment(profile);
        }
        catch (InvalidOperationException exception)
        {
            return new GameInstallOutcome(false, false, "UpdaterConfiguration", ErrorDetail: exception.Message);
        }

        using var installer = new GameInstallService(configuration, profile: profile);

        var isFirstInstall = GameInstallService.IsGameExecutableMissing(gameDir, profile);

        // Any verification that is not Complete, including one where a network error gave Complete
        // false, falls through to the full install rather than to login.
        if (!isFirstInstall)
        {
            reportStatus?.Invoke(language == LauncherLanguage.Turkish
                ? "Sunucu bağlantısı kuruluyor..."
                : "Connecting to server...");

            var quick = await installer.VerifyInstallAsync(gameDir, cancellationToken).ConfigureAwait(true);
            if (quick.Complete)
                return new GameInstallOutcome(true, true, "GameInstallNotRequired");
        }

        hideSplash?.Invoke();

        var commonDownloadMessage = UiText.Format("GameFilesDownloadingPleaseWait", language, profile.DisplayName);
        var window = new GameInstallWindow(language, isFirstInstall, profile.DisplayName);
        window.Show();
        window.SetStatus(commonDownloadMessage);

        var progress = new Progress<UpdateProgressReport>(report =>
            window.Report(report, commonDownloadMessage));

        // ConfigureAwait(true) resumes on the UI thread, which the window calls below need.
        var installResult = await installer.InstallAsync(gameDir, progress, cancellationToken)
            .ConfigureAwait(true);

        // On failure the window stays open showing the error, and the outcome keeps the
        // installer's message key, version and detail.
        if (!installResult.Success)
        {
            window.SetError(
                language == LauncherLanguage.Turkish
                    ? "Kurulum tamamlanamadı. Giriş ekranı açılmıyor; tekrar deneyin."
                    : "Installation could not be completed. The login screen stays closed; please retry.",
                installResult.ErrorDetail);
            return new GameInstallOutcome(
                false,
                false,
                installResult.MessageKey,
                installResult.Version,
                installResult.ErrorDetail);
        }

        window.SetSuccess(
            language == LauncherLanguage.Turkish
                ? "Kurulum tamamlandı (sürüm " + installResult.Version + "). Giriş ekranı açılıyor…"
                : "Installation complete (version " + installResult.Version + "). Opening the login screen…");
        // The 700 ms pause keeps the success message visible before the window closes.
        await Task.Delay(700).ConfigureAwait(true);
        window.Close();

        return new GameInstallOutcome(true, true, installResult.MessageKey, installResult.Version);
    }
}
