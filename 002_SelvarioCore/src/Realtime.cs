/*
 * Parses and joins realtime topics over a WebSocket, and keeps them joined. Channel registers one
 * Channel per topic. Subscribe goes through Join, which awaits the one shared connect task and
 * then pushes phx_join. Connect starts a lifetime-scoped heartbeat and a receive loop; the receive
 * loop hands each complete frame to Dispatch, which routes it by topic to a channel's handlers.
 * When the socket drops, the same loop reconnects with backoff and rejoins a snapshot of the
 * registered channels. Push serializes all sends through one semaphore, and the channels
 * dictionary is always read or changed under its own lock.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Selvario.Core;

// JSON numbers with no fractional part arrived as `2.0` and failed to
// deserialize into `int`. The same column was sometimes a decimal, so
// trusting the declared type is not enough.
public sealed class FlexibleInt : JsonConverter<int>
{
    /// <summary>
    /// String tokens are parsed as invariant doubles and rounded, so "3.7" gives 4; unparsable
    /// strings give 0. Math.Round defaults to banker's rounding, so 2.5 gives 2. A number such as
    /// 2.0 fails TryGetInt32 and comes back through GetDouble as 2.
    /// </summary>
    public override int Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
        => r.TokenType switch
        {
            JsonTokenType.String => double.TryParse(r.GetString(),
                CultureInfo.InvariantCulture, out var s) ? (int)Math.Round(s) : 0,
            JsonTokenType.Number => r.TryGetInt32(out var n) ? n : (int)Math.Round(r.GetDouble()),
            _ => SkipZero(ref r),
        };

    /// <summary>
    /// Skip moves the reader past a whole object or array, so the rest of the document still reads
    /// correctly after a null, bool or nested value becomes 0.
    /// </summary>
    private static int SkipZero(ref Utf8JsonReader r)
    {
        r.Skip();
        return 0;
    }

    public override void Write(Utf8JsonWriter w, int v, JsonSerializerOptions o) => w.WriteNumberValue(v);
}

/// <summary>
/// Realtime push over the Phoenix wire protocol.
///
/// The JS client exposed <c>channel.on("postgres_changes", {...})</c>.
/// There is no JS runtime here, so this speaks the protocol directly:
/// v1 JSON object frames with <c>join_ref, ref, topic, event, payload</c>,
/// a 25-second heartbeat, and reconnect-and-rejoin with backoff. Postgres
/// changes arrive under <c>event: "postgres_changes"</c> with
/// <c>payload.data.{table,type,record,old_record}</c>.
///
/// Token refresh goes through the same <see cref="Auth"/> singleton as the
/// data plane — an expired JWT does not drop a connection.
/// </summary>
public sealed class Realtime
{
    private readonly Config config;
    private readonly Auth auth;
    private readonly Dictionary<string, Channel> channels = [];
    private readonly SemaphoreSlim sending = new(1, 1);

    private ClientWebSocket? socket;
    private CancellationTokenSource? life;
    private Task? connecting;
    private int nextRef;

    public Realtime(Config config, Auth auth) { this.config = config; this.auth = auth; }

    /// <summary>Receives failures raised while dispatching an incoming message.</summary>
    public static Action<Exception>? Trouble { get; set; }

    /// <summary>
    /// A second call with the same name returns the existing channel, and that call's isPrivate is
    /// ignored.
    /// </summary>
    public Channel Channel(string name, bool isPrivate = false)
    {
        lock (channels)
        {
            var topic = "realtime:" + name;
            if (!channels.TryGetValue(topic, out var ch))
                channels[topic] = ch = new(this, topic, isPrivate);
            return ch;
        }
    }

    internal async Task Join(Selvario.Core.Channel ch)
    {
        // The connection must exist before the payload is built, so the join carries the token as
        // it is at send time.
        await EnsureConnected();
        var topic = ch.Topic;
        var payload = await ch.JoinPayload();
        await Push(topic, "phx_join", payload, ch.JoinRef);
    }

    internal async Task Leave(Selvario.Core.Channel ch)
    {
        // The topic is removed first, so Dispatch stops routing replies to it. If the socket is
        // not open, removal is the only effect.
        lock (channels) channels.Remove(ch.Topic);
        if (socket?.State == WebSocketState.Open)
            await Push(ch.Topic, "phx_leave", new JsonObject(), null);
    }

    /// <summary>
    /// Only channels whose join was acknowledged get the new token. Channels still waiting pick it
    /// up from the payload of their next join.
    /// </summary>
    public async Task TokenChanged()
    {
        var token = await auth.AccessToken();
        if (token is null || socket?.State != WebSocketState.Open) return;
        Selvario.Core.Channel[] all;
        lock (channels) all = [.. channels.Values];
        foreach (var ch in all.Where(c => c.Joined))
            await Push(ch.Topic, "access_token", new JsonObject { ["access_token"] = token }, null);
    }

    public void Disconnect()
    {
        // Cancelling the lifetime stops the heartbeat. It also makes the receive loop return
        // without reconnecting, and clearing the channels means nothing would be rejoined anyway.
        life?.Cancel();
        lock (channels) channels.Clear();
        socket?.Abort();
        socket = null;
        connecting = null;
    }

    private Task EnsureConnected()
    {
        // The lock makes concurrent callers share one Connect task instead of opening several
        // sockets.
        lock (this)
        {
            return connecting ??= Connect();
        }
    }

    private async Task Connect()
    {
        // A reconnect keeps the lifetime and its one heartbeat, so Disconnect still stops every
        // loop; only the first connect, or one after Disconnect, starts a new lifetime.
        if (life is null || life.IsCancellationRequested)
        {
            life = new();
            var beat = life.Token;
            _ = Task.Run(() => Heartbeat(beat), beat);
        }
        var token = life.Token;
        var ws = new ClientWebSocket();
        var url = config.SupabaseUrl.Replace("https://", "wss://").Replace("http://", "ws://")
            + "/realtime/v1/websocket?apikey=" + config.SupabaseKey + "&vsn=1.0.0";
        // On failure the new socket is disposed and the exception reaches every awaiter of the
        // shared task; socket keeps its previous value.
        try { await ws.ConnectAsync(new(url), token); }
        catch { ws.Dispose(); throw; }
        socket = ws;
        // Each socket gets its own receive loop, bound to the lifetime token, not to the socket.
        _ = Task.Run(() => Receive(ws, token), token);
    }

    private async Task Heartbeat(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // The continuation absorbs the cancellation exception, so cancelling ends the loop
            // through the checks rather than by throwing.
            await Task.Delay(TimeSpan.FromSeconds(25), token).ContinueWith(_ => { });
            if (token.IsCancellationRequested) return;
            // While the socket is down, Push returns at once, so heartbeats during a reconnect do
            // nothing.
            try { await Push("phoenix", "heartbeat", new JsonObject()); } catch { }
        }
    }

    private async Task Receive(ClientWebSocket ws, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                // A message larger than the 64 KiB buffer arrives as several reads and builds up
                // in the stream until EndOfMessage.
                var res = await ws.ReceiveAsync(buffer, token);
                if (res.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, res.Count);
                if (res.EndOfMessage)
                {
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    // The stream is reset but keeps its capacity for the next message.
                    message.SetLength(0);
                    // A message that fails to parse or dispatch is reported and skipped; the loop
                    // keeps reading.
                    try { Dispatch(JsonNode.Parse(text)); }
                    catch (Exception ex) { Trouble?.Invoke(ex); }
                }
            }
        }
        catch (Exception) when (!token.IsCancellationRequested) { }
        ws.Dispose();

        if (token.IsCancellationRequested) return;

        // Clearing the shared task makes the next EnsureConnected open a fresh socket.
        lock (this) connecting = null;
        Selvario.Core.Channel[] all;
        lock (channels) all = [.. channels.Values];
        // Channels stay unjoined until their rejoin is acknowledged, so TokenChanged skips them in
        // the meantime.
        foreach (var ch in all) ch.Joined = false;

        // Reconnect and rejoin, backing off to 30 s.
        var wait = 1;
        while (!token.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(wait), token).ContinueWith(_ => { });
            try
            {
                // A successful connect starts a new receive loop, and this one returns after the
                // rejoin.
                await EnsureConnected();
                foreach (var ch in all) await Join(ch);
                // Reconnected fires once every join has been sent, not once the replies arrive.
                foreach (var ch in all) ch.Reconnected?.Invoke();
                return;
            }
            catch { lock (this) connecting = null; wait = Math.Min(wait * 2, 30); }
        }
    }

    private void Dispatch(JsonNode? msg)
    {
        var topic = Json.Str(msg, "topic");
        var ev = Json.Str(msg, "event");
        var payload = msg?["payload"];
        // Frames with no topic, or for a topic not registered, are dropped. That includes replies
        // on the heartbeat's "phoenix" topic.
        if (topic is null) return;
        Selvario.Core.Channel? ch;
        lock (channels) channels.TryGetValue(topic, out ch);
        if (ch is null) return;

        switch (ev)
        {
            case "phx_reply" when Json.Str(payload, "status") == "ok":
                ch.Joined = true;
                break;
            case "postgres_changes" when (payload?["data"]) is { } data:
                // A missing table or type becomes "", which matches no binding. Missing records
                // become empty objects, so handlers never see null.
                ch.Deliver(Json.Str(data, "table") ?? "", new(
                    Json.Str(data, "type") ?? "",
                    data["record"] as JsonObject ?? new(),
                    data["old_record"] as JsonObject ?? new()));
                break;
            case "broadcast":
                // The application event name is nested inside the payload, alongside the
                // broadcast's own inner payload.
                ch.DeliverBroadcast(Json.Str(payload, "event") ?? "",
                    payload?["payload"] as JsonObject ?? new());
                break;
        }
    }

    internal async Task Push(string topic, string ev, JsonNode? payload, string? joinRef = null)
    {
        // The socket is read once, so a concurrent Disconnect cannot swap it mid-send. When it is
        // not open, the message is dropped without error.
        var ws = socket;
        if (ws?.State != WebSocketState.Open) return;
        var msg = new JsonObject
        {
            ["topic"] = topic,
            ["event"] = ev,
            ["payload"] = payload,
            ["ref"] = Interlocked.Increment(ref nextRef).ToString(),
        };
        if (joinRef is not null) msg["join_ref"] = joinRef;
        var bytes = Encoding.UTF8.GetBytes(msg.ToJsonString());
        // ClientWebSocket allows only one send in flight at a time, so the heartbeat, joins and
        // token pushes take turns here.
        await sending.WaitAsync();
        try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { sending.Release(); }
    }

    internal Task<string?> Token() => auth.AccessToken();
}

/// <summary>
/// Type carries the change kind from the payload, and the two records are never null.
/// </summary>
public sealed record Change(string Type, JsonObject Record, JsonObject OldRecord);

/// <summary>
/// One topic, with the same chained shape as the JS channel:
/// <c>OnChange(...).OnChange(...).Subscribe()</c>. A join carries every
/// registered binding in one <c>phx_join</c>, exactly as supabase-js does,
/// so there is one subscription per screen no matter how many tables it
/// listens to.
/// </summary>
public sealed class Channel
{
    private readonly Realtime realtime;
    private readonly bool isPrivate;
    internal string Topic { get; }
    /// <summary>
    /// This is eight hex characters, fixed for the channel's lifetime and reused on every rejoin.
    /// </summary>
    internal string JoinRef { get; } = Guid.NewGuid().ToString("N")[..8];
    internal bool Joined { get; set; }

    /// <summary>Called after the socket reconnects and this channel rejoins.
    /// Missed changes must be re-read or a dashboard sits silently stale.</summary>
    public Action? Reconnected { get; set; }

    /// <summary>
    /// Bindings added after Subscribe are still matched on delivery but are sent to the server only
    /// with a later join.
    /// </summary>
    private readonly List<(string Table, string? Filter, string Event, Action<Change> Handler)> changes = [];
    private readonly List<(string Event, Action<JsonObject> Handler)> broadcasts = [];

    internal Channel(Realtime realtime, string topic, bool isPrivate)
    {
        this.realtime = realtime;
        Topic = topic;
        this.isPrivate = isPrivate;
    }

    public Channel OnChange(string table, string? filter, Action<Change> handler, string ev = "*")
    {
        changes.Add((table, filter, ev, handler));
        return this;
    }

    public Channel OnBroadcast(string ev, Action<JsonObject> handler)
    {
        broadcasts.Add((ev, handler));
        return this;
    }

    public Task Subscribe() => realtime.Join(this);
    public Task Unsubscribe() => realtime.Leave(this);

    internal async Task<JsonObject> JoinPayload()
    {
        var bindings = new JsonArray();
        foreach (var b in changes)
        {
            // The schema is always "public". The filter is sent only when given and is applied by
            // the server, not by Deliver.
            var binding = new JsonObject { ["event"] = b.Event, ["schema"] = "public", ["table"] = b.Table };
            if (b.Filter is not null) binding["filter"] = b.Filter;
            bindings.Add(binding);
        }
        // Broadcast acknowledgements and echo of the channel's own broadcasts are both turned off.
        var payload = new JsonObject
        {
            ["config"] = new JsonObject
            {
                ["broadcast"] = new JsonObject { ["ack"] = false, ["self"] = false },
                ["presence"] = new JsonObject { ["key"] = "" },
                ["postgres_changes"] = bindings,
                ["private"] = isPrivate,
            },
        };
        var token = await realtime.Token();
        if (token is not null) payload["access_token"] = token;
        return payload;
    }

    internal void Deliver(string table, Change change)
    {
        // A binding with event "*" matches any change type on its table; otherwise the type must
        // match exactly.
        foreach (var b in changes)
            if (b.Table == table && (b.Event == "*" || b.Event == change.Type))
                b.Handler(change);
    }

    internal void DeliverBroadcast(string ev, JsonObject payload)
    {
        // Broadcast events match only by exact name, with no wildcard.
        foreach (var b in broadcasts)
            if (b.Event == ev) b.Handler(payload);
    }
}
