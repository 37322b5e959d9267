/*
 * Lets an operator read and change the game progress collection settings through a
 * Basic-authenticated endpoint hidden from API descriptions. Both actions answer 404 while the lab
 * options are disabled. Save checks the JSON body against an exact four-key shape and parses the
 * revision the client last saw. It then hands the change to GameProgressCollectionControl, which
 * may reject a stale revision. On success it returns the same view as Read, built from the
 * control's state, the configured host count and the collector's last cycle.
 */
using System.Text.Json;
using GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;
using Gizmo.Extensibility.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

[ModuleController]
[ApiController]
[ApiExplorerSettings(IgnoreApi = true)]
[Route("/api/fenmeno/game-progress/v1/collection")]
[Authorize(AuthenticationSchemes = "Basic", Roles = "operator", Policy = "access-web-api")]
public sealed class GameProgressCollectionController : ControllerBase
{
    private readonly GameProgressLabOptions options;
    private readonly GameProgressCollectionControl control;
    private readonly GameProgressCollector collector;
    public GameProgressCollectionController(GameProgressLabOptions options, GameProgressCollectionControl control, GameProgressCollector collector)
    {
        this.options = options;
        this.control = control;
        this.collector = collector;
    }

    [HttpGet]
    public IActionResult Read()
    {
        // Settings and revision change over time, so the reply must not be cached.
        Response.Headers.CacheControl = "no-store";
        return options.Enabled ? Ok(View()) : NotFound();
    }

    [HttpPut]
    [RequestSizeLimit(1024)]
    public async Task<IActionResult> Save([FromBody] JsonElement body, CancellationToken token = default)
    {
        Response.Headers.CacheControl = "no-store";
        if (!options.Enabled)
        {
            return NotFound();
        }
        // Ordinal sorting lets the key set be compared with the alphabetical schema array in one
        // step. An extra, missing or differently cased key fails the match, and so does a repeated
        // key: two enabled entries give five names, not four. Any of these returns 400.
        var names = body.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).ToArray();
        var schema = new[] { "enabled", "expectedRevision", "retainHistory", "schemaVersion" };
        // The checks run after the name check, so GetProperty cannot throw on a missing key; a
        // non-integer schemaVersion such as 1.5 fails TryGetInt32 and returns 400.
        if (!names.SequenceEqual(schema)
            || body.GetProperty("schemaVersion").ValueKind != JsonValueKind.Number || !body.GetProperty("schemaVersion").TryGetInt32(out var schemaVersion) || schemaVersion != 1
            || body.GetProperty("enabled").ValueKind != JsonValueKind.True && body.GetProperty("enabled").ValueKind != JsonValueKind.False
            || body.GetProperty("expectedRevision").ValueKind != JsonValueKind.String
            || body.GetProperty("retainHistory").ValueKind != JsonValueKind.True && body.GetProperty("retainHistory").ValueKind != JsonValueKind.False)
        {
            return BadRequest();
        }
        Guid revision;
        try
        {
            // Only the bare 32-digit form that the view gives is accepted, for example
            // "0f8fad5bd9cb469fa16570867728950e"; braces or hyphens give 400.
            revision = Guid.ParseExact(body.GetProperty("expectedRevision").GetString()!, "N");
        }
        catch (FormatException)
        {
            return BadRequest();
        }
        var enabled = body.GetProperty("enabled").GetBoolean();
        GameProgressCollectionState state;
        try
        {
            // The revision acts as an optimistic concurrency check. A mismatch raises
            // GameProgressSettingsConflictException and answers 409, while a cancelled request
            // answers 499.
            state = await control.ChangeAsync(enabled, revision, body.GetProperty("retainHistory").GetBoolean(), token);
        }
        catch (OperationCanceledException)
        {
            return StatusCode(StatusCodes.Status499ClientClosedRequest);
        }
        catch (GameProgressSettingsConflictException)
        {
            return Conflict();
        }
        return Ok(View());
    }

    private object View()
    {
        // State is read once into a local, so every field below comes from the same object.
        var state = control.State;
        // The enabled, canEdit, publicationRequired and readOnly flags are constants, since View
        // is only reached while the options are enabled; collection carries the actual on/off
        // setting.
        return new { enabled = true, canEdit = true, publicationRequired = true, readOnly = false, collection = state.Enabled, hostCount = options.Hosts.Count, inFlight = state.InFlight,
            cancelRequested = state.CancelRequested, revision = state.Revision, historyRetained = state.HistoryRetained, requiresRestart = state.RequiresRestart,
            lastCycle = collector.LastCycle };
    }
}
