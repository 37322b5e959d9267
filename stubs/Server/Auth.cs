// The host's "Basic" and "Bearer" schemes: operators and bearer tokens come from the
// configuration, users from the database.
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Server;

public sealed class StandInAuthOptions : AuthenticationSchemeOptions;

public sealed class BasicAuthHandler(IOptionsMonitor<StandInAuthOptions> options, ILoggerFactory logger, UrlEncoder encoder,
    IConfiguration configuration, IGizmoDbContextProviderConcrete provider)
    : AuthenticationHandler<StandInAuthOptions>(options, logger, encoder)
{
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) ||
            !header.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase) || header.Parameter is null)
            return AuthenticateResult.NoResult();
        string name, password;
        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
            if (pair.Length != 2) return AuthenticateResult.Fail("Malformed credentials.");
            (name, password) = (pair[0], pair[1]);
        }
        catch (FormatException) { return AuthenticateResult.Fail("Malformed credentials."); }

        var operatorEntry = configuration.GetSection("Operators").GetChildren()
            .FirstOrDefault(entry => entry["Name"] == name && entry["Password"] == password);
        if (operatorEntry is not null)
            return Success([new(ClaimTypes.Name, name), new("nameid", operatorEntry["Id"] ?? "0"), new(ClaimTypes.Role, "operator")]);

        using var db = provider.GetDbNonProxyContext();
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Username == name && u.Password == password && !u.IsDeleted);
        if (user is null) return AuthenticateResult.Fail("Unknown credentials.");
        return Success([new(ClaimTypes.Name, user.Username), new("nameid", user.Id.ToString()),
            new(ClaimTypes.Role, user is UserGuest ? "guest" : "user")]);
    }

    private AuthenticateResult Success(Claim[] claims)
        => AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name)), Scheme.Name));
}

public sealed class BearerAuthHandler(IOptionsMonitor<StandInAuthOptions> options, ILoggerFactory logger, UrlEncoder encoder,
    IConfiguration configuration) : AuthenticationHandler<StandInAuthOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) ||
            !header.Scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase) || header.Parameter is null)
            return Task.FromResult(AuthenticateResult.NoResult());
        var token = configuration.GetSection("Tokens").GetChildren().FirstOrDefault(entry => entry["Token"] == header.Parameter);
        if (token is null) return Task.FromResult(AuthenticateResult.Fail("Unknown token."));
        var identity = new ClaimsIdentity([new Claim("nameid", token["UserId"]!), new Claim(ClaimTypes.Role, token["Role"] ?? "user")], Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
}
