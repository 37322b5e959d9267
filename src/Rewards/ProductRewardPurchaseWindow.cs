/*
 * Adds a time-balance product to a cart after using reflection to swap the cart's private product
 * cache for a copy that holds a single cloned product. BindAsync loads the cart's internal state
 * through a private loader and checks its id, branch, register and shift against the journal. It
 * then re-reads the product and checks its guid, deletion flag and points against the journal
 * scope before installing the copy built by Isolate. AddAsync calls BindAsync first, so the add
 * resolves the product from that copy. Reflection failures surface as a ProductGrantException with
 * status 503.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;

namespace GizmoV3.Plugin.FenmeNo.Rewards;

public static class ProductRewardPurchaseWindow
{
    /// <summary>
    /// Private instance members: the protected MemberwiseClone, the private cache field, and the
    /// cart service's private loader and state field.
    /// </summary>
    private const BindingFlags PrivateInstance =
        BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// MemberwiseClone is protected on object, so calling it through reflection is how a shallow
    /// copy of both the product and the cache service is made here.
    /// </summary>
    private static readonly MethodInfo Clone =
        typeof(object).GetMethod("MemberwiseClone", PrivateInstance)!;
    /// <summary>
    /// If the field is absent this is null; Isolate's null-conditional type check then rejects it.
    /// </summary>
    private static readonly FieldInfo CacheItems =
        typeof(CachingServiceBase<int, ProductBase>).GetField("_cache", PrivateInstance)!;

    /// <summary>
    /// One factory, so every unsupported runtime shape raises the same code with status 503.
    /// </summary>
    private static ProductGrantException Unsupported() =>
        new("PRODUCT_GRANT_PURCHASE_CONTEXT_UNAVAILABLE", 503, true);

    public static async Task<CartEntryAddResultModel> AddAsync(
        ICartService carts,
        Guid cartId,
        ProductGrantJournal journal,
        CancellationToken cancellationToken)
    {
        // Binding must finish before the add, or the cart would resolve the product from its
        // original cache.
        await BindAsync(carts, cartId, journal, cancellationToken);
        return await carts.AddProductAsync(cartId, new CartEntryProductAddModel
        {
            ProductId = journal.Request.ProductId,
            EntryType = (int)CartEntryType.ProductTimeBalance
        }, cancellationToken);
    }

    public static ProductEntityCacheService Isolate(
        ProductEntityCacheService source, ProductTime original)
    {
        // Rejects a cache field of any other type, and a product without a positive id or a
        // non-empty guid.
        if (CacheItems?.FieldType != typeof(ConcurrentDictionary<int, ProductBase>) ||
            original.Id <= 0 || original.Guid == Guid.Empty)
        {
            throw Unsupported();
        }

        // Shallow copy: references stay shared with the original, so Period is replaced to keep
        // the clone's period changes off the original.
        var clone = (ProductTime)Clone.Invoke(original, null)!;
        clone.Period = new ProductPeriod { Product = clone, Options = 0 };
        var serviceClone = (ProductEntityCacheService)Clone.Invoke(source, null)!;
        var adapter = new ConcurrentDictionary<int, ProductBase>();
        // A fresh dictionary has no keys, so a failed add is treated as an unsupported state.
        if (!adapter.TryAdd(clone.Id, clone)) throw Unsupported();
        CacheItems.SetValue(serviceClone, adapter);
        // MemberwiseClone copies the dictionary reference, so without the SetValue both services
        // would share one cache; this check confirms they no longer do.
        if (CacheItems.GetValue(source) == CacheItems.GetValue(serviceClone)) throw Unsupported();
        return serviceClone;
    }

    public static async Task BindAsync(
        ICartService carts, Guid cartId, ProductGrantJournal journal,
        CancellationToken cancellationToken)
    {
        try
        {
            // Only the concrete CartService, a non-empty cart id and product kind 1 are handled.
            if (carts.GetType() != typeof(CartService) || cartId == Guid.Empty ||
                journal.Scope.ProductKind != 1)
            {
                throw Unsupported();
            }
            var loader = typeof(CartService).GetMethod(
                "GetCartOrThrowAsync", PrivateInstance,
                [typeof(Guid), typeof(CancellationToken)]);
            var stateType = typeof(CartService).Assembly
                .GetType("Gizmo.Server.Services.Repositories.CartState");
            var cacheField = stateType?.GetField("_productEntityCacheService", PrivateInstance);
            if (loader == null || stateType == null || cacheField?.FieldType !=
                typeof(ProductEntityCacheService))
            {
                throw Unsupported();
            }
            // The loader's return is converted with its AsTask method so it can be awaited without
            // naming its generic type.
            var value = loader.Invoke(carts, [cartId, cancellationToken]) ?? throw Unsupported();
            var task = value.GetType().GetMethod("AsTask", Type.EmptyTypes)?.Invoke(value, null)
                as Task ?? throw Unsupported();
            await task;
            var state = task.GetType().GetProperty("Result")?.GetValue(task) ?? throw Unsupported();
            // ShiftId is compared as a nullable int, so a null shift matches only a null scope
            // shift.
            if (state.GetType() != stateType ||
                stateType.GetProperty("Id")?.GetValue(state) is not Guid loadedId ||
                loadedId != cartId ||
                stateType.GetProperty("BranchId")?.GetValue(state) is not int branchId ||
                branchId != journal.Request.BranchId ||
                stateType.GetProperty("RegisterId")?.GetValue(state) is not int registerId ||
                registerId != journal.Scope.RegisterId ||
                stateType.GetProperty("ShiftId")?.GetValue(state) as int? !=
                    journal.Scope.ShiftId ||
                cacheField.GetValue(state) is not ProductEntityCacheService source)
            {
                throw Unsupported();
            }
            // A missing, deleted or changed product (guid or points) means the scope differs from
            // the journal, giving 409.
            var original = await source.GetAsync(journal.Request.ProductId, cancellationToken) as ProductTime;
            if (original == null || original.Id != journal.Request.ProductId ||
                original.IsDeleted || original.Guid != journal.Scope.ProductGuid ||
                original.Points.GetValueOrDefault() != journal.Scope.ExpectedPointsAward)
            {
                throw new ProductGrantException("PRODUCT_GRANT_SCOPE_CHANGED", 409, true);
            }
            // Only this cart state's cache reference is replaced. Grant and cancellation
            // exceptions pass through unchanged; any other failure becomes the 503 error.
            cacheField.SetValue(state, Isolate(source, original));
        }
        catch (ProductGrantException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch { throw Unsupported(); }
    }
}
