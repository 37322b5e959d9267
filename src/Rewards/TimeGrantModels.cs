/*
 * Records for a time grant request, its receipt and its scope, plus a recipient check. The request
 * validates its fields and derives SHA-256 hex hashes, and the receipt accepts a request only when
 * every grant field matches and the amounts are zero.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace GizmoV3.Plugin.FenmeNo.Rewards;

public sealed record TimeGrantRequest(
    string GrantId, int UserId, int BranchId, int Minutes)
{
    /// <summary>
    /// 525,600 is the number of minutes in a 365-day year.
    /// </summary>
    public const int MaxMinutes = 525_600;
    /// <summary>
    /// GrantId must be 16 to 128 ASCII letters, digits, hyphens or underscores; a null GrantId
    /// counts as length 0 and fails.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        (GrantId?.Length ?? 0) is >= 16 and <= 128 &&
        (GrantId?.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
            or '-' or '_') ?? false) &&
        UserId > 0 && BranchId > 0 && Minutes is >= 1 and <= MaxMinutes;
    /// <summary>
    /// Each field sits on its own line under a "time.v1" tag, so changing any field, including
    /// identity, changes the hash.
    /// </summary>
    public string PayloadHash(string identity) =>
        Hash($"time.v1\n{identity}\n{GrantId}\n{UserId}\n{BranchId}\n{Minutes}");
    /// <summary>
    /// Hashes only identity and grant id, so one grant id gives the same prefix whatever its
    /// minutes.
    /// </summary>
    public string GrantPrefix(string identity) =>
        $"FENMENO_TIME_V1:{Hash($"{identity}\n{GrantId}")}:";
    /// <summary>
    /// Lowercase hex of a SHA-256 digest, always 64 characters.
    /// </summary>
    public static string Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}

public sealed record TimeGrantReceipt(
    string GrantId, int UserId, int BranchId, int Minutes,
    int OrderId, int InvoiceId, int InvoiceLineId, decimal Total,
    int PointsTotal)
{
    public string Status => "granted";
    public bool Confirmed => true;
    /// <summary>
    /// Also requires positive order, invoice and line ids and a zero total and points.
    /// </summary>
    public bool Matches(TimeGrantRequest request) =>
        GrantId == request.GrantId && UserId == request.UserId &&
        BranchId == request.BranchId && Minutes == request.Minutes &&
        OrderId > 0 && InvoiceId > 0 && InvoiceLineId > 0 &&
        Total == 0 && PointsTotal == 0;
}

public sealed record TimeGrantScope(
    string Identity, Guid UserGuid, int OperatorId, int RegisterId,
    int? ShiftId, int BranchId, int PricingHostGroupId);

public static class TimeGrantUserPolicy
{
    /// <summary>
    /// A null recipient branch never equals a positive expected branch; deleted or disabled users
    /// are rejected only when forMutation is true.
    /// </summary>
    public static bool Allows(
        Guid userGuid, bool isDeleted, bool isDisabled,
        int? recipientBranch, int expectedBranch,
        bool forMutation) =>
        userGuid != Guid.Empty && expectedBranch > 0 &&
        recipientBranch == expectedBranch &&
        (!forMutation || (!isDeleted && !isDisabled));
}
