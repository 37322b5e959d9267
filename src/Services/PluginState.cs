/*
 * Records the plugin's UTC start time and keeps a request counter that threads can update safely
 * through Interlocked operations.
 */
namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed class PluginState
{
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;

    private long _requests;

    public long Requests => Interlocked.Read(ref _requests);

    public long CountRequest() => Interlocked.Increment(ref _requests);
}
