/*
 * Holds usage data: per-day counters, one record per error with its area, type, message and stack,
 * and a state object with both lists plus the last send time and result.
 */
using System.Text.Json.Serialization;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Agent.Services;

/// <summary>Daily usage counts and recorded errors.</summary>
public class UsageDay
{
    public int Runs { get; set; }
    public long Files { get; set; }
    public long Bytes { get; set; }
    public int Errors { get; set; }
}

public class UsageError
{
    /// <summary>
    /// Defaults to the UTC time the object is created, unless deserialization sets it.
    /// </summary>
    public DateTime At { get; set; } = DateTime.UtcNow;
    public string Area { get; set; } = "";
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
    public string Stack { get; set; } = "";
}

public class UsageState
{
    public Dictionary<string, UsageDay> Days { get; set; } = new();
    public List<UsageError> Errors { get; set; } = new();
    public DateTime? LastSentAt { get; set; }
    public string LastResult { get; set; } = "";
}
