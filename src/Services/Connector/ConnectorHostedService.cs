using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using FenmeNo.Connector;
using GizmoV3.Plugin.FenmeNo.Helpers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Services.Connector;

/// <summary>
/// Keeps one WebSocket link to the FenmeNo gateway and answers its request frames through the
/// native dispatcher. Without a valid, enabled options file it stays idle.
/// </summary>
public sealed class ConnectorHostedService(ILogger<ConnectorHostedService> logger) : BackgroundService
{
    private static readonly byte[] Heartbeat = """{"v":1,"type":"heartbeat"}"""u8.ToArray();
    /// <summary>
    /// ClientWebSocket allows one send at a time, so heartbeats and replies take turns here.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private readonly HashSet<Guid> remembered = [];
    private readonly Queue<Guid> rememberedOrder = new();
    private int inFlight;
    private long lastReceived;

    public static string OptionsPath => Path.Combine(PathHelper.PluginDir, "fenmeno-connector.local.json");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!ConnectorOptions.TryLoad(OptionsPath, out var options) || !options.Enabled)
        {
            logger.LogInformation("FenmeNo connector idle: no valid, enabled options in {Path}.", OptionsPath);
            return;
        }
        X509Certificate2? authority;
        try { authority = options.GatewayCaCertificateFile is { Length: > 0 } file ? X509CertificateLoader.LoadCertificateFromFile(file) : null; }
        catch (Exception error)
        {
            logger.LogWarning("FenmeNo connector idle: the gateway CA file cannot be read: {Reason}", error.Message);
            return;
        }
        using var owned = authority;
        using var dispatcher = new NativeDispatcher(options);
        var delay = TimeSpan.FromSeconds(1);
        while (!stoppingToken.IsCancellationRequested)
        {
            long started = Environment.TickCount64;
            try
            {
                using var socket = new ClientWebSocket();
                socket.Options.Proxy = null;
                socket.Options.SetRequestHeader("Authorization", "Bearer " + options.DeviceToken);
                socket.Options.SetRequestHeader("X-FenmeNo-Server-Id", options.ServerId);
                socket.Options.SetRequestHeader("X-FenmeNo-Device-Id", options.DeviceId);
                if (authority is not null)
                    socket.Options.RemoteCertificateValidationCallback = (_, certificate, chain, errors) => Trusted(authority, certificate, chain, errors);
                await socket.ConnectAsync(new Uri(options.GatewayUrl), stoppingToken);
                logger.LogInformation("FenmeNo connector linked to {Gateway}.", options.GatewayUrl);
                await RunAsync(socket, dispatcher, stoppingToken);
            }
            catch (Exception error) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning("FenmeNo connector link failed: {Reason}", error.Message);
            }
            catch (Exception) { return; }
            // A link that lived over a minute starts the back-off afresh.
            if (Environment.TickCount64 - started > 60_000) delay = TimeSpan.FromSeconds(1);
            try { await Task.Delay(delay, stoppingToken); }
            catch (OperationCanceledException) { return; }
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 60));
        }
    }

    /// <summary>
    /// One link: frames are read until the gateway closes it, it goes stale or the service stops
    /// (which closes it with 1001). In-flight requests are cancelled when the link ends.
    /// </summary>
    private async Task RunAsync(ClientWebSocket socket, NativeDispatcher dispatcher, CancellationToken stoppingToken)
    {
        using var session = new CancellationTokenSource();
        Interlocked.Exchange(ref lastReceived, Environment.TickCount64);
        var keepAlive = KeepAliveAsync(socket, session.Token);
        try
        {
            using var stopping = stoppingToken.Register(() => _ = CloseAsync(socket));
            await ReceiveAsync(socket, dispatcher, session.Token);
        }
        finally
        {
            await session.CancelAsync();
            await keepAlive;
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket, NativeDispatcher dispatcher, CancellationToken session)
    {
        var buffer = new byte[16 * 1024];
        using var frame = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
            Interlocked.Exchange(ref lastReceived, Environment.TickCount64);
            if (result.MessageType == WebSocketMessageType.Close) return;
            if (frame.Length + result.Count > ConnectorLimits.MaxFrameBytes)
            {
                await sendLock.WaitAsync(CancellationToken.None);
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "frame too large", CancellationToken.None); }
                finally { sendLock.Release(); }
                return;
            }
            frame.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            if (result.MessageType == WebSocketMessageType.Text) Handle(socket, dispatcher, frame.ToArray(), session);
            frame.SetLength(0);
        }
    }

    /// <summary>
    /// Runs on the receive loop, one frame at a time, so the id memory needs no lock. A busy reply
    /// does not remember the id, so the gateway may send the request again.
    /// </summary>
    private void Handle(WebSocket socket, NativeDispatcher dispatcher, byte[] data, CancellationToken session)
    {
        if (!ConnectorRequest.TryParse(data, out var request))
        {
            if (FrameId(data) is { } id) _ = SendAsync(socket, ConnectorResponse.Fail(id, 400, "invalid_request").ToUtf8());
            return;
        }
        if (remembered.Contains(request!.Id))
        {
            _ = SendAsync(socket, ConnectorResponse.Fail(request.Id, 409, "duplicate_request").ToUtf8());
            return;
        }
        if (Volatile.Read(ref inFlight) >= ConnectorLimits.MaxConcurrent)
        {
            _ = SendAsync(socket, ConnectorResponse.Fail(request.Id, 429, "busy").ToUtf8());
            return;
        }
        remembered.Add(request.Id);
        rememberedOrder.Enqueue(request.Id);
        if (rememberedOrder.Count > ConnectorLimits.MaxRememberedIds) remembered.Remove(rememberedOrder.Dequeue());
        Interlocked.Increment(ref inFlight);
        _ = Task.Run(async () =>
        {
            ConnectorResponse response;
            try { response = await dispatcher.HandleAsync(request, session); }
            catch (Exception error)
            {
                logger.LogWarning("FenmeNo connector request {Id} failed: {Reason}", request.Id, error.Message);
                return;
            }
            finally { Interlocked.Decrement(ref inFlight); }
            await SendAsync(socket, response.ToUtf8());
        }, CancellationToken.None);
    }

    /// <summary>
    /// The id of a frame that is not a valid request, when it carries one as a GUID.
    /// </summary>
    private static Guid? FrameId(byte[] data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("id", out var id) &&
                id.ValueKind == JsonValueKind.String && Guid.TryParse(id.GetString(), out var guid) ? guid : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Sends a heartbeat at once and then every 15 seconds, and aborts the link when nothing has
    /// arrived for 45 seconds.
    /// </summary>
    private async Task KeepAliveAsync(ClientWebSocket socket, CancellationToken session)
    {
        long sent = Environment.TickCount64 - ConnectorLimits.HeartbeatSeconds * 1000L;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            do
            {
                long now = Environment.TickCount64;
                if (now - Interlocked.Read(ref lastReceived) > ConnectorLimits.StaleSeconds * 1000L)
                {
                    logger.LogWarning("FenmeNo connector link is stale; reconnecting.");
                    socket.Abort();
                    return;
                }
                if (now - sent >= ConnectorLimits.HeartbeatSeconds * 1000L)
                {
                    sent = now;
                    await SendAsync(socket, Heartbeat);
                }
            } while (await timer.WaitForNextTickAsync(session));
        }
        catch (OperationCanceledException) { }
    }

    private async Task SendAsync(WebSocket socket, byte[] frame)
    {
        await sendLock.WaitAsync(CancellationToken.None);
        try { await socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        finally { sendLock.Release(); }
    }

    /// <summary>
    /// Closes with 1001 when the service stops; a gateway that does not answer within two seconds
    /// has the link aborted.
    /// </summary>
    private async Task CloseAsync(ClientWebSocket socket)
    {
        try
        {
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await sendLock.WaitAsync(limit.Token);
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "stopping", limit.Token); }
            finally { sendLock.Release(); }
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        catch (Exception) { }
        socket.Abort();
    }

    /// <summary>
    /// With a configured CA the gateway's chain must end at that CA, and its name must match.
    /// </summary>
    private static bool Trusted(X509Certificate2 authority, System.Security.Cryptography.X509Certificates.X509Certificate? certificate, X509Chain? sent, SslPolicyErrors errors)
    {
        if (certificate is not X509Certificate2 leaf ||
            (errors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
            return false;
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(authority);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (sent is not null) foreach (var element in sent.ChainElements) chain.ChainPolicy.ExtraStore.Add(element.Certificate);
        return chain.Build(leaf);
    }
}
