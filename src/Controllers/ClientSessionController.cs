/*
 * Issues a short-lived signed state that a logged-in player can hand to the FenmeNo renderer.
 * Session reads the user ID from the token claims, loads the member and their latest session that
 * has not ended, and builds a JSON payload with identity, host, branch and timestamps. It then
 * asks each webhook module in turn to sign that payload, and the first module that succeeds
 * supplies the response. WhoAmI just echoes the caller's identity and claims.
 */
using System.Security.Claims;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using GizmoV3.Plugin.FenmeNo.Webhook;
using Gizmo.Extensibility.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

/// <summary>
/// Session "passport" for the FenmeNo site renderer: builds the signed state the
/// renderer cannot build itself, because it holds no key of this server.
///
/// POST /api/fenmeno/client/session — a logged-in player asks for
/// {user, host, branch, expires} to be signed with the webhook key.
/// </summary>
[ModuleController]
[ApiController]
[Route("/api/fenmeno/client")]
public class ClientSessionController : ControllerBase
{
    /// <summary>Lifetime of a signed state, in seconds.</summary>
    private const int TtlSeconds = 60;

    [HttpPost("session")]
    [Authorize(AuthenticationSchemes = "Basic,Bearer", Roles = "user,guest")]
    public async Task<IActionResult> Session(
        [FromServices] IGizmoDbContextProviderConcrete provider,
        [FromServices] ILogger<ClientSessionController> logger,
        CancellationToken cancellationToken)
    {
        // The "nameid" claim is checked first, falling back to the standard NameIdentifier claim;
        // a missing or non-numeric value fails TryParse and yields 401.
        var userIdClaim = User.FindFirstValue("nameid")
                          ?? User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (!int.TryParse(userIdClaim, out var userId))
        {
            return Unauthorized(new { error = "no_user", message = "Токен не содержит пользователя." });
        }

        // Sign with the same key the webhooks use.
        var modules = WebhookModule.Instances;
        // With no webhook modules there is no key to sign with, so this returns 503 before any
        // database work.
        if (modules.Count == 0)
        {
            return StatusCode(503, new
            {
                error = "not_configured",
                message = "Связь с FenmeNo на этом сервере не настроена.",
            });
        }

        using var db = provider.GetDbNonProxyContext();
        // Tracking is turned off because every query below only reads projections.
        db.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;

        // User identity carried in the signed state.
        var user = await db.UsersMember
            .Where(u => u.Id == userId)
            .Select(u => new { u.Username, u.IsDeleted, u.IsDisabled, u.Guid })
            .FirstOrDefaultAsync(cancellationToken);
        // A deleted or disabled account is refused exactly like a missing one.
        if (user is null || user.IsDeleted || user.IsDisabled)
        {
            return Unauthorized(new { error = "no_user", message = "Учётная запись недоступна." });
        }
        // A null username becomes an empty string, so the payload always carries a string here.
        var username = user.Username ?? string.Empty;

        // The open session decides host and branch. Only an active session
        // contributes the usage details.
        var session = await db.Sessions
            .Where(s => s.UserId == userId && s.State != GizmoDALModelTypes.SessionTypes.UserSessionState.Ended)
            .OrderByDescending(s => s.Id)
            .Select(s => new { s.Id, s.HostId, s.BranchId, s.State })
            .FirstOrDefaultAsync(cancellationToken);

        // With no open session, host and branch stay null in the payload.
        int? hostId = session?.HostId;
        int? branchId = session?.BranchId;
        int? sessionIdForUsageSlider = null;
        // csc stays 0 unless the session is active; it then takes the host's group ID, which is 0
        // when the host has no group or its row is absent.
        var csc = 0;

        if (session is { State: GizmoDALModelTypes.SessionTypes.UserSessionState.Active })
        {
            sessionIdForUsageSlider = session.Id;
            // hostGroupId: the host row stores its group ID as host.HostGroupId directly.
            var hostGroup = await db.Set<Host>()
                .Where(h => h.Id == session.HostId)
                .Select(h => h.HostGroupId ?? 0)
                .FirstOrDefaultAsync(cancellationToken);
            csc = hostGroup;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // ExpiresAt is Iat plus 60, so an Iat of 1000 gives 1060. UsageSlider is filled only for
        // an active session whose user has a non-empty Guid, otherwise null.
        var payload = new
        {
            SchemaVersion = 1,
            UserId = userId,
            Username = username,
            HostId = hostId,
            BranchId = branchId,
            Iat = now,
            ExpiresAt = now + TtlSeconds,
            UsageSlider = sessionIdForUsageSlider is not null && user.Guid != Guid.Empty
                ? new
                {
                    SchemaVersion = 1,
                    SessionId = sessionIdForUsageSlider.Value,
                    UserGuid = user.Guid,
                    Csc = csc,
                }
                : null,
        };

        // The payload is serialized once, and the same string is both signed and returned as
        // state, so the signature covers exactly these characters.
        var raw = JsonSerializer.Serialize(payload);
        // iat is the decimal Unix time, passed to TrySign and echoed back with the signature.
        var iat = now.ToString();

        foreach (var module in modules)
        {
            // A module that cannot sign is skipped, and the next one is tried.
            if (!module.TrySign(iat, raw, out var keyId, out var sig)) continue;

            logger.LogDebug(
                "FenmeNo: поручительство за игрока {UserId} (хост {HostId})",
                userId, hostId);
            return Ok(new
            {
                kid = keyId,
                iat,
                state = raw,
                sig,
            });
        }

        // Reached only when every module declined to sign.
        return StatusCode(503, new
        {
            error = "not_configured",
            message = "Ключ FenmeNo на этом сервере не задан — поручиться за игрока нечем.",
        });
    }

    /// <summary>
    /// Returns the name, the authentication flag and every claim as type/value pairs.
    /// </summary>
    [HttpGet("whoami")]
    [Authorize(AuthenticationSchemes = "Basic,Bearer", Roles = "user,guest")]
    public IActionResult WhoAmI() => Ok(new
    {
        User.Identity?.Name,
        IsAuthenticated = User.Identity?.IsAuthenticated ?? false,
        Claims = User.Claims.Select(c => new { c.Type, c.Value }),
    });
}
