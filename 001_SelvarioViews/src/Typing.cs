using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Runtime.CompilerServices;

namespace Selvario.Views;

/// Keeps focus alive under the blur a reflow causes (the host page regenerating its tree).
/// The one word on whether a field is being typed in is Busy.
public static class Typing
{
	/// <summary>
	/// A weak table lets detached fields be collected without clearing their mark.
	/// </summary>
	static readonly ConditionalWeakTable<TextBox, Moved> moved = [];

	/// True while the field's own menu is open, or while focus sits outside the window's
	/// main content (for instance in a popup).
	public static bool InMenu(TextBox t)
	{
		if (t.ContextFlyout is { IsOpen: true } || t.SelectionFlyout is { IsOpen: true }) return true;
		if (t.XamlRoot is null || FocusManager.GetFocusedElement(t.XamlRoot) is not DependencyObject owner) return false;
		for (var d = owner; d is not null; d = VisualTreeHelper.GetParent(d))
			if (d == t.XamlRoot.Content) return false;
		return true;
	}

	/// <summary>
	/// A field counts as busy while focused or while marked as moved by a rebuild, so refreshes do
	/// not clobber it mid-edit.
	/// </summary>
	public static bool Busy(TextBox t) => t.FocusState != FocusState.Unfocused || moved.TryGetValue(t, out _);

	public static void Follow(TextBox t, Action? left = null)
	{
		t.LostFocus += (_, _) =>
		{
			// A blur while still in the tree is a real focus loss, so the leave action runs at
			// once.
			if (t.IsLoaded) { left?.Invoke(); return; }
			// Detached means either the host page re-rendering (the field is about to be back)
			// or genuine removal. The mark expires after a short delay; re-attachment can
			// clear it before then, otherwise the blur is finished here.
			var mark = new Moved(DateTime.UtcNow);
			moved.AddOrUpdate(t, mark);
			t.DispatcherQueue.TryEnqueue(async () =>
			{
				await Task.Delay(400);
				// A newer mark from a later blur wins; only the matching mark may finish this
				// blur.
				if (!moved.TryGetValue(t, out var cur) || !ReferenceEquals(cur, mark)) return;
				moved.Remove(t);
				// The leave action runs only if the field is still detached after 400 ms, treating
				// it as a genuine removal.
				if (!t.IsLoaded) left?.Invoke();
			});
		};
		t.Loaded += (_, _) =>
		{
			// A field that was detached by a rebuild gets its focus back if it returns within a second.
			if (!moved.TryGetValue(t, out var mark)) return;
			moved.Remove(t);
			// Focus returns only within one second of the blur; a later reload is treated as a
			// fresh visit.
			if (DateTime.UtcNow - mark.At < TimeSpan.FromSeconds(1)) t.Focus(FocusState.Programmatic);
		};
	}

	sealed class Moved(DateTime at) { public DateTime At { get; } = at; }
}
