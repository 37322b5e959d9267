using System.Security.Claims;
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
