/*
 * Shows a single reusable popup where the user picks a project and sends it a question, either
 * typed or dictated. Open lazily creates one static view and popup and reuses them on later calls.
 * A Phase value decides what Build draws. Listen, Finish and Send change that phase and call
 * Invalidate to rebuild. Dictation moves through Listening and Transcribing and appends the
 * transcript to the text box. Sending moves through Sending to Sent, then hides the popup after a
 * short pause. The chosen project id is stored in Prefs, so it carries over between openings.
 */
using Selvario.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI.Core;

namespace Selvario.Views;


// MARK: - Quick Ask

public sealed class QuickAskView : View
{
    /// <summary>
    /// Build picks one of three layouts from this value: recorder bars for Listening and
    /// Transcribing, a confirmation for Sent, and the text box for the rest.
    /// </summary>
    private enum Phase
    {
        Typing,
        Listening,
        Transcribing,
        Sending,
        Sent
    }

	    public static Popup? Window;
	    private static QuickAskView? view;

	    /// <summary>
	    /// Reads as an empty string when nothing is stored. Finish passes that on as null, and Send
	    /// returns early unless some project carries this id.
	    /// </summary>
	    private string ProjectId
	    {
	        get => Prefs.Get("quickAsk.project") ?? "";
	        set => Prefs.Set("quickAsk.project", value);
	    }
    private Phase phase;
    private string? error;
    /// <summary>
    /// One box is reused across rebuilds, so typed text survives phase changes and re-openings.
    /// </summary>
    private readonly TextBox input = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 17,
        MinHeight = 44,
        MaxHeight = 220,
        Padding = new Thickness(12, 10, 12, 10),
        CornerRadius = new CornerRadius(12)
    };
    private readonly Recorder recorder = new();
    /// <summary>
    /// Captured at send time so the confirmation keeps naming the project even if the selection
    /// changes later.
    /// </summary>
    private string sentTo = "";

    public QuickAskView()
    {
        Ui.Named(input, "Ask Selvario");
        Watch(App.Account);
        Watch(recorder);
        input.PreviewKeyDown += (_, e) =>
        {
            // Enter without Shift sends. Shift+Enter is left unhandled, so AcceptsReturn inserts a
            // newline.
            if (e.Key == VirtualKey.Enter &&
                !InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                    .HasFlag(CoreVirtualKeyStates.Down))
            {
                e.Handled = true;
                // The task is discarded. Repeated presses are absorbed by Send's own check of the
                // Sending phase.
                _ = Send();
            }
        };
    }

    public static void Open()
    {
        view ??= new QuickAskView();
        Window ??= new Popup(view, 560);
        var account = App.Account;
        // If the stored project no longer exists, this falls back to the first project of the
        // first group, or to an empty id when there is none.
        if (!account.Projects.Any(p => p.Id == view.ProjectId))
            view.ProjectId = account.Mine.FirstOrDefault().Item2?.FirstOrDefault()?.Id ?? "";
        // Only a finished send is reset, so reopening shows the box again while an in-flight phase
        // is kept.
        if (view.phase == Phase.Sent)
            view.phase = Phase.Typing;
        view.Invalidate();
        Window.Show(false);
        // Queued so focus is requested after the popup has been shown.
        view.DispatcherQueue.TryEnqueue(() => view.input.Focus(FocusState.Programmatic));
    }

    protected override UIElement Build()
    {
        var account = App.Account;
        var current = account.Projects.FirstOrDefault(p => p.Id == ProjectId);
        // Each group becomes a label followed by its projects, and the current project gets a
        // check mark.
        var menu = Menus.Flyout(account.Mine.SelectMany(x => new MenuFlyoutItemBase[]
            {
                Menus.Label(x.Item1?.Name ?? "Projects")
            }.Concat(x.Item2.Select(p => (MenuFlyoutItemBase)Menus.Item(
                p.Name, () =>
                {
                    ProjectId = p.Id;
                    Invalidate();
                },
                p.Id == ProjectId ? "\uE73E" : null)))).ToArray());
        var projectButton = Ui.MaxW(new Press(Ui.Pad(Ui.HStack(7,
            current == null ? null : Pictures.ProjectTile(current, 20),
            Ui.Text(current?.Name ?? "Pick a project", 13.5, T.Ink, Ui.Medium),
            Ui.Icon("\uE70D", 9, T.Muted)), 8, 4), () => { },
            background: T.Hover, corner: 7) { Flyout = menu }, 380);
        var header = Ui.HStack(10, new SelvarioMark(22), projectButton,
            Ui.Spacer(),
            phase == Phase.Typing ? Buttons.Icon("\uE720", Listen, "Speak instead of typing", 14, 28) : null);

        UIElement content;
        if (phase is Phase.Listening or Phase.Transcribing)
        {
            var bars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (var level in recorder.Levels)
                bars.Children.Add(Ui.H(Ui.W(Ui.Box(null, T.BrandText, 1.5, null, 1), 3), Math.Max(3, level * 30)));
            content = Ui.Pad(Ui.Box(Ui.HStack(10,
                Ui.Icon("\uE720", 14, T.BrandText),
                Ui.H(Ui.Clipped(Ui.Fill(bars)), 34),
                phase == Phase.Transcribing ? new Spinner(14) : null,
                phase == Phase.Transcribing ? Ui.Text("Writing it down…", 13, T.Muted) : Ui.Text("Listening", 13, T.Muted),
                phase == Phase.Listening ? Buttons.Link("Cancel", () => { recorder.Cancel(); phase = Phase.Typing; Invalidate(); }, 13) : null,
                phase == Phase.Listening ? Buttons.Lime("Done", Finish) : null), T.Side, 12), 12);
        }
        else if (phase == Phase.Sent)
        {
            content = Ui.Pad(Ui.HStack(8,
                Ui.Icon("\uE73E", 14, T.Green),
                Ui.Fill(Ui.Text($"Sent to Selvario in {sentTo}. You'll get a notification when it answers.", 13.5, T.Green, null, true))), 0, 8);
        }
        else
        {
            input.PlaceholderText = $"Ask Selvario about {current?.Name ?? "a project"}…";
            input.IsEnabled = phase != Phase.Sending;
	            content = Ui.VStack(8, Keep(input),
	                Ui.HStack(8, error != null || recorder.Error != null
	                    ? Ui.Fill(Ui.Text(error ?? recorder.Error ?? "", 12, T.Red, max: 2)) : Ui.Spacer(),
	                    Ui.Text("Enter to send · Esc to close", 12, T.Muted),
	                    phase == Phase.Sending ? new Spinner(13) : null));
	        }
        // Queued so the popup resizes after the rebuilt content is in place.
        DispatcherQueue.TryEnqueue(() => Window?.Fit());
        return Ui.Box(Ui.Pad(Ui.VStack(12, header, content), 16), T.Panel);
    }

    private async void Listen()
    {
        error = null;
        if (phase == Phase.Sent) input.Text = "";
        phase = Phase.Listening;
        Invalidate();
        await recorder.Start();
        // A recorder that did not reach Recording sends the view back to typing, where
        // recorder.Error is shown.
        if (recorder.State != Recorder.States.Recording) { phase = Phase.Typing; Invalidate(); }
    }

    private async void Finish()
    {
        // Ignores a second Done while transcription is already running.
        if (phase != Phase.Listening) return;
        phase = Phase.Transcribing;
        Invalidate();
        var text = await recorder.Finish(ProjectId.Length > 0 ? ProjectId : null);
        if (text != null)
            input.Text = string.Join(" ", new[] { input.Text.Trim(), text }.Where(s => s.Length > 0));
        phase = Phase.Typing;
        Invalidate();
        input.Focus(FocusState.Programmatic);
        // Puts the caret after the appended text.
        input.SelectionStart = input.Text.Length;
    }

    private async Task Send()
    {
        var text = input.Text.Trim();
        var account = App.Account;
        if (text.Length == 0 || phase == Phase.Sending ||
            account.Projects.FirstOrDefault(p => p.Id == ProjectId) is not { } project) return;
        phase = Phase.Sending;
        error = null;
        Invalidate();
        var model = new ProjectModel(project, account.MeId, account.Me?.First ?? "", account.Me?.Name ?? "");
        await model.Ask(text);
        // A last chat entry that is no longer streaming is shown as the error, and the typed text
        // is kept so it can be retried.
        if (model.Chat.LastOrDefault() is { Streaming: false } last)
        {
            error = last.Text;
            phase = Phase.Typing;
            Invalidate();
            return;
        }
        input.Text = "";
        sentTo = project.Name;
        phase = Phase.Sent;
        Invalidate();
        // Hides only if nothing has moved the phase on during the 1.6-second pause, such as Open
        // resetting it to Typing.
        await Task.Delay(1600);
        if (phase == Phase.Sent) Window?.Hide();
    }
}
