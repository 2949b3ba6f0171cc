/*
 * Checks the install for the executable, the data folder and UnityPlayer.dll, and refuses if a
 * process named like the executable is already running. It then starts the game with the graphics
 * plan's arguments, a pipe name, and the API argument and base URL when the profile has both. Next
 * it waits on a single-instance named pipe for the game to connect, writes the access token as one
 * line and expects the line OK back. Any other outcome, including timeout, early exit or a pipe
 * error, kills the started process tree and returns LauncherHandshakeFailed with whatever reply
 * arrived.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;

namespace DalraVan;

/// <summary>
/// MessageKey is a key string such as GameStarting; Detail carries the path, exception text, plan
/// reason or pipe reply that goes with it.
/// </summary>
internal sealed record GameLaunchResult(bool Started, string MessageKey, string? Detail = null);

/// <summary>
/// Starts the game with its graphics plan and hands it the access token over a named pipe whose
/// name only the started game is told.
/// </summary>
internal static class GameLaunchCoordinator
{
    internal const string PipeArgumentName = "-launcher-pipe";
    /// <summary>
    /// One token built from this covers connecting, writing and reading, so the whole exchange
    /// shares the 30 seconds.
    /// </summary>
    private static readonly TimeSpan DefaultHandshakeTimeout = TimeSpan.FromSeconds(30);

    internal static async Task<GameLaunchResult> StartAsync(
        string installDirectory,
        string? accessToken,
        GameProfile profile,
        TimeSpan? handshakeTimeout = null)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
            return new GameLaunchResult(false, "NoAccessToken");

        // A relative install directory is made absolute so the executable path and working
        // directory agree.
        var root = Path.GetFullPath(installDirectory);
        var executable = Path.Combine(root, profile.ExecutableName);
        if (!File.Exists(executable))
            return new GameLaunchResult(false, "GameExecutableMissing", executable);
        if (!Directory.Exists(Path.Combine(root, profile.DataDirectoryName)))
            return new GameLaunchResult(false, "GameDataMissing", profile.DataDirectoryName);
        if (!File.Exists(Path.Combine(root, "UnityPlayer.dll")))
            return new GameLaunchResult(false, "UnityPlayerMissing");
        // Matching is by process name only, so any process named like the executable blocks a
        // launch.
        if (IsGameRunning(profile))
            return new GameLaunchResult(false, "GameAlreadyRunning");

        var plan = GraphicsCompatibilityService.ResolveLaunchPlan(profile);
        // 16 random bytes become 32 lowercase hex characters, and the name is passed to the game
        // only in its argument list.
        var pipeName = "rensavia-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // The server pipe is created before the process starts, so it exists when the game tries
        // to connect.
        using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = root,
            UseShellExecute = false,
        };
        // ArgumentList keeps each entry as its own argument, so values with spaces arrive whole;
        // plan arguments come first, then the pipe pair, then the optional API pair.
        foreach (var argument in plan.Arguments)
            startInfo.ArgumentList.Add(argument);
        startInfo.ArgumentList.Add(PipeArgumentName);
        startInfo.ArgumentList.Add(pipeName);
        if (!string.IsNullOrWhiteSpace(profile.ApiLaunchArgumentName) && !string.IsNullOrWhiteSpace(profile.ApiBaseUrl))
        {
            startInfo.ArgumentList.Add(profile.ApiLaunchArgumentName);
            startInfo.ArgumentList.Add(profile.ApiBaseUrl);
        }

        Process? process;
        try
        {
            // Process.Start can return null when no new process was started, which is handled
            // below.
            process = Process.Start(startInfo);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return new GameLaunchResult(false, "GameLaunchFailed", exception.Message);
        }

        if (process is null)
            return new GameLaunchResult(false, "GameLaunchFailed", "The game process could not be started.");

        using (process)
        {
            string? reply = null;
            using var timeout = new CancellationTokenSource(handshakeTimeout ?? DefaultHandshakeTimeout);
            try
            {
                // The game exiting before it connects ends the wait at once.
                var connection = pipe.WaitForConnectionAsync(timeout.Token);
                // If the exit task finishes first, reply stays null. If the timeout cancels the
                // wait, awaiting the cancelled connection throws and is caught below.
                if (await Task.WhenAny(connection, process.WaitForExitAsync(timeout.Token)).ConfigureAwait(false) == connection)
                {
                    await connection.ConfigureAwait(false);
                    // leaveOpen keeps the pipe open when the reader and writer are disposed; the
                    // pipe itself is disposed by its own using.
                    using var reader = new StreamReader(pipe, leaveOpen: true);
                    using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                    // AutoFlush sends the token line at once, so the game can read it before the
                    // launcher waits for the reply.
                    await writer.WriteLineAsync(accessToken.AsMemory(), timeout.Token).ConfigureAwait(false);
                    reply = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException)
            {
            }

            // Only the exact line OK is a successful handshake; the plan's reason travels as the
            // detail.
            if (reply == "OK")
                return new GameLaunchResult(true, "GameStarting", plan.Reason);

            try
            {
                // A game that never confirmed the handshake is killed with its child processes;
                // one that already exited, or cannot be killed, is passed over.
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
            {
            }

            return new GameLaunchResult(false, "LauncherHandshakeFailed", reply);
        }
    }

    internal static bool IsGameRunning(GameProfile profile)
    {
        // Each returned Process holds a handle, so all are disposed and only the count is used.
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(profile.ExecutableName));
        foreach (var process in processes)
            process.Dispose();
        return processes.Length > 0;
    }
}
