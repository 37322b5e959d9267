using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GizmoV3.Plugin.FenmeNo.Rewards;

public static class NativeTimeGrantCompatibility
{
    public static bool Supported
    {
        get
        {
            try
            {
                var gizmo = AppDomain.CurrentDomain
                    .GetAssemblies()
                    .FirstOrDefault(a
                        => a.GetName().Name == "GizmoService");
                // Prefers the already loaded assembly and otherwise reads the version from
                // GizmoService.dll in the base directory without loading it.
                var version = gizmo?.GetName().Version
                    ?? AssemblyName.GetAssemblyName(Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory,
                        "GizmoService.dll")).Version;
                return version >= new Version(3, 0, 92, 0);
            }
            catch
            {
                // Any failure, such as a missing DLL, counts as unsupported.
                return false;
            }
        }
    }
}
