/*
 * Pairs closed sprints with a nullable Avg and a SprintDays count.
 */
namespace Selvario.Core;

public sealed record Velocity(
    List<SprintRecord> Closed,
    double? Avg,
    int SprintDays);
