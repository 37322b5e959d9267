/*
 * Keeps per-host hardware telemetry in a SQLite file with three tables: raw samples, fixed-length
 * rollup buckets holding sums and counts or peaks, and one latest JSON snapshot per host.
 * AppendAsync checks and normalizes a sample, then writes all three tables in one transaction.
 * ReadAsync, ReportAsync and LatestAsync read them back; each picks raw samples or rollups by
 * whether the range reaches past detail retention. Every public database call waits on one
 * semaphore and opens its own connection, and Open creates the schema only once per instance.
 * Retention deletes and quota eviction run from AppendAsync through Cleanup, so they happen only
 * while samples arrive.
 */
using System.Text.Json;
using GizmoV3.Plugin.FenmeNo.Helpers;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed class HostMetricsStore : IDisposable
{
    /// <summary>
    /// Uses the plugin directory and the system clock. Only this constructor sets the logger, so a
    /// store built with the other constructor logs no quota warnings.
    /// </summary>
    public HostMetricsStore(ILogger<HostMetricsStore> logger) : this(
        Path.Combine(PathHelper.PluginDir, "fenmeno-host-metrics.sqlite"), TimeProvider.System)
        => _logger = logger;
    private readonly string _path;
    private readonly TimeProvider _time;
    private readonly ILogger<HostMetricsStore>? _logger;
    /// <summary>
    /// Permits one holder at a time, so database calls never overlap. It also guards _initialized
    /// and _nextCleanup.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads for both the stored snapshot
    /// and report JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Set only after the whole schema step succeeds, so a failed first Open retries the schema on
    /// the next call.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Starts at DateTimeOffset.MinValue, so the first append always runs the retention deletes.
    /// </summary>
    private DateTimeOffset _nextCleanup;
    public HostMetricsPolicy Policy { get; }
    public string DatabasePath => _path;

    /// <summary>
    /// The policy is checked once here. Later code divides by RollupSeconds and sizes quotas from
    /// MaximumDatabaseBytes without checking again.
    /// </summary>
    public HostMetricsStore(string databasePath, TimeProvider time, HostMetricsPolicy? policy = null)
    {
        _path = Path.GetFullPath(databasePath);
        _time = time;
        Policy = policy ?? new HostMetricsPolicy();
        if (Policy.DetailRetentionHours is < 1 or > 168 || Policy.RetentionDays is < 1 or > 31 ||
            Policy.RollupSeconds is < 60 or > 3600 || Policy.MaximumDatabaseBytes < 256L * 1024)
            throw new ArgumentException("Invalid host metrics storage policy");
    }

    /// <summary>
    /// Turns a REAL read back from SQLite into a whole byte count by rounding. The checked cast
    /// throws OverflowException outside the long range; null stays null.
    /// </summary>
    private static long? Bytes(double? value) => value is null ? null : checked((long)Math.Round(value.Value));

    private HostMetricsSqlite Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var db = new HostMetricsSqlite(_path);
        try
        {
            if (!_initialized)
            {
                // auto_vacuum is set before any CREATE TABLE, because SQLite applies a change in
                // that mode only to a database that has no tables yet.
                db.Execute("PRAGMA journal_mode=WAL");
                db.Execute("PRAGMA synchronous=NORMAL");
                db.Execute("PRAGMA auto_vacuum=INCREMENTAL");
                db.Execute("PRAGMA wal_autocheckpoint=128");
                db.Execute("CREATE TABLE IF NOT EXISTS fenmeno_metrics_meta (version INTEGER NOT NULL)");
                // A new database gets version 1. Any other stored version stops the open with
                // IOException before a table is touched.
                if (db.Scalar("SELECT COUNT(*) FROM fenmeno_metrics_meta") == 0) db.Execute("INSERT INTO fenmeno_metrics_meta(version) VALUES (1)");
                if (db.Scalar("SELECT version FROM fenmeno_metrics_meta LIMIT 1") != 1)
                    throw new IOException("Host metrics database schema is newer than this plugin");
                // Samples hold one REAL per metric. Rollups add an _count column for each non-peak
                // metric, so an average is rebuilt as the sum divided by the count.
                var samples = string.Join(",", Metrics.Select(m => $"{m.Column} REAL"));
                var rollups = string.Join(",", Metrics.Select(m => $"{m.Column} REAL" + (m.Peak ? "" : $",{m.Column}_count INTEGER NOT NULL DEFAULT 0")));
                // The key is branch, host and the sample time in Unix milliseconds, so one host
                // can hold only one sample per millisecond.
                db.Execute($"CREATE TABLE IF NOT EXISTS fenmeno_metrics_samples (branch_id INTEGER NOT NULL,host_id INTEGER NOT NULL,at INTEGER NOT NULL,{samples},PRIMARY KEY(branch_id,host_id,at)) WITHOUT ROWID");
                db.Execute("CREATE INDEX IF NOT EXISTS fenmeno_metrics_samples_time ON fenmeno_metrics_samples(at)");
                // Here at is the bucket start. first_at and last_at keep the earliest and latest
                // sample merged into the bucket, and reads use them to drop buckets that reach
                // outside the range.
                db.Execute($"CREATE TABLE IF NOT EXISTS fenmeno_metrics_rollups (branch_id INTEGER NOT NULL,host_id INTEGER NOT NULL,at INTEGER NOT NULL,first_at INTEGER NOT NULL,last_at INTEGER NOT NULL,{rollups},PRIMARY KEY(branch_id,host_id,at)) WITHOUT ROWID");
                db.Execute("CREATE INDEX IF NOT EXISTS fenmeno_metrics_rollups_time ON fenmeno_metrics_rollups(at)");
                db.Execute("CREATE TABLE IF NOT EXISTS fenmeno_metrics_latest (branch_id INTEGER NOT NULL,host_id INTEGER NOT NULL,at INTEGER NOT NULL,json TEXT NOT NULL,PRIMARY KEY(branch_id,host_id)) WITHOUT ROWID");
                // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so the C: drive
                // columns are added here when a table lacks them.
                EnsureDiskHistoryColumns(db, "fenmeno_metrics_samples", false);
                EnsureDiskHistoryColumns(db, "fenmeno_metrics_rollups", true);
                _initialized = true;
            }
            // Caps the file at MaximumDatabaseBytes divided by the page size, never below 32
            // pages. With 256 KiB and 4096-byte pages that is 64 pages, and writes past the cap
            // fail.
            var pageSize = db.Scalar("PRAGMA page_size");
            db.Execute("PRAGMA max_page_count=" + Math.Max(32, Policy.MaximumDatabaseBytes / pageSize));
            // Per-sample synchronous durability is deliberately relaxed; checkpoints and WAL size stay bounded instead.
            db.Execute("PRAGMA synchronous=NORMAL");
            // cache_size -2048 asks for about 2 MiB of page cache, because a negative value is
            // taken in KiB. The journal limit trims the WAL file to 4 MiB after checkpoints.
            db.Execute("PRAGMA wal_autocheckpoint=128");
            db.Execute("PRAGMA journal_size_limit=4194304");
            db.Execute("PRAGMA cache_size=-2048");
            return db;
        }
        catch
        {
            // The connection is closed before rethrowing, because the caller never receives it on
            // failure.
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads column names from position 1 of each table_info row. Only used bytes gets a count
    /// column in rollups, because total bytes is a peak metric.
    /// </summary>
    private static void EnsureDiskHistoryColumns(HostMetricsSqlite db, string table, bool rollup)
    {
        var columns = db.Query($"PRAGMA table_info({table})", 2)
            .Select(row => (string)row[1]!)
            .ToHashSet(StringComparer.Ordinal);
        if (!columns.Contains("disk_c_used_bytes"))
            db.Execute($"ALTER TABLE {table} ADD COLUMN disk_c_used_bytes REAL");
        if (!columns.Contains("disk_c_total_bytes"))
            db.Execute($"ALTER TABLE {table} ADD COLUMN disk_c_total_bytes REAL");
        if (rollup && !columns.Contains("disk_c_used_bytes_count"))
            db.Execute($"ALTER TABLE {table} ADD COLUMN disk_c_used_bytes_count INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// Overwrites several fields of the caller's sample object: the C: pair, the memory module list
    /// and At. The caller's timestamp is never stored.
    /// </summary>
    public async Task AppendAsync(int branchId, int hostId, HostMetricSample sample,
        CancellationToken cancellationToken = default)
    {
        if (branchId < 1 || hostId < 1) throw new ArgumentException("Invalid host identity");
        ArgumentNullException.ThrowIfNull(sample);
        // The C: disk is matched by Id with trailing slashes trimmed and case ignored, so "C:\"
        // and "c:/" both match.
        var systemC = sample.Disks?.FirstOrDefault(disk => string.Equals(
            disk?.Id?.TrimEnd('\\', '/'), "C:", StringComparison.OrdinalIgnoreCase));
        // The pair is kept only if total is positive and not above the bound shown, and free lies
        // between 0 and total. For example, total 500 and free 200 store used 300.
        var diskValid = systemC?.TotalBytes is > 0 and <= 9_007_199_254_740_991 &&
            systemC.FreeBytes is >= 0 && systemC.FreeBytes <= systemC.TotalBytes;
        // Clear producer-supplied values instead of retaining an inconsistent C: pair.
        sample.DiskCTotalBytes = diskValid ? systemC!.TotalBytes : null;
        sample.DiskCUsedBytes = diskValid
            ? systemC!.TotalBytes!.Value - systemC.FreeBytes!.Value : null;
        if (sample.Hardware is { MemoryModules: { } modules } hardware)
            hardware.MemoryModules = HostMetricMemoryModule.Normalize(modules);
        // Validation runs before the clock stamp and the size check, so an out-of-range sample is
        // rejected before the lock is taken.
        Validate(sample);
        sample.At = _time.GetUtcNow();
        var json = JsonSerializer.Serialize(sample, Json);
        // The limit is in UTF-16 chars, 65536. Dropping the module list is the only step taken
        // before the hard rejection below.
        if (json.Length > 64 * 1024 && sample.Hardware is { MemoryModules: not null } oversizedHardware)
        {
            // A bounded module list is safer than rejecting otherwise valid hardware and CPU/GPU/RAM telemetry.
            oversizedHardware.MemoryModules = null;
            json = JsonSerializer.Serialize(sample, Json);
        }
        if (json.Length > 64 * 1024) throw new ArgumentException("Hardware snapshot is too large");
        // Validation and serialization happen before waiting, so the lock covers only the database
        // work.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var db = Open();
            // Retention and quota cleanup run on this connection before the write transaction,
            // using the server time just stamped on the sample.
            Cleanup(db, sample.At);
            var at = sample.At.ToUnixTimeMilliseconds();
            var values = Metrics.Select(m => (object?)m.Get(sample)).ToArray();
            var columns = string.Join(",", Metrics.Select(m => m.Column));
            // Three extra placeholders cover branch_id, host_id and at ahead of the metric values.
            var placeholders = string.Join(",", Enumerable.Repeat("?", Metrics.Length + 3));
            // IMMEDIATE takes the write lock before the existence check, so the check and the
            // inserts see the same state.
            db.Execute("BEGIN IMMEDIATE");
            try
            {
                // A sample that matches an existing key skips both the sample and rollup writes,
                // but the latest snapshot below is still replaced.
                var existing = db.Scalar("SELECT COUNT(*) FROM fenmeno_metrics_samples WHERE branch_id=? AND host_id=? AND at=?",
                    branchId, hostId, at) != 0;
                if (!existing)
                {
                    db.Execute($"INSERT INTO fenmeno_metrics_samples(branch_id,host_id,at,{columns}) VALUES ({placeholders})",
                        [branchId, hostId, at, .. values]);
                    // Rollup buckets are aligned to whole multiples of the rollup length. With
                    // RollupSeconds 300 the bucket is 300000 ms, so a sample at 1,000,123,456 ms
                    // lands in the bucket starting at 999,900,000: 1,000,123,456 / 300000 = 3333 and
                    // 3333 * 300000 = 999,900,000.
                    var bucket = at / (Policy.RollupSeconds * 1000L) * (Policy.RollupSeconds * 1000L);
                    // Builds an upsert that merges the sample into its bucket. The first sample
                    // creates the row, and later ones change it only through the assignments.
                    List<string> roll = ["branch_id", "host_id", "at", "first_at", "last_at"];
                    List<object?> rollValues = [branchId, hostId, bucket, at, at];
                    List<string> assignments = ["first_at=MIN(first_at,excluded.first_at)", "last_at=MAX(last_at,excluded.last_at)"];
                    foreach (var m in Metrics)
                    {
                        var value = m.Get(sample);
                        roll.Add(m.Column); rollValues.Add(value);
                        if (m.Peak)
                            assignments.Add($"{m.Column}=CASE WHEN {m.Column} IS NULL THEN excluded.{m.Column} WHEN excluded.{m.Column} IS NULL THEN {m.Column} ELSE MAX({m.Column},excluded.{m.Column}) END");
                        else
                        {
                            // The count grows only for a non-null value. For example, loads 40 and
                            // 60 store sum 100 and count 2, which reads back as 50, while a third
                            // null sample leaves both unchanged.
                            roll.Add($"{m.Column}_count"); rollValues.Add(value is null ? 0 : 1);
                            assignments.Add($"{m.Column}=CASE WHEN {m.Column} IS NULL AND excluded.{m.Column} IS NULL THEN NULL ELSE COALESCE({m.Column},0)+COALESCE(excluded.{m.Column},0) END");
                            assignments.Add($"{m.Column}_count={m.Column}_count+excluded.{m.Column}_count");
                        }
                    }
                    // A retransmitted sample therefore cannot double-count its averages or peaks.
                    db.Execute($"INSERT INTO fenmeno_metrics_rollups({string.Join(",", roll)}) VALUES ({string.Join(",", Enumerable.Repeat("?", rollValues.Count))}) ON CONFLICT(branch_id,host_id,at) DO UPDATE SET {string.Join(",", assignments)}", rollValues.ToArray());
                }
                // One row per host holds the full JSON of the newest append, including hardware
                // details that the metric columns do not keep.
                db.Execute("INSERT INTO fenmeno_metrics_latest(branch_id,host_id,at,json) VALUES (?,?,?,?) ON CONFLICT(branch_id,host_id) DO UPDATE SET at=excluded.at,json=excluded.json", branchId, hostId, at, json);
                db.Execute("COMMIT");
            }
            catch
            {
                // Errors from ROLLBACK are swallowed, so the caller sees the error that aborted
                // the transaction.
                try { db.Execute("ROLLBACK"); } catch { }
                throw;
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns at most maxPoints averaged points plus the latest snapshot and the earliest retained
    /// rollup time. The range may not exceed 31 days.
    /// </summary>
    public async Task<HostMetricsHistory> ReadAsync(int branchId, int hostId, DateTimeOffset from, DateTimeOffset to,
        int maxPoints, CancellationToken cancellationToken = default)
    {
        if (branchId < 1 || hostId < 1 || maxPoints is < 2 or > 1000 || from >= to || to - from > TimeSpan.FromDays(31))
            throw new ArgumentException("Invalid host metrics range");
        await _gate.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var db = Open();
            var now = _time.GetUtcNow();
            // Any range starting before the detail window reads rollups, even for the part that
            // still has raw samples.
            var rolled = from < now.AddHours(-Policy.DetailRetentionHours);
            var basePeriod = rolled ? Policy.RollupSeconds : 30;
            // The step length fits the range into maxPoints and is rounded up to a multiple of the
            // base period. For 24 hours and 100 points: 86400/99 rounds up to 873 seconds, which
            // becomes 900 with either a 30 or a 300 second base.
            var period = Math.Max(basePeriod, (int)Math.Ceiling((to - from).TotalSeconds / Math.Max(1, maxPoints - 1)));
            period = (int)Math.Ceiling((double)period / basePeriod) * basePeriod;
            var periodMilliseconds = (long)period * 1000;
            var table = rolled ? "fenmeno_metrics_rollups" : "fenmeno_metrics_samples";
            // Peaks use MAX. Averages over rollups divide summed sums by summed counts, so buckets
            // weigh by their sample count, not equally.
            var select = string.Join(",", Metrics.Select(m => m.Peak ? $"MAX({m.Column})" : rolled ? $"SUM({m.Column})/NULLIF(SUM({m.Column}_count),0)" : $"AVG({m.Column})"));
            var retentionCutoff = now.AddDays(-Policy.RetentionDays).ToUnixTimeMilliseconds();
            // The start is pulled forward to the retention cutoff so rows that cleanup has not yet
            // deleted stay hidden.
            var fromMs = Math.Max(from.ToUnixTimeMilliseconds(), retentionCutoff);
            var toMs = to.ToUnixTimeMilliseconds();
            // For rollups, a bucket counts only if its first sample is at or after the start and
            // its last sample is within the range. Points are then grouped by bucket start divided
            // by the step in milliseconds.
            var timeColumn = rolled ? "last_at" : "at";
            var rows = db.Query($"SELECT MIN({timeColumn}),{select} FROM {table} WHERE branch_id=? AND host_id=? AND {timeColumn}>=? AND {timeColumn}<=?{(rolled ? " AND first_at>=?" : "")} GROUP BY at/? ORDER BY at/? LIMIT ?", Metrics.Length + 1,
                [branchId, hostId, fromMs, toMs, .. (rolled ? new object?[] { fromMs } : Array.Empty<object?>()), periodMilliseconds, periodMilliseconds, maxPoints]);
            var points = new List<HostMetricSample>(rows.Count);
            foreach (var row in rows)
            {
                var point = new HostMetricSample { At = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(row[0])) };
                // Column i+1 maps to Metrics[i], because column 0 is the point time. Byte fields
                // are rounded through Bytes.
                for (var i = 0; i < Metrics.Length; i++) Metrics[i].Set(point, row[i + 1] is null ? null : Convert.ToDouble(row[i + 1]));
                points.Add(point);
            }
            var latest = ReadLatest(db, branchId, hostId, retentionCutoff);
            // MIN over no rows returns NULL, which gives a null first rollup time instead of an
            // exception.
            var firstRollup = db.Query("SELECT MIN(first_at) FROM fenmeno_metrics_rollups WHERE branch_id=? AND host_id=? AND first_at>=?", 1, [branchId, hostId, retentionCutoff])[0][0] is { } first
                ? DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(first)) : (DateTimeOffset?)null;
            return new(latest, points, period, firstRollup, rolled ? "exclude_overlapping_rollup_buckets" : "raw_samples");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns null when the host has no snapshot or the snapshot is older than the retention
    /// cutoff.
    /// </summary>
    private static HostMetricSample? ReadLatest(HostMetricsSqlite db, int branchId, int hostId, long retentionCutoff)
    {
        var rows = db.Query("SELECT json FROM fenmeno_metrics_latest WHERE branch_id=? AND host_id=? AND at>=?", 1,
            [branchId, hostId, retentionCutoff]);
        return rows.Count == 0 ? null : JsonSerializer.Deserialize<HostMetricSample>((string)rows[0][0]!, Json);
    }

    /// <summary>
    /// Returns one row per distinct requested host, with range aggregates and the latest snapshot.
    /// A host with no data still gets a row whose values are null.
    /// </summary>
    public async Task<HostMetricsReport> ReportAsync(int branchId, IReadOnlyCollection<int> hostIds,
        DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        if (branchId < 1 || hostIds.Count > 2048 || hostIds.Any(id => id < 1) || from >= to || to - from > TimeSpan.FromDays(31))
            throw new ArgumentException("Invalid host metrics report scope");
        // The linked source ends the whole report, including waiting for the lock, after five
        // seconds or when the caller cancels.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bounded.CancelAfter(TimeSpan.FromSeconds(5));
        cancellationToken = bounded.Token;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Use the same rollup boundary as ReadAsync for concurrently advancing ranges.
            var now = _time.GetUtcNow();
            var rolled = from < now.AddHours(-Policy.DetailRetentionHours);
            // Unlike ReadAsync, the reported period is only the base length, because each host
            // gets a single aggregate over the whole range.
            var period = rolled ? Policy.RollupSeconds : 30;
            var boundaryPolicy = rolled ? "exclude_overlapping_rollup_buckets" : "raw_samples";
            // An empty host list returns before any database file is opened or created.
            if (hostIds.Count == 0) return new([], period, boundaryPolicy);
            using var db = Open();
            var retentionCutoff = now.AddDays(-Policy.RetentionDays).ToUnixTimeMilliseconds();
            var fromMs = Math.Max(from.ToUnixTimeMilliseconds(), retentionCutoff);
            var toMs = to.ToUnixTimeMilliseconds();
            var table = rolled ? "fenmeno_metrics_rollups" : "fenmeno_metrics_samples";
            var firstTimeColumn = rolled ? "first_at" : "at";
            var lastTimeColumn = rolled ? "last_at" : "at";
            // The order here fixes the row indexes read below: after host_id at 0 and a.host_id at
            // 1, positions 2 to 12 hold these eleven values and 13 the snapshot. In rollups the
            // CPU load peak is the highest bucket mean.
            var aggregates = string.Join(",", [
                $"MIN({firstTimeColumn})",
                $"MAX({lastTimeColumn})",
                "MAX(cpu_temperature_c)",
                "MAX(gpu_temperature_c)",
                Average("cpu_load_percent", rolled),
                Average("gpu_load_percent", rolled),
                Average("memory_used_bytes", rolled),
                Average("gpu_memory_used_bytes", rolled),
                rolled ? "MAX(cpu_load_percent/NULLIF(cpu_load_percent_count,0))" : "MAX(cpu_load_percent)",
                UsedPercent("memory", rolled),
                UsedPercent("disk", rolled)
            ]);
            var rows = new List<HostMetricsReportRow>(hostIds.Count);
            // One read transaction gives every page of hosts the same snapshot of the tables.
            db.Execute("BEGIN");
            try
            {
                // Hosts are deduplicated, sorted and sent in pages of 500. This matches the LIMIT
                // 500 in the query, so a page never loses rows.
                foreach (var page in hostIds.Distinct().Order().Chunk(500))
                {
                    var scope = string.Join(",", page.Select(_ => "(?)"));
                    // Only 65537 chars of each snapshot are read, one more than the limit, so the
                    // length check can spot an oversized snapshot without loading all of it.
                    var sql = "WITH allowed(host_id) AS (VALUES " + scope + ") " +
                        "SELECT h.host_id,a.*,substr(l.json,1,65537) FROM allowed h " +
                        "LEFT JOIN (SELECT host_id," + aggregates + " FROM " + table +
                        " WHERE branch_id=? AND host_id IN (SELECT host_id FROM allowed) AND at>=? AND at<=?" +
                        (rolled ? " AND first_at>=? AND last_at<=?" : "") +
                        " GROUP BY host_id) a ON a.host_id=h.host_id LEFT JOIN fenmeno_metrics_latest l ON l.branch_id=? AND l.host_id=h.host_id AND l.at>=? ORDER BY h.host_id LIMIT 500";
                    // In rollup mode the lower bound on at is the start rounded down to a bucket
                    // start, so the bucket holding the start is considered. first_at and last_at
                    // then drop any bucket that reaches outside the range. With 300 seconds,
                    // 1,000,123,456 becomes 999,900,000.
                    var parameterSource = page.Cast<object?>().Concat(
                        new object?[] { branchId, rolled ? fromMs / (Policy.RollupSeconds * 1000L) * (Policy.RollupSeconds * 1000L) : fromMs, toMs })
                        .Concat(rolled ? new object?[] { fromMs, toMs } : Array.Empty<object?>())
                        .Concat(new object?[] { branchId, retentionCutoff });
                    rows.AddRange(db.Query(sql, 14, row =>
                    {
                        var json = row[13] as string;
                        if (json?.Length > 64 * 1024) throw new IOException("Host metrics latest snapshot is too large");
                        var latest = json is null
                            ? null : JsonSerializer.Deserialize<HostMetricsReportLatest>(json, Json);
                        return new HostMetricsReportRow(Convert.ToInt32(row[0]),
                            Time(row, 2), Time(row, 3),
                            Nullable(row, 4), Nullable(row, 5), Nullable(row, 6), Nullable(row, 7), Nullable(row, 8), Nullable(row, 9), latest,
                            Nullable(row, 10), Nullable(row, 11), Nullable(row, 12));
                    }, cancellationToken, parameterSource.ToArray()));
                }
                db.Execute("COMMIT");
            }
            catch
            {
                try { db.Execute("ROLLBACK"); } catch { }
                throw;
            }
            return new(rows, period, boundaryPolicy);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the newest retained snapshot for each requested host that has one. Hosts without one
    /// are absent from the dictionary, not null.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, HostMetricSample>> LatestAsync(int branchId,
        IReadOnlyCollection<int> hostIds, CancellationToken cancellationToken = default)
    {
        if (branchId < 1 || hostIds.Count > 2048 || hostIds.Any(id => id < 1))
            throw new ArgumentException("Invalid host identity");
        await _gate.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var db = Open();
            // The set removes duplicate ids, so each host gets one placeholder and at most one
            // entry.
            var requested = hostIds.ToHashSet();
            var latest = new Dictionary<int, HostMetricSample>();
            // Only the requested hosts are read, at most 2048 rows, matching the maximum request
            // size.
            foreach (var row in db.Query(
                "SELECT host_id,json FROM fenmeno_metrics_latest WHERE branch_id=? AND at>=? AND host_id IN (" + string.Join(",", requested.Select(_ => "?")) + ") LIMIT 2048",
                2, [branchId, _time.GetUtcNow().AddDays(-Policy.RetentionDays).ToUnixTimeMilliseconds(), .. requested.Select(id => (object)id)]))
            {
                var hostId = Convert.ToInt32(row[0]);
                if (!requested.Contains(hostId)) continue;
                var point = JsonSerializer.Deserialize<HostMetricSample>((string)row[1]!, Json);
                // The services list reads only the newest point for every host; modules stay with diagnostics.
                if (point?.Hardware is { } hardware) hardware.MemoryModules = null;
                if (point is not null) latest[hostId] = point;
            }
            return latest;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Expired rows are deleted at most every ten minutes, up to 10000 per table each time. Samples
    /// are kept for DetailRetentionHours, and rollups and snapshots for RetentionDays.
    /// </summary>
    private void Cleanup(HostMetricsSqlite db, DateTimeOffset now)
    {
        if (now >= _nextCleanup)
        {
            _nextCleanup = now.AddMinutes(10);
            foreach (var old in new[]
            {
                ("fenmeno_metrics_samples", now.AddHours(-Policy.DetailRetentionHours).ToUnixTimeMilliseconds()),
                ("fenmeno_metrics_rollups", now.AddDays(-Policy.RetentionDays).ToUnixTimeMilliseconds()),
                ("fenmeno_metrics_latest", now.AddDays(-Policy.RetentionDays).ToUnixTimeMilliseconds())
            })
                // Bounded batches keep retention spikes from holding the API lock too long.
                db.Execute($"DELETE FROM {old.Item1} WHERE (branch_id,host_id,at) IN (SELECT branch_id,host_id,at FROM {old.Item1} WHERE at<? ORDER BY at LIMIT 10000)", old.Item2);
        }
        // Deleted rows free pages into the freelist, and incremental auto-vacuum leaves them there
        // for reuse. freelist_count is therefore the space left for new writes within
        // max_page_count.
        var pages = db.Scalar("PRAGMA page_count");
        var pageSize = db.Scalar("PRAGMA page_size");
        var freePages = db.Scalar("PRAGMA freelist_count");
        // The reserve is about one twentieth of the page quota, clamped to 8 to 256 pages. With
        // 256 KiB and 4096-byte pages, 64/20 gives 3, so the reserve is 8.
        var reserve = Math.Clamp(Policy.MaximumDatabaseBytes / pageSize / 20, 8, 256);
        // Eviction runs only when the file is past 85% of the quota and too few free pages remain.
        // Samples go first, and rollups only if that did not free enough pages.
        if (pages * pageSize > Policy.MaximumDatabaseBytes * 85 / 100L && freePages < reserve)
        {
            db.Execute("DELETE FROM fenmeno_metrics_samples WHERE (branch_id,host_id,at) IN (SELECT branch_id,host_id,at FROM fenmeno_metrics_samples ORDER BY at LIMIT 2000)");
            if (db.Scalar("PRAGMA freelist_count") < reserve)
                db.Execute("DELETE FROM fenmeno_metrics_rollups WHERE (branch_id,host_id,at) IN (SELECT branch_id,host_id,at FROM fenmeno_metrics_rollups ORDER BY at LIMIT 2000)");
            _logger?.LogWarning("FenmeNo host telemetry storage quota reached; oldest history was evicted");
        }
    }

    /// <summary>
    /// Public and static, so it can be called without a store. A null value passes every check.
    /// Used-against-total checks pass when either side is null, because lifted comparisons with
    /// null are false.
    /// </summary>
    public static void Validate(HostMetricSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        foreach (var metric in Metrics)
        {
            var value = metric.Get(sample);
            // The temperature and load limits are chosen by column suffix, so a new metric whose
            // name ends the same way gets the same cap.
            if (value is { } n && (!double.IsFinite(n) || n < 0 || metric.Column.EndsWith("temperature_c") && n > 150 ||
                metric.Column.EndsWith("load_percent") && n > 100 || n > 1e16))
                throw new ArgumentException("Invalid host metric: " + metric.Column);
        }
        if (sample.MemoryUsedBytes > sample.MemoryTotalBytes || sample.DiskUsedBytes > sample.DiskTotalBytes
            || sample.GpuMemoryUsedBytes > sample.GpuMemoryTotalBytes
            || sample.Gpus?.Length > 16 || sample.Disks?.Length > 32 || sample.Source?.Length > 128
            || sample.SensorStatus?.Length > 2048)
            throw new ArgumentException("Invalid host hardware snapshot");
        ValidateSources(sample.Sources, 16);
        foreach (var gpu in sample.Gpus ?? [])
        {
            // A null GPU entry is rejected. GPU temperatures may go down to -20, unlike the
            // aggregate metrics above, which must be non-negative.
            if (gpu is null || gpu.Id?.Length > 1024 || gpu.Name?.Length > 512 ||
                !Reading(gpu.TemperatureC, -20, 150) || !Reading(gpu.HotspotTemperatureC, -20, 150) ||
                !Reading(gpu.LoadPercent, 0, 100) || !Reading(gpu.FanPercent, 0, 100) ||
                !Reading(gpu.PowerW, 0, 5000) || !Reading(gpu.FanRpm, 0, 20000) ||
                !Reading(gpu.ClockMhz, 0, 20000) || !Reading(gpu.MemoryClockMhz, 0, 30000) ||
                gpu.MemoryUsedBytes is < 0 or > 1_125_899_906_842_624 ||
                gpu.MemoryTotalBytes is < 0 or > 1_125_899_906_842_624 ||
                gpu.MemoryUsedBytes > gpu.MemoryTotalBytes)
                throw new ArgumentException("Invalid host GPU snapshot");
            ValidateSources(gpu.Sources, 16);
        }
    }

    /// <summary>
    /// Null passes, while NaN and infinity fail. Both bounds are inclusive.
    /// </summary>
    private static bool Reading(double? value, double min, double max)
        => value is null || (double.IsFinite(value.Value) && value >= min && value <= max);

    /// <summary>
    /// A null map is allowed. Otherwise each key must be non-blank and at most 64 chars, and each
    /// value non-blank and at most 96 chars.
    /// </summary>
    private static void ValidateSources(Dictionary<string, string>? sources, int maximum)
    {
        if (sources is null) return;
        if (sources.Count > maximum || sources.Any(p => string.IsNullOrWhiteSpace(p.Key) || p.Key.Length > 64 ||
            string.IsNullOrWhiteSpace(p.Value) || p.Value.Length > 96))
            throw new ArgumentException("Invalid host metric sources");
    }

    /// <summary>
    /// Only the semaphore is owned here, because every connection is disposed at the end of its own
    /// call.
    /// </summary>
    public void Dispose() => _gate.Dispose();

    /// <summary>
    /// Column must match the SQL column name. Peak picks MAX merging over sum-and-count merging,
    /// and Set writes a value read back from SQLite onto a sample.
    /// </summary>
    private sealed record Metric(string Column, bool Peak, Func<HostMetricSample, double?> Get, Action<HostMetricSample, double?> Set);

    /// <summary>
    /// The order sets the column order in inserts and the index mapping in ReadAsync. An existing
    /// database gains only the columns that EnsureDiskHistoryColumns adds, so a new entry needs a
    /// matching ALTER there.
    /// </summary>
    private static readonly Metric[] Metrics =
    [
        new("cpu_temperature_c", true, s => s.CpuTemperatureC, (s, v) => s.CpuTemperatureC = v),
        new("cpu_load_percent", false, s => s.CpuLoadPercent, (s, v) => s.CpuLoadPercent = v),
        new("cpu_clock_mhz", false, s => s.CpuClockMhz, (s, v) => s.CpuClockMhz = v),
        new("cpu_power_w", false, s => s.CpuPowerW, (s, v) => s.CpuPowerW = v),
        new("gpu_temperature_c", true, s => s.GpuTemperatureC, (s, v) => s.GpuTemperatureC = v),
        new("gpu_load_percent", false, s => s.GpuLoadPercent, (s, v) => s.GpuLoadPercent = v),
        new("gpu_power_w", false, s => s.GpuPowerW, (s, v) => s.GpuPowerW = v),
        new("gpu_memory_used_bytes", false, s => s.GpuMemoryUsedBytes, (s, v) => s.GpuMemoryUsedBytes = v),
        new("gpu_memory_total_bytes", true, s => s.GpuMemoryTotalBytes, (s, v) => s.GpuMemoryTotalBytes = v),
        new("memory_used_bytes", false, s => s.MemoryUsedBytes, (s, v) => s.MemoryUsedBytes = Bytes(v)),
        new("memory_total_bytes", true, s => s.MemoryTotalBytes, (s, v) => s.MemoryTotalBytes = Bytes(v)),
        new("disk_used_bytes", false, s => s.DiskUsedBytes, (s, v) => s.DiskUsedBytes = Bytes(v)),
        new("disk_total_bytes", true, s => s.DiskTotalBytes, (s, v) => s.DiskTotalBytes = Bytes(v)),
        new("disk_c_used_bytes", false, s => s.DiskCUsedBytes, (s, v) => s.DiskCUsedBytes = Bytes(v)),
        new("disk_c_total_bytes", true, s => s.DiskCTotalBytes, (s, v) => s.DiskCTotalBytes = Bytes(v)),
    ];

    /// <summary>
    /// In rollups each column holds sums, so the mean divides summed values by summed counts.
    /// NULLIF turns a zero count into a null result instead of a division by zero.
    /// </summary>
    private static string Average(string column, bool rolled) => rolled
        ? "SUM(" + column + ")/NULLIF(SUM(" + column + "_count),0)"
        : "AVG(" + column + ")";

    /// <summary>
    /// Highest used share of the total in percent. Rollups hold sums, so each bucket's mean used
    /// value is taken against the bucket's peak total.
    /// </summary>
    private static string UsedPercent(string prefix, bool rolled) => rolled
        ? $"MAX(CASE WHEN {prefix}_total_bytes>0 AND {prefix}_used_bytes_count>0 THEN {prefix}_used_bytes*100.0/{prefix}_used_bytes_count/{prefix}_total_bytes END)"
        : $"MAX(CASE WHEN {prefix}_total_bytes>0 THEN {prefix}_used_bytes*100.0/{prefix}_total_bytes END)";

    /// <summary>
    /// Converts a millisecond column to a time and keeps SQL NULL as null, as for a host with no
    /// rows in the range.
    /// </summary>
    private static DateTimeOffset? Time(object?[] row, int index) => row[index] is null ? null : DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(row[index]));
    private static double? Nullable(object?[] row, int index) => row[index] is null ? null : Convert.ToDouble(row[index]);
}
