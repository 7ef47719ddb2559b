using Microsoft.UI.Xaml.Controls;

namespace Selvario.Views;

/// <summary>Points committed and completed per sprint, with the average.</summary>
public sealed class VelocityChart : Grid
{
    public sealed record Bar(string Label, int Committed, int Completed, bool Active = false);
    public VelocityChart(List<Bar> bars, double? average) => throw new NotImplementedException();
}
