// Stand-in for the host's module API: the attributes by which the host finds a plug-in's modules,
// the start and stop calls it makes on them, and the context each module instance gets.
using Microsoft.Extensions.Configuration;

namespace Gizmo.Extensibility.Abstractions
{
    /// <summary>Marks a module type; the host creates one instance per integration whose TypeGuid is <see cref="ModuleGuid"/>.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModuleMetadataAttribute(string id, string moduleGuid) : Attribute
    {
        public string Id { get; } = id;
        public string ModuleGuid { get; } = moduleGuid;
    }

    /// <summary>Names the options type that an integration's configuration JSON holds.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleOptionsAttribute(Type optionsType, string? sectionName = null) : Attribute
    {
        public Type OptionsType { get; } = optionsType;
        public string? SectionName { get; } = sectionName;
    }

    public interface IModuleStart
    {
        Task StartAsync(CancellationToken cancellationToken = default);
    }

    public interface IModuleStop
    {
        Task StopAsync(CancellationToken cancellationToken = default);
    }
}

namespace Gizmo.Extensibility.Server.Extensibility
{
    /// <summary>What the host gives one module instance: its integration's id, configuration and data folder.</summary>
    public sealed class ModuleContext
    {
        public required Guid PublicId { get; init; }

        /// <summary>The integration's configuration JSON.</summary>
        public required IConfiguration Configuration { get; init; }

        /// <summary>A folder of this instance's own.</summary>
        public required string DataDirectory { get; init; }
    }
}
