using System.Runtime.CompilerServices;

namespace LanmeLia.Core.Files;

/// <summary>
/// Where backup files live.
/// </summary>
public interface IObjectStore
{
    Task PutAsync(string key, byte[] data, CancellationToken ct);
    Task<byte[]?> GetAsync(string key, CancellationToken ct);
    Task<bool> ExistsAsync(string key, CancellationToken ct);
    Task DeleteAsync(string key, CancellationToken ct);
    IAsyncEnumerable<StoreObject> ListAsync(string prefix, CancellationToken ct);
}

/// <summary>Implemented by a store that can hold immutable "locked" blobs until a retention date.</summary>
public interface ILockingStore
{
    /// <summary>
    /// The retention date is in UTC, as its parameter name says.
    /// </summary>
    Task PutLockedAsync(string key, byte[] data, DateTime retainUntilUtc, CancellationToken ct);
}

/// <summary>
/// Each kind has an explicit number, so new kinds take a new number rather than shifting old ones.
/// </summary>
public enum StoreKind
{
    Cloud = 0,
    S3 = 1,
    Folder = 2,
    GoogleDrive = 3,
    OneDrive = 4,
}
