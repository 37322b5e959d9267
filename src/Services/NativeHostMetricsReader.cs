/*
 * Copies a sampler executable embedded in the assembly onto a remote host, runs it once per read
 * with a chosen profile, and parses the JSON file it writes into a HostMetricSample. Every host
 * operation goes through the computer object's public methods, which are found by name and
 * argument types and called by reflection. Per host, one cache remembers the deployed directory
 * and executable, and two task maps track the latest launch and any late cleanup of it. The lock
 * on the cache guards all three maps. A new read is refused while an earlier launch or its cleanup
 * is unfinished, and ForgetCompletedCache requires the same.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Gizmo.Web.Api.Models;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed class NativeHostMetricsReader
{
    /// <summary>
    /// Web defaults give case-insensitive, camelCase property matching. MaxDepth caps how deeply
    /// nested the sample JSON may be.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 16 };

    /// <summary>
    /// Read once, on first use through the parameterless constructor. A missing resource, or one
    /// under 1000 bytes or over 64 MiB, throws, and Lazy rethrows that same failure on later
    /// accesses.
    /// </summary>
    private static readonly Lazy<byte[]> Sampler = new(() =>
    {
        using var stream = typeof(NativeHostMetricsReader).Assembly
            .GetManifestResourceStream(Resource)
            ?? throw new InvalidOperationException("The hardware sampler is not included in this plugin build.");
        if (stream.Length is < 1000 or > 64 * 1024 * 1024) throw new InvalidOperationException("Invalid hardware sampler size.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    });

    /// <summary>
    /// Caps the size of the result file and sets the chunk size used to hash the deployed copy.
    /// </summary>
    public const int MaximumSampleBytes = 64 * 1024;
    public const int PreparationTimeoutSeconds = 90;
    public const int SamplingTimeoutSeconds = 28;
    /// <summary>
    /// The host-side WaitTimeout values passed at launch are 106 seconds here and 22 seconds for
    /// the sampling window. Each leaves 6 seconds before the local token cancels.
    /// </summary>
    public const int CpuPreparationTimeoutSeconds = 112;
    private const string Resource = "GizmoV3.Plugin.FenmeNo.HostMetrics.Sampler.exe";
    private readonly Func<byte[]> _sampler;
    /// <summary>
    /// Keyed by host id. An entry is added only after its copy has been verified.
    /// </summary>
    private readonly Dictionary<int, (string Directory, string Executable)> _cache = new();
    /// <summary>
    /// The most recent launch task per host. Completed tasks stay in the map until
    /// ForgetCompletedCache removes them.
    /// </summary>
    private readonly Dictionary<int, Task> _launches = new();
    /// <summary>
    /// Observers started when awaiting a launch failed or timed out. They keep the host marked as
    /// pending until they finish.
    /// </summary>
    private readonly Dictionary<int, Task> _lateCleanup = new();

    public NativeHostMetricsReader() : this(() => Sampler.Value) { }

    /// <summary>
    /// The delegate is called on every fresh deployment, and its result is size-checked again
    /// there.
    /// </summary>
    public NativeHostMetricsReader(Func<byte[]> sampler) => _sampler = sampler;

    public bool HasPendingLaunch(int hostId)
    {
        // True while the latest launch or its late-cleanup observer for this host is still
        // running.
        lock (_cache) return (_launches.TryGetValue(hostId, out var launch) && !launch.IsCompleted) ||
                             (_lateCleanup.TryGetValue(hostId, out var cleanup) && !cleanup.IsCompleted);
    }

    public void ForgetCompletedCache(int hostId)
    {
        lock (_cache)
        {
            // The monitor lock is reentrant, so this nested check runs under the same lock that
            // guards the removals.
            if (HasPendingLaunch(hostId)) throw new InvalidOperationException("The original native launch is unresolved.");
            _cache.Remove(hostId);
            _launches.Remove(hostId);
            _lateCleanup.Remove(hostId);
        }
    }

    /// <summary>
    /// Only the method names are checked, not their signatures. A mismatch surfaces later as
    /// NotSupportedException from StartInvocation.
    /// </summary>
    public bool Supported(object computer) =>
        new[] { "FileSystemCreateDirectoryAsync", "FileSystemExistsAsync", "FileSystemWriteAsync",
                "ProcessCreateAsync", "FileSystemOpenReadAsync", "FileSystemDeleteAsync",
                "ProcessesModuleAsync", "ProcessTerminateAsync" }
            .All(name => computer.GetType().GetMethods().Any(method => method.Name == name));

    public async Task<HostMetricSample> ReadAsync(object computer, int hostId,
        HostMetricsSafetyState.Attempt attempt, CancellationToken cancellationToken)
    {
        // The attempt must belong to this host and carry a profile HostMetricsSafetyState accepts.
        if (hostId <= 0 || attempt.HostId != hostId || !HostMetricsSafetyState.IsProfile(attempt.Profile) || !Supported(computer))
            throw new NotSupportedException("An explicit host/profile sampling scope and native channel are required.");
        if (HasPendingLaunch(hostId)) throw new InvalidOperationException("A previous native launch is unresolved.");
        // Deployment gets its own 90-second budget, linked to the caller's token.
        using var preparationScope = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        preparationScope.CancelAfter(TimeSpan.FromSeconds(PreparationTimeoutSeconds));
        var (directory, executable) = await EnsureSamplerAsync(computer, hostId, preparationScope.Token);
        // Sampling starts a fresh window after deployment instead of inheriting what remains of
        // the preparation budget.
        using var sampling = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bool prepareCpu = attempt.Profile is "cpu" or "cpu-gpu";
        sampling.CancelAfter(TimeSpan.FromSeconds(prepareCpu ? CpuPreparationTimeoutSeconds : SamplingTimeoutSeconds));
        CancellationToken sampleToken = sampling.Token;
        // A new file name for each read keeps one read's output apart from any other's.
        string output = directory + "\\fenmeno-metric-" + Guid.NewGuid().ToString("N") + ".json";
        bool processExited = false;
        try
        {
            var launch = attempt.Dispatch(() => StartInvocation(computer, "ProcessCreateAsync", new object[]
            {
                hostId,
                new SystemProcessCreateModel
                {
                    FileName = executable,
                    Arguments = "--output \"" + output + "\" --profile " + attempt.Profile +
                        (prepareCpu ? " --auto-prepare" : ""),
                    WorkingDirectory = directory,
                    CreateNoWindow = true,
                    ShellExecute = false,
                    WaitForExit = true,
                    WaitTimeout = prepareCpu ? 106 : 22
                },
                sampleToken
            }), sampleToken);
            // The launch is recorded before it is awaited, so HasPendingLaunch keeps blocking new
            // reads even if this await is abandoned.
            lock (_cache) _launches[hostId] = launch;
            object? process;
            try { process = await AwaitInvocationAsync(launch, sampleToken); }
            catch
            {
                // The launch may still finish after a timeout or failure here. The observer then
                // confirms the exit and deletes the output, or stops a process that is still
                // running.
                var observer = ObserveLateLaunchAsync(launch, computer, hostId, executable, output, attempt);
                lock (_cache) _lateCleanup[hostId] = observer;
                throw;
            }
            // An int ExitCode means the host reports that the process finished. Only then does the
            // finally block delete the output.
            processExited = process?.GetType().GetProperty("ExitCode")?.GetValue(process) is int;
            if (processExited) attempt.ConfirmProcessExit();
            if (process?.GetType().GetProperty("ExitCode")?.GetValue(process) is not int exitCode || exitCode != 0)
            {
                // A null exit code with a positive process id means the process outlived the
                // host-side wait. StopOwnedProcessAsync terminates it only if its module path
                // matches our executable.
                if (process?.GetType().GetProperty("ExitCode")?.GetValue(process) is null &&
                    process?.GetType().GetProperty("ProcessId")?.GetValue(process) is int processId &&
                    processId > 0)
                    await StopOwnedProcessAsync(computer, hostId, processId, executable);
                throw new InvalidOperationException("The bounded hardware sampler did not complete successfully.");
            }
            object openResult = await InvokeAsync(computer,
                "FileSystemOpenReadAsync",
                [hostId, new FileSystemOpenModel
                {
                    Path = output, Mode = FileMode.Open, Share = FileShare.Read
                }, sampleToken]);
            // The open result must be a three-element tuple, with the stream first and its length
            // third. The middle element is not used.
            if (openResult is not ITuple tuple || tuple.Length != 3 || tuple[0] is not Stream data)
                throw new InvalidDataException("Invalid native sample stream.");
            await using (data)
            {
                // The reported length must lie between 2 bytes and MaximumSampleBytes.
                // ReadExactlyAsync then throws if the stream ends early.
                if (tuple[2] is not long length || length is < 2 or > MaximumSampleBytes)
                    throw new InvalidDataException("Hardware sample exceeds the response limit.");
                var bytes = new byte[length];
                await data.ReadExactlyAsync(bytes, sampleToken);
                return JsonSerializer.Deserialize<HostMetricSample>(bytes, Json)
                    ?? throw new InvalidDataException("Hardware sample is empty.");
            }
        }
        finally
        {
            // When the exit was not confirmed, the output is left here. A late observer deletes it
            // if the launch later reports an exit.
            if (processExited)
            {
                // This token is not linked to the caller's, so deletion still runs after the read
                // was cancelled.
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                await DeleteAsync(computer, hostId, [output], cleanup.Token);
            }
        }
    }

    /// <summary>
    /// Reuses the cached copy while it still exists on the host. Otherwise it writes a new copy
    /// into a random directory, reads it back, and compares the length and SHA-256 before caching
    /// it.
    /// </summary>
    private async Task<(string Directory, string Executable)> EnsureSamplerAsync(object computer, int hostId, CancellationToken cancellationToken)
    {
        (string Directory, string Executable)? existing;
        lock (_cache)
        {
            existing = _cache.TryGetValue(hostId, out var value) ? value : null;
            // The 2048-host cap applies only to hosts without a cached entry.
            if (existing is null && _cache.Count >= 2048) throw new InvalidOperationException("Hardware sampler host limit reached.");
        }
        if (existing is not null)
        {
            if (await InvokeAsync(computer, "FileSystemExistsAsync",
                    [hostId, existing.Value.Executable, cancellationToken]) is not bool exists)
                throw new InvalidDataException("Invalid sampler existence response.");
            if (exists)
                return existing.Value;
            // The stale entry is removed only if it is unchanged since it was read, so a newer
            // deployment made meanwhile is kept.
            lock (_cache)
                if (_cache.TryGetValue(hostId, out var retained) && retained.Directory == existing.Value.Directory &&
                    retained.Executable == existing.Value.Executable) _cache.Remove(hostId);
        }

        byte[] sampler = _sampler();
        if (sampler.Length is < 1000 or > 64 * 1024 * 1024) throw new InvalidDataException("Invalid hardware sampler size.");
        string directory = "%TEMP%\\fenmeno-hw-" + Guid.NewGuid().ToString("N");
        string executable = directory + "\\FenmeNo.HardwareTelemetry.exe";
        try
        {
            await InvokeAsync(computer, "FileSystemCreateDirectoryAsync", [hostId, directory, cancellationToken]);
            // CreateNew makes the write fail rather than overwrite an existing file.
            await using (var content = new MemoryStream(sampler, writable: false))
                await InvokeAsync(computer, "FileSystemWriteAsync", [
                    hostId,
                    new FileSystemOpenModel { Path = executable, Mode = FileMode.CreateNew, Share = FileShare.None },
                    content, cancellationToken]);
            var verification = await InvokeAsync(computer, "FileSystemOpenReadAsync",
                [hostId, new FileSystemOpenModel
                    { Path = executable, Mode = FileMode.Open, Share = FileShare.Read }, cancellationToken]);
            if (verification is not ITuple tuple || tuple.Length != 3 || tuple[0] is not Stream stream)
                throw new InvalidDataException("Invalid sampler verification stream.");
            await using var _ = stream;
            if (tuple[2] is not long length || length != sampler.Length)
                throw new InvalidDataException("Sampler size mismatch.");
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Hashes the copy in chunks. For example, a 150,000-byte sampler is read as 65,536,
            // then 65,536, then 18,928 bytes.
            var buffer = new byte[MaximumSampleBytes];
            while (length > 0)
            {
                int read = (int)Math.Min(buffer.Length, length);
                await stream.ReadExactlyAsync(buffer.AsMemory(0, read), cancellationToken);
                hash.AppendData(buffer, 0, read);
                length -= read;
            }
            // Compares the digest of the bytes read back from the host with the digest of the
            // local sampler.
            if (!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), SHA256.HashData(sampler)))
                throw new InvalidDataException("Sampler checksum mismatch.");
            lock (_cache) _cache[hostId] = (directory, executable);
            return (directory, executable);
        }
        catch
        {
            // Any failure removes the executable first and then its directory, under a fresh
            // 3-second token.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await DeleteAsync(computer, hostId, [executable, directory], cleanup.Token);
            throw;
        }
    }

    /// <summary>
    /// Returns a snapshot array that callers can enumerate without holding the lock, for example to
    /// pass entries back to RemoveCacheAsync.
    /// </summary>
    public (int HostId, string Directory, string Executable)[] OwnedCaches()
    {
        lock (_cache)
            return _cache.Select(pair => (pair.Key, pair.Value.Directory, pair.Value.Executable)).ToArray();
    }

    /// <summary>
    /// Hosts on which this reader still holds native state: a cached sampler copy, or a launch or
    /// late cleanup that has not finished.
    /// </summary>
    public IReadOnlySet<int> OperationalHostIds()
    {
        // Hosts that appear in more than one map collapse to one entry in the set.
        lock (_cache)
            return _cache.Keys.Concat(_launches.Where(pair => !pair.Value.IsCompleted).Select(pair => pair.Key))
                .Concat(_lateCleanup.Where(pair => !pair.Value.IsCompleted).Select(pair => pair.Key)).ToHashSet();
    }

    /// <summary>
    /// Does nothing unless the cached entry matches both paths exactly. A stale snapshot from
    /// OwnedCaches therefore cannot remove a newer deployment.
    /// </summary>
    public async Task RemoveCacheAsync(object computer, int hostId, string directory, string executable, CancellationToken token)
    {
        lock (_cache)
        {
            if (!_cache.TryGetValue(hostId, out var entry) || entry.Directory != directory ||
                entry.Executable != executable) return;
            _cache.Remove(hostId);
        }
        await DeleteAsync(computer, hostId, [executable, directory], token);
    }

    /// <summary>
    /// Each path's failure is swallowed so the remaining paths are still tried.
    /// </summary>
    private static async Task DeleteAsync(object computer, int hostId, string[] paths, CancellationToken token)
    {
        foreach (string path in paths)
        {
            try { await InvokeAsync(computer, "FileSystemDeleteAsync", [hostId, path, false, token]); }
            catch { }
        }
    }

    /// <summary>
    /// Waits on the launch with no timeout and no caller token. Its result is read by reflection
    /// because the task is held as a plain Task, and every exception is swallowed.
    /// </summary>
    private static async Task ObserveLateLaunchAsync(Task launch, object computer, int hostId, string executable, string output, HostMetricsSafetyState.Attempt attempt)
    {
        try
        {
            await launch.ConfigureAwait(false);
            if (launch.GetType().GetProperty("Result")?.GetValue(launch) is object process &&
                process.GetType().GetProperty("ExitCode")?.GetValue(process) is int)
            {
                attempt.ConfirmProcessExit();
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await DeleteAsync(computer, hostId, [output], cleanup.Token);
            }
            if (launch.GetType().GetProperty("Result")?.GetValue(launch) is object late &&
                late.GetType().GetProperty("ExitCode")?.GetValue(late) is null &&
                late.GetType().GetProperty("ProcessId")?.GetValue(late) is int lateProcessId && lateProcessId > 0)
            {
                await StopOwnedProcessAsync(computer, hostId, lateProcessId, executable);
            }
        }
        catch { }
    }

    /// <summary>
    /// Terminates the process only if its module file name ends with the part of our executable
    /// path from "\fenmeno-hw-" onward. For example,
    /// "%TEMP%\fenmeno-hw-abc\FenmeNo.HardwareTelemetry.exe" requires the suffix
    /// "\fenmeno-hw-abc\FenmeNo.HardwareTelemetry.exe". Forward slashes are normalized and case is
    /// ignored.
    /// </summary>
    private static async Task StopOwnedProcessAsync(
        object computer, int hostId, int processId, string executable)
    {
        using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            var module = await InvokeAsync(computer, "ProcessesModuleAsync",
                [hostId, processId, cleanup.Token]);
            string? fileName = module?.GetType().GetProperty("FileName")?.GetValue(module) as string;
            string requiredSuffix = executable[executable.IndexOf(@"\fenmeno-hw-", StringComparison.Ordinal)..];
            if (fileName is null || !fileName.Replace('/', '\\')
                .EndsWith(requiredSuffix, StringComparison.OrdinalIgnoreCase)) return;
            // Single throws on zero or several four-parameter overloads. That exception, like the
            // others here, is swallowed.
            var terminate = computer.GetType().GetMethods().Single(method =>
                method.Name == "ProcessTerminateAsync" && method.GetParameters().Length == 4);
            // Builds the options object from the third parameter's type, and turns Tree off when
            // that property exists.
            object options = Activator.CreateInstance(terminate.GetParameters()[2].ParameterType)
                ?? throw new InvalidOperationException("Native termination parameters unavailable.");
            options.GetType().GetProperty("Tree")?.SetValue(options, false);
            await InvokeAsync(computer, "ProcessTerminateAsync", [hostId, processId, options, cleanup.Token]);
        }
        catch { }
    }

    /// <summary>
    /// Chooses the one public instance method whose name and parameter count match and whose
    /// parameters accept each non-null argument. More than one match throws from SingleOrDefault.
    /// </summary>
    private static Task StartInvocation(object target, string name, object[] arguments)
    {
        var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .SingleOrDefault(method =>
                method.Name == name && method.GetParameters().Length == arguments.Length &&
                method.GetParameters().Select((parameter, index) =>
                    arguments[index] is null || parameter.ParameterType.IsInstanceOfType(arguments[index])).All(value => value))
            ?? throw new NotSupportedException("Native host operation unavailable: " + name);
        try
        {
            return method.Invoke(target, arguments) as Task
                ?? throw new InvalidOperationException("Invalid native task.");
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Rethrows the host method's own exception with its original stack instead of the
            // reflection wrapper.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    /// <summary>
    /// WaitAsync cancels only this wait, not the underlying task. A plain Task has no Result
    /// property, so it yields null.
    /// </summary>
    private static async Task<object?> AwaitInvocationAsync(Task task, CancellationToken token)
    {
        await task.WaitAsync(token);
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    private static Task<object?> InvokeAsync(object target, string name, object[] arguments)
    {
        var task = StartInvocation(target, name, arguments);
        // Uses the last argument as the wait token when it is a CancellationToken, which every
        // call in this class passes last.
        return AwaitInvocationAsync(task, arguments.LastOrDefault() is CancellationToken token ? token : CancellationToken.None);
    }
}
