/*
 * Runs the launcher's main window, which has three views: a game library where a profile is
 * picked, a sign-in/register card, and a session panel that checks game access, runs updates and
 * starts the game. Selecting a game first switches the shared per-profile state: the API client,
 * the token store's game code and any running files check. It then starts an install-files check
 * without awaiting it and awaits a session restore. Sign-in, restore, the status button, Play and
 * Update all go through CheckGameAccessAsync, which refreshes tokens on 401, recovers pending
 * update transactions and feeds DisplayGameStatus. The launch flag that DisplayGameStatus sets,
 * together with the files-ready flag, decides whether Play is enabled. Texts are looked up by key
 * through T, so ApplyLanguage can redraw every stored message when the language changes.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DalraVan;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts on the TDM endpoint; SwitchGameContext disposes and replaces it on every game
    /// selection, so methods read the field at each call instead of keeping their own reference.
    /// </summary>
    private ApiClient _api = new(new Uri(GameProfileRegistry.RensaviaTdm.ApiBaseUrl));
    /// <summary>
    /// One store shared by all profiles; SetGameCode rebinds it, so Load, Save and Clear act on
    /// whichever game code was set last, which SwitchGameContext keeps equal to the active profile.
    /// </summary>
    private readonly DpapiRefreshTokenStore _tokenStore = new();
    private readonly LauncherLanguagePreferenceStore _preferenceStore = new();
    private readonly LauncherGamePreferenceStore _gamePreferenceStore = new();
    /// <summary>
    /// Resolved once in the constructor while _gameProfile is still the TDM profile;
    /// TryGetGameInstallDirectory uses it only when resolving for the current profile yields
    /// nothing.
    /// </summary>
    private readonly string? _gameInstallDirectory;
    private GameProfile _gameProfile = GameProfileRegistry.RensaviaTdm;
    private bool _isGameSelectionVisible = true;
    /// <summary>
    /// Set from the post-update file verification; while false, DisplayGameStatus withholds launch
    /// even when the server allows it. Only ClearCurrentGameSession sets it back to true.
    /// </summary>
    private bool _localIntegrityOk = true;
    private GameAccessStatus? _latestGameStatus;
    /// <summary>
    /// Key of the last session-panel access message. CheckGameAccessAsync's finally block treats a
    /// key still equal to CheckingGameAccess as an unfinished check, and UpdateGameButton_Click
    /// reads it to tell a RequiredUpdate refusal from other failures.
    /// </summary>
    private string _gameAccessStatusKey = "CheckingGameAccess";
    /// <summary>
    /// Target version of an update that installed but failed file verification; while it is
    /// non-null DisplayGameStatus blocks launch, and only a later verified update or
    /// ClearCurrentGameSession clears it.
    /// </summary>
    private string? _failedMandatoryUpdateVersion;
    private CancellationTokenSource? _updateCancellation;
    private string? _accessToken;
    private string? _refreshToken;
    private string? _username;
    private string _languageCode = "tr";
    /// <summary>
    /// Language last confirmed by the server, or by a saved preference at startup. Logout reverts
    /// to it, or to tr when it is null, so a choice made only on the login card is not kept.
    /// </summary>
    private string? _lastConfirmedLanguageCode;
    private string? _serverGameName;
    private string? _installedVersion;
    private string? _currentVersion;
    private string? _statusKey;
    private string? _statusDetail;
    private LauncherLanguage _language = LauncherLanguage.Turkish;
    private DateTimeOffset _accessTokenExpiresAt = DateTimeOffset.MinValue;
    private bool _isBusy;
    /// <summary>
    /// Raised while SetLanguageSelectorSelection changes the combo box in code, so the
    /// SelectionChanged handler ignores that change instead of calling SetCurrentLanguage again.
    /// </summary>
    private bool _suppressLanguageSelection;
    private bool _statusIsError;
    private bool _gameAccessIsError;
    private bool _gameAccessIsNotice;
    private bool _gameLaunchAllowed;
    /// <summary>
    /// Set by ApplyServerLanguage when the confirmed language cannot be saved locally; sign-in,
    /// registration and the access check turn it into a LocalPreferenceSaveWarning.
    /// </summary>
    private bool _localPreferenceSaveFailed;
    /// <summary>
    /// True when recovering a pending update transaction ended with UpdateRecoveryFailed or
    /// UpdateRecoveryBusy; it blocks both launching and the update button until the next access
    /// check resets it.
    /// </summary>
    private bool _updateRecoveryBlocked;
    /// <summary>
    /// True when an update is installed but reporting the installed version to the server is still
    /// outstanding; it keeps the update button disabled and shows UpdateVersionReportPending.
    /// </summary>
    private bool _versionReportPending;
    private bool _lastRefreshTokenSaved = true;
    /// <summary>
    /// Only the install-files check for the active profile sets this to true; Play is enabled only
    /// while it, _gameLaunchAllowed and not busy all hold.
    /// </summary>
    private bool _gameFilesReady;
    /// <summary>
    /// Token source of the newest files check. Cancelling or replacing it makes an older check drop
    /// its results and status callbacks.
    /// </summary>
    private CancellationTokenSource? _gameFilesCheckCts;

    public MainWindow()
    {
        InitializeComponent();

        // Resolved before any game is selected, so this is the TDM profile's directory.
        _gameInstallDirectory = ResolveGameInstallDirectory();

        // Load saved preferences
        var loadResult = _preferenceStore.LoadWithState();
        var preference = loadResult.Preference;
        // Without a saved preference the confirmed code stays null, so logout later falls back to
        // tr rather than to a loaded default.
        _lastConfirmedLanguageCode = loadResult.HasSavedPreference ? preference.LanguageCode : null;
        _languageCode = preference.LanguageCode;
        // Any stored code other than en, including an unexpected one, selects Turkish text here,
        // while _languageCode keeps the raw stored value.
        _language = preference.LanguageCode == "en" ? LauncherLanguage.English : LauncherLanguage.Turkish;
        LoginUsernameBox.Text = preference.Username ?? string.Empty;
        // Binds the shared token store to the startup profile before anything reads from it.
        _tokenStore.SetGameCode(_gameProfile.GameCode);

        // Apply loaded language to UI
        SetLanguageSelectorSelection(_languageCode);
        ApplyLanguage();

        ShowGameSelection(); // Start in selection mode
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        FitWindowToWorkArea();
        // Don't auto-restore session — user must select a game first
        ShowGameSelection();
    }

    /// <summary>
    /// Shrinks the window and its size limits to the desktop work area, then moves it fully on
    /// screen. MinWidth and MinHeight are lowered first, so the new Width and Height do not fall
    /// under a larger minimum. Example: with a 1366x728 work area at the origin and a window 1400
    /// wide at Left=100, Width becomes 1366, and Left is clamped to the range 0 to 0, giving 0.
    /// </summary>
    private void FitWindowToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        // With a zero or negative work area, MaxWidth would become zero and the clamp ranges would
        // be invalid, so the window is left unchanged.
        if (workArea.Width <= 0 || workArea.Height <= 0)
        {
            return;
        }

        MinWidth = Math.Min(MinWidth, workArea.Width);
        MinHeight = Math.Min(MinHeight, workArea.Height);
        MaxWidth = workArea.Width;
        MaxHeight = workArea.Height;
        Width = Math.Min(Width, workArea.Width);
        Height = Math.Min(Height, workArea.Height);
        Left = Math.Clamp(Left, workArea.Left, workArea.Right - Width);
        Top = Math.Clamp(Top, workArea.Top, workArea.Bottom - Height);
    }

    // ==================== AUTH ACTIONS ====================

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        // Signs in, then asks the server to store the chosen language for this game. The language
        // is adopted and saved locally only when the server confirms it. The access check may set
        // its own warnings, so the final status is chosen last by priority: language unavailable,
        // then a failed local save, then a failed token save.
        var username = LoginUsernameBox.Text.Trim();
        var password = LoginPasswordBox.Password;

        // The username is trimmed, but the password is checked only for being empty, so a password
        // of spaces is still sent.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            SetStatus("EnterCredentials", isError: true);
            return;
        }

        var requestedLanguage = _languageCode ?? "tr";
        SetBusy(true);
        SetStatus("SigningIn");
        try
        {
            var result = await _api.LoginAsync(username, password, requestedLanguage);
            // Cleared as soon as the call returns and again in finally, so the password box is
            // emptied on success, on failure and on exception.
            LoginPasswordBox.Clear();

            if (!result.Success || !result.HasSessionTokens)
            {
                var code = result.Code ?? string.Empty;
                // Any of these signs of an unknown account opens the register card instead of a
                // plain error. The codes are matched as substrings, ignoring case, so a code such
                // as ERR_USER_NOT_FOUND also qualifies.
                if (result.StatusCode == 404 ||
                    code.Contains("NOT_FOUND", StringComparison.OrdinalIgnoreCase) ||
                    code.Contains("NO_ACCOUNT", StringComparison.OrdinalIgnoreCase) ||
                    code.Contains("REGISTER_REQUIRED", StringComparison.OrdinalIgnoreCase) ||
                    code.Contains("USER_NOT_REGISTERED", StringComparison.OrdinalIgnoreCase))
                {
                    ShowRegisterMode();
                    SetStatus("NoAccountRegisterRequired", isError: true);
                    return;
                }

                SetStatus(AuthFailureKey(result, isLogin: true), isError: true);
                return;
            }

            // A token that cannot be saved still lets the user in for this run; SaveRefreshToken
            // has already cleared the stored token in that case.
            _lastRefreshTokenSaved = SaveRefreshToken(result.RefreshToken);
            SetSession(result, _lastRefreshTokenSaved ? "SignedInSuccessfully" : "SessionSaveWarning");

            var languageSaved = false;
            var savedLanguage = requestedLanguage;
            try
            {
                var languageResult = await _api.UpdateGameLanguageAsync(_gameProfile.GameCode, requestedLanguage, _accessToken);
                // Counts as confirmed only when the call succeeds and the echoed code normalizes
                // to tr or en; savedLanguage then takes the server's value, which can differ from
                // the requested one.
                languageSaved = languageResult.Success && TryNormalizeLanguageCode(languageResult.LanguageCode, out savedLanguage);
            }
            catch
            {
                languageSaved = false;
            }

            bool localProfileSaved = false;
            if (languageSaved)
            {
                _lastConfirmedLanguageCode = savedLanguage;
                SetCurrentLanguage(savedLanguage);
                localProfileSaved = SaveLocalPreference(_username, savedLanguage);
            }

            // The access check runs only while the session panel is visible, which SetSession has
            // just made true.
            if (SessionPanel.Visibility == Visibility.Visible)
            {
                await CheckGameAccessAsync();
            }

            // A RACE profile does not report a failed language save at this point; for other
            // profiles it takes priority over every other warning.
            if (!languageSaved && !IsRaceProfile(_gameProfile))
            {
                SetStatus("LanguageUnavailable", isError: true);
            }
            else if ((!localProfileSaved && languageSaved) || _localPreferenceSaveFailed)
            {
                SetStatus("LocalPreferenceSaveWarning", isError: true);
            }
            else if (!_lastRefreshTokenSaved)
            {
                SetStatus("SessionSaveWarning", isError: true);
            }
        }
        catch (Exception ex)
        {
            // The exception text becomes the status detail; the access message is changed only
            // when the session panel was already shown.
            SetStatus("ApiConnection", isError: true, customDetail: ex.Message);
            if (SessionPanel.Visibility == Visibility.Visible)
            {
                ShowGameAccessError("ApiConnection");
            }
        }
        finally
        {
            LoginPasswordBox.Clear();
            SetBusy(false);
        }
    }

    /// <summary>
    /// Asks the server to enroll the signed-in user in the RACE game, retrying once after a token
    /// refresh when the first call is refused with 401. It returns false for other profiles,
    /// without an access token or on any exception, so callers use it only as a yes/no answer.
    /// </summary>
    private async Task<bool> EnsureRaceMembershipAsync()
    {
        if (!IsRaceProfile(_gameProfile) || string.IsNullOrWhiteSpace(_accessToken))
        {
            return false;
        }

        try
        {
            var joinResult = await _api.JoinGameMembershipAsync(
                _gameProfile.GameCode,
                _languageCode ?? "tr",
                _accessToken);

            if (!joinResult.Success && joinResult.StatusCode == 401)
            {
                if (await TryRefreshSessionAsync() && !string.IsNullOrWhiteSpace(_accessToken))
                {
                    joinResult = await _api.JoinGameMembershipAsync(
                        _gameProfile.GameCode,
                        _languageCode ?? "tr",
                        _accessToken);
                }
            }

            return joinResult.Success;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Re-runs the access check under the busy flag, so the other buttons are disabled while the
    /// server calls are in flight.
    /// </summary>
    private async void CheckStatusButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetBusy(true);
        try
        {
            await CheckGameAccessAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Resolves the install folder, re-checks access with the server (which may refresh tokens or
    /// recover an update), then starts the game. The last-played report and the local last-played
    /// time are recorded only after a successful start, and the local time is what ApplyGameOrder
    /// sorts by.
    /// </summary>
    private async void PlayGameButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        // Checked before SetBusy, so a missing folder leaves the buttons as they were;
        // TryGetGameInstallDirectory has already shown the error.
        if (!TryGetGameInstallDirectory(out var gameInstallDirectory))
        {
            return;
        }

        SetBusy(true);
        try
        {
            if (!await CheckGameAccessAsync())
            {
                return;
            }

            var result = await GameLaunchCoordinator.StartAsync(
                gameInstallDirectory,
                _accessToken,
                _gameProfile);
            if (result.Started)
            {
                // The report has its own 5-second limit and swallows its errors, so a slow or
                // failed report cannot turn a successful start into an error.
                await ReportLastPlayedWithRefreshAsync(_gameProfile.GameCode);
                _gamePreferenceStore.SetLastPlayed(_gameProfile.GameCode, DateTimeOffset.UtcNow);
                SetStatus("GameStarting");
                return;
            }

            SetStatus(result.MessageKey, isError: true);
        }
        catch (Exception ex)
        {
            SetStatus("GameLaunchFailed", isError: true, customDetail: ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Runs a game update: re-check access, honour the recovery and policy flags, ask for
    /// confirmation on optional updates, then run GameUpdateCoordinator with live progress. After
    /// files change, it re-reads the server status and verifies the local files before reporting
    /// success. The finally block always disposes the cancellation source and sets the update
    /// button's visibility from the latest status.
    /// </summary>
    private async void UpdateGameButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        if (_latestGameStatus?.ZorunluGuncelleme == true && _latestGameStatus.GuncellemeGerekli == true)
        {
            // Keep the panel visible before this async method yields, then give WPF one render pass.
            UpdateProgressPanel.Visibility = Visibility.Visible;
            UpdateProgressBar.IsIndeterminate = true;
            UpdateProgressBar.Value = 0;
            UpdatePercentText.Text = "0%";
            UpdateFileCountText.Text = string.Empty;
            UpdateSpeedText.Text = string.Empty;
            UpdateBytesText.Text = string.Empty;
            UpdateStageText.Text = T("UpdatePreparing");
            SetStatus("UpdatePreparing");
            await Task.Yield();
        }

        if (!TryGetGameInstallDirectory(out var installRoot))
        {
            // The panel may have been shown above for a required update, so it is hidden again on
            // this early return.
            UpdateProgressPanel.Visibility = Visibility.Collapsed;
            return;
        }

        SetBusy(true);
        try
        {
            // A required update withholds launch permission, so the check's false result stops
            // the update only when it did not end on RequiredUpdate.
            if (!await CheckGameAccessAsync() &&
                !string.Equals(_gameAccessStatusKey, "RequiredUpdate", StringComparison.Ordinal))
            {
                return;
            }

            // A true result or a RequiredUpdate key both come from DisplayGameStatus, which has
            // stored the status by then.
            var status = _latestGameStatus ?? throw new InvalidOperationException("Game status is unavailable.");
            if (_updateRecoveryBlocked)
            {
                SetStatus("UpdateRecoveryFailed", isError: true);
                return;
            }

            // Example: Aktif true with GuncellemeGerekli false gives the neutral
            // UpdateNotRequired; Aktif not true gives GameUnavailable as an error.
            if (status.Aktif != true || status.GuncellemeGerekli != true)
            {
                SetStatus(status.Aktif != true ? "GameUnavailable" : "UpdateNotRequired", isError: status.Aktif != true);
                return;
            }

            // An optional update is offered only when OyunaGirisIzni is also true; otherwise the
            // policy refuses it.
            if (status.ZorunluGuncelleme != true && status.OyunaGirisIzni != true)
            {
                SetStatus("UpdatePolicyDenied", isError: true);
                return;
            }

            if (status.ZorunluGuncelleme != true)
            {
                // The busy flag is dropped while the modal prompt is open and raised again if the
                // user continues.
                SetBusy(false);
                var continueToFiles = await ConfirmOptionalUpdateAsync(status, installRoot);
                if (!continueToFiles)
                {
                    // Declining marks the game launchable at once, because an optional update was
                    // only offered with OyunaGirisIzni true, and refreshes Play without another
                    // server call.
                    _gameLaunchAllowed = true;
                    SetStatus("UpdatePostponed");
                    UpdateGameLaunchButtonEnabled();
                    return;
                }

                SetBusy(true);
            }

            UpdateConfiguration config;
            try
            {
                // An InvalidOperationException from FromEnvironment is reported as an updater
                // configuration error; other exceptions are not caught here.
                config = UpdateConfiguration.FromEnvironment(_gameProfile);
            }
            catch (InvalidOperationException)
            {
                SetStatus("UpdaterConfiguration", isError: true);
                return;
            }

            // A new source for each run; CancelUpdateButton_Click and Window_Closed cancel through
            // this field, and finally disposes it and sets it to null.
            _updateCancellation = new CancellationTokenSource();
            UpdateProgressPanel.Visibility = Visibility.Visible;
            UpdateProgressBar.IsIndeterminate = true;
            UpdatePercentText.Text = "0%";
            UpdateStageText.Text = T("GameFilesDownloadingPleaseWait");
            UpdateFileCountText.Text = "";
            UpdateSpeedText.Text = "";
            UpdateBytesText.Text = "";
            CancelUpdateButton.Visibility = Visibility.Visible;
            UpdateGameButton.Visibility = Visibility.Collapsed;
            // Play stays disabled for the whole download; SetBusy and the later access check
            // recompute it.
            PlayGameButton.IsEnabled = false;

            try
            {
                using var coordinator = new GameUpdateCoordinator(
                    installRoot,
                    config,
                    profile: _gameProfile);
                // Progress<T> created on the UI thread posts each report back to that thread, so
                // ApplyUpdateProgress can change controls directly.
                var progress = new Progress<UpdateProgressReport>(report =>
                    ApplyUpdateProgress(report));
                // ReportInstalledVersionWithRefreshAsync is passed as the callback, so the
                // coordinator's version report can refresh an expired token and retry.
                var updateResult = await coordinator.UpdateAsync(
                    status,
                    ReportInstalledVersionWithRefreshAsync,
                    progress,
                    _updateCancellation.Token);

                UpdateProgressPanel.Visibility = Visibility.Collapsed;
                CancelUpdateButton.Visibility = Visibility.Collapsed;
                if (updateResult.Success && updateResult.Changed)
                {
                    // A concurrent administrative update can change the expected
                    // version/hash while the verified transaction is being
                    // installed. Re-read policy before descriptor-bound hashing
                    // so this action verifies/reports the newly active package
                    // instead of downgrading its UI from stale successful data.
                    var currentStatus = await _api.GetGameStatusAsync(
                        _gameProfile.GameCode,
                        _accessToken);
                    if (!currentStatus.Success || currentStatus.Status is null)
                    {
                        ShowGameAccessError(GameStatusFailureKey(currentStatus));
                        return;
                    }

                    _latestGameStatus = currentStatus.Status;
                    var verification = await VerifyLocalIntegrityAsync(installRoot);
                    // A failed verification records the target version, which blocks launch
                    // through _failedMandatoryUpdateVersion and _localIntegrityOk until a later
                    // verified update.
                    _localIntegrityOk = verification.Complete;
                    if (!verification.Complete)
                    {
                        _failedMandatoryUpdateVersion = status.GuncelVersiyon;
                        SetStatus("GameRepairRequired", isError: true,
                            customDetail: $"Missing={verification.MissingFiles}, Mismatched={verification.MismatchedFiles}");
                    }
                    else
                    {
                        _failedMandatoryUpdateVersion = null;
                        SetStatus("GameRepairComplete");
                    }
                    // The fresh access check redraws the panel and may replace the repair status;
                    // when the files are complete, the coordinator's own message is shown last.
                    if (!await CheckGameAccessAsync())
                    {
                        return;
                    }
                    if (verification.Complete)
                    {
                        SetStatus(updateResult.MessageKey);
                    }
                }
                else
                {
                    // No change, or a failure: a pending version report becomes a flag that keeps
                    // the update button disabled, and its message is always shown as an error.
                    if (updateResult.VersionReportPending)
                    {
                        _versionReportPending = true;
                        SetStatus(updateResult.MessageKey, isError: true, customDetail: updateResult.Diagnostic);
                    }
                    else
                    {
                        SetStatus(updateResult.MessageKey, isError: !updateResult.Success, customDetail: updateResult.Diagnostic);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                SetStatus("UpdateCancelled", isError: true);
            }
        }
        finally
        {
            _updateCancellation?.Dispose();
            _updateCancellation = null;
            UpdateProgressPanel.Visibility = Visibility.Collapsed;
            CancelUpdateButton.Visibility = Visibility.Collapsed;
            // Uses whichever status is newest, which may be the one re-read after installing;
            // SetBusy(false) then sets whether the button is enabled.
            UpdateGameButton.Visibility = _latestGameStatus?.Aktif == true && _latestGameStatus.GuncellemeGerekli == true
                ? Visibility.Visible
                : Visibility.Collapsed;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Cancelling is refused while the latest status demands a required update; the running update
    /// continues and RequiredUpdate is shown instead.
    /// </summary>
    private void CancelUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_latestGameStatus?.ZorunluGuncelleme == true && _latestGameStatus.GuncellemeGerekli == true)
        {
            SetStatus("RequiredUpdate", isError: true);
            return;
        }

        _updateCancellation?.Cancel();
    }

    /// <summary>
    /// Maps each update stage onto the progress panel. Downloaded bytes drive the download
    /// percentage and completed files drive the install percentage; the verify and finalize stages
    /// show an indeterminate bar. Example: 52,428,800 of 104,857,600 bytes gives 50% and "50.0 /
    /// 100.0 MB", and 3,145,728 bytes/s reads "3.0 MB/s".
    /// </summary>
    private void ApplyUpdateProgress(UpdateProgressReport report)
    {
        const double bytesPerMegabyte = 1024d * 1024d;

        switch (report.Stage)
        {
            case UpdateStage.Downloading:
            {
                UpdateProgressBar.IsIndeterminate = false;
                // A zero total shows 0% instead of dividing by zero; the clamp limits only the
                // bar, while the text prints the computed percentage.
                var percent = report.TotalBytes > 0
                    ? (double)report.DownloadedBytes / report.TotalBytes * 100d
                    : 0d;
                UpdateProgressBar.Value = Math.Clamp(percent, 0d, 100d);
                UpdatePercentText.Text = $"{percent:F0}%";
                UpdateStageText.Text = T("GameFilesDownloadingPleaseWait");
                UpdateFileCountText.Text = string.Format(T("FileProgress"), report.CompletedFiles, report.TotalFiles);
                UpdateBytesText.Text = $"{report.DownloadedBytes / bytesPerMegabyte:F1} / {report.TotalBytes / bytesPerMegabyte:F1} MB";
                UpdateSpeedText.Text = report.SpeedBytesPerSecond > 0
                    ? $"{report.SpeedBytesPerSecond / bytesPerMegabyte:F1} MB/s"
                    : "";
                break;
            }
            case UpdateStage.VerifyingStaged:
                UpdateStageText.Text = T("VerifyingStagedFiles");
                UpdateSpeedText.Text = "";
                UpdateProgressBar.IsIndeterminate = true;
                break;
            case UpdateStage.Installing:
            {
                UpdateProgressBar.IsIndeterminate = false;
                // With no files to install, the stage counts as complete at 100%.
                var percent = report.TotalFiles > 0
                    ? (double)report.CompletedFiles / report.TotalFiles * 100d
                    : 100d;
                UpdateProgressBar.Value = Math.Clamp(percent, 0d, 100d);
                UpdatePercentText.Text = $"{percent:F0}%";
                UpdateStageText.Text = T("InstallingFiles");
                UpdateFileCountText.Text = string.Format(T("FileProgress"), report.CompletedFiles, report.TotalFiles);
                UpdateSpeedText.Text = "";
                break;
            }
            case UpdateStage.Finalizing:
                UpdateStageText.Text = T("FinalizingUpdate");
                UpdateSpeedText.Text = "";
                UpdateProgressBar.IsIndeterminate = true;
                break;
        }
    }

    /// <summary>
    /// Verifies the installed files against the profile's configuration. Any exception, including a
    /// configuration failure, becomes a failed result with zero counts and the exception message,
    /// so the caller shows a repair request instead of crashing.
    /// </summary>
    private async Task<GameInstallVerificationResult> VerifyLocalIntegrityAsync(string installRoot)
    {
        try
        {
            var config = UpdateConfiguration.FromEnvironment(_gameProfile);
            using var installer = new GameInstallService(config, profile: _gameProfile);
            return await installer.VerifyInstallAsync(installRoot);
        }
        catch (Exception ex)
        {
            return new GameInstallVerificationResult(false, 0, 0, 0, 0, ex.Message);
        }
    }

    /// <summary>
    /// Asks the user whether to apply an optional update, showing the installed and target versions
    /// and the package size; a required update returns true without asking. A failed size lookup is
    /// passed as 0 bytes, so the prompt still appears.
    /// </summary>
    private async Task<bool> ConfirmOptionalUpdateAsync(GameAccessStatus status, string installRoot)
    {
        if (status.ZorunluGuncelleme == true)
        {
            return true;
        }

        var sizeBytes = 0L;
        try
        {
            var config = UpdateConfiguration.FromEnvironment(_gameProfile);
            using var installer = new GameInstallService(config, profile: _gameProfile);
            sizeBytes = await installer.GetSignedPackageSizeAsync(installRoot);
        }
        catch (Exception)
        {
            sizeBytes = 0L;
        }
        return LauncherStartupUpdateDialog.ShowPrompt(
            _language,
            status.KuruluVersiyon ?? T("UnknownVersion"),
            status.GuncelVersiyon ?? T("UnknownVersion"),
            sizeBytes,
            mandatory: false,
            allowSkip: true);
    }

    /// <summary>
    /// Creates an account. When the server also returns session tokens the user is signed in at
    /// once; otherwise the login card opens with the username filled in.
    /// </summary>
    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        var username = RegisterUsernameBox.Text.Trim();
        var email = RegisterEmailBox.Text.Trim();
        var password = RegisterPasswordBox.Password;

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            SetStatus("EnterRegistrationDetails", isError: true);
            return;
        }

        SetBusy(true);
        SetStatus("CreatingAccount");
        var result = await _api.RegisterAsync(username, password, _languageCode ?? "tr", email);
        RegisterPasswordBox.Clear();

        // The server's message is shown as the detail under an empty key; it is copied onto the
        // register card here only if SetStatus left that card's text empty.
        if (!result.Success)
        {
            var suffix = string.IsNullOrWhiteSpace(result.Message) ? T("MissingInformation") : result.Message;
            SetStatus(null, isError: true, customDetail: suffix);
            if (RegisterMessageText != null && string.IsNullOrWhiteSpace(RegisterMessageText.Text))
            {
                RegisterMessageText.Text = suffix;
                RegisterMessageText.Foreground = new SolidColorBrush(Color.FromRgb(240, 122, 109));
                RegisterMessageText.Visibility = Visibility.Visible;
            }
            SetBusy(false);
            return;
        }

        if (result.HasSessionTokens)
        {
            // Registration returned session tokens: sign in directly
            _lastRefreshTokenSaved = SaveRefreshToken(result.RefreshToken);
            SetSession(result, _lastRefreshTokenSaved ? "SignedInSuccessfully" : "SessionSaveWarning");
            // Registration saves the current language locally without asking the server, unlike
            // sign-in.
            bool localProfileSaved = SaveLocalPreference(_username, _languageCode ?? "tr");
            if (SessionPanel.Visibility == Visibility.Visible)
            {
                await CheckGameAccessAsync();
            }

            if (!localProfileSaved || _localPreferenceSaveFailed)
            {
                SetStatus("LocalPreferenceSaveWarning", isError: true);
            }
            else if (!_lastRefreshTokenSaved)
            {
                SetStatus("SessionSaveWarning", isError: true);
            }
            else
            {
                // Distinguish new vs existing account registration
                if (string.Equals(result.Code, "EXISTING_ACCOUNT_TDM_READY", StringComparison.Ordinal))
                {
                    SetStatus("ExistingAccountReady");
                }
                else
                {
                    SetStatus("SignedInSuccessfully");
                }
            }
            SetBusy(false);
            return;
        }

        // Account created without a session — need explicit login
        LoginUsernameBox.Text = username;
        ShowLoginMode();
        SetStatus("AccountCreated");
        SetBusy(false);
    }

    /// <summary>
    /// Revokes the refresh token on the server, then clears the local session whatever the answer;
    /// a failed revoke only changes the final message to SignedOutUnconfirmed. The saved token is
    /// removed even when revoke fails, and the username box keeps the signed-in name for the next
    /// sign-in.
    /// </summary>
    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        var refreshToken = _refreshToken;
        var signedInUsername = _username;
        SetBusy(true);
        var finalStatusKey = "SignedOut";
        bool statusIsError = false;

        if (!string.IsNullOrWhiteSpace(refreshToken))
        {
            var revoke = await _api.RevokeAsync(refreshToken);
            if (!revoke.Success)
            {
                finalStatusKey = "SignedOutUnconfirmed";
                statusIsError = true;
            }
        }

        ClearSavedSession();

        _accessToken = null;
        _refreshToken = null;
        _username = null;
        _accessTokenExpiresAt = DateTimeOffset.MinValue;
        _gameLaunchAllowed = false;
        _serverGameName = null;
        _installedVersion = null;
        _currentVersion = null;
        _latestGameStatus = null;
        _updateRecoveryBlocked = false;
        _versionReportPending = false;
        UpdateGameButton.Visibility = Visibility.Collapsed;
        LoginUsernameBox.Text = signedInUsername ?? LoginUsernameBox.Text;
        // Reverts to the last server-confirmed language, or tr if none was ever confirmed.
        SetCurrentLanguage(_lastConfirmedLanguageCode ?? "tr");
        ShowLoginMode();
        SetStatus(finalStatusKey, isError: statusIsError);
        SetBusy(false);
    }

    // ==================== UI MODE SWITCHING ====================

    private void ShowLogin_Click(object sender, RoutedEventArgs e)
    {
        ShowLoginMode();
        SetStatus(null);
    }

    private void ShowRegister_Click(object sender, RoutedEventArgs e)
    {
        ShowRegisterMode();
        SetStatus(null);
    }

    // ==================== GAME SELECTION MODE ====================

    private void ShowGameSelection()
    {
        // Returns to the library: the auth and session panels hide, and both cards become
        // clickable again by storing their game code in Tag, which GameCard_Click reads. Branding
        // resets to TDM and the cards are reordered by last play.
        _isGameSelectionVisible = true;

        // Hide authentication panels
        LibraryArea.Visibility = Visibility.Visible;
        AuthView.Visibility = Visibility.Collapsed;
        ProfileAreaPanel.Visibility = Visibility.Collapsed;
        SessionPanel.Visibility = Visibility.Collapsed;
        AuthPanel.Visibility = Visibility.Collapsed;

        if (TdmGameCard != null)
        {
            TdmGameCard.Visibility = Visibility.Visible;
            // UpdateGameCardVisibilityForSession clears this Tag while a session is shown, so the
            // card stops acting as a selector; it is restored here.
            TdmGameCard.Tag = GameProfileRegistry.RensaviaTdm.GameCode;
            TdmGameCard.Cursor = System.Windows.Input.Cursors.Hand;
        }
        if (TdmStatusText != null)
        {
            TdmStatusText.Visibility = Visibility.Visible;
        }
        if (TdmSelectButton != null)
        {
            TdmSelectButton.Visibility = Visibility.Visible;
        }

        if (RaceGameCard != null)
        {
            RaceGameCard.Visibility = Visibility.Visible;
            RaceGameCard.Tag = GameProfileRegistry.RensaviaRace.GameCode;
            RaceGameCard.Cursor = System.Windows.Input.Cursors.Hand;
        }

        ApplyActiveGameCardBranding(GameProfileRegistry.RensaviaTdm);

        if (SelectedGameText != null)
        {
            SelectedGameText.Text = string.Empty;
        }

        SetStatus(null);
        ApplyGameOrder();
        UpdateTdmCardStatusText();
        UpdateRaceCardStatusText();
        UpdateLanguageSelectorEnabled();
    }

    /// <summary>
    /// Sets the RACE card's text and button from whether the profile is configured and whether a
    /// saved refresh token exists for it. A separate store bound to the RACE code is read, so the
    /// shared store's current game code does not matter, and any read failure counts as no saved
    /// session.
    /// </summary>
    private void UpdateRaceCardStatusText()
    {
        if (RaceStatusText == null)
        {
            return;
        }

        if (!GameProfileRegistry.RensaviaRace.IsLauncherConfigured)
        {
            RaceStatusText.Text = T("RaceApiNotConfigured");
            if (RaceSelectButton != null)
            {
                RaceSelectButton.IsEnabled = false;
                RaceSelectButton.Content = _language == LauncherLanguage.Turkish
                    ? "YAPILANDIRMA BEKLENİYOR"
                    : "AWAITING CONFIGURATION";
            }
            return;
        }

        bool hasSession = false;
        try
        {
            var raceTokenStore = new DpapiRefreshTokenStore(GameProfileRegistry.RensaviaRace.GameCode);
            var raceToken = raceTokenStore.Load();
            hasSession = !string.IsNullOrWhiteSpace(raceToken);
        }
        catch { }

        if (hasSession)
        {
            RaceStatusText.Text = _language == LauncherLanguage.Turkish
                ? "Kayıtlı oturum hazır. Oynamak için RACE'i seçin."
                : "Saved session ready. Select to play RACE.";

            if (RaceSelectButton != null)
            {
                RaceSelectButton.IsEnabled = true;
                // GameSelectButtonVisibility hides the button while the session panel is showing.
                RaceSelectButton.Visibility = GameSelectButtonVisibility;
                RaceSelectButton.Content = _language == LauncherLanguage.Turkish
                    ? "OYNA"
                    : "PLAY";
            }
        }
        else
        {
            RaceStatusText.Text = _language == LauncherLanguage.Turkish
                ? "RENSAVIA RACE'e giriş yapın."
                : "Sign in to RENSAVIA RACE.";

            if (RaceSelectButton != null)
            {
                RaceSelectButton.IsEnabled = true;
                RaceSelectButton.Visibility = GameSelectButtonVisibility;
                RaceSelectButton.Content = _language == LauncherLanguage.Turkish
                    ? "SEÇ"
                    : "SELECT";
            }
        }
    }

    /// <summary>
    /// Same rules as the RACE card, except that an unconfigured TDM button still follows
    /// GameSelectButtonVisibility instead of keeping its current visibility.
    /// </summary>
    private void UpdateTdmCardStatusText()
    {
        if (TdmStatusText == null)
        {
            return;
        }

        if (!GameProfileRegistry.RensaviaTdm.IsLauncherConfigured)
        {
            TdmStatusText.Text = T("GameNotConfigured");
            if (TdmSelectButton != null)
            {
                TdmSelectButton.IsEnabled = false;
                TdmSelectButton.Visibility = GameSelectButtonVisibility;
                TdmSelectButton.Content = _language == LauncherLanguage.Turkish
                    ? "YAPILANDIRMA BEKLENİYOR"
                    : "AWAITING CONFIGURATION";
            }
            return;
        }

        // Check if there is a saved session for TDM
        bool hasSession = false;
        try
        {
            var tdmTokenStore = new DpapiRefreshTokenStore(GameProfileRegistry.RensaviaTdm.GameCode);
            var tdmToken = tdmTokenStore.Load();
            hasSession = !string.IsNullOrWhiteSpace(tdmToken);
        }
        catch { }

        if (hasSession)
        {
            TdmStatusText.Text = _language == LauncherLanguage.Turkish
                ? "Kayıtlı oturum hazır. Oynamak için TDM'i seçin."
                : "Saved session ready. Select to play TDM.";
            
            if (TdmSelectButton != null)
            {
                TdmSelectButton.IsEnabled = true;
                TdmSelectButton.Visibility = GameSelectButtonVisibility;
                TdmSelectButton.Content = _language == LauncherLanguage.Turkish ? "OYNA" : "PLAY";
            }
        }
        else
        {
            TdmStatusText.Text = _language == LauncherLanguage.Turkish
                ? "RENSAVIA TDM'e giriş yapın."
                : "Sign in to RENSAVIA TDM.";

            if (TdmSelectButton != null)
            {
                TdmSelectButton.IsEnabled = true;
                TdmSelectButton.Visibility = GameSelectButtonVisibility;
                TdmSelectButton.Content = _language == LauncherLanguage.Turkish ? "SEÇ" : "SELECT";
            }
        }
    }

    /// <summary>
    /// Reorders the cards to match OrderByLastPlayed. The TDM profile maps to the TDM card and
    /// every other profile to the RACE card, and a card already listed is skipped. The panel is
    /// rebuilt only when the mapped card count equals its child count, so a panel holding any other
    /// child keeps its order.
    /// </summary>
    private void ApplyGameOrder()
    {
        if (GameCardsPanel == null)
        {
            return;
        }

        var orderedProfiles = _gamePreferenceStore.OrderByLastPlayed(GameProfileRegistry.All).ToList();
        var orderedElements = new List<UIElement>();
        foreach (var profile in orderedProfiles)
        {
            UIElement element = profile.GameCode == GameProfileRegistry.RensaviaTdm.GameCode ? TdmGameCard : RaceGameCard;
            if (!orderedElements.Contains(element))
            {
                orderedElements.Add(element);
            }
        }

        if (orderedElements.Count == GameCardsPanel.Children.Count)
        {
            // Clearing first detaches the cards, because a WPF element can have only one parent at
            // a time.
            GameCardsPanel.Children.Clear();
            foreach (var element in orderedElements)
            {
                GameCardsPanel.Children.Add(element);
            }
        }
    }

    /// <summary>
    /// Cards without a string Tag, such as the card hosting a session, and unknown game codes are
    /// ignored.
    /// </summary>
    private void GameCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string gameCode)
        {
            return;
        }

        if (!GameProfileRegistry.TryGetByCode(gameCode, out var profile) || profile is null)
        {
            return;
        }

        SelectGame(profile);
    }

    private void RaceSelectButton_Click(object sender, RoutedEventArgs e)
    {
        SelectGame(GameProfileRegistry.RensaviaRace);
    }

    private void TdmSelectButton_Click(object sender, RoutedEventArgs e)
    {
        SelectGame(GameProfileRegistry.RensaviaTdm);
    }

    /// <summary>
    /// Opens a game: switch context, show the auth card or a not-configured message, start the
    /// files check without awaiting it, and await a session restore. When a saved token exists the
    /// login form is hidden at once, so it does not flash before the restore finishes.
    /// </summary>
    private async void SelectGame(GameProfile profile)
    {
        // Switch profile context FIRST so all subsequent operations use the correct endpoint/preferences
        SwitchGameContext(profile);

        _isGameSelectionVisible = false;
        LibraryArea.Visibility = Visibility.Collapsed;
        AuthView.Visibility = Visibility.Visible;
        ProfileAreaPanel.Visibility = Visibility.Collapsed;
        SessionPanel.Visibility = Visibility.Collapsed;

        if (SelectedGameText != null)
        {
            SelectedGameText.Text = profile.DisplayName;
        }

        // Without API settings only the heading and an error remain; neither the files check nor
        // the restore runs.
        if (!profile.HasApiConfiguration)
        {
            AuthPanel.Visibility = Visibility.Visible;
            LoginPanel.Visibility = Visibility.Collapsed;
            RegisterPanel.Visibility = Visibility.Collapsed;
            LoginTabButton.Visibility = Visibility.Collapsed;
            RegisterTabButton.Visibility = Visibility.Collapsed;
            HeadingText.Text = profile.DisplayName;
            SetStatus(profile.NotConfiguredMessageKey ?? "GameNotConfigured", isError: true);
            UpdateLanguageSelectorEnabled();
            return;
        }

        AuthPanel.Visibility = Visibility.Visible;
        LoginTabButton.Visibility = Visibility.Visible;
        RegisterTabButton.Visibility = Visibility.Visible;
        HeadingText.Text = profile.DisplayName;

        // Try restoring a session for this profile — restore rotates per-game
        // token store. Hide the login form while restore is in flight to avoid
        // a login/restore visual race.
        string? restoreTokenPreview = null;
        try
        {
            // Read only to choose the first view; TryRestoreSessionForSelectedGameAsync loads the
            // token again.
            restoreTokenPreview = _tokenStore.Load();
        }
        catch { }

        if (!string.IsNullOrWhiteSpace(restoreTokenPreview))
        {
            if (LoginPanel is not null)
            {
                LoginPanel.Visibility = Visibility.Collapsed;
            }
            if (RegisterPanel is not null)
            {
                RegisterPanel.Visibility = Visibility.Collapsed;
            }

            HeadingText.Text = T("RestoringSession");
            SetStatus("RestoringSession");
        }
        else
        {
            ShowLoginMode();
            SetStatus(null);
        }

        if (SelectedGameText != null)
        {
            SelectedGameText.Text = profile.DisplayName;
        }
        UpdateLanguageSelectorEnabled();

        // The task is discarded: it catches its own exceptions and drops stale results by
        // comparing the profile and its own token source.
        _ = StartGameFilesCheckAsync(profile);
        await TryRestoreSessionForSelectedGameAsync();
    }

    /// <summary>
    /// Runs the startup install flow for one profile, keeping Play disabled until it reports
    /// ProceedToLogin. Each run cancels the previous one and owns its own token source; results and
    /// status callbacks are dropped when that source was cancelled or the active profile changed in
    /// the meantime. On failure it writes StatusText directly rather than through SetStatus, so the
    /// card mirrors are not updated.
    /// </summary>
    private async Task StartGameFilesCheckAsync(GameProfile profile)
    {
        try
        {
            // Cancelling before disposing tells an older check to stop; errors from these calls
            // are ignored.
            _gameFilesCheckCts?.Cancel();
            _gameFilesCheckCts?.Dispose();
        }
        catch { }
        var cts = new CancellationTokenSource();
        _gameFilesCheckCts = cts;

        _gameFilesReady = false;
        UpdateGameLaunchButtonEnabled();

        try
        {
            var outcome = await GameInstallStartupFlow.RunAsync(
                _language,
                cts.Token,
                msg => Dispatcher.Invoke(() =>
                {
                    // Only update UI if this check is still current and the same profile is active.
                    if (!cts.IsCancellationRequested && _gameProfile == profile)
                    {
                        SetStatus(msg);
                    }
                }),
                hideSplash: null,
                profile: profile);

            // The profile may have changed during the await; a stale run must not touch the
            // files-ready flag or the status.
            if (cts.IsCancellationRequested || _gameProfile != profile)
            {
                return;
            }

            if (outcome.ProceedToLogin)
            {
                _gameFilesReady = true;
                UpdateGameLaunchButtonEnabled();
                // Clear the status unless an error is being shown.
                if (_statusKey is null || !_statusIsError)
                {
                    SetStatus(null);
                }
            }
            else
            {
                _gameFilesReady = false;
                UpdateGameLaunchButtonEnabled();
                var detail = outcome.ErrorDetail ?? string.Empty;
                var message = T(outcome.MessageKey);
                if (!string.IsNullOrWhiteSpace(detail))
                {
                    message += System.Environment.NewLine + detail;
                }
                // Written straight to the status line with the error colour, storing key, error
                // flag and detail so ApplyLanguage can redraw it later.
                StatusText.Text = message;
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(242, 137, 126));
                StatusText.ToolTip = string.IsNullOrWhiteSpace(detail) ? null : detail;
                _statusKey = outcome.MessageKey;
                _statusIsError = true;
                _statusDetail = detail;
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when user switches game context or cancels.
        }
        catch (Exception ex)
        {
            if (cts.IsCancellationRequested || _gameProfile != profile)
            {
                return;
            }

            _gameFilesReady = false;
            UpdateGameLaunchButtonEnabled();
            SetStatus("GameInstallFailed", isError: true, customDetail: ex.Message);
        }
    }

    /// <summary>
    /// Cancels any pending check, rotates the per-profile token store, and
    /// resets API client identity. Login remains available and Play stays gated
    /// until the selected game's files are confirmed ready.
    /// </summary>
    private void SwitchGameContext(GameProfile profile)
    {
        // Cancelling and clearing the source makes a running check see cancellation and discard
        // its results.
        try
        {
            _gameFilesCheckCts?.Cancel();
            _gameFilesCheckCts?.Dispose();
        }
        catch { }
        _gameFilesCheckCts = null;
        _gameFilesReady = false;

        _gameProfile = profile;
        _tokenStore.SetGameCode(profile.GameCode);

        // Recreate the API client with the profile-specific endpoint.
        try
        {
            _api.Dispose();
        }
        catch { }
        // A profile without API settings still gets a client on the TDM endpoint, so _api is
        // replaced by a live client in either branch.
        _api = profile.HasApiConfiguration && !string.IsNullOrWhiteSpace(profile.ApiBaseUrl)
            ? new ApiClient(new Uri(profile.ApiBaseUrl, UriKind.Absolute))
            : new ApiClient(new Uri(GameProfileRegistry.RensaviaTdm.ApiBaseUrl, UriKind.Absolute));

        // Drops the previous game's tokens and update state, so no status from one profile carries
        // over to the next.
        ClearCurrentGameSession();
    }

    /// <summary>
    /// Tries to restore a session for the currently-selected game. On success,
    /// shows the session area (game status visible). On expired/missing token,
    /// shows the login form for that game.
    /// </summary>
    private async Task TryRestoreSessionForSelectedGameAsync()
    {
        // Reads the saved token again rather than using the preview from SelectGame, then
        // exchanges it for a fresh session.
        string? refreshToken;
        try
        {
            refreshToken = _tokenStore.Load();
        }
        catch
        {
            // Refresh token could not be decrypted (wrong user/profile). Fall through to login.
            return;
        }

        if (string.IsNullOrWhiteSpace(refreshToken) || !_gameProfile.HasApiConfiguration)
        {
            return;
        }

        SetBusy(true);
        if (LoginPanel is not null)
        {
            LoginPanel.Visibility = Visibility.Collapsed;
        }
        if (RegisterPanel is not null)
        {
            RegisterPanel.Visibility = Visibility.Collapsed;
        }

        HeadingText.Text = T("RestoringSession");
        SetStatus("RestoringSession");

        try
        {
            // A successful refresh returns a new refresh token, which is saved over the old one.
            var refresh = await _api.RefreshAsync(refreshToken);
            if (refresh.Success && refresh.HasSessionTokens)
            {
                _lastRefreshTokenSaved = SaveRefreshToken(refresh.RefreshToken);
                SetSession(refresh, _lastRefreshTokenSaved ? "SessionRestored" : "SessionRenewSaveWarning");
                await CheckGameAccessAsync();
                if (!_lastRefreshTokenSaved)
                {
                    SetStatus("SessionRenewSaveWarning", isError: true);
                }
                return;
            }

            // A 400 or 401 means the saved token was rejected, so it is deleted; other failures
            // keep it for a later attempt.
            if (refresh.StatusCode is 400 or 401)
            {
                try { _tokenStore.Clear(); } catch { }
                ShowLoginMode();
                SetStatus("SavedSessionExpired", isError: true);
                return;
            }

            ShowLoginMode();
            SetStatus("ServerUnavailable", isError: true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Leaves the game without revoking or deleting its saved token, so its card shows a saved
    /// session the next time the library is shown.
    /// </summary>
    private void BackToGamesButton_Click(object sender, RoutedEventArgs e)
    {
        ClearCurrentGameSession();
        ShowGameSelection();
    }

    /// <summary>
    /// Resets only the in-memory session and update state; the saved refresh token stays. Play is
    /// shown but disabled, so it cannot be pressed before the next access check.
    /// </summary>
    private void ClearCurrentGameSession()
    {
        _accessToken = null;
        _refreshToken = null;
        _username = null;
        _accessTokenExpiresAt = DateTimeOffset.MinValue;
        _gameLaunchAllowed = false;
        _serverGameName = null;
        _installedVersion = null;
        _currentVersion = null;
        _latestGameStatus = null;
        _updateRecoveryBlocked = false;
        _versionReportPending = false;
        _localIntegrityOk = true;
        _failedMandatoryUpdateVersion = null;
        UpdateProgressPanel.Visibility = Visibility.Collapsed;
        UpdateGameButton.Visibility = Visibility.Collapsed;
        CancelUpdateButton.Visibility = Visibility.Collapsed;
        NoAccessMessageText.Visibility = Visibility.Collapsed;
        PlayGameButton.Visibility = Visibility.Visible;
        PlayGameButton.IsEnabled = false;
    }

    /// <summary>
    /// Also clears _gameLaunchAllowed, which takes effect at the next UpdateGameLaunchButtonEnabled
    /// call.
    /// </summary>
    private void ShowLoginMode()
    {
        HeadingText.Text = T("WelcomeBack");
        AuthView.Visibility = Visibility.Visible;
        LibraryArea.Visibility = Visibility.Collapsed;
        ProfileAreaPanel.Visibility = Visibility.Collapsed;
        AuthPanel.Visibility = Visibility.Visible;
        LoginPanel.Visibility = Visibility.Visible;
        RegisterPanel.Visibility = Visibility.Collapsed;
        SessionPanel.Visibility = Visibility.Collapsed;
        _isGameSelectionVisible = false;
        _gameLaunchAllowed = false;

        LoginTabButton.Background = new SolidColorBrush(Color.FromRgb(42, 48, 59));
        LoginTabButton.Foreground = Brushes.White;
        RegisterTabButton.Background = Brushes.Transparent;
        RegisterTabButton.Foreground = new SolidColorBrush(Color.FromRgb(134, 145, 162));

        if (SelectedGameText != null)
        {
            SelectedGameText.Text = _gameProfile?.DisplayName ?? string.Empty;
        }
        UpdateLanguageSelectorEnabled();
    }

    private void ShowRegisterMode()
    {
        HeadingText.Text = T("CreateYourAccount");
        AuthView.Visibility = Visibility.Visible;
        LibraryArea.Visibility = Visibility.Collapsed;
        ProfileAreaPanel.Visibility = Visibility.Collapsed;
        AuthPanel.Visibility = Visibility.Visible;
        LoginPanel.Visibility = Visibility.Collapsed;
        RegisterPanel.Visibility = Visibility.Visible;
        SessionPanel.Visibility = Visibility.Collapsed;
        _isGameSelectionVisible = false;
        _gameLaunchAllowed = false;

        if (SelectedGameText != null)
        {
            SelectedGameText.Text = _gameProfile?.DisplayName ?? string.Empty;
        }

        LoginTabButton.Background = Brushes.Transparent;
        LoginTabButton.Foreground = new SolidColorBrush(Color.FromRgb(134, 145, 162));
        RegisterTabButton.Background = new SolidColorBrush(Color.FromRgb(42, 48, 59));
        RegisterTabButton.Foreground = Brushes.White;
        UpdateLanguageSelectorEnabled();
    }

    /// <summary>
    /// Applies the new tokens and switches to the session panel, resetting every per-status field,
    /// so no earlier status shows before the caller runs CheckGameAccessAsync.
    /// </summary>
    private void SetSession(ApiCallResult result, string statusKey)
    {
        ApplySessionTokens(result);

        _isGameSelectionVisible = false;
        HeadingText.Text = T("AccountReady");
        AuthView.Visibility = Visibility.Collapsed;
        LibraryArea.Visibility = Visibility.Visible;
        AuthPanel.Visibility = Visibility.Collapsed;
        SessionPanel.Visibility = Visibility.Visible;
        ProfileAreaPanel.Visibility = Visibility.Visible;
        SessionUsernameText.Text = _username;
        if (SelectedGameText != null)
        {
            SelectedGameText.Text = _gameProfile?.DisplayName ?? string.Empty;
        }
        UpdateGameCardVisibilityForSession();
        UpdateProfileArea();

        _gameAccessStatusKey = "CheckingGameAccess";
        _gameAccessIsError = false;
        _gameAccessIsNotice = false;
        _gameLaunchAllowed = false;
        _serverGameName = null;
        _installedVersion = null;
        _currentVersion = null;
        _latestGameStatus = null;
        _updateRecoveryBlocked = false;
        _versionReportPending = false;
        // Runs after the session panel is visible, so it picks the session heading and the active
        // profile's subtitle.
        ApplyLanguage();
        SetGameAccessMessage("CheckingGameAccess", isError: false);
        SetStatus(statusKey);
        UpdateLanguageSelectorEnabled();
    }

    private static bool IsRaceProfile(GameProfile? profile)
        => string.Equals(profile?.GameCode,
                         GameProfileRegistry.RensaviaRace.GameCode,
                         StringComparison.Ordinal);

    private Visibility GameSelectButtonVisibility
        => SessionPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;

    private void UpdateGameCardVisibilityForSession()
    {
        // The TDM card stays visible and hosts the session; its status message
        // and select button are hidden and the RACE card is collapsed.
        if (TdmGameCard != null)
        {
            TdmGameCard.Visibility = Visibility.Visible;
            // A null Tag makes GameCard_Click ignore clicks on the card while it hosts the
            // session.
            TdmGameCard.Tag = null;
            TdmGameCard.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        if (TdmStatusText != null)
        {
            TdmStatusText.Visibility = Visibility.Collapsed;
        }
        if (TdmSelectButton != null)
        {
            TdmSelectButton.Visibility = Visibility.Collapsed;
        }
        if (RaceGameCard != null)
        {
            RaceGameCard.Visibility = Visibility.Collapsed;
        }

        ApplyActiveGameCardBranding(_gameProfile);
    }

    private void ApplyActiveGameCardBranding(GameProfile? profile)
    {
        // A null profile counts as not RACE, so the cover image shows, while the title text falls
        // back to the RACE display name.
        var isRace = IsRaceProfile(profile);

        if (GameCoverImage != null)
        {
            // Cover image is shown only for TDM; RACE displays the
            // textual title block instead.
            GameCoverImage.Visibility = isRace ? Visibility.Collapsed : Visibility.Visible;
        }
        if (GameCoverTitleText != null)
        {
            GameCoverTitleText.Text = profile?.DisplayName ?? GameProfileRegistry.RensaviaRace.DisplayName;
            GameCoverTitleText.Visibility = isRace ? Visibility.Visible : Visibility.Collapsed;
        }
        if (GameCardSubtitleText != null)
        {
            GameCardSubtitleText.Text = isRace
                ? T("GameSubtitleRace")
                : T("GameSubtitleTdm");
        }
        if (GameNameText != null)
        {
            GameNameText.Text = profile?.DisplayName ?? T("DefaultGameName");
        }
    }

    /// <summary>
    /// The expiry is computed locally from ExpiresIn: 900 seconds received at 12:00:00 UTC makes
    /// CheckGameAccessAsync treat the token as stale from 12:15:00 and refresh before calling the
    /// server. The username falls back to the login box text when the result has none.
    /// </summary>
    private void ApplySessionTokens(ApiCallResult result)
    {
        _accessToken = result.AccessToken;
        _refreshToken = result.RefreshToken;
        _username = result.Username ?? LoginUsernameBox.Text.Trim();
        _accessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(result.ExpiresIn);
    }

    private void UpdateProfileArea()
    {
        var username = _username ?? string.Empty;

        if (ProfileUsernameText != null)
        {
            ProfileUsernameText.Text = username;
        }

        if (ProfileInitialText != null)
        {
            // Shows the first character uppercased, so "user42" gives "U"; an empty name shows K.
            ProfileInitialText.Text = string.IsNullOrWhiteSpace(username)
                ? "K"
                : username.Trim()[0].ToString().ToUpperInvariant();
        }
    }

    /// <summary>
    /// Clears launch state, refreshes the session when the token has expired or the server answers
    /// 401, and for RACE enrolls the user when the game is missing. It then recovers any pending
    /// update transaction, adopts the server language and applies the status through
    /// DisplayGameStatus. It returns whether launch is allowed; a false result with the
    /// RequiredUpdate key still leaves a usable _latestGameStatus for the update button.
    /// </summary>
    private async Task<bool> CheckGameAccessAsync()
    {
        _gameLaunchAllowed = false;
        _latestGameStatus = null;
        _updateRecoveryBlocked = false;
        _versionReportPending = false;
        UpdateGameLaunchButtonEnabled();

        if (string.IsNullOrWhiteSpace(_accessToken))
        {
            ShowGameAccessError("NoAccessToken");
            return false;
        }

        SetGameAccessMessage("CheckingGameAccess", isError: false);
        _serverGameName = null;
        _installedVersion = null;
        _currentVersion = null;
        GameNameText.Text = _gameProfile?.DisplayName ?? T("DefaultGameName");
        GameVersionText.Text = string.Empty;
        GameUpdateNoteText.Text = string.Empty;
        SetStatus(null);

        var activeGameCode = _gameProfile?.GameCode ?? GameProfileRegistry.RensaviaRace.GameCode;

        try
        {
            GameStatusCallResult status;
            // An expired token skips the network call and builds a 401 result, so the refresh path
            // below handles both cases the same way.
            if (DateTimeOffset.UtcNow >= _accessTokenExpiresAt)
            {
                status = new GameStatusCallResult(
                    false,
                    401,
                    "Session refresh required.",
                    null,
                    null);
            }
            else
            {
                status = await _api.GetGameStatusAsync(activeGameCode, _accessToken);
            }
            var refreshTokenSaveFailed = false;
            if (status.StatusCode == 401)
            {
                if (!await TryRefreshSessionAsync())
                {
                    ShowGameAccessError("StatusRefreshUnauthorized");
                    return false;
                }

                // Remembered so a failed token save can still show as a warning once the other
                // status messages are decided.
                refreshTokenSaveFailed = !_lastRefreshTokenSaved;

                status = await _api.GetGameStatusAsync(activeGameCode, _accessToken);
                // A second 401 straight after a successful refresh ends the session and deletes
                // the saved token.
                if (status.StatusCode == 401)
                {
                    ClearSavedSession();
                    ExpireSession();
                    ShowGameAccessError("StatusRefreshUnauthorized");
                    return false;
                }
            }

            if (!status.Success || status.Status is null)
            {
                // Only USER_GAME_NOT_FOUND on a RACE profile triggers enrollment; if it works the
                // status is fetched again and the language is sent without waiting for the reply.
                if (status.ErrorCode == "USER_GAME_NOT_FOUND" && IsRaceProfile(_gameProfile))
                {
                    SetGameAccessMessage("RaceMembershipActivating", isError: false, isNotice: true);
                    SetStatus("RaceMembershipActivating");

                    if (await EnsureRaceMembershipAsync())
                    {
                        status = await _api.GetGameStatusAsync(activeGameCode, _accessToken);
                        if (status.Success && status.Status is not null)
                        {
                            try
                            {
                                _ = _api.UpdateGameLanguageAsync(
                                    activeGameCode,
                                    _languageCode ?? "tr",
                                    _accessToken);
                            }
                            catch { }
                        }
                    }
                }

                if (!status.Success || status.Status is null)
                {
                    ShowGameAccessError(GameStatusFailureKey(status));
                    return false;
                }
            }

            _latestGameStatus = status.Status;

            // The status is stored, but without an install path the check stops;
            // TryGetGameInstallDirectory has shown the error.
            if (!TryGetGameInstallDirectory(out var gameInstallDirectory))
            {
                return false;
            }

            // An interrupted update transaction is recovered before the status is shown; if
            // recovery changed files the status is fetched again, so the versions shown match the
            // server's view after recovery.
            if (GameUpdateCoordinator.HasPendingTransaction(gameInstallDirectory))
            {
                var recovery = await GameUpdateCoordinator.RecoverPendingTransactionAsync(
                    gameInstallDirectory,
                    ReportInstalledVersionWithRefreshAsync,
                    _gameProfile ?? GameProfileRegistry.RensaviaRace);
                _versionReportPending = recovery.VersionReportPending;
                _updateRecoveryBlocked = recovery.MessageKey is "UpdateRecoveryFailed" or "UpdateRecoveryBusy";
                if (recovery.Success && recovery.Changed)
                {
                    status = await _api.GetGameStatusAsync(
                        activeGameCode,
                        _accessToken);
                    if (!status.Success || status.Status is null)
                    {
                        ShowGameAccessError(GameStatusFailureKey(status));
                        return false;
                    }
                    _latestGameStatus = status.Status;
                }
            }

            // The language comes from the server's DilKodu; an unrecognised code keeps the current
            // language and leads to LanguageUnavailable below.
            var languageSaved = ApplyServerLanguage(status.Status.DilKodu);
            DisplayGameStatus(status.Status);
            if (_updateRecoveryBlocked)
            {
                _gameLaunchAllowed = false;
                UpdateGameLaunchButtonEnabled();
                ShowGameAccessError("UpdateRecoveryFailed");
                return false;
            }
            // Only one warning can show, so the order sets priority; with none of them the status
            // line is cleared.
            if (!languageSaved)
            {
                SetStatus("LanguageUnavailable", isError: true);
            }
            else if (_versionReportPending)
            {
                SetStatus("UpdateVersionReportPending", isError: true);
            }
            else if (_localPreferenceSaveFailed)
            {
                SetStatus("LocalPreferenceSaveWarning", isError: true);
            }
            else if (refreshTokenSaveFailed)
            {
                SetStatus("SessionRenewSaveWarning", isError: true);
            }
            else
            {
                SetStatus(null);
            }

            return _gameLaunchAllowed;
        }
        catch (TaskCanceledException)
        {
            ShowGameAccessError("ApiTimeout");
            SetStatus("ApiTimeout", isError: true);
            return false;
        }
        catch (Exception ex)
        {
            ShowGameAccessError("ApiConnection");
            SetStatus("ApiConnection", isError: true, customDetail: ex.Message);
            return false;
        }
        finally
        {
            // Makes sure the panel is not left on the checking message, whichever way the method
            // exits.
            if (string.Equals(_gameAccessStatusKey, "CheckingGameAccess", StringComparison.Ordinal))
            {
                ShowGameAccessError("GameAccessUnavailable");
            }
        }
    }

    /// <summary>
    /// Returns null instead of an error, so callers choose their own fallback and message.
    /// </summary>
    private string? ResolveGameInstallDirectory()
    {
        var resolution = LauncherEnvironment.ResolveGameDirectory(_gameProfile);
        if (!resolution.Success || string.IsNullOrWhiteSpace(resolution.Path))
        {
            return null;
        }

        return resolution.Path;
    }

    /// <summary>
    /// Prefers a fresh resolution for the current profile, then the directory resolved at startup.
    /// When neither exists it shows GameInstallPathUnavailable and returns false with an empty
    /// path.
    /// </summary>
    private bool TryGetGameInstallDirectory(out string gameInstallDirectory)
    {
        var installDirectory = ResolveGameInstallDirectory();
        if (!string.IsNullOrWhiteSpace(installDirectory))
        {
            gameInstallDirectory = installDirectory;
            return true;
        }

        if (!string.IsNullOrWhiteSpace(_gameInstallDirectory))
        {
            gameInstallDirectory = _gameInstallDirectory;
            return true;
        }

        gameInstallDirectory = string.Empty;
        ShowGameAccessError("GameInstallPathUnavailable");
        return false;
    }

    /// <summary>
    /// Exchanges the refresh token for new tokens. A missing token, or a 400 or 401 answer, ends
    /// the session and shows the login card; other failures keep the session and only show an
    /// error. On success the new refresh token is saved, and _lastRefreshTokenSaved records whether
    /// that worked.
    /// </summary>
    private async Task<bool> TryRefreshSessionAsync()
    {
        if (string.IsNullOrWhiteSpace(_refreshToken))
        {
            ExpireSession();
            return false;
        }

        var refresh = await _api.RefreshAsync(_refreshToken);
        if (!refresh.Success || !refresh.HasSessionTokens)
        {
            if (refresh.StatusCode is 400 or 401)
            {
                ClearSavedSession();
                ExpireSession();
            }
            else
            {
                ShowGameAccessError(AuthFailureKey(refresh, isLogin: false));
            }
            return false;
        }

        ApplySessionTokens(refresh);
        _lastRefreshTokenSaved = SaveRefreshToken(refresh.RefreshToken);
        return true;
    }

    /// <summary>
    /// Callback for the updater: reports a version and, on 401, refreshes the tokens once and
    /// retries with the new access token. Without a token, or when the refresh fails, it returns a
    /// built 401 result, so the caller sees an unauthorized report.
    /// </summary>
    private async Task<InstalledVersionReportResult> ReportInstalledVersionWithRefreshAsync(
        string version,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_accessToken))
        {
            return new InstalledVersionReportResult(false, 401, null);
        }

        var report = await _api.ReportInstalledVersionAsync(
            _gameProfile.GameCode,
            version,
            _accessToken,
            cancellationToken);
        if (report.StatusCode != 401)
        {
            return report;
        }

        if (!await TryRefreshSessionAsync())
        {
            return new InstalledVersionReportResult(false, 401, null);
        }

        return await _api.ReportInstalledVersionAsync(
            _gameProfile.GameCode,
            version,
            _accessToken,
            cancellationToken);
    }

    /// <summary>
    /// Best-effort report: the first call and the retry after a refresh share one 5-second token
    /// source, and every exception is swallowed.
    /// </summary>
    private async Task ReportLastPlayedWithRefreshAsync(string gameCode)
    {
        if (string.IsNullOrWhiteSpace(_accessToken))
        {
            return;
        }

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var (_, statusCode, _) = await _api.ReportLastPlayedAsync(
                gameCode,
                _accessToken,
                cts.Token);

            if (statusCode == 401)
            {
                var refreshed = await TryRefreshSessionAsync();
                if (refreshed)
                {
                    await _api.ReportLastPlayedAsync(gameCode, _accessToken, cts.Token);
                }
            }
        }
        catch (Exception)
        {
            // Best effort; failures are ignored.
        }
    }

    /// <summary>
    /// Adopts the server's language as confirmed and saves it with the username. A local save
    /// failure is stored in _localPreferenceSaveFailed rather than returned, so the result only
    /// says whether the code was valid.
    /// </summary>
    private bool ApplyServerLanguage(string? languageCode)
    {
        if (!TryNormalizeLanguageCode(languageCode, out var normalized))
        {
            return false;
        }

        _lastConfirmedLanguageCode = normalized;
        _localPreferenceSaveFailed = !SaveLocalPreference(_username, normalized);
        SetCurrentLanguage(normalized);
        return true;
    }

    /// <summary>
    /// Turns a server status into launch permission, update-button state and the access message.
    /// updateNeeded starts from GuncellemeGerekli, but a parsable version pair can override it: a
    /// newer GuncelVersiyon forces it on, and an equal or older one turns it off when the update is
    /// not mandatory and OyunaGirisIzni is true. Example: GuncelVersiyon 1.2.0 against
    /// KuruluVersiyon 1.1.9 compares 2 &gt; 1 in the second part, so an update is needed.
    /// </summary>
    private void DisplayGameStatus(GameAccessStatus status)
    {
        _latestGameStatus = status;
        _gameLaunchAllowed = GameLaunchPolicy.CanLaunch(
            status.Aktif,
            status.OyunaGirisIzni,
            status.ZorunluGuncelleme,
            status.GuncellemeGerekli);
        if (_updateRecoveryBlocked)
        {
            _gameLaunchAllowed = false;
        }

        bool updateNeeded = status.GuncellemeGerekli == true;
        var comparedUpdateOrder = TryCompareVersions(
            status.GuncelVersiyon,
            status.KuruluVersiyon,
            out var versionsAreComparable);
        if (versionsAreComparable && comparedUpdateOrder > 0)
        {
            updateNeeded = true;
        }

        // Example: GuncellemeGerekli true with both versions 2.0, not mandatory and entry allowed,
        // is treated as up to date and hides the update button.
        if (versionsAreComparable && comparedUpdateOrder <= 0 &&
            status.ZorunluGuncelleme != true && status.OyunaGirisIzni == true)
        {
            updateNeeded = false;
        }
        // Local state overrides the server: a failed verification, a failed update or a required
        // update that is still pending blocks launch.
        if (!_localIntegrityOk) _gameLaunchAllowed = false;
        if (_failedMandatoryUpdateVersion is not null) _gameLaunchAllowed = false;
        if (status.ZorunluGuncelleme == true && updateNeeded)
        {
            _gameLaunchAllowed = false;
        }
        UpdateGameButton.Visibility = status.Aktif == true && updateNeeded
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateGameLaunchButtonEnabled();
        // Set after UpdateGameLaunchButtonEnabled; also disabled while busy, after blocked
        // recovery or with a pending version report.
        UpdateGameButton.IsEnabled = !_isBusy && status.Aktif == true && updateNeeded &&
            !_updateRecoveryBlocked && !_versionReportPending;
        _serverGameName = string.IsNullOrWhiteSpace(status.OyunAdi) ? null : status.OyunAdi;
        _installedVersion = string.IsNullOrWhiteSpace(status.KuruluVersiyon) ? T("UnknownVersion") : status.KuruluVersiyon;
        _currentVersion = string.IsNullOrWhiteSpace(status.GuncelVersiyon) ? T("UnknownVersion") : status.GuncelVersiyon;
        GameNameText.Text = _serverGameName ?? _gameProfile?.DisplayName ?? T("DefaultGameName");
        GameVersionText.Text = string.Format(T("VersionLine"), _installedVersion, _currentVersion);
        GameUpdateNoteText.Text = status.GuncellemeNotu ?? string.Empty;

        // The first matching case wins: unavailable game, required update, optional update, ready,
        // and otherwise no access.
        if (status.Aktif == false)
        {
            SetGameAccessMessage("GameUnavailable", isError: true);
        }
        else if (status.ZorunluGuncelleme == true && updateNeeded)
        {
            SetGameAccessMessage("RequiredUpdate", isError: true);
        }
        else if (updateNeeded && status.ZorunluGuncelleme == false && status.OyunaGirisIzni == true)
        {
            SetGameAccessMessage("OptionalUpdate", isError: false, isNotice: true);
        }
        else if (status.OyunaGirisIzni == true)
        {
            SetGameAccessMessage("GameReady", isError: false);
        }
        else
        {
            SetGameAccessMessage("GameAccessUnavailable", isError: true);
        }

        UpdateAccessUi(status, updateNeeded);
    }

    /// <summary>
    /// Chooses between showing Play and showing the no-access message. A pending required update
    /// keeps Play visible, though disabled, while the update runs; with no status the message shows
    /// only after an access error. Example: Aktif true, OyunaGirisIzni false and not mandatory
    /// shows the message and hides Play.
    /// </summary>
    private void UpdateAccessUi(GameAccessStatus? status, bool updateNeeded)
    {
        if (NoAccessMessageText == null || PlayGameButton == null)
        {
            return;
        }

        var canLaunch = status?.Aktif == true && status.OyunaGirisIzni == true;
        var requiredUpdatePending = status?.ZorunluGuncelleme == true && updateNeeded;
        var showNoAccess = (status is null && _gameAccessIsError) ||
            (status is not null && !canLaunch && !requiredUpdatePending) ||
            _updateRecoveryBlocked;

        NoAccessMessageText.Visibility = showNoAccess
            ? Visibility.Visible
            : Visibility.Collapsed;
        PlayGameButton.Visibility = showNoAccess
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Shows one key both in the session panel and on the status line and disables Play; the last
    /// known status stays, with its GuncellemeGerekli flag used as updateNeeded.
    /// </summary>
    private void ShowGameAccessError(string key)
    {
        _gameLaunchAllowed = false;
        UpdateGameLaunchButtonEnabled();
        SetGameAccessMessage(key, isError: true);
        SetStatus(key, isError: true);
        UpdateAccessUi(_latestGameStatus, _latestGameStatus?.GuncellemeGerekli == true);
    }

    /// <summary>
    /// Stores the key and tone so ApplyLanguage can redraw the same message in another language;
    /// error takes precedence over notice for the colour.
    /// </summary>
    private void SetGameAccessMessage(string key, bool isError, bool isNotice = false)
    {
        _gameAccessStatusKey = key;
        _gameAccessIsError = isError;
        _gameAccessIsNotice = isNotice;
        SessionStatusText.Text = T(key);
        SessionStatusText.Foreground = new SolidColorBrush(
            isError
                ? Color.FromRgb(242, 137, 126)
                : isNotice
                    ? Color.FromRgb(242, 190, 112)
                    : Color.FromRgb(138, 212, 164));
        if (NoAccessMessageText != null)
        {
            NoAccessMessageText.Text = T(key);
        }
    }

    /// <summary>
    /// Shows a status key plus an optional detail and stores all three, so ApplyLanguage can
    /// translate it later. The detail is shown only for errors. When the login or register card is
    /// visible the message moves onto that card and the bottom line is emptied. Example: key
    /// ApiConnection as an error with detail "timeout" shows the translated text, a newline, then
    /// "timeout", which also becomes the tooltip.
    /// </summary>
    private void SetStatus(string? key, bool isError = false, string? customDetail = null)
    {
        _statusKey = key;
        _statusIsError = isError;
        _statusDetail = customDetail;

        var message = key is null ? string.Empty : T(key);
        string displayMessage;
        if (!string.IsNullOrWhiteSpace(customDetail) && isError)
        {
            displayMessage = string.IsNullOrWhiteSpace(message)
                ? customDetail
                : message + "\n" + customDetail;
            StatusText.ToolTip = customDetail;
        }
        else
        {
            displayMessage = message;
            StatusText.ToolTip = null;
        }

        var defaultForeground = new SolidColorBrush(
            isError
                ? Color.FromRgb(242, 137, 126)
                : Color.FromRgb(170, 180, 194));

        StatusText.Text = displayMessage;
        StatusText.Foreground = defaultForeground;

        // In auth mode, show the same message/tone directly
        // above the visible Sign In / Register card so it is not hidden below it.
        bool authVisible = AuthView is not null && AuthView.Visibility == Visibility.Visible;
        bool loginCardVisible = authVisible && LoginPanel is not null && LoginPanel.Visibility == Visibility.Visible;
        bool registerCardVisible = authVisible && RegisterPanel is not null && RegisterPanel.Visibility == Visibility.Visible;

        if (LoginMessageText is not null)
        {
            if (loginCardVisible && !string.IsNullOrWhiteSpace(displayMessage))
            {
                LoginMessageText.Text = displayMessage;
                LoginMessageText.Foreground = defaultForeground;
                LoginMessageText.Visibility = Visibility.Visible;
            }
            else
            {
                LoginMessageText.Text = string.Empty;
                LoginMessageText.Visibility = Visibility.Collapsed;
            }
        }

        if (RegisterMessageText is not null)
        {
            if (registerCardVisible && !string.IsNullOrWhiteSpace(displayMessage))
            {
                RegisterMessageText.Text = displayMessage;
                RegisterMessageText.Foreground = defaultForeground;
                RegisterMessageText.Visibility = Visibility.Visible;
            }
            else
            {
                RegisterMessageText.Text = string.Empty;
                RegisterMessageText.Visibility = Visibility.Collapsed;
            }
        }

        // If a card-local mirror is shown, keep the standalone StatusText empty
        // so the same message is not rendered twice.
        if (loginCardVisible || registerCardVisible)
        {
            StatusText.Text = string.Empty;
            StatusText.ToolTip = null;
        }
    }

    /// <summary>
    /// Redraws every translated label for _language. Dynamic texts are rebuilt from the stored keys
    /// and detail rather than copied, so they switch language too. Copy that depends on the game
    /// uses the active profile only while the session panel is visible, and the TDM profile
    /// otherwise.
    /// </summary>
    private void ApplyLanguage()
    {
        // Window title
        Title = T("WindowTitle");

        // Branding panel (left)
        DevelopmentAccessText.Text = T("DevelopmentAccess");
        BrandRoleText.Text = T("BrandRole");
        BrandTaglineText.Text = T("BrandTagline");
        BrandDescriptionText.Text = T("BrandDescription");
        AccountServiceText.Text = T("AccountService");
        DevelopmentClientText.Text = T("DevelopmentClient");
        AccountLabelText.Text = T("Account");

        // Game library area
        if (LibraryLabelText != null)
        {
            LibraryLabelText.Text = T("GameLibrary");
        }

        if (LibraryTitleText != null)
        {
            LibraryTitleText.Text = _language == LauncherLanguage.Turkish
                ? "Oyun Kütüphanesi"
                : "Game Library";
        }

        if (LibrarySubtitleText != null)
        {
            LibrarySubtitleText.Text = T("GameLibrarySubtitle");
        }

        if (ProfileLabelText != null)
        {
            ProfileLabelText.Text = T("Profile");
        }

        var profileForCopy = SessionPanel.Visibility == Visibility.Visible
            ? _gameProfile
            : GameProfileRegistry.RensaviaTdm;

        if (GameCardSubtitleText != null)
        {
            GameCardSubtitleText.Text = IsRaceProfile(profileForCopy)
                ? T("GameSubtitleRace")
                : T("GameSubtitleTdm");
        }

        if (BackToGamesButton != null)
        {
            BackToGamesButton.Content = _language == LauncherLanguage.Turkish
                ? "← OYUNLARA DÖN"
                : "← BACK TO GAMES";
        }

        if (SessionBackToGamesButton != null)
        {
            SessionBackToGamesButton.Content = _language == LauncherLanguage.Turkish
                ? "← OYUNLARA DÖN"
                : "← BACK TO GAMES";
        }

        // Refresh game card status and button texts
        UpdateTdmCardStatusText();
        UpdateRaceCardStatusText();
        if (RaceBadgeText != null)
        {
            RaceBadgeText.Text = T("DevelopmentAccess");
        }

        // Login panel labels
        LoginLanguageLabelText.Text = T("LanguageLabel");
        LoginTabButton.Content = T("SignIn");
        RegisterTabButton.Content = T("CreateAccount");
        LoginUsernameLabel.Text = T("Username");
        RegisterUsernameLabel.Text = T("Username");
        RegisterEmailLabel.Text = T("Email");
        LoginPasswordLabel.Text = T("Password");
        RegisterPasswordLabel.Text = T("Password");
        LoginButton.Content = T("SignIn");
        RegisterButton.Content = T("CreateAccount");
        NewToRensaviaText.Text = T("NewToRensavia");

        // Register panel
        EmailNotSupportedText.Text = string.Empty; // Hide the 'not supported' message
        EmailNotSupportedText.Visibility = Visibility.Collapsed;

        // Session panel labels
        SignedInAsText.Text = T("SignedInAs");
        GameAccessLabelText.Text = T("GameAccess");
        PlayGameButton.Content = T("StartGame");
        UpdateGameButton.Content = T("UpdateGame");
        CancelUpdateButton.Content = T("CancelUpdate");
        CheckStatusButton.Content = T("CheckStatusAgain");
        LogoutButton.Content = T("SignOut");

        // Heading
        if (SessionPanel.Visibility == Visibility.Visible)
        {
            HeadingText.Text = T("AccountReady");
        }
        else if (RegisterPanel.Visibility == Visibility.Visible)
        {
            HeadingText.Text = T("CreateYourAccount");
        }
        else
        {
            HeadingText.Text = T("WelcomeBack");
        }
        if (SessionPanel.Visibility == Visibility.Visible &&
            !string.IsNullOrWhiteSpace(_serverGameName))
        {
            GameNameText.Text = _serverGameName;
        }
        else
        {
            GameNameText.Text = profileForCopy.DisplayName;
        }

        if (_installedVersion is not null && _currentVersion is not null)
        {
            GameVersionText.Text = string.Format(T("VersionLine"), _installedVersion, _currentVersion);
        }

        // Resyncs the selector; the suppress flag inside it stops the change handler from running
        // again.
        SetLanguageSelectorSelection(_languageCode ?? "tr");

        // Preserve dynamic access text
        if (SessionPanel.Visibility == Visibility.Visible)
        {
            SessionStatusText.Text = T(_gameAccessStatusKey);
            SessionStatusText.Foreground = new SolidColorBrush(
                _gameAccessIsError
                    ? Color.FromRgb(242, 137, 126)
                    : _gameAccessIsNotice
                        ? Color.FromRgb(242, 190, 112)
                        : Color.FromRgb(138, 212, 164));
            if (NoAccessMessageText != null) NoAccessMessageText.Text = T(_gameAccessStatusKey);
        }

        // Preserve dynamic status
        if (_statusKey is not null)
        {
            var message = T(_statusKey);
            if (!string.IsNullOrWhiteSpace(_statusDetail) && _statusIsError)
            {
                StatusText.Text = message + "\n" + _statusDetail;
                StatusText.ToolTip = _statusDetail;
            }
            else
            {
                StatusText.Text = message;
                StatusText.ToolTip = null;
            }
            StatusText.Foreground = new SolidColorBrush(
                _statusIsError
                    ? Color.FromRgb(242, 137, 126)
                    : Color.FromRgb(170, 180, 194));
        }

        UpdateLanguageSelectorEnabled();
    }

    /// <summary>
    /// Only user changes made on the auth card while idle take effect; changes made in code and
    /// unknown tags are ignored. The choice stays local until sign-in sends it to the server.
    /// </summary>
    private void LanguageSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressLanguageSelection ||
            _isBusy ||
            AuthPanel.Visibility != Visibility.Visible ||
            LanguageSelector.SelectedItem is not System.Windows.Controls.ComboBoxItem item ||
            item.Tag is not string languageCode ||
            !TryNormalizeLanguageCode(languageCode, out var normalized))
        {
            return;
        }

        if (string.Equals(normalized, _languageCode, StringComparison.Ordinal))
        {
            return;
        }

        SetCurrentLanguage(normalized);
    }

    private void SetCurrentLanguage(string languageCode)
    {
        if (!TryNormalizeLanguageCode(languageCode, out var normalized))
        {
            return;
        }

        _languageCode = normalized;
        _language = normalized == "en" ? LauncherLanguage.English : LauncherLanguage.Turkish;
        ApplyLanguage();
    }

    private void SetLanguageSelectorSelection(string languageCode)
    {
        _suppressLanguageSelection = true;
        // Index 0 is English and 1 is Turkish; any code other than en, in any case, selects
        // Turkish.
        LanguageSelector.SelectedIndex = string.Equals(languageCode, "en", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        _suppressLanguageSelection = false;
    }

    private void UpdateLanguageSelectorEnabled()
    {
        LanguageSelector.IsEnabled = !_isBusy && AuthPanel.Visibility == Visibility.Visible;
    }

    /// <summary>
    /// Trims and lowercases, then accepts only tr or en: " EN " becomes en, while "de" fails. On
    /// failure normalized still holds the cleaned text, which callers ignore.
    /// </summary>
    private static bool TryNormalizeLanguageCode(string? languageCode, out string normalized)
    {
        normalized = (languageCode ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "tr" or "en";
    }

    /// <summary>
    /// Maps an auth HTTP status to a text key, with 0 treated as a connection failure. For 401,
    /// sign-in always reads as bad credentials, while a refresh reads as an expired session unless
    /// the code is INVALID_CREDENTIALS. Other 4xx codes give RequestFailed and 5xx codes
    /// ServerError.
    /// </summary>
    private string AuthFailureKey(ApiCallResult result, bool isLogin)
    {
        switch (result.StatusCode)
        {
            case 0:
                return "ApiConnection";
            case 400:
                return "MissingInformation";
            case 401:
                return string.Equals(result.Code, "INVALID_CREDENTIALS", StringComparison.Ordinal) ? "InvalidCredentials" : (isLogin ? "InvalidCredentials" : "SessionExpired");
            case 408:
                return "ApiTimeout";
            case 409:
                return "UsernameExists";
            case 503:
                return "AccountServiceUnavailable";
            default:
                return result.StatusCode >= 500 ? "ServerError" : "RequestFailed";
        }
    }

    private string GameStatusFailureKey(GameStatusCallResult result)
    {
        // A zero status whose message mentions "timed out" becomes a timeout; a 200 that reaches
        // this method had no usable status and is shown as an invalid response.
        if (result.StatusCode == 0 && !string.IsNullOrWhiteSpace(result.Message) &&
            result.Message.Contains("timed out", StringComparison.OrdinalIgnoreCase))
        {
            return "ApiTimeout";
        }

        switch (result.StatusCode)
        {
            case 0:
                return "ApiConnection";
            case 400:
                return "GameCodeInvalid";
            case 401:
                return "StatusRefreshUnauthorized";
            case 403:
                return string.Equals(result.ErrorCode, "USER_GAME_NOT_FOUND", StringComparison.Ordinal)
                    ? "NoGameAccess"
                    : "AccessDenied";
            case 404:
                return "GameNotFound";
            case 200:
                return "InvalidApiResponse";
            case 402:
                return "RequestFailed";
            case 503:
                return "GameServiceUnavailable";
            default:
                return result.StatusCode >= 500 ? "ServerError" : "RequestFailed";
        }
    }

    private bool SaveLocalPreference(string? username, string languageCode)
        => _preferenceStore.Save(username, languageCode);

    /// <summary>
    /// On any save failure the stored token is also cleared, so an older token cannot be restored
    /// on the next start.
    /// </summary>
    private bool SaveRefreshToken(string? token)
    {
        try
        {
            _tokenStore.Save(token);
            return true;
        }
        catch (Exception)
        {
            ClearSavedSession();
            return false;
        }
    }

    private void ClearSavedSession()
    {
        try
        {
            _tokenStore.Clear();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Keeps the username in the login box, drops the in-memory tokens and shows the login card. It
    /// does not touch the saved token; callers clear that themselves when the server rejected it.
    /// </summary>
    private void ExpireSession()
    {
        if (!string.IsNullOrWhiteSpace(_username))
        {
            LoginUsernameBox.Text = _username;
        }

        _accessToken = null;
        _refreshToken = null;
        _username = null;
        _accessTokenExpiresAt = DateTimeOffset.MinValue;
        ShowLoginMode();
        SetStatus("SessionExpired", isError: true);
    }

    /// <summary>
    /// Central enable/disable switch; Cancel is enabled only while busy. The update button is
    /// enabled from the raw GuncellemeGerekli flag plus the recovery and version-report flags.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        LoginButton.IsEnabled = !busy;
        RegisterButton.IsEnabled = !busy;
        LoginTabButton.IsEnabled = !busy;
        RegisterTabButton.IsEnabled = !busy;
        CheckStatusButton.IsEnabled = !busy;
        UpdateGameButton.IsEnabled = !busy && _latestGameStatus?.Aktif == true &&
            _latestGameStatus.GuncellemeGerekli == true && !_updateRecoveryBlocked &&
            !_versionReportPending;
        CancelUpdateButton.IsEnabled = busy;
        LogoutButton.IsEnabled = !busy;
        UpdateGameLaunchButtonEnabled();
        UpdateLanguageSelectorEnabled();
        Mouse.OverrideCursor = busy ? Cursors.Wait : null;
    }

    /// <summary>
    /// Play is enabled only when not busy, launch is allowed by the server and local checks, and
    /// the files check has passed.
    /// </summary>
    private void UpdateGameLaunchButtonEnabled()
    {
        PlayGameButton.IsEnabled = !_isBusy && _gameLaunchAllowed && _gameFilesReady;
    }

    /// <summary>
    /// Looks up a template for the current language. With arguments it formats them. Without
    /// arguments, a template with exactly one {0} slot, and no {1} or format spec, is filled from
    /// the active profile: the executable name, the data folder name or the display name, depending
    /// on the key.
    /// </summary>
    private string T(string key, params object[] args)
    {
        var template = UiText.Get(key, _language);
        if (args is { Length: > 0 })
        {
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, template, args);
        }

        if (template.Contains("{0}", StringComparison.Ordinal) &&
            !template.Contains("{1}", StringComparison.Ordinal) &&
            !template.Contains("{0:", StringComparison.Ordinal))
        {
            // Example: a GameDataMissing template "Missing {0}" becomes "Missing Data" when the
            // profile gives no data folder name.
            var emptyArg = key switch
            {
                "GameExecutableMissing" => _gameProfile?.ExecutableName ?? "game.exe",
                "GameDataMissing" => _gameProfile?.DataDirectoryName ?? "Data",
                _ => _gameProfile?.DisplayName ?? "RENSAVIA",
            };
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, template, emptyArg);
        }
        return template;
    }

    /// <summary>
    /// Compares dotted versions number by number, padding the shorter one with zeros, and returns
    /// the sign of the first difference. When either side cannot be parsed, compared is false and
    /// the result is 0. Examples: 1.10 against 1.9 is positive, v2 against 2.0.0 is 0, and 1.0
    /// against "beta" is not compared.
    /// </summary>
    internal static int TryCompareVersions(string? left, string? right, out bool compared)
    {
        compared = false;
        if (!TryParseVersionParts(left, out var leftParts) ||
            !TryParseVersionParts(right, out var rightParts))
        {
            return 0;
        }

        compared = true;
        var length = Math.Max(leftParts.Length, rightParts.Length);
        for (var index = 0; index < length; index++)
        {
            var leftValue = index < leftParts.Length ? leftParts[index] : 0;
            var rightValue = index < rightParts.Length ? rightParts[index] : 0;
            if (leftValue != rightValue)
            {
                return leftValue.CompareTo(rightValue);
            }
        }
        return 0;
    }

    private static bool TryParseVersionParts(string? value, out int[] parts)
    {
        parts = Array.Empty<int>();
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Accepts one to four dot-separated non-negative integers after trimming and removing
        // leading v or V characters. NumberStyles.None rejects signs, spaces and empty segments,
        // so "1..2", "1.2-beta" and "1.2.3.4.5" all fail, as does a segment too large for int.
        var segments = value.Trim().TrimStart('v', 'V').Split('.');
        if (segments.Length is < 1 or > 4)
        {
            return false;
        }

        var parsed = new int[segments.Length];
        for (var index = 0; index < segments.Length; index++)
        {
            if (!int.TryParse(
                    segments[index],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var part))
            {
                return false;
            }
            parsed[index] = part;
        }

        parts = parsed;
        return true;
    }

    /// <summary>
    /// Drag the frameless window by holding the top header bar.
    /// DragMove only works as a direct response to a mouse-button press, so it
    /// is wired from the header panel itself.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var position = e.GetPosition(this);

        // bounds for the top header drag zone, avoiding the close/minimize buttons
        var isHeaderZone = position.Y <= 52 && position.X < ActualWidth - 210;

        if (isHeaderZone && e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Disposes the client and drops the tokens from memory; a running update is cancelled, and
        // the wait cursor is reset because Mouse.OverrideCursor applies to the whole application.
        _api.Dispose();
        _accessToken = null;
        _refreshToken = null;
        _username = null;
        _accessTokenExpiresAt = DateTimeOffset.MinValue;

        if (_isBusy)
        {
            _updateCancellation?.Cancel();
            Mouse.OverrideCursor = null;
        }
    }
}
