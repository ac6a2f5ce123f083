/*
 * Covers pairing from both sides through the Pair page and PairingService. In mode 1 the page
 * sends the code to a FakeCenter, and the link stays unconfirmed until the user clicks confirm. In
 * mode 2 the page shows a code, and a request built the way the Center builds it arrives on the
 * inbound port. The last test calls HandleIncoming directly to check refusals for a wrong role,
 * wrong codes and inbound connections switched off.
 */
using Bunit;
using LanmeLia.Agent.Components.Pages;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace LanmeLia.Agent.Tests;

[Collection("agent")]
public class PairingTests(AgentHost host)
{
    /// <summary>
    /// Registers the runtime and the host's own PairingService, so the page and the inbound API
    /// share one pairing state.
    /// </summary>
    private BunitContext Pages()
    {
        var ctx = new BunitContext();
        ctx.Services.AddSingleton(host.Rt);
        ctx.Services.AddSingleton(host.Factory.Services.GetRequiredService<PairingService>());
        return ctx;
    }

    private static void Click(IRenderedComponent<Pair> page, string text) =>
        page.FindAll("button").First(b => b.TextContent.Contains(text)).Click();

    [Fact]
    public async Task Mode1_PairPageCallsTheCenterAndWaitsForConfirm()
    {
        // Clearing any earlier link puts the page into its unpaired state.
        host.Rt.Config.Center = null;
        await using var center = new FakeCenter(host.Center);
        using var ctx = Pages();
        var page = ctx.Render<Pair>();
        // The URL is entered without its scheme, and the code in its display format.
        page.Find("#cu").Change(center.Url.Replace("http://", ""));
        page.Find("#cc").Change(Pairing.Format(center.Code));
        Click(page, "Pair");

        page.WaitForAssertion(() => Assert.Contains("Confirm Center Test Center", page.Markup), TimeSpan.FromSeconds(20));
        Assert.Contains(center.ConfirmCode, page.Markup);
        var link = host.Rt.Config.Center!;
        Assert.False(link.Confirmed);
        Assert.Equal(ConnectionMode.AgentCallsCenter, link.Mode);
        Assert.Equal(center.Url, link.CenterUrl);
        Assert.Equal(host.Center.NodeId, link.Peer.NodeId);
        Assert.Equal(host.Rt.Identity.NodeId, center.Agent!.NodeId);
        // Nothing is sent to an unconfirmed Center.
        Assert.Null(host.Rt.CurrentPlan());

        // The click sets Confirmed at once, before the page re-renders.
        Click(page, "confirm");
        Assert.True(host.Rt.Config.Center!.Confirmed);
        page.WaitForAssertion(() => Assert.Contains("Paired with Test Center", page.Markup));

        // Unpairing takes two clicks.
        Click(page, "Unpair");
        Assert.NotNull(host.Rt.Config.Center);
        Assert.Contains("Are you sure?", page.Markup);
        // The last Unpair button is the one that confirms, and only that click removes the link.
        page.FindAll("button").Last(b => b.TextContent.Contains("Unpair")).Click();
        Assert.Null(host.Rt.Config.Center);
    }

    [Fact]
    public async Task Mode2_CenterPairsThroughTheInboundPort()
    {
        host.Rt.Config.Center = null;
        using var ctx = Pages();
        var page = ctx.Render<Pair>();
        // Clicks the first button whose text contains " code", which creates the ActiveCode read
        // on the next line.
        Click(page, " code");
        var code = host.Rt.ActiveCode!;
        Assert.Contains(Pairing.Format(code), page.Markup);

        // The request the Center's PairWithAgentAsync sends.
        var me = host.Center.ToPeer("Test Center");
        var nonce = Pairing.NewNonce();
        // The key comes from the code the page shows and the Center's nonce, and the proof binds
        // the role, the peer and the nonce.
        var key = Pairing.DeriveKey(code, nonce);
        var req = new PairRequest { Role = "center", Peer = me, Nonce = nonce, Proof = Pairing.RequestProof(key, "center", me, nonce) };
        var resp = await new SignedClient(host.Center).PostPlainAsync<PairResponse>(host.Inbound, "/api/v1/pair", req, default);

        Assert.True(resp.Ok, resp.Message);
        // The Agent's response proof checks out under the same key, which shows the Agent holds
        // the same code.
        Assert.True(Pairing.ProofEquals(Pairing.ResponseProof(key, resp.Peer, resp.Nonce, me, nonce), resp.Proof));
        Assert.Equal(Pairing.ConfirmCode(key, me, resp.Peer), resp.ConfirmCode);
        var link = host.Rt.Config.Center!;
        Assert.Equal(ConnectionMode.CenterCallsAgent, link.Mode);
        Assert.False(link.Confirmed);
        // A successful pairing uses up the code.
        Assert.Null(host.Rt.ActiveCode);

        page.WaitForAssertion(() => Assert.Contains(resp.ConfirmCode, page.Markup));
        Click(page, "confirm");
        Assert.True(host.Rt.Config.Center!.Confirmed);
    }

    [Fact]
    public void IncomingPairing_RefusesWrongCodesRolesAndClosedPort()
    {
        host.Rt.Config.Center = null;
        var pairing = host.Factory.Services.GetRequiredService<PairingService>();
        var me = host.Center.ToPeer("Test Center");
        PairResponse Try(string code, string role = "center")
        {
            var nonce = Pairing.NewNonce();
            return pairing.HandleIncoming(new PairRequest { Role = role, Peer = me, Nonce = nonce,
                Proof = Pairing.RequestProof(Pairing.DeriveKey(code, nonce), role, me, nonce) }, "127.0.0.1");
        }

        var good = host.Rt.NewPairCode();
        // A request claiming the agent role is refused on its role, even with the right code.
        Assert.Equal("Only a Center can pair with an Agent", Try(good, "agent").Message);
        // The fifth wrong code cancels the real one.
        for (var i = 0; i < 5; i++) Assert.Equal("Wrong pairing code", Try("AAAABBBB").Message);
        Assert.False(host.Rt.CodeValid);
        // Once the code is cancelled, the code that was valid before no longer pairs.
        Assert.False(Try(good).Ok);

        host.Rt.NewPairCode();
        host.Rt.Config.AllowInbound = false;
        // With AllowInbound off the request is refused before any pairing, and the finally block
        // switches it back on for later tests.
        try { Assert.Equal("This Agent does not accept incoming connections", Try(host.Rt.ActiveCode!).Message); }
        finally { host.Rt.Config.AllowInbound = true; }
        // None of the refused requests created a link.
        Assert.Null(host.Rt.Config.Center);
    }
}
