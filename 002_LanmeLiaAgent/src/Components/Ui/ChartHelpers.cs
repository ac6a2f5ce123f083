using LanmeLia.Agent.Services;

namespace LanmeLia.Agent.Components.Ui;

/// <summary>
/// One bar group of a bar chart: a label, up to two stacked values (<paramref name="A"/> at the bottom,
/// <paramref name="B"/> above it) and an optional failure count.
/// </summary>
public record ChartBar(string Label, double A, double B, int Errors = 0);

/// <summary>One point of a line chart.</summary>
public record ChartPoint(DateTime X, double Y);

/// <summary>
/// One stage of a multi-step process (e.g. a backup: collect → upload → finalize).
/// <paramref name="Title"/> stays English on purpose (technical terms are not translated);
/// <paramref name="Sub"/> is the explanation and is translated at the call site.
/// </summary>
public record StageStep(string Title, string Sub);

public static class ChartMath
{
    /// <summary>Rounds <paramref name="v"/> up to a "nice" axis step: 1, 2, 2.5, 5 or 10 times a power of ten.</summary>
    public static double Nice(double v)
    {
        // Zero, negative, NaN and infinite inputs all yield 1 so the axis still gets a usable
        // step; !(v > 0) is what catches NaN.
        if (!(v > 0) || !double.IsFinite(v)) return 1;
        double m = Math.Pow(10, Math.Floor(Math.Log10(v)));
        double r = v / m;
        // r falls in [1, 10), e.g. 0.3 → m 0.1, r 3 → 5 × 0.1 = 0.5; a ratio of exactly 1 stays 1.
        return (r <= 1 ? 1 : r <= 2 ? 2 : r <= 2.5 ? 2.5 : r <= 5 ? 5 : 10) * m;
    }

    /// <summary>The colour palette used by the cards and charts — first entry is the brand colour.</summary>
    public static readonly string[] Palette = { "#12355B", "#60A5FA", "#F59E0B", "#15803D", "#7C3AED", "#DB2777", "#0891B2", "#94A3B8" };
}
