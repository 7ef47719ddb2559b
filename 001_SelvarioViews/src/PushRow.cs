using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Selvario.Views;

/// <summary>
/// A row with its first child anchored at the left and its second at the right; below the width the pair
/// would need to sit on one line, the second wraps beneath the first at the right edge.
/// </summary>
public sealed class PushRow : Panel
{
    public PushRow(UIElement first, UIElement second)
    {
        Children.Add(first);
        Children.Add(second);
    }

    /// <summary>Room between the two children on one line.</summary>
    public double Spacing { get; set; } = 12;

    /// <summary>Room between the two rows when it has to break.</summary>
    public double LineSpacing { get; set; } = 8;

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        // Children are measured with unbounded height since the panel decides itself whether they
        // share a line or stack.
        foreach (var child in Children) child.Measure(new(available.Width, double.PositiveInfinity));
        var a = Children[0].DesiredSize;
        var b = Children[1].DesiredSize;
        // Under infinite width the panel asks for exactly the one-line width, so Fits then
        // succeeds and the pair stays on one line.
        var width = double.IsInfinity(available.Width) ? a.Width + Spacing + b.Width : available.Width;
        // With children 100 and 80 wide and Spacing 12, the pair needs 192; below that the heights
        // add up with LineSpacing between.
        return Fits(width) ? new(width, Math.Max(a.Height, b.Height)) : new(width, a.Height + LineSpacing + b.Height);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        var a = Children[0].DesiredSize;
        var b = Children[1].DesiredSize;
        if (Fits(final.Width))
        {
            var height = Math.Max(a.Height, b.Height);
            // On one line each child is centred vertically within the taller child's height.
            Children[0].Arrange(new(0, (height - a.Height) / 2, a.Width, a.Height));
            Children[1].Arrange(new(final.Width - b.Width, (height - b.Height) / 2, b.Width, b.Height));
        }
        else
        {
            Children[0].Arrange(new(0, 0, Math.Min(a.Width, final.Width), a.Height));
            // When wrapped, widths are capped to the final width and the second child never starts
            // left of zero, so an oversized child is clipped rather than pushed off the left.
            Children[1].Arrange(new(Math.Max(0, final.Width - b.Width), a.Height + LineSpacing, Math.Min(b.Width, final.Width), b.Height));
        }
        return final;
    }

    bool Fits(double width) => Children[0].DesiredSize.Width + Spacing + Children[1].DesiredSize.Width <= width;
}
