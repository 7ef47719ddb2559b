using System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Selvario.Core;
using static Selvario.Views.T;

namespace Selvario.Views;

// A small always-on-top window hosting a single view: placed by the tray or centred
// on screen, and hidden again when it loses the foreground or Escape is pressed.
public sealed class Popup : Window
{
    public Popup(UIElement content, double width)
    {
        this.width = width;
        root.Children.Add(content);
        Content = root;
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            // Keeps the border but drops the title bar, so the popup has no caption of its own.
            p.SetBorderAndTitleBar(hasBorder: true, hasTitleBar: false);
            p.IsResizable = p.IsMaximizable = p.IsMinimizable = false;
            p.IsAlwaysOnTop = true;
        }
        AppWindow.IsShownInSwitchers = false;
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Selvario.ico"));
        // Lose the foreground and we are gone - but only once the window is actually placed.
        Activated += (_, e) =>
        {
            // Before the first Show the window can be deactivated during setup; ignoring that
            // stops it hiding itself before it is ever placed.
            if (e.WindowActivationState != WindowActivationState.Deactivated || !placed) return;
            // Deferred at low priority so the foreground check runs after the switch settles; if
            // focus came back to this window it stays open.
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                if (Shell.Foreground() != WindowNative.GetWindowHandle(this)) AppWindow.Hide();
            });
        };
        // Handled so the key does not reach anything else once the popup hides.
        root.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; AppWindow.Hide(); } };
    }

    public bool Showing => AppWindow.IsVisible;
    private readonly double width;
    private bool placed;
    private readonly Grid root = new();

    public void Show(bool byPointer)
    {
        var t = Prefs.Theme;
        // Any value other than "light" or "dark" follows the system theme.
        root.RequestedTheme = t == "light" ? ElementTheme.Light : t == "dark" ? ElementTheme.Dark : ElementTheme.Default;
        root.Background = T.Panel;
        var (x, y) = TrayIcon.Cursor();
        var area = DisplayArea.GetFromPoint(new(x, y), DisplayAreaFallback.Primary).WorkArea;
        // The scale comes from the main window's root, not the display under the cursor; with no
        // XamlRoot yet it is 1.
        var scale = Scale(area);
        // Build the hosted view now if it hasn't been yet, so the measure below sees its content.
        if (root.Children[0] is View top && top.Content is null) top.BuildNow();
        root.Measure(new(width, double.PositiveInfinity));   // fit content before showing - no pop-in
        var w = (int)(width * scale);
        // Height is capped at 620 logical pixels; the extra 2 leaves room for the border. At scale
        // 1.5 and content 400 high this is 602.
        var h = (int)(Math.Min(root.DesiredSize.Height, 620) * scale) + 2;
        // By the tray: clamped inside the work area. Otherwise: centred, a quarter of the way down.
        var px = byPointer ? Math.Clamp(x - w / 2, area.X + 12, area.X + area.Width - w - 12) : area.X + (area.Width - w) / 2;
        // A cursor in the lower half, as with a bottom taskbar, puts the popup above it; otherwise
        // just below the top edge.
        var py = byPointer ? (y > area.Y + area.Height / 2 ? area.Y + area.Height - h - 12 : area.Y + 12)
                           : area.Y + area.Height / 4;
        // Place and size before showing, so it never appears at a stale size.
        AppWindow.MoveAndResize(new(px, py, w, h));
        // Set before Show so the deactivation handler can act from now on.
        placed = true;
        AppWindow.Show();
        Activate();
        // Forces the popup to the foreground, since activating alone from a tray click may not
        // take focus.
        TrayIcon.Foreground(WindowNative.GetWindowHandle(this));
    }

    // After a build the body reports its real size; resize to it, keeping the bottom
    // edge in place when the window sits in the lower half of the screen.
    public void Fit()
    {
        // A hidden popup is sized again by Show, so there is nothing to do.
        if (!AppWindow.IsVisible) return;
        root.Measure(new(width, double.PositiveInfinity));
        var scale = root.XamlRoot?.RasterizationScale ?? 1;
        var pos = AppWindow.Position;
        var h = (int)(Math.Min(root.DesiredSize.Height, 620) * scale) + 2;
        var bottom = pos.Y + AppWindow.Size.Height;
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Only the height changes; width and left edge stay. A popup at the bottom grows upward.
        AppWindow.MoveAndResize(new(pos.X, bottom > work.Y + work.Height / 2 ? bottom - h : pos.Y, AppWindow.Size.Width, h));
    }

    public void Hide() => AppWindow.Hide();

    private static double Scale(Windows.Graphics.RectInt32 area) => App.Window.Root.XamlRoot?.RasterizationScale ?? 1;
}
