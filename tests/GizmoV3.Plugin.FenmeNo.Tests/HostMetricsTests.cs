/*
 * Runs HTTP tests against the plug-in's host-metrics routes in the shared host. Covered routes:
 * the collection switch, temperature limits, host scopes, per-PC samples, the branch report, the
 * compact latest list, quarantine reset and sampler cleanup. Each test builds its own factory,
 * whose store sits in a new random folder, so collection state never leaks between tests. Tests
 * run one collector cycle by invoking its private method through reflection instead of waiting for
 * the timer. Sample values are compared with this machine's own memory and root-disk figures.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using GizmoV3.Plugin.FenmeNo.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>
/// Each test runs its own host over the shared seed, with the metrics store (and so the
/// collection, scope and limit files beside it) in a folder of its own. Seeded PCs 1-3 are
/// connected and in branch 1, PC 5 is in branch 2.
/// </summary>
[Collection(nameof(HostCollection))]
public sealed class HostMetricsTests(HostFixture host)
{
    /// <summary>
    /// Every request URL is appended to this route prefix.
    /// </summary>
    private const string B = "/api/fenmeno/hosts/metrics/v1";

    /// <summary>
    /// The store is registered after the app's own services, so it is the instance that gets
    /// resolved. A reader is registered only when the test supplies one.
    /// </summary>
    private WebApplicationFactory<Program> Isolated(NativeHostMetricsReader? reader = null) => host.WithWebHostBuilder(builder =>
        builder.ConfigureTestServices(services =>
        {
            services.AddSingleton(new HostMetricsStore(Path.Combine(host.DataDirectory, "metrics-" + Guid.NewGuid().ToString("N"), "m.sqlite"), TimeProvider.System));
            if (reader is not null) services.AddSingleton(reader);
        }));

    /// <summary>
    /// Basic credentials; the default is the operator account, and "bob:bob" is used for the
    /// forbidden case.
    /// </summary>
    private static HttpClient As(WebApplicationFactory<Program> app, string credentials = "admin:admin")
    {
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
        return client;
    }

    /// <summary>
    /// An empty body gives a default JsonElement. Clone copies the root so it stays usable after
    /// the parsed document goes out of scope.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpClient client, HttpMethod method, string url, string? json = null)
    {
        using var response = await client.SendAsync(new(method, B + url) { Content = json is null ? null : new StringContent(json, Encoding.UTF8, "application/json") });
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>Selects the PCs with the basic profile and enables collection.</summary>
    private static async Task Select(HttpClient client, params int[] pcs)
    {
        // Scopes are saved first, because enabling without a scope is refused.
        Assert.Equal(HttpStatusCode.OK, (await Send(client, HttpMethod.Put, "/collection/scopes", JsonSerializer.Serialize(new { hosts = pcs.Select(id => new { hostId = id, profile = "basic" }) }))).Status);
        Assert.Equal(HttpStatusCode.OK, (await Send(client, HttpMethod.Put, "/collection", """{"enabled":true}""")).Status);
    }

    /// <summary>One cycle of the host's own collector, as its timer runs it.</summary>
    private static Task Cycle(WebApplicationFactory<Program> app) => (Task)typeof(HostMetricsCollector)
        .GetMethod("CollectCycleAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
        .Invoke(app.Services.GetServices<IHostedService>().OfType<HostMetricsCollector>().Single(), [CancellationToken.None])!;

    [Fact]
    public async Task CollectionStartsOffAndEnablingNeedsAScope()
    {
        await using var app = Isolated();
        var client = As(app);
        var (status, body) = await Send(client, HttpMethod.Get, "/collection");
        // Collection starts off, and the reason given is that no host scope exists yet.
        Assert.Equal((HttpStatusCode.OK, false, "host_scope_required"), (status, body.GetProperty("enabled").GetBoolean(), body.GetProperty("reason").GetString()));
        var refused = await Send(client, HttpMethod.Put, "/collection", """{"enabled":true}""");
        Assert.Equal((HttpStatusCode.Conflict, "host_scope_required"), (refused.Status, refused.Body.GetProperty("error").GetString()));
        // A misspelled property is rejected as a bad request, so the body is bound strictly.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, HttpMethod.Put, "/collection", """{"enable":true}""")).Status);
        // A non-operator account is forbidden even to read the switch.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(As(app, "bob:bob"), HttpMethod.Get, "/collection")).Status);
    }

    [Fact]
    public async Task TemperatureLimitsStartAtTheDefaultsAndSaveThroughBothRoutes()
    {
        await using var app = Isolated();
        var client = As(app);
        var defaults = (await Send(client, HttpMethod.Get, "/temperature")).Body.GetProperty("limits");
        // The defaults are CPU 80/90, GPU 75/85, and disk checks off with 10 and 5 percent free.
        Assert.Equal("""{"cpu":{"warningC":80,"criticalC":90},"gpu":{"warningC":75,"criticalC":85},"disk":{"enabled":false,"warningFreePercent":10,"criticalFreePercent":5}}""", defaults.GetRawText());

        const string Limits = """{"cpu":{"warningC":70,"criticalC":95},"gpu":{"warningC":60,"criticalC":80},"disk":{"enabled":true,"warningFreePercent":15,"criticalFreePercent":5}}""";
        // The PUT response echoes the saved limits exactly as sent.
        Assert.Equal(Limits, (await Send(client, HttpMethod.Put, "/temperature", Limits)).Body.GetProperty("limits").GetRawText());
        Assert.Equal(Limits, (await Send(client, HttpMethod.Get, "/temperature")).Body.GetProperty("limits").GetRawText());
        var other = Limits.Replace("95", "99");
        // The collection route also accepts temperature limits, and view=temperature reads them
        // back.
        var saved = await Send(client, HttpMethod.Put, "/collection", $$"""{"temperatureLimits":{{other}}}""");
        Assert.Equal((HttpStatusCode.OK, other), (saved.Status, saved.Body.GetProperty("limits").GetRawText()));
        Assert.Equal(other, (await Send(client, HttpMethod.Get, "/collection?view=temperature")).Body.GetProperty("limits").GetRawText());

        // Setting warning to 95 makes it equal to critical, so the limits are refused.
        var bad = await Send(client, HttpMethod.Put, "/temperature", Limits.Replace("\"warningC\":70", "\"warningC\":95"));
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_temperature_limits"), (bad.Status, bad.Body.GetProperty("error").GetString()));
    }

    [Fact]
    public async Task ScopesTakeSeededPcsOnlyWhileCollectionIsPaused()
    {
        await using var app = Isolated();
        var client = As(app);
        var (status, body) = await Send(client, HttpMethod.Put, "/collection/scopes", """{"hosts":[{"hostId":1,"profile":"basic"},{"hostId":2,"profile":"cpu-gpu"}]}""");
        // The first save gives revision 1, and both hosts are counted as configured.
        Assert.Equal((HttpStatusCode.OK, 1, 2), (status, body.GetProperty("revision").GetInt32(), body.GetProperty("configuredHosts").GetInt32()));
        // Host 77 is not among the seeded PCs.
        var unknown = await Send(client, HttpMethod.Put, "/collection/scopes", """{"hosts":[{"hostId":77,"profile":"basic"}]}""");
        Assert.Equal((HttpStatusCode.BadRequest, "unknown_host_id"), (unknown.Status, unknown.Body.GetProperty("error").GetString()));

        Assert.Equal(HttpStatusCode.OK, (await Send(client, HttpMethod.Put, "/collection", """{"enabled":true}""")).Status);
        // While collection is enabled, even an empty scope list is refused.
        var busy = await Send(client, HttpMethod.Put, "/collection/scopes", """{"hosts":[]}""");
        Assert.Equal((HttpStatusCode.Conflict, "collection_not_paused"), (busy.Status, busy.Body.GetProperty("error").GetString()));
    }

    /// <summary>
    /// These cases use the shared host without isolation, because every case is refused before
    /// anything is saved.
    /// </summary>
    [Theory]
    [InlineData("""{"hosts":null}""", "invalid_host_scopes")]
    [InlineData("""{"hosts":[{"hostId":0,"profile":"basic"}]}""", "invalid_host_scopes")]
    [InlineData("""{"hosts":[{"hostId":1,"profile":"turbo"}]}""", "invalid_host_scopes")]
    [InlineData("""{"hosts":[{"hostId":1,"profile":"basic"},{"hostId":1,"profile":"cpu"}]}""", "invalid_host_scopes")]
    [InlineData("""{"hosts":[{"hostId":1,"profile":"basic","extra":1}]}""", null)]
    [InlineData("""{"host":[]}""", null)]
    public async Task ScopesOfTheWrongShapeAreRefusedBeforeAnySave(string json, string? error)
    {
        // The first four cases fail validation with invalid_host_scopes: a null list, host id 0,
        // an unknown profile and a duplicated host. An extra property or a misnamed list fails at
        // binding, so their bodies are not checked.
        var (status, body) = await Send(host.Operator(), HttpMethod.Put, "/collection/scopes", json);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        if (error is not null) Assert.Equal(error, body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task EnabledCollectionSamplesTheSelectedPcsOfThisMachine()
    {
        await using var app = Isolated();
        var client = As(app);
        await Select(client, 1);
        await Cycle(app);

        var (status, body) = await Send(client, HttpMethod.Get, "?branchId=1&hostId=1");
        Assert.Equal((HttpStatusCode.OK, "ok"), (status, body.GetProperty("status").GetString()));
        var latest = body.GetProperty("latest");
        // The first line of /proc/meminfo gives total memory in kB, and multiplying by 1024 turns
        // it into bytes. The root drive's size must appear under the C-drive fields.
        var memTotal = long.Parse(File.ReadLines("/proc/meminfo").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
        Assert.Equal(memTotal, latest.GetProperty("memoryTotalBytes").GetInt64());
        Assert.Equal(new DriveInfo("/").TotalSize, latest.GetProperty("diskCTotalBytes").GetInt64());
        Assert.NotEmpty(body.GetProperty("points").EnumerateArray());
        Assert.Equal("C:", body.GetProperty("hardware").GetProperty("disks")[0].GetProperty("id").GetString());

        // PC 5 belongs to branch 2, so asking for it under branch 1 returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(client, HttpMethod.Get, "?branchId=1&hostId=5")).Status);
        // A maxPoints of 1 is refused as a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, HttpMethod.Get, "?branchId=1&hostId=1&maxPoints=1")).Status);
    }

    [Fact]
    public async Task ReportCountsPcsWithoutSamplesAsAwaiting()
    {
        await using var app = Isolated();
        var client = As(app);
        await Select(client, 1, 2);
        var before = (await Send(client, HttpMethod.Get, "/report?branchId=1")).Body;
        // Before any cycle, all six PCs in branch 1 are counted and all are awaiting samples, even
        // though only two are selected.
        Assert.Equal((6, 0, 6), Summary(before));
        await Cycle(app);

        var report = (await Send(client, HttpMethod.Get, "/report?branchId=1")).Body;
        // After one cycle, PCs 1 and 2 are measured and the other four still await samples.
        Assert.Equal((6, 2, 4), Summary(report));
        var rows = report.GetProperty("rows").EnumerateArray().ToDictionary(r => r.GetProperty("hostId").GetInt32());
        Assert.True(rows[1].GetProperty("latestAt").TryGetDateTimeOffset(out _));
        Assert.True(rows[1].GetProperty("cpuLoadMeanPercent").GetDouble() is >= 0 and <= 100);
        Assert.True(rows[1].GetProperty("memoryUsedMaxPercent").GetDouble() is > 0 and <= 100);
        Assert.True(rows[1].GetProperty("diskUsedMaxPercent").GetDouble() is > 0 and <= 100);
        Assert.Equal(JsonValueKind.Number, rows[1].GetProperty("cpuLoadMaxPercent").ValueKind);
        // PC 3 was never selected, so it is stale and has a null latestAt.
        Assert.Equal((false, true, JsonValueKind.Null), (rows[1].GetProperty("stale").GetBoolean(), rows[3].GetProperty("stale").GetBoolean(), rows[3].GetProperty("latestAt").ValueKind));

        static (int, int, int) Summary(JsonElement report) => (report.GetProperty("summary").GetProperty("totalHosts").GetInt32(),
            report.GetProperty("summary").GetProperty("measuredHosts").GetInt32(), report.GetProperty("summary").GetProperty("awaitingSamples").GetInt32());
    }

    [Fact]
    public async Task LatestListsEachPcCompactWithStaleness()
    {
        await using var app = Isolated();
        var client = As(app);
        await Select(client, 1);
        await Cycle(app);

        var hosts = (await Send(client, HttpMethod.Get, "/latest?branchId=1&compact=true")).Body.GetProperty("hosts").EnumerateArray()
            .ToDictionary(h => h.GetProperty("hostId").GetInt32());
        // Every PC in branch 1 is listed, whether or not it is selected.
        Assert.Equal([1, 2, 3, 21, 22, 23], hosts.Keys.Order());
        var latest = hosts[1].GetProperty("latest");
        // The compact form keeps only these properties, in this order.
        Assert.Equal(["at", "cpuTemperatureC", "gpuTemperatureC", "diskUsedBytes", "diskTotalBytes", "disks"], latest.EnumerateObject().Select(p => p.Name));
        Assert.Equal("C:", latest.GetProperty("disks")[0].GetProperty("id").GetString());
        // PC 2 was not selected in this test, so it is stale and has no latest sample.
        Assert.Equal((false, true, JsonValueKind.Null), (hosts[1].GetProperty("stale").GetBoolean(), hosts[2].GetProperty("stale").GetBoolean(), hosts[2].GetProperty("latest").ValueKind));
    }

    [Fact]
    public async Task AHangingSamplerIsQuarantinedUntilResetWhilePaused()
    {
        // A test-only sampler that never finishes: the PC's stand-in stops waiting after the
        // reader's WaitTimeout of 22 s.
        var hanging = Encoding.UTF8.GetBytes("#!/bin/sh\n#" + new string('-', 1000) + "\nexec sleep 120\n");
        await using var app = Isolated(new NativeHostMetricsReader(() => hanging));
        var client = As(app);
        await Select(client, 3);
        // This cycle waits out the reader's timeout before marking PC 3, so the test takes over 22
        // seconds.
        await Cycle(app);

        var pc = (await Send(client, HttpMethod.Get, "/collection/scopes")).Body.GetProperty("hosts")[0];
        // The failed sample quarantines PC 3, and the scope listing shows why.
        Assert.Equal((3, true, "sample_failed"), (pc.GetProperty("hostId").GetInt32(), pc.GetProperty("quarantined").GetBoolean(), pc.GetProperty("reason").GetString()));
        // A reset needs confirmStopped. Even with it, the reset is refused while collection is
        // enabled, and it succeeds only after disabling.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, HttpMethod.Post, "/collection/hosts/3/reset", "{}")).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await Send(client, HttpMethod.Post, "/collection/hosts/3/reset", """{"confirmStopped":true}""")).Status);
        Assert.Equal(HttpStatusCode.OK, (await Send(client, HttpMethod.Put, "/collection", """{"enabled":false}""")).Status);
        var (status, body) = await Send(client, HttpMethod.Post, "/collection/hosts/3/reset", """{"confirmStopped":true}""");
        Assert.Equal((HttpStatusCode.OK, false), (status, body.GetProperty("hosts")[0].GetProperty("quarantined").GetBoolean()));
    }

    [Fact]
    public async Task StoppingTheHostRemovesTheSamplerCopiesFromThePcs()
    {
        // The folder is shared with the other tests in the collection, so only copies created
        // after this snapshot are counted.
        var temp = Path.Combine(host.DataDirectory, "hosts", "2", "Temp");
        string[] Copies() => Directory.Exists(temp) ? Directory.GetDirectories(temp, "fenmeno-hw-*") : [];
        var before = Copies();
        // The factory is not disposed by a using statement, because disposing it is the step under
        // test.
        var app = Isolated();
        await Select(As(app), 2);
        await Cycle(app);
        var copies = Copies().Except(before).ToArray();
        // The cycle leaves exactly one new copy folder, which holds the telemetry executable.
        Assert.Single(copies);
        Assert.True(File.Exists(Path.Combine(copies[0], "FenmeNo.HardwareTelemetry.exe")));

        await app.DisposeAsync();
        // Disposing the factory stops the host, and that removes the copy folder.
        Assert.False(Directory.Exists(copies[0]));
    }
}
