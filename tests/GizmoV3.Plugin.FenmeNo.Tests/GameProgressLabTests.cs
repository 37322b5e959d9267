/*
 * Runs the game-progress lab endpoints end to end against a real Kestrel host.
 * GameProgressLabHost, used as a class fixture, clears old lab files, copies the example lab
 * options into the plug-in folder and the example spool tree into a fresh data directory, starts
 * the server, then records the start time; disposal removes both again. GameProgressLabTests share
 * that single host, so the collection switch and the last cycle carry over from one test to the
 * next. Collect retries while the lab answers 409, and every JSON read goes through Json, which
 * first requires 200 OK.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using GizmoV3.Plugin.FenmeNo.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>
/// The example host on Kestrel (the lab gate needs a loopback peer), with the example lab options
/// in the plug-in folder and the example spool files on PCs 1 and 2, as the README sets them up.
/// </summary>
public sealed class GameProgressLabHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// Root climbs from the test binaries' folder to the folder holding the solution file, so the
    /// example files are read from the source tree and not from the build output.
    /// </summary>
    public static readonly string Example = Path.Combine(Root(AppContext.BaseDirectory), "stubs", "game-progress");
    /// <summary>
    /// A new temporary folder for each host instance; it becomes the app's DataDirectory setting
    /// and is deleted recursively in DisposeAsync.
    /// </summary>
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("fenmeno-gp-lab-").FullName;
    /// <summary>
    /// Set only after StartServer returns, so the background-cycle test measures its 18-second
    /// threshold from a running server.
    /// </summary>
    public DateTimeOffset Started { get; }

    public GameProgressLabHost()
    {
        // File.Copy without overwrite throws when the target exists, so a lab options file left
        // behind by an earlier run is removed first.
        Clean();
        File.Copy(Path.Combine(Example, "fenmeno-game-progress-lab.local.json"), Path.Combine(PathHelper.PluginDir, "fenmeno-game-progress-lab.local.json"));
        foreach (var file in Directory.GetFiles(Path.Combine(Example, "hosts"), "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path below hosts, e.g.
            // hosts/1/C/ProgramData/FenmeNo/GameProgress/dota2.json is copied to that same
            // relative path under DataDirectory/hosts.
            var target = Path.Combine(DataDirectory, "hosts", Path.GetRelativePath(Path.Combine(Example, "hosts"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // Kestrel is chosen before StartServer so the server listens on a real socket and the
        // clients created later connect over it.
        UseKestrel();
        StartServer();
        Started = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Moves up one parent folder per call until the solution file is found; TrimEnd('/') stops a
    /// trailing slash from making GetDirectoryName return the same folder again.
    /// </summary>
    private static string Root(string folder) => File.Exists(Path.Combine(folder, "GizmoV3.Plugin.FenmeNo.slnx")) ? folder : Root(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    private static void Clean()
    {
        // The pattern matches every file in the plug-in folder whose name starts with
        // fenmeno-game-progress-lab., so it removes the copied .local.json and any other lab file
        // there.
        foreach (var file in Directory.GetFiles(PathHelper.PluginDir, "fenmeno-game-progress-lab.*")) File.Delete(file);
    }

    /// <summary>
    /// Runs the app in the Production environment and points its DataDirectory setting at the
    /// copied spool tree.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.UseEnvironment("Production").UseSetting("DataDirectory", DataDirectory).UseSetting("Integrations:0:TypeGuid", "");

    /// <summary>
    /// Every client sends Basic authorization; the lab key header is added only for a non-null key,
    /// so passing null lets LabGateHidesTheRoutes test a request without it.
    /// </summary>
    public HttpClient Client(string? key = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin")));
        if (key is not null) client.DefaultRequestHeaders.Add("X-FenmeNo-Lab-Key", key);
        return client;
    }

    public override async ValueTask DisposeAsync()
    {
        // The server is shut down first, and only then are the lab options and the data folder it
        // was using deleted.
        await base.DisposeAsync();
        Clean();
        Directory.Delete(DataDirectory, true);
    }
}

/// <summary>
/// Shares HostCollection with the other host tests so they don't run in parallel with it, and takes
/// one lab host for all tests of this class.
/// </summary>
[Collection(nameof(HostCollection))]
public sealed class GameProgressLabTests(GameProgressLabHost lab) : IClassFixture<GameProgressLabHost>
{
    private const string Lab = "/api/fenmeno/lab/game-progress/v1";
    /// <summary>
    /// The collection switch route lies outside the lab prefix.
    /// </summary>
    private const string Switch = "/api/fenmeno/game-progress/v1/collection";
    /// <summary>
    /// One client per test instance, carrying the default lab key.
    /// </summary>
    private readonly HttpClient _client = lab.Client();

    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        // Asserting 200 before parsing makes a failed call stop the test at its status code
        // instead of at a JSON parse error.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>Collects now, waiting out a background cycle that holds the collector.</summary>
    private async Task<JsonElement> Collect()
    {
        for (var attempt = 0; ; attempt++)
        {
            var response = await _client.PostAsync(Lab + "/collect", null);
            // Up to 20 retries 100 ms apart, about two seconds; the 21st response, or any status
            // other than 409, goes to Json, which fails unless it is 200.
            if (response.StatusCode != HttpStatusCode.Conflict || attempt == 20) return await Json(response);
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Flattens a cycle into status,attempted,accepted,failed, e.g. "completed,2,2,0" for two hosts
    /// attempted, two accepted and none failed.
    /// </summary>
    private static string Cycle(JsonElement cycle) => string.Join(",", new[] { "status", "attempted", "accepted", "failed" }.Select(p => cycle.GetProperty(p).ToString()));

    [Fact]
    public async Task BackgroundCycleImportsEachConfiguredPcAbout20SecondsAfterStart()
    {
        // Polls the status once a second, for 70 tries at most.
        for (var tries = 0; tries < 70; tries++)
        {
            var last = (await Json(await _client.GetAsync(Lab + "/status"))).GetProperty("lastCycle");
            // A cycle counts only when its time is a string, later than Started plus 18 seconds,
            // and its status is completed; anything else means polling goes on.
            if (last.GetProperty("at").ValueKind == JsonValueKind.String && last.GetProperty("at").GetDateTimeOffset() > lab.Started.AddSeconds(18)
                && last.GetProperty("status").GetString() == "completed")
            {
                Assert.Equal("completed,2,2,0", Cycle(last));
                return;
            }
            await Task.Delay(1000);
        }
        Assert.Fail("No background cycle completed.");
    }

    [Fact]
    public async Task CollectNowImportsAndARepeatStaysCompleted()
    {
        Assert.Equal("completed,2,2,0", Cycle(await Collect()));
        // A second collect reads the same spool files again and must still report two hosts
        // accepted and none failed.
        Assert.Equal("completed,2,2,0", Cycle(await Collect()));
    }

    [Fact]
    public async Task StatusGivesTheSwitchHostsAndLastCycle()
    {
        var status = await Json(await _client.GetAsync(Lab + "/status"));
        Assert.True(status.GetProperty("enabled").GetBoolean());
        Assert.True(status.GetProperty("state").GetProperty("historyRetained").GetBoolean());
        // The status counts three hosts, while a cycle attempts two.
        Assert.Equal(3, status.GetProperty("hosts").GetInt32());
        Assert.Equal(JsonValueKind.String, status.GetProperty("lastCycle").GetProperty("status").ValueKind);
    }

    [Fact]
    public async Task CatalogListsTheCollectableGames()
    {
        var catalog = await Json(await _client.GetAsync(Lab + "/catalog"));
        // The order of the ids is part of the expectation: dota2 comes before cs2.
        Assert.Equal(["dota2", "cs2"], catalog.GetProperty("games").EnumerateArray().Select(g => g.GetProperty("id").GetString()));
    }

    [Fact]
    public async Task HostReadsGiveTheImportedVersion2AndVersion1Batches()
    {
        // Before any collect, a latest read for host 5 gives 204 No Content rather than an error.
        Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync(Lab + "/hosts/5/latest?game=dota2")).StatusCode);
        await Collect();
        // Each tuple holds a host, the kills expected in its first sample, and its expected match
        // count: host 1 has one match, host 2 none.
        foreach (var (host, kills, matches) in new[] { (1, 5, 1), (2, 2, 0) })
        {
            var path = $"{Lab}/hosts/{host}/";
            // For both hosts the latest sequence is 2 and there is one episode holding two
            // records.
            Assert.Equal(2, (await Json(await _client.GetAsync(path + "latest?game=dota2"))).GetProperty("sequence").GetInt64());
            var point = (await Json(await _client.GetAsync(path + "samples?game=dota2"))).GetProperty("points")[0];
            Assert.Equal(kills, point.GetProperty("metrics").GetProperty("kills").GetInt32());
            var episodes = (await Json(await _client.GetAsync(path + "episodes?game=dota2"))).GetProperty("episodes");
            Assert.Equal((1, 2), (episodes.GetArrayLength(), episodes[0].GetProperty("records").GetInt32()));
            var board = await Json(await _client.GetAsync(path + "matches?game=dota2"));
            Assert.Equal(matches, board.GetProperty("matches").GetArrayLength());
        }
        var match = (await Json(await _client.GetAsync(Lab + "/hosts/1/matches?game=dota2"))).GetProperty("matches")[0];
        // Host 1's only match carries result win and completeness observed_from_start.
        Assert.Equal("win,observed_from_start", match.GetProperty("result") + "," + match.GetProperty("completeness"));

        // Host 4 and the cs2 game on host 1 are 404; a sample range whose from lies after its to
        // is 400.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync(Lab + "/hosts/4/latest?game=dota2")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync(Lab + "/hosts/1/latest?game=cs2")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync(Lab + "/hosts/1/samples?game=dota2&from=2026-01-02T00:00:00Z&to=2026-01-01T00:00:00Z")).StatusCode);
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", null)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "X-Forwarded-For")]
    public async Task LabGateHidesTheRoutes(string? key, string? forwarded)
    {
        // All three cases must give 404 rather than 401 or 403: no key, a wrong key, or the right
        // key sent with X-Forwarded-For.
        var client = key is null ? lab.Client(null) : lab.Client(key);
        if (forwarded is not null) client.DefaultRequestHeaders.Add(forwarded, "10.0.0.1");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(Lab + "/status")).StatusCode);
    }

    [Fact]
    public async Task SwitchChangesWithTheRevisionItGives()
    {
        var read = await _client.GetAsync(Switch);
        // Switch reads carry Cache-Control no-store.
        Assert.Equal("no-store", read.Headers.CacheControl?.ToString());
        var revision = (await Json(read)).GetProperty("revision").GetString();
        // Builds a change body whose expectedRevision is the revision the caller last read.
        object Change(bool enabled, string? expected) => new { schemaVersion = 1, enabled, expectedRevision = expected, retainHistory = true };
        // The unknown property extra makes the body a 400 even with the current revision, and the
        // switch stays as it was, so the next change can use the same revision.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PutAsJsonAsync(Switch, new { schemaVersion = 1, enabled = false, expectedRevision = revision, retainHistory = true, extra = 1 })).StatusCode);

        var off = await Json(await _client.PutAsJsonAsync(Switch, Change(false, revision)));
        Assert.False(off.GetProperty("collection").GetBoolean());
        Assert.NotEqual(revision, off.GetProperty("revision").GetString());
        // With collection off, collect still answers 200, but its cycle status is disabled.
        Assert.Equal("disabled", (await Collect()).GetProperty("status").GetString());
        // The revision from before the change is now stale, so reusing it gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await _client.PutAsJsonAsync(Switch, Change(true, revision))).StatusCode);
        // Turning collection back on with the new revision leaves it on for the other tests that
        // share this host.
        var on = await Json(await _client.PutAsJsonAsync(Switch, Change(true, off.GetProperty("revision").GetString())));
        Assert.True(on.GetProperty("collection").GetBoolean());
    }
}
