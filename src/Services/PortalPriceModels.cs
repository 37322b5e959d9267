/*
 * Prices a batch of portal products for one user scope, serving repeats from a five-second memory
 * cache and asking the native pricer only on a miss. GetAsync checks the batch, takes one of two
 * concurrency slots, and reserves per-minute budget before each native quote. It then checks each
 * quote before caching it.
 */
using Microsoft.Extensions.Caching.Memory;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed record PortalPriceScope(
    int UserId,
    int BranchId,
    int? HostId,
    int? HostGroupId,
    int UserGroupId,
    int? SessionId,
    string Fingerprint,
    IReadOnlyDictionary<int,string> EligibleProducts);
public sealed record PortalProductPrice(int Id, string Status, decimal OriginalPrice, decimal Price, int? OriginalPointsPrice, int? PointsPrice, int PurchaseOptions, int PointsReward, int? PointsRewardWhenPayingWithPoints);
public sealed record PortalPriceResponse(int Version, int Quantity, int BranchId, DateTimeOffset AsOfUtc, IReadOnlyList<PortalProductPrice> Products, IReadOnlyList<int> Unavailable);
public sealed class PortalCatalogPrices : IDisposable
{
    /// <summary>
    /// Each cache entry has size 1, so the cache holds at most 2048 quotes, and _budget keeps the
    /// timestamps of recent native calls.
    /// </summary>
    private readonly TimeProvider _clock; private readonly Microsoft.Extensions.Caching.Memory.MemoryCache _cache=new(new Microsoft.Extensions.Caching.Memory.MemoryCacheOptions{SizeLimit=2048});
    private readonly SemaphoreSlim _gate=new(2,2); private readonly Queue<DateTimeOffset> _budget=new(); private readonly object _budgetLock=new();
    public PortalCatalogPrices(TimeProvider? clock=null)=>_clock=clock??TimeProvider.System;
    public static bool SameScope(PortalPriceScope? first,PortalPriceScope? second)
    {
        // Returns false when either side is null, even when both are null. Two dictionaries match
        // when they have the same count and every key maps to an equal string.
        return first is not null && second is not null && first.UserId==second.UserId && first.BranchId==second.BranchId && first.SessionId==second.SessionId && first.HostId==second.HostId && first.HostGroupId==second.HostGroupId && first.UserGroupId==second.UserGroupId && first.Fingerprint==second.Fingerprint && first.EligibleProducts.Count==second.EligibleProducts.Count && first.EligibleProducts.All(pair=>second.EligibleProducts.TryGetValue(pair.Key,out var other) && other==pair.Value);
    }
    /// <summary>
    /// The key joins user, branch, session, host, user group, fingerprint, the product id and its
    /// eligibility string.
    /// </summary>
    private static string Key(PortalPriceScope scope,int id)=>$"{scope.UserId}:{scope.BranchId}:{scope.SessionId}:{scope.HostId}:{scope.UserGroupId}:{scope.Fingerprint}:{id}:{scope.EligibleProducts[id]}";
    private void ReserveBudget()
    {
        lock(_budgetLock)
        {
            // Drops timestamps that are at least one minute old, so the window slides.
            var now=_clock.GetUtcNow(); while(_budget.TryPeek(out var oldest)&&oldest<=now.AddMinutes(-1))_budget.Dequeue();
            // Each native quote takes two slots, so at most 240 fit per minute; for example, with
            // 479 slots used, 479+2>480 throws.
            if(_budget.Count+2>480)throw new CatalogPriceBusyException(); _budget.Enqueue(now); _budget.Enqueue(now);
        }
    }
    public async Task<PortalPriceResponse> GetAsync(PortalPriceScope scope,IReadOnlyList<int> ids,IPortalPriceNative native,CancellationToken token)
    {
        // Rejects an empty or oversized batch, non-positive ids and duplicates before it takes the
        // gate.
        if(ids.Count is <1 or >ClientCatalogPrices.MaxProducts||ids.Any(id=>id<=0)||ids.Distinct().Count()!=ids.Count)throw new ArgumentException("Invalid portal price batch.");
        // Waits at most 100 ms for a slot and then reports busy.
        var products=new List<PortalProductPrice>();var unavailable=new List<int>();if(!await _gate.WaitAsync(TimeSpan.FromMilliseconds(100),token))throw new CatalogPriceBusyException();
        try
        {
            foreach(var id in ids)
            {
                token.ThrowIfCancellationRequested();
                // Ineligible ids are reported as unavailable and use no budget.
                if(!scope.EligibleProducts.ContainsKey(id)){unavailable.Add(id);continue;}
                var key=Key(scope,id);
                if(_cache.TryGetValue(key,out PortalProductPrice? cached)&&cached is not null){products.Add(cached);continue;}
                // Budget is reserved before the call, so a null or failed quote still counts
                // against it.
                ReserveBudget();
                var result=await native.QuoteAsync(scope,id,token);
                if(result is null){unavailable.Add(id);continue;}
                // Purchase options must be confirmed as 0 or 1.
                if(result.Id!=id||result.Status!="quoted"||result.Price<0||result.OriginalPrice<0||(result.OriginalPointsPrice is <0)||(result.PointsPrice is <0)||result.PointsReward<0||result.PointsRewardWhenPayingWithPoints is <0||result.PurchaseOptions is not (0 or 1)||(result.OriginalPointsPrice is not null&&result.PointsPrice is null))throw new InvalidDataException("Unconfirmed native portal price.");
                _cache.Set(key,result,new Microsoft.Extensions.Caching.Memory.MemoryCacheEntryOptions{Size=1,AbsoluteExpirationRelativeToNow=TimeSpan.FromSeconds(5)});products.Add(result);
            }
            return new(1,1,scope.BranchId,_clock.GetUtcNow(),products,unavailable);
        }
        finally{_gate.Release();}
    }
    public void Dispose(){_cache.Dispose();_gate.Dispose();}
}
