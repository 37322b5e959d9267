// Registers the host-side services of this stand-in, as the host offers them to plug-ins.
using Gizmo;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace GizmoService
{
    public static class StandInServices
    {
        /// <summary>Adds the host services over the SQLite database and client-PC folders in <paramref name="dataDirectory"/>.</summary>
        public static IServiceCollection AddGizmoStandIn(this IServiceCollection services, string dataDirectory)
        {
            var data = Path.GetFullPath(dataDirectory);
            Directory.CreateDirectory(data);
            services.AddSingleton<IGizmoDbContextProviderConcrete>(new GizmoDbContextProvider("Data Source=" + Path.Combine(data, "gizmo.sqlite")));
            services.AddSingleton<HostConnections>();
            services.AddSingleton(provider => new HostComputerService(Path.Combine(data, "hosts"), provider.GetRequiredService<HostConnections>()));
            services.AddSingleton<IHostComputerService>(provider => provider.GetRequiredService<HostComputerService>());
            services.AddSingleton<RealTimeEventsService>();
            services.AddSingleton<IRealTimeEventsService>(provider => provider.GetRequiredService<RealTimeEventsService>());
            services.AddSingleton<UserUsageTimeLevelService>();
            services.AddSingleton<IHostStatusService, HostStatusService>();
            services.AddSingleton<IApplicationPathsService>(new ApplicationPathsService(Path.Combine(data, "uploads")));
            services.AddSingleton<ShiftRequirementService>();
            services.AddTransient<ProductEntityCacheService>();
            services.AddSingleton<ICartService, CartService>();
            services.AddSingleton<IUserProductsService, UserProductsService>();
            services.AddSingleton<IUserApplicationsService, UserApplicationsService>();
            return services;
        }
    }
}
