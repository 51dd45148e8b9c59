/*
 * Shows a small fixed dialog that unpacks an application payload zipped inside the executable into
 * a per-version folder under local application data, then starts the unpacked shell and closes.
 * Once the form is shown, RunAsync runs every step in order: check for the WebView2 runtime, read
 * the embedded version stamp, optionally delete this version's folder, unpack when the
 * ".installed" marker is missing, create the shared data folder, prune other version folders and
 * launch the shell. Slow file work runs on pool threads while status updates stay on the UI
 * thread. Any exception ends in an error box and the form closing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class Launcher : Form
{
    /// <summary>
    /// Both names are looked up on the executing assembly, and a missing resource stops the start
    /// with a message rather than failing on a null stream.
    /// </summary>
    private const string PayloadResource = "LmuTrainer.payload.zip";
    private const string VersionResource = "LmuTrainer.version.txt";
    private const string WebView2DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";
    private readonly Label _status;
    private readonly ProgressBar _progress;
    /// <summary>
    /// Set once from the command line: _demo is only forwarded to the shell, and _reinstall only
    /// decides whether this version's folder is deleted first.
    /// </summary>
    private readonly bool _demo;
    private readonly bool _reinstall;

    [STAThread]
    private static int Main(string[] arguments)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Run returns when the form closes, which RunAsync does on success, cancel and failure
        // alike, so the exit code is 0 in every case.
        Application.Run(new Launcher(arguments));
        return 0;
    }

    private Launcher(string[] arguments)
    {
        _demo = HasFlag(arguments, "--demo");
        _reinstall = HasFlag(arguments, "--reinstall");

        Text = "LMU Trainer";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(430, 132);
        BackColor = Color.FromArgb(12, 15, 18);
        ForeColor = Color.FromArgb(244, 246, 247);
        Font = new Font("Segoe UI", 9F);

        var title = new Label { Text = "LMU Trainer", Font = new Font("Segoe UI", 14F, FontStyle.Bold) };
        title.SetBounds(24, 20, 380, 30);
        Controls.Add(title);

        _status = new Label { Text = "Starting…", ForeColor = Color.FromArgb(132, 144, 153) };
        _status.SetBounds(26, 54, 380, 34);
        Controls.Add(_status);

        _progress = new ProgressBar();
        _progress.SetBounds(26, 94, 378, 10);
        _progress.Style = ProgressBarStyle.Continuous;
        _progress.Maximum = 100;
        Controls.Add(_progress);

        // Work starts on Shown rather than in the constructor, so the window is visible and has a
        // handle before Install posts progress through BeginInvoke.
        Shown += async delegate { await RunAsync(); };
    }

    private static bool HasFlag(string[] arguments, string flag)
    {
        foreach (string argument in arguments)
        {
            // Only whole arguments match, ignoring case, so "--DEMO" counts but "--demo=1" does
            // not.
            if (string.Equals(argument, flag, StringComparison.OrdinalIgnoreCase)) { return true; }
        }
        return false;
    }

    private async Task RunAsync()
    {
        try
        {
            // Answering OK in the dialog opens the download page and closes the launcher, while
            // Cancel carries on as if the runtime were present.
            if (!IsWebView2Installed() && !ConfirmMissingWebView2())
            {
                Close();
                return;
            }

            string version = ReadVersion();
            string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LMU Trainer");
            // The version stamp is used directly as a folder name, so a stamp of "1.4.0" unpacks
            // to LMU Trainer\app\1.4.0 and each distinct stamp gets its own copy.
            string installRoot = Path.Combine(home, "app", version);
            string dataRoot = Path.Combine(home, "data");
            // Install writes the marker inside staging before moving the folder into place, so the
            // marker's presence means a complete unpack.
            string marker = Path.Combine(installRoot, ".installed");

            // Removing the folder also removes its marker, which forces a fresh unpack below. A
            // folder that can't be removed (files in use) stops the start, so the old copy can't
            // pass for a reinstall.
            if (_reinstall && Directory.Exists(installRoot))
            {
                SetStatus("Removing the previous installation…", 0);
                await Task.Run(() => DeleteDirectory(installRoot));
                if (Directory.Exists(installRoot)) { throw new InvalidOperationException("The previous installation could not be removed. Close LMU Trainer and try again."); }
            }

            if (!File.Exists(marker))
            {
                SetStatus("Unpacking LMU Trainer " + version + "… this only happens once.", 0);
                await Task.Run(() => Install(installRoot, marker));
            }

            // The data folder sits outside the versioned app folders, so it survives both
            // reinstalls and the pruning of old versions.
            Directory.CreateDirectory(dataRoot);
            SetStatus("Starting LMU Trainer…", 100);
            // Pruning runs only after the current version is unpacked, because a failed unpack
            // throws first and leaves older copies untouched.
            await Task.Run(() => RemoveOldVersions(Path.Combine(home, "app"), version));
            StartShell(installRoot, dataRoot);
            Close();
        }
        catch (Exception error)
        {
            _progress.Visible = false;
            _status.ForeColor = Color.FromArgb(255, 78, 78);
            SetStatus("LMU Trainer could not be started.", 0);
            MessageBox.Show(this, error.Message, "LMU Trainer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    private void SetStatus(string message, int percent)
    {
        _status.Text = message;
        // The value is clamped to 0–100 because ProgressBar.Value throws for anything outside
        // Minimum and Maximum.
        _progress.Value = Math.Max(0, Math.Min(100, percent));
        // RunAsync runs on the UI thread between awaits, so this repaints the status before
        // blocking work. DoEvents would nest a message loop, which under Mono swallows the quit
        // that Close posts, and the launcher never ends.
        Refresh();
    }

    private static string ReadVersion()
    {
        Assembly self = Assembly.GetExecutingAssembly();
        using (Stream stream = self.GetManifestResourceStream(VersionResource))
        {
            if (stream == null) { throw new InvalidOperationException("This build has no version stamp."); }
            using (StreamReader reader = new StreamReader(stream))
            {
                // Trimming drops a trailing newline, so the stamp can serve as a folder name.
                string value = reader.ReadToEnd().Trim();
                if (value.Length == 0) { throw new InvalidOperationException("This build has an empty version stamp."); }
                return value;
            }
        }
    }

    private void Install(string installRoot, string marker)
    {
        // Staging is a sibling of the final folder, named installRoot plus ".tmp-" and eight hex
        // digits, so a half-done unpack never sits under the real name and a leftover one is later
        // swept up by RemoveOldVersions.
        string staging = installRoot + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Directory.CreateDirectory(staging);
        Assembly self = Assembly.GetExecutingAssembly();
        try
        {
            using (Stream resource = self.GetManifestResourceStream(PayloadResource))
            {
                if (resource == null) { throw new InvalidOperationException("This build contains no application payload."); }
                using (var archive = new ZipArchive(resource, ZipArchiveMode.Read))
                {
                    int entries = archive.Entries.Count;
                    int done = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        ExtractEntry(entry, staging);
                        done++;
                        // Extraction covers 0–95 percent: 40 of 200 entries gives 40 * 95 / 200 =
                        // 19. The long arithmetic keeps done * 95 from overflowing, and an empty
                        // archive reports 100.
                        int percent = entries == 0 ? 100 : (int)(((long)done * 95L) / entries);
                        // Install runs on a pool thread, so each update is posted to the UI thread
                        // without waiting and keeps the current status text.
                        this.BeginInvoke((Action)(() => SetStatus(_status.Text, percent)));
                    }
                }
            }
            File.WriteAllText(Path.Combine(staging, ".installed"), DateTime.UtcNow.ToString("o"));
            // Directory.Move fails when the destination exists, so any leftover folder is cleared
            // first. A locked one survives the silent delete and makes Move throw into the catch.
            if (Directory.Exists(installRoot)) { DeleteDirectory(installRoot); }
            Directory.CreateDirectory(Path.GetDirectoryName(installRoot));
            Directory.Move(staging, installRoot);
        }
        catch
        {
            // Any failure removes the partial staging folder and rethrows to RunAsync, which shows
            // the message.
            DeleteDirectory(staging);
            throw;
        }

        // Checks that the marker actually arrived at its final path after the move.
        if (!File.Exists(marker))
        {
            throw new InvalidOperationException("The application files could not be unpacked.");
        }
    }

    private static void ExtractEntry(ZipArchiveEntry entry, string destinationRoot)
    {
        // The resolved path must start with the root plus a separator, so an entry such as "..\x"
        // stops the whole install.
        string destination = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
        string root = destinationRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The payload contains an entry outside the install folder.");
        }
        // An entry with an empty Name is a folder entry, so only the folder is created.
        if (string.IsNullOrEmpty(entry.Name))
        {
            Directory.CreateDirectory(destination);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        // Overwriting lets a repeated entry name replace the earlier file instead of throwing.
        entry.ExtractToFile(destination, true);
    }

    private static void DeleteDirectory(string path)
    {
        try
        {
            // Every error is swallowed, so callers check Directory.Exists afterward to learn
            // whether the delete worked.
            if (Directory.Exists(path)) { Directory.Delete(path, true); }
        }
        catch
        {
        }
    }

    // A new version unpacks to its own folder, so the copies left behind by older versions are
    // dead weight.
    private static void RemoveOldVersions(string appRoot, string keepVersion)
    {
        string[] stale;
        try
        {
            // Every subfolder of app whose name differs from keepVersion counts as stale. If the
            // app folder can't be listed, nothing is removed.
            stale = Array.FindAll(Directory.GetDirectories(appRoot), delegate(string directory)
            {
                return !string.Equals(Path.GetFileName(directory), keepVersion, StringComparison.OrdinalIgnoreCase);
            });
        }
        catch
        {
            return;
        }
        if (stale.Length == 0) { return; }
        // Up to 12 passes run, each followed by a 500 ms sleep while something remains, so this
        // waits at most about 6 seconds on a pool thread. Folders still locked after that are left
        // in place.
        for (int attempt = 0; attempt < 12; attempt++)
        {
            bool remaining = false;
            foreach (string directory in stale)
            {
                if (!Directory.Exists(directory)) { continue; }
                DeleteDirectory(directory);
                if (Directory.Exists(directory)) { remaining = true; }
            }
            if (!remaining) { break; }
            System.Threading.Thread.Sleep(500);
        }
    }

    private void StartShell(string installRoot, string dataRoot)
    {
        string shell = Path.Combine(installRoot, "desktop", "bin", "LMU Trainer.exe");
        if (!File.Exists(shell)) { throw new FileNotFoundException("The unpacked installation is missing its application shell."); }
        ProcessStartInfo start = new ProcessStartInfo();
        start.FileName = shell;
        start.Arguments = _demo ? "--demo" : string.Empty;
        start.WorkingDirectory = Path.GetDirectoryName(shell);
        // EnvironmentVariables only reach the child process when UseShellExecute is false.
        start.UseShellExecute = false;
        start.EnvironmentVariables["LMU_TRAINER_DATA"] = dataRoot;
        Process process = Process.Start(start);
        if (process == null) { throw new InvalidOperationException("The application shell could not be started."); }
        // A shell that is still running after 1.5 seconds, or that exits with 0 by then, counts as
        // started. Only a non-zero exit within that window is reported.
        if (process.WaitForExit(1500) && process.ExitCode != 0)
        {
            throw new InvalidOperationException("The application shell stopped straight away (exit code " + process.ExitCode + ").");
        }
    }

    private static bool IsWebView2Installed()
    {
        // Both registry paths are tried in the machine hive and then the user hive, and the first
        // hit counts as installed.
        string[] paths = new string[]
        {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
        };
        foreach (string path in paths)
        {
            if (HasVersionValue(Microsoft.Win32.Registry.LocalMachine, path)) { return true; }
            if (HasVersionValue(Microsoft.Win32.Registry.CurrentUser, path)) { return true; }
        }
        return false;
    }

    private static bool HasVersionValue(Microsoft.Win32.RegistryKey hive, string path)
    {
        try
        {
            using (Microsoft.Win32.RegistryKey key = hive.OpenSubKey(path))
            {
                if (key == null) { return false; }
                string version = key.GetValue("pv") as string;
                return !string.IsNullOrEmpty(version) && version != "0.0.0.0";
            }
        }
        catch
        {
            return false;
        }
    }

    // Detection is best-effort: when the user chooses to carry on, the launcher starts anyway.
    private bool ConfirmMissingWebView2()
    {
        DialogResult answer = MessageBox.Show(
            this,
            "LMU Trainer needs the Microsoft Edge WebView2 Runtime, which does not appear to be installed." + "\r\n\r\n" +
            "Click OK to open Microsoft's free download page, then run LMU Trainer again." + "\r\n" +
            "Click Cancel to try starting anyway.",
            "LMU Trainer",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information);
        // True means carry on starting, and false makes RunAsync close the launcher. A failure to
        // open the page is ignored, so the launcher still closes.
        if (answer != DialogResult.OK) { return true; }
        try
        {
            Process.Start(new ProcessStartInfo(WebView2DownloadUrl) { UseShellExecute = true });
        }
        catch
        {
        }
        return false;
    }
}
