/*
 * Repairs any interrupted runtime switch, then runs the executable in the "current" folder under
 * its own base directory with the same arguments, waits for it, and returns its exit code.
 * RuntimeRecovery reads a two-line pending record (a deployment name and the process id of the
 * switch's owner) and waits for that owner to exit. Unless the runtime was already promoted, it
 * moves the previous runtime back into "current". Failures show a message box and return exit
 * codes 2 to 5.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

internal static class StableLauncher {
    [STAThread]
    private static int Main(string[] args) {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string current = Path.Combine(root, "current");
        string executable = Path.Combine(current, "AIWorkshop.exe");
        try { RuntimeRecovery.RestoreInterruptedSwitch(root, current); }
        catch (Exception error) { MessageBox.Show(error.Message, "AI工坊更新恢复", MessageBoxButtons.OK, MessageBoxIcon.Error); return 5; }
        if (!File.Exists(executable)) {
            MessageBox.Show("当前版本文件缺失，请重新安装 AI工坊。\n\n" + executable, "AI工坊启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
        try {
            ProcessStartInfo start = new ProcessStartInfo {
                FileName = executable,
                WorkingDirectory = current,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Each argument is re-quoted so the child parses back the same argument list.
            start.Arguments = string.Join(" ", args.Select(Quote));
            using (Process process = Process.Start(start)) {
                if (process == null) { return 4; }
                process.WaitForExit();
                return process.ExitCode;
            }
        } catch (Exception error) {
            MessageBox.Show("无法启动当前版本：" + error.Message, "AI工坊启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 3;
        }
    }

    /// <summary>
    /// Backslashes are counted and written only once the next character is known, so `a\"b` becomes
    /// `"a\\\"b"` and `C:\dir\` becomes `"C:\dir\\"`.
    /// </summary>
    private static string Quote(string value) {
        // Without the empty quotes an empty argument would vanish from the command line.
        if (string.IsNullOrEmpty(value)) { return "\"\""; }
        var builder = new StringBuilder("\"");
        int slashes = 0;
        foreach (char character in value) {
            if (character == '\\') { slashes++; continue; }
            builder.Append('\\', character == '"' ? slashes * 2 + 1 : slashes);
            builder.Append(character);
            slashes = 0;
        }
        builder.Append('\\', slashes * 2);
        builder.Append('"');
        return builder.ToString();
    }
}
internal static class RuntimeRecovery {
    private const string Pending = ".runtime-recovery.pending";

    public static void RestoreInterruptedSwitch(string root, string current) {
        string pending = Path.Combine(root, Pending);
        if (!File.Exists(pending)) { return; }
        RequirePlain(root); RequirePlain(pending);
        // The size is capped before the record is read into memory.
        if (new FileInfo(pending).Length > 256) { throw new IOException("更新恢复记录无效。"); }
        string[] body = File.ReadAllLines(pending);
        int parent;
        // The record must be exactly two lines: a name of 1 to 128 characters starting with a
        // letter or digit, and a positive process id.
        if (body.Length != 2 || !System.Text.RegularExpressions.Regex.IsMatch(body[0], "\\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\\z") || !int.TryParse(body[1], out parent) || parent <= 0) { throw new IOException("更新恢复记录无效。"); }
        // An ArgumentException means no process has that id, so recovery proceeds.
        try { using (Process owner = Process.GetProcessById(parent)) { if (!owner.HasExited && !owner.WaitForExit(45000)) { throw new IOException("AI工坊正在替换运行时，请稍后再打开。"); } } } catch (ArgumentException) {}
        // The owner may have finished the switch and removed the record while we waited.
        if (!File.Exists(pending)) { return; }
        if (!File.ReadAllLines(pending).SequenceEqual(body)) { throw new IOException("AI工坊的更新状态已变化。"); }
        string deployments = Path.Combine(root, "packages", "deployments");
        string deployment = Path.Combine(deployments, body[0]);
        string previous = Path.Combine(deployment, "previous-current");
        string candidate = Path.Combine(deployment, "candidate-current");
        string promoted = Path.Combine(deployment, "runtime-promoted");
        RequirePlain(Path.Combine(root, "packages")); RequirePlain(deployments); RequirePlain(deployment);
        // A runtime-promoted file together with an existing current folder means the switch
        // completed, so only the record is removed.
        if (File.Exists(promoted) && Directory.Exists(current)) { RequirePlain(promoted); } else if (Directory.Exists(previous)) {
            RequirePlain(previous);
            if (!File.Exists(Path.Combine(previous, "AIWorkshop.exe"))) { throw new IOException("旧运行时无法核实。"); }
            // A half-switched current folder is parked as candidate-current, and an existing
            // candidate is never overwritten.
            if (Directory.Exists(current)) { RequirePlain(current); if (Directory.Exists(candidate)) { throw new IOException("当前运行时与暂存目录同时存在，无法自动恢复。"); } Directory.Move(current, candidate); }
            Directory.Move(previous, current);
        }
        // The record is deleted last, so a crash before this point repeats recovery on the next
        // launch.
        File.Delete(pending);
    }

    /// <summary>
    /// Every path touched during recovery is rejected if it is a reparse point such as a symbolic
    /// link or junction.
    /// </summary>
    private static void RequirePlain(string target) {
        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) { throw new IOException("更新恢复路径包含重解析点。"); }
    }
}
