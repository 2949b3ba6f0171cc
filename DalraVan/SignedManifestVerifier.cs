/*
 * Turns signed game-manifest bytes into a VerifiedGameManifest. It checks the signature first,
 * then schema version, game code, platform and each file entry. It also provides path containment
 * and size-and-hash comparison of local files for the install and update code. Signature checking
 * and field reading are delegated to LauncherManifestVerifier; only JsonException is caught here
 * and rewrapped. ValidatePayloadFilesAsync runs every manifest file through ResolveContainedPath
 * and GetLocalMismatchReasonAsync and throws at the first mismatch.
 */
using System.IO;
using System.Text.Json;

namespace DalraVan;

/// <summary>
/// Verifies a game's signed manifest and checks files against it. The signature envelope is the
/// launcher manifest's, so signature failures throw CryptographicException and content failures
/// InvalidDataException, as in LauncherManifestVerifier.
/// </summary>
internal static class SignedManifestVerifier
{
    internal static VerifiedGameManifest VerifyManifest(
        byte[] manifestBytes,
        byte[] signatureBytes,
        string keyId,
        string publicKeySpkiBase64,
        string gameCode,
        string platform)
    {
        // Empty input is refused before any signature work.
        if (manifestBytes.Length == 0 || signatureBytes.Length == 0)
            throw new InvalidDataException("Game manifest or its signature is empty.");

        try
        {
            // The signature is checked over the raw bytes before anything is parsed.
            LauncherManifestVerifier.ParseAndVerifySignature(manifestBytes, signatureBytes, publicKeySpkiBase64, keyId);

            // Parsing starts only after the signature call returns, with the launcher verifier's
            // strict options.
            using var doc = JsonDocument.Parse(manifestBytes, LauncherManifestVerifier.StrictJsonOptions);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Game manifest root must be a JSON object.");

            // Any schemaVersion other than 1 is refused.
            if (LauncherManifestVerifier.GetRequiredInt64(root, "schemaVersion") != 1)
                throw new InvalidDataException("Unsupported game manifest schemaVersion.");

            var manifestGameCode = LauncherManifestVerifier.GetRequiredString(root, "gameCode");
            // Game code and platform compare ordinally, so tdm and TDM differ, and a validly
            // signed manifest for another game or platform is refused.
            if (!string.Equals(manifestGameCode, gameCode, StringComparison.Ordinal))
                throw new InvalidDataException($"Game manifest is for '{manifestGameCode}', expected '{gameCode}'.");

            var manifestPlatform = LauncherManifestVerifier.GetRequiredString(root, "platform");
            if (!string.Equals(manifestPlatform, platform, StringComparison.Ordinal))
                throw new InvalidDataException($"Game manifest is for platform '{manifestPlatform}', expected '{platform}'.");

            var version = LauncherManifestVerifier.GetRequiredString(root, "version");
            var minLauncherVersion = LauncherManifestVerifier.GetRequiredString(root, "minLauncherVersion");

            // A manifest without files is refused, so a verified manifest has at least one entry.
            if (!root.TryGetProperty("files", out var filesEl) || filesEl.ValueKind != JsonValueKind.Array ||
                filesEl.GetArrayLength() == 0)
                throw new InvalidDataException("Game manifest 'files' array is missing or empty.");

            var files = new List<ManifestFileRecord>();
            // Paths are compared ignoring case, so Data/a.dll and data/A.dll count as a duplicate.
            var pathSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var fileEl in filesEl.EnumerateArray())
            {
                var path = LauncherManifestVerifier.GetRequiredString(fileEl, "path");
                LauncherManifestVerifier.ValidateManifestPath(path);
                if (!pathSet.Add(path))
                    throw new InvalidDataException($"Duplicate path in game manifest: {path}");

                var size = LauncherManifestVerifier.GetRequiredInt64(fileEl, "size");
                // Zero-length files are allowed; only negative sizes are refused.
                if (size < 0)
                    throw new InvalidDataException($"Invalid file size ({path}): {size}");

                var sha256 = LauncherManifestVerifier.GetRequiredString(fileEl, "sha256");
                // The hash must fit the lowercase pattern, since GetLocalMismatchReasonAsync later
                // compares it ordinally and case matters there.
                if (!LauncherManifestVerifier.LowerSha256Pattern.IsMatch(sha256))
                    throw new InvalidDataException($"Invalid SHA-256 value ({path}): {sha256}");

                string? remotePath = null;
                // remotePath is optional; when present it is read and validated like path,
                // otherwise it stays null.
                if (fileEl.TryGetProperty("remotePath", out _))
                {
                    remotePath = LauncherManifestVerifier.GetRequiredString(fileEl, "remotePath");
                    LauncherManifestVerifier.ValidateManifestPath(remotePath);
                }

                files.Add(new ManifestFileRecord(path, size, sha256, remotePath));
            }

            return new VerifiedGameManifest(manifestGameCode, manifestPlatform, version, minLauncherVersion, files.AsReadOnly());
        }
        catch (JsonException exception)
        {
            // A JsonException from anywhere in the try comes out as InvalidDataException, with the
            // original kept as the inner exception.
            throw new InvalidDataException($"Game manifest or signature is not valid JSON: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// The full path of a manifest path under root; anything that is not strictly under root
    /// throws.
    /// </summary>
    internal static string ResolveContainedPath(string root, string relativePath)
    {
        // GetFullPath resolves any .. segments first, so ValidatePathSecurity judges the resolved
        // path against root.
        var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
        LauncherUpdateCoordinator.ValidatePathSecurity(root, fullPath, "ManifestFile");
        return fullPath;
    }

    /// <summary>
    /// Null when the file matches the manifest's size and SHA-256, else why it does not.
    /// </summary>
    internal static async Task<string?> GetLocalMismatchReasonAsync(
        string localPath,
        ManifestFileRecord file,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(localPath))
            return "file is missing";

        // Size is checked first, so a wrong-size file is reported without being read and hashed.
        var length = new FileInfo(localPath).Length;
        if (length != file.Size)
            return $"size {length} differs from {file.Size}";

        var hash = await LauncherUpdateCoordinator.CalculateSha256Async(localPath, cancellationToken).ConfigureAwait(false);
        // The ordinal comparison is exact, including letter case.
        return string.Equals(hash, file.Sha256, StringComparison.Ordinal) ? null : "SHA-256 differs";
    }

    internal static async Task ValidatePayloadFilesAsync(
        string root,
        VerifiedGameManifest manifest,
        CancellationToken cancellationToken)
    {
        // Files are checked in manifest order, and the first mismatch throws, so later files go
        // unexamined.
        foreach (var file in manifest.Files)
        {
            var reason = await GetLocalMismatchReasonAsync(ResolveContainedPath(root, file.Path), file, cancellationToken)
                .ConfigureAwait(false);
            if (reason is not null)
                throw new InvalidDataException($"Payload file {file.Path} does not match the manifest: {reason}");
        }
    }
}
