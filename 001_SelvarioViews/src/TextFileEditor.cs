using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Selvario.Views;

internal sealed class TextFileEditor : UserControl
{
    private readonly ProjectView host;
    private readonly string fileId;
    private readonly TextBox text;
    private readonly DispatcherQueueTimer timer;
    private bool editable;
    private Task saving = Task.CompletedTask;
    // Texts we've sent to the server — a remote refresh of one of these is just our own write coming back.
    private readonly List<string> sent = new();

    public TextFileEditor(ProjectView host, string fileId)
    {
        this.host = host;
        this.fileId = fileId;

        text = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = T.Mono, FontSize = 13,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
            Padding = new Microsoft.UI.Xaml.Thickness(16),
            IsSpellCheckEnabled = false,
            Text = Stored ?? "",
        };
        ScrollViewer.SetVerticalScrollBarVisibility(text, ScrollBarVisibility.Auto);
        // Let the editor sit on the canvas: kill the control's own fills and the focus frame.
        foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused", "TextControlBackgroundDisabled" })
            text.Resources[key] = T.Clear;
        foreach (var key in new[] { "TextControlBorderBrush", "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused",
                                    "TextControlElevationBorderBrush", "TextControlElevationBorderFocusedBrush" })
            text.Resources[key] = T.Clear;

        timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(600);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => Save();
        text.TextChanged += (_, _) =>
        {
            if (!editable || Typed == Same(Stored)) return; // programmatic reset, or a save of our own coming back
            // Restarting on every change means a save fires 600 ms after the last keystroke, not
            // the first.
            timer.Stop(); timer.Start();
        };

        // A pending save is flushed at once instead of waiting out the timer.
        Typing.Follow(text, () => { if (timer.IsRunning) { timer.Stop(); Save(); } });
        Content = new Microsoft.UI.Xaml.Controls.Border { Child = text, Background = T.Bg };
    }

    private string? Stored => host.Model.Files.GetValueOrDefault(fileId)?.BodyString("text");
    /// <summary>
    /// TextBox line endings can differ from stored ones, so both sides are compared as "\n"; for
    /// example "a\r\nb" becomes "a\nb".
    /// </summary>
    private string Typed => text.Text.ReplaceLineEndings("\n");
    private static string? Same(string? s) => s?.ReplaceLineEndings("\n");

    // A peer may have changed the text while we weren't typing into it.
    public void Show(bool canEdit)
    {
        editable = canEdit;
        text.IsReadOnly = !canEdit;
        ((Border)Content).Background = T.Bg;
        // Any pending or unfinished local save wins over the peer's text, so a refresh can't
        // overwrite typing that hasn't reached the server yet.
        if (timer.IsRunning || !saving.IsCompleted || Stored is not { } s || Same(s) == Typed) return;
        if (sent.Contains(s) && s != sent[^1]) return; // an old version of ours, with newer typing already on screen over it
        text.Text = s;
    }

    private void Save()
    {
        // The text is captured now, so typing that arrives while earlier saves run doesn't change
        // what this save sends.
        var value = Typed;
        sent.Add(value);
        // Only the 12 newest sent texts are kept; older ones drop from the front.
        if (sent.Count > 12) sent.RemoveAt(0);
        var before = saving;
        saving = Go();

        async Task Go()
        {
            // A failed earlier save is swallowed here so it only alerts once and never blocks the
            // saves queued behind it, which still run strictly in order.
            try { await before; } catch { }
            if (value != Typed) return; // stale, and a newer save is in flight
            try { await host.Model.SaveText(fileId, value); }
            catch (Exception e) { Alert.Show("Couldn't save the file", e.Message); }
        }
    }
}
