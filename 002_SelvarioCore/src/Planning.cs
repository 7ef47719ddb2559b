using System.Text.Json.Nodes;

namespace Selvario.Core;

/// Planning — reads sprints and releases from .selvario/workspace.json and story status from
/// the story tree, rolls an epic's figures up from its stories, and forecasts.
///
/// A unit of work IS a story: sprint, release, done-ness and headline numbers all live on
/// stories, with an epic's figures rolled up from its stories.
public static class Planning
{
    /// Delivery units: markdown files whose Story decoration marks them as stories (not epics),
    /// optionally limited to one sprint.
    public static List<StoryRow> Stories(
        IReadOnlyDictionary<string, FileRow> files,
        IReadOnlyDictionary<string, List<Version>> versions,
        int? sprint = null)
        => files.Values.Select(f => (file: f, meta: f.Story))
            .Where(x => x.meta is { IsEpic: false } && x.file.Kind == "markdown" && (sprint == null || x.meta.Sprint == sprint.Value))
            .Select(x => new StoryRow(x.file.Id, x.file.Name, Selvario.Core.Stories.Title(versions.GetValueOrDefault(x.file.Id)?.LastOrDefault()?.Text ?? ""), x.meta))
            .OrderBy(s => s.Meta.Key, NaturalOrder.Instance).ToList();

    /// Epics marked in a file's decoration — a proper object sitting above its stories.
    /// Every headline number here is rolled up from the epic's stories.
    public static List<EpicRow> Epics(IReadOnlyDictionary<string, FileRow> files, IReadOnlyDictionary<string, List<Version>> versions)
    {
        var all = Stories(files, versions);
        return files.Values.Select(f => (file: f, meta: f.Story))
            .Where(x => x.meta is { IsEpic: true })
            .Select(x =>
            {
                var m = x.meta!;
                var queue = all.Where(s => string.Equals(s.Meta.Epic, m.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                var total = queue.Sum(s => s.Meta.Points);
                var done = queue.Where(s => s.Meta.Status == "done").ToList();
                var donePoints = done.Sum(s => s.Meta.Points);
                // Any blocked story makes the epic blocked before done is considered. An epic with
                // no stories keeps the status from its own decoration.
                var status = queue.Count == 0 ? m.Status
                    : queue.Any(s => s.Meta.Status == "blocked") ? "blocked"
                    : done.Count == queue.Count ? "done"
                    : queue.All(s => s.Meta.Status == "ready") ? "ready"
                    : "in_progress";
                // Progress is weighted by points, and falls back to a count of done stories when
                // no story has points. Example: 2 of 3 unpointed stories done gives 67.
                var progress = queue.Count == 0 ? status == "done" ? 100 : 0
                    : total > 0 ? (int)Math.Round(donePoints / (double)total * 100)
                    : (int)Math.Round(done.Count / (double)queue.Count * 100);
                var text = versions.GetValueOrDefault(x.file.Id)?.LastOrDefault()?.Text ?? "";
                string? title = Selvario.Core.Stories.Title(text);
                return new EpicRow(x.file.Id, m.Key, title is { Length: > 0 } t ? t : x.file.Name, status, m.Owner, queue, total, donePoints, progress, m.Release);
            })
            .OrderBy(e => e.Key, NaturalOrder.Instance).ToList();
    }

    /// Declared sprints: from .selvario/workspace.json. The live sprint is folded in as
    /// active when it is not declared already.
    public static List<SprintRecord> Sprints(JsonObject facts)
    {
        var items = Json.Read<List<SprintRecord>>(facts["sprints"]) ?? new List<SprintRecord>();
        var cur = Json.Read<ActiveSprint>(facts["sprint"]);
        // A sprint number already declared is not added again, so the declared record keeps its
        // own state.
        if (cur != null && facts["sprint"] is JsonObject && items.All(s => s.Number != cur.Number))
            items.Add(new SprintRecord { Number = cur.Number, Name = cur.Name, Start = cur.Start ?? "", End = cur.End ?? "", State = "active" });
        return items.OrderBy(s => s.Number).ToList();
    }

    public static List<ReleaseRecord> Releases(JsonObject facts)
        => Json.Read<List<ReleaseRecord>>(facts["releases"]) ?? new List<ReleaseRecord>();

    /// Velocity — derived from closed sprints with dates, averaged over the last three; the
    /// sprint length is the average length of the dated sprints.
    public static Velocity VelocityOf(List<SprintRecord> sprints)
    {
        var measured = sprints.Where(s => s.State == "closed" && s.Start.Length > 0 && s.End.Length > 0).ToList();
        var recent = measured.TakeLast(3).ToList();
        var avg = recent.Count == 0 ? (double?)null
            : Math.Round(recent.Sum(s => s.Completed ?? 0) / (double)recent.Count * 10.0) / 10.0;
        var days = measured.Where(s => s.Start.Length > 0 && s.End.Length > 0).Select(s => Days.Between(s.Start, s.End) + 1).ToList();
        // The +1 above makes the sprint length inclusive of both dates. With no dated sprints the
        // length defaults to 14 days, and it is never below 1.
        return new Velocity(measured.TakeLast(8).ToList(), avg, days.Count == 0 ? 14 : Math.Max(1, (int)Math.Round(days.Average())));
    }

    public static Forecast ForecastOf(int remaining, string target, Velocity velocity)
    {
        if (remaining <= 0) return new Forecast("done", null, null);
        if (velocity.Avg is not { } avg || avg <= 0) return new Forecast("no_data", null, null);
        // Sprints needed are rounded to one decimal before the ETA is worked out. Example: 23
        // points at 10 per sprint gives 2.3 sprints, which is 32.2 days with 14-day sprints,
        // ceiled to 33.
        var sprints = Math.Round(remaining / avg * 10.0) / 10.0;
        var eta = Days.Add(Days.Today, (int)Math.Ceiling(sprints * velocity.SprintDays));
        if (string.IsNullOrEmpty(target)) return new Forecast("no_target", eta, sprints);
        var slack = Days.Between(eta, target);
        // A release is at risk while it is late by up to half a sprint. Example: with 14-day
        // sprints, a slack of -7 is at risk and -8 is behind.
        return new Forecast(slack >= 0 ? "on_track" : slack >= -(velocity.SprintDays / 2) ? "at_risk" : "behind", eta, sprints, slack);
    }

    public static bool IsReady(FileRow? f, StoryMeta m, List<Version> versions)
    {
        // Work already started or finished counts as ready regardless of points or criteria.
        if (m.Status is "done" or "in_progress" or "in_review") return true;
        if (m.Points == 0 || m.Status == "blocked") return false;
        // Criteria are read from the latest non-draft version, or from the first version when
        // every version is a draft.
        var latest = versions.LastOrDefault(v => !v.IsDraft) ?? versions.FirstOrDefault();
        if (Selvario.Core.Stories.Criteria(latest?.Text ?? "").Count == 0) return false;
        // A story with only drafts is ready only when its file has a source.
        return f?.Source != null || versions.Any(v => !v.IsDraft);
    }

    /// The release board: declared releases plus any named by epics or stories, sorted open
    /// releases first by date, every unit with its epic's release resolved, a completion line
    /// and forecast per release, and what is still unsorted.
    public static (List<ReleaseRow> Releases, List<EpicRow> Unsorted, List<StoryRow> UnassignedStories, Velocity Velocity)
        ReleasesOf(IReadOnlyDictionary<string, FileRow> files, IReadOnlyDictionary<string, List<Version>> versions, JsonObject facts)
    {
        var all = Stories(files, versions);
        var eps = Epics(files, versions);
        var epicRelease = new Dictionary<string, string>();
        foreach (var e in eps)
            if (e.Release is { } er) epicRelease.TryAdd(e.Key.ToLowerInvariant(), er);
        // Releases named by epics or stories join the declared ones by lower-cased name. Where
        // no declaration has that id, one is created from the name, so a named release is
        // never one the board cannot show.
        var names = new Dictionary<string, ReleaseRecord>();
        var order = new List<string>();
        foreach (var r in Releases(facts))
            if (names.TryAdd(r.Id, r)) order.Add(r.Id);
        foreach (var name in eps.Select(e => e.Release).Concat(all.Select(s =>
            s.Meta.Release ?? (s.Meta.Epic is { } ep ? epicRelease.GetValueOrDefault(ep.ToLowerInvariant()) : null))).OfType<string>())
            if (names.TryAdd(name.ToLowerInvariant(), new ReleaseRecord { Name = name }))
                order.Add(name.ToLowerInvariant());
        var v = VelocityOf(Sprints(facts));
        var releases = order.Select(id => names[id]).Select(r =>
        {
            // A story's own release wins over its epic's; the epic lookup is case-insensitive
            // through the lower-cased key, and the result is lower-cased to match the record id.
            var stories = all.Where(s => (s.Meta.Release ?? (s.Meta.Epic is { } ep ? epicRelease.GetValueOrDefault(ep.ToLowerInvariant()) : null))?.ToLowerInvariant() == r.Id).ToList();
            var total = stories.Sum(s => s.Meta.Points);
            var done = stories.Where(s => s.Meta.Status == "done").Sum(s => s.Meta.Points);
            var ready = stories.Where(s => IsReady(files.GetValueOrDefault(s.Id), s.Meta, versions.GetValueOrDefault(s.Id) ?? new List<Version>())).ToList();
            // Unpointed releases show 100 only when every story is done.
            var progress = total > 0 ? (int)Math.Round(done / (double)total * 100)
                : stories.Count > 0 && stories.All(s => s.Meta.Status == "done") ? 100 : 0;
            return new ReleaseRow(r, eps.Where(e => e.Release?.ToLowerInvariant() == r.Id).ToList(), stories, total, done, progress,
                ready.Count, ready.Where(s => s.Meta.Status != "done").Sum(s => s.Meta.Points), new Forecast("no_data", null, null));
        }).ToList();
        releases.Sort((a, b) =>
        {
            var ra = a.Record.State == "released";
            if (ra != (b.Record.State == "released")) return ra ? 1 : -1;
            var ad = a.Record.Date;
            var bd = b.Record.Date;
            // Dated releases come before undated ones, and ISO-style dates compare correctly as
            // ordinal strings; undated releases fall back to ordering by name.
            return ad != null ? bd != null ? string.CompareOrdinal(ad, bd) : -1 : bd != null ? 1 : string.CompareOrdinal(a.Record.Name, b.Record.Name);
        });
        // Remaining scope accumulates along the sorted order: the next release to ship counts
        // all its unfinished points, later ones only their unfinished READY scope. Un-READY
        // scope is shaping, not committed, so it cannot move a date.
        var carried = 0;
        var first = true;
        for (var i = 0; i < releases.Count; i++)
        {
            var row = releases[i];
            // Only the first non-released row in sorted order is the next one; released rows sort
            // last, so this is the earliest dated open release.
            var isNext = row.Record.State != "released" && first;
            if (row.Record.State != "released") first = false;
            var unfinished = row.Points - row.DonePoints;
            var forecast = row switch
            {
                { Record.State: "released" } => new Forecast("done", null, null),
                { Stories.Count: 0 } => new Forecast("empty", null, null),
                _ when unfinished == 0 => new Forecast("done", null, null),
                _ when !isNext && row.ReadyRemaining == 0 => new Forecast("shaping", null, null),
                _ => ForecastOf(carried += isNext ? unfinished : row.ReadyRemaining, row.Record.Date ?? "", v)
            };
            releases[i] = row with { Forecast = forecast };
        }
        return (releases, eps.Where(e => e.Release == null).ToList(), all.Where(s => (s.Meta.Release ?? (s.Meta.Epic is { } ep ? epicRelease.GetValueOrDefault(ep.ToLowerInvariant()) : null)) == null).ToList(), v);
    }
}
