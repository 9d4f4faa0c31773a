using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace LumaCast;

public static class UpdateTests
{
    public static void Run(string folder, Action<bool, string> check)
    {
        var a = Path.Combine(folder, "update-a");
        var b = Path.Combine(folder, "update-b");
        // The second copy is made from the first, so a run folder inside the app folder is never
        // copied into its own copies.
        Updates.CopyFiles(AppContext.BaseDirectory, a);
        Updates.CopyFiles(a, b);
        // The .old file shows that the apply replaced files that were already there.
        check(Start(Path.Combine(a, "LumaCast.exe"), "--apply-update-test", b) == 0 && File.Exists(Path.Combine(b, "LumaCast.exe.old")),
            "Update applies into another folder");
        var probe = Path.Combine(folder, "update-probe.json");
        Start(Path.Combine(b, "LumaCast.exe"), "--update-probe", probe);
        using var report = JsonDocument.Parse(File.ReadAllBytes(probe));
        static string Full(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        check(report.RootElement.GetProperty("version").GetString() == Updates.VersionText
            && string.Equals(Full(report.RootElement.GetProperty("location").GetString()!), Full(b), StringComparison.OrdinalIgnoreCase),
            "Updated copy starts and reports its version and location");
        // The report may sit beside the app, and the next run would copy these copies as well.
        Directory.Delete(a, true);
        Directory.Delete(b, true);
    }

    private static int Start(string exe, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false })!;
        // A copy that never exits ends the run with a message instead of hanging it.
        if (!process.WaitForExit(TimeSpan.FromMinutes(3))) { process.Kill(); throw new TimeoutException(exe + " did not finish."); }
        return process.ExitCode;
    }
}
