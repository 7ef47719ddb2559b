using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Selvario.Views;

/// <summary>
/// Flyout construction, so a menu reads as its contents rather than as rows of <c>new MenuFlyoutItem</c>. A
/// null entry is skipped, which lets an action appear only when it applies:
/// <code>Menus.Flyout(Menus.Item("Edit", edit), canDelete ? Menus.Item("Delete", delete) : null)</code>
/// </summary>
public static class Menus
{
    public static MenuFlyout Flyout(params MenuFlyoutItemBase?[] items)
    {
        var flyout = new MenuFlyout();
        // Null entries are skipped, so a conditional item can be passed inline as null when it
        // does not apply.
        foreach (var item in items) if (item is not null) flyout.Items.Add(item);
        return flyout;
    }

    public static MenuFlyoutItem Item(string text, Action click, string? glyph = null, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
        if (glyph is not null) item.Icon = new FontIcon { Glyph = glyph, FontFamily = T.Icons };
        // The handler drops the sender and event args so callers pass a plain action.
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>A non-clickable line, for a section name over the items beneath it.</summary>
    public static MenuFlyoutItem Label(string text) => new() { Text = text, IsEnabled = false };

    public static MenuFlyoutSeparator Line() => new();

    public static MenuFlyoutSubItem Sub(string text, string? glyph, params MenuFlyoutItemBase?[] items)
    {
        var sub = new MenuFlyoutSubItem { Text = text };
        if (glyph is not null) sub.Icon = new FontIcon { Glyph = glyph, FontFamily = T.Icons };
        // Null entries are skipped here as in Flyout, so a submenu whose items are all null ends
        // up empty rather than failing.
        foreach (var item in items) if (item is not null) sub.Items.Add(item);
        return sub;
    }

    /// <summary>A checked choice among a set, sharing a group so only one stays on, a setting rather than an action.</summary>
    public static RadioMenuFlyoutItem Radio(string text, string group, bool on, Action click)
    {
        // Items sharing a group name are mutually exclusive, so checking one unchecks the rest in
        // that group.
        var item = new RadioMenuFlyoutItem { Text = text, GroupName = group, IsChecked = on };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>Attaches a context menu, and returns the element so it composes inline.</summary>
    public static T WithMenu<T>(this T e, MenuFlyout? menu) where T : UIElement
    {
        // A null menu leaves any existing context flyout in place rather than clearing it.
        if (menu is not null) e.ContextFlyout = menu;
        return e;
    }
}
