/*
 * Builds a ZIP archive from a folder by compressing files concurrently into numbered temporary
 * part files, while one writer loop appends each part after its local header in file order and
 * collects central-directory records in memory. Per-index semaphores signal that a part and its
 * metadata are ready, and a shared slot semaphore limits how many parts exist at once. After the
 * last entry, the central directory is copied to the end, followed by the end record, with ZIP64
 * records when counts, sizes or offsets overflow the classic fields.
 */
using System.IO.Compression;
using System.IO.Hashing;
using System.Text;

namespace LanmeLia.Core.Services;

/// <summary>
/// Pipelined ZIP writer: per-file DEFLATE at the chosen level runs in parallel across worker threads, while a
/// single thread appends local headers in order and records the central directory. CRC and sizes are already
/// known when each local header is written, so no data descriptor is needed; ZIP64 fields are added for large entries.
/// </summary>
public static class ParallelZip
{
    /// <param name="sourceDir">folder to archive (entries are stored relative to this folder)</param>
    /// <param name="parallelism">worker threads compressing in parallel</param>
    /// <param name="progress">reports cumulative original bytes done (for a per-file progress ticker)</param>
    public static async Task CreateAsync(string sourceDir, string zipPath, CompressionLevel level,
        int parallelism, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        // A full path is needed so that GetRelativePath below yields names relative to this
        // folder.
        sourceDir = Path.GetFullPath(sourceDir);
        // The index in this list fixes the order of entries in the archive as well as the work
        // order, so the largest files also come first in the ZIP.
        var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories)
            .Select(f => new FileInfo(f)).OrderByDescending(f => f.Length).ToList(); // biggest first → better load balance
        // The parts folder sits beside the output under a dot-prefixed name: for example,
        // "/b/x.zip" gives "/b/.x.zip.parts".
        var tmpDir = Path.Combine(Path.GetDirectoryName(zipPath)!, "." + Path.GetFileName(zipPath) + ".parts");
        Directory.CreateDirectory(tmpDir);
        // Clamping keeps a zero or negative value working as one worker, with two slots.
        parallelism = Math.Max(1, parallelism);

        var entries = new Entry[files.Count];
        var ready = new SemaphoreSlim[files.Count];
        // Each semaphore starts at 0 with a maximum of 1 and is released once, by the worker for
        // that index, after entries[i] is set.
        for (int i = 0; i < files.Count; i++) ready[i] = new SemaphoreSlim(0, 1);
        // A worker takes a slot before compressing, and the writer returns it only after the part
        // is copied and deleted; with parallelism 4, at most 8 parts are in progress or waiting on
        // disk.
        var inflight = new SemaphoreSlim(parallelism * 2);                       // back-pressure on compression output
        // Only the writer loop touches this, so it needs no locking.
        long doneBytes = 0;

        var compressTask = Task.Run(async () =>
        {
            var opts = new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = ct };
            await Parallel.ForEachAsync(Enumerable.Range(0, files.Count), opts, async (i, token) =>
            {
                await inflight.WaitAsync(token);
                var fi = files[i];
                var rel = Path.GetRelativePath(sourceDir, fi.FullName).Replace('\\', '/');
                // A zero-padded index gives each entry its own part file: for example, index 42
                // becomes "000042.dfl".
                var tmp = Path.Combine(tmpDir, i.ToString("D6") + ".dfl");
                var crc = new Crc32();
                long size = 0;
                // FileShare.ReadWrite lets files that another process still has open for writing
                // be read.
                await using (var src = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, useAsync: true))
                await using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true))
                await using (var dfl = level == CompressionLevel.NoCompression ? (Stream)dst : new DeflateStream(dst, level, leaveOpen: true))
                {
                    var buf = new byte[1 << 20];
                    int n;
                    while ((n = await src.ReadAsync(buf, token)) > 0)
                    {
                        // CRC and size cover the uncompressed bytes, as the headers require.
                        crc.Append(buf.AsSpan(0, n));
                        size += n;
                        await dfl.WriteAsync(buf.AsMemory(0, n), token);
                    }
                }
                // The compressed size is read from the closed part file, so it includes the final
                // flushed block.
                entries[i] = new Entry { Name = rel, Crc = crc.GetCurrentHashAsUInt32(), Size = size, CompSize = new FileInfo(tmp).Length, Tmp = tmp, Time = fi.LastWriteTime };
                ready[i].Release();
            });
        }, ct);

        await using (var zip = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true))
        {
            var central = new MemoryStream();
            for (int i = 0; i < files.Count; i++)
            {
                var gate = ready[i].WaitAsync(ct);
                // If the compressing task ends first, because it faulted or was cancelled,
                // awaiting it rethrows that exception instead of waiting forever on a gate that is
                // never released.
                if (await Task.WhenAny(gate, compressTask) != gate) await compressTask;
                await gate;
                var e = entries[i];
                // The offset of the local header is kept for the central record.
                e.Offset = zip.Position;
                WriteLocalHeader(zip, e, level);
                await using (var part = new FileStream(e.Tmp, FileMode.Open, FileAccess.Read, FileShare.None, 1 << 20, useAsync: true))
                    await part.CopyToAsync(zip, 1 << 20, ct);
                File.Delete(e.Tmp);
                // Returning the slot only after the delete lets a new worker start compressing.
                inflight.Release();
                WriteCentralEntry(central, e, level);
                doneBytes += e.Size;
                progress?.Report(doneBytes);
            }
            // Awaiting here surfaces any worker exception once all gates have passed.
            await compressTask;
            long cdOffset = zip.Position;
            central.Position = 0;
            await central.CopyToAsync(zip, ct);
            long cdSize = zip.Position - cdOffset;
            WriteEnd(zip, files.Count, cdOffset, cdSize);
        }

        // Cleanup is best effort: any failure to remove the folder is ignored.
        try { Directory.Delete(tmpDir, recursive: true); } catch { }
    }

    // --- ZIP record writing (STORE/DEFLATE, ZIP64 extra fields when needed) ---
    class Entry { public uint Crc; public long Size, CompSize, Offset; public DateTime Time; public string Name = "", Tmp = ""; }

    /// <summary>
    /// Method 0 is STORE and 8 is DEFLATE.
    /// </summary>
    static ushort Method(CompressionLevel l) => l == CompressionLevel.NoCompression ? (ushort)0 : (ushort)8;
    static (ushort time, ushort date) Dos(DateTime t)
    {
        // Years before 1980 cannot be expressed in DOS date fields, so they are clamped to the
        // earliest date.
        if (t.Year < 1980) t = new DateTime(1980, 1, 1);
        // Seconds are halved, which gives 2-second resolution: 14:37:59 packs hour 14, minute 37
        // and 29.
        ushort time = (ushort)(t.Hour << 11 | t.Minute << 5 | (t.Second / 2));
        ushort date = (ushort)((t.Year - 1980) << 9 | t.Month << 5 | t.Day);
        return (time, date);
    }

    static void WriteLocalHeader(Stream s, Entry e, CompressionLevel level)
    {
        var name = Encoding.UTF8.GetBytes(e.Name);
        // 0xFFFFFFFF itself is the marker that means "see the ZIP64 extra field", so a size equal
        // to it also needs ZIP64.
        bool zip64 = e.Size >= 0xFFFFFFFFL || e.CompSize >= 0xFFFFFFFFL;
        var (time, date) = Dos(e.Time);
        var w = new BinaryWriter(s, Encoding.UTF8, leaveOpen: true);
        w.Write(0x04034B50u);
        w.Write((ushort)(zip64 ? 45 : 20));   // version needed
        w.Write((ushort)0x0800);              // GP flag bit11 = UTF-8 names
        w.Write(Method(level));
        w.Write(time); w.Write(date);
        w.Write(e.Crc);
        w.Write(zip64 ? 0xFFFFFFFFu : (uint)e.CompSize);
        w.Write(zip64 ? 0xFFFFFFFFu : (uint)e.Size);
        w.Write((ushort)name.Length);
        w.Write((ushort)(zip64 ? 20 : 0));    // extra len for zip64 sizes
        w.Write(name);
        // The extra field is 20 bytes: a 4-byte tag and length, then the original and compressed
        // sizes as 8 bytes each.
        if (zip64) { w.Write((ushort)0x0001); w.Write((ushort)16); w.Write(e.Size); w.Write(e.CompSize); }
        w.Flush();
    }

    static void WriteCentralEntry(Stream s, Entry e, CompressionLevel level)
    {
        var name = Encoding.UTF8.GetBytes(e.Name);
        // The central record also carries the local header offset, so a large offset alone forces
        // ZIP64 here.
        bool zip64 = e.Size >= 0xFFFFFFFFL || e.CompSize >= 0xFFFFFFFFL || e.Offset >= 0xFFFFFFFFL;
        var (time, date) = Dos(e.Time);
        var w = new BinaryWriter(s, Encoding.UTF8, leaveOpen: true);
        w.Write(0x02014B50u);
        // Version made by is fixed at 45, while version needed follows the zip64 flag.
        w.Write((ushort)(45)); w.Write((ushort)(zip64 ? 45 : 20));
        w.Write((ushort)0x0800);
        w.Write(Method(level));
        w.Write(time); w.Write(date);
        w.Write(e.Crc);
        w.Write(zip64 ? 0xFFFFFFFFu : (uint)e.CompSize);
        w.Write(zip64 ? 0xFFFFFFFFu : (uint)e.Size);
        w.Write((ushort)name.Length);
        w.Write((ushort)(zip64 ? 28 : 0));    // extra len
        w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0); // comment, disk, internal attrs
        w.Write(0u);                          // external attrs
        w.Write(zip64 ? 0xFFFFFFFFu : (uint)e.Offset);
        w.Write(name);
        // The extra field is 28 bytes: a 4-byte header plus size, compressed size and offset as 8
        // bytes each.
        if (zip64) { w.Write((ushort)0x0001); w.Write((ushort)24); w.Write(e.Size); w.Write(e.CompSize); w.Write(e.Offset); }
        w.Flush();
    }

    static void WriteEnd(Stream s, int count, long cdOffset, long cdSize)
    {
        // 0xFFFF is itself the count marker, so 65535 entries already need ZIP64.
        bool zip64 = count >= 0xFFFF || cdOffset >= 0xFFFFFFFFL || cdSize >= 0xFFFFFFFFL;
        var w = new BinaryWriter(s, Encoding.UTF8, leaveOpen: true);
        if (zip64)
        {
            // The locator written below points readers to this position.
            long z64Eocd = s.Position;
            // 44 is the length of the record after its own size field.
            w.Write(0x06064B50u); w.Write(44L); w.Write((ushort)45); w.Write((ushort)45);
            w.Write(0u); w.Write(0u); w.Write((long)count); w.Write((long)count);
            w.Write(cdSize); w.Write(cdOffset);
            w.Write(0x07064B50u); w.Write(0u); w.Write(z64Eocd); w.Write(1u);
        }
        w.Write(0x06054B50u);
        w.Write((ushort)0); w.Write((ushort)0);
        // Counts are clamped to 0xFFFF; the real counts live in the ZIP64 record.
        w.Write((ushort)Math.Min(count, 0xFFFF)); w.Write((ushort)Math.Min(count, 0xFFFF));
        w.Write(zip64 ? 0xFFFFFFFFu : (uint)cdSize);
        w.Write(zip64 ? 0xFFFFFFFFu : (uint)cdOffset);
        w.Write((ushort)0);
        w.Flush();
    }
}
