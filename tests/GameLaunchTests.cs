/*
 * Tests starting a game through GameLaunchCoordinator.StartAsync against a throwaway folder whose
 * executable is a shell script. GameFolder lays out the executable, the data directory and an
 * empty UnityPlayer.dll, which the launch checks look for. Each test then swaps in a script that
 * runs a stub program, exits or sleeps. Results are checked by MessageKey, and the first test also
 * reads back what the stub wrote to game.log.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace DalraVan.Tests;

public class GameLaunchTests
{
    private static readonly GameProfile Race = GameProfileRegistry.RensaviaRace;

    /// <summary>
    /// Lays out a game folder whose executable is a script running the given command line.
    /// </summary>
    private static TempDir GameFolder(string command)
    {
        var dir = new TempDir();
        // The script starts with a shell line and gets owner read, write and execute rights next,
        // since a freshly written file cannot be run; File.SetUnixFileMode ties these tests to a
        // Unix-like system.
        var executable = dir.Write(Race.ExecutableName, Encoding.UTF8.GetBytes("#!/bin/sh\n" + command + "\n"));
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Directory.CreateDirectory(Path.Combine(dir.Path, Race.DataDirectoryName));
        dir.Write("UnityPlayer.dll", []);
        return dir;
    }

    [Fact]
    public async Task GameGetsThePlanArgumentsAndTheTokenOverThePipe()
    {
        var gameStub = Path.Combine(AppContext.BaseDirectory, "GameStub.dll");
        // exec replaces the shell with the stub, so the launched process is the stub itself, and
        // "$@" forwards every argument the launcher passes; the stub's stdout is redirected to
        // game.log, which is read back from the game folder.
        using var game = GameFolder($"exec dotnet \"{gameStub}\" \"$@\" > game.log");

        var result = await GameLaunchCoordinator.StartAsync(game.Path, "access-token", Race);

        Assert.True(result.Started, result.Detail);
        Assert.Equal("GameStarting", result.MessageKey);
        var log = Path.Combine(game.Path, "game.log");
        var stopwatch = Stopwatch.StartNew();
        // The stub writes after StartAsync has returned, so the log is polled every 100 ms until
        // it mentions the token or 20 seconds pass; on timeout the asserts below fail instead of
        // the test hanging.
        while (!(File.Exists(log) && File.ReadAllText(log).Contains("token:")) && stopwatch.Elapsed < TimeSpan.FromSeconds(20))
            await Task.Delay(100);
        var output = File.ReadAllText(log);
        Assert.Contains("arguments: -force-d3d11 -screen-fullscreen 0 -screen-width 1280 -screen-height 720 -launcher-pipe ", output);
        Assert.Contains("--rensavia-race-api https://api.game-launcher.example/race/", output);
        Assert.Contains("token: received", output);
    }

    [Fact]
    public async Task MissingTokenOrFilesStopTheLaunch()
    {
        using var game = GameFolder("exit 0");

        // Files are removed one at a time and stay removed, so the expected keys show the check
        // order: token, then executable, data folder, UnityPlayer.dll. For example, with both
        // UnityPlayer.dll and the data folder gone the result is GameDataMissing.
        Assert.Equal("NoAccessToken", (await GameLaunchCoordinator.StartAsync(game.Path, " ", Race)).MessageKey);
        File.Delete(Path.Combine(game.Path, "UnityPlayer.dll"));
        Assert.Equal("UnityPlayerMissing", (await GameLaunchCoordinator.StartAsync(game.Path, "token", Race)).MessageKey);
        Directory.Delete(Path.Combine(game.Path, Race.DataDirectoryName));
        Assert.Equal("GameDataMissing", (await GameLaunchCoordinator.StartAsync(game.Path, "token", Race)).MessageKey);
        File.Delete(Path.Combine(game.Path, Race.ExecutableName));
        Assert.Equal("GameExecutableMissing", (await GameLaunchCoordinator.StartAsync(game.Path, "token", Race)).MessageKey);
    }

    [Fact]
    public async Task GameThatNeverConnectsOrExitsFirstFailsTheHandshake()
    {
        using var silent = GameFolder("exec sleep 30");
        var stopwatch = Stopwatch.StartNew();
        // A one-second handshake timeout makes the sleeping script fail fast; the 10-second bound
        // shows the coordinator does not wait out the 30-second sleep.
        var result = await GameLaunchCoordinator.StartAsync(silent.Path, "token", Race, TimeSpan.FromSeconds(1));
        Assert.Equal("LauncherHandshakeFailed", result.MessageKey);
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(10));

        using var exiting = GameFolder("exit 3");
        stopwatch.Restart();
        // A script that exits with code 3 before connecting gives the same key without an explicit
        // timeout, and the exit is noticed within 10 seconds.
        Assert.Equal("LauncherHandshakeFailed", (await GameLaunchCoordinator.StartAsync(exiting.Path, "token", Race)).MessageKey);
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(10));
    }
}
