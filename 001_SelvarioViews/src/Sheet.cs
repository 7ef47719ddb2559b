using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Selvario.Views;

// A centred modal panel over a dimmed scrim. A tap behind the panel or Escape
// closes it unless it is busy; focus moves to its first control once it loads.
public sealed class Sheet
{
  // Every open sheet, in the order they were opened.
  public static readonly List<Sheet> Open = new();
  readonly Grid overlay;

  // While set, neither the scrim nor Escape closes the sheet.
  public bool Busy { get; set; }

  // True from Show until Close.
  public bool IsOpen { get; private set; }

  Sheet(Func<Sheet, FrameworkElement> content, double width)
  {
    overlay = new Grid
    {
      Background = T.Faded(new SolidColorBrush(Microsoft.UI.Colors.Black), T.Dark ? 0.6 : 0.35),
    };
    var panel = new Border
    {
      Child = content(this),
      Background = T.Panel,
      BorderBrush = T.Line,
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(14),
      MaxWidth = width,
      Margin = new Thickness(24, 56, 24, 24),
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalAlignment = VerticalAlignment.Center,
    };
    // Marks taps on the panel handled so they do not bubble to the overlay and close the sheet.
    panel.Tapped += (_, e) => e.Handled = true;
    overlay.Tapped += (_, _) => { if (!Busy) Close(); };
    overlay.KeyDown += (_, e) =>
    {
      if (e.Key != VirtualKey.Escape || Busy) return;
      e.Handled = true;
      Close();
    };
    overlay.Children.Add(panel);
  }

  public static Sheet Show(Func<Sheet, FrameworkElement> content, double width = 480)
  {
    var sheet = new Sheet(content, width);
    // The overlay goes last in the root's children, so it draws above the page and any sheet
    // already open.
    App.Window.Root.Children.Add(sheet.overlay);
    sheet.IsOpen = true;
    Open.Add(sheet);
    // Focus waits for Loaded because the controls cannot take focus until they are in the live
    // tree; Escape only reaches the overlay's KeyDown while focus is inside it.
    sheet.overlay.Loaded += (_, _) =>
      (FocusManager.FindFirstFocusableElement(sheet.overlay) as Control)?.Focus(FocusState.Programmatic);
    return sheet;
  }

  public void Close()
  {
    // A second Close, from the scrim, Escape or the close button, does nothing, so Closed fires
    // once per sheet.
    if (!IsOpen) return;
    IsOpen = false;
    // Removing the overlay from the root takes the scrim and panel off screen together.
    App.Window.Root.Children.Remove(overlay);
    Open.Remove(this);
    Closed?.Invoke();
  }

  public event Action? Closed;

  // Header, scrolling body and an actions row; the actions row is left out when
  // no buttons are given.
  public static FrameworkElement Frame(Sheet s, string title, string? subtitle,
    FrameworkElement content, params UIElement[] buttons)
  {
    // The whole frame is capped at 720 high and the body scrolls, so a long sheet keeps its header
    // and actions row visible.
    return Ui.MaxH(Ui.VStack(0,
      Ui.Pad(Ui.HStackTop(12,
        Ui.Fill(Ui.VStack(4,
          Ui.Text(title, 17, T.Ink, Ui.Semibold, wrap: true),
          subtitle == null ? null : Ui.Text(subtitle, 13, T.Text2, wrap: true))),
        Buttons.Icon("\uE711", s.Close, "Close")), 24, 20, 16, 0),
      Ui.Fill(Ui.Scroll(Ui.Pad(content, 24, 16, 24, 20))),
      buttons.All(b => b == null) ? null
        : Ui.VStack(0, Ui.Line(false),
          Ui.Pad(Ui.HStack(8, new[] { Ui.Spacer(0) }.Concat(buttons).ToArray()), 24, 14))), 720);
  }
}
