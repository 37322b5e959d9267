namespace FenmeNo.ModuleUpdater;

/// <summary>
/// How a request reaches the helper: Mode "windows-task" (a scheduled task runs module-update.ps1)
/// or "systemd-path" (a systemd path unit runs module-update.py). ScriptSha256 is the hash of that
/// mode's script; TaskName is the scheduled task started in windows-task mode.
/// </summary>
public sealed record ModuleScriptConfig(string Mode, string BridgeDirectory, string ScriptSha256, string? TaskName = null);
