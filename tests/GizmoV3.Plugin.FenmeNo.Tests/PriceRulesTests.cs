/*
 * Tests the rules behind rewards and price previews without a host: parsing of the ids list,
 * validation of time and product grant requests, and the client and portal price caches. A
 * counting Native class answers the quote calls, so each cache test can tell from Calls which
 * quotes came from the cache and which reached the host side.
 */
using GizmoV3.Plugin.FenmeNo.Rewards;
using GizmoV3.Plugin.FenmeNo.Services;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>
/// Request validation of grants and price queries, and how price quotes are cached per scope.
/// </summary>
public sealed class PriceRulesTests
{
    /// <summary>The host side of a quote, counting its calls.</summary>
    internal sealed class Native(Func<int, CatalogProductPrice?> quote) : ICatalogPriceNative, IPortalPriceNative
    {
        /// <summary>
        /// Both QuoteAsync overloads increment it and nothing resets it, so the tests compare
        /// running totals.
        /// </summary>
        public int Calls;
        /// <summary>
        /// Scope reading is not used here, because the tests build their scopes themselves and pass
        /// them straight to the caches.
        /// </summary>
        public Task<CatalogPriceScope> ReadScopeAsync(int userId, IReadOnlyList<int> ids, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<PortalPriceScope> ReadScopeAsync(int userId, int branchId, IReadOnlyList<int> ids, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CatalogProductPrice> QuoteAsync(CatalogPriceScope scope, int productId, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(quote(productId)!);
        }
        public Task<PortalProductPrice> QuoteAsync(PortalPriceScope scope, int productId, CancellationToken cancellationToken)
        {
            Calls++;
            // Reuses the catalog quote for the portal by copying its id, status and both unit
            // prices and setting the remaining fields to null or zero. An id the function does not
            // quote yields null.
            return Task.FromResult(quote(productId) is { } p ? new PortalProductPrice(p.Id, p.Status, p.BaseUnitPrice, p.EffectiveUnitPrice, null, null, 0, 0, null) : null!);
        }
    }

    /// <summary>
    /// Duplicates are dropped and first order is kept, so 5,5,7 gives 5,7. 24 ids are accepted and
    /// 25 refused. An empty item, a sign, a leading space, zero, a value past the int range or an
    /// empty string makes the whole list invalid.
    /// </summary>
    [Theory]
    [InlineData("5,5,7", "5,7")]
    [InlineData("1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23,24", "1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23,24")]
    [InlineData("1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23,24,25", null)]
    [InlineData("1,,2", null)]
    [InlineData("+1", null)]
    [InlineData(" 1", null)]
    [InlineData("0", null)]
    [InlineData("99999999999", null)]
    [InlineData("", null)]
    public void PriceIdsAreAShortCommaListOfPositiveIds(string value, string? ids)
        => Assert.Equal(ids, ClientCatalogPrices.TryIds(value, out var list) ? string.Join(",", list) : null);

    /// <summary>
    /// Time grant ids of 16 and 17 characters pass, with a hyphen or an underscore, while 15
    /// characters or a trailing dot fail. Minutes are accepted from 1 up to 525600 (365 × 1440).
    /// Product grant ids must be 64 lowercase hex characters, and a last argument of 2 is refused
    /// where 1 passes. A zero user or branch id fails for either kind.
    /// </summary>
    [Theory]
    [InlineData("time", "grant-00000000001", 1, 1, 1, true)]
    [InlineData("time", "grant_0000000001", 1, 1, 525600, true)]
    [InlineData("time", "grant-0000000001", 1, 1, 525601, false)]
    [InlineData("time", "grant-000000001", 1, 1, 30, false)]
    [InlineData("time", "grant-00000000001.", 1, 1, 30, false)]
    [InlineData("time", "grant-00000000001", 0, 1, 30, false)]
    [InlineData("time", "grant-00000000001", 1, 0, 30, false)]
    [InlineData("products", "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", 1, 1, 1, true)]
    [InlineData("products", "0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef", 1, 1, 1, false)]
    [InlineData("products", "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcde", 1, 1, 1, false)]
    [InlineData("products", "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", 1, 1, 2, false)]
    public void GrantRequestsAreValidated(string kind, string grantId, int userId, int branchId, int amount, bool valid)
        => Assert.Equal(valid, kind == "time"
            ? new TimeGrantRequest(grantId, userId, branchId, amount).IsValid
            : new ProductGrantRequest(grantId, userId, branchId, 4, amount).IsValid);

    [Fact]
    public async Task ClientQuotesAreCachedPerScopeAndOnlyWhenQuoted()
    {
        using var prices = new ClientCatalogPrices();
        // Only product 1 gets a quote; the native returns null for any other id.
        var native = new Native(id => id == 1 ? new(1, "quoted", 2.5m, 2.25m, null, null, 1, 0, 0) : null);
        // Products 1 and 2 are eligible in this scope, and 3 is not.
        var scope = new CatalogPriceScope(1, 1, 1, 1, 1, 1, "a", new Dictionary<int, string> { [1] = "p", [2] = "p" });

        var first = await prices.GetAsync(scope, [1, 2, 3], native, default);
        // Product 3 is refused without a quote because it is not eligible, and product 2 is
        // refused because its quote was null. The ineligible id is listed first, giving [3, 2],
        // and two quotes were taken.
        Assert.Equal([1], first.Products.Select(p => p.Id));
        Assert.Equal([3, 2], first.Unavailable);
        await prices.GetAsync(scope, [1, 2], native, default);
        // The repeat quotes only product 2 again: the priced product 1 comes from the cache, but a
        // null quote is not kept, so the total goes from 2 to 3.
        Assert.Equal(3, native.Calls);
        await prices.GetAsync(scope with { Fingerprint = "b" }, [1], native, default);
        await prices.GetAsync(scope with { EligibleProducts = new Dictionary<int, string> { [1] = "changed" } }, [1], native, default);
        // A new fingerprint and a changed eligibility map each make a different scope, so each one
        // misses the cache and adds one quote (3 → 5).
        Assert.Equal(5, native.Calls);
        // A negative base price is rejected as invalid data. The fresh fingerprint ensures the
        // quote is taken and not served from the cache.
        await Assert.ThrowsAsync<InvalidDataException>(() => prices.GetAsync(scope with { Fingerprint = "c" }, [1], new Native(_ => new(1, "quoted", -1, 0, null, null, 1, 0, 0)), default));
    }

    [Fact]
    public async Task PortalQuotesAreCachedPerScopeAndScopesCompareByContent()
    {
        using var prices = new PortalCatalogPrices();
        // Every id is quoted at 3 and 2.7, so only eligibility decides what gets priced here.
        var native = new Native(id => new(id, "quoted", 3, 2.7m, null, null, 0, 0, 0));
        var scope = new PortalPriceScope(6, 1, null, null, 1, null, "a", new Dictionary<int, string> { [2] = "p", [4] = "q" });

        // Priced products keep the order of the request. Product 3 is not eligible and is never
        // quoted, so two quotes were taken.
        Assert.Equal([2, 4], (await prices.GetAsync(scope, [2, 4, 3], native, default)).Products.Select(p => p.Id));
        await prices.GetAsync(scope, [4, 2], native, default);
        // The reordered repeat is served entirely from the cache, so the count stays at 2.
        Assert.Equal(2, native.Calls);
        await prices.GetAsync(scope with { SessionId = 7 }, [2], native, default);
        // A different session id makes a different scope, so product 2 is quoted again.
        Assert.Equal(3, native.Calls);

        // Eligibility maps compare by their key–value pairs and not by insertion order, so the
        // same pairs in reverse order give the same scope. A changed value or a null scope does
        // not.
        Assert.True(PortalCatalogPrices.SameScope(scope, scope with { EligibleProducts = new Dictionary<int, string> { [4] = "q", [2] = "p" } }));
        Assert.False(PortalCatalogPrices.SameScope(scope, scope with { EligibleProducts = new Dictionary<int, string> { [2] = "p", [4] = "changed" } }));
        Assert.False(PortalCatalogPrices.SameScope(scope, null));
    }
}
