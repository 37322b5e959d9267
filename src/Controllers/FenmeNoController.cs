using GizmoV3.Plugin.FenmeNo.Filters;
using GizmoV3.Plugin.FenmeNo.Services;
using Gizmo.DAL.Contexts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

[Gizmo.Extensibility.Abstractions.ModuleController]
[ApiController]
[Route("/api/fenmeno")]
public class FenmeNoController : Microsoft.AspNetCore.Mvc.ControllerBase {
	private readonly IGizmoDbContextProviderConcrete _dbContextProvider;

	private readonly PluginState _state;

	public FenmeNoController(IGizmoDbContextProviderConcrete dbContextProvider, PluginState state) {
		_dbContextProvider = dbContextProvider;
		_state = state;
	}

	[HttpGet("manifest")]
	public IActionResult Manifest() {
		return Ok(new{name="GizmoV3.Plugin.FenmeNo",version=PluginManifest.Version,capabilities=PluginManifest.Capabilities,startedAt=_state.StartedAt});
	}

	[HttpGet("network/address-proof")]
	[AllowAnonymous]
	public IActionResult AddressProof([FromQuery] string keyId, [FromQuery] string nonce) {
		// Proofs are per-nonce, so responses must not be cached by clients or intermediaries.
		Response.Headers.CacheControl="no-store";
		// keyId must be exactly 15 lowercase ASCII letters or digits and nonce exactly 64
		// lowercase hex characters; anything else is rejected before any webhook sees it.
		if(keyId==null||keyId.Length!=15||!keyId.All(c=>char.IsAsciiLetterLower(c)||char.IsAsciiDigit(c))||nonce==null||nonce.Length!=64||!nonce.All(char.IsAsciiHexDigitLower))return BadRequest(new{status="error"});
		// The first webhook instance that returns a non-null proof answers; when none does, the
		// response is 404.
		foreach(var m in Webhook.WebhookModule.Instances){
			var p=m.AddressProof(keyId,nonce);
			if(p!=null)return Ok(new{keyId,nonce,proof=p});
		}
		return NotFound(new{status="error"});
	}

	[HttpGet("health")]
	public IActionResult Ping() {
		return Ok(new{status="ok",message="Hello from FenmeNo plugin!",serverTime=DateTimeOffset.UtcNow,startedAt=_state.StartedAt,requests=_state.CountRequest()});
	}

	[HttpGet("whoami")]
	[Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes="Basic",Policy="access-web-api")]
	public IActionResult WhoAmI() {
		return Ok(new{user=User.Identity?.Name,authenticated=User.Identity?.IsAuthenticated??false,claims=User.Claims.Select(c=>new{c.Type,c.Value})});
	}

	[HttpGet("stats")]
	[Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes="Basic",Policy="access-web-api")]
	public IActionResult Stats() {
		// The context is disposed right after the three counts; each count is a separate query.
		using(var ctx=_dbContextProvider.GetDbNonProxyContext())
			return Ok(new{users=ctx.Users.Count(),hosts=ctx.Hosts.Count(),userGroups=ctx.UserGroups.Count()});
	}

	[HttpGet("secret")]
	[ApiKeyAuth]
	public IActionResult Secret() {
		return Ok(new{status="ok",message="Ключ принят",keyLength=ApiKeyService.GetOrCreate().Length});
	}

	[HttpPost("restart")]
	[Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes="Basic",Policy="access-web-api")]
	public IActionResult Restart([FromServices] Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime, [FromServices] Microsoft.Extensions.Logging.ILogger<FenmeNoController> logger, [FromQuery] string confirm=null) {
		// Any casing of "yes" confirms; anything else, including a missing parameter, returns 400
		// without stopping.
		if(!string.Equals(confirm,"yes",StringComparison.OrdinalIgnoreCase))
			return BadRequest(new{status="error",message="Требуется подтверждение: ?confirm=yes. Сервер остановится и поднимется супервизором."});
		logger.LogWarning("FenmeNo: запрошен перезапуск сервера оператором {Operator}",User.Identity?.Name??"?");
		// Stopping is delayed 2 seconds on a background task so the 202 response can reach the
		// caller first; the result is discarded on purpose.
		_=Task.Run(async()=>{await Task.Delay(TimeSpan.FromSeconds(2));lifetime.StopApplication();});
		return Accepted(new{status="ok",message="Сервер остановится через 2 секунды и будет поднят супервизором"});
	}

	[HttpGet("webhook/status")]
	[Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes="Basic",Policy="access-web-api")]
	public IActionResult WebhookStatus() {
		return Ok(new{active=Webhook.WebhookModule.Instances.Count,hooks=Webhook.WebhookModule.Instances.Select(i=>i.StatusSnapshot())});
	}

	[HttpPost("webhook/test")]
	[Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes="Basic",Policy="access-web-api")]
	public IActionResult WebhookTest([FromQuery] string note=null, [FromQuery] string mode=null, [FromQuery] string publicId=null) {
		var hooks=Webhook.WebhookModule.Instances;
		if(hooks.Count==0)return NotFound(new{status="error",message="Ни один вебхук не настроен"});
		if(mode=="settings"){
			// Settings probes need a 1–80 character non-blank note and a GUID; it is compared in
			// Guid.ToString's lowercase "D" form against PublicId.
			if(string.IsNullOrWhiteSpace(note)||note.Length>80||!Guid.TryParse(publicId,out var id))return BadRequest(new{status="error",message="Invalid Settings test"});
			var h=hooks.FirstOrDefault(h=>h.PublicId==id.ToString());
			if(h==null)return NotFound(new{status="error",message="Вебхук не запущен"});
			// A false return means a probe is already running on that hook, reported as 409.
			return h.StartSettingsProbe(note)?Ok(new{status="ok",sent=1}):Conflict(new{status="error",error="test_in_progress"});
		}
		// Without settings mode, every instance gets a test event and the count sent equals the
		// number of instances.
		foreach(var h in hooks)h.EnqueueTestEvent(note??"проверка связи");
		return Ok(new{status="ok",sent=hooks.Count});
	}
}
