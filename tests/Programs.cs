/*
 * Starts a built exe under mono with HOME pointed at a test folder and LMU_TRAINER_DATA set when
 * one is given, and kills processes by id.
 */
using System;
using System.Diagnostics;
using System.IO;

// Starts the built programs under Mono, as the README does, and ends what they started.
internal static class Programs
{
    public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

    public static Process Start(string exe, string arguments, string home, string dataRoot)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, exe) + "\" " + arguments) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        // With XDG_DATA_HOME removed, per-user data falls under HOME/.local/share, which is where
        // the launcher tests look for it.
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        if (dataRoot != null) { start.EnvironmentVariables["LMU_TRAINER_DATA"] = dataRoot; }
        return Process.Start(start);
    }

    public static void End(int id)
    {
        // A process that is gone or has already exited is ignored.
        try { Process.GetProcessById(id).Kill(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
    }

    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "lmu-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
