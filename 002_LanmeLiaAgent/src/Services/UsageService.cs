using System.Globalization;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Services;

/// <summary>
/// Keeps this Agent's daily usage counters and recent errors (<see cref="UsageState"/>) in the data
/// folder, and the usage register (e-mail + consent) that <see cref="AgentConfig.FreeCopyAllowed"/>
/// reads. Nothing here is sent anywhere.
/// </summary>
public class UsageService : BackgroundService
{
    public static string StatePath => DataPaths.File("agent.usage.json");
    /// <summary>Days older than this are dropped when a new day is started.</summary>
    public const int KeepDays = 90;
    public const int KeepErrors = 50;

    private readonly AgentRuntime _rt;
    private readonly object _gate = new();
    public UsageState State { get; }

    public UsageService(AgentRuntime rt)
    {
        _rt = rt;
        State = JsonStore.Load<UsageState>(StatePath);
        rt.Usage = this;
    }

    // Counters are written as they change, so there is no loop to run.
    protected override Task ExecuteAsync(CancellationToken ct) => Task.CompletedTask;

    public void RecordRun(long files, long bytes)
    {
        lock (_gate)
        {
            var d = Today();
            d.Runs++; d.Files += files; d.Bytes += bytes;
            Save();
        }
    }

    public void RecordError(string area, Exception ex)
    {
        lock (_gate)
        {
            Today().Errors++;
            State.Errors.Add(new UsageError
            {
                Area = area, Type = ex.GetType().Name,
                Message = AppLog.Clean(ex.Message, 500), Stack = AppLog.Clean(ex.StackTrace, 2000),
            });
            // The oldest go first, so the list always holds the latest errors.
            if (State.Errors.Count > KeepErrors) State.Errors.RemoveRange(0, State.Errors.Count - KeepErrors);
            Save();
        }
    }

    /// <summary>Puts the e-mail in the usage register with the time of consent; a blank e-mail
    /// clears the register.</summary>
    public void Register(string email)
    {
        email = email.Trim();
        _rt.Config.UsageEmail = email;
        _rt.Config.UsageConsentAt = email.Length > 0 ? DateTime.UtcNow : null;
        _rt.SaveConfig();
        AppLog.Info(email.Length > 0
            ? L.F("Usage register: {0}", "Đăng ký sử dụng: {0}", email)
            : L.T("Usage register cleared", "Đã xoá đăng ký sử dụng"), "usage");
    }

    /// <summary>Today's entry (UTC day, as the error times), created on first use.</summary>
    private UsageDay Today()
    {
        var key = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (State.Days.TryGetValue(key, out var d)) return d;
        // The keys sort as dates, so a plain string compare finds the days to drop.
        var cut = DateTime.UtcNow.AddDays(-KeepDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        foreach (var old in State.Days.Keys.Where(k => string.CompareOrdinal(k, cut) < 0).ToList()) State.Days.Remove(old);
        return State.Days[key] = new UsageDay();
    }

    private void Save() => JsonStore.Save(StatePath, State);
}
