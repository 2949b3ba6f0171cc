/*
 * Result of a launcher update check, with versions and a message key.
 */
namespace DalraVan;

internal sealed record LauncherUpdateCheckResult(
    bool IsAvailable,
    string CurrentVersion,
    string? AvailableVersion,
    bool Mandatory,
    string MessageKey);
