// Creates the host database and, when it is empty, fills it from the seed file.
using System.Text.Json;
using Gizmo;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Data;

namespace Server;

public sealed class SeedData
{
    public List<Branch> Branches { get; set; } = [];
    public List<HostGroup> HostGroups { get; set; } = [];
    public List<HostComputer> Hosts { get; set; } = [];
    /// <summary>The client PCs that count as connected.</summary>
    public List<int> ConnectedHosts { get; set; } = [];
    public List<UserGroup> UserGroups { get; set; } = [];
    public List<UserMember> Users { get; set; } = [];
    public List<UserGuest> Guests { get; set; } = [];
    public List<UserSession> Sessions { get; set; } = [];
    public List<UsageTimeLevel> UsageTimeLevels { get; set; } = [];

    public static void Apply(IServiceProvider services, string seedFile)
    {
        var seed = JsonSerializer.Deserialize<SeedData>(File.ReadAllText(seedFile))!;
        var connections = services.GetRequiredService<HostConnections>();
        foreach (var host in seed.Hosts) connections.Set(host.Id, seed.ConnectedHosts.Contains(host.Id));
        using var db = services.GetRequiredService<IGizmoDbContextProviderConcrete>().GetDbNonProxyContext();
        db.Database.EnsureCreated();
        if (db.Branches.Any()) return;
        db.AddRange(seed.Branches);
        db.AddRange(seed.HostGroups);
        db.AddRange(seed.Hosts);
        db.AddRange(seed.UserGroups);
        db.AddRange(seed.Users);
        db.AddRange(seed.Guests);
        db.AddRange(seed.Sessions);
        db.AddRange(seed.UsageTimeLevels);
        db.SaveChanges();
    }
}
