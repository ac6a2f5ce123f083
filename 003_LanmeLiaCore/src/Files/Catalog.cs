using System.IO.Hashing;
using System.Text;
using System.Text.Json.Serialization;

namespace LanmeLia.Core.Files;

/// <summary>
/// What a folder set holds in its repository: every path ever copied, with its versions. Saved
/// in shards (Format 2) under a CatalogIndex anchor.
/// </summary>
public class Catalog
{
    /// <summary>1 = one catalog file (older repositories), 2 = sharded.</summary>
    public int Format { get; set; } = 2;
    public string SetId { get; set; } = "";
    public long Revision { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>Key: the path below the source folder, with '/'.</summary>
    public Dictionary<string, CatEntry> Files { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Hashes of the paths changed since the last save, so a save rewrites only their shards.</summary>
    [JsonIgnore] public HashSet<uint>? Touched { get; set; }

    /// <summary>
    /// Picks a path's shard. It must be the same in every process and on every machine, since
    /// shards are reused across saves: string.GetHashCode is not.
    /// </summary>
    public static uint PathHash(string rel) => XxHash32.HashToUInt32(Encoding.UTF8.GetBytes(rel));

    public void Touch(string rel) => (Touched ??= new()).Add(PathHash(rel));

    /// <summary>Adds a new version of a file that was found on disk in this run.</summary>
    public void Apply(string rel, CatVersion v)
    {
        if (!Files.TryGetValue(rel, out var e)) Files[rel] = e = new CatEntry();
        v.N = (e.Latest?.N ?? 0) + 1;
        e.V.Add(v);
        e.Del = null;
        // Seen in this run: the sweep after the scan must not stamp it Old.
        e.Seen = true;
        Touch(rel);
    }
}

public class CatEntry
{
    /// <summary>Oldest first; cleanup removes from the front.</summary>
    public List<CatVersion> V { get; set; } = new();
    /// <summary>UTC time the file was first missing from the source: it is Old since then.</summary>
    public DateTime? Del { get; set; }
    [JsonIgnore] public bool Seen { get; set; }
    [JsonIgnore] public CatVersion? Latest => V.Count > 0 ? V[^1] : null;
    [JsonIgnore] public bool IsOld => Del != null;
}

/// <summary>
/// One stored version: source modified time (M), size, chunk ids in order (C) and the run time
/// (At), all UTC. Names are short because shards hold many of them.
/// </summary>
public record CatVersion(DateTime M, long Size, List<string> C, DateTime At)
{
    /// <summary>1-based, stored: cleanup drops early versions, so it can't be derived from the position.</summary>
    public int N { get; set; }
}

public class CatalogIndex
{
    public string SetId { get; set; } = "";
    public long Revision { get; set; }
    public DateTime UpdatedAt { get; set; }
    public long FileCount { get; set; }
    /// <summary>Shard hashes by position; "" marks an empty shard.</summary>
    public List<string> Shards { get; set; } = new();
}

/// <summary>Plain header of a repository (sets/&lt;id&gt;/config): enough to derive and check the key.</summary>
public class RepoHeader
{
    public string SetId { get; set; } = "";
    public string Name { get; set; } = "";
    public string SourceAgent { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string Salt { get; set; } = "";
    public int Iterations { get; set; } = RepoCrypto.DefaultIterations;
    public string Check { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public int ChunkSize { get; set; } = FileRepo.DefaultChunkSize;
}

/// <summary>The plain entry a store lists for "sync to this PC"; no paths inside.</summary>
public class SetListing
{
    public string SetId { get; set; } = "";
    public string Name { get; set; } = "";
    public string SourceAgent { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public class PruneRequest
{
    public string SetId { get; set; } = "";
    public bool DryRun { get; set; }
    public int? KeepVersions { get; set; }
    public int? OldOlderThanDays { get; set; }
}

public class PruneResult
{
    /// <summary>Local time.</summary>
    public DateTime Time { get; set; } = DateTime.Now;
    public bool DryRun { get; set; }
    public string By { get; set; } = "";
    public int VersionsRemoved { get; set; }
    public int OldFilesRemoved { get; set; }
    public int ChunksDeleted { get; set; }
    public long BytesFreed { get; set; }
    public string Message { get; set; } = "";
}
