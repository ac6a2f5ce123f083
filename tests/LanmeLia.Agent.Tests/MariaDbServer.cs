using System.Diagnostics;
using LanmeLia.Core.Models;

namespace LanmeLia.Agent.Tests;

/// <summary>
/// A throw-away MariaDB: its own data folder, a free loopback port and its own socket, with a
/// backup account "sb" and a small "shop" database.
/// </summary>
public sealed class MariaDbServer : IDisposable
{
    // The '#' would start a comment in an unquoted option-file value, so every backup shows
    // that mariabackup gets the password whole.
    public const string User = "sb", Password = "sb-test#pw";
    public int Port { get; } = AgentHost.FreePort();
    private readonly string _dir;
    private readonly Process _proc;

    public MariaDbServer(string dir)
    {
        _dir = dir;
        var data = Path.Combine(dir, "data");
        Directory.CreateDirectory(data);
        Run("mariadb-install-db", $"--no-defaults --datadir={data} --user=root --auth-root-authentication-method=socket --skip-test-db");
        _proc = Process.Start(new ProcessStartInfo("mariadbd",
            $"--no-defaults --datadir={data} --port={Port} --bind-address=127.0.0.1 --socket={dir}/sock --pid-file={dir}/pid --user=root --skip-log-bin --innodb-buffer-pool-size=32M")
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        _proc.ErrorDataReceived += (_, _) => { };
        _proc.BeginErrorReadLine();
        var sw = Stopwatch.StartNew();
        while (!File.Exists(Path.Combine(dir, "sock")))
        {
            if (_proc.HasExited || sw.Elapsed.TotalSeconds > 60) throw new Exception("mariadbd did not start");
            Thread.Sleep(200);
        }
        Sql($"CREATE USER '{User}'@'%' IDENTIFIED BY '{Password}'; CREATE USER '{User}'@'localhost' IDENTIFIED BY '{Password}';" +
            $"GRANT ALL ON *.* TO '{User}'@'%'; GRANT ALL ON *.* TO '{User}'@'localhost';" +
            "CREATE DATABASE shop; CREATE TABLE shop.orders (id INT PRIMARY KEY, what VARCHAR(40)) ENGINE=InnoDB;" +
            "INSERT INTO shop.orders VALUES (1,'tea'),(2,'rice');");
    }

    public DbConnectionInfo Info => new() { Host = "127.0.0.1", Port = Port, User = User };

    /// <summary>Runs SQL as root over the server's own socket.</summary>
    public void Sql(string sql) => Run("mariadb", $"--no-defaults --socket={_dir}/sock -uroot -e \"{sql}\"");

    private static void Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardError = true, RedirectStandardOutput = true })!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception($"{exe} failed: {err.Result}");
    }

    public void Dispose()
    {
        try { _proc.Kill(); _proc.WaitForExit(10000); } catch { }
    }
}
