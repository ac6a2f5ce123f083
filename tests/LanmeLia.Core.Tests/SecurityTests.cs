/*
 * These tests cover the security pieces. File envelopes are addressed to one identity, and channel
 * blobs are bound to a pair of identities and a request string. Signed HTTP calls are checked by
 * ApiGuard, both over real loopback Kestrel and on a hand-built HttpContext, and zip extraction
 * must refuse entries that escape or are too large. Each identity comes from the shared fixture,
 * so its key file lives under the run's temporary root.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;

namespace LanmeLia.Core.Tests;

[Collection("core")]
public class CryptoTests(DataFixture fx)
{
    [Fact]
    public async Task AnEnvelopeOpensOnlyForItsRecipientAndUnaltered()
    {
        using var me = fx.NewIdentity();
        using var other = fx.NewIdentity();
        var dir = fx.NewDir("env");
        string P(string n) => Path.Combine(dir, n);
        var plain = RandomNumberGenerator.GetBytes(2_500_000);   // three chunks, the last one short
        File.WriteAllBytes(P("db.sql"), plain);

        // Encryption needs only the recipient's public key; decryption and the recipient check
        // need the whole identity.
        await EnvelopeCrypto.EncryptFileAsync(P("db.sql"), P("db.sbe"), me.DhPub);
        await EnvelopeCrypto.DecryptFileAsync(P("db.sbe"), P("out.sql"), me);
        Assert.Equal(plain, File.ReadAllBytes(P("out.sql")));
        Assert.True(await EnvelopeCrypto.IsEnvelopeForAsync(P("db.sbe"), me, default));
        Assert.False(await EnvelopeCrypto.IsEnvelopeForAsync(P("db.sbe"), other, default));

        // The wrong identity makes decryption throw rather than write output.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => EnvelopeCrypto.DecryptFileAsync(P("db.sbe"), P("x.sql"), other));
        var bytes = File.ReadAllBytes(P("db.sbe"));
        // Flipping one bit near the end must also make decryption throw.
        bytes[^100] ^= 1;
        File.WriteAllBytes(P("bad.sbe"), bytes);
        await Assert.ThrowsAnyAsync<CryptographicException>(() => EnvelopeCrypto.DecryptFileAsync(P("bad.sbe"), P("y.sql"), me));
    }

    [Fact]
    public void AChannelBlobOpensOnlyForThePairAndItsRequest()
    {
        using var center = fx.NewIdentity();
        using var agent = fx.NewIdentity();
        using var stranger = fx.NewIdentity();
        var plain = Encoding.UTF8.GetBytes("{\"db\":\"shop\"}");
        // Sealed by the agent for the center, with a request string that must match exactly when
        // opening.
        var blob = SecureChannel.For(agent, center.ToPeer("c")).Seal(plain, "req|POST|/api/v1/x|1|n");

        Assert.Equal(plain, SecureChannel.For(center, agent.ToPeer("a")).Open(blob, "req|POST|/api/v1/x|1|n"));
        // A changed path in the request string is refused, and so is an identity outside the pair.
        Assert.ThrowsAny<CryptographicException>(() => SecureChannel.For(center, agent.ToPeer("a")).Open(blob, "req|POST|/api/v1/y|1|n"));
        Assert.ThrowsAny<CryptographicException>(() => SecureChannel.For(stranger, agent.ToPeer("a")).Open(blob, "req|POST|/api/v1/x|1|n"));
    }
}

[Collection("core")]
public class RequestSigningTests(DataFixture fx)
{
    /// <summary>A signed Agent→Center call over loopback, both ends the product's own code.</summary>
    [Fact]
    public async Task ASignedEncryptedCallIsAnsweredOnlyForThePairedPeer()
    {
        using var center = fx.NewIdentity();
        using var agent = fx.NewIdentity();
        using var stranger = fx.NewIdentity();
        var paired = agent.ToPeer("agent");
        var b = WebApplication.CreateSlimBuilder();
        // Port 0 lets the operating system pick a free port; app.Urls reports the one actually
        // bound.
        b.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = b.Build();
        app.MapPost("/api/v1/echo", async (HttpContext ctx) =>
        {
            // The lookup knows only the paired agent; ReadAsync returns either the checked request
            // or the error result to send back.
            var (req, err) = await ApiGuard.ReadAsync(ctx, center, id => id == paired.NodeId ? paired : null);
            if (req is null) return err!;
            var q = JsonStore.Deserialize<SimpleResult>(Encoding.UTF8.GetString(req.Body))!;
            return req.Json(new SimpleResult { Ok = true, Message = req.Peer.Name + ":" + q.Message });
        });
        await app.StartAsync();
        var url = app.Urls.First();

        var res = await new SignedClient(agent).PostJsonAsync<SimpleResult>(center.ToPeer("center"), url, "/api/v1/echo", new SimpleResult { Message = "hi" }, default);
        // The "agent:" prefix comes from the peer name on the paired record, not from the caller's
        // message.
        Assert.Equal((true, "agent:hi"), (res.Ok, res.Message));
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            new SignedClient(stranger).PostJsonAsync<SimpleResult>(center.ToPeer("center"), url, "/api/v1/echo", new SimpleResult(), default));
        // The stranger's call fails with an HttpRequestException whose message starts with the 401
        // status.
        Assert.StartsWith("401", refused.Message);
        await app.StopAsync();
    }

    /// <summary>
    /// Body means the body changes after signing; Key means a different identity signs.
    /// </summary>
    public enum Fault { None, Body, Key }

    [Theory]
    [InlineData(Fault.None)]
    [InlineData(Fault.Body)]
    [InlineData(Fault.Key)]
    public async Task ApiGuardChecksSignatureOverTheBody(Fault fault)
    {
        using var center = fx.NewIdentity();
        using var agent = fx.NewIdentity();
        using var stranger = fx.NewIdentity();
        var body = Encoding.UTF8.GetBytes("raw upload part");
        var msg = new HttpRequestMessage(HttpMethod.Put, "http://127.0.0.1/api/v1/upload?part=2");
        RequestSigning.Apply(msg, fault == Fault.Key ? stranger : agent, center.NodeId, body);

        var ctx = new DefaultHttpContext();
        ctx.Request.Method = "PUT";
        ctx.Request.Path = "/api/v1/upload";
        ctx.Request.QueryString = new QueryString("?part=2");
        // The signed headers are copied onto the context, since ApiGuard reads them from
        // HttpContext.
        foreach (var h in msg.Headers) ctx.Request.Headers[h.Key] = h.Value.ToArray();
        // The stranger claims to be the paired agent.
        ctx.Request.Headers["X-SB-Node"] = agent.NodeId;
        // Only the case of the last letter changes, so the signature has to cover the body bytes.
        ctx.Request.Body = new MemoryStream(fault == Fault.Body ? Encoding.UTF8.GetBytes("raw upload parT") : body);

        var paired = agent.ToPeer("agent");
        // encrypted is false because the body is raw; only the signature is checked.
        var (req, err) = await ApiGuard.ReadAsync(ctx, center, id => id == paired.NodeId ? paired : null, encrypted: false);

        if (fault == Fault.None) Assert.Equal(body, req!.Body);
        else Assert.Equal((null, 401), (req, (err as IStatusCodeHttpResult)?.StatusCode));
    }
}

[Collection("core")]
public class SafeZipTests(DataFixture fx)
{
    /// <summary>
    /// One entry name climbs out of the destination; the other is 4096 bytes against a 1000-byte
    /// limit.
    /// </summary>
    [Theory]
    [InlineData("../x", 10, 1 << 20)]
    [InlineData("big.bin", 4096, 1000)]
    public void AnEscapingOrOversizedEntryIsRefused(string entry, int size, long maxBytes)
    {
        var dir = fx.NewDir("zip");
        var zip = Path.Combine(dir, "backup.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var s = z.CreateEntry(entry).Open()) s.Write(new byte[size]);
        var dest = Path.Combine(dir, "out");

        Assert.Throws<InvalidDataException>(() => SafeZip.Extract(zip, dest, maxBytes, 0));
        // The escaping entry must not have been written beside the zip.
        Assert.False(File.Exists(Path.Combine(dir, "x")));
    }
}
