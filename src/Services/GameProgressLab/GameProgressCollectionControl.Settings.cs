using System.Text.Json;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

public sealed partial class GameProgressCollectionControl
{
    /// <summary>
    /// The controller's form of <see cref="SetEnabledAsync"/>. The store never deletes history, so
    /// retainHistory changes nothing and the state keeps saying the history is retained.
    /// </summary>
    public Task<GameProgressCollectionState> ChangeAsync(bool enabled, Guid expectedRevision, bool retainHistory, CancellationToken token)
        => SetEnabledAsync(enabled, expectedRevision.ToString("N"), token);

    /// <summary>
    /// Reads the switch file once, under _gate. Without a file collection follows the options; a
    /// file that cannot be read or does not validate keeps collection off until a change rewrites
    /// it.
    /// </summary>
    private void Load()
    {
        if (_loaded) return;
        if (!File.Exists(_path)) _enabled = _configured;
        else
        {
            try
            {
                var settings = new FileInfo(_path).Length <= 1024 ? JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(_path), Json) : null;
                if (settings is { Version: 1 } && IsRevision(settings.Revision))
                {
                    _enabled = settings.Enabled && _configured;
                    _revision = settings.Revision;
                }
                else _enabled = false;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { _enabled = false; }
        }
        _loaded = true;
    }
}
