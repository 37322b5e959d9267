/*
 * Validates a game progress batch received as UTF-8 JSON, returning it typed or throwing
 * FormatException with a short code. Parse bounds the size, rejects repeated keys, deserializes
 * strictly and calls Validate. Validate checks the envelope and walks the records in order. For
 * each record it checks the snapshot against the catalog definition of the batch's game, and the
 * match observation against the batch version. JsonException becomes FormatException, so callers
 * catch one exception type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

public static class GameProgressRules
{
    public const int MaxRecords = 96;
    public const int MaxBytes = 64 * 1024;
    public const long MaxSequence = 9007199254740991L;
    /// <summary>
    /// These are metric names a snapshot may carry when the game's definition lacks them, but only
    /// with a null value.
    /// </summary>
    public static readonly IReadOnlySet<string> LegacyMetrics = new HashSet<string>(new[] { "kills", "deaths", "assists", "lastHits", "denies", "level", "health", "maxHealth", "mana", "maxMana", "gold", "alive", "armor", "mvps", "score", "money", "equipmentValue", "round", "ctScore", "tScore", "clock" }, StringComparer.Ordinal);
    private static readonly HashSet<string> Roles = new() { "unknown", "player", "spectator_or_other_player", "menu_or_unknown", "match_observer" };
    private static readonly HashSet<string> Contexts = new() { "unknown", "synthetic_demo", "hero_demo", "custom_game", "spectator", "menu_or_unknown", "local_or_unknown", "unverified_match", "warmup", "practice", "unsupported_mode", "unknown_phase", "candidate_builtin" };
    private static readonly HashSet<string> Accounting = new() { "excluded", "unverified" };
    private static readonly HashSet<string> Kinds = new() { "sample", "baseline", "counter", "state", "result" };
    private static readonly HashSet<string> EventTypes = new() { "connection", "phase", "mode", "match_context", "match_ended", "baseline", "kills_changed", "deaths_changed", "assists_changed", "lastHits_changed", "denies_changed", "level_changed", "mvps_changed", "score_changed", "alive_changed", "result_observed", "round_result_observed" };
    private static readonly Regex Identifier = new(@"\A[A-Za-z0-9_.-]{1,96}\z", RegexOptions.CultureInvariant);
    private static readonly Regex MatchId = new(@"\A[1-9][0-9]{0,23}\z", RegexOptions.CultureInvariant);

    public static bool IsGame(string game) => GameProgressCatalog.IsCollectable(game);

    /// <summary>
    /// Builds a new set on every access from the metrics of each collectable game plus the legacy
    /// names.
    /// </summary>
    public static IReadOnlySet<string> Metrics => GameProgressCatalog.Games.Values.Where(g => g.Collectable).SelectMany(g => g.Metrics.Keys).Concat(LegacyMetrics).ToHashSet(StringComparer.Ordinal);

    public static GameProgressBatch Parse(ReadOnlySpan<byte> bytes) {
        // Empty input and anything over 65536 bytes are refused before parsing.
        if (bytes.Length > MaxBytes || bytes.Length == 0)
            throw new FormatException("game_progress_size");
        try {
            // The span is copied to an array because JsonDocument.Parse takes memory, not a span.
            // The depth limit matches the serializer options.
            using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
            RejectDuplicateKeys(document.RootElement);
            // The literal null deserializes to null and is reported as empty.
            var batch = JsonSerializer.Deserialize<GameProgressBatch>(bytes, Json) ?? throw new FormatException("game_progress_empty");
            Validate(batch);
            return batch;
        }
        catch (JsonException) {
            // This covers malformed JSON, unknown properties, quoted numbers and excess depth. A
            // FormatException from the duplicate scan or from Validate passes through unchanged.
            throw new FormatException("game_progress_json");
        }
    }

    public static void Validate(GameProgressBatch batch) {
        // Version must be 1 or 2, and version 2 is limited to dota2 and cs2. The game must be
        // collectable and the stream id a hyphenated GUID. The timestamp must be positive and
        // bounded, with 0 ≤ oldest ≤ last ≤ MaxSequence. The dropped count is bounded, and the
        // batch may hold at most 96 records.
        if (batch.Version is not (1 or 2) || batch.Version == 2 && batch.Game is not ("dota2" or "cs2") || !IsGame(batch.Game) || !Guid.TryParseExact(batch.StreamId, "D", out _) || batch.GeneratedAtUnixMs <= 0 || batch.GeneratedAtUnixMs > 253402300799999L || batch.OldestSequence < 0 || batch.LastSequence < batch.OldestSequence || batch.LastSequence > MaxSequence || batch.DroppedRecords < 0 || batch.DroppedRecords > MaxSequence || batch.Records == null || batch.Records.Count > MaxRecords)
            throw new FormatException("game_progress_envelope");
        // Starting at 0 with a strictly-greater test forces the first sequence to be at least 1
        // and each later one to rise. Gaps are allowed.
        long previous = 0;
        foreach (var record in batch.Records)
        {
            // Each record must carry diagnosticOnly true and eligibleForProduction false; an
            // absent flag fails too.
            if (record == null || record.Sequence <= previous || record.Sequence < batch.OldestSequence || record.Sequence > batch.LastSequence || !Guid.TryParseExact(record.SegmentId, "D", out _) || record.ObservedAtUnixMs <= 0 || record.ObservedAtUnixMs > 253402300799999L || !Kinds.Contains(record.Kind) || record.DiagnosticOnly is not true || record.EligibleForProduction is not false)
                throw new FormatException("game_progress_record");
            var definition = GameProgressCatalog.Find(batch.Game);
            // True only for a metric defined for this game with counter_delta aggregation and
            // available or conditional availability.
            var diagnosticCounter = record.Metric is string metric && definition.Metrics.TryGetValue(metric, out var def) && def.Aggregation == "counter_delta" && def.Availability is "available" or "conditional";
            // An event type must be in the fixed list or, for such a counter, be the metric name
            // plus _changed, so metric m allows m_changed.
            if (record.EventType is not null && !EventTypes.Contains(record.EventType) && (!diagnosticCounter || record.EventType != record.Metric + "_changed"))
                throw new FormatException("game_progress_event");
            if (record.Metric is not null && !GameProgressCatalog.IsMetric(batch.Game, record.Metric))
                throw new FormatException("game_progress_metric");
            if (record.Delta is double delta && (!double.IsFinite(delta) || delta < 0 || delta > 1000000000))
                throw new FormatException("game_progress_delta");
            // Counter records need a metric and a delta on a diagnostic counter. Every other kind
            // must carry neither.
            if (record.Kind == "counter" && (record.Metric is null || record.Delta is null || !diagnosticCounter))
                throw new FormatException("game_progress_counter");
            if (record.Kind is not "counter" && (record.Metric is not null || record.Delta is not null))
                throw new FormatException("game_progress_unexpected_delta");
            ValidateSnapshot(batch.Game, record.Snapshot);
            ValidateMatchObservation(batch.Version, batch.Game, record.Snapshot);
            // Sparse snapshots are allowed only on counter, state and result records, and must
            // list no entities.
            if (record.SparseSnapshot && record.Kind is "sample" or "baseline")
                throw new FormatException("game_progress_sparse_baseline");
            if (record.SparseSnapshot && record.Snapshot.Entities.Count != 0)
                throw new FormatException("game_progress_sparse_entities");
            previous = record.Sequence;
        }
        // Records must span the window exactly: with oldest 5 and last 9, the records 5, 7, 9 pass
        // but 6, 9 fails. An empty batch needs both values at 0.
        if (batch.Records.Count > 0 && (batch.Records[0].Sequence != batch.OldestSequence || batch.Records[^1].Sequence != batch.LastSequence) || batch.Records.Count == 0 && (batch.OldestSequence != 0 || batch.LastSequence != 0))
            throw new FormatException("game_progress_window");
    }

    private static void ValidateMatchObservation(int version, string game, GameProgressSnapshot snapshot) {
        var observation = snapshot.MatchObservation;
        // Version 1 snapshots carry no match observation, while version 2 requires one on every
        // snapshot.
        if (version == 1)
        {
            if (observation is not null)
                throw new FormatException("game_progress_match_version");
            return;
        }
        if (observation is null || !Guid.TryParseExact(observation.Id, "D", out _) || !Guid.TryParseExact(observation.ParticipantEpoch, "D", out _) || observation.IdentityStatus is not ("verified_self" or "unverified") || observation.Lifecycle is not ("playing" or "ended" or "unknown") || observation.Result is not ("win" or "loss" or "draw" or "unknown") || observation.ResultSource is not ("gsi_winner" or "terminal_score" or "unknown"))
            throw new FormatException("game_progress_match_observation");
        // An unknown result needs an unknown source. A known result needs verified_self, an ended
        // lifecycle and the player role, with gsi_winner as the source for dota2 and
        // terminal_score for cs2.
        if (observation.Result == "unknown" && observation.ResultSource != "unknown" || observation.Result != "unknown" && (observation.IdentityStatus != "verified_self" || observation.Lifecycle != "ended" || snapshot.Role != "player" || (game == "dota2" && observation.ResultSource != "gsi_winner" || game == "cs2" && observation.ResultSource != "terminal_score")))
            throw new FormatException("game_progress_match_result");
        // For cs2, a known result is also limited to the listed game modes.
        if (game == "cs2" && observation.Result is not "unknown" && snapshot.GameMode is not ("competitive" or "casual" or "scrimcomp2v2" or "scrimcomp5v5"))
            throw new FormatException("game_progress_match_mode_result");
    }

    private static void ValidateSnapshot(string game, GameProgressSnapshot snapshot) {
        var definition = GameProgressCatalog.Find(game);
        // This runs before ValidateMatchObservation, so a null snapshot is reported here. The
        // metric count may not exceed the game's defined metrics plus the legacy names.
        if (snapshot == null || !Roles.Contains(snapshot.Role) || !Contexts.Contains(snapshot.Context) || !Accounting.Contains(snapshot.AccountingStatus) || snapshot.Metrics == null || snapshot.Metrics.Count > definition.Metrics.Count + LegacyMetrics.Count || snapshot.States == null || snapshot.States.Count > GameProgressCatalog.MaximumStates || snapshot.Entities == null || snapshot.Entities.Count > GameProgressCatalog.MaximumEntities)
            throw new FormatException("game_progress_snapshot");
        // Match ids are 1 to 24 digits with no leading zero.
        if (snapshot.MatchId is not null && !MatchId.IsMatch(snapshot.MatchId))
            throw new FormatException("game_progress_match");
        // Optional text fields must be 1 to 96 letters, digits, underscores, dots or hyphens.
        foreach (var optional in new[] { snapshot.Phase, snapshot.GameMode, snapshot.MapName, snapshot.Hero, snapshot.Team, snapshot.MatchWinner, snapshot.RoundWinner })
            if (optional is not null && !Identifier.IsMatch(optional))
                throw new FormatException("game_progress_identifier");
        foreach (var (name, value) in snapshot.Metrics) {
            if (!definition.Metrics.TryGetValue(name, out var meta)) {
                // An undefined name passes only as a legacy metric with a null value; defined
                // names go through ValidateNumber.
                if (value is not null || !LegacyMetrics.Contains(name))
                    throw new FormatException("game_progress_metric");
                continue;
            }
            ValidateNumber(meta, value);
        }
        foreach (var (name, text) in snapshot.States) {
            // Every state name must be defined. A null text passes; otherwise the text must be an
            // identifier within the state's length, contain no run of 16 or more digits, and be
            // one of the listed values when a list exists.
            if (!definition.States.TryGetValue(name, out var meta) || text is not null && (!Identifier.IsMatch(text) || text.Length > meta.MaximumLength || Regex.IsMatch(text, @"\d{16,}") || meta.Values is not null && !meta.Values.Contains(text)))
                throw new FormatException("game_progress_state");
        }
        // Each kind and slot pair may appear once, and counts caps the entities of each kind at
        // that kind's MaximumItems.
        var keys = new HashSet<(string Kind, int Slot)>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var entity in snapshot.Entities) {
            if (entity == null || !definition.Entities.TryGetValue(entity.Kind, out var meta) || entity.Slot < meta.SlotMinimum || entity.Slot > meta.SlotMaximum || !keys.Add((entity.Kind, entity.Slot)) || entity.Id != null && (!Identifier.IsMatch(entity.Id) || Regex.IsMatch(entity.Id, @"\d{16,}")) || entity.Metrics == null || entity.Metrics.Count > GameProgressCatalog.MaximumEntityMetrics)
                throw new FormatException("game_progress_entity");
            counts[entity.Kind] = counts.GetValueOrDefault(entity.Kind) + 1;
            if (counts[entity.Kind] > meta.MaximumItems)
                throw new FormatException("game_progress_entity_limit");
            foreach (var (name, value) in entity.Metrics) {
                // Entity metrics are looked up in the entity kind's own definition, not among the
                // game's top-level metrics.
                if (!meta.Metrics.TryGetValue(name, out var metric))
                    throw new FormatException("game_progress_entity_metric");
                ValidateNumber(metric, value);
            }
        }
    }

    private static void ValidateNumber(GameProgressMetricDefinition definition, double? value) {
        if (value == null)
            return;
        var number = value.Value;
        // Metrics marked identity_required or unavailable reject any non-null value. Integer types
        // must be whole, so 2.5 fails because its truncation is 2, and boolean-as01 takes only 0
        // or 1.
        if (definition.Availability is "identity_required" or "unavailable" || !double.IsFinite(number) || number < definition.Minimum || number > definition.Maximum || definition.Type == "integer" && Math.Truncate(number) != number || definition.Type == "boolean-as01" && number is not (0 or 1))
            throw new FormatException("game_progress_value");
    }

    /// <summary>
    /// Names must match camelCase exactly, unknown properties throw, and numbers may not be written
    /// as quoted strings.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, NumberHandling = JsonNumberHandling.Strict, MaxDepth = 16 };

    /// <summary>
    /// Throws on the first repeated name, compared ordinally, in any object at any depth.
    /// </summary>
    private static void RejectDuplicateKeys(JsonElement element) {
        if (element.ValueKind == JsonValueKind.Object) {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject()) {
                if (!names.Add(property.Name))
                    throw new FormatException("game_progress_duplicate_key");
                RejectDuplicateKeys(property.Value);
            }
        } else if (element.ValueKind == JsonValueKind.Array) {
            foreach (var item in element.EnumerateArray())
                RejectDuplicateKeys(item);
        }
    }
}
