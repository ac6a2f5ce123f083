using System.Text.Json;

namespace LanmeLia.Core.Services;

/// <summary>
/// Where each app keeps its data: %ProgramData%\LanmeLia\&lt;app&gt; on Windows,
/// /var/lib/lanmelia/&lt;app&gt; elsewhere. LANMELIA_DATA names another base folder, so a run or a
/// test can have its own.
/// </summary>
public static class DataPaths
{
    static string? _root;
    static string _app = "app";

    static string Base =>
        Environment.GetEnvironmentVariable("LANMELIA_DATA") is { Length: > 0 } v ? v
        : OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanmeLia")
        : "/var/lib/lanmelia";

    public static string Root => _root ??= Init(_app);

    public static string Init(string app)
    {
        _app = app;
        _root = Path.Combine(Base, app);
        Directory.CreateDirectory(_root);
        return _root;
    }

    public static string Dir(string name)
    {
        var d = Path.Combine(Root, name);
        Directory.CreateDirectory(d);
        return d;
    }

    public static string File(string name) => Path.Combine(Root, name);

    /// <summary>
    /// The data folder is readable only by the service; a launcher or installer reads the UI
    /// port and language from this small file beside it.
    /// </summary>
    public static void WritePublicUi(int uiPort, string language)
    {
        try
        {
            var path = Path.Combine(Path.GetDirectoryName(Root)!, _app + ".ui.json");
            System.IO.File.WriteAllText(path, JsonSerializer.Serialize(new { port = uiPort, language, url = $"http://localhost:{uiPort}/" }));
        }
        catch (Exception e) { AppLog.Warn(L.F("Could not write the UI info file: {0}", "Không ghi được tệp thông tin giao diện: {0}", e.Message), "config"); }
    }
}
