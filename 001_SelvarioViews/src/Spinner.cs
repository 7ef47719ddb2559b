using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Selvario.Views;

/// A ring at the size it's asked for, rather than the one a stretching
/// control would prefer.
public sealed class Spinner : UserControl
{
    /// <summary>
    /// Min sizes stop the ring from falling back to its own preferred minimum when size is small.
    /// </summary>
    public Spinner(double size = 14, Brush color = null)
    {
        Content = new ProgressRing
        {
            IsActive = true,
            Width = size, Height = size, MinWidth = size, MinHeight = size,
            Foreground = color ?? T.Muted,
            Background = T.Clear,
        };
        // The outer control is fixed too, so a stretching parent can't enlarge it.
        Width = Height = size;
        VerticalAlignment = VerticalAlignment.Center;
    }
}
