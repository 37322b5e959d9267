/*
 * A script launcher identified by Code, with an async Initialize and a Dispatch that receives
 * script config plus update request.
 */
namespace GizmoV3.Plugin.FenmeNo.Services.ModuleUpdate;

public interface IModuleScriptLauncher
{
    string Code{get;}
    Task Initialize(CancellationToken cancellationToken);
    Task Dispatch(global::FenmeNo.ModuleUpdater.ModuleScriptConfig config,global::FenmeNo.ModuleUpdater.ModuleUpdateRequest request,CancellationToken cancellationToken);
}
