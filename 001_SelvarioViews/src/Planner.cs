/*
 * Static helpers format numbers and plurals and build the headings, filter chips, cards,
 * disclosure toggles, small buttons and empty-state boxes these views share. Header falls back to
 * a plain heading and uses FitRow only when there is an action. FitRow is a two-child panel:
 * MeasureOverride decides whether the children fit side by side and stores that choice in a field,
 * and ArrangeOverride reads it, so the layout system's measure-then-arrange order is relied on.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Selvario.Core;

namespace Selvario.Views;

// Shared pieces of the backlog, story and sprint views: headings, chips, cards, small buttons.

internal static class Planner
{
    public const double Page = 28;

    /// <summary>
    /// At most one decimal with an invariant decimal point: 3.0 gives "3", 2.5 gives "2.5", 1.04
    /// gives "1".
    /// </summary>
    public static string Number(double n) => n.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Only exactly 1 takes the singular: 0 gives "0 stories".
    /// </summary>
    public static string Plural(int n, string one, string many) => $"{n} {(n == 1 ? one : many)}";

    public static FrameworkElement Heading(string title, string hint) => Ui.VStack(4,
        Ui.Spacing(Ui.Text(title, 22, T.Ink, Ui.Semibold), -0.3), Ui.Text(hint, 13, T.Muted, wrap: true));

    public static FrameworkElement Header(string title, string hint, UIElement? action) =>
        action is null ? Heading(title, hint) : new FitRow(Heading(title, hint), action);

    /// <summary>
    /// A non-null dot must be a SolidColorBrush or the cast throws. A null count hides the number,
    /// while 0 is shown. The selected chip gets no hover colour.
    /// </summary>
    public static FrameworkElement Chip(string title, Brush? dot, int? count, bool on, Action pick) => new Press(
        Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.HStack(6, dot is null ? null : Ui.Dot(6, (SolidColorBrush)dot),
            Ui.Text(title, 12, on ? T.Ink : T.Muted), count is int c ? Ui.Text($"{c}", 12, on ? T.Ink : T.Muted) : null)),
            on ? T.Active : null, 13, on ? T.LineStrong : T.Line), 10, 0), 26),
        pick, hover: on ? null : T.Hover, radius: 13);

    public static Border Card(params UIElement[] rows) => Ui.Box(Ui.VStack(0, rows), T.Panel, 12, T.Line);

    // A 20px quiet button that toggles its list in place (chevron right / chevron down).
    public static FrameworkElement Disclosure(bool open, Action toggle, string tip) => Ui.Tip(new Press(
        Ui.H(Ui.W(Ui.CenterV(Ui.CenterH(Ui.Icon(open ? "\uE70D" : "\uE76C", 10, T.Muted))), 20), 20), toggle,
        hover: T.Hover, radius: 4), tip);

    // lime hands over to the shared lime button.
    public static FrameworkElement SmallButton(string title, Action click, bool lime = false, bool quiet = false,
        bool enabled = true, string? tip = null, bool destructive = false)
    {
        // The lime path ignores quiet and destructive and is not left-aligned.
        if (lime) return Ui.Tip(Buttons.Lime(title, click, true, null, enabled), tip);
        // Destructive takes precedence over quiet for the text colour; quiet also drops the
        // border.
        var b = new Press(Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.Text(title, 12.5,
                destructive ? T.Red : quiet ? T.Muted : T.Ink, Ui.Medium)), null, 7, quiet ? null : T.LineStrong), 10, 0), 28),
            click, hover: T.Hover, radius: 7) { IsEnabled = enabled };
        // A disabled button is dimmed to 0.45, the same as the add row's button in the backlog.
        if (!enabled) b.Opacity = 0.45;
        return Ui.Left(Ui.Tip(b, tip));
    }

    public static FrameworkElement Empty(string text, double radius = 12, double pad = 28) =>
        Kit.Dashed(Ui.Pad(Ui.Text(text, 13, T.Muted, wrap: true), pad, pad), radius);

    /// <summary>May this member move stories on this board?</summary>
    public static bool CanMove(ProjectModel m, StoryMeta meta) =>
        Permissions.Can(m.Roles, new Act.MoveStory(m.IsMine(meta.Owner, App.Account.Me)));
}

/// <summary>
/// A two-child row that sits side by side when the width allows and stacks when it doesn't. The
/// second child keeps its desired size in the stacked case so the two rows do not stretch into the
/// same shape.
/// </summary>
internal sealed class FitRow : Microsoft.UI.Xaml.Controls.Panel
{
    /// <summary>
    /// The horizontal gap when the children sit side by side.
    /// </summary>
    public double Spacing { get; set; } = 16;
    /// <summary>
    /// The vertical gap when the second child drops below the first.
    /// </summary>
    public double LineSpacing { get; set; } = 12;
    /// <summary>
    /// Set in MeasureOverride and read in ArrangeOverride.
    /// </summary>
    private bool side;

    public FitRow(UIElement first, UIElement second)
    {
        Children.Add(first);
        Children.Add(second);
    }

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        var left = Children[0];
        var right = Children[1];
        // Both children are first measured unconstrained to get their natural one-line widths.
        right.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        left.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        // Left 300, right 120 and spacing 16 need 436: at 500 available they sit side by side, at
        // 400 they stack. Infinite width always counts as side by side.
        side = double.IsInfinity(available.Width)
            || left.DesiredSize.Width + Spacing + right.DesiredSize.Width <= available.Width;
        if (side)
            return new(double.IsInfinity(available.Width)
                    ? left.DesiredSize.Width + Spacing + right.DesiredSize.Width : available.Width,
                Math.Max(left.DesiredSize.Height, right.DesiredSize.Height));
        // Measured again at the real width, so a long heading can wrap once stacked.
        left.Measure(new(available.Width, double.PositiveInfinity));
        return new(available.Width, left.DesiredSize.Height + LineSpacing + right.DesiredSize.Height);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        var left = Children[0];
        var right = Children[1];
        if (side)
        {
            // The first child gets what the second leaves; Math.Max keeps the width from going
            // negative when the final width is too narrow.
            left.Arrange(new(0, 0, Math.Max(0, final.Width - right.DesiredSize.Width - Spacing),
                left.DesiredSize.Height));
            // The second child is pinned to the right edge at its natural size.
            right.Arrange(new(Math.Max(0, final.Width - right.DesiredSize.Width), 0,
                right.DesiredSize.Width, right.DesiredSize.Height));
        }
        else
        {
            left.Arrange(new(0, 0, final.Width, left.DesiredSize.Height));
            // Placed below the first at its own width, capped to the panel, so it does not stretch
            // across.
            right.Arrange(new(0, left.DesiredSize.Height + LineSpacing,
                Math.Min(right.DesiredSize.Width, final.Width), right.DesiredSize.Height));
        }
        return final;
    }
}
