using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Selvario;

/// <summary>The app's one window: it hosts RootView, and its Root grid carries the overlays.</summary>
public sealed class MainWindow : Window
{
    public Grid Root { get; } = new();
    /// <summary>How much of the top edge the caption buttons take, in view pixels.</summary>
    public double CaptionInset => throw new NotImplementedException();
    /// <summary>Applies Prefs.Theme and rebuilds the views.</summary>
    public void Themed() => throw new NotImplementedException();
    /// <summary>Marks an element in the title bar as clickable.</summary>
    public T Interactive<T>(T element) where T : FrameworkElement => throw new NotImplementedException();
}
