// Stand-in for the host's usage-time calculation (Gizmo.Server.Services.UserUsageTimeLevelService).
// The host's own algorithm over time offers and balance is not rebuilt: the levels are the rows
// that the example host seeds for each user and host group.
using Gizmo.DAL.Contexts;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace Gizmo.Data
{
    /// <summary>One seeded usage-time level of a user in a host group; null minutes are unlimited.</summary>
    public class UsageTimeLevel
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int HostGroupId { get; set; }
        public int ActivationOrder { get; set; }
        public int? UsableMinutes { get; set; }
    }
}

namespace Gizmo.Server.Services
{
    public class UserUsageTimeLevelService(IGizmoDbContextProviderConcrete provider)
    {
        public async Task<IEnumerable<UserUsageTimeLevelModel>> GetAsync(int userId, int hostGroupId, CancellationToken cancellationToken = default)
        {
            using var db = provider.GetDbNonProxyContext();
            if (!await db.Users.AnyAsync(user => user.Id == userId, cancellationToken))
                throw new KeyNotFoundException($"User {userId} does not exist.");
            return await db.Set<Gizmo.Data.UsageTimeLevel>().AsNoTracking()
                .Where(level => level.UserId == userId && level.HostGroupId == hostGroupId)
                .OrderBy(level => level.ActivationOrder)
                .Select(level => new UserUsageTimeLevelModel { ActivationOrder = level.ActivationOrder, UsableMinutes = level.UsableMinutes })
                .ToListAsync(cancellationToken);
        }
    }

    public interface IApplicationPathsService
    {
        string FileUploadsPath { get; }
    }

    public sealed class ApplicationPathsService(string fileUploadsPath) : IApplicationPathsService
    {
        public string FileUploadsPath { get; } = fileUploadsPath;
    }
}
