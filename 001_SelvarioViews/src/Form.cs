using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;
using Windows.System;
using Windows.UI.Core;

namespace Selvario.Views;

/// <summary>Shared form pieces: labelled fields with quiet hairline borders, primary/outline buttons,
/// inline error text. Small shapes so entries read as text fields, not buttons.</summary>
public static class Form
{
    // Restyled live when the theme changes, so an open dialog keeps up with the switch.
    static readonly List<(WeakReference<Control> t, bool bare)> fields = [];
    static bool themed;

    public static FrameworkElement Labeled(string label, string? hint = null, UIElement? content = null, UIElement? field = null) =>
        Ui.VStack(8,
            Ui.HStack(4, Ui.Text(label, 13, T.Ink, Ui.Medium), hint != null ? Ui.Text(hint, 13, T.Muted) : null),
            content ?? field);

    /// <summary>A single-line entry. The hairline border plus reduced MinHeight makes it read as a
    /// text field rather than a button.</summary>
    public static TextBox Input(string placeholder = "", double size = 14, double height = 38, double? fontSize = null) =>
        Input(placeholder, fontSize ?? size, height);
    static TextBox Input(string placeholder, double size, double height) =>
        Hairline(new TextBox
        {
            PlaceholderText = placeholder,
            FontSize = size,
            Height = height,
            MinHeight = 0,
            Padding = new Thickness(12, (height - size * 1.33) / 2 - 1, 12, 0),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            VerticalContentAlignment = VerticalAlignment.Center,
        });

    /// <summary>Points each state of the entry at the theme colours directly (card fill, hairline border,
    /// muted placeholder), and restyles it again when it loads and when the theme changes.</summary>
    public static T Hairline<T>(T t, bool bare = false) where T : Control
    {
        // Styles the control straight away, so it shows theme colours even before it loads or the
        // theme next changes.
        Colour(t, bare);
        // Subscribes the theme handler once, for the first field; a theme change that prunes
        // every dead entry leaves it subscribed, so no later field adds another.
        if (!themed)
            View.ThemeChanged += () =>
            {
                // Prunes entries whose control has been collected, so a long session does not keep
                // adding dead weak references.
                fields.RemoveAll(w => !w.t.TryGetTarget(out _));                // drop dead entries
                foreach (var (wt, b) in fields) if (wt.TryGetTarget(out var c)) Colour(c, b);
            };
        themed = true;
        // A weak reference lets a closed dialog's fields be collected even though this static list
        // still holds an entry for them.
        fields.Add((new WeakReference<Control>(t), bare));
        // Restyles again on Loaded, since the template brushes may not be in place until the
        // control is in the tree.
        t.Loaded += (_, _) => Colour(t, bare);
        return t;
    }

    /// <summary>For an entry that sits inside its own chip (codes, paste) so the line and fill are supplied by the wrapper.</summary>
    public static TextBox Bare(TextBox t) => Hairline(t, true);

    static void Colour(Control t, bool bare)
    {
        // The placeholder is always the muted token, engaged or not.
        if (t is TextBox tb)
            tb.PlaceholderForeground = T.Muted;

        // Re-points the template's state brushes at the neutral tokens.
        void Wh(Brush b, string[] keys)
        {
            foreach (var k in keys)
            {
                // Removes the key before setting it, so the resource change is seen even when the
                // key already holds a brush.
                t.Resources.Remove(k);
                t.Resources[k] = b;
            }
        }

        Wh(T.Muted, ["TextControlPlaceholderForeground", "TextControlPlaceholderForegroundPointerOver",
            "TextControlPlaceholderForegroundFocused", "TextControlForegroundDisabled",
            "TextControlPlaceholderForegroundDisabled"]);
        Wh(T.Ink, ["TextControlForeground", "TextControlForegroundPointerOver", "TextControlForegroundFocused"]);
        // A bare entry keeps only its text colours, because its wrapper draws the fill and the
        // line.
        if (bare) return;
        Wh(T.Bg, ["TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused",
            "TextControlBackgroundDisabled"]);
        Wh(T.LineStrong,
            ["TextControlBorderBrush", "TextControlBorderBrushPointerOver",
                "TextControlElevationBorderBrush"]);
        // A disabled entry gets the lighter line, so it reads as inactive next to the stronger
        // idle border.
        Wh(T.Line, ["TextControlBorderBrushDisabled"]);
        // The focused border uses the muted token rather than the brand colour, which keeps the
        // entry quiet while typing.
        Wh(T.Muted, ["TextControlBorderBrushFocused",
            "TextControlElevationBorderFocusedBrush"]);
    }

    public static TextBox Area(string placeholder, int lines = 3, int most = 6, double size = 14, int? rows = null)
    {
        lines = rows ?? lines;
        // Takes a line as 1.4 times the font size. At 14 pt that is 19.6, so 3 lines give a
        // MinHeight of 78.8 and 6 lines give a MaxHeight of 137.6, with 20 added for padding and
        // border.
        var lineHeight = size * 1.4;
        var box = new TextBox
        {
            PlaceholderText = placeholder,
            FontSize = size,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = lineHeight * lines + 20,
            MaxHeight = lineHeight * most + 20,
            Padding = new Thickness(12, 9, 12, 9),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
        };
        // Shows the scroll bar only once the text grows past MaxHeight.
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        return Hairline(box);
    }

    /// <summary>Defer past the dialog's own show/focus pass so the field grabs focus once it is actually on screen.</summary>
    public static void FocusSoon(Control field)
    {
        // A field that is already loaded misses its Loaded event, so it queues the focus right
        // away.
        if (field.IsLoaded) Queue();
        else field.Loaded += OnLoaded;

        void OnLoaded(object s, RoutedEventArgs e)
        {
            // Unsubscribes first, so a field that is loaded again later does not take focus a
            // second time.
            field.Loaded -= OnLoaded;
            Queue();
        }

        // Low priority lets the work already queued, such as the dialog's own focus pass, run
        // before this call.
        void Queue() => field.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => field.Focus(FocusState.Programmatic));
    }

    /// <summary>Enter submits, so sign-in fields hand off to their button. WinUI has no AcceptButton
    /// seam, so the field wires it itself. go owns the guards (busy, empty).</summary>
    public static T OnEnter<T>(this T field, Action go) where T : UIElement
    {
        field.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            // Marks the key handled, so the Enter does not bubble up to a parent or a default
            // button.
            e.Handled = true;
            go();
        };
        return field;
    }

    /// <summary>A multi-line field is where Enter adds a line, so Ctrl+Enter takes its place. **PreviewKeyDown** rather than KeyDown: the TextBox consumes plain Enter while bubbling; the tunnelled event fires first and the Ctrl test leaves ordinary typing to the editor.</summary>
    public static TextBox OnCtrlEnter(this TextBox field, Action go)
    {
        field.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            // Reads the Control key state at the moment the key is pressed. Plain Enter returns
            // here unhandled, so the TextBox still inserts the newline.
            if (!InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down))
                return;
            e.Handled = true;
            go();
        };
        return field;
    }

    // Error text is a message, not a success — red, never brand.
    public static TextBlock? Error(string? text, double size = 12.5) =>
        text == null ? null : Ui.Text(text, size, T.Red, wrap: true);

    public static FrameworkElement? ErrorBox(string? text) =>
        text == null ? null : Ui.Pad(Ui.Box(Ui.Text(text, 13, T.Ink, wrap: true), T.Faded(T.Red, 0.10), 8, T.Faded(T.Red, 0.30)), 12, 8);

    // A selectable card: glyph, title and detail. `pick` fires on tap.
    public static FrameworkElement SeedCard(string glyph, string title, string detail, bool on, Action pick) =>
        new Press(
            Ui.Pad(Ui.Box(Ui.HStackTop(10,
                    Ui.Margin(Ui.W(Ui.Icon(glyph, 14, on ? T.BrandText : T.Muted), 16), top: 2),
                    Ui.Fill(Ui.VStack(3, Ui.Text(title, 13.5, T.Ink, Ui.Medium), Ui.Text(detail, 12.5, T.Muted, wrap: true)))),
                on ? T.BrandSoft : T.Clear, 10, on ? T.BrandText : T.LineStrong), 12),
            pick, hover: on ? null : T.Faded(T.Hover, 0.6), r: 10) { VerticalAlignment = VerticalAlignment.Top };

    /// <summary>Two equal columns side by side.</summary>
    public static Grid Columns(double spacing, params UIElement[] items)
    {
        var g = new Grid { ColumnSpacing = spacing };
        // Each item gets its own star column, so n items split the width into n equal shares, not
        // only two.
        foreach (var (i, e) in items.Index())
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Every item must be a FrameworkElement, or the cast throws.
            Grid.SetColumn((FrameworkElement)e, i);
            g.Children.Add(e);
        }

        return g;
    }

    // A Role toggle button: on (brand fill) or off (outline + hover).
    // Multi-select role chips for the project filter. Selected -> brand
    // pill. Writes back through `changed`.
    public static FrameworkElement RoleToggles(List<Role> roles, Action changed) =>
        Ui.Flow(6, Roles_.All.Select(r =>
        {
            // Captures the state when the chips are built, so the click toggles from that state.
            // The caller is expected to rebuild the chips after changed runs.
            var on = roles.Contains(r);
            return (UIElement)new Press(
                Ui.H(
                    Ui.Pad(Ui.Box(Ui.CenterV(Ui.Text(Roles_.Label(r), 12.5, on ? T.BrandText : T.Text2,
                            on ? Ui.Medium : FontWeights.Normal)),
                        on ? T.BrandSoft : T.Clear, 14, on ? T.Faded(T.BrandText, 0.600) : T.LineStrong), 11, 0), 28),
                () =>
                {
                    // Edits the caller's list in place, and changed tells the caller to read it.
                    if (on) roles.Remove(r);
                    else roles.Add(r);
                    changed();
                },
                hover: on ? null : T.Hover, r: 14);
        }).ToArray());

    /// <summary>The row's roles as chips; with change, the row editor's picker: a flat trigger, the
    /// chips plus a chevron, opening every role as a checkbox. joined shows one combined chip.
    /// The picker keeps the last role from being unchecked.</summary>
    public static FrameworkElement RolePicker(IReadOnlyList<Role> roles, Action<List<Role>>? change, bool joined = false)
    {
        static UIElement Chip(string text) =>
            Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.Text(text, 11, T.BrandText, Ui.Semibold)), T.BrandSoft, 10), 7, 0), 20);

        var chips = new List<UIElement>();
        if (joined) chips.Add(Chip(string.Join(" · ", roles.Select(Roles_.Short))));
        else chips.AddRange(roles.Select(r => Chip(Roles_.Short(r))));
        if (change != null) chips.Add(Ui.Icon("\uE70D", 8, T.Muted));               // ChevronDown
        var face = Ui.HStack(4, chips.ToArray());
        if (change == null) return face;
        var menu = new MenuFlyout();
        menu.Items.Add(Menus.Label("Roles in this project · pick any"));
        menu.Items.Add(Menus.Line());
        foreach (var r in Roles_.All)
        {
            var on = roles.Contains(r);
            // Disables the only checked role, so the list can never become empty.
            var item = new ToggleMenuFlyoutItem { Text = Roles_.Label(r), IsChecked = on, IsEnabled = !on || roles.Count != 1 };
            // Hands back a new list and leaves roles unchanged. An added role goes through
            // Roles_.Sort, so the order stays stable whichever role was picked.
            item.Click += (_, _) => change(on ? roles.Where(x => x != r).ToList() : Roles_.Sort([..roles, r]).ToList());
            menu.Items.Add(item);
        }

        // The press action is empty on purpose, because the attached Flyout does the opening.
        return Ui.Tip(new Press(Ui.Pad(face, 4, 2), () => { }, hover: T.Hover, r: 6) { Flyout = menu }, "Roles");
    }

    /// <summary>The row overflow at the right edge: a quiet dots glyph opening the row's actions.
    /// A MenuFlyout opens over its own anchor and closes on any outside press.</summary>
    public static Press More(MenuFlyout menu, string tip = "More") => Ui.Tip(new Press(
        Ui.H(Ui.W(Ui.CenterV(Ui.CenterH(Ui.Icon("\uE712", 13, T.Muted))), 26), 26),     // MoreVertical
        () => { }, hover: T.Hover, r: 6) { Flyout = menu }, tip);

    // A check row: a square check box (brand when on), a title/detail stack, the whole row tappable.
    // Disabled rows go translucent and ignore the tap.
    public static FrameworkElement Check(bool on, string title, string detail, Action toggle, bool enabled = true)
    {
        var box = Ui.Margin(
            Ui.H(Ui.W(
                    Ui.Box(on ? Ui.CenterV(Ui.CenterH(Ui.Icon("\ue73e", 10, T.Dark ? T.OnBrand : T.White))) : null,
                        on ? T.BrandText : T.Bg, 4, on ? T.BrandText : T.LineStrong), 16), 16),
            top: 1);

        var row = Ui.Pad(
            Ui.Box(
                Ui.HStackTop(12, box,
                    Ui.Fill(Ui.VStack(2, Ui.Text(title, 13.5, T.Ink, Ui.Medium, wrap: true),
                        Ui.Text(detail, 12.5, T.Muted, wrap: true)))),
                null, 12, T.LineStrong), 14);

        // A disabled row is not wrapped in Press, so it takes no tap and no hover.
        if (!enabled) return Ui.Opacity(row, 0.600);
        return new Press(row, toggle, hover: T.Faded(T.Hover, 0.5), r: 12);
    }

    // Full-width bordered secondary action ("Pick file…", "+ New seed").
    // Optional leading glyph, icon + label.
    public static Press Outline(string title, string? glyph, Action click, double height = 44) =>
        new Press(
            Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(Ui.CenterH(
                        Ui.HStack(8, glyph != null ? Ui.Icon(glyph, 13, T.Ink) : null,
                            Ui.Text(title, 14, T.Ink, Ui.Medium)))), null, 10, T.LineStrong), 16, 0),
                height), click, T.Bg, T.Hover, 10);

    // Link-style button: plain text over a thin underline.
    public static FrameworkElement Underlined(string text, Action click, double size = 13.5,
        Brush? line = null, Brush? color = null, bool medium = false)
    {
        const double pad = 2;
        return Ui.Left(new Press(
            Ui.VStack(pad,
                Ui.Text(text, size, color ?? T.Text2, medium ? Ui.Medium : null),
                Ui.H(Ui.Box(null, line ?? T.LineStrong, 0), medium ? 2 : 1)),
            click, null, null, 0));
    }

    /// <summary>The chrome's quiet secondary button — lighter than <see cref="Outline"/>: a muted
    /// glyph and label.</summary>
    public static Press Ghost(string title, string glyph, Action click, double size = 12) =>
        new(Ui.H(Ui.Pad(Ui.HStack(5, Ui.Icon(glyph, size - 1, T.Muted), Ui.Text(title, size, T.Muted)), 8, 0), 28),
            click, hover: T.Hover, r: 7);

    /// <summary>The shared bright-lime button for a screen's primary action (sign in, save, share) —
    /// brand fill, dark text, not stretched to the panel's width; disabled turns it translucent.</summary>
    public static Press LimeOn(string title, Action click, string? trailing, bool enabled = true, bool busy = false,
        double height = 44)
    {
        // While busy, the spinner replaces the trailing glyph, so the label width barely changes.
        var label = Ui.HStack(8, busy ? new Spinner(13, T.OnBrand) : null, Ui.Text(title, 14, T.OnBrand, Ui.Semibold),
            busy || trailing == null ? null : Ui.Icon(trailing, 12, T.OnBrand));
        label.HorizontalAlignment = HorizontalAlignment.Center;
        var go = new Press(Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(label), null, 10), 16, 0), height),
            click, T.Brand, T.Faded(T.Brand, 0.85), 10) { IsEnabled = enabled && !busy };
        // Only the disabled state fades the button. While busy it stays at full opacity with the
        // spinner showing.
        if (!enabled) go.Opacity = 0.45;
        return go;
    }

    /// <summary>Project app tile: the logo, or the colour token behind the monogram.</summary>
    public static FrameworkElement Tile(string name, string color, Uri? logo, double size = 40, double radius = 10, double font = 12.5)
    {
        if (logo != null)
            return Ui.H(Ui.W(Ui.Box(new Microsoft.UI.Xaml.Controls.Image
            {
                Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(logo) { DecodePixelWidth = (int)(size * 2) },
                Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            }, T.White, radius, T.Line), size), size);
        return Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Text(People.Initials(name), font,
                    color.Contains("brand") ? T.OnBrand : T.White, Ui.Bold))), T.Token(color), radius), size), size);
    }

    // A small modal alert: title, message, OK.
    public static void Alert(string title, string message) =>
        Sheet.Show(s => Sheet.Frame(s, title, null,
            Ui.Text(message, 13, T.Text2, wrap: true),
            Buttons.Lime("OK", s.Close)), 420);
}
