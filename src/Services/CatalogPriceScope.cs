/*
 * Immutable record carrying session identifiers, a fingerprint and an int-to-string map of
 * eligible products.
 */
namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed record CatalogPriceScope(int UserId, int BranchId, int HostId, int HostGroupId,
                                       int UserGroupId, int SessionId, string Fingerprint,
                                       IReadOnlyDictionary<int, string> EligibleProducts);
