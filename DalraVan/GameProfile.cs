/*
 * Describes one game as an immutable record: folder and executable names, download, manifest and
 * API locations, the manifest signing key, launch protocol, icon and optional graphics settings.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace DalraVan;

internal sealed record GameProfile(
    string GameCode,
    string DisplayName,
    string ExecutableName,
    string DataDirectoryName,
    string InstallDirectoryName,
    string DownloadBaseUrl,
    string ManifestPath,
    string SignaturePath,
    string ManifestKeyId,
    string ManifestPublicKeySpkiBase64,
    GameLaunchProtocol LaunchProtocol,
    string IconAsset,
    string? ApiBaseUrl = null,
    bool IsLauncherConfigured = true,
    string? NotConfiguredMessageKey = null,
    GameGraphicsProfile? GraphicsProfile = null,
    string? ApiLaunchArgumentName = null)
{
    /// <summary>
    /// Adds a trailing slash, since resolving a relative path against a URI without one replaces
    /// its last segment; a non-absolute URL throws here.
    /// </summary>
    internal Uri GetDownloadBaseUri() => new(
        DownloadBaseUrl.EndsWith("/", StringComparison.Ordinal) ? DownloadBaseUrl : DownloadBaseUrl + "/",
        UriKind.Absolute
    );

    /// <summary>
    /// Both the API base URL and the game code must be non-blank.
    /// </summary>
    internal bool HasApiConfiguration => !string.IsNullOrWhiteSpace(ApiBaseUrl) &&
        !string.IsNullOrWhiteSpace(GameCode);

    internal GameGraphicsProfile EffectiveGraphicsProfile => GraphicsProfile ?? GameGraphicsProfile.Default;
}

internal enum GameLaunchProtocol
{
    NamedPipeTokenHandshake
}
