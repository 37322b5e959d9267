/*
 * An HTTP API behind an API-key filter for per-game media. It lists eligible games together with
 * the stored media manifest. It runs a chunked upload (begin, chunk, then commit or cancel)
 * through GameMediaStore, places items, and returns stored media in base64 slices. An upload must
 * begin for a game that passes GameExists, then send each chunk at the offset the previous reply
 * returned, then commit. Every store call catches GameMediaException and answers with its Status
 * as the HTTP status and its Code as the JSON status.
 */
using GizmoV3.Plugin.FenmeNo.Filters;
using GizmoV3.Plugin.FenmeNo.Services;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Extensibility.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

[ModuleController]
[ApiController]
[Route("/api/fenmeno/game-media")]
[ApiKeyAuth]
public sealed class GameMediaController(GameMediaStore store, IGizmoDbContextProviderConcrete provider) : ControllerBase
{
    private readonly GameMediaStore _store = store;
    private readonly IGizmoDbContextProviderConcrete _provider = provider;
    /// <summary>
    /// Limits are sent to clients with every manifest: title is 10485760 bytes (10 MiB) and
    /// subtitle 41943040 (40 MiB), chunk and total come from the store's constants, and uploads is
    /// sent as 128.
    /// </summary>
    private static readonly object Limits = new
    {
        title = 10485760,
        subtitle = 41943040,
        chunk = GameMediaStore.ChunkBytes,
        total = GameMediaStore.QuotaBytes,
        uploads = 128
    };
    /// <summary>
    /// Builds the reply shape shared by commit and item: the same fields as Get, but without the
    /// games list.
    /// </summary>
    internal static object Manifest(GameMediaManifest value) => new
    {
        status = "ok",
        revision = value.Revision,
        items = value.Items,
        limits = Limits
    };
    /// <summary>
    /// A game qualifies when at least one of its executables is accessible and either has the
    /// Client flag or lacks the Hybrid flag. So an executable flagged only Hybrid fails, and one
    /// with no flags passes. No row cap applies here.
    /// </summary>
    private async Task<bool> GameExists(int id, CancellationToken ct)
    {
        using DefaultDbContext database = _provider.GetDbNonProxyContext();
        return await database.Applications.AsNoTracking()
            .AnyAsync(app => app.Id == id && app.AppExes.Any(exe => exe.Accessible &&
                ((exe.Modes & ApplicationModes.Client) != 0 || (exe.Modes & ApplicationModes.Hybrid) == 0)), ct);
    }
    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        // The listing and manifest are not cached, so each call sees the current revision.
        Response.Headers.CacheControl = "no-store";
        try
        {
            using DefaultDbContext database = _provider.GetDbNonProxyContext();
            // Uses the same executable filter as GameExists, but only the first 2000 games by
            // title are listed.
            var games = await database.Applications.AsNoTracking()
                .Where(app => app.AppExes.Any(exe => exe.Accessible &&
                    ((exe.Modes & ApplicationModes.Client) != 0 || (exe.Modes & ApplicationModes.Hybrid) == 0)))
                .OrderBy(app => app.Title).Select(app => new { applicationId = app.Id, title = app.Title }).Take(2000).ToArrayAsync(ct);
            GameMediaManifest value = await _store.ReadAsync(ct);
            return Ok(new { status = "ok", revision = value.Revision, items = value.Items, games, limits = Limits });
        }
        catch (GameMediaException problem) { return StatusCode(problem.Status, new { status = problem.Code }); }
    }
    [HttpPost("uploads/begin")]
    public async Task<IActionResult> Begin([FromBody] GameMediaBegin body, CancellationToken ct)
    {
        try
        {
            if (!await GameExists(body.ApplicationId, ct)) return NotFound(new { status = "game_media_game_unavailable" });
            return Ok(await _store.BeginAsync(body, ct));
        }
        catch (GameMediaException problem) { return StatusCode(problem.Status, new { status = problem.Code }); }
    }
    [HttpGet("preview/{applicationId:int}")]
    public async Task<IActionResult> Preview(int applicationId, [FromQuery] long offset, CancellationToken ct)
    {
        Response.Headers.CacheControl = "private, no-store";
        // The largest accepted offset equals the subtitle limit, the biggest size that Limits
        // reports.
        if (applicationId <= 0 || offset < 0 || offset > 41943040L) return BadRequest(new { status = "game_media_request_invalid" });
        try
        {
            GameMediaManifest manifest = await _store.ReadAsync(ct);
            GameMediaItem? item = manifest.Items.FirstOrDefault(i => i.ApplicationId == applicationId);
            if (item == null) return NotFound(new { status = "game_media_not_found" });
            // An offset equal to the size is rejected, so a reader stops once nextOffset reaches
            // bytes.
            if (offset >= item.Bytes) return BadRequest(new { status = "game_media_request_invalid" });
            string path = await _store.ResolveAsync(item, ct);
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, true);
            file.Position = offset;
            // A slice holds at most 262144 bytes. For example, with bytes 600000 and offset
            // 524288, it reads 75712 bytes and nextOffset is 600000. ReadExactlyAsync throws if
            // the file is shorter than the manifest says.
            byte[] data = new byte[(int)Math.Min(262144L, item.Bytes - offset)];
            await file.ReadExactlyAsync(data, ct);
            return Ok(new { status = "ok", assetId = item.AssetId, contentType = item.ContentType,
                bytes = item.Bytes, offset, nextOffset = offset + data.Length, data = Convert.ToBase64String(data) });
        }
        catch (GameMediaException problem) { return StatusCode(problem.Status, new { status = problem.Code }); }
    }
    public sealed record ChunkBody(string UploadId, long Offset, string Data);
    /// <summary>
    /// The 368640-byte cap covers the whole JSON body, and the base64 Data inside it takes four
    /// characters for every three bytes.
    /// </summary>
    [HttpPost("uploads/chunk")]
    [RequestSizeLimit(368640)]
    public async Task<IActionResult> Chunk([FromBody] ChunkBody body, CancellationToken ct)
    {
        try
        {
            // The store checks the offset and data and returns the offset the next chunk must use.
            return Ok(new { status = "ok", nextOffset = await _store.ChunkAsync(body.UploadId, body.Offset, body.Data, ct) });
        }
        catch (GameMediaException problem) { return StatusCode(problem.Status, new { status = problem.Code }); }
    }
    public sealed record UploadBody(string UploadId);
    [HttpPost("uploads/commit")]
    public async Task<IActionResult> Commit([FromBody] UploadBody body, CancellationToken ct)
    {
        // A successful commit returns the updated manifest, so the client needs no extra Get.
        try { return Ok(Manifest(await _store.CommitAsync(body.UploadId, ct))); }
        catch (GameMediaException problem) { return StatusCode(problem.Status, new { status = problem.Code }); }
    }
    [HttpPost("uploads/cancel")]
    public async Task<IActionResult> Cancel([FromBody] UploadBody body, CancellationToken ct)
    {
        try { await _store.CancelAsync(body.UploadId, ct); return Ok(new { status = "ok" }); }
        catch (GameMediaException problem) { return StatusCode(problem.Status, new { status = problem.Code }); }
    }
    [HttpPost("item")]
    public async Task<IActionResult> Item([FromBody] GameMediaPlacement body, CancellationToken ct)
    {
        try { return Ok(Manifest(await _store.PlaceAsync(body, ct))); }
        catch (GameMediaException problem) { return StatusCode(problem.Status, new { status = problem.Code }); }
    }
}
