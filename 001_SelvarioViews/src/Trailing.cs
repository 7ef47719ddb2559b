using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Selvario.Views;

/// <summary>A trailing action that sits in the gap next to a content block instead of below it. The trailing child
/// keeps its natural size at the right edge, and the main content takes the rest. Where that would leave the content
/// narrower than <see cref="MinMain"/>, the trailing child drops below the content, which keeps the full width.</summary>
public sealed class Trailing : Panel
{
    public Trailing(UIElement main, UIElement end)
    {
        Children.Add(main);
        Children.Add(end);
    }

    /// <summary>How far in from the left the stacked trailing child sits.</summary>
    public double Indent { get; set; }

    /// <summary>The gap when they sit side by side.</summary>
    public double Spacing { get; set; } = 12;

    /// <summary>The narrowest the main content may be and still be beside the child. Below it, stacked instead.</summary>
    public double MinMain { get; set; } = 200;

    /// <summary>How both children sit on the row when side by side. The stacked form ignores it.</summary>
    public VerticalAlignment Align { get; set; } = VerticalAlignment.Center;

    /// <summary>Space between the content and the stacked child.</summary>
    public double Below { get; set; } = 6;

    /// <summary>Whether last measure went the side-by-side way — the arrange repeats the measure's decision instead of
    /// asking again.</summary>
    bool side;

    protected override Size MeasureOverride(Size available)
    {
        var main = Children[0];
        var end = Children[1];
        // The trailing child is measured at natural size first, as its width decides the layout.
        end.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var e = end.DesiredSize;
        if (double.IsInfinity(available.Width))
        {
            // Unbounded: both sit side by side at their natural sizes.
            main.Measure(available);
            side = true;
            return new Size(main.DesiredSize.Width + Spacing + e.Width, Math.Max(main.DesiredSize.Height, e.Height));
        }
        // With 400 available, a 100-wide child and spacing 12, the content gets 288, which meets
        // the default minimum of 200.
        double need = available.Width - e.Width - Spacing;
        side = need >= MinMain;
        if (side)
        {
            main.Measure(new Size(need, double.PositiveInfinity));
            return new Size(available.Width, Math.Max(main.DesiredSize.Height, e.Height));
        }
        // Stacked: the content keeps the full width, and the child gets what is left after the indent.
        main.Measure(new Size(available.Width, double.PositiveInfinity));
        // Measured again so a wrapping trailing child fits beside the indent.
        end.Measure(new Size(available.Width - Indent, double.PositiveInfinity));
        return new Size(available.Width, main.DesiredSize.Height + Below + end.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var main = Children[0];
        var end = Children[1];
        var m = main.DesiredSize;
        var e = end.DesiredSize;
        // Follows the measure's decision, even if the arranged width differs.
        if (side)
        {
            var row = Math.Max(m.Height, e.Height);
            double Y(double h) => Align == VerticalAlignment.Top ? 0 : Align == VerticalAlignment.Bottom ? row - h : (row - h) / 2;
            // The content gets the arranged width minus the child and gap, never less than zero.
            main.Arrange(new Rect(0, Y(m.Height), Math.Max(0, final.Width - e.Width - Spacing), m.Height));
            end.Arrange(new Rect(final.Width - e.Width, Y(e.Height), e.Width, e.Height));
        }
        else
        {
            main.Arrange(new Rect(0, 0, final.Width, m.Height));
            end.Arrange(new Rect(Indent, m.Height + Below, Math.Min(e.Width, Math.Max(0, final.Width - Indent)), e.Height));
        }
        return final;
    }
}
