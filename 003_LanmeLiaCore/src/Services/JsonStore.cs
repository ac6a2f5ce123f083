using System.Text.Json;

namespace LanmeLia.Core.Services;

/// <summary>
/// The one JSON option set for config files, state and the wire. Enums stay numbers: config
/// files and signed plans store them, and renaming a member must not change them.
/// </summary>
public static class JsonStore
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>Uses the runtime type, so an object passed as <c>object</c> keeps its fields.</summary>
    public static string Serialize<T>(T v) => JsonSerializer.Serialize(v, v?.GetType() ?? typeof(T), Options);

    /// <summary>An empty or unreadable text gives default, never an exception.</summary>
    public static T? Deserialize<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return default;
        try { return JsonSerializer.Deserialize<T>(json, Options); }
        catch (Exception e) when (e is JsonException or NotSupportedException or ArgumentException or InvalidOperationException) { return default; }
    }

    /// <summary>
    /// A missing file gives a new T. A corrupt one is kept beside as .bak and logged, so the app
    /// still starts and the old text can be recovered by hand.
    /// </summary>
    public static T Load<T>(string path) where T : new()
    {
        if (!File.Exists(path)) return new T();
        var text = File.ReadAllText(path);
        var v = Deserialize<T>(text);
        if (v is not null) return v;
        if (text.Trim().Length > 0)
        {
            try { File.Copy(path, path + ".bak", true); } catch { }
            AppLog.Warn(L.F("{0} is unreadable — started from defaults, the old file is kept as .bak", "{0} không đọc được — dùng mặc định, tệp cũ giữ lại dạng .bak", Path.GetFileName(path)), "config");
        }
        return new T();
    }

    /// <summary>Written to a temporary file first, so a crash never leaves half a file.</summary>
    public static void Save<T>(string path, T v)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, Serialize(v));
        File.Move(tmp, path, true);
    }
}
