// Stand-in for Windows' script host shell (WScript.Shell), which CreateObject finds by its ProgId
// where there is no COM. A shortcut is saved as its TargetPath, WorkingDirectory and IconLocation,
// one a line.
namespace YouTubeDownloaderDemoInstaller;

[System.Runtime.InteropServices.ProgId("WScript.Shell")]
public class WScriptShell {
    public WScriptShortcut CreateShortcut(string path) => new WScriptShortcut(path);
}

public class WScriptShortcut {
    private readonly string path;

    public WScriptShortcut(string path) => this.path = path;

    public string? TargetPath { get; set; }
    public string? WorkingDirectory { get; set; }
    public string? IconLocation { get; set; }

    public void Save() => System.IO.File.WriteAllLines(path, new[] { TargetPath ?? "", WorkingDirectory ?? "", IconLocation ?? "" });
}
