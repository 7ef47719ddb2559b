// Stand-in for the hosted backend: realtime (/realtime/v1/websocket), Phoenix v1 JSON frames.
// Channels join with postgres_changes bindings; every database write is sent to the bindings it
// matches, and the site's stand-ins send broadcasts on a topic.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Selvario.Stub;

/// <summary>
/// Keeps each open websocket together with the topics it has joined. The receive loop parses every
/// complete text frame and answers heartbeat, join and leave with a phx_reply. Broadcast and
/// OnChange queue frames on each socket that matches. A join replaces any earlier bindings on that
/// topic, and binding ids count up across all sockets.
/// </summary>
public sealed class Realtime
{
	sealed record Binding(int Id, string Event, string Schema, string Table, string? Filter);

	sealed class Joined(string topic, List<Binding> bindings)
	{
		public string Topic { get; } = topic;
		public List<Binding> Bindings { get; } = bindings;
	}

	/// <summary>One client connection. Frames leave through one queue drained by one sender, which is
	/// the socket's send lock: two frames are never written at the same time.</summary>
	sealed class Socket(WebSocket ws)
	{
		public WebSocket Ws { get; } = ws;
		public System.Threading.Channels.Channel<string> Out { get; } = System.Threading.Channels.Channel.CreateUnbounded<string>();
		public Dictionary<string, Joined> Topics { get; } = [];
		public void Send(JsonObject frame) => Out.Writer.TryWrite(frame.ToJsonString(Http.Out));
	}

	readonly ConcurrentDictionary<Socket, byte> sockets = new();
	int nextBinding;

	public void Map(WebApplication app) => app.Map("/realtime/v1/websocket", async (HttpContext ctx) =>
	{
		if (!ctx.WebSockets.IsWebSocketRequest) return Http.Json(new JsonObject { ["message"] = "Expected a websocket." }, 400);
		using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
		using var life = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
		await Run(new Socket(ws), life.Token);
		return Results.Empty;
	});

	async Task Run(Socket s, CancellationToken stop)
	{
		sockets[s] = 0;
		var sender = Task.Run(async () =>
		{
			try
			{
				await foreach (var text in s.Out.Reader.ReadAllAsync(stop))
					await s.Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, stop);
			}
			catch { }
		});
		var buffer = new byte[64 * 1024];
		var msg = new MemoryStream();
		try
		{
			while (s.Ws.State == WebSocketState.Open && !stop.IsCancellationRequested)
			{
				var r = await s.Ws.ReceiveAsync(buffer, stop);
				if (r.MessageType == WebSocketMessageType.Close) break;
				msg.Write(buffer, 0, r.Count);
				if (!r.EndOfMessage) continue;
				var text = Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length);
				msg.SetLength(0);
				try { Handle(s, JsonNode.Parse(text) as JsonObject); } catch { /* a bad frame is dropped */ }
			}
		}
		catch { }
		sockets.TryRemove(s, out _);
		s.Out.Writer.TryComplete();
		await sender;
		try
		{
			if (s.Ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
				await s.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(1));
		}
		catch { }
	}

	static JsonObject Reply(JsonObject msg, JsonObject response, string status = "ok") => new()
	{
		["topic"] = msg["topic"]?.DeepClone(), ["event"] = "phx_reply",
		["payload"] = new JsonObject { ["status"] = status, ["response"] = response },
		["ref"] = msg["ref"]?.DeepClone(), ["join_ref"] = msg["join_ref"]?.DeepClone(),
	};

	void Handle(Socket s, JsonObject? msg)
	{
		if (msg is null) return;
		var topic = Pg.Text(msg["topic"]) ?? "";
		var payload = msg["payload"] as JsonObject ?? [];
		// A broadcast event sent by a client is ignored in this stub, unlike the hosted service,
		// which relays it to the topic's other subscribers.
		switch (Pg.Text(msg["event"]))
		{
			case "heartbeat":
				s.Send(Reply(msg, []));
				break;
			case "phx_join":
				var bindings = new List<Binding>();
				foreach (var b in payload["config"]?["postgres_changes"] as JsonArray ?? [])
					bindings.Add(new(Interlocked.Increment(ref nextBinding), Pg.Text(b?["event"]) ?? "*",
						Pg.Text(b?["schema"]) ?? "public", Pg.Text(b?["table"]) ?? "*", Pg.Text(b?["filter"])));
				lock (s.Topics) s.Topics[topic] = new Joined(topic, bindings);
				var described = new JsonArray();
				foreach (var b in bindings)
				{
					var o = new JsonObject { ["id"] = b.Id, ["event"] = b.Event, ["schema"] = b.Schema, ["table"] = b.Table };
					if (b.Filter is not null) o["filter"] = b.Filter;
					described.Add(o);
				}
				s.Send(Reply(msg, new JsonObject { ["postgres_changes"] = described }));
				break;
			case "phx_leave":
				lock (s.Topics) s.Topics.Remove(topic);
				s.Send(Reply(msg, []));
				break;
		}
	}

	/// <summary>Sends a broadcast to every socket joined on the topic (given with or without "realtime:").</summary>
	public void Broadcast(string topic, string ev, JsonObject payload)
	{
		if (!topic.StartsWith("realtime:")) topic = "realtime:" + topic;
		var frame = new JsonObject
		{
			["topic"] = topic, ["event"] = "broadcast", ["ref"] = null,
			["payload"] = new JsonObject { ["type"] = "broadcast", ["event"] = ev, ["payload"] = payload },
		};
		foreach (var s in sockets.Keys)
			lock (s.Topics) if (s.Topics.ContainsKey(topic)) s.Send((JsonObject)frame.DeepClone());
	}

	/// <summary>Sends a database write to every channel with a binding it matches.</summary>
	public void OnChange(Change c)
	{
		var row = c.Type == "DELETE" ? c.Old : c.Record;
		var at = Store.Now();
		foreach (var s in sockets.Keys)
			lock (s.Topics)
				foreach (var j in s.Topics.Values)
				{
					var ids = j.Bindings.Where(b => Matches(b, c, row)).Select(b => (JsonNode)b.Id).ToArray();
					if (ids.Length == 0) continue;
					s.Send(new JsonObject
					{
						["topic"] = j.Topic, ["event"] = "postgres_changes", ["ref"] = null,
						["payload"] = new JsonObject
						{
							["data"] = new JsonObject
							{
								["table"] = c.Table, ["type"] = c.Type, ["schema"] = "public", ["commit_timestamp"] = at,
								["record"] = c.Record?.DeepClone() ?? new JsonObject(), ["old_record"] = c.Old?.DeepClone() ?? new JsonObject(),
							},
							["ids"] = new JsonArray(ids),
						},
					});
				}
	}

	static bool Matches(Binding b, Change c, JsonObject? row)
	{
		if (b.Schema is not ("public" or "*") || (b.Table != "*" && b.Table != c.Table)) return false;
		if (b.Event != "*" && !string.Equals(b.Event, c.Type, StringComparison.OrdinalIgnoreCase)) return false;
		if (string.IsNullOrEmpty(b.Filter)) return true;
		var eq = b.Filter.IndexOf('=');
		if (eq < 0 || row is null) return false;
		try { return Pg.Test(row[b.Filter[..eq]], b.Filter[(eq + 1)..]); }
		catch { return false; }
	}
}
