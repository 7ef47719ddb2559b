using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace Selvario.Views;

/// <summary>The project's own administration, reached from its sidebar and the
/// workspace's project list.</summary>
public static class ProjectSheets
{
    public static void Connectors(ProjectView host)
    {
        // Loading starts before the sheet opens, so the list can arrive while it's showing.
        host.Model.Connectors.Start();
        new ConnectorsSheet(host).Open(680);
    }

    /// <summary>A connector kind's logo, loaded once and shared — a sheet lists the
    /// same few kinds over and over, so reading the file each time wasted both.</summary>
    private static readonly Dictionary<string, SvgImageSource> logos = [];

    /// <summary>An MCP connector's 32x32 tile: the brand's own mark where we ship
    /// one, and mcp.svg — the generic plug — where we don't.  No hand-drawn letter
    /// tiles: a tile that only looks personal is still a tile we made up.</summary>
    public static FrameworkElement ToolTile(string brand, double size = 32)
    {
        // Cached by brand name, so every later tile for that brand shares one source, even while
        // it is still loading.
        if (!logos.TryGetValue(brand, out var src))
        {
            // Not every brand has a mark, so look rather than assume, and fall back
            // to the generic plug.
            logos[brand] = src = new();
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Brands", brand + ".svg");
            // Not awaited: the tile shows right away and the mark fills in once it has loaded; a
            // failure is only logged and leaves the tile blank.
            _ = LoadLogo(src, File.Exists(path) ? path : Path.Combine(AppContext.BaseDirectory, "Assets", "Brands", "mcp.svg"));
        }
        return Ui.H(Ui.W(Ui.Box(Ui.CenterV(Ui.CenterH(new Image { Source = src, Width = size * .56, Height = size * .56, Stretch = Stretch.Uniform })),
            T.White, size * .25, new SolidColorBrush(Windows.UI.Color.FromArgb(26, 0, 0, 0)), 1), size), size);
    }

    /// <summary>SetSourceAsync raises on a document it can't read, and without a
    /// handler that's an unobserved faulted Task — caught by nothing, a hard crash in
    /// release — so the read is guarded rather than trusted.</summary>
    private static async Task LoadLogo(SvgImageSource s, string path)
    {
        // The stream is disposed only after the await, once the image has finished reading it.
        try { using var fs = File.OpenRead(path); _ = await s.SetSourceAsync(fs.AsRandomAccessStream()); }
        catch (Exception ex) { Log.Error("loading " + path, ex); }
    }

    public static void Members(ProjectView host) => Sheets.ProjectMembers(host.Model.Project);

    public static void Settings(ProjectView host) => Sheets.ProjectSettings(host.Model.Project);

    private static void Placeholder(string title)
        => Sheet.Show(s => Sheet.Frame(s, title, null, Ui.Text("Not built yet.", 13, T.Muted),
            Buttons.Quiet("Close", s.Close)), 480);
}
