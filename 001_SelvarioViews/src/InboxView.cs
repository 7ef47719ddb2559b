/*
 * Builds the tray popup's content: a header with the count of drafts waiting, a body chosen by
 * sign-in state and draft count, an optional error line from the inbox, and a footer of menu
 * actions. Toggle creates one shared Popup 360 wide on first use and flips it between hidden and
 * shown by the pointer. The constructor passes Shell.Inbox and App.Account to Watch, and each
 * Build queues a Fit so the open window resizes to its new content. Draft rows either approve
 * through Shell.Inbox.Approve or hide the popup and route the main window to the draft's file.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;
using System;
using System.Linq;

namespace Selvario.Views;

// The tray popup: drafts waiting for sign-off, with quick actions below.
public sealed class InboxView : View
{
    // One popup window, created on first use and reused across opens.
    public static Popup Window;

    public InboxView() { Watch(Shell.Inbox); Watch(App.Account); }

    public static void Toggle()
    {
        // The popup and its single InboxView are created only on the first toggle; later toggles
        // reuse them.
        Window ??= new(new InboxView(), 360);
        // A toggle while the popup is visible hides it, so the tray click both opens and closes
        // it.
        if (Window.Showing) { Window.Hide(); return; }
        Window.Show(true);
    }

    protected override UIElement Build()
    {
        var inbox = Shell.Inbox;
        // Only the SignedIn phase counts as signed in; every other phase gets the sign-in prompt
        // and a disabled Ask row.
        var on = App.Account.Phase == Account.Phases.SignedIn;
        var waiting = inbox.Drafts.Count;
        // The amber count appears only when signed in and at least one draft is waiting.
        var header = Ui.Pad(Ui.HStack(8,
            new SelvarioMark(20),
            Ui.Text("Selvario", 14, T.Ink, Ui.Semibold),
            Ui.Spacer(),
            on && waiting > 0 ? Ui.Text($"{waiting} waiting", 12, T.Amber, Ui.Semibold) : null), 14, 12);
        UIElement list;
        // Three bodies: signed out, signed in with no drafts, or a scrolling list capped at 380
        // high.
        if (!on) list = Ui.Pad(Ui.Text("Sign in to see what's waiting for you.", 13, T.Text2, ital: true), 14, 12);
        else if (waiting == 0) list = Ui.Pad(Ui.VStack(4,
            Ui.Text("Nothing to sign off", 13.5, T.Ink, Ui.Medium),
            Ui.Text("Drafts that need you show up here, and you'll get a notification.", 12, T.Muted, ital: true)), 14, 12);
        else list = Ui.MaxH(Ui.Scroll(Ui.Pad(Ui.VStack(2, [.. inbox.Drafts.Select(Row)]), 6), x: false), 380);
        var footer = Ui.Pad(Ui.VStack(0,
            MenuRow("Ask Selvario…", "\uE720", () => { Window?.Hide(); QuickAskView.Open(); }, enabled: on),
            MenuRow("Open Selvario", "\uE7F4", () => { Window?.Hide(); Shell.ShowMain(); }),
            MenuRow("Quit Selvario", "\uE711", Shell.Quit)), 6);
        var stack = Ui.VStack(0, header, Ui.Line(), list,
            inbox.Error is { } e ? Ui.Pad(Ui.Text(e, 12, T.Red, ital: true), 14, 6) : null,
            Ui.Line(), footer);
        // Queued rather than called, so Fit measures after this build's tree is in place; Fit does
        // nothing while the popup is hidden.
        DispatcherQueue.TryEnqueue(() => Window?.Fit());
        return Ui.Box(stack, T.Panel);
    }

    private static FrameworkElement Row(Inbox.Draft d)
    {
        // While the draft's id is in Approving, a spinner replaces the Approve button.
        var busy = Shell.Inbox.Approving.Contains(d.Id);
        return Ui.Tip(new Press(Ui.Pad(Ui.HStack(10,
            Pictures.ProjectTile(d.Project, 28),
            Ui.Fill(Ui.VStack(2,
                Ui.Text(d.Name, 13.5, T.Ink, Ui.Medium),
                Ui.Text($"v{d.V} by {d.Author} · {d.Project.Name}", 12, T.Muted),
                d.Note.Length > 0 ? Ui.Text(d.Note, 12, T.Muted, lines: 2) : null)),
            busy ? new Spinner(14) : Buttons.Lime("Approve", () => Shell.Inbox.Approve(d))), 8), () =>
            {
                // Hide the popup first, then route to the draft's project and file, then bring the
                // main window up.
                Window?.Hide();
                App.Router.Show(d.Project, new(FileId: d.FileId));
                Shell.ShowMain();
            }, null, T.Hover, 8), "Open " + d.Name);
    }

    /// <summary>
    /// Disabled rows are also drawn at 45% opacity.
    /// </summary>
    private static FrameworkElement MenuRow(string title, string glyph, System.Action click, bool enabled = true)
        => new Press(Ui.Pad(Ui.HStack(10, Ui.W(Ui.Icon(glyph, 13, T.Text2), 18),
            Ui.Text(title, 13, T.Ink), Ui.Spacer()), 8, 6), click, null, T.Hover, 6) { IsEnabled = enabled, Opacity = enabled ? 1 : .45 };
}
