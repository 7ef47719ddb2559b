using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Selvario.Core;
using Windows.System;

namespace Selvario.Views;

/// Page-shaped pieces used by both the story page and the backlog: meta grids, field editors,
/// dropdowns and error feedback. Pure composition over Ui.
public static class StoryParts
{
	/// The tone that goes with each story status.
	public static SolidColorBrush StatusColor(string status) => status switch
	{
		"ready" => T.Teal,
		"in_progress" => T.Blue,
		"blocked" => T.Red,
		"in_review" => T.Violet,
		"done" => T.Green,
		_ => T.Muted,
	};
	/// Caps content at a reading width.
	public static Grid Reading(FrameworkElement e, double max = 664) => new()
	{
		ColumnDefinitions = { new() { Width = new GridLength(1, GridUnitType.Star), MaxWidth = max }, new() { Width = GridLength.Auto } },
		Children = { e },
	};

	/// Right-aligns within a stretched cell so vital signs line up on their right margin.
	public static TextBlock End(this TextBlock t) { t.TextAlignment = TextAlignment.Right; return t; }

	/// A stadium: rounded box with a hairline, left-aligned, at a fixed height.
	public static Border Capsule(UIElement content, Brush? stroke = null, double height = 22, Brush? fill = null) =>
		Ui.Left(Ui.H(Ui.Pad(Ui.Box(content, fill, height / 2, stroke ?? T.Line), 8, 0), height));

	/// A story's schedule position as a capsule: a dot and the date it lands.
	public static FrameworkElement ForecastPill(Forecast f, bool withDate = true)
	{
		// Unknown statuses fall to the muted tone, so a new server status still renders without a
		// matching case here.
		var tone = f.Status switch
		{
			"done" or "on_track" => T.Green,
			"at_risk" => T.Amber,
			"behind" => T.Red,
			"no_target" => T.Text2,
			"shaping" => T.Violet,
			_ => T.Muted,
		};
		// "no data" and "empty" say nothing about a dated story's chances, so the dot speaks
		// for them at lower voice.
		var dot = f.Status is "no_data" or "empty" ? T.Faded(T.Muted, 0.5)
			: f.Status is "no_target" ? T.Muted : tone;
		return Capsule(Ui.CenterV(Ui.HStack(6,
			Ui.Dot(6, dot),
			Ui.Text(f.Label, 11.5, tone),
			withDate && f.Date is { } date && f.Status != "done" ? Ui.Text("· lands " + Days.Short(date), 11.5, T.Muted) : null)),
			T.Line, 20);
	}

	/// Status as a colour-led capsule for headers and lists that do not let the operator change it.
	public static FrameworkElement StatusPill(string status) => Capsule(Ui.CenterV(Ui.HStack(6,
		Ui.Dot(6, StatusColor(status)),
		Ui.Text(StoryStatus.Label(status), 11.5, T.Text2))));

	/// A status capsule with a menu of all statuses; read-only when the operator may not move the story.
	public static FrameworkElement StatusMenu(ProjectView host, string id, StoryMeta meta, double? width = null)
	{
		// Without move rights the pill is shown read-only; a fixed width is kept by wrapping it in
		// a plain box so rows with and without the menu stay aligned.
		if (!Permissions.Can(host.Model.Roles, new Act.MoveStory(host.Model.IsMine(meta.Owner, App.Account.Me))))
			return width is { } fixedWidth ? Ui.W(Ui.Box(StatusPill(meta.Status), null, 0, null), fixedWidth) : StatusPill(meta.Status);

		// The spacer is added only when a width is fixed, pushing the chevron to the right edge of
		// the stretched capsule.
		var label = Ui.CenterV(Ui.HStack(6,
			Ui.Dot(6, StatusColor(meta.Status)),
			Ui.Text(StoryStatus.Label(meta.Status), 11.5, T.Text2),
			width is null ? null : Ui.Spacer(0),
			Ui.Icon("\uE70D", 8, T.Muted)));
		var items = StoryStatus.All.Select(s =>
		{
			var item = new MenuFlyoutItem { Text = StoryStatus.Label(s) };
			// The current status gets a check glyph in ink; the others get a glyph in their own
			// tone, so the menu doubles as a legend.
			item.Icon = new FontIcon
			{
				Glyph = s == meta.Status ? "\uE73E" : "\uEA3A",
				FontFamily = T.Icons,
				Foreground = s == meta.Status ? T.Ink : StatusColor(s),
			};
			// Each item captures its own status; failures surface through Run's alert rather than
			// escaping the click handler.
			item.Click += (_, _) => Run(() => host.Model.SetStatus(id, s, App.Account.People));
			return (MenuFlyoutItemBase)item;
		});
		// The press action is empty because the flyout opens on click; the tooltip names the story
		// key for screen readers and hover.
		var button = Ui.Left(Ui.Tip(new Press(Ui.H(Ui.Pad(Ui.Box(label, null, 11, T.LineStrong), 8, 0), 22), () => { }, null, T.Hover, 11)
		{
			Flyout = Menus.Flyout(items.ToArray()),
		}, $"Status of {meta.Key}"));
		if (width is { } explicitWidth) button.Width = explicitWidth;
		return button;
	}

	public static FrameworkElement ProgressBar(int pct, double height = 6)
	{
		// Out-of-range input is clamped, so 130 draws a full bar and -5 an empty one; the tooltip
		// shows the clamped value.
		var value = Math.Clamp(pct, 0, 100);
		// Star columns split the track by percentage: 40 gives 40* filled and 60* empty, so the
		// fill scales with any width.
		var track = new Grid { ColumnDefinitions = { new() { Width = new GridLength(value, GridUnitType.Star) }, new() { Width = new GridLength(100 - value, GridUnitType.Star) } } };
		track.Children.Add(new Border { Background = T.BrandText, CornerRadius = new CornerRadius(height / 2) });
		return Ui.Tip(new Border { Height = height, CornerRadius = new CornerRadius(height / 2), Background = T.Active, Child = track, VerticalAlignment = VerticalAlignment.Center }, $"{value}%");
	}

	/// A dialog's field column starts here: a caps micro label over its editor.
	public static TextBlock FieldLabel(string text) => Ui.Spacing(Ui.Text(text.ToUpperInvariant(), 10.5, T.Muted, Ui.Medium), 0.5);

	/// A dropdown/picker row: active when there are options (value | chevron), otherwise a view of the
	/// same height. Items apply on click; `title` is the current selection and is plain text.
	public static FrameworkElement SmallMenu(string title, bool enabled, IEnumerable<MenuFlyoutItemBase> items)
	{
		if (!enabled) return Ui.H(Ui.Box(Ui.CenterV(Ui.Text(title, 13, T.Ink)), null, 0, null), 28);
		return new Press(Ui.H(Ui.Box(Ui.Pad(Ui.HStack(4, Ui.Fill(Ui.Text(title, 13, T.Ink)), Ui.Icon("\uE70D", 8, T.Muted)), 8, 0), null, 6, T.Line), 28),
			() => { }, null, T.Hover, 6) { Flyout = Menus.Flyout(items.ToArray()) };
	}

	/// A compact numeric field. Enter and focus loss both save, and only when the value differs
	/// from the stored one; Escape restores the last shown value.
	public static TextBox NumberField(Action<int> save, Func<int> stored)
	{
		var t = new TextBox
		{
			FontSize = 13,
			Height = 28,
			MinHeight = 0,
			Padding = new Thickness(8, 4, 8, 0),
			CornerRadius = new CornerRadius(6),
			BorderThickness = new Thickness(1),
			VerticalContentAlignment = VerticalAlignment.Center,
			BorderBrush = T.Line,
		};
		t.Resources["TextControlBorderBrush"] = T.Line;
		t.KeyDown += (_, e) =>
		{
			if (e.Key == VirtualKey.Enter) { e.Handled = true; Commit(); }
			else if (e.Key == VirtualKey.Escape) { e.Handled = true; t.Text = t.Tag as string ?? ""; }
		};
		Typing.Follow(t, () => Commit());
		return t;

		void Commit()
		{
			// Tag holds the last shown or committed text, so an unchanged field never saves;
			// Escape restores from it too.
			if (t.Text == t.Tag as string) return;
			// Blank or non-numeric text saves as 0, for example "abc" or "" both become 0.
			var value = int.TryParse(t.Text.Trim(), out var n) ? n : 0;
			// Tag is updated before saving so a rebuild triggered by the save sees the new text as
			// already shown.
			t.Tag = t.Text;
			// A save happens only when the parsed number differs from the stored one; "07" over a
			// stored 7 writes nothing.
			if (value != stored()) save(value);
		}
	}

	/// Shows the stored value unless the operator is typing in the field.
	public static void ShowNumber(TextBox t, int value, string placeholder, bool enabled)
	{
		t.PlaceholderText = placeholder;
		// While the field is focused or just detached by a rebuild, the text is left alone so a
		// refresh never overwrites typing.
		if (!Typing.Busy(t))
			t.Tag = t.Text = value == 0 && placeholder.Length > 0 ? "" : $"{value}";
		t.IsReadOnly = !enabled;
		t.BorderThickness = new Thickness(enabled ? 1 : 0);
		t.Padding = new Thickness(enabled ? 8 : 0, 4, 8, 0);
	}

	/// "Open in Jira / Confluence" as a link control. Returns null when the note
	/// has no usable URL, so callers can skip the separator too.
	public static FrameworkElement? SourceLink(System.Text.Json.Nodes.JsonNode source)
	{
		// Missing or relative URLs yield null so the caller can drop the link and its separator
		// together.
		if (Json.Str(source, "url") is not { } url || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
		// The system name is guessed from path segments only; any other absolute URL is labelled
		// "source".
		string system = url.Contains("/browse/") || url.Contains("/jira/") ? "Jira"
			: url.Contains("/wiki/") ? "Confluence" : "source";
		var label = Json.Str(source, "label") ?? "Open in " + system;
		return Ui.Tip(new Press(Ui.HStack(4, Ui.Text(label, 12, T.BrandText), Ui.Icon("\uE8A7", 10, T.BrandText)), () => Launcher.LaunchUriAsync(uri)), url);
	}

	/// One story row for project lists: key, title, status and points. The whole row opens the
	/// story; hovering it tints the title.
	public static FrameworkElement StoryLine(StoryRow story, Action<string> open, bool narrow = false)
	{
		var title = Ui.Text(story.Title, 13, T.Ink);
		var line2 = Ui.HStack(10,
			Ui.MinW(Ui.Text(story.Meta.Key, 12, T.Muted, null, false, 0, T.Mono), narrow ? 44 : 64),
			// The status pill is the widest thing in the row and the least informative one, so
			// in a narrow row it becomes a tone dot with the status as its tooltip instead
			// of shoving the title to nothing.
			narrow ? Ui.Tip(Ui.Dot(7, StatusColor(story.Meta.Status)), StoryStatus.Label(story.Meta.Status)) : null,
			Ui.Fill(title),
			narrow ? null : StatusPill(story.Meta.Status),
			Ui.W(Ui.Text($"{story.Meta.Points}pt", 12, T.Muted, null, false, 0, T.Mono).End(), 36));
		line2.Padding = new Thickness(0, 8, 0, 8);
		var row = new Press(line2, () => open(story.Id));
		row.PointerEntered += (_, _) => title.Foreground = T.BrandText;
		row.PointerExited += (_, _) => title.Foreground = T.Ink;
		return row;
	}

	/// Fields laid out as a fixed-column grid with row spacing.
	public static Grid FieldGrid(double[] weights, double spacing, params UIElement[] fields)
	{
		var g = new Grid { ColumnSpacing = spacing, RowSpacing = 12 };
		foreach (var w in weights) g.ColumnDefinitions.Add(new() { Width = new GridLength(w, GridUnitType.Star) });
		for (int i = 0; i < fields.Length; i++)
		{
			// A new auto-height row starts every time a row of weights fills; a short last row
			// leaves its trailing cells empty.
			if (i % weights.Length == 0) g.RowDefinitions.Add(new() { Height = GridLength.Auto });
			// Each field must be a FrameworkElement, or the cast throws.
			Grid.SetRow((FrameworkElement)fields[i], i / weights.Length);
			Grid.SetColumn((FrameworkElement)fields[i], i % weights.Length);
			g.Children.Add(fields[i]);
		}
		return g;
	}

	/// Any failure becomes an alert with error copy. Shared by every editor so there's
	/// one place to change the wording.
	public static async void Run(Func<Task> work, string what = "Couldn't save that")
	{
		// Async void is used so click handlers can fire and forget; every exception is caught
		// here, as one escaping an async void would not reach any caller.
		try { await work(); } catch (Exception ex) { Alert.Show(what, ex.Message); }
	}
}
