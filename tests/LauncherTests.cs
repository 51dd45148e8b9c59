/*
 * Runs the built launcher as a separate process inside a throwaway HOME, then checks what it
 * leaves on disk and which shell command it starts. The constructor runs the registration script
 * and derives the app, data and versioned install folders from the launcher's embedded version
 * text. Each test then calls RunLauncher, which waits for the launcher to exit and finds the shell
 * it started through /proc. xUnit builds a new instance for each test, so every test gets its own
 * home, which Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

public class LauncherTests : IDisposable
{
    /// <summary>
    /// Loaded once for all tests, only to read its embedded version resource and to reach its
    /// private ExtractEntry by reflection.
    /// </summary>
    private static readonly Assembly Launcher = Assembly.LoadFrom(Path.Combine(Programs.Folder, "LMU Trainer Launcher.exe"));
    private readonly string _home = Programs.NewFolder();
    private readonly string _appRoot;
    private readonly string _dataRoot;
    private readonly string _installRoot;

    public LauncherTests()
    {
        // The stand-in runtime is registered, so the launcher asks nothing.
        var register = new ProcessStartInfo("bash", "\"" + FindRepositoryFile("stubs/WebView2/register.sh") + "\"") { UseShellExecute = false };
        register.EnvironmentVariables["HOME"] = _home;
        Process.Start(register).WaitForExit();
        string home = Path.Combine(_home, ".local", "share", "LMU Trainer");
        _appRoot = Path.Combine(home, "app");
        _dataRoot = Path.Combine(home, "data");
        using (var reader = new StreamReader(Launcher.GetManifestResourceStream("LmuTrainer.version.txt")))
        {
            // Trim drops a trailing newline in the resource, so a version text of "1.0\n" gives
            // the folder app/1.0.
            _installRoot = Path.Combine(_appRoot, reader.ReadToEnd().Trim());
        }
    }

    public void Dispose()
    {
        Directory.Delete(_home, true);
    }

    [Fact]
    public void FirstStartUnpacksClearsOtherFoldersAndStartsTheShell()
    {
        Directory.CreateDirectory(Path.Combine(_appRoot, "0.9"));
        Directory.CreateDirectory(Path.Combine(_appRoot, "x.tmp-1234abcd"));

        string commandLine = RunLauncher("--demo");

        Assert.True(File.Exists(Path.Combine(_installRoot, ".installed")));
        Assert.True(File.Exists(Path.Combine(_installRoot, "desktop", "bin", "LMU Trainer.exe")));
        Assert.Equal(new[] { _installRoot }, Directory.GetDirectories(_appRoot));
        // Only the end is compared, since the part before the exe name depends on how the shell
        // was started and where it was installed.
        Assert.EndsWith("LMU Trainer.exe --demo", commandLine);
    }

    [Fact]
    public void LaterStartKeepsTheInstallAndReinstallUnpacksAfresh()
    {
        RunLauncher("");
        string added = Path.Combine(_installRoot, "added.txt");
        File.WriteAllText(added, "");
        string marker = File.ReadAllText(Path.Combine(_installRoot, ".installed"));

        Assert.DoesNotContain("--demo", RunLauncher(""));
        Assert.True(File.Exists(added));

        // Reinstalling must wipe the install folder and write a new marker, so the added file is
        // gone and the marker text differs.
        RunLauncher("--reinstall");
        Assert.False(File.Exists(added));
        Assert.NotEqual(marker, File.ReadAllText(Path.Combine(_installRoot, ".installed")));
    }

    [Fact]
    public void EntryOutsideTheInstallFolderIsRefused()
    {
        MethodInfo extract = Launcher.GetType("Launcher").GetMethod("ExtractEntry", BindingFlags.NonPublic | BindingFlags.Static);
        string root = Path.Combine(_home, "1.0");
        Directory.CreateDirectory(root);
        var payload = new MemoryStream();
        using (var archive = new ZipArchive(payload, ZipArchiveMode.Create, true))
        {
            // A sibling whose name starts with the install folder's name is still outside it.
            archive.CreateEntry("../1.0x/outside.txt");
        }
        payload.Position = 0;
        using (var archive = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            // Invoke wraps whatever the method throws in a TargetInvocationException, so the real
            // exception is checked as the inner one.
            var error = Assert.Throws<TargetInvocationException>(() => extract.Invoke(null, new object[] { archive.Entries[0], root }));
            Assert.IsType<InvalidOperationException>(error.InnerException);
        }
        // The refusal must come before any folder is created for the entry.
        Assert.False(Directory.Exists(Path.Combine(_home, "1.0x")));
    }

    // Runs the launcher to its end, then ends the shell that it started (found by the data folder
    // in its environment) and returns the shell's command line.
    private string RunLauncher(string arguments)
    {
        using (Process launcher = Programs.Start("LMU Trainer Launcher.exe", arguments, _home, null))
        {
            Assert.True(launcher.WaitForExit(60000), "The launcher did not close.");
        }
        Assert.True(Directory.Exists(_dataRoot));
        foreach (string process in Directory.GetDirectories("/proc"))
        {
            string environment;
            try { environment = File.ReadAllText(Path.Combine(process, "environ")); } catch (Exception) { continue; }
            // Splitting on NUL compares whole entries, so a data folder whose path only begins
            // with this one does not match.
            if (environment.Split('\0').Contains("LMU_TRAINER_DATA=" + _dataRoot))
            {
                string commandLine = File.ReadAllText(Path.Combine(process, "cmdline")).Replace('\0', ' ').Trim();
                Programs.End(int.Parse(Path.GetFileName(process)));
                return commandLine;
            }
        }
        throw new Xunit.Sdk.XunitException("The shell is not running with LMU_TRAINER_DATA set to " + _dataRoot + ".");
    }

    private static string FindRepositoryFile(string name)
    {
        string folder = Programs.Folder;
        // TrimEnd is needed because BaseDirectory ends with a slash, and GetDirectoryName would
        // otherwise return the same folder without moving up.
        while (!File.Exists(Path.Combine(folder, name))) { folder = Path.GetDirectoryName(folder.TrimEnd('/')); }
        return Path.Combine(folder, name);
    }
}
