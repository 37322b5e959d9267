namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

/// <summary>
/// Values a version 2 match observation reads as before the client agent has seen the match:
/// an unverified identity, an unknown lifecycle and an unknown result.
/// </summary>
public static class OverwatchMatchObservationV2
{
    public const string IdentityStatusUnverified = "unverified";
    public const string LifecycleUnknown = "unknown";
    public const string ResultUnknown = "unknown";
}
