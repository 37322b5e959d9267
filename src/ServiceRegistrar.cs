/*
 * Registers the plugin's services with the host container at order zero. This covers update
 * handling, the connector, host metrics, taskbar deployment, game progress, the map and rewards.
 * Several classes are registered as singletons and then exposed as hosted services through a
 * factory, so the background worker and any class that injects them share one instance.
 * File-backed stores get paths inside the plugin directory or the host's uploads folder.
 */
using Gizmo.Extensibility.Abstractions;
using Gizmo.Server.Services;
using GizmoV3.Plugin.FenmeNo.Services;
using GizmoV3.Plugin.FenmeNo.Services.Connector;
using GizmoV3.Plugin.FenmeNo.Services.ModuleUpdate;
using GizmoV3.Plugin.FenmeNo.Helpers;
using GizmoV3.Plugin.FenmeNo.Rewards;
using GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using FenmeNo.ModuleUpdater;

namespace GizmoV3.Plugin.FenmeNo
{
    public sealed class ServiceRegistrar : IServiceRegistrar, IOrderedRegistrar
    {
        public int Order => 0;
        public void RegisterServices(IServiceCollection services)
        {
            // Runs synchronously during registration, so pending skin update state is recovered
            // before any service registered here can be resolved.
            SkinUpdateStorage.RecoverDefaultPending();
            services.AddSingleton<PluginState>();
            services.AddSingleton<ModuleUpdateGate>();
            services.AddSingleton<IModuleScriptLauncher, ModuleScriptLauncher>();
            services.AddSingleton<ModuleUpdateBridge>();
            // Resolving the existing singleton matters here, because AddHostedService<T> would
            // construct a second, separate ModuleUpdateBridge.
            services.AddHostedService(provider => provider.GetRequiredService<ModuleUpdateBridge>());
            // Game media files live in a fenmeno-game-media folder under the host's file upload
            // path.
            services.AddSingleton(provider => new GameMediaStore(Path.Combine(
                provider.GetRequiredService<IApplicationPathsService>().FileUploadsPath,
                "fenmeno-game-media")));
            services.AddHostedService<ConnectorHostedService>();
            services.AddSingleton<HostMetricsStore>();
            services.AddSingleton<HostTemperatureSettings>();
            services.AddSingleton<HostMetricsCollectionControl>();
            services.AddSingleton<HostMetricsSafetyState>();
            services.AddSingleton<NativeHostMetricsReader>();
            services.AddHostedService<HostMetricsCollector>();
            services.AddSingleton(_ => new TaskbarSettingsStore(PathHelper.PluginDir));
            services.AddSingleton(_ => new Services.TaskbarDeployment.TaskbarDeploymentStore(PathHelper.PluginDir));
            services.AddSingleton(_ => new Services.TaskbarDeployment.TaskbarReleaseCache(PathHelper.PluginDir));
            services.AddSingleton<Services.TaskbarDeployment.NativeTaskbarDeployer>();
            services.AddSingleton<Services.TaskbarDeployment.TaskbarDeploymentCoordinator>();
            services.AddHostedService(provider => provider.GetRequiredService<Services.TaskbarDeployment.TaskbarDeploymentCoordinator>());
#pragma warning disable S1075 // Both JSON files are plugin-owned config inside the process-controlled plugin directory.
            // The options are loaded once from a local JSON file when first resolved, and that
            // result is reused for the container's lifetime.
            services.AddSingleton(_ => GameProgressLabOptions.Load(Path.Combine(PathHelper.PluginDir, "fenmeno-game-progress-lab.local.json")));
            // The collection control is seeded with the lab's Enabled option, so building it
            // resolves the options singleton first.
            services.AddSingleton(provider => new GameProgressCollectionControl(
                Path.Combine(PathHelper.PluginDir, "fenmeno-game-progress-lab.collection.json"),
                provider.GetRequiredService<GameProgressLabOptions>().Enabled));
#pragma warning restore S1075
            services.AddSingleton<NativeGameProgressReader>();
            services.AddSingleton<IGameProgressLabHostAccess, NativeGameProgressHostAccess>();
            services.AddSingleton(_ => new GameProgressStore(Path.Combine(PathHelper.PluginDir, "fenmeno-game-progress-lab.sqlite")));
            services.AddSingleton<GameProgressCollector>();
            services.AddHostedService(provider => provider.GetRequiredService<GameProgressCollector>());
            services.AddSingleton<MapStore>();
            services.AddSingleton<MapStateCache>();
            // The reader gets its own HttpClient, held for the singleton's lifetime, and reads
            // from the webhook module's map endpoints.
            services.AddSingleton(_ => new ClubMapReader(new HttpClient(), Webhook.WebhookModule.MapReadEndpoints));
            // Each reward service depends on a ledger and a native binding registered behind
            // interfaces, so those parts can be swapped without touching the service.
            services.AddSingleton<ITimeGrantLedger, TimeGrantLedger>();
            services.AddSingleton<ITimeGrantNative, NativeTimeGrant>();
            services.AddSingleton<TimeGrantService>();
            services.AddSingleton<IProductGrantLedger, ProductGrantLedger>();
            services.AddSingleton<IProductGrantNative, NativeProductGrant>();
            services.AddSingleton<ProductGrantService>();
            services.AddSingleton<ICatalogPriceNative, NativeCatalogPricePreview>();
            services.AddSingleton<ClientCatalogPrices>();
            services.AddSingleton<IPortalPriceNative, NativePortalCatalogPricePreview>();
            services.AddSingleton<PortalCatalogPrices>();
        }
    }
}
