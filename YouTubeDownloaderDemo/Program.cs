/*
 * Enforces a three-download trial around a separate core executable. It reads the saved count,
 * refuses to start once the limit is reached, and otherwise launches the core from the install
 * directory. While the core runs, the main thread checks every 350 ms for ffmpeg processes whose
 * image lies under the install directory and hooks their exit. Each successful ffmpeg exit
 * increments the shared TrialState and saves it to disk. Reaching the limit kills the core's
 * process tree, which ends the loop.
 */
using System.Diagnostics;
using System.Text.Json;

namespace YouTubeDownloaderDemo;

internal static class Program
{
    private const int DownloadLimit = 3;

    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        var state = LoadState();

        if (state.CompletedDownloads >= DownloadLimit)
        {
            MessageBox.Show(
                "This YouTube Downloader Demo has used its three downloads.\n\nPlease purchase the full version to continue.",
                "Demo limit reached",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Here the count is 0 to 2, so remaining is 3 to 1; a count of 2 gives 1 and the singular
        // "download".
        var remaining = DownloadLimit - state.CompletedDownloads;
        MessageBox.Show(
            $"YouTube Downloader Demo\n\nYou have {remaining} download{(remaining == 1 ? string.Empty : "s")} remaining. The app locks after three completed downloads.",
            "Demo version",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);

        var installDir = AppContext.BaseDirectory;
        var executable = Path.Combine(installDir, "YouTubeDownloaderCore.exe");
        if (!File.Exists(executable))
        {
            MessageBox.Show(
                "The demo application files are missing. Please reinstall the demo.",
                "YouTube Downloader Demo",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }

        using var core = Process.Start(new ProcessStartInfo(executable)
        {
            WorkingDirectory = installDir,
            UseShellExecute = true
        });
        if (core is null) return;

        // Holds ffmpeg process ids already seen, so each process gets at most one Exited handler.
        // An id is recorded before the install-directory test, so a foreign ffmpeg is never
        // checked again.
        var watched = new HashSet<int>();
        while (!core.HasExited)
        {
            foreach (var ffmpeg in Process.GetProcessesByName("ffmpeg"))
            {
                // Reading a process's id or module can throw if it has exited or access is denied;
                // the empty catch just skips that process.
                try
                {
                    if (!watched.Add(ffmpeg.Id) || !IsThisDemoFfmpeg(ffmpeg, installDir)) continue;
                    ffmpeg.EnableRaisingEvents = true;
                    ffmpeg.Exited += (_, _) => CountCompletedDownload(ffmpeg, core, state);
                }
                catch { }
            }
            Thread.Sleep(350);
        }
    }

    private static bool IsThisDemoFfmpeg(Process process, string installDir)
    {
        try
        {
            // A case-insensitive prefix match on the executable path; a MainModule access failure
            // counts as not ours.
            return process.MainModule?.FileName?.StartsWith(installDir, StringComparison.OrdinalIgnoreCase) == true;
        }
        catch { return false; }
    }

    private static void CountCompletedDownload(Process ffmpeg, Process core, TrialState state)
    {
        try
        {
            // Nonzero exit codes are not counted. The limit re-check stops exits that arrive after
            // the lock from pushing the count past three.
            if (ffmpeg.ExitCode != 0 || state.CompletedDownloads >= DownloadLimit) return;
            state.CompletedDownloads++;
            SaveState(state);
            if (state.CompletedDownloads >= DownloadLimit && !core.HasExited)
            {
                core.Kill(entireProcessTree: true);
                MessageBox.Show(
                    "Your third demo download is complete. The demo is now locked.\n\nPlease purchase the full version to continue.",
                    "Demo limit reached",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        catch { }
    }

    private static string StateFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "YouTube Downloader Demo",
        "demo-state.json");

    private static TrialState LoadState()
    {
        // A missing or unreadable file, or JSON null, yields a fresh state with zero downloads.
        try { return JsonSerializer.Deserialize<TrialState>(File.ReadAllText(StateFile)) ?? new(); }
        catch { return new(); }
    }

    private static void SaveState(TrialState state)
    {
        // Creates the folder on first save; it does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        File.WriteAllText(StateFile, JsonSerializer.Serialize(state));
    }

    private sealed class TrialState
    {
        public int CompletedDownloads { get; set; }
    }
}
