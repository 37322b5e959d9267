/*
 * Builds a versioned pricing snapshot for a user at a branch and quotes one product's price
 * against it. ReadScopeAsync checks the branch, the user's group and discount chain, and at most
 * one active session, then returns a version hash plus a fingerprint for each eligible product.
 * QuoteAsync re-reads that snapshot with the same product ids and calculates only if
 * PortalCatalogPrices.SameScope accepts both. The calculation runs in a fresh service scope.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed class NativePortalCatalogPricePreview(IGizmoDbContextProviderConcrete provider, IServiceScopeFactory scopes) : IPortalPriceNative
{
    private IGizmoDbContextProviderConcrete _provider = provider;
    private IServiceScopeFactory _scopes = scopes;
    /// <summary>
    /// Serializes to JSON, hashes with SHA-256 and returns upper-case hex, so a change in any
    /// serialized field gives a different string.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));

    public async Task<PortalPriceScope?> ReadScopeAsync(int userId, int branchId, IReadOnlyList<int> ids, CancellationToken token)
    {
        using var db = _provider.GetDbNonProxyContext();
        // Returns null when the branch is missing, deleted or disabled.
        var branch = await db.Branches.AsNoTracking().SingleOrDefaultAsync(b => b.Id == branchId && !b.IsDeleted && !b.IsDisabled, token); if (branch is null) return null;
        var u = await db.UsersMember.AsNoTracking().Include(x => x.UserGroup).ThenInclude(x => x.DiscountGroup).ThenInclude(x => x!.Discounts).ThenInclude(x => x.Discount).ThenInclude(x => x.Branches).SingleOrDefaultAsync(x => x.Id == userId, token); if (u is null || u.IsDeleted || u.IsDisabled || u.UserGroup is null) return null;
        // Taking two rows is enough to tell one active session from several without loading them
        // all.
        var sessions = await db.Sessions.AsNoTracking().Where(s => s.UserId == userId && s.State.HasFlag(GizmoDALModelTypes.SessionTypes.UserSessionState.Active)).Select(s => new { s.Id, s.HostId, s.BranchId, HostGroupId = s.Host!.HostGroupId, HostBranchId = s.Host.HostGroup!.BranchId }).Take(2).ToListAsync(token);
        if (sessions.Count > 1) return null; var session = sessions.SingleOrDefault();
        // A session must sit on this branch with a positive host and host group whose branch
        // matches. With no session, pricing goes on with null host ids.
        if (session is not null && (session.BranchId != branchId || session.HostId <= 0 || session.HostGroupId is null or <= 0 || session.HostBranchId != branchId)) return null;
        // Discounts and their branches are ordered by id so the version hash does not depend on
        // load order. The constant Schema value is part of the hashed input.
        var guest = await db.UsersGuest.AsNoTracking().AnyAsync(x => x.Id == userId, token); var group = u.UserGroup; var groupDiscounts = group.DiscountGroup is null ? null : group.DiscountGroup.Discounts.OrderBy(d => d.DiscountId).Select(d => new { d.DiscountId, d.Discount.ModifiedTime, d.Discount.Value, d.Discount.IsDeleted, d.Discount.IsDisabled, d.Discount.ApplyType, d.Discount.CalculationType, d.Discount.RewardType, Branches = d.Discount.Branches.OrderBy(b => b.BranchId).Select(b => new { b.BranchId, b.IsEnabled }).ToArray() }).ToArray(); var version = Hash(new { Schema = 1, UserId = u.Id, u.Guid, UserModifiedTime = u.ModifiedTime, BranchId = branchId, BranchModifiedTime = branch.ModifiedTime, GroupId = group.Id, GroupModifiedTime = group.ModifiedTime, group.DiscountGroupId, DiscountModifiedTime = group.DiscountGroup?.ModifiedTime, Discounts = groupDiscounts, Session = session });
        var hostGroupId = session?.HostGroupId;
        // Filters run in memory after the query. Ids that are unknown or ineligible are simply
        // absent from the dictionary. Each value hashes the whole projection, so a price, option
        // or access change alters it.
        return new PortalPriceScope(userId, branchId, session?.HostId, hostGroupId, group.Id, session?.Id, version, (await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).Select(p => new { p.Id, p.Guid, p.ModifiedTime, p.Price, p.PointsPrice, p.PurchaseOptions, p.OrderOptions, p.IsDeleted, BranchAllowed = p.Branches.Any(b => b.BranchId == branchId && b.IsEnabled), GroupAllowed = !p.DisallowedUserGroups.Any(g => g.UserGroupId == group.Id && g.IsDisallowed), Hidden = hostGroupId != null && p.HiddenHostGroups.Any(h => h.HostGroupId == hostGroupId && h.IsHidden) }).ToListAsync(token))
            .Where(p => !p.IsDeleted && p.BranchAllowed && p.GroupAllowed && !p.Hidden && !p.OrderOptions.HasFlag(OrderOptionType.Rentable) && !p.OrderOptions.HasFlag(OrderOptionType.Subscription) && (!guest || !p.OrderOptions.HasFlag(OrderOptionType.HostOnly)))
            .ToDictionary(p => p.Id, Hash));
    }

    public async Task<PortalProductPrice?> QuoteAsync(PortalPriceScope scope, int productId, CancellationToken token)
    {
        // Products outside the snapshot are rejected before any database work.
        if (!scope.EligibleProducts.ContainsKey(productId)) return null;
        try
        {
            var current = await ReadScopeAsync(scope.UserId, scope.BranchId, scope.EligibleProducts.Keys.ToArray(), token); // snapshot first, calculate in isolated scope
            // Re-reading with the same keys lets the comparison cover the same product set.
            if (!PortalCatalogPrices.SameScope(scope, current)) return null;
            // The service scope is disposed once the calculation finishes.
            using var services = _scopes.CreateScope(); return await IsolatedNativeCatalogCart.CalculateAsync(services.ServiceProvider, scope, productId, token);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return null; }
    }
}
