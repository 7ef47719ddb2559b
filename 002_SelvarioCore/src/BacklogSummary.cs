namespace Selvario.Core;

/// <summary>A closed sprint for the Backlog `sprints` tab: the envelope plus its rolled-up points.</summary>
public sealed record SprintRowStats(SprintRecord Record, List<StoryRow> Stories, int Points, int DonePoints, int Pct);

/// <summary>Point and story totals over whatever the Backlog is currently showing.</summary>
public sealed record BacklogProgress(int Stories, int Epics, int Points, int DonePoints, int Pct);
