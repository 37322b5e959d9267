/*
 * Holds a taskbar deployment outcome: status, optional installed version and error code.
 */
namespace GizmoV3.Plugin.FenmeNo.Services.TaskbarDeployment;

public sealed record TaskbarDeploymentResult(string Status, string? InstalledVersion = null, string? ErrorCode = null);
