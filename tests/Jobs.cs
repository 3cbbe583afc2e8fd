// Each job of Setup.exe, run as a user runs it: through stubs/windows on a stand-in host of its own.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets its own host folder in root, which Dispose deletes afterwards; the assembly
/// attribute above keeps tests from running in parallel.
/// </summary>
public class Jobs : IDisposable {
    /// <summary>
    /// Four folders up from the test binary is the repository, which Rules also uses to find the
    /// payload.
    /// </summary>
    internal static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    readonly string root = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));

    (int Code, string Output) Windows(params string[] command) {
        // The host folder goes first, in quotes so a temporary path with spaces stays one
        // argument, and the command words follow, joined by spaces.
        var start = new ProcessStartInfo(Path.Combine(Repo, "stubs", "windows"), "\"" + root + "\" " + string.Join(" ", command)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(start)) {
            // Standard error is read asynchronously while standard output is read to its end, so a
            // child that fills one pipe cannot stall on the other; error text is appended after
            // output.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }
    (int Code, string Output) Setup(params string[] args) { return Windows(new[] { "mono", "\"" + typeof(ReadInstaller).Assembly.Location + "\"" }.Concat(args).ToArray()); }

    [Fact]
    public void VerifyPackageChecksThePayloadOnly() {
        var run = Setup("--verify-package");
        Assert.Equal(0, run.Code);
        Assert.Contains("Signed READ installer payload verified. No system changes made.", run.Output);
        // An empty INF folder shows that nothing was published by pnputil.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "Windows", "INF")));
    }

    [Fact]
    public void OtherArgumentsExitWith87() {
        Assert.Equal(87, Setup("/repair").Code);
        // Adding a second argument to verification also gets 87.
        Assert.Equal(87, Setup("--verify-package", "/install").Code);
    }

    [Fact]
    public void InstallAsksForARestartOnceAndThenResponds() {
        var first = Setup("/install");
        Assert.Equal(194, first.Code);
        Assert.Contains("Restart Windows to load the class filter.", first.Output);
        Assert.Equal(194, Setup().Code);
        Windows("restart");
        var after = Setup("--install");
        Assert.Equal(0, after.Code);
        Assert.Contains("already installed and responding", after.Output);
    }

    [Fact]
    public void UninstallFinishesAfterARestart() {
        Setup("/install");
        Windows("restart");
        // Removing a loaded filter also asks for a restart, and only the run after the second
        // restart completes.
        Assert.Equal(194, Setup("/uninstall").Code);
        Windows("restart");
        var done = Setup("--uninstall");
        Assert.Equal(0, done.Code);
        Assert.Contains("Uninstall complete.", done.Output);
        // pnputil's /delete-driver removed both the staged folder and the oemN files, so both
        // places are empty.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "Windows", "System32", "DriverStore", "FileRepository")));
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "Windows", "INF")));
        var again = Setup("/install");
        Assert.Equal(194, again.Code);
        Assert.Contains("Windows retained a stopped READ service", again.Output);
    }

    /// <summary>
    /// Removing the whole host folder lets the next test start from a fresh host.
    /// </summary>
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }
}
