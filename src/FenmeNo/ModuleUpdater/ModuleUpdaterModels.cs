using System;
using System.Security.Cryptography;

namespace FenmeNo.ModuleUpdater;

/// <summary>
/// Signed update request; Mac is computed over the other fields with the enrolled
/// helper's secret, so changing field order or format invalidates signatures.
/// </summary>
public sealed record ModuleUpdateRequest(
    int Schema,
    Guid Id,
    Guid EnrollmentId,
    string TargetVersion,
    string Sha256,
    long CreatedAtUnix,
    string Mac);

public sealed record ModuleUpdateStatus(
    Guid Id,
    string State,
    string TargetVersion,
    string Code,
    string AtUtc);

/// <summary>
/// SecretHex carries the shared secret issued at enrollment.
/// </summary>
public sealed record ModuleUpdaterEnrollment(
    int Schema,
    Guid Id,
    string Platform,
    string HelperVersion,
    string SecretHex);

public sealed record ModuleUpdaterHeartbeat(
    Guid EnrollmentId,
    long AtUnix,
    string HelperVersion,
    string Mac);
