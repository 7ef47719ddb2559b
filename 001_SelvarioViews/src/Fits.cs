using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Selvario.Views;

/// <summary>
/// One of several ways to put the same content on a page, chosen by how much room the page has: the first that
/// fits, else the last. The views are built once and never rebuilt; only the hosted one changes.
/// </summary>
public sealed class Fits : Grid
{
    public Fits(params (double? Need, FrameworkElement View)[] options)
    {
        this.options = options;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        // Picked for unbounded width at build, so the widest option shows until a real size
        // arrives.
        Pick(double.PositiveInfinity);
        SizeChanged += (_, e) => Pick(e.NewSize.Width);
    }


    /// <summary>Chooses for a width known ahead of the first layout.</summary>
    public Fits Hint(double width) { Pick(width); return this; }

    readonly (double? Need, FrameworkElement View)[] options;
    int chosen = -1;

    double Need(int i)
    {
        // An option without a stated need is measured for its natural width.
        if (options[i].Need is { } need) return need;
        var m = (UIElement)options[i].View;
        m.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return m.DesiredSize.Width;
    }

    void Pick(double width)
    {
        int i = 0;
        while (i < options.Length - 1 && Need(i) > width + .5) i++;
        // Unchanged choice leaves the children alone, so a resize doesn't rehost the same view.
        if (i == chosen) return;
        chosen = i; Children.Clear(); Children.Add(options[i].View);
    }
}
