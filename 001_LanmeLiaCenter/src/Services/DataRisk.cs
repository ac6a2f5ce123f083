using LanmeLia.Core.Models;
using LanmeLia.Core.Services;

namespace LanmeLia.Center.Services;

/// <summary>
/// The data-risk tier of a database — how exposed a leak, deletion or wrong alteration would leave
/// the customer. Ordinary backups record *that* data existed; under personal-data law the level decides
/// what protection is required and what has to be reported.
/// </summary>
public static class DataRisk
{
    /// <summary>The level from which the law wants real measures, not just good practice.</summary>
    public const int Strict = 3;

    /// <summary>
    /// A database with no entry is level 0. Stored values are clamped to 0–5, so 9 reads as 5.
    /// </summary>
    public static int Level(AgentRecord a, string db) =>
        a.RiskLevels.TryGetValue(db, out var l) ? Math.Clamp(l, 0, 5) : 0;

    /// <summary>
    /// Levels 4 and 5 share the last arm.
    /// </summary>
    public static string Name(int level) => level switch
    {
        0 => L.T("not classified", "chưa xếp cấp"),
        1 or 2 => L.F("level {0} · self-protected", "cấp {0} · tự bảo vệ", level),
        3 => L.T("level 3 · impact assessment, audit", "cấp 3 · đánh giá tác động, kiểm toán"),
        _ => L.F("level {0} · audit and report to the authority", "cấp {0} · kiểm toán và báo cáo cơ quan chuyên trách", level)
    };

    /// <summary>Things a customer with a high-level database should be told about — never blocked.</summary>
    public static List<string> Gaps(CenterConfig cfg, AgentRecord a, string db)
    {
        var gaps = new List<string>();
        int lvl = Level(a, db);
        // Below Strict the list is always empty.
        if (lvl < Strict) return gaps;

        if (!cfg.Verify.Enabled)
            gaps.Add(L.T("the daily restore test is off", "khôi phục thử hằng ngày đang tắt"));
        // A confirmed mirror peer counts as the second copy when off-site is off. Immutability is
        // checked only when off-site is on.
        if (!cfg.Offsite.Enabled && !cfg.MirrorPeers.Any(m => m.Confirmed))
            gaps.Add(L.T("there is no second copy outside this Center", "chưa có bản sao thứ hai ngoài máy Center này"));
        else if (cfg.Offsite.Enabled && !cfg.Offsite.Immutable)
            gaps.Add(L.T("the off-site store still allows deletes", "kho ngoài vẫn cho xoá"));
        // Level 5 gets its own wording, and levels 3 and 4 share the other.
        if (cfg.Offsite.CrossBorder)
            gaps.Add(lvl >= 5
                ? L.T("its backups are copied to a store outside Vietnam — some level 5 data may not leave the country", "bản backup đang được chép ra kho ngoài Việt Nam — một số dữ liệu cấp 5 không được chuyển ra nước ngoài")
                : L.T("its backups are copied to a store outside Vietnam — from level 3 the law asks for an impact assessment first", "bản backup đang được chép ra kho ngoài Việt Nam — từ cấp 3 luật yêu cầu đánh giá tác động trước"));
        // A missing recovery kit is reported only while off-site copies are enabled.
        if (cfg.Protect.KitExportedAt == null && cfg.Offsite.Enabled)
            gaps.Add(L.T("no recovery kit has been created", "chưa tạo bộ khôi phục khoá"));
        return gaps;
    }

    /// <summary>Customers that have something above level 2 and have turned cross-border copies on.</summary>
    public static List<string> CrossBorderDbs(CenterRuntime rt)
    {
        // With cross-border off, the list is empty even when high-level databases exist.
        if (!rt.Config.Offsite.CrossBorder) return new List<string>();
        // Scopes with DbMode.Skip are skipped. Entries read "agent · database".
        return rt.Agents.SelectMany(a => a.Plan.Scope
                .Where(s => s.Mode != DbMode.Skip && Level(a, s.Name) >= Strict)
                .Select(s => $"{a.Name} · {s.Name}"))
            .ToList();
    }
}
