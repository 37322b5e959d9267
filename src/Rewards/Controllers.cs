using System.Security.Claims;
using System.Text.Json;
using Gizmo.Extensibility.Abstractions;
using Gizmo.Server.Web;
using GizmoV3.Plugin.FenmeNo.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Gizmo.Web.Api.Models;
using GizmoV3.Plugin.FenmeNo.Sessions;

namespace GizmoV3.Plugin.FenmeNo.Rewards;

/// <summary>
/// Receipt stays null until the grant yields one.
/// </summary>
public sealed record ProductGrantJournal(ProductGrantRequest Request, string PayloadHash, string Marker, ProductGrantScope Scope, string Phase, DateTimeOffset CreatedAt, ProductGrantReceipt? Receipt = null);
/// <summary>
/// Defaults to HTTP 409 Conflict; KnownNoEffect marks failures where the grant is known not to have
/// been applied, and the exception message equals Code.
/// </summary>
public sealed class ProductGrantException(string code, int statusCode = StatusCodes.Status409Conflict, bool knownNoEffect = false) : Exception(code)
{
    public string Code { get; } = code;
    public int StatusCode { get; } = statusCode;
    public bool KnownNoEffect { get; } = knownNoEffect;
}

/// <summary>
/// Product grants and their status, beside the time grants and under the same operator rights and
/// error shape.
/// </summary>
[ModuleController]
[ApiController]
[Route("/api/fenmeno/rewards")]
[Authorize(AuthenticationSchemes="Basic,Bearer", Roles="operator", Policy="access-web-api")]
[GizmoPolicyAuthorize(Gizmo.Server.Security.GizmoPolicies.GivePresentUsers)]
[GizmoPolicyAuthorize(Gizmo.Server.Security.GizmoPolicies.CashIn)]
public sealed class ProductRewardsController(ProductGrantService grants) : ControllerBase
{
    static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);

    [HttpPost("products")]
    [RequestSizeLimit(4096)]
    public async Task<IActionResult> Product([FromBody]ProductGrantRequest request, CancellationToken cancellationToken)
    {
        if(request?.IsValid!=true)
            return Failure(new ProductGrantException("PRODUCT_GRANT_INVALID_REQUEST",400,true));
        if(!NativeTimeGrantCompatibility.Supported)
            return Failure(new ProductGrantException("PRODUCT_GRANT_UPGRADE_REQUIRED",503,true));
        try { return new JsonResult(await grants.GrantAsync(request,cancellationToken),Json); }
        catch(ProductGrantException ex){return Failure(ex);}
    }

    /// <summary>
    /// As for time, status rebuilds the request from route and query, so the caller repeats the
    /// original user, branch, product and quantity.
    /// </summary>
    [HttpGet("products/{grantId}")]
    public async Task<IActionResult> Status([FromRoute]string grantId,[FromQuery]int userId,[FromQuery]int branchId,[FromQuery]int productId,[FromQuery]int quantity=1,CancellationToken cancellationToken=default)
    {
        if(!NativeTimeGrantCompatibility.Supported)
            return Failure(new ProductGrantException("PRODUCT_GRANT_UPGRADE_REQUIRED",503,true));
        try { return new JsonResult(await grants.StatusAsync(new ProductGrantRequest(grantId,userId,branchId,productId,quantity),cancellationToken),Json); }
        catch(ProductGrantException ex){return Failure(ex);}
    }

    private static JsonResult Failure(ProductGrantException error)=>new(new { result="error", error=error.Code, knownNoEffect=error.KnownNoEffect },Json){StatusCode=error.StatusCode};
}

/// <summary>
/// Price previews answer in the grants' error shape; a preview never has an effect, so no
/// knownNoEffect is sent. 400: bad query; 409: no price scope (user unavailable, or not exactly one
/// active session where one is needed); 429 with Retry-After: quote budget or concurrency spent;
/// 502: the host's cart gave an unconfirmed price.
/// </summary>
static class PriceReplies
{
    static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);

    public static JsonResult Ok(object value)=>new(value,Json);

    public static JsonResult Error(string code,int status)=>new(new { result="error", error=code },Json){StatusCode=status};

    public static async Task<IActionResult> RunAsync(HttpResponse response,string prefix,Func<Task<object>> quote)
    {
        response.Headers.CacheControl="private, no-store";
        try { return Ok(await quote()); }
        catch(CatalogPriceBusyException) { response.Headers.RetryAfter="2"; return Error(prefix+"_BUSY",429); }
        catch(InvalidDataException) { return Error(prefix+"_NATIVE_INVALID",502); }
    }
}

/// <summary>
/// A player's own catalog prices: the user comes from the credential, never from the query, and
/// the scope is the user's one active session.
/// </summary>
[ModuleController]
[ApiController]
[Route("/api/fenmeno/client/catalog/prices")]
[Authorize(AuthenticationSchemes="Basic,Bearer", Roles="user,guest")]
public sealed class ClientCatalogPricesController(ClientCatalogPrices prices, ICatalogPriceNative native) : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> Get([FromQuery]string? ids, CancellationToken cancellationToken)
    {
        if(!ClientCatalogPrices.TryIds(ids,out var list))
            return PriceReplies.Error("CATALOG_PRICES_INVALID_REQUEST",400);
        var scope=SessionUser.Id(User) is int userId ? await native.ReadScopeAsync(userId,list,cancellationToken) : null;
        if(scope is null)
            return PriceReplies.Error("CATALOG_PRICES_SCOPE_UNAVAILABLE",409);
        return await PriceReplies.RunAsync(Response,"CATALOG_PRICES",async()=>await prices.GetAsync(scope,list,native,cancellationToken));
    }
}

/// <summary>
/// Staff view of a member's prices in a branch, with or without a session there.
/// </summary>
[ModuleController]
[ApiController]
[Route("/api/fenmeno/portal/catalog/prices")]
[Authorize(AuthenticationSchemes="Basic,Bearer", Roles="operator", Policy="access-web-api")]
public sealed class PortalCatalogPricesController(PortalCatalogPrices prices, IPortalPriceNative native) : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> Get([FromQuery]int userId,[FromQuery]int branchId,[FromQuery]string? ids, CancellationToken cancellationToken)
    {
        if(userId<=0||branchId<=0||!ClientCatalogPrices.TryIds(ids,out var list))
            return PriceReplies.Error("PORTAL_PRICES_INVALID_REQUEST",400);
        var scope=await native.ReadScopeAsync(userId,branchId,list,cancellationToken);
        if(scope is null)
            return PriceReplies.Error("PORTAL_PRICES_SCOPE_UNAVAILABLE",409);
        return await PriceReplies.RunAsync(Response,"PORTAL_PRICES",async()=>await prices.GetAsync(scope,list,native,cancellationToken));
    }
}
