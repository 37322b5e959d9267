/*
 * Immutable record with value equality for one host: its identifiers, connection status, installed
 * and desired versions, last check time and error code, each of the last four possibly null.
 */
namespace GizmoV3.Plugin.FenmeNo.Services.TaskbarDeployment;

public sealed record TaskbarManagedHost(
    int HostId,
    int BranchId,
    int Number,
    string Name,
    bool Connected,
    string Status,
    string? InstalledVersion,
    string? DesiredVersion,
    DateTimeOffset? LastCheckedUtc,
    string? ErrorCode);
