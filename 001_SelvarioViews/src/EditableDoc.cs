using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;
using Windows.Foundation;

namespace Selvario.Views;

/// <summary>
/// A block-by-block editable markdown document. Each paragraph renders as markdown and gives way to a
/// small markdown field when clicked: what you type is what you get, and your words are saved as they are.
/// The document renders virtualized once it grows beyond a screenful of blocks, so a long file opens as fast
/// as a short one.
/// </summary>
internal sealed class EditableDoc : View
{
    private const int Virtualize = 40;

    /// <summary>What is open for editing: which of the drawn blocks, if any, and what that makes the count.</summary>
    private readonly record struct Drawn(int Index, int? Editing, int Count);

    private readonly ProjectView host;
    private readonly string fileId;

    private readonly TextBox input = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 15,
        BorderThickness = new(0),
        Padding = new(5, 8, 56, 8),
        MinHeight = 0,
        IsSpellCheckEnabled = true,
        PlaceholderText = "Write in markdown: # for a heading, - for a list, **bold**",
    };

    private readonly DispatcherQueueTimer timer;
    private bool editable;
    private bool hideStatusLine;
    private int? editing;                                          // which block is open
    private DocBlocks? origin;                                     // the text it opened from
    private string content = "";
    private string originBlock = "";                               // what that block read as, to follow a re-draw
    private bool blocksDark;
    private Dictionary<string, Border> blocks = [];                // rendered blocks, by text and occurrence
    private Task saving = Task.CompletedTask;
    private string wanted = "";
    private readonly List<string> sent = [];
    private DateTime linkAt;

    public EditableDoc(ProjectView host, string fileId)
    {
        this.host = host;
        this.fileId = fileId;
        // This block is the whole editing surface now: every trace of a text box around it is removed.
        input.Resources["TextControlBackground"] = T.Clear;
        input.Resources["TextControlBackgroundPointerOver"] = T.Clear;
        input.Resources["TextControlBackgroundFocused"] = T.Clear;
        input.Resources["TextControlBorderBrush"] = T.Clear;
        input.Resources["TextControlBorderBrushPointerOver"] = T.Clear;
        input.Resources["TextControlBorderBrushFocused"] = T.Clear;
        input.Resources["TextControlElevationBorderBrush"] = T.Clear;
        input.Resources["TextControlElevationBorderFocusedBrush"] = T.Clear;

        input.TextChanged += (_, _) =>
        {
            if (editing is null) return;
            timer.Stop();
            timer.Start();
        };
        // Enter still makes a new paragraph, which is how blocks are told apart while you are in one.
        // Escape closes the block, the way it closes a menu.
        input.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Escape) return;
            e.Handled = true;
            Finish();
        };
        // Moving anywhere but the block itself closes it and saves: your last words are never left behind.
        Typing.Follow(input, () => { if (!Typing.InMenu(input)) Finish(); });
        timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(600);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => SaveNow();
    }

    private ProjectModel Model => host.Model;

    private string Typed => input.Text.ReplaceLineEndings("\n");

    /// <summary>What the member reads: the same blocks the file holds on disk.</summary>
    public void Show(string text, bool canEdit, bool hide)
    {
        // The file can still carry our own text from an instant or two ago while our save is in the air.
        if (text != content && sent.Contains(text) && text != sent[^1]) text = content;
        // Blocks are drawn with or without hover, tooltip and tap handlers depending on the edit
        // right, so cached ones cannot be reused across a change of it.
        if (canEdit != editable) blocks.Clear();                  // which blocks show the edit mark changed
        var changed = text != content || canEdit != editable || hide != hideStatusLine;

        // Finish commits into content before the check below. Rebase then only runs when editing
        // is still open after that.
        if (!canEdit && editing is not null) Finish();            // they lost the right to edit while one was open
        // Texts we sent ourselves are skipped here: they come from this editor and need no
        // re-aligning.
        if (editing is not null && text != content && !sent.Contains(text)) Rebase(text);

        content = text;
        editable = canEdit;
        hideStatusLine = hide;
        if (changed && editing is null) Invalidate();
    }

    /// <summary>Another member's text arrived while a block was open: follow the block that was being edited.</summary>
    private void Rebase(string text)
    {
        if (editing is not { } old || origin is not { } before) return;
        var after = new DocBlocks(text);

        // A block inside the document is looked for by its exact text, taking the match nearest
        // its old index. For example, old 3 with matches at 1 and 5 picks 1, since ties go to the
        // lower index. The trailing "new paragraph" slot follows to the new end.
        var at = old < before.Count
            ? Enumerable.Range(0, after.Count).Where(k => after.Source(k) == originBlock).OrderBy(k => Math.Abs(k - old)).Cast<int?>().FirstOrDefault()
            : after.Count;
        // No matching text but an unchanged count means the block was most likely edited in place,
        // so the same index is kept.
        if (at is null && after.Count == before.Count) at = old;
        // When the block can't be found, the editor stays on the old origin and Finish writes into
        // that older text.
        if (at is null) return;

        origin = after;
        editing = at;
        Invalidate();
    }

    /// <summary>
    /// While editing, the signature ignores content: foreign text that Rebase did not follow must
    /// not rebuild and disturb the open field.
    /// </summary>
    protected override object Signature() => editing is not { } edited
        ? (content.Length, content.GetHashCode(), editable, hideStatusLine)
        : ("editing", edited, origin?.Lines.Count);

    protected override UIElement Build()
    {
        var parts = editing is not null && origin is not null ? origin : new DocBlocks(content);
        if (blocksDark != T.Dark) { blocks.Clear(); blocksDark = T.Dark; }  // its code and table colors differ
        // Reuse is only kept for short documents. Virtualized rows are recreated by the repeater,
        // so a cache would hold elements it no longer shows.
        var reuse = parts.Count <= Virtualize;                    // only drawn blocks are worth keeping
        var drawn = new Dictionary<string, Border>();             // the blocks this pass used, recycled ones included
        var occurrences = new Dictionary<string, int>();
        var stack = new List<UIElement>();
        for (var i = 0; i < parts.Count; i++)
        {
            var source = parts.Source(i);
            if (hideStatusLine && source.StartsWith("**Status:**")) continue;
            // The open block keeps its index even when the status line is hidden, because indices
            // count every part.
            if (editing == i) { stack.Add(Field()); continue; }

            occurrences[source] = occurrences.GetValueOrDefault(source) + 1;
            var at = new Drawn(i, editing, parts.Count);          // what clicking this block should open
            var key = $"{occurrences[source]}\u0001{source}";
            var box = reuse && blocks.TryGetValue(key, out var shown) ? shown : Block(source);
            // The Tag is refreshed on every pass because a recycled box's click handler reads its
            // position from here, not from a captured value.
            box.Tag = at;                                         // the same block answers where it now sits
            drawn[key] = box;
            stack.Add(reuse ? Keep(box) : box);
        }
        // Only the boxes used this pass survive, so removed paragraphs do not pile up in the
        // cache.
        blocks = reuse ? drawn : [];                              // others are scrolled off and rebuilt on return
        if (editable)
        {
            // Index Count means "a new paragraph at the end". Begin and Rebase both use this slot.
            if (editing == parts.Count) stack.Add(Field());
            else
            {
                var end = new Drawn(parts.Count, editing, parts.Count);
                stack.Add(new Press(Ui.Pad(Ui.HStack(6,
                    Ui.Icon("\uE710", 11, T.Muted),
                    Ui.Text(parts.Count == 0 ? "Start writing" : "Add a paragraph", size: 13, color: T.Muted),
                    Ui.Spacer()), 0, 6), () => Begin(end)));
            }
        }

        if (reuse) return StoryParts.Reading(Ui.VStack(16, stack.ToArray()), 664);
        // A long document renders lazily: only the blocks on screen are built, in bounded stacks.
        var rows = new ItemsRepeater { ItemsSource = stack, Layout = new StackLayout { Spacing = 16 }, VerticalCacheLength = 4 };
        return StoryParts.Reading(rows, 664);
    }

    private Border Block(string source)
    {
        var box = new Border { Padding = new(10, 4, 10, 4), Margin = new(-10, -4, -10, -4), CornerRadius = new(6), Background = T.Clear };
        var toggle = editable ? new Action<int, bool>((i, done) => { if (box.Tag is Drawn at) Toggle(at, i, done); }) : null;
        box.Child = Ui.Left(Markdown.View(source, MarkdownStyle.Doc, toggle, uri => { linkAt = DateTime.UtcNow; host.OpenLink(uri); }));
        if (!editable) return box;                                // closed folders never offer to edit

        ToolTipService.SetToolTip(box, "Click to edit");
        box.PointerEntered += (_, _) => box.Background = T.Faded(T.Hover, 0.55);
        box.PointerExited += (_, _) => box.Background = T.Clear;
        // Tapped, not Pressed: taps on buttons drawn inside the block are left to them, and opening the
        // editor waits a moment so that a link just followed in the block keeps it closed.
        box.AddHandler(UIElement.TappedEvent, new TappedEventHandler((_, e) =>
        {
            if (Within<Microsoft.UI.Xaml.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject, box) ||
                box.Tag is not Drawn at) return;
            var when = DateTime.UtcNow;
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                // A tap that bubbles from a followed link arrives close to the link's own
                // timestamp. Opening is queued at low priority so the link handler sets linkAt
                // first, and the 400 ms window then suppresses the editor.
                if ((when - linkAt).Duration() < TimeSpan.FromMilliseconds(400)) return;
                Begin(at);
            });
        }), handledEventsToo: true);
        return box;
    }

    /// <summary>Is there an element of kind <typeparamref name="TKind"/> between <paramref name="e"/> and <paramref name="stop"/>?</summary>
    private static bool Within<TKind>(DependencyObject? e, DependencyObject stop)
    {
        for (var step = e; step != null && step != stop; step = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(step))
            if (step is TKind) return true;
        return false;
    }

    private FrameworkElement Field()
    {
        var done = Ui.Bottom(Ui.Right(new Press(Ui.Pad(Ui.Text("Done", 12, T.BrandText, Ui.Medium), 8), Finish)));
        return Ui.Margin(Ui.Pad(Ui.Box(Ui.ZStack(Keep(input), done), T.Bg, 8, T.Faded(T.BrandText, 0.55)), 6, 0), -12, 0, -12, 0);
    }

    /// <summary>Opens block <paramref name="i"/> for editing.</summary>
    internal void Begin(int i) => Begin(new Drawn(i, editing, (editing is not null && origin is not null ? origin : new DocBlocks(content)).Count));

    /// <summary>Opens the block a reader clicked, as it reads in the text now, and focuses it.</summary>
    private void Begin(Drawn at)
    {
        if (!editable) return;                                    // closed folders never become editable
        // Another block in the document could have been open: close it (saving) and find this one again.
        var i = Finished(at);
        var parts = new DocBlocks(content);

        origin = parts;
        // The clamp covers a document that shrank between drawing and clicking. Index Count opens
        // an empty trailing block.
        editing = Math.Clamp(i, 0, parts.Count);
        originBlock = parts.Source(editing.Value);
        input.Text = originBlock;
        host.Changes[fileId] = false;
        host.Shown.Remove(fileId);
        Invalidate();
        // Focus is deferred until after Invalidate has rebuilt the tree and the field is attached.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            input.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
            input.Select(input.Text.Length, 0);
        });
    }

    /// <summary>Where a drawn block's own text lies once the block open for editing, if any, has let go of the document.</summary>
    private int Finished(Drawn at)
    {
        Finish();                                                 // commit whatever was open, saved and shared
        var end = new DocBlocks(content).Count;                   // what it is now, however many paragraphs it added
        // Blocks at or before the edited one keep their index. Later ones shift by the change in
        // count. For example, index 7 drawn with 10 blocks, after an edit that made 12, becomes 9.
        return at.Editing is not { } edited || at.Index <= edited ? at.Index : at.Index + end - at.Count;
    }

    /// <summary>Commits the open block into the document and closes the editor, saving it.</summary>
    private void Finish()
    {
        timer.Stop();
        // Stopping the timer first means a pending autosave cannot fire after the block is closed.
        if (editing is not { } i || origin is not { } parts) return;
        var text = parts.Replacing(i, Typed);
        // Edit state is cleared before Invalidate so Build draws from content rather than the
        // stale origin.
        editing = null;
        origin = null;
        if (text != content)
        {
            content = text;
            Save(text);
        }
        Invalidate();
    }

    /// <summary>Commits the open block into the document and saves it, keeping the editor open for typing on.</summary>
    private void SaveNow()
    {
        if (editing is not { } i || origin is not { } parts) return;
        var text = parts.Replacing(i, Typed);
        if (text == content) return;
        content = text;
        Save(text);
    }

    /// <summary>Toggles a task marker inside the block that is drawn in place, keeping the rest of that block's source intact.</summary>
    private void Toggle(Drawn at, int index, bool done)
    {
        // The toggle works on the committed content. When the clicked block was the open one, its
        // typed text is saved first and the task marker is applied to that.
        var i = Finished(at);                                     // close whatever is open; this block may well be it
        var parts = new DocBlocks(content);
        var marked = Md.ToggleTask(parts.Source(i), index, done);
        var text = parts.Replacing(i, marked);
        if (text == content) return;
        content = text;
        Save(text);
        Invalidate();
    }

    /// <summary>Writes the document to disk now, after whatever has already been saved of it has finished.</summary>
    private void Save(string text)
    {
        wanted = text;
        sent.Add(text);
        // Only recent sends are remembered, enough to recognise echoes of saves still in the air
        // in Show.
        if (sent.Count > 12) sent.RemoveAt(0);
        var before = saving;
        // Saves are chained so writes reach disk in order. Each one waits for the previous, even
        // one that failed.
        saving = Settle();

        async Task Settle()
        {
            try { await before; } catch { /* an earlier save failing is not ours to report */ }
            // An intermediate text is skipped once a newer one is wanted, so a burst of edits
            // writes only the last.
            if (wanted != text) return;                           // a newer save writes the document
            try { await Model.SaveDraft(fileId, text); }
            catch (Exception e) { Alert.Show("Couldn't save your edit", e.Message); }
        }
    }
}

/// <summary>How a document's two versions differ, drawn as one document: edits keep their place.</summary>
internal static class DocDiff
{
    public static FrameworkElement View(string old, string @new)
    {
        var stack = BlockDiff.Runs(old, @new).Select(run => (UIElement)(run.Kind switch
        {
            DiffKind.Added => Marked(Ui.Left(Markdown.View(run.Text, MarkdownStyle.Doc)), T.Green, 0.1),
            DiffKind.Removed => Marked(Struck(Ui.Left(Markdown.View(run.Text, MarkdownStyle.Doc))), T.Red, 0.09, 0.75),
            _ => Ui.Left(Markdown.View(run.Text, MarkdownStyle.Doc)),
        })).ToList();
        // The same 40-block threshold as the editor: longer diffs render lazily.
        return stack.Count <= 40 ? Ui.VStack(16, stack.ToArray()) :
            new ItemsRepeater { ItemsSource = stack, Layout = new StackLayout { Spacing = 16 }, VerticalCacheLength = 4 };
    }

    private static FrameworkElement Marked(FrameworkElement view, SolidColorBrush color, double tint, double opacity = 1)
    {
        view.Opacity = opacity;
        return new Grid
        {
            Background = T.Faded(color, tint),
            CornerRadius = new(4),
            Margin = new(-10, 0, -10, 0),
            Children =
            {
                Ui.Pad(Ui.Box(view), 10, 4),
                new Border { Width = 3, Background = color, HorizontalAlignment = HorizontalAlignment.Left },
            },
        };
    }

    private static FrameworkElement Struck(FrameworkElement e)
    {
        Strike(e);
        return e;
    }

    /// <summary>Strikes through every word of a subtree, whatever panels happen to sit between them.</summary>
    internal static void Strike(object? n)
    {
        switch (n)
        {
            case TextBlock t: t.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough; break;
            case RichTextBlock r: r.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough; break;
            case Panel p: foreach (var child in p.Children) Strike(child); break;
            case Border b: Strike(b.Child); break;
            case Viewbox v: Strike(v.Child); break;
            case ContentControl c: Strike(c.Content); break;
            case UserControl u: Strike(u.Content); break;
            // Only element sources can be walked. Rows the repeater has not realised are still
            // struck, because this walks the source list and not the visual tree.
            case ItemsRepeater r when r.ItemsSource is IEnumerable<UIElement> items: foreach (var child in items) Strike(child); break;
        }
    }
}
