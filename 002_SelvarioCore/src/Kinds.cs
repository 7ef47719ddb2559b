/*
 * Shared enums for auth events, diff results, document and phase states, image kinds and member
 * roles, plus a small contract for loading and saving a session as JSON text.
 */
namespace Selvario.Core;

public enum AuthEvent
{
    InitialSession = 0,
    SignedIn = 1,
    TokenRefreshed = 2,
    SignedOut = 3,
}

public enum DiffKind
{
    Same = 0,
    Added = 1,
    Removed = 2,
}

public enum DocState
{
    Empty = 0,
    Draft = 1,
    Approved = 2,
    Revising = 3,
}

public interface ISessionStore
{
    /// <summary>
    /// The return type is nullable, so callers must handle a null result when nothing comes back.
    /// </summary>
    string? Load();
    void Save(string json);
}

public enum ImageKind
{
    Workspace = 0,
    Project = 1,
    Person = 2,
}

public enum PhaseState
{
    Done = 0,
    Revising = 1,
    Current = 2,
    Started = 3,
    Next = 4,
}

public enum Role
{
    Po = 0,
    Pm = 1,
    Ba = 2,
    Designer = 3,
    TechLead = 4,
    Developer = 5,
    Qa = 6,
    Devops = 7,
    Stakeholder = 8,
}
