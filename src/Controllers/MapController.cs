/*
 * Serves public hall screens and the admin API that configures them. The authenticated endpoints
 * save, delete and list screen configurations through MapStore. After each successful change they
 * invalidate the MapStateCache entry for that link. The public page and state endpoints first
 * admit the caller by remote IP, then check that the link exists, then admit the link. The state
 * endpoint hands the cache a factory that builds the hall state from the database, the host status
 * service and the usage-time service. That state combines host rows, remaining time, upcoming
 * reservations and a filtered copy of the stored layout.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Extensibility.Abstractions;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using GizmoService;
using GizmoV3.Plugin.FenmeNo.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

/// <summary>
/// Each action declares an absolute route. Save, Remove and List need Basic authentication under
/// the access-web-api policy. Page and State have no Authorize attribute and are gated only by the
/// MapStateCache admission checks.
/// </summary>
[ModuleController]
[ApiController]
public class MapController : ControllerBase
{
    /// <summary>
    /// Activation-order threshold used by Reduce. Once the deepest activated level reaches it, the
    /// summed minutes are labelled atLeast instead of value.
    /// </summary>
    private const int MaxCycles = 300;

    /// <summary>
    /// Upper limit on concurrent usage-time lookups in RemainingByHostAsync, enforced by a
    /// SemaphoreSlim. With 20 open sessions, at most 8 lookups are in flight at any moment.
    /// </summary>
    private const int Concurrency = 8;

    /// <summary>
    /// Cap on reservation rows per state build. TvReservationRows takes one more row than this so
    /// that an overflow can be detected.
    /// </summary>
    private const int MaxReservationRows = 8192;

    /// <summary>
    /// Whitelist of layout item properties copied into the public map. MergeLayout also requires
    /// each value to be a string, number or null, so an object or array under one of these names is
    /// dropped. Matching is ordinal, so "X" does not match "x".
    /// </summary>
    private static readonly HashSet<string> VisualFields = new(StringComparer.Ordinal)
    {
        "id", "type", "x", "y", "w", "h", "rotate", "zLayer",
        "initialWidth", "fontSize", "bg", "bgOpacity", "color",
        "borderWidth", "borderColor", "label", "textAlign", "textVertAlign",
        "src", "icon",
    };

    /// <summary>
    /// Layout item types that reach the public map. MergeLayout skips items of any other type and
    /// items whose type is missing or not a string.
    /// </summary>
    private static readonly HashSet<string> VisualTypes = new(StringComparer.Ordinal)
    {
        "pc", "text", "image", "zone", "circle", "marker", "block", "line", "wall", "arc",
    };

    /// <summary>
    /// Handles two kinds of body. If RatingRefresh is present, only the ratings are refreshed
    /// against the expected timestamp and the rest of the body is ignored. Otherwise the whole page
    /// is validated and stored. Invalid input answers 400, a refresh conflict answers 409, and a
    /// persistence failure answers 503.
    /// </summary>
    [HttpPost("/api/fenmeno/map/{link}")]
    [Authorize(AuthenticationSchemes = "Basic", Policy = "access-web-api")]
    public IActionResult Save(
        string link,
        [FromServices] MapStore store,
        [FromServices] MapStateCache states,
        [FromServices] ILogger<MapController> logger,
        [FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)] MapPage? page)
    {
        if (!MapStore.IsValidLink(link))
        {
            return BadRequest(new { error = "bad_link", message = "Недопустимая ссылка экрана." });
        }

        if (page == null)
        {
            return BadRequest(new { error = "bad_body", message = "Пустое тело запроса." });
        }

        // The rating refresh returns before page validation, so a body with RatingRefresh set is
        // never stored as a layout.
        if (page.RatingRefresh is { } refresh)
        {
            RatingRefreshResult refreshResult;
            try
            {
                refreshResult = store.RefreshRatings(link, refresh);
            }
            catch (MapPersistenceException)
            {
                return StatusCode(503, new { error = "map_persistence_failed" });
            }

            if (refreshResult == RatingRefreshResult.Invalid)
            {
                return BadRequest(new { error = "bad_ratings" });
            }

            if (refreshResult == RatingRefreshResult.Conflict)
            {
                return Conflict(new { error = "map_rating_refresh_conflict" });
            }

            // Only an Applied result invalidates the cached state. Any other result that gets past
            // the checks above leaves the cache alone and still answers 200, echoing the caller's
            // expected timestamp.
            if (refreshResult == RatingRefreshResult.Applied)
            {
                states.Invalidate(link);
            }

            return Ok(new { status = "ok", link, updatedAt = refresh.ExpectedUpdatedAt });
        }

        if (!MapStore.IsValidPage(page))
        {
            return BadRequest(new
            {
                error = "bad_body",
                message = "Недопустимые размеры или координаты карты.",
            });
        }

        // The link from the route overrides any Link in the body, so a page is stored under the
        // URL it was posted to.
        page.Link = link;
        try
        {
            store.Save(page);
        }
        catch (MapPersistenceException)
        {
            return StatusCode(503, new
            {
                error = "map_persistence_failed",
                message = "Не удалось сохранить экран на сервере клуба. "
                    + "Прежние настройки сохранены. Проверьте свободное место и права на каталог плагина.",
            });
        }

        // Invalidation runs only after Save succeeds. When Save throws, the method has already
        // returned 503 and the cached state built from the previous layout stays in place.
        states.Invalidate(link);
        logger.LogInformation(
            "FenmeNo: сохранена раскладка экрана {Link} (филиал {BranchId})",
            link,
            page.BranchId);
        return Ok(new { status = "ok", link, updatedAt = page.UpdatedAt });
    }

    /// <summary>Убрать ссылку экрана.</summary>
    [HttpDelete("/api/fenmeno/map/{link}")]
    [Authorize(AuthenticationSchemes = "Basic", Policy = "access-web-api")]
    public IActionResult Remove(string link, [FromServices] MapStore store, [FromServices] MapStateCache states)
    {
        // removed holds whatever Delete reports. Both outcomes answer 200, and only a persistence
        // failure changes the status code.
        bool removed;
        try
        {
            removed = store.Delete(link);
        }
        catch (MapPersistenceException)
        {
            return StatusCode(503, new
            {
                error = "map_persistence_failed",
                message = "Не удалось подтвердить отключение экрана на сервере клуба. "
                    + "Проверьте свободное место и права на каталог плагина.",
            });
        }

        // Runs even when removed is false, so any leftover cache entry for the link is dropped.
        states.Invalidate(link);
        return Ok(new { status = "ok", removed });
    }

    /// <summary>Список экранов.</summary>
    [HttpGet("/api/fenmeno/map")]
    [Authorize(AuthenticationSchemes = "Basic", Policy = "access-web-api")]
    public IActionResult List([FromServices] MapStore store)
        => Ok(new
        {
            screens = store.All().Select(p => new
            {
                link = p.Link,
                branchId = p.BranchId,
                map = p.UseMap,
                orientation = p.Orientation,
                inverted = p.Inverted,
                tv = p.Dashboard,
                hasLayout = p.Layout != null,
                updatedAt = p.UpdatedAt,
            }),
        });

    /// <summary>HTML экрана из ресурсов сборки.</summary>
    [HttpGet("/fenmeno/map/{link}")]
    public IActionResult Page(
        string link,
        [FromServices] MapStore store,
        [FromServices] MapStateCache states)
    {
        // Per-IP admission runs first and the existence check second. TryAdmitLink is therefore
        // only called for links the store knows; an unknown link gets 404 first.
        if (!states.TryAdmit(HttpContext.Connection.RemoteIpAddress, out int retry))
        {
            return Throttled(retry);
        }

        if (store.Get(link) == null)
        {
            return NotFound(new { error = "not_found", message = "Экран с такой ссылкой на этом сервере не настроен." });
        }

        if (!states.TryAdmitLink(link, out retry))
        {
            return Throttled(retry);
        }

        // The HTML does not depend on the link. It comes from the assembly resources and, after
        // the first successful read, from _pageCache.
        var html = ReadEmbeddedPage();
        if (html == null)
        {
            return StatusCode(500, new { error = "page_missing" });
        }

        // no-store tells browsers and intermediaries not to keep a copy of the page.
        Response.Headers.CacheControl = "no-store";
        return Content(html, "text/html; charset=utf-8");
    }

    /// <summary>Состояние зала для экрана.</summary>
    [HttpGet("/fenmeno/map/{link}/state")]
    public async Task<IActionResult> State(
        string link,
        [FromServices] MapStore store,
        [FromServices] MapStateCache states,
        [FromServices] IServiceScopeFactory scopes,
        CancellationToken cancellationToken)
    {
        // Set before any check, so the 404, 429 and 503 answers below also carry no-store.
        Response.Headers.CacheControl = "no-store";

        if (!states.TryAdmit(HttpContext.Connection.RemoteIpAddress, out int retry))
        {
            return Throttled(retry);
        }
        var snapshot = store.Get(link);
        if (snapshot == null)
        {
            return NotFound(new { error = "not_found", message = "Экран с такой ссылкой на этом сервере не настроен." });
        }

        if (!states.TryAdmitLink(link, out retry))
        {
            return Throttled(retry);
        }

        // The revision is captured once from this snapshot. The factory builds from the snapshot,
        // and IsCurrent compares later reads against the captured revision. A save or delete
        // during the build therefore shows up as a mismatch.
        var revision = snapshot.Revision;

        // True only while the link still exists and its revision equals the captured one. It is
        // passed to the cache and called again after the await.
        bool IsCurrent()
        {
            var current = store.Get(link);
            return current != null && current.Revision == revision;
        }

        MapStateResponse state;
        try
        {
            // The key holds link, branch and revision. A save that changes the revision therefore
            // maps to a different key from the one built before it.
            state = await states.GetAsync(
                new MapStateKey(link, snapshot.BranchId, revision),
                token =>
                {
                    // Takes the configuration-only path when the dashboard is enabled and no
                    // visible widget has kind map, status or reservations. That path returns no
                    // map, empty rows and groups, and a ready empty reservation list, with no
                    // database, status or usage-time call.
                    var dashboard = snapshot.Dashboard;
                    if (dashboard != null && dashboard.Enabled
                        && !dashboard.Widgets.Any(widget => widget.Visible && widget.Kind is "map" or "status" or "reservations"))
                    {
                        return Task.FromResult<object>(PublicState(
                            snapshot,
                            Stopwatch.GetTimestamp(),
                            null,
                            Array.Empty<HostView>(),
                            Array.Empty<GroupRow>(),
                            new TvReservationsView("ready", [])));
                    }

                    // Any other configuration runs the full live build, using the token the cache
                    // passes in.
                    return LiveStateAsync(snapshot, scopes, token);
                },
                IsCurrent,
                cancellationToken);
        }
        catch (MapStateBusyException)
        {
            // A busy cache answers 429 with a two-second retry. An unavailable state answers 503
            // with Retry-After set to the same two seconds.
            return Throttled(2);
        }
        catch (MapStateUnavailableException)
        {
            Response.Headers.RetryAfter = "2";
            return StatusCode(503, new
            {
                error = "map_state_unavailable",
                message = "Состояние зала временно недоступно.",
            });
        }

        // Checked again after the await. If the screen was deleted or saved while the state was
        // built, the result from the old snapshot is not sent and the answer is 404.
        if (!IsCurrent())
        {
            return NotFound(new { error = "not_found" });
        }

        // stale and ageMs are passed through from the cache result next to the state value.
        return Ok(new
        {
            state = state.Value,
            stale = state.Stale,
            ageMs = state.AgeMs,
        });
    }

    /// <summary>
    /// The retry delay is clamped to at least one second, so 0 or a negative value is sent as 1.
    /// </summary>
    private IActionResult Throttled(int retryAfter)
    {
        Response.Headers.RetryAfter =
            Math.Max(1, retryAfter).ToString(CultureInfo.InvariantCulture);
        Response.Headers.CacheControl = "no-store";
        return StatusCode(429, new { error = "rate_limited", message = "Слишком много запросов. Повторите позже." });
    }

    /// <summary>
    /// Resolves the scoped services for BuildStateAsync from a new async scope. The scope is
    /// disposed when the build finishes, so the build does not use the request's own scope.
    /// </summary>
    private static async Task<object> LiveStateAsync(MapPage page, IServiceScopeFactory scopes, CancellationToken token)
    {
        await using var scope = scopes.CreateAsyncScope();
        return await BuildStateAsync(
            page,
            scope.ServiceProvider.GetRequiredService<IGizmoDbContextProviderConcrete>(),
            scope.ServiceProvider.GetRequiredService<IHostStatusService>(),
            scope.ServiceProvider.GetRequiredService<UserUsageTimeLevelService>(),
            scope.ServiceProvider.GetRequiredService<ILogger<MapController>>(),
            token);
    }

    /// <summary>
    /// Builds the live state in order: the branch's groups and their non-deleted hosts, then live
    /// status, remaining time and reservations for visible hosts, then sorted rows and the map. A
    /// status service failure is logged and rethrown. Any unknown remaining time aborts the build
    /// with MapStateUnavailableException. A reservation failure only marks that section
    /// unavailable.
    /// </summary>
    private static async Task<object> BuildStateAsync(
        MapPage page,
        IGizmoDbContextProviderConcrete provider,
        IHostStatusService hostStatus,
        UserUsageTimeLevelService usageTime,
        ILogger<MapController> logger,
        CancellationToken cancellationToken)
    {
        var startedAt = Stopwatch.GetTimestamp();
        List<GroupRow> groups;
        List<HostRow> hosts;
        // Groups and hosts are materialised into lists inside this block, so the context is
        // disposed before the status and usage-time calls start.
        using (var context = provider.GetDbNonProxyContext())
        {
            context.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;

            groups = await context.HostGroups
                .Where(g => g.BranchId == page.BranchId)
                .Select(g => new GroupRow { Id = g.Id, Name = g.Name })
                .ToListAsync(cancellationToken);

            var groupIds = groups.Select(g => g.Id).ToList();
            // Hosts reach the branch only through their group. A host with no group is never read
            // here.
            hosts = await context.Hosts
                .Where(h => !h.IsDeleted && h.HostGroupId != null && groupIds.Contains(h.HostGroupId!.Value))
                .Select(h => new HostRow { Id = h.Id, Number = h.Number, Name = h.Name, HostGroupId = h.HostGroupId, State = (int)h.State })
                .ToListAsync(cancellationToken);
        }

        // Hidden hosts are removed at this point. Status, remaining time, reservations and map
        // cells below therefore see only visible ids.
        var hidden = page.HiddenHosts.ToHashSet();
        var visibleRows = hosts.Where(h => !hidden.Contains(h.Id)).ToList();
        var visibleIds = visibleRows.Select(h => h.Id).ToHashSet();

        IEnumerable<HostStatusModel> models;
        try
        {
            // The status service is called with a default-constructed argument, and its results
            // are narrowed to visible ids afterwards.
            models = await hostStatus.GetAsync(new(), cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "FenmeNo: живое состояние хостов недоступно");
            throw;
        }

        // Several status entries for one host collapse to the first one.
        var statusById = models
            .Where(s => visibleIds.Contains(s.HostId))
            .GroupBy(s => s.HostId)
            .ToDictionary(g => g.Key, g => g.First());

        var remaining = await RemainingByHostAsync(provider, usageTime, logger, page.BranchId, visibleIds, cancellationToken);
        // A single unknown remaining value fails the whole build instead of showing a partial
        // figure. Examples are a session on a host without a group or a failed usage lookup.
        if (remaining.Values.Any(value => value.State == "unknown"))
        {
            throw new MapStateUnavailableException();
        }

        var reservations = await TvReservationsAsync(
            page,
            provider,
            visibleIds,
            groups.ToDictionary(group => group.Id, group => group.Name ?? ""),
            logger,
            cancellationToken);

        // Reservation rows are ordered by start and then host number, so First gives each host its
        // earliest reservation that has not yet ended.
        var nextByHost = reservations.Rows
            .GroupBy(row => row.HostId)
            .ToDictionary(group => group.Key, group => group.First());

        // Rows follow the configured group order, and groups missing from it come after the listed
        // ones, ordered by id; within a group, rows are ordered by host number. With order [5, 2],
        // group 5 comes first, then 2, then 3 and 7.
        var order = page.HostGroupSort ?? [];
        var rows = visibleRows
            .Select(host => Describe(
                host,
                statusById.GetValueOrDefault(host.Id),
                groups,
                remaining,
                nextByHost.GetValueOrDefault(host.Id)))
            .OrderBy(r => Rank(order, r.HostGroupId))
            .ThenBy(r => r.HostGroupId ?? int.MaxValue)
            .ThenBy(r => r.Number)
            .ToList();

        var map = MapView(page, rows.ToDictionary(row => row.Id));

        return PublicState(page, startedAt, map, rows, groups, reservations);
    }

    /// <summary>
    /// Builds the object serialized to the screen; the configuration-only path uses the same shape
    /// with a null map. At most 60 reservation rows are sent, although more may be fetched. Groups
    /// follow the configured order, and unlisted groups keep their query order because OrderBy is
    /// stable. calculationMs is measured from startedAt.
    /// </summary>
    private static object PublicState(
        MapPage page,
        long startedAt,
        object? map,
        IReadOnlyList<HostView> rows,
        IReadOnlyList<GroupRow> groups,
        TvReservationsView reservations)
    {
        var order = page.HostGroupSort ?? [];
        return new
        {
            config = new
            {
                page.Link,
                page.UseMap,
                fluid = page.Fluid,
                page.Orientation,
                page.Inverted,
                page.Dashboard,
                ratingSnapshots = page.RatingSnapshots.Select(s => s.ForPublic()).ToList(),
                page.TimeZone,
                page.SortByHostGroup,
                colsPerRow = page.ColsPerRow,
                page.Background,
            },
            map,
            rows,
            reservations = new
            {
                status = reservations.Status,
                rows = reservations.Rows.Take(60),
            },
            groups = groups
                .OrderBy(g => Rank(order, g.Id))
                .Select(g => new { id = g.Id, name = g.Name }),
            serverTime = DateTime.UtcNow,
            calculationMs = (int)Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
        };
    }

    /// <summary>
    /// Returns status ready with rows, or unavailable when the query fails or overflows the cap.
    /// Cancellation is not caught and propagates. With no visible hosts it returns ready and empty
    /// without opening a context.
    /// </summary>
    private static async Task<TvReservationsView> TvReservationsAsync(
        MapPage page,
        IGizmoDbContextProviderConcrete provider,
        HashSet<int> visibleHosts,
        IReadOnlyDictionary<int, string> groupNames,
        ILogger logger,
        CancellationToken token)
    {
        // Checked up front because the no-hosts path returns without any awaited call that would
        // observe cancellation.
        token.ThrowIfCancellationRequested();
        if (visibleHosts.Count == 0)
        {
            return new("ready", []);
        }

        try
        {
            // utcNow is read once and used both by the SQL filter and by the in-memory end check,
            // so both compare against the same instant.
            var utcNow = DateTime.UtcNow;
            var hostIds = visibleHosts.ToList();
            await using var context = provider.GetDbNonProxyContext();
            context.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;

            var rows = await TvReservationRows(context.ReservationHosts, page.BranchId, hostIds, utcNow)
                .Select(row => new
                {
                    row.HostId,
                    number = row.Host.Number,
                    name = row.Host.Name,
                    groupId = row.Host.HostGroupId,
                    startsAt = row.Reservation.Date,
                    durationMinutes = row.Reservation.Duration,
                })
                .ToListAsync(token);

            // The query fetched MaxReservationRows + 1 rows, so reaching that count means the
            // result was cut. It is reported as unavailable instead of as an incomplete list.
            if (rows.Count > MaxReservationRows)
            {
                return new("unavailable", []);
            }

            // Rows whose end (start plus duration) has passed are dropped again in memory. Start
            // and end are marked UTC and sent in round-trip "O" format. For example, a 90-minute
            // reservation starting at 18:00 gets an EndsAt of 19:30. GroupName stays null for a
            // group id missing from groupNames.
            return new(
                "ready",
                rows.Where(row => row.startsAt.AddMinutes(row.durationMinutes) > utcNow)
                    .Select(row => new TvReservationView
                    {
                        HostId = row.HostId,
                        Number = row.number,
                        Name = row.name,
                        GroupId = row.groupId,
                        StartsAt = DateTime.SpecifyKind(row.startsAt, DateTimeKind.Utc)
                            .ToString("O", CultureInfo.InvariantCulture),
                        EndsAt = DateTime.SpecifyKind(
                                row.startsAt.AddMinutes(row.durationMinutes), DateTimeKind.Utc)
                            .ToString("O", CultureInfo.InvariantCulture),
                        GroupName = row.groupId is { } groupId
                            ? groupNames.GetValueOrDefault(groupId)
                            : null,
                        DurationMinutes = row.durationMinutes,
                    })
                    .ToArray());
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "FenmeNo: данные ближайших броней ТВ недоступны");
            return new("unavailable", []);
        }
    }

    /// <summary>
    /// Keeps rows in the page's branch on visible hosts that have not moved to another reservation
    /// host. Both the row status and the reservation status must be 0 or 2, and the duration must
    /// be positive. The start must fall within 30 days from now and the end after now. Ordering by
    /// start, then host number, lets Take keep the earliest rows.
    /// </summary>
    private static IQueryable<ReservationHost> TvReservationRows(
        IQueryable<ReservationHost> source,
        int branchId,
        List<int> visibleHosts,
        DateTime utcNow)
        => source
            .Where(row => row.Reservation.BranchId == branchId)
            .Where(row => visibleHosts.Contains(row.HostId))
            .Where(row => row.MovedToReservationHostId == null)
            .Where(row => (int)row.Status == 0 || (int)row.Status == 2)
            .Where(row => (int)row.Reservation.Status == 0 || (int)row.Reservation.Status == 2)
            .Where(row => row.Reservation.Duration > 0)
            .Where(row => row.Reservation.Date < utcNow.AddDays(30))
            .Where(row => row.Reservation.Date
                .AddMinutes(row.Reservation.Duration) > utcNow)
            .OrderBy(row => row.Reservation.Date)
            .ThenBy(row => row.Host.Number)
            .Take(MaxReservationRows + 1);

    /// <summary>
    /// Returns null when the map is off or there is no layout. It returns a tile view when MapType
    /// equals "tile" (ignoring case) and a free view for any other MapType.
    /// </summary>
    private static object MapView(MapPage page, IReadOnlyDictionary<int, HostView> rowById)
    {
        if (!page.UseMap || page.Layout == null)
        {
            return null!;
        }

        if (string.Equals(page.Layout.MapType, "tile", StringComparison.OrdinalIgnoreCase))
        {
            // A tile map that is not a JSON object yields no map at all rather than an empty grid.
            if (page.Layout.TileMap.ValueKind != JsonValueKind.Object)
            {
                return null!;
            }
            var raw = page.Layout.TileMap;
            var cells = new Dictionary<string, int>();
            // A cell is kept only if its value is an int32 id present in rowById. A cell holding a
            // string, a hidden host or a deleted host disappears from the grid.
            if (raw.TryGetProperty("cells", out var cellsValue)
                && cellsValue.ValueKind == JsonValueKind.Object)
            {
                foreach (var cell in cellsValue.EnumerateObject())
                {
                    if (cell.Value.ValueKind == JsonValueKind.Number && cell.Value.TryGetInt32(out var hostId) && rowById.ContainsKey(hostId))
                    {
                        cells[cell.Name] = hostId;
                    }
                }
            }

            // GetProperty and GetInt32 throw if cols or rows is missing or is not an int32 number.
            var typed = JsonSerializer.SerializeToNode(new
            {
                cols = raw.GetProperty("cols").GetInt32(),
                rows = raw.GetProperty("rows").GetInt32(),
                cells,
            })!.AsObject();
            // Ambient and typography are attached only when they pass their own checks. Invalid
            // values are left out instead of failing the map.
            if (raw.TryGetProperty("ambient", out var ambientValue))
            {
                var ambient = ReadAmbient(ambientValue);
                if (ambient is not null)
                {
                    typed["ambient"] = JsonSerializer.SerializeToNode(ambient);
                }
            }

            if (raw.TryGetProperty("typography", out var typography)
                && typography.ValueKind == JsonValueKind.Object
                && TileTypography.IsValid(typography))
            {
                typed["typography"] = JsonSerializer.SerializeToNode(new
                {
                    number = typography.GetProperty("number").GetDouble(),
                    name = typography.GetProperty("name").GetDouble(),
                    time = typography.GetProperty("time").GetDouble(),
                });
            }
            return new { type = "tile", tileMap = typed };
        }

        return new
        {
            type = "free",
            items = MergeLayout(page.Layout, rowById),
            width = page.Layout.CanvasWidthPx,
            height = page.Layout.CanvasHeightPx,
            radius = page.Layout.BlockRadius,
        };
    }

    /// <summary>Место в списке сортировки: неизвестная группа — в самый хвост.</summary>
    private static int Rank(List<int> order, int? groupId)
    {
        // For example, order [5, 2] gives group 2 rank 1 and group 9 rank int.MaxValue.
        if (groupId == null)
        {
            return int.MaxValue;
        }

        var index = order.IndexOf(groupId.Value);
        return index >= 0 ? index : int.MaxValue;
    }

    private static HostView Describe(
        HostRow host,
        HostStatusModel? status,
        List<GroupRow> groups,
        IReadOnlyDictionary<int, RemainingView> remaining,
        TvReservationView? reservation = null)
    {
        // Only the first session reported by the status service is looked at. A host also counts
        // as in session when RemainingByHostAsync found an open session for it in the database.
        var session = status?.Sessions?.FirstOrDefault();
        var hasSession = session is not null || remaining.ContainsKey(host.Id);

        // Live status takes precedence. Without a status entry, locked and out-of-order come from
        // the stored state bits with values 2 and 1, and connected and maintenance default to
        // false. Remaining is null for hosts without a session, and also when only the status
        // service reports one.
        return new HostView
        {
            Id = host.Id,
            Number = host.Number,
            Name = host.Name,
            HostGroupId = host.HostGroupId,
            HostGroupName = groups.FirstOrDefault(g => g.Id == host.HostGroupId)?.Name,
            IsLocked = status?.IsLocked ?? ((host.State & 2) != 0),
            IsOutOfOrder = status?.IsOutOfOrder ?? ((host.State & 1) != 0),
            IsConnected = status?.IsConnected ?? false,
            IsInMaintenance = status?.IsInMaintenance ?? false,
            NextReservation = reservation is null
                ? null
                : new ReservationHint(reservation.StartsAt, reservation.DurationMinutes),
            Session = hasSession,
            Remaining = hasSession ? remaining.GetValueOrDefault(host.Id) : null,
        };
    }

    /// <summary>
    /// Returns null for a non-object value, JSON that fails to deserialize, or a value
    /// TvAmbient.IsValid rejects. Callers therefore attach only accepted ambient settings.
    /// </summary>
    private static TvAmbient? ReadAmbient(JsonElement raw)
    {
        try
        {
            if (raw.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var ambient = raw.Deserialize<TvAmbient>();
            return TvAmbient.IsValid(ambient) ? ambient : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Rebuilds each layout item from scratch instead of passing the stored JSON through. Only
    /// whitelisted types, scalar whitelisted fields, numeric corner radii and a valid ambient are
    /// copied. Non-pc items are added as built. A pc item is added only if its id resolves to a
    /// visible host, and it then gains a status style, a default label and every HostView field.
    /// </summary>
    private static List<JsonNode> MergeLayout(MapLayout layout, IReadOnlyDictionary<int, HostView> rowById)
    {
        var merged = new List<JsonNode>();
        if (layout.Items.ValueKind != JsonValueKind.Array)
        {
            return merged;
        }
        foreach (var item in layout.Items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            if (!item.TryGetProperty("type", out var typeValue) || typeValue.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            var type = typeValue.GetString();
            if (!VisualTypes.Contains(type!))
            {
                continue;
            }

            var node = new JsonObject();
            foreach (var field in item.EnumerateObject())
            {
                if (VisualFields.Contains(field.Name)
                    && field.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.Null)
                {
                    // Parsing the raw text gives the new node its own copy of the scalar, with the
                    // number text unchanged.
                    node[field.Name] = JsonNode.Parse(field.Value.GetRawText());
                }
            }

            // Only the numeric tl, tr, br and bl entries are copied. A br object with none of them
            // still produces an empty br object.
            if (item.TryGetProperty("br", out var br) && br.ValueKind == JsonValueKind.Object)
            {
                var corners = new JsonObject();
                foreach (var corner in new[] { "tl", "tr", "br", "bl" })
                {
                    if (br.TryGetProperty(corner, out var value) && value.ValueKind == JsonValueKind.Number)
                    {
                        corners[corner] = JsonNode.Parse(value.GetRawText());
                    }
                }
                node["br"] = corners;
            }

            if (item.TryGetProperty("ambient", out var ambientValue))
            {
                var ambient = ReadAmbient(ambientValue);
                if (ambient is not null)
                {
                    node["ambient"] = JsonSerializer.SerializeToNode(ambient);
                }
            }

            // Non-pc items carry no host data, so they are added here.
            if (type != "pc")
            {
                merged.Add(node);
                continue;
            }

            // statusStyle is copied only when it is dot, fill or both.
            if (item.TryGetProperty("statusStyle", out var statusStyle)
                && statusStyle.ValueKind == JsonValueKind.String
                && statusStyle.GetString() is "dot" or "fill" or "both")
            {
                node["statusStyle"] = statusStyle.GetString();
            }

            // The id is parsed from the node's text. A pc item whose id is missing, null, not an
            // integer or not a visible host is left out of the result.
            if (node["id"] is { } idValue
                && int.TryParse(idValue.ToString(), out var id)
                && rowById.TryGetValue(id, out var host))
            {
                // A label that was absent, or stored as JSON null (which reads back as a C# null),
                // is replaced by the host number.
                if (node["label"] == null)
                {
                    node["label"] = host.Number;
                }

                // Host fields are written after the layout fields, so same-named layout values
                // such as id and label are overwritten.
                foreach (var field in JsonSerializer.SerializeToNode(host)!.AsObject().ToList())
                {
                    // `JsonObject.Add` не клонирует значения — одно вхождение в двух родителях бросает исключение.
                    node[field.Key] = field.Value?.DeepClone();
                }

                merged.Add(node);
            }
        }
        return merged;
    }

    /// <summary>
    /// Reads non-ended sessions on the branch's visible hosts, joined to hosts for the group id.
    /// Each session is then measured with at most Concurrency lookups at once. Results go into an
    /// array by index, so concurrent tasks never write the same slot. They are then folded into a
    /// map by host, and when one host has several sessions the last one in query order wins.
    /// </summary>
    private static async Task<Dictionary<int, RemainingView>> RemainingByHostAsync(
        IGizmoDbContextProviderConcrete provider,
        UserUsageTimeLevelService usageTime,
        ILogger logger,
        int branchId,
        HashSet<int> visibleHosts,
        CancellationToken cancellationToken)
    {
        List<SessionRow> sessions;
        using (var context = provider.GetDbNonProxyContext())
        {
            context.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
            sessions = await context.Sessions
                .Join(context.Hosts, session => session.HostId, host => host.Id, (session, host) => new { session, host })
                .Where(x => x.session.BranchId == branchId)
                .Where(x => visibleHosts.Contains(x.session.HostId))
                .Where(x => x.session.State != GizmoDALModelTypes.SessionTypes.UserSessionState.Ended)
                .Select(x => new SessionRow { UserId = x.session.UserId, HostId = x.session.HostId, HostGroupId = x.host.HostGroupId })
                .ToListAsync(cancellationToken);
        }

        var map = new Dictionary<int, RemainingView>();

        // No open sessions gives an empty map, so Describe relies on the status service alone to
        // decide session state.
        if (sessions.Count == 0)
        {
            return map;
        }

        var measured = new RemainingView[sessions.Count];
        using var slots = new SemaphoreSlim(Concurrency);
        // A cancelled WaitAsync throws before the try block, so Release runs only for slots that
        // were actually taken.
        await Task.WhenAll(sessions.Select(async (row, index) =>
        {
            await slots.WaitAsync(cancellationToken);
            try
            {
                measured[index] = await MeasureAsync(usageTime, logger, row, cancellationToken);
            }
            finally
            {
                slots.Release();
            }
        }));

        for (var i = 0; i < sessions.Count; i++)
        {
            map[sessions[i].HostId] = measured[i];
        }
        return map;
    }

    /// <summary>
    /// A session on a host without a group cannot be measured and yields Unknown, as does any
    /// failed lookup. BuildStateAsync rejects Unknown, so either case makes the whole state
    /// unavailable.
    /// </summary>
    private static async Task<RemainingView> MeasureAsync(
        UserUsageTimeLevelService usageTime,
        ILogger logger,
        SessionRow row,
        CancellationToken cancellationToken)
    {
        if (row.HostGroupId == null)
        {
            return RemainingView.Unknown;
        }

        try
        {
            var levels = await usageTime.GetAsync(row.UserId, row.HostGroupId.Value, cancellationToken: cancellationToken);
            return Reduce(levels);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "FenmeNo: не удалось посчитать остаток игрока {UserId}", row.UserId);
            return RemainingView.Unknown;
        }
    }

    /// <summary>
    /// Only levels with an ActivationOrder count. Any counted level with null UsableMinutes makes
    /// the result unlimited; otherwise positive minutes are summed and zero or negative ones are
    /// skipped. Example: levels (order 1, 30), (order 2, -5) and (no order, 90) give state value,
    /// 30 minutes, 1800 seconds. A deepest order of 300 or more changes the state to atLeast.
    /// </summary>
    private static RemainingView Reduce(IEnumerable<UserUsageTimeLevelModel> levels)
    {
        var usable = 0;
        var unlimited = false;
        var deepest = 0;

        foreach (var level in levels)
        {
            if (level.ActivationOrder is not { } order)
            {
                continue;
            }
            if (order > deepest)
            {
                deepest = order;
            }
            if (level.UsableMinutes is not { } minutes)
            {
                unlimited = true;
            }
            else if (minutes > 0)
            {
                usable += minutes;
            }
        }

        if (unlimited)
        {
            return new RemainingView { State = "unlimited" };
        }

        return new RemainingView
        {
            State = deepest >= MaxCycles ? "atLeast" : "value",
            Minutes = usable,
            Seconds = usable * 60,
        };
    }

    /// <summary>
    /// Reads the first resource whose name ends with map.html (ignoring case) and keeps its text in
    /// a static field. A missing resource or stream is not cached, so later calls look again.
    /// </summary>
    private static string? ReadEmbeddedPage()
    {
        if (_pageCache != null)
        {
            return _pageCache;
        }

        var assembly = typeof(MapController).Assembly;
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("map.html", StringComparison.OrdinalIgnoreCase));
        if (resource == null)
        {
            return null;
        }

        using var stream = assembly.GetManifestResourceStream(resource);
        if (stream == null)
        {
            return null;
        }
        using var reader = new StreamReader(stream);
        return _pageCache = reader.ReadToEnd();
    }

    /// <summary>
    /// Static, so all requests share it. It stays null until a read succeeds.
    /// </summary>
    private static string? _pageCache;

    /// <summary>
    /// In the code shown, Status is either ready or unavailable, and unavailable always comes with
    /// an empty array.
    /// </summary>
    private sealed record TvReservationsView(string Status, TvReservationView[] Rows);

    /// <summary>
    /// Projection of a host. State is the stored host state as an int, and Describe reads its bits
    /// with values 1 and 2.
    /// </summary>
    private sealed class HostRow
    {
        public int Id { get; init; }
        public int Number { get; init; }
        public string? Name { get; init; }
        public int? HostGroupId { get; init; }
        public int State { get; init; }
    }

    private sealed class GroupRow
    {
        public int Id { get; init; }
        public string? Name { get; init; }
    }

    /// <summary>
    /// HostGroupId comes from the joined host, not the session. MeasureAsync needs it for the
    /// usage-time lookup.
    /// </summary>
    private sealed class SessionRow
    {
        public int UserId { get; init; }
        public int HostId { get; init; }
        public int? HostGroupId { get; init; }
    }

    /// <summary>
    /// Has no JsonPropertyName attributes, unlike HostView and RemainingView. StartsAt and EndsAt
    /// hold round-trip UTC strings.
    /// </summary>
    private sealed class TvReservationView
    {
        public int HostId { get; init; }
        public int Number { get; init; }
        public string? Name { get; init; }
        public int? GroupId { get; init; }
        public string? GroupName { get; init; }
        public string StartsAt { get; init; } = "";
        public string EndsAt { get; init; } = "";
        public double DurationMinutes { get; init; }
    }

    /// <summary>
    /// Sent as a host's nextReservation: the start string and duration of the host's earliest
    /// reservation that has not yet ended.
    /// </summary>
    private sealed record ReservationHint([property: JsonPropertyName("at")] string At,
        [property: JsonPropertyName("durationMinutes")] double DurationMinutes);

    /// <summary>
    /// The explicit names fix the JSON keys whatever options serialize it. MergeLayout copies these
    /// same keys into pc items.
    /// </summary>
    private sealed class HostView
    {
        [JsonPropertyName("id")] public int Id { get; init; }
        [JsonPropertyName("number")] public int Number { get; init; }
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("hostGroupId")] public int? HostGroupId { get; init; }
        [JsonPropertyName("hostGroupName")] public string? HostGroupName { get; init; }
        [JsonPropertyName("isLocked")] public bool IsLocked { get; init; }
        [JsonPropertyName("isOutOfOrder")] public bool IsOutOfOrder { get; init; }
        [JsonPropertyName("isConnected")] public bool IsConnected { get; init; }
        [JsonPropertyName("isInMaintenance")] public bool IsInMaintenance { get; init; }
        [JsonPropertyName("nextReservation")] public ReservationHint? NextReservation { get; init; }
        [JsonPropertyName("session")] public bool Session { get; init; }
        [JsonPropertyName("remaining")] public RemainingView? Remaining { get; init; }
    }

    /// <summary>
    /// In the code shown, State is unknown, unlimited, value or atLeast. Minutes and Seconds are
    /// set only for value and atLeast. Unknown is a shared instance whose properties are init-only.
    /// </summary>
    private sealed class RemainingView
    {
        public static readonly RemainingView Unknown = new() { State = "unknown" };

        [JsonPropertyName("minutes")] public int? Minutes { get; init; }
        [JsonPropertyName("seconds")] public int? Seconds { get; init; }
        [JsonPropertyName("state")] public string State { get; init; } = "unknown";
    }
}
