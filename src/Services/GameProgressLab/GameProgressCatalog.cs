/*
 * Loads an embedded JSON capability catalog once, on first use of View or Games, checks it, and
 * turns it into frozen, case-sensitive dictionaries of games, metrics, states and entity kinds.
 * Load walks each game entry and reads its state enums and entity slot bounds. It calls
 * ReadMetrics for both game-level and per-entity metrics, and Required for every mandatory text
 * field. A missing property, wrong JSON type, duplicate key or broken rule makes the load throw.
 * IsCollectable, Find and IsMetric are lookups over the loaded games that return false or null for
 * a null or unknown game.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

public static class GameProgressCatalog
{
    public const string ResourceName = "GizmoV3.Plugin.FenmeNo.GameProgress.Capabilities.v1.json";
    public const int MaximumEntities = 56;
    public const int MaximumEntityMetrics = 16;
    public const int MaximumStates = 16;

    /// <summary>
    /// Each read returns a fresh Clone, so callers never share the cached element.
    /// </summary>
    public static JsonElement View => Catalog.Value.View.Clone();
    public static IReadOnlyDictionary<string, GameProgressGameDefinition> Games => Catalog.Value.Games;

    public static bool IsCollectable(string? game) => game is not null && Games.TryGetValue(game, out var definition) && definition.Collectable;
    public static GameProgressGameDefinition? Find(string? game) => game is not null && Games.TryGetValue(game, out var definition) ? definition : null;
    /// <summary>
    /// Checks only game-level metrics, not entity metrics. For example, a metric with availability
    /// "conditional" returns true, while "identity_required" or "unavailable" returns false, as
    /// does any metric of a non-collectable game.
    /// </summary>
    public static bool IsMetric(string? game, string? metric)
    {
        var definition = Find(game);
        return definition is { Collectable: true } && metric is not null &&
            definition.Metrics.TryGetValue(metric, out var scope) &&
            scope.Availability is "available" or "conditional";
    }

    /// <summary>
    /// Uses the default thread-safe Lazy mode, so Load runs at most once even under concurrent
    /// first access. If Load throws, that exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Data> Catalog = new(Load);
    private sealed record Data(JsonElement View, FrozenDictionary<string, GameProgressGameDefinition> Games);

    private static Data Load()
    {
        using var stream = typeof(GameProgressCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Game progress capability catalog is missing");
        // Parsing fails if the JSON nests deeper than 16 levels.
        using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        // GetInt32 throws if schemaVersion is not a number, and any version other than 1 is
        // rejected.
        if (root.GetProperty("schemaVersion").GetInt32() is not 1) throw new InvalidOperationException("Unsupported game progress catalog");
        var games = new Dictionary<string, GameProgressGameDefinition>(StringComparer.Ordinal);
        foreach (var item in root.GetProperty("games").EnumerateArray())
        {
            var id = Required(item, "id");
            var collection = item.GetProperty("collection");
            var metrics = ReadMetrics(item.GetProperty("metrics"));
            // Dictionary.Add throws on a repeated key, so duplicate state keys, entity kinds, game
            // ids or metric keys all fail the load.
            var states = new Dictionary<string, GameProgressStateDefinition>(StringComparer.Ordinal);
            foreach (var state in item.GetProperty("states").EnumerateArray())
            {
                var key = Required(state, "key");
                var values = state.GetProperty("values");
                // A JSON null for values means the state has no enumerated set. Otherwise every
                // array entry must be a string, and a null entry throws.
                IReadOnlySet<string>? enums = values.ValueKind is JsonValueKind.Null
                    ? null
                    : values.EnumerateArray().Select(v => v.GetString()
                        ?? throw new InvalidOperationException("Invalid state enum")).ToFrozenSet(StringComparer.Ordinal);
                states.Add(key, new GameProgressStateDefinition(key, enums, state.GetProperty("maxLength").GetInt32()));
            }
            var entities = new Dictionary<string, GameProgressEntityDefinition>(StringComparer.Ordinal);
            foreach (var entity in item.GetProperty("entities").EnumerateArray())
            {
                var kind = Required(entity, "kind");
                entities.Add(kind, new GameProgressEntityDefinition(
                    kind,
                    entity.GetProperty("maxItems").GetInt32(),
                    entity.GetProperty("slotMin").GetInt32(),
                    entity.GetProperty("slotMax").GetInt32(),
                    ReadMetrics(entity.GetProperty("metrics"))));
            }
            games.Add(id, new GameProgressGameDefinition(
                id,
                Required(item, "label"),
                Required(collection, "status"),
                collection.GetProperty("implemented").GetBoolean(),
                metrics,
                states.ToFrozenDictionary(StringComparer.Ordinal),
                entities.ToFrozenDictionary(StringComparer.Ordinal)));
        }
        // The catalog must hold between 1 and 64 games.
        if (games.Count > 64 || games.Count == 0) throw new InvalidOperationException("Game progress catalog scope mismatch");
        // Cloning the root is needed because the JsonDocument is disposed when Load returns.
        return new Data(root.Clone(), games.ToFrozenDictionary(StringComparer.Ordinal));
    }

    /// <summary>
    /// Rejects an unknown type or availability, and any non-finite or inverted range. For example,
    /// min 0 with max 100 passes, while min 5 with max 1 throws.
    /// </summary>
    private static FrozenDictionary<string, GameProgressMetricDefinition> ReadMetrics(JsonElement array)
    {
        var result = new Dictionary<string, GameProgressMetricDefinition>(StringComparer.Ordinal);
        foreach (var metric in array.EnumerateArray())
        {
            var key = Required(metric, "key");
            var type = Required(metric, "type");
            var availability = Required(metric, "availability");
            var min = metric.GetProperty("min").GetDouble();
            var max = metric.GetProperty("max").GetDouble();
            if (type is not ("number" or "integer" or "boolean-as01") ||
                availability is not ("available" or "conditional" or "identity_required" or "unavailable") ||
                !double.IsFinite(min) || !double.IsFinite(max) || min > max)
                throw new InvalidOperationException("Invalid capability metric");
            result.Add(key, new GameProgressMetricDefinition(
                key, type, Required(metric, "unit"), Required(metric, "aggregation"),
                Required(metric, "sourcePath"), min, max, availability));
        }
        return result.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// GetProperty throws if the property is absent, and GetString throws on non-string values. A
    /// JSON null is turned into the catalog's own exception.
    /// </summary>
    private static string Required(JsonElement element, string name) =>
        element.GetProperty(name).GetString() ?? throw new InvalidOperationException("Invalid capability catalog text");
}
