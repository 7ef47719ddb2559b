/*
 * Decides whether a caller holding some roles may perform an act. Can returns true if any one role
 * passes account_for, which maps each act kind to its allowed roles and passes document approval
 * to Roles_.CanApprove.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Selvario.Core
{
  /// <summary>
  /// PERMISSIONS — THE ONE GATE
  /// </summary>
  public static class Permissions
  {
    public static bool Can(this IEnumerable<Role> roles, Act action)
    {
      // Admin member management skips every role check, so it passes even with no roles.
      if (action is Act.ManageMembers m && m.Admin) return true;

      return roles.Any(role =>
        account_for (action, role));
    }

    static bool account_for (Act action, Role role)
    {
      // With Mine set, MoveStory passes for every role, Stakeholder included.
      return action switch {
        Act.DecideCR => role == Role.Po,
        Act.ApproveDoc a => Roles_.CanApprove(new SingleItem<Role>(role), a.DocRole),
        Act.EditFiles => role != Role.Stakeholder,
        Act.Upload => role != Role.Stakeholder,
        Act.MoveStory m => role is Role.Pm or Role.Developer or Role.TechLead || m.Mine,
        Act.QaVerdict => role == Role.Qa,
        Act.AssignRisk => role == Role.Pm,
        Act.Comment => true,
        Act.SeeDrafts => role != Role.Stakeholder,
        Act.ManageMembers => role == Role.Pm,
        Act.Plan => role is Role.Pm or Role.Developer or Role.TechLead,

        _ => false,
      };
    }
  }
}
