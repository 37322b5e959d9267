/*
 * Unit-tests the host-metrics services without a web host. The collection switch is persisted in a
 * JSON file and coordinated with running cycles and with configuration done while paused.
 * Memory-module data is read leniently from JSON and normalised, temperature limits and samples
 * are validated, and the on-disk store keeps raw samples, rollups and latest rows with retention.
 * The store tests move time through a settable TimeProvider, so rollup and retention boundaries
 * are reached without waiting. Each instance works in its own temporary folder.
 */
using System.Text.Json;
using GizmoV3.Plugin.FenmeNo.Services;

namespace GizmoV3.Plugin.FenmeNo.Tests;

public sealed class HostMetricsServicesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("fenmeno-host-metrics-").FullName;
    private string Collection => Path.Combine(_folder, "collection.json");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task CollectionEnablesOnlyWithAScopeAndKeepsTheSwitchOnDisk()
    {
        // With no file on disk, the control starts disabled.
        var control = new HostMetricsCollectionControl(Collection);
        Assert.False(control.State.Enabled);
        // Enabling is refused while the scope predicate returns false. Disabling with the same
        // predicate succeeds, so the scope check applies only to turning collection on.
        var refused = await Assert.ThrowsAsync<HostMetricsControlConflictException>(() => control.SetEnabledAsync(true, () => false, default));
        Assert.Equal("host_scope_required", refused.Error);
        Assert.False((await control.SetEnabledAsync(false, () => false, default)).Enabled);

        var enabled = await control.SetEnabledAsync(true, () => true, default);
        Assert.True(enabled.Enabled);
        Assert.NotNull(enabled.UpdatedAt);
        // A second control reading the same file sees the same Enabled flag and UpdatedAt, so the
        // switch is written to disk and not only held in memory.
        Assert.Equal(enabled.UpdatedAt, new HostMetricsCollectionControl(Collection).State.UpdatedAt);
        Assert.True(new HostMetricsCollectionControl(Collection).State.Enabled);
    }

    [Theory]
    [InlineData("""{"version":1,"enabled":true}""", true)]
    [InlineData("""{"version":2,"enabled":true}""", false)]
    [InlineData("""{"enabled":true}""", false)]
    [InlineData("enabled", false)]
    public void CollectionStartsOffUnlessTheFileIsAKnownVersion(string file, bool enabled)
    {
        // Only version 1 with enabled set to true starts enabled. An unknown version, a missing
        // version or text that is not JSON all start disabled without throwing.
        File.WriteAllText(Collection, file);
        Assert.Equal(enabled, new HostMetricsCollectionControl(Collection).State.Enabled);
    }

    [Fact]
    public async Task DisablingCancelsTheCycleAndConfigurationWaitsUntilItEnds()
    {
        var control = new HostMetricsCollectionControl(Collection);
        // While disabled, the delegate is never invoked; if it were, awaiting the task would
        // rethrow its exception.
        var neverRan = control.RunCycleIfEnabledAsync(_ => throw new InvalidOperationException("ran while off"), default);
        await neverRan;
        await control.SetEnabledAsync(true, () => true, default);
        // RunContinuationsAsynchronously stops SetResult from running the test's continuation
        // inline on the cycle's own call.
        var started = new TaskCompletionSource<CancellationToken>(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource();
        // The cycle hands back its token, then stays in flight until release completes.
        var cycle = control.RunCycleIfEnabledAsync(async token => { started.SetResult(token); await release.Task; }, default);
        var token = await started.Task;

        // Configuration is refused while collection is enabled, even before any disable request.
        var busy = await Assert.ThrowsAsync<HostMetricsControlConflictException>(() => control.ConfigureWhilePausedAsync(_ => Task.FromResult(1), default));
        Assert.Equal("collection_not_paused", busy.Error);
        // Disabling returns at once with the cycle still running. It cancels the cycle's token and
        // reports one cycle in flight with cancellation requested.
        var disabled = await control.SetEnabledAsync(false, () => false, default);
        Assert.True(token.IsCancellationRequested);
        Assert.Equal((1, true), (disabled.InFlight, disabled.CancelRequested));
        // Even after disabling, configuration waits for the cycle that is in flight, so it is
        // refused with collection_in_flight.
        var running = await Assert.ThrowsAsync<HostMetricsControlConflictException>(() => control.ConfigureWhilePausedAsync(_ => Task.FromResult(1), default));
        Assert.Equal("collection_in_flight", running.Error);

        release.SetResult();
        await cycle;
        // Once the cycle has ended, the delegate runs and its result is returned. An exception
        // thrown by the delegate reaches the caller as it was thrown.
        Assert.Equal(2, await control.ConfigureWhilePausedAsync(_ => Task.FromResult(2), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => control.ConfigureWhilePausedAsync<int>(_ => throw new InvalidOperationException(), default));
    }

    /// <summary>
    /// Of the four array items in the first case, two are kept, and the first keeps its slot read
    /// from "SLOT". A memoryModules value that is not an array reads as null, and cpuName, which
    /// follows it, is still read.
    /// </summary>
    [Theory]
    [InlineData("""[{"SLOT":"A1","capacityBytes":8589934592},42,{"slot":5,"speedMhz":"fast"},null]""", 2, "A1")]
    [InlineData("""{"slot":"A1"}""", -1, null)]
    [InlineData("\"A1\"", -1, null)]
    [InlineData("[]", 0, null)]
    public void MemoryModulesAreReadLeniently(string modules, int count, string? firstSlot)
    {
        // Web defaults make property names case-insensitive, which is why "SLOT" binds to Slot.
        var hardware = JsonSerializer.Deserialize<HostMetricHardware>($$"""{"memoryModules":{{modules}},"cpuName":"CPU"}""", new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal("CPU", hardware.CpuName);
        Assert.Equal(count, hardware.MemoryModules?.Length ?? -1);
        Assert.Equal(firstSlot, hardware.MemoryModules?.FirstOrDefault()?.Slot);
    }

    [Fact]
    public void MemoryModulesReadAtMost256ButConsumeTheWholeList()
    {
        // Reading 300 modules keeps 256. cpuName still reads correctly after the list, so the
        // reader skips the extra items rather than stopping inside the array.
        var modules = string.Join(",", Enumerable.Range(0, 300).Select(i => $$"""{"slot":"S{{i}}"}"""));
        var hardware = JsonSerializer.Deserialize<HostMetricHardware>($$"""{"memoryModules":[{{modules}}],"cpuName":"CPU"}""", new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal((256, "CPU"), (hardware.MemoryModules!.Length, hardware.CpuName));
    }

    [Fact]
    public void MemoryModulesAreCleanedBeforeStorage()
    {
        // One module survives. Its slot loses the surrounding whitespace and the NUL character,
        // its part number is cut to 64 characters, and its zero capacity is dropped. The second
        // entry, with the same slot, speed and part number and a configured speed of 20001, does
        // not add a second module. The entry whose only values are a blank manufacturer and a
        // capacity just over 1 TiB is dropped, as is the null entry.
        var kept = HostMetricMemoryModule.Normalize([
            new() { Slot = " \tDIMM\u0000_A1 ", CapacityBytes = 0, SpeedMhz = 3200, PartNumber = new string('P', 80) },
            new() { Slot = "DIMM_A1", SpeedMhz = 3200, PartNumber = new string('P', 64), ConfiguredSpeedMhz = 20001 },
            new() { Manufacturer = "  ", CapacityBytes = (1L << 40) + 1 },
            null!,
        ])!;
        Assert.Equal(new HostMetricMemoryModule { Slot = "DIMM_A1", SpeedMhz = 3200, PartNumber = new string('P', 64) }, Assert.Single(kept));
        // A list in which no module has a usable field normalises to null, not to an empty array.
        Assert.Null(HostMetricMemoryModule.Normalize([new() { Bank = "\r\n" }]));
        // Seventy distinct modules are cut to 64.
        Assert.Equal(64, HostMetricMemoryModule.Normalize(Enumerable.Range(0, 70).Select(i => new HostMetricMemoryModule { SpeedMhz = i + 1 }).ToArray())!.Length);
    }

    /// <summary>
    /// Two samples are taken 60 s apart: load 20 then 60, memory 4/16 then 8/16, disk 100/500 then
    /// 300/500. From raw samples the maxima are 60, 50 and 60 percent. Once rolled up, the maxima
    /// come from the bucket's means: load 40, memory 6/16 = 37.5 and disk 200/500 = 40.
    /// </summary>
    [Theory]
    [InlineData(false, 60, 50, 60)]
    [InlineData(true, 40, 37.5, 40)]
    public async Task ReportRowsCarryLoadAndUsageMaxima(bool rolled, double cpu, double memory, double disk)
    {
        var start = new DateTimeOffset(2025, 1, 6, 12, 0, 0, TimeSpan.Zero);
        var clock = new Clock { Now = start.AddSeconds(10) };
        using var store = new HostMetricsStore(Path.Combine(_folder, "metrics.sqlite"), clock);
        await store.AppendAsync(1, 7, new() { CpuLoadPercent = 20, MemoryUsedBytes = 4, MemoryTotalBytes = 16, DiskUsedBytes = 100, DiskTotalBytes = 500 });
        clock.Now = start.AddSeconds(70);
        await store.AppendAsync(1, 7, new() { CpuLoadPercent = 60, MemoryUsedBytes = 8, MemoryTotalBytes = 16, DiskUsedBytes = 300, DiskTotalBytes = 500 });
        // In the rolled case the clock moves three days ahead, past the 49 hours after which the
        // retention test finds no raw samples left.
        clock.Now = start.AddDays(rolled ? 3 : 0).AddMinutes(2);

        var report = await store.ReportAsync(1, [7, 8], start.AddHours(-1), start.AddHours(1));
        Assert.Equal(rolled ? "exclude_overlapping_rollup_buckets" : "raw_samples", report.BoundaryPolicy);
        var row = report.Hosts[0];
        Assert.Equal((cpu, memory, disk), (row.CpuLoadMaxPercent, row.MemoryUsedMaxPercent, row.DiskUsedMaxPercent));
        // The mean load is 40 in both cases. The last and stale times are both the second
        // sample's.
        Assert.Equal((start.AddSeconds(70), start.AddSeconds(70), 40d), (row.LastAt, row.StaleAt, row.CpuLoadAveragePercent));
        // Host 8 was asked for but never sampled, so it still gets a row, with null maxima and no
        // latest sample.
        Assert.Equal((8, null, null), (report.Hosts[1].HostId, report.Hosts[1].CpuLoadMaxPercent, report.Hosts[1].CurrentLatest));
    }

    [Theory]
    [InlineData(20, 120, null, true)]
    [InlineData(19.9, 90, null, false)]
    [InlineData(80, 120.1, null, false)]
    [InlineData(90, 90, null, false)]
    [InlineData(double.NaN, 90, null, false)]
    [InlineData(80, 90, "0,100", true)]
    [InlineData(80, 90, "5,5", false)]
    [InlineData(80, 90, "-1,10", false)]
    [InlineData(80, 90, "5,101", false)]
    public void TemperatureBandsNeedWarningBelowCriticalAndDiskBandsCriticalBelowWarning(double warning, double critical, string? disk, bool valid)
    {
        // The disk band is written as "critical,warning", because band[1] is passed before
        // band[0].
        var band = disk?.Split(',').Select(double.Parse).ToArray();
        // The first band is fixed at a valid 80/90 and the second is varied. The cases show the
        // bounds: warning may be as low as 20 and critical as high as 120, and warning must stay
        // below critical. Disk percentages must lie between 0 and 100, with critical below
        // warning.
        var limits = new HostTemperatureLimits(new(80, 90), new(warning, critical))
            { Disk = band is null ? null : new(true, band[1], band[0]) };
        Assert.Equal(valid, HostTemperatureLimits.Valid(limits));
    }

    [Theory]
    [InlineData("""{"cpuTemperatureC":150,"cpuLoadPercent":100,"memoryUsedBytes":4,"memoryTotalBytes":4,"gpus":[{"temperatureC":-20}]}""", true)]
    [InlineData("""{"cpuTemperatureC":150.1}""", false)]
    [InlineData("""{"gpuLoadPercent":100.5}""", false)]
    [InlineData("""{"cpuClockMhz":-1}""", false)]
    [InlineData("""{"cpuPowerW":1e17}""", false)]
    [InlineData("""{"diskUsedBytes":5,"diskTotalBytes":4}""", false)]
    [InlineData("""{"gpus":[null]}""", false)]
    [InlineData("""{"gpus":[{"temperatureC":-21}]}""", false)]
    [InlineData("""{"gpus":[{"memoryUsedBytes":2,"memoryTotalBytes":1}]}""", false)]
    [InlineData("""{"sources":{"cpuLoadPercent":" "}}""", false)]
    [InlineData("""{"sensorStatus":"LONG"}""", false)]
    public void SamplesOutsideTheStoreLimitsAreRefused(string json, bool valid)
    {
        // Replacing "LONG" with 2049 characters makes sensorStatus too long to be accepted.
        var sample = JsonSerializer.Deserialize<HostMetricSample>(json.Replace("LONG", new string('x', 2049)), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        // The cases show the limits: CPU temperature up to 150, GPU temperature down to -20, and
        // used equal to total is accepted while used above total is refused. Null GPU entries and
        // blank source names are refused.
        var refused = Record.Exception(() => HostMetricsStore.Validate(sample));
        Assert.Equal(valid, refused is null);
        // Every refusal must be an ArgumentException, not some other failure.
        Assert.True(refused is null or ArgumentException);
    }

    [Fact]
    public async Task OldSamplesAreReadFromRollupsAndDroppedAfterRetention()
    {
        var start = new DateTimeOffset(2025, 1, 6, 12, 0, 0, TimeSpan.Zero);
        var clock = new Clock { Now = start.AddSeconds(10) };
        var path = Path.Combine(_folder, "metrics.sqlite");
        using var store = new HostMetricsStore(path, clock);
        // Opens its own connection for each count and counts only host 7's rows in the named
        // table.
        long Rows(string table) { using var db = new HostMetricsSqlite(path); return db.Scalar($"SELECT COUNT(*) FROM fenmeno_metrics_{table} WHERE host_id=7"); }
        await store.AppendAsync(1, 7, new() { CpuLoadPercent = 20, CpuTemperatureC = 70 });
        clock.Now = start.AddSeconds(40);
        await store.AppendAsync(1, 7, new() { CpuLoadPercent = 60, CpuTemperatureC = 50 });
        // The two samples 30 s apart fall into a single rollup bucket.
        Assert.Equal((2, 1), (Rows("samples"), Rows("rollups")));

        clock.Now = start.AddHours(49);
        // Appending for host 8 is enough to trigger pruning of host 7's data. After 49 hours its
        // raw samples are gone, while its rollup and latest rows remain.
        await store.AppendAsync(1, 8, new() { CpuLoadPercent = 1 });
        Assert.Equal((0, 1, 1), (Rows("samples"), Rows("rollups"), Rows("latest")));
        var history = await store.ReadAsync(1, 7, start, start.AddMinutes(5), 10);
        var point = Assert.Single(history.Points);
        // History now comes from the rollup. Load reads as the mean 40 of 20 and 60, while
        // temperature reads as 70, the higher of 70 and 50.
        Assert.Equal(("exclude_overlapping_rollup_buckets", 40d, 70d), (history.BoundaryPolicy, point.CpuLoadPercent, point.CpuTemperatureC));

        clock.Now = start.AddDays(31);
        await store.AppendAsync(1, 8, new() { CpuLoadPercent = 1 });
        // After 31 days both the rollup and the latest row of host 7 are removed.
        Assert.Equal((0, 0), (Rows("rollups"), Rows("latest")));
    }

    /// <summary>
    /// A settable clock, so the store sees exactly the instant each test chooses.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; }
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
