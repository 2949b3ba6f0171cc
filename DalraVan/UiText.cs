/*
 * Maps string keys to English/Turkish pairs of user interface text and returns the half that
 * matches a LauncherLanguage, optionally filling in composite-format placeholders. Get looks the
 * key up in a fixed, case-sensitive table and falls back to returning the key itself when no entry
 * exists. Format builds on Get and runs string.Format only when at least one argument is supplied.
 * The table is built once when the class is first used and is never changed afterwards, so callers
 * share no mutable state and need no particular order of calls.
 */
namespace DalraVan;

/// <summary>
/// Static holder for the text table and its two lookup methods; it has no instances or per-call
/// state, so Get and Format can be called from any thread at any time once the type has been
/// initialized.
/// </summary>
internal static class UiText
{
    /// <summary>
    /// Private table of every known key, each mapped to a tuple whose first element is the English
    /// text and whose second is the Turkish text. StringComparer.Ordinal makes lookups exact and
    /// culture-independent: "SignIn" matches but "signin" or "SIGNIN" does not, and no
    /// culture-specific casing rules apply. The initializer uses indexer assignments, so a key
    /// written twice would not throw. The later line would replace the earlier one, and only the
    /// last text for that key would remain.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string English, string Turkish)> Texts =
        new Dictionary<string, (string English, string Turkish)>(StringComparer.Ordinal)
        {
            // Each entry lists English first and Turkish second, matching the tuple element names
            // read by Get. Neither half falls back to the other, so a text that should look the
            // same in both languages is written out twice. Texts containing placeholders such as
            // {0}, {1} or {0:F1} are meant to go through Format with enough arguments. Through
            // Get, or through Format with no arguments, the braces come back unchanged. For
            // example, FileProgress with arguments 3 and 10 in English gives "3 / 10 files", while
            // Get alone gives "{0} / {1} files".
            ["WindowTitle"] = ("DalraVan", "RENSAVIA Başlatıcı"),
            ["DevelopmentAccess"] = ("DEVELOPMENT ACCESS", "GELİŞTİRME ERİŞİMİ"),
            ["BrandRole"] = ("GAME PLATFORM", "OYUN PLATFORMU"),
            ["BrandTagline"] = ("Your games, one launcher.", "Oyunların, tek başlatıcı."),
            ["BrandDescription"] = ("Sign in or create an account to access your RENSAVIA games.", "RENSAVIA oyunlarına erişmek için giriş yapın veya hesap oluşturun."),
            ["AccountService"] = ("ACCOUNT SERVICE", "HESAP SERVİSİ"),
            ["DevelopmentClient"] = ("RENSAVIA  •  DEVELOPMENT CLIENT", "RENSAVIA  •  GELİŞTİRME İSTEMCİSİ"),
            ["Account"] = ("ACCOUNT", "HESAP"),
            ["WelcomeBack"] = ("Welcome back", "Tekrar hoş geldiniz"),
            ["CreateYourAccount"] = ("Create your account", "Hesabınızı oluşturun"),
            ["AccountReady"] = ("Account ready", "Hesap hazır"),
            ["SignIn"] = ("SIGN IN", "GİRİŞ YAP"),
            ["CreateAccount"] = ("CREATE ACCOUNT", "HESAP OLUŞTUR"),
            ["Username"] = ("Username", "Kullanıcı adı"),
            ["Email"] = ("Email", "E-posta"),
            ["Password"] = ("Password", "Parola"),
            ["NewToRensavia"] = ("New to RENSAVIA? Create an account above.", "RENSAVIA'a yeni misiniz? Yukarıdan hesap oluşturun."),
            ["EmailNotSupported"] = ("", ""),
            ["SignedInAs"] = ("Signed in as", "Giriş yapan"),
            ["LanguageLabel"] = ("LANGUAGE", "DİL"),
            ["SavingLanguage"] = ("Saving your language preference…", "Dil tercihiniz kaydediliyor…"),
            ["LanguageUpdated"] = ("Language preference updated.", "Dil tercihi güncellendi."),
            ["LanguageUpdateFailed"] = ("The language preference could not be updated.", "Dil tercihi güncellenemedi."),
            ["LanguageEndpointUnavailable"] = ("Language settings are unavailable in the current API version.", "Bu API sürümünde dil ayarları kullanılamıyor."),
            ["LanguageUnavailable"] = ("Your account language could not be loaded from the game service.", "Hesap diliniz oyun servisinden alınamadı."),
            ["LocalPreferenceSaveWarning"] = ("Your account was signed in, but the local username/language preference could not be saved.", "Giriş yapıldı ancak kullanıcı adı/dil tercihi bu cihaza kaydedilemedi."),
            ["GameAccess"] = ("GAME ACCESS", "OYUN ERİŞİMİ"),
            ["CheckingGameAccess"] = ("Checking game access…", "Oyun erişimi kontrol ediliyor…"),
            ["DefaultGameName"] = ("RENSAVIA", "RENSAVIA"),
            ["VersionLine"] = ("Installed: {0}    Current: {1}", "Kurulu: {0}    Güncel: {1}"),
            ["UnknownVersion"] = ("Unknown", "Bilinmiyor"),
            ["CheckStatusAgain"] = ("CHECK STATUS AGAIN", "DURUMU TEKRAR KONTROL ET"),
            ["StartGame"] = ("PLAY", "OYNA"),
            ["UpdateGame"] = ("UPDATE GAME", "OYUNU GÜNCELLE"),
            ["CancelUpdate"] = ("CANCEL UPDATE", "GÜNCELLEMEYİ İPTAL ET"),
            ["GameFilesDownloadingPleaseWait"] = ("{0} files are being downloaded. Please wait...", "{0} dosyaları indiriliyor. Lütfen bekleyin..."),
            ["GameFirstInstallNotFoundHeading"] = ("{0} was not found on this computer.", "{0} bu bilgisayarda bulunamadı."),
            ["GameUpdatingHeading"] = ("{0} is updating", "{0} güncelleniyor"),
            ["FirstInstallLabel"] = ("INSTALLATION", "KURULUM"),
            ["UpdatingLabel"] = ("UPDATE", "GÜNCELLEME"),
            ["DownloadingAndVerifying"] = ("Downloading and verifying game files…", "Oyun dosyaları indiriliyor ve doğrulanıyor…"),
            ["DownloadedBytes"] = ("Downloaded {0:F1} MB…", "{0:F1} MB indirildi…"),
            ["FileProgress"] = ("{0} / {1} files", "{0} / {1} dosya"),
            ["DownloadingFiles"] = ("Downloading update files...", "Güncelleme dosyaları indiriliyor..."),
            ["UpdatePreparing"] = ("Preparing update...", "Güncelleme hazırlanıyor..."),
            ["VerifyingStagedFiles"] = ("Verifying files...", "Dosyalar doğrulanıyor..."),
            ["InstallingFiles"] = ("Installing update...", "Güncelleme kuruluyor..."),
            ["FinalizingUpdate"] = ("Finalizing installation...", "Kurulum tamamlanıyor..."),
            ["UpdateComplete"] = ("Update completed.", "Güncelleme tamamlandı."),
            ["UpdateNotRequired"] = ("No game update is required.", "Oyun güncellemesi gerekmiyor."),
            ["UpdatePolicyDenied"] = ("The server policy does not allow this update.", "Sunucu politikası bu güncellemeye izin vermiyor."),
            ["UpdateGameRunning"] = ("Close {0} before updating.", "Güncellemeden önce {0} uygulamasını kapatın."),
            ["UpdateAlreadyRunning"] = ("Another update operation is already running.", "Başka bir güncelleme işlemi zaten çalışıyor."),
            ["UpdateRecoveryRequired"] = ("A previous update must be recovered before another update can start.", "Yeni güncellemeden önce önceki güncelleme kurtarılmalı."),
            ["UpdateRecoveryNotNeeded"] = ("No interrupted update needs recovery.", "Kurtarılması gereken yarım kalmış güncelleme yok."),
            ["UpdateRecoveryRolledBack"] = ("An interrupted installation was rolled back safely.", "Kesilen kurulum güvenli biçimde geri alındı."),
            ["UpdateRecoveryCompleted"] = ("A pending installed-version report was confirmed.", "Bekleyen kurulu sürüm bildirimi doğrulandı."),
            ["UpdateRecoveryBusy"] = ("Another launcher is updating this game. Please wait.", "Başka bir başlatıcı oyunu güncelliyor. Lütfen bekleyin."),
            ["UpdateRecoveryFailed"] = ("The previous update state could not be verified. Game launch is blocked for safety.", "Önceki güncelleme durumu doğrulanamadı. Güvenlik için oyun başlatma engellendi."),
            ["UpdateVersionReportPending"] = ("Files are installed, but the server has not confirmed the installed version yet. Keep the launcher open and retry status later.", "Dosyalar kuruldu ancak sunucu kurulu sürümü henüz doğrulamadı. Başlatıcıyı açık tutup durumu daha sonra tekrar kontrol edin."),
            ["UpdateCancelled"] = ("The update was cancelled. Existing game files were left unchanged unless recovery is required.", "Güncelleme iptal edildi. Kurtarma gerekmedikçe mevcut oyun dosyaları değiştirilmedi."),
            ["UpdateFailed"] = ("Update failed.", "Güncelleme başarısız."),
            ["UpdaterConfiguration"] = ("Updater file paths are not configured for this game.", "Bu oyun için güncelleyici dosya yolları yapılandırılmamış."),
            ["LauncherUpdateRequired"] = ("This game update requires a newer Launcher.", "Bu oyun güncellemesi daha yeni bir Başlatıcı gerektiriyor."),
            ["GameStarting"] = ("Starting {0}…", "{0} başlatılıyor…"),
            ["GameInstallPathUnavailable"] = ("Could not determine the Launcher folder from the running executable.", "Çalışan Launcher EXE'sinden Launcher klasörü belirlenemedi."),
            ["GameAlreadyRunning"] = ("{0} is already running.", "{0} zaten çalışıyor."),
            ["GameExecutableMissing"] = ("Required file {0} is missing from the Launcher folder.", "Launcher klasöründe gerekli {0} dosyası eksik."),
            ["GameDataMissing"] = ("Required folder {0} is missing from the Launcher folder.", "Launcher klasöründe gerekli {0} klasörü eksik."),
            ["UnityPlayerMissing"] = ("Required file UnityPlayer.dll is missing from the Launcher folder.", "Launcher klasöründe gerekli UnityPlayer.dll dosyası eksik."),
            ["GameLaunchFailed"] = ("{0} could not be started. Please try again.", "{0} başlatılamadı. Lütfen tekrar deneyin."),
            ["LauncherHandshakeFailed"] = ("The game could not verify this launcher session and was closed.", "Oyun bu başlatıcı oturumunu doğrulayamadı ve kapatıldı."),
            ["SignOut"] = ("SIGN OUT", "ÇIKIŞ YAP"),
            ["GameUnavailable"] = ("Game is currently unavailable.", "Oyun şu anda kullanılamıyor."),
            ["NoGameAccess"] = ("Your account does not have access to this game.", "Hesabınızın bu oyuna erişim izni yok."),
            ["GameSubtitleTdm"] = ("TACTICAL DIVISION", "TAKTİK DİVİZYON"),
            ["GameSubtitleRace"] = ("RACING", "YARIŞ"),
            ["RaceMembershipRequired"] = ("Your account does not have free RACE membership yet. You can activate it now.", "Hesabınızda henüz ücretsiz RACE üyeliği yok. Şimdi etkinleştirebilirsiniz."),
            ["JoinRaceMembership"] = ("START FREE RACE MEMBERSHIP", "ÜCRETSİZ RACE ÜYELİĞİNİ BAŞLAT"),
            ["RaceMembershipActivating"] = ("Activating free RACE membership...", "Ücretsiz RACE üyeliği etkinleştiriliyor..."),
            ["RaceMembershipActivated"] = ("Free RACE membership activated. Checking game access...", "Ücretsiz RACE üyeliği etkinleştirildi. Oyun erişimi kontrol ediliyor..."),
            ["RaceMembershipFailed"] = ("RACE membership could not be activated.", "RACE üyeliği etkinleştirilemedi."),
            ["RaceNoMembership"] = ("No RENSAVIA RACE membership was found for your account. You can start your free membership.", "Hesabınızda RENSAVIA RACE üyeliği bulunamadı. Ücretsiz üyeliğinizi başlatabilirsiniz."),
            ["OpenRaceRegister"] = ("START FREE RACE MEMBERSHIP", "ÜCRETSİZ RACE ÜYELİĞİNİ BAŞLAT"),
            ["AccessDenied"] = ("Game access was denied.", "Oyun erişimi reddedildi."),
            ["RequiredUpdate"] = ("A required update is needed before you can play.", "Oynamadan önce zorunlu güncelleme yapılmalı."),
            ["OptionalUpdate"] = ("An optional update is available. You can continue to play.", "İsteğe bağlı bir güncelleme var. Oynamaya devam edebilirsiniz."),
            ["GameReady"] = ("Game is ready.", "Oyun hazır."),
            ["GameAccessUnavailable"] = ("Game access is unavailable.", "Oyun erişimi kullanılamıyor."),
            ["GameCodeInvalid"] = ("The game code is invalid.", "Oyun kodu geçersiz."),
            ["GameNotFound"] = ("The requested game was not found.", "İstenen oyun bulunamadı."),
            ["GameServiceUnavailable"] = ("Game access is temporarily unavailable. Please try again later.", "Oyun erişim servisi geçici olarak kullanılamıyor. Daha sonra tekrar deneyin."),
            ["StatusRefreshUnauthorized"] = ("The session could not be verified after refresh. Please sign in again.", "Oturum yenilendikten sonra doğrulanamadı. Lütfen yeniden giriş yapın."),
            ["ApiConnection"] = ("Could not connect to the RENSAVIA account service at localhost:5095.", "RENSAVIA hesap servisine localhost:5095 üzerinden bağlanılamadı."),
            ["ApiTimeout"] = ("The request timed out. Please try again.", "İstek zaman aşımına uğradı. Lütfen tekrar deneyin."),
            ["MissingInformation"] = ("Some required information is missing or invalid.", "Gerekli bilgilerden bazıları eksik veya geçersiz."),
            ["InvalidCredentials"] = ("The username or password is incorrect.", "Kullanıcı adı veya parola hatalı."),
            ["NoAccountRegisterRequired"] = ("No account found for this game. Please create an account.", "Bu oyun için hesap bulunamadı. Lütfen hesap oluşturun."),
            ["UsernameExists"] = ("That username is already registered.", "Bu kullanıcı adı zaten kayıtlı."),
            ["EmailExists"] = ("That email address is already registered.", "Bu e-posta adresi zaten kayıtlı."),
            ["InvalidEmail"] = ("Enter a valid email address.", "Geçerli bir e-posta adresi girin."),
            ["InvalidUsername"] = ("Username must be 3-24 characters and contain only letters, numbers, and underscores.", "Kullanıcı adı 3-24 karakter olmalı; yalnızca harf, rakam ve alt çizgi içermelidir."),
            ["InvalidPassword"] = ("Password must be 8-128 characters.", "Parola 8-128 karakter olmalıdır."),
            ["RateLimited"] = ("Too many attempts. Please try again later.", "Çok fazla deneme. Lütfen daha sonra tekrar deneyin."),
            ["AccountServiceUnavailable"] = ("The account service is temporarily unavailable. Please try again later.", "Hesap servisi geçici olarak kullanılamıyor. Daha sonra tekrar deneyin."),
            ["ServerError"] = ("The account service encountered an error. Please try again later.", "Hesap servisinde bir hata oluştu. Daha sonra tekrar deneyin."),
            ["RequestFailed"] = ("The request could not be completed. Please try again.", "İstek tamamlanamadı. Lütfen tekrar deneyin."),
            ["InvalidApiResponse"] = ("The account service returned an invalid response.", "Hesap servisi geçersiz bir yanıt döndürdü."),
            ["SavedSessionUnreadable"] = ("The saved session could not be read. Please sign in again.", "Kayıtlı oturum okunamadı. Lütfen yeniden giriş yapın."),
            ["RestoringSession"] = ("Restoring your session…", "Oturumunuz geri yükleniyor…"),
            ["SessionRestored"] = ("Your session has been restored.", "Oturumunuz geri yüklendi."),
            ["SessionSaveWarning"] = ("Signed in, but this device could not save the session. You may need to sign in again after closing the launcher.", "Giriş yapıldı ancak oturum bu cihaza kaydedilemedi. Başlatıcı kapandıktan sonra yeniden giriş yapmanız gerekebilir."),
            ["SessionRenewSaveWarning"] = ("The session was renewed, but could not be saved on this device.", "Oturum yenilendi ancak bu cihaza kaydedilemedi."),
            ["SignedInSuccessfully"] = ("Signed in successfully.", "Başarıyla giriş yapıldı."),
            ["ExistingAccountReady"] = ("Existing account verified. TDM access is ready and you are signed in.", "Mevcut hesap doğrulandı. TDM erişimi hazır ve oturum açıldı."),
            ["AccountCreated"] = ("Account created. You can now sign in.", "Hesap oluşturuldu. Şimdi giriş yapabilirsiniz."),
            ["SignedOut"] = ("You have signed out.", "Oturum kapatıldı."),
            ["SignedOutUnconfirmed"] = ("Signed out locally, but the server could not confirm session revocation.", "Yerel oturum kapatıldı ancak sunucu oturum iptalini doğrulayamadı."),
            ["EnterCredentials"] = ("Enter your username and password.", "Kullanıcı adınızı ve parolanızı girin."),
            ["EnterRegistrationDetails"] = ("Enter your username, email, and password.", "Kullanıcı adı, e-posta ve parolanızı girin."),
            ["SigningIn"] = ("Signing in…", "Giriş yapılıyor…"),
            ["CreatingAccount"] = ("Creating your account…", "Hesabınız oluşturuluyor…"),
            ["SessionExpired"] = ("Your session expired. Please sign in again.", "Oturumunuz sona erdi. Lütfen yeniden giriş yapın."),
            ["NoAccessToken"] = ("No active access token is available. Please sign in again.", "Etkin erişim belirteci bulunamadı. Lütfen yeniden giriş yapın."),
            ["LanguageSaveWarning"] = ("The language choice could not be saved.", "Dil tercihi kaydedilemedi."),
            ["LauncherUpdateAvailable"] = ("A new Launcher update is available.", "Yeni bir Başlatıcı güncellemesi mevcut."),
            ["LauncherUpdateNotRequired"] = ("Launcher is up to date.", "Başlatıcı güncel."),
            ["LauncherUpdateInProgress"] = ("Updating Launcher…", "Başlatıcı güncelleniyor…"),
            ["LauncherUpdaterMissing"] = ("The updater component (RensaviaUpdater.exe) could not be found.", "Güncelleyici bileşeni (RensaviaUpdater.exe) bulunamadı."),
            ["LauncherUpdatePermissionDenied"] = ("The Launcher directory is write-protected. Administrator privileges required.", "Başlatıcı klasörü yazmaya karşı korumalı. Yönetici izni gerekiyor."),
            ["LauncherUpdateHashMismatch"] = ("The update package hash verification failed.", "Güncelleme paketi bütünlük (hash) doğrulaması başarısız oldu."),
            ["LauncherUpdateStagingFailed"] = ("Could not prepare launcher update files.", "Başlatıcı güncelleme dosyaları hazırlanamadı."),
            ["LauncherUpdateInvalidPath"] = ("The update path is outside the allowed directory.", "Güncelleme yolu izin verilen dizinin dışındadır."),
            ["LauncherUpdateStarting"] = ("Starting update process…", "Güncelleme işlemi başlatılıyor…"),
            ["LauncherUpdateCompleted"] = ("Launcher update completed successfully.", "Başlatıcı güncellemesi başarıyla tamamlandı."),
            ["LauncherUpdateFailed"] = ("Launcher update failed. Previous version was preserved.", "Başlatıcı güncellemesi başarısız oldu. Önceki sürüm korundu."),
            ["LauncherUpdateFailedRollbackFailed"] = ("Launcher update and rollback both failed. Please check installation.", "Güncelleme ve geri alma her ikisi de başarısız oldu. Lütfen kurulumu kontrol edin."),
            ["LauncherUpdateBusy"] = ("Another launcher updater instance is currently running.", "Başka bir başlatıcı güncelleme işlemi zaten çalışıyor."),
            ["LauncherUpdateServerUnavailable"] = ("Update server is temporarily unavailable.", "Güncelleme sunucusuna geçici olarak erişilemiyor."),
            ["LauncherUpdateConnectionError"] = ("Could not connect to the update server.", "Güncelleme sunucusuna bağlanılamadı."),
            ["LauncherUpdateCheckFailed"] = ("Failed to check for launcher updates.", "Başlatıcı güncellemeleri kontrol edilemedi."),
            ["LauncherUpdateSignatureInvalid"] = ("Digital signature verification failed for launcher update.", "Başlatıcı güncellemesinin dijital imzası doğrulanamadı."),
            ["LauncherUpdateManifestInvalid"] = ("The launcher update manifest contains invalid information.", "Başlatıcı güncelleme manifestosu geçersiz bilgi içeriyor."),
            ["LauncherUpdateVersionFormatError"] = ("The launcher update version format is invalid.", "Başlatıcı güncelleme sürüm formatı geçersiz."),
            ["LauncherUpdateDownloadFailed"] = ("Failed to download update files.", "Güncelleme dosyaları indirilemedi."),
            ["LauncherUpdateSizeMismatch"] = ("Downloaded file size does not match manifest.", "İndirilen dosya boyutu manifesto ile uyuşmuyor."),
            ["LauncherUpdateCheckSkipped"] = ("The launcher update check could not be completed; continuing with the installed version.", "Başlatıcı güncelleme kontrolü tamamlanamadı; kurulu sürümle devam ediliyor."),
            ["LauncherUpdatePostponed"] = ("The launcher update was postponed.", "Başlatıcı güncellemesi daha sonraya bırakıldı."),
            ["LauncherUpdateMandatoryRefused"] = ("A required launcher update must be installed before signing in.", "Giriş yapmadan önce zorunlu başlatıcı güncellemesi kurulmalıdır."),
            ["GameLibrary"] = ("GAME LIBRARY", "OYUN KÜTÜPHANESİ"),
            ["GameLibrarySubtitle"] = ("Your RENSAVIA games in one place.", "RENSAVIA oyunların tek yerde."),
            ["Profile"] = ("PROFILE", "PROFİL"),
            ["NoAccessTitle"] = ("ACCESS REQUIRED", "ERİŞİM GEREKLİ"),
            ["LastPlayed"] = ("Last played", "Son oynanan"),
            ["NeverPlayed"] = ("Not played yet", "Henüz oynanmadı"),
            ["ReadyToPlay"] = ("Ready to play", "Oynamaya hazır"),
            ["OpenDetails"] = ("DETAILS", "DETAYLAR"),
            ["SelectGame"] = ("SELECT GAME", "OYUN SEÇ"),
            ["BackToGames"] = ("BACK TO GAMES", "OYUNLARA DÖN"),
            ["ChooseGame"] = ("Choose a game to continue", "Devam etmek için bir oyun seç"),
            ["RaceApiNotConfigured"] = ("RENSAVIA RACE is not fully configured yet. Real build/API exist, but signed manifest/signature, manifest trust anchor, and in-game launcher handshake/access control are still required before login or launch can be enabled.", "RENSAVIA RACE henüz tam yapılandırılmadı. Gerçek build/API mevcut; ancak giriş veya başlatma açılmadan önce imzalı manifest/imza, manifest güven anahtarı ve oyun içi launcher el sıkışması/erişim kontrolü doğrulanmalıdır."),
            ["GameNotConfigured"] = ("This game is not configured yet.", "Bu oyun henüz yapılandırılmadı."),
            ["GameInstallNotRequired"] = ("The game installation is complete.", "Oyun kurulumu tamam."),
            ["GameInstallSkipped"] = ("The game installation check was skipped.", "Oyun kurulum kontrolü atlandı."),
            ["GameInstallComplete"] = ("{0} was installed successfully.", "{0} başarıyla kuruldu."),
            ["GameInstallFailed"] = ("{0} could not be installed.", "{0} kurulamadı."),
            ["GameInstallVerificationFailed"] = ("Installed files could not be verified. Installation must be repeated.", "Kurulan dosyalar doğrulanamadı. Kurulum tekrarlanmalı."),
            ["GameInstallTooLarge"] = ("The signed install payload exceeds the allowed size.", "İmzalı kurulum paketi izin verilen boyutu aşıyor."),
            ["GameRepairRequired"] = ("Some game files are missing or damaged. Repair is required before playing.", "Bazı oyun dosyaları eksik veya bozuk. Oynamadan önce onarım gerekli."),
            ["GameRepairComplete"] = ("Game files were repaired and verified.", "Oyun dosyaları onarıldı ve doğrulandı."),
            ["UpdatePostponed"] = ("The update was postponed. You can play now and update later.", "Güncelleme daha sonraya bırakıldı. Şimdi oynayıp daha sonra güncelleyebilirsiniz."),
            ["CheckingGameFiles"] = ("Checking {0} files...", "{0} dosyaları kontrol ediliyor..."),
            ["GameFilesCheckFailed"] = ("{0} file check failed. Login is available, but play is blocked until files are verified.", "{0} dosya kontrolü başarısız. Giriş yapılabilir, ancak dosyalar doğrulanmadan oyun başlatılamaz.")
        };

    /// <summary>
    /// Returns the localized text for key, with args substituted when any are given. It calls Get
    /// first, so an unknown key becomes the format string itself; a key without braces then comes
    /// back unchanged and any arguments are ignored. Extra arguments beyond the highest placeholder
    /// index are ignored. Fewer arguments than the text's placeholders make string.Format throw a
    /// FormatException, and the exception is not caught here. Example: Format("GameStarting",
    /// English, "RACE") yields "Starting RACE…".
    /// </summary>
    internal static string Format(string key, LauncherLanguage language, params object[] args)
    {
        // The lookup happens before any formatting, so the choice of language is settled by Get.
        // This method adds only placeholder substitution on top of the selected text.
        var text = Get(key, language);
        // The property pattern is false both for a null array and for an empty one, which is what
        // a call without extra arguments passes. In those cases the text is returned as stored,
        // with any braces left untouched. Numbers are formatted with CurrentCulture, not with the
        // language argument. For instance, DownloadedBytes with 12.34 reads "Downloaded 12.3 MB…"
        // under an English culture, but "Downloaded 12,3 MB…" when the thread culture is Turkish,
        // even though the English text was chosen.
        return args is { Length: > 0 }
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, text, args)
            : text;
    }

    /// <summary>
    /// Looks up key and returns the English or Turkish half of its entry; this is the only place
    /// that reads the table, and Format relies on it. A found entry is returned exactly as stored,
    /// whatever its content. A missing key does not throw but gives back the key string. A null key
    /// is rejected by the underlying Dictionary with an ArgumentNullException before any fallback
    /// applies.
    /// </summary>
    internal static string Get(string key, LauncherLanguage language)
    {
        // TryGetValue uses the table's ordinal comparer, so a key differing only in letter case or
        // in surrounding spaces counts as missing and takes the fallback below.
        if (!Texts.TryGetValue(key, out var value))
        {
            // Returning the key keeps the caller supplied with a non-null string for any non-null
            // key. The raw key, such as "SomeMissingKey", then shows up where localized text was
            // expected.
            return key;
        }

        // Only a value equal to LauncherLanguage.Turkish selects the Turkish half; every other
        // value, including English and any number cast to the enum outside its two named members,
        // selects English. For example, (LauncherLanguage)7 returns the English text rather than
        // throwing.
        return language == LauncherLanguage.Turkish ? value.Turkish : value.English;
    }
}

/// <summary>
/// Display language used to pick one half of each text pair in Get. The members carry no explicit
/// values, so Turkish is 0 and English is 1, and default(LauncherLanguage) — the value of any
/// unassigned field of this type — is Turkish. Reordering the members would swap those numbers and
/// the default for any code that stores, compares or casts the numeric value.
/// </summary>
internal enum LauncherLanguage
{
    /// <summary>
    /// Implicit value 0, and therefore the enum's default; Get picks the second, Turkish element of
    /// each tuple only for this member.
    /// </summary>
    Turkish,
    /// <summary>
    /// Implicit value 1. Get treats this member the same as any value that is not Turkish and
    /// returns the first, English element.
    /// </summary>
    English
}
