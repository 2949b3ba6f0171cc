/*
 * Holds the fields of a launcher update manifest as read-only values: product code, version and
 * minimum supported version as strings, release date, a mandatory-update flag, package URL and
 * size, the list of files with their relative paths, sizes and SHA-256 hashes, and the signature
 * algorithm name. The constructor is internal and stores each value as given without checks.
 */
using System;
using System.Collections.Generic;

namespace DalraVan;

public sealed record LauncherManifestFile(string RelativePath, long Size, string Sha256);

public sealed class LauncherManifest
{
    /// <summary>
    /// The product code and signature algorithm name that a manifest is expected to carry.
    /// </summary>
    public const string ExpectedProductCode = "DalraVan";
    public const string ExpectedSignatureAlgorithm = "RSA-PSS-SHA256";

    public string ProductCode { get; }
    public string Version { get; }
    public string MinimumSupportedVersion { get; }
    public DateTimeOffset ReleaseDate { get; }
    public bool MandatoryUpdate { get; }
    public string PackageUrl { get; }
    public long PackageSize { get; }
    public IReadOnlyList<LauncherManifestFile> Files { get; }
    public string SignatureAlgorithm { get; }

    internal LauncherManifest(string productCode, string version, string minimumSupportedVersion,
        DateTimeOffset releaseDate, bool mandatoryUpdate, string packageUrl, long packageSize,
        IReadOnlyList<LauncherManifestFile> files, string signatureAlgorithm)
    {
        ProductCode = productCode;
        Version = version;
        MinimumSupportedVersion = minimumSupportedVersion;
        ReleaseDate = releaseDate;
        MandatoryUpdate = mandatoryUpdate;
        PackageUrl = packageUrl;
        PackageSize = packageSize;
        Files = files;
        SignatureAlgorithm = signatureAlgorithm;
    }
}
