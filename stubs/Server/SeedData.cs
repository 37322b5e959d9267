// Creates the host database and, when it is empty, fills it from the seed file. Each key of the
// seed file names an entity type of the host database and holds its rows; "ConnectedHosts" lists
// the client PCs that count as connected.
using System.Text.Json;
using System.Text.Json.Nodes;
using Gizmo;
using Gizmo.DAL.Contexts;

namespace Server;

public static class SeedData
{
    public static void Apply(IServiceProvider services, string seedFile)
    {
        var seed = JsonNode.Parse(File.ReadAllText(seedFile))!.AsObject();
        var connections = services.GetRequiredService<HostConnections>();
        foreach (var host in seed["HostComputer"]?.AsArray() ?? [])
            connections.Set((int)host!["Id"]!, seed["ConnectedHosts"]!.AsArray().Any(id => (int)id! == (int)host["Id"]!));
        using var db = services.GetRequiredService<IGizmoDbContextProviderConcrete>().GetDbNonProxyContext();
        db.Database.EnsureCreated();
        if (db.Branches.Any()) return;
        foreach (var (name, rows) in seed.Where(entry => entry.Key != "ConnectedHosts"))
        {
            var type = db.Model.GetEntityTypes().Single(entity => entity.ClrType.Name == name).ClrType;
            foreach (var row in rows!.AsArray())
                db.Add(row.Deserialize(type)!);
        }
        // Reservation dates in the seed count from 2000-01-01: they are moved to count from now.
        foreach (var reservation in db.ChangeTracker.Entries<Gizmo.DAL.Entities.Reservation>())
            reservation.Entity.Date = DateTime.UtcNow + (reservation.Entity.Date - new DateTime(2000, 1, 1));
        db.SaveChanges();
    }
}
