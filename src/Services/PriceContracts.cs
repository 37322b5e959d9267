/*
 * Price contracts for catalog and portal. Each reads a scope for a user, plus a branch for portal,
 * and a list of product ids. Quotes are then taken per product within that scope.
 * RatingRefreshResult names four refresh outcomes.
 */
namespace GizmoV3.Plugin.FenmeNo.Services;

public interface ICatalogPriceNative
{
    Task<CatalogPriceScope> ReadScopeAsync(int userId,IReadOnlyList<int> ids,CancellationToken cancellationToken);
    Task<CatalogProductPrice> QuoteAsync(CatalogPriceScope scope,int productId,CancellationToken cancellationToken);
}

public interface IPortalPriceNative
{
    Task<PortalPriceScope> ReadScopeAsync(int userId,int branchId,IReadOnlyList<int> ids,CancellationToken cancellationToken);
    Task<PortalProductPrice> QuoteAsync(PortalPriceScope scope,int productId,CancellationToken cancellationToken);
}

internal enum RatingRefreshResult
{
    Applied,
    Unchanged,
    Conflict,
    Invalid,
}
