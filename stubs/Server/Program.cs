// The example host: a stand-in for the game-centre server. It keeps the host's data in SQLite,
// authenticates operators and users, and loads the plug-in the way the host does.
using System.Reflection;
using Gizmo.Extensibility.Abstractions;
using Gizmo.Server.Security;
using GizmoService;
using Server;

var builder = WebApplication.CreateBuilder(args);
var data = Path.GetFullPath(builder.Configuration["DataDirectory"] ?? "data", builder.Environment.ContentRootPath);

builder.Services.AddGizmoStandIn(data);
builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();
builder.Services.AddAuthentication()
    .AddScheme<StandInAuthOptions, BasicAuthHandler>("Basic", _ => { })
    .AddScheme<StandInAuthOptions, BearerAuthHandler>("Bearer", _ => { });
builder.Services.AddAuthorization(options =>
{
    options.AddPolicy("access-web-api", policy => policy.RequireAuthenticatedUser());
    foreach (var name in GizmoPolicies.All)
        options.AddPolicy(name, policy => policy.RequireRole("operator"));
});

// The host creates every exported registrar of the plug-in, ordered by Order and then full name.
var plugin = Assembly.Load("GizmoV3.Plugin.FenmeNo");
foreach (var registrar in plugin.GetExportedTypes()
             .Where(type => type is { IsClass: true, IsAbstract: false } && typeof(IServiceRegistrar).IsAssignableFrom(type))
             .Select(type => (IServiceRegistrar)Activator.CreateInstance(type)!)
             .OrderBy(registrar => (registrar as IOrderedRegistrar)?.Order ?? 0)
             .ThenBy(registrar => registrar.GetType().FullName, StringComparer.Ordinal))
    registrar.RegisterServices(builder.Services);
builder.Services.AddControllers().AddApplicationPart(plugin);
builder.Services.AddModules(plugin, builder.Configuration, data);

var app = builder.Build();
SeedData.Apply(app.Services, Path.GetFullPath(builder.Configuration["SeedFile"] ?? "seed.json", builder.Environment.ContentRootPath));

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapUsersApi();
app.MapStandInEvents();
app.Run();

public partial class Program;
