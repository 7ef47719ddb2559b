using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using MediaShapes = Microsoft.UI.Xaml.Shapes;
using Selvario.Core;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;

namespace Selvario.Views;

/// <summary>
/// The shared building blocks the features are written against. Everything here is composition only, features
/// say what they mean and never re-declare brushes, paddings, or sizes, so the application reads the same
/// everywhere and a change to the language is a change in one file.
/// </summary>
public static class Kit
{
    /// <summary>A placeholder block, pulsing so a loading state reads as alive rather than stuck.</summary>
    public static FrameworkElement Skeleton(double width = double.NaN, double height = 12, double radius = 6)
    {
        var bar = new SkeletonBar(width) { Height = height, CornerRadius = new(radius), Background = T.Active,
            HorizontalAlignment = double.IsNaN(width) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left };
        // The animation starts on Loaded because the composition visual is only meaningful once
        // the element is in the tree.
        bar.Loaded += (_, _) =>
        {
            var visual = ElementCompositionPreview.GetElementVisual(bar);
            var breathe = visual.Compositor.CreateScalarKeyFrameAnimation();
            breathe.InsertKeyFrame(0, 1);
            // Opacity dips to 0.45 halfway and returns to 1, one full breath every 1.6 seconds,
            // repeating forever.
            breathe.InsertKeyFrame(0.5f, 0.45f);
            breathe.InsertKeyFrame(1, 1);
            breathe.Duration = TimeSpan.FromSeconds(1.6);
            breathe.IterationBehavior = AnimationIterationBehavior.Forever;
            visual.StartAnimation("Opacity", breathe);
        };
        return bar;
    }

    /// <summary>A skeleton's own width, bounded by what it is given rather than by its intrinsic size.</summary>
    sealed class SkeletonBar(double want) : Grid
    {
        /// <summary>
        /// With no width given the bar takes all offered width, or 0 when measured with infinite
        /// width so it never asks for infinity; a given width is capped at what is available.
        /// </summary>
        protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
            => new(double.IsNaN(want) ? double.IsInfinity(available.Width) ? 0 : available.Width
                 : Math.Min(want, available.Width), Height);
    }

    /// <summary>The dashed placeholder an empty state sits in.</summary>
    public static Grid Dashed(UIElement? content, double radius = 12, Brush? stroke = null)
    {
        var frame = new Grid();
        frame.Children.Add(new MediaShapes.Rectangle { RadiusX = radius, RadiusY = radius, Stroke = stroke ?? T.LineStrong, StrokeThickness = 1,
            StrokeDashArray = new() { 4, 3 }, IsHitTestVisible = false });
        if (content is not null) frame.Children.Add(content);
        return frame;
    }

    /// <summary>A titled card: a header row over one captioned panel, so sections with a heading, a hint, and a
    /// box read the same everywhere.</summary>
    public static Grid Section(string title, string? hint, params UIElement?[] rows) => Ui.VStack(12,
        Ui.HStack(6, Ui.Text(title, 15, T.Ink, Ui.Semibold),
            hint is null ? null : Ui.Text(hint, 13, T.Muted),
            Ui.Spacer()),
        Ui.Pad(Ui.Box(Ui.VStack(0, rows), T.Panel, 12, T.Line), 0, 4));

    /// <summary>Rows set under one another with a divider between, the pattern every grouped list repeats.</summary>
    public static UIElement[] Lined(IEnumerable<UIElement> rows)
    {
        var lined = new List<UIElement>();
        foreach (var row in rows)
        {
            // A divider goes only between rows: none before the first, none after the last, and an
            // empty input gives an empty array.
            if (lined.Count > 0) lined.Add(Ui.Line());
            lined.Add(row);
        }
        return [.. lined];
    }

    /// <summary>A muted, centred line for an empty result, inside a dashed frame.</summary>
    public static FrameworkElement Empty(string text)
        => Dashed(Ui.Pad(Ui.CenterH(Ui.Text(text, 13, T.Muted, multiline: true)), 24, 32));

    /// <summary>A segmented toggle. Each segment sets its optional count beside its label on one line, so the
    /// bar keeps the height of the rest of the toolbar.</summary>
    public static FrameworkElement Segmented<TKey>(IEnumerable<(TKey Key, string Label, int? Badge)> items,
        TKey on, Action<TKey> pick)
        => Ui.Left(Ui.Pad(Ui.Box(Ui.HStack(2,
            [.. items.Select(i =>
            {
                const double gap = 4;
                // The default comparer matches keys by value, so a key equal to the current one
                // marks its segment active even if it is a different instance.
                var active = EqualityComparer<TKey>.Default.Equals(i.Key, on);
                UIElement?[] cells = [Ui.Text(i.Label, 12.5, active ? T.Ink : T.Muted), null];
            cells[1] = i.Badge is { } b ? Ui.Text($"{b}", 11, T.Muted) : null;
            // Inactive segments get a hover brush while the active one does not, so only choices
            // that would change something respond to the pointer.
            return new Press(Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.HStack(gap, cells)), active ? T.Panel : T.Clear, 6,
                    active ? T.Line : null), 10, 0), 26), () => pick(i.Key), null, active ? null : T.Hover, 6);
        })]), T.Side, 8, T.Line), 2));

    /// <summary>The state a page shows while the account loads: a spinner under a caption, or, once loading has
    /// stopped with an error, the failure with a retry.</summary>
    public static FrameworkElement AccountLoading(Account a)
    {
        // The failure shows only once loading has stopped; while a retry is in flight the spinner
        // returns even though the old error is still set.
        if (a.Error is { } failed && !a.Loading)
            return Ui.CenterV(Ui.CenterH(Ui.VStack(12,
                Ui.CenterH(Ui.Text("Couldn't load your workspaces", 15, T.Ink, Ui.Semibold)),
                Ui.CenterH(Ui.MaxW(Ui.Text(failed, 13, T.Muted, multiline: true), 420)),
                Ui.CenterH(Buttons.Quiet("Try again", () => a.Load(), "\uE72C", false, true)))));
        return Ui.CenterV(Ui.CenterH(Ui.VStack(12, new Spinner(), Ui.Text("Loading your workspaces…", 13, T.Muted))));
    }

    /// <summary>The shape a loaded page will be: a heading bar, summary cards, and a couple of rows,
    /// so the empty state looks like the thing it stands in for and the change of view reads as arrival.</summary>
    public static FrameworkElement PageSkeleton()
    {
        UIElement Card() => Ui.Pad(Ui.Box(Ui.VStack(12, Skeleton(160, 13), Skeleton(height: 11), Skeleton(280, 11), Skeleton(height: 11)),
            null, 12, T.Line), 16);
        Grid row = new() { ColumnSpacing = 10, Margin = new(0, 4, 0, 0) };
        // Four equal star columns mirror the row of summary cards a loaded page shows.
        for (var i = 0; i < 4; i++)
        {
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var cell = Skeleton(height: 92, radius: 12);
            Grid.SetColumn(cell, i);
            row.Children.Add(cell);
        }
        return Ui.Top(Ui.MaxW(Ui.Margin(Ui.VStack(20,
            Skeleton(240, 26, 7), Skeleton(340, 13), row, Card(), Card()), 32, 28, 32, 0), 1080));
    }

    /// <summary>A page that failed to load: its title and error over a retry button that stays disabled while
    /// the retry runs, so it cannot be started twice.</summary>
    public static FrameworkElement LoadFailed(string title, string error, Func<Task> retry)
    {
        var busy = false;
        Press button = null!;
        button = Buttons.Lime("Try again", async () =>
        {
            // The flag guards against a second click arriving before the button's disabled state
            // takes effect.
            if (busy) return;
            busy = true; button.IsEnabled = false;
            // A retry that throws is shown and caught, so the button is enabled again either way.
            try { await retry(); }
            catch (Exception e) { Alert.Show(title, e.Message); }
            busy = false; button.IsEnabled = true;
        }, true, null, true, false);
        return Ui.Pad(Ui.CenterV(Ui.CenterH(Ui.VStack(12,
            Ui.CenterH(Ui.Text(title, 15, T.Ink, Ui.Semibold)),
            Ui.CenterH(Ui.MaxW(Ui.Text(error, 13, T.Text2, multiline: true), 420)),
            Ui.Margin(Ui.CenterH(button), 0, 4, 0, 0)))), 40);
    }

    /// <summary>A row of overlapping avatars, each ringed so neighbours stay apart.</summary>
    public static FrameworkElement Faces(IEnumerable<Person> people, double size = 20, Brush? ring = null)
    {
        StackPanel faces = new() { Orientation = Orientation.Horizontal };
        foreach (var (index, person) in people.Index())
        {
            var portrait = Pictures.Avatar(person, size);
            // The ring is a box two units wider in radius than half the avatar, padded by 2, so
            // the disc fully surrounds the portrait.
            var disc = Ui.Pad(Ui.Box(portrait, ring ?? T.Panel, size / 2 + 2), 2);
            // Every avatar after the first pulls back 7 units to overlap the one before it.
            if (index > 0) disc.Margin = new(-7, 0, 0, 0);
            faces.Children.Add(disc);
        }
        return faces;
    }

    /// <summary>A text input with its background and border cleared in every state, for a field that sits
    /// inside a frame drawn by its parent.</summary>
    public static TextBox BareField(string placeholder = "", double size = 13.5)
    {
        var field = new TextBox
        {
            PlaceholderText = placeholder, FontSize = size,
            BorderThickness = new(0), Padding = new(0, 5, 0, 4), MinHeight = 0, VerticalAlignment = VerticalAlignment.Center,
        };
        // Overriding the control's theme resources on the field itself clears the background in
        // every visual state, not just the resting one.
        foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused", "TextControlBackgroundDisabled" })
            field.Resources[key] = T.Clear;
        foreach (var key in new[] { "TextControlBorderBrush", "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused", "TextControlElevationBorderBrush", "TextControlElevationBorderFocusedBrush" })
            field.Resources[key] = T.Clear;
        return field;
    }

    /// <summary>A search field with its magnifier, in a framed box of a fixed height so it sits level with the
    /// rest of a toolbar.</summary>
    public static Border SearchBox(TextBox field, double height = 30) => Ui.H(Ui.Pad(Ui.Box(Ui.HStack(8,
        Ui.Icon("\uE721", 12, T.Muted), Ui.Fill(field)), T.Bg, 9, T.LineStrong),
        12, 0, 6, 0), height);
}
