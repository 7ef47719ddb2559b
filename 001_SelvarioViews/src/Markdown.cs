using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Selvario.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;
using Span = Microsoft.UI.Xaml.Documents.Span;

namespace Selvario.Views;

// Renders a markdown document as WinUI elements, for the doc page (the Doc style) and for chat
// messages (the Chat style). Parsed with the same pipeline as the core library (Md), so what the
// tests describe is what is on screen. A long document hands its blocks to an ItemsRepeater so
// only what is near the viewport is realized, and in the Doc style the column is held to
// ReadingWidth.
public static class Markdown
{
	public const double ReadingWidth = 664;

	public static FrameworkElement View(
		string text,
		MarkdownStyle style = MarkdownStyle.Doc,
		Action<int, bool>? onToggleTask = null,
		Action<Uri>? onLink = null)
	{
		var document = Md.Parse(text ?? "").Item1;
		var renderer = new Renderer(style == MarkdownStyle.Chat, Md.Tasks(document), onToggleTask, onLink ?? Open);
		var root = renderer.Stack(document, renderer.Root).El;

		// More top-level blocks than this and they go into an ItemsRepeater, which only keeps
		// what is near the viewport alive.
		if (root is StackPanel panel && panel.Children.Count > Virtualize)
		{
			// The children are copied out and the panel cleared before the list becomes the
			// repeater's source, because an element still parented to the panel cannot be placed
			// by the repeater.
			var blocks = panel.Children.ToList();
			panel.Children.Clear();
			// Block margins set by Stack stay on each element, so the spacing between blocks
			// survives the move into the repeater.
			root = new ItemsRepeater { ItemsSource = blocks, Layout = new StackLayout(), VerticalCacheLength = 4 };
		}

		// The width cap is applied after virtualizing so it lands on whichever element is
		// returned.
		if (style == MarkdownStyle.Doc) root.MaxWidth = ReadingWidth;
		return root;
	}

	// What a link does when the caller has nothing of its own: an absolute URI goes to the system.
	public static void Open(Uri uri)
	{
		if (uri.IsAbsoluteUri) _ = Launcher.LaunchUriAsync(uri);
	}

	private const int Virtualize = 40;

	// Pictures already decoded, by URL.
	private static readonly Dictionary<string, ImageSource> Pictures = new();

	// URLs that failed to load once, so they are not tried again this session.
	private static readonly HashSet<string> Broken = new();

	// Figma embeds by theme and URL, held weakly so a WebView2 nothing shows any more can go.
	private static readonly Dictionary<string, WeakReference<Viewer>> Designs = new();

	// WebView2 needs a folder to put its profile in; one under the app's local data is given
	// before any view is built.
	static Markdown()
	{
		// This runs before any WebView2 is created in this class; an existing value in the
		// environment is left untouched.
		if (Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER") == null)
			Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER",
				System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					"Selvario", "WebView2"));
	}

	private readonly record struct Ctx(Brush Text, bool Italic, bool Tight);

	// Every block rendered into an element, together with how much air it wants above its first
	// line and below its last one: the gap between two blocks is the larger of what each asks.
	private readonly record struct Built(FrameworkElement El, double Top, double Bottom);

	private sealed class Renderer(bool chat, List<ParagraphBlock> tasks, Action<int, bool>? toggle, Action<Uri> link)
	{
		private bool Chat = chat;
		private Action<int, bool>? Toggle = toggle;
		private Action<Uri> Follow = link;

		// The index of every task in the document, keyed by the paragraph its box sits in, so a
		// toggle reports the same number the core library counts.
		private readonly Dictionary<ParagraphBlock, int> taskAt =
			tasks.Select((p, i) => (p, i)).ToDictionary(x => x.p, x => x.i);

		private readonly HashSet<string> designsUsed = new();

		private static readonly SolidColorBrush Selection = new(Microsoft.UI.ColorHelper.FromArgb(255, 75, 100, 0));

		private double Body => Chat ? 14 : 15;
		private double Leading => Chat ? 22.75 : 26.25;
		private double Em(double em) => Math.Round(em * 14, 1);

		// What a paragraph leaves above and below itself.
		private (double Above, double Under) Gap => Chat ? (Em(0.55), Em(0.55)) : (0, 12);

		public Ctx Root => new(Chat ? T.Ink : T.Text2, false, false);

		// Lays out a container's blocks top to bottom. Consecutive prose (paragraphs, smaller
		// headings, HTML blocks) shares one RichTextBlock, so a selection can run across it.
		public Built Stack(ContainerBlock blocks, Ctx c)
		{
			var panel = new StackPanel();
			var first = 0.0;
			var last = 0.0;

			void Place(FrameworkElement l, double top, double bottom)
			{
				// The first child's wish for air above is not applied here but passed up in
				// Built.Top, so the parent can merge it with whatever sits above this whole stack.
				if (panel.Children.Count == 0) first = top;
				else l.Margin = new Thickness(0, Math.Max(last, top), 0, 0);
				panel.Children.Add(l);
				last = bottom;
			}

			// The prose run being collected, if any.
			Flow? run = null;

			foreach (var block in blocks)
				if (Prose(block, c) is var (top, bottom))
				{
					// The first block of a run gets no margin of its own because the box it opens
					// already carries the gap through Place; later blocks carry the larger of the
					// previous block's bottom and their own top as a paragraph margin.
					var context = run == null ? 0 : Math.Max(last, top);
					if (run == null)
					{
						run = new(Rich(c, Body, Leading));
						Place(run.Box, top, bottom);
					}

					run.Add(Para(block, c, run), context);
					// The run's bottom moves with each block added, so the next element placed
					// below the run is spaced from the last prose block in it, not the first.
					last = bottom;
				}
				else
				{
					run?.Done();
					run = null;
					if (Block(block, c) is var (l, t, b)) Place(l, t, b);
				}
			run?.Done();

			// A single child is handed back on its own rather than wrapped in a panel.
			if (panel.Children.Count == 1 && panel.Children[0] is FrameworkElement only)
			{
				panel.Children.Clear();
				return new Built(only, first, last);
			}
			return new Built(panel, first, last);
		}

		// How much room a block that joins the running prose wants above and below it, or null
		// for a block drawn as an element of its own.
		private (double Above, double Under)? Prose(Markdig.Syntax.Block b, Ctx c) => b switch
		{
			ParagraphBlock p when Md.FigmaLink(p) != null || HasPicture(p) => null,
			ParagraphBlock => c.Tight ? (0, 0) : Gap,
			HeadingBlock heading when !Chat && heading.Level < 3 => null,
			HeadingBlock h => Chat
				? (Em(0.9), Em(0.35))
				: h.Level == 3 ? (22, 8) : (16, 6),
			HtmlBlock => c.Tight ? (0, 0) : Gap,
			_ => null
		};

		private Built? Block(Markdig.Syntax.Block b, Ctx c) => b switch
		{
			HeadingBlock h => Ruled(h, c),

			ParagraphBlock p when Md.FigmaLink(p) is { } url => new(Design(url), 16, 16),
			ParagraphBlock p => WithPictures(p, c),

			ListBlock list => ListOf(list, c),
			QuoteBlock quote => Quote(quote, c),
			CodeBlock code => Code(code),
			Markdig.Extensions.Tables.Table table => TableOf(table),
			ThematicBreakBlock => new(Ui.Line(false, null), Chat ? 0 : (double)24, Chat ? (double)0 : 24),
			ContainerBlock container when container is not LinkReferenceDefinitionGroup => Stack(container, c),
			_ => null
		};

		// The selectable text box a run of prose is written into.
		private Microsoft.UI.Xaml.Controls.RichTextBlock Rich(Ctx c, double size, double leading) => new()
		{
			FontSize = size,
			LineHeight = leading,
			LineStackingStrategy = Microsoft.UI.Xaml.LineStackingStrategy.BlockLineHeight,
			Foreground = c.Text,
			FontStyle = c.Italic ? Windows.UI.Text.FontStyle.Italic : Windows.UI.Text.FontStyle.Normal,
			TextWrapping = TextWrapping.Wrap,
			IsTextSelectionEnabled = true,
			SelectionHighlightColor = Selection
		};

		// One prose block as a paragraph of the running text: a heading in its own size and
		// weight, an HTML block as its raw source in a muted monospace.
		private Paragraph Para(Markdig.Syntax.Block b, Ctx c, Flow f)
		{
			var p = new Paragraph();
			switch (b)
			{
				case HeadingBlock h:
					p.FontSize = Chat ? 13.5 : h.Level == 3 ? 16 : 15;
					p.LineHeight = Chat ? 22 : h.Level == 3 ? 28 : Leading;
					p.FontWeight = FontWeights.SemiBold;
					p.Foreground = T.Ink;
					Inlines(h.Inline?.FirstChild, p.Inlines, f, c);
					return p;

				case HtmlBlock html:
					var raw = html.Lines.ToString().TrimEnd();
					p.Inlines.Add(new Run { Text = raw, FontFamily = T.Mono, FontSize = Body - 2, Foreground = T.Muted });
					f.Count(raw.Length);
					return p;
			}

			if (b is LeafBlock leaf)
				Inlines(leaf.Inline?.FirstChild, p.Inlines, f, c);
			return p;
		}

		// A first- or second-level heading in the doc style: large type with a rule under it.
		private Built Ruled(HeadingBlock h, Ctx c)
		{
			var big = h.Level == 1;
			var c2 = c with { Text = T.Ink };
			var flow = new Flow(Rich(c2, big ? 30 : 19, big ? 36 : 33));
			flow.Box.FontWeight = big ? new(650) : FontWeights.SemiBold;
			flow.Box.CharacterSpacing = big ? -25 : -15;
			var p = new Paragraph();
			Inlines(h.Inline?.FirstChild, p.Inlines, flow, c);
			flow.Add(p, 0);
			flow.Done();
			var row = Ui.VStack(big ? 12 : 6, [flow.Box, Ui.Line(false, null)]);
			return new(row, big ? 0 : 30, big ? 20 : 10);
		}

		// Writes a run of Markdig inlines into a XAML inline collection, counting characters in
		// the Flow so inline code can be highlighted afterwards. `until`, when not null, stops
		// the walk at that inline instead of running it to the end of the line.
		private void Inlines(Markdig.Syntax.Inlines.Inline? from, InlineCollection into, Flow f, Ctx c, bool linked = false, Markdig.Syntax.Inlines.Inline? until = null)
		{
			var text = new StringBuilder();

			void Flush()
			{
				if (text.Length == 0) return;
				into.Add(new Run { Text = text.ToString() });
				f.Count(text.Length);
				text.Clear();
			}

			for (var node = from; node != null && node != until; node = node.NextSibling)
				switch (node)
				{
					case TaskList:
						// The box is drawn beside the item by ListOf, so the marker is left out
						// here; the space written after it is trimmed below.
						break;
					case LiteralInline t:
						// A task item's first literal follows the TaskList marker, so its leading
						// space is trimmed to keep the text flush with the box.
						text.Append(node.PreviousSibling is TaskList
							? t.Content.ToString().TrimStart()
							: t.Content.ToString());
						break;
					case HtmlEntityInline entity:
						text.Append(entity.Transcoded.ToString());
						break;
					case HtmlInline html:
						text.Append(html.Tag);
						break;
					case LineBreakInline lb:
						// Inside a link caption a hard break becomes a space, keeping the
						// hyperlink on a single line of inlines.
						if (lb.IsHard && !linked)
						{
							Flush();
							into.Add(new LineBreak());
							// The line break counts as one character in the text the highlighter
							// indexes, matching Flow.Break.
							f.Count(1);
						}
						else text.Append(' ');
						break;
					case CodeInline code:
						Flush();
						var run = new Run { Text = code.Content, FontFamily = T.Mono, FontSize = Math.Round(Body * (Chat ? .88 : .86), 1), Foreground = T.Ink };
						into.Add(run);
						f.Code(code.Content.Length);
						break;
					case EmphasisInline em:
						Flush();
						var span = new Span();
						if (em.DelimiterChar == '~') span.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
						else if (em.DelimiterCount >= 2) { span.FontWeight = FontWeights.SemiBold; if (!Chat) span.Foreground = T.Ink; }
						else span.FontStyle = Windows.UI.Text.FontStyle.Italic;
						Inlines(em.FirstChild, span.Inlines, f, c, linked);
						into.Add(span);
						break;
					// An image left inside a line of text is written as its caption in brackets.
					case LinkInline { IsImage: true } image:
						text.Append(Plain(image) is { Length: > 0 } cap ? $"[{cap}]" : "[image]");
						break;
					// When already inside a link, a nested link is not matched here and falls
					// through to ContainerInline, which writes its caption as plain text.
					case LinkInline link when !linked:
						Flush();
						into.Add(Link(link.Url ?? "", link, f, c));
						break;

					// A bare `<url>` is a link whose label is the URL itself.
					case AutolinkInline link when !linked:
						Flush();
						into.Add(Link(link.IsEmail ? "mailto:" + link.Url : link.Url, null, f, c, link.Url));
						break;

					case AutolinkInline l:
						text.Append(l.Url);
						break;

					// Any other container (a link nested inside a link's caption among them) is
					// walked for what it holds.
					case ContainerInline other:
						Flush();
						Inlines(other.FirstChild, into, f, c, linked);
						break;
					default:
						text.Append(node.ToString());
						break;
				}
			Flush();
		}

		// A link drawn from its caption, or from `plain` (or the URL itself) when the caption
		// leaves nothing; a click goes to the renderer's link handler.
		private Hyperlink Link(string url, ContainerInline? content, Flow f, Ctx c, string? plain = null)
		{
			var link = new Hyperlink { Foreground = T.BrandText, UnderlineStyle = UnderlineStyle.Single };
			if (content != null)
				Inlines(content.FirstChild, link.Inlines, f, c, linked: true);
			if (link.Inlines.Count == 0)
			{
				link.Inlines.Add(new Run { Text = plain ?? url });
				f.Count((plain ?? url).Length);
			}

			// A URL that cannot be parsed still gives a link with a caption, but clicking it does
			// nothing.
			if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var to))
				link.Click += (_, _) => Follow(to);
			return link;
		}

		private static string Plain(ContainerInline c)
		{
			var s = new StringBuilder();
			foreach (var node in c.Descendants<Markdig.Syntax.Inlines.Inline>())
				if (node is LiteralInline t) s.Append(t.Content.ToString());
				else if (node is CodeInline code) s.Append(code.Content);
			return s.ToString();
		}

		// The picture an inline stands for, if it is one: an image on its own, or a link whose
		// only content is an image (the badge shape), which opens the link when clicked.
		private static (string Url, string Alt, string? Href)? PictureIn(Markdig.Syntax.Inlines.Inline n) => n switch
		{
			LinkInline { IsImage: true } img => (img.Url ?? "", Plain(img), null),
			LinkInline { IsImage: false, FirstChild: LinkInline { IsImage: true, NextSibling: null } inner } link
				=> (inner.Url ?? "", Plain(inner), link.Url),
			_ => null
		};

		// A paragraph holds a picture only if one is a direct child of its own.
		private static bool HasPicture(ParagraphBlock p)
		{
			for (var child = p.Inline?.FirstChild; child != null; child = child.NextSibling)
				if (PictureIn(child) != null) return true;
			return false;
		}

		// A paragraph with pictures in it: the text between them goes into its own boxes and
		// each picture is drawn in its place.
		private Built WithPictures(ParagraphBlock p, Ctx c)
		{
			var parts = new StackPanel();
			Markdig.Syntax.Inlines.Inline? start = p.Inline?.FirstChild;

			void Sentence(Markdig.Syntax.Inlines.Inline? until)
			{
				var rendered = false;
				// A stretch holding only whitespace literals and line breaks, such as the gap
				// between two pictures, gets no text box.
				for (var n = start; n != null && n != until; n = n.NextSibling)
					rendered |= !(n is LiteralInline literal && literal.Content.IsEmptyOrWhitespace())
						&& n is not LineBreakInline;
				if (!rendered) return;
				var flow = new Flow(Rich(c, Body, Leading));
				var para = new Paragraph();
				Inlines(start, para.Inlines, flow, c, until: until);
				flow.Add(para, 0);
				flow.Done();
				parts.Children.Add(flow.Box);
			}

			for (var n = p.Inline?.FirstChild; n != null; n = n.NextSibling)
				if (PictureIn(n) is var (url, alt, href))
				{
					Sentence(n);
					parts.Children.Add(Picture(url, alt, href));
					// The next stretch of text begins after the picture, so the picture inline
					// itself is never written as text.
					start = n.NextSibling;
				}

			Sentence(null);

			var (above, under) = c.Tight ? ((double)0, (double)0) : Gap;
			return new(parts, above, under);
		}

		// A picture, never wider than its own pixels, linked when it has an href; one that
		// cannot be loaded is shown by its alt text instead.
		private FrameworkElement Picture(string url, string alt, string? href)
		{
			if (Broken.Contains(url) || Source(url) is not { } src)
				return Missing(alt);

			// An SVG is left at its own size, while a bitmap scales down uniformly and is kept
			// from growing past its pixel width by Fit.
			var img = new Image { Source = src, Stretch = src is SvgImageSource ? Stretch.None : Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
			AutomationProperties.SetName(img, alt);
			var holder = new Border { Child = img, HorizontalAlignment = HorizontalAlignment.Left };

			void Fit()
			{
				// PixelWidth is zero until a remote bitmap has opened, so the cap is set again
				// once ImageOpened fires.
				if (src is BitmapImage b && b.PixelWidth > 0)
					img.MaxWidth = b.PixelWidth;
			}

			Fit();
			img.ImageOpened += (_, _) => Fit();
			img.ImageFailed += (_, _) =>
			{
				// A failed URL is removed from the cache and marked broken, so the next render
				// goes straight to the alt text instead of retrying.
				Broken.Add(url);
				Pictures.Remove(url);
				holder.Child = Missing(alt);
			};

			if (href == null || !Uri.TryCreate(href, UriKind.RelativeOrAbsolute, out var to))
				return holder;
			return Ui.Left(new Press(holder, () => Follow(to)));
		}

		// What an image URL resolves to: a remote http(s) image (SVG by its extension), or a
		// base64 `data:` image decoded here. The cache is emptied once it passes 64 entries.
		private static ImageSource? Source(string url)
		{
			if (Pictures.TryGetValue(url, out var hit)) return hit;
			// The whole cache is cleared rather than trimmed, so a document with more than 64
			// distinct pictures may decode some of them again.
			if (Pictures.Count > 64) Pictures.Clear();

			ImageSource? src = null;
			if (Uri.TryCreate(url, UriKind.Absolute, out var remote) && remote.Scheme is "http" or "https")
				src = remote.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
					? new SvgImageSource(remote)
					: new BitmapImage(remote);
			else if (url.StartsWith("data:image/") && !url.StartsWith("data:image/svg"))
			{
				// A data URL with no ";base64," marker, or one at index 0, yields no source and
				// the picture shows as missing.
				var base64 = url.IndexOf(";base64,", StringComparison.Ordinal);
				if (base64 > 0)
					try
					{
						// The offset of 8 skips the length of ";base64," itself, leaving only the
						// encoded payload.
						var bytes = Convert.FromBase64String(url[(base64 + 8)..]);
						var bitmap = new BitmapImage();
						// Decoding runs on without being awaited, so the bitmap is cached and
						// shown while its bytes are still arriving; a decoding failure is only
						// logged and does not mark the URL as broken.
						_ = Decode(bitmap, bytes);
						src = bitmap;
					}
					catch (FormatException) { }
			}

			if (src != null) Pictures[url] = src;
			return src;
		}

		// Writes the decoded bytes into a stream and hands it to the bitmap; a failure is logged
		// and leaves the picture empty.
		private static async Task Decode(BitmapImage b, byte[] bytes)
		{
			try
			{
				using var mem = new Windows.Storage.Streams.InMemoryRandomAccessStream();
				_ = await mem.WriteAsync(bytes.AsBuffer());
				mem.Seek(0);
				await b.SetSourceAsync(mem);
			}
			catch (Exception e) { Log.Error("decoding a picture in a doc", e); }
		}

		// An image that could not be loaded, named by its alt text.
		private static FrameworkElement Missing(string alt) => Ui.Left(Ui.Pad(Ui.Box(Ui.HStack(4,
		[
			Ui.Icon("\uE8B9", 11, T.Muted),
			Ui.Text((alt.Length > 0 ? alt + ": " : "") + "image not available here", 12, T.Muted)
		]), null, 6, T.LineStrong, 1), 6, 2));

		// A Figma embed, reusing the viewer already built for this theme and URL while it is
		// still alive; a second use of the same URL within one document gets a viewer of its
		// own. Entries whose viewer is gone are dropped whenever a new one is made.
		private FrameworkElement Design(string url)
		{
			var key = T.Dark + "|" + url;
			// A key already used in this document, a missing entry or a collected viewer all lead
			// to a fresh viewer, because one WebView2 can only be in one host at a time.
			if (!designsUsed.Add(key) || !Designs.TryGetValue(key, out var wr) || !wr.TryGetTarget(out var v))
			{
				// Dead entries are collected into a list first because the dictionary cannot be
				// changed while its keys are being enumerated.
				Designs.Keys.Where(k => Designs[k].TryGetTarget(out _) == false).ToList().ForEach(k => Designs.Remove(k));
				Designs[key] = new(v = new(url));
			}

			// The link handler is reassigned on every use, so a reused viewer reports to the
			// document currently showing it.
			v.OnLink = Follow;
			return new FigmaCard(url, v);
		}

		private Built ListOf(ListBlock list, Ctx c)
		{
			// Only a list with at least one item holding a task is drawn as a task list; the
			// others keep the numbers or bullets they were written with.
			var task = list.OfType<ListItemBlock>().Any(i => i.Count > 0 && i[0] is ParagraphBlock p && taskAt.ContainsKey(p));
			var gutter = task ? (double)24 : Chat ? Em(list.IsOrdered ? 1.3 : 1.2) : 22;
			// An ordered list whose start cannot be parsed as an int numbers from 1.
			var n = list.IsOrdered && int.TryParse(list.OrderedStart, out var start) ? start : 1;
			var items = c with { Tight = !list.IsLoose };
			var panel = new StackPanel();
			var first = 0.0;
			var later = 0.0;
			foreach (var raw in list.OfType<ListItemBlock>())
			{
				var item = Stack(raw, items);
				var (above, under) = Chat
					? (panel.Children.Count == 0 ? (double)0 : Em(0.2), 0.0)
					: (4.0, 4.0);
				above = Math.Max(above, item.Top);

				// A marker column and the item's content beside it.
				var block = new Microsoft.UI.Xaml.Controls.Grid();
				// Ordered markers take an auto-sized column so wide numbers fit; bullets and task
				// boxes use the fixed gutter.
				block.ColumnDefinitions.Add(new() { Width = list.IsOrdered && !task ? GridLength.Auto : new(gutter) });
				block.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

				var marker = raw.Count > 0 && raw[0] is ParagraphBlock { } body && taskAt.TryGetValue(body, out var box)
					? Check(box, body.Inline?.FirstChild is TaskList { Checked: true })
					: task ? null : Marker(list.IsOrdered ? $"{n}." : "•", gutter, list.IsOrdered);
				if (marker != null) block.Children.Add(marker);

				Microsoft.UI.Xaml.Controls.Grid.SetColumn(item.El, 1);
				block.Children.Add(item.El);
				if (panel.Children.Count == 0) first = above;
				else block.Margin = new(0, Math.Max(later, above), 0, 0);
				panel.Children.Add(block);
				// The space left after an item is the larger of the list's own spacing and what
				// the item's last block asks for.
				later = Math.Max(under, item.Bottom);
				n++;
			}
			var (belowList, afterList) = Chat ? Gap : ((double)12, (double)0);
			return new(panel, Math.Max(afterList, first), Math.Max(belowList, later));
		}

		// A bullet or number at the same size and line height as the words beside it, right
		// aligned so a two-digit number ends where a one-digit one does.
		private FrameworkElement Marker(string text, double gutter, bool number) => new TextBlock
		{
			Text = text,
			FontSize = Body,
			LineHeight = Leading,
			LineStackingStrategy = Microsoft.UI.Xaml.LineStackingStrategy.BlockLineHeight,
			Foreground = T.Muted,
			TextAlignment = TextAlignment.Right,
			Margin = new(0, 0, number ? 5 : 7, 0),
			MinWidth = number ? gutter - 5 : 0,
			HorizontalAlignment = number ? HorizontalAlignment.Stretch : HorizontalAlignment.Right
		};

		// A task box, 14px, aligned to the first line of its item. Without a toggle handler it
		// is only drawn; with one, pressing it flips it and reports the task's index.
		private FrameworkElement Check(int index, bool on)
		{
			Border box = new()
			{
				Width = 14,
				Height = 14,
				CornerRadius = new(3.5)
			};
			void Repaint()
			{
				box.Background = on ? T.BrandText : T.Bg;
				box.BorderBrush = T.Muted;
				box.BorderThickness = new(on ? (double)0 : 1);
				box.Child = on ? Ui.CenterV(Ui.CenterH(Ui.Icon("\uE73E", 10, T.Bg))) : null;
			}
			Repaint();
			// The box top is placed so its 14px sit near the baseline of the first line; with the
			// doc leading of 26.25 that is round(20.475 - 14) = 6.
			var margin = new Thickness(2, Math.Round(Leading * .78 - 14), 8, 0);
			if (Toggle == null)
			{
				box.Margin = margin;
				box.VerticalAlignment = VerticalAlignment.Top;
				box.HorizontalAlignment = HorizontalAlignment.Left;
				return box;
			}

			void Toggled()
			{
				// The state is flipped locally before reporting, so the box repaints at once
				// without waiting for the document to be rebuilt.
				on = !on;
				Repaint();
				Toggle(index, on);
			}

			var press = new Press(box, Toggled, null, null, 3.5)
			{
				Margin = margin,
				VerticalAlignment = VerticalAlignment.Top,
				HorizontalAlignment = HorizontalAlignment.Left
			};
			AutomationProperties.SetName(press, "Checkbox");
			return press;
		}

		// A quote: a rule beside its blocks, muted in a message, italic in the doc style.
		private Built Quote(QuoteBlock q, Ctx c)
		{
			var body = Stack(q, c with { Text = Chat ? T.Muted : T.Text2, Italic = !Chat, Tight = false });
			Border rule = new() { Width = Chat ? 2 : 3, Background = T.LineStrong };
			var words = body.El;
			if (!Chat)
				words.Margin = new(0, 2 + body.Top, 0, 2 + body.Bottom);
			var box = Ui.Panes(Chat ? Em(.75) : 16, [rule, Ui.Fill(words)]);
			var (above, under) = Chat ? Gap : ((double)0, (double)12);
			return new(box, Chat ? Math.Max(above, body.Top) : above, Chat ? Math.Max(under, body.Bottom) : under);
		}

		// A code block in monospace on a rounded panel that scrolls sideways when too wide.
		private Built Code(CodeBlock code)
		{
			var shared = new TextBlock
			{
				Text = code.Lines.ToString().TrimEnd('\n', '\r'),
				FontFamily = T.Mono,
				FontSize = Chat ? Em(.88) : 13,
				LineHeight = Chat ? 20 : 20.15,
				LineStackingStrategy = Microsoft.UI.Xaml.LineStackingStrategy.BlockLineHeight,
				Foreground = T.Ink,
				IsTextSelectionEnabled = true,
				SelectionHighlightColor = Selection,
				Padding = Chat ? new(Em(.85), Em(.7), Em(.85), Em(.7)) : new Thickness(14, 12, 14, 12)
			};
			var region = Chat ? 8 : 10;
			var outer = new Border
			{
				Child = new SideScroll(shared, T.Hover, region - 1),
				Background = T.Hover,
				CornerRadius = new(region),
				BorderBrush = T.Line,
				BorderThickness = new(Chat ? (double)0 : 1)
			};
			var (above, under) = Chat ? Gap : ((double)0, (double)14);
			return new(outer, above, under);
		}

		// A table: every cell its own text box in a TableGrid, header cells in a heavier weight,
		// the whole in a frame that scrolls sideways when it cannot fit.
		private Built TableOf(Markdig.Extensions.Tables.Table t)
		{
			var rows = t.OfType<Markdig.Extensions.Tables.TableRow>().ToList();
			// Rows may have more cells than the header defines, so the column count is the larger
			// of the two; missing cells are drawn empty.
			var columns = Math.Max(t.ColumnDefinitions.Count, rows.Count == 0 ? 0 : rows.Max(r => r.Count));

			var (cellSize, leading) = Chat
				? (12.5, 20.3)
				: (14.0, 24.5);

			var padding = Chat
				? new Thickness(6.9, 3.75, 6.9, 3.75)
				: new Thickness(10, 6, 10, 6);

			// The padding passed includes one pixel for each cell's right border.
			var grid = new TableGrid(columns, !Chat, cellSize, padding.Left + padding.Right + 1);
			var body = new Ctx(T.Ink, false, true);
			foreach (var source in rows)
				for (var col = 0; col < columns; col++)
				{
					var cell = col < source.Count
						? source[col] as Markdig.Extensions.Tables.TableCell
						: null;

					var flow = new Flow(Rich(body, cellSize, leading));
					if (source.IsHeader) flow.Box.FontWeight = Chat ? FontWeights.Bold : FontWeights.SemiBold;

					flow.Box.TextAlignment = (col < t.ColumnDefinitions.Count ? t.ColumnDefinitions[col].Alignment : null) switch
					{
						Markdig.Extensions.Tables.TableColumnAlign.Center => TextAlignment.Center,
						Markdig.Extensions.Tables.TableColumnAlign.Right => TextAlignment.Right,
						_ => TextAlignment.Left
					};
					flow.Box.TextWrapping = TextWrapping.WrapWholeWords;

					var text = new StringBuilder();
					foreach (var block in cell?.OfType<LeafBlock>() ?? [])
					{
						flow.Add(Para(block, body, flow), 0);
						if (block.Inline is { } inline) text.Append(Plain(inline)).Append(' ');
					}
					flow.Done();

					Border part = new()
					{
						Child = flow.Box,
						Padding = padding,
						BorderBrush = T.Line,
						BorderThickness = new(0, 0, 1, 1),
						Background = Chat || !source.IsHeader ? null : T.Hover
					};
					grid.Add(part, text.ToString(), source.IsHeader);
				}

			var bordered = new Border
			{
				Child = grid,
				BorderBrush = T.Line,
				BorderThickness = new(1, 1, 0, 0),
				HorizontalAlignment = HorizontalAlignment.Left
			};
			var box = new SideScroll(bordered, Chat ? T.Side : T.Bg);
			// The grid is told one pixel less than the offered width, to leave room for the
			// frame's left border.
			box.Room = width => grid.Room = width - 1;

			var (above, under) = Chat ? Gap : ((double)0, (double)14);
			return new(box, above, under);
		}
	}

	// One RichTextBlock a run of prose is written into, counting characters as it goes so the
	// inline code in it can be given a background once the run is done.
	private sealed class Flow(Microsoft.UI.Xaml.Controls.RichTextBlock box)
	{
		// A line break and the break between two paragraphs each count as one character.
		public const int Break = 1;
		public const int Separator = 1;

		public readonly Microsoft.UI.Xaml.Controls.RichTextBlock Box = box;
		private readonly List<(int At, int Length, int Block)> codes = new();

		private int chars;
		public void Count(int n) => chars += n;

		public void Code(int length)
		{
			// The paragraph count at this moment is stored so Done can add one for each paragraph
			// break before the code.
			codes.Add((chars, length, Box.Blocks.Count));
			chars += length;
		}

		public void Add(Paragraph p, double gap)
		{
			if (gap > 0) p.Margin = new(0, gap, 0, 0);
			Box.Blocks.Add(p);
		}

		public void Done()
		{
			if (codes.Count == 0) return;

			var highlighter = new TextHighlighter
			{
				Background = T.Hover,
				Foreground = T.Ink
			};
			foreach (var (at, length, block) in codes)
				highlighter.Ranges.Add(new() { StartIndex = at + block, Length = length });
			Box.TextHighlighters.Add(highlighter);
		}
	}

	// Lays a table's cells out in rows and columns. Column widths come from Md.ColumnWidths,
	// given each column's unwrapped width, the width its longest words need, and the room there
	// is (Room when the panel is measured at infinite width).
	private sealed class TableGrid : Panel
	{
		public double Room
		{
			get;
			set
			{
				if (value != field)
				{
					field = value;
					InvalidateMeasure();
				}
			}
		}
		private readonly int columns;
		private readonly bool fill;
		private readonly double size;
		private readonly double padding;
		private readonly List<FrameworkElement> cells = new();
		private readonly List<(string Text, bool Head)> texts = new();

		// An invisible text block the longest words of each cell are measured with.
		private readonly TextBlock probe = new() { Opacity = 0, IsHitTestVisible = false };
		private double[] widths = Array.Empty<double>(), heights = Array.Empty<double>();

		private double[]? narrowest;

		public TableGrid(int columns, bool fill, double size, double padding)
		{
			this.columns = columns;
			this.fill = fill;
			this.size = size;
			this.padding = padding;
			Children.Add(probe);
		}

		// The width each column needs for its three longest words per cell not to be broken.
		private double[] Narrowest()
		{
			var widths = new double[columns];
			probe.FontSize = size;
			for (var row = 0; row < texts.Count; row++)
			{
				probe.FontWeight = texts[row].Head ? FontWeights.SemiBold : FontWeights.Normal;
				// Only the three longest words per cell are measured, which bounds probe work on
				// long cells.
				foreach (var word in texts[row].Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).OrderByDescending(w => w.Length).Take(3))
				{
					probe.Text = word;
					probe.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
					// Cells are added row by row, so a cell's position in the list modulo the
					// column count gives its column.
					widths[row % columns] = Math.Max(widths[row % columns], Math.Ceiling(probe.DesiredSize.Width) + padding + 2);
				}
			}
			return widths;
		}

		public void Add(FrameworkElement cell, string text, bool head)
		{
			cells.Add(cell);
			texts.Add((text, head));
			Children.Add(cell);
		}

		protected override Size MeasureOverride(Size available)
		{
			if (columns == 0) return new Size(0, 0);

			// When measured at infinite width, the width last reported through Room is used
			// instead, so the table fits the column it sits in.
			var width = double.IsInfinity(available.Width) ? Room : available.Width;

			// The narrowest widths depend only on cell text and font, so they are computed once
			// and kept for later measures.
			narrowest ??= Narrowest();
			var unbounded = new double[columns];
			var loose = new Size(double.PositiveInfinity, double.PositiveInfinity);
			for (var row = 0; row < cells.Count; row++)
			{
				cells[row].Measure(loose);
				unbounded[row % columns] = Math.Max(unbounded[row % columns], Math.Ceiling(cells[row].DesiredSize.Width));
			}
			widths = Md.ColumnWidths(unbounded, narrowest, width, fill);

			// The row count rounds up, so a final short row still gets a height.
			heights = new double[(cells.Count + columns - 1) / columns];
			for (var row = 0; row < cells.Count; row++)
			{
				cells[row].Measure(new(widths[row % columns], double.PositiveInfinity));
				heights[row / columns] = Math.Max(heights[row / columns], cells[row].DesiredSize.Height);
			}
			// The probe is measured and arranged at zero size so it takes up no room in the panel.
			probe.Measure(new Size());
			return new(widths.Sum(), heights.Sum());
		}

		protected override Size ArrangeOverride(Size final)
		{
			var y = 0.0;
			for (var row = 0; row < heights.Length; row++)
			{
				var x = 0.0;
				for (var column = 0; column < columns && row * columns + column < cells.Count; column++)
				{
					cells[row * columns + column].Arrange(new(x, y, widths[column], heights[row]));
					x += widths[column];
				}
				y += heights[row];
			}
			probe.Arrange(default);
			return new(widths.Sum(), heights.Sum());
		}
	}

	// Holds content at its own width while it fits; once it is wider than the room given, the
	// content moves into a ScrollViewer that scrolls only sideways, with a fade at the right
	// edge while there is more to see. A vertical wheel over it scrolls the page around it.
	//
	// `Room` is told the width offered on every measure, so a table can size itself to the
	// column rather than to its own content.
	private sealed class SideScroll : Panel
	{
		private readonly FrameworkElement content;
		private readonly SolidColorBrush background;
		private readonly double radius;
		private ScrollViewer? view;
		private Microsoft.UI.Xaml.Shapes.Rectangle? fade;
		public Action<double>? Room;
		private double target;
		private DateTime last;
		public SideScroll(FrameworkElement content, SolidColorBrush background, double radius = 0)
		{
			this.content = content;
			this.background = background;
			this.radius = radius;
			Children.Add(content);
		}

		// Moves the content into a sideways ScrollViewer with its fade.
		private void Scroll()
		{
			Children.Remove(content);
			view = new()
			{
				Content = content,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollMode = ScrollMode.Auto,
				VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
				VerticalScrollMode = ScrollMode.Disabled,
				ZoomMode = ZoomMode.Disabled
			};
			LinearGradientBrush mask = new() { StartPoint = new(0, 0), EndPoint = new(1, 0) };
			mask.GradientStops.Add(new() { Color = T.Faded(background, 0).Color, Offset = 0 });
			mask.GradientStops.Add(new() { Color = background.Color, Offset = 1 });
			fade = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 36, Fill = mask, IsHitTestVisible = false, RadiusX = radius, RadiusY = radius };
			Children.Add(view);
			Children.Add(fade);
			view.ViewChanged += (_, _) => More();
			content.SizeChanged += (_, _) => More();
			SizeChanged += (_, _) => More();

			// A vertical wheel without Shift is passed on to the page that scrolls vertically.
			content.PointerWheelChanged += (_, e) =>
			{
				var p = e.GetCurrentPoint(view).Properties;
				if (p.IsHorizontalMouseWheel || e.KeyModifiers.HasFlag(VirtualKeyModifiers.Shift)) return;
				if (Page() is not { } page) return;
				e.Handled = true;

				// Steps arriving within 300 ms of each other are measured from the pending
				// destination rather than from where the page is mid-animation.
				if ((DateTime.UtcNow - last).TotalMilliseconds > 300) target = page.VerticalOffset;
				last = DateTime.UtcNow;
				// The wheel delta is subtracted because a positive delta means scrolling up.
				target = Math.Clamp(target - p.MouseWheelDelta, 0, page.ScrollableHeight);
				page.ChangeView(null, target, null);
			};
		}
		void More()
		{
			if (view != null && fade != null)
				fade.Visibility = view.ScrollableWidth - view.HorizontalOffset > 1 ? Visibility.Visible : Visibility.Collapsed;
		}

		// The nearest ancestor ScrollViewer that scrolls vertically.
		private ScrollViewer? Page()
		{
			for (var node = VisualTreeHelper.GetParent(this); node != null; node = VisualTreeHelper.GetParent(node))
				if (node is ScrollViewer { VerticalScrollMode: not ScrollMode.Disabled } outer) return outer;
			return null;
		}

		protected override Size MeasureOverride(Size available)
		{
			Room?.Invoke(available.Width);

			if (view == null)
			{
				content.Measure(new(double.PositiveInfinity, available.Height));
				// Half a pixel of slack keeps rounding in the content's width from switching it
				// into a scroller.
				if (content.DesiredSize.Width <= available.Width + .5) return content.DesiredSize;
				// Once moved into the scroller the content stays there, even if the room later
				// grows.
				Scroll();
			}

			view!.Measure(available);
			fade!.Measure(available);
			return view.DesiredSize;
		}

		protected override Size ArrangeOverride(Size final)
		{
			if (view == null) { content.Arrange(new(0, 0, final.Width, final.Height)); return final; }
			view.Arrange(new(0, 0, final.Width, final.Height));
			// The fade stops one pixel short of each edge and one from the right so the frame's
			// border stays visible.
			fade!.Arrange(new(Math.Max(0, final.Width - 37), 1, Math.Min(36, final.Width), Math.Max(0, final.Height - 2)));
			return final;
		}
	}

	// A Figma embed in a card, with its label and a link to open it in Figma.
	private sealed class FigmaCard : Microsoft.UI.Xaml.Controls.Grid
	{
		public FigmaCard(string url, Viewer viewer)
		{
			var page = new Aspect(0.625);
			viewer.Into(page);

			var open = new Press(
				Ui.HStack(4, [Ui.Text("Open in Figma", 12, T.Muted), Ui.Icon("\uE8A7", 10, T.Muted)]),
				() => viewer.OnLink(new(url)));

			var foot = Ui.HStack(12,
			[
				Ui.Fill(Ui.Text(Md.FigmaLabel(url) + " · only people with access in Figma can see it", 12, T.Muted)),
				open
			]);

			Children.Add(Ui.Box(Ui.VStack(0, [page, Ui.Line(false, null), Ui.Pad(Ui.Box(foot, null, 0, null, 1),12, 8)]), T.Hover, 12, T.LineStrong, 1));
		}
	}

	// Sizes its children to the width it is given and a height in a fixed ratio to it (480 wide
	// when the width is unbounded).
	private sealed class Aspect(double ratio) : Panel
	{
		protected override Size MeasureOverride(Size available)
		{
			var width = double.IsInfinity(available.Width) ? 480 : available.Width;
			var size = new Size(width, Math.Round(width * ratio));
			foreach (var child in Children)
				child.Measure(size);
			return size;
		}

		protected override Size ArrangeOverride(Size final)
		{
			foreach (var child in Children)
				child.Arrange(new Rect(0, 0, final.Width, final.Height));
			return final;
		}
	}

	// A WebView2 showing a Figma embed, which can be moved from one host panel to another.
	private sealed class Viewer
	{
		public Microsoft.UI.Xaml.Controls.Panel? Host;
		public readonly Microsoft.UI.Xaml.Controls.WebView2 Web = new()
		{
			DefaultBackgroundColor = T.Hover.Color
		};

		// Where a link the embed tries to open in a new window goes.
		public Action<Uri> OnLink = _ => { };

		public Viewer(string url)
		{
			Web.CoreWebView2Initialized += (sender, e) =>
			{
				if (e.Exception != null) { Log.Error("showing a Figma design", e.Exception); return; }

				sender.CoreWebView2.NewWindowRequested += (_, a) =>
				{
					// New windows from the embed are always suppressed; only absolute URIs are
					// passed to the link handler.
					a.Handled = true;
					if (Uri.TryCreate(a.Uri, UriKind.Absolute, out var to))
						OnLink(to);
				};
			};
			try { Web.Source = new(Md.FigmaEmbed(url)); }
			catch (Exception x) { Log.Error("showing a Figma design", x); }
		}

		// Moves the WebView2 out of its current host, if any, into this one.
		public void Into(Microsoft.UI.Xaml.Controls.Panel host)
		{
			// A WebView2 can have only one parent, so it is taken out of its previous host before
			// being added to the new one.
			Host?.Children.Remove(Web);
			Host = host;
			host.Children.Add(Web);
		}
	}
}
