namespace Selvario;

/// <summary>Local settings, kept on disk per user.</summary>
public static class Prefs
{
    public static string? Get(string key) => throw new NotImplementedException();
    public static void Set(string key, string? value) => throw new NotImplementedException();
    /// <summary>"system", "light" or "dark".</summary>
    public static string Theme { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
}
