using FenmeNo.ModuleUpdater;
using GizmoV3.Plugin.FenmeNo.Services.ModuleUpdate;
using Microsoft.Extensions.Logging.Abstractions;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>
/// The bridge folder lies in the plug-in folder, which the host's own bridge watches too; the host
/// collection keeps host tests from running meanwhile.
/// </summary>
[Collection(nameof(HostCollection))]
public sealed class ModuleUpdateTests : IDisposable
{
    private static readonly string Folder = ModuleUpdateBridge.BridgeDirectory;
    private static readonly string Sha = new('a', 64);
    private readonly ModuleUpdateGate gate = new();
    private readonly ModuleUpdateBridge bridge;

    public ModuleUpdateTests()
    {
        Clean();
        bridge = new(gate, new ModuleScriptLauncher(NullLogger<ModuleScriptLauncher>.Instance), NullLogger<ModuleUpdateBridge>.Instance);
    }

    public void Dispose()
    {
        bridge.Dispose();
        Clean();
    }

    private static void Clean()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }

    [Fact]
    public async Task GateCountsEachLeaseOnceAndDrainWaitsForActiveLeases()
    {
        var lease = gate.Enter()!;
        lease.Dispose();
        lease.Dispose();
        Assert.Equal(0, gate.Active);
        lease = gate.Enter()!;
        Assert.False(await gate.CloseAndDrainAsync(TimeSpan.FromMilliseconds(50), default));
        Assert.Null(gate.Enter());
        var drain = gate.CloseAndDrainAsync(TimeSpan.FromSeconds(10), default);
        Assert.False(drain.IsCompleted);
        lease.Dispose();
        Assert.True(await drain);
        gate.Open();
        Assert.NotNull(gate.Enter());
    }

    [Fact]
    public async Task DrainingClosesTheGateAndAcknowledgesATerminalStateReopensIt()
    {
        Enroll();
        await bridge.StartAsync(default);
        var id = Guid.NewGuid();
        WriteStatus(id, "draining");
        await Until(() => !gate.IsOpen && File.Exists(Path.Combine(Folder, "inbox", id + ".drained")));
        Assert.Equal("UPDATE_BUSY", (await Assert.ThrowsAsync<ModuleUpdateException>(() => bridge.RequestAsync("9.0.0", Sha, default))).Code);
        WriteStatus(id, "failed");
        await Until(() => gate.IsOpen);
        await bridge.StopAsync(default);
    }

    [Fact]
    public async Task RequestNeedsAnEnrollmentAndANewerVersion()
    {
        Assert.Equal("UPDATE_NOT_ENROLLED", (await Assert.ThrowsAsync<ModuleUpdateException>(() => bridge.RequestAsync("9.0.0", Sha, default))).Code);
        Enroll();
        Assert.Equal("UPDATE_NOT_NEWER", (await Assert.ThrowsAsync<ModuleUpdateException>(() => bridge.RequestAsync(PluginManifest.Version, Sha, default))).Code);
    }

    private static void Enroll()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "enrollment.json"),
            $$"""{"schema":1,"id":"{{Guid.NewGuid()}}","platform":"linux-docker","helperVersion":"0.1.0","secretHex":"{{new string('b', 64)}}"}""");
    }

    private static void WriteStatus(Guid id, string state)
    {
        string outbox = Directory.CreateDirectory(Path.Combine(Folder, "outbox")).FullName, file = Path.Combine(outbox, id + ".json");
        File.WriteAllText(file + ".tmp", $$"""{"id":"{{id}}","state":"{{state}}","targetVersion":"9.0.0","code":"","atUtc":"{{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}}"}""");
        File.Move(file + ".tmp", file, true);
    }

    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
