/*
 * Runs first-sign-in onboarding as a small state machine over Step, where each change rebuilds the
 * view through Invalidate. On Loaded, Decide lists joinable workspaces and opens Join or Create. A
 * fixture start skips that and lands directly on the given step with the supplied data. Create
 * stores the new workspaceId, which SendInvites and the composer on the Project step both depend
 * on. A separately invalidated preview part mirrors the typed name, emails and step, and each
 * handler that changes them invalidates both the view and the preview.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;
using Windows.UI;
using Writes = Selvario.Core.Writes;

namespace Selvario.Views;

/// <summary>
/// First sign-in. People join the workspace their email domain maps to, or create one and
/// invite the people whose decisions Selvario is built around: product, tech, design, QA,
/// then start their first project. Right of the panel: the workspace forming as they decide.
/// </summary>
public sealed class WelcomeView : View
{
	/// <summary>
	/// Rebuilt through its own Invalidate, independent of the view, and placed in the side column
	/// only when Build takes the wide layout.
	/// </summary>
	private readonly Part preview;
	/// <summary>
	/// Created once and reused on every rebuild, so typed text lives in the control and
	/// WorkspaceName reads it back rather than a field.
	/// </summary>
	private readonly Microsoft.UI.Xaml.Controls.TextBox name = Form.Input("Acme", 17, 48);
	private readonly Microsoft.UI.Xaml.Controls.TextBox emails = Form.Area("", 4, 8);

	/// <summary>
	/// start, offered and sent are used only for fixture starts; typed seeds the email box in every
	/// case.
	/// </summary>
	public WelcomeView(Step? start = null, List<Joinable>? offered = null, string typed = "", List<Writes.Invited>? sent = null)
	{
		preview = new Part(Preview);
		name.Text = People.SuggestedName(App.Account.Email);
		name.MaxLength = 60;
		// With no company domain, such as a personal mailbox, the placeholder falls back to
		// company.com addresses.
		var domain = People.CompanyDomain(App.Account.Email) ?? "company.com";
		emails.PlaceholderText = $"ana@{domain}, huy@{domain}";
		emails.Text = typed;

		// The view is rebuilt as well as the preview because the Create button's enabled state
		// depends on the name, and the Invite label counts the parsed emails.
		name.TextChanged += (_, _) => { preview.Invalidate(); Invalidate(); };
		// Enter may fire repeatedly; CreateWorkspace itself ignores an empty name and calls made
		// while busy.
		Form.OnEnter(name, () => _ = CreateWorkspace());
		emails.TextChanged += (_, _) => { preview.Invalidate(); Invalidate(); };
		// Resizing the window shifts which step centres in the viewport; only a real change
		// re-centres, so a dragged edge does not thrash the layout.
		SizeChanged += (_, e) =>
		{
			// height feeds the top padding in Main, so a jitter under one pixel is ignored.
			if (Math.Abs(e.NewSize.Height - height) > 1) { height = e.NewSize.Height; Invalidate(); }
		};

		// Browseable fixtures land on a later step with fake data already in hand.
		if (start is { } begin)
		{
			// A fixture with sent gets the placeholder workspace id, so the Invite step shows its
			// results and the Project composer has an id. Without sent, workspaceId stays null.
			joinable = offered ?? [];
			invited = sent;
			workspaceId = sent is null ? null : "fixture";
			step = begin;
			return;
		}

		// Not attached for fixtures, because the early return above skips it, so their step is
		// never overwritten.
		Loaded += (_, _) => _ = Decide();
	}

	public enum Step { Loading, Join, Create, Invite, Project }

	private Step step;
	/// <summary>
	/// Workspace id of the join in flight; while set, every other Join button is disabled.
	/// </summary>
	private string? joining;
	private string? workspaceId;
	private string? failure;
	private bool busy;
	private List<Joinable> joinable = [];
	/// <summary>
	/// Null until invites are sent; once set, Invite shows per-person results and Preview lists
	/// these emails instead of the typed ones.
	/// </summary>
	private List<Writes.Invited>? invited;
	/// <summary>
	/// Only sent to the server when the account has a company domain; otherwise the checkbox is not
	/// shown.
	/// </summary>
	private bool openToDomain = true;
	private StartComposer? composer;
	private double height;
	/// <summary>
	/// Stays true once set, so a repeated Loaded during the await does not fetch a second time.
	/// </summary>
	private bool deciding;
	/// <summary>
	/// Email of the row whose label reads Copied, or "*" for the copy-all button.
	/// </summary>
	private string? copied;
	/// <summary>
	/// Copy generation counter; a delayed reset clears copied only if no later copy has bumped it.
	/// </summary>
	private int copies;

	private async Task Decide()
	{
		if (step != Step.Loading || deciding) return;
		deciding = true;
		// On failure joinable keeps its current value, empty on a normal start, so the flow falls
		// through to Create.
		try { joinable = await People.JoinableWorkspaces(); }
		catch (Exception error) { Log.Error("listing workspaces to join", error); }
		Go(joinable.Count == 0 ? Step.Create : Step.Join);
	}

	private void Go(Step s)
	{
		step = s;
		failure = null;
		Invalidate();
		preview.Invalidate();
		// Focuses the step's text field: the name on Create, the emails on Invite, and nothing on
		// the other steps.
		if ((s == Step.Create ? name : s == Step.Invite ? emails : null) is { } field) Form.FocusSoon(field);
	}

	private static string? Domain => People.CompanyDomain(App.Account.Email);
	private string WorkspaceName => name.Text;
	/// <summary>
	/// Drops the signed-in address compared in lowercase, so inviting yourself never counts toward
	/// the button label or the send.
	/// </summary>
	private List<string> Emails => People.ParseEmails(emails.Text).Where(e => e != App.Account.Email.ToLowerInvariant()).ToList();

	/// <summary>
	/// Uses the same 980 px threshold as Build for showing the preview column.
	/// </summary>
	protected override int Band(double width) => width > 980 ? 1 : 0;

	protected override UIElement Build()
	{
		var wide = ActualWidth > 980;
		var form = Main(wide);
		if (!wide) return Ui.Box(form, T.Bg);

		var grid = new Grid { Background = T.Bg };
		grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		// The 1.05 star share gives the preview slightly more room than the form; column 0 is the
		// default for the form.
		grid.ColumnDefinitions.Add(new() { Width = new(1.05, GridUnitType.Star) });
		var divider = Ui.Line(true);
		var side = Keep(preview);
		Grid.SetColumn(divider, 1);
		Grid.SetColumn(side, 2);
		grid.Children.Add(form);
		grid.Children.Add(divider);
		grid.Children.Add(side);
		return grid;
	}

	private FrameworkElement Main(bool wide)
	{
		var account = App.Account;
		var leave = App.Window.Interactive(Buttons.Link("Not you?", () => account.SignOut(), 12.5, T.Muted));
		var signedIn = Ui.MaxW(Ui.Text(account.Email, 12.5, T.Muted), 260);
		// Narrow layouts clear the window caption: the inset minus 40, or 138 − 40 = 98 when no
		// inset is reported.
		var left = wide ? 0.0 : Math.Max(0, (App.Window.CaptionInset > 0 ? App.Window.CaptionInset : 138) - 40);

		var wordmark = Ui.Margin(Ui.H(Ui.HStack(10, new SelvarioMark(24), Ui.Spacing(Ui.Text("selvario", 16, T.Ink, Ui.Semibold), -0.6),
			Ui.Spacer(), Ui.HStack(4, signedIn, Ui.Text("·", 12.5, T.Muted), leave)), 48), 0, 0, left, 0);
		// Before first layout ActualWidth is 0, so 1320 stands in for sizing the column.
		var window = ActualWidth > 0 ? ActualWidth : 1320;
		// Architecture §14: constrained inputs at 440.
		var column = Math.Min(440, (wide ? (window - 1) / 2.05 : window) - 96);
		// Column width is min(440, half-width − 96), where half-width is (window − 1 divider px) /
		// 2.05 stars when wide. At 1320 wide, 1319/2.05 − 96 ≈ 547, so 440 applies; a narrow 500
		// window gives 404. Top padding is 16% of height, at least 24, so 900 gives 144.
		var content = Ui.CenterH(Ui.W(Ui.Pad(Ui.Box(Ui.VStack(32, step is Step.Loading or Step.Join ? null : Progress(), StepContent())),
			0, Math.Max(24, (height > 0 ? height : ActualHeight) * 0.16), 0, 56), column));
		return Ui.Pad(Ui.VStack(0, wordmark, Ui.Fill(Ui.Scroll(content))), 48, 0);
	}

	private UIElement StepContent() => step switch
	{
		Step.Loading => Ui.HStack(8, new Spinner(), Ui.Text("Getting things ready…", 14, T.Muted)),
		Step.Join => Join(),
		Step.Create => Create(),
		Step.Invite => Invite(),
		_ => Project(),
	};

	private static FrameworkElement Heading(string title, string detail) => Ui.VStack(8,
		Ui.LineHeight(Ui.Spacing(Ui.Text(title, 30, T.Ink, Ui.Semibold, wrap: true), -0.9), 34),
		Ui.Text(detail, 14.5, T.Text2, wrap: true));

	private string? First => App.Account.Me?.First;

	private FrameworkElement Join()
	{
		var domain = Domain ?? "";
		// Invitation entries name the inviter when known. Domain-open entries show the account's
		// domain.
		var list = joinable.Select<Joinable, UIElement>(w =>
		{
			var how = w.Via == "invite" ? w.InvitedBy is { } by ? $"{by} invited you" : "You're invited"
				: $"Open to everyone at @{domain}";
			return Ui.Pad(Ui.Box(Ui.HStack(14,
				Form.Tile(w.Name, w.Color, w.Logo),
				Ui.Fill(Ui.VStack(2,
					Ui.Text(w.Name, 15, T.Ink, Ui.Semibold, max: 2),
					Ui.Text($"{how} · {w.Members} {(w.Members == 1 ? "member" : "members")}", 12.5, T.Muted, max: 2))),
				Buttons.Lime("Join", () => _ = JoinWorkspace(w), enabled: joining is null || joining == w.WorkspaceId, busy: joining == w.WorkspaceId)),
				T.Panel, 12, T.LineStrong), 16);
		});
		return Ui.VStack(24,
			Heading(First is { } first ? $"Welcome, {first}. Your team is here." : "Welcome. Your team is here.",
				"Join to see their projects and work with Selvario alongside them."),
			Ui.VStack(10, list.ToArray()),
			Form.ErrorBox(failure),
			Form.Underlined("Or create a new workspace", () => Go(Step.Create)));
	}

	private FrameworkElement Create()
	{
		var domain = Domain;
		return Ui.VStack(24,
			Heading(First is { } first ? $"Welcome, {first}. Name your workspace." : "Name your workspace",
				"Usually your company or team. Its projects, people and connected tools live here. You can rename it later."),
			Form.Labeled("Workspace name", field: Keep(name)),
			domain is null ? null : Form.Check(openToDomain, $"Let anyone with an @{domain} email join",
				"Colleagues find it as soon as they sign up, no invite needed.", () => { openToDomain = !openToDomain; Invalidate(); }),
			Form.ErrorBox(failure),
			Form.LimeOn("Create workspace", () => _ = CreateWorkspace(), "\uE72A", WorkspaceName.Trim().Length > 0, busy),
			joinable.Count == 0 ? null : Form.Underlined("Back to your invitations", () => Go(Step.Join)));
	}

	private FrameworkElement Invite()
	{
		var heading = Heading("Invite your team", "Selvario works best with the people who decide: product, tech, design, QA. You can invite more any time.");
		if (invited is { } sent)
		{
			var people = sent.Select<Writes.Invited, UIElement>(r =>
			{
				// A row with no link is reported as already a member, so there is nothing to copy.
				UIElement detail = r.Link is null ? Ui.HStack(4, Ui.Icon("\uE73E", 11, T.Muted), Ui.Text("Already in", 12, T.Muted))
					: Form.Ghost(copied == r.Email ? "Copied" : "Copy link", copied == r.Email ? "\uE73E" : "\uE8C8", () => Copy(r.Email, r.Link.ToString()));
				return Ui.Pad(Ui.HStack(12,
					Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Text(Two(r.Email), 10, T.Ink, Ui.Semibold))),
						T.Active, 14), 28), 28),
					Ui.Fill(Ui.Text(r.Email, 13.5, T.Ink)),
					r.Emailed ? Ui.HStack(4, Ui.Icon("\uE715", 11, T.Muted), Ui.Text("Emailed", 12, T.Muted)) : null,
					detail), 14, 10);
			});
			var links = sent.Where(r => r.Link is not null).ToList();
			// The wording depends on whether anyone with a link was not emailed, since those
			// people need their link passed on by hand.
			return Ui.VStack(24, heading, Ui.Box(Ui.VStack(0, [.. Kit.Lined(people)]), stroke: T.LineStrong, radius: 12),
				Ui.Text(sent.Any(r => r.Link is not null && !r.Emailed)
					? "Selvario couldn't email everyone: send those people their link, in Slack or wherever your team talks. They also see the invitation when they sign up with that email."
					: "Selvario emailed each person their link. They also see the invitation when they sign up with that email.", 12.5, T.Muted, wrap: true),
				Ui.HStack(12,
					Form.LimeOn("Continue", () => Go(Step.Project), "\uE72A", true, false, 44),
					links.Count > 1 ? Form.Outline(copied == "*" ? "Copied" : "Copy all links", copied == "*" ? "\uE73E" : "\uE8C8",
						() => Copy("*", string.Join("\n", links.Select(r => $"{r.Email}: {r.Link}"))), height: 44) : null));
		}
		var count = Emails.Count;
		return Ui.VStack(24,
			heading,
			Form.Labeled("Emails", field: Ui.VStack(6, Keep(emails),
				Ui.Text("Paste a list; commas, spaces or new lines all work.", 12, T.Muted))),
			Form.ErrorBox(failure),
			Ui.HStack(14,
				Form.LimeOn(count == 0 ? "Invite" : $"Invite {count} {(count == 1 ? "person" : "people")}", () => _ = SendInvites(), null, count > 0, busy),
				Buttons.Link("Skip for now", () => Go(Step.Project))));
	}

	private FrameworkElement Project()
	{
		// Recreated only when the workspace changes, so the composer and its draft survive
		// rebuilds.
		if (composer is null || composer.WorkspaceId != workspaceId)
			composer = Sheets.StartComposer(workspaceId, () => Sheets.NewProject(workspaceId));
		return Ui.VStack(24,
			Heading("Start your first project", "Describe what you're building. Ask Selvario for the brief, and each doc after it (PRD, UX, architecture, stories) builds on the one before. Your team approves every step."),
			Keep(composer),
			Ui.Left(Buttons.Link("Look around first", () => App.Router.SetWelcoming(false))));
	}

	private static string Two(string email) => (email.Length > 2 ? email[..2] : email).ToUpperInvariant();

	private void Copy(string key, string text)
	{
		Clips.Copy(text);
		copied = key;
		// Each copy takes a new generation number; only the reset carrying the latest number
		// clears the label.
		var copy = ++copies;
		Invalidate();
		// The clipboard names the destination now; a TeachingTip in the pane's corner would
		// only ever say "Copied to clipboard", which is not news.
		var queue = DispatcherQueue;
		// The label goes back after 1.6 s, and only if no later copy came. Without the check,
		// copying again within that time, the same link or another, would reset its label early.
		// The reset runs on the captured UI queue because the delay continues on a pool thread.
		Task.Delay(1600).ContinueWith(_ => queue.TryEnqueue(() =>
		{
			if (copies == copy) { copied = null; Invalidate(); }
		}));
	}

	private FrameworkElement Progress()
	{
		var path = new[] { (Step: Step.Create, Label: "Workspace"), (Step: Step.Invite, Label: "Team"), (Step: Step.Project, Label: "First project") };
		// Loading and Join are not on the path and would give −1, but Progress is never built for
		// those steps.
		var current = Array.FindIndex(path, s => s.Step == step);
		List<UIElement> marks = [];
		foreach (var (i, (_, label)) in path.Index())
		{
			// The connector leading into step i is brand-coloured once step i is current or
			// passed.
			if (i > 0) marks.Add(Ui.H(Ui.W(Ui.Box(null, i <= current ? T.BrandText : T.LineStrong), 24), 1));
			marks.Add(Ui.HStack(8,
				new Grid { Width = 20, Height = 20, Children =
				{
					new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = i < current ? T.Brand : T.Clear, Stroke = i < current ? T.Brand : i == current ? T.BrandText : T.LineStrong, StrokeThickness = 1 },
					i >= current ? Ui.CenterV(Ui.CenterH(Ui.Text($"{i + 1}", 10.5, i == current ? T.Ink : T.Muted, Ui.Semibold))) : Ui.CenterV(Ui.CenterH(Ui.Icon("\uE73E", 9, T.OnBrand))) } },
				Ui.Text(label, 12.5, i == current ? T.Ink : T.Muted, i == current ? Ui.Medium : null)));
		}
		return Ui.Left(Ui.HStack(8, [.. marks]));
	}

	// The workspace as it takes shape: its people and its projects.
	private FrameworkElement Preview()
	{
		var account = App.Account;
		// While choosing whom to join, the preview shows the first offered workspace rather than
		// the typed name.
		var first = step == Step.Join ? joinable.FirstOrDefault() : null;
		var name = (step == Step.Join ? first?.Name : WorkspaceName) ?? "";
		var shown = name.Trim().Length == 0 ? "Your workspace" : name;
		var you = account.Me?.Initials is { Length: > 0 } initials ? initials : Two(account.Email);
		// Shadows the field: the sent emails after inviting, otherwise the live typed list.
		var invited = this.invited?.Select(r => r.Email).ToList() ?? Emails;
		// Joining counts existing members plus you (3 gives 4); creating counts you plus invitees
		// (2 typed gives 3).
		var teammates = first?.Members is int existing ? existing + 1 : 1 + invited.Count;

		var bar = Ui.Pad(Ui.HStack(10,
			Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Text(People.Initials(shown), 11, first is null || first.Color.Contains("brand") ? T.OnBrand : T.White, Ui.Bold))),
				first is null ? T.Brand : T.Token(first.Color), 8), 28), 28),
			Ui.Fill(Ui.Text(shown, 14, name.Trim().Length == 0 ? T.Muted : T.Ink, Ui.Semibold)),
			Ui.HStack(4, Ui.Icon("\uE716", 12, T.Muted), Ui.Text($"{teammates}", 11.5, T.Muted))), 16, 12);

		List<UIElement> stamps =
		[
			Chip(Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Text(you, 9.5, T.OnBrand, Ui.Bold))), T.Brand, 12), 24), 24), $"You · {(first is null ? "admin" : "joining")}", T.Ink, T.Active),
		];
		if (first is not null)
		{
			// A single member who invited you is shown by name. Otherwise the chip shows the
			// member count, adding the inviter's first word when there is an inviter.
			var teammate = first.Members == 1 && first.InvitedBy is { } inviter ? inviter
				: $"{first.Members} {(first.Members == 1 ? "teammate" : "teammates")}{(first.InvitedBy is { } by ? ", including " + by.Split(' ')[0] : "")}";
			UIElement face = Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Icon("\uE716", 10, T.Text2))), T.Hover, 12), 24), 24);
			stamps.Add(Chip((FrameworkElement)face, teammate, T.Text2, null, T.LineStrong));
		}
		// At most six dashed chips; the rest collapse into a count, so nine emails show six chips
		// and "+3 more".
		foreach (var email in invited.Take(6))
			stamps.Add(Chip(Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Text(Two(email), 9.5, T.Text2, Ui.Semibold))), T.Hover, 12), 24), 24), email.Split('@')[0], T.Text2, null, T.LineStrong, dashed: true));
		if (invited.Count > 6) stamps.Add(Ui.CenterV(Ui.Text($"+{invited.Count - 6} more", 12, T.Muted)));
		// Chips wrap to a second line rather than crowd a narrow column.
		var people = Ui.Flow(8, [.. stamps]);
		people.LineSpacing = 8;

		var on = step == Step.Project;
		// Only on the Project step is the first document, Brief, highlighted.
		var journey = Ui.HStack(6, new[] { "Brief", "PRD", "UX", "Arch", "Stories" }.Select<string, UIElement>((doc, i) =>
			Ui.Pad(Ui.Box(Ui.Text(doc, 10, on && i == 0 ? T.Ink : T.Muted, null, false, 0, T.Mono), null,
				5, on && i == 0 ? T.Faded(T.BrandText, 0.5) : T.Line), 6, 2)).ToArray());
		var now = first is not null ? $"{first.Name}'s projects, once you join" : on ? "Your first project" : "Nothing yet";
		var today = Ui.ZStack(
			new Microsoft.UI.Xaml.Shapes.Rectangle
			{
				RadiusX = 12, RadiusY = 12,
				Fill = on ? T.BrandSoft : T.Clear,
				Stroke = on ? T.Faded(T.BrandText, 0.6) : T.LineStrong,
				StrokeThickness = 1,
				StrokeDashArray = new DoubleCollection { 4, 3 },
			},
			Ui.Pad(Ui.VStack(8, Ui.Text(now, 13, T.Ink, Ui.Medium), journey), 16));

		var sections = Ui.Pad(Ui.VStack(20,
			Ui.VStack(10, Caption("People"), people),
			Ui.VStack(10, Caption("Projects"), today)), 20);
		var paper = Ui.MaxW(Ui.Box(Ui.VStack(0, bar, Ui.Line(), sections), T.Bg, 16, T.LineStrong), 480);
		// The Z translation gives ThemeShadow its depth; without it, the shadow does not show.
		paper.Translation = new(0, 0, 32);
		paper.Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow();
		// Hidden until the first step is chosen, so no placeholder workspace flashes while
		// loading.
		paper.Opacity = step != Step.Loading ? 1 : 0;
		var blueprint = Ui.Pad(Ui.Box(Ui.CenterV(paper)), 56);

		return Ui.Clipped(Ui.ZStack(new Microsoft.UI.Xaml.Controls.Border { Background = T.Side },
			new GridLines(48), blueprint));
	}

	private static TextBlock Caption(string text) =>
		Ui.Spacing(Ui.Text(text.ToUpperInvariant(), 10.5, T.Muted, null, false, 0, T.Mono), 0.8);

	private static FrameworkElement Chip(FrameworkElement face, string text, Brush color, Brush? fill = null, Brush? stroke = null, bool dashed = false)
	{
		var body = Ui.Pad(Ui.HStack(8, face, Ui.Text(text, 12, color)), 4, 4, 12, 4);
		// A Border stroke cannot be dashed, so dashed chips overlay a Rectangle instead, and fill
		// is not used in that case.
		if (dashed)
			return Ui.ZStack(new Microsoft.UI.Xaml.Shapes.Rectangle
			{
				RadiusX = 16, RadiusY = 16,
				Stroke = stroke,
				StrokeThickness = 1,
				StrokeDashArray = new DoubleCollection { 3, 3 },
			}, body);
		return Ui.Box(body, fill, 16, stroke);
	}

	private async Task JoinWorkspace(Joinable w)
	{
		joining = w.WorkspaceId;
		failure = null;
		Invalidate();
		try
		{
			await People.Join(w.WorkspaceId);
			// The dashboard target is set before leaving the welcome flow, so the router opens the
			// joined workspace.
			DashboardView.WorkspaceId = w.WorkspaceId;
			App.Router.SetWelcoming(false);
			await App.Account.Load();
		}
		catch (Exception error) { failure = $"Couldn't join: {error.Message}"; }
		// Reached on success and on failure alike, so the Join buttons always re-enable.
		joining = null;
		Invalidate();
	}

	private async Task CreateWorkspace()
	{
		var name = WorkspaceName.Trim();
		if (name.Length == 0 || busy) return;
		busy = true;
		failure = null;
		Invalidate();
		try
		{
			// Hold the welcome screen over the router's reaction to the workspace arriving;
			// the invite step is the next thing, not the projects page fading in under it.
			App.Router.SetWelcoming(true);
			// Domain access is requested only when a domain exists and the box is ticked.
			workspaceId = await Writes.CreateWorkspace(name, Domain is not null && openToDomain);
			DashboardView.WorkspaceId = workspaceId;
			await App.Account.Load();
			// busy is cleared before Go so the Invite step does not open with a busy button.
			busy = false;
			Go(Step.Invite);
		}
		catch (Exception error)
		{
			// Releases the hold taken above, so the router can react normally while the Create
			// form shows the error.
			App.Router.SetWelcoming(false);
			failure = error.Message;
			busy = false;
			Invalidate();
		}
	}

	private async Task SendInvites()
	{
		var list = Emails;
		// Requires a created workspace and at least one address, and ignores clicks while a send
		// is running.
		if (workspaceId is null || list.Count == 0 || busy) return;
		busy = true;
		failure = null;
		Invalidate();
		try
		{
			// On success Invite switches to the results list; on failure invited keeps its prior
			// value and the error shows.
			invited = await Writes.Invite(workspaceId, list, false);
			await App.Account.Load();
		}
		catch (Exception error) { failure = error.Message; }
		busy = false;
		Invalidate();
		// The preview now lists the sent emails, so it is rebuilt too.
		preview.Invalidate();
	}
}
