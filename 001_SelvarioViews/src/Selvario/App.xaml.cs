using Microsoft.UI.Xaml;

namespace Selvario;

public partial class App : Application
{
    public static MainWindow Window { get; private set; } = null!;

    public static Core.Account Account { get; } = new();
    public static Router Router { get; } = new();

    public App()
    {
        InitializeComponent();
        // Capture through Log and keep the window alive.
        UnhandledException += (_, e) => { Log.Error("unhandled", e.Exception); e.Handled = true; };
        // Marking the exception observed keeps a faulted, unawaited task from being escalated
        // further.
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Error("unobserved task", e.Exception); e.SetObserved(); };
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Snap runs use an in-memory session and never touch the stored sign-in.
        var shots = Shot.Parse(Environment.GetCommandLineArgs());
        // Snap runs keep their log beside the first snap; otherwise Log's default location applies.
        var localJson = System.IO.Path.Combine(AppContext.BaseDirectory, "Local.json");
        if (shots is { Count: > 0 })
            Log.FilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(shots[0].Path))!, "app.log");
        Core.Realtime.Trouble = e => Log.Error("realtime", e);
        if (Environment.GetCommandLineArgs().Contains("--snaps"))
            Core.Account.Trace = s => Log.Error("account: " + s, null);
        var config = Core.Config.Load(localJson);
        // A non-null but empty list still selects the memory store, while the log moves only when
        // there is at least one snap.
        Core.ISessionStore store = shots is not null ? new Core.MemoryStore() : new ProtectedStore();
        Core.Backend.Start(config, store);
        Window = new MainWindow();
        Window.Activate();
        if (shots is not null)
        {
            // Returning here skips Shell.Start and the account watch, so a snap run never starts
            // them.
            await Shot.Run(Window, shots);
            return;
        }
        Shell.Start();
        Shot.Watch(Window, Environment.GetCommandLineArgs());
        // The app's scheme opens the app; a link it was started with (the app's own or the site's,
        // not any other argument) goes to the router.
        try { Microsoft.Windows.AppLifecycle.ActivationRegistrationManager.RegisterForProtocolActivation("selvario", "", "Selvario", ""); }
        catch (Exception e) { Log.Error("scheme", e); }
        var link = Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().GetActivatedEventArgs().Data is Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs p ? p.Uri
            : Environment.GetCommandLineArgs().Skip(1).Select(a => Uri.TryCreate(a, UriKind.Absolute, out var u) ? u : null).FirstOrDefault(u => u?.Scheme == "selvario" || u?.Host == Core.Backend.Site.Url().Host);
        if (link is not null)
        {
            // Opened once the account is loaded, so a project link finds its project.
            void Opened() { if (!Account.Loaded) return; Account.Changed -= Opened; Router.Open(link); }
            Account.Changed += Opened;
        }
        await Account.Watch();
    }
}

public static class Log
{
    public static string FilePath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvario", "app.log");

    /// <summary>A throw inside a handler is otherwise entirely uncaught — this preserves what happened.</summary>
    public static void Error(string what, Exception? e)
    {
        // Every failure is swallowed because this runs inside the crash handlers, and a throw here
        // would escape them.
        try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.AppendAllText(FilePath, $"{DateTime.Now:O} {what}: {e}\n\n"); }
        catch { }
    }
}

/// <summary>The session at rest, sealed with DPAPI for the current user.</summary>
internal sealed class ProtectedStore : Core.ISessionStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Selvario", "session.bin");

    public string? Load()
    {
        // Any read or decrypt failure, such as a damaged file or one sealed by another user,
        // yields null, which callers see the same as having no stored session.
        try { return File.Exists(FilePath) ? System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)) : null; }
        catch { return null; }
    }

    public void Save(string? json)
    {
        // A null session means sign-out, so the file is removed. A failed delete is ignored, and
        // an existing file is left in place.
        if (json is null) { try { File.Delete(FilePath); } catch { } return; }
        // Creates the folder first because WriteAllBytes does not create missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllBytes(FilePath, System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(json), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }
}
