/*
 * Nested helpers for the role home view. Two chart plotters draw onto a Canvas at a given width
 * and height: Draw lays out the static chart and DrawHover adds a readout for the pointer
 * position. Both use the same plot box, with a 26-pixel left gutter for y labels, a 4-pixel right
 * margin, 8 pixels at the top and 20 at the bottom for x labels. Small builders cover linked rows,
 * a story grid and thumbnails, and the last method reads the project's review-change state once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Selvario.Core;
using static Selvario.Core.Backend;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using WColor = Windows.UI.Color;
using FontWeight = Windows.UI.Text.FontWeight;

namespace Selvario.Views;

public sealed partial class RoleHome : View
{
    // Sprint burndown: gridlines, the today marker, the ideal line and the actual remaining line.
    sealed partial class BurndownPlot
    {
        internal void Draw(Canvas c, double w, double h)
        {
            // Gridlines step by 10 from 0 up to yMax inclusive, so yMax 35 draws lines at 0, 10,
            // 20 and 30. Each label is right-aligned in a 20-pixel box and raised 7 pixels to sit
            // centred on its line.
            for (int v = 0; v <= yMax; v += 10)
            {
                var y = ToCanvas(w, h, 0, v).Item2;
                c.Children.Add(Plot.Line(26, y, w - 4, y, T.Line, 1, null));
                var label = AxisLabel(HomeData.Number(v), null);
                label.Width = 20;
                label.TextAlignment = TextAlignment.Right;
                c.Children.Add(Plot.At(label, 0, y - 7));
            }

            var todayX = ToCanvas(w, h, today, 0).Item1;
            c.Children.Add(Plot.Line(todayX, 8, todayX, h - 20, T.LineStrong, 1, new DoubleCollection { 2, 3 }));

            // The ideal line is a single straight segment from day 0 to the last day (n - 1), not
            // a point-by-point path.
            var (x0, y0) = ToCanvas(w, h, 0, Ideal(0));
            var (x1, y1) = ToCanvas(w, h, n - 1, Ideal(n - 1));
            c.Children.Add(Plot.Line(x0, y0, x1, y1, T.Faded(T.Muted, 0.7), 2, new DoubleCollection { 2, 2 }));

            var line = new Polyline
            {
                Stroke = T.BrandText,
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            // Each (day, remaining) pair in actual becomes one polyline vertex, in the order
            // stored.
            foreach (var (day, left) in actual)
            {
                var (px, py) = ToCanvas(w, h, day, left);
                line.Points.Add(new Point(px, py));
            }
            c.Children.Add(line);

            var (nx, ny) = ToCanvas(w, h, today, now);
            c.Children.Add(Plot.Dot(nx, ny, 9, T.BrandText));
            var caption = Ui.Text($"{now} left", 11.5, T.Ink, Ui.Semibold, false, 0, null);
            caption.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The caption goes right of the dot only if about 60 pixels remain; otherwise it is
            // right-aligned 9 pixels left of it. With w 300 and nx 250, 310 is not below 300, so
            // it flips left.
            var fitsRight = nx + 60 < w;
            c.Children.Add(Plot.At(caption, fitsRight ? nx + 9 : nx - 9 - caption.DesiredSize.Width, ny - 2 - caption.DesiredSize.Height));

            foreach (var x in xs)
            {
                var label = AxisLabel(x == today ? "Today" : sprint.Days[x], x == today ? T.Ink : T.Muted);
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var lx = ToCanvas(w, h, x, 0).Item1;
                var lw = label.DesiredSize.Width;
                // The first label is left-aligned and the last right-aligned to its tick, so
                // neither spills past the canvas edges; all others are centred.
                c.Children.Add(Plot.At(label, x == 0 ? lx : x == n - 1 ? lx - lw : lx - lw / 2, h - 20 + 4));
            }
        }

        internal void DrawHover(Canvas c, double w, double h, Point? p)
        {
            if (p is not { } at) return;
            // Maps pointer x back to the nearest day over the plot width (w - 30). With w 330, n
            // 11 and X 176: (150 / 300) * 10 = 5, so day 5; results outside 0..n-1 are clamped.
            var day = Math.Clamp((int)Math.Round((at.X - 26) / (w - 26 - 4) * (n - 1)), 0, n - 1);
            var x = ToCanvas(w, h, day, 0).Item1;
            c.Children.Add(Plot.Line(x, 8, x, h - 20, T.Muted, 1, null));
            c.Children.Add(Plot.Dot(x, ToCanvas(w, h, day, Ideal(day)).Item2, 8, T.Muted));

            // Remaining is known only for days up to today that have an entry in byDay; later or
            // missing days get no brand dot and an empty value.
            int? left = day > today || !byDay.TryGetValue(day, out var count) ? null : count;
            if (left is { } remaining)
                c.Children.Add(Plot.Dot(x, ToCanvas(w, h, day, remaining).Item2, 8, T.BrandText));

            FrameworkElement status = day > today
                ? Ui.Text("Not reached yet", 12, T.Muted, null, false, 0, null)
                : LegendRow(T.BrandText, "Remaining", left?.ToString() ?? "");
            var card = Ui.MinW(Ui.Pad(Ui.Box(Ui.VStack(4, new UIElement[]
            {
                Ui.Text(day == today ? "Today · " + sprint.Days[day] : sprint.Days[day], 12, T.Ink, Ui.Medium, false, 0, null),
                status,
                LegendRow(T.Muted, "Ideal", $"{HomeData.Round(Ideal(day))}"),
            }), T.Panel, 8, T.LineStrong, 1), 10, 8), 132);
            // The card sits 10 pixels right of the hover line but is kept between 0 and w - 150,
            // so near the right edge it shifts left to stay visible.
            c.Children.Add(Plot.At(card, Math.Min(Math.Max(0, x + 10), w - 150), 4));
        }
    }

    // Velocity: committed outline and completed fill per sprint, with the average as a dashed line.
    internal sealed class VelocityPlot
    {
        public int yMax;
        public List<VelocityChart.Bar> items;
        public List<int> ticks;
        public double? avg;

        /// <summary>
        /// Maps a value to canvas y: 0 lands on the baseline at h - 20 and yMax at the top margin
        /// 8. With h 228 and yMax 40, value 10 gives 8 + 200 * 0.75 = 158.
        /// </summary>
        internal double Y(double h, double v) => 8 + (h - 8 - 20) * (1 - v / yMax);

        /// <summary>
        /// Each sprint gets an equal share of the plot width; the Math.Max guard keeps an empty
        /// list from dividing by zero.
        /// </summary>
        internal double Slot(double w) => (w - 26 - 4) / Math.Max(1, items.Count);

        internal double CenterX(double w, int i) => 26 + Slot(w) * (i + 0.5);

        /// <summary>
        /// Bars take 58% of the slot, capped at 40 pixels. With w 330 and 5 bars the slot is 60, so
        /// bars are 34.8 wide.
        /// </summary>
        internal double BarWidth(double w) => Math.Min(40, Slot(w) * 0.58);

        internal void Draw(Canvas c, double w, double h)
        {
            foreach (var tick in ticks)
            {
                var y = Y(h, tick);
                c.Children.Add(Plot.Line(26, y, w - 4, y, T.Line, 1, null));
                var label = AxisLabel(HomeData.Number(tick), null);
                label.Width = 20;
                label.TextAlignment = TextAlignment.Right;
                c.Children.Add(Plot.At(label, 0, y - 7));
            }

            var bw = BarWidth(w);
            var baseY = Y(h, 0);
            foreach (var (i, bar) in items.Index())
            {
                var x = CenterX(w, i) - bw / 2;
                var top = Y(h, bar.Committed);
                // Bars shorter than half a pixel are skipped, so zero values draw nothing.
                if (baseY - top > 0.5)
                {
                    var outline = new Rectangle { Width = bw, Height = baseY - top, RadiusX = 3, RadiusY = 3, Stroke = T.LineStrong, StrokeThickness = 1.2 };
                    c.Children.Add(Plot.At(outline, x, top));
                }
                var done = Y(h, bar.Completed);
                if (baseY - done > 0.5)
                {
                    // The active sprint's completed part is drawn hatched rather than solid,
                    // marking it as still in progress.
                    FrameworkElement fill = bar.Active
                        ? Hatch(bw, baseY - done)
                        : new Rectangle { Width = bw, Height = baseY - done, RadiusX = 3, RadiusY = 3, Fill = T.BrandText };
                    c.Children.Add(Plot.At(fill, x, done));
                }
                var label = AxisLabel(bar.Label, null);
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                c.Children.Add(Plot.At(label, CenterX(w, i) - label.DesiredSize.Width / 2, h - 20 + 4));
            }

            // The average line is drawn only when avg has a value.
            if (avg is { } a)
            {
                var y = Y(h, a);
                c.Children.Add(Plot.Line(26, y, w - 4, y, T.Faded(T.Muted, 0.7), 2, new DoubleCollection { 2, 2 }));
            }
        }

        internal void DrawHover(Canvas c, double w, double h, Point? p)
        {
            if (p is not { } at || items.Count == 0) return;
            // Unlike the burndown's rounding, this truncates, so any x within a slot picks that
            // bar; clamping covers the gutters.
            var i = Math.Clamp((int)((at.X - 26) / Slot(w)), 0, items.Count - 1);
            var bar = items[i];
            var label = AxisLabel(bar.Label, T.Ink);
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The label is redrawn in ink on a panel-coloured background over the muted one from
            // Draw, highlighting the hovered sprint.
            c.Children.Add(Plot.At(new Border { Background = T.Panel, Child = label }, CenterX(w, i) - label.DesiredSize.Width / 2, h - 20 + 4));

            var text = Ui.Runs(12, new (string, Brush, FontWeight)[]
            {
                (bar.Label, T.Ink, FontWeights.Medium),
                ($" · {bar.Completed} of {bar.Committed} points{(bar.Active ? " so far" : "")}", T.Ink, FontWeights.Normal),
            });
            text.TextWrapping = TextWrapping.NoWrap;
            var tip = Ui.Pad(Ui.Box(text, T.Panel, 6, T.Line, 1), 8, 4);
            tip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The tooltip is pinned to the top-right corner, measured first so its right edge
            // stays 8 pixels inside the canvas.
            c.Children.Add(Plot.At(tip, w - 8 - tip.DesiredSize.Width, 4));
        }
    }

    // One linked row: key, title, optional progress bar and a trailing element.
    sealed class SectionRow
    {
        public string title;
        public double titleSize;
        public FontWeight weight;
        public List<TextBlock> titles;
        public string key;
        public double keySize;
        public double keyWidth;
        public int pct;
        public double barWidth;
        public FrameworkElement end;
        public RoleHome home;
        public string id;

        /// <summary>
        /// Every title TextBlock built is added to titles, so hover recolours all copies of this
        /// row at once.
        /// </summary>
        internal FrameworkElement Build(bool bar)
        {
            var titleText = Ui.Text(title, titleSize, T.Ink, weight, false, 0, null);
            titles.Add(titleText);
            return Ui.HStack(12, new UIElement[]
            {
                Ui.W(Ui.Text(key, keySize, T.Muted, null, false, 0, T.Mono), keyWidth),
                Ui.Fill(titleText),
                bar
                    ? Ui.W(Ui.HStack(8, new UIElement[]
                    {
                        Ui.Fill(DashboardView.Bar(pct, 6)),
                        Ui.Right(Ui.W(Ui.Text($"{pct}%", 12, T.Muted, null, false, 0, null), 32)),
                    }), barWidth)
                    : null,
                end is null ? null : bar ? end : Copy(end),
            });
        }

        internal void Open() => home.Nav.Open(id);

        internal void HoverIn(object sender, PointerRoutedEventArgs e) =>
            titles.ForEach(t => t.Foreground = T.BrandText);

        internal void HoverOut(object sender, PointerRoutedEventArgs e) =>
            titles.ForEach(t => t.Foreground = T.Ink);
    }

    // The analyst's story grid: placement and story chips.
    sealed class BaGrid
    {
        public Grid g;
        public Dictionary<string, StoryRow> byId;
        public RoleHome home;

        /// <summary>
        /// The element is cast to FrameworkElement before its row, column and span are set, so any
        /// other UIElement throws here.
        /// </summary>
        internal void Place(UIElement e, int row, int col, int span = 1)
        {
            Grid.SetRow((FrameworkElement)e, row);
            Grid.SetColumn((FrameworkElement)e, col);
            Grid.SetColumnSpan((FrameworkElement)e, span);
            g.Children.Add(e);
        }

        /// <summary>
        /// Returns null when the id is not in byId.
        /// </summary>
        internal StoryRow Story(string id) => byId.GetValueOrDefault(id);

        internal UIElement Chips(StoryRow[] rows) =>
            Ui.HStack(4, rows.Select(home.BaStoryChip).ToArray<UIElement>());
    }

    sealed class RolePick
    {
        public (Role[], string) r;
    }

    // Loads a file's preview once, caches the local path, and hides the placeholder icon.
    sealed class Thumbnail
    {
        public RoleHome home;
        public FileRow f;
        public Image image;
        public FontIcon icon;

        /// <summary>
        /// Loads run as async void, so errors cannot reach a caller; any failure is swallowed and
        /// the placeholder icon stays visible.
        /// </summary>
        internal async void Load()
        {
            try
            {
                // Downloaded paths are cached in home.thumbs by file id, so later loads of the
                // same file skip the download.
                if (!home.thumbs.TryGetValue(f.Id, out var path))
                    home.thumbs[f.Id] = path = await home.M.Download(f.Id);
                // Decoding at 480 pixels wide keeps the bitmap small whatever the file's full
                // size.
                image.Source = new BitmapImage(new Uri(path)) { DecodePixelWidth = 480 };
                icon.Visibility = Visibility.Collapsed;
            }
            catch { }
        }
    }

    // A story whose criteria changed during review, waiting for the developer's acknowledgement.
    sealed class CrChange
    {
        public StoryRow row;
        public RoleHome home;
        public string key;

        internal TextBlock Text()
        {
            var text = Ui.Runs(13.5, new (string, Brush, FontWeight)[]
            {
                (row.Meta.Key + " changed while in review.", T.Ink, FontWeights.SemiBold),
                (" CR-14 added a criterion about customer tags. Acknowledge it so QA and Mai know you’ve seen it.", T.Text2, FontWeights.Normal),
            });
            // Trimming is turned off so the whole notice shows instead of being cut with an
            // ellipsis.
            text.TextTrimming = TextTrimming.None;
            return text;
        }

        internal FrameworkElement Actions() => Ui.HStack(16, new UIElement[]
        {
            DevButton("See the change", Open, "\uE8AB", null),
            Button("Acknowledge", Acknowledge, true, null, true, false),
        });

        internal void Open() => home.Nav.Open(row.Id);

        /// <summary>
        /// Saving goes through home.Run under this change's key, with "Couldn't save it" as the
        /// failure message.
        /// </summary>
        internal void Acknowledge() => home.Run(key, Save, "Couldn't save it");

        internal Task Save() => home.M.DevAcknowledgeChange(row.Id);
    }

    async void LoadCrState()
    {
        // crStateLoaded is set before the first await, so overlapping or repeated calls query only
        // once; after a failure it stays set and nothing retries.
        if (crStateLoaded || Offline) return;
        crStateLoaded = true;
        try
        {
            var row = (await Db.From("projects").Select("state").Eq("id", M.Project.Id).Get()).FirstOrDefault();
            // Falls back to "approved_now" when the project row is missing or its state yields no
            // crState value.
            var state = (row is null ? null : Json.Str(row["state"], "crState")) ?? "approved_now";
            // The view is invalidated only when the value actually changes, avoiding a redraw when
            // it matches.
            if (state == crState) return;
            crState = state;
            Invalidate();
        }
        catch { }
    }
}
