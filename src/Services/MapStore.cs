using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GizmoV3.Plugin.FenmeNo.Helpers;

namespace GizmoV3.Plugin.FenmeNo.Services;

/// <summary>
/// Keeps the TV screens in one JSON file of the plug-in folder. Reads take the current in-memory
/// snapshot without locking; every change writes the file atomically under one lock and then swaps
/// in a new snapshot, so a stored page is never changed after it was handed out.
/// </summary>
public sealed class MapStore
{
    private static readonly Regex LinkPattern = new("^[A-Za-z0-9_-]{4,64}\\z", RegexOptions.CultureInvariant);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>Item fields that must be numbers within these bounds when present.</summary>
    private static readonly (string Name, double Min, double Max)[] ItemRanges =
    [
        ("x", -20000, 20000), ("y", -20000, 20000), ("w", 0, 2000), ("h", 0, 2000), ("rotate", -360, 360),
        ("borderWidth", 0, 40), ("fontSize", 1, 100), ("bgOpacity", 0, 1), ("zLayer", 0, 100),
    ];
    private readonly string path;
    private readonly object gate = new();
    private volatile Dictionary<string, MapPage> pages = new(StringComparer.OrdinalIgnoreCase);
    private long revision;

    public MapStore() : this(PathHelper.PluginDir) { }

    internal MapStore(string directory)
    {
        path = Path.Combine(directory, "fenmeno-map-screens.json");
        if (!File.Exists(path)) return;
        try
        {
            var file = JsonSerializer.Deserialize<StoreFile>(File.ReadAllBytes(path), Json);
            revision = file?.Revision ?? 0;
            foreach (var page in file?.Screens ?? []) if (page is not null && IsValidLink(page.Link)) pages[page.Link] = page;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable file is kept aside, so the next save cannot overwrite what it held.
            pages.Clear();
            try { File.Move(path, path + "." + DateTime.UtcNow.Ticks + ".bad"); }
            catch (Exception moveError) when (moveError is IOException or UnauthorizedAccessException) { }
        }
    }

    public static bool IsValidLink(string link) => link is not null && LinkPattern.IsMatch(link);

    /// <summary>
    /// Rejects every page that the state build could not render (missing lists, a tile map without
    /// integer cols and rows) and any size, coordinate, style or rating outside its bounds.
    /// </summary>
    public static bool IsValidPage(MapPage page) =>
        page.BranchId >= 1 && page.HiddenHosts is not null && Ratings(page.RatingSnapshots)
        && TvDashboard.IsValid(page.Dashboard) && (page.Background is null || page.Background.IsValid())
        && page.ColsPerRow is null or (>= 1 and <= 50) && page.Orientation is null or "landscape" or "portrait"
        && (page.TimeZone is null || page.TimeZone.Length <= 64 && TimeZoneInfo.TryFindSystemTimeZoneById(page.TimeZone, out _))
        && (page.Layout is not { } layout || layout.CanvasWidthPx is >= 100 and <= 10000
            && layout.CanvasHeightPx is >= 100 and <= 10000 && layout.BlockRadius is >= 0 and <= 1000
            && (string.Equals(layout.MapType, "tile", StringComparison.OrdinalIgnoreCase) ? Tiles(layout.TileMap) : Items(layout.Items)));

    /// <summary>Every snapshot valid, and no rating id appears twice for the same period.</summary>
    private static bool Ratings(List<TvRatingSnapshot>? snapshots) =>
        snapshots is not null && snapshots.All(s => s is not null && s.IsValid())
        && snapshots.DistinctBy(s => (s.RatingId, s.Period)).Count() == snapshots.Count;

    private static bool Items(JsonElement items) => items.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
        || items.ValueKind == JsonValueKind.Array && items.GetArrayLength() <= 1000 && items.EnumerateArray().All(item =>
            item.ValueKind == JsonValueKind.Object && ItemRanges.All(range => !item.TryGetProperty(range.Name, out var value)
                || value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Number
                && value.TryGetDouble(out var number) && number >= range.Min && number <= range.Max));

    private static bool Tiles(JsonElement tiles) => tiles.ValueKind == JsonValueKind.Object
        && GridSize(tiles, "cols") && GridSize(tiles, "rows")
        && (!tiles.TryGetProperty("cells", out var cells) || cells.ValueKind == JsonValueKind.Object && cells.EnumerateObject().Count() <= 40000)
        && (!tiles.TryGetProperty("typography", out var typography) || TileTypography.IsValid(typography));

    private static bool GridSize(JsonElement tiles, string name) => tiles.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var size) && size is >= 1 and <= 200;

    public MapPage? Get(string link) => IsValidLink(link) && pages.TryGetValue(link, out var page) ? page : null;

    public IEnumerable<MapPage> All() => pages.Values;

    /// <summary>
    /// Stamps the page with a new UpdatedAt and Revision and stores it under its Link. If the write
    /// fails, the previous screens stay both on disk and in memory.
    /// </summary>
    public void Save(MapPage page)
    {
        lock (gate)
        {
            page.UpdatedAt = DateTimeOffset.UtcNow;
            page.Revision = revision + 1;
            page.RatingRefresh = null;
            Write(new(pages, StringComparer.OrdinalIgnoreCase) { [page.Link] = page }, page.Revision);
        }
    }

    public bool Delete(string link)
    {
        lock (gate)
        {
            if (Get(link) is null) return false;
            var rest = new Dictionary<string, MapPage>(pages, StringComparer.OrdinalIgnoreCase);
            rest.Remove(link);
            Write(rest, revision);
            return true;
        }
    }

    /// <summary>
    /// Replaces the rating snapshots of a stored screen whose UpdatedAt is still the expected one.
    /// An applied refresh stores a copy with a new Revision and keeps UpdatedAt.
    /// </summary>
    internal RatingRefreshResult RefreshRatings(string link, MapRatingRefresh refresh)
    {
        if (!Ratings(refresh.RatingSnapshots)) return RatingRefreshResult.Invalid;
        lock (gate)
        {
            if (Get(link) is not { } stored || stored.UpdatedAt != refresh.ExpectedUpdatedAt) return RatingRefreshResult.Conflict;
            if (JsonSerializer.Serialize(refresh.RatingSnapshots, Json) == JsonSerializer.Serialize(stored.RatingSnapshots, Json))
                return RatingRefreshResult.Unchanged;
            var copy = JsonSerializer.Deserialize<MapPage>(JsonSerializer.Serialize(stored, Json), Json)!;
            copy.RatingSnapshots = refresh.RatingSnapshots;
            copy.Revision = revision + 1;
            Write(new(pages, StringComparer.OrdinalIgnoreCase) { [link] = copy }, copy.Revision);
            return RatingRefreshResult.Applied;
        }
    }

    /// <summary>
    /// Writes a temporary file, flushes it to disk and moves it over the store file; only then are
    /// the new screens and revision taken into memory. Runs under the lock.
    /// </summary>
    private void Write(Dictionary<string, MapPage> next, long nextRevision)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, new StoreFile(1, nextRevision, next.Values.ToList()), Json);
                stream.Flush(true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new MapPersistenceException("The map screens could not be written to " + path + ".", e);
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        pages = next;
        revision = nextRevision;
    }

    private sealed record StoreFile(int Version, long Revision, List<MapPage> Screens);
}

/// <summary>The map screens could not be written; the previous screens are still in force.</summary>
public sealed class MapPersistenceException(string message, Exception inner) : Exception(message, inner);
