/*
 * Keeps inbound webhook events as one JSON file each in a spool directory, beside a quarantine
 * directory and a small JSON state file that holds the rejected and acknowledged counters. Enqueue
 * admits an event only after size, count, storage and free-disk checks, and writes it through a
 * temporary file. Take reads pending files oldest first in bounded batches, and the caller then
 * deletes them with Remove or moves them with MoveToQuarantine. Each refusal or quarantine raises
 * the rejected counter, and reconciliation stays required until AcknowledgeReconciliation records
 * that count while the quarantine is empty. Quarantined files leave through ExportQuarantineAsync,
 * which streams a ZIP with a SHA-256 receipt, and then through ArchiveExported, which deletes only
 * files whose hashes still match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Webhook
{
    /// <summary>
    /// Durable file-based queue for inbound webhook events, with storage
    /// budgets, a quarantine area and persisted reconciliation counters.
    /// </summary>
    public sealed class WebhookSpool
    {
        private readonly string _directory;
        private readonly string _quarantine;
        private readonly string _statePath;
        private readonly ILogger _logger;
        private readonly long _maxBytes;
        private readonly long _minFreeBytes;
        private readonly int _maxEvents;
        private readonly Func<long?> _freeBytes;
        /// <summary>
        /// Feeds the last six digits of each event file name, so two events written in the same
        /// tick still get distinct, ordered names.
        /// </summary>
        private long _sequence;
        /// <summary>
        /// Cached totals for the spool and quarantine directories. Refresh replaces them from disk,
        /// and the write, remove and move paths adjust them in between scans.
        /// </summary>
        private long _pendingBytes;
        private long _quarantineBytes;
        /// <summary>
        /// Rejected and acknowledged together form the persisted reconciliation gap: while rejected
        /// exceeds acknowledged, missed events have not been reconciled.
        /// </summary>
        private long _rejected;
        private long _acknowledged;
        private int _pendingCount;
        private int _quarantineCount;
        /// <summary>
        /// Limits disk rescans to one per 30 seconds unless a caller forces one.
        /// </summary>
        private DateTime _lastScan;
        /// <summary>
        /// Shared throttle for the admission-failure and refusal log messages, so both together log
        /// at most once a minute.
        /// </summary>
        private DateTime _lastWarning;
        private string? _storageError;
        /// <summary>
        /// Set when the counters could not be written to or read from disk. It keeps
        /// RequiresReconciliation true even if rejected equals acknowledged.
        /// </summary>
        private bool _gapPersistenceFailed;
        /// <summary>
        /// While set, AdmissionError refuses every new event, because the cached budgets may be
        /// stale.
        /// </summary>
        private bool _scanFailed;

        /// <summary>
        /// Tag written into every export receipt. ArchiveExported refuses any receipt that does not
        /// carry exactly this value.
        /// </summary>
        public const string ArchiveFormat = "fenmeno-webhook-quarantine-v1";

        private const long MaxEventBytes = WebhookLimits.MaxEventBytes;
        private const long MaxBatchBytes = WebhookLimits.MaxBatchBytes;
        private const long MaxArchiveBytes = WebhookLimits.MaxExportBytes;
        private const int MaxArchiveItems = WebhookLimits.MaxExportEvents;

        private readonly Lock _gate = new();

        public WebhookSpool(
            string directory,
            ILogger logger,
            long maxBytes = WebhookLimits.MaxStorageBytes,
            int maxEvents = WebhookLimits.MaxQueuedEvents,
            long minFreeBytes = WebhookLimits.MinFreeDiskBytes,
            Func<long?>? freeBytes = null)
        {
            _directory = Path.GetFullPath(directory);
            // The quarantine directory and the state file sit next to the spool directory, in its
            // parent, not inside it.
            _quarantine = Path.Combine(Path.GetDirectoryName(_directory)!, "quarantine");
            _statePath = Path.Combine(Path.GetDirectoryName(_directory)!, "webhook-storage-state.json");
            _logger = logger;
            _maxBytes = maxBytes;
            _maxEvents = maxEvents;
            _minFreeBytes = minFreeBytes;
            // With no probe supplied, free space is read from the drive holding the spool. A
            // failure gives null, which AdmissionError turns into free_disk_space_unknown and so
            // blocks admission.
            _freeBytes = freeBytes ?? (() =>
            {
                try
                {
                    return new DriveInfo(Path.GetPathRoot(_directory)!).AvailableFreeSpace;
                }
                catch
                {
                    return null;
                }
            });

            Directory.CreateDirectory(_directory);
            // A leftover .tmp file means an earlier Enqueue stopped between write and rename. It
            // is moved to quarantine with the .tmp suffix dropped, so "x.json.tmp" becomes
            // "x.json" and can be exported like any other quarantined event.
            foreach (var partial in Directory.EnumerateFiles(_directory, "*.json.tmp"))
            {
                try
                {
                    Directory.CreateDirectory(_quarantine);
                    File.Move(partial, Path.Combine(_quarantine, Path.GetFileNameWithoutExtension(partial)));
                }
                catch
                {
                    // A temp file that cannot be moved stays in the spool and keeps this error
                    // visible in the snapshot until a later Enqueue succeeds.
                    _storageError = "interrupted_write_needs_recovery";
                }
            }

            try
            {
                if (File.Exists(_statePath))
                {
                    using var state = JsonDocument.Parse(File.ReadAllText(_statePath));
                    _rejected = state.RootElement.GetProperty("rejected").GetInt64();
                    _acknowledged = state.RootElement.GetProperty("acknowledged").GetInt64();
                }
            }
            catch
            {
                // An unreadable state file leaves the counters unknown. Setting rejected to 1
                // against acknowledged 0 makes the gap visible, so reconciliation is demanded
                // rather than silently skipped.
                _rejected = 1;
                _gapPersistenceFailed = true;
                _storageError = "storage_state_unreadable";
            }

            lock (_gate)
            {
                Refresh();
                // Quarantined files that the counters do not yet reflect, such as recovered temp
                // files, are added to rejected. With rejected 5, acknowledged 5 and 2 quarantined
                // files, rejected becomes 7 and reconciliation is required again.
                if (_quarantineCount > 0 && _rejected == _acknowledged)
                {
                    _rejected += _quarantineCount;
                    PersistState();
                }
            }
        }

        public int Count
        {
            get
            {
                lock (_gate)
                {
                    // Uses the throttled scan, so the count may lag the disk by up to 30 seconds,
                    // apart from changes this instance made itself.
                    Refresh();
                    return _pendingCount;
                }
            }
        }

        public long Rejected
        {
            get
            {
                lock (_gate)
                {
                    return _rejected;
                }
            }
        }

        public bool RequiresReconciliation
        {
            get
            {
                lock (_gate)
                {
                    // A failed persist counts as an open gap, because the on-disk counters may not
                    // match memory.
                    return _rejected > _acknowledged || _gapPersistenceFailed;
                }
            }
        }

        public object StorageSnapshot()
        {
            lock (_gate)
            {
                Refresh();
                var free = _freeBytes();
                // Passing zero bytes asks whether any event could be admitted right now. The
                // admission error, if there is one, is reported in preference to the last storage
                // error.
                var admissionError = AdmissionError(0, free);
                return new
                {
                    pendingCount = _pendingCount,
                    pendingBytes = _pendingBytes,
                    quarantineCount = _quarantineCount,
                    quarantineBytes = _quarantineBytes,
                    totalBytes = _pendingBytes + _quarantineBytes,
                    maxBytes = _maxBytes,
                    maxEvents = _maxEvents,
                    minFreeBytes = _minFreeBytes,
                    freeBytes = free,
                    admissionBlocked = admissionError != null,
                    error = admissionError ?? _storageError,
                    rejected = _rejected,
                    acknowledged = _acknowledged,
                    requiresReconciliation = RequiresReconciliation,
                    gapPersistenceFailed = _gapPersistenceFailed,
                    action = "Correct receiver/settings, export quarantine ZIP, verify receipt and explicitly archive exported files; reconcile missed club data before acknowledging the gap"
                };
            }
        }

        public bool Enqueue(string json)
        {
            lock (_gate)
            {
                Refresh();
                var bytes = Encoding.UTF8.GetByteCount(json);
                // The per-event size limit is checked first. Otherwise the first failing budget
                // wins, in the order set by AdmissionError.
                var error = bytes > MaxEventBytes ? "event_too_large" : AdmissionError(bytes, _freeBytes());
                if (error != null)
                {
                    Reject(error);
                    return false;
                }

                // The name is 20 zero-padded UTC ticks, a dash and the sequence modulo 1,000,000
                // padded to six digits. Ordinal sorting therefore gives arrival order, and
                // ArchiveExported's name pattern matches exactly this shape.
                var name = $"{DateTime.UtcNow.Ticks:D20}-{Interlocked.Increment(ref _sequence) % 1_000_000L:D6}.json";
                var path = Path.Combine(_directory, name);
                var temp = path + ".tmp";
                try
                {
                    // Writing to a .tmp file and then renaming means a reader never sees a
                    // half-written .json file. A crash leaves only the .tmp file, which the
                    // constructor recovers into quarantine.
                    File.WriteAllText(temp, json, new UTF8Encoding(false));
                    File.Move(temp, path);
                    _pendingBytes += bytes;
                    _pendingCount++;
                    // A successful write clears any earlier storage error, such as a
                    // recovered-write or refusal reason.
                    _storageError = null;
                    return true;
                }
                catch (Exception ex)
                {
                    if (DateTime.UtcNow - _lastWarning > TimeSpan.FromMinutes(1))
                    {
                        _logger.LogError(ex, "FenmeNo webhook: durable event admission failed; reconciliation required");
                        _lastWarning = DateTime.UtcNow;
                    }
                    // A write failure counts as a rejection just like a budget refusal, so the
                    // lost event raises the reconciliation gap.
                    Reject("storage_write_failed");
                    try
                    {
                        // Cleanup is best effort; a temp file that cannot be deleted is still
                        // counted by ScanDirectory and later recovered by the constructor.
                        File.Delete(temp);
                    }
                    catch
                    {
                    }
                    return false;
                }
            }
        }

        private string? AdmissionError(long bytes, long? free)
        {
            if (_scanFailed)
                return "storage_scan_failed";
            // Pending and quarantined files share one event budget, so a full quarantine also
            // stops admission.
            if (_pendingCount + _quarantineCount >= _maxEvents)
                return "event_budget_exhausted";
            // The subtraction form compares the event against the space left. With max 100 MB, 60
            // MB pending and 30 MB quarantined, a 15 MB event exceeds the 10 MB left and is
            // refused.
            if (bytes > _maxBytes - _pendingBytes - _quarantineBytes)
                return "storage_budget_exhausted";
            if (!free.HasValue)
                return "free_disk_space_unknown";
            // The disk reserve must still hold after the write. With 600 MB free, a 512 MB reserve
            // and a 100 MB event, 500 MB would remain, so the event is refused.
            if (free.Value - bytes < _minFreeBytes)
                return "disk_reserve_reached";
            return null;
        }

        private void Reject(string reason)
        {
            _storageError = reason;
            // Counted and persisted before logging, so the gap survives a restart even when the
            // log line is suppressed by the throttle.
            _rejected++;
            PersistState();
            if (DateTime.UtcNow - _lastWarning > TimeSpan.FromMinutes(1))
            {
                _logger.LogError(
                    "FenmeNo webhook: new event admission refused ({Reason}); stored events preserved, missed data MUST be reconciled, rejected count {Count}",
                    reason, _rejected);
                _lastWarning = DateTime.UtcNow;
            }
        }

        private void PersistState()
        {
            var temp = _statePath + ".tmp";
            try
            {
                // The counters are written to a temporary file and flushed through to disk before
                // the rename replaces the old state. A crash therefore leaves either the old state
                // or the new one, never a truncated file.
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, new { rejected = _rejected, acknowledged = _acknowledged });
                    stream.Flush(true);
                }
                File.Move(temp, _statePath, true);
                _gapPersistenceFailed = false;
            }
            catch
            {
                // Swallowed so that a refusal path never throws. The flag then keeps
                // reconciliation required and is reported in the snapshot.
                _gapPersistenceFailed = true;
            }
        }

        public bool AcknowledgeReconciliation(long rejectedCount)
        {
            lock (_gate)
            {
                // A forced scan makes the quarantine check below use the current disk contents
                // rather than a cached count.
                Refresh(true);
                // The caller must echo the exact current rejected count, so any rejection that
                // arrived after it read the count keeps the gap open. Files still in quarantine
                // must first be exported and archived.
                if (rejectedCount != _rejected || _quarantineCount > 0)
                    return false;

                _acknowledged = rejectedCount;
                PersistState();
                // The in-memory acknowledgement stands even if persisting fails. False then tells
                // the caller the state file did not record it.
                return !_gapPersistenceFailed;
            }
        }

        private void Refresh(bool force = false)
        {
            // Outside a forced call, a scan younger than 30 seconds is trusted.
            if (!force && DateTime.UtcNow - _lastScan < TimeSpan.FromSeconds(30))
                return;

            try
            {
                var pending = ScanDirectory(_directory);
                _pendingCount = pending.Count;
                _pendingBytes = pending.Bytes;
                var quarantined = ScanDirectory(_quarantine);
                _quarantineCount = quarantined.Count;
                _quarantineBytes = quarantined.Bytes;
                _lastScan = DateTime.UtcNow;
                _scanFailed = false;
            }
            catch
            {
                // Old counts are kept, and _lastScan is not advanced, so the next call retries the
                // scan at once while admission stays blocked.
                _storageError = "storage_scan_failed";
                _scanFailed = true;
            }
        }

        /// <summary>
        /// Returns up to max parseable events, oldest first, without deleting them. Each returned
        /// item stays on disk until the caller passes it to Remove or MoveToQuarantine.
        /// </summary>
        public IReadOnlyList<SpoolItem> Take(int max)
        {
            lock (_gate)
            {
                var items = new List<SpoolItem>(Math.Min(max, 100));
                long batchBytes = 0;
                try
                {
                    foreach (var file in Directory.EnumerateFiles(_directory, "*.json").OrderBy(p => p, StringComparer.Ordinal))
                    {
                        if (items.Count >= max)
                            break;

                        try
                        {
                            var length = new FileInfo(file).Length;
                            // An oversized file is quarantined, which also raises the rejected
                            // count, and the scan continues with the next file.
                            if (length > MaxEventBytes)
                            {
                                MoveToQuarantine([new SpoolItem(file, "")]);
                                continue;
                            }
                            // The first item is always taken whatever its size. Later items stop
                            // the batch once they would pass the batch limit: with a 1,000 byte
                            // limit and 700 bytes taken, a 400-byte file ends the batch.
                            if (items.Count > 0 && length > MaxBatchBytes - batchBytes)
                                break;

                            var json = File.ReadAllText(file);
                            try
                            {
                                // Parsed only to check that the text is valid JSON. Unparseable
                                // files are quarantined rather than handed to the caller.
                                using (JsonDocument.Parse(json))
                                {
                                }
                            }
                            catch (JsonException)
                            {
                                MoveToQuarantine([new SpoolItem(file, "")]);
                                continue;
                            }

                            items.Add(new SpoolItem(file, json));
                            batchBytes += length;
                        }
                        catch (FileNotFoundException)
                        {
                        }
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    // A missing spool directory gives an empty batch and is recreated for later
                    // writes.
                    Directory.CreateDirectory(_directory);
                }
                return items;
            }
        }

        public void Remove(IEnumerable<SpoolItem> items)
        {
            lock (_gate)
            {
                foreach (var item in items)
                {
                    try
                    {
                        // A file that is already gone is skipped without touching the counters, so
                        // repeated Remove calls do not count it twice.
                        var info = new FileInfo(item.Path);
                        if (!info.Exists)
                            continue;

                        var length = info.Length;
                        // The length is read before deleting so the cached byte total drops by the
                        // file's real size. A failed delete leaves the file and the counters
                        // unchanged.
                        File.Delete(item.Path);
                        _pendingCount--;
                        _pendingBytes -= length;
                    }
                    catch
                    {
                    }
                }
            }
        }

        public int Trim(int maxItems)
        {
            lock (_gate)
            {
                // Forces a rescan of both directories so the cached counts match the disk; no file
                // is removed here.
                Refresh(true);
            }
            return 0;
        }

        public int MoveToQuarantine(IEnumerable<SpoolItem> items)
        {
            lock (_gate)
            {
                Directory.CreateDirectory(_quarantine);
                var moved = 0;
                foreach (var item in items)
                {
                    try
                    {
                        var info = new FileInfo(item.Path);
                        if (!info.Exists)
                            continue;

                        var length = info.Length;
                        // The file keeps its name in quarantine. Any move failure, including an
                        // existing file with that name, leaves the item pending and uncounted.
                        File.Move(item.Path, Path.Combine(_quarantine, Path.GetFileName(item.Path)));
                        moved++;
                        _pendingCount--;
                        _pendingBytes -= length;
                        _quarantineCount++;
                        _quarantineBytes += length;
                    }
                    catch
                    {
                    }
                }
                if (moved > 0)
                {
                    // Each quarantined event counts as a rejection, so it must be reconciled and
                    // later acknowledged.
                    _rejected += moved;
                    PersistState();
                }
                return moved;
            }
        }

        public async Task ExportQuarantineAsync(Stream destination, CancellationToken cancellationToken)
        {
            string[] files;
            lock (_gate)
            {
                // The file list is taken under the lock, capped at the item limit and ordered by
                // name. The ZIP is then written without holding the lock, so writes and dequeues
                // are not blocked during a slow export.
                files = Directory.Exists(_quarantine)
                    ? Directory.EnumerateFiles(_quarantine, "*.json").Order(StringComparer.Ordinal).Take(MaxArchiveItems).ToArray()
                    : Array.Empty<string>();
            }

            // Using declarations dispose in reverse order, so the archive finishes and writes its
            // trailing metadata into this wrapper before the wrapper's own dispose flushes those
            // bytes to the destination.
            await using var output = new ArchiveOutput(destination, cancellationToken);
            await using var archive = await ZipArchive.CreateAsync(output, ZipArchiveMode.Create, true, null, cancellationToken);

            var receipt = new ArchiveReceipt(ArchiveFormat, new List<ArchivedEvent>());
            long totalBytes = 0;
            var buffer = new byte[64 * 1024];
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                FileStream source;
                try
                {
                    source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length,
                        FileOptions.Asynchronous | FileOptions.SequentialScan);
                }
                catch (FileNotFoundException)
                {
                    continue;
                }

                await using (source)
                {
                    var remaining = source.Length;
                    // The first file that would pass the total byte cap ends the export. That file
                    // and every later one are left out of both the ZIP and the receipt, so
                    // ArchiveExported cannot delete them.
                    if (remaining > MaxArchiveBytes - totalBytes)
                        break;
                    totalBytes += remaining;

                    var entry = archive.CreateEntry("events/" + Path.GetFileName(file), CompressionLevel.Fastest);
                    await using var entryStream = await entry.OpenAsync(cancellationToken);
                    // The hash covers exactly the bytes written to the entry, so the receipt
                    // describes what the archive holds.
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    while (remaining > 0)
                    {
                        var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), cancellationToken);
                        // A file that shrinks mid-copy aborts the export before the receipt entry
                        // is written. A file that grew is copied only up to its length at open.
                        if (read == 0)
                            throw new EndOfStreamException("Quarantine event changed during export; no archive receipt issued");

                        remaining -= read;
                        hash.AppendData(buffer, 0, read);
                        await entryStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    }
                    receipt.Items.Add(new ArchivedEvent(
                        Path.GetFileName(file),
                        Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant()));
                }
            }

            // The receipt is written last, so it lists only events whose entries were fully
            // copied.
            await using (var receiptStream = await archive.CreateEntry("receipt.json").OpenAsync(cancellationToken))
            {
                await JsonSerializer.SerializeAsync(receiptStream, receipt, (JsonSerializerOptions?)null, cancellationToken);
            }
        }

        public (int Archived, int Retained) ArchiveExported(ArchiveReceipt receipt)
        {
            lock (_gate)
            {
                // The receipt is expected to be the one produced by ExportQuarantineAsync, so its
                // format and item limit mirror the export.
                if (receipt.Format != ArchiveFormat || receipt.Items == null || receipt.Items.Count > MaxArchiveItems)
                    throw new ArgumentException("Invalid export receipt", nameof(receipt));

                var archived = 0;
                var refused = 0;
                long totalBytes = 0;
                foreach (var item in receipt.Items)
                {
                    // Each name must be a bare file name in the spool's own naming pattern, and
                    // each hash must be 64 hex characters. This keeps every resolved path inside
                    // the quarantine directory.
                    if (item is null
                        || item.Name == null
                        || item.Name.Length > 100
                        || Path.GetFileName(item.Name) != item.Name
                        || !Regex.IsMatch(item.Name, "^\\d{20}-\\d{6}\\.json$")
                        || item.Sha256 == null
                        || item.Sha256.Length != 64
                        || !item.Sha256.All(char.IsAsciiHexDigit))
                    {
                        refused++;
                        continue;
                    }

                    var path = Path.Combine(_quarantine, item.Name);
                    try
                    {
                        // Opening with FileShare.Delete allows the delete below while this stream
                        // is still open.
                        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                        if (stream.Length > MaxArchiveBytes - totalBytes)
                        {
                            refused++;
                            continue;
                        }
                        totalBytes += stream.Length;
                        // ToHexString yields uppercase while the export writes lowercase, hence
                        // the case-insensitive match. A file changed since export no longer
                        // matches and is kept.
                        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            refused++;
                            continue;
                        }

                        var length = stream.Length;
                        File.Delete(path);
                        // Only the quarantine counters drop. Rejected is unchanged, because
                        // acknowledging the gap is a separate step in AcknowledgeReconciliation.
                        _quarantineCount--;
                        _quarantineBytes -= length;
                        archived++;
                    }
                    catch
                    {
                        refused++;
                    }
                }
                return (archived, refused);
            }
        }

        /// <summary>
        /// Counts files and sums their sizes. A file deleted between listing and reading is
        /// skipped.
        /// </summary>
        internal static (int Count, long Bytes) ScanDirectory(string path)
        {
            if (!Directory.Exists(path))
                return (0, 0L);

            var count = 0;
            long bytes = 0;
            // The pattern also matches .json.tmp files, so interrupted writes are counted against
            // the budgets until they are recovered.
            foreach (var file in Directory.EnumerateFiles(path, "*.json*"))
            {
                try
                {
                    bytes += new FileInfo(file).Length;
                    count++;
                }
                catch (FileNotFoundException)
                {
                }
            }
            return (count, bytes);
        }

        public sealed record ArchivedEvent(string Name, string Sha256);

        public sealed record ArchiveReceipt(string Format, List<ArchivedEvent> Items);

        /// <summary>
        /// Quarantine calls from Take pass an empty Json, since only the path is used when moving a
        /// file.
        /// </summary>
        public sealed record SpoolItem(string Path, string Json);

        /// <summary>
        /// Write-only stream that buffers the ZIP writer's synchronous metadata
        /// writes and forwards them on the next asynchronous write or flush.
        /// </summary>
        private sealed class ArchiveOutput : Stream
        {
            private Stream _destination;
            private CancellationToken _cancellationToken;
            private readonly MemoryStream _pending;
            /// <summary>
            /// Caps the bytes held between asynchronous writes at 1 MiB. Going past it throws
            /// instead of growing memory without bound.
            /// </summary>
            private const int MaxSynchronousMetadata = 1024 * 1024;

            public ArchiveOutput(Stream destination, CancellationToken cancellationToken)
            {
                _destination = destination;
                _cancellationToken = cancellationToken;
                _pending = new MemoryStream();
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();

            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }

            /// <summary>
            /// Left empty so that a synchronous flush never blocks on the destination; buffered
            /// bytes wait for the next asynchronous write or flush.
            /// </summary>
            public override void Flush()
            {
            }

            public override async Task FlushAsync(CancellationToken token)
            {
                if (_pending.Length == 0)
                    return;

                // GetBuffer avoids a copy. The checked cast cannot overflow, because Write keeps
                // the buffer at or under 1 MiB.
                await _destination.WriteAsync(_pending.GetBuffer().AsMemory(0, checked((int)_pending.Length)), token);
                _pending.SetLength(0);
                _pending.Position = 0;
            }

            public override void Write(byte[] buffer, int offset, int count)
                => Write(buffer.AsSpan(offset, count));

            public override void Write(ReadOnlySpan<byte> buffer)
            {
                if (buffer.Length > MaxSynchronousMetadata - _pending.Length)
                    throw new IOException("ZIP metadata buffer exceeded");
                _pending.Write(buffer);
            }

            public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default)
            {
                // Buffered metadata is sent before the new data so that bytes reach the
                // destination in the order the ZIP writer produced them.
                await FlushAsync(token);
                await _destination.WriteAsync(buffer, token);
            }

            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
                => WriteAsync(buffer.AsMemory(offset, count), token).AsTask();

            public override async ValueTask DisposeAsync()
            {
                try
                {
                    // Sends whatever the archive wrote during its own dispose. The destination
                    // stream is not disposed here, so its owner still controls it.
                    await FlushAsync(_cancellationToken);
                }
                finally
                {
                    _pending.Dispose();
                }
                GC.SuppressFinalize(this);
            }

            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
