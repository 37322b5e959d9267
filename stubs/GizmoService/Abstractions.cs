// Stand-in for the host's extensibility API (Gizmo.Extensibility.Abstractions) and the
// annotation attributes that the host keeps in System.ComponentModel.DataAnnotations.
using Microsoft.Extensions.DependencyInjection;

namespace Gizmo.Extensibility.Abstractions
{
    /// <summary>The host creates every exported registrar of a plug-in and lets it add services.</summary>
    public interface IServiceRegistrar
    {
        void RegisterServices(IServiceCollection services);
    }

    /// <summary>Registrars run by ascending order, then by full name.</summary>
    public interface IOrderedRegistrar
    {
        int Order { get; }
    }

    /// <summary>Marks a controller of a plug-in that the host adds to its web application.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModuleControllerAttribute : Attribute { }

    /// <summary>Marks a module option that the host keeps out of logs and exports.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ModuleConfigSensitiveAttribute : Attribute { }
}

namespace System.ComponentModel.DataAnnotations
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NameAttribute(string name, string? resourceKey = null) : Attribute
    {
        public string Name { get; } = name;
        public string? ResourceKey { get; } = resourceKey;
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ExtendedDescriptionAttribute(string description, string? resourceKey = null) : Attribute
    {
        public string Description { get; } = description;
        public string? ResourceKey { get; } = resourceKey;
    }
}
