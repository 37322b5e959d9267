/*
 * Lets operators read and replace server-side host temperature limits. Both responses report the
 * limits with configured set to true and source set to server.
 */
using Gizmo.Extensibility.Abstractions;
using GizmoV3.Plugin.FenmeNo.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

[ModuleController]
[ApiController]
[Route("/api/fenmeno/hosts/metrics/v1/temperature")]
[Authorize(AuthenticationSchemes = "Basic", Roles = "operator", Policy = "access-web-api")]
public sealed class HostTemperatureSettingsController(HostTemperatureSettings settings) : ControllerBase
{
    [HttpGet]
    public IActionResult Get() => Ok(new { configured = true, source = "server", limits = settings.Current });

    [HttpPut]
    public async Task<IActionResult> Put([FromBody] HostTemperatureLimits limits, CancellationToken cancellationToken)
    {
        // Invalid limits are rejected before SaveAsync is called, so nothing is stored.
        if (!HostTemperatureLimits.Valid(limits))
            return BadRequest(new { error = "invalid_temperature_limits" });
        try
        {
            var saved = await settings.SaveAsync(limits, cancellationToken);
            // The response carries the value returned by SaveAsync rather than the request body.
            return Ok(new { configured = true, source = "server", limits = saved });
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return StatusCode(503, new { error = "settings_unavailable" });
        }
    }
}
