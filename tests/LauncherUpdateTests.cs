/*
 * Tests the launcher's self-update. LauncherUpdateService checks a signed manifest served by the
 * local service and downloads and stages the package; LauncherUpdateCoordinator installs the
 * staged updater and runs it. Publish writes the package files under launcher/package plus
 * launcher_manifest.json and its signature, so a test can republish with other versions, sizes,
 * hashes or paths. CheckAsync passes the test key so signatures made by TestSigner are accepted.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace DalraVan.Tests;

public class LauncherUpdateTests
{
    /// <summary>
    /// Publish signs and CheckAsync verifies with this one signer, so both must use the same
    /// instance for a check to pass.
    /// </summary>
    private readonly TestSigner _signer = new();

    /// <summary>
    /// Publishes a signed launcher release under downloads/launcher; files maps each relative path
    /// to its content and sizes may be overridden to mismatch the payload.
    /// </summary>
    private void Publish(string downloads, string baseUrl, string version, IReadOnlyDictionary<string, string> files,
        string minimumSupportedVersion = "0.1.0", Func<string, long>? sizeOf = null, Func<string, string>? hashOf = null)
    {
        var folder = Path.Combine(downloads, "launcher");
        foreach (var (path, content) in files)
            TestSigner.WriteFile(folder, Path.Combine("package", path), Encoding.UTF8.GetBytes(content));
        // The anonymous object fixes the manifest's JSON names, and these exact bytes are signed.
        // packageSize is the sum of the UTF-8 byte counts; for example, "launcher 1.2.0" (14) and
        // "updater 1.2.0" (13) give 27. sizeOf and hashOf change only the per-file entries.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            productCode = "DalraVan",
            version,
            minimumSupportedVersion,
            releaseDate = "2026-12-01T00:00:00Z",
            mandatoryUpdate = false,
            packageUrl = baseUrl + "files/launcher/package",
            packageSize = files.Values.Sum(content => (long)Encoding.UTF8.GetByteCount(content)),
            signatureAlgorithm = "RSA-PSS-SHA256",
            files = files.Select(f => new
            {
                relativePath = f.Key,
                size = sizeOf?.Invoke(f.Key) ?? Encoding.UTF8.GetByteCount(f.Value),
                sha256 = hashOf?.Invoke(f.Key) ?? TestSigner.Sha256(Encoding.UTF8.GetBytes(f.Value))
            })
        });
        TestSigner.WriteFile(folder, "launcher_manifest.json", manifest);
        // The signature covers the bytes written just before, so any later edit of the manifest
        // file breaks it.
        TestSigner.WriteFile(folder, "launcher_manifest.sig", _signer.Sign(manifest));
    }

    private Task<LauncherUpdateServerCheckResult> CheckAsync(LauncherUpdateService service, string currentVersion)
        => service.CheckForUpdateAsync(currentVersion, customPublicKeySpkiBase64: _signer.PublicKey, customExpectedKeyId: _signer.KeyId);

    [Fact]
    public async Task UpdateIsCheckedStagedAndAppliedByTheRealUpdater()
    {
        using var downloads = new TempDir();
        using var launcherDir = new TempDir();
        await using var server = await StubServer.StartAsync(downloads.Path);
        Publish(downloads.Path, server.BaseUrl, "1.2.0", new Dictionary<string, string>
        {
            ["DalraVan.dll"] = "launcher 1.2.0",
            ["RensaviaUpdater.exe"] = "updater 1.2.0"
        });
        launcherDir.Write("DalraVan.dll", Encoding.UTF8.GetBytes("launcher 1.0.0"));
        using var service = new LauncherUpdateService(new Uri(server.BaseUrl + "files/launcher/"));

        var check = await CheckAsync(service, "1.0.0");
        Assert.True(check.IsAvailable);
        Assert.Equal("LauncherUpdateAvailable", check.MessageKey);

        // Staging downloads the package for the launcher folder and returns the staged directory;
        // two files were published, so FileCount is 2.
        var staged = await service.DownloadAndStagePayloadAsync(launcherDir.Path, check.Manifest!);
        Assert.True(staged.Success, staged.ErrorDetail);
        Assert.Equal(2, staged.FileCount);
        // The staged updater is copied into the launcher folder before launch, as the next read of
        // its content shows.
        Assert.True(LauncherUpdateCoordinator.TryInstallVerifiedUpdaterFromStaged(launcherDir.Path, staged.StagedDirectory));
        Assert.Equal("updater 1.2.0", File.ReadAllText(Path.Combine(launcherDir.Path, "RensaviaUpdater.exe")));

        // The updater program built next to the tests is run, not the staged text file.
        var updater = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "RensaviaUpdater.exe" : "RensaviaUpdater");
        var launch = LauncherUpdateCoordinator.LaunchUpdater(
            updater, launcherDir.Path, staged.StagedDirectory, Path.Combine(launcherDir.Path, "DalraVan.exe"), noRestart: true, launcherPid: 0);
        Assert.True(launch.Success, launch.ErrorDetail);
        using var process = launch.UpdaterProcess!;
        // The wait is capped at one minute, so a stuck updater fails the test instead of hanging
        // it.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(1));

        // MapExitCode turns the updater's exit code into a message code.
        Assert.Equal("LauncherUpdateCompleted", LauncherUpdateCoordinator.MapExitCode(process.ExitCode, LauncherLanguage.English).Code);
        Assert.Equal("launcher 1.2.0", File.ReadAllText(Path.Combine(launcherDir.Path, "DalraVan.dll")));
    }

    [Fact]
    public async Task CheckResultsFollowVersionSignatureAndContent()
    {
        using var downloads = new TempDir();
        await using var server = await StubServer.StartAsync(downloads.Path);
        var files = new Dictionary<string, string> { ["DalraVan.dll"] = "launcher" };
        using var service = new LauncherUpdateService(new Uri(server.BaseUrl + "files/launcher/"));

        // The minimum supported version 1.1.0 is above the running 1.0.0, so the update is
        // mandatory; a launcher already at 1.2.0 needs nothing.
        Publish(downloads.Path, server.BaseUrl, "1.2.0", files, minimumSupportedVersion: "1.1.0");
        var mandatory = await CheckAsync(service, "1.0.0");
        Assert.True(mandatory.Mandatory);
        Assert.Equal("RequiredUpdate", mandatory.MessageKey);
        Assert.Equal("LauncherUpdateNotRequired", (await CheckAsync(service, "1.2.0")).MessageKey);
        // Without the test key the launcher's own key is expected.
        Assert.Equal("LauncherUpdateSignatureInvalid", (await service.CheckForUpdateAsync("1.0.0")).MessageKey);

        var manifestPath = Path.Combine(downloads.Path, "launcher", "launcher_manifest.json");
        // Changing the version text after signing leaves the signature over the old bytes, so the
        // check reports an invalid signature instead of offering 9.9.9.
        var tampered = File.ReadAllText(manifestPath).Replace("1.2.0", "9.9.9");
        File.WriteAllText(manifestPath, tampered);
        Assert.Equal("LauncherUpdateSignatureInvalid", (await CheckAsync(service, "1.0.0")).MessageKey);

        // A correctly signed manifest whose path climbs out of the package is still rejected as
        // invalid.
        Publish(downloads.Path, server.BaseUrl, "1.2.0", new Dictionary<string, string> { ["../escape.dll"] = "x" });
        Assert.Equal("LauncherUpdateManifestInvalid", (await CheckAsync(service, "1.0.0")).MessageKey);

        // With no manifest to fetch, the check reports the server as unavailable.
        File.Delete(manifestPath);
        Assert.Equal("LauncherUpdateServerUnavailable", (await CheckAsync(service, "1.0.0")).MessageKey);
    }

    [Fact]
    public async Task StagingRefusesSizeAndHashMismatches()
    {
        using var downloads = new TempDir();
        using var launcherDir = new TempDir();
        await using var server = await StubServer.StartAsync(downloads.Path);
        var files = new Dictionary<string, string> { ["DalraVan.dll"] = "launcher 1.2.0" };
        using var service = new LauncherUpdateService(new Uri(server.BaseUrl + "files/launcher/"));

        // The declared size 3 differs from the 14 bytes of the content, so staging fails and
        // leaves no staged folder behind.
        Publish(downloads.Path, server.BaseUrl, "1.2.0", files, sizeOf: _ => 3);
        var size = await service.DownloadAndStagePayloadAsync(launcherDir.Path, (await CheckAsync(service, "1.0.0")).Manifest!);
        Assert.Equal("LauncherUpdateSizeMismatch", size.MessageKey);
        Assert.False(Directory.Exists(size.StagedDirectory));

        // Only the declared hash is replaced and the size stays correct, so the hash check alone
        // fails and the staged folder is removed.
        Publish(downloads.Path, server.BaseUrl, "1.2.0", files, hashOf: _ => new string('0', 64));
        var hash = await service.DownloadAndStagePayloadAsync(launcherDir.Path, (await CheckAsync(service, "1.0.0")).Manifest!);
        Assert.Equal("LauncherUpdateHashMismatch", hash.MessageKey);
        Assert.False(Directory.Exists(hash.StagedDirectory));
    }
}
