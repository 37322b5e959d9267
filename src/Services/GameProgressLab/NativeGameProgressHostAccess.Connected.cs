using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

public sealed partial class NativeGameProgressHostAccess
{
    /// <summary>
    /// Lists the selected hosts that exist, have a branch and are connected now, ordered by host
    /// id. Failures propagate so the cycle can report the inventory as unavailable.
    /// </summary>
    public async Task<IReadOnlyList<GameProgressScope>> ConnectedSelectedAsync(CancellationToken token)
    {
        if (!options.Enabled || options.Hosts.Count == 0) return [];
        var selected = options.Hosts.Select(h => h.HostId).ToArray();
        // Same five-second database budget as ResolveSelectedAsync, inside the cycle's eight.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        await using var services = scopes.CreateAsyncScope();
        using var context = services.ServiceProvider.GetRequiredService<IGizmoDbContextProviderConcrete>().GetDbNonProxyContext();
        var rows = await context.Set<HostComputer>().AsNoTracking()
            .Where(h => selected.Contains(h.Id) && !h.IsDeleted && h.HostGroupId != null && h.HostGroup!.BranchId != null)
            .Select(h => new { h.Id, BranchId = h.HostGroup!.BranchId!.Value })
            .ToListAsync(timeout.Token);
        // When no real-time service is registered, every host counts as disconnected.
        var connected = services.ServiceProvider.GetService<IRealTimeEventsService>()
            ?.Clients<HostComputersHub>()
            .Where(c => c.IsConnected)
            .Select(c => c.HostId)
            .ToHashSet() ?? [];
        return rows.Where(r => r.BranchId >= 1 && connected.Contains(r.Id))
            .OrderBy(r => r.Id)
            .Select(r => new GameProgressScope(r.BranchId, r.Id))
            .ToArray();
    }
}
