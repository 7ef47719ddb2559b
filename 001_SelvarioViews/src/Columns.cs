/*
 * Places children in rows: at widths of at least `from`, each row holds one child per share,
 * splitting the width left after spacing in proportion to the shares; narrower, each child gets a
 * full-width row of its own. Measure lays out the frames and records the width it used. Arrange
 * reuses those frames unless its width differs by more than half a pixel.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Selvario.Views;

/// <summary>Children side by side with proportional shares from a given width on, one per row below it. Children past
/// the share count wrap into further rows; with <see cref="Stretch"/> every child in a row takes the row's height.</summary>
public sealed class Columns : Panel
{
    public Columns(double from, double[] shares, params UIElement[] children)
    {
        this.from = from;
        this.shares = shares;
        foreach (var c in children) if (c is not null) Children.Add(c);
    }

    public double Spacing { get; set; } = 20;
    public bool Stretch { get; set; } = true;
    readonly double from;
    readonly double[] shares;

    Rect[] Lay(double width)
    {
        // With an empty share array, n is still 1, so every child gets its own row.
        int n = width >= from ? Math.Max(1, shares.Length) : 1;
        double free = Math.Max(0, width - Spacing * (n - 1));
        // Example: width 620, Spacing 20, shares {1, 2}: free is 600, so the columns are 200 and
        // 400.
        var each = n == 1 ? new[] { width } : shares.Select(s => free * s / shares.Sum()).ToArray();
        var frames = new Rect[Children.Count];
        double y = 0;
        for (int start = 0; start < Children.Count; start += n)
        {
            double x = 0, tallest = 0;
            for (int k = 0; k < n && start + k < Children.Count; k++)
            {
                var c = Children[start + k];
                c.Measure(new Size(each[k], double.PositiveInfinity));
                frames[start + k] = new Rect(x, y, each[k], c.DesiredSize.Height);
                tallest = Math.Max(tallest, c.DesiredSize.Height);
                x += each[k] + Spacing;
            }
            if (Stretch) for (int k = 0; k < n && start + k < Children.Count; k++) frames[start + k].Height = tallest;
            y += tallest + Spacing;
        }
        laid = width;
        return frames;
    }

    Rect[] frames = Array.Empty<Rect>();
    double laid = -1;

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width falls back to `from`, which selects the multi-column layout.
        var w = double.IsInfinity(available.Width) ? from : available.Width;
        frames = Lay(w);
        return new Size(w, frames.Length == 0 ? 0 : frames.Max(f => f.Bottom));
    }

    protected override Size ArrangeOverride(Size final)
    {
        if (Math.Abs(final.Width - laid) > .5) frames = Lay(final.Width);
        for (int i = 0; i < Children.Count; i++) Children[i].Arrange(frames[i]);
        return final;
    }
}
