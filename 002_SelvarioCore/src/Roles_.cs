/*
 * Maps roles to and from their stored text, long labels and short tags, and decides who may
 * approve, edit or manage members. Sort and Approvers both follow the order of All, which is the
 * enum's declared order.
 */
namespace Selvario.Core;

public static class Roles_
{
    public static readonly Role[] All = Enum.GetValues<Role>();

    /// <summary>
    /// Matching is exact, so unknown or differently cased text gives null.
    /// </summary>
    public static Role? Parse(string raw) => raw switch
    {
        "po" => Role.Po, "pm" => Role.Pm, "ba" => Role.Ba, "designer" => Role.Designer,
        "tech-lead" => Role.TechLead, "developer" => Role.Developer, "qa" => Role.Qa,
        "devops" => Role.Devops, "stakeholder" => Role.Stakeholder, _ => null
    };

    /// <summary>
    /// Any role not listed falls through to "stakeholder", as Label and Short fall through to the
    /// client texts.
    /// </summary>
    public static string Raw(this Role r) => r switch
    {
        Role.Po => "po", Role.Pm => "pm", Role.Ba => "ba", Role.Designer => "designer",
        Role.TechLead => "tech-lead", Role.Developer => "developer", Role.Qa => "qa",
        Role.Devops => "devops", _ => "stakeholder"
    };

    public static string Label(this Role r) => r switch
    {
        Role.Po => "Product owner", Role.Pm => "Project manager", Role.Ba => "Business analyst",
        Role.Designer => "Designer", Role.TechLead => "Tech lead", Role.Developer => "Developer",
        Role.Qa => "QA", Role.Devops => "DevOps", _ => "Client stakeholder"
    };

    public static string Short(this Role r) => r switch
    {
        Role.Po => "PO", Role.Pm => "PM", Role.Ba => "BA", Role.Designer => "Design",
        Role.TechLead => "TL", Role.Developer => "Dev", Role.Qa => "QA",
        Role.Devops => "Ops", _ => "Client"
    };

    /// <summary>
    /// Duplicates collapse and the result follows All's order, not the input's, so the same set of
    /// roles always sorts the same way.
    /// </summary>
    public static IReadOnlyList<Role> Sort(IEnumerable<Role> roles)
    {
        var byRole = roles.ToHashSet();
        return All.Where(byRole.Contains).ToList();
    }

    /// <summary>
    /// True if any role qualifies. For "architecture", [Developer, TechLead] passes on TechLead.
    /// For a doc role not listed, such as "plan", every role but Stakeholder passes.
    /// </summary>
    public static bool CanApprove(IEnumerable<Role> roles, string docRole) =>
        roles.Any(role => docRole switch
        {
            "architecture" or "readiness" => role == Role.TechLead,
            "ux" => role is Role.Po or Role.Designer,
            "brief" or "story" or "epics" or "prd" => role == Role.Po,
            _ => role != Role.Stakeholder
        });

    /// <summary>
    /// Tests each role alone through CanApprove, so "ux" gives Po and Designer in enum order.
    /// </summary>
    public static IReadOnlyList<Role> Approvers(string docRole) =>
        All.Where(r => CanApprove([r], docRole)).ToList();

    public static bool CanEdit(this IEnumerable<Role> roles) =>
        roles.Any(r => r != Role.Stakeholder);

    /// <summary>
    /// Admins pass whatever their roles. Otherwise only a PM role allows it.
    /// </summary>
    public static bool CanManageMembers(this IEnumerable<Role> roles, bool admin) =>
        admin || roles.Contains(Role.Pm);
}
