using LanmeLia.Core.Files;
using LanmeLia.Core.Models;

namespace LanmeLia.Agent.Services;

/// <summary>
/// The file-copy worker as far as the rest of the Agent uses it today: the status the Center sees
/// and the count of running jobs. Running the folder sets and subscriptions comes with the
/// folder-copy and restore-and-sync work, together with the pages that drive them.
/// </summary>
public class FileService : BackgroundService
{
    private readonly AgentRuntime _rt;

    public FileService(AgentRuntime rt)
    {
        _rt = rt;
        rt.Files = this;
    }

    /// <summary>Keys (set id, subscription id or "restore") of the jobs running now; none yet, as
    /// no job is run here.</summary>
    public IReadOnlyCollection<string> RunningJobs => [];

    protected override Task ExecuteAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>The file-copy part of the status sent to the Center: the configured sets and
    /// subscriptions, and the signed-in account.</summary>
    public void FillStatus(AgentStatus s)
    {
        var cfg = _rt.Config;
        s.FileSets = cfg.FileSets.Select(f => new FileSetSummary
        {
            Id = f.Id, Name = f.Name, Enabled = f.Enabled, IntervalMinutes = f.IntervalMinutes,
            SourcePath = f.SourcePath, StoreLabel = f.Store.Label,
        }).ToList();
        s.FileSyncs = cfg.FileSubscriptions.Select(f => new FileSyncSummary
        {
            SetName = f.SetName, TargetPath = f.TargetPath,
        }).ToList();
        s.FilesAccount = cfg.CloudEmail;
    }
}
