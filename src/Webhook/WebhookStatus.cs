/*
 * Holds delivery health and counts for the webhook sender. Its six counters change only through
 * Interlocked and are read with Interlocked.Read, so increments from concurrent callers are not
 * lost. Timestamps and failure fields are plain properties set by the On* methods. Delivery,
 * heartbeat and settings change clear the failure streak, backoff, last error and rejection flag,
 * while OnFailure sets them. Healthy and Snapshot report the current values.
 */
namespace GizmoV3.Plugin.FenmeNo.Webhook;

// Delivery health and counters of the webhook sender.
public sealed class WebhookStatus
{
    /// <summary>
    /// Each counter is written only by its matching On* method, and OnFailure is the one that adds
    /// to _failed.
    /// </summary>
    long _received;
    long _filtered;
    long _queued;
    long _delivered;
    long _failed;
    long _dropped;

    public string PublicId { get; init; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Fixed in UTC when the instance is created.
    /// </summary>
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;

    public string? KeyId { get; set; }

    public string? ConfigError { get; set; }

    public bool ReceiverRejectsSettings { get; private set; }

    public int CurrentBatchSize { get; set; }

    public DateTimeOffset? LastEventAt { get; private set; }

    public DateTimeOffset? LastDeliveryAt { get; private set; }

    public DateTimeOffset? LastHeartbeatAt { get; private set; }

    public DateTimeOffset? LastFailureAt { get; private set; }

    public string? LastError { get; private set; }

    public int ConsecutiveFailures { get; private set; }

    public int CurrentBackoffSeconds { get; private set; }

    public long Received => Interlocked.Read(ref _received);

    public long Filtered => Interlocked.Read(ref _filtered);

    public long Queued => Interlocked.Read(ref _queued);

    public long Delivered => Interlocked.Read(ref _delivered);

    public long Failed => Interlocked.Read(ref _failed);

    public long Dropped => Interlocked.Read(ref _dropped);

    /// <summary>
    /// A single OnFailure makes this false until a delivery, heartbeat or settings change resets
    /// the streak.
    /// </summary>
    public bool Healthy => ConfigError == null && ConsecutiveFailures == 0;

    public void OnReceived()
    {
        Interlocked.Increment(ref _received);
        LastEventAt = DateTimeOffset.UtcNow;
    }

    public void OnFiltered() => Interlocked.Increment(ref _filtered);

    public void OnQueued() => Interlocked.Increment(ref _queued);

    /// <summary>
    /// The count is added as given, so a batch of 25 adds 25.
    /// </summary>
    public void OnDropped(int count) => Interlocked.Add(ref _dropped, count);

    public void OnDelivered(int count)
    {
        Interlocked.Add(ref _delivered, count);
        LastDeliveryAt = DateTimeOffset.UtcNow;
        // After three failures with a 60-second backoff, delivering 10 events adds 10 to Delivered
        // and returns both the streak and the backoff to 0.
        ConsecutiveFailures = 0;
        CurrentBackoffSeconds = 0;
        LastError = null;
        ReceiverRejectsSettings = false;
    }

    /// <summary>
    /// Clears the failure state as a delivery does, but leaves Delivered and LastDeliveryAt
    /// unchanged.
    /// </summary>
    public void OnHeartbeat()
    {
        LastHeartbeatAt = DateTimeOffset.UtcNow;
        ConsecutiveFailures = 0;
        CurrentBackoffSeconds = 0;
        LastError = null;
        ReceiverRejectsSettings = false;
    }

    /// <summary>
    /// Lets new settings start without a failure streak, and records no timestamp.
    /// </summary>
    public void OnSettingsChanged()
    {
        ConsecutiveFailures = 0;
        CurrentBackoffSeconds = 0;
        LastError = null;
        ReceiverRejectsSettings = false;
    }

    public void OnFailure(string error, int backoffSeconds, bool settingsRejected = false)
    {
        // This is overwritten on every failure, so a later failure without the flag clears it.
        // LastFailureAt and Failed keep their values across resets.
        ReceiverRejectsSettings = settingsRejected;
        Interlocked.Increment(ref _failed);
        LastFailureAt = DateTimeOffset.UtcNow;
        LastError = error;
        ConsecutiveFailures++;
        CurrentBackoffSeconds = backoffSeconds;
    }

    /// <summary>
    /// The queue depth comes from the caller because this class holds no queue, and the counters
    /// are read at the moment of the call.
    /// </summary>
    public object Snapshot(int queueDepth) => new
    {
        PublicId,
        Url,
        KeyId,
        Configured = ConfigError == null,
        ConfigError,
        ReceiverRejectsSettings,
        Healthy,
        StartedAt,
        LastEventAt,
        LastDeliveryAt,
        LastHeartbeatAt,
        LastFailureAt,
        LastError,
        ConsecutiveFailures,
        CurrentBackoffSeconds,
        QueueDepth = queueDepth,
        CurrentBatchSize,
        Events = new { Profile = "fenmeno-business.v1", Ids = WebhookEventPolicy.EventIds },
        Counters = new { Received, Filtered, Queued, Delivered, Failed, Dropped },
    };
}
