/*
 * Tests for game updates and recovery, run against the account service hosted locally and serving
 * signed releases from a temp downloads folder. InitializeAsync registers a user, installs release
 * 1.0.0 with GameInstallService, reports it, and then publishes 1.1.0, so each test starts one
 * version behind. Updates go through GameUpdateCoordinator.UpdateAsync with a report callback:
 * Report posts the installed version to the service, while ReportFails returns a 503 result
 * without any request. The tests check the files on disk, the pending-transaction marker and the
 * status read back from the service.
 */
using Xunit;

namespace DalraVan.Tests;

public class GameUpdateTests : IAsyncLifetime
{
    /// <summary>
    /// Each entry maps a relative path to text content; 1.1.0 changes the executable, keeps level0
    /// and adds level1, so an update both overwrites and adds a file.
    /// </summary>
    private static readonly Dictionary<string, string> Release100 = new()
    {
        ["RensaviaTDM.exe"] = "game 1.0.0",
        ["RensaviaTDM_Data/level0"] = "level data"
    };

    private static readonly Dictionary<string, string> Release110 = new()
    {
        ["RensaviaTDM.exe"] = "game 1.1.0",
        ["RensaviaTDM_Data/level0"] = "level data",
        ["RensaviaTDM_Data/level1"] = "new level"
    };

    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own key, folders
    /// and server.
    /// </summary>
    private readonly TestSigner _signer = new();
    private readonly TempDir _downloads = new();
    private readonly TempDir _install = new();
    private StubServer _server = null!;
    private ApiClient _api = null!;
    private string _accessToken = null!;
    private GameProfile _profile = null!;

    public async Task InitializeAsync()
    {
        // The extra arguments set the service's current version for this game to 1.1.0, which is
        // why status reports an update as needed once 1.0.0 is installed.
        _server = await StubServer.StartAsync(_downloads.Path, "--Games:RensaviaTdm:CurrentVersion", "1.1.0");
        _api = new ApiClient(new Uri(_server.BaseUrl + "tdm/"));
        _accessToken = (await _api.RegisterAsync("deniz", "secret", "tr", "deniz@example.com")).AccessToken!;
        // The profile points downloads at the served tdm folder and trusts this signer's key.
        _profile = _signer.Profile(_server.BaseUrl + "files/tdm");

        _signer.WriteGameRelease(Path.Combine(_downloads.Path, "tdm"), "RensaviaTdm", "1.0.0", Release100);
        // The install runs while only 1.0.0 is published; 1.1.0 is written into the same folder
        // afterwards, overwriting manifest.json, manifest.sig and the payload files.
        using var installer = new GameInstallService(UpdateConfiguration.FromEnvironment(_profile), profile: _profile);
        Assert.True((await installer.InstallAsync(_install.Path)).Success);
        // Reporting 1.0.0 makes the service's installed version match the files on disk, which the
        // tests then read through StatusAsync.
        Assert.True((await Report("1.0.0", default)).Success);
        _signer.WriteGameRelease(Path.Combine(_downloads.Path, "tdm"), "RensaviaTdm", "1.1.0", Release110);
    }

    public async Task DisposeAsync()
    {
        // The client and server are stopped before the folders are deleted, so the server no
        // longer serves from the downloads folder while it is being removed.
        _api.Dispose();
        await _server.DisposeAsync();
        _install.Dispose();
        _downloads.Dispose();
    }

    private Task<InstalledVersionReportResult> Report(string version, CancellationToken cancellationToken)
        => _api.ReportInstalledVersionAsync("RensaviaTdm", version, _accessToken, cancellationToken);

    /// <summary>
    /// Gives a failed report without calling the service, so an update can finish its files while
    /// the version report stays undone.
    /// </summary>
    private static Task<InstalledVersionReportResult> ReportFails(string version, CancellationToken cancellationToken)
        => Task.FromResult(new InstalledVersionReportResult(false, 503, "SERVICE_UNAVAILABLE"));

    private async Task<GameAccessStatus> StatusAsync() => (await _api.GetGameStatusAsync("RensaviaTdm", _accessToken)).Status!;

    private GameUpdateCoordinator Coordinator(string? root = null)
        => new(root ?? _install.Path, UpdateConfiguration.FromEnvironment(_profile), profile: _profile);

    private string Read(string root, string path) => File.ReadAllText(Path.Combine(root, path));

    [Fact]
    public async Task UpdateIsAppliedAndReported()
    {
        var status = await StatusAsync();
        // Installed 1.0.0 with an update required, because the server's current version is 1.1.0.
        Assert.Equal(("1.0.0", true), (status.KuruluVersiyon, status.GuncellemeGerekli));
        using var coordinator = Coordinator();

        var result = await coordinator.UpdateAsync(status, Report, null, default);

        Assert.Equal((true, true, false, "UpdateComplete", "1.1.0"),
            (result.Success, result.Changed, result.VersionReportPending, result.MessageKey, result.Version));
        Assert.Equal("game 1.1.0", Read(_install.Path, "RensaviaTDM.exe"));
        Assert.Equal("new level", Read(_install.Path, "RensaviaTDM_Data/level1"));
        // No pending transaction remains once the report succeeds, unlike the ReportFails case
        // below.
        Assert.False(GameUpdateCoordinator.HasPendingTransaction(_install.Path));
        Assert.Equal(("1.1.0", false), ((await StatusAsync()).KuruluVersiyon, (await StatusAsync()).GuncellemeGerekli));
    }

    [Fact]
    public async Task FailedOrRefusedUpdateLeavesTheOldFiles()
    {
        var status = await StatusAsync();
        using var coordinator = Coordinator();

        // A status asking for 1.2.0, which is not published, fails without changing anything, and
        // the diagnostic names the requested version.
        var stale = await coordinator.UpdateAsync(new GameAccessStatus { GuncelVersiyon = "1.2.0" }, Report, null, default);
        Assert.Equal(("UpdateFailed", false), (stale.MessageKey, stale.Changed));
        Assert.Contains("1.2.0", stale.Diagnostic);

        // The payload on the server no longer matches its signed hash.
        TestSigner.WriteFile(Path.Combine(_downloads.Path, "tdm"), "RensaviaTDM_Data/level1", "bad level"u8.ToArray());
        // With level1 changed after signing, the update fails, the executable is back at 1.0.0,
        // the added level1 is gone and no journal is left.
        var failed = await coordinator.UpdateAsync(status, Report, null, default);
        Assert.Equal(("UpdateFailed", false), (failed.MessageKey, failed.Success));
        Assert.Equal("game 1.0.0", Read(_install.Path, "RensaviaTDM.exe"));
        Assert.False(File.Exists(Path.Combine(_install.Path, "RensaviaTDM_Data", "level1")));
        Assert.False(GameUpdateCoordinator.HasPendingTransaction(_install.Path));

        // Republishing with a minimum launcher version of 99.0.0 makes the update refuse before
        // any file is replaced.
        _signer.WriteGameRelease(Path.Combine(_downloads.Path, "tdm"), "RensaviaTdm", "1.1.0", Release110, minLauncherVersion: "99.0.0");
        Assert.Equal("LauncherUpdateRequired", (await coordinator.UpdateAsync(status, Report, null, default)).MessageKey);
        Assert.Equal("game 1.0.0", Read(_install.Path, "RensaviaTDM.exe"));
    }

    [Fact]
    public async Task FailedReportIsMadeByTheNextRecoveryOnceTheLockIsFree()
    {
        var status = await StatusAsync();
        using var coordinator = Coordinator();

        // With the report failing, the files are already at 1.1.0 but the transaction stays
        // pending; a later UpdateAsync returns UpdateRecoveryRequired until recovery runs.
        var pending = await coordinator.UpdateAsync(status, ReportFails, null, default);
        Assert.Equal((true, "UpdateVersionReportPending"), (pending.VersionReportPending, pending.MessageKey));
        Assert.Equal("game 1.1.0", Read(_install.Path, "RensaviaTDM.exe"));
        Assert.True(GameUpdateCoordinator.HasPendingTransaction(_install.Path));
        Assert.Equal("UpdateRecoveryRequired", (await coordinator.UpdateAsync(status, Report, null, default)).MessageKey);
        // The other game sharing this install root has no journal of its own.
        Assert.Equal("UpdateRecoveryNotNeeded",
            (await GameUpdateCoordinator.RecoverPendingTransactionAsync(_install.Path, Report, GameProfileRegistry.RensaviaRace)).MessageKey);

        // The lock file sits in .rensavia-update under the install root; holding it open with
        // FileShare.None makes both recovery and update see another update in progress.
        var lockPath = Path.Combine(_install.Path, ".rensavia-update", GameUpdateCoordinator.LockFileName);
        using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.Equal("UpdateRecoveryBusy", (await GameUpdateCoordinator.RecoverPendingTransactionAsync(_install.Path, Report, _profile)).MessageKey);
            Assert.Equal("UpdateAlreadyRunning", (await coordinator.UpdateAsync(status, Report, null, default)).MessageKey);
        }

        // Once the stream is disposed the lock is free, and recovery resends the report with the
        // working callback, which completes the transaction.
        var recovered = await GameUpdateCoordinator.RecoverPendingTransactionAsync(_install.Path, Report, _profile);
        Assert.Equal((true, "UpdateRecoveryCompleted"), (recovered.Success, recovered.MessageKey));
        Assert.Equal("1.1.0", (await StatusAsync()).KuruluVersiyon);
        Assert.False(GameUpdateCoordinator.HasPendingTransaction(_install.Path));
    }

    [Fact]
    public async Task InstallCutOffMidwayIsRolledBackByRecovery()
    {
        using var crashed = new TempDir();
        using var coordinator = Coordinator();
        // When two files have been moved in, the install folder is copied as a crash would leave it.
        var progress = new InlineProgress<UpdateProgressReport>(report =>
        {
            // The copy is taken inside the progress callback; InlineProgress runs it on the
            // reporting thread, so it captures the folder with exactly two files moved, while
            // Progress<T> could post it after more steps had run.
            if (report is { Stage: UpdateStage.Installing, CompletedFiles: 2 })
                CopyTree(_install.Path, crashed.Path);
        });

        // The real update finishes normally; only the copy holds the half-done state, with level1
        // present and the journal still pending.
        Assert.True((await coordinator.UpdateAsync(await StatusAsync(), Report, progress, default)).Success);
        Assert.Equal("new level", Read(crashed.Path, "RensaviaTDM_Data/level1"));
        Assert.True(GameUpdateCoordinator.HasPendingTransaction(crashed.Path));

        // Recovery on the copy rolls back to 1.0.0 and reports success even though the report
        // callback fails.
        var recovered = await GameUpdateCoordinator.RecoverPendingTransactionAsync(crashed.Path, ReportFails, _profile);

        Assert.Equal((true, true, "UpdateRecoveryRolledBack"), (recovered.Success, recovered.Changed, recovered.MessageKey));
        Assert.Equal("game 1.0.0", Read(crashed.Path, "RensaviaTDM.exe"));
        Assert.Equal("level data", Read(crashed.Path, "RensaviaTDM_Data/level0"));
        Assert.False(File.Exists(Path.Combine(crashed.Path, "RensaviaTDM_Data", "level1")));
        Assert.False(GameUpdateCoordinator.HasPendingTransaction(crashed.Path));
    }

    [Fact]
    public void LaunchNeedsAnActiveAllowedGameWithoutAMandatoryUpdatePending()
    {
        // By these cases the first two flags must both be true, and launch is refused only when
        // the last two are both true; a null first or second flag also refuses.
        Assert.True(GameLaunchPolicy.CanLaunch(true, true, false, false));
        Assert.True(GameLaunchPolicy.CanLaunch(true, true, false, true));
        Assert.True(GameLaunchPolicy.CanLaunch(true, true, true, false));
        Assert.False(GameLaunchPolicy.CanLaunch(true, true, true, true));
        Assert.False(GameLaunchPolicy.CanLaunch(false, true, false, false));
        Assert.False(GameLaunchPolicy.CanLaunch(true, false, false, false));
        Assert.False(GameLaunchPolicy.CanLaunch(null, true, false, false));
        Assert.False(GameLaunchPolicy.CanLaunch(true, null, null, null));
    }

    private static void CopyTree(string source, string target)
    {
        // The lock file is left out, so the copy holds only the game files and the update journal.
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            if (Path.GetFileName(file) == GameUpdateCoordinator.LockFileName)
                continue;
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }
}
