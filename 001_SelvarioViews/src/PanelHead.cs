using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Selvario.Views;

/// <summary>A panel's head: a title, an optional hint and an optional action, which stay side by side while they fit.
/// With less room the action stays beside the title and the hint goes beneath; with less still, everything stacks.
/// Width-only: it never calls back into its panel.</summary>
public sealed class PanelHead : Panel
{
    public PanelHead(TextBlock title, TextBlock hint, UIElement action)
    {
        this.title = title;
        this.hint = hint;
        this.action = action;
        Children.Add(title);
        if (hint != null) Children.Add(hint);
        if (action != null) Children.Add(action);
    }

    readonly TextBlock title, hint;
    readonly UIElement action;

    /// <summary>What the last measure decided, so the arrange lays out exactly that. 0: title, hint and action in a
    /// row. 1: title and action in a row, the hint beneath. 2: title, hint and action each on their own row.</summary>
    int mode;

    protected override Size MeasureOverride(Size available)
    {
        // Every child is first measured unbounded, giving the natural one-line widths the mode
        // decision compares.
        foreach (UIElement c in Children) c.Measure(Free);
        double t = title.DesiredSize.Width,
               h = hint == null ? 0 : hint.DesiredSize.Width,
               a = action == null ? 0 : action.DesiredSize.Width,
               row = action == null ? 0 : action.DesiredSize.Height,
               // An unbounded available width (row measured in an infinite-width parent chain) must not poison the mode
               // decision with NaN comparisons — treat it as unconstrained, which picks the one-row layout below.
               width = double.IsInfinity(available.Width) ? t + 8 + h + 16 + a : available.Width;
        // Gaps are 8 between title and hint and 16 before the action. Title 100, hint 120, action
        // 80 needs 100+8+120+16+80 = 324 for one row.
        if (t + (hint == null ? 0 : 8 + h) + (action == null ? 0 : 16 + a) <= width)
        {
            mode = 0;
            // Modes 0 and 1 claim the full available width so the action can sit at the right
            // edge.
            return new Size(width, Math.Max(Math.Max(title.DesiredSize.Height, hint == null ? 0 : hint.DesiredSize.Height), row));
        }
        // Same example: from 196 wide up to 323, mode 1 keeps title and action on one row.
        if (t + 16 + a <= width)
        {
            mode = 1;
            // The hint wraps to the head's width.
            hint?.Measure(new Size(width, double.PositiveInfinity));
            // The 2 is the gap above the hint; the arrange uses the same gap.
            return new Size(width, Math.Max(title.DesiredSize.Height, row) + (hint == null ? 0 : 2 + hint.DesiredSize.Height));
        }
        mode = 2;
        // Only in mode 2 does the title wrap; in the other modes it keeps its single-line width.
        title.Measure(new Size(width, double.PositiveInfinity));
        hint?.Measure(new Size(width, double.PositiveInfinity));
        // The 6 is the gap above the action, matched in the arrange.
        return new Size(width, title.DesiredSize.Height + (hint == null ? 0 : 2 + hint.DesiredSize.Height) + (action == null ? 0 : 6 + row));
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Desired sizes from the last measure, which for a wrapped hint or title reflect the width
        // it was given.
        Size T = title.DesiredSize,
             A = action?.DesiredSize ?? default,
             H = hint?.DesiredSize ?? default;
        switch (mode)
        {
            case 0:
            {
                double height = final.Height;
                title.Arrange(new Rect(0, (height - T.Height) / 2, T.Width, T.Height));
                // The hint is clipped to what is left after the title, never less than zero wide.
                hint?.Arrange(new Rect(T.Width + 8, (height - H.Height) / 2, Math.Min(H.Width, Math.Max(0, final.Width - T.Width - 8)), H.Height));
                action?.Arrange(new Rect(final.Width - A.Width, (height - A.Height) / 2, A.Width, A.Height));
                break;
            }
            case 1:
            {
                // Title and action share the first row, each centered on it; the hint sits beneath.
                double row = Math.Max(T.Height, A.Height);
                title.Arrange(new Rect(0, (row - T.Height) / 2, T.Width, T.Height));
                action?.Arrange(new Rect(final.Width - A.Width, (row - A.Height) / 2, A.Width, A.Height));
                hint?.Arrange(new Rect(0, row + 2, final.Width, H.Height));
                break;
            }
            default:
            {
                title.Arrange(new Rect(0, 0, final.Width, T.Height));
                double y = T.Height;
                if (hint != null) { hint.Arrange(new Rect(0, y + 2, final.Width, H.Height)); y += 2 + H.Height; }
                // The action is capped at the head's width so it cannot overflow when stacked.
                action?.Arrange(new Rect(0, y + 6, Math.Min(A.Width, final.Width), A.Height));
                break;
            }
        }
        return final;
    }

    static readonly Size Free = new(double.PositiveInfinity, double.PositiveInfinity);
}
