using System.Text.Json.Serialization;

namespace Selvario.Core;

/// <summary>A person on the product; the photo comes from the avatars bucket.</summary>
public sealed class Person
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Short { get; set; } = "";
    public string Initials { get; set; } = "";
    public string Tint { get; set; } = "";
    public string Title { get; set; } = "";
    public string? AvatarPath { get; set; }

    [JsonIgnore] public System.Uri? Photo => Backend.Image("avatars", AvatarPath);

    /// <summary>The name a room uses for this person.</summary>
    [JsonIgnore]
    public string First => Short.Length > 0 ? Short : Name.Split(' ').FirstOrDefault() ?? Name;
}

/// <summary>A client workspace: a folder of projects behind one shared brand.</summary>
public sealed class Workspace
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    /// <summary>
    /// New workspaces without a stored color fall back to bg-brand.
    /// </summary>
    public string Color { get; set; } = "bg-brand";
    public string? LogoPath { get; set; }
    public string? AllowedDomain { get; set; }

    [JsonIgnore] public System.Uri? Logo => Backend.Image("workspace-logos", LogoPath);
}

public sealed class WorkspaceMember
{
    public string WorkspaceId { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Role { get; set; } = "member";
}

/// <summary>Who's on a project and in which roles; the raw roles are parsed, unknown ones
/// dropped, and the rest sorted.</summary>
public sealed class Member
{
    /// <summary>
    /// The JSON names follow the snake_case columns, not the C# property names.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("user_id")] public string PersonId { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("roles")] public string[] RawRoles { get; set; } = [];
    [System.Text.Json.Serialization.JsonPropertyName("is_admin")] public bool Admin { get; set; }
    /// <summary>
    /// Recomputed from RawRoles on every read; strings Parse doesn't recognise are dropped by
    /// OfType.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<Role> Roles =>
        Roles_.Sort(RawRoles.Select(Roles_.Parse).OfType<Role>());
}
