/*
 * Deploys a taskbar release to a remote host through a native object whose methods are found and
 * called by reflection. RunAsync creates a temporary directory, uploads and verifies a PowerShell
 * bootstrap, then writes a JSON job and launches PowerShell for a "probe" phase. If the probe's
 * receipt asks for it, RunAsync uploads the archive and runs an "apply" phase. Before each step it
 * saves a pending record in the store, so an interrupted run can be finished later by
 * RecoverAsync, which reads that phase's receipt file. Native calls pass through InvokeAsync and
 * TrackAsync, which keep one tracked task per host under a shared lock and refuse new calls while
 * that task is unfinished.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Gizmo.Web.Api.Models;

namespace GizmoV3.Plugin.FenmeNo.Services.TaskbarDeployment;

public sealed class NativeTaskbarDeployer
{
    /// <summary>
    /// Web defaults give camelCase property names; these options are used only to serialize
    /// TrustedRuntimes into the job.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The embedded script is read once, on first use of Value. A missing resource throws at that
    /// point, which in RunAsync happens inside the try block, so the finally cleanup still runs.
    /// </summary>
    private static readonly Lazy<byte[]> Bootstrap = new(() =>
    {
        using var input = typeof(NativeTaskbarDeployer).Assembly.GetManifestResourceStream("GizmoV3.Plugin.FenmeNo.Taskbar.Deploy.ps1")
                          ?? throw new InvalidOperationException("Deployment bootstrap is absent.");
        using var memory = new MemoryStream();
        input.CopyTo(memory);
        return memory.ToArray();
    });

    /// <summary>
    /// Receipt statuses accepted by ReadReceiptAsync; any other value makes the receipt invalid.
    /// </summary>
    private static readonly HashSet<string> Statuses = new(StringComparer.Ordinal)
        { "current", "needs_install", "needs_update", "deferred_busy", "installed", "updated", "unsupported_context", "failed" };

    /// <summary>
    /// Error codes a receipt may carry; any other non-null code makes the receipt invalid.
    /// </summary>
    private static readonly HashSet<string> Errors = new(StringComparer.Ordinal)
    {
        "deployment_failed", "updates_disabled", "unsupported_context", "unsupported_installation", "pending_outcome"
    };

    private readonly TaskbarDeploymentStore store;
    private readonly object gate = new();
    /// <summary>
    /// Maps a host id to its most recently tracked task. An entry is removed only once that same
    /// task has completed, so a task abandoned on cancellation keeps blocking InvokeAsync and
    /// RecoverAsync for that host until it finishes.
    /// </summary>
    private readonly Dictionary<int, Task> outstanding = new();

    public NativeTaskbarDeployer(TaskbarDeploymentStore store)
    {
        this.store = store;
    }

    /// <summary>
    /// The check spans all hosts, so an unfinished task on any host makes RunAsync's finally block
    /// skip cleanup.
    /// </summary>
    public bool HasUnresolvedNativeOperation
    {
        get
        {
            lock (gate)
                return outstanding.Values.Any(task => !task.IsCompleted);
        }
    }

    /// <summary>
    /// Only method names are checked here; InvokeAsync later matches parameter count and types and
    /// throws NotSupportedException if no overload fits.
    /// </summary>
    public bool Supported(object native)
        => new[]
        {
            "FileSystemCreateDirectoryAsync", "FileSystemWriteAsync", "FileSystemOpenReadAsync",
            "FileSystemExistsAsync", "FileSystemDeleteAsync", "ProcessCreateAsync"
        }.All(name => native.GetType().GetMethods().Any(method => method.Name == name));

    /// <summary>
    /// Adapts a synchronous authorization predicate to the asynchronous overload; the token passed
    /// to it is ignored.
    /// </summary>
    public Task<TaskbarDeploymentResult> RunAsync(
        object native, int hostId, int branchId, TaskbarRelease release,
        TaskbarSettingsStore.Snapshot settings, bool autoUpdate, Func<bool> authorized, CancellationToken token)
        => RunAsync(native, hostId, branchId, release, settings, autoUpdate,
            _ => Task.FromResult(authorized()), token);

    public async Task<TaskbarDeploymentResult> RunAsync(
        object native, int hostId, int branchId, TaskbarRelease release,
        TaskbarSettingsStore.Snapshot settings, bool autoUpdate,
        Func<CancellationToken, Task<bool>> authorized, CancellationToken token)
    {
        bool Matches(TaskbarDeploymentPending value) => value.HostId == hostId;
        // Because && binds tighter than ||, a null LabHostIds always passes. Otherwise the host
        // must be listed and the LabScopeCurrent callback must return true, so a null callback
        // fails.
        bool LabScopeCurrent() => release.LabHostIds is null || release.LabHostIds.Contains(hostId) &&
            release.LabScopeCurrent?.Invoke(hostId) == true;
        // Lab scope is checked both before and after awaiting the caller's predicate, so a scope
        // change during that await still denies the run.
        async Task<bool> Authorized(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!LabScopeCurrent()) return false;
            var result = await authorized(cancellation);
            cancellation.ThrowIfCancellationRequested();
            return result && LabScopeCurrent();
        }

        if (hostId <= 0 || branchId <= 0 || !Supported(native))
            return new TaskbarDeploymentResult("failed", ErrorCode: "native_unavailable");
        if (!TaskbarReleaseCache.IsCompatibleVersion(release.Version))
            return new TaskbarDeploymentResult("failed", ErrorCode: "release_unavailable");
        if (!LabScopeCurrent())
            return new TaskbarDeploymentResult("failed", ErrorCode: "release_unavailable");

        // An existing record for this host is resolved before any new run starts; if recovery
        // cannot reach an outcome, the caller gets "pending".
        var pending = store.Pending().FirstOrDefault(Matches);
        if (pending is not null)
        {
            var recovered = await RecoverAsync(native, pending, token);
            return recovered ?? new TaskbarDeploymentResult("pending", ErrorCode: "pending_outcome");
        }

        if (!await Authorized(token))
            return new TaskbarDeploymentResult("inactive");

        // The "N" format gives 32 lowercase hex characters, which is exactly what EncodedLaunch's
        // pattern requires.
        var requestId = Guid.NewGuid().ToString("N");
        var directory = "%TEMP%\\fenmeno-taskbar-" + requestId;
        // The "prepare" record is stored before the directory exists, so a crash from here on is
        // recovered as cleanup only.
        var cleanup = new TaskbarDeploymentPending(hostId, branchId, directory, requestId, "prepare");
        store.SetPending(cleanup);
        try
        {
            // Arguments must follow the native method's parameter order, because InvokeAsync
            // matches overloads by count and runtime type.
            await InvokeAsync(native, hostId, "FileSystemCreateDirectoryAsync", [hostId, directory, token], token);
            await UploadAsync(native, hostId, directory + "\\Deploy.ps1", Bootstrap.Value, token, verify: true);
            var probe = new TaskbarDeploymentPending(hostId, branchId, directory, requestId, "probe");
            var result = await DispatchAsync(
                native, probe, release, settings, autoUpdate, Authorized, token);
            // Any status other than needs_install or needs_update ends the run here, for example
            // "current", "inactive", "pending" or a failed receipt.
            if (result.Status is not ("needs_install" or "needs_update")) return result;
            if (!await Authorized(token)) return new TaskbarDeploymentResult("inactive");
            // The host's record is reset to "prepare" so that an interruption during the archive
            // upload is recovered as cleanup rather than by reading the probe receipt.
            store.SetPending(cleanup);
            // Unlike the script and the job, the archive is not read back after upload; its
            // expected SHA-256 is carried in the job instead.
            await using (var content = File.OpenRead(release.ArchivePath))
                await UploadStreamAsync(native, hostId, directory + "\\release.zip", content, token);
            // The "with" copy keeps host, branch, directory and request id, and changes only the
            // phase.
            var apply = probe with { Phase = "apply" };
            return await DispatchAsync(native, apply, release, settings,
                autoUpdate, Authorized, token);
        }
        finally
        {
            // Cleanup runs only when this request has no record left or only a "prepare" record. A
            // probe or apply record left behind by a "pending" outcome keeps the directory for
            // RecoverAsync.
            var stored = store.Pending().FirstOrDefault(value => value.HostId == hostId && value.RequestId == requestId);
            if (!HasUnresolvedNativeOperation && (stored is null || stored.Phase == "prepare"))
            {
                store.SetPending(cleanup);
                // A fresh four-second budget is used because the caller's token may already be
                // cancelled. If cleanup fails, the "prepare" record stays so a later run can retry
                // it.
                using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                if (await CleanupAsync(native, cleanup, budget.Token))
                    store.Complete(hostId, requestId, "prepare");
            }
        }
    }

    /// <summary>
    /// Returns null while the outcome is still unknown: an unfinished native task for the host, a
    /// failed cleanup, or no receipt file yet.
    /// </summary>
    public async Task<TaskbarDeploymentResult?> RecoverAsync(
        object native, TaskbarDeploymentPending pending, CancellationToken token)
    {
        lock (gate)
            if (outstanding.TryGetValue(pending.HostId, out var task) && !task.IsCompleted)
                return null;
        if (pending.Phase == "prepare")
        {
            if (!await CleanupAsync(native, pending, token)) return null;
            store.Complete(pending.HostId, pending.RequestId, pending.Phase);
            return new TaskbarDeploymentResult("pending");
        }
        // Same receipt name that DispatchAsync reads, for example "receipt-apply.json" for the
        // apply phase.
        var path = pending.Directory + "\\receipt-" + pending.Phase + ".json";
        if (await InvokeAsync(native, pending.HostId, "FileSystemExistsAsync", [pending.HostId, path, token], token) is not true)
            return null;

        // An invalid receipt throws here to the caller, and the record is left as it was.
        var result = await ReadReceiptAsync(native, pending, path, token);
        store.Complete(pending.HostId, pending.RequestId, pending.Phase);
        // The record becomes "prepare" before deletion, so if cleanup fails, the next recovery
        // only retries the cleanup.
        var cleanup = pending with { Phase = "prepare" };
        store.SetPending(cleanup);
        // CleanupAsync uses only the host and directory, so passing the original record targets
        // the same folder.
        if (await CleanupAsync(native, pending, token))
            store.Complete(pending.HostId, pending.RequestId, "prepare");
        // A probe that called for installation is not continued here; it is reported as pending so
        // that a later RunAsync starts a fresh request.
        if (result.Status is "needs_install" or "needs_update") return new TaskbarDeploymentResult("pending", result.InstalledVersion, "pending_outcome");
        return result;
    }

    private async Task<TaskbarDeploymentResult> DispatchAsync(
        object native, TaskbarDeploymentPending attempt, TaskbarRelease release,
        TaskbarSettingsStore.Snapshot settings, bool autoUpdate, Func<CancellationToken, Task<bool>> authorized,
        CancellationToken token)
    {
        // Authorization is checked before the job is written and again before the record is saved
        // and the process launched.
        if (!await authorized(token)) return new TaskbarDeploymentResult("inactive");
        var jobPath = attempt.Directory + "\\job-" + attempt.Phase + ".json";
        // The job expires 180,000 ms after issue, which is three minutes.
        var issued = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var job = new JsonObject
        {
            ["version"] = 1, ["requestId"] = attempt.RequestId, ["phase"] = attempt.Phase,
            ["issuedAtUnixMs"] = issued, ["expiresAtUnixMs"] = issued + 180_000,
            ["releaseVersion"] = release.Version, ["sha256"] = release.Sha256,
            ["configRevision"] = settings.Revision, ["config"] = settings.Config.DeepClone(),
            ["autoUpdate"] = autoUpdate,
            ["trustedRuntimes"] = JsonSerializer.SerializeToNode(
                release.TrustedRuntimes ?? [], Json)
        };
        await UploadAsync(native, attempt.HostId, jobPath, Encoding.UTF8.GetBytes(job.ToJsonString()), token, verify: true);
        if (!await authorized(token)) return new TaskbarDeploymentResult("inactive");
        // The record is saved only after the job has been verified, so from this point on recovery
        // looks for this phase's receipt.
        store.SetPending(attempt);
        try
        {
            var process = new SystemProcessCreateModel
            {
                FileName = "%WINDIR%\\System32\\WindowsPowerShell\\v1.0\\powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
                    EncodedLaunch(attempt.RequestId, attempt.Phase),
                CreateNoWindow = true, ShellExecute = false, WaitForExit = true, WaitTimeout = 110
            };
            var created = await InvokeAsync(native, attempt.HostId, "ProcessCreateAsync", [attempt.HostId, process, token], token);
            // A result without an integer ExitCode leaves the outcome unknown, and the record
            // stays for recovery. The exit code's value is not checked; only the receipt decides.
            if (created?.GetType().GetProperty("ExitCode")?.GetValue(created) is not int)
                return new TaskbarDeploymentResult("pending", ErrorCode: "pending_outcome");
            var receipt = await ReadReceiptAsync(native, attempt,
                attempt.Directory + "\\receipt-" + attempt.Phase + ".json", token);
            // The record is completed only after a receipt has passed validation.
            store.Complete(attempt.HostId, attempt.RequestId, attempt.Phase);
            return receipt;
        }
        catch (OperationCanceledException)
        {
            // On cancellation the record keeps its current phase, so RecoverAsync can still read a
            // receipt written later.
            return new TaskbarDeploymentResult("pending", ErrorCode: "pending_outcome");
        }
        catch
        {
            // A launch that failed, or a script that exited without a valid receipt, leaves no
            // outcome to recover, so the record goes back to "prepare" and the directory is removed.
            store.SetPending(attempt with { Phase = "prepare" });
            return new TaskbarDeploymentResult("failed", ErrorCode: "deployment_failed");
        }
    }

    public static string EncodedLaunch(string requestId, string phase)
    {
        // Both values are inserted into single-quoted PowerShell literals, so they are limited to
        // hex characters and the two phase names.
        if (!Regex.IsMatch(requestId, "^[a-f0-9]{32}\\z") || phase is not ("probe" or "apply"))
            throw new InvalidDataException("Invalid deployment operation.");
        // The folder rebuilt here from $env:TEMP must name the same path as the
        // "%TEMP%\\fenmeno-taskbar-" + requestId directory that RunAsync uploads into.
        var script = "$ErrorActionPreference='Stop'; $taskDirectory=Join-Path $env:TEMP 'fenmeno-taskbar-" +
            requestId + "'; & (Join-Path $taskDirectory 'Deploy.ps1') -Job (Join-Path $taskDirectory 'job-" +
            phase + ".json'); exit $LASTEXITCODE";
        // PowerShell's -EncodedCommand expects Base64 of UTF-16LE text, which is what
        // Encoding.Unicode produces.
        return Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
    }

    private async Task<TaskbarDeploymentResult> ReadReceiptAsync(
        object native, TaskbarDeploymentPending attempt, string path, CancellationToken token)
    {
        // The native open returns a three-element tuple whose first item is the stream and whose
        // third item is treated as the declared length.
        if (await InvokeAsync(native, attempt.HostId, "FileSystemOpenReadAsync",
                [attempt.HostId, new FileSystemOpenModel { Path = path, Mode = FileMode.Open, Share = FileShare.Read }, token], token)
            is not ITuple { Length: 3 } opened || opened[0] is not Stream stream)
            throw new InvalidDataException("Invalid receipt stream.");
        // Receipts are capped at 4096 bytes; a larger declared length throws in
        // ReadAndDisposeAsync.
        var bytes = (byte[])await TrackAsync(attempt.HostId, ReadAndDisposeAsync(stream, opened[2], 4096, token), token);
        // Malformed JSON or a non-object root throws; inside DispatchAsync such an exception leads
        // to the "deployment_failed" branch.
        var node = JsonNode.Parse(bytes)!.AsObject();
        var status = node["status"]?.GetValue<string>();
        var version = node["installedVersion"]?.GetValue<string>();
        var error = node["errorCode"]?.GetValue<string>();
        // Exactly the six listed keys must be present, and JSON null values count as present. For
        // example, {"version":1,"requestId":<this
        // id>,"phase":"probe","status":"needs_update","installedVersion":"2.0.1","errorCode":null}
        // passes. A status, version or error of the wrong JSON type makes GetValue throw.
        if (node.Count != 6 ||
            node.Any(pair => !new[] { "version", "requestId", "phase", "status", "installedVersion", "errorCode" }.Contains(pair.Key)) ||
            node["version"]?.GetValue<int>() != 1 || node["requestId"]?.GetValue<string>() != attempt.RequestId ||
            node["phase"]?.GetValue<string>() != attempt.Phase || status is null || !Statuses.Contains(status) ||
            (version is not null && !Regex.IsMatch(version, "^[0-9]{1,4}\\.[0-9]{1,4}\\.[0-9]{1,4}\\z")) ||
            (error is not null && !Errors.Contains(error)))
            throw new InvalidDataException("Unrecognized taskbar receipt.");
        return new TaskbarDeploymentResult(status, version, error);
    }

    private async Task UploadAsync(object native, int hostId, string path, byte[] bytes, CancellationToken token, bool verify)
    {
        // The in-memory copy is read-only; its bytes are kept for the comparison that follows.
        await using (var input = new MemoryStream(bytes, writable: false))
            await UploadStreamAsync(native, hostId, path, input, token);
        if (!verify) return;
        if (await InvokeAsync(native, hostId, "FileSystemOpenReadAsync",
                [hostId, new FileSystemOpenModel { Path = path, Mode = FileMode.Open, Share = FileShare.Read }, token], token)
            is not ITuple { Length: 3 } opened || opened[0] is not Stream stream)
            throw new InvalidDataException("Invalid deployment verification stream.");
        // The read limit equals the uploaded length, so a larger file on the host fails in
        // ReadAndDisposeAsync, and files under two bytes always fail there.
        var read = (byte[])await TrackAsync(hostId, ReadAndDisposeAsync(stream, opened[2], bytes.Length, token), token);
        if (read.Length != bytes.Length)
            throw new InvalidDataException("Deployment upload size mismatch.");
        // A size check alone would miss changed content, so SHA-256 digests of the sent and
        // read-back bytes are also compared.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes), SHA256.HashData(read)))
            throw new InvalidDataException("Deployment upload hash mismatch.");
    }

    private Task<object?> UploadStreamAsync(object native, int hostId, string path, Stream input, CancellationToken token)
        => InvokeAsync(native, hostId, "FileSystemWriteAsync",
            [hostId, new FileSystemOpenModel { Path = path, Mode = FileMode.CreateNew, Share = FileShare.None }, input, token], token);

    /// <summary>
    /// Files are deleted before the directory itself, represented by the empty entry at the end.
    /// The method returns true only if every path has been confirmed absent; an exception, a
    /// non-bool answer or a path that still exists returns false.
    /// </summary>
    private async Task<bool> CleanupAsync(object native, TaskbarDeploymentPending attempt, CancellationToken token)
    {
        foreach (var entry in new[] { "receipt-probe.json", "receipt-apply.json",
                     "job-probe.json", "job-apply.json", "release.zip", "Deploy.ps1", "" })
        {
            var path = attempt.Directory + (entry.Length == 0 ? "" : "\\" + entry);
            try
            {
                if (await InvokeAsync(native, attempt.HostId, "FileSystemExistsAsync",
                        [attempt.HostId, path, token], token) is not bool exists) return false;
                if (exists)
                    await InvokeAsync(native, attempt.HostId, "FileSystemDeleteAsync",
                        [attempt.HostId, path, false, token], token);
                if (await InvokeAsync(native, attempt.HostId, "FileSystemExistsAsync",
                        [attempt.HostId, path, token], token) is not false) return false;
            }
            catch { return false; }
        }
        return true;
    }

    private async Task<object?> InvokeAsync(object target, int hostId, string name, object?[] arguments, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (gate)
            if (outstanding.TryGetValue(hostId, out var unresolved) && !unresolved.IsCompleted)
                throw new InvalidOperationException("A native operation is unresolved.");
        // A null argument matches any parameter type; if two overloads fit, SingleOrDefault throws
        // InvalidOperationException.
        var method = target.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                         .SingleOrDefault(method => method.Name == name && method.GetParameters().Length == arguments.Length &&
                             method.GetParameters().Select((p, i) => arguments[i] is null || p.ParameterType.IsInstanceOfType(arguments[i])).All(value => value))
                     ?? throw new NotSupportedException("Native deployment operation is unavailable.");
        Task task;
        // Reflection wraps exceptions thrown by the target, so the inner exception is rethrown
        // with its original stack; the bare throw that follows is never reached.
        try { task = method.Invoke(target, arguments) as Task ?? throw new InvalidOperationException("Invalid native task."); }
        catch (System.Reflection.TargetInvocationException exception) when (exception.InnerException is { } inner)
        {
            ExceptionDispatchInfo.Capture(inner).Throw();
            throw;
        }
        // The native task is tracked under the host before it is awaited, so every later call for
        // this host is refused until it completes.
        return await TrackAsync(hostId, ObserveInvocationAsync(task, token), token);
    }

    /// <summary>
    /// Result is read by reflection because the task's generic type is not known here.
    /// </summary>
    private static async Task<object?> ObserveInvocationAsync(Task task, CancellationToken token)
    {
        await task;
        var result = task.GetType().GetProperty("Result")?.GetValue(task);
        // A stream opened after cancellation is disposed before the exception is thrown, so it
        // does not stay open on the host.
        if (token.IsCancellationRequested && result is ITuple opened && opened[0] is Stream stream)
            await stream.DisposeAsync();
        token.ThrowIfCancellationRequested();
        return result;
    }

    private static async Task<object?> ReadAndDisposeAsync(Stream stream, object? declaredSize, int maximum, CancellationToken token)
    {
        await using var disposable = stream;
        // The declared size must be a boxed long from 2 up to the maximum; for example, 5000
        // against the 4096 receipt cap throws.
        if (declaredSize is not long length || length is < 2 or > int.MaxValue || length > maximum)
            throw new InvalidDataException("Invalid deployment stream length.");
        var bytes = new byte[(int)length];
        // ReadExactlyAsync throws if the stream ends before the declared length has been read.
        await stream.ReadExactlyAsync(bytes, token);
        return bytes;
    }

    /// <summary>
    /// WaitAsync lets the caller stop waiting while the task keeps running. An unfinished task
    /// stays in the map, and its continuation reads Exception so that a later failure is observed.
    /// </summary>
    private async Task<object?> TrackAsync(int hostId, Task<object?> task, CancellationToken token)
    {
        lock (gate)
            outstanding[hostId] = task;
        try { return await task.WaitAsync(token); }
        finally
        {
            if (task.IsCompleted)
            {
                lock (gate)
                    if (outstanding.GetValueOrDefault(hostId) == task)
                        outstanding.Remove(hostId);
            }
            else
                task.ContinueWith(completed => _ = completed.Exception, TaskScheduler.Default);
        }
    }
}
