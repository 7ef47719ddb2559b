using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MediaShapes = Microsoft.UI.Xaml.Shapes;
using Selvario.Core;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;

namespace Selvario.Views;

/// <summary>
/// The interactive chart shell: an idle canvas plus a hover overlay that is cleared and redrawn on every
/// pointer move, so the idle chart is laid out once instead of once per mouse event.
/// </summary>
public sealed class Plot : Grid
{
    readonly Action<Canvas, double, double> draw;
    readonly Action<Canvas, double, double, Point?>? hover;
    readonly Canvas Base_ = new();
    readonly Canvas Over = new();

    /// <summary>The drawer paints the base plane on every resize; the hover callback repaints the overlay on each pointer move.</summary>
    public Plot(double height, Action<Canvas, double, double> draw, Action<Canvas, double, double, Point?>? hover = null)
    {
        this.draw = draw;
        this.hover = hover;
        Height = height;
        Background = T.Clear;
        Children.Add(Base_);
        Children.Add(Over);
        // Both planes are cleared before redrawing, so a stale hover mark drawn at the old size
        // never sits over the new base.
        SizeChanged += (_, e) =>
        {
            Base_.Children.Clear();
            Over.Children.Clear();
            // A zero width, as during the first layout pass, draws nothing rather than asking the
            // drawer to scale into no room.
            if (e.NewSize.Width > 0) draw(Base_, e.NewSize.Width, e.NewSize.Height);
        };
        // Without a hover callback no pointer handlers are attached, so the chart stays a static
        // picture.
        if (hover == null) return;
        PointerMoved += (_, e) => Hover(e.GetCurrentPoint(this).Position);
        // Passing null on exit lets the callback draw its resting state, and the cleared overlay
        // removes any crosshair left behind.
        PointerExited += (_, _) => Hover(null);
    }

    void Hover(Point? p)
    {
        Over.Children.Clear();
        // The overlay is redrawn from empty on each move, so the callback only ever paints the
        // current pointer position.
        hover?.Invoke(Over, ActualWidth, ActualHeight, p);
    }

    /// <param name="dash">The segment lengths, in multiples of the stroke width, cycled along the line.</param>
    /// <remarks>Solid lines get round caps; dashed lines get flat caps so the dashes keep the lengths given.</remarks>
    public static MediaShapes.Line Line(double x1, double y1, double x2, double y2, Brush color,
        double width = 1, DoubleCollection? dash = null)
    {
        var line = new MediaShapes.Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
        line.Stroke = color;
        line.StrokeThickness = width;
        // Round caps are set first and then overridden for dashes, because a round cap would add
        // half a stroke width to each dash end.
        line.StrokeStartLineCap = line.StrokeEndLineCap = PenLineCap.Round;
        if (dash is not null)
        {
            line.StrokeDashArray = dash;
            line.StrokeDashCap = PenLineCap.Flat;
            line.StrokeStartLineCap = line.StrokeEndLineCap = PenLineCap.Flat;
        }
        return line;
    }

    /// <summary>Anchors an element at a canvas point and returns it, so shapes compose as expressions.</summary>
    public static T At<T>(T e, double x, double y) where T : UIElement
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        return e;
    }

    /// <summary>A dot haloed in panel colour, so stacked points stay readable where they overlap.</summary>
    public static MediaShapes.Ellipse Dot(double cx, double cy, double size, Brush color)
    {
        var dot = new MediaShapes.Ellipse { Width = size, Height = size };
        dot.Fill = color;
        dot.Stroke = T.Panel;
        dot.StrokeThickness = 2;
        // The ellipse is offset by half its size so (cx, cy) is its centre; a size of 8 at (50,
        // 20) lands at (46, 16).
        return At(dot, cx - size / 2, cy - size / 2);
    }
}
