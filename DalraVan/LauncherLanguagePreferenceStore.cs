/*
 * Reads and writes the launcher's username and UI language, which is limited to "tr" or "en".
 * Loading tries profile.json first, then a plain language.txt holding "English" or "Turkish", then
 * the current UI culture, and finally "tr". LoadWithState also reports whether the language came
 * from a saved file. Saving writes a temporary file and moves it over profile.json.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace DalraVan;

public sealed record LauncherLocalPreference(string? Username, string LanguageCode);

internal sealed class LauncherLanguagePreferenceStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RENSAVIA", "Launcher", "profile.json");

    private readonly string _legacyLanguagePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RENSAVIA", "Launcher", "language.txt");

    internal LauncherLocalPreference Load()
    {
        return LoadWithState().Preference;
    }

    internal LauncherLanguageLoadResult LoadWithState()
    {
        try
        {
            if (File.Exists(_path))
            {
                var raw = File.ReadAllText(_path);
                // Default serializer options are used both here and in Save, so property names
                // must match exactly. A file whose language is not supported falls through to the
                // legacy file instead of being returned.
                var parsed = JsonSerializer.Deserialize<LauncherLocalPreference>(raw);
                if (parsed is not null && TryNormalizeSupportedLanguage(parsed.LanguageCode, out var normalized))
                {
                    return new LauncherLanguageLoadResult(
                        new LauncherLocalPreference(parsed.Username?.Trim(), normalized),
                        HasSavedPreference: true);
                }
            }

            if (File.Exists(_legacyLanguagePath))
            {
                var legacy = File.ReadAllText(_legacyLanguagePath).Trim();
                // Any other legacy text, such as "German", falls through to the culture-based
                // default.
                if (string.Equals(legacy, "English", StringComparison.OrdinalIgnoreCase))
                    return new LauncherLanguageLoadResult(
                        new LauncherLocalPreference(null, "en"),
                        HasSavedPreference: true);
                if (string.Equals(legacy, "Turkish", StringComparison.OrdinalIgnoreCase))
                    return new LauncherLanguageLoadResult(
                        new LauncherLocalPreference(null, "tr"),
                        HasSavedPreference: true);
            }
        }
        catch (Exception)
        {
        }

        var resolved = ResolveInitialLanguageWithoutSavedPreference();
        return new LauncherLanguageLoadResult(new LauncherLocalPreference(null, resolved), HasSavedPreference: false);
    }

    internal static bool TryNormalizeSupportedLanguage(string? languageCode, out string normalized)
    {
        // For example, " EN " becomes "en" and returns true; "de" is still written to normalized
        // but returns false, and null gives an empty string.
        normalized = languageCode?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized is "tr" or "en";
    }

    private static string ResolveInitialLanguageWithoutSavedPreference()
    {
        try
        {
            // A tr-TR culture yields "tr"; de-DE yields "de", which is unsupported and so ends at
            // the "tr" fallback.
            var ui = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            if (TryNormalizeSupportedLanguage(ui, out var normalized))
                return normalized;
        }
        catch (Exception)
        {
        }

        return "tr";
    }

    internal bool Save(string? username, string languageCode)
    {
        if (!TryNormalizeSupportedLanguage(languageCode, out var normalized))
            return false;

        string? tempPath = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            tempPath = _path + ".tmp";
            var raw = JsonSerializer.Serialize(new LauncherLocalPreference(username?.Trim(), normalized));
            File.WriteAllText(tempPath, raw);
            // Writing to a temporary file and then moving it with overwrite keeps a failed write
            // from leaving profile.json half written.
            File.Move(tempPath, _path, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            // Cleanup errors are swallowed so Save reports false instead of throwing.
            try
            {
                if (tempPath is not null && File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch (Exception)
            {
            }

            return false;
        }
    }

    internal sealed record LauncherLanguageLoadResult(
        LauncherLocalPreference Preference,
        bool HasSavedPreference);
}
