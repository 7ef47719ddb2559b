/*
 * Builds the project's file tree side panel from rows the model already holds, with an inline name
 * field for creating and renaming, drag-and-drop for moving rows and uploading files, a timed undo
 * bar after a delete, and a version timeline for the active file. Event handlers change a few
 * fields (selection, pending create or rename, drag target, last deletion) and then call
 * Invalidate, after which Build redraws the panel from that state. Expanded folders, the active
 * file and the shown version live on the host ProjectView, so this view reads and changes them
 * there. One TextBox serves both create and rename, so starting either mode clears the other.
 * Model calls mostly go through Try, which turns an exception into an alert.
 */
namespace Selvario.Views;

using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Selvario.Core;
using Windows.System;
using Version = Selvario.Core.Version;

// The project filesystem: new files, folders, stories and epics, upload, drag-to-move,
// rename and delete by menu or key, and the version timeline. Tree browsing doesn't fetch per
// folder — the model holds every row already.
internal sealed class ExplorerView : View
{
    readonly ProjectView host;
    ProjectModel Model => host.Model;
    /// <summary>
    /// Every control that changes the project checks this: toolbar buttons, row menus, drag
    /// sources, drop targets and the Delete and F2 keys.
    /// </summary>
    bool Editable => Model.Roles.CanEdit();
    protected override object Signature() => (Model.DocsStamp, Model.Loaded);

    /// <summary>
    /// Id of the clicked or dragged row, which Delete, F2 and Here act on.
    /// </summary>
    string? selected;
    (string Kind, string? Parent)? creating;   // inline new-item row awaiting a name
    string? renaming;
    /// <summary>
    /// Empty string stands for the root, matching the key Drops uses for a null folder; null means
    /// no drag is hovering.
    /// </summary>
    string? target;                  // which folder a drag is hovering
    /// <summary>
    /// Snapshot of the last deletion, shown as the undo bar; Remove compares it by reference to
    /// tell its own deletion from a later one.
    /// </summary>
    ProjectModel.Deleted? deleted;

    readonly TextBox nameField = Kit.BareField();
    /// <summary>
    /// The root's key is the empty string, as in Rows.
    /// </summary>
    readonly HashSet<string> everything = new();   // folders (or the root) showing all their files

    public ExplorerView(ProjectView host)
    {
        this.host = host;
        Watch(host.Model);
        nameField.Padding = new(5, 2, 5, 2);
        // Marking the keys handled keeps them from bubbling to the view's KeyDown below.
        nameField.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter) { e.Handled = true; Commit(); }
            else if (e.Key == VirtualKey.Escape) { e.Handled = true; Cancel(); }
        };
        // Leaving the field commits the edit. After Enter, Commit has already cleared both modes,
        // so the blur that follows commits nothing a second time.
        nameField.LostFocus += (_, _) =>
        {
            if (creating is not null || renaming is not null)
            {
                // Emptying the field is a cancel, never a delete
                if (nameField.Text.Trim().Length == 0) Cancel(); else Commit();
            }
        };
        KeyDown += (_, e) =>
        {
            // Delete typed inside the name field is not handled there and bubbles up here. The
            // creating and renaming checks stop it from deleting the selected file while a name is
            // being typed.
            if (e.Key == VirtualKey.Delete && Editable && selected is { } s && creating is null && renaming is null)
            { e.Handled = true; Remove(s); }
            else if (e.Key == VirtualKey.F2 && Editable && selected is { } t && Model.Files.TryGetValue(t, out var f))
            { e.Handled = true; StartRename(f); }
        };
    }

    /// <summary>
    /// Widths under 250 px give band 0, the rest band 1. Build and Timeline also test ActualWidth
    /// against 250 to drop the header label and the version notes.
    /// </summary>
    protected override int Band(double width) => width < 250 ? 0 : 1;

    /// <summary>
    /// Without draft access, a markdown file is hidden unless it has at least one non-draft
    /// version. A file with no versions gets an empty list, Any is false, and it is hidden too.
    /// </summary>
    HashSet<string> Hidden => Model.Roles.Can(new Act.SeeDrafts())
        ? []
        : Model.Files.Values.Where(f => f.Kind == "markdown"
              && !(Model.Versions.GetValueOrDefault(f.Id) ?? []).Any(v => !v.IsDraft))
              .Select(f => f.Id).ToHashSet();

    /// <summary>
    /// A selected folder gives itself and a selected file gives its parent. No selection, or a
    /// selected id no longer in Files, gives null, which is the root.
    /// </summary>
    string? Here => selected is { } s && Model.Files.TryGetValue(s, out var f)
        ? (f.IsFolder ? f.Id : f.ParentId) : null;

    protected override UIElement Build()
    {
        var toolbar = Ui.H(Ui.Pad(Ui.HStack(2,
            ActualWidth >= 250 ? Ui.Spacing(Ui.Text("EXPLORER", 11, color: T.Muted, weight: Ui.Semibold), 0.8) : null,
            Ui.Spacer(4),
            Editable ? Buttons.Icon("\uE8A5", () => StartCreate("file", Here), "New file") : null,
            Editable ? Buttons.Icon("\uE8F4", () => StartCreate("folder", Here), "New folder") : null,
            !Editable ? null : Ui.Tip(new Press(Ui.H(Ui.W(Ui.CenterV(Ui.CenterH(Ui.Icon("\uE9D5", 13))), 26), 26),
                () => { }, null, T.Hover, 7)
            {
                Flyout = Menus.Flyout([
                    Menus.Item("New story", () => StartCreate("story", Here), "\uE9D5", true),
                    Menus.Item("New epic", () => StartCreate("epic", Here), "\uE7C1", true),
                ]),
            }, "New story or epic"),
            Editable ? Buttons.Icon("\uE898", () => PickUploads(Here), "Upload files") : null,
            Buttons.Icon("\uE92C", () => host.Folders(e => e.Clear()), "Collapse folders", glyphSize: 12)),
            16, 0, 8, 0), 40);

        var rows = new List<UIElement>();
        var root = Ui.H(Ui.Pad(Ui.HStack(4,
             Ui.W(Ui.Icon("\uE70D", 9, T.Ink), 12),
             Ui.Spacing(Ui.Text(Model.Project.Slug.ToUpperInvariant(), 11, color: T.Ink,
                weight: Ui.Bold), 0.6),
             Ui.Spacer()), 14, 0, 0, 0), 28);
        // Clicking the root clears the selection, so Here becomes null and toolbar creations land
        // at the root.
        rows.Add(DropTarget(Menus.WithMenu(new Press(root, () => { selected = null; Invalidate(); },
            fill: target == "" ? T.BrandSoft : null, hover: T.Hover), FolderMenu(null)), null));

        if (Model.Loaded) Rows(rows, parent: null, depth: 0, Hidden);
        else for (int i = 0; i < 9; i++)          // skeleton while the tree loads
            rows.Add(Ui.H(Ui.Pad(Ui.HStack(8, Kit.Skeleton(14, 14, 3), Kit.Skeleton(new[] { 110, 70, 130, 96, 120, 84, 104, 92, 76 }[i], 10, 6)),
                30 + new[] { 0, 0, 1, 1, 1, 0, 1, 0, 0 }[i] * 14, 0, 0, 0), 28));

        var tree = Ui.Scroll(Ui.Margin(Ui.VStack(0, [.. rows]), bottom: 40), scrollX: false);
        // The scroll area is itself a drop target for the root, so a drop on the empty space below
        // the rows moves or uploads to the top level.
        tree.AllowDrop = Editable;
        Drops(tree, null);
        tree.ContextFlyout = FolderMenu(null);

        var side = new List<UIElement> { toolbar, Ui.Fill(tree) };

        if (deleted is not null)
        {
            var bar = Ui.HStack(8, Ui.Fill(Ui.Text("Deleted " + deleted.Name, 12.5, T.Ink)),
                new Press(Ui.Text("Undo", 12.5, color: T.BrandText, weight: Ui.Semibold),
                          () => Undo(deleted!)));
            side.Add(Ui.Margin(Ui.Box(Ui.H(Ui.Pad(bar, 12, 0), 36), T.Panel, 8, T.LineStrong), 8, 8, 8, 8));
        }

        // The timeline appears only when the active file has at least one version.
        if (host.Active.FileId is { } fid && Model.Versions.GetValueOrDefault(fid) is { Count: > 0 } versions)
            side.Add(Timeline(fid, versions));

        return Ui.Panes(0, Ui.Fill(Ui.Box(Ui.VStack(0, [.. side]), T.Side)), Ui.Line(true));
    }

    /// <summary>
    /// Depth-first and recursive: an expanded folder's children are added right after its row, one
    /// level deeper.
    /// </summary>
    void Rows(List<UIElement> into, string? parent, int depth, HashSet<string> hidden)
    {
        var items = Tree.Children(Model.Files, parent).Where(f => !hidden.Contains(f.Id)).ToList();
        var key = parent ?? "";
        // A list is cut down only when it has more than 20 children and its key is not in
        // everything. With 25 children, 12 are shown and the button reads "Show 13 more". With
        // exactly 20, all show and there is no button.
        bool squish = items.Count > 20 && !everything.Contains(key);

        // The pending name row goes above the existing children of the folder it will be created
        // in.
        if (creating is { } c && c.Parent == parent)
        {
            var (glyph, prompt) = c.Kind switch
            {
                "folder" => ("\uE8B7", "folder name"),
                "story" => ("\uE9D5", "What's the story about?"),
                "epic" => ("\uE7C1", "What's the epic about?"),
                _ => ("\uE8A5", "name.md"),
            };
            into.Add(NameRow(depth, glyph, prompt));
        }

        foreach (var f in squish ? items.Take(12) : items)
        {
            into.Add(Row(f, depth));
            if (f.IsFolder && host.Expanded.Contains(f.Id))
                Rows(into, f.Id, depth + 1, hidden);
        }

        // The toggle appears for any list over 20, whether cut or not. Its extra 39 px indent is
        // the chevron and glyph columns (12 + 4 + 16 + 7), so the text lines up with row names.
        if (items.Count > 20)
            into.Add(new Press(Ui.H(Ui.Pad(Ui.CenterV(Ui.Text(squish ? $"Show {items.Count - 12} more" : "Show fewer",
                12.5, color: T.Muted)), 14 + depth * 14 + 39, 0, 0, 0), 28),
                () => { if (!everything.Remove(key)) everything.Add(key); Invalidate(); }, hover: T.Hover));
    }

    FrameworkElement Row(FileRow f, int depth)
    {
        // The row being renamed is replaced by the name field, prefilled with the current name by
        // StartRename.
        if (renaming == f.Id) return NameRow(depth, f.IsFolder ? "\uE8B7" : G.Of(f), f.Name);

        var mark = f.IsFolder ? null : Marks.Of(Model, f);
        // A folder turns amber when any file under it has a mark. HasChanges scans every file for
        // each folder row.
        bool changes = f.IsFolder && HasChanges(f.Id);
        var open = host.Expanded.Contains(f.Id);

        // Colour priority: the file's mark colour, then amber for a changed folder, then ink.
        var name = Ui.Text(f.Name, 13.5, mark?.Color ?? (changes ? T.Amber : T.Ink));
        name.TextTrimming = TextTrimming.CharacterEllipsis;

        var line = Ui.HStack(0,
            Ui.Margin(Ui.W(f.IsFolder ? (FrameworkElement)Ui.Icon(open ? "\uE70D" : "\uE76C", 9, T.Muted) : new Border(), 12), 0, 0, 4, 0),
            Ui.Margin(Ui.W(Ui.Icon(G.Of(f), 13, f.IsFolder ? T.Muted : f.Kind == "markdown" ? T.Blue : T.Muted), 16), 0, 0, 7, 0),
            Ui.Fill(name),
            Ui.Margin(Ui.W(mark is not null
                ? Ui.Tip(Ui.Text(mark.Letter, 11, mark.Color, Ui.Semibold, false, 0, T.Mono), mark.Title)
                : changes ? (FrameworkElement)Ui.Box(Ui.CenterH(Ui.Dot(5, T.Amber))) : new Border(), 12), 4, 0, 0, 0)
        );

        var press = Menus.WithMenu(new Press(
            Ui.H(Ui.Pad(line, 14 + depth * 14, 0, 14, 0), 28),
            () =>
            {
                selected = f.Id;
                if (f.IsFolder) host.Folders(e => { if (!e.Remove(f.Id)) e.Add(f.Id); });
                else host.Open(f.Id);
            },
            fill: host.Active.FileId == f.Id ? T.Active
                : target == f.Id ? T.BrandSoft : selected == f.Id ? T.Hover : null,
            hover: host.Active.FileId == f.Id ? T.Active : target == f.Id ? T.BrandSoft
                : selected == f.Id ? T.Hover : T.Hover), Menu(f));
        press.DoubleTapped += (_, _) => { if (Editable) StartRename(f); };

        if (Editable)
        {
            press.CanDrag = true;
            // The payload is plain text with a prefix, which Drops checks before treating the rest
            // as a file id.
            press.DragStarting += (_, e) =>
            {
                selected = f.Id;
                e.Data.SetText("selvario-file:" + f.Id);
                e.Data.RequestedOperation = DataPackageOperation.Move;
            };
        }

        // A file row drops into its parent folder, so dropping on a file moves the item next to
        // it.
        return DropTarget(press, f.IsFolder ? f.Id : f.ParentId);
    }

    FrameworkElement NameRow(int depth, string glyph, string prompt)
    {
        var field = Keep(nameField);
        field.PlaceholderText = prompt;
        var line = Ui.H(Ui.Box(field, T.Bg, 4, T.Faded(T.BrandText, 0.7)), 22);
        // Focus has to wait until the field is in the tree. If it is already loaded, the call is
        // queued to run after the current rebuild.
        if (!field.IsLoaded) field.Loaded += Focus;
        else DispatcherQueue.TryEnqueue(() => Focus(field, null));
        return Ui.H(Ui.Pad(Ui.HStack(0, Ui.Margin(Ui.W(new Border(), 12), 0, 0, 4, 0),
            Ui.Margin(Ui.W(Ui.Icon(glyph, 13, T.Muted), 16), 0, 0, 7, 0), Ui.Fill(line)), 14 + depth * 14, 0, 14, 0), 28);
    }

    /// <summary>
    /// It unsubscribes itself so one Loaded event focuses once. The selection stops at the last
    /// dot, so "notes.md" selects "notes". A leading dot as in ".env", or no dot at all, selects
    /// the whole text, and empty text selects nothing.
    /// </summary>
    void Focus(object sender, RoutedEventArgs a)
    {
        nameField.Loaded -= Focus;
        nameField.Focus(FocusState.Programmatic);
        int dot = nameField.Text.LastIndexOf('.');
        nameField.Select(0, dot > 0 ? dot : nameField.Text.Length);
    }

    /// <summary>
    /// Without edit rights, a folder menu holds only a read-only label.
    /// </summary>
    List<MenuFlyoutItemBase> FolderItems(string? folder) => Editable
        ? [
            Menus.Item("New file", () => StartCreate("file", folder), "\uE8A5", true),
            Menus.Item("New folder", () => StartCreate("folder", folder), "\uE8F4", true),
            Menus.Item("New story", () => StartCreate("story", folder), "\uE9D5", true),
            Menus.Item("New epic", () => StartCreate("epic", folder), "\uE7C1", true),
            Menus.Item("Upload files here…", () => PickUploads(folder), "\uE898", true),
          ]
        : [Menus.Label("Read-only access")];

    MenuFlyout FolderMenu(string? folder) => Menus.Flyout([.. FolderItems(folder)]);

    MenuFlyout Menu(FileRow f)
    {
        var items = new List<MenuFlyoutItemBase>();
        if (f.IsFolder)
        {
            items.AddRange(FolderItems(f.Id));
            items.Add(Menus.Item(host.Expanded.Contains(f.Id) ? "Collapse" : "Expand",
                () => host.Folders(e => { if (!e.Remove(f.Id)) e.Add(f.Id); }), null, true));
        }
        else
        {
            items.Add(Menus.Item("Open", () => host.Open(f.Id), "\uE8A5", true));
            items.Add(Menus.Item("Ask Selvario about it", () => host.Ask(f.Id), "\uF4A5", true));
            items.Add(Menus.Item("Download…", () => Download(f), "\uE896", true));
        }
        // Every row, folder or file, offers its model path on the clipboard.
        items.Add(Menus.Item("Copy path", () =>
        {
            var data = new DataPackage(); data.SetText(Model.Path(f.Id));
            Clipboard.SetContent(data);
        }, "\uE8C8", true));
        if (Editable)
        {
            items.Add(Menus.Line());
            items.Add(Menus.Item("Rename", () => StartRename(f), "\uE8AC", true));
            items.Add(Menus.Item("Delete", () => Remove(f.Id), "\uE74D", true));
        }
        return Menus.Flyout([.. items]);
    }

    T DropTarget<T>(T e, string? folder) where T : UIElement
    {
        if (!Editable) return e;
        e.AllowDrop = true;
        Drops(e, folder);
        return e;
    }

    void Drops(UIElement e, string? folder)
    {
        var key = folder ?? "";
        e.DragOver += (_, a) =>
        {
            // Only dropped storage items or text are accepted. Storage items win and are copied in
            // as uploads, while text is treated as a move.
            if (!a.DataView.Contains(StandardDataFormats.StorageItems) && !a.DataView.Contains(StandardDataFormats.Text)) return;
            a.AcceptedOperation = a.DataView.Contains(StandardDataFormats.StorageItems) ? DataPackageOperation.Copy : DataPackageOperation.Move;
            a.Handled = true;
            // DragOver fires over and over, so the panel is redrawn only when the hovered target
            // changes.
            if (target != key) { target = key; Invalidate(); }
        };
        // Only the element that set the target clears it. Otherwise leaving one row could wipe the
        // highlight another row just set.
        e.DragLeave += (_, _) => { if (target == key) { target = null; Invalidate(); } };
        e.Drop += async (_, a) =>
        {
            a.Handled = true;
            target = null;
            var data = a.DataView;
            if (data.Contains(StandardDataFormats.StorageItems))
                Upload((await data.GetStorageItemsAsync()).OfType<Windows.Storage.StorageFile>().Select(i => i.Path).ToList(), folder);
            else if (data.Contains(StandardDataFormats.Text) && await data.GetTextAsync() is { } text && text.StartsWith("selvario-file:"))
            {
                var id = text["selvario-file:".Length..];
                if (folder is not null) host.Expanded.Add(folder);
                await Try(() => Model.Move(id, folder));
            }
            Invalidate();
        };
    }

    // File ops

    void StartCreate(string kind, string? parent)
    {
        // The parent is expanded so the name row, which Rows places inside it, is visible.
        if (parent is not null) host.Expanded.Add(parent);
        renaming = null;
        nameField.Text = "";
        creating = (kind, parent);
        Invalidate();
    }

    void StartRename(FileRow f)
    {
        creating = null;
        nameField.Text = f.Name;
        renaming = f.Id;
        Invalidate();
    }

    void Cancel()
    {
        creating = null;
        renaming = null;
        Invalidate();
    }

    /// <summary>
    /// Each branch clears its mode and redraws before awaiting, so the field leaves the tree at
    /// once and the blur it causes finds nothing pending.
    /// </summary>
    async void Commit()
    {
        var name = nameField.Text;
        if (renaming is { } id)
        {
            renaming = null;
            Invalidate();
            await Try(() => Model.Rename(id, name));
        }
        else if (creating is { } c)
        {
            creating = null;
            Invalidate();
            await Try(async () =>
            {
                // Folders and plain files are created under the chosen parent. The story branches
                // pass only a kind and a name: an explicit story or epic, or a file name whose
                // kind Stories.KindOf recognises, with its extension stripped.
                string made = c.Kind switch
                {
                    "folder" => await Model.CreateFolder(name, c.Parent),
                    "story" or "epic" => await Model.CreateStory(c.Kind, name),
                    _ when Stories.KindOf(name) is { } kind => await Model.CreateStory(kind, System.IO.Path.GetFileNameWithoutExtension(name)),
                    _ => await Model.CreateFile(name, c.Parent),
                };
                selected = made;
                // The new item is selected, and opened if it is not a folder.
                if (Model.Files.TryGetValue(made, out var f) && !f.IsFolder) host.Open(made);
            });
        }
    }

    async void Remove(string id)
    {
        // The snapshot is taken before deletion so Undo has something to restore.
        var snap = Model.Snapshot(id);
        await Try(async () =>
        {
            // If Delete throws, Try shows the alert and deleted is never set, so no undo bar
            // appears.
            await Model.Delete(id);
            deleted = snap;
            Invalidate();
            await Task.Delay(8000);          // the undo window
            // The bar is cleared only if it still shows this deletion. A newer delete within the 8
            // seconds replaces deleted, and this timer then leaves it alone.
            if (deleted == snap) { deleted = null; Invalidate(); }
        });
    }

    async void Undo(ProjectModel.Deleted d)
    {
        // The bar is hidden before the restore is awaited, so it cannot be pressed twice.
        deleted = null;
        Invalidate();
        await Try(() => Model.Undo(d));
    }

    bool HasChanges(string folder) => Model.Files.Values.Any(f =>
        !f.IsFolder && Model.IsInside(f.Id, folder) && Marks.Of(Model, f) is not null);

    // Upload: file pickers, or a drag's storage items.

    async Task PickUploads(string? folder)
    {
        // The "*" filter allows any file type. In a desktop WinUI app the picker needs the window
        // handle before it is shown.
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { "*" } };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        var files = await picker.PickMultipleFilesAsync();
        // Cancelling returns no files, so nothing is uploaded.
        if (files.Count > 0) Upload(files.Select(f => f.Path).ToList(), folder);
    }

    async void Upload(List<string> paths, string? folder)
    {
        // Checked again here because drops from outside and pickers both lead here.
        if (!Editable || paths.Count == 0) return;
        if (folder is not null) host.Expanded.Add(folder);
        // Upload reports partial failure as a returned message rather than an exception, so it
        // bypasses Try.
        if (await Model.Upload(paths, folder) is { } failure) Alert.Show("Couldn't add everything", failure);
    }

    // Export: save a copy of a file wherever the user picks.

    async Task Download(FileRow f)
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = System.IO.Path.GetFileNameWithoutExtension(f.Name) };
        var ext = System.IO.Path.GetExtension(f.Name);
        // The type choice comes from the extension: "report.pdf" offers "PDF" with ".pdf". A name
        // without an extension offers "File" with ".txt".
        picker.FileTypeChoices.Add(ext.Length > 0 ? ext.TrimStart('.').ToUpperInvariant() : "File",
            new List<string> { ext.Length > 0 ? ext : ".txt" });
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        var picked = await picker.PickSaveFileAsync();
        if (picked is null) return;
        try
        {
            var dest = picked.Path;
            switch (f.Kind)
            {
                case "markdown":
                    var versions = Model.Versions.GetValueOrDefault(f.Id) ?? [];
                    // Markdown saves the version the host is showing for this file, falls back to
                    // the last version in the list, and with none writes an empty file.
                    var shown = versions.FirstOrDefault(v => host.Shown.TryGetValue(f.Id, out var s) && v.VersionNumber == s)
                        ?? versions.LastOrDefault();
                    await File.WriteAllBytesAsync(dest, System.Text.Encoding.UTF8.GetBytes(shown?.Text ?? ""));
                    break;
                case "blob":
                    {
                        // Blobs are staged to a local file by the model, then copied to the chosen
                        // path.
                        var staged = await Model.Download(f.Id);
                        await File.WriteAllBytesAsync(dest, await File.ReadAllBytesAsync(staged));
                        break;
                    }
                default:
                    await File.WriteAllBytesAsync(dest, System.Text.Encoding.UTF8.GetBytes(
                        f.BodyString("text") ?? ""));
                    break;
            }
        }
        catch (Exception ex) { Alert.Show("Couldn't save " + f.Name, ex.Message); }
    }


    /// <summary>
    /// Any exception from the work becomes a generic alert, so callers continue as if it had
    /// finished.
    /// </summary>
    static async Task Try(Func<Task> work)
    {
        try { await work(); }
        catch (Exception e) { Alert.Show("Couldn't do that", e.Message); }
    }

    FrameworkElement Timeline(string fileId, List<Version> versions)
    {
        // With no version chosen on the host, the last version in the list counts as current.
        int current = host.Shown.TryGetValue(fileId, out var s) ? s : versions[^1].VersionNumber;
        int? approved = versions.LastOrDefault(v => !v.IsDraft)?.VersionNumber;

        // Rows are listed in reverse list order. Drafts get a dashed amber ring, the last
        // non-draft a filled ink dot, and other non-drafts a muted ring.
        var rows = versions.AsEnumerable().Reverse().Select<Version, UIElement>(v =>
        {
            FrameworkElement dot = v.IsDraft
                ? new Ellipse { Width = 9, Height = 9, Stroke = T.Amber, StrokeThickness = 1.5,
                    StrokeDashArray = new() { 1.4, 1.4 } }
                : v.VersionNumber == approved
                    ? Ui.Dot(9, T.Ink)
                    : new Ellipse { Width = 9, Height = 9, Stroke = T.Muted, StrokeThickness = 1.5 };
            return Ui.Tip(new Press(Ui.H(Ui.Pad(Ui.HStack(10, dot,
                Ui.W(Ui.Text(v.IsDraft ? $"v{v.VersionNumber} draft" : $"v{v.VersionNumber}", 12.5,
                    v.IsDraft ? T.Amber : T.Ink, null, false, 0, T.Mono), 70),
                ActualWidth < 250 ? Ui.Spacer(0) : Ui.Fill(Ui.Text(v.Note ?? "", 12.5, color: T.Muted)),
                Ui.Text(Days.Relative(v.Date), 12, color: T.Muted)), 16, 0), 28),
                () => host.ShowVersion(fileId, v.VersionNumber),
                fill: current == v.VersionNumber ? T.Active : null, hover: current == v.VersionNumber ? T.Active : T.Hover),
                $"{v.Note} · {v.Author}");
        });

        return Ui.VStack(0,
            Ui.Line(false),
            Ui.H(Ui.Pad(Ui.HStack(8,
                Ui.Spacing(Ui.Text("TIMELINE", 11, color: T.Muted, weight: Ui.Semibold), 0.8),
                Ui.Fill(Ui.Text(Model.Files.GetValueOrDefault(fileId)?.Name ?? "", 12, color: T.Muted))), 16, 0), 40),
            Ui.MaxH(Ui.Scroll(Ui.VStack(0, [.. rows]), scrollX: false), 220));
    }
}
