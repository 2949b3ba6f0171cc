/*
 * Holds a game manifest's identity fields and its file records (path, size, SHA-256 text); the
 * constructor is internal and all properties are get-only.
 */
using System.Collections.Generic;

namespace DalraVan;

public sealed record ManifestFileRecord(string Path, long Size, string Sha256, string? RemotePath = null)
{
    /// <summary>
    /// Falls back to Path only when RemotePath is null, so a record made with just "a/b" yields
    /// "a/b", while an empty RemotePath is kept.
    /// </summary>
    public string EffectiveRemotePath => RemotePath ?? Path;
}

public sealed class VerifiedGameManifest
{
    internal VerifiedGameManifest(
        string gameCode,
        string platform,
        string version,
        string minLauncherVersion,
        IReadOnlyList<ManifestFileRecord> files) =>
        (GameCode, Platform, Version, MinLauncherVersion, Files) =
            (gameCode, platform, version, minLauncherVersion, files);

    /// <summary>
    /// Fixed at 1 rather than taken from the constructor.
    /// </summary>
    public int SchemaVersion => 1;
    public string GameCode { get; }
    public string Platform { get; }
    public string Version { get; }
    public string MinLauncherVersion { get; }
    public IReadOnlyList<ManifestFileRecord> Files { get; }
}
