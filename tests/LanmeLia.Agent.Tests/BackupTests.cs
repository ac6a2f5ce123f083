using System.IO.Compression;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Tests;

[Collection("agent")]
public class BackupTests(AgentHost host)
{
    [Fact]
    public async Task Scheduler_RunsTheDueFullThenTheCommandedIncrementalIntoTheSpool()
    {
        var db = host.Db;
        var rt = host.Rt;
        rt.Config.Db = db.Info;
        rt.Config.Db.PasswordProtected = Secret.Protect(MariaDbServer.Password);
        rt.Config.SharedDatabases = ["shop"];
        Assert.Null(await rt.RefreshCatalogAsync());
        host.Link(ConnectionMode.CenterCallsAgent);
        foreach (var old in rt.Spool.List()) rt.Spool.Remove(old.JobId);
        // No full yet, so the schedule's daily full is caught up on the scheduler's next tick;
        // incrementals by time are off, so the next one only comes from the Center's command.
        Assert.True(rt.AcceptPlan(host.Sign(new Plan { Version = 20, Schedule = new Schedule { FullAt = "00:00", IncrementalEveryMinutes = 0 },
            Scope = [new DbSelection { Name = "shop", Mode = DbMode.All }] })));

        await AgentHost.Until(() => rt.Spool.List().Count == 1 || rt.State.LastError.Length > 0, 90, "full backup");
        Assert.Equal("", rt.State.LastError);
        var full = rt.Spool.List().Single();
        Assert.Equal(BackupKind.Full, full.Kind);
        Assert.Equal("shop, mysql", full.Databases);

        db.Sql("INSERT INTO shop.orders VALUES (3,'salt')");
        rt.EnqueueCommand("inc");
        await AgentHost.Until(() => rt.Spool.List().Count == 2 || rt.State.LastError.Length > 0, 90, "incremental backup");
        Assert.Equal("", rt.State.LastError);
        var inc = rt.Spool.List()[1];
        Assert.Equal(BackupKind.Incremental, inc.Kind);
        Assert.Equal(full.JobId, inc.BaseJobId);

        // Only the Center's key opens the spool file: a zip of the mariabackup copy plus the schema.
        var path = rt.Spool.DataPath(full.JobId);
        Assert.Equal(full.EncSha256, await Util.Sha256FileAsync(path));
        var zip = Path.Combine(host.Data, "full.zip");
        await EnvelopeCrypto.DecryptFileAsync(path, zip, host.Center);
        using (var z = ZipFile.OpenRead(zip))
        {
            var names = z.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
            // A table newer than InnoDB's last checkpoint comes as orders.new until --prepare.
            Assert.Contains(names, n => n.StartsWith("shop/orders."));
            Assert.Contains("_schema/shop.sql", names);
        }
        Assert.Equal(2, rt.State.History.Count(j => j.Ok && j.JobId >= full.JobId));
        foreach (var s in rt.Spool.List()) rt.Spool.Remove(s.JobId);
    }
}
