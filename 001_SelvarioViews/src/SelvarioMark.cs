/*
 * Draws the mark on a 28-unit design grid scaled to the requested size. It is a brand-coloured
 * rounded square, then an open stroke and a dot in the on-brand colour. Grid children stack in the
 * order they are added, so the stroke and dot paint over the square.
 */
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Selvario.Views;

/// The brand mark, drawn with shapes so it scales and restyles with the
/// theme like everything else.
public sealed class SelvarioMark : Grid
{
    public SelvarioMark(double size = 28)
    {
        Width = Height = size;
        // Every coordinate below is in design units times s: at size 56, s is 2, so the corners
        // round at 16.
        double s = size / 28;

        Children.Add(new Rectangle { Fill = T.Brand, RadiusX = 8 * s, RadiusY = 8 * s });

        var g = new PathGeometry();
        var f = new PathFigure { StartPoint = new Point(9 * s, 19.5 * s), IsClosed = false };
        f.Segments.Add(new LineSegment { Point = new Point(9 * s, 13 * s) });
        // The end sits 4.5 across and 4.5 up from (9,13) with radius 4.5, so the stroke turns a
        // quarter circle rightward.
        f.Segments.Add(new ArcSegment { Point = new Point(13.5 * s, 8.5 * s), Size = new Size(4.5 * s, 4.5 * s), SweepDirection = SweepDirection.Clockwise });
        g.Figures.Add(f);
        Children.Add(new Path
        {
            Data = g, Stroke = T.OnBrand, StrokeThickness = 2.8 * s,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        });

        // A Grid cannot place by coordinates, so the margin does it: the centre lands at 16.6 +
        // 1.9 = 18.5 across and 8.5 down, level with the arc's end.
        Children.Add(new Ellipse
        {
            Width = 3.8 * s, Height = 3.8 * s, Fill = T.OnBrand,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16.6 * s, 6.6 * s, 0, 0),
        });
    }
}
