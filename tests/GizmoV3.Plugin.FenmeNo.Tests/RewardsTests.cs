/*
 * Drives the grant and price preview endpoints of the example host over HTTP and checks the status
 * codes and the error codes in the JSON replies. The grant test walks the checks in the order the
 * endpoints apply them: each request passes the earlier checks and fails the next one, ending at
 * the database step that SQLite cannot serve. Tests that change shared state, such as the
 * registers or the module update gate, restore it in a finally block. The quote-budget test uses a
 * host of its own, so the other tests in the collection keep seeing the seed unchanged.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FenmeNo.ModuleUpdater;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using GizmoV3.Plugin.FenmeNo.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>
/// Grants and price previews in the example host. Seed: register 1 in branch 1; products 1 (2.50 or
/// 50 points, 3 points award), 2 (hidden on host group 1), 3 (not for the members' group), time
/// product 4 (5.00); members get 10 % off prices.
/// </summary>
[Collection(nameof(HostCollection))]
public sealed class RewardsTests(HostFixture host)
{
    /// <summary>
    /// Sixty-four lowercase hex characters, the form that product grant ids must take.
    /// </summary>
    private const string ProductGrant = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Reads the body as text and parses it before the response is disposed.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> Read(Task<HttpResponseMessage> call)
    {
        using var response = await call;
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    private static void Error(string code, HttpStatusCode status, (HttpStatusCode Status, JsonElement Body) reply)
    {
        Assert.Equal(status, reply.Status);
        Assert.Equal(code, reply.Body.GetProperty("error").GetString());
    }

    /// <summary>
    /// Keys are product ids as text and values are the raw JSON of each product. This lets tests
    /// compare the exact serialized form, including property order and number scale.
    /// </summary>
    private static Dictionary<string, string> Prices(JsonElement body)
        => body.GetProperty("products").EnumerateArray().ToDictionary(p => p.GetProperty("id").ToString(), p => p.ToString());

    [Theory]
    [InlineData("time", "TIME_GRANT", "grant-0000000000001", "minutes", 30)]
    [InlineData("products", "PRODUCT_GRANT", ProductGrant, "productId", 4)]
    public async Task GrantsCheckRequestRegisterAndBranchThenStopAtTheDatabaseIdentityOnSqlite(string kind, string prefix, string grantId, string field, int value)
    {
        var client = host.Operator();
        Task<HttpResponseMessage> Post(string id, int userId, int branchId) => client.PostAsJsonAsync($"/api/fenmeno/rewards/{kind}",
            new Dictionary<string, object> { ["grantId"] = id, ["userId"] = userId, ["branchId"] = branchId, [field] = value });
        Task<HttpResponseMessage> Status(int branchId) => client.GetAsync($"/api/fenmeno/rewards/{kind}/{grantId}?userId=1&branchId={branchId}&{field}={value}");

        // A malformed grant id fails validation first, and the reply flags that the request had no
        // effect.
        var invalid = await Read(Post("short", 1, 1));
        Error(prefix + "_INVALID_REQUEST", HttpStatusCode.BadRequest, invalid);
        Assert.True(invalid.Body.GetProperty("knownNoEffect").GetBoolean());
        // The branch is checked before the user. User 4 in branch 2 gets the mismatch, and so does
        // the status query for user 1 in branch 2.
        Error(prefix + "_BRANCH_MISMATCH", HttpStatusCode.Forbidden, await Read(Post(grantId, 4, 2)));
        Error(prefix + "_BRANCH_MISMATCH", HttpStatusCode.Forbidden, await Read(Status(2)));
        // In branch 1 the same user passes the branch check and is refused as unavailable.
        Error(prefix + "_USER_UNAVAILABLE", HttpStatusCode.BadRequest, await Read(Post(grantId, 4, 1)));
        // User 1 passes every request check, so the reply reports the database as unsupported on
        // this SQLite host.
        Error(prefix + "_DATABASE_UNSUPPORTED", HttpStatusCode.ServiceUnavailable, await Read(Post(grantId, 1, 1)));
        Error(prefix + "_DATABASE_UNSUPPORTED", HttpStatusCode.ServiceUnavailable, await Read(Status(1)));

        using var db = host.Services.GetRequiredService<IGizmoDbContextProviderConcrete>().GetDbNonProxyContext();
        // Soft-deleting every register makes the register check fail. That check comes before the
        // database step, so both calls now answer REGISTER_REQUIRED.
        await db.Set<Register>().ExecuteUpdateAsync(r => r.SetProperty(x => x.IsDeleted, true));
        try
        {
            Error(prefix + "_REGISTER_REQUIRED", HttpStatusCode.BadRequest, await Read(Post(grantId, 1, 1)));
            Error(prefix + "_REGISTER_REQUIRED", HttpStatusCode.BadRequest, await Read(Status(1)));
        }
        finally { await db.Set<Register>().ExecuteUpdateAsync(r => r.SetProperty(x => x.IsDeleted, false)); }
    }

    [Fact]
    public async Task GrantsAnswerModuleUpdatingWhileAnUpdateHoldsTheGate()
    {
        var gate = host.Services.GetRequiredService<ModuleUpdateGate>();
        // Closing the gate waits up to five seconds for work in flight to drain, and it must
        // succeed before any grant is sent.
        Assert.True(await gate.CloseAndDrainAsync(TimeSpan.FromSeconds(5), default));
        try
        {
            var client = host.Operator();
            // With user 1 in branch 1 these requests would otherwise reach the database step, so
            // the updating answer shows that the gate is checked before it.
            Error("TIME_GRANT_MODULE_UPDATING", HttpStatusCode.ServiceUnavailable, await Read(client.PostAsJsonAsync("/api/fenmeno/rewards/time",
                new { grantId = "grant-0000000000002", userId = 1, branchId = 1, minutes = 30 })));
            Error("PRODUCT_GRANT_MODULE_UPDATING", HttpStatusCode.ServiceUnavailable, await Read(client.PostAsJsonAsync("/api/fenmeno/rewards/products",
                new { grantId = ProductGrant, userId = 1, branchId = 1, productId = 4 })));
        }
        finally { gate.Open(); }
    }

    [Fact]
    public async Task ClientPricesComeFromTheCartOfTheUsersOneSession()
    {
        var (status, body) = await Read(host.As("Bearer", "alice-token").GetAsync("/api/fenmeno/client/catalog/prices?ids=1,2,3,4,999"));
        Assert.Equal(HttpStatusCode.OK, status);
        var prices = Prices(body);
        // 2.50 with the 10 % member discount is 2.25. The exact JSON also fixes the property names
        // and their order in the client reply.
        Assert.Equal("""{"id":1,"status":"quoted","baseUnitPrice":2.5,"effectiveUnitPrice":2.25,"basePointsPrice":50,"effectivePointsPrice":50,"purchaseOptions":1,"payType":0,"pointsRequired":0}""", prices["1"]);
        // The time product at 5.00 gives 4.50, and both decimals survive into the JSON.
        Assert.Contains("\"effectiveUnitPrice\":4.50", prices["4"]);
        // 2, 3 and 999 are all unpriced for this user: 2 is hidden on the host group, 3 is outside
        // the members' group, and 999 is absent from the seed.
        Assert.Equal("[2,3,999]", body.GetProperty("unavailable").ToString());
        // Product 2 is hidden only on host group 1; bob plays on host group 2.
        Assert.Contains("2", Prices((await Read(host.As("Bearer", "bob-token").GetAsync("/api/fenmeno/client/catalog/prices?ids=2"))).Body).Keys);

        // One non-numeric id makes the whole ids list invalid.
        Error("CATALOG_PRICES_INVALID_REQUEST", HttpStatusCode.BadRequest, await Read(host.As("Bearer", "alice-token").GetAsync("/api/fenmeno/client/catalog/prices?ids=1,x")));
        // Carol plays on a host with no host group, frank has no session.
        foreach (var user in new[] { "carol:carol", "frank:frank" })
            Error("CATALOG_PRICES_SCOPE_UNAVAILABLE", HttpStatusCode.Conflict, await Read(host.As("Basic", user).GetAsync("/api/fenmeno/client/catalog/prices?ids=1")));
    }

    [Fact]
    public async Task ClientPricesAnswer429WithRetryAfterPastTheQuoteBudget()
    {
        // A host of its own, so the spent budget does not reach the other tests.
        await using var busy = host.WithWebHostBuilder(_ => { });
        var prices = busy.Services.GetRequiredService<ClientCatalogPrices>();
        var scope = new CatalogPriceScope(9, 1, 1, 1, 1, 9, "", new Dictionary<int, string> { [1] = "" });
        // Each call asks for one product whose quote is null, and null quotes are not cached. So
        // all 240 calls reach the quote step and use up the budget of this host's price service.
        for (var i = 0; i < 240; i++)
            await prices.GetAsync(scope, [1], new PriceRulesTests.Native(_ => null), default);
        var client = busy.CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", "alice-token");
        using var response = await client.GetAsync("/api/fenmeno/client/catalog/prices?ids=1");
        Assert.Equal(HttpStatusCode.TooManyRequests, response.StatusCode);
        // The next HTTP request is refused, with a wait of two seconds in Retry-After.
        Assert.Equal("2", response.Headers.RetryAfter?.ToString());
    }

    [Fact]
    public async Task PortalPricesForAUserWithOrWithoutASession()
    {
        var client = host.Operator();
        var (status, body) = await Read(client.GetAsync("/api/fenmeno/portal/catalog/prices?userId=1&branchId=1&ids=1,2,3"));
        Assert.Equal(HttpStatusCode.OK, status);
        // The portal reply carries the same prices as the client reply under other names, and it
        // adds the seeded points award of 3.
        Assert.Equal("""{"id":1,"status":"quoted","originalPrice":2.5,"price":2.25,"originalPointsPrice":50,"pointsPrice":50,"purchaseOptions":1,"pointsReward":3,"pointsRewardWhenPayingWithPoints":0}""", Prices(body)["1"]);
        Assert.Equal("[2,3]", body.GetProperty("unavailable").ToString());
        // Without a session no host group hides product 2.
        var frank = (await Read(client.GetAsync("/api/fenmeno/portal/catalog/prices?userId=6&branchId=1&ids=2,3,4"))).Body;
        // For user 6, products 2 and 4 are priced and only 3 is refused.
        Assert.Equal(["2", "4"], Prices(frank).Keys);
        Assert.Equal("[3]", frank.GetProperty("unavailable").ToString());
        // User 4 has no price scope in branch 1, which the portal answers with 409.
        Error("PORTAL_PRICES_SCOPE_UNAVAILABLE", HttpStatusCode.Conflict, await Read(client.GetAsync("/api/fenmeno/portal/catalog/prices?userId=4&branchId=1&ids=1")));
    }
}
