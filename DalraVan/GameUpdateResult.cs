/*
 * Immutable outcome records: an update's success, change and pending-report flags with a message
 * key, and a version report's status and error code.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalraVan;

internal sealed record GameUpdateResult(
    bool Success,
    bool Changed,
    bool VersionReportPending,
    string MessageKey,
    string? Version = null,
    string? Diagnostic = null)
{
}

internal sealed record InstalledVersionReportResult(
    bool Success,
    int StatusCode,
    string? ErrorCode = null)
{
}
