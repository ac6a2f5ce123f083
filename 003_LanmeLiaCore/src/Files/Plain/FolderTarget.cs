using LanmeLia.Core.Net;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Files.Plain;

// Bản sao mở sang thư mục trên máy (ổ mạng cũng là thư mục của Windows, đi qua đây mà
// không cần biết là UNC hay ổ thường). Luồng ghi: chép vào tệp tạm, giữ bản cũ vào
// _lanmelia_old, rename nguyên tử; không ai đọc thấy bản nửa dở.
public sealed class FolderTarget : IPlainTarget
{
    public const string ArchiveDir = "_lanmelia_old"; // bản cũ bị ghi đè/xoá nằm đây
    public const string PartSuffix = ".sbpart";           // tách tạm trên tệp đích khi cần ghi đè

    readonly string _root;
    public FolderTarget(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException(L.T("Choose a destination folder.", "Chọn thư mục đích."));
        _root = Path.GetFullPath(root.Trim());
    }
    public string Root => _root;
    public string Label => _root;

    /// <summary>
    /// Forward slashes in rel become the platform separator, and the result is a normalized full
    /// path under _root.
    /// </summary>
    string Local(string rel) => Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));

    // Thư mục đích có mà vẫn không tạo/ghi được (thiếu quyền) thì trả nguyên lỗi, không phải
    // ổ mạng đứt; thư mục gốc hoàn toàn không tồn tại mới là "không tới được thư mục đích".
    Exception Wrap(Exception e)
        => Directory.Exists(_root)
            ? e
            : new StoreUnreachableException(L.F("The destination folder {0} is not reachable", "Không tới được thư mục đích {0}", _root), e);

    // Cần thư mục hiện hữu (nó là gốc của bản sao). Tạo thử và ghi+xoá một tệp con — chạy
    // trên ổ mạng thường ở đây: mất ổ mạng thì đây là chỗ lộ ra, không đợi đến lúc ghi file đầu.
    public Task CheckAsync(CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(_root);
            // The random 8-hex suffix keeps probes from concurrent checks apart. The one-byte file
            // is deleted straight after.
            var probe = Path.Combine(_root, ".lanmelia-check-" + Guid.NewGuid().ToString("N")[..8]);
            File.WriteAllBytes(probe, [1]);
            File.Delete(probe);
            return Task.CompletedTask;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new StoreUnreachableException(L.F("Cannot write to the destination folder {0}: {1}", "Không ghi được vào thư mục đích {0}: {1}", _root, e.Message), e);
        }
    }

    public async IAsyncEnumerable<PlainRemote> ListAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        if (!Directory.Exists(_root)) yield break;   // ổ chưa gắn: coi như trống, không xoá gì
        // The archive folder and in-progress temp files are never listed as copies.
        var matcher = new ExcludeMatcher(["_lanmelia_old/", "*.sbpart"]);
        int n = 0;
        foreach (var f in FileJobs.Walk(_root, matcher))
        {
            // Every 4096 entries (mask 4095) this checks for cancellation and yields, so the
            // synchronous walk cannot hold the caller for the whole tree.
            if (((++n) & 4095) == 0) { ct.ThrowIfCancellationRequested(); await Task.Yield(); }
            yield return new PlainRemote(f.Rel, f.Size, f.M);
        }
    }

    public async Task PutAsync(string rel, string localPath, DateTime mtimeUtc, string archiveDay, Action<int> onBytes, CancellationToken ct)
    {
        var dest = Local(rel);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // An example is "a.txt.sbpart.1f3c9a0b". CreateNew fails rather than reuse an existing
            // name, so two puts never share a temp.
            var tmp = dest + PartSuffix + "." + Guid.NewGuid().ToString("N")[..8];
            try
            {
                await using (var src = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan))
                await using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    var buf = new byte[1 << 20];
                    int read;
                    while ((read = await src.ReadAsync(buf, ct)) > 0)
                    {
                        await fs.WriteAsync(buf.AsMemory(0, read), ct);
                        onBytes?.Invoke(read);
                    }
                }
                // This is set after both streams are closed, because writing and closing would
                // otherwise leave the copy time, not mtimeUtc.
                File.SetLastWriteTimeUtc(tmp, mtimeUtc);
                // The replaced version goes under ArchiveDir/archiveDay/<rel dir>, as on the cloud
                // drives. PurgeArchiveAsync prunes those folders by their date names. No day: nothing is kept.
                FileJobs.PreserveAndSwap(tmp, dest, archiveDay is null ? null
                    : Path.Combine(_root, ArchiveDir, archiveDay, Path.GetDirectoryName(rel.Replace('/', Path.DirectorySeparatorChar)) ?? ""));
            }
            catch
            {
                // Lỗi giữa chừng thì gỡ tạm để khỏi rơi các tệp .sbpart mồ côi trên ổ đích.
                FileJobs.DeleteQuietly(tmp);
                // A bare rethrow keeps the stack. The outer catch still maps IO and access errors
                // through Wrap.
                throw;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw Wrap(e); }
    }

    // Bản cũ (thư mục yyyy-MM-dd) cũ hơn mốc thì bỏ; trả số ngày bị bỏ.
    public Task<int> PurgeArchiveAsync(DateTime olderThan, CancellationToken ct)
    {
        var arc = Path.Combine(_root, ArchiveDir);
        int n = 0;
        if (!Directory.Exists(arc)) return Task.FromResult(0);
        foreach (var d in Directory.GetDirectories(arc))
        {
            ct.ThrowIfCancellationRequested();
            // Names that are not exactly yyyy-MM-dd are skipped and never deleted.
            if (!DateTime.TryParseExact(Path.GetFileName(d), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day)) continue;
            // Only the date part is compared, so the cutoff day's own folder is kept.
            if (day >= olderThan.Date) continue;
            // A failed delete is logged and not counted, and the remaining days are still tried.
            try { Directory.Delete(d, true); n++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { AppLog.Warn(L.F("Could not remove old copies {0}: {1}", "Chưa xoá được bản cũ {0}: {1}", d, e.Message), "files"); }
        }
        return Task.FromResult(n);
    }
}
