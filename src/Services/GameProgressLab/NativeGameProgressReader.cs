using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Gizmo.Web.Api.Models;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

/// <summary>
/// Reads a client PC's game progress spool file through the host's file channel. The server
/// never writes or deletes the file; it remembers the last batch read per host so an import can
/// be tied to the read that produced it.
/// </summary>
public sealed class NativeGameProgressReader
{
    private readonly object _gate = new();
    private readonly Dictionary<int, Task> _reads = new();
    private readonly Dictionary<int, GameProgressBatch> _lastRead = new();

    public async Task<GameProgressBatch> ReadAsync(object computer, int hostId, GameProgressSource source, CancellationToken token)
    {
        if (hostId <= 0 || !GameProgressLabOptions.IsGame(source.Game) || !GameProgressLabOptions.IsSpoolPath(source.Path))
            throw new NotSupportedException("An explicit host and spool source are required.");
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The caller may stop waiting after its own timeout while the native read goes on; the
        // host stays busy until that read has finished.
        lock (_gate)
        {
            if (_reads.TryGetValue(hostId, out var pending) && !pending.IsCompleted)
                throw new InvalidOperationException("A previous native read is unresolved.");
            _reads[hostId] = done.Task;
        }
        try
        {
            // ReadWrite and Delete sharing leave the agent free to rewrite or replace the file
            // while it is read.
            var opened = await InvokeAsync(computer, "FileSystemOpenReadAsync",
                [hostId, new FileSystemOpenModel { Path = source.Path, Mode = FileMode.Open, Share = FileShare.ReadWrite | FileShare.Delete }, token], token);
            if (opened is not ITuple { Length: 3 } tuple || tuple[0] is not Stream stream)
                throw new InvalidDataException("Invalid game progress stream.");
            byte[] bytes;
            await using (stream)
            {
                if (tuple[2] is not long length || length is < 2 or > GameProgressRules.MaxBytes)
                    throw new InvalidDataException("Game progress file exceeds the response limit.");
                bytes = new byte[length];
                await stream.ReadExactlyAsync(bytes, token);
            }
            // Parse refuses a byte order mark, which Windows editors and writers may add.
            var json = bytes.AsSpan();
            if (json.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF])) json = json[3..];
            var batch = GameProgressRules.Parse(json);
            if (!string.Equals(batch.Game, source.Game, StringComparison.Ordinal))
                throw new FormatException("game_progress_profile");
            lock (_gate) _lastRead[hostId] = batch;
            return batch;
        }
        finally { done.SetResult(); }
    }

    /// <summary>
    /// True only for the very batch this reader last returned for the host, while no newer read
    /// of that host runs. No I/O and no throw: it also runs inside the store's transaction.
    /// </summary>
    public bool CanImport(int hostId, GameProgressBatch batch)
    {
        lock (_gate)
            return _lastRead.TryGetValue(hostId, out var last) && ReferenceEquals(last, batch) &&
                   (!_reads.TryGetValue(hostId, out var pending) || pending.IsCompleted);
    }

    /// <summary>
    /// Chooses the overload by name, argument count and argument types. The native call is
    /// awaited to its end; if the caller cancelled meanwhile, an opened stream is disposed here.
    /// </summary>
    private static async Task<object?> InvokeAsync(object target, string name, object[] arguments, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .SingleOrDefault(method => method.Name == name && method.GetParameters().Length == arguments.Length &&
                method.GetParameters().Select((p, i) => p.ParameterType.IsInstanceOfType(arguments[i])).All(value => value))
            ?? throw new NotSupportedException("Native host operation unavailable: " + name);
        Task task;
        try { task = method.Invoke(target, arguments) as Task ?? throw new InvalidOperationException("Invalid native task."); }
        catch (TargetInvocationException ex) when (ex.InnerException is { } inner)
        {
            ExceptionDispatchInfo.Capture(inner).Throw();
            throw;
        }
        await task;
        var result = task.GetType().GetProperty("Result")?.GetValue(task);
        if (token.IsCancellationRequested && result is ITuple { Length: > 0 } opened && opened[0] is Stream stream)
            await stream.DisposeAsync();
        token.ThrowIfCancellationRequested();
        return result;
    }
}
