/*
 * Declares ChartSlice, a chart value with its label and colour string.
 */
namespace LanmeLia.Agent.Components.Ui;

public record ChartSlice(string Label, double Value, string Color);
