using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Selvario.Core;

namespace Selvario.Views;

/// <summary>
/// Builds a page's views. Live views are reused per host and key across rebuilds, so their state survives.
/// </summary>
public static class ProjectViews
{
    /// <summary>
    /// Keyed by host weakly, so a closed page's kept views go when the page does; the inner
    /// dictionary maps a key to the view and the border hosting it.
    /// </summary>
    static readonly ConditionalWeakTable<ProjectView, Dictionary<string, (FrameworkElement, Border)>> reused = new();

    public static FrameworkElement Home(ProjectView host) => new RoleHome(host);

    public static FrameworkElement Coding(ProjectView host) => new CodingView(host);

    /// <summary>Where a story's code is written. Null for an epic or a file without a story.</summary>
    public static FrameworkElement StoryCoding(ProjectView host, string fileId) => host.Model.Files.GetValueOrDefault(fileId)?.Story is { IsEpic: false }
        ? new StoryCodingView(host, fileId) : null;

    public static FrameworkElement Implement(ProjectView host, string fileId) => new ImplementButton(host, fileId);

    public static FrameworkElement Session(ProjectView host, string fileId) => new SessionPanel(host, fileId);

    /// <summary>A live document, reused per file.</summary>
    public static FrameworkElement Doc(ProjectView host, FileRow file, string content, bool editable, bool hideStatusLine = false) =>
        Reuse(host, "doc:" + file.Id, () => new EditableDoc(host, file.Id), d => d.Show(content, editable, hideStatusLine));

    /// <summary>A line diff between a product and the one it amends. Rebuilt each time.</summary>
    public static FrameworkElement Diff(string old, string @new) => DocDiff.View(old, @new);

    /// <summary>A live plain-text source file, reused per file so the caret survives rebuilds.</summary>
    public static FrameworkElement TextFile(ProjectView host, FileRow file, bool editable) =>
        Reuse(host, "text:" + file.Id, () => new TextFileEditor(host, file.Id), t => t.Show(editable));

    /// <summary>Chat-message markdown, linking into the app. Rebuilt per message: a message never changes.</summary>
    public static FrameworkElement ChatText(string text, ProjectView host) => Markdown.View(text, MarkdownStyle.Chat, null, host.OpenLink);

    static FrameworkElement Placeholder(string title) => Ui.CenterV(Ui.CenterH(Ui.VStack(8, [
        Ui.CenterH(Ui.Text(title, 15, T.Ink, Ui.Semibold)),
        Ui.CenterH(Ui.Text("Not built yet.", 13, T.Muted)),
    ])));

    /// <summary>
    /// Names without a built view fall to a titled placeholder instead of failing.
    /// </summary>
    public static FrameworkElement View(string name, ProjectView host) => name switch
    {
        "backlog" => new BacklogView(host),
        "sprints" => new SprintsView(host),
        "roadmap" => new RoadmapView(host),
        "coding" => Coding(host),
        _ => Placeholder(ProjectView.ViewTitle(name)),
    };

    /// <summary>
    /// One board per host, kept across rebuilds.
    /// </summary>
    public static FrameworkElement Board(ProjectView host) => Reuse(host, "board", () => new BoardView(host));

    /// <summary>An epic's or a story's card, reused per file.</summary>
    public static FrameworkElement StoryCard(ProjectView host, FileRow file) => file.IsEpic
        ? Reuse(host, "epic:" + file.Id, () => new EpicCardView(host, file.Id))
        : Reuse(host, "story:" + file.Id, () => new StoryCardView(host, file.Id));

    /// <summary>The view kept under `key` for this host, or a new one; either way hosted in a fresh border, after the
    /// old border lets go of it.</summary>
    static FrameworkElement Reuse<T>(ProjectView host, string key, Func<T> make, Action<T> update = null) where T : FrameworkElement
    {
        var views = reused.GetOrCreateValue(host);
        T view;
        // A kept view of another type under the same key is not reused; a new one replaces it.
        if (views.TryGetValue(key, out var kept) && kept.Item1 is T old)
        {
            // A XAML element can have only one parent, so the old border must release the view
            // before the new border takes it.
            kept.Item2.Child = null;
            view = old;
        }
        else view = make();
        // Runs on reused views too, so fresh content and flags reach a view that kept its state.
        update?.Invoke(view);
        var frame = new Border { Child = view };
        // Records the new border, so the next rebuild detaches the view from it rather than from a
        // border no longer shown.
        views[key] = (view, frame);
        return frame;
    }
}
