using System.Globalization;
using FenmeNo.ModuleUpdater;
using GizmoV3.Plugin.FenmeNo.Helpers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Services.ModuleUpdate;

/// <summary>
/// The plug-in's side of a module update. It signs requests for the enrolled helper and follows
/// the helper's status files: "draining" closes the update gate and, once it has drained,
/// acknowledges with inbox/&lt;id&gt;.drained (or .drain-failed); a terminal state reopens the gate.
/// Folder PluginDir/module-update: enrollment.json, inbox/ (to the helper), outbox/ (from it).
/// </summary>
public sealed class ModuleUpdateBridge(ModuleUpdateGate gate, IModuleScriptLauncher launcher, ILogger<ModuleUpdateBridge> logger) : BackgroundService
{
    /// <summary>
    /// Covers a grant's two-minute accept window and its 30-second reconcile.
    /// </summary>
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(180);
    private readonly object sync = new();
    private ModuleUpdaterEnrollment? enrollment;
    private ModuleUpdateStatus? current;
    /// <summary>
    /// The update this instance has drained for, so each draining state is answered once.
    /// </summary>
    private Guid drainedId;

    public static string BridgeDirectory => Path.Combine(PathHelper.PluginDir, "module-update");

    public bool Enrolled => Enrollment() is not null;

    /// <summary>
    /// The latest status of the current (or last) update, null when none is known.
    /// </summary>
    public ModuleUpdateStatus? Current { get { lock (sync) return current; } }

    public byte[] DockerSetup() => ModuleScriptResources.DockerSetup();

    /// <summary>
    /// Signs and dispatches an update to version; only one update runs at a time, and only to a
    /// version above the running one.
    /// </summary>
    public async Task<ModuleUpdateStatus> RequestAsync(string version, string sha256, CancellationToken cancellationToken)
    {
        var enrolled = Enrollment() ?? throw new ModuleUpdateException("UPDATE_NOT_ENROLLED");
        ModuleUpdateProtocol.Demand(ModuleUpdateProtocol.CompareVersion(version, PluginManifest.Version) > 0, "UPDATE_NOT_NEWER");
        ModuleUpdateProtocol.Demand(ModuleUpdateProtocol.ValidHash(sha256), "UPDATE_REQUEST_INVALID");
        var now = DateTimeOffset.UtcNow;
        var status = new ModuleUpdateStatus(Guid.NewGuid(), "requested", version, "",
            now.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        ModuleUpdateStatus? before;
        lock (sync)
        {
            before = current;
            ModuleUpdateProtocol.Demand(before is null || ModuleUpdateProtocol.IsTerminal(before.State), "UPDATE_BUSY");
            current = status;
        }
        try
        {
            string mode = enrolled.Platform == "windows-service" ? "windows-task" : "systemd-path";
            var config = new ModuleScriptConfig(mode, BridgeDirectory, ModuleScriptResources.Hash(mode), ModuleUpdateProtocol.Product);
            await launcher.Initialize(cancellationToken);
            await launcher.Dispatch(config, ModuleUpdateProtocol.Create(enrolled, status.Id, version, sha256, now), cancellationToken);
        }
        catch
        {
            lock (sync) if (current == status) current = before;
            throw;
        }
        return status;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        bool idleLogged = false, initialized = false;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            do
            {
                try
                {
                    if (Enrollment() is null)
                    {
                        if (!idleLogged) logger.LogInformation("Module update idle: no valid enrollment in {Folder}.", BridgeDirectory);
                        idleLogged = true;
                        continue;
                    }
                    if (!initialized) await launcher.Initialize(stoppingToken);
                    initialized = true;
                    await FollowAsync(stoppingToken);
                }
                catch (Exception error) when (!stoppingToken.IsCancellationRequested)
                {
                    logger.LogWarning("Module update bridge: {Reason}", error.Message);
                }
            } while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>
    /// Follows the current update's outbox file; with no update under way, the newest status in
    /// the outbox is taken up, so a restarted plug-in resumes the update it was part of.
    /// </summary>
    private async Task FollowAsync(CancellationToken cancellationToken)
    {
        var statuses = ReadOutbox();
        ModuleUpdateStatus? status;
        lock (sync)
        {
            status = current is { } known && !ModuleUpdateProtocol.IsTerminal(known.State)
                ? statuses.FirstOrDefault(s => s.Id == known.Id) ?? Expired(known)
                : statuses.Where(s => current is null || Instant(s.AtUtc) > Instant(current.AtUtc)).MaxBy(s => Instant(s.AtUtc)) ?? current;
            current = status;
        }
        if (status is null) return;
        if (ModuleUpdateProtocol.IsTerminal(status.State)) gate.Open();
        else if (status.State == "draining") await DrainAsync(status.Id, cancellationToken);
    }

    /// <summary>
    /// A request the helper has not taken up within the signature's 600-second window (plus 30 s of
    /// skew) can no longer verify, so it ends as failed.
    /// </summary>
    private static ModuleUpdateStatus Expired(ModuleUpdateStatus status) =>
        status.State == "requested" && Instant(status.AtUtc) < DateTimeOffset.UtcNow.AddSeconds(-630)
            ? status with { State = "failed", Code = "UPDATE_REQUEST_EXPIRED" }
            : status;

    private async Task DrainAsync(Guid id, CancellationToken cancellationToken)
    {
        if (drainedId == id) return;
        drainedId = id;
        bool done = await gate.CloseAndDrainAsync(DrainTimeout, cancellationToken);
        if (!done) gate.Open();
        string inbox = Directory.CreateDirectory(Path.Combine(BridgeDirectory, "inbox")).FullName;
        await File.WriteAllBytesAsync(Path.Combine(inbox, id.ToString("D") + (done ? ".drained" : ".drain-failed")), [], cancellationToken);
        logger.LogInformation("Module update {Id}: {Result}.", id, done ? "grants drained" : "drain timed out");
    }

    /// <summary>
    /// Files that do not parse, name another id or carry an unknown state are skipped; a file the
    /// helper is still writing is read again on the next tick.
    /// </summary>
    private static List<ModuleUpdateStatus> ReadOutbox()
    {
        var statuses = new List<ModuleUpdateStatus>();
        string outbox = Path.Combine(BridgeDirectory, "outbox");
        if (!Directory.Exists(outbox)) return statuses;
        foreach (string file in Directory.EnumerateFiles(outbox, "*.json"))
        {
            try
            {
                var status = ModuleUpdateProtocol.Read<ModuleUpdateStatus>(File.ReadAllBytes(file));
                if (Path.GetFileNameWithoutExtension(file) == status.Id.ToString("D") && ModuleUpdateProtocol.IsState(status.State) &&
                    Instant(status.AtUtc) != DateTimeOffset.MinValue)
                    statuses.Add(status);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ModuleUpdateException) { }
        }
        return statuses;
    }

    private static DateTimeOffset Instant(string? atUtc) =>
        atUtc is not null && atUtc.EndsWith('Z') &&
        DateTimeOffset.TryParse(atUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : DateTimeOffset.MinValue;

    /// <summary>
    /// Read until a valid enrollment is found, then kept: the helper's setup may enroll while the
    /// plug-in runs. It carries the shared secret, so callers show only its other fields.
    /// </summary>
    public ModuleUpdaterEnrollment? Enrollment()
    {
        if (enrollment is not null) return enrollment;
        try
        {
            var read = ModuleUpdateProtocol.Read<ModuleUpdaterEnrollment>(File.ReadAllBytes(Path.Combine(BridgeDirectory, "enrollment.json")));
            if (read.Schema == ModuleUpdateProtocol.Schema && read.Id != Guid.Empty && ModuleUpdateProtocol.IsPlatform(read.Platform) &&
                ModuleUpdateProtocol.ValidVersion(read.HelperVersion) && ModuleUpdateProtocol.ValidHash(read.SecretHex))
                return enrollment = read;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ModuleUpdateException) { }
        return null;
    }
}
