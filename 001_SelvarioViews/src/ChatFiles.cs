/*
 * Keeps per-chat input state in a weak table keyed by the ChatView, so each chat has its own
 * pending paths, recorder, drop hint, recording preview and set of uploads whose filing is in
 * flight. File paths arrive through the picker or a drop, all pass through Attach, are drawn as
 * removable chips by Pending, and Send hands them to the model with the typed text before clearing
 * them. Upload cards read each upload's status from the model and route every filing action
 * through one local helper that marks the id busy and redraws. RecordingBar turns a finished
 * recording into text appended to the chat field, sending it when asked. Nearly every change ends
 * in chat.Invalidate, which rebuilds the sidebar from this state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Selvario.Core;
using Windows.Storage.Pickers;
using G = Selvario.Views.G;

namespace Selvario.Views;

/// <summary>The chat sidebar takes things in: choosing files, holding them for a message, drag-and-drop,
/// the microphone, and the cards that show an upload's progress and let the person file it.</summary>
public static class ChatFiles
{
    /// <summary>
    /// A ConditionalWeakTable ties each State's lifetime to its ChatView, so nothing has to remove
    /// entries when a chat goes away.
    /// </summary>
    static readonly ConditionalWeakTable<ChatView, State> states = new();
    static readonly Windows.UI.Text.FontWeight Regular = Microsoft.UI.Text.FontWeights.Normal;

    /// <summary>What the recorder is showing for this chat right now: its bars and the time they were measured at.</summary>
    internal static void PreviewRecording(ChatView chat, List<float> levels, TimeSpan elapsed)
    {
        // While a preview is set, RecordingBar draws these levels and this time instead of the
        // recorder's own, and treats the bar as recording.
        Of(chat).Preview = (levels, elapsed);
        chat.Invalidate();
    }

    /// <summary>
    /// GetValue creates the State on first use, so every caller for the same chat shares one
    /// instance.
    /// </summary>
    static State Of(ChatView chat) => states.GetValue(chat, _ => new State());

    static bool CanUpload(ChatView chat) => Roles_.CanEdit(chat.Host.Model.Roles);

    /// <summary>Whether an answer is still being worked on.</summary>
    static bool Busy(ChatView chat) => chat.Host.Model.Chat.Any(m => m.Working);

    /// <summary>The chatbox's right-hand buttons; attaching a file is editor work, so everyone else only gets the mic.</summary>
    public static IEnumerable<UIElement> ComposerButtons(ChatView chat)
    {
        // The attach button depends on the person's roles; the microphone is offered to everyone.
        if (CanUpload(chat))
            yield return Buttons.Icon("\uE723", () => Pick(chat), "Attach files");
        yield return Buttons.Icon("\uE720", () => Listen(chat), "Speak instead of typing");
    }

    /// <summary>Anything above the box: why the recorder failed, then the files a message would carry.</summary>
    public static IEnumerable<UIElement> Pending(ChatView chat)
    {
        var st = Of(chat);
        // The recorder's error is drawn even when no files are pending, which is why it comes
        // before the early exit.
        if (st.Recorder.Error is { } error)
            yield return Ui.Text(error, 12.5, T.Red, null, true);
        var pending = st.Pending;
        if (pending.Count == 0) yield break;
        // Enter sends these, so the hint is the door out for someone who opens the panel later meaning only to look.
        chat.Field.PlaceholderText = "Add a message, or just send";
        var wrap = new WrapPanel { Spacing = 6 };
        foreach (var path in pending)
        {
            var name = Path.GetFileName(path);
            // The remove button edits the State's own pending list, then redraws so the chip
            // disappears.
            var remove = Ui.Tip(new Press(Ui.H(Ui.W(Ui.CenterV(Ui.CenterH(Ui.Icon("\uE711", 8.5, T.Muted))), 18), 18), () =>
            {
                pending.Remove(path); chat.Invalidate();
            }, null, T.Hover, 4), "Remove " + name);
            var chip = Ui.HStack(6, Ui.Icon(G.Of(new FileRow { Name = name }), 11, T.Muted), Ui.MaxW(Ui.Text(name, 12.5, T.Ink), 220),
                Ui.Text(Size(path), 12.5, T.Muted), remove);
            wrap.Children.Add(Ui.H(Ui.Pad(Ui.Box(chip, T.Active, 7, thickness: 1), 9, 0, 4), 26));
        }
        yield return wrap;
    }

    static string Size(string path)
    {
        // SizeLabel is borrowed from ChatUpload so chips and sent attachments format sizes alike;
        // if the file is gone or unreadable, Length throws and the chip shows no size.
        try { return new ChatUpload { Size = new FileInfo(path).Length }.SizeLabel; }
        catch { return ""; }
    }

    public static bool HasPending(ChatView chat) => Of(chat).Pending.Count > 0;

    /// <summary>Leaves the box as it was when Busy waves the send off: someone typed it.</summary>
    public static void Send(ChatView chat, string text)
    {
        var st = Of(chat);
        // A non-empty text while an answer is working is put back in the field and nothing is
        // sent, so pending files stay. An empty text while busy still goes through: text "" makes
        // the test false and the files are sent.
        if (text.Length > 0 && Busy(chat))
        {
            chat.Field.Text = text;
            return;
        }
        // The list is copied before Clear, so the model gets paths that later edits to Pending
        // cannot touch.
        var paths = st.Pending.ToList();
        st.Pending.Clear();
        chat.Invalidate();
        chat.Host.Model.SendFromChat(paths, text, chat.Host.Active.FileId);
    }

    /// <summary>Duplicates are dropped because picking the same file twice, or once by dialog and once by dropping it, would otherwise file it twice.</summary>
    internal static void Attach(ChatView chat, IEnumerable<string> paths)
    {
        var pending = Of(chat).Pending;
        foreach (var path in paths)
            if (!pending.Contains(path)) pending.Add(path);
        chat.Invalidate();
        // Focus goes back to the field so Enter sends straight after attaching.
        chat.Field.Focus(FocusState.Programmatic);
    }

    static async Task Pick(ChatView chat)
    {
        // The "*" filter allows any file type. A desktop WinUI app has to tie the picker to its
        // window handle before showing it.
        var picker = new FileOpenPicker { FileTypeFilter = { "*" } };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        var picked = await picker.PickMultipleFilesAsync();
        // Cancelling the dialog returns no files, so nothing is attached and nothing is redrawn.
        if (picked.Count > 0) Attach(chat, picked.Select(f => f.Path));
    }

    /// <summary>The same frame the sidebar uses, so it reads as belonging to it rather than as a second window.</summary>
    public static UIElement DropHint(ChatView chat)
    {
        var hint = Ui.Margin(Kit.Dashed(Ui.Box(
                Ui.CenterV(Ui.CenterH(Ui.VStack(6,
                    Ui.CenterH(Ui.Icon("\uE898", 24, T.BrandText)),
                    Ui.CenterH(Ui.Text("Drop to attach", 14, T.Ink, Ui.Semibold)),
                    Ui.CenterH(Ui.Text("Nothing is sent until you press send.", 13, T.Muted))))),
                T.Faded(T.Side, 0.95), 16, thickness: 1), 16, T.Faded(T.BrandText, 0.5)), 8);
        // Not hit-testable, so the overlay never takes drag events or clicks meant for the panel
        // beneath it; it starts hidden and only DragOver shows it.
        hint.IsHitTestVisible = false;
        hint.Visibility = Visibility.Collapsed;
        // Only the most recently built hint is kept, and it is the one the drag handlers show and
        // hide.
        Of(chat).DropHint = hint;
        return hint;
    }

    /// <summary>Anything but editors is ignored silently.</summary>
    public static void DragOver(ChatView chat, DragEventArgs e)
    {
        // A drag carrying no storage items, such as plain text, leaves AcceptedOperation
        // untouched, so the drop is refused and the hint stays hidden.
        if (!CanUpload(chat) || !e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return;
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        e.DragUIOverride.Caption = "Attach";
        e.Handled = true;
        if (Of(chat).DropHint is { } hint) hint.Visibility = Visibility.Visible;
    }

    /// <summary>The drag events also fire from rows inside the panel, so it checks the pointer has actually left the box.</summary>
    public static void DragLeave(ChatView chat, DragEventArgs e)
    {
        var p = e.GetPosition(chat);
        // Only a point strictly inside the bounds counts as still over the chat. With a width of
        // 300, X = 300 or X = 0 hides the hint.
        if (p.X > 0 && p.Y > 0 && p.X < chat.ActualWidth && p.Y < chat.ActualHeight) return;
        if (Of(chat).DropHint is { } hint) hint.Visibility = Visibility.Collapsed;
    }

    public static async void Drop(ChatView chat, DragEventArgs e)
    {
        // The hint is hidden before any check, so it also goes away when the drop is refused.
        if (Of(chat).DropHint is { } hint) hint.Visibility = Visibility.Collapsed;
        if (!CanUpload(chat) || !e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return;
        // Handled is set before the await because the event has already returned by the time the
        // await resumes.
        e.Handled = true;
        var items = await e.DataView.GetStorageItemsAsync();
        // OfType keeps files only, so dropped folders are ignored.
        Attach(chat, items.OfType<Windows.Storage.StorageFile>().Select(f => f.Path));
    }

    /// <summary>
    /// Each call builds a new bar, but every bar for a chat shares that chat's State.
    /// </summary>
    public static UIElement Recording(ChatView chat) => new RecordingBar(chat, Of(chat));

    static async Task Listen(ChatView chat)
    {
        await Of(chat).Recorder.Start();
        // The redraw after Start shows either the recording bar or, through Pending, the
        // recorder's error.
        chat.Invalidate();
    }

    /// <summary>The uploads <see cref="Attachments"/> draws, so its cards can be told apart from the message's text and from one another.</summary>
    public static string Key(ChatView chat, ChatMessage m)
    {
        // User messages list their attachment ids; other messages take ids from their Upload
        // cards.
        IReadOnlyList<string> ids = m.IsUser ? m.Attachments : m.Cards.OfType<ChatCard.Upload>().Select(u => u.UploadId).ToList();
        if (ids.Count == 0) return "";
        var records = chat.Host.Model.Records.GetValueOrDefault("upload");
        var busy = Of(chat).Busy;
        // Each id contributes the hash of its record's JSON, plus "*" while it is busy, so the key
        // changes whenever a record or its busy flag does. Two ids with the second one busy give
        // "123|-456*"; a missing record leaves only the star or nothing.
        return string.Join("|", ids.Select(id => $"{records?.GetValueOrDefault(id)?.ToJsonString().GetHashCode()}{(busy.Contains(id) ? "*" : "")}"));
    }

    /// <summary>Icon, name and size in one block for each file a message carries.</summary>
    public static IEnumerable<UIElement> Attachments(ChatView chat, ChatMessage m)
    {
        foreach (var id in m.Attachments)
        {
            // Ids the model doesn't know are skipped without a placeholder.
            if (chat.Host.Model.UploadOf(id) is not { } upload) continue;
            var file = Ui.HStack(8,
                Ui.Icon(G.Of(new FileRow { Name = upload.Name }), 12, T.Ink),
                Ui.MaxW(Ui.Text(upload.Name, 13, T.Ink), 240),
                Ui.Text(upload.SizeLabel, 13, T.Muted));
            // CornerRadius runs top-left, top-right, bottom-right, bottom-left, so only the
            // bottom-right corner is tight.
            yield return new Border
            {
                Child = file, Background = T.Active,
                CornerRadius = new CornerRadius(12, 12, 4, 12), Padding = new Thickness(12, 8, 12, 8),
            };
        }
    }

    /// <summary>An upload's card: still reading, removed, filed, or waiting to be told where. Null for an unknown upload.</summary>
    public static UIElement? UploadCard(ChatView chat, string uploadId)
    {
        var model = chat.Host.Model;
        if (model.UploadOf(uploadId) is not { } upload) return null;
        // Read once per build; the helper below redraws when the flag changes, so the button state
        // stays current.
        var busy = Of(chat).Busy.Contains(uploadId);

        // HashSet.Add returns false when the id is already busy, so a second click while work runs
        // does nothing. Failures are logged and swallowed, and the id is released either way.
        async void File(Func<Task> work)
        {
            var st = Of(chat);
            if (!st.Busy.Add(uploadId)) return;
            chat.Invalidate();
            try { await work(); }
            catch (Exception e) { Log.Error("filing an upload", e); }
            st.Busy.Remove(uploadId);
            chat.Invalidate();
        }

        // Any status other than the three named, including null, falls through to the folder
        // picker.
        switch (upload.Status)
        {
            case "reading":
                return Ui.HStack(8, new Spinner(13), Ui.Fill(Ui.Text($"Reading {upload.Name}…", 13, T.Muted, null, true)));
            case "removed":
                return Ui.Text($"Removed {upload.Name}.", 13, T.Muted, null, true);
            case "filed":
                // If NodeId is missing or not in Files, the line reads "the project" and no Open
                // link is offered.
                var node = upload.NodeId is null ? null : model.Files.GetValueOrDefault(upload.NodeId);
                var line = Ui.Runs(13.5, (upload.Auto == true ? "Filed it in " : "Put it in ", T.Ink, Regular),
                    (node is not null ? model.FolderPath(node.ParentId) : "the project", T.Ink, Regular), (".", T.Ink, Regular));
                // The second run is the folder path, drawn in monospace to set it off from the
                // sentence.
                if (line.Inlines[1] is Microsoft.UI.Xaml.Documents.Run path) { path.FontFamily = T.Mono; path.FontSize = 12.5; }
                return Ui.VStack(6,
                    upload.Auto == true && upload.Summary is { } summary ? Ui.LineHeight(Ui.Text(summary, 13.5, T.Text2, null, true), 21) : null,
                    Ui.HStackTop(8, Ui.Margin(Ui.Icon("\uE73E", 11, T.Green), top: 4), Ui.Fill(line)),
                    Ui.Margin(Ui.Left(Ui.HStack(14, node is not null ? Link("Open", () => chat.Host.Open(node.Id)) : null,
                        Link("Move", () => File(() => model.UnfileUpload(uploadId, false))),
                        Link("Undo", () => File(() => model.UnfileUpload(uploadId, true))))), left: 19));
            default:
                var options = upload.Options.ToList();
                // A pick from outside the offered options is appended, so a folder chosen under
                // Another folder still shows as selected.
                if (upload.Picked is { } picked && !options.Contains(picked)) options.Add(picked);
                var children = new List<UIElement>
                {
                    upload.Summary is null ? null : Ui.LineHeight(Ui.Text(upload.Summary, 13.5, T.Ink, null, true), 21),
                    Ui.Text("Which folder should it go in?", 13, T.Muted),
                };
                foreach (var o in options)
                {
                    var isPicked = o == upload.Picked;
                    var label = Label(model, o);
                    var row = Ui.VStack(1, Ui.Left(Ui.HStack(6, Ui.Text(label, 13, T.Ink, Ui.Medium, family: T.Mono), o == upload.Suggestion ? Ui.Text("suggested", 12, T.BrandText) : null)), Ui.Text(Hint(model, o, label), 12, T.Muted));
                    var radio = Ui.H(Ui.W(Ui.ZStack(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 15, Height = 15,
                        Stroke = isPicked ? T.BrandText : T.Muted, StrokeThickness = 1.5 }, isPicked ? Ui.CenterH(Ui.Dot(7, T.BrandText)) : null), 15), 15);
                    children.Add(new Press(Ui.Pad(Ui.Box(Ui.HStackTop(10, Ui.Margin(radio, top: 2), Ui.Fill(row)),
                        isPicked ? T.BrandSoft : null, 8, isPicked ? T.BrandText : T.LineStrong), 12, 8),
                        () => File(() => model.PickUpload(uploadId, o)), null, null, 8));
                }
                // Ordinal sorting puts paths in plain character order, with no culture rules.
                var folders = model.Files.Values.Where(f => f.IsFolder).Select(f => (Id: f.Id, Path: model.FolderPath(f.Id)))
                    .OrderBy(f => f.Path, StringComparer.Ordinal).ToList();
                var entries = new List<MenuFlyoutItemBase>
                {
                    Menus.Item("/ (project root)", () => File(() => model.PickUpload(uploadId, UploadTarget.Root))),
                };
                entries.AddRange(folders.Select(f => Menus.Item(f.Path, () => File(() => model.PickUpload(uploadId, UploadTarget.In(f.Id))))));
                var flyout = Menus.Flyout(entries.ToArray());
                // The press action is empty; clicking opens the attached flyout.
                var another = new Press(Ui.H(Ui.HStack(4, Ui.Text("Another folder", 12.5, T.Text2),
                    Ui.Icon("\uE70D", 9, T.Text2)), 28), () => { }, null, null, 0) { Flyout = flyout };
                children.Add(Ui.Left(another));
                // busy is passed through, which ties the button to whether this upload is being
                // filed.
                var put = Buttons.Lime("Put it there", () => File(() => model.FileUpload(uploadId, null, false)), true, null, true, busy);
                put.HorizontalAlignment = HorizontalAlignment.Stretch;
                children.Add(put);
                return Ui.Pad(Ui.Box(Ui.VStack(8, [.. children]), T.Panel, 12, T.LineStrong), 14);
        }
    }

    /// <summary>
    /// A new folder is labelled with its name plus a slash; an existing one goes through
    /// FolderPath.
    /// </summary>
    static string Label(ProjectModel model, UploadTarget t) => t.NewFolder is { } n ? n + "/" : model.FolderPath(t.FolderId);

    static string Hint(ProjectModel model, UploadTarget t, string label)
    {
        if (t.NewFolder is { } name)
            return model.Files.Values.Any(f => f.IsFolder && f.ParentId == null && f.Name == name) ? "call and meeting notes" : "new folder";
        // Checks run in order on the label, so "research/changes" gets the research hint.
        if (label.Contains("research")) return "with the other research";
        if (label.Contains("changes")) return "attach to a change request";
        if (label.Contains("design")) return "design files";
        // "/" is the root's label; any other existing folder gets the plain hint.
        return label == "/" ? "the project's top level" : "existing folder";
    }

    internal static FrameworkElement Link(string title, Action click) => Buttons.Link(title, click, 12.5, T.Text2);

    sealed class State
    {
        public FrameworkElement? DropHint;
        /// <summary>
        /// Set only while Finish waits, so the transcribing line can say the text will be sent.
        /// </summary>
        public bool Sending;
        public (List<float> Levels, TimeSpan Elapsed)? Preview;
        public readonly List<string> Pending = [];
        public readonly Recorder Recorder = new();
        /// <summary>
        /// Upload ids whose filing is running; used to stop repeat clicks and to mark keys and
        /// buttons.
        /// </summary>
        public readonly HashSet<string> Busy = [];
    }

    sealed class RecordingBar : View
    {
        readonly ChatView chat;
        readonly State st;
        /// <summary>
        /// Focus is requested once each time the bar appears and reset when it goes idle, so
        /// rebuilds don't keep pulling focus back.
        /// </summary>
        bool focused;

        public RecordingBar(ChatView chat, State st)
        {
            this.chat = chat;
            this.st = st;
            Watch(st.Recorder);
            // The bar must be able to take focus for Escape and Enter to reach its key handler.
            IsTabStop = true;
            UseSystemFocusVisuals = false;
            PreviewKeyDown += (_, e) =>
            {
                // Keys follow the recorder's own state, not the preview, so they do nothing during
                // a preview.
                if (st.Recorder.State != Recorder.States.Recording) return;
                if (e.Key == Windows.System.VirtualKey.Escape)
                {
                    e.Handled = true;
                    Discard();
                    return;
                }
                if (e.Key == Windows.System.VirtualKey.Enter)
                {
                    e.Handled = true;
                    // While an answer is working, Enter stops and leaves the text for editing
                    // instead of sending.
                    Finish(!ChatFiles.Busy(chat));
                }
            };
        }

        Recorder R => st.Recorder;

        /// <summary>A preview on screen counts as recording, whatever the recorder itself is doing.</summary>
        Recorder.States State => st.Preview.HasValue ? Recorder.States.Recording : R.State;

        protected override UIElement Build()
        {
            Visibility = State == Recorder.States.Idle ? Visibility.Collapsed : Visibility.Visible;
            if (State == Recorder.States.Idle)
            {
                focused = false;
                return new Grid();
            }
            if (!focused)
            {
                focused = true;
                // Low priority lets the new content reach the tree before focus is requested.
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => Focus(FocusState.Programmatic));
            }
            UIElement content;
            if (State == Recorder.States.Transcribing)
            {
                content = Ui.Pad(Ui.HStack(8, new Spinner(14, T.BrandText),
                    Ui.Text(st.Sending ? "Sending what you said…" : "Turning what you said into text…", 13, T.Text2), Ui.Spacer(0)), 4, 0);
            }
            else
            {
                var bars = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 3,
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                };
                // Each level is scaled to 28 pixels with a floor of 3: 0.5 gives 14, 0.05 gives 3.
                foreach (var level in st.Preview?.Levels ?? R.Levels)
                    bars.Children.Add(Ui.H(Ui.W(Ui.Box(null, T.Faded(T.Ink, 0.7), 1.5), 3), Math.Max(3, Math.Round(level * 28f))));
                // Elapsed is truncated to whole seconds; 75 seconds shows as "1:15".
                var seconds = (int)(st.Preview?.Elapsed ?? R.Elapsed).TotalSeconds;
                var canSend = !ChatFiles.Busy(chat);
                var send = Ui.Tip(new Press(Ui.H(Ui.W(Ui.CenterV(Ui.CenterH(Ui.Icon("\uE74A", 14, T.OnBrand))), 32), 32),
                    () => Finish(true), T.Brand, T.Faded(T.Brand, 0.85), 8),
                    canSend ? "Send (Enter)" : "Selvario is still answering: stop, then edit");
                // Disabled and dimmed rather than hidden, so the tooltip can say why.
                send.IsEnabled = canSend;
                send.Opacity = canSend ? 1 : 0.4;
                content = Ui.HStack(8,
                    Buttons.Icon("\uE711", Discard, "Discard (Esc)", 14),
                    Ui.Dot(10, T.Red),
                    Ui.W(Ui.Text($"{seconds / 60}:{seconds % 60:00}", 12.5, T.Text2, family: T.Mono), 40),
                    Ui.H(Ui.Clipped(Ui.Fill(Ui.Box(bars, null, 0))), 32),
                    Buttons.Icon("\uE73E", () => Finish(false), "Stop, then edit before sending", 14),
                    send);
            }
            return Ui.Stretch(Ui.Box(content, T.Bg, 0));
        }

        void Discard()
        {
            R.Cancel();
            chat.Field.Focus(FocusState.Programmatic);
        }

        async void Finish(bool send)
        {
            // Stops a second Finish, such as Enter followed by a click, from finishing twice.
            if (R.State != Recorder.States.Recording) return;
            st.Sending = send;
            // A null result leaves the field as it was and skips sending.
            var text = await R.Finish(chat.Host.Model.Project.Id);
            st.Sending = false;
            var field = chat.Field;
            if (text != null)
                field.Text = string.Join(" ", new[] { field.Text.Trim(), text }.Where(x => x.Length > 0));
            chat.Invalidate();
            if (text != null && send)
            {
                // Sending returns early, skipping the refocus below.
                chat.Send();
                return;
            }
            field.Focus(FocusState.Programmatic);
            // The caret goes to the end so typing continues after the added words.
            field.SelectionStart = field.Text.Length;
        }
    }
}
