/*
 * These tests cover the file-backup side: catalog versioning, a full backup, restore and prune
 * cycle, and signed prune commands. MemoryStore keeps every object in a concurrent dictionary with
 * ordinal keys, so a test can read back exactly which chunk keys exist. FileJobsTests runs three
 * backups in order against one store and one chunk cache, because each run is judged against the
 * catalog the run before it saved. A second repo, opened from the password alone, then restores
 * and prunes through that same store.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using LanmeLia.Core.Files;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Tests;

/// <summary>The store a folder set is backed up into, held in memory for the tests.</summary>
public sealed class MemoryStore : IObjectStore
{
    /// <summary>
    /// Public so that tests can check directly whether a chunk key is still stored, as the prune
    /// steps do.
    /// </summary>
    public readonly ConcurrentDictionary<string, byte[]> Objects = new(StringComparer.Ordinal);

    /// <summary>
    /// ToArray stores a copy, so a caller reusing its buffer does not change what was put.
    /// </summary>
    public Task PutAsync(string key, byte[] data, CancellationToken ct) { Objects[key] = data.ToArray(); return Task.CompletedTask; }
    /// <summary>
    /// A missing key gives null rather than throwing; a found key gives the stored array itself.
    /// </summary>
    public Task<byte[]?> GetAsync(string key, CancellationToken ct) => Task.FromResult(Objects.TryGetValue(key, out var v) ? v : null);
    public Task<bool> ExistsAsync(string key, CancellationToken ct) => Task.FromResult(Objects.ContainsKey(key));
    public Task DeleteAsync(string key, CancellationToken ct) { Objects.TryRemove(key, out _); return Task.CompletedTask; }

    public async IAsyncEnumerable<StoreObject> ListAsync(string prefix, [EnumeratorCancellation] CancellationToken ct)
    {
        // Makes the enumeration yield before its first item, as a real store listing would.
        await Task.Yield();
        // ToList takes a snapshot first, so Put or Delete calls during enumeration do not disturb
        // it; results come in ordinal key order and each carries its byte length.
        foreach (var kv in Objects.Where(o => o.Key.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(o => o.Key, StringComparer.Ordinal).ToList())
            yield return new StoreObject(kv.Key, kv.Value.Length);
    }
}

[Collection("core")]
public class CatalogTests
{
    /// <summary>
    /// A minimal version whose chunk list holds one entry; both Apply calls in the test pass it
    /// unchanged.
    /// </summary>
    static CatVersion V() => new(DateTime.UtcNow, 1, new List<string> { "c" }, DateTime.UtcNow);

    [Fact]
    public void ApplyNumbersVersionsMarksSeenAndClearsOld()
    {
        // Del, Seen and Touched are set to the opposite of what Apply should leave, so each
        // assertion shows that the second Apply reset it.
        var cat = new Catalog();
        cat.Apply("d/x.txt", V());
        var e = cat.Files["d/x.txt"];
        e.Del = DateTime.UtcNow;
        e.Seen = false;
        cat.Touched = null;

        cat.Apply("d/x.txt", V());

        // Apply numbers the versions 1 and 2 in order, makes the newest one Latest, undeletes the
        // entry, marks it seen and records only this path's hash as touched.
        Assert.Equal(new[] { 1, 2 }, e.V.Select(v => v.N));
        Assert.Same(e.V[1], e.Latest);
        Assert.Null(e.Del);
        Assert.True(e.Seen);
        Assert.Equal(new[] { Catalog.PathHash("d/x.txt") }, cat.Touched!);
    }

    [Fact]
    public void PathHashIsTheSameInEveryProcess() =>
        // Shards are picked by this hash and reused across saves and machines.
        Assert.Equal(PathHashOfDx, Catalog.PathHash("d/x.txt"));

    const uint PathHashOfDx = 781961204;   // XxHash32 of the UTF-8 bytes
}

[Collection("core")]
public class FileJobsTests(DataFixture fx)
{
    static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task AFolderIsBackedUpVersionedRestoredAndPruned()
    {
        // The source holds three files: a 200,000-byte random file in a subfolder, a short text
        // and an empty file, which gives the three New files of the first run.
        var src = fx.NewDir("src");
        var big = RandomNumberGenerator.GetBytes(200_000);
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        File.WriteAllBytes(Path.Combine(src, "sub", "big.bin"), big);
        File.WriteAllText(Path.Combine(src, "a.txt"), "first");
        File.WriteAllText(Path.Combine(src, "empty.txt"), "");

        var store = new MemoryStore();
        var id = FileRepo.NewSetId();
        var created = await FileRepo.CreateAsync(store, id, "Docs", "agent-1", src, "vault pw", Ct);
        // Any key other than the set's master is refused when the repo is opened.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => FileRepo.OpenAsync(store, id, new byte[32], Ct));
        var repo = await FileRepo.OpenAsync(store, id, created.Crypto.Master, Ct);
        repo.Header.ChunkSize = 64 * 1024;   // several chunks per file without megabytes of test data
        var set = new FileSetConfig { Id = id, SourcePath = src };
        // The cache file is shared by all three backups and the prune.
        using var cache = new ChunkCache(Path.Combine(fx.NewDir("cache"), "chunks.idx"));

        var r1 = await FileJobs.BackupAsync(repo, set, cache, new FileProgress(), Ct);
        Assert.Equal((3, 0, 0, 0), (r1.New, r1.Changed, r1.Deleted, r1.Errors));

        // A change, a deletion and an untouched big file.
        File.WriteAllText(Path.Combine(src, "a.txt"), "second version");
        // Moves the write time away from the one the first run recorded.
        File.SetLastWriteTimeUtc(Path.Combine(src, "a.txt"), DateTime.UtcNow.AddMinutes(5));
        File.Delete(Path.Combine(src, "empty.txt"));
        var r2 = await FileJobs.BackupAsync(repo, set, cache, new FileProgress(), Ct);
        Assert.Equal((0, 1, 1), (r2.New, r2.Changed, r2.Deleted));
        // An upload of at most 1000 bytes shows that the unchanged 200,000-byte file's chunks were
        // not sent again.
        Assert.InRange(r2.UploadedBytes, 1, 1000);

        var r3 = await FileJobs.BackupAsync(repo, set, cache, new FileProgress(), Ct);
        // With nothing changed, the run does not save the catalog.
        Assert.Equal((0, 0, 0, false), (r3.New, r3.Changed, r3.Deleted, r3.CatalogSaved));

        // Another machine, knowing only the password, restores everything into an empty folder.
        var other = await FileRepo.OpenWithPasswordAsync(store, id, "vault pw", Ct);
        var cat = await other.LoadCatalogAsync(Ct);
        var a = cat.Files["a.txt"];
        Assert.Equal(new[] { 1, 2 }, a.V.Select(v => v.N));
        // The deleted file stays in the catalog as an Old entry rather than disappearing.
        Assert.True(cat.Files["empty.txt"].IsOld);
        // Every file from View, plus a.txt's first version and a path climbing out of the target.
        // The entry flagged false is written under a versioned name, as a.v1.txt shows.
        var items = FileJobs.View(cat, null, includeOld: true).Select(i => (i.Path, i.Version, true))
            .Append(("a.txt", a.V[0], false))
            .Append(("../evil.txt", a.V[0], true));
        var target = fx.NewDir("restore");

        // Four files are written; the escaping path counts in neither figure.
        Assert.Equal((4, 0), await FileJobs.RestoreAsync(other, items, target, new FileProgress(), Ct));
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(target, "sub", "big.bin")));
        Assert.Equal("second version", File.ReadAllText(Path.Combine(target, "a.txt")));
        Assert.Equal("first", File.ReadAllText(Path.Combine(target, "a.v1.txt")));
        Assert.Equal(0, new FileInfo(Path.Combine(target, "empty.txt")).Length);
        // The ".." path must not create a file beside the restore folder.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(target)!, "evil.txt")));
        // A second run over the same items writes nothing and puts all four into the second
        // figure.
        Assert.Equal((0, 4), await FileJobs.RestoreAsync(other, items, target, new FileProgress(), Ct));

        // Cleanup: a preview changes nothing; the real run drops a.txt's first version and the Old file.
        var firstChunk = other.ChunkKey(a.V[0].C.Single());
        // KeepVersions 1 keeps only each file's newest version; OldOlderThanDays 0 removes Old
        // entries of any age.
        var req = new PruneRequest { SetId = id, KeepVersions = 1, OldOlderThanDays = 0 };
        var dry = await FileJobs.PruneAsync(other, cache, new PruneRequest { SetId = id, DryRun = true, KeepVersions = 1, OldOlderThanDays = 0 }, "test", new FileProgress(), Ct);
        Assert.Equal((1, 1, 1), (dry.VersionsRemoved, dry.OldFilesRemoved, dry.ChunksDeleted));
        // The dry run reports the same counts as the real run but leaves the chunk stored.
        Assert.True(store.Objects.ContainsKey(firstChunk));

        var pr = await FileJobs.PruneAsync(other, cache, req, "test", new FileProgress(), Ct);
        Assert.Equal((1, 1, 1), (pr.VersionsRemoved, pr.OldFilesRemoved, pr.ChunksDeleted));
        Assert.False(store.Objects.ContainsKey(firstChunk));
        // Reloaded through the first repo: the prune made through the second one is seen, since
        // both use the same store.
        var after = await repo.LoadCatalogAsync(Ct);
        Assert.False(after.Files.ContainsKey("empty.txt"));
        // The surviving version keeps its number 2 and is not renumbered.
        Assert.Equal(2, after.Files["a.txt"].V.Single().N);

        var again = fx.NewDir("restore");
        var dest = Path.Combine(again, "big.bin");
        // The big file's chunks must survive the prune, because it can still be rebuilt from them.
        await FileJobs.WriteFileAsync(repo, after.Files["sub/big.bin"].Latest!, dest, new FileProgress(), Ct);
        Assert.Equal(big, File.ReadAllBytes(dest));
    }
}

[Collection("core")]
public class PruneCommandTests(DataFixture fx)
{
    [Fact]
    public void APruneSignedByTheCenterIsAccepted()
    {
        using var center = fx.NewIdentity();
        // The command is built with the center's identity and checked against its public signing
        // key.
        var cmd = FileCommands.Prune(new PruneRequest { SetId = "s1", KeepVersions = 3 }, center);

        Assert.True(FileCommands.TryParsePrune(cmd, center.SignPub, out var req));
        Assert.Equal(("s1", 3, false), (req.SetId, req.KeepVersions, req.DryRun));
    }

    [Fact]
    public void ATamperedOrForeignPruneIsRefused()
    {
        using var center = fx.NewIdentity();
        using var stranger = fx.NewIdentity();
        var req = new PruneRequest { SetId = "s1", DryRun = true };

        // Signed by another machine.
        Assert.False(FileCommands.TryParsePrune(FileCommands.Prune(req, stranger), center.SignPub, out _));

        // DryRun flipped to false inside the signed data.
        var packed = JsonStore.Deserialize<SignedBlob>(Encoding.UTF8.GetString(Convert.FromBase64String(FileCommands.Prune(req, center)[FileCommands.PrunePrefix.Length..])))!;
        var data = Encoding.UTF8.GetString(Convert.FromBase64String(packed.Data)).Replace("\"dryRun\": true", "\"dryRun\": false");
        Assert.Contains("false", data);
        packed.Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
        // Repacked the same way, so only the signed content differs from a genuine command.
        var tampered = FileCommands.PrunePrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonStore.Serialize(packed)));
        Assert.False(FileCommands.TryParsePrune(tampered, center.SignPub, out var got));
        // A refused parse leaves the request with an empty SetId, so none of the altered values
        // reach the caller.
        Assert.Equal("", got.SetId);
    }
}
