/*
 * Two immutable positional records hold the result of an update-server version check and the byte
 * and file counts reported during a package download.
 */
using System;
using System.Text.Json;
using System.Net.Http;

namespace DalraVan;

/// <summary>
/// ErrorDetail is optional and defaults to null when omitted.
/// </summary>
public sealed record LauncherUpdateServerCheckResult(
    bool IsAvailable,
    string CurrentVersion,
    string? AvailableVersion,
    string MinimumSupportedVersion,
    DateTimeOffset? ReleaseDate,
    bool Mandatory,
    string PackageUrl,
    long PackageSize,
    LauncherManifest? Manifest,
    string MessageKey,
    string? ErrorDetail = null);

/// <summary>
/// Stage is optional and defaults to null when omitted.
/// </summary>
public sealed record LauncherDownloadProgress(
    long DownloadedBytes,
    long TotalBytes,
    int CompletedFiles,
    int TotalFiles,
    string CurrentFileName,
    string? Stage = null);
