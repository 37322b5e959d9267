/*
 * Reads and saves taskbar deployment settings per branch, alongside the hosts the coordinator
 * reports for that branch. Both actions reject a branchId of zero or less before touching the
 * store. A read filters the stored deployment through the currently visible host ids. A save
 * validates the config, requires every configured host id to belong to the branch, saves against
 * the client's revision, requests a reconcile and returns a freshly fetched host list.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Gizmo.Extensibility.Abstractions;
using GizmoV3.Plugin.FenmeNo.Filters;
using GizmoV3.Plugin.FenmeNo.Services;
using GizmoV3.Plugin.FenmeNo.Services.TaskbarDeployment;
using Microsoft.AspNetCore.Mvc;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

/// <summary>Branch-scoped taskbar deployment settings and the hosts they target.</summary>
[ModuleController]
[ApiController]
[Route("/api/fenmeno/taskbar/deployment")]
[ApiKeyAuth]
public sealed class TaskbarDeploymentController(
    TaskbarDeploymentStore store, TaskbarDeploymentCoordinator coordinator) : ControllerBase
{
  [HttpGet]
  public async Task<IActionResult> Read([FromQuery] int branchId, CancellationToken token)
  {
    Response.Headers.CacheControl = "no-store";
    if (branchId <= 0)
    {
      return BadRequest(new { status = "error", error = "taskbar_deployment_invalid_branch" });
    }
    try
    {
      var hosts = await coordinator.HostsAsync(branchId, token);
      // Pairs the stored deployment with the ids of the hosts just fetched, so the response
      // reflects the branch's current host list.
      var deployment = TaskbarDeploymentStore.ForVisibleHosts(store.Read(branchId),
          hosts.Select(host => host.HostId));
      return Ok(new { status = "ok", config = deployment.Config, revision = deployment.Revision, hosts });
    }
    catch
    {
      return StatusCode(503, new { status = "error", error = "taskbar_deployment_unavailable" });
    }
  }

  [HttpPost]
  [RequestSizeLimit(32 * 1024)]
  public async Task<IActionResult> Save(
      [FromQuery] int branchId, [FromBody] JsonObject body, CancellationToken token)
  {
    Response.Headers.CacheControl = "no-store";
    if (branchId <= 0)
    {
      return BadRequest(new { status = "error", error = "taskbar_deployment_invalid_branch" });
    }
    try
    {
      // Unlike the panel save, the revision here is mandatory and must be a string.
      if (body.Count != 2 || body["config"] is not JsonObject value
          || body["revision"]?.GetValue<string>() is not string revision)
      {
        return BadRequest(new { status = "error" });
      }
      // Validate runs before any host lookup, so a malformed config fails fast and lands in the
      // 400 filter.
      var config = TaskbarDeploymentStore.Validate(value);
      var hosts = await coordinator.HostsAsync(branchId, token);
      // Any configured id missing from the branch's hosts rejects the save: HostIds [3, 7] against
      // hosts [3, 5] leaves 7, giving a 400.
      if (config.HostIds.Except(hosts.Select(host => host.HostId)).Any())
      {
        return BadRequest(new { status = "error", error = "taskbar_deployment_invalid_hosts" });
      }
      // The raw JSON object is stored, not the validated result.
      var saved = store.Save(branchId, value, revision);
      coordinator.RequestReconcile(null);
      // Hosts are fetched again after saving rather than reusing the earlier list.
      return Ok(new { status = "ok", config = saved.Config, revision = saved.Revision,
        hosts = await coordinator.HostsAsync(branchId, token) });
    }
    catch (TaskbarDeploymentStore.ConflictException)
    {
      return Conflict(new { status = "error", error = "taskbar_deployment_conflict" });
    }
    catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or FormatException
        or ArgumentException or NullReferenceException or JsonException)
    {
      return BadRequest(new { status = "error", error = "taskbar_deployment_invalid_config" });
    }
    catch
    {
      // Coordinator failures and cancellation also end here as a 503.
      return StatusCode(503, new { status = "error", error = "taskbar_deployment_unavailable" });
    }
  }
}
