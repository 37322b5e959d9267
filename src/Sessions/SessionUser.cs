using System.Security.Claims;

namespace GizmoV3.Plugin.FenmeNo.Sessions;

/// <summary>
/// The member a client credential speaks for: the short "nameid" claim first, then the standard
/// name identifier. A missing, non-numeric, zero or negative id gives null.
/// </summary>
public static class SessionUser
{
    public static int? Id(ClaimsPrincipal user)
        => int.TryParse(user.FindFirstValue("nameid") ?? user.FindFirstValue(ClaimTypes.NameIdentifier), out var id) && id > 0 ? id : null;
}
