/*
 * Immutable records carry each launcher-update step's outcome: a write-permission check, file
 * staging, the updater process launch, and the final exit code, message key and log summary.
 */
using System.Diagnostics;
using System.Text.Json;

namespace DalraVan;

internal sealed record LauncherWritePermissionResult(
    bool HasWritePermission,
    string ErrorDetail);

/// <summary>
/// ExpectedSha256 defaults to null, so a staged file can be built from just its relative and source
/// paths.
/// </summary>
internal sealed record LauncherUpdateStagedFile(
    string RelativePath,
    string SourceFilePath,
    string? ExpectedSha256 = null);

internal sealed record LauncherStagingResult(
    bool Success,
    string StagedDirectory,
    int FileCount,
    string MessageKey,
    string? ErrorDetail = null);

internal sealed record LauncherUpdateLaunchResult(
    bool Success,
    int? UpdaterPid,
    Process? UpdaterProcess,
    string MessageKey,
    string? ErrorDetail = null);

internal sealed record LauncherUpdateExecutionResult(
    int ExitCode,
    string MessageKey,
    bool Succeeded,
    string LogSummary);
