using System.Buffers;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace LanmeLia.Core.Files;

/// Byte and file counts for one run: what the UI shows while a run is in
/// flight, pushed to viewers at most every 400 ms while work progresses.
public sealed class FileProgress
{
    public string Stage { get; set; } = "";
    public long FilesTotal { get; set; }
    public long FilesScanned { get; set; }      // files surfaced so far
    public long BytesTotal { get; set; }        // bytes of work the run will do
    private long _bytesDone;
    public long BytesDone => Interlocked.Read(ref _bytesDone);
    private long _filesDone;
    public long FilesDone => Interlocked.Read(ref _filesDone);
    public Action? Changed { get; set; }        // notify connected viewers
    private DateTime _lastNotify = DateTime.MinValue;
    private readonly DateTime _started = DateTime.UtcNow;

    /// <summary>
    /// Uses bytes when a byte total is known, otherwise files. Capped at 100 because done can
    /// outrun the estimate.
    /// </summary>
    public double Percent => BytesTotal > 0
        ? Math.Min(100, BytesDone * 100.0 / BytesTotal)
        : FilesTotal > 0 ? Math.Min(100, FilesDone * 100.0 / FilesTotal) : 0;
    public double BytesPerSecond
    {
        get
        {
            var s = (DateTime.UtcNow - _started).TotalSeconds;
            // Zero during the first second, so a few early bytes don't show as a huge rate.
            return s > 1 ? BytesDone / s : 0;
        }
    }

    public void AddBytes(long n) { Interlocked.Add(ref _bytesDone, n); Tick(); }
    public void FileDone() { Interlocked.Increment(ref _filesDone); Tick(); }
    /// <summary>
    /// Stage changes notify at once, bypassing the 400 ms throttle.
    /// </summary>
    public void Set(string stage) { Stage = stage; Notify(); }

    private void Tick()
    {
        if ((DateTime.UtcNow - _lastNotify).TotalMilliseconds < 400) return;
        Notify();
    }

    public void Notify()
    {
        _lastNotify = DateTime.UtcNow;
        // A failing viewer never breaks the run that reports progress.
        try { Changed?.Invoke(); } catch { }
    }
}
