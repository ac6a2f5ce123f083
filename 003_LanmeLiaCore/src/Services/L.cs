using System.Globalization;

namespace LanmeLia.Core.Services;

/// <summary>
/// The process-wide UI language. Every text is written twice at its call site (English,
/// Vietnamese); this picks one. One language per process: the app is one admin's console.
/// </summary>
public static class L
{
    public static IReadOnlyList<string> Supported { get; } = new[] { "en", "vi" };

    public static string Lang { get; private set; } = "en";
    public static bool Vi => Lang == "vi";

    /// <summary>Raised after <see cref="Set"/>, so open pages can redraw.</summary>
    public static event Action? Changed;

    public static string DateFmt => Vi ? "dd/MM/yyyy" : "yyyy-MM-dd";
    public static string DateTimeFmt => Vi ? "dd/MM/yyyy HH:mm" : "yyyy-MM-dd HH:mm";

    public static string T(string en, string vi) => Vi ? vi : en;

    public static string F(string en, string vi, params object?[] args) =>
        string.Format(CultureInfo.InvariantCulture, T(en, vi), args);

    public static string Name(string code) => code switch { "vi" => "Tiếng Việt", _ => "English" };

    /// <summary>An unknown or empty code falls back to English.</summary>
    public static void Set(string? code)
    {
        var c = (code ?? "").Trim().ToLowerInvariant();
        Lang = Supported.Contains(c) ? c : "en";
        // One page that throws while redrawing must not stop the others or the caller.
        foreach (var h in Changed?.GetInvocationList() ?? Array.Empty<Delegate>())
            try { ((Action)h)(); } catch { }
    }
}
