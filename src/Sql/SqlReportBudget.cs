/*
 * Caps the memory one report may use. ReserveRow and ReserveBytes add estimated sizes to a running
 * total and throw ExceededException past 100,000 rows or 32 MiB, and ReadCellAsync charges each
 * cell as it reads it. A process-wide semaphore lets at most two reports run at once, through
 * leases handed out by TryAcquire.
 */
using System.Data.Common;

namespace GizmoV3.Plugin.FenmeNo.Sql;

public sealed class SqlReportBudget
{
    public const int MaxTotalRows = 100_000;
    public const long MaxMaterializedBytes = 32L * 1024 * 1024;
    public const long MaxResponseBytes = 64L * 1024 * 1024;
    public const int MaxConcurrentReports = 2;
    public sealed class ExceededException(string message) : Exception(message);
    /// <summary>
    /// Static, so the two slots are shared by every instance across the whole process.
    /// </summary>
    private static readonly SemaphoreSlim Slots = new SemaphoreSlim(MaxConcurrentReports);
    private sealed class Lease : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // Exchange makes Dispose idempotent: a second call sees 1 and does not release the
            // slot again.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) Slots.Release();
        }
    }
    private long _bytes;
    private int _rows;
    private char[] _characters;
    private byte[] _binary;
    /// <summary>
    /// Wait(0) never blocks. When both slots are taken, it returns null instead of a lease.
    /// </summary>
    public static IDisposable TryAcquire() => Slots.Wait(0) ? new Lease() : null;
    public void ReserveRow(int columns)
    {
        if (++_rows > MaxTotalRows) throw new ExceededException($"The complete report exceeds {MaxTotalRows} rows; narrow the range or request pages");
        // Each row costs 32 bytes plus 8 per column, so a 10-column row reserves 112 bytes.
        ReserveBytes(32 + (long)columns * 8);
    }
    public void ReserveBytes(long bytes)
    {
        // Checking against the remaining allowance, rather than adding first, keeps _bytes from
        // overflowing. A negative size is rejected as well.
        if (bytes < 0 || bytes > MaxMaterializedBytes - _bytes)
            throw new ExceededException($"The complete report exceeds {MaxMaterializedBytes} bytes of materialized data; narrow the range or request pages");
        _bytes += bytes;
    }
    public async ValueTask<object> ReadCellAsync(DbDataReader reader, int ordinal, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (await reader.IsDBNullAsync(ordinal, cancellationToken)) return null;
        var type = reader.GetFieldType(ordinal);
        if (type == typeof(string))
        {
            // The char and byte buffers are allocated and charged once per instance, then reused
            // for later cells.
            if (_characters is null)
            {
                ReserveBytes(8216); // buffer + string overhead
                _characters = new char[4096];
            }
            ReserveBytes(64);
            var parts = new List<string>();
            using var text = reader.GetTextReader(ordinal);
            while (true)
            {
                var read = await text.ReadAsync(_characters.AsMemory(), cancellationToken);
                if (read == 0) break;
                // Each chunk charges 64 bytes plus 4 per character read, so a full 4096-character
                // chunk reserves 16,448 bytes.
                ReserveBytes(64L + read * 4L);
                parts.Add(new string(_characters, 0, read));
            }
            return string.Concat(parts);
        }
        if (type == typeof(byte[]))
        {
            if (_binary is null)
            {
                ReserveBytes(8216);
                _binary = new byte[8192];
            }
            ReserveBytes(64);
            var parts = new List<byte[]>();
            var length = 0;
            using var stream = reader.GetStream(ordinal);
            while (true)
            {
                var read = await stream.ReadAsync(_binary.AsMemory(), cancellationToken);
                if (read == 0) break;
                ReserveBytes(64L + read * 2L); // raw plus base64 payload
                var part = new byte[read]; _binary.AsSpan(0, read).CopyTo(part);
                // checked turns an int overflow of the total length into an OverflowException.
                parts.Add(part); length = checked(length + read);
            }
            var value = new byte[length]; var offset = 0;
            foreach (var part in parts) { part.CopyTo(value, offset); offset += part.Length; }
            return value;
        }
        // Fixed-size values charge a flat 32 bytes. Any other column type is refused below.
        if (type.IsPrimitive || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid))
        {
            ReserveBytes(32);
            return reader.GetValue(ordinal);
        }
        throw new FormatException("Unsupported catalog result type; select an explicit scalar SQL type");
    }
}
