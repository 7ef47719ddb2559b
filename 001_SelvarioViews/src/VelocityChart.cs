/*
 * Builds a velocity panel for a list of sprint bars and an optional average. The y-axis top is the
 * largest committed, completed or average figure, rounded up to a multiple of 10 and never below
 * 10. A legend for completed, committed and, when given, the average sits above a Plot, and
 * RoleHome.VelocityPlot does the drawing from the bars, ticks and average.
 */
using Microsoft.UI.Xaml.Controls;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>Points committed and completed per sprint, with the average.</summary>
public sealed class VelocityChart : Grid
{
    public sealed record Bar(string Label, int Committed, int Completed, bool Active = false);
    public VelocityChart(List<Bar> bars, double? average)
    {
        double max = Math.Max(Math.Max(0, average ?? 0), bars.Count == 0 ? 0 : bars.Max(i => Math.Max(i.Committed, i.Completed)));
        // Rounds up to the next ten, so a top figure of 37 gives 40 and 40 stays 40, while an
        // empty list with no average gives 10.
        var yMax = Math.Max(10, (int)(Math.Ceiling(max / 10d) * 10));
        var ticks = Enumerable.Range(0, yMax / 10 + 1).Select(i => i * 10).ToList();
        // Past six ticks only every other one is kept: a top of 80 gives nine ticks (0 to 80), and
        // 0, 20, 40, 60 and 80 remain.
        var used = ticks.Count <= 6 ? ticks : ticks.Where((_, i) => i % 2 == 0).ToList();
        var legend = new Flex(16, 4,
            Ui.HStack(6, Ui.H(Ui.W(Ui.Box(null, T.BrandText, 2, null, 1), 10), 10), Ui.Text("Completed", 12, T.Text2)),
            Ui.HStack(6, Ui.H(Ui.W(Ui.Box(null, null, 2, T.LineStrong, 1), 10), 10), Ui.Text("Committed", 12, T.Text2)),
            average is { } a ? RoleHome.LegendLine(T.Muted, "Average of the last 3 · " + HomeData.Number(a) + " pts", true) : null!);
        // RoleHome's VelocityPlot draws the bars, the ticks and the average, and the hover figures.
        var plot = new RoleHome.VelocityPlot { yMax = yMax, items = bars, ticks = used, avg = average };
        Children.Add(Ui.VStack(8, legend, new Plot(176, plot.Draw, plot.DrawHover)));
    }
}
