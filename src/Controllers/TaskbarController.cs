/*
 * Serves the taskbar panel settings over HTTP. API-key endpoints read and save them through the
 * shared TaskbarSettingsStore and hand out a short-lived read token. An anonymous endpoint returns
 * the saved config only to callers that present that token in a header. A save passes the client's
 * revision to the store and, only on success, asks the deployment coordinator to reconcile. Store
 * failures map to 409, 400 or 503 responses.
 */
using System.Text.Json.Nodes;
using Gizmo.Extensibility.Abstractions;
using GizmoV3.Plugin.FenmeNo.Filters;
using GizmoV3.Plugin.FenmeNo.Helpers;
using GizmoV3.Plugin.FenmeNo.Services;
using GizmoV3.Plugin.FenmeNo.Services.TaskbarDeployment;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

[ModuleController]
[ApiController]
[Route("/api/fenmeno/taskbar")]
public sealed class TaskbarController(TaskbarSettingsStore store) : ControllerBase {
  private readonly TaskbarSettingsStore Store = store;

  /// <summary>Reads the saved panel settings for the Gizmo settings tab.</summary>
  [HttpGet]
  [ApiKeyAuth]
  public IActionResult Read()
  {
    // Set before the try so that error responses are not cached either.
    Response.Headers.CacheControl = "no-store";
    try
    {
      var snapshot = Store.Read();
      return Ok(new { status = "ok", config = snapshot.Config, revision = snapshot.Revision });
    }
    catch
    {
      return StatusCode(503, new { status = "error", message =
          "Настройки панели не удалось прочитать. Сохранённый файл оставлен без изменений." });
    }
  }

  /// <summary>Saves the panel settings against the expected revision and requests a reconcile.</summary>
  [HttpPost]
  [ApiKeyAuth]
  [RequestSizeLimit(140 * 1024)]
  public IActionResult Save([FromBody] JsonObject body, [FromServices] TaskbarDeploymentCoordinator coordinator)
  {
    Response.Headers.CacheControl = "no-store";
    try
    {
      // The body must hold exactly two members and config must be an object, so an extra member
      // such as {config:{}, revision:"a", x:1} (Count 3) is rejected.
      if (body.Count != 2 || body["config"] is not JsonObject config)
        return BadRequest(new { status = "error" });
      // A missing or null revision passes null to the store. A non-string revision makes GetValue
      // throw, which the filter below turns into a 400.
      var saved = Store.Save(config, body["revision"]?.GetValue<string>());
      // Runs only after Store.Save returned, so a conflicting or invalid save never triggers a
      // reconcile.
      coordinator.RequestReconcile(null);
      return Ok(new { status = "ok", config = saved.Config, revision = saved.Revision });
    }
    catch (TaskbarSettingsStore.ConflictException)
    {
      return Conflict(new { status = "error", error = "taskbar_settings_conflict",
        message = "Настройки уже изменены. Обновите их перед сохранением." });
    }
    catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or FormatException
        or ArgumentException or NullReferenceException or System.Text.Json.JsonException)
    {
      return BadRequest(new { status = "error", message =
          "Проверьте параметры панели задач." });
    }
    catch
    {
      return StatusCode(503, new { status = "error", message = "Настройки панели не сохранены." });
    }
  }

  /// <summary>Returns the current read token for computer-setup pages.</summary>
  [HttpPost("sync-config")]
  [ApiKeyAuth]
  public IActionResult SyncConfig()
  {
    Response.Headers.CacheControl = "no-store";
    try
    {
      // The 60-second lifetime is only reported to the caller here and is not enforced in this
      // method.
      return Ok(new { status = "ok", token = Store.ReadToken(), ttlSeconds = 60 });
    }
    catch
    {
      return StatusCode(503, new { status = "error" });
    }
  }

  /// <summary>Returns the saved configuration for computer-setup pages that present the read token.</summary>
  [HttpGet("defaults")]
  [AllowAnonymous]
  public IActionResult Defaults()
  {
    Response.Headers.CacheControl = "no-store";
    try
    {
      // A request without the header passes an empty string to AuthorizeRead.
      if (!Store.AuthorizeRead(Request.Headers["X-FenmeNo-Taskbar-Token"].ToString()))
        return Unauthorized();
      return Ok(Store.Read().Config);
    }
    catch
    {
      // Any store failure, including during authorization, yields a bare 503 with no body.
      return StatusCode(503);
    }
  }
}
