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

    public Project? Project => throw new NotImplementedException();
    public Target? Landing { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public string? Join => throw new NotImplementedException();
    public bool Welcoming => throw new NotImplementedException();

    public void Take(Account account) => throw new NotImplementedException();
    public void Home() => throw new NotImplementedException();
    public void Show(Project project, Target? target = null) => throw new NotImplementedException();
    public void Open(Uri uri) => throw new NotImplementedException();
    public void SetJoin(string? token) => throw new NotImplementedException();
    public void SetWelcoming(bool on) => throw new NotImplementedException();
}
