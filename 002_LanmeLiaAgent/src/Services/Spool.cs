/*
 * Keeps each packet as a pair of files named by job id: a data file found through DataPath and a
 * JSON metadata file written by Add. Listing, lookup and size totals all rescan the folder under
 * one lock, and chunked reads open the data file for shared reading.
 */
using System.Linq;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Services;

/// <summary>
/// Ready-to-ship packets: encrypted files on disk + metadata. The Center downloads
/// them in chunks, so an interrupted transfer can resume without packing again.
/// </summary>
public class Spool
{
    private readonly object _gate = new();
    public string Dir { get; }
    public Spool(string dir) { Dir = dir; Directory.CreateDirectory(dir); }

    /// <summary>
    /// The job id is padded to five digits, e.g. job 42 gives "00042.sbe".
    /// </summary>
    public string DataPath(int jobId) => Path.Combine(Dir, $"{jobId:00000}.sbe");
    private string MetaPath(int jobId) => Path.Combine(Dir, $"{jobId:00000}.json");

    public void Add(SpoolItem item)
    { lock (_gate) JsonStore.Save(MetaPath(item.JobId), item); }

    public List<SpoolItem> List()
    {
        lock (_gate)
        {
            var list = new List<SpoolItem>();
            foreach (var f in Directory.GetFiles(Dir, "*.json"))
            {
                var s = JsonStore.Load<SpoolItem>(f);
                // Metadata without a matching data file, or with a job id of zero or below, is
                // skipped, so an item only appears once both files exist.
                if (s.JobId > 0 && File.Exists(DataPath(s.JobId))) list.Add(s);
            }
            return list.OrderBy(x => x.JobId).ToList();
        }
    }

    public SpoolItem? Get(int jobId) => List().FirstOrDefault(x => x.JobId == jobId);

    public void Remove(int jobId)
    {
        lock (_gate)
        {
            // Each delete is tried on its own, so a failure on the data file still lets the
            // metadata go.
            try { File.Delete(DataPath(jobId)); } catch { }
            try { File.Delete(MetaPath(jobId)); } catch { }
        }
    }

    public long TotalBytes() => List().Sum(x => x.EncBytes);

    public async Task<byte[]> ReadAsync(int jobId, long offset, int count, CancellationToken ct)
    {
        await using var fs = new FileStream(DataPath(jobId), FileMode.Open, FileAccess.Read, FileShare.Read);
        // An offset at or past the end returns an empty array.
        if (offset >= fs.Length) return [];
        fs.Position = offset;
        // The buffer is capped at the bytes left, e.g. length 1000, offset 900, count 500 gives
        // 100 bytes.
        var buf = new byte[(int)Math.Min(count, fs.Length - offset)];
        var read = 0;
        while (read < buf.Length)
        {
            var n = await fs.ReadAsync(buf.AsMemory(read), ct);
            if (n == 0) break;
            read += n;
        }
        return read == buf.Length ? buf : buf[..read];
    }
}
