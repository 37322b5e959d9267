using System.Security.Cryptography;
using System.Text;
using GizmoV3.Plugin.FenmeNo.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace GizmoV3.Plugin.FenmeNo.Filters;

/// <summary>
/// Lets a request through only when its X-FenmeNo-Api-Key header holds the plug-in's API key.
/// It runs as an authorization filter, so a refused request never has its body bound.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class ApiKeyAuthAttribute : Attribute, IAuthorizationFilter
{
    public const string HeaderName = "X-FenmeNo-Api-Key";

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        string key;
        try { key = ApiKeyService.GetOrCreate(); }
        catch (Exception)
        {
            context.HttpContext.Response.Headers.CacheControl = "no-store";
            context.Result = new ObjectResult(new { status = "error" }) { StatusCode = 503 };
            return;
        }
        var presented = context.HttpContext.Request.Headers[HeaderName].ToString();
        // Both sides are compared as UTF-8 bytes in fixed time; a length mismatch fails too.
        if (presented.Length > 0 &&
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presented), Encoding.UTF8.GetBytes(key)))
            return;
        context.HttpContext.Response.Headers.CacheControl = "no-store";
        context.Result = new UnauthorizedObjectResult(new { status = "error", error = "api_key_invalid" });
    }
}
