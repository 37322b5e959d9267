/*
 * Data types for map state: tunable limits and timeouts, a value-equal lookup key, a response
 * carrying a value with staleness and age, and two message-less exception types.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Channels;
using MessagePack;
using Microsoft.Extensions.Logging;
using GizmoV3.Plugin.FenmeNo;

namespace GizmoV3.Plugin.FenmeNo.Services;

/// <summary>
/// Init-only properties with defaults, so callers override single settings through an object
/// initializer or a with expression.
/// </summary>
public sealed record MapStatePolicy
{
    public TimeSpan FreshTtl { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan StaleTtl { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan ProducerTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan FailureBackoff { get; init; } = TimeSpan.FromSeconds(2);
    public int MaxEntries { get; init; } = 64;
    public int MaxTrackedIps { get; init; } = 2048;
    public int MaxTrackedLinks { get; init; } = 64;
    public int MaxProducers { get; init; } = 2;
}

/// <summary>
/// Record-struct equality compares all three fields, so the same Link and BranchId with a different
/// Revision is a distinct key.
/// </summary>
public readonly record struct MapStateKey(string Link, int BranchId, long Revision);

public sealed record MapStateResponse(object? Value, bool Stale, int AgeMs);

public sealed class MapStateUnavailableException : Exception
{
}

public sealed class MapStateBusyException : Exception
{
}
