using LanmeLia.Core.Files;
using LanmeLia.Core.Files.Plain;

namespace LanmeLia.Clients.Tests;

/// <summary>Device sign-in, then the Google Drive and OneDrive plain-copy targets writing real files.</summary>
public class CloudTargetTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task Google_sign_in_then_drive_writes_small_and_big_files_and_archives_the_replaced_one()
    {
        var tokens = await Stand.SignInAsync(StoreKind.GoogleDrive);
        var folder = "site " + Guid.NewGuid().ToString("N")[..8];
        await WriteAndReadBackAsync(() => new GoogleDriveTarget(new OAuthSession(StoreKind.GoogleDrive, tokens.Refresh), folder));
    }

    [Fact]
    public async Task Microsoft_sign_in_then_onedrive_writes_small_and_big_files_and_archives_the_replaced_one()
    {
        var tokens = await Stand.SignInAsync(StoreKind.OneDrive);
        var folder = "site " + Guid.NewGuid().ToString("N")[..8];
        await WriteAndReadBackAsync(() => new OneDriveTarget(new OAuthSession(StoreKind.OneDrive, tokens.Refresh), folder));
    }

    [Fact]
    public async Task A_declined_sign_in_or_a_refused_refresh_token_asks_for_a_new_sign_in()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => Stand.SignInAsync(StoreKind.OneDrive, allow: false));
        var session = new OAuthSession(StoreKind.GoogleDrive, "revoked-refresh-token");
        await Assert.ThrowsAsync<SignInRequiredException>(() => session.TokenAsync(Ct));
    }

    /// <summary>
    /// A run writes a tree (an empty file, a small one, one bigger than a single upload request);
    /// the next run replaces the small file with the old copy kept under a past day. Each pass uses
    /// a new target, as each run of the program does.
    /// </summary>
    private static async Task WriteAndReadBackAsync(Func<IPlainTarget> open)
    {
        var src = Directory.CreateTempSubdirectory("lanmelia-src-").FullName;
        var big = new byte[9 << 20];
        Random.Shared.NextBytes(big);
        File.WriteAllBytes(Path.Combine(src, "big.bin"), big);
        File.WriteAllBytes(Path.Combine(src, "empty.txt"), []);
        File.WriteAllText(Path.Combine(src, "small.txt"), "first");
        var when = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        long sent = 0;

        var run = open();
        await run.CheckAsync(Ct);
        await run.PutAsync("docs/small.txt", Path.Combine(src, "small.txt"), when, null, n => sent += n, Ct);
        await run.PutAsync("big.bin", Path.Combine(src, "big.bin"), when, null, n => sent += n, Ct);
        await run.PutAsync("docs/deep/empty.txt", Path.Combine(src, "empty.txt"), when, null, n => sent += n, Ct);
        Assert.Equal(big.Length + 5, sent);

        File.WriteAllText(Path.Combine(src, "small.txt"), "second copy");
        await open().PutAsync("docs/small.txt", Path.Combine(src, "small.txt"), when.AddDays(1), "2020-01-01", _ => { }, Ct);

        var listed = (await open().ListAsync(Ct).ToListAsync()).OrderBy(r => r.Rel, StringComparer.Ordinal).ToList();
        Assert.Equal(
            [("big.bin", (long)big.Length, when), ("docs/deep/empty.txt", 0L, when), ("docs/small.txt", 11L, when.AddDays(1))],
            listed.Select(r => (r.Rel, r.Size, r.MUtc)));

        // The archive holds the first copy under its day; that day is older than today, so it is purged.
        Assert.Equal(1, await open().PurgeArchiveAsync(DateTime.UtcNow, Ct));
        Assert.Equal(0, await open().PurgeArchiveAsync(DateTime.UtcNow, Ct));
    }
}
