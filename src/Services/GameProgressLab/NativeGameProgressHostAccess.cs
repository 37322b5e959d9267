/*
 * Checks each host id against the configured options before touching the database or the reader,
 * so a disabled lab or an unlisted host gets no scope, no data and no import. ResolveSelectedAsync
 * turns a host id into a GameProgressScope through the host's group branch. ReadAsync and
 * CanImport take that scope and defer to the shared NativeGameProgressReader. Each database or
 * service access opens its own async DI scope, disposed when the call ends.
 */
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

/// <summary>
/// Gives the game progress cycle access to the selected, enabled hosts. Every read runs in its own service scope.
/// </summary>
public sealed partial class NativeGameProgressHostAccess : IGameProgressLabHostAccess
{
    private readonly GameProgressLabOptions options;
    private readonly IServiceScopeFactory scopes;
    private readonly NativeGameProgressReader reader;

    public NativeGameProgressHostAccess(GameProgressLabOptions options, IServiceScopeFactory scopes, NativeGameProgressReader reader)
    {
        this.options = options;
        this.scopes = scopes;
        this.reader = reader;
    }

    /// <summary>Resolves the branch of a selected host, or null when the host is unknown, deleted or has no branch.</summary>
    public async Task<GameProgressScope?> ResolveSelectedAsync(int hostId, CancellationToken token)
    {
        if (!options.Enabled || options.FindHost(hostId) == null) return null;

        // The linked source keeps the caller's cancellation and adds a five-second limit on the
        // branch query.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        await using var services = scopes.CreateAsyncScope();
        using var context = services.ServiceProvider.GetRequiredService<IGizmoDbContextProviderConcrete>().GetDbNonProxyContext();
        var host = await context.Set<HostComputer>().AsNoTracking()
            .Where(h => h.Id == hostId && !h.IsDeleted && h.HostGroupId != null)
            .Select(h => new { h.Id, h.HostGroup.BranchId })
            .FirstOrDefaultAsync(timeout.Token);
        // A missing host, null branch or branch below 1 gives null; host 12 in branch 3 gives
        // scope (3, 12).
        return host?.BranchId is not int branchId || branchId < 1 ? null : new GameProgressScope(branchId, host.Id);
    }

    public async Task<GameProgressBatch> ReadAsync(GameProgressScope scope, GameProgressSource source, CancellationToken token)
    {
        // The source must be listed in the host's Files; otherwise this throws rather than
        // returning an empty batch.
        if (!options.Enabled || options.FindHost(scope.HostId) is not { } host || !host.Files.Contains(source))
            throw new InvalidOperationException("The game progress source is not selected.");

        await using var services = scopes.CreateAsyncScope();
        // The host service lives only until this call returns, since the scope is disposed
        // afterwards.
        return await reader.ReadAsync(services.ServiceProvider.GetRequiredService<IHostComputerService>(), scope.HostId, source, token);
    }

    /// <summary>
    /// The checks short-circuit, so the reader is asked only for an enabled, configured host.
    /// </summary>
    public bool CanImport(GameProgressScope scope, GameProgressBatch batch) =>
        options.Enabled && options.FindHost(scope.HostId) != null && reader.CanImport(scope.HostId, batch);
}
