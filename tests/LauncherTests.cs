/*
 * Tests a launcher that runs the main program from a per-test temporary root's current folder, and
 * a RuntimeRecovery step that reads a pending record, holding a deployment name and an updater
 * process id, to restore or keep runtimes. The constructor creates a fresh root and Dispose
 * deletes it. WritePending and PutMainProgram arrange the record and runtime folders. RunLauncher
 * then runs a copied Launcher.exe and returns its printed lines, or tests call
 * RestoreInterruptedSwitch directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class LauncherTests : IDisposable {
    private static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The Guid in "N" format gives each test instance its own root, so runs never share folders.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    private string Current => Path.Combine(root, "current");
    private string Deployment => Path.Combine(root, "packages", "deployments", "v2");
    private string Pending => Path.Combine(root, ".runtime-recovery.pending");

    public LauncherTests() { Directory.CreateDirectory(root); }

    /// <summary>
    /// The recursive delete also removes the copied executables and any runtime folders the
    /// recovery created.
    /// </summary>
    public void Dispose() { Directory.Delete(root, true); }

    private static void PutMainProgram(string folder) {
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(Built, "AIWorkshop.exe"), Path.Combine(folder, "AIWorkshop.exe"));
    }

    // The record's updater must be gone, so it names a process that has already exited.
    private void WritePending(string name, string newline = "\n") {
        // The output is read to the end before WaitForExit so a full pipe cannot stall the child;
        // its Id then names an exited process.
        using (Process done = Process.Start(new ProcessStartInfo(Path.Combine(Built, "AIWorkshop.exe")) { UseShellExecute = false, RedirectStandardOutput = true })) {
            done.StandardOutput.ReadToEnd();
            done.WaitForExit();
            // The record holds the deployment name on the first line and the updater's process id
            // on the second, each ending in the chosen newline.
            File.WriteAllText(Pending, name + newline + done.Id + newline);
        }
    }

    // Arguments chosen to read alike under Windows' and Mono's splitting of the command line.
    private string[] RunLauncher(out int exitCode) {
        File.Copy(Path.Combine(Built, "Launcher.exe"), Path.Combine(root, "Launcher.exe"));
        // The four arguments are two words, an empty one, say "hi" with escaped quotes, and end\,
        // whose backslash is doubled because it precedes the closing quote.
        var start = new ProcessStartInfo(Path.Combine(root, "Launcher.exe"), "\"two words\" \"\" \"say \\\"hi\\\"\" \"end\\\\\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process launcher = Process.Start(start)) {
            string output = launcher.StandardOutput.ReadToEnd();
            launcher.WaitForExit();
            exitCode = launcher.ExitCode;
            // Dropping \r and trailing newlines makes "a\r\nb\r\n" and "a\nb\n" both become ["a",
            // "b"].
            return output.Replace("\r", "").TrimEnd('\n').Split('\n');
        }
    }

    [Fact]
    public void StartsCurrentVersionWithArgumentsUnchangedAndReturnsItsExitCode() {
        PutMainProgram(Current);
        string[] output = RunLauncher(out int exitCode);
        Assert.Equal(new[] { Current, "[two words]", "[]", "[say \"hi\"]", "[end\\]" }, output);
        // The main program exits with its argument count, so 4 shows the launcher passed on the
        // child's exit code.
        Assert.Equal(4, exitCode);
    }

    // The updater may write the record with Windows line endings.
    [Theory]
    [InlineData("\n")]
    [InlineData("\r\n")]
    public void RestoresPreviousVersionBeforeStarting(string newline) {
        WritePending("v2", newline);
        Directory.CreateDirectory(Current);
        // This file marks a half-written current, which the restore must move aside into
        // candidate-current.
        File.WriteAllText(Path.Combine(Current, "half"), "");
        PutMainProgram(Path.Combine(Deployment, "previous-current"));
        string[] output = RunLauncher(out int exitCode);
        // The first output line is the main program's working folder, so current was restored
        // before the start.
        Assert.Equal(Current, output[0]);
        Assert.Equal(4, exitCode);
        Assert.True(File.Exists(Path.Combine(Deployment, "candidate-current", "half")));
        Assert.False(File.Exists(Pending));
    }

    // A promoted runtime whose current/ is gone still needs the previous one put back.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PromotedRuntimeClearsTheRecordAndRestoresOnlyAMissingCurrent(bool currentExists) {
        WritePending("v2");
        if (currentExists) { Directory.CreateDirectory(Current); }
        PutMainProgram(Path.Combine(Deployment, "previous-current"));
        File.WriteAllText(Path.Combine(Deployment, "runtime-promoted"), "");
        RuntimeRecovery.RestoreInterruptedSwitch(root, Current);
        Assert.False(File.Exists(Pending));
        // With current present, previous-current stays in place; without it, previous-current
        // becomes current.
        Assert.Equal(currentExists, Directory.Exists(Path.Combine(Deployment, "previous-current")));
        Assert.Equal(!currentExists, File.Exists(Path.Combine(Current, "AIWorkshop.exe")));
    }

    [Theory]
    [InlineData("../v2\n1\n")]
    [InlineData("v2\n0\n")]
    [InlineData("v2\n")]
    public void RefusesInvalidRecords(string record) {
        File.WriteAllText(Pending, record);
        Assert.Throws<IOException>(() => RuntimeRecovery.RestoreInterruptedSwitch(root, Current));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RefusesUnsafeRestoreAndKeepsTheRecord(bool candidateExists) {
        WritePending("v2");
        string previous = Path.Combine(Deployment, "previous-current");
        Directory.CreateDirectory(Current);
        // Either the old runtime lacks the main program, or a candidate would be overwritten.
        if (candidateExists) {
            PutMainProgram(previous);
            Directory.CreateDirectory(Path.Combine(Deployment, "candidate-current"));
        } else {
            Directory.CreateDirectory(previous);
        }
        Assert.Throws<IOException>(() => RuntimeRecovery.RestoreInterruptedSwitch(root, Current));
        // A refused restore leaves the record and previous-current untouched.
        Assert.True(File.Exists(Pending));
        Assert.True(Directory.Exists(previous));
    }
}
