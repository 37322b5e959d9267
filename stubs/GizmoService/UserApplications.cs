// Stand-in for the host's user application lookup (Gizmo.Server.Services.Repositories
// .IUserApplicationsService) and its web API models: the applications a member may use in a host
// group, read from the database.
using Gizmo.DAL.Contexts;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace Gizmo.Web.Api.Models
{
    public sealed class ModelFilterPagination
    {
        public int Limit { get; set; }
    }

    public sealed class UserApplicationsFilter
    {
        public ModelFilterPagination Pagination { get; set; } = new();
    }

    public sealed class UserApplicationModel
    {
        public int Id { get; set; }
    }

    public sealed class PagedList<T>
    {
        public IEnumerable<T> Data { get; set; } = [];
    }
}

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserApplicationsService
    {
        Task<PagedList<UserApplicationModel>> GetUserApplicationsAsync(int userId, int? hostGroupId, UserApplicationsFilter filter, CancellationToken cancellationToken);
    }

    /// <summary>
    /// The applications with an accessible executable that the host group offers (an application
    /// limited to one host group is offered there only), by id, at most <c>Limit</c> of them.
    /// </summary>
    public sealed class UserApplicationsService(IGizmoDbContextProviderConcrete provider) : IUserApplicationsService
    {
        public async Task<PagedList<UserApplicationModel>> GetUserApplicationsAsync(int userId, int? hostGroupId, UserApplicationsFilter filter, CancellationToken cancellationToken)
        {
            using var db = provider.GetDbNonProxyContext();
            if (!await db.UsersMember.AsNoTracking().AnyAsync(u => u.Id == userId, cancellationToken))
                throw new KeyNotFoundException($"User {userId} does not exist.");
            var ids = await db.Applications.AsNoTracking()
                .Where(app => app.AppExes.Any(exe => exe.Accessible) && (app.HostGroupId == null || app.HostGroupId == hostGroupId))
                .OrderBy(app => app.Id).Take(filter.Pagination.Limit)
                .Select(app => new UserApplicationModel { Id = app.Id }).ToArrayAsync(cancellationToken);
            return new PagedList<UserApplicationModel> { Data = ids };
        }
    }
}
