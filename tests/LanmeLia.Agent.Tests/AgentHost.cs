using System.Text;
using LanmeLia.Agent.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace LanmeLia.Agent.Tests;

/// <summary>
/// One Agent for the whole collection, started the way Program joins it (real Kestrel on free
/// loopback ports, inbound port open), with its own data folder. DataPaths and AppLog are
/// process-wide, so every test that touches the Agent shares this one.
/// </summary>
public sealed partial class AgentHost : IDisposable
{
    public string Data { get; } = Directory.CreateTempSubdirectory("lanmelia-agent-").FullName;
    public int UiPort { get; } = FreePort();
    public int InboundPort { get; } = FreePort();
    public WebApplicationFactory<Program> Factory { get; }
    public AgentRuntime Rt { get; }
    /// <summary>The Center's keys, as a paired Center would hold them.</summary>
    public NodeIdentity Center { get; }
    private readonly Lazy<MariaDbServer> _db;
    public MariaDbServer Db => _db.Value;

    public AgentHost()
    {
        Factory = Start(Data, $"{{\"uiPort\":{UiPort},\"inboundPort\":{InboundPort},\"allowInbound\":true,\"language\":\"en\"}}");
        Rt = Factory.Services.GetRequiredService<AgentRuntime>();
        Center = NodeIdentity.LoadOrCreate(Path.Combine(Data, "center.identity.json"));
        _db = new Lazy<MariaDbServer>(() => new MariaDbServer(Path.Combine(Data, "mariadb")));
    }

    public string Ui => $"http://127.0.0.1:{UiPort}";
    public string Inbound => $"http://127.0.0.1:{InboundPort}";

    /// <summary>Pairs the Agent with <see cref="Center"/> as both sides would after Confirm.</summary>
    public CenterLink Link(ConnectionMode mode, string? url = null, bool confirmed = true)
    {
        Rt.Config.Center = new CenterLink { Mode = mode, CenterUrl = url, Peer = Center.ToPeer("Test Center"), Confirmed = confirmed, PairedAt = DateTime.Now };
        Rt.State.Plan = null;
        return Rt.Config.Center;
    }

    /// <summary>A plan signed by <see cref="Center"/>, as the Center's SignPlan makes it.</summary>
    public SignedPlan Sign(Plan plan)
    {
        plan.AgentId = Rt.Identity.NodeId;
        var json = JsonStore.Serialize(plan);
        return new SignedPlan { PlanJson = json, Signature = Convert.ToBase64String(Center.Sign(Encoding.UTF8.GetBytes(json))) };
    }

    public void Dispose()
    {
        Factory.Dispose();
        if (_db.IsValueCreated) _db.Value.Dispose();
        try { Directory.Delete(Data, true); } catch { }
    }
}

[CollectionDefinition("agent")]
public class AgentCollection : ICollectionFixture<AgentHost> { }
