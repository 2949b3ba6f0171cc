/*
 * Shared helpers for the tests: temp folders, a signer with a key made per instance, the account
 * service hosted in-process, and a synchronous IProgress. TestSigner writes game releases and
 * signature files. StubServer serves the folder passed as downloads, and the update tests point
 * their services at its BaseUrl.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AccountServiceStub;
using Microsoft.AspNetCore.Builder;

namespace DalraVan.Tests;

/// <summary>A folder under the system temp folder, removed on dispose.</summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named folder at construction.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("dalravan-test-").FullName;

    public string Write(string relativePath, byte[] content)
    {
        TestSigner.WriteFile(Path, relativePath, content);
        // Returns the written file's full path, which callers use to change its rights.
        return System.IO.Path.Combine(Path, relativePath);
    }

    public void Dispose()
    {
        // An IOException during deletion is swallowed, so a file still in use does not fail the
        // test's dispose; other exceptions still propagate.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// Signs manifests with a key made for the test, in the launcher's signature envelope.
/// </summary>
internal sealed class TestSigner
{
    /// <summary>
    /// A fresh 2048-bit RSA key for each signer; it is never stored.
    /// </summary>
    private readonly RSA _rsa = RSA.Create(2048);

    public string PublicKey => Convert.ToBase64String(_rsa.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// Lowercase hex SHA-256 of the same SPKI bytes that PublicKey encodes in Base64.
    /// </summary>
    public string KeyId => Sha256(_rsa.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// JSON naming the algorithm and key id, with an RSA-PSS SHA-256 signature over exactly the
    /// bytes passed in.
    /// </summary>
    public byte[] Sign(byte[] manifest) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        algorithm = "RSA-PSS-SHA256",
        keyId = KeyId,
        signatureBase64 = Convert.ToBase64String(_rsa.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
    });

    /// <summary>The TDM profile pointed at a download base with this key.</summary>
    public GameProfile Profile(string downloadBaseUrl, GameProfile? profile = null) => (profile ?? GameProfileRegistry.RensaviaTdm) with
    {
        DownloadBaseUrl = downloadBaseUrl,
        ManifestKeyId = KeyId,
        ManifestPublicKeySpkiBase64 = PublicKey
    };

    /// <summary>
    /// Writes a signed game release into folder: the payload files, manifest.json and
    /// manifest.sig.
    /// </summary>
    public void WriteGameRelease(string folder, string gameCode, string version, IReadOnlyDictionary<string, string> files,
        string minLauncherVersion = "0.1.0")
    {
        // Payload files come first, then the manifest with each file's UTF-8 size and hash, then
        // its signature. Writing into the same folder again overwrites same-named files and leaves
        // any others in place.
        foreach (var (path, content) in files)
            WriteFile(folder, path, Encoding.UTF8.GetBytes(content));
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            gameCode,
            platform = "win-x64",
            version,
            minLauncherVersion,
            files = files.Select(f => new { path = f.Key, size = Encoding.UTF8.GetByteCount(f.Value), sha256 = Sha256(Encoding.UTF8.GetBytes(f.Value)) })
        });
        WriteFile(folder, "manifest.json", manifest);
        WriteFile(folder, "manifest.sig", Sign(manifest));
    }

    /// <summary>
    /// Always 64 lowercase hex characters, whatever the input length.
    /// </summary>
    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static void WriteFile(string folder, string relativePath, byte[] content)
    {
        var full = Path.Combine(folder, relativePath);
        // Parent folders are created first, so nested paths such as RensaviaTDM_Data/level0 can be
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, content);
    }
}

/// <summary>The account service stand-in on a free loopback port.</summary>
internal sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StubServer(WebApplication app) => _app = app;

    /// <summary>
    /// Ends with exactly one slash, so callers can append paths such as tdm/ or files/launcher/.
    /// </summary>
    public string BaseUrl => _app.Urls.First().TrimEnd('/') + "/";

    public static async Task<StubServer> StartAsync(string downloads, params string[] arguments)
    {
        // Port 0 lets the system pick a free port, and BaseUrl reads the bound address from Urls
        // after StartAsync; extra arguments are appended after these defaults.
        var app = AccountServiceApp.Create([
            "--urls", "http://127.0.0.1:0", "--Downloads", downloads, "--Logging:LogLevel:Default", "Warning", .. arguments]);
        await app.StartAsync();
        return new StubServer(app);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>Reports on the caller's thread, unlike Progress&lt;T&gt;.</summary>
internal sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the delegate at once on the reporting thread, so the callback sees the state at the
    /// moment of the report.
    /// </summary>
    public void Report(T value) => report(value);
}
