/*
 * Asks the user to confirm, then extracts a zip embedded in the running assembly into a per-user
 * folder and adds desktop and Start menu shortcuts to the extracted executable. Main drives the
 * flow: confirmation, then Install, then an optional launch. Any exception from installing or
 * launching is shown in an error dialog rather than propagating. Install ends running copies first
 * so their files can be overwritten, then extracts, then calls CreateShortcut twice.
 */
namespace YouTubeDownloaderDemoInstaller;

static class Program {
    private const string AppName = "YouTube Downloader Demo";
    private const string ExecutableName = "YouTubeDownloaderDemo.exe";

    [STAThread]
    static void Main() {
        ApplicationConfiguration.Initialize();

        // Any answer other than Yes, including closing the dialog, exits before anything is
        // written to disk.
        if (MessageBox.Show(
            "Install YouTube Downloader Demo?\n\n" +
            "No serial is required. This demo allows three completed downloads, then locks.",
            "YouTube Downloader Demo Setup",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) != DialogResult.Yes) {
            return;
        }

        try {
            Install();

            if (MessageBox.Show(
                "Demo installed. Open it now?",
                "Installation complete",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information) == DialogResult.Yes) {
                // A failure to start the program here also lands in the catch below, even though
                // installation already finished.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(InstallDirectory, ExecutableName)) {
                        UseShellExecute = true
                    });
            }
        } catch (Exception ex) {
            MessageBox.Show(
                "The demo could not be installed.\n\n" + ex.Message,
                "YouTube Downloader Demo Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Resolves to LocalApplicationData\Programs\YouTube Downloader Demo, a location under the
    /// user's own profile.
    /// </summary>
    private static string InstallDirectory =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            AppName);

    private static void Install() {
        // When the demo is already running, make sure its executable and resources can be replaced.
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("YouTubeDownloaderDemo")) {
            try {
                // Errors such as the process having already exited are ignored. The wait is capped
                // at 3000 ms, so a process that is still exiting can keep files locked and make
                // extraction throw.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(3000);
            } catch {
            }
        }

        System.IO.Directory.CreateDirectory(InstallDirectory);

        // Single throws unless exactly one embedded resource name ends with the payload file name.
        using var package = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(
                System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceNames()
                    .Single(x => x.EndsWith("YouTubeDownloaderDemo-payload.zip", StringComparison.OrdinalIgnoreCase)));

        using var archive = new System.IO.Compression.ZipArchive(package!, System.IO.Compression.ZipArchiveMode.Read);
        foreach (var entry in archive.Entries) {
            var destination = System.IO.Path.GetFullPath(System.IO.Path.Combine(InstallDirectory, entry.FullName));
            // The trailing separator stops a sibling folder such as "...Demo2" from passing the
            // prefix check. An entry like "../x" aborts the install and leaves earlier extracted
            // files in place.
            var root = System.IO.Path.GetFullPath(InstallDirectory) + System.IO.Path.DirectorySeparatorChar;
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("Invalid installer package.");
            }

            // Directory entries have an empty Name because their FullName ends with a slash.
            if (string.IsNullOrEmpty(entry.Name)) {
                System.IO.Directory.CreateDirectory(destination);
            } else {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination)!);
                // Overwriting lets a reinstall replace files from an earlier install.
                System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, destination, overwrite: true);
            }
        }

        var executable = System.IO.Path.Combine(InstallDirectory, ExecutableName);
        CreateShortcut(
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk"),
            executable);
        CreateShortcut(
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs",
                AppName,
                AppName + ".lnk"),
            executable);
    }

    private static void CreateShortcut(string path, string target) {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // WScript.Shell is bound late through COM, so these member calls are resolved at run time.
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic shortcut = shell.CreateShortcut(path);
        shortcut.TargetPath = target;
        // The working directory is set to the install folder, so relative paths used by the
        // program resolve there.
        shortcut.WorkingDirectory = System.IO.Path.GetDirectoryName(target);
        shortcut.IconLocation = target;
        shortcut.Save();
    }
}
