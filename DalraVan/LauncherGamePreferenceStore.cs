/*
 * Keeps a per-game last-played time in a small JSON object that maps trimmed game codes to UTC
 * timestamps, stored under local app data unless a path is passed in. Nothing is cached: every
 * query and every write loads the file afresh, and a write merges its one entry into that map
 * before rewriting the whole file. Read paths treat a missing or broken file as empty, while
 * SetLastPlayed will not write over a file it cannot read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DalraVan;

internal sealed class LauncherGamePreferenceStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    private readonly string _filePath;

    internal LauncherGamePreferenceStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RENSAVIA", "Launcher", "game-preferences.json");
    }

    internal DateTimeOffset? GetLastPlayedUtc(string gameCode)
    {
        var all = Load();
        // The lookup ignores case because of Load's comparer, and a stored value that does not
        // parse as a date gives null rather than an error.
        if (all.TryGetValue(NormalizeKey(gameCode), out var raw)
            && DateTimeOffset.TryParse(raw, out var value))
        {
            return value.ToUniversalTime();
        }

        return null;
    }

    internal bool SetLastPlayed(string gameCode, DateTimeOffset playedUtc)
    {
        try
        {
            // A file that cannot be read or parsed is left as it is rather than overwritten.
            var all = Load(throwOnFailure: true);
            // The "O" round-trip format keeps the offset and full precision, so GetLastPlayedUtc
            // and TryGet parse back the same instant.
            all[NormalizeKey(gameCode)] = playedUtc.ToUniversalTime().ToString("O");
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(all, JsonOptions));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal IReadOnlyList<GameProfile> OrderByLastPlayed(IEnumerable<GameProfile> profiles)
    {
        var all = Load();
        // Played games come first, newest first, and unplayed ones keep their input order by
        // index; for example, input A (never played), B (played Monday), C (played Tuesday) yields
        // C, B, A.
        return profiles
            .Select((p, i) => new { Profile = p, Index = i, Last = TryGet(all, p.GameCode) })
            .OrderByDescending(x => x.Last.HasValue)
            .ThenByDescending(x => x.Last ?? DateTimeOffset.MinValue)
            .ThenBy(x => x.Index)
            .Select(x => x.Profile)
            .ToList();
    }

    private Dictionary<string, string> Load(bool throwOnFailure = false)
    {
        try
        {
            // A missing file is a normal first-run case and gives an empty map even when
            // throwOnFailure is set.
            if (!File.Exists(_filePath))
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var raw = File.ReadAllText(_filePath);
            // Keys compare case-insensitively. A file holding both "abc" and "ABC" makes the copy
            // throw, and like any read or parse failure that yields an empty map unless
            // throwOnFailure is set.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(raw, JsonOptions);
            return parsed is null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(parsed, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception) when (!throwOnFailure)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static DateTimeOffset? TryGet(Dictionary<string, string> all, string gameCode)
    {
        if (all.TryGetValue(NormalizeKey(gameCode), out var raw)
            && DateTimeOffset.TryParse(raw, out var value))
        {
            return value.ToUniversalTime();
        }

        return null;
    }

    /// <summary>
    /// Only whitespace is trimmed; case is left to the dictionary comparer, and a null code maps to
    /// the empty key.
    /// </summary>
    private static string NormalizeKey(string? gameCode)
        => (gameCode ?? string.Empty).Trim();
}
