using System.Diagnostics;
using System.Text.RegularExpressions;
using LanmeLia.Core.Services;

namespace LanmeLia.Core.Tests;

[Collection("core")]
public class BackupToolTests(DataFixture fx)
{
    /// <summary>
    /// MajorMinor keeps the first two dotted parts. A string without them comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("10.11.19-MariaDB-0+deb12u1", "10.11")]
    [InlineData("unknown", "unknown")]
    public void MajorMinor(string version, string want) => Assert.Equal(want, BackupTool.MajorMinor(version));

    [Theory]
    [InlineData("mariadb_backup_checkpoints")]
    [InlineData("xtrabackup_checkpoints")]
    public void ReadCheckpointReadsTheFileMariabackupLeaves(string name)
    {
        var dir = fx.NewDir("ckpt");
        File.WriteAllText(Path.Combine(dir, name),
            "backup_type = full-backuped\nfrom_lsn = 0\nto_lsn = 12345\nlast_lsn = 12354\nrecover_binlog_info = 0\n");

        Assert.Equal("12345", BackupTool.ReadCheckpoint(dir, "to_lsn"));
        Assert.Equal("full-backuped", BackupTool.ReadCheckpoint(dir, "backup_type"));
        // "lsn" only appears as the end of other keys, so null shows that the whole key has to
        // match.
        Assert.Null(BackupTool.ReadCheckpoint(dir, "lsn"));
    }

    [Fact]
    public void FindPicksTheInstalledToolOfTheServersVersion()
    {
        const string installed = "/usr/bin/mariadb-backup";
        // Where the tool is not installed, the test returns and counts as passed.
        if (!File.Exists(installed)) return;   // only where the Debian package is installed
        using var p = Process.Start(new ProcessStartInfo(installed, "--version") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        // The server version is built from the installed tool's own version, so Find should pick
        // that tool.
        var server = Regex.Match(text, @"\d+\.\d+\.\d+").Value + "-MariaDB-log";

        var tool = BackupTool.Find(server, null);
        Assert.NotNull(tool);
        Assert.True(BackupTool.IsBackupToolName(tool));
        Assert.Null(BackupTool.Find("99.1.2-MariaDB", null));
        // An unknown server version gives null unless a path is given. The spaces show that the
        // given path is trimmed.
        Assert.Equal(installed, BackupTool.Find("99.1.2-MariaDB", " " + installed + " "));
    }

    [Theory]
    [InlineData("echo '[00] completed OK!' >&2", 0, true)]
    [InlineData("echo 'completed OK!'; exit 3", 3, false)]
    [InlineData("echo done", 0, false)]
    public async Task RunAsyncNeedsExitZeroAndCompletedOk(string script, int exit, bool ok)
    {
        var lines = new List<string>();
        var r = await BackupTool.RunAsync("/bin/sh", new[] { "-c", script }, lines.Add, CancellationToken.None);

        Assert.Equal((exit, ok), (r.ExitCode, r.CompletedOk));
        // Each output line goes to the callback. LastLine is the last of them.
        Assert.Equal(r.LastLine, lines.Single());
    }
}
