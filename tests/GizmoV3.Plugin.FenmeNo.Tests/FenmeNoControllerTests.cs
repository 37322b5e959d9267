using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Gizmo.DAL.Contexts;
using GizmoV3.Plugin.FenmeNo.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>The core endpoints, on the shared host, which runs no webhook integration.</summary>
[Collection(nameof(HostCollection))]
public sealed class FenmeNoControllerTests(HostFixture host)
{
    [Fact]
    public async Task ManifestNamesVersionStartAndEveryCapabilityWithRewards()
    {
        var manifest = await host.CreateClient().GetFromJsonAsync<JsonElement>("/api/fenmeno/manifest");
        Assert.Equal("GizmoV3.Plugin.FenmeNo", manifest.GetProperty("name").GetString());
        Assert.Equal("1.0.0", manifest.GetProperty("version").GetString());
        Assert.True(manifest.GetProperty("startedAt").GetDateTimeOffset() <= DateTimeOffset.UtcNow);
        var capabilities = manifest.GetProperty("capabilities").EnumerateArray().Select(c => c.GetString()!).ToArray();
        // The capabilities must equal PluginManifest.Capabilities in order; four of them are
        // rewards ones.
        Assert.Equal(PluginManifest.Capabilities, capabilities);
        Assert.Equal(4, capabilities.Count(c => c.StartsWith("rewards.")));
    }

    [Fact]
    public async Task HealthCountsItsRequests()
    {
        var client = host.CreateClient();
        var first = (await client.GetFromJsonAsync<JsonElement>("/api/fenmeno/health")).GetProperty("requests").GetInt64();
        // The health call counts itself, so two calls in a row differ by exactly one.
        Assert.Equal(first + 1, (await client.GetFromJsonAsync<JsonElement>("/api/fenmeno/health")).GetProperty("requests").GetInt64());
    }

    [Fact]
    public async Task WhoAmINeedsBasicCredentialsAndShowsTheirClaims()
    {
        // Without credentials whoami is 401; the operator admin carries the role "operator".
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().GetAsync("/api/fenmeno/whoami")).StatusCode);
        var me = await host.Operator().GetFromJsonAsync<JsonElement>("/api/fenmeno/whoami");
        Assert.Equal("admin", me.GetProperty("user").GetString());
        Assert.Contains(me.GetProperty("claims").EnumerateArray(), c => c.GetProperty("value").GetString() == "operator");
    }

    [Fact]
    public async Task StatsCountUsersHostsAndGroups()
    {
        // Counts are compared with the database directly, so the test holds for any seed data.
        using var db = host.Services.GetRequiredService<IGizmoDbContextProviderConcrete>().GetDbNonProxyContext();
        var stats = await host.Operator().GetFromJsonAsync<JsonElement>("/api/fenmeno/stats");
        Assert.Equal((db.Users.Count(), db.Hosts.Count(), db.UserGroups.Count()),
            (stats.GetProperty("users").GetInt32(), stats.GetProperty("hosts").GetInt32(), stats.GetProperty("userGroups").GetInt32()));
    }

    [Fact]
    public async Task SecretNeedsTheKeyOfThePluginFolder()
    {
        var client = host.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/fenmeno/secret")).StatusCode);
        // A well-formed 64-character key that is not the folder's key is still refused.
        client.DefaultRequestHeaders.Add("X-FenmeNo-Api-Key", new string('0', 64));
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/fenmeno/secret")).StatusCode);
        client.DefaultRequestHeaders.Remove("X-FenmeNo-Api-Key");
        // GetOrCreate gives the key stored in the plug-in folder, which the host accepts.
        client.DefaultRequestHeaders.Add("X-FenmeNo-Api-Key", ApiKeyService.GetOrCreate());
        Assert.Equal(64, (await client.GetFromJsonAsync<JsonElement>("/api/fenmeno/secret")).GetProperty("keyLength").GetInt32());
    }

    [Fact]
    public async Task RestartNeedsConfirmationThenStopsTheHost()
    {
        // Without confirm=yes the restart is 400 and the shared host keeps running; the stop
        // itself is tried on a host of its own.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Operator().PostAsync("/api/fenmeno/restart", null)).StatusCode);
        await using var own = new HostFixture();
        var stopping = new TaskCompletionSource();
        own.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(stopping.SetResult);
        Assert.Equal(HttpStatusCode.Accepted, (await own.Operator().PostAsync("/api/fenmeno/restart?confirm=yes", null)).StatusCode);
        // 202 comes back before stopping begins, so the stop runs after the response is sent.
        Assert.False(stopping.Task.IsCompleted);
        await stopping.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task WithoutIntegrationTheWebhookTestIs404AndThePassport503()
    {
        // With no webhook integration the test hook is 404, the status lists no hooks, and the
        // client session gives 503 not_configured.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Operator().PostAsync("/api/fenmeno/webhook/test?note=x", null)).StatusCode);
        Assert.Equal("""{"active":0,"hooks":[]}""", await host.Operator().GetStringAsync("/api/fenmeno/webhook/status"));
        using var passport = await host.As("Bearer", "alice-token").PostAsync("/api/fenmeno/client/session", null);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, passport.StatusCode);
        Assert.Contains("not_configured", await passport.Content.ReadAsStringAsync());
    }
}
