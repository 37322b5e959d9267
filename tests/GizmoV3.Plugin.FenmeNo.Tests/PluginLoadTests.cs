/*
 * Starts the shared test host and checks that the plugin registers exactly the five listed hosted
 * services from its own assembly, and that none of its background services has a faulted execute
 * task.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GizmoV3.Plugin.FenmeNo.Tests;

[Collection(nameof(HostCollection))]
public sealed class PluginLoadTests(HostFixture host)
{
    [Fact]
    public void RegistrarStartsEveryHostedServiceOfThePlugin()
    {
        // Creating a client builds and starts the host, so the hosted services are resolved and
        // running before they are inspected.
        host.CreateClient().Dispose();
        var services = host.Services.GetServices<IHostedService>()
            .Where(service => service.GetType().Assembly == typeof(ServiceRegistrar).Assembly).ToArray();
        Assert.Equal(["ConnectorHostedService", "GameProgressCollector", "HostMetricsCollector", "ModuleUpdateBridge", "TaskbarDeploymentCoordinator"],
            services.Select(service => service.GetType().Name).Order());
        Assert.All(services.OfType<BackgroundService>(), service => Assert.False(service.ExecuteTask?.IsFaulted));
    }
}
