// Stand-in for the FenmeNo connector gateway: the plug-in connects to /v1/connect over a
// WebSocket, and POST /gateway/requests relays one request frame to it and returns the
// plug-in's response frame.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenmeNoCloud;

public sealed class Gateway(IConfiguration configuration, ILogger<Gateway> logger)
{
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<JsonObject>> _pending = new();
    private readonly SemaphoreSlim _send = new(1, 1);
    private WebSocket? _socket;

    /// <summary>Accepts the plug-in when its bearer device token and ids match the configuration.</summary>
    public async Task ConnectAsync(HttpContext context)
    {
        var expected = configuration.GetSection("Gateway");
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        if (context.Request.Headers.Authorization != "Bearer " + expected["DeviceToken"] ||
            context.Request.Headers["X-FenmeNo-Server-Id"] != expected["ServerId"] ||
            context.Request.Headers["X-FenmeNo-Device-Id"] != expected["DeviceId"])
        {
            context.Response.StatusCode = 401;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        _socket = socket;
        logger.LogInformation("Plug-in connected");
        var buffer = new byte[2 * 1024 * 1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var length = 0;
                ValueWebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(buffer.AsMemory(length), context.RequestAborted);
                    length += received.Count;
                } while (!received.EndOfMessage);
                if (received.MessageType == WebSocketMessageType.Close) break;
                if (JsonNode.Parse(buffer.AsSpan(0, length)) is not JsonObject frame) continue;
                var type = (string?)frame["type"];
                if (type == "heartbeat")
                    await SendAsync(new JsonObject { ["v"] = 1, ["type"] = "heartbeat" }, context.RequestAborted);
                else if (type == "response" && Guid.TryParse((string?)frame["id"], out var id) && _pending.TryRemove(id, out var waiter))
                    waiter.TrySetResult(frame);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            if (ReferenceEquals(_socket, socket)) _socket = null;
            logger.LogInformation("Plug-in disconnected");
        }
    }

    /// <summary>Sends one request frame with a new id and returns the plug-in's response frame.</summary>
    public async Task<IResult> RelayAsync(JsonObject body, CancellationToken token)
    {
        if (_socket is not { State: WebSocketState.Open }) return Results.Json(new { error = "not_connected" }, statusCode: 503);
        var id = Guid.NewGuid();
        var frame = new JsonObject
        {
            ["v"] = 1,
            ["type"] = "request",
            ["id"] = id.ToString("D"),
            ["op"] = body["op"]?.DeepClone(),
            ["branchId"] = body["branchId"]?.DeepClone(),
            // A request may carry its own deadline, for example one in the past.
            ["deadlineUtc"] = body["deadlineUtc"]?.DeepClone() ?? DateTime.UtcNow.AddSeconds(20).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["payload"] = body["payload"]?.DeepClone() ?? new JsonObject(),
        };
        var waiter = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = waiter;
        try
        {
            await SendAsync(frame, token);
            return Results.Json(await waiter.Task.WaitAsync(TimeSpan.FromSeconds(25), token));
        }
        catch (TimeoutException)
        {
            return Results.Json(new { error = "no_response" }, statusCode: 504);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private async Task SendAsync(JsonObject frame, CancellationToken token)
    {
        var socket = _socket ?? throw new WebSocketException("Not connected.");
        await _send.WaitAsync(token);
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, token); }
        finally { _send.Release(); }
    }
}

public static class GatewayEndpoints
{
    public static void MapGateway(this WebApplication app)
    {
        app.Map("/v1/connect", (HttpContext context, Gateway gateway) => gateway.ConnectAsync(context));
        app.MapPost("/gateway/requests", (JsonObject body, Gateway gateway, CancellationToken token) => gateway.RelayAsync(body, token));
    }
}
