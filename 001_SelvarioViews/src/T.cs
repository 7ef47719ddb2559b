/*
 * Holds the app's colour and font tokens. Every brush comes from B, which caches one
 * SolidColorBrush per (colour, alpha) pair, so repeated reads return the same object. Theme-aware
 * tokens go through A, which picks the light or dark value from Dark at the moment of each read.
 * Faded derives translucent variants of existing brushes, and Token maps class-style names such as
 * "bg-st-red/40" onto those brushes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using Windows.UI;

namespace Selvario.Views;

// Design tokens: brushes for the light and dark themes, cached by colour and alpha.
public static class T
{
    static readonly Dictionary<(uint, double), SolidColorBrush> cache = [];
    /// <summary>
    /// Splits 0xRRGGBB into bytes and scales alpha from 0–1, truncating: 0x4B6400 at .12 gives R
    /// 0x4B, G 0x64, B 0x00, A 30 (0.12 × 255 = 30.6).
    /// </summary>
    static Color Hex(uint hex, double alpha = 1) => Color.FromArgb((byte)(alpha * 255), (byte)((hex >> 16) & 0xFF), (byte)((hex >> 8) & 0xFF), (byte)(hex & 0xFF));
    /// <summary>
    /// On a miss the new brush is stored, so later reads of the same colour and alpha share it.
    /// </summary>
    static SolidColorBrush B(uint hex, double alpha = 1)
        => cache.TryGetValue((hex, alpha), out var b) ? b : cache[(hex, alpha)] = new(Hex(hex, alpha));
    /// <summary>
    /// Dark is read on every call, so a brush fetched before Dark changes keeps the old theme's
    /// colour.
    /// </summary>
    static SolidColorBrush A(uint light, uint dark, double la = 1, double da = 1) => Dark ? B(dark, da) : B(light, la);

    public static bool Dark { get; set; }

    /// <summary>
    /// The accent is the same in both themes.
    /// </summary>
    public static SolidColorBrush Brand => B(0xD4FF3F);
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas");
    public static readonly FontFamily Sans = new("Segoe UI Variable Text, Segoe UI");
    public static readonly FontFamily Display = new("Segoe UI Variable Display, Segoe UI");
    /// <summary>
    /// Unlike the readonly fonts, each read of Serif or SerifItalic creates a new FontFamily.
    /// </summary>
    public static FontFamily Serif => new("ms-appx:///Assets/InstrumentSerif-Regular.ttf#Instrument Serif");
    public static FontFamily SerifItalic => new("ms-appx:///Assets/InstrumentSerif-Italic.ttf#Instrument Serif");
    public static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public static SolidColorBrush OnBrand => B(0x0A0A0A);              // ink on the accent button
    public static SolidColorBrush BrandText => A(0x4B6400, 0xD4FF3F);
    public static SolidColorBrush BrandSoft => A(0x96BE00, 0xD4FF3F, .12, .08);
    public static SolidColorBrush Bg => A(0xFFFFFF, 0x0B0B0D);
    public static SolidColorBrush Side => A(0xF7F7F5, 0x0F0F12);
    public static SolidColorBrush Panel => A(0xFFFFFF, 0x141417);
    public static SolidColorBrush Hover => A(0xEFEFEC, 0x1A1A1E);
    public static SolidColorBrush Active => A(0xE6E6E1, 0x232329);
    public static SolidColorBrush Line => A(0xE8E8E4, 0x1F1F24);
    public static SolidColorBrush LineStrong => A(0xD6D6D0, 0x2B2B31);
    public static SolidColorBrush Ink => A(0x111113, 0xEDEDEF);
    public static SolidColorBrush Text2 => A(0x55555D, 0xA9A9B1);
    public static SolidColorBrush Muted => A(0x6E6E76, 0x8B8B94);
    public static SolidColorBrush Blue => A(0x2F6FE0, 0x5B93F0);
    public static SolidColorBrush Red => A(0xD93D42, 0xE5484D);
    public static SolidColorBrush Violet => A(0x7E4FD9, 0x9C7AF0);
    public static SolidColorBrush Green => A(0x23874F, 0x3FAE6E);
    public static SolidColorBrush Amber => A(0x9A6516, 0xE0A21B);
    public static SolidColorBrush Teal => A(0x007A80, 0x16AAB0);
    public static SolidColorBrush Pink => A(0xC23C7E, 0xE06BA4);
    public static SolidColorBrush Clear => B(0xFFFFFF, 0);
    public static SolidColorBrush White => B(0xFFFFFF);

    /// <summary>
    /// The brush's own alpha is multiplied in: Faded(Red, .4) on an opaque Red gives .4 × 255 / 255
    /// = .4, alpha byte 102.
    /// </summary>
    public static SolidColorBrush Faded(SolidColorBrush b, double alpha)
        => B((uint)(b.Color.R << 16 | b.Color.G << 8 | b.Color.B), alpha * b.Color.A / 255);

    public static SolidColorBrush Token(string name)
    {
        // "bg-st-red/40" becomes "st-red/40", then ["st-red", "40"]; null is treated as empty.
        var p = (name ?? "").Replace("bg-", "").Split('/');
        // Empty or unknown names fall back to the brand accent.
        var b = p[0] switch
        {
            "st-blue" => Blue, "st-red" => Red, "st-violet" => Violet, "st-green" => Green,
            "st-amber" => Amber, "st-teal" => Teal, "st-pink" => Pink, _ => Brand
        };
        // A numeric suffix is a percentage of opacity; a missing or non-numeric one returns the
        // full brush.
        return p.Length > 1 && int.TryParse(p[1], out var a) ? Faded(b, a / 100.0) : b;
    }
}
