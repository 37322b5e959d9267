/*
 * Serves per-product price quotes for a client scope, answering from a short-lived memory cache
 * where it can and otherwise asking the supplied native quoter one product at a time. TryIds turns
 * a comma-separated request into ids. GetAsync sorts them into cached, unavailable and missing,
 * then quotes the missing ones under a two-slot gate and a per-minute budget, caching each
 * accepted quote for five seconds. The cache, gate and budget are shared by every caller of one
 * instance, and Dispose releases the cache and the gate.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed record CatalogProductPrice(
    int Id,
    string Status,
    decimal BaseUnitPrice,
    decimal EffectiveUnitPrice,
    int? BasePointsPrice,
    int? EffectivePointsPrice,
    int PurchaseOptions,
    int PayType,
    int PointsRequired);

public sealed record CatalogPriceResponse(
    int Version,
    int Quantity,
    DateTimeOffset AsOfUtc,
    IReadOnlyList<CatalogProductPrice> Products,
    IReadOnlyList<int> Unavailable);

public sealed class CatalogPriceBusyException : Exception;

public sealed class ClientCatalogPrices : IDisposable
{
    /// <summary>
    /// Upper bound on ids per request, checked by both TryIds and GetAsync.
    /// </summary>
    public const int MaxProducts = 24;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Every entry is stored with Size 1, so this limit caps the cache at 2048 quotes.
    /// </summary>
    private readonly MemoryCache _cache = new(new MemoryCacheOptions { SizeLimit = 2048 });
    /// <summary>
    /// At most two GetAsync calls run native quotes at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(2, 2);
    /// <summary>
    /// Timestamps of reserved quote slots from the last minute, two per native quote.
    /// </summary>
    private readonly Queue<DateTimeOffset> _budget = new();
    private readonly object _budgetLock = new();

    public ClientCatalogPrices(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    /// <summary>
    /// Accepts only plain decimal digits separated by commas, so "1, 2", "-3" or "1,,2" fail;
    /// duplicates are dropped, so "5,5" yields [5].
    /// </summary>
    public static bool TryIds(string? value, out int[] ids)
    {
        ids = [];
        if (string.IsNullOrWhiteSpace(value) || value.Length > 300)
            return false;
        var parts = value.Split(',');
        if (parts.Length > MaxProducts)
            return false;
        var values = new List<int>();
        foreach (var part in parts)
        {
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0)
                return false;
            values.Add(id);
        }

        ids = values.Distinct().ToArray();
        return ids.Length > 0;
    }

    /// <summary>
    /// The key joins every scope field, the product id and that product's EligibleProducts entry,
    /// so a change in any of them misses the old cache entry.
    /// </summary>
    private string Key(CatalogPriceScope scope, int productId) =>
        scope.UserId.ToString(CultureInfo.InvariantCulture) + ":" + scope.SessionId + ":" + scope.BranchId + ":" + scope.HostId + ":" + scope.UserGroupId + ":" + scope.Fingerprint + ":" + productId.ToString(CultureInfo.InvariantCulture) + ":" + scope.EligibleProducts[productId];

    private void ReserveBudget()
    {
        lock (_budgetLock)
        {
            var now = _clock.GetUtcNow();
            // Drops stamps a minute or more old, giving a sliding one-minute window.
            while (_budget.TryPeek(out var stamp) && stamp <= now.AddMinutes(-1))
                _budget.Dequeue();
            // Two slots per quote against a limit of 480 allow 240 quotes a minute; with 479
            // stamps held, 479 + 2 = 481 exceeds the limit and the call throws.
            if (_budget.Count + 2 > 480)
                throw new CatalogPriceBusyException();
            _budget.Enqueue(now);
            _budget.Enqueue(now);
        }
    }

    public async Task<CatalogPriceResponse> GetAsync(CatalogPriceScope scope, IReadOnlyList<int> ids, ICatalogPriceNative native, CancellationToken cancellationToken)
    {
        if (ids.Count is < 1 or > MaxProducts || ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Count)
            throw new ArgumentException("Invalid catalog preview batch.", nameof(ids));
        var products = new List<CatalogProductPrice>();
        var unavailable = new List<int>();
        var missing = new List<int>();
        foreach (var id in ids)
        {
            // Products outside the scope's eligible set are reported unavailable without a quote.
            if (!scope.EligibleProducts.ContainsKey(id))
                unavailable.Add(id);
            else if (_cache.TryGetValue(Key(scope, id), out CatalogProductPrice? cached) && cached is not null)
                products.Add(cached);
            else missing.Add(id);
        }

        // A fully cached batch skips the gate and the budget.
        if (missing.Count == 0)
            return new(1, 1, _clock.GetUtcNow(), products, unavailable);
        // Waits at most 100 ms for a gate slot before failing as busy.
        if (!await _gate.WaitAsync(TimeSpan.FromMilliseconds(100), cancellationToken))
            throw new CatalogPriceBusyException();
        try
        {
            foreach (var id in missing)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var key = Key(scope, id);
                // Rechecks the cache, since another caller may have stored this quote while this
                // one waited at the gate.
                if (_cache.TryGetValue(key, out CatalogProductPrice? cached) && cached is not null)
                {
                    products.Add(cached);
                    continue;
                }

                // The budget is spent before the call, even when the quote then comes back empty;
                // a busy failure here leaves quotes stored earlier in the loop cached.
                ReserveBudget();
                if (await native.QuoteAsync(scope, id, cancellationToken) is not { } quoted)
                {
                    unavailable.Add(id);
                    continue;
                }

                // A quote for a different id, any status other than "quoted" or a negative price
                // aborts the whole batch.
                if (quoted.Id != id || quoted.Status != "quoted" || quoted.BaseUnitPrice < 0 || quoted.EffectiveUnitPrice < 0)
                    throw new InvalidDataException("Invalid native catalog price.");
                _cache.Set(key, quoted, new MemoryCacheEntryOptions { Size = 1, AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(5) });
                products.Add(quoted);
            }

            // Cached entries come before freshly quoted ones, so products do not follow request
            // order.
            return new(1, 1, _clock.GetUtcNow(), products, unavailable);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _cache.Dispose();
        _gate.Dispose();
    }
}
