using System.Runtime.CompilerServices;

using Microsoft.AspNetCore.Components;

namespace LanmeLia.Center.Components.Ui;

/// <summary>Chart data shapes.</summary>
public record ChartSlice(string Label, double Value, string Color);
public record ChartBar(string Label, double A, double B, int Errors = 0);
public record ChartPoint(DateTime X, double Y);
public record StageStep(string Title, string Sub);

public static class ChartMath
{
    /// <summary>A value rounded up to the nearest "nice" number (1/2/5 x 10^n), for tidy axis ceilings.</summary>
    public static double Nice(double v)
    {
        // Zero, negative, NaN and infinite input all give 1; the negated comparison is what
        // catches NaN.
        if (!(v > 0) || !double.IsFinite(v)) return 1;
        var pow = Math.Pow(10, Math.Floor(Math.Log10(v)));
        var f = v / pow;
        // Example: 340 gives pow 100 and f 3.4, so 500; exactly 200 stays 200.
        return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 2.5 ? 2.5 : f <= 5 ? 5 : 10) * pow;
    }

    /// <summary>The 8-colour chart palette.</summary>
    public static readonly string[] Palette =
        ["#12355B", "#60A5FA", "#F59E0B", "#15803D", "#7C3AED", "#DB2777", "#0891B2", "#94A3B8"];
}
