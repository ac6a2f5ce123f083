/*
 * Holds the OAuth client settings for the two cloud-drive connections. The first access to Current
 * loads them into a shared instance, which is kept until Reload drops it. Load reads the JSON file
 * named by LANMELIA_OAUTH, or else oauth.json in the app's base directory, and any non-empty
 * string in that file replaces the built-in value.
 */
using System.Text.Json;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files.Plain;

/// <summary>
/// The client identifiers for the Google Drive and OneDrive connections, read from
/// <c>oauth.json</c> beside the app or from the file named by LANMELIA_OAUTH.
/// </summary>
public sealed class OAuthApps
{
    private static OAuthApps? _current;

    public bool GoogleReady => GoogleClientId.Length > 0 && GoogleClientSecret.Length > 0;

    public bool MicrosoftReady => MicrosoftClientId.Length > 0;

    /// <summary>
    /// Google Drive needs both the id and the secret, and OneDrive needs only the id. Any other
    /// kind is never ready.
    /// </summary>
    public bool Ready(StoreKind kind) =>
        kind == StoreKind.GoogleDrive ? GoogleReady : kind == StoreKind.OneDrive && MicrosoftReady;

    public static OAuthApps Current => _current ?? (_current = Load());

    /// <summary>
    /// The next Current call then reads the file again, so edits made since the last load take
    /// effect.
    /// </summary>
    public static void Reload() => _current = null;

    private static OAuthApps Load()
    {
        var apps = new OAuthApps();
        var path = Environment.GetEnvironmentVariable("LANMELIA_OAUTH");
        if (string.IsNullOrEmpty(path))
            path = Path.Combine(AppContext.BaseDirectory, "oauth.json");
        try
        {
            // A missing file is not an error: the empty client ids and default bases stand, so no
            // kind is Ready.
            if (!File.Exists(path)) return apps;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));

            // Names match case-insensitively and only string values count. A value that is blank
            // after trimming is skipped, so the first non-blank match wins, or else the fallback
            // is used.
            string Read(string name, string fallback)
            {
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                        && p.Value.ValueKind == JsonValueKind.String)
                    {
                        var v = p.Value.GetString()!.Trim();
                        if (v.Length > 0) return v;
                    }
                }
                return fallback;
            }

            apps.GoogleClientId = Read("googleClientId", "");
            apps.GoogleClientSecret = Read("googleClientSecret", "");
            apps.MicrosoftClientId = Read("microsoftClientId", "");
            // Trailing slashes are trimmed so callers can append paths that begin with "/".
            apps.GoogleAuthBase = Read("googleAuthBase", apps.GoogleAuthBase).TrimEnd('/');
            apps.GoogleApiBase = Read("googleApiBase", apps.GoogleApiBase).TrimEnd('/');
            apps.MicrosoftAuthBase = Read("microsoftAuthBase", apps.MicrosoftAuthBase).TrimEnd('/');
            apps.GraphBase = Read("graphBase", apps.GraphBase).TrimEnd('/');
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn(L.F("Could not read oauth.json: {0}", "Không đọc được oauth.json: {0}", ex.Message), "files");
        }
        return apps;
    }

    public string GoogleClientId { get; private set; } = "";
    public string GoogleClientSecret { get; private set; } = "";
    public string MicrosoftClientId { get; private set; } = "";
    public string GoogleAuthBase { get; private set; } = "https://oauth2.googleapis.com";
    public string GoogleApiBase { get; private set; } = "https://www.googleapis.com";
    public string MicrosoftAuthBase { get; private set; } = "https://login.microsoftonline.com/common/oauth2/v2.0";
    public string GraphBase { get; private set; } = "https://graph.microsoft.com/v1.0";
}
