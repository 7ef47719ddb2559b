/*
 * Shows a PDF from a file path as a scrolling column of page images. The work starts on Loaded:
 * the file is opened, then at most 200 pages are each rendered into an in-memory stream, decoded
 * into a bitmap and appended in order. Any exception stops the loop and appends a message below
 * whatever pages were already drawn.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;

namespace Selvario.Views;

/// <summary>
/// Every page of a PDF, drawn to bitmaps once the control is loaded. Rendering is bounded
/// (200 pages, 900 pixels wide).
/// </summary>
internal sealed class PdfPages : UserControl
{
    private readonly StackPanel pages = new() { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center };

    public PdfPages(string path)
    {
        Content = Ui.Box(Ui.Scroll(Ui.Margin<StackPanel>(pages, 24, 24, 24, 24)), T.Side, 0, null, 1);
        Loaded += async (_, _) =>
        {
            // Loaded can fire again when the control re-enters a tree; pages already present mean
            // the work is done.
            if (pages.Children.Count > 0) return;
            try
            {
                var file = await StorageFile.GetFileFromPathAsync(path);
                var document = await PdfDocument.LoadFromFileAsync(file);
                var scale = XamlRoot?.RasterizationScale ?? 1;  // null until the control is in a tree
                // The counter is unsigned to match PageCount.
                for (var i = 0u; i < document.PageCount && i < 200; i++)
                    using (var page = document.GetPage(i))
                    using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
                    {
                        // A 612-wide page keeps 612 and, at scale 1.5, renders 918 pixels; a
                        // 1200-wide page is capped to 900 and at scale 2 renders 1800. The image
                        // keeps the capped width, so the bitmap fills it at display density.
                        var width = Math.Min(900d, page.Size.Width);
                        await page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = (uint)(width * scale) });
                        var image = new BitmapImage();
                        await image.SetSourceAsync(stream);
                        pages.Children.Add(Ui.Box(new Microsoft.UI.Xaml.Controls.Image { Source = image, Width = width }, T.White, 2, T.Line, 1));
                    }
            }
            catch (Exception e)
            {
                pages.Children.Add(Ui.Text($"Couldn't show this PDF: {e.Message}", 13, T.Muted));
            }
        };
    }
}
