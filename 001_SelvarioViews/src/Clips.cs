/*
 * Puts a string on the system clipboard as plain text, logging the failure instead of throwing it
 * when the clipboard call fails.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Selvario.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace Selvario.Views;

/// <summary>Copies text to the clipboard.</summary>
public static class Clips
{
    public static void Copy(string text)
    {
        var p = new DataPackage();
        p.SetText(text);
        // A failing clipboard call is logged and swallowed, so Copy always returns normally and
        // the text is simply not copied.
        try
        {
            Clipboard.SetContent(p);
        }
        catch (Exception ex)
        {
            Log.Error("copying", ex);
        }
    }
}
