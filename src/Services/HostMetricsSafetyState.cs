/*
 * Keeps a per-host sampling gate in a JSON file next to the metrics database, so a host whose
 * sample never settled stays blocked across restarts. The constructor loads and checks the file
 * once. A missing file starts empty, but any other failure disables the gate, so every write
 * throws and IsSelected returns false. Each change takes _writes, builds a copied dictionary under
 * _gate, writes it through CommitAsync and only then swaps it in. A sample runs BeginAsync,
 * Attempt.Dispatch, then CompleteAsync, QuarantineAsync or SettleFailedAsync, and finally Dispose;
 * SetScopesAsync and ResetAsync raise the revision and cancel attempts whose scope moved.
 */
using System.Text.Json;
using Gizmo.Web.Api.Models;

namespace GizmoV3.Plugin.FenmeNo.Services;

/// <summary>Durable fail-closed sampling gate shared by every request and scope revision.</summary>
public sealed class HostMetricsSafetyState
{
    /// <summary>
    /// Host cap, checked on load, on SetScopesAsync input, and again after merging scopes with
    /// retained quarantined entries.
    /// </summary>
    public const int MaximumHosts = 2048;
    /// <summary>
    /// A 1 MiB bound, applied to the file size on load and to the serialized bytes on commit.
    /// </summary>
    private const int MaximumBytes = 1 << 20;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    /// <summary>
    /// Global scope revision. SetScopesAsync and ResetAsync raise it; begin, complete and
    /// quarantine commits keep it unchanged.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Guards _hosts, _revision, _active and _available, and is also held while Attempt.Dispatch
    /// starts the native call.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Serializes whole read-modify-commit sequences, because the file write awaits and cannot run
    /// under _gate.
    /// </summary>
    private readonly SemaphoreSlim _writes = new(1, 1);
    /// <summary>
    /// In-flight attempts by host. An attempt is added only after its pending marker is on disk,
    /// and Attempt.Dispose removes it.
    /// </summary>
    private readonly Dictionary<int, Attempt> _active = new();
    /// <summary>
    /// Replaced as a whole on commit and never edited in place, so readers under _gate see one
    /// consistent snapshot.
    /// </summary>
    private Dictionary<int, Entry> _hosts = new();
    /// <summary>
    /// Set to false by a failed load; no code sets it back.
    /// </summary>
    private bool _available = true;

    public HostMetricsSafetyState(HostMetricsStore store) : this(store.DatabasePath + ".safety.json") { }

    public HostMetricsSafetyState(string path)
    {
        _path = Path.GetFullPath(path);
        try
        {
            using var file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A file under two bytes cannot hold a JSON object.
            if (file.Length is < 2 or > MaximumBytes)
                throw new InvalidDataException("Invalid safety state size.");
            var bytes = new byte[(int)file.Length];
            file.ReadExactly(bytes);
            var document = JsonSerializer.Deserialize<Document>(bytes, Json) ?? throw new InvalidDataException();
            if (document.Version != 1 || document.Revision < 0 || document.Hosts is null || document.Hosts.Length > MaximumHosts)
                throw new InvalidDataException("Invalid safety state.");
            foreach (var host in document.Hosts)
            {
                // Rejects a non-positive id, a scope revision outside 0..document revision, an
                // unknown profile, a pending id that is not 32-hex GUID "N" form, or a reason
                // without a pending marker. Duplicate ids fail TryAdd.
                if (host.HostId < 1 || host.ScopeRevision < 0 || host.ScopeRevision > document.Revision ||
                    host.Profile is not null && !IsProfile(host.Profile) || host.Pending is { } pending && (!IsProfile(pending.Profile) || !Guid.TryParseExact(pending.Id, "N", out _)) ||
                    host.Reason is not null && host.Pending is null || !_hosts.TryAdd(host.HostId, host))
                    throw new InvalidDataException("Invalid safety host.");
            }
            // Set only after every host has passed, so a rejected file leaves the revision at
            // zero.
            _revision = document.Revision;
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        catch
        {
            // Fails closed. _hosts may already be partly filled, so it is cleared.
            _available = false;
            _hosts.Clear();
        }
    }

    public static bool IsProfile(string profile) =>
        profile is "basic" or "cpu" or "gpu" or "cpu-gpu";

    /// <summary>
    /// A host counts as quarantined when it has a pending marker and either a recorded reason or no
    /// live attempt. For example, after a restart a host pending with no reason and no attempt
    /// shows quarantined with reason "interrupted".
    /// </summary>
    public HostMetricsSafetyStatus State
    {
        get
        {
            lock (_gate)
            {
                return new(
                    _available,
                    _revision,
                    _hosts.Values.Count(h => h.Profile is not null),
                    _hosts.Values.OrderBy(h => h.HostId).Select(h => new HostMetricsHostSafety(
                        h.HostId,
                        h.Profile,
                        _active.ContainsKey(h.HostId),
                        h.Pending is not null && (h.Reason is not null || !_active.ContainsKey(h.HostId)),
                        h.Reason ?? (h.Pending is not null && !_active.ContainsKey(h.HostId) ? "interrupted" : null),
                        h.Pending?.At)).ToArray());
            }
        }
    }

    public bool IsSelected(int hostId)
    {
        // A pending marker left by a crash keeps the host unselected until ResetAsync clears it.
        lock (_gate) return _available && _hosts.TryGetValue(hostId, out var host) && host.Profile is not null && host.Pending is null;
    }

    public async Task<HostMetricsSafetyStatus> SetScopesAsync(IReadOnlyList<HostMetricsScope> scopes, CancellationToken token = default)
    {
        if (scopes.Count > MaximumHosts || scopes.Any(h => h.HostId < 1 || !IsProfile(h.Profile))
            || scopes.Select(h => h.HostId).Distinct().Count() != scopes.Count)
            throw new ArgumentException("Explicit unique hosts and known profiles are required.");
        await _writes.WaitAsync(token);
        try
        {
            DemandAvailable();
            long revision;
            Dictionary<int, Entry> next;
            Attempt[] stale;
            lock (_gate)
            {
                // checked makes overflow at long.MaxValue throw rather than wrap.
                revision = checked(_revision + 1);
                var selected = scopes.ToDictionary(h => h.HostId);
                next = new(_hosts);
                foreach (var old in _hosts.Values)
                {
                    // Example: host 3 was "cpu" and the new scopes omit it, so profile is null.
                    // With no pending marker it is dropped. With one, it stays with a null profile
                    // and reason "scope_changed", so the quarantine survives.
                    var profile = selected.GetValueOrDefault(old.HostId)?.Profile;
                    // An unchanged profile keeps its old ScopeRevision, so attempts on that host
                    // are not made stale.
                    if (profile == old.Profile) continue;
                    if (profile is null && old.Pending is null) next.Remove(old.HostId); else
                        next[old.HostId] = old with
                        {
                            Profile = profile,
                            ScopeRevision = revision,
                            Reason = old.Pending is null ? null : old.Reason ?? "scope_changed",
                        };
                }
                foreach (var host in scopes) if (!next.ContainsKey(host.HostId)) next[host.HostId] = new(host.HostId, host.Profile, revision);
                // The input was already checked against the limit, but quarantined hosts kept with
                // a null profile can push the merged count past it.
                if (next.Count > MaximumHosts) throw new InvalidOperationException("Retained quarantine host limit reached.");
                // An attempt is stale if its host is gone or the host's ScopeRevision moved.
                stale = _active.Values.Where(a => !next.TryGetValue(a.HostId, out var h) || h.ScopeRevision != a.ScopeRevision).ToArray();
            }
            await CommitAsync(next, revision, token);
            // Cancellation comes after the commit, so a failed write cancels nothing. Cancelled
            // attempts then fail DemandCurrent.
            foreach (var a in stale) a.Cancel();
            return State;
        }
        finally { _writes.Release(); }
    }

    /// <summary>
    /// Returns null if the host is not selected, already pending or already active. The pending
    /// marker is persisted before the attempt goes live, so a crash mid-sample leaves the host
    /// quarantined.
    /// </summary>
    public async Task<Attempt?> BeginAsync(int hostId, CancellationToken token = default)
    {
        await _writes.WaitAsync(token);
        Attempt? attempt = null;
        try
        {
            DemandAvailable();
            Dictionary<int, Entry> next;
            long revision;
            lock (_gate)
            {
                if (!_hosts.TryGetValue(hostId, out var host) || host.Profile is null || host.Pending is not null ||
                    _active.ContainsKey(hostId)) return null;
                var pending = new Pending(Guid.NewGuid().ToString("N"), host.Profile, DateTimeOffset.UtcNow);
                attempt = new(this, hostId, host.Profile, host.ScopeRevision, pending.Id);
                next = new(_hosts) { [hostId] = host with { Pending = pending, Reason = null } };
                revision = _revision;
            }
            // The callback runs under _gate right after the rename, so _active and _hosts change
            // together.
            await CommitAsync(next, revision, token, () => _active.Add(hostId, attempt));
            return attempt;
        }
        catch
        {
            // If the commit failed, the attempt was never added; Dispose still releases its token
            // source.
            attempt?.Dispose();
            throw;
        }
        finally { _writes.Release(); }
    }

    /// <summary>
    /// Clears the pending marker only while the attempt is current. DemandCurrent's
    /// OperationCanceledException leaves the marker, so the host stays quarantined. It does not
    /// leave _active until Dispose.
    /// </summary>
    public async Task CompleteAsync(Attempt attempt, CancellationToken token = default)
    {
        await _writes.WaitAsync(token);
        try
        {
            DemandAvailable();
            Dictionary<int, Entry> next;
            long revision;
            lock (_gate)
            {
                DemandCurrent(attempt);
                next = new(_hosts) { [attempt.HostId] = _hosts[attempt.HostId] with { Pending = null, Reason = null } };
                revision = _revision;
            }
            await CommitAsync(next, revision, token);
        }
        finally { _writes.Release(); }
    }

    /// <summary>
    /// Skips the scope checks so a stale attempt can still record why it failed. It does nothing if
    /// the marker no longer matches the attempt, and keeps the first reason recorded.
    /// </summary>
    public async Task QuarantineAsync(Attempt attempt, string reason, CancellationToken token = default)
    {
        if (reason is not ("interrupted" or "sample_failed" or "timeout")) throw new ArgumentException("Invalid quarantine reason.");
        await _writes.WaitAsync(token);
        try
        {
            DemandAvailable();
            Dictionary<int, Entry> next;
            long revision;
            lock (_gate)
            {
                if (!_hosts.TryGetValue(attempt.HostId, out var host) || host.Pending?.Id != attempt.Id) return;
                next = new(_hosts) { [attempt.HostId] = host with { Reason = host.Reason ?? reason } };
                revision = _revision;
            }
            await CommitAsync(next, revision, token);
        }
        finally { _writes.Release(); }
    }

    /// <summary>
    /// Returns true when the marker is cleared (nothing dispatched, or process exit confirmed) and
    /// false when the host is quarantined.
    /// </summary>
    public async Task<bool> SettleFailedAsync(Attempt attempt, string reason, CancellationToken token = default)
    {
        if (attempt.CanRetryWithoutQuarantine)
        {
            await CompleteAsync(attempt, token);
            return true;
        }
        await QuarantineAsync(attempt, reason, token);
        return false;
    }

    /// <summary>
    /// Needs an idle host with a pending marker. A host already dropped from scope is deleted;
    /// otherwise it rejoins with a new ScopeRevision.
    /// </summary>
    public async Task ResetAsync(int hostId, CancellationToken token = default)
    {
        await _writes.WaitAsync(token);
        try
        {
            DemandAvailable();
            Dictionary<int, Entry> next;
            long revision;
            lock (_gate)
            {
                if (_active.ContainsKey(hostId)) throw new InvalidOperationException("A sample is still in flight.");
                if (!_hosts.TryGetValue(hostId, out var host) || host.Pending is null) throw new InvalidOperationException("The host is not quarantined.");
                revision = checked(_revision + 1);
                next = new(_hosts);
                if (host.Profile is null) next.Remove(hostId);
                else next[hostId] = host with { Pending = null, Reason = null, ScopeRevision = revision };
            }
            await CommitAsync(next, revision, token);
        }
        finally { _writes.Release(); }
    }

    private void DemandAvailable()
    {
        lock (_gate)
        {
            if (!_available) throw new IOException("Safety state is unavailable.");
        }
    }

    /// <summary>
    /// Callers hold _gate. Every field of the attempt must still match the live entry and
    /// registration.
    /// </summary>
    private void DemandCurrent(Attempt attempt)
    {
        if (attempt.Token.IsCancellationRequested || !_active.TryGetValue(attempt.HostId, out var active) || !ReferenceEquals(active, attempt) ||
            !_hosts.TryGetValue(attempt.HostId, out var host) || host.ScopeRevision != attempt.ScopeRevision ||
            host.Profile != attempt.Profile || host.Pending?.Id != attempt.Id || host.Reason is not null)
            throw new OperationCanceledException("Sampling scope changed.");
    }

    /// <summary>
    /// Writes a uniquely named temp file with write-through and a disk flush, then renames it over
    /// the target under _gate. Cancellation is checked before the rename, so a cancelled commit
    /// leaves file and memory unchanged.
    /// </summary>
    private async Task CommitAsync(
        Dictionary<int, Entry> hosts,
        long revision,
        CancellationToken token,
        Action? committed = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new Document(1, revision, hosts.Values.OrderBy(h => h.HostId).ToArray()),
            Json);
        if (bytes.Length > MaximumBytes) throw new IOException("Safety state exceeds its bound.");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await file.WriteAsync(bytes, token);
                file.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            lock (_gate)
            {
                File.Move(temporary, _path, true);
                _hosts = hosts;
                _revision = revision;
                committed?.Invoke();
            }
        }
        finally
        {
            // After a successful rename the temp file is gone; any delete error is ignored.
            try { File.Delete(temporary); } catch { }
        }
    }

    private sealed record Pending(string Id, string Profile, DateTimeOffset At);

    /// <summary>
    /// Also the JSON shape of a host. ScopeRevision is the global revision when this host's profile
    /// last changed or was reset.
    /// </summary>
    private sealed record Entry(int HostId, string? Profile, long ScopeRevision, Pending? Pending = null, string? Reason = null);

    private sealed record Document(int Version, long Revision, Entry[] Hosts);

    /// <summary>
    /// Handle for one sample on one host. Its Token is cancelled when a scope change makes it
    /// stale.
    /// </summary>
    public sealed class Attempt : IDisposable
    {
        private HostMetricsSafetyState? _owner;
        private readonly CancellationTokenSource _cancel = new();
        /// <summary>
        /// ints rather than bools so Volatile.Read and Volatile.Write can be used.
        /// </summary>
        private int _dispatchStarted, _processExitConfirmed;
        private string _phase = "preparing";

        public int HostId { get; }
        public string Profile { get; }
        internal long ScopeRevision { get; }
        internal string Id { get; }
        public CancellationToken Token { get; }
        public bool DispatchStarted => Volatile.Read(ref _dispatchStarted) != 0;
        public bool ProcessExitConfirmed => Volatile.Read(ref _processExitConfirmed) != 0;
        public string Phase => Volatile.Read(ref _phase);
        /// <summary>
        /// Retry is allowed only if nothing was dispatched or the native process was confirmed to
        /// exit.
        /// </summary>
        public bool CanRetryWithoutQuarantine => !DispatchStarted || ProcessExitConfirmed;

        internal void SetPhase(string phase) => Volatile.Write(ref _phase, phase);

        internal void ConfirmProcessExit()
        {
            Volatile.Write(ref _processExitConfirmed, 1);
            SetPhase("reading");
        }

        internal Attempt(HostMetricsSafetyState owner, int hostId, string profile, long revision, string id)
        {
            _owner = owner;
            HostId = hostId;
            Profile = profile;
            ScopeRevision = revision;
            Id = id;
            Token = _cancel.Token;
        }

        /// <summary>
        /// Holding _gate means a scope swap cannot land between the check and the call's start. The
        /// flag is set first, so a call that throws still counts as dispatched. Only the call's
        /// synchronous part runs under the lock.
        /// </summary>
        public Task Dispatch(Func<Task> nativeCall, CancellationToken token)
        {
            var owner = _owner ?? throw new ObjectDisposedException(nameof(Attempt));
            lock (owner._gate)
            {
                token.ThrowIfCancellationRequested();
                owner.DemandCurrent(this);
                Volatile.Write(ref _dispatchStarted, 1);
                SetPhase("executing");
                return nativeCall();
            }
        }

        internal void Cancel()
        {
            // Disposal may already have happened, and token callbacks may throw.
            try { _cancel.Cancel(); }
            catch (Exception exception) when (exception is ObjectDisposedException or AggregateException) { }
        }

        /// <summary>
        /// Idempotent through Interlocked.Exchange. It removes the registration only if it is still
        /// this attempt, and leaves the file alone, so an unsettled marker later shows as
        /// "interrupted".
        /// </summary>
        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            lock (owner._gate)
            {
                if (owner._active.TryGetValue(HostId, out var active) && ReferenceEquals(active, this))
                    owner._active.Remove(HostId);
            }
            _cancel.Dispose();
        }
    }
}
