/*
 * Serves an HTTP GET that returns the current club map for one branch. The action checks the
 * branch id, confirms the branch exists and is neither deleted nor disabled, and collects the ids
 * of non-deleted hosts whose host group belongs to that branch. It then passes that id set to
 * ClubMapReader. All database and reader calls share one linked token with a ten-second limit, and
 * failures become 503 responses with a code in the body.
 */
using GizmoV3.Plugin.FenmeNo.Services;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Extensibility.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

[ModuleController]
[ApiController]
[Route("/api/fenmeno/map/current")]
[Authorize(AuthenticationSchemes = "Basic", Policy = "access-web-api")]
public sealed class ClubMapCurrentController : ControllerBase
{
    private readonly IGizmoDbContextProviderConcrete contextProvider;
    private readonly ClubMapReader mapReader;
    private readonly ILogger<ClubMapCurrentController> logger;

    public ClubMapCurrentController(
        IGizmoDbContextProviderConcrete provider,
        ClubMapReader reader,
        ILogger<ClubMapCurrentController> logger)
    {
        contextProvider = provider;
        mapReader = reader;
        this.logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> Current([FromQuery] int branchId, CancellationToken cancellationToken = default)
    {
        // Ids below 1 are rejected before any database access.
        if (branchId < 1)
            return BadRequest(new { code = "invalid_branch", message = "Выберите филиал." });

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked token fires on client cancellation or after ten seconds, whichever comes
        // first.
        linked.CancelAfter(TimeSpan.FromSeconds(10));

        try
        {
            using var db = contextProvider.GetDbNonProxyContext();
            var branchExists = await db.Branches.AsNoTracking().AnyAsync(branch => branch.Id == branchId && !branch.IsDeleted && !branch.IsDisabled, linked.Token);
            if (!branchExists)
                return NotFound(new { code = "branch_not_found", message = "Филиал не найден." });

            // Fetching one id past the 2048 cap is enough for the check below to detect overflow
            // without counting every host.
            var branchHostIds = await db.Hosts.AsNoTracking()
                .Join(
                    db.HostGroups.AsNoTracking(),
                    host => host.HostGroupId,
                    hostGroup => hostGroup.Id,
                    (host, hostGroup) => new { host, hostGroup })
                .Where(item => !item.host.IsDeleted && item.hostGroup.BranchId == branchId)
                .OrderBy(item => item.host.Id)
                .Select(item => item.host.Id)
                .Take(2048 + 1)
                .ToListAsync(linked.Token);

            // For example, 2049 returned ids yield 409, while exactly 2048 proceed.
            if (branchHostIds.Count > 2048)
                return Conflict(new { code = "host_limit_exceeded", message = "Карта поддерживает не более 2048 хостов филиала." });

            var map = await mapReader.ReadAsync(branchId, branchHostIds.ToHashSet(), linked.Token);
            return Ok(map);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the ten-second timer cancelled; client cancellation is not caught
            // here and propagates.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { code = "map_read_timeout", message = "Карта клуба временно недоступна. Попробуйте позже." });
        }
        catch (ClubMapUnavailableException ex)
        {
            // The reader's code is both logged and returned to the caller.
            logger.LogWarning("FenmeNo club map read unavailable ({Code})", ex.Code);
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { code = ex.Code, message = "Карта FenmeNo временно недоступна. Проверьте связь с FenmeNo." });
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Like the timeout filter, this skips client-initiated cancellation.
            logger.LogWarning("FenmeNo club map scope read unavailable");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { code = "map_scope_unavailable", message = "Не удалось проверить хосты филиала." });
        }
    }
}
