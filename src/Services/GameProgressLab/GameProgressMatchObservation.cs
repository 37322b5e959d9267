/*
 * Record of what is known about one match: its id, participant epoch, identity status, lifecycle,
 * result and where that result came from, plus whether the match start was seen. Unset status
 * fields default to the constants on OverwatchMatchObservationV2.
 */
using MessagePack;
using System.Text.Json.Serialization;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

[MessagePackObject(keyAsPropertyName: false)]
public sealed record GameProgressMatchObservation
{
    [Key("id")] [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;
    [Key("ee")] [JsonPropertyName("participant_epoch")]
    public string ParticipantEpoch { get; init; } = string.Empty;
    [Key("is")] [JsonPropertyName("identity_status")]
    public string IdentityStatus { get; init; }
        = OverwatchMatchObservationV2.IdentityStatusUnverified;
    [Key("life")] [JsonPropertyName("lifecycle")]
    public string Lifecycle { get; init; }
        = OverwatchMatchObservationV2.LifecycleUnknown;
    [Key("res")] [JsonPropertyName("result")]
    public string Result { get; init; }
        = OverwatchMatchObservationV2.ResultUnknown;
    [Key("rsrc")] [JsonPropertyName("result_source")]
    public string ResultSource { get; init; } = "unknown";
    /// <summary>
    /// False until set; init-only, so changing it needs a with-expression copy.
    /// </summary>
    [Key("so")] [JsonPropertyName("start_observed")]
    public bool StartObserved { get; init; }
}
