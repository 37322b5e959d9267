/*
 * Lets operators read and change whether host metrics are collected, and read or save the server's
 * temperature limits. GET returns either the temperature limits or a status that merges the
 * collection control's state with the safety state. PUT accepts one of two request shapes: a
 * temperature-limit update, or an enabled flag. Turning collection on is refused unless the safety
 * state is available and has at least one configured host.
 */
using GizmoV3.Plugin.FenmeNo.Services;
using System.Security.Claims;
using System.Text.Json.Serialization;
using Gizmo.Extensibility.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

[ModuleController]
[ApiController]
[Route("/api/fenmeno/hosts/metrics/v1/collection")]
[Authorize(
    AuthenticationSchemes = "Basic",
    Roles = "operator",
    Policy = "access-web-api")]
public sealed class HostMetricsCollectionController(
    HostMetricsCollectionControl collection,
    HostMetricsSafetyState safety,
    HostTemperatureSettings? temperatures = null) : ControllerBase
{
    /// <summary>
    /// Only view=temperature selects the limits. Any other value, or no value, returns the
    /// collection status. The 503 covers the case where the optional settings service was not
    /// injected.
    /// </summary>
    [HttpGet]
    public IActionResult Get([FromQuery] string? view = null)
        => view == "temperature"
            ? temperatures is null ? StatusCode(503, new { error = "settings_unavailable" }) : Ok(new { success = true, scope = "server", limits = temperatures.Current })
            : Ok(Status());

    /// <summary>
    /// In reason, availability is checked first, so an unavailable state with zero hosts reports
    /// safety_state_unavailable. Reason is null only when enabling is allowed.
    /// </summary>
    private object Status()
    {
        var state = collection.State;
        var safetyState = safety.State;
        return new
        {
            state.Enabled,
            state.UpdatedAt,
            inFlight = state.InFlight,
            state.CancelRequested,
            state.RequiresRestart,
            state.HistoryRetained,
            available = safetyState.Available,
            configuredHosts = safetyState.ConfiguredHosts,
            revision = safetyState.Revision,
            quarantinedHosts = safetyState.Hosts.Count(h => h.Quarantined),
            reason = !safetyState.Available ? "safety_state_unavailable" : safetyState.ConfiguredHosts == 0 ? "host_scope_required" : null
        };
    }

    [HttpPut]
    public async Task<IActionResult> Put([FromBody] HostMetricsCollectionRequest request, CancellationToken cancellationToken = default)
    {
        if (request.TemperatureLimits is not null)
        {
            // Sending Enabled together with TemperatureLimits is rejected, so one request never
            // changes both settings.
            if (request.Enabled.HasValue || !HostTemperatureLimits.Valid(request.TemperatureLimits))
                return BadRequest(new { error = "invalid_temperature_limits" });
            if (temperatures is null)
                return StatusCode(503, new { error = "settings_unavailable" });
            try
            {
                var limits = await temperatures.SaveAsync(request.TemperatureLimits, cancellationToken);
                return Ok(new { success = true, scope = "server", limits });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return StatusCode(503, new { error = "settings_unavailable" });
            }
        }
        bool enabled;
        // A body without enabled, such as {}, ends here with 400.
        if (request.Enabled.HasValue) enabled = request.Enabled.Value;
        else return BadRequest(new { error = "invalid_collection_settings", message = "Параметр enabled должен быть логическим значением." });
        // Disabling skips this check, so collection can always be turned off.
        if (enabled && (!safety.State.Available || safety.State.ConfiguredHosts == 0))
            return Conflict(new { error = "host_scope_required", message = "Сначала явно выберите компьютеры и профили сбора метрик." });
        try
        {
            // The condition is passed as a lambda, so it reads safety.State whenever it is invoked
            // rather than reusing the values from the check above.
            await collection.SetEnabledAsync(enabled, () => safety.State.Available && safety.State.ConfiguredHosts > 0, cancellationToken);
            return Ok(Status());
        }
        catch (HostMetricsControlConflictException ex) { return Conflict(new { error = ex.Error, message = "Сначала явно выберите компьютеры и профили сбора метрик." }); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return StatusCode(503, new { error = "settings_unavailable", message = "Не удалось сохранить настройку сбора метрик." }); }
    }
}
/// <summary>
/// Unknown JSON properties make deserialization fail, so misspelled fields are rejected instead of
/// ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class HostMetricsCollectionRequest { public bool? Enabled { get; set; } public HostTemperatureLimits? TemperatureLimits { get; set; } }
