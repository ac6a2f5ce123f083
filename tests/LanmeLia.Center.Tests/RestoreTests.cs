using System.Diagnostics;
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Security;
using LanmeLia.Core.Services;
using Xunit;

namespace LanmeLia.Center.Tests;

/// <summary>A throw-away MariaDB on a free loopback port with its own data folder and socket,
/// holding shop.orders with two rows; the Center restores into the same server.</summary>
sealed class MariaDb : IDisposable
{
    public const string User = "sb", Password = "sb-test-pw";
    public readonly int Port = Harness.FreePort();
    readonly string _dir = Directory.CreateTempSubdirectory("lanmelia-ct-db-").FullName;
    readonly Process _proc;

    public MariaDb()
    {
        var data = Path.Combine(_dir, "data");
        Run("mariadb-install-db", $"--no-defaults --datadir={data} --user=root --auth-root-authentication-method=socket --skip-test-db");
        _proc = Process.Start(new ProcessStartInfo("mariadbd", $"--no-defaults --datadir={data} --port={Port} --bind-address=127.0.0.1 --socket={_dir}/sock --pid-file={_dir}/pid --user=root --skip-log-bin --innodb-buffer-pool-size=32M")
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        _proc.BeginErrorReadLine();
        _proc.BeginOutputReadLine();
        for (var sw = Stopwatch.StartNew(); !File.Exists(Path.Combine(_dir, "sock")); Thread.Sleep(200))
            if (_proc.HasExited || sw.Elapsed.TotalSeconds > 60) throw new Exception("mariadbd did not start");
        Sql($"CREATE USER '{User}'@'127.0.0.1' IDENTIFIED BY '{Password}'; GRANT ALL ON *.* TO '{User}'@'127.0.0.1';" +
            "CREATE DATABASE shop; CREATE TABLE shop.orders (id INT PRIMARY KEY, what VARCHAR(40)) ENGINE=InnoDB; INSERT INTO shop.orders VALUES (1,'tea'),(2,'rice');");
    }

    public DbConnectionInfo Info => new() { Host = "127.0.0.1", Port = Port, User = User };
    public string Sql(string sql) => Run("mariadb", $"--no-defaults --socket={_dir}/sock -uroot -N -e \"{sql}\"");

    public static string Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardError = true, RedirectStandardOutput = true })!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception($"{exe} failed: {err.Result}");
        return output;
    }

    public void Dispose()
    {
        try { _proc.Kill(); _proc.WaitForExit(10000); } catch { }
    }
}

public class RestoreTests
{
    [Fact]
    public async Task Received_full_backup_is_prepared_and_restored_into_a_new_database()
    {
        using var db = new MariaDb();
        using var app = new CenterApp(c =>
        {
            c.LocalDb = new LocalDbConfig { Host = "127.0.0.1", Port = db.Port, User = MariaDb.User, PasswordProtected = Secret.Protect(MariaDb.Password) };
        });
        var rt = app.Get<CenterRuntime>();
        var (a, _) = Harness.Agent(rt, ConnectionMode.AgentCallsCenter);
        a.Status.DbVersion = MariaDb.Run("mariadbd", "--version").Split(' ', StringSplitOptions.RemoveEmptyEntries)[2];
        rt.SaveAgent(a);
        Assert.True((await app.Get<RestoreService>().TestLocalDbAsync()).Item1);

        // What the Agent ships: mariabackup's copy plus the schema, zipped and sealed for this Center.
        var bk = Directory.CreateTempSubdirectory("lanmelia-ct-bk-").FullName;
        MariaDb.Run("mariabackup", $"--backup --target-dir={bk}/data --host=127.0.0.1 --port={db.Port} --user={MariaDb.User} --password={MariaDb.Password}");
        await SchemaDump.WriteAsync(db.Info, MariaDb.Password, ["shop"], bk + "/data", default);
        System.IO.Compression.ZipFile.CreateFromDirectory(bk + "/data", bk + "/b.zip");
        var time = DateTime.Now;
        var stored = Path.Combine(rt.AgentDir(a.Id), $"{time:yyyyMMdd_HHmm}_full_00001.sbe");
        await EnvelopeCrypto.EncryptFileAsync(bk + "/b.zip", stored, rt.Identity.DhPub);
        var job = new JobRecord { JobId = 1, Kind = BackupKind.Full, Ok = true, Time = time, StoredPath = stored, Databases = "shop",
            Bytes = new FileInfo(stored).Length, RawBytes = new FileInfo(bk + "/b.zip").Length };
        a.History.Add(job);
        rt.SaveAgent(a);

        app.Get<PrepareService>().Enqueue(a.Id, job);
        for (var i = 0; i < 600 && a.PrepOrNull("")?.Status is null or ""; i++) await Task.Delay(100);
        Assert.Equal("OK", a.PrepOrNull("")!.Status);

        app.Get<RestoreService>().Enqueue(new RestoreRequest { AgentId = a.Id, JobId = 1, Database = "shop", TargetName = "shop_back" });
        for (var i = 0; i < 600 && a.RestoreHistory.Count == 0; i++) await Task.Delay(100);
        var rec = Assert.Single(a.RestoreHistory);
        Assert.True(rec.Ok, rec.Message);
        Assert.Equal("tea,rice", db.Sql("SELECT GROUP_CONCAT(what ORDER BY id) FROM shop_back.orders").Trim());

        // A later full whose archive is gone is refused, not restored from the older full.
        a.History.Add(new JobRecord { JobId = 2, Kind = BackupKind.Full, Ok = true, Time = DateTime.Now, StoredPath = stored + ".gone", Databases = "shop" });
        app.Get<RestoreService>().Enqueue(new RestoreRequest { AgentId = a.Id, JobId = 2, Database = "shop", TargetName = "shop_two" });
        for (var i = 0; i < 600 && a.RestoreHistory.Count < 2; i++) await Task.Delay(100);
        Assert.False(a.RestoreHistory[1].Ok);
    }
}
