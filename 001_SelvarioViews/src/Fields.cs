/*
 * Builds the app's TextBox and PasswordBox inputs with a shared font size, padding, corner radius
 * and border, and passes each through Form.Hairline before returning it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Selvario.Views;

// Text and password fields at the app's shared size, padding and corner radius,
// each given a hairline border.
public static class Fields
{
  /// <summary>
  /// A multiline box gets a NaN height, so it grows with its text, and uses height as its minimum;
  /// it also accepts Return and wraps. A single-line box stays fixed at height.
  /// </summary>
  public static TextBox Box(string placeholder, bool multiline = false, double height = 44)
    => Form.Hairline(new TextBox
    {
      PlaceholderText = placeholder,
      FontSize = 14,
      Height = multiline ? double.NaN : height,
      MinHeight = multiline ? height : 0,
      Padding = new Thickness(10, multiline ? 9 : 11, 10, 8),
      CornerRadius = new CornerRadius(10),
      BorderThickness = new Thickness(1),
      AcceptsReturn = multiline,
      TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
      VerticalContentAlignment = VerticalAlignment.Center,
    }, false);

  public static PasswordBox Password(double height = 44)
    => Form.Hairline(new PasswordBox
    {
      FontSize = 14,
      Height = height,
      Padding = new Thickness(10, 11, 10, 8),
      CornerRadius = new CornerRadius(10),
      BorderThickness = new Thickness(1),
    }, false);
}
