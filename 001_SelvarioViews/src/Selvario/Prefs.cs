using System.Text.Json;

namespace Selvario;

/// <summary>Local settings, kept on disk per user.</summary>
public static class Prefs
{
    /// <summary>One small JSON object of strings, under the user's local application data.</summary>
    static readonly string file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvario", "prefs.json");
    static Dictionary<string, string>? values;

    /// <summary>Read once, on first use; a missing or unreadable file starts empty.</summary>
    static Dictionary<string, string> Values => values ??= Read();

    static Dictionary<string, string> Read()
    {
        try { return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? [] : []; }
        catch (Exception e) { Log.Error("reading settings", e); return []; }
    }

    public static string? Get(string key) => Values.GetValueOrDefault(key);

    /// <summary>A null value removes the key; every change is written straight away.</summary>
    public static void Set(string key, string? value)
    {
        if (value is null) Values.Remove(key); else Values[key] = value;
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(Values));
        }
        catch (Exception e) { Log.Error("saving settings", e); }
    }

    /// <summary>"system", "light" or "dark".</summary>
    public static string Theme { get => Get("theme") switch { "light" => "light", "dark" => "dark", _ => "system" }; set => Set("theme", value); }
}
