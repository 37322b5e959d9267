using FenmeNo.ModuleUpdater;
using Gizmo.Extensibility.Abstractions;
using GizmoV3.Plugin.FenmeNo.Services.ModuleUpdate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

/// <summary>
/// Operator side of the plug-in's self-update: the enrollment and the current request, a new
/// request to the enrolled helper, and the Docker host's setup files.
/// </summary>
[ModuleController]
[ApiController]
[Route("/api/fenmeno/module-update")]
[Authorize(AuthenticationSchemes="Basic", Roles="operator", Policy="access-web-api")]
public sealed class ModuleUpdateController(ModuleUpdateBridge bridge) : ControllerBase
{
    public sealed record UpdateRequest(string? Version, string? Sha256);

    /// <summary>
    /// The enrollment shows only its id, platform and helper version; the secret stays on disk.
    /// </summary>
    [HttpGet]
    public IActionResult Status()
    {
        var enrollment = bridge.Enrollment();
        return Ok(new
        {
            status = "ok",
            state = enrollment is null ? "not_enrolled" : "enrolled",
            enrollment = enrollment is null ? null : new { enrollment.Id, enrollment.Platform, enrollment.HelperVersion },
            current = bridge.Current
        });
    }

    [HttpPost]
    [RequestSizeLimit(4096)]
    public async Task<IActionResult> Create([FromBody] UpdateRequest body, CancellationToken cancellationToken)
    {
        try
        {
            var requested = await bridge.RequestAsync(body.Version!, body.Sha256!, cancellationToken);
            return StatusCode(202, new { status = "ok", current = requested });
        }
        catch (ModuleUpdateException error)
        {
            int code = error.Code switch
            {
                "UPDATE_VERSION_INVALID" or "UPDATE_REQUEST_INVALID" => 400,
                "UPDATE_NOT_NEWER" or "UPDATE_BUSY" => 409,
                "UPDATE_NOT_ENROLLED" => 503,
                _ => 500
            };
            return StatusCode(code, new { status = "error", error = error.Code });
        }
    }

    [HttpGet("docker-setup")]
    public IActionResult DockerSetup() => File(bridge.DockerSetup(), "application/zip", "fenmeno-module-update-docker.zip");
}
