/*
 * Supplies the module-update scripts embedded in the assembly as raw bytes, a lowercase SHA-256 of
 * the script for an update mode, and an in-memory zip that bundles the Docker setup files with a
 * generated README.
 */
using System.Security.Cryptography; using System.Text; using System.IO.Compression;
using FenmeNo.ModuleUpdater;
namespace GizmoV3.Plugin.FenmeNo.Services.ModuleUpdate;
/// <summary>
/// The name must be one of three script names before it is prefixed with the resource namespace. A
/// name that passes but has no embedded resource throws UPDATE_RESOURCE_MISSING. The whole stream
/// is copied into a new array.
/// </summary>
public static class ModuleScriptResources{public static byte[] Read(string name){ModuleUpdateProtocol.Demand(name is "module-update.ps1" or "module-update.py" or "setup-docker.sh","UPDATE_RESOURCE_INVALID");using Stream stream=typeof(ModuleScriptResources).Assembly.GetManifestResourceStream("GizmoV3.Plugin.FenmeNo.ModuleUpdate."+name)??throw new ModuleUpdateException("UPDATE_RESOURCE_MISSING");using MemoryStream output=new();stream.CopyTo(output);return output.ToArray();}
/// <summary>
/// The mode "windows-task" selects the PowerShell script. Any other mode, including null, selects
/// the Python script. The result is 64 lowercase hex characters.
/// </summary>
public static string Hash(string mode)=>Convert.ToHexStringLower(SHA256.HashData(Read(mode=="windows-task"?"module-update.ps1":"module-update.py")));
/// <summary>
/// The ZipArchive is opened with leaveOpen true and disposed in its own block before ToArray.
/// Disposing it writes the central directory while the MemoryStream stays readable.
/// </summary>
public static byte[] DockerSetup(){using MemoryStream archive=new();using(var zip=new ZipArchive(archive,ZipArchiveMode.Create,true)){foreach(string n in new[]{"module-update.py","setup-docker.sh"})using(var output=zip.CreateEntry(n).Open())output.Write(Read(n));using var text=new StreamWriter(zip.CreateEntry("README.txt").Open(),Encoding.UTF8);text.Write("Run setup-docker.sh ON THE DOCKER HOST as root, once. Requires Python3.11+, systemd, Docker.\nArgs: container-ID host-plugin-dir host-bridge-dir native-inbox native-outbox uid gid web-port\nMount the host bridge into Gizmo first. Only a one-shot service and systemd.path activation are installed.\nNo updater EXE or permanent worker. Setup does not restart Gizmo. Update during a maintenance window.\n");}return archive.ToArray();}
}
