using System.Net;
using System.Net.Http.Json;
using LanmeLia.Core.Files;
using LanmeLia.Core.Services;

namespace LanmeLia.Clients.Tests;

/// <summary>The LanmeLia off-site vault (VaultCloudStore) and the Agent's account and file store (CloudAccount, CloudFilesStore).</summary>
public class LanmeLiaCloudTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task Vault_keeps_locked_objects_lists_them_across_pages_and_refuses_an_early_delete()
    {
        var b = await Stand.BaseAsync() + "/lanmelia";
        var store = new VaultCloudStore(b, () => ("grant-token", "grant-sig"));
        var root = "node" + Guid.NewGuid().ToString("N")[..8] + "/a/agent 1/";
        await store.PutLockedAsync(root + "job.sbe.0000", [1, 2, 3], DateTime.UtcNow.AddDays(30), Ct);
        await store.PutLockedAsync(root + "job.sbe.0001", [4, 5], DateTime.UtcNow.AddDays(30), Ct);
        await store.PutLockedAsync(root + "old.cfg", [6], DateTime.UtcNow.AddMinutes(-1), Ct);

        var listed = await store.ListAsync(root, Ct).ToListAsync();
        Assert.Equal([(root + "job.sbe.0000", 3L), (root + "job.sbe.0001", 2L), (root + "old.cfg", 1L)], listed.Select(o => (o.Key, o.Size)));
        Assert.Equal([1, 2, 3], await store.GetAsync(root + "job.sbe.0000", Ct));
        Assert.Null(await store.GetAsync(root + "missing", Ct));

        var refused = await Assert.ThrowsAsync<StoreHttpException>(() => store.DeleteAsync(root + "job.sbe.0000", Ct));
        Assert.Equal(HttpStatusCode.Forbidden, refused.Status);
        Assert.Equal("locked", refused.Code);
        Assert.True(await store.ExistsAsync(root + "job.sbe.0000", Ct));

        // Past its date the object goes, and deleting it again is no error.
        await store.DeleteAsync(root + "old.cfg", Ct);
        await store.DeleteAsync(root + "old.cfg", Ct);
        Assert.False(await store.ExistsAsync(root + "old.cfg", Ct));
        Assert.True((await store.InfoAsync(Ct)).UsedBytes >= 5);
    }

    [Fact]
    public async Task Vault_without_a_licence_credential_is_not_entitled()
    {
        var store = new VaultCloudStore(await Stand.BaseAsync() + "/lanmelia", () => ("", ""));
        await Assert.ThrowsAsync<NotEntitledException>(() => store.PutAsync("x/a", [1], Ct));
    }

    [Fact]
    public async Task Account_sign_in_then_file_store_refuses_unpaid_and_keeps_objects_once_paid()
    {
        var b = await Stand.BaseAsync() + "/lanmelia";
        var wrong = await CloudAccount.LoginAsync(b, Stand.Email, "wrong", "m1", "pc", Ct);
        Assert.False(wrong.Ok);
        Assert.NotEmpty(wrong.Message);

        var login = await CloudAccount.LoginAsync(b, Stand.Email, Stand.Password, "m1", "pc", Ct);
        Assert.True(login.Ok);
        Assert.False(login.Info.Entitled);
        var store = new CloudFilesStore(b, login.Token);
        await Assert.ThrowsAsync<NotEntitledException>(() => store.PutAsync("sets/s1/config", [1], Ct));

        await Stand.EntitleAsync(true);
        try
        {
            Assert.True((await CloudAccount.InfoAsync(b, login.Token, activate: true, Ct))!.Entitled);
            await store.PutAsync("sets/s1/config", [1], Ct);
            await store.PutAsync("sets/s1/chunks/ab/c d", [2, 3], Ct);
            await store.PutAsync("sets/s1/catalog/0001", [4, 5, 6], Ct);
            await store.PutAsync("setlist/s1.json", [7], Ct);

            var listed = await store.ListAsync("sets/s1/", Ct).ToListAsync();
            Assert.Equal(["sets/s1/catalog/0001", "sets/s1/chunks/ab/c d", "sets/s1/config"], listed.Select(o => o.Key));
            Assert.Equal([2, 3], await store.GetAsync("sets/s1/chunks/ab/c d", Ct));
            Assert.Null(await store.GetAsync("sets/s1/none", Ct));
        }
        finally { await Stand.EntitleAsync(false); }

        // Signed out: the account reads as not entitled and the store asks to sign in again.
        await CloudAccount.LogoutAsync(b, login.Token, Ct);
        var after = await CloudAccount.InfoAsync(b, login.Token, activate: false, Ct);
        Assert.False(after!.Entitled);
        await Assert.ThrowsAsync<NotEntitledException>(() => store.GetAsync("sets/s1/config", Ct));
    }

    [Fact]
    public async Task Telegram_sends_through_the_configured_api_and_reports_a_refusal()
    {
        var b = await Stand.BaseAsync();
        var chat = Guid.NewGuid().ToString("N");
        Assert.True(await Telegram.SendAsync("12345:test-token", chat, "Backup of db1 failed"));
        var sent = await Stand.Http.GetFromJsonAsync<List<TelegramMessage>>(b + "/telegram/stub/messages?chat_id=" + chat);
        Assert.Equal(["Backup of db1 failed"], sent!.Select(m => m.Text));

        Assert.False(await Telegram.SendAsync("not-a-bot-token", chat, "x"));
    }

    private sealed record TelegramMessage(string ChatId, string Text);
}
