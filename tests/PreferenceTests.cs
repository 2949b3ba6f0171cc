/*
 * Tests the local preference stores and the game-folder lookup. The game store writes to a file in
 * a temp folder. The language store writes to profile.json under the user's local application
 * data, so that test saves any existing file and puts it back afterwards.
 */
using Xunit;

namespace DalraVan.Tests;

public class PreferenceTests
{
    [Fact]
    public void LastPlayedGameComesFirst()
    {
        using var dir = new TempDir();
        var store = new LauncherGamePreferenceStore(Path.Combine(dir.Path, "game-preferences.json"));
        // With no saved times, TDM comes before Race.
        Assert.Equal([GameProfileRegistry.RensaviaTdm, GameProfileRegistry.RensaviaRace], store.OrderByLastPlayed(GameProfileRegistry.All));

        Assert.True(store.SetLastPlayed("RensaviaTdm", DateTimeOffset.UtcNow.AddDays(-1)));
        // The game code matches after trimming and ignoring case; the later timestamp puts Race
        // first.
        Assert.True(store.SetLastPlayed(" rensaviarace ", DateTimeOffset.UtcNow));

        Assert.Equal([GameProfileRegistry.RensaviaRace, GameProfileRegistry.RensaviaTdm], store.OrderByLastPlayed(GameProfileRegistry.All));
    }

    [Fact]
    public void LanguagePreferenceIsSavedAndLoadedNormalized()
    {
        var store = new LauncherLanguagePreferenceStore();
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENSAVIA", "Launcher", "profile.json");
        var previous = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            // Name and language are trimmed and the language lowercased; the save with "de"
            // returns false and leaves the saved "en" unchanged, as the load shows.
            Assert.True(store.Save(" deniz ", " EN"));
            Assert.False(store.Save("deniz", "de"));
            var loaded = store.LoadWithState();
            Assert.Equal((new LauncherLocalPreference("deniz", "en"), true), (loaded.Preference, loaded.HasSavedPreference));
        }
        finally
        {
            // Puts back the earlier file, or deletes the one this test made.
            if (previous is null) File.Delete(path); else File.WriteAllText(path, previous);
        }
    }

    [Fact]
    public void GameFolderIsRefusedWhenThePackageModeIsUnknown()
    {
        // Off Windows the package probe cannot run, so no folder is handed out.
        var result = LauncherEnvironment.ResolveGameDirectory(GameProfileRegistry.RensaviaRace);

        // The failure carries no path and the DetectionError mode, and the out-parameter form
        // returns false as well.
        Assert.Equal((false, null, PackageExecutionMode.DetectionError), (result.Success, result.Path, result.Mode));
        Assert.False(LauncherEnvironment.TryResolveGameDirectory(out var directory, out _, out _));
        Assert.Equal(string.Empty, directory);
    }
}
