/*
 * Caches map-state snapshots per link, branch and revision, and rate-limits callers with token
 * buckets, all guarded by one lock. TryAdmit and TryAdmitLink charge per-IP, global and per-link
 * buckets. GetAsync returns a fresh snapshot directly. Otherwise it joins or starts a single
 * background ProduceAsync for the key and waits up to ProducerTimeout, falling back to a stale
 * snapshot on timeout or failure. Invalidate removes a link's entries and cancels their producers,
 * and ProduceAsync publishes only into an entry that is still in the dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
namespace GizmoV3.Plugin.FenmeNo.Services;
public sealed class MapStateCache
{
    /// <summary>
    /// ProducedAt is a TimeProvider timestamp, and freshness and staleness are measured from it
    /// through Age.
    /// </summary>
    private sealed record Snapshot(object Value, long ProducedAt);
    private sealed class Entry
    {
        public Snapshot Snapshot;
        public long LastSeen, FailedAt;
        public bool Failed;
        /// <summary>
        /// Non-null only while a producer runs, so concurrent GetAsync calls await the same task
        /// and eviction skips this entry.
        /// </summary>
        public Task<Snapshot> Flight;
        /// <summary>
        /// The producer's timeout source, exposed so Invalidate can cancel it; it is cleared
        /// together with Flight.
        /// </summary>
        public CancellationTokenSource Cancellation;
    }
    /// <summary>
    /// A bucket starts full, and LastSeen drives the two-minute idle sweep in GetBucket.
    /// </summary>
    private sealed class Bucket(double capacity, long timestamp)
    {
        public double Tokens = capacity;
        public long UpdatedAt = timestamp;
        public long LastSeen = timestamp;
    }
    private readonly TimeProvider _time;
    private readonly MapStatePolicy _policy;
    private readonly SemaphoreSlim _producers;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Bucket> _ips = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Bucket> _links = new(StringComparer.OrdinalIgnoreCase);
    private readonly Bucket _global;
    private readonly string _version =
        typeof(MapStateCache).Assembly.GetName().Version.ToString();
    /// <summary>
    /// Counts producers started but not finished; it is decremented in ProduceAsync's finally.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Last sweep time for each bucket map; the Started flags let the first sweep run without
    /// waiting a second.
    /// </summary>
    private long _ipSweepAt, _linkSweepAt;
    private bool _ipSweepStarted, _linkSweepStarted;
    public MapStateCache(TimeProvider? time = null, MapStatePolicy? policy = null)
    {
        _time = time ?? TimeProvider.System;
        _policy = policy ?? new();
        // StaleTtl at least FreshTtl means a snapshot moves from fresh to stale to unusable, in
        // that order.
        if (_policy.FreshTtl <= TimeSpan.Zero || _policy.StaleTtl < _policy.FreshTtl ||
            _policy.ProducerTimeout <= TimeSpan.Zero ||
            _policy.FailureBackoff <= TimeSpan.Zero || _policy.MaxEntries < 1 ||
            _policy.MaxTrackedIps < 1 || _policy.MaxTrackedLinks < 1 ||
            _policy.MaxProducers < 1)
            throw new ArgumentException("Invalid map snapshot policy");
        _producers = new(_policy.MaxProducers);
        // Shared by every IP: capacity 80, refilled at 40 per second in TryAdmit.
        _global = new(80, _time.GetTimestamp());
    }
    private TimeSpan Age(long timestamp) => _time.GetElapsedTime(timestamp, _time.GetTimestamp());
    /// <summary>
    /// Milliseconds since production, clamped to 0..30000, so a snapshot 45 seconds old reports
    /// 30000.
    /// </summary>
    private int SnapshotAge(Snapshot snapshot) =>
        (int)Math.Clamp(Age(snapshot.ProducedAt).TotalMilliseconds, 0, Math.Min(
            30000,
            int.MaxValue));
    // Version is part of snapshot identity, so an upgraded build never serves a
    // snapshot cached with an older response shape.
    private string CacheKey(MapStateKey key) =>
        _version + "\0" + key.Link.ToLowerInvariant() + "\0" +
        key.BranchId + "\0" + key.Revision;
    public bool TryAdmit(IPAddress? address, out int retryAfter)
    {
        lock (_gate)
        {
            // IPv4-mapped IPv6 forms are normalized so they share a bucket with plain IPv4, and a
            // null address shares the "unknown" bucket.
            if (address?.IsIPv4MappedToIPv6 == true) address = address.MapToIPv4();
            string key = address?.ToString() ?? "unknown";
            if (!GetBucket(_ips, key, _policy.MaxTrackedIps, 12,
                    ref _ipSweepAt, ref _ipSweepStarted, out Bucket? ipBucket))
            { retryAfter = 2; return false; }
            // The IP bucket holds 12 and refills 6 per second. The global bucket is charged only
            // if this take succeeds, and its retryAfter then replaces the IP one.
            bool ok = Take(ipBucket!, 6, 12, out retryAfter);
            return ok && Take(_global, 40, 80, out retryAfter);
        }
    }
    public bool TryAdmitLink(string link, out int retryAfter)
    {
        lock (_gate)
        {
            // Link buckets use a case-insensitive dictionary, matching the lowercased link in
            // cache keys; capacity 40, refill 20 per second.
            if (!GetBucket(_links, link, _policy.MaxTrackedLinks, 40,
                    ref _linkSweepAt, ref _linkSweepStarted, out Bucket? bucket))
            { retryAfter = 2; return false; }
            return Take(bucket!, 20, 40, out retryAfter);
        }
    }
    private bool GetBucket(Dictionary<string, Bucket> buckets, string key, int limit,
        double capacity, ref long sweepAt, ref bool sweepStarted, out Bucket? bucket)
    {
        // Known keys always reach Take; only new keys can be refused for capacity.
        if (buckets.TryGetValue(key, out bucket)) return true;
        if (buckets.Count >= limit)
        {
            // When full, a sweep runs at most once per second, and in between new keys are
            // refused, so callers get retryAfter 2.
            if (sweepStarted && Age(sweepAt) < TimeSpan.FromSeconds(1)) return false;
            sweepStarted = true;
            sweepAt = _time.GetTimestamp();
            // Dropping a bucket idle for over two minutes loses nothing, since it would have
            // refilled and a new bucket starts full; ToArray copies the keys before removal.
            foreach (string oldKey in buckets.Where(pair => Age(pair.Value.LastSeen) >
                TimeSpan.FromMinutes(2)).Select(pair => pair.Key).ToArray()) buckets.Remove(
                    oldKey);
        }
        if (buckets.Count >= limit) return false;
        buckets[key] = bucket = new(capacity, _time.GetTimestamp());
        return true;
    }
    private bool Take(Bucket bucket, double rate, double capacity, out int retryAfter)
    {
        long now = _time.GetTimestamp();
        // Refill is elapsed seconds times rate, capped at capacity, and Math.Max keeps a negative
        // elapsed time from draining tokens.
        bucket.Tokens = Math.Min(capacity, bucket.Tokens + Math.Max(0,
            _time.GetElapsedTime(bucket.UpdatedAt, now).TotalSeconds) * rate);
        bucket.UpdatedAt = bucket.LastSeen = now;
        if (bucket.Tokens < 1)
        {
            // Example: with rate 6 and 0.4 tokens, (1 - 0.4) / 6 = 0.1, which rounds up to 1
            // second.
            retryAfter = Math.Max(1, (int)Math.Ceiling((1 - bucket.Tokens) / rate));
            return false;
        }
        bucket.Tokens -= 1; retryAfter = 0; return true;
    }
    public void Invalidate(string link)
    {
        // Retire the whole link before returning; producers still running are
        // cancelled and cannot publish into an entry that was removed.
        var cancellations = new List<CancellationTokenSource>();
        // Sources are cancelled after the lock is released, so token callbacks never run while
        // _gate is held.
        lock (_gate)
        {
            // Matches the version-and-link prefix built by CacheKey, so every branch and revision
            // of the link is removed.
            foreach (var pair in _entries.Where(pair => pair.Key.StartsWith(_version + "\0" +
                link.ToLowerInvariant() + "\0", StringComparison.Ordinal)).ToArray())
            {
                _entries.Remove(pair.Key);
                if (pair.Value.Cancellation is { } cancellation) cancellations.Add(
                    cancellation);
            }
        }
        foreach (CancellationTokenSource cancellation in cancellations)
            try
            {
                // The continuation observes any fault from CancelAsync, and
                // ObjectDisposedException covers a producer whose using has already disposed its
                // source.
                cancellation.CancelAsync().ContinueWith(task => task.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        catch (ObjectDisposedException) { }
    }
    public async Task<MapStateResponse> GetAsync(MapStateKey key,
        Func<CancellationToken, Task<object?>> produce, Func<bool> isCurrent,
        CancellationToken requestCancellation = default)
    {
        if (!MapStore.IsValidLink(key.Link) || key.BranchId <= 0 || key.Revision <= 0)
            throw new MapStateUnavailableException();
        string cacheKey = CacheKey(key);
        Entry entry; Task<Snapshot> flight;
        lock (_gate)
        {
            // isCurrent is checked here, again after the wait and again before publishing, so a
            // caller that is no longer current never receives a value.
            if (!isCurrent()) throw new MapStateUnavailableException();
            if (!_entries.TryGetValue(cacheKey, out entry))
            {
                if (_entries.Count >= _policy.MaxEntries)
                {
                    // Evicts the least recently seen entry without a running producer; if every
                    // entry has one, the request is refused rather than orphaning a flight.
                    var victim = _entries.Where(pair => pair.Value.Flight == null).
                        OrderBy(pair => pair.Value.LastSeen).FirstOrDefault();
                    if (victim.Key == null) throw new MapStateBusyException();
                    _entries.Remove(victim.Key);
                }
                _entries[cacheKey] = entry = new();
            }
            entry.LastSeen = _time.GetTimestamp();
            Snapshot existing = entry.Snapshot;
            if (existing != null && Age(existing.ProducedAt) < _policy.FreshTtl)
                return new(existing.Value, false, SnapshotAge(existing));
            // During FailureBackoff no new producer starts, and only a still-usable stale snapshot
            // is returned.
            if (entry.Failed && Age(entry.FailedAt) < _policy.FailureBackoff)
                return Stale(entry, isCurrent);
            if (entry.Flight == null)
            {
                // Running producers are capped by MaxEntries here; the semaphore in ProduceAsync
                // further limits execution to MaxProducers.
                if (_pending >= _policy.MaxEntries)
                    throw new MapStateBusyException();
                // ProduceAsync completes this source while holding _gate, and asynchronous
                // continuations keep waiters from resuming inside the lock.
                var producer = new TaskCompletionSource<Snapshot>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                entry.Flight = producer.Task;
                _pending++;
                // SuppressFlow keeps the caller's ExecutionContext, including AsyncLocal values,
                // out of the background producer.
                using (ExecutionContext.SuppressFlow())
                    // Producer lifetime belongs to the cache, not the disposable
                    // caller; caller cancellation/timeouts only bound their own wait.
                    _ = Task.Run(() => ProduceAsync(cacheKey, entry, produce, isCurrent,
                        producer));
                // Observes the fault so it is not reported as unobserved when no caller is still
                // waiting.
                _ = producer.Task.ContinueWith(task => task.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            flight = entry.Flight;
        }
        try
        {
            // requestCancellation propagates as OperationCanceledException, while a timeout falls
            // back to Stale below and leaves the producer running.
            Snapshot snapshot = await flight.WaitAsync(_policy.ProducerTimeout, _time,
                requestCancellation);
            if (!isCurrent()) throw new MapStateUnavailableException();
            TimeSpan age = Age(snapshot.ProducedAt);
            // Example: with FreshTtl 5 s and StaleTtl 30 s, an age of 8 s returns stale=true, and
            // 30 s or more falls back to Stale.
            if (age >= _policy.StaleTtl) throw new MapStateUnavailableException();
            return new(snapshot.Value, age >= _policy.FreshTtl, SnapshotAge(snapshot));
        }
        catch (Exception ex) when (ex is TimeoutException or MapStateUnavailableException)
        {
            // Stale reads entry.Snapshot, which may hold a value published by a later producer.
            lock (_gate) return Stale(entry, isCurrent);
        }
    }
    private MapStateResponse Stale(Entry entry, Func<bool> isCurrent)
    {
        Snapshot? existing = entry.Snapshot;
        // Runs only under _gate; a snapshot that is missing, too old or no longer current throws
        // instead of being served.
        if (!isCurrent() || existing == null || Age(existing.ProducedAt) >= _policy.StaleTtl)
            throw new MapStateUnavailableException();
        return new(existing.Value, true, SnapshotAge(existing));
    }
    private async Task ProduceAsync(string cacheKey, Entry entry,
        Func<CancellationToken, Task<object?>> produce, Func<bool> isCurrent,
        TaskCompletionSource<Snapshot> completion)
    {
        using CancellationTokenSource timeout = new(_policy.ProducerTimeout, _time);
        bool acquired = false;
        // One timeout spans both the semaphore wait and produce, so time spent queued for a slot
        // counts against ProducerTimeout.
        lock (_gate) entry.Cancellation = timeout;
        try
        {
            await _producers.WaitAsync(timeout.Token);
            acquired = true;
            // Skips produce when Invalidate removed or replaced the entry while this producer was
            // queued.
            lock (_gate)
                if (!isCurrent() || !_entries.TryGetValue(cacheKey, out Entry? current) ||
                    !ReferenceEquals(current, entry)) throw new MapStateUnavailableException();
            object? value = await produce(timeout.Token);
            // A produce that ignores the token and returns after cancellation is treated as a
            // failure.
            timeout.Token.ThrowIfCancellationRequested();
            if (value == null) throw new MapStateUnavailableException();
            lock (_gate)
            {
                // Invalidate may have run during produce, and a replacement entry under the same
                // key fails ReferenceEquals.
                if (!isCurrent() || !_entries.TryGetValue(cacheKey, out Entry? current) ||
                    !ReferenceEquals(current, entry)) throw new MapStateUnavailableException();
                entry.Snapshot = new(value, _time.GetTimestamp());
                entry.Failed = false;
                _ = completion.TrySetResult(entry.Snapshot);
            }
        }
        catch
        {
            // Every failure, including cancellation and timeout, starts FailureBackoff, and
            // waiters receive MapStateUnavailableException and fall back to Stale.
            lock (_gate) { entry.Failed = true; entry.FailedAt = _time.GetTimestamp(); }
            _ = completion.TrySetException(new MapStateUnavailableException());
        }
        finally
        {
            if (acquired) _producers.Release();
            // Clearing Flight lets the next GetAsync start a new producer and makes the entry
            // evictable again.
            lock (_gate) { entry.Flight = null; entry.Cancellation = null; _pending--; }
        }
    }
}
