/*
 * Runs the updater's Main in-process with command-line arguments and checks exit codes and the
 * resulting files. Run fills in the target, the staged folder and the restart executable, and
 * always adds --no-restart. The tests cover a copy with backup, a failing copy that is rolled
 * back, and runs refused for bad arguments, paths outside the target or a held lock.
 */
using System.Text;
using Xunit;
using Updater = RensaviaUpdater.Program;

namespace DalraVan.Tests;

public class UpdaterTests
{
    private static int Run(string target, string staged, string restart, params string[] extra)
        => Updater.Main(["--target-dir", target, "--staged-dir", staged, "--restart-exe", restart, "--no-restart", .. extra]);

    [Fact]
    public void StagedUpdateIsBackedUpCopiedAndVerified()
    {
        using var dir = new TempDir();
        dir.Write("app.dll", Encoding.UTF8.GetBytes("old"));
        // The staged folder sits inside the target under .rensavia-update; the security cases
        // below show a staged folder outside the target is refused.
        dir.Write(".rensavia-update/staged/app.dll", Encoding.UTF8.GetBytes("new"));
        dir.Write(".rensavia-update/staged/sub/added.txt", Encoding.UTF8.GetBytes("added"));

        var exitCode = Run(dir.Path, Path.Combine(dir.Path, ".rensavia-update", "staged"), Path.Combine(dir.Path, "DalraVan.exe"));

        Assert.Equal(Updater.ExitSuccess, exitCode);
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir.Path, "app.dll")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(dir.Path, "sub", "added.txt")));
        // The backup lies under .rensavia-update in a path containing backup_; Single also
        // requires exactly one such copy of app.dll, and the staged copy is excluded by that
        // filter.
        var backup = Directory.GetFiles(Path.Combine(dir.Path, ".rensavia-update"), "app.dll", SearchOption.AllDirectories)
            .Single(path => path.Contains("backup_"));
        Assert.Equal("old", File.ReadAllText(backup));
        // After a successful run the target's .updater.lock is gone.
        Assert.False(File.Exists(Path.Combine(dir.Path, ".updater.lock")));
    }

    [Fact]
    public void FailingCopyIsRolledBack()
    {
        using var dir = new TempDir();
        dir.Write("app.dll", Encoding.UTF8.GetBytes("old"));
        dir.Write(".rensavia-update/staged/app.dll", Encoding.UTF8.GetBytes("new"));
        dir.Write(".rensavia-update/staged/blocked", Encoding.UTF8.GetBytes("x"));
        // A folder where a staged file must go makes the copy step fail after app.dll was copied.
        Directory.CreateDirectory(Path.Combine(dir.Path, "blocked"));

        var exitCode = Run(dir.Path, Path.Combine(dir.Path, ".rensavia-update", "staged"), Path.Combine(dir.Path, "DalraVan.exe"));

        // This exit code means the copy failed and the rollback worked, and app.dll has its old
        // content back.
        Assert.Equal(Updater.ExitUpdateFailedRollbackSuccess, exitCode);
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir.Path, "app.dll")));
    }

    [Fact]
    public void RefusedRunsHaveTheirExitCodes()
    {
        using var dir = new TempDir();
        var staged = Path.Combine(dir.Path, ".rensavia-update", "staged");
        dir.Write(".rensavia-update/staged/app.dll", Encoding.UTF8.GetBytes("new"));
        using var outside = new TempDir();

        // Missing --staged-dir and --restart-exe, or an unknown switch, give a parameter error.
        Assert.Equal(Updater.ExitParameterError, Updater.Main(["--target-dir", dir.Path, "--no-restart"]));
        Assert.Equal(Updater.ExitParameterError, Updater.Main(["--target-dir", dir.Path, "--staged-dir", staged, "--restart-exe", "x", "--bogus"]));
        // A staged folder outside the target, or a restart executable outside it, gives a security
        // error.
        Assert.Equal(Updater.ExitSecurityError, Run(dir.Path, outside.Path, Path.Combine(dir.Path, "DalraVan.exe")));
        Assert.Equal(Updater.ExitSecurityError, Run(dir.Path, staged, Path.Combine(outside.Path, "DalraVan.exe")));

        // Holding .updater.lock open with no sharing makes the run a concurrency error.
        using (new FileStream(Path.Combine(dir.Path, ".updater.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.Equal(Updater.ExitConcurrencyError, Run(dir.Path, staged, Path.Combine(dir.Path, "DalraVan.exe")));
        }

        // None of the refused runs copied the staged app.dll into the target.
        Assert.False(File.Exists(Path.Combine(dir.Path, "app.dll")));
    }
}
