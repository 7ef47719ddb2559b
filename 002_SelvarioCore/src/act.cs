/*
 * Defines the closed set of actions that permissions are checked against, as nested records of one
 * abstract Act. Some carry flags or a document role that the check reads.
 */
using System.Text.Json;

namespace Selvario.Core
{
  /// <summary>
  /// THE ACT FAMILY
  /// </summary>
  public abstract record Act
  {
    public sealed record DecideCR : Act { }
    public sealed record ApproveDoc(string DocRole) : Act { }
    public sealed record EditFiles : Act { }
    public sealed record Upload : Act { }
    public sealed record MoveStory(bool Mine) : Act { }
    public sealed record QaVerdict : Act { }
    public sealed record AssignRisk : Act { }
    public sealed record Comment : Act { }
    public sealed record SeeDrafts : Act { }
    /// <summary>
    /// When Admin is true, Permissions.Can grants this act without looking at any role.
    /// </summary>
    public sealed record ManageMembers(bool Admin) : Act { }
    public sealed record Plan : Act { }
  }
}
