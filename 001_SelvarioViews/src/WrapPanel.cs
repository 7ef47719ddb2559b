/*
 * Places children left to right, starting a new line when the next one would run past the width.
 * Measure and arrange each walk the children with the same running x, y and line height.
 */
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Selvario.Views;

public sealed class WrapPanel : Panel
{
    public double Spacing { get; set; } = 6;

    /// Between lines apart from along them. Negative uses Spacing for both.
    public double LineSpacing { get; set; } = -1;

    protected override Size MeasureOverride(Size available)
    {
        double x = 0, y = 0, line = 0, width = 0;
        // Despite its name, this is the vertical gap added between lines.
        var column = LineSpacing < 0 ? Spacing : LineSpacing;
        foreach (UIElement c in Children)
        {
            // Unbounded height lets each child report its natural height.
            c.Measure(new Size(available.Width, double.PositiveInfinity));
            var s = c.DesiredSize;
            // The x > 0 check keeps an over-wide first child on the current line instead of
            // leaving an empty line above it.
            if (x > 0 && x + s.Width > available.Width)
            {
                x = 0; y += line + column; line = 0;
            }
            x += s.Width + Spacing;
            line = Math.Max(line, s.Height);
            // The trailing Spacing is left out: children 40 and 50 wide with Spacing 6 give x 102
            // but width 96.
            width = Math.Max(width, x - Spacing);
        }
        // With unbounded width the widest line is returned; otherwise it is capped at what was
        // offered.
        return new Size(double.IsInfinity(available.Width) ? width : Math.Min(width, available.Width), y + line);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double x = 0, y = 0, line = 0;
        var column = LineSpacing < 0 ? Spacing : LineSpacing;
        foreach (UIElement c in Children)
        {
            var s = c.DesiredSize;

            // A child wider than the whole panel is narrowed to it, so it
            // doesn't push everything beside it out too.
            var w = Math.Min(s.Width, final.Width);
            if (x > 0 && x + w > final.Width) { x = 0; y += line + column; line = 0; }
            c.Arrange(new Rect(x, y, w, s.Height));
            x += w + Spacing;
            line = Math.Max(line, s.Height);
        }
        return final;
    }
}
