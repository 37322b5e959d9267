/*
 * Runs webhook jobs end to end through a host configured with one integration, whose URL points at
 * a receiver inside the fixture. The fixture starts a slim web app on a free loopback port. It
 * records every request into Received and answers with Answer, or with a fixed three-PC map on
 * paths ending in /club-map. ConfigureWebHost hands the integration the receiver's URL and a token
 * built from KeyId and Secret. Tests publish events or call webhook routes, then poll Received or
 * the status route, and recompute HMACs with Secret to check each signature. Answer is shared
 * state, so the test that changes it restores 200 in finally.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GizmoV3.Plugin.FenmeNo.Services;
using GizmoV3.Plugin.FenmeNo.Webhook;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>
/// The example host with one webhook integration whose Url is a receiver of the fixture's own;
/// the receiver keeps every request and answers <see cref="Answer"/>, or a map for "/club-map".
/// </summary>
public sealed class WebhookHostFixture : HostFixture
{
    /// <summary>
    /// PublicId names the integration in the quarantine and settings-probe routes. KeyId is
    /// expected back in the key headers and in the passport kid.
    /// </summary>
    public const string PublicId = "0c7e3f52-6a8e-4f0b-9d51-2f7a8c1e9b30";
    public const string KeyId = "testkey00000001";
    public static readonly byte[] Secret = "test-webhook-secret-0123456789"u8.ToArray();
    private readonly WebApplication receiver;

    public WebhookHostFixture()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port. The actual address is read from receiver.Urls
        // after Start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        receiver = builder.Build();
        receiver.Run(async context =>
        {
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            // Every request is recorded, with its path, headers flattened to strings, and body,
            // before the answer is chosen.
            Received.Enqueue(new(context.Request.Path, context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()), body));
            // Anything other than a map read gets status Answer with an empty body.
            if (!context.Request.Path.Value!.EndsWith("/club-map")) { context.Response.StatusCode = Answer; return; }
            // The map holds PCs 1, 3 and 5, so the map test can see which ones the host drops.
            await context.Response.WriteAsJsonAsync(JsonDocument.Parse("""
                {"schemaVersion":1,"branchId":1,"mapStatus":"ready","map":{"type":"free","canvasWidthPx":800,"canvasHeightPx":400,
                 "blockBorderRadiusPx":0,"items":[{"type":"pc","id":1,"x":0,"y":0},{"type":"pc","id":3,"x":90,"y":0},{"type":"pc","id":5,"x":180,"y":0}]}}
                """));
        });
        // Started in the constructor, so its URL is bound before ConfigureWebHost reads
        // receiver.Urls.
        receiver.Start();
    }

    /// <summary>
    /// A concurrent queue, because the receiver adds requests on server threads while tests
    /// enumerate them.
    /// </summary>
    public ConcurrentQueue<Request> Received { get; } = new();

    public int Answer { get; set; } = 200;

    public sealed record Request(string Path, Dictionary<string, string> Headers, string Body);

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // Integrations:0 is the first entry of the Integrations list. ConfigJson is a JSON string
        // whose Url ends in /hook and whose Token has the ggwh_ form that WebhookToken parses.
        builder.UseSetting("Integrations:0:TypeGuid", WebhookModule.ModuleGuid).UseSetting("Integrations:0:PublicId", PublicId)
            .UseSetting("Integrations:0:ConfigJson", JsonSerializer.Serialize(new { Url = receiver.Urls.First() + "/hook", Token = $"ggwh_{KeyId}_{Encoding.UTF8.GetString(Secret)}" }));
    }

    /// <summary>
    /// Keyed by the raw Secret bytes, matching the UTF-8 secret placed in the token.
    /// </summary>
    public static string Hmac(string input) => Convert.ToHexStringLower(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes(input)));

    /// <summary>Waits up to 10 s for a delivery to /hook whose body contains <paramref name="text"/>.</summary>
    public async Task<Request> DeliveryWith(string text)
    {
        // 100 checks 100 ms apart give the 10 s in the summary. The first matching request wins,
        // so a test should search for text unique to it.
        for (var i = 0; i < 100; i++, await Task.Delay(100))
            if (Received.FirstOrDefault(r => r.Path == "/hook" && r.Body.Contains(text)) is { } found) return found;
        throw new TimeoutException("no delivery with " + text);
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        await receiver.DisposeAsync();
    }
}

/// <summary>Webhook jobs through the host with one integration; the module list is static, so these run in the host collection.</summary>
[Collection(nameof(HostCollection))]
public sealed class WebhookTests(WebhookHostFixture host) : IClassFixture<WebhookHostFixture>
{
    /// <summary>
    /// Takes the first entry of hooks, the only integration configured.
    /// </summary>
    private async Task<JsonElement> Hook()
        => JsonDocument.Parse(await host.Operator().GetStringAsync("/api/fenmeno/webhook/status")).RootElement.GetProperty("hooks")[0];

    /// <summary>
    /// Posts an event id and payload to the host's event intake route, using a client that carries
    /// no credentials.
    /// </summary>
    private Task<HttpResponseMessage> Publish(int eventId, object message)
        => host.CreateClient().PostAsJsonAsync("/stand-in/events", new { eventId, @event = message });

    [Fact]
    public async Task RoutedEventGoesOutAsOneSignedBatchAndOthersAreFiltered()
    {
        // Reads the filtered counter first, because other tests in this class also publish events
        // and the check must be relative.
        var filtered = (await Hook()).GetProperty("status").GetProperty("counters").GetProperty("filtered").GetInt32();
        (await Publish(1801, new { userId = 1, sessionId = 2 })).EnsureSuccessStatusCode();
        (await Publish(300, new { userId = 4242, balance = 10.5 })).EnsureSuccessStatusCode();
        // Waits for the delivery that carries the routed event's user id.
        var delivery = await host.DeliveryWith("\"UserId\":4242");
        Assert.Equal(WebhookHostFixture.KeyId, delivery.Headers["X-FenmeNo-Key"]);
        // The signature header is sha256= plus the HMAC of the timestamp header, a dot and the
        // exact body.
        Assert.Equal("sha256=" + WebhookHostFixture.Hmac(delivery.Headers["X-FenmeNo-Timestamp"] + "." + delivery.Body), delivery.Headers["X-FenmeNo-Signature"]);
        var events = JsonDocument.Parse(delivery.Body).RootElement.GetProperty("Events");
        // The batch holds only event 300: event 1801 published just before was filtered and did
        // not join it.
        Assert.Equal(300, Assert.Single(events.EnumerateArray()).GetProperty("EventId").GetInt32());
        Assert.DoesNotContain(host.Received, r => r.Body.Contains("UserSessionMoved"));

        var status = JsonDocument.Parse(await host.Operator().GetStringAsync("/api/fenmeno/webhook/status")).RootElement;
        Assert.Equal(1, status.GetProperty("active").GetInt32());
        var hook = status.GetProperty("hooks")[0];
        // The filtered counter rose by exactly one, for event 1801.
        Assert.Equal(filtered + 1, hook.GetProperty("status").GetProperty("counters").GetProperty("filtered").GetInt32());
        Assert.Equal(100, hook.GetProperty("status").GetProperty("currentBatchSize").GetInt32());
        // Nothing remains pending once the batch is delivered.
        Assert.Equal(0, hook.GetProperty("storage").GetProperty("pendingCount").GetInt32());
        Assert.NotNull(hook.GetProperty("settingsTest").GetProperty("state").GetString());
    }

    [Fact]
    public async Task TestEventReachesTheReceiver()
    {
        using var response = await host.Operator().PostAsync("/api/fenmeno/webhook/test?note=hello-test", null);
        // The test route answers with this exact JSON, and the delivered body carries the note
        // from the query string.
        Assert.Equal("""{"status":"ok","sent":1}""", await response.Content.ReadAsStringAsync());
        Assert.Contains("\"Note\":\"hello-test\"", (await host.DeliveryWith("hello-test")).Body);
    }

    [Fact]
    public async Task SettingsProbeDeliversOnASettingChangeAndRefusesAnotherNoteMeanwhile()
    {
        var probe = $"/api/fenmeno/webhook/test?mode=settings&publicId={WebhookHostFixture.PublicId}&note=";
        // Starts the settings probe with note n1.
        Assert.Equal(HttpStatusCode.OK, (await host.Operator().PostAsync(probe + "n1", null)).StatusCode);
        using var second = await host.Operator().PostAsync(probe + "n2", null);
        // A second probe with another note is refused with 409 while n1 waits.
        Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);
        Assert.Contains("test_in_progress", await second.Content.ReadAsStringAsync());
        (await Publish(100, new { entityId = 1, eventType = "Modify", entityType = "Setting" })).EnsureSuccessStatusCode();
        Assert.Contains("\"Type\":\"settings-test\"", (await host.DeliveryWith("\"Note\":\"n1\"")).Body);
        // The state turns ok only after the delivery completes, so this polls for up to 5 s before
        // the final check.
        for (var i = 0; i < 50 && (await Hook()).GetProperty("settingsTest").GetProperty("state").GetString() != "ok"; i++) await Task.Delay(100);
        Assert.Equal("ok", (await Hook()).GetProperty("settingsTest").GetProperty("state").GetString());
    }

    [Fact]
    public async Task AddressProofSignsTheNonceForItsKeyIdOnly()
    {
        // 64 lowercase hex characters.
        var nonce = string.Concat(Enumerable.Repeat("0a", 32));
        var client = host.CreateClient();
        var proof = await client.GetFromJsonAsync<JsonElement>($"/api/fenmeno/network/address-proof?keyId={WebhookHostFixture.KeyId}&nonce={nonce}");
        Assert.Equal(WebhookHostFixture.Hmac("fenmeno.network-address-proof.v1." + nonce), proof.GetProperty("proof").GetString());
        // An unknown key id gets 404, and an uppercase nonce gets 400.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/fenmeno/network/address-proof?keyId=otherkey0000001&nonce={nonce}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/fenmeno/network/address-proof?keyId={WebhookHostFixture.KeyId}&nonce={nonce.ToUpperInvariant()}")).StatusCode);
    }

    [Fact]
    public async Task RefusedBatchIsQuarantinedAfterItsAttemptsThenExportedArchivedAndAcknowledged()
    {
        // Creating and dropping a client makes the host start, so the webhook module instance
        // exists before Instances.Single reads it.
        host.CreateClient().Dispose();
        // A 1 ms backoff unit lets the retries run out within the polling window.
        WebhookModule.Instances.Single().BackoffUnit = TimeSpan.FromMilliseconds(1);
        // 422 makes the receiver refuse every batch until finally restores 200, so later tests get
        // successful deliveries.
        host.Answer = 422;
        try
        {
            (await Publish(300, new { userId = 4343 })).EnsureSuccessStatusCode();
            // Polls for up to 10 s until something reaches quarantine.
            for (var i = 0; i < 100 && (await Hook()).GetProperty("storage").GetProperty("quarantineCount").GetInt32() == 0; i++) await Task.Delay(100);
        }
        finally { host.Answer = 200; }
        // The batch was attempted exactly ten times before it was quarantined.
        Assert.Equal(10, host.Received.Count(r => r.Body.Contains("\"UserId\":4343")));
        // Kept for the acknowledgement, which must match this count exactly.
        var rejected = (await Hook()).GetProperty("storage").GetProperty("rejected").GetInt64();

        var path = $"/api/fenmeno/webhook/{WebhookHostFixture.PublicId}/quarantine";
        // A Basic-auth user who is not the operator gets 403 on export.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.As("Basic", "alice:alice").GetAsync(path + "/export")).StatusCode);
        using var zip = new ZipArchive(await host.Operator().GetStreamAsync(path + "/export"));
        Assert.Contains(zip.Entries, e => e.FullName.StartsWith("events/") && e.FullName.EndsWith(".json"));
        var receipt = JsonDocument.Parse(zip.GetEntry("receipt.json")!.Open()).RootElement;
        // Archiving needs the confirm phrase and the receipt taken from the exported zip. At least
        // the batch just quarantined is archived.
        var archive = await host.Operator().PostAsJsonAsync(path + "/archive", new { confirm = "exported-and-verified", receipt });
        Assert.True((await archive.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("archived").GetInt32() >= 1);
        var acknowledge = path + "/acknowledge-reconciliation";
        // A count one higher than rejected is refused with 409, and the exact count is accepted.
        Assert.Equal(HttpStatusCode.Conflict, (await host.Operator().PostAsJsonAsync(acknowledge, new { confirm = "missed-data-reconciled", rejectedEvents = rejected + 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await host.Operator().PostAsJsonAsync(acknowledge, new { confirm = "missed-data-reconciled", rejectedEvents = rejected })).StatusCode);
    }

    [Fact]
    public async Task SessionPassportIsSignedWithTheWebhookKey()
    {
        // A Bearer-authenticated user asks the host for a session passport.
        var passport = await (await host.As("Bearer", "alice-token").PostAsync("/api/fenmeno/client/session", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(WebhookHostFixture.KeyId, passport.GetProperty("kid").GetString());
        var state = passport.GetProperty("state").GetString()!;
        // sig is the HMAC of iat, a dot and the state string, using the webhook's secret.
        Assert.Equal(WebhookHostFixture.Hmac(passport.GetProperty("iat").GetString() + "." + state), passport.GetProperty("sig").GetString());
        Assert.Equal(1, JsonDocument.Parse(state).RootElement.GetProperty("UserId").GetInt32());
        // A Basic-auth user is refused a passport with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.As("Basic", "erin:erin").PostAsync("/api/fenmeno/client/session", null)).StatusCode);
        Assert.Contains("\"nameid\"", await host.As("Bearer", "alice-token").GetStringAsync("/api/fenmeno/client/whoami"));
    }

    [Fact]
    public async Task CurrentClubMapIsTheSignedReadFromTheWebhookUrlFilteredToTheBranchPcs()
    {
        var map = JsonNode.Parse(await host.Operator().GetStringAsync("/api/fenmeno/map/current?branchId=1"))!;
        // PC 5 from the receiver's map is dropped because branch 1 has no host 5, which leaves ids
        // 1 and 3.
        Assert.Equal([1, 3], map["map"]!["items"]!.AsArray().Select(item => (int)item!["id"]!));
        // The map read goes to the webhook URL plus /club-map.
        var read = host.Received.Last(r => r.Path == "/hook/club-map");
        var h = read.Headers;
        // Signed over the versioned prefix, the timestamp and nonce headers, and the body, joined
        // by newlines.
        Assert.Equal("sha256=" + WebhookHostFixture.Hmac($"fenmeno.club-map.read.v1\n{h["X-FenmeNo-Timestamp"]}\n{h["X-FenmeNo-Nonce"]}\n{read.Body}"), h["X-FenmeNo-Signature"]);
    }
}
