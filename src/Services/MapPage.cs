using System.Text.Json;
using System.Text.Json.Serialization;

namespace GizmoV3.Plugin.FenmeNo.Services;

/// <summary>
/// One TV screen: the body of a full save and the record MapStore keeps. UpdatedAt and Revision
/// are set by the store, never taken from the body.
/// </summary>
public sealed class MapPage
{
    public string Link { get; set; } = "";
    public int BranchId { get; set; }
    public bool UseMap { get; set; }
    public bool Fluid { get; set; }
    public string? Orientation { get; set; }
    public bool Inverted { get; set; }
    public TvDashboard? Dashboard { get; set; }
    public List<TvRatingSnapshot> RatingSnapshots { get; set; } = [];
    public string? TimeZone { get; set; }
    public bool SortByHostGroup { get; set; }
    public int? ColsPerRow { get; set; }
    public TvImage? Background { get; set; }
    public MapLayout? Layout { get; set; }
    public List<int> HiddenHosts { get; set; } = [];
    public List<int>? HostGroupSort { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long Revision { get; set; }
    /// <summary>When present, the request only refreshes the ratings; it is never stored.</summary>
    public MapRatingRefresh? RatingRefresh { get; set; }
}

/// <summary>
/// Hall map of a screen: a tile grid when MapType is "tile" (any case), otherwise free items on a
/// canvas. The raw JSON parts are left out when absent, since a default JsonElement cannot be
/// written.
/// </summary>
public sealed class MapLayout
{
    public string MapType { get; set; } = "free";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public JsonElement Items { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public JsonElement TileMap { get; set; }
    public int CanvasWidthPx { get; set; }
    public int CanvasHeightPx { get; set; }
    public int BlockRadius { get; set; }
}

/// <summary>
/// New rating snapshots for a saved screen, applied only while the screen still has the
/// UpdatedAt the caller last saw.
/// </summary>
public sealed class MapRatingRefresh
{
    public DateTimeOffset ExpectedUpdatedAt { get; set; }
    public List<TvRatingSnapshot> RatingSnapshots { get; set; } = [];
}
