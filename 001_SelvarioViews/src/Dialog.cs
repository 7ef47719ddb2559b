using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Selvario.Views;

// A dialog, shown as a right-docked pane: a fixed head (title + close), a scrolling
// middle (Build()), and an anchored foot of actions. Subclasses supply Title, Actions(),
// and the middle. All state lives in the subclass and survives re-render because the
// subclass object is captured by the render-root lambda — never recreate a dialog to
// repaint it; just change the state and Invalidate().
public abstract class Dialog : View
{
    // The pane this dialog is shown in, once Open() has been called. Held so that state
    // owned by the dialog (busy, etc.) can be pushed *into* the pane. See Busy below.
    protected Sheet? sheet;

    protected abstract string Title { get; }

    // The trailing footer actions.
    protected abstract IEnumerable<UIElement> Actions();

    private readonly Part head;
    private readonly Part foot;

    protected Dialog()
    {
        // Head and foot are separate roots that watch the account themselves, so they repaint
        // without rebuilding the scrolling middle.
        head = new Part(Head, App.Account);
        foot = new Part(Foot, App.Account);
        Watch(App.Account);
    }

    // The header's secondary line (host · version); null for none.
    protected virtual string? Subtitle => null;

    // Extra footer actions to the left of the trailing group (e.g. Delete on the server form).
    protected virtual IEnumerable<UIElement> Leading() => [];

    private string? copied;
    private int copies;
    private bool busy;

    // Lock the dialog while an action is in flight: the state is pushed into the sheet,
    // so a slow save can't be closed-over and lost.
    protected bool Busy
    {
        get => busy;
        set
        {
            busy = value;
            if (sheet is not null) sheet.Busy = value;
        }
    }

    /// <summary>
    /// Repaints only the footer, for when just button state changed and the middle and head can
    /// stay as they are.
    /// </summary>
    protected void ButtonsChanged() => foot.Invalidate();

    protected void Changed()
    {
        // Three roots now: this (middle), head, and foot.
        Invalidate();
        head.Invalidate();
        foot.Invalidate();
    }

    UIElement Head()
    {
        var titleBlock = Ui.VStack(4,
            Ui.Text(Title, 17, T.Ink, Ui.Semibold, wrap: true),
            Subtitle is { } subtitle ? Ui.Text(subtitle, 13, T.Text2, wrap: true) : null);
        // Close is ignored while Busy, so a save in flight cannot be dismissed from the header.
        return Ui.HStackTop(12, Ui.Fill(titleBlock), Buttons.Icon("\uE711", () => { if (!Busy) sheet!.Close(); }, "Close"));
    }

    UIElement Foot()
    {
        var row = new List<UIElement>();
        row.AddRange(Leading());
        row.Add(Ui.Spacer());
        row.AddRange(Actions());
        return Ui.HStack(8, [.. row]);
    }

    // Shows this dialog as a sheet.
    public Sheet Open(double width = 600) => Sheet.Show(s =>
    {
        sheet = s;
        // Busy may have been set before Open, when there was no sheet to push it into; copy it
        // across now.
        s.Busy = busy;
        // The head and foot stay fixed while only the middle scrolls, all capped at 720 high.
        var fixedHead = Ui.MaxH(Ui.VStack(0,
            Ui.Pad(Ui.Box(head), 24, 20, 16, 0),
            Ui.Fill(Ui.Scroll(Ui.Pad(Ui.Box(this), 24, 16, 24, 20))),
            Ui.VStack(0, Ui.Line(), Ui.Pad(Ui.Box(foot), 24, 14))), 720);
        return fixedHead;
    }, width);

    protected void Close() => sheet?.Close();

    // Focus a newly-shown dialog's field once the sheet is shown.
    protected static void FocusFirst(Control field) => Form.FocusSoon(field);

    // Briefly shows "✓ Copied" on a button keyed by `key`, then reverts. One copy flow for
    // every dialog; IsCopied() reads the current state in the button's label closure.
    protected void Copy(string key, string text)
    {
        Clips.Copy(text);
        copied = key;
        var copy = ++copies;
        Changed();
        var queue = DispatcherQueue;
        // The dispatcher queue is captured here because the continuation runs off the UI thread;
        // the reset must be marshalled back before touching state.
        Task.Delay(1600).ContinueWith(_ => queue.TryEnqueue(() =>
        {
            // Only clear when no later copy came, so a second copy within 1.6 s (same key or not)
            // keeps its own full display time.
            if (copies == copy) { copied = null; Changed(); }
        }));
    }

    protected bool IsCopied(string key) => copied == key;
}
