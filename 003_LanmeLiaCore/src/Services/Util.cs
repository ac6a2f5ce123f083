/*
 * Hashes files and data to lowercase hex SHA-256, formats sizes, durations and relative times with
 * Vietnamese wording, and offers filesystem helpers that return 0 or do nothing instead of
 * throwing.
 */
using System.Security.Cryptography;

namespace LanmeLia.Core.Services;

public static class Util
{
    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct = default)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    public static string Sha256Hex(ReadOnlySpan<byte> data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int i = 0;
        // Divides by 1024 until the value is below 1024 or TB is reached: 1536 gives "1.5 KB", and
        // 500 gives "500 B" with no decimal.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{v:0} {units[i]}" : $"{v:0.#} {units[i]}";
    }

    public static string FormatDuration(double seconds)
    {
        if (seconds < 60) return $"{seconds:0} giây";
        var t = TimeSpan.FromSeconds(seconds);
        // 3725 seconds gives "1 giờ 2 phút", dropping seconds; 125 seconds gives "2 phút 5 giây".
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} giờ {t.Minutes} phút" : $"{t.Minutes} phút {t.Seconds} giây";
    }

    public static string Ago(DateTime? t)
    {
        if (t is null) return "chưa có";
        var d = DateTime.Now - t.Value;
        // A future time gives a negative span, which also lands here.
        if (d.TotalMinutes < 1) return "vừa xong";
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} phút trước";
        if (d.TotalHours < 24) return $"{(int)d.TotalHours} giờ trước";
        return $"{(int)d.TotalDays} ngày trước";
    }

    /// <summary>Parse a "HH:mm" string; null if invalid/empty.</summary>
    public static TimeSpan? ParseHm(string? s)
    {
        if (TimeSpan.TryParseExact((s ?? "").Trim(), @"hh\:mm", null, out var ts)) return ts;
        // The second pattern accepts a single-digit hour such as "7:05".
        if (TimeSpan.TryParseExact((s ?? "").Trim(), @"h\:mm", null, out ts)) return ts;
        return null;
    }

    /// <summary>Make a string safe to use as a file name.</summary>
    public static string SafeFileName(string s)
    {
        // Each character that is invalid on the current platform becomes '_'.
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    /// <summary>Total bytes of all files under a directory (0 if missing).</summary>
    public static long DirectorySize(string dir)
    {
        if (!Directory.Exists(dir)) return 0;
        long total = 0;
        // The first enumeration or stat error stops the scan and returns the partial total.
        try { foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)) total += new FileInfo(f).Length; } catch { }
        return total;
    }

    /// <summary>Free space of the drive a path lives on.</summary>
    public static long FreeSpace(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // A failure returns 0, the same value as a full drive.
            return root is null ? 0 : new DriveInfo(root).AvailableFreeSpace;
        }
        catch { return 0; }
    }

    public static void TryDeleteDir(string dir)
    {
        if (string.IsNullOrEmpty(dir)) return;
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
    }

    public static string OsDescription() => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
}
