/*
 * Lets the user pick a photo, turns it into a 256x256 PNG and hands it on for storage. Set drives
 * the flow. Pick shows a file picker bound to the app window and returns the raw bytes, or null on
 * cancel. Set then passes those bytes to People.SetImage, with SquarePng as the converter, and
 * reloads App.Account afterwards. SquarePng decodes, scales, centres the pixels on a transparent
 * canvas and re-encodes them, returning null on any failure.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using Selvario.Core;
using Buffer = System.Buffer;

namespace Selvario.Views;

/// <summary>Photo picking and square PNG images for icons.</summary>
public static class Images
{
    public static async Task<byte[]> Pick()
    {
        var p = new FileOpenPicker { ViewMode = PickerViewMode.Thumbnail, SuggestedStartLocation = PickerLocationId.PicturesLibrary };
        foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".webp" }) p.FileTypeFilter.Add(ext);
        // A picker in a desktop app needs an owner window handle; without this call, showing the
        // picker fails.
        InitializeWithWindow.Initialize(p, WindowNative.GetWindowHandle(App.Window));
        var f = await p.PickSingleFileAsync();
        // A null file means the user cancelled, and that null is passed on to the caller.
        return f is null ? null : await File.ReadAllBytesAsync(f.Path);
    }

    /// <summary>Scaled to its bounding 256x256 square, then a PNG (kept transparent).</summary>
    public static async Task<byte[]> SquarePng(byte[] data, bool fill)
    {
        try
        {
            using var src = new InMemoryRandomAccessStream();
            await src.WriteAsync(data.AsBuffer());
            // The stream is rewound after writing so the decoder reads from the first byte.
            src.Seek(0);
            var dec = await BitmapDecoder.CreateAsync(src);

            var w = (double)dec.PixelWidth;
            var h = (double)dec.PixelHeight;
            // When fill is true, the larger ratio is used: the shorter side becomes 256 and the
            // overflow is cropped. Otherwise the image fits inside the square. For 512x256, fill
            // gives scale 1 (512x256, centre columns kept), while fit gives 0.5 (256x128 with
            // transparent bands above and below).
            double scale = fill ? Math.Max(256 / w, 256 / h) : Math.Min(256 / w, 256 / h);
            // The floor of 1 keeps thin images from rounding to zero. For example, 1000x1 fitted
            // has scale 0.256, so its height rounds to 0 and is raised to 1.
            var tw = (uint)Math.Max(1, Math.Round(w * scale));
            var th = (uint)Math.Max(1, Math.Round(h * scale));

            var t = new BitmapTransform { ScaledWidth = tw, ScaledHeight = th, InterpolationMode = BitmapInterpolationMode.Fant };
            var px = ((await dec.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                            t, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage))
                        .DetachPixelData());
            // The provider has already rotated the pixels, so width and height may be swapped.
            var swapped = dec.OrientedPixelWidth != dec.PixelWidth;
            var cw = (int)(swapped ? th : tw);
            var ch = (int)(swapped ? tw : th);
            // A pixel buffer whose length differs from width times height times four bytes is
            // rejected before any copying.
            if (px.Length != cw * ch * 4) return null;

            var big = new byte[256 * 256 * 4];                       // transparent
            // The offsets are negative when the scaled image exceeds 256. For example, cw 512
            // gives ox -128, x0 128 and x1 384, so the middle 256 columns are copied.
            int ox = (256 - cw) / 2, oy = (256 - ch) / 2;
            int x0 = Math.Max(0, -ox), x1 = Math.Min(cw, 256 - ox);
            for (var y = 0; y < ch; y++)
            {
                int by = y + oy;
                // Rows that land outside the canvas are skipped, which crops the image vertically.
                if (by < 0 || by >= 256 || x1 <= x0) continue;
                Buffer.BlockCopy(px, (y * cw + x0) * 4, big, (by * 256 + x0 + ox) * 4, (x1 - x0) * 4);
            }

            using var ms = new InMemoryRandomAccessStream();
            var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, ms);
            // The same Bgra8 premultiplied layout as the decoded pixels is used, so the canvas
            // bytes need no conversion.
            enc.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, 256, 256, 96, 96, big);
            await enc.FlushAsync();

            var r = new byte[ms.Size];
            ms.Seek(0);
            await ms.AsStreamForRead().ReadExactlyAsync(r);
            return r;
        }
        catch (Exception ex)
        {
            // Any decode or encode failure is logged and reported to the caller as null.
            Log.Error("reading an image", ex);
            return null;
        }
    }

    /// <summary>
    /// Returns false only when the picker is cancelled. The account is reloaded only after SetImage
    /// completes.
    /// </summary>
    public static async Task<bool> Set(ImageKind kind, string id, string previous)
    {
        var data = await Pick();
        if (data is null) return false;
        await People.SetImage(kind, id, data, previous, SquarePng);
        await App.Account.Load();
        return true;
    }
}
