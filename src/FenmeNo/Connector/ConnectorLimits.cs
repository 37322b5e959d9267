/*
 * Fixed connector limits for sizes in bytes, concurrency, remembered ids and timings in seconds.
 */
namespace FenmeNo.Connector;

public static class ConnectorLimits
{
    public const int MaxRequestBytes=64*1024;
    public const int MaxReplyBytes=1024*1024;
    public const int MaxFrameBytes=2*1024*1024;
    public const int MaxConcurrent=4;
    public const int MaxRememberedIds=4096;
    public const int HeartbeatSeconds=15;
    /// <summary>
    /// Equal to three heartbeat intervals (3 × 15 = 45).
    /// </summary>
    public const int StaleSeconds=45;
    public const int MaxRequestSeconds=30;
}
