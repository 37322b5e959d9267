// Stand-in for the host's live host status (Gizmo.Server.Services.IHostStatusService and its web
// models in Gizmo.Web.Api.Models). The status of each client PC comes from the database (the host's
// State flags, the sessions not yet ended on it) and from HostConnections; the stand-in has no
// maintenance mode, so no PC reports one.
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using GizmoDALModelTypes.SessionTypes;
using Microsoft.EntityFrameworkCore;

namespace Gizmo.Web.Api.Models
{
    /// <summary>Filter of a host status query; the plug-in asks for every host.</summary>
    public sealed class HostStatusModelFilter { }

    /// <summary>Live status of one client PC.</summary>
    public sealed class HostStatusModel
    {
        public int HostId { get; init; }
        public bool IsConnected { get; init; }
        public bool IsLocked { get; init; }
        public bool IsOutOfOrder { get; init; }
        public bool IsInMaintenance { get; init; }
        public IEnumerable<HostStatusSessionModel>? Sessions { get; init; }
    }

    /// <summary>A user session open on the PC.</summary>
    public sealed class HostStatusSessionModel { }
}

namespace Gizmo.Server.Services
{
    public interface IHostStatusService
    {
        Task<IEnumerable<HostStatusModel>> GetAsync(HostStatusModelFilter filter, CancellationToken cancellationToken);
    }

    public sealed class HostStatusService(IGizmoDbContextProviderConcrete provider, HostConnections connections) : IHostStatusService
    {
        public async Task<IEnumerable<HostStatusModel>> GetAsync(HostStatusModelFilter filter, CancellationToken cancellationToken)
        {
            using var db = provider.GetDbNonProxyContext();
            var hosts = await db.Hosts.AsNoTracking().Where(host => !host.IsDeleted)
                .Select(host => new { host.Id, host.State }).ToListAsync(cancellationToken);
            var sessions = (await db.Sessions.AsNoTracking().Where(session => session.State != UserSessionState.Ended)
                .Select(session => session.HostId).ToListAsync(cancellationToken))
                .ToLookup(hostId => hostId, _ => new HostStatusSessionModel());
            return hosts.Select(host => new HostStatusModel
            {
                HostId = host.Id,
                IsConnected = connections.IsConnected(host.Id),
                IsLocked = host.State.HasFlag(HostState.IsLocked),
                IsOutOfOrder = host.State.HasFlag(HostState.OutOfOrder),
                Sessions = sessions[host.Id].ToList(),
            }).ToList();
        }
    }
}
