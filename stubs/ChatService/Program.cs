// Stand-in for the three services that ChatApp talks to, in one process: the session and data
// service (FSession, FObjectData), the chat management service (chat/...) and the Pusher relay
// (POST /apps/{appId}/events and the WebSocket /app/{key}). Its accounts, app token, records and
// chat requests come from chatdata.json; staff and channel histories are kept in memory while it
// runs. It listens where --urls says.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "chatdata.json")));
var staff = new List<StaffMember>();
var histories = new ConcurrentDictionary<string, List<HistoryEntry>>();
var subscribers = new ConcurrentDictionary<string, ConcurrentDictionary<WebSocket, bool>>();

var app = WebApplication.Create(args);
app.UseWebSockets();

app.MapPost("/FSession/login", (string username, JsonObject body) =>
{
    var account = data["accounts"].AsArray().FirstOrDefault(a => (string)a["userName"] == username && (string)a["password"] == (string)body["password"]);
    if (account == null)
    {
        return Results.Unauthorized();
    }
    var profile = account.DeepClone().AsObject();
    profile.Remove("password");
    return Results.Json(profile);
});

app.MapGet("/FSession/logout", () => Results.Ok());

app.MapPost("/FObjectData/query", (HttpRequest request, string fObjectID) =>
    request.Headers.Authorization == "Bearer " + (string)data["appToken"]
        ? Results.Json(data["objects"][fObjectID] ?? new JsonArray())
        : Results.Unauthorized());

app.MapPost("/chat/login", (StaffMember body) =>
{
    lock (staff)
    {
        var member = staff.Find(m => m.UserName == body.UserName);
        if (member == null)
        {
            member = new StaffMember { Id = staff.Count + 1, UserName = body.UserName, FullName = body.FullName };
            staff.Add(member);
        }
        member.IsOnline = true;
        return Results.Json(new { id = member.Id });
    }
});

app.MapPost("/chat/logout", (StaffMember body) =>
{
    lock (staff)
    {
        foreach (var member in staff.Where(m => m.UserName == body.UserName))
        {
            member.IsOnline = false;
        }
    }
    return Results.Ok();
});

app.MapGet("/chat/users", () =>
{
    lock (staff)
    {
        return Results.Json(staff.ToList());
    }
});

app.MapGet("/chat/requests", () => Results.Json(RequestsWithStatus("Bekliyor")));

app.MapGet("/chat/requests/old", () => Results.Json(RequestsWithStatus("Cevapsız")));

app.MapGet("/chat/messages/{channelName}", (string channelName) =>
{
    var history = histories.GetOrAdd(channelName, name => new List<HistoryEntry>());
    lock (history)
    {
        return Results.Json(history.ToList());
    }
});

app.MapPost("/apps/{appId}/events", (JsonObject body) =>
{
    string name = (string)body["name"], channel = (string)body["channel"], payload = (string)body["data"];
    if (name == "new_message")
    {
        var message = JsonNode.Parse(payload);
        var history = histories.GetOrAdd(channel, key => new List<HistoryEntry>());
        lock (history)
        {
            history.Add(new HistoryEntry((string)message["User"]?["Name"], (string)message["Message"], (string)message["Source"]));
        }
    }

    string text = JsonSerializer.Serialize(new { @event = name, channel = channel, data = payload });
    foreach (var socket in subscribers.GetOrAdd(channel, key => new()).Keys)
    {
        Send(socket, text);
    }
    return Results.Ok();
});

app.Map("/app/{key}", async (HttpContext context) =>
{
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    Send(socket, JsonSerializer.Serialize(new
    {
        @event = "pusher:connection_established",
        data = JsonSerializer.Serialize(new { socket_id = Guid.NewGuid().ToString() })
    }));

    var buffer = new byte[8192];
    try
    {
        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                break;
            }

            var message = JsonNode.Parse(buffer.AsSpan(0, result.Count));
            if ((string)message["event"] == "pusher:subscribe")
            {
                // Pusher demands an auth signature for private- and presence- channels; here any
                // channel name is subscribed without one.
                string channel = (string)message["data"]["channel"];
                subscribers.GetOrAdd(channel, key => new())[socket] = true;
                Send(socket, JsonSerializer.Serialize(new { @event = "pusher_internal:subscription_succeeded", channel = channel }));
            }
        }
    }
    catch (WebSocketException)
    {
    }
    finally
    {
        foreach (var channelSubscribers in subscribers.Values)
        {
            channelSubscribers.TryRemove(socket, out _);
        }
    }
});

app.Run();

IEnumerable<JsonNode> RequestsWithStatus(string chatStatus)
{
    return data["chatRequests"].AsArray().Where(r => (string)r["chatStatus"] == chatStatus);
}

// One socket takes one message at a time, from the relay and from its own handler alike.
void Send(WebSocket socket, string text)
{
    lock (socket)
    {
        socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
    }
}

class StaffMember
{
    public int Id { get; set; }
    public string UserName { get; set; }
    public string FullName { get; set; }
    public bool IsOnline { get; set; }
}

record HistoryEntry(string From, string Content, string Source);
