/*
 * Turns command-line arguments into render requests, then drives the main window through each one:
 * resize it, apply the theme, swap in a fixture screen, wait, and capture `window.Root` to PNG
 * with RenderTargetBitmap and the PNG encoder. A second path, Watch, polls a directory on the
 * window's dispatcher and reuses Save for on-demand snapshots, adding a text dump of app state and
 * visible TextBlocks. snapTimer is the only static state.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.UI;
using Microsoft.UI.Text;
using Selvario.Core;

namespace Selvario;

// every screen rendered to PNG without a human driving it, through the same XAML path a real window uses:
// `--shot <out.png> [WxH] [screen] [dark]` renders one screen,
// `--shots <file>` renders a list (`path WxH screen dark` a line). The job waits a moment after start
// so the window is up before anything gets rendered.
public static class Shot
{
    /// <summary>
    /// held in a static field so a reference to the running timer outlives the Watch call.
    /// </summary>
    static DispatcherQueueTimer? snapTimer;

    /// <summary>
    /// `--shots` is checked before `--shot`; null means neither flag has a value after it. Blank
    /// lines in the list file are skipped and every other line is split on spaces.
    /// </summary>
    public static List<Request>? Parse(string[] args)
    {
        var many = Array.IndexOf(args, "--shots");
        if (many >= 0 && many + 1 < args.Length)
            return [.. File.ReadAllLines(args[many + 1]).Where(l => l.Trim().Length > 0).Select(l => Line(l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))];
        var one = Array.IndexOf(args, "--shot");
        if (one < 0 || one + 1 >= args.Length) return null;
        var screen = Array.IndexOf(args, "--screen");
        var rest = screen >= 0 && screen + 1 < args.Length ? args[screen + 1] : "signin";
        // the token right after the path is taken as the size, e.g. `--shot a.png 800x600`; "dark"
        // anywhere in args picks the dark theme.
        return [Line([args[one + 1], one + 2 < args.Length ? args[one + 2] : "1320x860", rest, args.Contains("dark") ? "dark" : ""])];
    }

    /// <summary>
    /// fields are positional (path, size, screen), but "dark" counts anywhere, e.g. `out/a.png
    /// 800x600 home dark` gives 800 by 600, dark, screen home. A missing size falls back to
    /// 1320x860 and a missing screen to signin.
    /// </summary>
    static Request Line(string[] p)
    {
        var size = (p.Length > 1 ? p[1] : "1320x860").Split('x');
        return new(p[0], int.Parse(size[0]), int.Parse(size[1]), p.Contains("dark"), p.Length > 2 ? p[2] : "signin");
    }

    public static async Task Run(MainWindow window, List<Request> shots)
    {
        await Task.Delay(300);
        foreach (var r in shots)
        {
            // a failing shot leaves `<path>.error.txt` and the loop goes on to the next one.
            try { await Take(window, r); }
            catch (Exception ex) { await File.WriteAllTextAsync(r.Path + ".error.txt", ex.ToString()); }
        }
        Application.Current.Exit();
    }

    static async Task Take(MainWindow window, Request r)
    {
        // AppWindow.Resize takes physical pixels, so at scale 1.5 a 1320x860 request becomes
        // 1980x1290.
        var scale = window.Root.XamlRoot?.RasterizationScale ?? 1;
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(r.Width * scale), (int)(r.Height * scale)));
        Prefs.Theme = r.Dark ? "dark" : "light";
        window.Themed();
        // clearing first leaves the fixture as the only child of Root, so the capture shows just
        // that screen.
        window.Root.Children.Clear();
        window.Root.Children.Add(Fixture.Screen(r.Screen));
        // settle time before capture: 45 s for `live-ask`, 9 s for other screens starting with
        // `live`, 1.8 s for the rest.
        await Task.Delay(r.Screen == "live-ask" ? 45000 : r.Screen.StartsWith("live") ? 9000 : 1800);
        await Save(window, r.Path);
    }

    public static async Task Save(MainWindow window, string path)
    {
        var root = window.Root;
        var scale = root.XamlRoot?.RasterizationScale ?? 1;
        // the bitmap holds physical pixels, so the DPI is written as 96 times scale (192 at scale
        // 2).
        var render = new RenderTargetBitmap();
        await render.RenderAsync(root);
        var pixels = await render.GetPixelsAsync();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            (uint)render.PixelWidth, (uint)render.PixelHeight, 96 * scale, 96 * scale, pixels.ToArray());
        await encoder.FlushAsync();
        // the encoder writes into memory; the stream is rewound to 0 before its whole length is
        // read out.
        var bytes = new byte[stream.Size];
        stream.Seek(0);
        await stream.AsStreamForRead().ReadExactlyAsync(bytes);
        await File.WriteAllBytesAsync(path, bytes);
    }

    /// <summary>
    /// depth-first walk yielding non-empty TextBlock texts in visual-tree order.
    /// </summary>
    static IEnumerable<string> Texts(DependencyObject o)
    {
        if (o is TextBlock { Text.Length: > 0 } t) yield return t.Text;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            foreach (var text in Texts(VisualTreeHelper.GetChild(o, i))) yield return text;
    }

    // a test asks by writing `<name>.request` in the directory that --snaps names; this renders window.Root into `<name>.png` and lists its
    // texts in `<name>.txt`. It runs inside the app, off a timer on the window's own dispatcher.
    public static void Watch(MainWindow window, string[] args)
    {
        var at = Array.IndexOf(args, "--snaps");
        if (at < 0 || at + 1 >= args.Length) return;
        var dir = args[at + 1];
        Directory.CreateDirectory(dir);
        snapTimer = window.DispatcherQueue.CreateTimer();
        snapTimer.Interval = TimeSpan.FromMilliseconds(300);
        // an async handler returns at its first await, so without this flag a slow save would let
        // the next 300 ms tick start a second pass over the same requests.
        var busy = false;
        snapTimer.Tick += async (_, _) =>
        {
            if (busy) return;
            busy = true;
            try { await Requests(window, dir); }
            catch (Exception ex) { Log.Error("snaps", ex); }
            busy = false;
        };
        snapTimer.Start();
    }

    static async Task Requests(MainWindow window, string dir)
    {
        foreach (var request in Directory.GetFiles(dir, "*.request"))
        {
            // `x.request` is answered by `x.png` plus `x.txt`, or by `x.png.error.txt`.
            var path = Path.ChangeExtension(request, ".png");
            try
            {
                // a window out of sight never renders, so the save would wait forever without a limit
                var save = Save(window, path);
                if (await Task.WhenAny(save, Task.Delay(8000)) != save) throw new TimeoutException("the window didn't render");
                // awaiting again rethrows the save's exception if it faulted.
                await save;
                var account = App.Account;
                // first line summarises account and router state, second joins at most 60 texts
                // with ` | `.
                await File.WriteAllTextAsync(Path.ChangeExtension(request, ".txt"),
                    $"{account.Phase}, loaded {account.Loaded}, {account.Projects.Count} projects, project {App.Router.Project?.Name ?? "none"}\n{string.Join(" | ", Texts(window.Root).Take(60))}\n");
            }
            catch (Exception ex) { await File.WriteAllTextAsync(path + ".error.txt", ex.ToString()); }
            // the request is deleted after success or failure alike, so each one is answered once.
            File.Delete(request);
        }
    }

    public record Request(string Path, int Width, int Height, bool Dark, string Screen);
}
