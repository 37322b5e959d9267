/*
 * Tests the taskbar HTTP endpoints of the shared host: reading and saving settings against a
 * revision, the sync token that reads defaults without the API key, the per-branch deployment
 * policy, and a full lab-release install on a simulated PC. Api gives a client that sends the API
 * key. Ok asserts a 200 and hands back the parsed body, and Refused asserts a status and, if
 * given, an error code. The host and plug-in folder are shared, so settings or a policy saved by
 * one test are what the next test reads. The tests that save therefore read the current revision
 * first instead of assuming one.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using GizmoV3.Plugin.FenmeNo.Helpers;
using GizmoV3.Plugin.FenmeNo.Services;
using GizmoV3.Plugin.FenmeNo.Services.TaskbarDeployment;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>
/// Joining the host collection shares one HostFixture with the other tests of that collection,
/// which xUnit does not run in parallel.
/// </summary>
[Collection(nameof(HostCollection))]
public sealed class TaskbarTests(HostFixture host)
{
    private const string Taskbar = "/api/fenmeno/taskbar";
    private const string Deployment = "/api/fenmeno/taskbar/deployment?branchId=1";
    /// <summary>
    /// With allHosts true, an empty hostIds list is accepted on save, as the deployment policy test
    /// shows.
    /// </summary>
    private static readonly object Policy = new { version = 1, enabled = true, hostIds = Array.Empty<int>(), autoUpdate = true, allHosts = true };

    /// <summary>The plug-in folder outlives a run: each run starts without the taskbar files of the last.</summary>
    [ModuleInitializer]
    internal static void ForgetEarlierRuns()
    {
        // A module initializer runs once when the test assembly loads, before any test.
        // File.Delete does nothing for a file that is absent, so a run with none of these files
        // left over passes.
        foreach (var name in new[] { "taskbar-default-settings.json", "taskbar-deployment.json", "taskbar-deployment-pending.json",
                     TaskbarReleaseCache.LabOptionsFileName, TaskbarReleaseCache.LabArchiveFileName })
            File.Delete(Path.Combine(PathHelper.PluginDir, name));
    }

    internal static HttpClient Api(HostFixture host)
    {
        var client = host.CreateClient();
        // A client made by host.CreateClient without this header is the unauthorized case these
        // tests check.
        client.DefaultRequestHeaders.Add("X-FenmeNo-Api-Key", ApiKeyService.GetOrCreate());
        return client;
    }

    internal static async Task<JsonElement> Ok(Task<HttpResponseMessage> request)
    {
        using var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        // The body is the assertion message, so a failed status shows the server's error text.
        Assert.True(response.StatusCode == HttpStatusCode.OK, body);
        // The JsonDocument is not disposed, so the returned element stays readable after this
        // method returns.
        return JsonDocument.Parse(body).RootElement;
    }

    private static async Task Refused(Task<HttpResponseMessage> request, HttpStatusCode status, string? error = null)
    {
        using var response = await request;
        Assert.Equal(status, response.StatusCode);
        // The error is matched as a substring of the raw body, so it finds an error code anywhere
        // in the JSON.
        if (error is not null) Assert.Contains(error, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Reparses the config property into a mutable JsonObject, so a test can change fields and post
    /// it back.
    /// </summary>
    private static JsonObject Config(JsonElement body) => JsonNode.Parse(body.GetProperty("config").GetRawText())!.AsObject();

    [Fact]
    public async Task ReadGivesTheFactorySettingsOnAFreshFolderAndNeedsTheKey()
    {
        // Removing the stored settings makes the read fall back to the factory defaults, even when
        // an earlier test saved.
        File.Delete(Path.Combine(PathHelper.PluginDir, "taskbar-default-settings.json"));
        var body = await Ok(Api(host).GetAsync(Taskbar));
        Assert.True(JsonNode.DeepEquals(TaskbarSettingsStore.Factory, Config(body)));
        Assert.Matches("^[a-f0-9]{64}$", body.GetProperty("revision").GetString());
        // The same read without the key header is refused with 401.
        await Refused(host.CreateClient().GetAsync(Taskbar), HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task SaveNeedsTheCurrentRevisionAndValidSettings()
    {
        var api = Api(host);
        var current = await Ok(api.GetAsync(Taskbar));
        var config = Config(current);
        // Flips the height between 60 and 61, so the save always changes something: a stored 60
        // becomes 61, and any other value becomes 60.
        config["height"] = config["height"]!.GetValue<int>() == 60 ? 61 : 60;
        var stale = current.GetProperty("revision").GetString();
        var saved = await Ok(api.PostAsJsonAsync(Taskbar, new { config, revision = stale }));
        Assert.NotEqual(stale, saved.GetProperty("revision").GetString());
        // A second save with the revision that was just replaced is refused as a conflict.
        await Refused(api.PostAsJsonAsync(Taskbar, new { config, revision = stale }), HttpStatusCode.Conflict, "taskbar_settings_conflict");
        // A save with no revision at all is a bad request, not a conflict.
        await Refused(api.PostAsJsonAsync(Taskbar, new { config }), HttpStatusCode.BadRequest);
        // A height of 20 sent with the fresh revision is still refused, so the value fails
        // validation on its own.
        config["height"] = 20;
        await Refused(api.PostAsJsonAsync(Taskbar, new { config, revision = saved.GetProperty("revision").GetString() }), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task SyncTokenReadsTheDefaultsWithoutTheApiKey()
    {
        var api = Api(host);
        // The POST has no body. The response carries the token that stands in for the API key on
        // the defaults route.
        var token = (await Ok(api.PostAsync(Taskbar + "/sync-config", null))).GetProperty("token").GetString();
        var reader = host.CreateClient();
        reader.DefaultRequestHeaders.Add("X-FenmeNo-Taskbar-Token", token);
        var defaults = await Ok(reader.GetAsync(Taskbar + "/defaults"));
        // The defaults route returns the bare config, equal to the config property of the keyed
        // read.
        Assert.True(JsonNode.DeepEquals(Config(await Ok(api.GetAsync(Taskbar))), JsonNode.Parse(defaults.GetRawText())));
        // A client with neither the key nor the token gets 401.
        await Refused(host.CreateClient().GetAsync(Taskbar + "/defaults"), HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task DeploymentPolicyListsTheBranchPcsAndSaves()
    {
        var api = Api(host);
        var read = await Ok(api.GetAsync(Deployment));
        // Assert.Equal compares the sequences in order, so branch 1 must list these six host ids
        // in this order.
        Assert.Equal([1, 2, 3, 21, 22, 23], read.GetProperty("hosts").EnumerateArray().Select(pc => pc.GetProperty("hostId").GetInt32()));
        var saved = await Ok(api.PostAsJsonAsync(Deployment, new { config = Policy, revision = read.GetProperty("revision").GetString() }));
        Assert.True(saved.GetProperty("config").GetProperty("enabled").GetBoolean());
        // Branch 0 is refused with its own error code.
        await Refused(api.GetAsync("/api/fenmeno/taskbar/deployment?branchId=0"), HttpStatusCode.BadRequest, "taskbar_deployment_invalid_branch");
        // With allHosts false, the listed ids are checked against the branch, and host 99 is not
        // in it.
        var unknownPc = new { version = 1, enabled = true, hostIds = new[] { 99 }, autoUpdate = true, allHosts = false };
        await Refused(api.PostAsJsonAsync(Deployment, new { config = unknownPc, revision = saved.GetProperty("revision").GetString() }),
            HttpStatusCode.BadRequest, "taskbar_deployment_invalid_hosts");
    }

    [Fact]
    public async Task DeploymentInstallsTheLabReleaseOnLabPcsAndFollowsTheSettings()
    {
        // Zips the TaskbarLab folder from the test output and writes lab options naming host 1
        // only, with release 0.6.2 and the lowercase hex SHA-256 of that zip, so the hash matches
        // the archive.
        var zip = Path.Combine(PathHelper.PluginDir, TaskbarReleaseCache.LabArchiveFileName);
        File.Delete(zip);
        ZipFile.CreateFromDirectory(Path.Combine(AppContext.BaseDirectory, "TaskbarLab"), zip);
        File.WriteAllText(Path.Combine(PathHelper.PluginDir, TaskbarReleaseCache.LabOptionsFileName), JsonSerializer.Serialize(new
        { version = 1, enabled = true, hostIds = new[] { 1 }, releaseVersion = "0.6.2", sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(zip))) }));
        var api = Api(host);
        // Posts the same Policy each time and returns the new revision for the next save.
        async Task<string> SavePolicy(string? revision)
            => (await Ok(api.PostAsJsonAsync(Deployment, new { config = Policy, revision }))).GetProperty("revision").GetString()!;
        async Task<JsonElement> Await(int hostId, string status)
        {
            // Polls every 250 ms for up to three minutes. On timeout it returns the host's last
            // entry, so the caller's assertion reports the status actually seen instead of
            // throwing here.
            for (var until = DateTime.UtcNow.AddMinutes(3); ; await Task.Delay(250))
            {
                var pc = (await Ok(api.GetAsync(Deployment))).GetProperty("hosts").EnumerateArray().Single(pc => pc.GetProperty("hostId").GetInt32() == hostId);
                if (pc.GetProperty("status").GetString() == status || DateTime.UtcNow > until) return pc;
            }
        }

        // The first save of the policy starts the install on host 1.
        var revision = await SavePolicy((await Ok(api.GetAsync(Deployment))).GetProperty("revision").GetString());
        var installed = await Await(1, "installed");
        Assert.Equal(("installed", "0.6.2"), (installed.GetProperty("status").GetString(), installed.GetProperty("installedVersion").GetString()));
        // Saving again with the revision from the first save leaves host 1 reported as current.
        await SavePolicy(revision);
        Assert.Equal("current", (await Await(1, "current")).GetProperty("status").GetString());

        var settings = await Ok(api.GetAsync(Taskbar));
        var config = Config(settings);
        config["showLabels"] = !config["showLabels"]!.GetValue<bool>();
        // Saving changed settings (showLabels flipped) drives host 1 to the updated status.
        await Ok(api.PostAsJsonAsync(Taskbar, new { config, revision = settings.GetProperty("revision").GetString() }));
        Assert.Equal("updated", (await Await(1, "updated")).GetProperty("status").GetString());

        // The host data folder hosts/1 holds host 1's files, under paths such as ProgramData,
        // Program Files and Temp.
        var pcFolder = Path.Combine(host.DataDirectory, "hosts", "1");
        // The default settings written on the PC equal the config just saved.
        Assert.True(JsonNode.DeepEquals(config, JsonNode.Parse(File.ReadAllText(Path.Combine(pcFolder, "ProgramData/FenmeNo/Taskbar/default-settings.json")))));
        Assert.True(File.Exists(Path.Combine(pcFolder, "Program Files/FenmeNo Taskbar/FenmeNo.Taskbar.Prototype.exe")));
        // No fenmeno-taskbar-* working folder is left in Temp after the update.
        Assert.Empty(Directory.GetDirectories(Path.Combine(pcFolder, "Temp"), "fenmeno-taskbar-*"));
        // Host 2 is not in the lab hostIds, so its install fails with release_unavailable.
        var outsideLab = await Await(2, "failed");
        Assert.Equal(("failed", "release_unavailable"), (outsideLab.GetProperty("status").GetString(), outsideLab.GetProperty("errorCode").GetString()));
    }
}
