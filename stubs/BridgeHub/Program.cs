// Stand-in for the cloud bridge: a SignalR 2 (ASP.NET SignalR) hub "NotificationHub" over the
// WebSocket transport, served on 127.0.0.1 only. It takes the client's negotiate, connect, start
// and abort requests and its handshake; a test asks it, through /control, to call the client's
// handlers and reads what the client sent back. It also stands in for the vendor's receivers
// service (POST /receivers/{id}), which gives each camera its remote input and outputs.
//   dotnet BridgeHub.dll --urls http://127.0.0.1:PORT
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
app.UseWebSockets();

var sockets = new ConcurrentDictionary<string, WebSocket>();
var handshakes = new ConcurrentQueue<string>();
var received = new ConcurrentQueue<JsonNode>();
int messageId = 0;

// One message at a time on a socket.
void Send(WebSocket socket, string text)
{
    lock (socket)
    {
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
    }
}

async Task<string> Receive(WebSocket socket)
{
    var buffer = new byte[64 * 1024];
    using var message = new MemoryStream();
    WebSocketReceiveResult result;
    do
    {
        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close)
            return null;
        message.Write(buffer, 0, result.Count);
    } while (!result.EndOfMessage);
    return Encoding.UTF8.GetString(message.ToArray());
}

// Connection management: the client's protocol version is given back; keep-alive every 5 s.
app.MapGet("/signalr/negotiate", (HttpRequest request) =>
{
    handshakes.Enqueue(request.Query["handshake"]);
    string id = Guid.NewGuid().ToString();
    return Results.Json(new Dictionary<string, object>
    {
        ["Url"] = "/signalr",
        ["ConnectionToken"] = id,
        ["ConnectionId"] = id,
        ["KeepAliveTimeout"] = 20.0,
        ["DisconnectTimeout"] = 5.0,
        ["ConnectionTimeout"] = 110.0,
        ["TryWebSockets"] = true,
        ["ProtocolVersion"] = request.Query["clientProtocol"].ToString(),
        ["TransportConnectTimeout"] = 5.0,
        ["LongPollDelay"] = 0.0
    }, (JsonSerializerOptions)null);
});

app.Map("/signalr/start", () => Results.Text("{\"Response\":\"started\"}", "application/json"));
app.Map("/signalr/abort", (HttpRequest request) =>
{
    // The client stops: its socket is closed.
    if (sockets.TryRemove(request.Query["connectionToken"].ToString(), out WebSocket socket))
        socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    return Results.Ok();
});

async Task Connect(HttpContext context)
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    string id = context.Request.Query["connectionToken"];
    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    sockets[id] = socket;
    Send(socket, "{\"C\":\"s-0,0\",\"S\":1,\"M\":[]}");
    using var keepAlive = new Timer(_ => { try { Send(socket, "{}"); } catch (Exception) { } }, null, 5000, 5000);
    try
    {
        string text;
        while ((text = await Receive(socket)) != null)
        {
            // A hub invocation of the client: kept, and answered with its id.
            JsonNode invocation = JsonNode.Parse(text);
            if (invocation?["M"] == null)
                continue;
            received.Enqueue(invocation);
            Send(socket, "{\"I\":\"" + invocation["I"] + "\"}");
        }
    }
    catch (WebSocketException)
    {
    }
    finally
    {
        sockets.TryRemove(id, out _);
    }
}

app.Map("/signalr/connect", Connect);

// The test's side: call a client handler on every connection, read what came back.
app.MapPost("/control/call/{method}", async (string method, HttpRequest request) =>
{
    JsonNode argument = await JsonNode.ParseAsync(request.Body);
    string message = new JsonObject
    {
        ["C"] = "s-" + Interlocked.Increment(ref messageId),
        ["M"] = new JsonArray(new JsonObject { ["H"] = "NotificationHub", ["M"] = method, ["A"] = new JsonArray(argument) })
    }.ToJsonString();
    foreach (WebSocket socket in sockets.Values)
        Send(socket, message);
    return Results.Ok(sockets.Count);
});

app.MapGet("/control/received", () => Results.Text(new JsonArray(received.Select(r => r.DeepClone()).ToArray()).ToJsonString(), "application/json"));
app.MapGet("/control/handshakes", () => Results.Json(handshakes.ToArray()));
app.MapGet("/control/connections", () => Results.Json(sockets.Count));

// The receivers service: the salt is MD5 (upper-case hex) of the id, the sum of its ASCII bytes,
// the password and "&=?"; each camera id in the body gets an RTMP input and an https_mp4 output.
// The input's host, "hub", doesn't resolve here, so the program pushes no live view to it.
app.MapPost("/receivers/{id}", async (string id, HttpRequest request) =>
{
    string password = request.Query["password"];
    string salt = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(id + Encoding.ASCII.GetBytes(id).Sum(b => (long)b) + password + "&=?")));
    if (salt != request.Query["salt"])
        return Results.StatusCode(403);
    long[] cameraIds = await JsonSerializer.DeserializeAsync<long[]>(request.Body);
    return Results.Json(cameraIds.Select(cameraId => new
    {
        name = id + "_" + cameraId,
        cameraId,
        input = "rtmp://hub/live/" + id + "_" + cameraId,
        output = new[] { new { key = "https_mp4", value = "https://127.0.0.1/live/" + id + "_" + cameraId + ".mp4" } }
    }));
});

app.Run();
