// The host's own user lookup, GET /api/v3/users/{id}, for operators; the answer is wrapped the
// way the host's web API wraps its results.
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace Server;

public static class UsersApi
{
    public static void MapUsersApi(this WebApplication app)
        => app.MapGet("/api/v3/users/{id:int}", async (int id, IGizmoDbContextProviderConcrete provider, CancellationToken token) =>
        {
            using var db = provider.GetDbNonProxyContext();
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id, token);
            if (user is null)
                return Results.NotFound(new { result = (object?)null, httpStatusCode = 404, isError = true, message = "User not found." });
            return Results.Ok(new
            {
                result = new UserModel
                {
                    Id = user.Id, Guid = user.Guid, Username = user.Username, IsGuest = user is UserGuest,
                    IsDeleted = user.IsDeleted, IsDisabled = user.IsDisabled, RegistrationDate = user.RegistrationDate,
                },
                httpStatusCode = 200,
                isError = false,
            });
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Basic", Roles = "operator" });
}
