/*
 * Runs GameInstallService and SignedManifestVerifier against releases that TestSigner signs and
 * the stub server hosts under files/tdm, and also checks the URL rules of UpdateConfiguration. The
 * tests cover a full install into an empty folder followed by verification, a damaged file being
 * found and repaired, a manifest altered after signing being refused, the manifest content rules
 * on their own, and validation of the download base. Each install test uses fresh temporary
 * folders and its own server.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace DalraVan.Tests;

public class GameInstallTests
{
    /// <summary>
    /// Two files give the totals that verification reports, and level0's ten bytes of content are
    /// what the repair test checks it restores.
    /// </summary>
    private static readonly Dictionary<string, string> Release = new()
    {
        ["RensaviaTDM.exe"] = "game 1.0.0",
        ["RensaviaTDM_Data/level0"] = "level data"
    };

    private readonly TestSigner _signer = new();

    [Fact]
    public async Task EmptyFolderIsInstalledThenVerifiedComplete()
    {
        using var downloads = new TempDir();
        using var install = new TempDir();
        await using var server = await StubServer.StartAsync(downloads.Path);
        // The release is written into the downloads folder's tdm subfolder, so it is served at
        // files/tdm; the profile's http base is accepted because it is on loopback.
        _signer.WriteGameRelease(Path.Combine(downloads.Path, "tdm"), "RensaviaTdm", "1.0.0", Release);
        var profile = _signer.Profile(server.BaseUrl + "files/tdm");
        using var service = new GameInstallService(UpdateConfiguration.FromEnvironment(profile), profile: profile);
        var stages = new List<UpdateStage>();

        var result = await service.InstallAsync(install.Path, new InlineProgress<UpdateProgressReport>(r => stages.Add(r.Stage)));

        Assert.True(result.Success, result.ErrorDetail);
        Assert.Equal(("GameInstallComplete", "1.0.0"), (result.MessageKey, result.Version));
        Assert.Equal("level data", File.ReadAllText(Path.Combine(install.Path, "RensaviaTDM_Data", "level0")));
        // Distinct keeps first occurrences in order, so the stages must begin in this order even
        // when each is reported many times.
        Assert.Equal([UpdateStage.Downloading, UpdateStage.VerifyingStaged, UpdateStage.Installing, UpdateStage.Finalizing], stages.Distinct());
        var verification = await service.VerifyInstallAsync(install.Path);
        // Complete with two total and two verified files, one for each entry of Release.
        Assert.Equal((true, 2, 2), (verification.Complete, verification.TotalFiles, verification.VerifiedFiles));
    }

    [Fact]
    public async Task DamagedFileIsRepairedAndTamperedSignatureRefused()
    {
        using var downloads = new TempDir();
        using var install = new TempDir();
        await using var server = await StubServer.StartAsync(downloads.Path);
        var release = Path.Combine(downloads.Path, "tdm");
        _signer.WriteGameRelease(release, "RensaviaTdm", "1.0.0", Release);
        var profile = _signer.Profile(server.BaseUrl + "files/tdm");
        using var service = new GameInstallService(UpdateConfiguration.FromEnvironment(profile), profile: profile);
        Assert.True((await service.InstallAsync(install.Path)).Success);

        // The new content has the same length with one byte changed, so a size check alone would
        // not find it; verification reports exactly one mismatched file.
        install.Write("RensaviaTDM_Data/level0", Encoding.UTF8.GetBytes("level dat4"));
        var damaged = await service.VerifyInstallAsync(install.Path);
        Assert.Equal((false, 1), (damaged.Complete, damaged.MismatchedFiles));
        // 10 is one file's signed size, not the 20 of both entries, so only the file that differs
        // from the manifest is counted.
        Assert.Equal(10, await service.GetSignedPackageSizeAsync(install.Path));
        Assert.True((await service.InstallAsync(install.Path)).Success);
        Assert.Equal("level data", File.ReadAllText(Path.Combine(install.Path, "RensaviaTDM_Data", "level0")));
        // The repair is written to install_report.log under .rensavia-update, naming the file it
        // replaced.
        Assert.Contains("replace existing file because RensaviaTDM_Data/level0",
            File.ReadAllText(Path.Combine(install.Path, ".rensavia-update", "install_report.log")));

        var manifestPath = Path.Combine(release, "manifest.json");
        // Changing the version in the hosted manifest without signing it again must make the next
        // install fail, with imza in the error detail.
        File.WriteAllText(manifestPath, File.ReadAllText(manifestPath).Replace("1.0.0", "1.0.1"));
        var tampered = await service.InstallAsync(install.Path);
        Assert.Equal("GameInstallFailed", tampered.MessageKey);
        Assert.Contains("imza", tampered.ErrorDetail);
    }

    [Fact]
    public void ManifestContentRulesAreEnforced()
    {
        // Builds a two-file manifest whose second entry is always b, with the given game code,
        // first path and hash, and a size of 1 for each file.
        byte[] Manifest(string gameCode, string path, string sha) => Encoding.UTF8.GetBytes(
            $$"""{"schemaVersion":1,"gameCode":"{{gameCode}}","platform":"win-x64","version":"1.0.0","minLauncherVersion":"0.1.0","files":[{"path":"{{path}}","size":1,"sha256":"{{sha}}"},{"path":"b","size":1,"sha256":"{{sha}}"}]}""");
        // Each manifest is signed correctly here, so every refusal comes from a content rule and
        // not from the signature.
        InvalidDataException Refused(byte[] manifest) => Assert.Throws<InvalidDataException>(() =>
            SignedManifestVerifier.VerifyManifest(manifest, _signer.Sign(manifest), _signer.KeyId, _signer.PublicKey, "RensaviaTdm", "win-x64"));
        var sha = new string('a', 64);

        var manifest = SignedManifestVerifier.VerifyManifest(Manifest("RensaviaTdm", "a", sha), _signer.Sign(Manifest("RensaviaTdm", "a", sha)),
            _signer.KeyId, _signer.PublicKey, "RensaviaTdm", "win-x64");
        // The entries carry no remote path, and the effective remote paths come out as the paths a
        // and b themselves.
        Assert.Equal(["a", "b"], manifest.Files.Select(f => f.EffectiveRemotePath));
        // A manifest for another game is refused, and its game code appears in the message.
        Assert.Contains("RensaviaRace", Refused(Manifest("RensaviaRace", "a", sha)).Message);
        Refused(Manifest("RensaviaTdm", "../a", sha));
        // B clashes with b when case is ignored, so the manifest is refused.
        Refused(Manifest("RensaviaTdm", "B", sha));
        // The same hash in uppercase hex is refused, so hashes must be lowercase.
        Refused(Manifest("RensaviaTdm", "a", sha.ToUpperInvariant()));
        // A signature made over a different manifest throws CryptographicException, not
        // InvalidDataException.
        Assert.Throws<CryptographicException>(() => SignedManifestVerifier.VerifyManifest(
            Manifest("RensaviaTdm", "a", sha), _signer.Sign(Manifest("RensaviaTdm", "c", sha)), _signer.KeyId, _signer.PublicKey, "RensaviaTdm", "win-x64"));
        // /games/tdm2 begins with the text /games/tdm but lies outside that folder, so the path is
        // refused.
        Assert.Throws<UnauthorizedAccessException>(() => SignedManifestVerifier.ResolveContainedPath("/games/tdm", "../tdm2/x"));
    }

    [Fact]
    public void DownloadBaseMustBeHttpsOrLoopback()
    {
        var profile = GameProfileRegistry.RensaviaRace;
        var configuration = UpdateConfiguration.FromEnvironment(profile);
        // The space in the payload path is escaped as %20 when it is resolved against the https
        // base.
        Assert.Equal("https://download.game-launcher.example/race/manifest.sig", configuration.ResolveSignatureUri().AbsoluteUri);
        Assert.Equal("https://download.game-launcher.example/race/Data/a%20b.bin", configuration.ResolvePayloadUri("Data/a b.bin").AbsoluteUri);
        // The base has no trailing slash, yet the manifest resolves under /tdm/, so the base is
        // treated as a folder; plain http is accepted because the host is loopback.
        Assert.Equal("http://127.0.0.1:8080/tdm/manifest.json",
            UpdateConfiguration.FromEnvironment(profile with { DownloadBaseUrl = "http://127.0.0.1:8080/tdm" }).ResolveManifestUri().AbsoluteUri);

        // Plain http off loopback, a blank base and a profile that is not launcher-configured each
        // throw InvalidOperationException. These expectations need DALRAVAN_GAME_DOWNLOAD_BASE_URL
        // to be unset, since that variable replaces the profile's base.
        Assert.Throws<InvalidOperationException>(() => UpdateConfiguration.FromEnvironment(profile with { DownloadBaseUrl = "http://download.game-launcher.example/race/" }));
        Assert.Throws<InvalidOperationException>(() => UpdateConfiguration.FromEnvironment(profile with { DownloadBaseUrl = " " }));
        Assert.Throws<InvalidOperationException>(() => UpdateConfiguration.FromEnvironment(profile with { IsLauncherConfigured = false }));
    }
}
