using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace Selvario.Jobs.Tests;

/// Every job test shares one stand-in and one Backend.Start, so they all sit in this collection
/// and run one after another.
[CollectionDefinition("stand-in")]
public sealed class StandIn : ICollectionFixture<Stand>;

/// The stand-in backend (stubs/Backend) on a loopback port, Core started against it once, a
/// workspace, and Ada signed in. Core runs on one "UI" thread as in the app: realtime handlers
/// are posted to it, so they never race the test's own calls.
public sealed class Stand : IAsyncLifetime
{
    public const string Ada = "5e1a0000-0000-4000-8000-000000000001";
    public const string Grace = "5e1a0000-0000-4000-8000-000000000002";
    public const string Linus = "5e1a0000-0000-4000-8000-000000000003";

    readonly Ui ui = new();
    WebApplication app = null!;
    public string Url { get; private set; } = "";
    public MemoryStore Store { get; } = new();
    public Account Account { get; private set; } = null!;
    public string Workspace { get; private set; } = "";

    public async Task InitializeAsync()
    {
        app = Selvario.Stub.StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        Url = app.Urls.First();
        Observable.Main = ui;
        await ui.Run(async () =>
        {
            Backend.Start(new Config(Url, "anon-key", Url), Store);
            Account = new Account();
            await Account.Watch();
            await SignIn("ada@acme.test", "ada-password");
            Workspace = await Writes.CreateWorkspace("Acme", false);
            await Account.Load();
        });
    }

    public async Task DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    /// Runs a test body on the UI thread; anything a handler threw there fails the test.
    public async Task Run(Func<Task> body)
    {
        ui.Faults.Clear();
        await ui.Run(body);
        if (!ui.Faults.IsEmpty) throw new AggregateException(ui.Faults);
    }

    /// Signs in through the account, as the sign-in screen does, and waits for its load.
    public async Task SignIn(string email, string password)
    {
        await Account.SignIn(email, password);
        await Until(() => Account.Loaded && !Account.Loading);
    }

    /// A fresh project in the workspace with Grace on it as tech lead, as the account lists it.
    public async Task<Project> NewProject(string seed = "starter")
    {
        var id = await Writes.CreateProject("Walking group app", "Walks for people nearby", seed,
            [new(Grace, ["tech-lead"], false)], Workspace);
        await Account.Load();
        return Account.Projects.Single(p => p.Id == id);
    }

    /// A fresh project opened as a window opens it, returned once its channel carries changes.
    public async Task<ProjectModel> Open(string seed = "starter")
    {
        var project = await NewProject(seed);
        var model = new ProjectModel(project, Account.MeId, Account.Me!.Short, Account.Me.Name);
        await model.Start();
        await Settle(model);
        return model;
    }

    /// Waits until the echoes of the writes so far have reached the model, as they have by a
    /// person's next move: the echo of this probe comes after all of theirs on the one socket.
    /// (An echo that lands after a newer local change puts the older row back until its own
    /// echo follows; a step that reads that row in between would build on the old one.)
    public async Task Settle(ProjectModel model)
    {
        var mark = Random.Shared.Next(1_000, 1_000_000);
        await Until(() => model.Unread == mark, () => Backend.Db.From("chat_reads")
            .Upsert(new { project_id = model.Project.Id, user_id = Account.MeId, unread = mark }, "project_id,user_id"));
    }

    /// Another device, signed in on its own and speaking plain HTTP.
    public async Task<HttpClient> Client(string email, string password)
    {
        var http = new HttpClient { BaseAddress = new(Url + "/") };
        http.DefaultRequestHeaders.Add("apikey", "anon-key");
        var res = await http.PostAsJsonAsync("auth/v1/token?grant_type=password", new { email, password });
        var session = await res.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>();
        http.DefaultRequestHeaders.Authorization = new("Bearer", session!["access_token"]!.GetValue<string>());
        return http;
    }

    /// Waits up to 5 s for a condition, doing <paramref name="again"/> every half second meanwhile.
    public static async Task Until(Func<bool> ok, Func<Task>? again = null,
        [CallerArgumentExpression(nameof(ok))] string what = "")
    {
        var end = DateTime.UtcNow.AddSeconds(5);
        for (var i = 0; !ok(); i++)
        {
            if (DateTime.UtcNow > end) Assert.Fail("Timed out waiting for " + what);
            if (again is not null && i % 25 == 0) await again();
            await Task.Delay(20);
        }
    }

    public static string TempFile(string name, byte[] data)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("selvario-jobs").FullName, name);
        File.WriteAllBytes(path, data);
        return path;
    }
}

/// One thread that runs posted work in order: the app's UI thread.
sealed class Ui : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback Work, object? State)> queue = new();
    public ConcurrentQueue<Exception> Faults { get; } = new();

    public Ui() => new Thread(() =>
    {
        SetSynchronizationContext(this);
        foreach (var (work, state) in queue.GetConsumingEnumerable())
            try { work(state); } catch (Exception e) { Faults.Enqueue(e); }
    }) { IsBackground = true, Name = "ui" }.Start();

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));
    public override void Send(SendOrPostCallback d, object? state) => throw new NotSupportedException();
    public override SynchronizationContext CreateCopy() => this;

    public Task Run(Func<Task> body)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async _ =>
        {
            try { await body(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task;
    }
}
