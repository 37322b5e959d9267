/*
 * Persists an on/off switch for game progress collection to a JSON file and hands out at most one
 * active Lease for collection work. SetEnabledAsync applies an optimistic revision check, writes a
 * temporary file and moves it over the target. It then bumps a generation counter and, when
 * disabling, cancels active leases. _writes serialises whole writes including file I/O, while
 * _gate guards the in-memory fields. A lease stays current only while collection is enabled, its
 * generation matches, it is still registered and it has not been cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

/// <summary>
/// CancelRequested is true when collection is disabled but leases are still registered.
/// </summary>
public sealed record GameProgressCollectionState(
    bool Enabled,
    int InFlight,
    bool CancelRequested,
    string Revision,
    bool HistoryRetained = true,
    bool RequiresRestart = false);

public sealed class GameProgressSettingsConflictException : InvalidOperationException;

public sealed partial class GameProgressCollectionControl
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    private readonly SemaphoreSlim _writes = new(1, 1);
    private readonly string _path;
    private readonly bool _configured;
    private readonly HashSet<Lease> _active = new();
    private bool _enabled;
    private string _revision;
    /// <summary>
    /// Increments on each applied change, so leases taken before a toggle stop reporting IsCurrent.
    /// </summary>
    private long _generation;
    private bool _loaded;

    public const string FileName = "fenmeno-game-progress-lab.collection.json";

    public GameProgressCollectionControl(string path, bool configured)
    {
        // Resolves a relative path once, at construction.
        _path = System.IO.Path.GetFullPath(path);
        _configured = configured;
        // The "N" format gives 32 lowercase hex digits, which matches IsRevision.
        _revision = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Exactly 32 lowercase hex characters. An uppercase digit or a hyphenated GUID fails.
    /// </summary>
    public static bool IsRevision(string? value) =>
        value is { Length: 32 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public GameProgressCollectionState State
    {
        get
        {
            lock (_gate)
            {
                Load();
                // Every access path calls Load() under _gate.
                return new(_enabled, _active.Count, !_enabled && _active.Count > 0, _revision);
            }
        }
    }

    public async Task<GameProgressCollectionState> SetEnabledAsync(bool enabled, string? revision, CancellationToken token = default)
    {
        if (!IsRevision(revision)) throw new ArgumentException("Invalid collection revision.");
        await _writes.WaitAsync(token);
        try
        {
            lock (_gate)
            {
                Load();
                if (!_configured) throw new InvalidOperationException("Game progress is not provisioned.");
                if (!string.Equals(_revision, revision, StringComparison.Ordinal)) throw new GameProgressSettingsConflictException();
                // If the switch is already in the requested state, nothing is written and the
                // revision is unchanged.
                if (_enabled == enabled) return new(_enabled, _active.Count, !_enabled && _active.Count > 0, _revision);
            }
            // A new revision makes any caller still holding the old one get a conflict.
            var nextRevision = Guid.NewGuid().ToString("N");
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new Settings(1, enabled, nextRevision), Json);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            // The unique temporary name beside the target keeps the move within one directory.
            var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails rather than reuse an existing file. WriteThrough plus
                // Flush(true) pushes the bytes to disk before the rename.
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    await output.WriteAsync(bytes, token);
                    output.Flush(true);
                }
                // Cancellation is checked before the move, so a cancelled call leaves both the
                // file and the in-memory state unchanged.
                token.ThrowIfCancellationRequested();
                File.Move(temporary, _path, overwrite: true);
            }
            finally { try { File.Delete(temporary); } catch (IOException) { } }

            Lease[] toCancel;
            lock (_gate)
            {
                // Memory is updated only after the file is replaced, so a failed write keeps the
                // prior state.
                _enabled = enabled;
                _revision = nextRevision;
                _generation++;
                // Leases are snapshotted under _gate but cancelled outside it, so token callbacks
                // do not run while the lock is held.
                toCancel = enabled ? Array.Empty<Lease>() : _active.ToArray();
            }
            foreach (var lease in toCancel) lease.Cancel();
            return State;
        }
        finally { _writes.Release(); }
    }

    public Lease? TryBegin()
    {
        lock (_gate)
        {
            Load();
            // Returns null while any lease is still registered, including one cancelled by a
            // disable but not yet disposed.
            if (!_enabled || !_configured || _active.Count is not 0) return null;
            var lease = new Lease(this, _generation);
            _active.Add(lease);
            return lease;
        }
    }

    private sealed record Settings(int Version, bool Enabled, string Revision);

    public sealed class Lease : IDisposable
    {
        private GameProgressCollectionControl? _owner;
        private readonly CancellationTokenSource _source = new();
        private readonly long _generation;
        public CancellationToken Token { get; }
        internal Lease(GameProgressCollectionControl owner, long generation)
        {
            _owner = owner; _generation = generation; Token = _source.Token;
        }
        public bool IsCurrent
        {
            get
            {
                var owner = Volatile.Read(ref _owner);
                if (owner is null) return false;
                lock (owner._gate) return owner._enabled && owner._configured &&
                    owner._generation == _generation && owner._active.Contains(this) && !Token.IsCancellationRequested;
            }
        }
        internal void Cancel()
        {
            // Ignores a source already disposed by a concurrent Dispose, and exceptions thrown by
            // cancellation callbacks.
            try { _source.Cancel(); }
            catch (Exception e) when (e is ObjectDisposedException or AggregateException) { }
        }
        public void Dispose()
        {
            // Only the first Dispose gets the owner back, so unregistering and disposing the
            // source happen once.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            lock (owner._gate) owner._active.Remove(this);
            _source.Dispose();
        }
    }
}
