// Stand-in for YouTubeDownloaderCore.exe, the downloader itself, which is not in this repository:
// one window, so that the demo launcher has a core to start and watch until it exits.
namespace YouTubeDownloaderCore;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new Form { Text = "YouTube Downloader Core (stand-in)" });
    }
}
