/*
 * Draws a grid of one-pixel lines spaced step apart over the whole canvas. Hit testing is off, and
 * on every size change it clears all the lines and draws them again.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;

namespace Selvario.Views;

// Faint evenly spaced horizontal and vertical lines across the canvas, redrawn
// whenever it is resized.
public sealed class GridLines : Canvas
{
  readonly double step;

  public GridLines(double step)
  {
    this.step = step;
    IsHitTestVisible = false;
    SizeChanged += (_, _) => Draw();
  }

  void Draw()
  {
    Children.Clear();
    var line = T.Faded(T.Line, 0.6);
    // Both loops start at 0 and include the far edge when it falls on a multiple: width 100 and
    // step 48 give x = 0, 48 and 96.
    for (double x = 0; x <= ActualWidth; x += step)
      Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = ActualHeight, Stroke = line, StrokeThickness = 1 });
    for (double y = 0; y <= ActualHeight; y += step)
      Children.Add(new Line { X1 = 0, Y1 = y, X2 = ActualWidth, Y2 = y, Stroke = line, StrokeThickness = 1 });
  }
}
