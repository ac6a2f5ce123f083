namespace LanmeLia.Core.Files.Plain;

/// <summary>
/// Where a plain target's files live. PlainJobs talks to this, never to a
/// concrete backend, so all backends share the manifest/scan logic and differ
/// only in how a file lands.
/// </summary>
public interface IPlainTarget
{
    /// <summary>Display name for the UI.</summary>
    string Label { get; }
    /// <summary>Probes that the destination can be reached.</summary>
    Task CheckAsync(CancellationToken ct);
    /// <summary>Every file at the destination — the safety net for a catalog that vanished locally.</summary>
    IAsyncEnumerable<PlainRemote> ListAsync(CancellationToken ct);
    /// <summary>
    /// Write one file's content. Never a delete. rel is the source tree's
    /// forward-slash relative path; localPath/mtimeUtc are the source file and
    /// its last-modified time; archiveDay the yyyy-MM-dd day given for changed
    /// files when old copies are kept; onBytes one call per chunk sent.
    /// </summary>
    Task PutAsync(string rel, string localPath, DateTime mtimeUtc, string? archiveDay, Action<int> onBytes, CancellationToken ct);
    /// <summary>Delete old copies older than olderThan (KeepOldDays); returns how many were removed.</summary>
    Task<int> PurgeArchiveAsync(DateTime olderThan, CancellationToken ct);
}
