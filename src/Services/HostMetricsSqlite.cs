/*
 * Opens a SQLite database by loading the native library at runtime and calling its C functions
 * through delegates. A process-wide Api loads one library on first use and resolves each sqlite3_
 * export. Every HostMetricsSqlite instance shares that Api and owns one connection handle.
 * Execute, Query and Scalar all go through Prepare, which compiles the SQL and binds parameters
 * into a Statement that is finalized on dispose. Query steps rows into object arrays and can abort
 * a running statement through a progress handler tied to a cancellation token.
 */
using System.Runtime.InteropServices;

namespace GizmoV3.Plugin.FenmeNo.Services;

// Dependency-free SQLite access for the host-metrics reader/service only. Windows has SQLite in
// the OS; Linux provides the same C ABI through its runtime package/symlink without requiring
// a native .NET package.
internal sealed class HostMetricsSqlite : IDisposable
{
    /// <summary>
    /// Lazy uses its default thread safety, so the library is loaded and its exports resolved once
    /// per process, on the first constructor call. A load failure is cached and rethrown to later
    /// callers.
    /// </summary>
    private static readonly Lazy<Api> Native = new(() => new Api());
    private readonly Api _api;
    /// <summary>
    /// Native connection handle; zero means closed, which Dispose relies on.
    /// </summary>
    private nint _db;
    private const int Ok = 0;
    private const int Row = 100;
    private const int Done = 101;

    public HostMetricsSqlite(string path)
    {
        _api = Native.Value;
        // The message is read before Dispose because Dispose closes the handle and zeroes _db,
        // after which errmsg could no longer describe the failure.
        if (_api.Open(path, out _db, 2 | 4 | 0x10000, null) != Ok) { string error = Error(); Dispose(); throw new IOException(error); }
        // A locked database makes a step wait up to 1500 ms before it reports busy.
        _api.BusyTimeout(_db, 1500);
    }

    public void Execute(string sql, params object[] values)
    {
        using Statement statement = Prepare(sql, values);
        // Steps only once, so a statement that returns rows stops after its first row; both Row
        // and Done count as success.
        if (_api.Step(statement.Handle) is not (Row or Done)) throw new IOException(Error());
    }
    public List<object[]> Query(string sql, int columns, params object[] values)
        => Query(sql, columns, row => row, CancellationToken.None, values);

    public List<T> Query<T>(string sql, int columns, Func<object[], T> project,
        CancellationToken cancellationToken, params object[] values)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only a cancellable token installs a handler. SQLite calls it roughly every 1000 virtual
        // machine instructions, and a nonzero return interrupts the running statement.
        Api.ProgressCallback? callback = cancellationToken.CanBeCanceled
            ? _ => cancellationToken.IsCancellationRequested ? 1 : 0 : null;
        if (callback is not null) _api.ProgressHandler(_db, 1000, callback, 0);
        try
        {
            using Statement statement = Prepare(sql, values);
            List<T> rows = [];
            int result;
            while ((result = _api.Step(statement.Handle)) == Row)
            {
                cancellationToken.ThrowIfCancellationRequested();
                object?[] row = new object?[columns];
                // columns comes from the caller and is not checked against the statement. Type
                // codes map to long, double and UTF-8 text, SQL NULL becomes null, and any other
                // type throws.
                for (int i = 0; i < columns; i++)
                    row[i] = _api.ColumnType(statement.Handle, i) switch
                    {
                        1 => _api.ColumnInt64(statement.Handle, i),
                        2 => _api.ColumnDouble(statement.Handle, i),
                        3 => Marshal.PtrToStringUTF8(_api.ColumnText(statement.Handle, i)),
                        5 => null,
                        _ => throw new IOException("Unexpected SQLite metric type")
                    };
                rows.Add(project(row!));
            }
            // Checked before the result, so when the handler interrupted the step the caller gets
            // OperationCanceledException rather than the IOException for a non-Done result.
            cancellationToken.ThrowIfCancellationRequested();
            if (result != Done) throw new IOException(Error());
            return rows; // `using` finalises only after every borrowed byte has been copied.
        }
        finally
        {
            // Unregisters the handler so later queries on this connection are not interrupted by a
            // stale token. KeepAlive stops the delegate from being collected while native code
            // still holds its pointer.
            if (callback is not null) _api.ProgressHandler(_db, 0, null, 0);
            GC.KeepAlive(callback);
        }
    }

    /// <summary>
    /// Reads the first column of the first row. No rows makes First throw
    /// InvalidOperationException, a NULL becomes 0 through Convert.ToInt64, and a double is rounded
    /// to even, e.g. 2.5 gives 2.
    /// </summary>
    public long Scalar(string sql, params object[] values) => Convert.ToInt64(Query(sql, 1, values).First()[0]);

    private Statement Prepare(string sql, object[] values)
    {
        // A length of -1 lets SQLite read the SQL up to its terminator. Because the tail is not
        // requested, only the first statement in the string is compiled.
        if (_api.Prepare(_db, sql, -1, out nint statement, 0) != Ok) throw new IOException(Error());
        // Wrapped at once so any bind failure below finalizes the statement through the catch.
        Statement owner = new(_api, statement);
        try
        {
            for (int i = 0; i < values.Length; i++)
            {
                // Parameters bind by position starting at 1, so values[0] fills ?1. float and int
                // are widened to double and long, and any other type, e.g. decimal or bool, throws
                // ArgumentException.
                int result = values[i] switch
                {
                    null => _api.BindNull(statement, i + 1),
                    string text => _api.BindText(statement, i + 1, text, -1, new nint(-1)),
                    double number => _api.BindDouble(statement, i + 1, number),
                    float number => _api.BindDouble(statement, i + 1, number),
                    int number => _api.BindInt64(statement, i + 1, number),
                    long number => _api.BindInt64(statement, i + 1, number),
                    _ => throw new ArgumentException("Unsupported SQLite metric value")
                };
                if (result != Ok) throw new IOException(Error());
            }
            return owner;
        }
        catch { owner.Dispose(); throw; }
    }

    /// <summary>
    /// Prefixes the connection's most recent error message.
    /// </summary>
    private string Error() => "Host metrics SQLite: " + Marshal.PtrToStringUTF8(_api.Error(_db));
    /// <summary>
    /// Zeroing _db makes a second Dispose do nothing.
    /// </summary>
    public void Dispose() { if (_db != 0) { _api.Close(_db); _db = 0; } }
    /// <summary>
    /// Owns one prepared statement handle and finalizes it on Dispose; callers dispose it through
    /// using or Prepare's catch.
    /// </summary>
    private sealed class Statement(Api api, nint handle) : IDisposable
    { public nint Handle { get; } = handle; public void Dispose() => api.Finalize(Handle); }
    /// <summary>
    /// Holds the loaded library handle and one delegate per SQLite function used, each set once in
    /// the constructor.
    /// </summary>
    private sealed class Api
    {
        public readonly OpenDelegate Open;
        public readonly DbDelegate Close, Step, Finalize;
        public readonly BusyDelegate BusyTimeout;
        public readonly ProgressDelegate ProgressHandler;
        public readonly ErrorDelegate Error;
        public readonly PrepareDelegate Prepare;
        public readonly NullDelegate BindNull;
        public readonly TextDelegate BindText;
        public readonly IntDelegate BindInt64;
        public readonly DoubleDelegate BindDouble;
        public readonly TypeDelegate ColumnType;
        public readonly ColumnIntDelegate ColumnInt64;
        public readonly ColumnDoubleDelegate ColumnDouble;
        public readonly ColumnTextDelegate ColumnText;
        private readonly nint _library;

        public Api()
        {
            // Candidates are tried in order and the first that loads wins, e.g. on Windows
            // winsqlite3.dll is tried before e_sqlite3.dll.
            string[] names = OperatingSystem.IsWindows()
                ? ["winsqlite3.dll", "e_sqlite3.dll", "sqlite3.dll"]
                : ["e_sqlite3", "libe_sqlite3.so", "libsqlite3.so.0", "libsqlite3.so", "libsqlite3.dylib"];
            foreach (string name in names) if (NativeLibrary.TryLoad(name, typeof(HostMetricsSqlite).Assembly,
                DllImportSearchPath.SafeDirectories, out _library)) break;
            // _library stays zero only when every candidate failed to load.
            if (_library == 0) throw new PlatformNotSupportedException("No SQLite provider is installed on this Gizmo server.");
            Open = Export<OpenDelegate>("open_v2"); Close = Export<DbDelegate>("close_v2");
            Step = Export<DbDelegate>("step"); Finalize = Export<DbDelegate>("finalize");
            BusyTimeout = Export<BusyDelegate>("busy_timeout"); Error = Export<ErrorDelegate>("errmsg");
            ProgressHandler = Export<ProgressDelegate>("progress_handler");
            Prepare = Export<PrepareDelegate>("prepare_v2");
            BindNull = Export<NullDelegate>("bind_null"); BindText = Export<TextDelegate>("bind_text");
            BindInt64 = Export<IntDelegate>("bind_int64"); BindDouble = Export<DoubleDelegate>("bind_double");
            ColumnType = Export<TypeDelegate>("column_type"); ColumnInt64 = Export<ColumnIntDelegate>("column_int64");
            ColumnDouble = Export<ColumnDoubleDelegate>("column_double"); ColumnText = Export<ColumnTextDelegate>("column_text");
        }

        /// <summary>
        /// Adds the sqlite3_ prefix, so "step" resolves sqlite3_step. GetExport throws if the
        /// library lacks that export, which fails the whole Api construction.
        /// </summary>
        private T Export<T>(string name) where T : Delegate
            => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, "sqlite3_" + name));
        /// <summary>
        /// All delegates use Cdecl and marshal string arguments as UTF-8 to match the C interface.
        /// Text results come back as pointers that callers convert.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int OpenDelegate(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string file, out nint db, int flags,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string? vfs);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int DbDelegate(nint db);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate nint ErrorDelegate(nint db);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int BusyDelegate(nint db, int milliseconds);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int PrepareDelegate(
            nint db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int bytes, out nint statement, nint tail);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int NullDelegate(nint statement, int index);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int TextDelegate(nint statement, int index,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string value, int length, nint destructor);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int IntDelegate(nint statement, int index, long value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int DoubleDelegate(nint statement, int index, double value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int TypeDelegate(nint statement, int index);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate long ColumnIntDelegate(nint statement, int index);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate double ColumnDoubleDelegate(nint statement, int index);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate nint ColumnTextDelegate(nint statement, int index);
        /// <summary>
        /// The callback SQLite invokes from the progress handler; returning nonzero asks it to
        /// interrupt the statement.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int ProgressCallback(nint context);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ProgressDelegate(
            nint db, int steps, ProgressCallback? callback, nint context);
    }
}
