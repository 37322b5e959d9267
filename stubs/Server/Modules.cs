// Stand-in for the host's module loader and module lifecycle: for every exported [ModuleMetadata]
// type of the plug-in it creates one instance per configured integration of that type, with the
// integration's ModuleContext, starts the instances with the host and stops them in reverse order.
using System.Reflection;
using System.Text;
using Gizmo.Extensibility.Abstractions;
using Gizmo.Extensibility.Server.Extensibility;

namespace Server;

public static class Modules
{
    /// <summary>Reads <c>Integrations</c> [{TypeGuid, PublicId, Name, ConfigJson}]; each module gets <c>&lt;data&gt;/modules/&lt;PublicId&gt;</c>.</summary>
    public static IServiceCollection AddModules(this IServiceCollection services, Assembly plugin, IConfiguration configuration, string data)
    {
        var modules = new List<(Type Type, ModuleContext Context)>();
        foreach (var type in plugin.GetExportedTypes().Where(type => type is { IsClass: true, IsAbstract: false }))
        {
            if (type.GetCustomAttribute<ModuleMetadataAttribute>() is not { } metadata) continue;
            foreach (var integration in configuration.GetSection("Integrations").GetChildren())
            {
                if (!Guid.TryParse(integration["TypeGuid"], out var typeGuid) || typeGuid != Guid.Parse(metadata.ModuleGuid)) continue;
                var publicId = Guid.Parse(integration["PublicId"]!);
                var json = new MemoryStream(Encoding.UTF8.GetBytes(integration["ConfigJson"] ?? "{}"));
                modules.Add((type, new ModuleContext
                {
                    PublicId = publicId,
                    Configuration = new ConfigurationBuilder().AddJsonStream(json).Build(),
                    DataDirectory = Path.Combine(data, "modules", publicId.ToString()),
                }));
            }
        }
        return services.AddHostedService(provider => new ModuleLifecycle(provider, modules));
    }

    private sealed class ModuleLifecycle(IServiceProvider provider, List<(Type Type, ModuleContext Context)> modules) : IHostedService
    {
        private object[] _instances = [];

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _instances = modules.Select(module => ActivatorUtilities.CreateInstance(provider, module.Type, module.Context)).ToArray();
            foreach (var instance in _instances.OfType<IModuleStart>()) await instance.StartAsync(cancellationToken);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            foreach (var instance in _instances.Reverse().OfType<IModuleStop>()) await instance.StopAsync(cancellationToken);
        }
    }
}
