/*
 * Renders a project's chat as a scrolling list of message rows above a composer, with a header
 * naming the focused file or the whole project. Signature returns the model values the pane
 * depends on, and Build assembles the pane from them. Build consumes any handed-over compose text,
 * marks the chat read, reconciles cached message views and lays out header, composer and drop
 * overlay. Reconcile caches each message's element under a string of everything that shapes its
 * row, so unchanged messages reuse their elements. Sending goes through the model's Ask, or
 * through ChatFiles when attachments are pending; ChatFiles also handles drag and drop and the
 * attachment UI for this view.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;
using Windows.System;
using static Selvario.Views.Ui;

namespace Selvario.Views;

/// <summary>Chat pane: header, message list and the composer at the bottom
/// (Enter sends, Shift+Enter for a newline).</summary>
public sealed class ChatView : View
{
    /// <summary>
    /// Model, focused file and the chat toggle are always read through the host, so they follow
    /// whichever model and active file it currently holds.
    /// </summary>
    private readonly ProjectView host;
    /// <summary>
    /// Every Build reuses this one TextBox, so typed text and caret survive rebuilds; with wrapping
    /// it grows from 44 to 190 pixels before it scrolls.
    /// </summary>
    private readonly TextBox input = new()
    {
        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = 14,
        BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
        Padding = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 0),
        MinHeight = 44, MaxHeight = 190,
    };
    private readonly StackPanel list = new() { Spacing = 20 };
    private readonly ScrollViewer scroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Disabled };
    /// <summary>
    /// Maps message Id to the cache key its view was built under; a null view means the message
    /// renders nothing but is still cached.
    /// </summary>
    private readonly Dictionary<string, (string Key, FrameworkElement? View)> messages = [];
    /// <summary>
    /// Starts at -1 so the first Reconcile never matches a real chat count and always scrolls to
    /// the end.
    /// </summary>
    private int shownCount = -1;
    /// <summary>
    /// Both fields are assigned only in Build; UpdateSend and Outline check for null because
    /// TextChanged and focus events can fire before the first Build.
    /// </summary>
    private Press sendButton = null!;
    private Border box = null!;

    public ChatView(ProjectView host)
    {
        this.host = host;
        input.Named("Message Selvario");
        Watch(host.Model);
        scroll.Content = list;
        list.Margin = new Microsoft.UI.Xaml.Thickness(16, 20, 16, 24);
        // Borderless field: kill the WinUI theme brushes for every state so the box is unframed
        // and keeps its size when focused.
        foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused" })
            input.Resources[key] = T.Clear;
        foreach (var key in new[] { "TextControlBorderBrush", "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused",
            "TextControlElevationBorderBrush", "TextControlElevationBorderFocusedBrush" })
            input.Resources[key] = T.Clear;
        // PreviewKeyDown sees Enter before the multi-line TextBox does, so marking it handled
        // stops the newline from being inserted.
        input.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            if (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) return; // shift+enter newline
            e.Handled = true;
            Send();
        };
        input.TextChanged += (_, _) => UpdateSend();
        input.GotFocus += (_, _) => Outline(true);
        input.LostFocus += (_, _) => Outline(false);
        Loaded += (_, _) => Model.MarkRead();
        AllowDrop = true;
        DragOver += (_, e) => ChatFiles.DragOver(this, e);
        DragLeave += (_, e) => ChatFiles.DragLeave(this, e);
        Drop += (_, e) => ChatFiles.Drop(this, e);
    }

    private ProjectModel Model => host.Model;
    private string? Focus => host.Active.FileId;
    private string? FocusName => Focus is { } id && Model.Files.GetValueOrDefault(id) is { } f ? f.Name : null;
    private bool Busy => Model.Chat.Any(m => m.Working);
    /// <summary>
    /// Whitespace-only text trims to length 0 and cannot be sent, and nothing can be sent while any
    /// message is still working.
    /// </summary>
    private bool CanSend => input.Text.Trim().Length > 0 && !Busy;

    /// <summary>
    /// FocusName is part of the signature, so the header label and placeholder follow the active
    /// file.
    /// </summary>
    protected override object Signature() => (Model.ChatStamp, Model.Loaded, Model.Compose, Model.Unread, FocusName);

    protected override UIElement Build()
    {
        // Text handed over to the composer: put it in and focus the field.
        if (Model.Compose is { } seed)
        {
            // Compose is cleared once used so a later Build does not overwrite the user's edits;
            // focus is queued on the dispatcher so it runs after this build returns.
            input.Text = seed;
            Model.Compose = null;
            input.SelectionStart = seed.Length;
            DispatcherQueue.TryEnqueue(() => input.Focus(FocusState.Programmatic));
        }
        if (Model.Unread > 0) Model.MarkRead();
        Reconcile();

        // Header
        var header = Ui.H(Ui.Pad(HStack(6,
            Text("Selvario", 13, T.Ink, Semibold),
            Text("· " + (FocusName ?? "whole project"), 12.5, T.Muted).Fill(),
            Buttons.Icon("\uE76C", () => host.SetChat(false), "Hide chat (Ctrl+J)")), 16, 0, 6, 0), 39);

        // Composer
        input.PlaceholderText = FocusName is { } n ? "Ask about " + ChatView.Short(n, 28) : "Ask anything about the project";
        // The send button is recreated on every Build; UpdateSend below sets its enabled state and
        // opacity.
        sendButton = Ui.Tip(new Press(Ui.H(Ui.W(Ui.CenterV(Ui.CenterH(Icon("\uE74A", 14, T.OnBrand))), 32), 32), Send, T.Brand, T.Faded(T.Brand, 0.85), 8), "Send");
        // This local Grid shadows the field; the field holds the outer bordered box that Outline
        // recolours.
        Grid box = Ui.Bottom(HStack(4, ChatFiles.ComposerButtons(this).Concat([sendButton]).ToArray()));
        // The border colour comes from the current focus state, so a rebuild while typing keeps
        // the focused outline.
        this.box = Ui.Pad(Box(ZStack(
            HStackTop(8, Ui.Fill(Keep(input)), box),
            ChatFiles.Recording(this)),
            T.Bg, 12, input.FocusState != FocusState.Unfocused ? T.Muted : T.LineStrong), 12, 10, 10, 10);
        UpdateSend();
        Grid composer = Ui.Pad(VStack(6, [.. ChatFiles.Pending(this), this.box]), 12);

        // The drop overlay sits outside the scroller, over the whole pane.
        var pane = VStack(0, header, Line(false, null), Ui.Fill(Keep(scroll)), composer);
        return Panes(0, Line(true, null), Ui.Fill(Box(ZStack(pane, ChatFiles.DropHint(this)), T.Side, 0, null)));
    }

    private void Outline(bool on) { if (box != null) box.BorderBrush = on ? T.Muted : T.LineStrong; }

    private void UpdateSend()
    {
        if (sendButton == null) return;
        // Pending attachments enable sending even with empty text or a busy chat, matching Send,
        // which skips the CanSend check on that path.
        var on = CanSend || ChatFiles.HasPending(this);
        sendButton.IsEnabled = on;
        sendButton.Opacity = on ? 1.0 : 0.4;
    }

    private void Reconcile()
    {
        var rows = new List<UIElement?>();
        // Before the chat loads, skeleton rows stand in for one user bubble and one reply.
        if (!Model.Loaded)
            rows.Add(VStack(18, Ui.Right(Kit.Skeleton(190, 38, 14)), VStack(9, Kit.Skeleton(double.NaN, 11, 6), Kit.Skeleton(double.NaN, 11, 6), Kit.Skeleton(170, 11, 6))));
        else if (Model.Chat.Count == 0)
            rows.Add(Text($"Ask Selvario anything about {Model.Project.Name}: draft a doc, plan a sprint, check a design against the stories.", 13.5, T.Muted, null, true));

        string? lastId = Model.Chat.LastOrDefault()?.Id;
        foreach (var message in Model.Chat)
        {
            var live = Model.Live.GetValueOrDefault(message.Id);
            // Any change to theme, text, streaming or working flags, live sequence, cards, last
            // position, attachment state or docs stamp changes the key. Last position is included
            // because choice pills appear only on the last message.
            var key = $"{T.Dark}|{message.Text?.Length}|{message.Text?.GetHashCode()}|{message.Streaming}|{message.Working}|{live?.Seq}|{message.CardsJson?.ToJsonString().GetHashCode()}|{message.Id == lastId}|{ChatFiles.Key(this, message)}|{Model.DocsStamp}";
            // A message whose key is unchanged keeps its existing element; otherwise a new one is
            // built and stored.
            if (!messages.TryGetValue(message.Id, out var cached) || cached.Key != key)
                messages[message.Id] = cached = (key, Message(message, live, message.Id == lastId));
            if (cached.View is { } v) rows.Add(v);
        }
        // ToList takes a snapshot so entries for messages no longer in the chat can be removed
        // while iterating.
        foreach (var gone in messages.Keys.Except(Model.Chat.Select(m => m.Id)).ToList()) messages.Remove(gone);

        // If every row is the same element in the same order, the children are left alone and the
        // scroll position is untouched.
        bool identical = rows.Count == list.Children.Count && rows.Select((w, i) => ReferenceEquals(w, list.Children[i])).All(x => x);
        if (!identical)
        {
            // The list follows the end if the view was within 80 pixels of the bottom or the
            // message count changed. For example, with a scrollable height of 1000 and an offset
            // of 950, the gap is 50, so it sticks.
            bool wasAtEnd = scroll.ScrollableHeight - scroll.VerticalOffset < 80 || shownCount != Model.Chat.Count;
            list.Children.Clear();
            foreach (var row in rows) list.Children.Add(row);
            if (wasAtEnd) ScrollToEnd();
        }
        shownCount = Model.Chat.Count;
    }

    /// <summary>
    /// Runs at low priority after the new children are added; UpdateLayout refreshes
    /// ScrollableHeight before the jump, and the final true disables animation.
    /// </summary>
    private void ScrollToEnd() => DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
    {
        scroll.UpdateLayout();
        scroll.ChangeView(null, scroll.ScrollableHeight, null, true);
    });

    /// <summary>Center-truncate a file name (the middle rarely matters).</summary>
    public static string Short(string name, int limit = 32)
    {
        if (name.Length <= limit) return name;
        // Keeps head characters from each end. With limit 28, head is 13, so a 40-character name
        // becomes 13 + "…" + 13 = 27 characters; an even limit yields one under it.
        int head = (limit - 1) / 2;
        return name[..head] + "…" + name[^head..];
    }

    /// <summary>Send from the UI (the send button and Enter): ships any attached files along with
    /// the text, otherwise the text with the focused file as context.</summary>
    public void Send()
    {
        var text = input.Text.Trim();
        // With attachments pending, the field is cleared and the text, possibly empty, goes to
        // ChatFiles even while busy.
        if (ChatFiles.HasPending(this)) { input.Text = ""; ChatFiles.Send(this, text); return; }
        if (!CanSend) return;
        input.Text = "";
        Model.Ask(text, Focus, null, "chat", null); // fire-and-forget: the UI updates from the model
    }

    public TextBox Field => input;
    public ProjectView Host => host;

    /// <summary>One message: a user bubble, or grouped steps and prose, activity while this is
    /// the in-flight message, and structured cards (drafts / choices / uploads).</summary>
    private FrameworkElement? Message(ChatMessage message, LiveFrame? live, bool isLast)
    {
        if (message.IsUser)
        {
            // Attachments come first, then the text bubble; its corner radius flattens the
            // bottom-right corner.
            var user = new List<UIElement?>(ChatFiles.Attachments(this, message));
            if (!string.IsNullOrEmpty(message.Text))
            {
                var label = Ui.Selectable(Ui.LineHeight(Text(message.Text, 14, T.Ink, null, true), 21));
                user.Add(new Border { Child = label, Background = T.Active, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(16, 16, 4, 16),
                    Padding = new Microsoft.UI.Xaml.Thickness(14, 10, 14, 10), HorizontalAlignment = HorizontalAlignment.Right });
            }
            // A user message with no attachments and no text yields no row.
            if (user.All(p => p == null)) return null;
            var userPanel = VStack(6, user.ToArray());
            // Right-aligns each child and indents 40 pixels on the left, so user messages sit on
            // the right.
            foreach (var child in userPanel.Children.OfType<FrameworkElement>()) child.HorizontalAlignment = HorizontalAlignment.Right;
            return Ui.Margin(userPanel, 40, 0, 0, 0);
        }

        // A working message with no live frame still counts as in flight; only a live frame marked
        // Done ends it early.
        bool isWorking = message.Working && live?.Done != true;
        var blocks = Groups(message, live);
        var rows = new List<UIElement?>();
        for (int index = 0; index < blocks.Count; index++)
        {
            var (steps, text) = blocks[index];
            if (steps != null)
            {
                // Each step line gets a small icon and is limited to two lines of muted text.
                rows.Add(VStack(4, steps.Select(s => (UIElement)HStackTop(6,
                    Ui.Margin(Icon("\uE73E", 10.5, T.Muted), 0, 3, 0, 0), Text(s, 12.5, T.Muted, null, false, 2).Fill())).ToArray()));
            }
            else if (text != null)
            {
                // Trailing caret while the model is producing this text.
                rows.Add(VStack(0, ProjectViews.ChatText(text, host), (isWorking && index == blocks.Count - 1) ? Ui.Margin(Caret(), 0, 4, 0, 0) : null));
            }
        }
        // The spinner shows when there are no groups yet, since the default tuple has a null Text,
        // or when the last group is steps rather than prose.
        if (isWorking && blocks.LastOrDefault().Text == null)
            rows.Add(HStack(8, new Spinner(14), Text("Thinking…", 13, T.Muted), Spacer()));

        foreach (var card in message.Cards)
        {
            switch (card)
            {
                case ChatCard.Drafts d: rows.Add(DraftsCard(d.Files)); break;
                // Choice pills appear only on the last message, and only once it has finished
                // working; cards of other kinds are ignored.
                case ChatCard.Choices c when isLast && !isWorking: rows.Add(Pills(c.Options)); break;
                case ChatCard.Upload u: rows.Add(ChatFiles.UploadCard(this, u.UploadId)); break;
            }
        }
        if (!rows.Any(i => i != null)) return null;
        return VStack(10, rows!.ToArray());
    }

    /// <summary>
    /// Consecutive steps merge into one group, and whitespace-only prose is dropped. For example,
    /// step a, step b, text "x", step c gives [a, b], then "x", then [c].
    /// </summary>
    private static List<(List<string>? Steps, string? Text)> Groups(ChatMessage m, LiveFrame? live)
    {
        // While streaming, use the live frame's blocks (or its steps and text); otherwise the
        // stored blocks, falling back to the stored steps and text.
        IEnumerable<ReplyBlock> source;
        if (m.Streaming && live != null)
        {
            // The collection initializer applies only to the fallback list, so when live Blocks
            // exist they are used as they are. Otherwise live steps are followed by one text
            // block.
            var accumulated = live.Blocks ?? new List<ReplyBlock>((live.Steps ?? new List<string>()).Select(s => new ReplyBlock("step", s)))
                { new("text", live.Text) };
            source = accumulated;
        }
        else
        {
            var stored = m.Blocks;
            // Stored blocks are used only when there is at least one; otherwise steps and text are
            // rebuilt the same way as for a live frame.
            source = stored is { Count: > 0 } ? stored
                : new List<ReplyBlock>((m.Steps ?? new List<string>()).Select(s => new ReplyBlock("step", s))) { new("text", m.Text ?? "") };
        }
        var groups = new List<(List<string>? Steps, string? Text)>();
        foreach (var block in source)
        {
            if (block.Kind == "step")
            {
                // A step joins the previous group only when that group is also steps.
                if (groups.Count > 0 && groups[^1].Steps is { } steps) steps.Add(block.Text);
                else groups.Add(([block.Text], null));
            }
            else
            {
                var prose = block.Text.Trim();
                if (prose.Length > 0) groups.Add((null, prose));
            }
        }
        return groups;
    }

    private static FrameworkElement Caret()
    {
        var caret = Ui.Left(Ui.H(Ui.W(Box(null, T.Brand), 7), 15));
        // The animation starts in Loaded so that each caret instance blinks on its own visual.
        caret.Loaded += (_, _) =>
        {
            var visual = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(caret);
            var blink = visual.Compositor.CreateScalarKeyFrameAnimation();
            // Fully opaque for the first half second, then a near-instant switch to transparent
            // for the second half, repeated forever.
            blink.InsertKeyFrame(0f, 1f); blink.InsertKeyFrame(0.5f, 1f); blink.InsertKeyFrame(0.51f, 0f); blink.InsertKeyFrame(1f, 0f);
            blink.Duration = TimeSpan.FromSeconds(1);
            blink.IterationBehavior = Microsoft.UI.Composition.AnimationIterationBehavior.Forever;
            visual.StartAnimation("Opacity", blink);
        };
        return caret;
    }

    private FrameworkElement DraftsCard(IReadOnlyList<ChatCard.DraftRef> files)
    {
        var rows = files.Select(d =>
        {
            var file = Model.Files.GetValueOrDefault(d.FileId);
            var label = HStack(8, Icon(G.Of(file), 12, file?.Kind == "markdown" ? T.Blue : T.Muted), Text(d.Path, 12.5, T.Ink, null, false, 0, T.Mono));
            // The version tag shows only when the draft reference carries a version number.
            var status = HStack(8, d.VersionNumber is int v ? Text($"v{v} draft", 12, T.Amber, null, false, 0, T.Mono) : null,
                Text(file == null ? "removed" : Status(d, file), 11, T.Muted));
            var row = new PushRow(label, status) { Spacing = 6, LineSpacing = 2 };
            bool removed = file == null;
            var press = new Press(Ui.Pad(row, 8, 6), () => host.Open(d.FileId), null, T.Hover, 8);
            // A draft whose file is gone shows "removed" and cannot be opened.
            press.IsEnabled = !removed;
            return (UIElement)press;
        });
        return Ui.Pad(Box(VStack(0, rows.ToArray()), null, 12, T.LineStrong), 4);
    }

    private string Status(ChatCard.DraftRef d, FileRow file)
    {
        // While the file's latest version is a draft, the label names the first approving member
        // with a known first name, then the first approving role's short name, then "approval".
        if (Model.Latest(file.Id)?.IsDraft == true)
        {
            // A draft waits for review: name the first reviewing member, else the approving role.
            var roles = Roles_.Approvers(file.DocRole);
            var waiting = Model.Project.Members.Where(m => Roles_.CanApprove(m.Roles, file.DocRole))
                .Select(m => App.Account.People.GetValueOrDefault(m.PersonId)?.First).OfType<string>();
            return "waiting for " + (waiting.FirstOrDefault() ?? (roles.Count > 0 ? Roles_.Short(roles[0]) : "approval"));
        }
        // Any kind other than "copy" or "updated-draft" is labelled as a new file.
        if (d.Kind == "copy") return "edited copy";
        return d.Kind == "updated-draft" ? "updated" : "new file";
    }

    private FrameworkElement Pills(IReadOnlyList<string> options)
    {
        var pills = new WrapPanel { Spacing = 6 };
        foreach (var option in options)
        {
            var label = Text(option, 12.5, T.Text2, null, true);
            var pill = Ui.Pad(Box(label, null, 14, T.LineStrong), 12, 5);
            // Pressing a pill sends its text as a new chat question, using the current focused
            // file.
            var press = new Press(pill, () => Model.Ask(option, Focus, null, "chat", null), null, T.Hover, 14);
            // The hover styling darkens the label and border while the pointer is over the pill
            // and restores both on exit.
            press.PointerEntered += (_, _) => { label.Foreground = T.Ink; pill.BorderBrush = T.Muted; };
            press.PointerExited += (_, _) => { label.Foreground = T.Text2; pill.BorderBrush = T.LineStrong; };
            pills.Children.Add(press);
        }
        return pills;
    }
}
