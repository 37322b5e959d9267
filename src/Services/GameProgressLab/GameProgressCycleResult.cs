namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

/// <summary>Outcome of one import cycle over the selected hosts.</summary>
public sealed record GameProgressCycleResult(string Status, int Attempted, int Accepted, int Failed, DateTimeOffset? At);
