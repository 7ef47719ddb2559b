/*
 * Lays out the app's top bars as a 48-high, three-column grid with a hairline below, so each bar
 * is 49 high. Brand supplies the logo group, and AccountMenu builds the avatar button whose flyout
 * holds navigation, photo items, theme choices, a site link and sign-out. Theme choices save the
 * preference and then call App.Window.Themed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;

namespace Selvario.Views;

// Every top bar keeps the same height and columns: leading, a stretching middle, trailing.
public static class TopBar
{
    public static FrameworkElement Frame(UIElement leading, UIElement middle, UIElement trailing,
                                         Brush background = null)
    {
        // A CaptionInset of zero or less falls back to 138; eight is added either way, so 0 gives
        // 146 and 180 gives 188 of right padding.
        var cut = App.Window.CaptionInset;
        var grid = new Grid
        {
            Height = 48,
            Background = background ?? T.Side,
            Padding = new Thickness(16, 0, (cut > 0 ? cut : 138) + 8, 0),   // clear of the caption buttons
            ColumnSpacing = 16,
            ColumnDefinitions =
            {
                new() { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new() { Width = GridLength.Auto },
            },
        };
        // The cast means trailing must be a FrameworkElement, or this line throws.
        Grid.SetColumn((FrameworkElement)trailing, 2);
        grid.Children.Add(leading);
        // A middle that isn't a FrameworkElement, null included, is skipped, and the star column
        // stays empty.
        if (middle is FrameworkElement f) { Grid.SetColumn(f, 1); grid.Children.Add(f); }
        grid.Children.Add(trailing);
        return Ui.H(Ui.VStack(0, grid, Ui.Line()), 49);     // one hairline under everything, not one per caller
    }

    public static FrameworkElement Brand() => Ui.HStack(8,
        new SelvarioMark(24),
        Ui.Spacing(Ui.Text("selvario", 16, T.Ink, Ui.Semibold), -0.6));

    // The avatar menu shown in the top bars: account, projects, theme and sign-out.
    public static FrameworkElement AccountMenu()
    {
        var acc = App.Account;
        // The theme is read once, so the radio ticks show the choice as it was when the menu was
        // built.
        var current = Prefs.Theme;
        var menu = Menus.Flyout([
            Menus.Label(acc.Email),
            Menus.Line(),
            Menus.Item("All projects", () => App.Router.Home(), "\uE80F"),
            .. Sheets.PhotoItems(),
            Menus.Sub("Theme", "\uE790",
                Menus.Radio("Match Windows", "theme", current == "system", () => Theme("system")),
                Menus.Radio("Light", "theme", current == "light", () => Theme("light")),
                Menus.Radio("Dark", "theme", current == "dark", () => Theme("dark"))),
            Menus.Item("Open selvario.app", () => _ = Windows.System.Launcher.LaunchUriAsync(Backend.Site.Url("app")), "\uE774"),
            Menus.Line(),
            Menus.Item("Sign out", () => acc.SignOut(), "\uF3B1")]);
        // The press handler does nothing; the menu opens through the attached Flyout.
        var pill = Ui.Named(new Press(Pictures.Avatar(acc.Me, 30), () => { }, null, null, 15) { Flyout = menu }, "Account");
        // A lingering hover shows the account's name.
        return App.Window.Interactive(Ui.Tip(pill, acc.Me?.Name));
    }

    /// <summary>
    /// Stores the choice in Prefs.Theme, which Popup.Show also reads, then calls Themed.
    /// </summary>
    static void Theme(string t) { Prefs.Theme = t; App.Window.Themed(); }
}
