using GizmoV3.Plugin.FenmeNo.Helpers;

namespace GizmoV3.Plugin.FenmeNo.Services;

/// <summary>
/// Skins live under PluginDir/skins. A default-skin update is staged as default.pending/ and made
/// final by the marker file default.pending.ready; the swap keeps the old skin as default.previous
/// until the new one is in place.
/// </summary>
public static class SkinUpdateStorage
{
    /// <summary>
    /// Finishes or undoes a default-skin swap that a restart interrupted. Never throws: a failure
    /// leaves the files as they are for the next start.
    /// </summary>
    public static void RecoverDefaultPending()
    {
        try
        {
            string current = Path.Combine(PathHelper.PluginDir, "skins", "default");
            string pending = current + ".pending", ready = pending + ".ready", previous = current + ".previous";
            if (File.Exists(ready) && Directory.Exists(pending))
            {
                if (Directory.Exists(current))
                {
                    if (Directory.Exists(previous)) Directory.Delete(previous, true);
                    Directory.Move(current, previous);
                }
                Directory.Move(pending, current);
            }
            // A staging folder without its marker was never completed.
            if (Directory.Exists(pending)) Directory.Delete(pending, true);
            if (File.Exists(ready)) File.Delete(ready);
            if (Directory.Exists(previous))
            {
                if (Directory.Exists(current)) Directory.Delete(previous, true);
                else Directory.Move(previous, current);
            }
        }
        catch (Exception)
        {
            // Left for the next start; the plug-in must load regardless.
        }
    }
}
