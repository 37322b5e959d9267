/*
 * Calls the SQL endpoints of the shared host. It covers the catalog listing with an override file
 * written into the plugin's sql folder, rendering of a report's final SQL, and refusal of queries
 * on the SQLite host and of bad batch requests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GizmoV3.Plugin.FenmeNo.Helpers;

namespace GizmoV3.Plugin.FenmeNo.Tests;

[Collection(nameof(HostCollection))]
public sealed class SqlControllerTests(HostFixture host)
{
    private const string Report = "reports.audience.host-count";

    private static async Task<JsonElement> Json(HttpResponseMessage response)
        => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task CatalogListsTheEmbeddedReportAndOverrides()
    {
        var path = Path.Combine(PathHelper.PluginDir, "sql", "tests.override.sql");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The first line names the query. The finally block deletes the file again so that later
        // tests do not see it.
        await File.WriteAllTextAsync(path, "-- name: tests.override\nSELECT 1 AS one");
        try
        {
            // Waits just over two seconds before listing, so the new file is visible in the
            // catalog reply.
            await Task.Delay(2100);
            var catalog = await Json(await host.Operator().GetAsync("/api/fenmeno/sql/catalog"));
            Assert.Equal("1.0.0", catalog.GetProperty("pluginVersion").GetString());
            Assert.Equal(50, catalog.GetProperty("limits").GetProperty("maxQueriesPerBatch").GetInt32());
            var queries = catalog.GetProperty("queries").EnumerateArray().ToDictionary(q => q.GetProperty("name").GetString()!);
            // Each query's hash is reported as 12 characters.
            Assert.Equal(12, queries[Report].GetProperty("hash").GetString()!.Length);
            Assert.Equal("branchId", queries[Report].GetProperty("parameters")[0].GetProperty("name").GetString());
            // Entries read from the folder are marked with the source "override".
            Assert.Equal("override", queries["tests.override"].GetProperty("source").GetString());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task RenderShowsTheFinalSqlAndItsParameters()
    {
        var client = host.Operator();
        var rendered = await Json(await client.PostAsJsonAsync($"/api/fenmeno/sql/render/{Report}", new { @params = new { branchId = 1 } }));
        Assert.Contains("g.BranchId = @branchId", rendered.GetProperty("sql").GetString());
        Assert.Equal(1, rendered.GetProperty("parameters")[0].GetProperty("value").GetInt32());
        // An empty params object lacks the required branchId and is refused as bad_params. An
        // unknown report name gives 404.
        using var missing = await client.PostAsJsonAsync($"/api/fenmeno/sql/render/{Report}", new { @params = new { } });
        Assert.Equal("bad_params", (await Json(missing)).GetProperty("error").GetString());
        using var unknown = await client.PostAsJsonAsync("/api/fenmeno/sql/render/tests.unknown", new { });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task QueriesRefuseTheSqliteHostAndBadRequests()
    {
        var client = host.Operator();
        using var query = await client.PostAsJsonAsync($"/api/fenmeno/sql/query/{Report}", new { @params = new { branchId = 1 } });
        // The host runs on SQLite, where a query is refused with 501 and unsupported_database.
        Assert.Equal((HttpStatusCode)501, query.StatusCode);
        Assert.Equal("unsupported_database", (await Json(query)).GetProperty("error").GetString());
        using var unknown = await client.PostAsJsonAsync("/api/fenmeno/sql/batch", new { queries = new[] { new { name = "tests.unknown" } } });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        // 51 queries is one more than the maxQueriesPerBatch of 50 that the catalog reports, so
        // the batch is refused with 400.
        using var tooMany = await client.PostAsJsonAsync("/api/fenmeno/sql/batch", new { queries = Enumerable.Repeat(new { name = Report }, 51) });
        Assert.Equal(HttpStatusCode.BadRequest, tooMany.StatusCode);
    }
}
