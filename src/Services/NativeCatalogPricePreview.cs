/*
 * Builds per-product price previews for one member by resolving a pricing scope from the database
 * and then pricing each product in a throwaway native cart. ReadScopeAsync loads the member, their
 * single active session and discount setup, hashes them into a scope fingerprint, and filters the
 * requested ids down to eligible products, each keyed to its own hash. QuoteAsync takes that scope
 * and prices one product. It re-checks the session and membership before and after pricing through
 * CalculateNativeCartAsync. CalculateNativeCartAsync adds one unit to a new cart, reads the cart
 * state, may switch the line to points, and deletes any cart it created.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;
using OrderOptionType = Gizmo.DAL.Entities.OrderOptionType;
using PurchaseOptionType = Gizmo.Web.Api.Models.PurchaseOptionType;
using OrderLinePayType = Gizmo.Web.Api.Models.OrderLinePayType;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed class NativeCatalogPricePreview : ICatalogPriceNative
{
    private readonly IGizmoDbContextProviderConcrete _provider;
    private readonly ICartService _carts;
    private readonly IUserProductsService _products;

    public NativeCatalogPricePreview(IGizmoDbContextProviderConcrete provider, ICartService carts, IUserProductsService products)
    {
        _provider = provider;
        _carts = carts;
        _products = products;
    }

    /// <summary>
    /// Serializes the value to JSON with default options, SHA-256 hashes the UTF-8 bytes and
    /// returns 64 uppercase hex characters, so any change in a serialized property value or order
    /// changes the result.
    /// </summary>
    private static string Hash(object value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    }

    public async Task<CatalogPriceScope?> ReadScopeAsync(int userId, IReadOnlyList<int> ids, CancellationToken cancellationToken)
    {
        using var db = _provider.GetDbNonProxyContext();
        // One no-tracking query loads the member together with the group, discount group,
        // discounts and discount branches that the fingerprint needs.
        var user = await db.UsersMember
            .AsNoTracking()
            .Include(u => u.UserGroup)
            .ThenInclude(g => g.DiscountGroup)
            .ThenInclude(g => g.Discounts)
            .ThenInclude(d => d.Discount)
            .ThenInclude(d => d.Branches)
            .SingleOrDefaultAsync(u => u.Id == userId, cancellationToken);
        // A missing, deleted or disabled member, or one without a user group, gets no scope, and
        // every later quote depends on a scope.
        if (user == null || user.IsDeleted || user.IsDisabled || user.UserGroup == null)
        {
            return null;
        }

        // Take(2) is enough to tell zero, one or several active sessions apart without loading
        // them all.
        var sessions = await db.Sessions
            .AsNoTracking()
            .Where(s => s.UserId == userId && s.State == GizmoDALModelTypes.SessionTypes.UserSessionState.Active)
            .Select(s => new { s.Id, s.HostId, s.BranchId, HostGroupId = s.Host.HostGroupId, HostBranchId = s.Host.HostGroup.BranchId })
            .Take(2)
            .ToListAsync(cancellationToken);
        // Exactly one active session is required; for example, two concurrent sessions make the
        // branch and host ambiguous, so null is returned.
        if (sessions.Count != 1)
        {
            return null;
        }

        var session = sessions[0];
        // `is not > 0` rejects both a null and a non-positive host group, and the host's group
        // must belong to the same branch as the session.
        if (session.BranchId <= 0 || session.HostId <= 0 || session.HostGroupId is not > 0 || session.HostBranchId != session.BranchId)
        {
            return null;
        }

        // Guest status comes from a separate table and only affects the NotOrderedByGuest check
        // below.
        var isGuest = await db.UsersGuest.AsNoTracking().AnyAsync(u => u.Id == userId, cancellationToken);
        var group = user.UserGroup;
        // Discounts and their branches are sorted by id so the serialized order, and so the
        // fingerprint, does not depend on load order; this stays null when the group has no
        // discount group.
        var discount = group.DiscountGroup?.Discounts
            .OrderBy(d => d.DiscountId)
            .Select(d => new
            {
                d.DiscountId,
                ModifiedTime = d.Discount.ModifiedTime,
                d.Discount.Value,
                d.Discount.IsDeleted,
                d.Discount.IsDisabled,
                d.Discount.ApplyType,
                d.Discount.CalculationType,
                d.Discount.RewardType,
                Branches = d.Discount.Branches
                    .OrderBy(b => b.BranchId)
                    .Select(b => new { b.BranchId, b.IsEnabled })
                    .ToArray()
            })
            .ToArray();
        // The fingerprint covers identity, modification times, session placement and discount
        // settings, so a change to any of them yields a different string.
        var fingerprint = Hash(new
        {
            UserId = user.Id, user.Guid, UserModifiedTime = user.ModifiedTime, SessionId = session.Id, session.HostId, session.BranchId, session.HostGroupId,
            UserGroupId = group.Id, UserGroupModifiedTime = group.ModifiedTime, group.DiscountGroupId, DiscountGroupModifiedTime = group.DiscountGroup?.ModifiedTime,
            discount
        });

        // Requested ids with no product row simply drop out; the three flags are evaluated for the
        // session's branch, the member's group and the host group.
        var products = await db.Products
            .AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new
            {
                p.Id,
                p.Guid,
                p.ModifiedTime,
                p.Price,
                p.PointsPrice,
                p.PurchaseOptions,
                p.OrderOptions,
                p.IsDeleted,
                BranchAllowed = p.Branches.Any(b => b.BranchId == session.BranchId && b.IsEnabled),
                GroupAllowed = !p.DisallowedUserGroups.Any(g => g.UserGroupId == group.Id && g.IsDisallowed),
                Hidden = p.HiddenHostGroups.Any(h => h.HostGroupId == session.HostGroupId && h.IsHidden)
            })
            .ToListAsync(cancellationToken);
        // Each eligible product maps to a hash of its whole projected row, including price, points
        // price and modification time.
        var eligible = products
            .Where(p => !p.IsDeleted && p.BranchAllowed && p.GroupAllowed && !p.Hidden &&
                !p.OrderOptions.HasFlag(OrderOptionType.NotOrderedByUser) &&
                !p.OrderOptions.HasFlag(OrderOptionType.NotOrderedBySystem) &&
                (!isGuest || !p.OrderOptions.HasFlag(OrderOptionType.NotOrderedByGuest)))
            .ToDictionary(p => p.Id, Hash);
        // HostGroupId.Value cannot be null here because the check above required it to be greater
        // than zero.
        return new CatalogPriceScope(userId, session.BranchId, session.HostId, session.HostGroupId.Value, group.Id, session.Id, fingerprint, eligible);
    }

    /// <summary>
    /// Confirms the same session is still active on the same host and branch, and the member is
    /// still enabled in the same group; the member query runs only if the session check passes.
    /// </summary>
    private async Task<bool> ScopeStillActiveAsync(CatalogPriceScope scope, CancellationToken cancellationToken)
    {
        using var db = _provider.GetDbNonProxyContext();
        var sessionActive = await db.Sessions.AsNoTracking()
            .AnyAsync(s => s.Id == scope.SessionId && s.UserId == scope.UserId && s.State == GizmoDALModelTypes.SessionTypes.UserSessionState.Active &&
                s.HostId == scope.HostId && s.BranchId == scope.BranchId, cancellationToken);
        return sessionActive && await db.UsersMember.AsNoTracking().AnyAsync(u => u.Id == scope.UserId && !u.IsDeleted && !u.IsDisabled && u.UserGroupId == scope.UserGroupId, cancellationToken);
    }

    /// <summary>
    /// Any cart state other than one cart for this user holding a single product line of quantity 1
    /// throws, which the callers turn into a null quote.
    /// </summary>
    private static CartEntryProductModel Entry(CartStateModel state, int userId, int productId)
    {
        var carts = state.Carts.ToArray();
        if (carts.Length != 1 || carts[0].UserId != userId)
        {
            throw new InvalidDataException("Unexpected native preview scope.");
        }

        var entries = carts[0].Entries.ToArray();
        if (entries.Length != 1 || entries[0] is not CartEntryProductModel entry || entry.ProductId != productId || entry.Quantity != 1)
        {
            throw new InvalidDataException("Unexpected native preview entries.");
        }

        return entry;
    }

    public async Task<CatalogProductPrice?> QuoteAsync(CatalogPriceScope scope, int productId, CancellationToken cancellationToken)
    {
        try
        {
            // The in-memory eligibility lookup runs before the database re-check so ineligible ids
            // cost no queries.
            if (!scope.EligibleProducts.ContainsKey(productId) || !await ScopeStillActiveAsync(scope, cancellationToken))
            {
                return null;
            }

            // The product service's view is checked again for restrictions and for the scope's
            // host group hiding it.
            var product = await _products.GetUserProductByIdAsync(scope.UserId, scope.HostGroupId, productId, cancellationToken);
            if (product.IsDeleted || product.IsRestrictedForGuest || product.IsRestrictedForUserGroup ||
                product.HiddenHostGroups.Contains(scope.HostGroupId))
            {
                return null;
            }

            var quote = await CalculateNativeCartAsync(_carts, scope.UserId, product, cancellationToken);
            // A quote computed while the session ended or the membership changed is discarded.
            return await ScopeStillActiveAsync(scope, cancellationToken) ? quote : null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; every other failure becomes a null quote.
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task<CatalogProductPrice?> CalculateNativeCartAsync(ICartService carts, int userId, UserProductModel model, CancellationToken cancellationToken)
    {
        var productId = model.Id;
        Guid? cartId = null;
        try
        {
            var created = await carts.CreateAsync(userId, cancellationToken);
            // An empty id is rejected before cartId is set, so the finally block does not try to
            // delete it.
            if (created.Id == Guid.Empty)
            {
                throw new InvalidDataException("Native preview cart unavailable.");
            }
            cartId = created.Id;

            await carts.AddAsync(cartId.Value, userId, new CartEntryProductAddModel { ProductId = productId, Quantity = 1 }, cancellationToken);
            var baseState = await carts.StateAsync(cartId.Value, cancellationToken);
            var baseEntry = Entry(baseState, userId, productId);
            // Base price is the line's unit list price, while the effective price and points
            // required are taken from the cart totals for that single unit.
            var basePrice = baseEntry.UnitListPrice;
            var effectivePrice = baseState.Total;
            var pointsRequired = baseState.PointsTotal;
            var defaultPayType = baseEntry.PayType;
            // A Mixed default line is reported as And, meaning cash and points together; any other
            // pay type is reported as Or.
            var purchaseOptions = defaultPayType == OrderLinePayType.Mixed ? PurchaseOptionType.And : PurchaseOptionType.Or;
            // A base points price is reported only when the product defines one.
            var basePoints = model.PointsPrice == null ? (int?)null : baseEntry.UnitPointsPrice;
            int? effectivePoints = null;
            if (purchaseOptions == PurchaseOptionType.And)
            {
                effectivePoints = model.PointsPrice == null ? null : baseState.PointsTotal;
            }
            else if (basePoints is > 0)
            {
                try
                {
                    await carts.PayTypeAsync(cartId.Value, baseEntry.Id, OrderLinePayType.Points, cancellationToken);
                    var pointsState = await carts.StateAsync(cartId.Value, cancellationToken);
                    var pointsEntry = Entry(pointsState, userId, productId);
                    if (pointsEntry.PayType == OrderLinePayType.Points && pointsState.Total == 0)
                    {
                        effectivePoints = pointsState.PointsTotal;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // A failed points attempt leaves the cash quote intact.
                    effectivePoints = null;
                }
            }
            return new CatalogProductPrice(
                productId,
                "quoted",
                basePrice,
                effectivePrice,
                basePoints,
                effectivePoints,
                (int)purchaseOptions,
                (int)defaultPayType,
                pointsRequired);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // Cleanup uses its own two-second token instead of the caller's, so the cart is still
            // deleted after the caller cancels.
            if (cartId.HasValue)
            {
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await carts.DeleteAsync(cartId.Value, cleanup.Token);
            }
        }
    }
}
