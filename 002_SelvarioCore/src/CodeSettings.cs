using System.Text.Json.Serialization;

namespace Selvario.Core;

/// One row of project_code: the project's coding switch, connector, repo,
/// base branch and dev box size.
public sealed class CodeSettings
{
    public string ProjectId { get; set; } = "";
    public bool Enabled { get; set; }
    public string? ConnectorId { get; set; }
    public string? Repo { get; set; }
    public string? BaseBranch { get; set; }
    /// <summary>
    /// Defaults to "small", the first entry of CodeBox.Sizes, when the row leaves it out.
    /// </summary>
    public string BoxSize { get; set; } = "small";
    /// <summary>
    /// The load also selects box_seen_at, which this class does not hold.
    /// </summary>
    public string? BoxState { get; set; }
    public string? UpdatedBy { get; set; }
    public string UpdatedAt { get; set; } = "";
}
