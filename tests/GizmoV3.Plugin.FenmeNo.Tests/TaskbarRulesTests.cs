/*
 * Tests the taskbar deployment rules without a server: validation of taskbar settings and of the
 * deployment policy, checks on a release archive, reading of a host's receipt after a run, and
 * cleanup after a failed launch. Host file operations go through a HostComputerService rooted in
 * the test's temporary folder, with host 1 set as connected. This makes receipts and run folders
 * plain files that the tests can write and list.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Gizmo;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using GizmoV3.Plugin.FenmeNo.Services;
using GizmoV3.Plugin.FenmeNo.Services.TaskbarDeployment;

namespace GizmoV3.Plugin.FenmeNo.Tests;

public sealed class TaskbarRulesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a folder of its own, deleted
    /// with all its contents on dispose.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("fenmeno-taskbar-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// Height 96 passes and 43 fails. Each of the following is refused: an unknown edge, a non-hex
    /// accent, a repeated system button, a path in the hidden executables, a relative pin path, a
    /// pin path with "..", tray rule ids that differ only in case, an extra key, and a missing key.
    /// </summary>
    [Theory]
    [InlineData("height", "96", true)]
    [InlineData("height", "43", false)]
    [InlineData("edge", "\"left\"", false)]
    [InlineData("accent", "\"#12345g\"", false)]
    [InlineData("systemButtons", """["clock","clock"]""", false)]
    [InlineData("hiddenRunningExecutables", """["games/a.exe"]""", false)]
    [InlineData("pins", """[{"id":"game","label":"Game","path":"D:\\Games\\a.exe","args":["-w"],"visible":false}]""", true)]
    [InlineData("pins", """[{"id":"game","label":"Game","path":"a.exe","args":[],"visible":true}]""", false)]
    [InlineData("pins", """[{"id":"game","label":"Game","path":"C:\\Games\\..\\a.exe","args":[],"visible":true}]""", false)]
    [InlineData("trayRules", """[{"id":"a","mode":"show"},{"id":"A","mode":"hidden"}]""", false)]
    [InlineData("extra", "1", false)]
    [InlineData("showTray", null, false)]
    public void SettingsValidationKeepsTheFactoryShape(string key, string? value, bool valid)
    {
        var input = TaskbarSettingsStore.Factory;
        // A null value removes the key, to test a missing setting.
        if (value is null) input.Remove(key);
        else input[key] = JsonNode.Parse(value);
        // Sent in reverse key order: a valid config comes back in factory order.
        input = new JsonObject(input.Reverse().Select(pair => KeyValuePair.Create(pair.Key, pair.Value?.DeepClone())));
        if (!valid)
        {
            Assert.ThrowsAny<Exception>(() => TaskbarSettingsStore.Validate(input));
            return;
        }
        // For a valid input only the keys are compared, in order; the values are not checked here.
        Assert.Equal(TaskbarSettingsStore.Factory.Select(pair => pair.Key), TaskbarSettingsStore.Validate(input).Select(pair => pair.Key));
    }

    /// <summary>
    /// The version must be 1, host ids must be a list of distinct positive ids, and allHosts may be
    /// true only with an empty list. A missing enabled or an extra branchId key is refused.
    /// </summary>
    [Theory]
    [InlineData("""{"version":1,"enabled":true,"hostIds":[3,1],"autoUpdate":false}""", true)]
    [InlineData("""{"version":1,"enabled":false,"hostIds":[],"autoUpdate":true,"allHosts":true}""", true)]
    [InlineData("""{"version":1,"enabled":true,"hostIds":[1],"autoUpdate":true,"allHosts":true}""", false)]
    [InlineData("""{"version":2,"enabled":true,"hostIds":[1],"autoUpdate":true}""", false)]
    [InlineData("""{"version":1,"enabled":true,"hostIds":[0],"autoUpdate":true}""", false)]
    [InlineData("""{"version":1,"enabled":true,"hostIds":[2,2],"autoUpdate":true}""", false)]
    [InlineData("""{"version":1,"enabled":true,"hostIds":"1","autoUpdate":true}""", false)]
    [InlineData("""{"version":1,"hostIds":[1],"autoUpdate":true,"allHosts":false}""", false)]
    [InlineData("""{"version":1,"enabled":true,"hostIds":[1],"autoUpdate":true,"branchId":1}""", false)]
    public void PolicyValidationTakesOneScope(string json, bool valid)
    {
        var input = JsonNode.Parse(json)!.AsObject();
        // A valid policy comes back as a typed object whose Version is 1.
        if (valid) Assert.Equal(1, TaskbarDeploymentStore.Validate(input).Version);
        else Assert.ThrowsAny<Exception>(() => TaskbarDeploymentStore.Validate(input));
    }

    /// <summary>
    /// The archive starts from the TaskbarLab folder in the test output. Each of these makes it
    /// invalid: removing Install.ps1 or the tray helper exe, or adding default-settings.json, a
    /// parent or rooted path, a backslash path, or a second Install.ps1 that differs only in case.
    /// </summary>
    [Theory]
    [InlineData(null, null, true)]
    [InlineData("Install.ps1", null, false)]
    [InlineData("tray-helper/FenmeNo.TrayBridge.exe", null, false)]
    [InlineData(null, "default-settings.json", false)]
    [InlineData(null, "../Install.ps1", false)]
    [InlineData(null, "/Install.ps1", false)]
    [InlineData(null, "tray-helper\\x.dll", false)]
    [InlineData(null, "INSTALL.PS1", false)]
    public void ReleaseZipNeedsTheLayoutAndNoMachineSettings(string? remove, string? add, bool valid)
    {
        var zip = Path.Combine(directory, "release.zip");
        ZipFile.CreateFromDirectory(Path.Combine(AppContext.BaseDirectory, "TaskbarLab"), zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            if (remove is not null) archive.GetEntry(remove)!.Delete();
            // The entry's one byte of content does not matter; only its name is under test.
            if (add is not null) using (var entry = archive.CreateEntry(add).Open()) entry.Write("x"u8);
        }
        if (valid) TaskbarReleaseCache.ValidateArchive(zip);
        else Assert.Throws<InvalidDataException>(() => TaskbarReleaseCache.ValidateArchive(zip));
    }

    /// <summary>
    /// The six keys may come in any order, and the file must have no UTF-8 BOM. Each of these is
    /// refused: a missing or extra key, version 2, another run's request id, a phase other than the
    /// run's, an unknown status, a two-part version, and an error code other than
    /// deployment_failed.
    /// </summary>
    [Theory]
    [InlineData("""{"version":1,"requestId":"ID","phase":"apply","status":"installed","installedVersion":"0.6.2","errorCode":null}""", false, "installed")]
    [InlineData("""{"errorCode":"deployment_failed","installedVersion":null,"status":"failed","phase":"apply","requestId":"ID","version":1}""", false, "failed")]
    [InlineData("""{"version":1,"requestId":"ID","phase":"apply","status":"installed","installedVersion":"0.6.2","errorCode":null}""", true, null)]
    [InlineData("""{"version":1,"requestId":"ID","phase":"apply","status":"installed","installedVersion":"0.6.2"}""", false, null)]
    [InlineData("""{"version":1,"requestId":"ID","phase":"apply","status":"installed","installedVersion":"0.6.2","errorCode":null,"note":""}""", false, null)]
    [InlineData("""{"version":2,"requestId":"ID","phase":"apply","status":"installed","installedVersion":"0.6.2","errorCode":null}""", false, null)]
    [InlineData("""{"version":1,"requestId":"0123456789abcdef0123456789abcdef","phase":"apply","status":"installed","installedVersion":"0.6.2","errorCode":null}""", false, null)]
    [InlineData("""{"version":1,"requestId":"ID","phase":"probe","status":"installed","installedVersion":"0.6.2","errorCode":null}""", false, null)]
    [InlineData("""{"version":1,"requestId":"ID","phase":"apply","status":"done","installedVersion":"0.6.2","errorCode":null}""", false, null)]
    [InlineData("""{"version":1,"requestId":"ID","phase":"apply","status":"installed","installedVersion":"0.6","errorCode":null}""", false, null)]
    [InlineData("""{"version":1,"requestId":"ID","phase":"apply","status":"failed","installedVersion":null,"errorCode":"disk_full"}""", false, null)]
    public async Task ReceiptHasSixKnownKeysOfThisRun(string receipt, bool bom, string? status)
    {
        var connections = new HostConnections();
        connections.Set(1, true);
        var pcs = new HostComputerService(Path.Combine(directory, "hosts"), connections);
        var requestId = Guid.NewGuid().ToString("N");
        // The run's folder lies under the host's %TEMP% and is named after the request id. The
        // receipt below is written as receipt-apply.json to match the run's phase.
        var run = new TaskbarDeploymentPending(1, 1, @"%TEMP%\fenmeno-taskbar-" + requestId, requestId, "apply");
        // MapPath turns the host path into a local folder under the temporary folder, and the
        // receipt is written there.
        var folder = Directory.CreateDirectory(pcs.MapPath(1, run.Directory)).FullName;
        File.WriteAllBytes(Path.Combine(folder, "receipt-apply.json"),
            [.. bom ? Encoding.UTF8.GetPreamble() : [], .. Encoding.UTF8.GetBytes(receipt.Replace("ID", requestId))]);
        var recover = new NativeTaskbarDeployer(new TaskbarDeploymentStore(directory)).RecoverAsync(pcs, run, CancellationToken.None);
        // For a refused receipt the recovery throws; for an accepted one it returns the status
        // read from the receipt.
        if (status is null) await Assert.ThrowsAnyAsync<Exception>(() => recover);
        else Assert.Equal(status, (await recover)!.Status);
    }

    [Fact]
    public async Task AFailedLaunchEndsTheRunAndRemovesItsFolder()
    {
        var connections = new HostConnections();
        connections.Set(1, true);
        var pcs = new HostComputerService(Path.Combine(directory, "hosts"), connections);
        var store = new TaskbarDeploymentStore(directory);
        var release = new TaskbarRelease("0.6.2", new string('0', 64), Path.Combine(directory, "release.zip"));
        var result = await new NativeTaskbarDeployer(store).RunAsync(new LaunchFails(pcs), 1, 1, release,
            new TaskbarSettingsStore(directory).Read(), true, () => true, CancellationToken.None);
        Assert.Equal(("failed", "deployment_failed"), (result.Status, result.ErrorCode));
        // After the failure nothing is left to recover: the store has no pending run, and the
        // host's %TEMP% holds no run folder.
        Assert.Empty(store.Pending());
        Assert.Empty(Directory.GetDirectories(pcs.MapPath(1, "%TEMP%"), "fenmeno-taskbar-*"));
    }

    /// <summary>A client PC of the stand-in whose process launch fails.</summary>
    public sealed class LaunchFails(HostComputerService pc)
    {
        /// <summary>
        /// Every file operation is passed to the wrapped HostComputerService, so files are written
        /// as usual. Only ProcessCreateAsync fails, with an IOException.
        /// </summary>
        public Task FileSystemCreateDirectoryAsync(int hostId, string path, CancellationToken token) => pc.FileSystemCreateDirectoryAsync(hostId, path, token);
        public Task FileSystemWriteAsync(int hostId, FileSystemOpenModel file, Stream content, CancellationToken token) => pc.FileSystemWriteAsync(hostId, file, content, token);
        public Task<(Stream Content, string Path, long Length)> FileSystemOpenReadAsync(int hostId, FileSystemOpenModel file, CancellationToken token) => pc.FileSystemOpenReadAsync(hostId, file, token);
        public Task<bool> FileSystemExistsAsync(int hostId, string path, CancellationToken token) => pc.FileSystemExistsAsync(hostId, path, token);
        public Task FileSystemDeleteAsync(int hostId, string path, bool recursive, CancellationToken token) => pc.FileSystemDeleteAsync(hostId, path, recursive, token);
        public Task<SystemProcessCreateResultModel> ProcessCreateAsync(int hostId, SystemProcessCreateModel model, CancellationToken token) => Task.FromException<SystemProcessCreateResultModel>(new IOException("The process did not start."));
    }
}
