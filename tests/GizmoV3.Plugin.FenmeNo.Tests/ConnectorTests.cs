using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using GizmoV3.Plugin.FenmeNo.Services.Connector;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>
/// A small gateway on 127.0.0.1 that also serves the manifest the connector relays. The options
/// file lies in the plug-in folder, which the host reads too; the host collection keeps host tests
/// from starting meanwhile.
/// </summary>
[Collection(nameof(HostCollection))]
public sealed class ConnectorTests : IAsyncLifetime
{
    private const string Token = "abcdefghijklmnopqrstuvwxyz0123456789";
    /// <summary>
    /// Completed with the first socket the gateway accepts and its request headers, so the test can
    /// act as the cloud side.
    /// </summary>
    private readonly TaskCompletionSource<(WebSocket Socket, Dictionary<string, string> Headers)> accepted = new();
    private readonly TaskCompletionSource closed = new();
    private readonly TaskCompletionSource hold = new();
    private readonly ConnectorHostedService connector = new(NullLogger<ConnectorHostedService>.Instance);
    private WebApplication gateway = null!;
    private WebSocket socket = null!;
    private Dictionary<string, string> headers = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        gateway = builder.Build();
        gateway.UseWebSockets();
        gateway.Map("/v1/connect", async context =>
        {
            var ws = await context.WebSockets.AcceptWebSocketAsync();
            accepted.TrySetResult((ws, context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString())));
            // The handler waits here because an accepted WebSocket is closed once the handler
            // returns.
            await closed.Task;
        });
        // Held on hold so tests can keep relayed requests in flight; a test must complete it, or
        // those requests never answer.
        gateway.MapGet("/api/fenmeno/manifest", async () => { await hold.Task; return Results.Json(new { name = "stand-in" }); });
        await gateway.StartAsync();
        int port = new Uri(gateway.Urls.First()).Port;
        // GizmoBaseUrl points at this same gateway, so relayed manifest requests reach the held
        // endpoint above.
        File.WriteAllText(ConnectorHostedService.OptionsPath, $$"""
            {"Enabled":true,"GatewayUrl":"ws://127.0.0.1:{{port}}/v1/connect","AllowInsecureLoopbackGateway":true,"ServerId":"club-1",
             "DeviceId":"dev1","DeviceToken":"{{Token}}","BranchIds":[1],"GizmoBaseUrl":"http://127.0.0.1:{{port}}/",
             "OperatorUsername":"admin","OperatorPassword":"admin","Reports":[]}
            """);
        await connector.StartAsync(default);
        (socket, headers) = await accepted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Removed as soon as the connection is up, so the file lies in the plug-in folder only
        // during setup.
        File.Delete(ConnectorHostedService.OptionsPath);
    }

    public async Task DisposeAsync()
    {
        // Deleted again in case setup failed before its own delete.
        File.Delete(ConnectorHostedService.OptionsPath);
        // The server side is aborted before the connector stops, and the connect handler is
        // released only after that.
        socket?.Abort();
        await connector.StopAsync(default);
        closed.TrySetResult();
        await gateway.DisposeAsync();
    }

    [Fact]
    public async Task RelaysRequestsInResponseFramesAndRejectsRepeatedOrBrokenOnes()
    {
        // Completing hold first lets each manifest request answer at once.
        hold.SetResult();
        Assert.Equal("Bearer " + Token, headers["Authorization"]);
        Assert.Equal("club-1", headers["X-FenmeNo-Server-Id"]);
        Assert.Equal("dev1", headers["X-FenmeNo-Device-Id"]);
        // The connector sends a heartbeat before any request arrives.
        Assert.Equal("""{"v":1,"type":"heartbeat"}""", await Receive());
        var id = Guid.NewGuid();
        await Send(Request(id));
        Assert.Equal($$$"""{"v":1,"type":"response","id":"{{{id}}}","status":200,"data":{"name":"stand-in"}}""", await Receive());
        // Reusing an id gives 409 duplicate_request, even after the first request was answered.
        await Send(Request(id));
        Assert.Equal($$$"""{"v":1,"type":"response","id":"{{{id}}}","status":409,"error":{"code":"duplicate_request","message":"duplicate request"}}""", await Receive());
        // A request without an id gets no reply at all, so the next frame received answers the
        // version 2 request.
        await Send("""{"v":1,"type":"request","op":"manifest"}""");
        var broken = Guid.NewGuid();
        // Any version other than 1 is refused with 400 invalid_request, echoing the id.
        await Send($$"""{"v":2,"type":"request","id":"{{broken}}"}""");
        Assert.Equal($$$"""{"v":1,"type":"response","id":"{{{broken}}}","status":400,"error":{"code":"invalid_request","message":"invalid request"}}""", await Receive());
    }

    [Fact]
    public async Task AFifthRequestInFlightIsBusy()
    {
        // Discards the opening heartbeat.
        await Receive();
        var ids = Enumerable.Range(0, 5).Select(_ => Guid.NewGuid()).ToArray();
        // hold is not set, so every request stays in flight; four are allowed at once and the
        // fifth gets 429 busy straight away.
        foreach (var id in ids) await Send(Request(id));
        var busy = JsonDocument.Parse(await Receive()).RootElement;
        Assert.Equal((ids[4].ToString(), 429, "busy"), (busy.GetProperty("id").GetString(), busy.GetProperty("status").GetInt32(), busy.GetProperty("error").GetProperty("code").GetString()));
        hold.SetResult();
        var answered = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            var reply = JsonDocument.Parse(await Receive()).RootElement;
            Assert.Equal(200, reply.GetProperty("status").GetInt32());
            answered.Add(reply.GetProperty("id").GetString()!);
        }
        // The four held replies may come in any order, so the ids are compared sorted.
        Assert.Equal(ids[..4].Select(id => id.ToString()).Order(), answered.Order());
    }

    /// <summary>
    /// The deadline lies 20 seconds ahead, beyond the 10-second receive wait, so held requests do
    /// not expire during a test.
    /// </summary>
    private static string Request(Guid id) =>
        $$$"""{"v":1,"type":"request","id":"{{{id}}}","op":"manifest","branchId":1,"deadlineUtc":"{{{DateTime.UtcNow.AddSeconds(20):yyyy-MM-ddTHH:mm:ssZ}}}","payload":{}}""";

    private Task Send(string text) => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);

    private async Task<string> Receive()
    {
        // 64 KiB holds every frame here; the EndOfMessage check fails on a frame that did not fit.
        var buffer = new byte[64 * 1024];
        // Each receive gives up after 10 seconds, so a missing reply fails the test rather than
        // hanging it.
        var result = await socket.ReceiveAsync(buffer, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        Assert.True(result.EndOfMessage);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }
}
