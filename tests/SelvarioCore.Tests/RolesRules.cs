/*
 * Pins the role rules with xUnit cases, each of which passes a role list to Roles_, Permissions or
 * HomeData and compares the answer. The cases cover parsing role names, sorting without
 * duplicates, approval per document kind, member management, story moves, what a stakeholder may
 * do, and which home lenses a set of roles yields.
 */
namespace Selvario.Core.Tests;

public class RolesRules
{
    /// <summary>
    /// The string "PO" yields null, not Role.Po, so Parse does not map that spelling to the member.
    /// </summary>
    [Theory]
    [InlineData("tech-lead", Role.TechLead)]
    [InlineData("stakeholder", Role.Stakeholder)]
    [InlineData("PO", null)]
    public void Parse(string raw, Role? expected) => Assert.Equal(expected, Roles_.Parse(raw));

    /// <summary>
    /// Four roles go in and three come out in declaration order, not input order: Stakeholder,
    /// Developer, Po, Developer gives Po, Developer, Stakeholder, with the second Developer
    /// dropped.
    /// </summary>
    [Fact]
    public void SortDedupesIntoEnumOrder()
        => Assert.Equal([Role.Po, Role.Developer, Role.Stakeholder],
            Roles_.Sort([Role.Stakeholder, Role.Developer, Role.Po, Role.Developer]));

    /// <summary>
    /// Each case passes a single-role list. Architecture passes for TechLead but not for Po; ux
    /// passes for Designer and Po but not for Developer; Pm is refused a story.
    /// </summary>
    [Theory]
    [InlineData(Role.TechLead, "architecture", true)]
    [InlineData(Role.Po, "architecture", false)]
    [InlineData(Role.Designer, "ux", true)]
    [InlineData(Role.Po, "ux", true)]
    [InlineData(Role.Developer, "ux", false)]
    [InlineData(Role.Po, "prd", true)]
    [InlineData(Role.Pm, "story", false)]
    [InlineData(Role.Qa, "doc", true)]           // unlisted kind: anyone but a stakeholder
    [InlineData(Role.Stakeholder, "doc", false)]
    public void CanApprovePerDocRole(Role role, string docRole, bool expected)
        => Assert.Equal(expected, Roles_.CanApprove([role], docRole));

    /// <summary>
    /// The admin flag alone is enough, even with an empty role array. Pm alone is enough, while Po
    /// together with TechLead is not.
    /// </summary>
    [Theory]
    [InlineData(true, new Role[0], true)] // admin needs no role
    [InlineData(false, new[] { Role.Pm }, true)]
    [InlineData(false, new[] { Role.Po, Role.TechLead }, false)]
    public void ManageMembers(bool admin, Role[] roles, bool expected)
        => Assert.Equal(expected, Roles_.CanManageMembers(roles, admin));

    /// <summary>
    /// Without the "mine" flag, Pm, Developer and TechLead may move a story and Qa may not.
    /// </summary>
    [Theory]
    [InlineData(Role.Pm, false, true)]
    [InlineData(Role.Developer, false, true)]
    [InlineData(Role.TechLead, false, true)]
    [InlineData(Role.Qa, false, false)]
    [InlineData(Role.Stakeholder, true, true)] // anyone may move their own story
    public void MoveStory(Role role, bool mine, bool expected)
        => Assert.Equal(expected, Permissions.Can([role], new Act.MoveStory(mine)));

    [Fact]
    public void StakeholderCommentsButDoesNotEdit()
    {
        Assert.False(Permissions.Can([Role.Stakeholder], new Act.EditFiles()));
        Assert.False(Permissions.Can([Role.Stakeholder], new Act.Upload()));
        Assert.True(Permissions.Can([Role.Stakeholder], new Act.Comment()));
        Assert.True(Permissions.Can([Role.Stakeholder, Role.Qa], new Act.EditFiles())); // any one role suffices
    }

    /// <summary>
    /// The Stakeholder lens survives only as the sole role; next to Developer it drops out. Qa, Pm,
    /// Po yields Po then Qa.
    /// </summary>
    [Theory]
    [InlineData(new[] { Role.Stakeholder }, new[] { Role.Stakeholder })]
    [InlineData(new[] { Role.Stakeholder, Role.Developer }, new[] { Role.Developer })]
    [InlineData(new[] { Role.Qa, Role.Pm, Role.Po }, new[] { Role.Po, Role.Qa })] // Po and Pm share one home
    public void Lenses(Role[] roles, Role[] expected) => Assert.Equal(expected, HomeData.Lenses(roles));
}
