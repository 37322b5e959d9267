/*
 * Tests the game-progress pieces directly without HTTP: option loading, the collection switch
 * file, the native reader, the SQLite store and the collector. Batch builds spool JSON whose
 * records run from oldest to last, Options writes JSON to a file and loads it, and Hosts renders
 * host entries that point at Spool. Each test instance gets its own temporary folder, deleted in
 * Dispose. HostFixture comes from HostCollection; the collector test seeds a spool file into its
 * data directory and resolves services from it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Gizmo;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace GizmoV3.Plugin.FenmeNo.Tests;

[Collection(nameof(HostCollection))]
public sealed class GameProgressTests(HostFixture host) : IDisposable
{
    /// <summary>
    /// The PC-side Windows path; the cycle test seeds the matching file under
    /// hosts/1/C/ProgramData/FenmeNo/GameProgress in the data directory.
    /// </summary>
    private const string Spool = @"C:\ProgramData\FenmeNo\GameProgress\gp-tests-dota2.json";
    /// <summary>
    /// A 64-character tester key; the options test replaces KEY with it and expects AuthorizeTester
    /// to accept its upper-case form when the options load as configured.
    /// </summary>
    private const string Key = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    private static readonly GameProgressSource Source = new("dota2", Spool);
    /// <summary>
    /// Camel-case names suit the spool fields, the snake_case names inside snapshot are written as
    /// given, and null values are dropped, so a version 1 record has no match_observation property
    /// at all.
    /// </summary>
    private static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// xUnit creates a new instance for each test, so each test writes to a folder of its own.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fenmeno-gp-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A spool batch of records oldest..last; version 1 carries no match observation.</summary>
    private static byte[] Batch(int version, int oldest, int last, string game = "dota2") => JsonSerializer.SerializeToUtf8Bytes(new
    {
        version, game, streamId = "11111111-1111-4111-8111-111111111111", generatedAtUnixMs = 1765650000000L,
        oldestSequence = oldest, lastSequence = last, droppedRecords = 0,
        records = Enumerable.Range(oldest, last - oldest + 1).Select(s => new
        {
            sequence = s, segmentId = "22222222-2222-4222-8222-222222222222", observedAtUnixMs = 1765650000000L + s,
            kind = s == 1 ? "baseline" : "sample", diagnosticOnly = true, eligibleForProduction = false,
            snapshot = new
            {
                match_observation = version == 2 ? new
                {
                    id = "33333333-3333-4333-8333-333333333333", participant_epoch = "44444444-4444-4444-8444-444444444444",
                    identity_status = "unverified", lifecycle = "playing", result = "unknown", result_source = "unknown", start_observed = true,
                } : null,
                role = "player", metrics = new { kills = s },
            },
        }),
    }, Camel);

    /// <summary>
    /// Writes the JSON to options.json in the test folder and loads it with the real loader, so
    /// each case also goes through file reading.
    /// </summary>
    private GameProgressLabOptions Options(string json)
    {
        var path = Path.Combine(_dir, "options.json");
        File.WriteAllText(path, json);
        return GameProgressLabOptions.Load(path);
    }

    /// <summary>
    /// Each id becomes one host with a single dota2 file at Spool, with backslashes doubled for
    /// JSON; e.g. Hosts(5) gives
    /// {"hostId":5,"files":[{"game":"dota2","path":"C:\\ProgramData\\FenmeNo\\GameProgress\\gp-tests-dota2.json"}]}.
    /// </summary>
    private static string Hosts(params int[] ids) => string.Join(",", ids.Select(id => $$"""{"hostId":{{id}},"files":[{"game":"dota2","path":"{{Spool.Replace(@"\", @"\\")}}"}]}"""));

    [Fact]
    public async Task CycleImportsTheSpoolFilesOfConnectedSelectedHosts()
    {
        // Seed: hosts 1 and 3 are connected with branch 1, host 4 has no group, host 5 is offline.
        var spool = Path.Combine(host.DataDirectory, "hosts", "1", "C", "ProgramData", "FenmeNo", "GameProgress");
        Directory.CreateDirectory(spool);
        // Only host 1 gets a spool file: a version 2 batch with records 1 and 2.
        File.WriteAllBytes(Path.Combine(spool, "gp-tests-dota2.json"), Batch(2, 1, 2));
        var options = Options($$"""{"version":1,"enabled":true,"hosts":[{{Hosts(1, 3, 4, 5)}}]}""");
        var access = new NativeGameProgressHostAccess(options, host.Services.GetRequiredService<IServiceScopeFactory>(), new NativeGameProgressReader());
        // Hosts 4 and 5 drop out, leaving branch 1 paired with hosts 1 and 3, in that order.
        Assert.Equal([new(1, 1), new(1, 3)], await access.ConnectedSelectedAsync(default));

        using var store = new GameProgressStore(Path.Combine(_dir, "gp.sqlite"));
        // The switch file starts from options.Enabled, so collection is on for this cycle.
        var collector = new GameProgressCollector(options, access, store, NullLogger<GameProgressCollector>.Instance,
            new GameProgressCollectionControl(Path.Combine(_dir, "switch.json"), options.Enabled));
        var cycle = await collector.CollectOnceAsync();
        // Host 3 has no spool file, so its read fails.
        Assert.Equal(("partial", 2, 1, 1), (cycle.Status, cycle.Attempted, cycle.Accepted, cycle.Failed));
        // Host 1's latest stored record is 2, the last record of the seeded batch.
        Assert.Equal(2, (await store.ReadLatestAsync(new(1, 1), "dota2"))!.Sequence);
    }

    /// <summary>
    /// Cases cover a missing file, unparsable JSON, a disabled file, a repeated version key, two
    /// paths that differ only in case, the unknown game quake, the tester key abc, and a
    /// well-formed file with the 64-character key.
    /// </summary>
    [Theory]
    [InlineData(null, "not_configured")]
    [InlineData("not json", "invalid_config")]
    [InlineData("""{"version":1,"enabled":false}""", "disabled")]
    [InlineData("""{"version":1,"version":1,"enabled":true,"hosts":[HOSTS]}""", "invalid_config")]
    [InlineData("""{"version":1,"enabled":true,"hosts":[{"hostId":5,"files":[{"game":"dota2","path":"C:\\a\\b.json"},{"game":"dota2","path":"c:\\A\\B.JSON"}]}]}""", "invalid_config")]
    [InlineData("""{"version":1,"enabled":true,"hosts":[{"hostId":5,"files":[{"game":"quake","path":"C:\\a\\b.json"}]}]}""", "invalid_config")]
    [InlineData("""{"version":1,"enabled":true,"testerKey":"abc","hosts":[HOSTS]}""", "invalid_config")]
    [InlineData("""{"version":1,"enabled":true,"testerKey":"KEY","hosts":[HOSTS]}""", "configured")]
    public void OptionsLoadGivesDisabledForMissingOrInvalidFiles(string? json, string reason)
    {
        // The missing case reads a path that was never written; the others replace HOSTS with one
        // host 5 entry and KEY with the test key.
        var options = json is null ? GameProgressLabOptions.Load(Path.Combine(_dir, "missing.json"))
            : Options(json.Replace("HOSTS", Hosts(5)).Replace("KEY", Key));
        // Enabled is true only for configured; every other reason comes with collection off.
        Assert.Equal((reason == "configured", reason), (options.Enabled, options.Reason));
        // The upper-cased key is accepted only when the options loaded as configured, so no failed
        // load authorizes a tester.
        Assert.Equal(reason == "configured", options.AuthorizeTester(Key.ToUpperInvariant()));
    }

    [Fact]
    public async Task SwitchChangesNeedTheRevisionAndSurviveReload()
    {
        var path = Path.Combine(_dir, "switch.json");
        // configured: true lets a switch without a file start enabled, with a fresh revision.
        var control = new GameProgressCollectionControl(path, configured: true);
        var first = control.State;
        Assert.True(first.Enabled);
        // The revision is 32 hex digits without dashes, Guid format N; parsing it here fails the
        // test otherwise.
        var revision = Guid.ParseExact(first.Revision, "N");
        // A random revision doesn't match, so the change throws a conflict exception; the next
        // change then succeeds with the original revision, showing that the state was left
        // unchanged.
        await Assert.ThrowsAsync<GameProgressSettingsConflictException>(() => control.ChangeAsync(false, Guid.NewGuid(), true, default));
        var changed = await control.ChangeAsync(false, revision, true, default);
        Assert.False(changed.Enabled);
        Assert.NotEqual(first.Revision, changed.Revision);
        // A second control on the same path must read back the saved state and revision.
        var reloaded = new GameProgressCollectionControl(path, configured: true).State;
        Assert.Equal((false, changed.Revision), (reloaded.Enabled, reloaded.Revision));
    }

    /// <summary>
    /// Only a well-formed file with a lower-case revision, loaded with configured true, stays
    /// enabled; configured false, an upper-case revision or unparsable JSON each give disabled.
    /// </summary>
    [Theory]
    [InlineData("""{"version":1,"enabled":true,"revision":"0123456789abcdef0123456789abcdef"}""", true, true)]
    [InlineData("""{"version":1,"enabled":true,"revision":"0123456789abcdef0123456789abcdef"}""", false, false)]
    [InlineData("""{"version":1,"enabled":true,"revision":"0123456789ABCDEF0123456789ABCDEF"}""", true, false)]
    [InlineData("not json", true, false)]
    public void SwitchFileLoadFailsClosed(string json, bool configured, bool enabled)
    {
        var path = Path.Combine(_dir, "switch.json");
        File.WriteAllText(path, json);
        Assert.Equal(enabled, new GameProgressCollectionControl(path, configured).State.Enabled);
    }

    [Fact]
    public async Task OnlyTheReadersLatestBatchImportsAndSeenSequencesAreSkipped()
    {
        // Host 7 is marked connected, and MapPath then gives the local file that stands for host
        // 7's Spool path.
        var connections = new HostConnections();
        connections.Set(7, true);
        var computer = new HostComputerService(Path.Combine(_dir, "hosts"), connections);
        var file = computer.MapPath(7, Spool);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // A version 1 batch behind a byte order mark.
        File.WriteAllBytes(file, [0xEF, 0xBB, 0xBF, .. Batch(1, 1, 2)]);
        var reader = new NativeGameProgressReader();
        var first = await reader.ReadAsync(computer, 7, Source, default);
        // A read belongs to the host it came from: host 8 may not import host 7's batch.
        Assert.False(reader.CanImport(8, first));
        using var store = new GameProgressStore(Path.Combine(_dir, "gp.sqlite"));
        var scope = new GameProgressScope(1, 7);
        // The store calls the callback before it writes; when the callback returns false the
        // import is refused as collection_inhibited, as the last import of first below shows.
        var stored = await store.ImportAsync(scope, first, DateTimeOffset.UtcNow, () => reader.CanImport(7, first));
        // Both records 1 and 2 are stored.
        Assert.Equal(("stored", 2), (stored.Status, stored.StoredRecords));

        File.WriteAllBytes(file, Batch(1, 2, 3));
        var second = await reader.ReadAsync(computer, 7, Source, default);
        var overlap = await store.ImportAsync(scope, second, DateTimeOffset.UtcNow, () => reader.CanImport(7, second));
        // The second batch covers 2 to 3; record 2 is already stored, so only 3 is added and the
        // last sequence becomes 3.
        Assert.Equal(("stored", 1, 3L), (overlap.Status, overlap.StoredRecords, overlap.LastSequence));
        // The same batch imported again adds nothing and reports duplicate, even though its
        // callback allows the import.
        Assert.Equal("duplicate", (await store.ImportAsync(scope, second, DateTimeOffset.UtcNow, () => true)).Status);
        // The first batch is superseded by the second read.
        Assert.Equal("collection_inhibited", (await store.ImportAsync(scope, first, DateTimeOffset.UtcNow, () => reader.CanImport(7, first))).Status);

        File.WriteAllBytes(file, Batch(1, 1, 1, "cs2"));
        // A cs2 batch read through the dota2 source fails with game_progress_profile.
        Assert.Equal("game_progress_profile", (await Assert.ThrowsAsync<FormatException>(() => reader.ReadAsync(computer, 7, Source, default))).Message);
        // One byte over MaxBytes fails with InvalidDataException, not with the FormatException
        // that a parse error gives.
        File.WriteAllBytes(file, new byte[GameProgressRules.MaxBytes + 1]);
        await Assert.ThrowsAsync<InvalidDataException>(() => reader.ReadAsync(computer, 7, Source, default));
        // The same source with a forward-slash path is refused with NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => reader.ReadAsync(computer, 7, Source with { Path = "C:/gp/a.json" }, default));
    }

    [Fact]
    public async Task AnHourRollupCountsTheSamplesOfTheWholeHour()
    {
        using var store = new GameProgressStore(Path.Combine(_dir, "gp.sqlite"));
        var scope = new GameProgressScope(1, 7);
        // Ten days back, only the hour rollups are still retained, so the read takes them.
        var hour = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.AddDays(-10).ToUnixTimeSeconds() / 3600 * 3600);
        Assert.Equal("stored", (await store.ImportAsync(scope, GameProgressRules.Parse(Batch(1, 1, 1)), hour.AddMinutes(1), () => true)).Status);
        Assert.Equal("stored", (await store.ImportAsync(scope, GameProgressRules.Parse(Batch(1, 2, 2)), hour.AddMinutes(50), () => true)).Status);
        // A limit of one over the whole hour must yield a single point, and its kills aggregate
        // must count both samples.
        var point = Assert.Single((await store.ReadSamplesAsync(scope, "dota2", hour, hour.AddHours(1), limit: 1)).Points);
        Assert.Equal(2, point.Aggregates["kills"].KnownCount);
    }

    [Fact]
    public async Task TheAnonymousPostGameSnapshotEndsAVerifiedMatchAndKeepsItsResult()
    {
        // The example spool file from the source tree, a version 2 batch read through Example.
        var example = File.ReadAllText(Path.Combine(GameProgressLabHost.Example, "hosts", "1", "C", "ProgramData", "FenmeNo", "GameProgress", "dota2.json"));
        // Record 3 continues the example's stream and match ids with the match ended, its identity
        // verified, and its result unknown.
        var postGame = """{"version":2,"game":"dota2","streamId":"11111111-1111-4111-8111-111111111111","generatedAtUnixMs":1765650120000,"oldestSequence":3,"lastSequence":3,"droppedRecords":0,"records":[{"sequence":3,"segmentId":"22222222-2222-4222-8222-222222222222","observedAtUnixMs":1765650120000,"kind":"sample","diagnosticOnly":true,"eligibleForProduction":false,"snapshot":{"match_observation":{"id":"33333333-3333-4333-8333-333333333333","participant_epoch":"44444444-4444-4444-8444-444444444444","identity_status":"verified_self","lifecycle":"ended","result":"unknown","result_source":"unknown","start_observed":true},"role":"menu_or_unknown","match_id":"7654321","phase":"DOTA_GAMERULES_STATE_POST_GAME","metrics":{}}}]}""";
        using var store = new GameProgressStore(Path.Combine(_dir, "gp.sqlite"));
        var scope = new GameProgressScope(1, 7);
        var now = DateTimeOffset.UtcNow;
        foreach (var batch in new[] { example, postGame })
            Assert.Equal("stored", (await store.ImportAsync(scope, GameProgressRules.Parse(System.Text.Encoding.UTF8.GetBytes(batch)), now, () => true)).Status);
        var match = Assert.Single((await store.ReadMatchesAsync(scope, "dota2", now.AddMinutes(-1), now)).Matches);
        // The ended snapshot with an unknown result keeps the win already stored from the example
        // and makes sequence 3 the match's last.
        Assert.Equal(("ended", "win", 3L), (match.Lifecycle, match.Result, match.LastSequence));
    }

    /// <summary>Each case edits the example version 2 spool file; "" leaves it valid.</summary>
    [Theory]
    [InlineData("", "", "")]
    [InlineData("\"lastSequence\":2", "\"lastSequence\":3", "game_progress_window")]
    [InlineData("\"sequence\":2", "\"sequence\":1", "game_progress_record")]
    [InlineData("\"version\":2", "\"version\":1", "game_progress_match_version")]
    [InlineData("\"result_source\":\"gsi_winner\"", "\"result_source\":\"terminal_score\"", "game_progress_match_result")]
    [InlineData("\"kills\":5", "\"kills\":5.5", "game_progress_value")]
    [InlineData("\"eventType\":\"result_observed\"", "\"eventType\":\"kills_up\"", "game_progress_event")]
    [InlineData("\"droppedRecords\":0", "\"droppedRecords\":0,\"droppedRecords\":0", "game_progress_duplicate_key")]
    [InlineData("\"droppedRecords\":0", "\"droppedRecords\":0,\"extra\":0", "game_progress_json")]
    public void ParseRefusesBatchesOutsideTheRules(string from, string to, string code)
    {
        // Each from string must occur in the example; if one no longer does, Replace leaves the
        // JSON unchanged, Parse succeeds, and that case fails.
        var json = File.ReadAllText(Path.Combine(GameProgressLabHost.Example, "hosts", "1", "C", "ProgramData", "FenmeNo", "GameProgress", "dota2.json"));
        var bytes = System.Text.Encoding.UTF8.GetBytes(from == "" ? json : json.Replace(from, to));
        // An empty from parses the example untouched and expects its two records.
        if (code == "") Assert.Equal(2, GameProgressRules.Parse(bytes).Records.Count);
        else Assert.Equal(code, Assert.Throws<FormatException>(() => GameProgressRules.Parse(bytes)).Message);
    }

    [Fact]
    public async Task AnUnfinishedReadBlocksTheHostAndItsImports()
    {
        var reader = new NativeGameProgressReader();
        var slow = new SlowComputer();
        // Open is already complete, so the first read finishes at once.
        slow.Open.SetResult((new MemoryStream(Batch(1, 1, 1)), "", Batch(1, 1, 1).Length));
        var done = await reader.ReadAsync(slow, 7, Source, default);
        // A fresh completion source makes the next read wait until SetResult is called.
        slow.Open = new();
        var pending = reader.ReadAsync(slow, 7, Source, default);
        // A second read for host 7 while one is still pending throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => reader.ReadAsync(slow, 7, Source, default));
        // While a read is pending, even the last completed batch can't be imported.
        Assert.False(reader.CanImport(7, done));
        slow.Open.SetResult((new MemoryStream(Batch(1, 1, 1)), "", Batch(1, 1, 1).Length));
        // Once the pending read completes, its own batch becomes importable.
        Assert.True(reader.CanImport(7, await pending));
    }

    /// <summary>
    /// Its open call returns Open's task, so a read through it waits until the test sets a result.
    /// </summary>
    public sealed class SlowComputer
    {
        public TaskCompletionSource<(Stream, string, long)> Open { get; set; } = new();

        public Task<(Stream, string, long)> FileSystemOpenReadAsync(int hostId, FileSystemOpenModel model, CancellationToken token) => Open.Task;
    }
}
