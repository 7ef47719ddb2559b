using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Selvario.Core;
using Windows.UI.Core;

namespace Selvario.Views;

/// <summary>Everything from "have the agent code this" to the PR coming back.  A
/// timeline of what it did, the heading that never disagrees with State, the one
/// question it's blocked on, the composer that answers it, and Stop for when it's
/// heading the wrong way.</summary>
internal sealed class SessionPanel : View
{
    private readonly ProjectView host;
    private readonly string fileId;

    private ProjectModel Model => host.Model;
    /// <summary>
    /// Looked up on every read rather than held, so a rebuild always shows the model's current
    /// session for this file, and null once there is none.
    /// </summary>
    private CodeSession? Session => Model.Coding.SessionFor(fileId);

    private readonly TextBox input = CodingKit.Bare(13, true);
    private Press? send;
    private bool busy, allSteps;
    private string? failure;
    private readonly DispatcherQueueTimer clock;

    public SessionPanel(ProjectView host, string fileId)
    {
        this.host = host; this.fileId = fileId;
        // Both are watched because the heading and the host name come from the connector list as
        // well as from the session itself.
        Watch(host.Model.Coding); Watch(host.Model.Connectors);

        // It stays small so the column doesn't swallow the window when there's only
        // one line of it — and past a few lines it scrolls, since a question can
        // run to several paragraphs.
        input.MaxHeight = 130;
        input.TextChanged += (_, _) => UpdateSend();
        input.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            // Plain Enter sends, and it is swallowed only after the Shift check so that
            // Shift+Enter still reaches the box and becomes a newline.
            if (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
                    .HasFlag(CoreVirtualKeyStates.Down)) return;   // Shift+Enter is a newline.
            e.Handled = true;
            // Enter follows the same rule as the button: nothing goes while the box is empty or a
            // send is in flight, and while it asks the text goes as an answer.
            if (Ready) Say(Session?.Status == "asking" ? "answer" : "instruction");
        };

        // While it's working the timeline is the proof: the elapsed time keeps
        // moving and the steps appear as the agent reports them.
        clock = DispatcherQueue.CreateTimer();
        clock.Interval = TimeSpan.FromSeconds(30);
        // The tick only redraws a live session, because the duration it shows moves in half-minute
        // steps; a finished one costs nothing.
        clock.Tick += (_, _) => { if (Session?.IsLive == true) Invalidate(); };
        Loaded += (_, _) => clock.Start();
        // Unloaded can fire after the control has already been loaded again elsewhere, so the
        // timer stops only if it really is off the tree now.
        Unloaded += (_, _) => { if (!IsLoaded) clock.Stop(); };
    }

    /// <summary>
    /// Whitespace-only text counts as empty, the same trim that Say applies before it sends.
    /// </summary>
    private bool Ready => input.Text.Trim().Length > 0 && !busy;

    private void UpdateSend()
    {
        // The button exists only after Composer has built it, but text can change before that or
        // when the composer isn't shown.
        if (send is null) return;
        send.IsEnabled = Ready;
        send.Opacity = Ready ? 1 : .45;
    }

    protected override UIElement Build()
    {
        var s = Session;
        // With no session yet there is nothing to say, so an empty grid keeps the layout in place.
        if (s is null) return new Grid();

        var requester = s.RequestedBy is { } rb ? App.Account.People.GetValueOrDefault(rb) : null;
        // Only the person who asked for it or the tech lead, who reviews the code, may answer, steer or stop it;
        // everyone else watches.
        var canSteer = s.RequestedBy == Model.MeId || Model.Roles.Contains(Role.TechLead);
        // When there is no connector list or no match, the provider is null and the PR wording and
        // host name fall back to their defaults.
        var provider = (Model.Connectors.List ?? new List<Connector>()).FirstOrDefault(c => c.Id == Model.Coding.Settings?.ConnectorId)?.Provider;
        var pr = CodeBox.PrWord(provider);

        string first = CodingKit.FirstName(s.RequestedBy);

        var head = Ui.HStack(10,
            Icon(s),
            Title(wrap: false),
            Meta(),
            Ui.Spacer(8), Spent(),
            CancelButton());

        var subhead = Ui.VStack(4,
            Ui.HStackTop(10, Ui.Margin(Icon(s), 0, 2, 0, 0), Ui.Fill(Title(wrap: true)), CancelButton()),
            Ui.Margin(Ui.Flow(8, Meta(), Spent()), 23, 0, 0, 0));

        // Two layouts of the same parts, a single row and a wrapped stack; Fits picks between
        // them, so each part is built anew for each, since an element can't have two parents.
        var header = new Fits((null, head), (null, subhead));

        List<UIElement> body = [
            Ui.HStack(6, Ui.Icon("\uF003", 12, T.Muted),
                Ui.Fill(Ui.Text((s.Repo is { } r ? r + " · " : "") + s.Branch, 11.5, T.Muted, null, false, 0, T.Mono))),
        ];
        if (s.Status == "queued")
            body.Add(CodingKit.Para("Every slot on this project's dev box is busy. It starts by itself when one frees up."));
        // While it's getting the repo ready the first time, that's the whole of what there is
        // to say — a step list full of progress bars would only repeat it.
        if (s.Status is "starting" or "preparing")
            body.Add(CodingKit.Para("The first time on a project, getting the repo ready takes a few minutes. After that it's quick."));
        if (s.Steps.Count > 0)
            body.Add(Steps(s, live: s.IsLive && s.Status != "asking"));
        if (s.Status == "asking" && s.Question is { } q)
            body.Add(Ui.Pad(
                Ui.Box(Ui.VStack(4,
                    Markdown.View(q, MarkdownStyle.Chat, null, host.OpenLink),
                    Ui.Text("Paused while it waits, so it isn't using AI credits. After 30 minutes it decides itself and says what it chose.", 12, T.Muted, wrap: true)),
                    T.Faded(T.Amber, .1), 6, T.Faded(T.Amber, .4)), 12, 8));
        if (s.Status is "pr_open" or "merged" or "closed")
        {
            body.Add(Ui.VStack(6,
                s.Summary is { Length: > 0 } sum ? Markdown.View(sum, MarkdownStyle.Chat, null, host.OpenLink) : null,
                Ui.Text($"Implemented by Selvario for {first} from {s.StoryKey}. Commits are by {requester?.Name ?? "them"}, with Selvario as co-author.", 12, T.Muted, wrap: true),
                s.PrUrl is { } url
                    ? Ui.Left(new Press(Ui.HStack(6,
                        Ui.Text("Open on " + CodeBox.HostName(provider), 13, T.BrandText, weight: Ui.Medium),
                        Ui.Icon("\uE8A7", 12, T.BrandText)), () => CodingKit.Open(url)))
                    : null));
        }
        if (s.Status == "failed")
            body.Add(CodingKit.Para((s.Error ?? "Something went wrong.") + " What it did so far is kept, and Continue picks up from there."));
        if (s.Status == "stopped")
            body.Add(CodingKit.Para("Stopped. What it finished is kept on " + s.Branch + "; Continue picks up from there."));
        // Merged or closed is final, so there is nothing left to steer; failed and stopped still
        // get the composer, because that is where Continue lives.
        if (canSteer && s.Status is not ("merged" or "closed"))
            body.Add(Composer(s));
        if (failure is { } f)
            body.Add(Ui.Text(f, 12.5, T.Red, wrap: true));

        return Ui.Box(Ui.VStack(0,
            Ui.Pad(header, 12, 8),
            Ui.Line(),
            Ui.Pad(Ui.VStack(10, body.ToArray()), 12, 10)),
            T.Bg, 8, T.Line);

        TextBlock Title(bool wrap) => Ui.Text(Heading(s, canSteer, first, pr, provider), 13, T.Ink, weight: Ui.Medium, wrap: wrap);
        TextBlock Meta() => Ui.Text("for " + first + " · " + s.Duration(), 12, T.Muted);
        TextBlock Spent() => Ui.Tip(
            Ui.Text($"{s.SpentCredits:N0} / {s.CapCredits:N0} credits", 11.5, T.Muted, null, false, 0, T.Mono),
            "AI credits this session has used, against its limit. The dev box's running time is billed to the workspace separately.");
        FrameworkElement? CancelButton() => s.IsLive && canSteer
            ? Buttons.Quiet(s.Status == "queued" ? "Cancel" : "Stop", () => Say("stop"), null, true, !busy)
            : null;
    }

    /// <summary>What it is, in one line, and it is never allowed to disagree with State.</summary>
    private static string Heading(CodeSession s, bool canSteer, string first, string pr, string? provider) => s.Status switch
    {
        "pr_open" => s.PrNumber is { } pr1 ? $"Draft {pr} #{pr1} is open on {CodeBox.HostName(provider)}" : s.StatusLabel,
        "asking" when canSteer => "Needs your answer",
        "asking" => "Waiting on " + first,
        "merged" => "Merged" + (s.PrNumber is { } pr2 ? $" · {pr} #{pr2}" : ""),
        "closed" => (pr == "PR" ? "PR" : "Merge request") + (s.PrNumber is { } pr3 ? $" #{pr3}" : "") + " closed without merging",
        _ => s.StatusLabel,
    };

    private static FrameworkElement Icon(CodeSession s) => s.Status switch
    {
        "pr_open" => GitIcons.PullRequest(13, T.Green),
        "merged" => GitIcons.Merge(13, T.Green),
        "failed" => Ui.Icon("\uE7BA", 13, T.Red),
        "asking" => Ui.W(Ui.ZStack(Ui.CenterH(Ui.Dot(9, T.Amber))), 13),
        _ when !s.IsLive => Ui.Icon("\uE71A", 13, T.Muted),
        _ => new Spinner(13),
    };

    /// <summary>The steps it reports as it works.  This is the proof, so it stays
    /// put while it's going; nothing is removed when it's done — it's the trail.</summary>
    private FrameworkElement Steps(CodeSession s, bool live)
    {
        // By default only the last eight steps show. For example, with 20 steps the link offers
        // all 20 and the rows are steps 13 to 20.
        var all = allSteps ? s.Steps : s.Steps.TakeLast(8).ToList();
        List<UIElement> rows = [];
        if (s.Steps.Count > 8 && !allSteps)
            rows.Add(Ui.Left(Buttons.Link($"Show all {s.Steps.Count} steps", () => { allSteps = true; Invalidate(); }, 12, T.Muted)));
        for (int i = 0; i < all.Count; i++)
        {
            // The spinner goes on the newest row, and only while live, so a finished trail shows
            // ticks all the way down.
            var last = live && i == all.Count - 1;
            var mark = last
                ? (FrameworkElement)Ui.Margin(new Spinner(11), 0, 2, 0, 0)
                : Ui.Margin(Ui.Icon("\uE73E", 10, T.Muted), 0, 3, 0, 0);
            rows.Add(Ui.HStackTop(6, mark, Ui.Fill(Ui.Text(all[i].Kind, 12.5, T.Muted, wrap: true))));
        }
        return Ui.VStack(4, rows.ToArray());
    }

    /// <summary>Answer while it asks, Send while it works, Continue once it has stopped.
    /// Continue carries on where it left off on the same branch and the same draft PR,
    /// which is why it's worded that way rather than Retry — nothing has gone wrong.</summary>
    private FrameworkElement Composer(CodeSession s)
    {
        var asking = s.Status == "asking";
        var verb = asking ? "Answer" : s.IsLive ? "Send" : "Continue";

        input.PlaceholderText = asking ? "Your answer"
            : s.IsLive ? "Tell Selvario something about " + s.StoryKey
            : s.Status == "pr_open" ? "What should change? It carries on with the same branch and draft."
            : "What should it do next? It carries on where it stopped.";

        // Rebuilt on every Build, so the field always points at the button that is showing and
        // UpdateSend acts on that one.
        send = Ui.Bottom(Ui.Tip(new Press(
            Ui.MinW(Ui.H(Ui.Pad(Ui.Box(
                Ui.CenterV(Ui.CenterH((FrameworkElement)(busy ? new Spinner(11, T.OnBrand)
                    : verb == "Send" ? Ui.Icon("\uE74A", 12, T.OnBrand)
                    : Ui.Text(verb, 12.5, T.OnBrand, weight: Ui.Semibold)))),
                null, radius: 7), 10, 0), 28), 34),
            () => Say(asking ? "answer" : "instruction"),
            T.Brand, T.Faded(T.Brand, .85), 7), verb));
        UpdateSend();

        // The same TextBox is reused across rebuilds, so the typed text and the focus survive a
        // redraw.
        var box = CodingKit.Framed(input, 8, 0, Ui.HStack(8, Ui.Fill(this.Keep(input)), send));
        box.Padding = new Thickness(10, 3, 6, 3);
        return Ui.VStack(4, box,
            s.IsLive && !asking ? Ui.Text("It reads this after the step it's on.", 11.5, T.Muted) : null);
    }

    /// <summary>An answer goes to the steward, not to the agent — the agent is waiting
    /// inside a call and would never read it otherwise — and it restarts the work.</summary>
    private async void Say(string kind)
    {
        if (Session is not { } s) return;
        // Stop carries no text, and leaves whatever is typed in the box where it is.
        var text = kind == "stop" ? "" : input.Text.Trim();
        busy = true; failure = null; Invalidate();
        // The box is cleared only once the call succeeds; on failure the text stays so it can be
        // sent again, and the message shows under the composer.
        try { await Model.Coding.Say(s.Id, kind, text); if (kind != "stop") input.Text = ""; }
        catch (Exception ex) { failure = ex.Message; }
        // Runs on both paths, so a failed send never leaves the button stuck on its spinner.
        busy = false; Invalidate();
    }
}

/// <summary>Git glyphs drawn as paths: two end nodes and the line between them.</summary>
internal static class GitIcons
{
    /// <summary>
    /// Two circles of radius 3 on the 24x24 grid that Draw uses, one centred at (18,18) and one at
    /// (6,6); each glyph adds its own line between them.
    /// </summary>
    private const string Ends = "M15,18a3,3 0 1,0 6,0a3,3 0 1,0 -6,0 M3,6a3,3 0 1,0 6,0a3,3 0 1,0 -6,0 ";

    public static FrameworkElement PullRequest(double size, Brush color)
        => Draw(Ends + "M13,6h3a2,2 0 0 1 2,2v7 M6,9v12", size, color);

    public static FrameworkElement Merge(double size, Brush color)
        => Draw(Ends + "M6,21V9a9,9 0 0 0 9,9", size, color);

    private static FrameworkElement Draw(string data, double size, Brush color)
    {
        var path = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = (Microsoft.UI.Xaml.Media.Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Microsoft.UI.Xaml.Media.Geometry), data),
            Stroke = color, StrokeThickness = 2,
            StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
            StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
            StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round,
        };
        var canvas = new Grid { Width = 24, Height = 24 };
        canvas.Children.Add(path);
        // The 24-unit canvas is scaled by the Viewbox, so the path data stays fixed in those units
        // whatever size is asked for.
        return new Viewbox { Child = canvas, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
    }
}
