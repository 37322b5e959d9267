namespace GizmoV3.Plugin.FenmeNo.Helpers;

/// <summary>
/// Where the plug-in keeps its own files: the folder the host loaded the plug-in assembly from.
/// </summary>
public static class PathHelper
{
    private static readonly Lazy<string> Directory = new(() =>
        System.IO.Directory.CreateDirectory(
            Path.GetDirectoryName(typeof(PathHelper).Assembly.Location) is { Length: > 0 } folder
                ? folder
                : AppContext.BaseDirectory).FullName);

    /// <summary>The plug-in folder, created if it is missing.</summary>
    public static string PluginDir => Directory.Value;

    /// <summary>The file that holds the plug-in's API key.</summary>
    public static string ApiKeyPath => Path.Combine(PluginDir, "fenmeno-api-key.json");
}
