using GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

/// <summary>
/// Lab endpoints need operator Basic auth and then pass LocalAccessAllowed; any failed check
/// returns 404 so callers can't tell the lab exists.
/// </summary>
[Gizmo.Extensibility.Abstractions.ModuleController]
[ApiController]
[ApiExplorerSettings(IgnoreApi = true)]
[Authorize(AuthenticationSchemes = "Basic", Roles = "operator", Policy = "access-web-api")]
[Route("/api/fenmeno/lab/game-progress/v1")]
public sealed class GameProgressLabController : Microsoft.AspNetCore.Mvc.ControllerBase
{
    private GameProgressLabOptions _opt;

    private IGameProgressLabHostAccess _hosts;

    private GameProgressCollector _collector;

    private GameProgressStore _store;

    private GameProgressCollectionControl _control;

    public GameProgressLabController(GameProgressLabOptions options, IGameProgressLabHostAccess hosts, GameProgressCollector collector, GameProgressStore store, GameProgressCollectionControl control)
    {
        _opt = options;
        _hosts = hosts;
        _collector = collector;
        _store = store;
        _control = control;
    }

    [HttpGet("status")]
    public IActionResult Status()
    {
        // Reports as unavailable via 404 on every gate failure, the same as the other lab actions.
        if (!LocalAccessAllowed())
        {
            return NotFound();
        }
        return Ok(new
        {
            available = true,
            enabled = _control.State.Enabled,
            state = _control.State,
            operational = true,
            watchers = true,
            pipeCrossSessionAllowed = false,
            pipeCrossSessionReason = "host_only",
            pollSeconds = GameProgressLabOptions.PollSeconds,
            hosts = _opt.Hosts.Count,
            lastCycle = _collector.LastCycle
        });
    }

    [HttpGet("catalog")]
    public IActionResult Catalog()
    {
        if (!LocalAccessAllowed())
        {
            return NotFound();
        }
        return Ok(GameProgressCatalog.View);
    }

    [HttpPost("collect")]
    public async Task<IActionResult> Collect(CancellationToken token = default(CancellationToken))
    {
        if (!LocalAccessAllowed())
        {
            return NotFound();
        }
        // "busy" means another cycle is already running; it maps to 409 so a caller can retry
        // later instead of reading a partial result.
        GameProgressCycleResult result = await _collector.CollectOnceAsync(token);
        IActionResult actionResult;
        if (result.Status != "busy")
        {
            actionResult = Ok(result);
        }
        else
        {
            actionResult = Conflict(new
            {
                error = "collection_busy"
            });
        }
        return actionResult;
    }

    [HttpGet("hosts/{hostId:int}/latest")]
    public Task<IActionResult> Latest(int hostId, [FromQuery] string game, CancellationToken token = default(CancellationToken))
    {
        return Read(hostId, game, async delegate (GameProgressScope scope, CancellationToken ct)
        {
            return Ok(await _store.ReadLatestAsync(scope, game, ct));
        }, token);
    }

    [HttpGet("hosts/{hostId:int}/samples")]
    public Task<IActionResult> Samples(int hostId, [FromQuery] string game, [FromQuery] DateTimeOffset? from, [FromQuery] DateTimeOffset? to, [FromQuery] int limit = 1000, [FromQuery] string metric = null, CancellationToken token = default(CancellationToken))
    {
        // With no range given, samples cover the last hour ending now; with only "from", the range
        // still ends now.
        return Read(hostId, game, async delegate (GameProgressScope scope, CancellationToken ct)
        {
            DateTimeOffset end = to ?? DateTimeOffset.UtcNow;
            DateTimeOffset start = from ?? end.AddHours(-1.0);
            return Ok(await _store.ReadSamplesAsync(scope, game, start, end, limit, metric, ct));
        }, token);
    }

    [HttpGet("hosts/{hostId:int}/episodes")]
    public Task<IActionResult> Episodes(int hostId, [FromQuery] string game, [FromQuery] int limit = 100, [FromQuery] string cursor = null, CancellationToken token = default(CancellationToken))
    {
        return Read(hostId, game, async delegate (GameProgressScope scope, CancellationToken ct)
        {
            return Ok(await _store.ReadEpisodesAsync(scope, game, limit, cursor, ct));
        }, token);
    }

    [HttpGet("hosts/{hostId:int}/matches")]
    public Task<IActionResult> Matches(int hostId, [FromQuery] string game, [FromQuery] DateTimeOffset? from, [FromQuery] DateTimeOffset? to, [FromQuery] string[] modes, [FromQuery] string[] maps, [FromQuery] string[] heroes, [FromQuery] string[] results, [FromQuery] string[] completeness, [FromQuery] string[] lifecycles, [FromQuery] string? streamId, [FromQuery] int limit = 100, [FromQuery] string? cursor = null, CancellationToken token = default(CancellationToken))
    {
        return Read(hostId, game, async delegate (GameProgressScope scope, CancellationToken ct)
        {
            // Matches default to a 24-hour window ending at "to", or at now when "to" is absent.
            DateTimeOffset end = to ?? DateTimeOffset.UtcNow;
            return Ok(await _store.ReadMatchesAsync(scope, game, from ?? end.AddHours(-24.0), end, new GameProgressMatchFilter
            {
                Modes = modes,
                Maps = maps,
                Heroes = heroes,
                Results = results,
                Completeness = completeness,
                Lifecycles = lifecycles,
                StreamId = streamId
            }, limit, cursor, ct));
        }, token);
    }

    /// <summary>
    /// Shared gate for per-host reads: the host must be configured and list a source for the
    /// requested game, otherwise 404 before any store access.
    /// </summary>
    private async Task<IActionResult> Read(int hostId, string game, Func<GameProgressScope, CancellationToken, Task<IActionResult>> action, CancellationToken token)
    {
        if (!LocalAccessAllowed())
        {
            return NotFound();
        }
        GameProgressHost host = _opt.FindHost(hostId);
        // Game matching uses string ==, so it is case-sensitive, and a null game matches only a
        // source whose Game is null.
        if (host == null || !host.Files.Any((GameProgressSource f) => f.Game == game))
        {
            return NotFound();
        }
        CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // Every read is capped at 8 seconds, including scope resolution; this timeout maps to
            // 503 "game_progress_timeout" rather than an abort.
            cts.CancelAfter(TimeSpan.FromSeconds(8.0));
            GameProgressScope scope = await _hosts.ResolveSelectedAsync(hostId, cts.Token);
            // The resolved scope must belong to the requested host and have a positive branch, or
            // the data is treated as absent.
            if (scope == null || scope.HostId != hostId || scope.BranchId < 1)
            {
                return NotFound();
            }
            return await action(scope, cts.Token);
        }
        catch (ArgumentException)
        {
            return BadRequest(new {
                error = "invalid_game_progress_query"
            });
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return StatusCode(503, new {
                error = "game_progress_timeout"
            });
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            return StatusCode(503, new {
                error = "game_progress_unavailable"
            });
        }
        finally
        {
            if (cts != null)
            {
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// Checks run cheapest first: feature flag, loopback peer, lab key header, then rejection of
    /// any proxy-forwarding header.
    /// </summary>
    private bool LocalAccessAllowed()
    {
        if (!_opt.Enabled)
        {
            return false;
        }
        System.Net.IPAddress remote = HttpContext?.Connection.RemoteIpAddress;
        if (remote == null || !System.Net.IPAddress.IsLoopback(remote))
        {
            return false;
        }
        if (!_opt.AuthorizeTester(Request.Headers["X-FenmeNo-Lab-Key"].ToString()))
        {
            return false;
        }
        // A loopback peer carrying forwarding headers may be a local proxy relaying a remote
        // caller, so such requests are refused.
        return !Request.Headers.Keys.Any((string name) => name.Equals("Forwarded", StringComparison.OrdinalIgnoreCase) || name.Equals("X-Real-IP", StringComparison.OrdinalIgnoreCase) || name.StartsWith("X-Forwarded-", StringComparison.OrdinalIgnoreCase));
    }
}
