namespace Selvario.Core;

/// <summary>What Backlog shows about a release's lifecycle. Derived from state + frontmatter.</summary>
public sealed record Lifecycle(bool IsLive, bool UsesSprints, ReleaseRow? Next, List<ReleaseRow> Later, List<ReleaseRow> Shipped);
