/*
 * Drives the map feature through the shared host's HTTP routes. Operator routes under
 * /api/fenmeno/map save, list and delete screens; public routes under /fenmeno/map serve the
 * screen page and its JSON state. Send wraps each call and returns the status with a cloned body.
 * Save insists on 200 and returns the stored updatedAt, which a rating refresh must echo, and
 * State fetches a screen's public state as an anonymous client. The assertions on rows, sessions
 * and reservations rely on the host data HostFixture serves for branches 1 and 2. One test drives
 * MapStateCache directly under a hand-set clock to check how stale values are served and expire.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using GizmoV3.Plugin.FenmeNo.Services;

namespace GizmoV3.Plugin.FenmeNo.Tests;

[Collection(nameof(HostCollection))]
public sealed class MapTests(HostFixture host)
{
    /// <summary>
    /// The username is phone-shaped so the published state shows how names are masked.
    /// </summary>
    private const string Rating = """{"ratingId":"abcdefghij12345","period":"current","status":"current","name":"Top","capturedAt":"2026-05-01T10:00:00Z","entries":[{"rank":1,"username":"+1 555 123 4567","score":12}]}""";

    private async Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpClient client, HttpMethod method, string path, string? body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body == null ? null : new StringContent(body, Encoding.UTF8, "application/json") };
        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // Clone copies the root out of the parsed document so it stays readable on its own; an
        // empty body yields the default, Undefined element, whose properties cannot be read.
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    private async Task<string> Save(string link, string page)
    {
        // Posting a page body to the screen's link creates or replaces that screen.
        var (status, body) = await Send(host.Operator(), HttpMethod.Post, "/api/fenmeno/map/" + link, page);
        Assert.Equal(HttpStatusCode.OK, status);
        return body.GetProperty("updatedAt").GetString()!;
    }

    private async Task<JsonElement> State(string link)
    {
        var (status, body) = await Send(host.CreateClient(), HttpMethod.Get, $"/fenmeno/map/{link}/state");
        Assert.Equal(HttpStatusCode.OK, status);
        return body;
    }

    [Fact]
    public async Task OperatorSavesListsAndRemovesScreens()
    {
        var op = host.Operator();
        await Save("mt-admin", """{"branchId":1,"useMap":true,"layout":{"mapType":"tile","tileMap":{"cols":2,"rows":1,"cells":{"0,0":1}},"canvasWidthPx":800,"canvasHeightPx":400},"dashboard":{"enabled":true,"widgets":[{"kind":"map","visible":true}]}}""");
        var (_, list) = await Send(op, HttpMethod.Get, "/api/fenmeno/map");
        Assert.Contains(list.GetProperty("screens").EnumerateArray(), s => s.GetProperty("link").GetString() == "mt-admin" && s.GetProperty("hasLayout").GetBoolean());

        // No body is sent, yet the answer is bad_link, so the link is checked before any body
        // check.
        var (badLink, badLinkBody) = await Send(op, HttpMethod.Post, "/api/fenmeno/map/bad..link");
        Assert.Equal((HttpStatusCode.BadRequest, "bad_link"), (badLink, badLinkBody.GetProperty("error").GetString()));
        // A zero branchId fails page validation and surfaces as bad_body.
        var (badBody, badBodyBody) = await Send(op, HttpMethod.Post, "/api/fenmeno/map/mt-admin", """{"branchId":0}""");
        Assert.Equal((HttpStatusCode.BadRequest, "bad_body"), (badBody, badBodyBody.GetProperty("error").GetString()));

        Assert.True((await Send(op, HttpMethod.Delete, "/api/fenmeno/map/mt-admin")).Body.GetProperty("removed").GetBoolean());
        Assert.DoesNotContain((await Send(op, HttpMethod.Get, "/api/fenmeno/map")).Body.GetProperty("screens").EnumerateArray(), s => s.GetProperty("link").GetString() == "mt-admin");
    }

    [Fact]
    public async Task RatingRefreshNeedsTheLastUpdatedAtAndPublishesMaskedNames()
    {
        var updatedAt = await Save("mt-ratings", """{"branchId":1}""");
        // With three dollar signs, only triple braces interpolate, so the JSON's own braces stay
        // literal. A body carrying ratingRefresh updates snapshots on the existing page, and the
        // reply keeps the same updatedAt.
        var (status, body) = await Send(host.Operator(), HttpMethod.Post, "/api/fenmeno/map/mt-ratings", $$$"""{"ratingRefresh":{"expectedUpdatedAt":"{{{updatedAt}}}","ratingSnapshots":[{{{Rating}}}]}}""");
        Assert.Equal((HttpStatusCode.OK, updatedAt), (status, body.GetProperty("updatedAt").GetString()));
        var entry = (await State("mt-ratings")).GetProperty("state").GetProperty("config").GetProperty("ratingSnapshots")[0].GetProperty("entries")[0];
        // Spaces are dropped and the first three and last two characters stay: 12 characters
        // become 3 visible, 7 bullets and 2 visible.
        Assert.Equal("+15•••••••67", entry.GetProperty("username").GetString());

        // An expectedUpdatedAt that does not match the stored page gives 409, even with an empty
        // snapshot list.
        var (stale, _) = await Send(host.Operator(), HttpMethod.Post, "/api/fenmeno/map/mt-ratings", """{"ratingRefresh":{"expectedUpdatedAt":"2020-01-01T00:00:00Z","ratingSnapshots":[]}}""");
        Assert.Equal(HttpStatusCode.Conflict, stale);
    }

    [Fact]
    public async Task ScreenPageIsPublicHtml()
    {
        await Save("mt-page", """{"branchId":1}""");
        using var page = await host.CreateClient().GetAsync("/fenmeno/map/mt-page");
        Assert.Equal((HttpStatusCode.OK, "text/html"), (page.StatusCode, page.Content.Headers.ContentType?.MediaType));
        // The HTML refers to the state route; a link that was never saved gives 404 instead of a
        // page.
        Assert.Contains("/state", await page.Content.ReadAsStringAsync());
        using var unknown = await host.CreateClient().GetAsync("/fenmeno/map/mt-unknown");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task StateShowsTheHallWithoutHiddenHosts()
    {
        // Host 23 is hidden, so it is absent both from the rows and from the map items, while the
        // other hosts keep their session, lock and out-of-order flags.
        await Save("mt-state", """{"branchId":1,"useMap":true,"hiddenHosts":[23],"layout":{"items":[{"type":"pc","id":1},{"type":"pc","id":23}],"canvasWidthPx":800,"canvasHeightPx":400}}""");
        var body = await State("mt-state");
        Assert.False(body.GetProperty("stale").GetBoolean());
        var state = body.GetProperty("state");
        var rows = state.GetProperty("rows").EnumerateArray().ToDictionary(r => r.GetProperty("id").GetInt32());
        Assert.Equal([1, 2, 3, 21, 22], rows.Keys.Order());
        Assert.Equal([1], state.GetProperty("map").GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetInt32()));
        Assert.True(rows[1].GetProperty("session").GetBoolean());
        Assert.False(rows[2].GetProperty("session").GetBoolean());
        Assert.True(rows[21].GetProperty("isLocked").GetBoolean());
        Assert.True(rows[22].GetProperty("isOutOfOrder").GetBoolean());
        // Host 2 has no session but carries its next reservation as an object, matching the first
        // reservation row.
        Assert.Equal(JsonValueKind.Object, rows[2].GetProperty("nextReservation").ValueKind);
        Assert.Equal(2, state.GetProperty("reservations").GetProperty("rows")[0].GetProperty("hostId").GetInt32());
    }

    [Fact]
    public async Task TileStateKeepsOnlyCellsHoldingAVisibleHostId()
    {
        // "0,0" holds host 1, "1,0" the string "2", "2,0" null and "3,0" hidden host 23. Only the
        // first survives in the state, so a string is not taken as a host id.
        await Save("mt-tile", """{"branchId":1,"useMap":true,"hiddenHosts":[23],"layout":{"mapType":"tile","tileMap":{"cols":4,"rows":1,"cells":{"0,0":1,"1,0":"2","2,0":null,"3,0":23}},"canvasWidthPx":800,"canvasHeightPx":400}}""");
        var cells = (await State("mt-tile")).GetProperty("state").GetProperty("map").GetProperty("tileMap").GetProperty("cells");
        Assert.Equal(["0,0"], cells.EnumerateObject().Select(c => c.Name));
    }

    /// <summary>
    /// Each row pairs a branch and host with the remaining-time state the server reports. It is
    /// either a value in minutes, unlimited with null minutes, or atLeast with a lower bound.
    /// </summary>
    [Theory]
    [InlineData(1, 1, "value", 90)]
    [InlineData(1, 3, "unlimited", null)]
    [InlineData(2, 5, "atLeast", 15)]
    public async Task RemainingTimeIsReducedFromUsageLevels(int branch, int hostId, string expected, int? minutes)
    {
        // With two dollar signs, double braces interpolate the branch number.
        await Save("mt-remaining-" + hostId, $$"""{"branchId":{{branch}}}""");
        var row = (await State("mt-remaining-" + hostId)).GetProperty("state").GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("id").GetInt32() == hostId);
        var remaining = row.GetProperty("remaining");
        Assert.Equal((expected, minutes), (remaining.GetProperty("state").GetString(), remaining.GetProperty("minutes").ValueKind == JsonValueKind.Null ? null : remaining.GetProperty("minutes").GetInt32()));
    }

    [Fact]
    public async Task StateIsRateLimited()
    {
        await Save("mt-limit", """{"branchId":1}""");
        var client = host.CreateClient();
        // Twenty concurrent requests from one client exceed the address bucket, so at least one
        // answers 429; First throws if none does.
        var answers = await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => client.GetAsync("/fenmeno/map/mt-limit/state")));
        var throttled = answers.First(a => a.StatusCode == HttpStatusCode.TooManyRequests);
        Assert.True(throttled.Headers.RetryAfter?.Delta >= TimeSpan.FromSeconds(1));
        // The address bucket (12, refilled at 6/s) is full again for the other tests.
        await Task.Delay(TimeSpan.FromSeconds(2.5));
    }

    [Fact]
    public async Task StateTurnsStaleWhenARebuildFailsAndExpiresAfterThirtySeconds()
    {
        // The clock makes ages exact. After 3 seconds, a rebuild that throws returns the last
        // value flagged stale with AgeMs 3000. At 33 seconds, past the thirty-second limit, the
        // cache throws MapStateUnavailableException.
        var clock = new Clock();
        var cache = new MapStateCache(clock);
        var key = new MapStateKey("mt-stale", 1, 1);
        var fresh = await cache.GetAsync(key, _ => Task.FromResult<object?>("hall"), () => true);
        Assert.Equal(("hall", false), (fresh.Value, fresh.Stale));

        clock.Now += TimeSpan.FromSeconds(3);
        var stale = await cache.GetAsync(key, _ => throw new IOException(), () => true);
        Assert.Equal(("hall", true, 3000), (stale.Value, stale.Stale, stale.AgeMs));

        clock.Now += TimeSpan.FromSeconds(30);
        await Assert.ThrowsAsync<MapStateUnavailableException>(() => cache.GetAsync(key, _ => throw new IOException(), () => true));
    }

    [Theory]
    [InlineData(1, HttpStatusCode.ServiceUnavailable, "map_connection_unavailable")]
    [InlineData(3, HttpStatusCode.NotFound, "branch_not_found")]
    public async Task CurrentClubMapNeedsAnEnabledBranchAndAnIntegration(int branch, HttpStatusCode expected, string code)
    {
        // Branch 1 exists but yields 503 map_connection_unavailable; branch 3 yields 404
        // branch_not_found.
        var (status, body) = await Send(host.Operator(), HttpMethod.Get, "/api/fenmeno/map/current?branchId=" + branch);
        Assert.Equal((expected, code), (status, body.GetProperty("code").GetString()));
    }

    /// <summary>
    /// Wall time and timestamps both follow Now, with one timestamp tick per TimeSpan tick, so
    /// elapsed time measured through this provider equals exactly the span the test adds.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Now;
        public override long GetTimestamp() => Now.UtcTicks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    }
}
