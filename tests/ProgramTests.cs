/*
 * These tests drive the installer and demo programs through reflection, calling their private
 * static methods directly. Each test instance gets a fresh random temporary root, with the XDG
 * data and desktop folders and the current directory pointed into it. Dispose restores the
 * directory and deletes that root. Helpers wrap reflective access to the demo's state and download
 * counting, and short-lived child processes supply real exit codes.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace YouTubeDownloaderDemo.Tests;

// Calls the programs' private members as their Main does, with the user's folders pointed at a
// temporary folder. xunit runs the tests of one class one at a time, so they share the process's
// environment safely.
public sealed class ProgramTests : IDisposable
{
    private readonly string dataHome;
    private readonly string desktop;
    /// <summary>
    /// Captured when the field is initialized, before the constructor changes the directory, so
    /// Dispose can restore it.
    /// </summary>
    private readonly string startDirectory = Environment.CurrentDirectory;

    public ProgramTests()
    {
        // xunit creates a new instance for each test, so every test starts from an empty folder of
        // its own.
        var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        dataHome = Path.Combine(root, "data");
        desktop = Path.Combine(root, "Desktop");
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
        // The start menu folder is empty on Mono, so that shortcut lands in the working folder.
        Environment.CurrentDirectory = root;
        // With no display a MessageBox throws, and the code's own catch takes it, as in CI.
        Environment.SetEnvironmentVariable("DISPLAY", null);
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = startDirectory;
        // dataHome's parent is the random root, so this removes the install, the state file and
        // the shortcut together.
        Directory.Delete(Path.GetDirectoryName(dataHome)!, recursive: true);
    }

    [Fact]
    public void InstallUnpacksTheDemoWithItsCoreAndWritesTheDesktopShortcut()
    {
        Call("YouTubeDownloaderDemoInstaller", "Install");

        var installDirectory = Path.Combine(dataHome, "Programs", "YouTube Downloader Demo");
        var executable = Path.Combine(installDirectory, "YouTubeDownloaderDemo.exe");
        Assert.True(File.Exists(executable));
        Assert.True(File.Exists(Path.Combine(installDirectory, "YouTubeDownloaderCore.exe")));
        // Save writes TargetPath as the shortcut file's first line, so that line must be the
        // installed executable's path.
        Assert.Equal(executable, File.ReadLines(Path.Combine(desktop, "YouTube Downloader Demo.lnk")).First());
    }

    [Fact]
    public void AMissingOrUnreadableStateFileGivesZeroAndASavedStateReadsBack()
    {
        // The new data folder has no state file yet, so the count is expected to be zero.
        Assert.Equal(0, Downloads(LoadState()));

        var stateFile = Path.Combine(dataHome, "YouTube Downloader Demo", "demo-state.json");
        Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!);
        File.WriteAllText(stateFile, "{ not json");
        Assert.Equal(0, Downloads(LoadState()));

        // Saving over the malformed file and reading it back from disk shows that the write
        // replaces its content.
        var state = LoadState();
        SetDownloads(state, 2);
        Call("YouTubeDownloaderDemo", "SaveState", state);
        Assert.Equal(2, Downloads(LoadState()));
    }

    [Fact]
    public void OnlyAZeroExitCountsAndIsSavedAtOnce()
    {
        // A long sleep acts as a running core. Exited("false") gives exit code 1 and
        // Exited("true") gives 0.
        using var core = Start("sleep", "30");
        var state = LoadState();

        Count(Exited("false"), core, state);
        Assert.Equal(0, Downloads(state));

        Count(Exited("true"), core, state);
        // The state is reloaded from disk, so the count must already have been written. At one
        // download the core is left running.
        Assert.Equal(1, Downloads(LoadState()));
        Assert.False(core.HasExited);
        core.Kill();
    }

    [Fact]
    public void TheThirdDownloadKillsTheCoreAndNothingCountsPastIt()
    {
        using var core = Start("sleep", "30");
        var state = LoadState();
        // Starting at 2, one successful exit brings the count to 3, which is expected to end the
        // core within 5000 ms.
        SetDownloads(state, 2);

        Count(Exited("true"), core, state);
        Assert.True(core.WaitForExit(5000));
        Assert.Equal(3, Downloads(LoadState()));

        Count(Exited("true"), core, state);
        // The in-memory count stays at 3 after a further successful exit.
        Assert.Equal(3, Downloads(state));
    }

    [Fact]
    public void OnlyAProcessUnderTheDemoFolderIsTheDemosFfmpeg()
    {
        using var process = Start("sleep", "30");
        // The trailing separator makes the folder a path prefix, so a sibling folder sharing the
        // same leading name would not match.
        var folder = Path.GetDirectoryName(process.MainModule!.FileName)!;

        Assert.True((bool)Call("YouTubeDownloaderDemo", "IsThisDemoFfmpeg", process, folder + Path.DirectorySeparatorChar)!);
        Assert.False((bool)Call("YouTubeDownloaderDemo", "IsThisDemoFfmpeg", process, dataHome + Path.DirectorySeparatorChar)!);
        process.Kill();
    }

    /// <summary>
    /// Program is looked up in the namespace named after the assembly. Static methods take a null
    /// target, and exceptions from the method arrive wrapped in TargetInvocationException.
    /// </summary>
    private static object? Call(string program, string method, params object[] arguments) =>
        Assembly.Load(program).GetType(program + ".Program", throwOnError: true)!
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, arguments);

    private static object LoadState() => Call("YouTubeDownloaderDemo", "LoadState")!;

    private static int Downloads(object state) => (int)state.GetType().GetProperty("CompletedDownloads")!.GetValue(state)!;

    private static void SetDownloads(object state, int downloads) => state.GetType().GetProperty("CompletedDownloads")!.SetValue(state, downloads);

    private static void Count(Process ffmpeg, Process core, object state) => Call("YouTubeDownloaderDemo", "CountCompletedDownload", ffmpeg, core, state);

    // Mono reads the exit code of this process's own children only, so the test starts them.
    private static Process Start(string file, string arguments = "") =>
        Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })!;

    private static Process Exited(string file)
    {
        var process = Start(file);
        // Waiting makes the exit code readable before the process is handed to the counting code.
        process.WaitForExit();
        return process;
    }
}
