/*
 * Models a single-product grant: a request that checks its own fields and derives SHA-256
 * lowercase hex hashes, a receipt that must echo that request, and a scope that builds a marker
 * string. The marker joins the request's grant prefix, a payload hash and two GUIDs, so callers
 * compute PayloadHash with the scope's Identity before calling Marker. A static policy decides
 * whether a recipient user qualifies.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace GizmoV3.Plugin.FenmeNo.Rewards;

public sealed record ProductGrantRequest(
    string GrantId,
    int UserId,
    int BranchId,
    int ProductId,
    int Quantity = 1)
{
    /// <summary>
    /// GrantId must be exactly 64 lowercase hex characters, the same form Hash returns; uppercase
    /// digits fail, and Quantity may only be 1.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        GrantId?.Length == 64 &&
        GrantId.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') &&
        UserId > 0 &&
        BranchId > 0 &&
        ProductId > 0 &&
        Quantity == 1;

    /// <summary>
    /// The version tag and newline separators mean changing any field or the identity yields a
    /// different hash.
    /// </summary>
    public string PayloadHash(string identity) =>
        Hash($"products.v1\n{identity}\n{GrantId}\n{UserId}\n{BranchId}\n{ProductId}\n{Quantity}");

    /// <summary>
    /// Depends only on identity and GrantId, so every marker for one grant starts with the same
    /// prefix.
    /// </summary>
    public string GrantPrefix(string identity) =>
        "FENMENO_PRODUCT_V1:" + Hash(identity + "\n" + GrantId) + ":";

    public static string Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}

public sealed record ProductGrantReceipt(
    string GrantId,
    int UserId,
    int BranchId,
    int ProductId,
    int Quantity,
    int OrderId,
    int InvoiceId,
    int InvoiceLineId,
    decimal Total,
    int PointsTotal,
    int PointsAward = 0,
    int PointsCredited = 0)
{
    public string Status => "granted";
    public bool Confirmed => true;

    /// <summary>
    /// A null expectedPointsAward skips the award comparison; PointsCredited must be zero or the
    /// full award.
    /// </summary>
    public bool Matches(
        ProductGrantRequest request,
        int? expectedPointsAward = null) =>
        GrantId == request.GrantId &&
        UserId == request.UserId &&
        BranchId == request.BranchId &&
        ProductId == request.ProductId &&
        Quantity == request.Quantity &&
        OrderId > 0 &&
        InvoiceId > 0 &&
        InvoiceLineId > 0 &&
        Total == 0m &&
        PointsTotal == 0 &&
        PointsAward >= 0 &&
        (PointsCredited == 0 || PointsCredited == PointsAward) &&
        (expectedPointsAward is null || PointsAward == expectedPointsAward.Value);
}

public sealed record ProductGrantScope(
    string Identity,
    Guid UserGuid,
    int OperatorId,
    int RegisterId,
    int? ShiftId,
    int BranchId,
    Guid ProductGuid,
    int ProductKind,
    int ExpectedPointsAward = 0)
{
    public string Marker(
        ProductGrantRequest request,
        string payloadHash) =>
        request.GrantPrefix(Identity) + payloadHash + ":" +
        UserGuid.ToString("N") + ":" + ProductGuid.ToString("N");
}

public static class ProductGrantUserPolicy
{
    /// <summary>
    /// A null recipientBranch never equals expectedBranch, so it fails; the deleted and disabled
    /// flags count only when forMutation is true.
    /// </summary>
    public static bool Allows(
        Guid userGuid,
        bool isDeleted,
        bool isDisabled,
        int? recipientBranch,
        int expectedBranch,
        bool forMutation) =>
        userGuid != Guid.Empty &&
        expectedBranch > 0 &&
        recipientBranch == expectedBranch &&
        (!forMutation || (!isDeleted && !isDisabled));
}
