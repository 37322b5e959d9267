/*
 * Point-in-time view of game progress: an optional match observation, classification strings,
 * optional match details, metric and state maps, and the tracked entities. MessagePack writes it
 * as a map keyed by the short Key strings, while System.Text.Json uses the snake_case names.
 */
using MessagePack;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

[MessagePackObject(keyAsPropertyName: false)]
public sealed record GameProgressSnapshot
{
    [Key("mo")] [JsonPropertyName("match_observation")]
    public GameProgressMatchObservation? MatchObservation { get; init; }
    [Key("r")] [JsonPropertyName("role")]
    public string Role { get; init; } = "unknown";
    [Key("cx")] [JsonPropertyName("context")]
    public string Context { get; init; } = "unknown";
    [Key("acc")] [JsonPropertyName("accounting_status")]
    public string AccountingStatus { get; init; } = "unverified";
    [Key("mid")] [JsonPropertyName("match_id")]
    public string? MatchId { get; init; }
    [Key("ph")] [JsonPropertyName("phase")]
    public string? Phase { get; init; }
    [Key("gm")] [JsonPropertyName("game_mode")]
    public string? GameMode { get; init; }
    [Key("map")] [JsonPropertyName("map_name")]
    public string? MapName { get; init; }
    [Key("hero")] [JsonPropertyName("hero")]
    public string? Hero { get; init; }
    [Key("tm")] [JsonPropertyName("team")]
    public string? Team { get; init; }
    [Key("mw")] [JsonPropertyName("match_winner")]
    public string? MatchWinner { get; init; }
    [Key("rw")] [JsonPropertyName("round_winner")]
    public string? RoundWinner { get; init; }
    /// <summary>
    /// Keys compare ordinally, so names differing only in case are separate entries; a null value
    /// keeps a metric present without a number.
    /// </summary>
    [Key("m")] [JsonPropertyName("metrics")]
    public Dictionary<string, double?> Metrics { get; init; }
        = new(System.StringComparer.Ordinal);
    [Key("s")] [JsonPropertyName("states")]
    public Dictionary<string, string> States { get; init; }
        = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Record equality compares this list and the dictionaries by reference, so two snapshots with
    /// equal contents but separate collections are unequal.
    /// </summary>
    [Key("ent")] [JsonPropertyName("entities")]
    public List<GameProgressEntity> Entities { get; init; } = [];
}
