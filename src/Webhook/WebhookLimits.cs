/*
 * Fixed webhook limits: batch size, timeouts, backoff, queue and storage caps, event, batch and
 * export sizes, heartbeat and retry count.
 */
namespace GizmoV3.Plugin.FenmeNo.Webhook;

internal static class WebhookLimits
{
    public const int BatchSize=100;
    public const int TimeoutSeconds=15;
    public const int MaxBackoffSeconds=300;
    public const int MaxQueuedEvents=50000;
    /// <summary>
    /// 512 MiB, that is 536,870,912 bytes.
    /// </summary>
    public const long MaxStorageBytes=512L*1024*1024;
    public const long MinFreeDiskBytes=512L*1024*1024;
    public const int MaxEventBytes=4*1024*1024;
    public const int MaxBatchBytes=8*1024*1024;
    /// <summary>
    /// Archive rejects receipts listing more items than this.
    /// </summary>
    public const int MaxExportEvents=1000;
    public const long MaxExportBytes=32L*1024*1024;
    public const int HeartbeatSeconds=60;
    public const int AttemptsBeforeQuarantine=10;
}
