/*
 * Immutable records describe a game's progress schema: numeric metrics, string states limited to
 * allowed values, and entity kinds with their own metrics, each held in name-keyed dictionaries. A
 * game definition groups them and reports whether it can be collected.
 */
using System.Collections.Immutable;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

public sealed record GameProgressMetricDefinition(
    string Key,
    string Type,
    string? Unit,
    string Aggregation,
    string SourcePath,
    double Minimum,
    double Maximum,
    string Availability);

public sealed record GameProgressStateDefinition(
    string Key,
    IReadOnlySet<string> Values,
    int MaximumLength);

public sealed record GameProgressEntityDefinition(
    string Kind,
    int MaximumItems,
    int SlotMinimum,
    int SlotMaximum,
    IReadOnlyDictionary<string, GameProgressMetricDefinition> Metrics);

public sealed record GameProgressGameDefinition(
    string Id,
    string Label,
    string Status,
    bool Implemented,
    IReadOnlyDictionary<string, GameProgressMetricDefinition> Metrics,
    IReadOnlyDictionary<string, GameProgressStateDefinition> States,
    IReadOnlyDictionary<string, GameProgressEntityDefinition> Entities)
{
    /// <summary>
    /// True only when Implemented is set and Status matches "adapter_available" exactly and
    /// case-sensitively, so "Adapter_Available" yields false.
    /// </summary>
    public bool Collectable =>
        Implemented &&
        string.Equals(Status, "adapter_available", StringComparison.Ordinal);
}
