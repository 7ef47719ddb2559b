using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Selvario.Core;

namespace Selvario.Views;

/// A person's picture over their initials: they keep what they were before it
/// loaded or where there is none. Every one of these appears next to a name
/// that already says who it is, so the picture is said to be decoration.
public static class Pictures
{
	public static FrameworkElement Avatar(Person p, double size = 24)
		=> Decorative(AvatarOf(p, size));

	static FrameworkElement Decorative(FrameworkElement e)
	{
		// Raw keeps the picture out of the accessibility tree, since the name beside it already
		// says who it is.
		AutomationProperties.SetAccessibilityView(e, AccessibilityView.Raw);
		return e;
	}

	static FrameworkElement AvatarOf(Person p, double size)
	{
		var fixedSize = new Grid { Width = size, Height = size };
		// Initials stay underneath, so they show while the photo loads or if it never arrives.
		fixedSize.Children.Add(new Ellipse { Fill = T.Faded(T.Token(p?.Tint), 0.4) });
		fixedSize.Children.Add(Ui.CenterV(Ui.CenterH(Ui.Text(p?.Initials is { Length: > 0 } ? p.Initials : "?", size * 0.42, T.Ink, Ui.Semibold))));

		// No photo leaves only the initials, and a null person shows "?".
		if (p?.Photo is not { } url) return fixedSize;

		return Ui.ZStack(fixedSize, new Ellipse
		{
			Width = size, Height = size,
			Fill = new ImageBrush { ImageSource = new BitmapImage(url) { DecodePixelWidth = (int)(size * 2) }, Stretch = Stretch.UniformToFill },
		});
	}

	/// A project's tile: its own logo where it has one, and failing that
	/// two letters on its colour.
	public static FrameworkElement ProjectTile(Project p, double size = 22)
		=> Decorative(ProjectTileOf(p, size));

	static FrameworkElement ProjectTileOf(Project p, double size)
	{
		var radius = size * 0.28;
		// A logo takes precedence over the letters and the colour.
		if (p.Logo is { } logo) return Logo(logo, size, radius);

        // An empty key falls back to the name, and at most two letters are shown; e.g. "web"
        // becomes "WE".
        var key = p.Key is { Length: > 0 } ? p.Key : p.Name;
        var letters = key.ToUpperInvariant();
        letters = letters.Length > 2 ? letters[..2] : letters;
		return Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Text(letters, size * 0.38,
            (p.Color ?? "").Contains("brand") ? T.OnBrand : T.White, Ui.Bold))),
			T.Token(p.Color), radius, null, 1), size), size);
	}

	/// A workspace's, the same way.
	public static FrameworkElement WorkspaceTile(Workspace w, double size = 22)
		=> Decorative(WorkspaceTileOf(w, size));

	static FrameworkElement WorkspaceTileOf(Workspace w, double size)
	{
		var radius = size * 0.28;
		if (w.Logo is { } logo) return Logo(logo, size, radius);
		return Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(Ui.Text(People.Initials(w.Name), size * 0.4,
			w.Color.Contains("brand") ? T.OnBrand : T.White, Ui.Bold))),
			T.Token(w.Color), radius, null, 1), size), size);
	}

	/// <summary>
	/// White behind the image and a thin outline keep transparent logos legible on any tile colour.
	/// </summary>
	static FrameworkElement Logo(Uri url, double size, double radius)
		=> Ui.H(Ui.W(Ui.Box(new Image
		{
			Source = new BitmapImage(url) { DecodePixelWidth = (int)(size * 2) },
			Stretch = Stretch.UniformToFill,
		}, T.White, radius, T.Line, 1), size), size);
}
