/*
 * Builds a printable per-database protection report over the last N days from the runtime's
 * agents, their backup and restore history, and the audit log. Build fills the row, gap and audit
 * lists that the page renders. It runs once on initialization and again each time the day range
 * changes. Filtering against the shared From boundary keeps every count in the same window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using LanmeLia.Center.Services;
using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Components.Pages;

/// <summary>
/// A printable summary of what this Center did to protect the data, over a chosen period.
/// One page, no search: the page is the report, and the browser's Save as PDF is the export.
/// </summary>
[Route("/report")]
public partial class Report : LiveComponent
{
    [Inject] OffsiteService Offsite { get; set; } = null!;

    private int _days = 30;
    /// <summary>
    /// Setting the range rebuilds at once, so the bound control never shows rows computed for an
    /// older window.
    /// </summary>
    private int days { get => _days; set { _days = value; Build(); } }

    private record Row(string Agent, string Db, int Level, string Schedule,
        int Ok, int Failed, DateTime? Latest, int TestOk, int TestFailed,
        DateTime? Clean, int Offsite, int Flags);

    private readonly List<Row> rows = [];
    private readonly List<string> gaps = [];
    private readonly List<AuditEntry> audit = [];
    private bool auditIntact = true;

    /// <summary>
    /// Strips a trailing underscore plus eight digits from restored database names, so a
    /// verification copy named "sales_12345678" counts toward "sales".
    /// </summary>
    private static readonly Regex Dated = new(@"_\d{8}$", RegexOptions.Compiled);

    private OffsiteConfig O => Rt.Config.Offsite;
    private ProtectConfig P => Rt.Config.Protect;
    private int Mirrors => Rt.Config.MirrorPeers.Count(m => m.Confirmed);

    /// <summary>
    /// The window starts at local midnight, not the current time; with 30 days, everything from the
    /// start of the day 30 days ago is included.
    /// </summary>
    private DateTime From => DateTime.Now.Date.AddDays(-_days);

    private static string YesNo(bool b) => b ? L.T("Yes", "Có") : L.T("No", "Chưa");
    private static string Cls(bool b) => b ? "yes" : "no";

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Build();
    }

    private static string Sched(Schedule s)
        => s.Enabled
            ? s.IncrementalEveryMinutes > 0
                ? L.F("{0} + every {1} min", "{0} + mỗi {1} phút", s.FullAt, s.IncrementalEveryMinutes)
                : L.F("full {0}", "full {0}", s.FullAt)
            : L.T("paused", "đang tạm dừng");

    private void Build()
    {
        var from = From;
        rows.Clear();
        gaps.Clear();

        foreach (var a in Rt.Agents.OrderBy(x => x.Name))
        {
            // Databases in Skip mode and the "mysql" system database get no row and no gap
            // entries.
            foreach (var s in a.Plan.Scope.Where(x => x.Mode != DbMode.Skip
                         && !x.Name.Equals("mysql", StringComparison.OrdinalIgnoreCase)))
            {
                var chain = BackupChains.Of(s);
                var h = a.History.Where(x => x.Chain == chain && x.Time >= from).ToList();
                var t = a.RestoreHistory.Where(x => x.Verification && x.Time >= from
                             && Dated.Replace(x.Database, "").Equals(s.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                var sch = s.OwnSchedule ?? a.Plan.Schedule;

                // Latest searches the full history rather than the window, so it can predate From;
                // the other counts use only in-window entries.
                rows.Add(new Row(a.Name, s.Name, DataRisk.Level(a, s.Name), Sched(sch),
                    h.Count(x => x.Ok), h.Count(x => !x.Ok),
                    a.History.LastOrDefault(x => x.Chain == chain && x.Ok)?.Time,
                    t.Count(x => x.Ok), t.Count(x => !x.Ok),
                    Safeguards.LastClean(a, s.Name)?.Time,
                    h.Count(x => x.OffsiteOk), h.Count(x => x.Flag.Length > 0)));

                if (DataRisk.Level(a, s.Name) == 0)
                    gaps.Add(L.F("{0} · {1}: no risk level chosen yet", "{0} · {1}: chưa xếp cấp độ rủi ro", a.Name, s.Name));
                foreach (var w in DataRisk.Gaps(Rt.Config, a, s.Name))
                    gaps.Add(L.F("{0} · {1} (level {2}): {3}", "{0} · {1} (cấp {2}): {3}",
                        a.Name, s.Name, DataRisk.Level(a, s.Name), w));
            }
        }

        // The intact flag covers the whole tail read; only in-window entries are kept, capped at
        // the first 200 in returned order.
        var (all, intact) = Audit.Tail(100000);
        auditIntact = intact;
        audit.Clear();
        audit.AddRange(all.Where(e => e.Time >= from).Take(200));
    }
}
