/*
 * Serves game media to signed-in clients, limited to the applications each caller may launch. Both
 * actions first call AllowedIds, which needs a valid member id claim, an enabled and undeleted
 * member, and exactly one active session whose host group selects the application list. They then
 * read the shared manifest from GameMediaStore: Get returns it cut down to allowed items, and
 * Asset streams one file only for an allowed item. Store failures arrive as GameMediaException and
 * become its status and code.
 */
using System.Security.Claims;
using GizmoV3.Plugin.FenmeNo.Services;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Extensibility.Abstractions;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

[ModuleController]
[ApiController]
[Route("/api/fenmeno/client/game-media")]
[Authorize(AuthenticationSchemes = "Basic,Bearer", Roles = "user,guest")]
public sealed class ClientGameMediaController : ControllerBase
{
    private readonly GameMediaStore _store;
    private readonly IGizmoDbContextProviderConcrete _provider;
    private readonly IUserApplicationsService _applications;
    public ClientGameMediaController(GameMediaStore store, IGizmoDbContextProviderConcrete provider, IUserApplicationsService applications) { _store = store; _provider = provider; _applications = applications; }
    /// <summary>Resolves the same credential-derived member and host-group entitlement used by the client game catalogue. Roles alone are never enough.</summary>
    private async Task<HashSet<int>?> AllowedIds(CancellationToken ct)
    {
        // The nameid claim is tried before the standard name-identifier claim; a missing,
        // non-numeric, zero or negative id yields null, which callers turn into 401.
        if (!int.TryParse(User.FindFirstValue("nameid") ?? User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) || id <= 0) return null;
        using var ctx = _provider.GetDbNonProxyContext();
        if (!await ctx.UsersMember.AsNoTracking().AnyAsync(u => u.Id == id && !u.IsDeleted && !u.IsDisabled, ct)) return null;
        // Taking two rows is enough to tell none, one or several active sessions apart; zero or
        // two leave the host group unknown, so null is returned.
        var sessions = await ctx.Sessions.AsNoTracking().Where(s => s.UserId == id && s.State == GizmoDALModelTypes.SessionTypes.UserSessionState.Active).Select(s => new { s.Host!.HostGroupId }).Take(2).ToArrayAsync(ct);
        if (sessions.Length != 1) return null;
        var applications = await _applications.GetUserApplicationsAsync(id, sessions[0].HostGroupId, new Gizmo.Web.Api.Models.UserApplicationsFilter { Pagination = new Gizmo.Web.Api.Models.ModelFilterPagination { Limit = 2000 } }, ct);
        return applications.Data.Select(app => app.Id).ToHashSet();
    }

    [HttpGet("/api/fenmeno/client/game-media")]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        // The reply depends on the caller's entitlement, so no cache may store it.
        Response.Headers.CacheControl = "private, no-store";
        try
        {
            var ids = await AllowedIds(ct);
            if (ids is null) return Unauthorized(new { Code = "game_media_session_unavailable" });
            var manifest = await _store.ReadAsync(ct);
            // A copy of the manifest keeps only allowed items before GameMediaController.Manifest
            // shapes it.
            return Ok(GameMediaController.Manifest(manifest with { Items = manifest.Items.Where(i => ids.Contains(i.ApplicationId)).ToArray() }));
        }
        catch (GameMediaException ex) { return StatusCode(ex.Status, new { ex.Code }); }
    }

    [HttpGet("/api/fenmeno/client/game-media/assets/{assetId}")]
    public async Task<IActionResult> Asset(string assetId, CancellationToken ct)
    {
        Response.Headers.CacheControl = "private, no-store";
        Response.Headers.XContentTypeOptions = "nosniff";
        // The id is checked before any database or store work, so a malformed id costs nothing
        // beyond a 404.
        if (!GameMediaStore.ValidAsset(assetId)) return NotFound();
        try
        {
            var ids = await AllowedIds(ct);
            if (ids is null) return Unauthorized();
            var manifest = await _store.ReadAsync(ct);
            // Requiring both the asset id and an allowed application makes a forbidden game's
            // asset answer 404, just like an unknown one.
            var item = manifest.Items.FirstOrDefault(i => i.AssetId == assetId && ids.Contains(i.ApplicationId));
            if (item is null) return NotFound();
            var path = await _store.ResolveAsync(item, ct);
            // Range processing is enabled, so clients may request parts of the file.
            return PhysicalFile(path, item.ContentType, true);
        }
        catch (GameMediaException ex) { return StatusCode(ex.Status, new { ex.Code }); }
    }
}
