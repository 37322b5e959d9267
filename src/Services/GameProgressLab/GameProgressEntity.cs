/*
 * One tracked item in a progress snapshot, located by kind and slot with an optional id, carrying
 * named metrics; serialized with short MessagePack keys or snake_case JSON names.
 */
using MessagePack;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

[MessagePackObject(keyAsPropertyName: false)]
public sealed record GameProgressEntity
{
    [Key("k")] [JsonPropertyName("kind")]
    public string Kind { get; init; } = string.Empty;
    [Key("s")] [JsonPropertyName("slot")]
    public int Slot { get; init; }
    [Key("id")] [JsonPropertyName("id")]
    public string? Id { get; init; }
    [Key("m")] [JsonPropertyName("metrics")]
    public Dictionary<string, double?> Metrics { get; init; }
        = new(System.StringComparer.Ordinal);
}
