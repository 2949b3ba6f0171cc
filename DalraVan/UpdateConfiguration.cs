using System.IO;

namespace DalraVan;

/// <summary>
/// Where one game's signed manifest, its signature and its payload files are downloaded from.
/// </summary>
internal sealed class UpdateConfiguration
{
    public const string DownloadBaseUrlVariable = "DALRAVAN_GAME_DOWNLOAD_BASE_URL";

    private readonly Uri _downloadBaseUri;
    private readonly GameProfile _profile;

    private UpdateConfiguration(Uri downloadBaseUri, GameProfile profile)
    {
        _downloadBaseUri = downloadBaseUri;
        _profile = profile;
    }

    /// <summary>
    /// The environment variable, when set, replaces the profile's download base, as
    /// DALRAVAN_DOWNLOAD_BASE_URL does for the launcher's own update. Throws
    /// InvalidOperationException for a profile that is not launcher-configured, a blank value or a
    /// base that is not https (http only on loopback).
    /// </summary>
    internal static UpdateConfiguration FromEnvironment(GameProfile? profile = null)
    {
        profile ??= GameProfileRegistry.RensaviaTdm;
        if (!profile.IsLauncherConfigured)
            throw new InvalidOperationException($"{profile.GameCode} is not configured in this launcher.");

        var baseUrl = Environment.GetEnvironmentVariable(DownloadBaseUrlVariable) ?? profile.DownloadBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(profile.ManifestPath) ||
            string.IsNullOrWhiteSpace(profile.SignaturePath))
            throw new InvalidOperationException($"Download locations of {profile.GameCode} are not configured.");

        try
        {
            LauncherManifestVerifier.ValidatePackageUrl(baseUrl);
            return new UpdateConfiguration((profile with { DownloadBaseUrl = baseUrl }).GetDownloadBaseUri(), profile);
        }
        catch (Exception exception) when (exception is InvalidDataException or UriFormatException)
        {
            throw new InvalidOperationException($"Download base of {profile.GameCode} is invalid: {exception.Message}", exception);
        }
    }

    internal Uri ResolveManifestUri() => new(_downloadBaseUri, _profile.ManifestPath);

    internal Uri ResolveSignatureUri() => new(_downloadBaseUri, _profile.SignaturePath);

    internal Uri ResolvePayloadUri(string remotePath) => new(_downloadBaseUri, remotePath);
}
