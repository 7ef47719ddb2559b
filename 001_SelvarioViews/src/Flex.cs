using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Selvario.Views;

/// <summary>A wrapping row with growable children. Children are placed at their natural width (or their basis, capped
/// at the row's width) and wrap to a new row when the next one doesn't fit; each child may be an <see cref="Item"/>
/// carrying its flex factors. A row's leftover width goes to its growing children, and whatever remains after that is
/// put before a pushed child. Each child is centered vertically on its row.</summary>
public sealed class Flex : Panel
{
    public sealed class Item : Grid
    {
        public double Grow { get; set; }
        public double? Basis { get; set; }
        public bool Pushed { get; set; }
    }

    /// <summary>
    /// A child that is already an Item is reused, so Grow and Push can be chained on one wrapper.
    /// </summary>
    static Item Wrap(UIElement e) => e as Item ?? new Item { Children = { e } };

    public static Item Grow(UIElement e, double grow, double? basis = null)
    {
        var i = Wrap(e);
        i.Grow = grow;
        i.Basis = basis;
        return i;
    }

    public static Item Push(UIElement e)
    {
        var i = Wrap(e);
        i.Pushed = true;
        return i;
    }

    static (double Grow, double? Basis, bool Pushed) Of(UIElement e) => e is Item i ? (i.Grow, i.Basis, i.Pushed) : (0, null, false);

    public double H { get; set; }
    public double V { get; set; }

    public Flex(double h, double v, params UIElement[] children)
    {
        H = h;
        V = v;
        foreach (var c in children) if (c is not null) Children.Add(c);
    }

    /// <summary>Each child's frame, given `width`. Grow shares a row's leftover width in proportion; a child whose
    /// Grow is 0 (the default) keeps its natural width.</summary>
    Rect[] Lay(double width)
    {
        int n = Children.Count;
        var needs = new double[n];
        for (int i = 0; i < n; i++)
        {
            // A basis replaces measuring; both it and a natural width are capped at the row width
            // so one wide child still fits a row alone.
            if (Of(Children[i]).Basis is double b) needs[i] = Math.Min(b, width);
            else { Children[i].Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); needs[i] = Math.Min(Children[i].DesiredSize.Width, width); }
        }
        var rows = new List<List<int>>();
        var row = new List<int>();
        double run = 0;
        for (int i = 0; i < n; i++)
        {
            // The first child of a row is always placed, however wide; the .5 tolerance keeps
            // rounding from wrapping a child that just fits.
            if (row.Count > 0 && run + H + needs[i] > width + .5) { rows.Add(row); row = []; run = 0; }
            run += (row.Count == 0 ? 0 : H) + needs[i];
            row.Add(i);
        }
        if (row.Count > 0) rows.Add(row);
        var frames = new Rect[n];
        double y = 0;
        foreach (var line in rows)
        {
            double wanted = line.Sum(i => needs[i]) + H * (line.Count - 1);
            double grow = line.Sum(i => Of(Children[i]).Grow);
            // Leftover is shared by Grow: with 60 left and Grow 1 and 2, the children gain 20 and
            // 40. Skipped when width is infinite, as there is no leftover.
            if (grow > 0 && !double.IsInfinity(width)) foreach (int i in line) needs[i] += Math.Max(0, width - wanted) * Of(Children[i]).Grow / grow;
            wanted = line.Sum(i => needs[i]) + H * (line.Count - 1);
            // Children are re-measured at their final widths so wrapping text reports its true
            // height.
            var tall = line.Select(i => { Children[i].Measure(new Size(needs[i], double.PositiveInfinity));
                return Children[i].DesiredSize.Height; }).ToList();
            double hh = tall.Count == 0 ? 0 : tall.Max();
            // Only the first pushed child in a row gets the remaining space; after growth there is
            // none left unless no child grows.
            int grown = line.FindIndex(i => Of(Children[i]).Pushed);
            double x = 0;
            for (int k = 0; k < line.Count; k++)
            {
                if (k == grown && !double.IsInfinity(width)) x += Math.Max(0, width - wanted);
                frames[line[k]] = new Rect(x, y + (hh - tall[k]) / 2, needs[line[k]], tall[k]);
                x += needs[line[k]] + H;
            }
            y += hh + V;
        }
        // Records the width laid for, so the arrange can tell whether these frames still hold.
        laid = width;
        return frames;
    }

    Rect[] frames = Array.Empty<Rect>();
    double laid = -1;

    protected override Size MeasureOverride(Size available)
    {
        frames = Lay(available.Width);
        double w = frames.Length == 0 ? 0 : frames.Max(f => f.Right), h = frames.Length == 0 ? 0 : frames.Max(f => f.Bottom);
        // Unbounded, it reports the width it used; bounded, it never reports more than it was
        // given.
        return new Size(double.IsInfinity(available.Width) ? w : Math.Min(available.Width, Math.Max(w, 0)), h);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Arranged at another width than the last layout: the frames are stale.
        if (Math.Abs(final.Width - laid) > .5) frames = Lay(final.Width);
        for (int i = 0; i < Children.Count && i < frames.Length; i++) Children[i].Arrange(frames[i]);
        return final;
    }
}
