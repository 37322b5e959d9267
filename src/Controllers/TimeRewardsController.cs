/*
 * Exposes an operator-only POST that grants time to a user and a GET that reports a grant's
 * status, both delegating to TimeGrantService and returning its receipt as JSON. Both endpoints
 * refuse with 503 when NativeTimeGrantCompatibility.Supported is false, before the service is
 * called. TimeGrantException from the service becomes a JSON error carrying the exception's code,
 * HTTP status and knownNoEffect flag.
 */
using System.Text.Json;
using Gizmo.Extensibility.Abstractions;
using Gizmo.Server.Web;
using GizmoV3.Plugin.FenmeNo.Rewards;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

[ModuleController]
[ApiController]
[Route("/api/fenmeno/rewards")]
[Authorize(AuthenticationSchemes="Basic,Bearer", Roles="operator", Policy="access-web-api")]
[GizmoPolicyAuthorize(Gizmo.Server.Security.GizmoPolicies.GivePresentUsers)]
[GizmoPolicyAuthorize(Gizmo.Server.Security.GizmoPolicies.CashIn)]
public sealed class TimeRewardsController(TimeGrantService grants) : ControllerBase
{
    /// <summary>
    /// Web defaults give camelCase property names. This one static instance is shared by every
    /// response, so all replies use the same casing.
    /// </summary>
    static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);

    [HttpPost("time")]
    [RequestSizeLimit(4096)]
    public async Task<IActionResult> Time([FromBody]TimeGrantRequest request, CancellationToken cancellationToken)
    {
        // A null body and an IsValid of false both fail this check, so either gets a 400 whose
        // body sets knownNoEffect to true.
        if(request?.IsValid!=true)
            return new JsonResult(new { result="error", error="TIME_GRANT_INVALID_REQUEST", knownNoEffect=true },Json){StatusCode=400};
        if(!NativeTimeGrantCompatibility.Supported)
            return new JsonResult(new { result="error", error="TIME_GRANT_UPGRADE_REQUIRED", knownNoEffect=true },Json){StatusCode=503};
        try
        {
            var receipt=await grants.GrantAsync(request,cancellationToken);
            return new JsonResult(receipt,Json);
        }
        catch(TimeGrantException ex){return Failure(ex);}
    }

    /// <summary>
    /// Compatibility is checked before the try block. Its error goes through Failure, so the JSON
    /// shape matches the service's own errors.
    /// </summary>
    [HttpGet("time/{grantId}")]
    public async Task<IActionResult> Status([FromRoute]string grantId,[FromQuery]int userId,[FromQuery]int branchId,[FromQuery]int minutes,CancellationToken cancellationToken)
    {
        if(!NativeTimeGrantCompatibility.Supported)
            return Failure(new TimeGrantException("TIME_GRANT_UPGRADE_REQUIRED",503,true));
        try
        {
            // The status lookup is built from the route id plus userId, branchId and minutes from
            // the query, so a caller must repeat the grant's original values. Missing query values
            // bind as 0.
            var receipt=await grants.StatusAsync(new TimeGrantRequest(grantId,userId,branchId,minutes),cancellationToken);
            return new JsonResult(receipt,Json);
        }
        catch(TimeGrantException ex){return Failure(ex);}
    }

    /// <summary>
    /// The status code comes from the exception, so the service decides between codes such as 400,
    /// 409 or 503.
    /// </summary>
    private static JsonResult Failure(TimeGrantException error)=>new(new { result="error", error=error.Code, knownNoEffect=error.KnownNoEffect },Json){StatusCode=error.StatusCode};
}
