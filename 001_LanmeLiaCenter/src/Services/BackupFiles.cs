using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LanmeLia.Center.Services;

/// <summary>
/// Hands a stored backup back to something readable. Keeping that logic in one
/// place means a fix here reaches every route at once.
/// </summary>
public static class BackupFiles
{
    /// <summary>
    /// Unpack a stored backup into <paramref name="destDir"/>. A ZIP is extracted
    /// directly; an envelope (.sbe) is decrypted to a temporary ZIP first.
    /// </summary>
    public static async Task ExtractAsync(CenterRuntime rt, AgentRecord a,
        JobRecord job, string destDir, CancellationToken ct)
    {
        // A job with no stored path cannot be opened.
        var stored = job.StoredPath ?? throw new FileNotFoundException("no stored file");

        // A MySQL dump gzips to a fraction of its size; this only guards against
        // a zip bomb when an unusual one nests inside a full backup.
        long max = Math.Max(job.RawBytes, job.Bytes) * 2 + 1024L * 1024 * 1024;
        // The zip-bomb ceiling is 2 × the larger of the raw and stored sizes, plus 1 GB. A nonzero
        // quota caps it at 4 × the quota. For example, RawBytes of 3 GB gives 7 GB, and a 1 GB
        // quota lowers that to 4 GB.
        if (rt.Config.AgentQuotaGb > 0)
            max = Math.Min(max, rt.Config.AgentQuotaGb * 1024L * 1024 * 1024 * 4);

        // Anything not ending in .sbe, in any case, is treated as a plain ZIP.
        if (!stored.EndsWith(".sbe", StringComparison.OrdinalIgnoreCase))
        {
            await Task.Run(() => SafeZip.Extract(stored, destDir, max, rt.MinFreeBytes, ct), ct);
            return;
        }

        // The envelope is decrypted to a temporary ZIP on the storage drive, so
        // make sure there is room for it first.
        long freeS = Util.FreeSpace(rt.Config.StoragePath);
        // A reading of 0 is treated as unknown and the check is skipped. Otherwise the stored size
        // must fit while still leaving MinFreeBytes.
        if (freeS > 0 && freeS - job.Bytes < rt.MinFreeBytes)
            throw new IOException(L.F("Not enough free space on the storage drive to open backup #{0} ({1} free)",
                "Ổ chứa kho không đủ chỗ để mở bản #{0} (còn {1})", job.JobId, Util.FormatBytes(freeS)));

        // The GUID keeps two concurrent opens of the same job from writing to the same temporary
        // file.
        string tmpZip = Path.Combine(rt.IncomingDir(), $"open_{a.Id}_{job.JobId:00000}_{Guid.NewGuid():N}.zip");
        try
        {
            await EnvelopeCrypto.DecryptFileAsync(stored, tmpZip, rt.Identity, ct);
            await Task.Run(() => SafeZip.Extract(tmpZip, destDir, max, rt.MinFreeBytes, ct), ct);
        }
        finally
        {
            // The temporary ZIP is removed on success, failure and cancellation. A failed delete
            // is swallowed so it cannot mask the original exception.
            try { File.Delete(tmpZip); } catch { }
        }
    }
}
