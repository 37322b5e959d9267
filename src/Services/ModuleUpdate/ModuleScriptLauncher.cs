using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using FenmeNo.ModuleUpdater;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Services.ModuleUpdate;

/// <summary>
/// Hands a signed request to the helper by writing it into the bridge inbox, where a systemd path
/// unit picks it up; on Windows the helper's scheduled task is started as well.
/// </summary>
public sealed class ModuleScriptLauncher(ILogger<ModuleScriptLauncher> logger) : IModuleScriptLauncher
{
    public string Code => OperatingSystem.IsWindows() ? "windows-task" : "systemd-path";

    /// <summary>
    /// Creates inbox and outbox; on Windows also puts the embedded module-update.ps1 into the bridge
    /// folder unless the same script is already there.
    /// </summary>
    public async Task Initialize(CancellationToken cancellationToken)
    {
        string folder = ModuleUpdateBridge.BridgeDirectory;
        Directory.CreateDirectory(Path.Combine(folder, "inbox"));
        Directory.CreateDirectory(Path.Combine(folder, "outbox"));
        if (!OperatingSystem.IsWindows()) return;
        string script = Path.Combine(folder, "module-update.ps1");
        if (File.Exists(script) && Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(script, cancellationToken)))
            == ModuleScriptResources.Hash("windows-task")) return;
        await File.WriteAllBytesAsync(script, ModuleScriptResources.Read("module-update.ps1"), cancellationToken);
        logger.LogInformation("Module update script written to {Script}.", script);
    }

    /// <summary>
    /// The request file is written under a temporary name and renamed, so the helper never sees a
    /// partial request.
    /// </summary>
    public async Task Dispatch(ModuleScriptConfig config, ModuleUpdateRequest request, CancellationToken cancellationToken)
    {
        ModuleUpdateProtocol.Demand(config.Mode == Code, "UPDATE_LAUNCHER_MISMATCH");
        ModuleUpdateProtocol.Demand(config.ScriptSha256 == ModuleScriptResources.Hash(config.Mode), "UPDATE_SCRIPT_MISMATCH");
        string file = Path.Combine(config.BridgeDirectory, "inbox", request.Id.ToString("D") + ".json");
        await File.WriteAllBytesAsync(file + ".tmp", JsonSerializer.SerializeToUtf8Bytes(request, ModuleUpdateProtocol.Json), cancellationToken);
        File.Move(file + ".tmp", file, true);
        logger.LogInformation("Module update {Id} to {Version} handed to the helper.", request.Id, request.TargetVersion);
        if (config.Mode != "windows-task") return;
        ModuleUpdateProtocol.Demand(config.TaskName is { Length: > 0 }, "UPDATE_LAUNCH_FAILED");
        using var process = Process.Start(new ProcessStartInfo("schtasks.exe")
        {
            ArgumentList = { "/Run", "/TN", config.TaskName! },
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new ModuleUpdateException("UPDATE_LAUNCH_FAILED");
        await process.WaitForExitAsync(cancellationToken);
        ModuleUpdateProtocol.Demand(process.ExitCode == 0, "UPDATE_LAUNCH_FAILED");
    }
}
