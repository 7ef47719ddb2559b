using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Selvario.Views;

namespace Selvario;

/// <summary>The app's one window: it hosts RootView, and its Root grid carries the overlays.
/// The content runs up into the title bar, so the elements placed there are marked
/// Interactive to take clicks instead of dragging the window.</summary>
public sealed class MainWindow : Window
{
    public Grid Root { get; } = new();
    readonly HashSet<FrameworkElement> interactive = [];

    public MainWindow()
    {
        Title = "Selvario";
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Selvario.ico"));
        Root.Children.Add(new RootView());
        Content = Root;
        Root.LayoutUpdated += (_, _) => Regions();
        // "Match Windows" follows a theme change made in Windows while the app runs.
        Root.ActualThemeChanged += (_, _) => { if (Prefs.Theme == "system" && T.Dark != (Root.ActualTheme == ElementTheme.Dark)) Themed(); };
        Themed();
    }

    double Scale => Root.XamlRoot?.RasterizationScale ?? 1;

    /// <summary>How much of the top edge the caption buttons take, in view pixels.</summary>
    public double CaptionInset => AppWindow.TitleBar.RightInset / Scale;

    /// <summary>Applies Prefs.Theme and rebuilds the views.</summary>
    public void Themed()
    {
        var t = Prefs.Theme;
        Root.RequestedTheme = t == "light" ? ElementTheme.Light : t == "dark" ? ElementTheme.Dark : ElementTheme.Default;
        // Matching Windows reads the theme the root now has; before it is on screen, the app's.
        T.Dark = t == "dark" || t != "light" && (Root.XamlRoot is null
            ? Application.Current.RequestedTheme == ApplicationTheme.Dark : Root.ActualTheme == ElementTheme.Dark);
        Root.Background = T.Bg;
        AppWindow.TitleBar.ButtonBackgroundColor = AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonForegroundColor = T.Ink.Color;
        AppWindow.TitleBar.ButtonHoverBackgroundColor = T.Hover.Color;
        View.RebuildAll();
    }

    /// <summary>Marks an element in the title bar as clickable while it is on screen.</summary>
    public T Interactive<T>(T element) where T : FrameworkElement
    {
        element.Loaded += (_, _) => interactive.Add(element);
        element.Unloaded += (_, _) => { interactive.Remove(element); Regions(); };
        return element;
    }

    void Regions()
    {
        if (Root.XamlRoot is null) return;
        var scale = Scale;
        var rects = interactive.Where(e => e.XamlRoot is not null && e.Visibility == Visibility.Visible).Select(e =>
        {
            var r = e.TransformToVisual(null).TransformBounds(new(0, 0, e.ActualWidth, e.ActualHeight));
            return new Windows.Graphics.RectInt32((int)(r.X * scale), (int)(r.Y * scale), (int)Math.Ceiling(r.Width * scale), (int)Math.Ceiling(r.Height * scale));
        }).ToArray();
        InputNonClientPointerSource.GetForWindowId(AppWindow.Id).SetRegionRects(NonClientRegionKind.Passthrough, rects);
    }
}
