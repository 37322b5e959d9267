/*
 * Tests the module-update path end to end. A ModuleUpdateGate hands out leases and drains them. A
 * ModuleUpdateBridge reads an enrollment and status files from a shared folder and signs requests
 * into its inbox. Above them sit the operator route and ModuleUpdateProtocol's version, MAC, age
 * and state rules, and the Python helper script runs with the repository's stubs/docker folder
 * first on PATH. Enroll writes the enrollment the bridge requires, WriteStatus plays the helper by
 * dropping a state into the outbox, and Until polls until the bridge reacts. Finish writes a
 * terminal state and waits for both gates to reopen, since a closed gate would refuse work in
 * later tests.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using FenmeNo.ModuleUpdater;
using GizmoV3.Plugin.FenmeNo.Helpers;
using GizmoV3.Plugin.FenmeNo.Rewards;
using GizmoV3.Plugin.FenmeNo.Services.ModuleUpdate;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>
/// The bridge folder lies in the plug-in folder, which the host's own bridge watches too; the host
/// collection keeps host tests from running meanwhile. Job tests run their own host, whose bridge has
/// read no enrollment yet; the shared host's bridge may follow the same outbox, so a test that drains
/// waits for its gate to reopen too.
/// </summary>
[Collection(nameof(HostCollection))]
public sealed class ModuleUpdateTests : IDisposable
{
    /// <summary>
    /// A fixed static path, so whatever one test leaves there is seen by the next unless Clean
    /// removes it.
    /// </summary>
    private static readonly string Folder = ModuleUpdateBridge.BridgeDirectory;
    private const string Route = "/api/fenmeno/module-update";
    /// <summary>
    /// Sixty-four hex characters, the shape of a lowercase SHA-256 hex digest.
    /// </summary>
    private static readonly string Sha = new('a', 64);
    private readonly ModuleUpdateGate gate = new();
    private readonly ModuleUpdateBridge bridge;
    private readonly HostFixture shared;

    public ModuleUpdateTests(HostFixture shared)
    {
        this.shared = shared;
        // Clean runs before the bridge is built so this test's bridge never sees files from an
        // earlier test.
        Clean();
        bridge = new(gate, new ModuleScriptLauncher(NullLogger<ModuleScriptLauncher>.Instance), NullLogger<ModuleUpdateBridge>.Instance);
    }

    public void Dispose()
    {
        // The bridge is disposed before Clean so it stops following the folder before the folder
        // is deleted.
        bridge.Dispose();
        Clean();
    }

    private static void Clean()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }

    [Fact]
    public async Task GateCountsEachLeaseOnceAndDrainWaitsForActiveLeases()
    {
        // Enter returns a lease, or null while the gate is closed; disposing a lease twice still
        // counts it once, so Active is back to zero.
        var lease = gate.Enter()!;
        lease.Dispose();
        lease.Dispose();
        Assert.Equal(0, gate.Active);
        lease = gate.Enter()!;
        // With one lease held, a 50 ms drain times out and returns false, yet the gate stays
        // closed, as the null from the next Enter shows.
        Assert.False(await gate.CloseAndDrainAsync(TimeSpan.FromMilliseconds(50), default));
        Assert.Null(gate.Enter());
        // A second drain stays pending until the held lease is released and then completes with
        // true; only Open admits work again.
        var drain = gate.CloseAndDrainAsync(TimeSpan.FromSeconds(10), default);
        Assert.False(drain.IsCompleted);
        lease.Dispose();
        Assert.True(await drain);
        gate.Open();
        Assert.NotNull(gate.Enter());
    }

    [Fact]
    public async Task DrainingClosesTheGateAndAcknowledgesATerminalStateReopensIt()
    {
        // The enrollment is written before StartAsync so the bridge starts enrolled.
        Enroll();
        await bridge.StartAsync(default);
        var id = Guid.NewGuid();
        WriteStatus(id, "draining");
        // A draining status closes the gate and the bridge answers with a .drained file in the
        // inbox; meanwhile a new request fails with UPDATE_BUSY.
        await Until(() => !gate.IsOpen && File.Exists(Path.Combine(Folder, "inbox", id + ".drained")));
        Assert.Equal("UPDATE_BUSY", (await Assert.ThrowsAsync<ModuleUpdateException>(() => bridge.RequestAsync("9.0.0", Sha, default))).Code);
        // A terminal state, here failed, reopens the gate.
        await Finish(id, "failed", gate);
        await bridge.StopAsync(default);
    }

    [Fact]
    public async Task RequestNeedsAnEnrollmentAndANewerVersion()
    {
        // Without enrollment.json the request fails with UPDATE_NOT_ENROLLED; with it, asking for
        // the running PluginManifest.Version fails with UPDATE_NOT_NEWER.
        Assert.Equal("UPDATE_NOT_ENROLLED", (await Assert.ThrowsAsync<ModuleUpdateException>(() => bridge.RequestAsync("9.0.0", Sha, default))).Code);
        Enroll();
        Assert.Equal("UPDATE_NOT_NEWER", (await Assert.ThrowsAsync<ModuleUpdateException>(() => bridge.RequestAsync(PluginManifest.Version, Sha, default))).Code);
    }

    [Fact]
    public async Task StatusShowsNotEnrolledThenTheEnrollmentWithoutARequest()
    {
        await using var host = new HostFixture();
        // A caller who is not an operator is refused with 403.
        using var user = await host.As("Basic", "alice:alice").GetAsync(Route);
        Assert.Equal(HttpStatusCode.Forbidden, user.StatusCode);
        Assert.Equal("not_enrolled", (await host.Operator().GetFromJsonAsync<JsonElement>(Route)).GetProperty("state").GetString());
        var enrollment = Enroll();
        var status = await host.Operator().GetFromJsonAsync<JsonElement>(Route);
        Assert.Equal((enrollment.Id, "linux-docker"), (status.GetProperty("enrollment").GetProperty("id").GetGuid(),
            status.GetProperty("enrollment").GetProperty("platform").GetString()));
        // With no request made yet, current is null.
        Assert.Equal(JsonValueKind.Null, status.GetProperty("current").ValueKind);
    }

    [Fact]
    public async Task PostSignsARequestIntoTheInboxForANewerVersionOneAtATime()
    {
        await using var host = new HostFixture();
        var enrollment = Enroll();
        // A sha256 of "ABC" gives 400 UPDATE_REQUEST_INVALID. A well-formed one gives 202, and the
        // returned id names the signed file in the inbox, which Verify accepts for this enrollment
        // at the current time.
        Assert.Equal("UPDATE_REQUEST_INVALID", await Post(host, "1.0.1", HttpStatusCode.BadRequest, "ABC"));
        var id = Guid.Parse(await Post(host, "1.0.1", HttpStatusCode.Accepted));
        ModuleUpdateProtocol.Verify(ModuleUpdateProtocol.Read<ModuleUpdateRequest>(File.ReadAllBytes(Path.Combine(Folder, "inbox", id + ".json"))),
            enrollment, DateTimeOffset.UtcNow);
        // Asking for the running version still gives UPDATE_NOT_NEWER while a request is open, so
        // the version is checked before the busy check. A second newer version then gives
        // UPDATE_BUSY.
        Assert.Equal("UPDATE_NOT_NEWER", await Post(host, PluginManifest.Version, HttpStatusCode.Conflict));
        Assert.Equal("UPDATE_BUSY", await Post(host, "1.0.2", HttpStatusCode.Conflict));
    }

    [Fact]
    public async Task DrainingRefusesTimeGrantsUntilATerminalState()
    {
        await using var host = new HostFixture();
        Enroll();
        var id = Guid.Parse(await Post(host, "1.0.1", HttpStatusCode.Accepted));
        // This host's own gate is the one its bridge closes when the draining status appears.
        var hostGate = host.Services.GetRequiredService<ModuleUpdateGate>();
        WriteStatus(id, "draining");
        await Until(() => !hostGate.IsOpen && File.Exists(Path.Combine(Folder, "inbox", id + ".drained")));
        // While draining, a time grant is refused with TIME_GRANT_MODULE_UPDATING and 503, and the
        // status route keeps reporting draining until rolled_back is written.
        var refused = await Assert.ThrowsAsync<TimeGrantException>(() =>
            host.Services.GetRequiredService<TimeGrantService>().GrantAsync(new("module-update-drain-test", 1, 1, 5), default));
        Assert.Equal(("TIME_GRANT_MODULE_UPDATING", 503), (refused.Code, refused.StatusCode));
        Assert.Equal("draining", await CurrentState(host));
        await Finish(id, "rolled_back", hostGate);
        Assert.Equal("rolled_back", await CurrentState(host));
    }

    /// <summary>
    /// The manifest route is answered here by a stand-in with the running version, as a host that
    /// the docker stand-in never restarted would answer.
    /// </summary>
    [Fact]
    public async Task HelperScriptUpdatesThenRollsBackWhenTheHostKeepsItsVersion()
    {
        // The helper runs for real with python3 against a temporary plugin folder holding a DLL
        // with "running build". The request carries the SHA-256 of new.dll, the file the helper is
        // pointed at.
        await using var host = new HostFixture();
        var enrollment = Enroll();
        string work = Directory.CreateTempSubdirectory("fenmeno-helper-").FullName, plugin = Directory.CreateDirectory(Path.Combine(work, "plugin")).FullName;
        string dll = Path.Combine(plugin, ModuleUpdateProtocol.DllName), update = Path.Combine(work, "new.dll"), script = Path.Combine(work, "module-update.py");
        File.WriteAllText(dll, "running build");
        File.WriteAllText(update, "new build");
        File.WriteAllBytes(script, ModuleScriptResources.Read("module-update.py"));
        var id = Guid.Parse(await Post(host, "1.0.1", HttpStatusCode.Accepted, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(update)))));
        // A copy with a new id and a replaced Mac is placed next to the real request; the helper
        // marks it failed with UPDATE_REQUEST_AUTH_INVALID while still processing the real one.
        var forged = ModuleUpdateProtocol.Read<ModuleUpdateRequest>(File.ReadAllBytes(Path.Combine(Folder, "inbox", id + ".json"))) with { Id = Guid.NewGuid(), Mac = new string('0', 64) };
        File.WriteAllBytes(Path.Combine(Folder, "inbox", forged.Id + ".json"), JsonSerializer.SerializeToUtf8Bytes(forged, ModuleUpdateProtocol.Json));
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port, which is read back from manifest.Urls for the
        // helper's last argument.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var manifest = builder.Build();
        manifest.MapGet("/api/fenmeno/manifest", () => new { name = "GizmoV3.Plugin.FenmeNo", version = PluginManifest.Version });
        await manifest.StartAsync();
        // Arguments are the script, the container name host-1, the plugin folder, the bridge
        // folder, inbox, outbox, this process's uid and gid, and the manifest port. The docker log
        // and a file: URI to new.dll go through the environment.
        var run = new ProcessStartInfo("python3")
        {
            ArgumentList = { script, "host-1", plugin, Folder, Path.Combine(Folder, "inbox"), Path.Combine(Folder, "outbox"), $"{getuid()}", $"{getgid()}", $"{new Uri(manifest.Urls.First()).Port}" },
            RedirectStandardError = true,
            Environment =
            {
                ["PATH"] = Path.Combine(Root(), "stubs", "docker") + ":" + Environment.GetEnvironmentVariable("PATH"),
                ["DOCKER_STAND_IN_LOG"] = Path.Combine(work, "docker.log"),
                ["FENMENO_MODULE_UPDATE_DLL_URL"] = new Uri(update).AbsoluteUri
            }
        };
        using var helper = Process.Start(run)!;
        // Stderr is read to its end before waiting so a full pipe cannot stall the helper, and the
        // log becomes the failure message. WaitAsync throws a TimeoutException after 60 seconds.
        string log = await helper.StandardError.ReadToEndAsync();
        await helper.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.True(helper.ExitCode == 0, log);
        Assert.Equal(("rolled_back", "UPDATE_VERIFY_FAILED"), Outcome(id));
        Assert.Equal(("failed", "UPDATE_REQUEST_AUTH_INVALID"), Outcome(forged.Id));
        // Two stop and start pairs: one around installing the new DLL, one around restoring the
        // running build after the version check failed.
        Assert.Equal(["stop host-1", "start host-1", "stop host-1", "start host-1"], File.ReadAllLines(Path.Combine(work, "docker.log")));
        // After the rollback, both the DLL and its .bak hold the running build.
        Assert.Equal(("running build", "running build"), (File.ReadAllText(dll), File.ReadAllText(dll + ".bak")));
        // The helper also writes a heartbeat that Fresh accepts for this enrollment at the current
        // time.
        Assert.True(ModuleUpdateProtocol.Fresh(ModuleUpdateProtocol.Read<ModuleUpdaterHeartbeat>(File.ReadAllBytes(Path.Combine(Folder, "heartbeat.json"))),
            enrollment, DateTimeOffset.UtcNow));
        // The helper already wrote the terminal state, so Finish only waits for the gates.
        await Finish(id, null, host.Services.GetRequiredService<ModuleUpdateGate>());
        Directory.Delete(work, true);
    }

    [Fact]
    public async Task DockerSetupIsAZipOfTheHelperItsSetupAndAReadme()
    {
        // The zip holds exactly these three entries in this order. The helper inside hashes to
        // ModuleScriptResources' systemd-path value, which differs from the windows-task value.
        using var zip = new ZipArchive(new MemoryStream(await shared.Operator().GetByteArrayAsync(Route + "/docker-setup")));
        Assert.Equal(["module-update.py", "setup-docker.sh", "README.txt"], zip.Entries.Select(entry => entry.FullName));
        using var helper = zip.GetEntry("module-update.py")!.Open();
        Assert.Equal(ModuleScriptResources.Hash("systemd-path"), Convert.ToHexStringLower(SHA256.HashData(helper)));
        Assert.NotEqual(ModuleScriptResources.Hash("systemd-path"), ModuleScriptResources.Hash("windows-task"));
    }

    [Fact]
    public void PluginLoadSwapsInAStagedDefaultSkinAndOtherwiseChangesNothing()
    {
        // A default.pending folder plus a default.pending.ready marker is a staged skin.
        // Registering services swaps it in and leaves only skins/default; the second pass, with
        // nothing staged, must leave that result unchanged.
        string skins = Path.Combine(PathHelper.PluginDir, "skins"), current = Path.Combine(skins, "default");
        Directory.CreateDirectory(current);
        File.WriteAllText(Path.Combine(current, "skin.css"), "old");
        Directory.CreateDirectory(current + ".pending");
        File.WriteAllText(Path.Combine(current + ".pending", "skin.css"), "new");
        File.WriteAllText(current + ".pending.ready", "");
        try
        {
            for (int load = 0; load < 2; load++)
            {
                // A new ServiceCollection on each pass keeps the two loads' registrations apart.
                new ServiceRegistrar().RegisterServices(new ServiceCollection());
                Assert.Equal("new", File.ReadAllText(Path.Combine(current, "skin.css")));
                Assert.Equal([current], Directory.GetFileSystemEntries(skins));
            }
        }
        finally { Directory.Delete(skins, true); }
    }

    /// <summary>
    /// Parts compare as numbers: 1.0.10 beats 1.0.9, and 2.0.0 is below 10.0.0. An extra zero part
    /// compares equal. A two-part version, a leading zero or a suffix throws
    /// UPDATE_VERSION_INVALID.
    /// </summary>
    [Theory]
    [InlineData("1.0.10", "1.0.9", 1)]
    [InlineData("1.0.0", "1.0.0.0", 0)]
    [InlineData("2.0.0", "10.0.0", -1)]
    [InlineData("1.0", "1.0.0", null)]
    [InlineData("01.0.0", "1.0.0", null)]
    [InlineData("1.0.0-beta", "1.0.0", null)]
    public void VersionsCompareNumericallyPartByPart(string left, string right, int? expected)
    {
        // Only the sign is compared, so any magnitude CompareVersion returns passes.
        if (expected is { } sign) Assert.Equal(sign, Math.Sign(ModuleUpdateProtocol.CompareVersion(left, right)));
        else Assert.Equal("UPDATE_VERSION_INVALID", Assert.Throws<ModuleUpdateException>(() => ModuleUpdateProtocol.CompareVersion(left, right)).Code);
    }

    /// <summary>
    /// Age is in seconds relative to now. Ages from -600 to 30 pass, while -601 or 31 give
    /// UPDATE_REQUEST_EXPIRED: a request may be ten minutes old but at most thirty seconds ahead.
    /// An already accepted request skips the age check but not the MAC, so changing the version or
    /// the secret after signing still gives UPDATE_REQUEST_AUTH_INVALID.
    /// </summary>
    [Theory]
    [InlineData(0, "", false, null)]
    [InlineData(-600, "", false, null)]
    [InlineData(30, "", false, null)]
    [InlineData(-601, "", false, "UPDATE_REQUEST_EXPIRED")]
    [InlineData(31, "", false, "UPDATE_REQUEST_EXPIRED")]
    [InlineData(-601, "", true, null)]
    [InlineData(0, "version", false, "UPDATE_REQUEST_AUTH_INVALID")]
    [InlineData(-601, "secret", true, "UPDATE_REQUEST_AUTH_INVALID")]
    public void RequestsVerifyByTheirMacAndAgeUnlessAlreadyAccepted(int age, string change, bool accepted, string? code)
    {
        var enrollment = new ModuleUpdaterEnrollment(1, Guid.NewGuid(), "linux-docker", "0.1.0", new string('b', 64));
        var now = DateTimeOffset.UtcNow;
        var request = ModuleUpdateProtocol.Create(enrollment, Guid.NewGuid(), "1.0.1", Sha, now.AddSeconds(age));
        if (change == "version") request = request with { TargetVersion = "1.0.2" };
        if (change == "secret") enrollment = enrollment with { SecretHex = new string('c', 64) };
        var error = Record.Exception(() => ModuleUpdateProtocol.Verify(request, enrollment, now, accepted));
        Assert.Equal(code, (error as ModuleUpdateException)?.Code);
    }

    /// <summary>
    /// State names match case-sensitively, so "Failed" is unknown. Requested and rolling_back are
    /// known but not terminal.
    /// </summary>
    [Theory]
    [InlineData("requested", true, false)]
    [InlineData("rolling_back", true, false)]
    [InlineData("succeeded", true, true)]
    [InlineData("rolled_back", true, true)]
    [InlineData("failed", true, true)]
    [InlineData("recovery_required", true, true)]
    [InlineData("Failed", false, false)]
    public void OnlyTheFourEndStatesAreTerminal(string state, bool known, bool terminal)
        => Assert.Equal((known, terminal), (ModuleUpdateProtocol.IsState(state), ModuleUpdateProtocol.IsTerminal(state)));

    private static ModuleUpdaterEnrollment Enroll()
    {
        var enrollment = new ModuleUpdaterEnrollment(1, Guid.NewGuid(), "linux-docker", "0.1.0", new string('b', 64));
        Directory.CreateDirectory(Folder);
        // Serialized with the protocol's JSON options, the form the bridge and helper read.
        File.WriteAllBytes(Path.Combine(Folder, "enrollment.json"), JsonSerializer.SerializeToUtf8Bytes(enrollment, ModuleUpdateProtocol.Json));
        return enrollment;
    }

    /// <summary>
    /// Posts an update to version and returns the new request's id, or the error code.
    /// </summary>
    private static async Task<string> Post(HostFixture host, string version, HttpStatusCode expected, string? sha256 = null)
    {
        using var response = await host.Operator().PostAsJsonAsync(Route, new { version, sha256 = sha256 ?? Sha });
        Assert.Equal(expected, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        return body.TryGetProperty("error", out var error) ? error.GetString()! : body.GetProperty("current").GetProperty("id").GetString()!;
    }

    private static async Task<string?> CurrentState(HostFixture host)
        => (await host.Operator().GetFromJsonAsync<JsonElement>(Route)).GetProperty("current").GetProperty("state").GetString();

    private static (string, string) Outcome(Guid id)
    {
        // Reads the status the helper left in outbox/<id>.json.
        var status = ModuleUpdateProtocol.Read<ModuleUpdateStatus>(File.ReadAllBytes(Path.Combine(Folder, "outbox", id + ".json")));
        return (status.State, status.Code);
    }

    /// <summary>
    /// Writes the terminal state (unless the helper did) and waits until the given gate and the
    /// shared host's gate are open again.
    /// </summary>
    private async Task Finish(Guid id, string? state, ModuleUpdateGate closed)
    {
        if (state is not null) WriteStatus(id, state);
        var sharedGate = shared.Services.GetRequiredService<ModuleUpdateGate>();
        // The shared host's bridge may follow the same outbox, so both gates must be open again.
        await Until(() => closed.IsOpen && sharedGate.IsOpen);
    }

    private static string Root()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "GizmoV3.Plugin.FenmeNo.slnx"))) folder = folder.Parent!;
        return folder.FullName;
    }

    /// <summary>
    /// The ids come from libc, so this test runs only on a Unix system; the helper receives them as
    /// arguments.
    /// </summary>
    [DllImport("libc")]
    private static extern uint getuid();

    [DllImport("libc")]
    private static extern uint getgid();

    private static void WriteStatus(Guid id, string state)
    {
        string outbox = Directory.CreateDirectory(Path.Combine(Folder, "outbox")).FullName, file = Path.Combine(outbox, id + ".json");
        // Writing a .tmp file and moving it over the target makes the status file appear only when
        // whole. Code is empty and targetVersion fixed at 9.0.0.
        File.WriteAllText(file + ".tmp", $$"""{"id":"{{id}}","state":"{{state}}","targetVersion":"9.0.0","code":"","atUtc":"{{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}}"}""");
        File.Move(file + ".tmp", file, true);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Checks every 50 ms for up to 200 tries, about ten seconds, then asserts once more so a
        // timeout fails the test.
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
