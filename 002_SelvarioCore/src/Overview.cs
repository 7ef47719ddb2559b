/*
 * Builds the account home from the projects the current user belongs to. It starts six backend
 * queries together: project facts, markdown spec docs, stories, draft versions, chat read counts
 * and recent activity records. It then loads the version chains of those docs and joins everything
 * on the client. From this it derives, per project, a six-stage phase strip, sprint progress,
 * milestone, unread count and latest activity. It also builds the list of drafts the user may
 * approve and a cross-project activity feed. Clear and Load both end by calling Notify, so
 * observers see the new Cards, Needs and Activity together.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selvario.Core;

/// <summary>The account home: continue tiles per project plus cross-project activity.
/// Phase accents ride <see cref="Phase.State"/>.</summary>
public sealed class Overview : Observable
{
    public static readonly Overview Shared = new();

    public sealed record Phase(string Label, PhaseState State);

    public sealed class Card
    {
        public List<Phase> Phases { get; set; } = [];
        public string? Sprint { get; set; }
        public int? SprintPct { get; set; }
        public string? Milestone { get; set; }
        public int Unread { get; set; }
        public Activity? Last { get; set; }
        public bool Loaded { get; set; }

        /// <summary>
        /// Picks the stage to accent. It takes the last Current phase, else the last Revising or
        /// Started one, else the first Next one, else the last index. For Done, Done, Revising,
        /// Next, Next, Next it returns 2. An empty list yields Math.Max(0, -1) = 0.
        /// </summary>
        public int PhaseIndex
        {
            get
            {
                var cur = Phases.FindLastIndex(p => p.State == PhaseState.Current);
                if (cur >= 0) return cur;
                var live = Phases.FindLastIndex(p => p.State is PhaseState.Revising or PhaseState.Started);
                if (live >= 0) return live;
                var next = Phases.FindIndex(p => p.State == PhaseState.Next);
                return next < 0 ? Math.Max(0, Phases.Count - 1) : next;
            }
        }
    }

    /// <summary>
    /// One draft version awaiting the user's approval, where V is that draft's version number.
    /// </summary>
    public sealed record Need(Project Project, string FileId, string Name, int V, string Author, string Note);

    public bool Loading { get; private set; }
    public bool Loaded { get; set; }
    public Dictionary<string, Card> Cards { get; set; } = [];
    public List<Need> Needs { get; set; } = [];
    public List<(Project Project, Activity Activity)> Activity { get; set; } = [];

    /// <summary>
    /// Clearing leaves Loading untouched and marks the overview as not loaded.
    /// </summary>
    public void Clear()
    {
        Cards = [];
        Needs = [];
        Activity = [];
        Loaded = false;
        Notify();
    }

    public async Task Load(Account account)
    {
        // A project counts only when MeId resolves to a member. With no such project, the state is
        // emptied and marked Loaded without any query.
        var mine = account.Projects.Where(p => p.Member(account.MeId) is not null).ToList();
        var ids = mine.Select(p => p.Id).ToList();
        if (ids.Count == 0)
        {
            Cards = [];
            Needs = [];
            Activity = [];
            Loaded = true;
            Notify();
            return;
        }
        Loading = true;
        try
        {
            var db = Backend.Db;
            var factsQ = db.From("projects").Select("id, facts").In("id", ids).Get();
            var docsQ = db.From("files").Select("project_id, id, name, doc_role")
                .In("project_id", ids).Eq("kind", "markdown")
                .In("doc_role", ["brief", "prd", "ux", "architecture", "research"]).Get();
            var storiesQ = db.From("files").Select("project_id, status:story->>status, sprint:story->>sprint, points:story->>points")
                .In("project_id", ids).NotNull("story").Get();
            // Drafts come newest version first, which the per-file dedupe in the approvals loop
            // relies on.
            var draftsQ = db.From("file_versions").Select("project_id, file_id, v, note, author")
                .In("project_id", ids).Eq("status", "draft").Order("v", false).Get();
            // Read counts are fetched for the user across all projects and matched to each project
            // later.
            var readsQ = db.From("chat_reads").Select("project_id, unread").Eq("user_id", account.MeId).Get();
            // Activity records come newest first and are capped at 200 across all projects
            // together, so the first match per project is its latest.
            var recordsQ = db.From("project_records").Select("project_id, data").In("project_id", ids)
                .Eq("collection", "activity").Order("at", false).Limit(200).Get();
            // All six queries run concurrently. The version query must wait because it needs the
            // doc ids returned here.
            await Task.WhenAll(factsQ, docsQ, storiesQ, draftsQ, readsQ, recordsQ);

            var facts = factsQ.Result;
            var docs = docsQ.Result;
            var stories = storiesQ.Result;
            var drafts = draftsQ.Result;
            var reads = readsQ.Result;
            var records = recordsQ.Result;
            // Every markdown row's version chain, client-joined below.
            var docIds = docs.Select(d => Json.Str(d, "id")).OfType<string>().Distinct().ToList();
            var versions = docIds.Count == 0
                ? new JsonArray()
                : await db.From("file_versions").Select("project_id, file_id, v, status, content")
                    .In("project_id", ids).In("file_id", docIds).Get();

            var card = new Dictionary<string, Card>();
            foreach (var p in mine)
            {
                var f = facts.FirstOrDefault(x => Json.Str(x, "id") == p.Id)?["facts"];
                var pd = docs.Where(d => Json.Str(d, "project_id") == p.Id).ToList();
                var pv = versions.Where(v => Json.Str(v, "project_id") == p.Id).ToList();
                var ps = stories.Where(s => Json.Str(s, "project_id") == p.Id).ToList();
                // Dots follow the roadmap stages, not the raw doc roles.
                PhaseState? Doc(string role)
                {
                    var doc = pd.FirstOrDefault(d => Json.Str(d, "doc_role") == role);
                    if (doc is null) return null;
                    var vs = pv.Where(v => Json.Str(v, "file_id") == Json.Str(doc, "id")).ToList();
                    var approved = vs.Any(v => Json.Str(v, "status") == "approved");
                    var draft = vs.Any(v => Json.Str(v, "status") == "draft" && HasDraftContent(v)); // content
                    return approved ? (draft ? PhaseState.Revising : PhaseState.Done)
                        : draft ? PhaseState.Current : PhaseState.Next;
                }
                // One stage per spec doc.
                var brief = Doc("brief") ?? (pd.Any(d => Json.Str(d, "doc_role") == "research")
                    ? PhaseState.Current : PhaseState.Next);
                var prd = Doc("prd") ?? PhaseState.Next;
                var specs = new[] { Doc("ux"), Doc("architecture") }.OfType<PhaseState>().ToList();
                // Missing ux or architecture docs are left out of the vote. For example, Done plus
                // Revising gives Revising, Revising plus Next gives Current, and Next plus Next
                // gives Next.
                var design = specs.Count == 0 ? PhaseState.Next
                    : specs.All(d => d == PhaseState.Done) ? PhaseState.Done
                    : specs.Contains(PhaseState.Revising)
                        ? (specs.All(d => d is PhaseState.Done or PhaseState.Revising) ? PhaseState.Revising : PhaseState.Current)
                    : specs.Any(d => d is PhaseState.Done or PhaseState.Current) ? PhaseState.Current
                    : PhaseState.Next;
                var sprint = f?["sprint"];
                var num = Json.Int(sprint, "number");
                // Story sprints arrive as text through ->>, so they are parsed before comparing to
                // the facts' sprint number. When that number is null, no story matches.
                var sprintStories = ps.Where(s => Json.Str(s, "sprint") is string ss && int.TryParse(ss, out var n) && n == num).ToList();
                // Build is active once any story has left "ready" or the current sprint has
                // stories. Test starts once any story reaches review or done.
                PhaseState build = ps.Any(s => Json.Str(s, "status") != "ready") || (num is not null && sprintStories.Count > 0)
                    ? PhaseState.Current : PhaseState.Next;
                PhaseState test = ps.Any(s => Json.Str(s, "status") is "in_review" or "done") ? PhaseState.Started : PhaseState.Next;
                var c = new Card
                {
                    Phases = [
                        new("Idea", brief), new("Specs", prd), new("Design", design),
                        new("Build", build), new("Test", test), new("Release", PhaseState.Next),
                    ],
                };
                // Sprint fields are set only when the facts hold a sprint object with a number.
                if (sprint is JsonObject && num is not null)
                {
                    c.Sprint = Json.Str(sprint, "name");
                    var total = sprintStories.Sum(s => ParsePoints(Json.Str(s, "points")));
                    var done2 = sprintStories.Where(s => Json.Str(s, "status") == "done").Sum(s => ParsePoints(Json.Str(s, "points")));
                    // With points 3, 5 and 2 where only the 5 is done, 5 / 10 * 100 gives 50. A
                    // zero total divides by 1, giving 0 rather than a division by zero.
                    c.SprintPct = (int)Math.Round(done2 / Math.Max(total, 1) * 100);
                }
                if (f?["nextMilestone"] is JsonObject m)
                    c.Milestone = Json.Str(m, "title") + " · " + Json.Str(m, "label");
                // A project with no read row shows 0 unread.
                c.Unread = Json.Int(reads.FirstOrDefault(r => Json.Str(r, "project_id") == p.Id), "unread") ?? 0;
                var rec = records.FirstOrDefault(r => Json.Str(r, "project_id") == p.Id);
                c.Last = rec is null ? null : Json.Read<Activity>(rec["data"], null);
                c.Loaded = true;
                card[p.Id] = c;
            }
            Cards = card;
            Loaded = true;

            // Approvals waiting on me.
            var seen = new HashSet<string>();
            var needs = new List<Need>();
            foreach (var d in drafts)
            {
                var pid = Json.Str(d, "project_id") ?? "";
                var fid = Json.Str(d, "file_id") ?? "";
                var v = Json.Int(d, "v") ?? 0;
                // Keeps only the first draft seen per project and file, which is its highest
                // version given the query order.
                if (!seen.Add(pid + "/" + fid)) continue;
                var pd = mine.FirstOrDefault(p => p.Id == pid);
                var me = pd?.Member(account.MeId);
                if (pd is null || me is null) continue;
                var doc = docs.FirstOrDefault(x => Json.Str(x, "project_id") == pid && Json.Str(x, "id") == fid);
                var hasContent = versions.Any(x => Json.Str(x, "project_id") == pid && Json.Str(x, "file_id") == fid && Json.Int(x, "v") == v && HasDraftContent(x));
                var name = doc is null ? null : Json.Str(doc, "name");
                // Skips drafts whose file is not among the fetched spec docs, whose matching
                // version has blank content, or whose doc role the user's roles cannot approve.
                if (name is null || !hasContent || !Roles_.CanApprove(me.Roles, Json.Str(doc!, "doc_role"))) continue;
                needs.Add(new(pd, fid, name, v, Json.Str(d, "author") ?? "", Json.Str(d, "note") ?? ""));
            }
            Needs = needs;
            // The feed keeps the newest-first record order and drops records whose project is not
            // the user's or whose data does not read as Activity.
            Activity = records
                .Select(r => (Project: mine.FirstOrDefault(p => p.Id == Json.Str(r, "project_id")),
                              A: Json.Read<Activity>(r["data"], null)))
                .Where(x => x.Project is not null && x.A is not null)
                .Select(x => (x.Project!, x.A!)).ToList();
        }
        catch { }
        Loading = false;
        Notify();
    }

    /// <summary>
    /// Whitespace-only content counts as no content.
    /// </summary>
    internal static bool HasDraftContent(JsonNode? v) => !string.IsNullOrWhiteSpace(Json.Str(v, "content"));
    /// <summary>
    /// Points are parsed with the invariant culture, and unparsable or missing values count as 0.
    /// </summary>
    internal static double ParsePoints(string? s) => double.TryParse(s, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
}
