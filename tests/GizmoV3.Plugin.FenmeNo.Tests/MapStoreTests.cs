/*
 * Checks MapStore in three ways: page validation, the rating refresh that only succeeds against
 * the page's current UpdatedAt, and persistence to files. Each test works in its own temporary
 * directory, which Dispose removes. Page reads JSON with the web serializer defaults, so each
 * theory row states only the fields it changes. Refresh builds a refresh request from an expected
 * UpdatedAt and a snapshot list. A refresh keeps UpdatedAt but raises Revision, while a later Save
 * moves UpdatedAt, so older expectations then conflict.
 */
using System.Text.Json;
using GizmoV3.Plugin.FenmeNo.Services;

namespace GizmoV3.Plugin.FenmeNo.Tests;

public sealed class MapStoreTests : IDisposable
{
    /// <summary>
    /// A snapshot that validation accepts on its own; the theory rows show the same snapshot listed
    /// twice is rejected, as is one whose ratingId is as short as "short".
    /// </summary>
    private const string Rating = """{"ratingId":"abcdefghij12345","period":"current","status":"current","name":"Top","entries":[{"rank":1,"username":"Ann","score":12}]}""";
    private readonly string directory = Directory.CreateTempSubdirectory("fenmeno-map-").FullName;

    /// <summary>
    /// JsonSerializerOptions.Web reads the camelCase names used throughout these tests without
    /// regard to case; the null-forgiving operator assumes the input is never the JSON literal
    /// null.
    /// </summary>
    private static MapPage Page(string json) => JsonSerializer.Deserialize<MapPage>(json, JsonSerializerOptions.Web)!;

    /// <summary>
    /// The default list holds one valid Rating, so a call that passes only a time tests the
    /// UpdatedAt check by itself.
    /// </summary>
    private static MapRatingRefresh Refresh(DateTimeOffset expected, string snapshots = "[" + Rating + "]") =>
        new() { ExpectedUpdatedAt = expected, RatingSnapshots = JsonSerializer.Deserialize<List<TvRatingSnapshot>>(snapshots)! };

    /// <summary>
    /// Each row varies one field of a minimal page with branchId 1. Rejected: a zero branch, null
    /// lists, zero columns, an unknown time zone, a coordinate of 20001, numbers sent as strings, a
    /// 99 px canvas, unknown dashboard or typography fields, and duplicate ratings. Accepted:
    /// mapType "Tile" with a capital letter.
    /// </summary>
    [Theory]
    [InlineData("""{"branchId":1}""", true)]
    [InlineData("""{"branchId":0}""", false)]
    [InlineData("""{"branchId":1,"hiddenHosts":null}""", false)]
    [InlineData("""{"branchId":1,"colsPerRow":0}""", false)]
    [InlineData("""{"branchId":1,"timeZone":"Mars/Olympus"}""", false)]
    [InlineData("""{"branchId":1,"layout":{"items":[{"x":10,"w":50,"label":"Bar"}],"canvasWidthPx":1920,"canvasHeightPx":1080}}""", true)]
    [InlineData("""{"branchId":1,"layout":{"items":[{"x":20001}],"canvasWidthPx":1920,"canvasHeightPx":1080}}""", false)]
    [InlineData("""{"branchId":1,"layout":{"items":[{"w":"50"}],"canvasWidthPx":1920,"canvasHeightPx":1080}}""", false)]
    [InlineData("""{"branchId":1,"layout":{"canvasWidthPx":99,"canvasHeightPx":1080}}""", false)]
    [InlineData("""{"branchId":1,"layout":{"mapType":"Tile","tileMap":{"cols":4,"rows":3,"cells":{"0,0":1}},"canvasWidthPx":1920,"canvasHeightPx":1080}}""", true)]
    [InlineData("""{"branchId":1,"layout":{"mapType":"tile","tileMap":{"cols":"4","rows":3},"canvasWidthPx":1920,"canvasHeightPx":1080}}""", false)]
    [InlineData("""{"branchId":1,"layout":{"mapType":"tile","tileMap":{"cols":4,"rows":3,"typography":{"number":3}},"canvasWidthPx":1920,"canvasHeightPx":1080}}""", false)]
    [InlineData("""{"branchId":1,"dashboard":{"enabled":true,"widgets":[{"kind":"clock","visible":true}]}}""", true)]
    [InlineData("""{"branchId":1,"dashboard":{"accent":"red"}}""", false)]
    [InlineData("""{"branchId":1,"dashboard":{"widgets":null}}""", false)]
    [InlineData("""{"branchId":1,"dashboard":{"customCss":"body{color:red}"}}""", false)]
    [InlineData("""{"branchId":1,"ratingSnapshots":[""" + Rating + "]}", true)]
    [InlineData("""{"branchId":1,"ratingSnapshots":[{"ratingId":"short"}]}""", false)]
    [InlineData("""{"branchId":1,"ratingSnapshots":[""" + Rating + "," + Rating + "]}", false)]
    public void PageValidationRejectsWhatTheScreenCannotShow(string json, bool valid)
        => Assert.Equal(valid, MapStore.IsValidPage(Page(json)));

    [Fact]
    public void RatingRefreshNeedsTheLastUpdatedAtAndIssuesANewRevision()
    {
        var store = new MapStore(directory);
        var saved = Page("""{"link":"screen-1","branchId":1}""");
        store.Save(saved);
        // A bad snapshot yields Invalid and a time one second older yields Conflict; neither
        // changes the stored page, since the Applied call below still matches saved.UpdatedAt.
        Assert.Equal(RatingRefreshResult.Invalid, store.RefreshRatings("screen-1", Refresh(saved.UpdatedAt, """[{"ratingId":"short"}]""")));
        Assert.Equal(RatingRefreshResult.Conflict, store.RefreshRatings("screen-1", Refresh(saved.UpdatedAt.AddSeconds(-1))));

        Assert.Equal(RatingRefreshResult.Applied, store.RefreshRatings("screen-1", Refresh(saved.UpdatedAt)));
        // Looking up "SCREEN-1" finds "screen-1", so links match regardless of case.
        var refreshed = store.Get("SCREEN-1")!;
        Assert.True(refreshed.Revision > saved.Revision);
        Assert.Equal(saved.UpdatedAt, refreshed.UpdatedAt);
        Assert.Single(refreshed.RatingSnapshots);
        // The instance given to Save keeps its empty list; the refreshed snapshots live only in
        // the stored page.
        Assert.Empty(saved.RatingSnapshots);
        // Sending identical snapshots again reports Unchanged instead of raising Revision a second
        // time.
        Assert.Equal(RatingRefreshResult.Unchanged, store.RefreshRatings("screen-1", Refresh(saved.UpdatedAt)));

        var resaved = Page("""{"link":"screen-1","branchId":2}""");
        // Saving again raises Revision above the refreshed page and moves UpdatedAt, so the first
        // saved time now conflicts.
        store.Save(resaved);
        Assert.True(resaved.Revision > refreshed.Revision);
        Assert.Equal(RatingRefreshResult.Conflict, store.RefreshRatings("screen-1", Refresh(saved.UpdatedAt)));
    }

    [Fact]
    public void ScreensOutliveTheStoreAndDeleteRemovesThem()
    {
        var store = new MapStore(directory);
        var page = Page("""{"branchId":1,"layout":{"mapType":"free","canvasWidthPx":1920,"canvasHeightPx":1080}}""");
        page.Link = "screen-1";
        store.Save(page);
        store.Save(new MapPage { Link = "screen-2", BranchId = 1 });
        Assert.Equal(RatingRefreshResult.Applied, store.RefreshRatings("screen-1", Refresh(page.UpdatedAt)));

        // A second MapStore on the same directory reads the screens back from disk with UpdatedAt,
        // Revision, map type and snapshots intact.
        var reloaded = new MapStore(directory);
        var loaded = reloaded.Get("screen-1")!;
        Assert.Equal((page.UpdatedAt, store.Get("screen-1")!.Revision, "free"), (loaded.UpdatedAt, loaded.Revision, loaded.Layout!.MapType));
        Assert.Single(loaded.RatingSnapshots);
        Assert.True(reloaded.Delete("screen-1"));
        Assert.False(reloaded.Delete("screen-1"));
        // The deletion also holds for a freshly loaded store.
        Assert.Equal(["screen-2"], new MapStore(directory).All().Select(p => p.Link));

        // Once the directory is gone, Delete throws MapPersistenceException while Get still
        // answers from memory.
        Directory.Delete(directory, true);
        Assert.Throws<MapPersistenceException>(() => reloaded.Delete("screen-2"));
        Assert.NotNull(reloaded.Get("screen-2"));
    }

    public void Dispose()
    {
        // The persistence test removes the directory itself; DirectoryNotFoundException derives
        // from IOException, so that case is ignored here.
        try { Directory.Delete(directory, true); } catch (IOException) { }
    }
}
