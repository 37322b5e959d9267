/*
 * Host access for game progress: list connected selected hosts as scopes, resolve one by host id,
 * read a batch from a source, and check synchronously whether it can be imported.
 */
namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

public interface IGameProgressLabHostAccess
{
    Task<IReadOnlyList<GameProgressScope>> ConnectedSelectedAsync(CancellationToken token);
    Task<GameProgressScope> ResolveSelectedAsync(int hostId,CancellationToken token);
    Task<GameProgressBatch> ReadAsync(GameProgressScope scope,GameProgressSource source,CancellationToken token);
    bool CanImport(GameProgressScope scope,GameProgressBatch batch);
}
