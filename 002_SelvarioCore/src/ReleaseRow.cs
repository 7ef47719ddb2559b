/*
 * Holds one release's record with its epics, stories, point and readiness totals, and forecast.
 */
namespace Selvario.Core;

public sealed record ReleaseRow(
    ReleaseRecord Record,
    List<EpicRow> Epics,
    List<StoryRow> Stories,
    int Points,
    int DonePoints,
    int Pct,
    int Ready,
    int ReadyRemaining,
    Forecast Forecast)
{
    public string Id => Record.Id;
}
