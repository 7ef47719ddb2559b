using Selvario.Core;

namespace Selvario;

/// <summary>Which screen the window shows: the dashboard, a project (with where it lands), an
/// invite being joined, or the welcome.</summary>
public sealed class Router : Observable
{
    /// <summary>Where a project opens: a file (by id or by path), the chat, a question to ask
    /// first (the text sent, and what the chat shows), or the document of a role (Tab).</summary>
    public sealed record Target(string? FileId = null, IReadOnlyList<string>? Path = null, bool Chat = false,
        (string Text, string Show)? Ask = null, string? Tab = null, bool AskFirst = false);

    Account? account;
    Project? project;
    string? join;
    bool welcoming;

    public Project? Project => project;
    public Target? Landing { get; set; }
    public string? Join => join;
    public bool Welcoming => welcoming;

    /// <summary>Keeps the router in step with the account: signed out, nothing stays open.</summary>
    public void Take(Account account)
    {
        this.account = account;
        var was = (project, join, welcoming);
        if (account.Phase == Account.Phases.SignedOut) { project = null; Landing = null; join = null; welcoming = false; }
        if (was != (project, join, welcoming)) Notify();
    }

    public void Home() { project = null; Landing = null; Notify(); }

    /// <summary>Opens a project; showing one ends the welcome (its first project, or one it opened).</summary>
    public void Show(Project project, Target? target = null)
    {
        Landing = target;
        this.project = project;
        welcoming = false;
        Notify();
    }

    /// <summary>The app's own links open their project at the linked path, the site's
    /// <c>join/&lt;token&gt;</c> links open the invite; anything else goes to the browser, but
    /// never an app link the account can't open, which would only start the app again.</summary>
    public void Open(Uri uri)
    {
        var ours = uri.Scheme == "selvario" || uri.Host == Backend.Site.Url().Host;
        if (ours && ProjectLink.Parse(uri) is { } link && (account ?? App.Account).ProjectFor(link) is { } p)
        {
            Show(p, new Target(Path: link.Path));
            return;
        }
        var joins = Backend.Site.Url("join/").AbsoluteUri;
        var address = uri.GetLeftPart(UriPartial.Path);
        if (address.StartsWith(joins, StringComparison.OrdinalIgnoreCase) && address[joins.Length..].Trim('/') is { Length: > 0 } token)
        {
            SetJoin(Uri.UnescapeDataString(token));
            return;
        }
        if (uri.Scheme == "selvario") return;
        _ = Windows.System.Launcher.LaunchUriAsync(uri);
    }

    public void SetJoin(string? token) { join = token; Notify(); }
    public void SetWelcoming(bool on) { welcoming = on; Notify(); }
}
