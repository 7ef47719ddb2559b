using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using FontWeight = Windows.UI.Text.FontWeight;

namespace Selvario.Views;

// Small composable controls. No XAML; element construction only.
public static class Ui
{
    // ---------- layout ----------

    // Flexible spacer: grows along the parent's main axis; `min` is the shrink floor.
    public static SpacerElement Spacer(double min = 0) => new() { Min = min };

    // Tag that marks an element as a fill cell.
    private static readonly object FillTag = new();

    // Claims leftover main-axis space without becoming a spacer.
    public static T Fill<T>(this T e) where T : FrameworkElement { e.Tag = FillTag; return e; }

    // Axis-aware stack: a Grid with Auto/*/Auto cells so cross-stretch works and spacer growth is robust on every path.
    // • HStack — cells anchored MIDDLE under their siblings (toolbars, rows).
    // • HStackTop — cells anchored TOP; a multi-line child stays pinned at its siblings' top edge.
    // • Panes — cells STRETCH to the row so sibling panes share the height.
    // • VStack — cells stretch across the cross axis.
    public static Grid HStack(double spacing, params UIElement[] children) =>
        Stack(Orientation.Horizontal, spacing, VerticalAlignment.Center, children);
    public static Grid HStackTop(double spacing, params UIElement[] children) =>
        Stack(Orientation.Horizontal, spacing, VerticalAlignment.Top, children);
    public static Grid Panes(double spacing, params UIElement[] children) =>
        Stack(Orientation.Horizontal, spacing, VerticalAlignment.Stretch, children);
    public static Grid VStack(double spacing, params UIElement[] children) =>
        Stack(Orientation.Vertical, spacing, VerticalAlignment.Stretch, children);

    // One stack: per cell an Auto row/column, or "1*" for a Spacer or an explicitly claimed Fill() cell.
    // On a horizontal stack, children left at Stretch take `crossH` unless `crossH` is Stretch itself.
    private static Grid Stack(Orientation o, double spacing, VerticalAlignment crossH, UIElement[] children)
    {
        var g = new Grid();
        // Null children are dropped before indexing, so a caller can pass a conditional null (as
        // Buttons do for a missing icon) without leaving an empty cell or a gap in the spacing.
        var kids = children.Where(c => c is not null).Cast<UIElement>().ToList();
        var horizontal = o == Orientation.Horizontal;
        if (horizontal) g.ColumnSpacing = spacing; else g.RowSpacing = spacing;
        for (var i = 0; i < kids.Count; i++)
        {
            var c = kids[i];
            // Only a SpacerElement or an element still carrying FillTag gets a star cell. A later
            // Tag assignment drops the fill claim, and an element marked with Fill() on a Grid it
            // is not in is unaffected.
            var zone = c is SpacerElement || ((c as FrameworkElement)?.Tag == FillTag)
                ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
            if (horizontal)
            {
                // The spacer's Min becomes the column's MinWidth, so a star column keeps at least
                // that gap when space runs out. All other cells get 0.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = zone, MinWidth = (c as SpacerElement)?.Min ?? 0 });
                Grid.SetColumn((FrameworkElement)c, i);
                // Only children left at the default Stretch are re-anchored, so an explicit
                // alignment set before stacking wins, Stretch included (a vertical Line). Spacers
                // keep Stretch so they span the row, and Panes leaves every child stretched.
                if (c is FrameworkElement fe && fe.VerticalAlignment == VerticalAlignment.Stretch && fe.ReadLocalValue(FrameworkElement.VerticalAlignmentProperty) == DependencyProperty.UnsetValue && c is not SpacerElement && crossH is not VerticalAlignment.Stretch)
                    fe.VerticalAlignment = crossH;
            }
            else
            {
                g.RowDefinitions.Add(new RowDefinition { Height = zone, MinHeight = (c as SpacerElement)?.Min ?? 0 });
                Grid.SetRow((FrameworkElement)c, i);
            }
            g.Children.Add(c);
        }
        return g;
    }

    // Layered group: children overlap, filling the group (ZStack().Stretch() == full-canvas overlay).
    public static Grid ZStack(params UIElement[] children)
    {
        var g = new Grid();
        // Children share the single cell and overlap, with later children drawn on top.
        foreach (var c in children) if (c is not null) g.Children.Add(c);
        return g;
    }

    // Wrapping row (chips / tags).
    public static WrapPanel Flow(double spacing, params UIElement[] children)
    {
        var p = new WrapPanel { Spacing = spacing };
        foreach (var c in children) if (c is not null) p.Children.Add(c);
        return p;
    }

    // ---------- elements ----------

    // Single text block: ink by default, trimmed with an ellipsis; wraps when asked or when more than one line is allowed.
    public static TextBlock Text(string text, double size = 13, Brush? color = null, FontWeight? weight = null, bool wrap = false, int lines = 0, FontFamily? font = null,
        int? max = null, int? maxLines = null, bool Wrap = false, bool multiline = false, bool italic = false, bool ital = false, FontFamily? mono = null, FontFamily? family = null)
    {
        // The other names callers use: max/maxLines for lines, Wrap/multiline for wrap, mono/family for font.
        lines = max ?? maxLines ?? lines; wrap |= Wrap || multiline; font ??= mono ?? family;
        var t = new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = color ?? T.Ink,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = wrap || lines > 1 ? TextWrapping.WrapWholeWords : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsTextSelectionEnabled = false,
        };
        // Zero or a negative value leaves MaxLines at its default, with no line limit.
        if (lines > 0) t.MaxLines = lines;
        if (font is not null) t.FontFamily = font;
        if (italic || ital) t.FontStyle = Windows.UI.Text.FontStyle.Italic;
        return t;
    }
    // `lines: true` asks for as many lines as the text needs, i.e. wrapping.
    public static TextBlock Text(string text, double size, Brush? color, bool lines) => Text(text, size, color, wrap: lines);

    // Glyph from the app's icon font; muted by default.
    public static FontIcon Icon(string glyph, double size = 14, Brush? color = null) =>
        new() { Glyph = glyph, FontSize = size, Foreground = color ?? T.Muted, FontFamily = T.Icons };

    // Rounded box around a child; the border only shows when a stroke is given.
    // paint is bg, corner/corners radius, border/b stroke, thick/thickness strokeWidth.
    public static Border Box(UIElement child, Brush? bg = null, double radius = 0, Brush? stroke = null, double strokeWidth = 1,
        Brush? paint = null, double? corner = null, double? corners = null, Brush? border = null, Brush? b = null, double? thick = null, double? thickness = null) => new()
    {
        Child = child,
        Background = bg ?? paint ?? T.Clear,
        CornerRadius = new CornerRadius(corner ?? corners ?? radius),
        BorderBrush = stroke ?? border ?? b,
        BorderThickness = new Thickness((stroke ?? border ?? b) is null ? 0 : thick ?? thickness ?? strokeWidth),
    };

    // Hairline divider, horizontal by default.
    public static Border Line(bool vertical = false, Brush? color = null) => vertical
        ? new Border { Width = 1, Background = color ?? T.Line, VerticalAlignment = VerticalAlignment.Stretch }
        : new Border { Height = 1, Background = color ?? T.Line, HorizontalAlignment = HorizontalAlignment.Stretch };

    // Filled circle, vertically centered.
    public static Ellipse Dot(double size, Brush color) =>
        new() { Width = size, Height = size, Fill = color, VerticalAlignment = VerticalAlignment.Center };

    // ---------- modifiers ----------

    // Padding for borders and controls; panels and text blocks grow their margin instead.
    public static T Pad<T>(this T e, double all) where T : FrameworkElement => e.Pad(all, all, all, all);
    public static T Pad<T>(this T e, double h, double v) where T : FrameworkElement => e.Pad(h, v, h, v);
    public static T Pad<T>(this T e, double l, double t, double r, double b = 0) where T : FrameworkElement
    {
        switch (e)
        {
            case Border border: border.Padding = new Thickness(l, t, r, b); break;
            case Control control: control.Padding = new Thickness(l, t, r, b); break;
            // Panels and text blocks have no usable Padding here, so padding is added onto the
            // existing margin. Calling Pad twice on them accumulates, while Border and Control
            // padding is replaced.
            case Panel or TextBlock:
                var m = e.Margin;
                e.Margin = new Thickness(m.Left + l, m.Top + t, m.Right + r, m.Bottom + b);
                break;
            // Any other element gets its margin overwritten, not accumulated, unlike the
            // Panel/TextBlock case.
            default: e.Margin = new Thickness(l, t, r, b); break;
        }
        return e;
    }
    public static T Margin<T>(this T e, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : FrameworkElement { e.Margin = new Thickness(left, top, right, bottom); return e; }
    public static T Margin<T>(this T e, double all) where T : FrameworkElement => Margin(e, all, all, all, all);
    public static T Margin<T>(this T e, double h, double v) where T : FrameworkElement => Margin(e, h, v, h, v);
    public static T W<T>(this T e, double w) where T : FrameworkElement { e.Width = w; return e; }
    public static T H<T>(this T e, double h) where T : FrameworkElement { e.Height = h; return e; }
    public static T MaxW<T>(this T e, double w) where T : FrameworkElement { e.MaxWidth = w; return e; }
    public static T MaxH<T>(this T e, double h) where T : FrameworkElement { e.MaxHeight = h; return e; }
    public static T MinW<T>(this T e, double w) where T : FrameworkElement { e.MinWidth = w; return e; }
    public static T MinH<T>(this T e, double h) where T : FrameworkElement { e.MinHeight = h; return e; }
    public static T Left<T>(this T e) where T : FrameworkElement { e.HorizontalAlignment = HorizontalAlignment.Left; return e; }
    public static T Right<T>(this T e) where T : FrameworkElement { e.HorizontalAlignment = HorizontalAlignment.Right; return e; }
    public static T CenterH<T>(this T e) where T : FrameworkElement { e.HorizontalAlignment = HorizontalAlignment.Center; return e; }
    public static T Top<T>(this T e) where T : FrameworkElement { e.VerticalAlignment = VerticalAlignment.Top; return e; }
    public static T Bottom<T>(this T e) where T : FrameworkElement { e.VerticalAlignment = VerticalAlignment.Bottom; return e; }
    public static T CenterV<T>(this T e) where T : FrameworkElement { e.VerticalAlignment = VerticalAlignment.Center; return e; }
    public static T Stretch<T>(this T e) where T : FrameworkElement
    {
        e.HorizontalAlignment = HorizontalAlignment.Stretch;
        e.VerticalAlignment = VerticalAlignment.Stretch;
        return e;
    }

    // Tooltip that doubles as the accessible name when none is set yet.
    public static T Tip<T>(this T e, string? tip) where T : FrameworkElement
    {
        if (string.IsNullOrEmpty(tip)) return e;
        ToolTipService.SetToolTip(e, tip);
        // An existing name, whether from Named() or from Press's content words, is never
        // overwritten by the tooltip.
        if (string.IsNullOrEmpty(AutomationProperties.GetName(e))) AutomationProperties.SetName(e, tip);
        return e;
    }
    public static T Named<T>(this T e, string name) where T : FrameworkElement { AutomationProperties.SetName(e, name); return e; }

    // Weight constants — name the project's deliberate weights instead of scattering FontWeights calls.
    // Medium for small caption emphasis, SemiBold for titles and primary buttons.
    public static readonly FontWeight Medium = FontWeights.Medium;
    public static readonly FontWeight Semibold = FontWeights.SemiBold;
    public static readonly FontWeight Bold = FontWeights.Bold;
    // Up to `most` visible text pieces of an element subtree, joined by spaces.
    public static string Words(object e, int most = 4)
    {
        var words = new System.Collections.Generic.List<string>();
        Words(e, ref words, most);
        return string.Join(" ", words).Trim();
    }
    // Traversal-only helper: gather visible words until the limit, preserving natural order:
    // TextBlock text or its Run inlines, then Panel → Border → ContentControl children. Raw-view elements are skipped.
    private static void Words(object o, ref System.Collections.Generic.List<string> words, int most)
    {
        // The limit is checked on entry, so one TextBlock's Run inlines may push the count past
        // `most`. Raw-view subtrees, such as decorative icons marked Raw, are left out of the
        // spoken name.
        if (words.Count >= most || (o is UIElement ui && AutomationProperties.GetAccessibilityView(ui) == Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw)) return;
        switch (o)
        {
            case TextBlock t:
                // Non-empty Text wins, and the inlines are only read when Text is empty. This lets
                // Runs() blocks contribute their pieces.
                if (t.Text.Length > 0) { words.Add(t.Text); break; }
                foreach (var i in t.Inlines) if (i is Microsoft.UI.Xaml.Documents.Run rt) words.Add(rt.Text);
                break;
            case Panel p: foreach (var c in p.Children) Words(c, ref words, most); break;
            // A Border with no child passes null, which matches no case and returns.
            case Border b: Words(b.Child, ref words, most); break;
            case ContentControl cc: Words(cc.Content, ref words, most); break;
        }
    }

    // Clip element rendering to its bounds, refreshed on every size change.
    public static T Clipped<T>(this T e) where T : FrameworkElement
    { e.SizeChanged += (_, _) => Apply(); return e; void Apply() => e.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, e.ActualWidth, e.ActualHeight) }; }

    public static T Opacity<T>(this T e, double o) where T : UIElement { e.Opacity = o; return e; }
    public static T Hidden<T>(this T e, bool hidden) where T : UIElement { e.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible; return e; }
    public static TextBlock Spacing(this TextBlock t, double tracking)
    {
        // CharacterSpacing is in thousandths of an em, so tracking is divided by font size; 1.3 at
        // size 13 gives 100. Max(1, …) keeps a zero size from dividing by zero, and the cast
        // truncates toward zero.
        t.CharacterSpacing = (int)(tracking * 1000 / Math.Max(1, t.FontSize));
        return t;
    }
    public static TextBlock Selectable(this TextBlock t) { t.IsTextSelectionEnabled = true; return t; }
    public static TextBlock LineHeight(this TextBlock t, double h)
    {
        t.LineHeight = h;
        // BlockLineHeight makes every line exactly `h` tall instead of growing to fit its tallest
        // glyph.
        t.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        return t;
    }
    // Scroll with one axis (horizontal for chip strips). x/scrollX name horizontal; pad (false at its
    // one caller) changes nothing.
    public static ScrollViewer Scroll(UIElement content, bool horizontal = false, bool? x = null, bool? scrollX = null, bool pad = false) =>
        Scroll(content, x ?? scrollX ?? horizontal);
    static ScrollViewer Scroll(UIElement content, bool horizontal) => new()
    {
        Content = content,
        HorizontalScrollBarVisibility = horizontal ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
        HorizontalScrollMode = horizontal ? ScrollMode.Auto : ScrollMode.Disabled,
        VerticalScrollBarVisibility = horizontal ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto,
        VerticalScrollMode = horizontal ? ScrollMode.Disabled : ScrollMode.Auto,
    };

    public static TextBlock Runs(double size, params (string t, Brush c, FontWeight w)[] runs)
    {
        // Each run sets its own colour and weight, while the block supplies only size, wrapping
        // and trimming.
        var tb = new TextBlock { FontSize = size, TextWrapping = TextWrapping.WrapWholeWords, TextTrimming = TextTrimming.CharacterEllipsis };
        foreach (var r in runs) tb.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = r.t, Foreground = r.c, FontWeight = r.w });
        return tb;
    }
    // Spacer that flexes and enforces a minimum gap.
    public sealed class SpacerElement : Grid { public double Min { get; init; } }
}

// Pressable bare surface: the content is the widget; this supplies the click, hover feedback and an accessible name.
public sealed class Press : Button
{
    private readonly Brush normal, hover;
    // The other names callers use: onTap for onClick, bg/fill for background, hover/pressPaint for
    // hoverBackground, corner/corners/r for radius.
    public Press(UIElement content, Action? onClick = null, Brush? background = null, Brush? hoverBackground = null, double radius = 0,
        Action? onTap = null, Brush? bg = null, Brush? fill = null, Brush? hover = null, Brush? pressPaint = null, double? corner = null, double? corners = null, double? r = null)
    {
        onClick ??= onTap ?? (() => { });
        background ??= bg ?? fill; hoverBackground ??= hover ?? pressPaint; radius = corner ?? corners ?? r ?? radius;
        // This needs an application resource keyed "Bare"; the cast throws if it is absent.
        Style = (Style)Application.Current.Resources["Bare"];
        Content = content;
        normal = background ?? T.Clear;
        this.hover = hoverBackground;
        // Press-local behaviour lives here: a bare surface must keep its own colour and response.
        Background = normal;
        CornerRadius = new CornerRadius(radius);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Click += (_, _) => onClick();
        // Stamp the accessible name once, from the visible words of the content.
        var name = Ui.Words(content);
        // The name is taken once at construction, so later changes to the content's text do not
        // update it. An empty result leaves the name unset so Tip() can still supply one.
        if (!string.IsNullOrEmpty(name)) AutomationProperties.SetName(this, name);
        // The hover fill is skipped when disabled or when no hover brush was given, but the hand
        // cursor is always set.
        PointerEntered += (_, _) => { if (this.hover is not null && IsEnabled) Background = this.hover; ProtectedCursor = Microsoft.UI.Input.InputSystemCursor.Create(Microsoft.UI.Input.InputSystemCursorShape.Hand); };
        // Exit always restores the construction-time background, so any Background set on a Press
        // after construction is lost on the first hover exit.
        PointerExited += (_, _) => Background = normal;
    }
}

// Shared buttons: lime primary, quiet bordered secondary, flat text link and icon-only button.
public static class Buttons
{
    // Primary button: lime brand fill with on-brand caption, optional icon or busy spinner; dimmed when disabled.
    // glyph is icon, pending is busy; wide stretches the button across the width it is given.
    public static Press Lime(string title, Action onClick, bool small = false, string icon = null, bool enabled = true, bool busy = false,
        string? glyph = null, bool pending = false, bool wide = false)
    {
        icon ??= glyph; busy |= pending;
        var content = Ui.HStack(6,
            busy ? new Spinner(small ? 12 : 13, T.OnBrand) : icon is null ? null : Ui.Icon(icon, small ? 11 : 12, T.OnBrand),
            Ui.Text(title, small ? 12.5 : 14, T.OnBrand, weight: Ui.Semibold)
        );
        // This centers the caption group within the stretched press content. Without it the Grid
        // fills the width and the caption sits at the left.
        content.HorizontalAlignment = HorizontalAlignment.Center;
        // Horizontal padding with zero vertical padding plus a fixed height keeps a small button
        // at 28 and a regular one at 38 regardless of the font metrics. The box radius matches the
        // Press radius so the hover fill follows the same corners.
        var box = Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(content), radius: small ? 7 : 10), small ? 10 : 16, 0), small ? 28 : 38);
        // Busy also disables the button so a second click cannot fire, but only !enabled dims it,
        // so a busy button stays at full opacity.
        var press = new Press(box, onClick, T.Brand, T.Faded(T.Brand, .85), radius: small ? 7 : 10) { IsEnabled = enabled && !busy };
        if (wide) press.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Opacity is set on the Press itself, so the fill and the caption dim together.
        if (!enabled) press.Opacity = .45;
        return press;
    }

    // Quiet bordered button + its icon variant: background fill, ink caption, strong-line border, hover fill; dimmed when disabled.
    public static Press Quiet(string title, Action onClick, string? icon = null, bool small = false, bool enabled = true, string? glyph = null)
    {
        icon ??= glyph;
        var content = Ui.HStack(6,
            icon is null ? null : Ui.Icon(icon, small ? 11 : 12, T.Ink),
            Ui.Text(title, small ? 12.5 : 13.5, T.Ink, weight: Ui.Medium)
        );
        content.HorizontalAlignment = HorizontalAlignment.Center;
        // The stroke is on the inner box, so the border stays while the Press background switches
        // between T.Bg and T.Hover on hover.
        var box = Ui.H(Ui.Pad(Ui.Box(Ui.CenterV(content), radius: small ? 7 : 9, stroke: T.LineStrong), small ? 10 : 14, 0), small ? 28 : 34);
        var press = new Press(box, onClick, T.Bg, T.Hover, radius: small ? 7 : 9) { IsEnabled = enabled };
        if (!enabled) press.Opacity = .45;
        return press;
    }

    // Flat text button. The color overrides the secondary-ink default.
    public static Press Link(string title, Action onClick, double size = 12.5, Brush? color = null)
        => new(Ui.Text(title, size, color ?? T.Text2), onClick);

    // Icon-only button with an optional tooltip; glyph color defaults to muted.
    // s/glyphSize name size, width/side name box.
    public static Press Icon(string glyph, Action onClick, string? tip = null, double size = 14, double box = 30, Brush? color = null,
        double? s = null, double? glyphSize = null, double? width = null, double? side = null)
        => new Press(Ui.W(Ui.H(Ui.CenterH(Ui.CenterV(Ui.Icon(glyph, s ?? glyphSize ?? size, color ?? T.Muted))), width ?? side ?? box), width ?? side ?? box), onClick, hoverBackground: T.Hover, radius: 7).Tip(tip);
}
