using System.IO.Compression;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Security;

public static class SafeZip
{
    /// <summary>Extract with a per-entry containment check (zip-slip) and a byte-count ceiling on what the entries
    /// actually unpack to — an archive can declare a tiny size that unpacks to an arbitrary amount.
    /// The size ceiling is a backstop; disk exhaustion on the storage drive is the real risk, so free space is
    /// re-checked while the archive is being unpacked and the restore stops before the drive is full.</summary>
    public static void Extract(string zipPath, string destDir, long maxBytes, long minFreeBytes, System.Threading.CancellationToken ct = default)
    {
        Directory.CreateDirectory(destDir);
        long total = 0;
        long sinceSpaceCheck = 0;
        // One 1 MiB buffer is reused for every entry.
        var buf = new byte[1024 * 1024];

        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();

            // An absolute or "../" entry name resolves outside destDir and is refused before
            // anything is written.
            var destPath = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
            if (!SafeSql.IsInside(destDir, destPath))
                throw new InvalidDataException(L.F("The backup contains an entry outside the target folder: {0}", "Bản backup có mục nằm ngoài thư mục đích: {0}", AppLog.Clean(entry.FullName, 120)));

            // Entries whose names end in a slash are directories and carry no data.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            { Directory.CreateDirectory(destPath); continue; }

            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
            using var input = entry.Open();
            // FileMode.Create overwrites an existing file of the same name.
            using var output = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                // Counts the bytes actually decompressed, not the sizes the archive declares.
                total += n;
                sinceSpaceCheck += n;
                // Checked before the chunk is written, so no more than maxBytes reach disk.
                if (total > maxBytes)
                    throw new InvalidDataException(L.F("The backup expands beyond the allowed size ({0})", "Bản backup bung ra vượt dung lượng cho phép ({0})", Util.FormatBytes(maxBytes)));
                // Check the drive every 256 MB written.
                if (sinceSpaceCheck >= 256L * 1024 * 1024)
                {
                    sinceSpaceCheck = 0;
                    var free = Util.FreeSpace(destDir);
                    // A reported free space of 0 or less never stops extraction.
                    if (free > 0 && free < minFreeBytes)
                        throw new IOException(L.F("Stopped extracting: only {0} free on the storage drive", "Dừng giải nén: ổ chứa kho chỉ còn {0}", Util.FormatBytes(free)));
                }
                output.Write(buf, 0, n);
                ct.ThrowIfCancellationRequested();
            }
        }
    }
}
