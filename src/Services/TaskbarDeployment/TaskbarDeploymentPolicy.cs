/*
 * Keeps per-branch taskbar deployment policies and per-host pending deployment records as JSON
 * files in one state directory, and offers a wake signal for a background worker. The store checks
 * each policy object strictly, keys policies by branch id, and uses a SHA-256 hash of a config as
 * its revision, so Save only succeeds against the revision the caller last read. Every file read
 * and write in the store runs under one lock, and writes replace a file through a temporary copy.
 * Pending records are keyed by host id, one per host and at most 512, and Complete removes a
 * record only when its request id and phase still match. TaskbarDeploymentWake folds wake requests
 * into at most one waiting signal.
 */
using Gizmo.Web.Api.Messaging;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace GizmoV3.Plugin.FenmeNo.Services.TaskbarDeployment;

public sealed record TaskbarDeploymentConfig(int Version, bool Enabled, int[] HostIds, bool AutoUpdate, bool AllHosts = false)
{
    /// <summary>
    /// Non-positive host ids never match, even with AllHosts; when AllHosts is set the list is not
    /// consulted.
    /// </summary>
    public bool Includes(int hostId) => hostId > 0 && (AllHosts || HostIds.Contains(hostId));

    /// <summary>
    /// Kept out of JSON, so it is neither stored nor part of the revision hash.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasScope => AllHosts || HostIds.Length > 0;
}

public sealed record TaskbarDeploymentSnapshot(TaskbarDeploymentConfig Config, string Revision);

public sealed record TaskbarDeploymentPending(
    int HostId,
    int BranchId,
    string Directory,
    string RequestId,
    string Phase);

public sealed class TaskbarDeploymentStore(string directory)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object gate = new();
    private string stateDirectory = directory;

    /// <summary>
    /// Default for a branch with no stored policy: disabled, all hosts, auto-update on. Every
    /// missing branch hashes to the same revision.
    /// </summary>
    public static TaskbarDeploymentConfig Factory => new(1, false, [], true, true);
    private string PolicyPath => Path.Combine(stateDirectory, "taskbar-deployment.json");
    private string PendingPath => Path.Combine(stateDirectory, "taskbar-deployment-pending.json");
    /// <summary>
    /// Lowercase hex of the web-style JSON. Host ids are stored sorted, so equal configs give equal
    /// revisions.
    /// </summary>
    private static string Hash(TaskbarDeploymentConfig value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Json))).ToLowerInvariant();

    public static TaskbarDeploymentConfig Validate(JsonObject value)
    {
        // allHosts is the only optional name, so four or five known properties are accepted. A
        // missing version reads as null and fails the check against 1.
        if (value.Count is < 4 or > 5 ||
            value.Any(p => !new[] { "version", "enabled", "hostIds", "autoUpdate", "allHosts" }.Contains(p.Key)) ||
            value["version"]?.GetValue<int>() != 1 || value["hostIds"] is not JsonArray ids || ids.Count > 512)
        {
            throw new InvalidDataException("Invalid taskbar deployment policy.");
        }

        // Ids must be positive and unique. They are returned sorted, so [7,3] is saved as [3,7].
        var hosts = ids.Select(id => id!.GetValue<int>()).ToArray();
        if (hosts.Any(id => id <= 0) || hosts.Distinct().Count() != hosts.Length) throw new InvalidDataException("Invalid host scope.");
        var all = value.TryGetPropertyValue("allHosts", out var allNode) && allNode!.GetValue<bool>();
        // All-host scope and an explicit host list exclude each other.
        if (all && hosts.Length != 0) throw new InvalidDataException("All-host scope cannot contain a selected-host list.");
        return new TaskbarDeploymentConfig(1, value["enabled"]!.GetValue<bool>(), hosts.Order().ToArray(), value["autoUpdate"]!.GetValue<bool>(), all);
    }

    /// <summary>
    /// Keys are decimal branch ids, with at most 256 of them, and every entry is validated again.
    /// One bad entry fails the whole read. Keys such as "1" and "01" map to the same id and make
    /// Add throw.
    /// </summary>
    private static Dictionary<int, TaskbarDeploymentConfig> ParsePolicies(JsonObject? value)
    {
        var policies = new Dictionary<int, TaskbarDeploymentConfig>();
        if (value == null) return policies;
        if (value.Count > 256) throw new InvalidDataException("Too many deployment branches.");
        foreach (var entry in value)
        {
            if (!int.TryParse(entry.Key, out var branchId) || branchId <= 0 || entry.Value is not JsonObject policy)
                throw new InvalidDataException("Invalid branch scope.");
            policies.Add(branchId, Validate(policy));
        }
        return policies;
    }

    private Dictionary<int, TaskbarDeploymentConfig> ReadPolicies() =>
        ParsePolicies(ReadObject(PolicyPath, 1_048_576));

    public TaskbarDeploymentSnapshot Read(int branchId)
    {
        if (branchId <= 0) throw new ArgumentOutOfRangeException(nameof(branchId));
        lock (gate)
        {
            // A branch without an entry falls back to Factory.
            var value = ReadPolicies().GetValueOrDefault(branchId) ?? Factory;
            return new(value, Hash(value));
        }
    }
    public IReadOnlyDictionary<int, TaskbarDeploymentConfig> ReadAll()
    {
        lock (gate) { return ReadPolicies(); }
    }
    /// <summary>
    /// Only the explicit list is filtered; AllHosts is unchanged. Stored [3,7] with visible {3,5}
    /// gives [3]. The revision stays that of the stored config, so a later Save is still accepted.
    /// </summary>
    public static TaskbarDeploymentSnapshot ForVisibleHosts(TaskbarDeploymentSnapshot snapshot, IEnumerable<int> actualHostIds)
    {
        var visible = actualHostIds.ToHashSet();
        return snapshot with { Config = snapshot.Config with { HostIds = snapshot.Config.HostIds.Where(visible.Contains).ToArray() } };
    }
    public bool Selected(int branchId, int hostId)
    {
        // Reads the file on every call.
        var value = Read(branchId).Config;
        return value.Enabled && value.Includes(hostId);
    }
    public TaskbarDeploymentSnapshot Save(int branchId, JsonObject value, string revision)
    {
        if (branchId <= 0) throw new ArgumentOutOfRangeException(nameof(branchId));
        // Validation runs before the lock, so malformed input never touches the file.
        var next = Validate(value);
        lock (gate)
        {
            var policies = ReadPolicies();
            var current = policies.GetValueOrDefault(branchId) ?? Factory;
            // A first save for a branch must pass Factory's hash. Any other mismatch means the
            // stored policy changed since it was read.
            if (revision is null || revision != Hash(current)) throw new ConflictException();
            policies[branchId] = next;
            // Integer branch keys serialize as strings, which ParsePolicies parses back.
            Write(PolicyPath, JsonSerializer.SerializeToNode(policies, Json)!.AsObject());
            return new(next, Hash(next));
        }
    }

    public TaskbarDeploymentPending[] Pending()
    {
        lock (gate)
        {
            var value = ReadObject(PendingPath, 262_144);
            if (value == null) return [];
            if (value.Count > 512) throw new InvalidDataException("Too many pending deployments.");
            // Each key must equal the invariant decimal form of its record's HostId.
            return value.Select(pair =>
            {
                if (pair.Value is not JsonObject item || item.Count != 5 ||
                    item.Any(p => !new[] { "hostId", "branchId", "directory", "requestId", "phase" }.Contains(p.Key)))
                    throw new InvalidDataException("Invalid pending deployment.");
                var state = JsonSerializer.Deserialize<TaskbarDeploymentPending>(item, Json) ?? throw new InvalidDataException("Invalid pending deployment.");
                ValidatePending(state);
                if (pair.Key != state.HostId.ToString(System.Globalization.CultureInfo.InvariantCulture)) throw new InvalidDataException("Pending host identity mismatch.");
                return state;
            }).ToArray();
        }
    }

    /// <summary>
    /// The request id must be 32 lowercase hex characters; \z rejects a trailing newline. The
    /// directory must be exactly the temp path built from that id, and the phase must be prepare,
    /// probe or apply.
    /// </summary>
    private static void ValidatePending(TaskbarDeploymentPending value)
    {
        if (value.HostId <= 0 || value.BranchId <= 0 ||
            !Regex.IsMatch(value.RequestId, "^[a-f0-9]{32}\\z") ||
            value.Directory != @"%TEMP%\fenmeno-taskbar-" + value.RequestId ||
            value.Phase is not ("prepare" or "probe" or "apply"))
            throw new InvalidDataException("Invalid pending deployment.");
    }

    public void SetPending(TaskbarDeploymentPending value)
    {
        ValidatePending(value);
        lock (gate)
        {
            // Pending takes the same lock again, which Monitor allows on the same thread.
            var pending = Pending().ToDictionary(p => p.HostId);
            // A host that already has a record may be overwritten even at the limit; only new
            // hosts are refused.
            if (!pending.ContainsKey(value.HostId) && pending.Count >= 512)
                throw new InvalidDataException("Pending deployment limit reached.");
            pending[value.HostId] = value;
            Write(PendingPath, JsonSerializer.SerializeToNode(pending, Json)!.AsObject());
        }
    }

    public void Complete(int hostId, string requestId, string phase)
    {
        lock (gate)
        {
            var pending = Pending().ToDictionary(p => p.HostId);
            // Does nothing when the stored record belongs to a different request or phase, so a
            // late completion cannot remove a newer record.
            if (!pending.TryGetValue(hostId, out var current) || current.RequestId != requestId || current.Phase != phase) return;
            pending.Remove(hostId);
            Write(PendingPath, JsonSerializer.SerializeToNode(pending, Json)!.AsObject());
        }
    }

    private static JsonObject? ReadObject(string path, int maximum)
    {
        if (!File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        // The size is checked before any parsing.
        if (stream.Length > maximum) throw new InvalidDataException("Deployment state exceeds size limit.");
        return JsonNode.Parse(stream)?.AsObject() ?? throw new InvalidDataException("Invalid deployment state.");
    }
    private void Write(string path, JsonObject value)
    {
        Directory.CreateDirectory(stateDirectory);
        // The temporary file name is unique and sits beside the target. The target is replaced by
        // one move rather than rewritten in place.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(System.Text.Encoding.UTF8.GetBytes(value.ToJsonString()));
                stream.Flush(true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Removes the temporary file when writing or moving failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    public sealed class ConflictException : Exception;
}

public sealed class TaskbarDeploymentWake : IDisposable
{
    /// <summary>
    /// Capacity one: any number of requests leave at most one signal waiting.
    /// </summary>
    private readonly SemaphoreSlim signal = new(0, 1);

    public void Request()
    {
        try
        {
            // The catch covers a second caller releasing between the count check and Release.
            if (signal.CurrentCount == 0) signal.Release();
        }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Returns true and consumes the signal when signalled, and false on timeout.
    /// </summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken token) =>
        signal.WaitAsync(timeout, token);

    public static async Task ObserveConnectionsAsync(ChannelReader<IAPIEventMessage> reader, Action<int> onConnected, CancellationToken token)
    {
        await foreach (var message in reader.ReadAllAsync(token))
        {
            // Only connect events with a positive host id are forwarded; disconnects are ignored.
            if (message is HostComputerConnectionChangedEventMessage { IsConnected: true } connected && connected.HostId > 0)
                onConnected(connected.HostId);
        }
    }
    public void Dispose() => signal.Dispose();
}
