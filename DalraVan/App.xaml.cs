using System;
using System.Threading;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace DalraVan
{
    public partial class App : Application
    {
        /// <summary>
        /// App-lifetime single-instance guard. Stored on the App so the mutex is never collected
        /// or double-released. Released or disposed exactly once in OnExit.
        /// </summary>
        private static Mutex? _singleInstanceMutex;

        private StartupSplashWindow? _splash;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Acquire the global single-instance mutex FIRST, before any splash, update,
            // auth, or window flow. A second launch while another instance holds it
            // is ignored (no new window) and never reaches network/auth logic.
            bool createdNew;
            try
            {
                // initiallyOwned is true, so this thread owns the mutex only when createdNew comes
                // back true. The "Local\" prefix limits the guard to the current user session, so
                // copies in other sessions are not blocked.
                _singleInstanceMutex = new Mutex(true, "Local\\RensaviaTDM_Launcher_SingleInstance", out createdNew);
            }
            catch
            {
                // If the mutex cannot be created at all, do not block the app: proceed
                // without the guard rather than refusing to start.
                createdNew = true;
            }

            if (!createdNew)
            {
                // Another launcher instance is already running. The existing one is not
                // activated; we do not start a second UI or touch auth/update state.
                try { _singleInstanceMutex?.Dispose(); } catch { }
                _singleInstanceMutex = null;

                Shutdown(exitCode: 0);
                return;
            }

            // Read the operator's chosen language before any window appears so the
            // startup splash (the very first thing the player sees) is already
            // localized on first launch. Falls back to Turkish if anything goes wrong
            // so this supplementary step can never break startup.
            LauncherLanguage startupLanguage;
            try
            {
                var languageCode = new LauncherLanguagePreferenceStore().Load().LanguageCode;
                // Only the exact ordinal "en" selects English. Null, "EN", "en-US" or any other
                // code gives Turkish.
                startupLanguage = string.Equals(languageCode, "en", StringComparison.Ordinal)
                    ? LauncherLanguage.English
                    : LauncherLanguage.Turkish;
            }
            catch
            {
                startupLanguage = LauncherLanguage.Turkish;
            }

            // Show the KONKORTDM startup splash as the very first UI.
            try
            {
                _splash = new StartupSplashWindow(startupLanguage);
                _splash.Show();
                _splash.SetStarting();
                // Yielding at Render priority lets the splash paint before the update work begins.
                // Without it the window could stay blank until some later await actually yields.
                await Dispatcher.Yield(DispatcherPriority.Render);
            }
            catch
            {
                _splash = null;
            }

            LauncherStartupUpdateOutcome outcome;

            try
            {
                // Package-ownership guard: under an MSIX/Store deployment the package is
                // managed by the store, so the in-app updater is not started and the launcher
                // proceeds to the normal login. If the execution mode cannot be determined,
                // the app is stopped.
                PackageExecutionMode packageMode = LauncherEnvironment.CurrentExecutionMode;

                if (packageMode == PackageExecutionMode.DetectionError)
                {
                    // The splash is closed before the message box so the error dialog is not left
                    // behind it.
                    CloseSplash();

                    MessageBox.Show(
                        startupLanguage == LauncherLanguage.Turkish
                            ? "RENSAVIA Başlatıcı çalışma ortamı doğrulanamadı. Güvenlik nedeniyle uygulama durduruldu."
                            : "Could not verify DalraVan runtime environment. The application has been halted for security reasons.",
                        startupLanguage == LauncherLanguage.Turkish ? "RENSAVIA Başlatıcı Güvenlik Hatası" : "DalraVan Security Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    Shutdown(exitCode: 1);
                    return;
                }

                if (packageMode == PackageExecutionMode.Packaged)
                {
                    // This key is not among the update-failure keys, so no warning dialog follows
                    // this outcome.
                    outcome = new LauncherStartupUpdateOutcome(true, false, "LauncherUpdateManagedByStore", null);
                }
                else
                {
                    SetSplashStatus(startupLanguage == LauncherLanguage.Turkish
                        ? "Güncellemeler kontrol ediliyor..."
                        : "Checking for updates...");

                    outcome = await LauncherStartupUpdateFlow.RunAsync(
                        startupLanguage,
                        cancellationToken: default,
                        reportStatus: SetSplashStatus,
                        beforeUserPrompt: HideSplash,
                        afterUserPrompt: ShowSplash);
                }
            }
            catch (Exception ex)
            {
                // An unexpected failure while checking for updates is reported as a
                // failed update check.
                outcome = new LauncherStartupUpdateOutcome(false, false, "LauncherUpdateCheckFailed", ex.Message);
            }

            // Restarting is checked before ProceedToLogin so that an update handoff never opens
            // the login window.
            if (outcome.Restarting)
            {
                // The updater has been launched; exit so it can replace the executable.
                CloseSplash();
                Shutdown(exitCode: 0);
                return;
            }

            if (!outcome.ProceedToLogin)
            {
                // Genuine unrecoverable update failure: do not open the login window.
                // Close the splash and show the failure, then exit cleanly.
                CloseSplash();

                MessageBox.Show(
                    FormatOutcome(outcome, startupLanguage),
                    startupLanguage == LauncherLanguage.Turkish ? "RENSAVIA Başlatıcı" : "DalraVan",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                Shutdown(exitCode: 1);
                return;
            }

            // Surface a non-fatal update-attempt failure BEFORE the login window. The
            // launcher still proceeds to login, but a failed update must never be
            // silent: show a dedicated update-failure dialog (not a login/game-start
            // failure message) so the player knows why an update did not apply.
            if (IsUpdateAttemptFailure(outcome.MessageKey))
            {
                // CloseSplash also clears _splash, so the splash below is built as a new window
                // rather than shown again.
                CloseSplash();

                MessageBox.Show(
                    FormatOutcome(outcome, startupLanguage),
                    startupLanguage == LauncherLanguage.Turkish ? "RENSAVIA Başlatıcı Güncellemesi" : "DalraVan Update",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Bring the splash back for the connection step after the dialog closed it.
                try
                {
                    _splash = new StartupSplashWindow(startupLanguage);
                    _splash.Show();
                    _splash.SetConnectingServer();
                    await Dispatcher.Yield(DispatcherPriority.Render);
                }
                catch
                {
                    _splash = null;
                }
            }

            // Make the transition visible BEFORE constructing the heavier login/game window:
            // update the hint, yield one render pass, then close the splash in the handoff.
            SetSplashStatus(startupLanguage == LauncherLanguage.Turkish
                ? "Oyun seçimi hazırlanıyor..."
                : "Preparing game selection...");

            // Background priority runs after rendering, so the new status text is drawn before the
            // MainWindow constructor occupies the UI thread.
            await Dispatcher.Yield(DispatcherPriority.Background);

            // App.xaml has no StartupUri, so the login window only opens here once the
            // update outcome says it is safe.
            var main = new MainWindow();
            MainWindow = main;
            // From here on, closing the login window ends the app, even if a splash window is
            // still open.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();

            // The splash is closed only after main.Show, so a window is always on screen during
            // the handoff.
            CloseSplash();

            try
            {
                // A failed Activate is ignored because the window is already shown.
                main.Activate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Releases/disposes the global single-instance mutex exactly once, when the app
        /// actually exits. Clears the static reference so it is never released or disposed twice.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // In the second-instance path the field is already null, so both calls here are
                // skipped.
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch
            {
                // ReleaseMutex throws if the calling thread does not own the mutex; this is
                // safe to swallow and continue to Dispose.
            }

            try
            {
                _singleInstanceMutex?.Dispose();
            }
            catch
            {
            }

            _singleInstanceMutex = null;

            base.OnExit(e);
        }

        /// <summary>
        /// True only for the update-attempt failure keys produced by the updater pipeline
        /// (missing updater, permission, signature, download, verify, staging, rollback, busy).
        /// </summary>
        private static bool IsUpdateAttemptFailure(string? key) => key switch
        {
            "LauncherUpdaterMissing" => true,
            "LauncherUpdateStarting" => true,
            "LauncherUpdatePermissionDenied" => true,
            "LauncherUpdateSignatureInvalid" => true,
            "LauncherUpdateFailed" => true,
            "LauncherUpdateFailedRollbackFailed" => true,
            "LauncherUpdateStagingFailed" => true,
            "LauncherUpdateDownloadFailed" => true,
            "LauncherUpdateHashMismatch" => true,
            "LauncherUpdateSizeMismatch" => true,
            "LauncherUpdateInvalidPath" => true,
            "LauncherUpdateManifestInvalid" => true,
            "LauncherUpdateBusy" => true,
            _ => false,
        };

        /// <summary>
        /// Human-readable failure text for the update-failure dialog: the localized message
        /// for the structured key, plus an optional concise diagnostic detail line. Falls
        /// back to the raw key/detail so it is always human-facing, never a bare code.
        /// </summary>
        private static string FormatOutcome(LauncherStartupUpdateOutcome outcome, LauncherLanguage language)
        {
            var main = UiText.Get(outcome.MessageKey, language);
            // A result equal to the key is treated as a missing translation. For example, key
            // "LauncherUpdateBusy" with no translation and detail "timeout" gives
            // "LauncherUpdateBusy", a new line, then "timeout".
            if (string.IsNullOrWhiteSpace(main) || main == outcome.MessageKey)
            {
                // With a null key and no translation, a generic localized "unknown error" text is
                // used.
                main = outcome.MessageKey ?? (language == LauncherLanguage.Turkish ? "Bilinmeyen hata." : "Unknown error.");
            }

            if (!string.IsNullOrWhiteSpace(outcome.ErrorDetail))
            {
                main = main + System.Environment.NewLine + outcome.ErrorDetail;
            }

            return main;
        }

        /// <summary>
        /// The splash helpers swallow exceptions and do nothing when _splash is null, so the update
        /// flow's callbacks never throw into it.
        /// </summary>
        private void SetSplashStatus(string status)
        {
            try
            {
                _splash?.SetStatus(status);
            }
            catch
            {
            }
        }

        private void HideSplash()
        {
            try
            {
                // The IsVisible checks keep Hide and Show from being repeated on a window already
                // in that state.
                if (_splash != null && _splash.IsVisible)
                {
                    _splash.Hide();
                }
            }
            catch
            {
            }
        }

        private void ShowSplash()
        {
            try
            {
                if (_splash != null && !_splash.IsVisible)
                {
                    _splash.Show();
                    // Activate brings the splash back in front after it was hidden, for example
                    // behind a dialog.
                    _splash.Activate();
                }
            }
            catch
            {
            }
        }

        private void CloseSplash()
        {
            try
            {
                _splash?.CloseForHandoff();
            }
            catch
            {
            }

            _splash = null;
        }
    }
}
