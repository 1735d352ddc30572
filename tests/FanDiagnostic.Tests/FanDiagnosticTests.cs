/*
 * Tests the fan diagnostic plugin against the simulated platform, whose fans come from fans.csv in
 * the test output directory. Each test builds a FanDiagnostic over an Agent that holds a
 * SimulatedPlatform, or no plugin at all. It then either runs the diagnostic through the base
 * class's RunDiagnosticAsync or calls GetItemIds or CollectData directly, and checks the returned
 * items and the recorded progress updates. Updates keeps every report in order and lets a test
 * react to each one; this is how tests watch the SMI flag, cancel halfway or throw during a test.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Plugins.CommonPlatformServices;
using Torritix.TechHub.TelemetryData;

namespace Torritix.TechHub.Plugins.Tests;

public class FanDiagnosticTests
{
    /// <summary>
    /// The test ids expected for fans.csv, in this order; the run test also passes them as input
    /// and expects results in the same order.
    /// </summary>
    private static readonly string[] Listed = ["Fan_ProcessorFan_0", "Fan_VideoFan_0", "Fan_ProcessorFan_1"];

    /// <summary>
    /// SimulatedFan.Load reads FANDIAG_FANS on every call, so the variable is set for the whole
    /// process before any test here runs. If fans.csv is not in the output directory, Load finds no
    /// fans and every test that expects fans fails.
    /// </summary>
    static FanDiagnosticTests() =>
        Environment.SetEnvironmentVariable("FANDIAG_FANS", Path.Combine(AppContext.BaseDirectory, "fans.csv"));

    /// <summary>
    /// Because the list keeps reports in order, updates[^1] is always the last one. OnReport runs
    /// after Add, so a report whose handler throws is still recorded.
    /// </summary>
    private class Updates : List<ProgressUpdate>, IProgress<ProgressUpdate>
    {
        public Action<ProgressUpdate> OnReport { get; init; } = _ => { };

        public void Report(ProgressUpdate value)
        {
            Add(value);
            OnReport(value);
        }
    }

    /// <summary>
    /// The base class picks the [DiagnosticMethod] whose second parameter type is
    /// FanDiagnosticArguments, so this cast holds only if that method's task result is this list
    /// type.
    /// </summary>
    private static async Task<List<DiagnosticsDatatypeItem<FanDiagnosticResult>>> RunAsync(
        FanDiagnostic plugin, List<string> itemIds, Updates updates, CancellationToken token = default) =>
        (List<DiagnosticsDatatypeItem<FanDiagnosticResult>>)await plugin.RunDiagnosticAsync(
            itemIds, new FanDiagnosticArguments(), updates, token);

    [Fact]
    public void GetItemIds_ListsKnownFansInFileOrderCountedPerType()
    {
        var plugin = new FanDiagnostic(new Agent(new SimulatedPlatform()));

        Assert.Equal(Listed, plugin.GetItemIds(FanDiagnosticInfo.Guid));
    }

    [Fact]
    public async Task RunFanDiag_PassesWithinToleranceFailsOutsideWithSmisDisabledAroundTheTest()
    {
        var platform = new SimulatedPlatform();
        var smisDisabledDuringTest = false;
        // The flag is OR-ed at each report, so it ends true if any report came while SMIs were
        // disabled. The last assertion then checks that they were restored after the run.
        var updates = new Updates { OnReport = _ => smisDisabledDuringTest |= platform.HardwareSMIsDisabled };

        var results = await RunAsync(new FanDiagnostic(new Agent(platform)), [.. Listed], updates);

        Assert.Equal(Listed, results.Select(r => r.ItemId));
        Assert.Equal([true, true, false], results.Select(r => r.Data.OverallResult.Result));
        Assert.Equal(["Passed", "Passed", "Failed"], results.Select(r => r.Data.OverallResult.ResultString));
        Assert.Equal(100, updates[^1].OverallProgress);
        Assert.True(updates[^1].IsDiagnosticCompleted);
        Assert.True(smisDisabledDuringTest);
        Assert.False(platform.HardwareSMIsDisabled);
    }

    [Fact]
    public async Task RunFanDiag_GivesNoResultForAnUnlistedIdOrNoIds()
    {
        var plugin = new FanDiagnostic(new Agent(new SimulatedPlatform()));
        var updates = new Updates();

        // An unlisted id gives no result item and exactly one update, the NoDevice one. The second
        // run, with no ids at all, gives no items either.
        Assert.Empty(await RunAsync(plugin, ["Fan_Nothing_9"], updates));
        var update = Assert.Single(updates);
        Assert.Equal(("Fan_Nothing_9", ResultType.NoDevice), (update.DeviceId, update.Result));
        Assert.Empty(await RunAsync(plugin, [], updates));
    }

    [Fact]
    public async Task RunFanDiag_CancelledDuringTheTestIsCancelled()
    {
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled at the first report whose Progress is 50.
        var updates = new Updates { OnReport = u => { if (u.Progress == 50) cancellation.Cancel(); } };

        var result = Assert.Single(await RunAsync(
            new FanDiagnostic(new Agent(new SimulatedPlatform())), ["Fan_ProcessorFan_0"], updates, cancellation.Token));

        Assert.False(result.Data.OverallResult.Result);
        Assert.Equal(ResultType.Cancelled, updates[^1].Result);
    }

    [Fact]
    public async Task RunFanDiag_FailingDuringTheTestIsATestExceptionWithSmisRestored()
    {
        var platform = new SimulatedPlatform();
        // The IsDiagnosticCompleted check limits the throw to a report at 50 that is not a
        // completion report.
        var updates = new Updates { OnReport = u => { if (u.Progress == 50 && !u.IsDiagnosticCompleted) throw new InvalidOperationException(); } };

        var result = Assert.Single(await RunAsync(new FanDiagnostic(new Agent(platform)), ["Fan_ProcessorFan_0"], updates));

        Assert.False(result.Data.OverallResult.Result);
        Assert.Equal(ResultType.TestException, updates[^1].Result);
        Assert.False(platform.HardwareSMIsDisabled);
    }

    [Fact]
    public async Task WithoutPlatformServices_TestIsATestErrorAndTelemetryIsEmpty()
    {
        // With no plugins, FindPluginsByType finds no platform services.
        var plugin = new FanDiagnostic(new Agent());
        var updates = new Updates();

        var result = Assert.Single(await RunAsync(plugin, ["Fan_ProcessorFan_0"], updates));

        Assert.False(result.Data.OverallResult.Result);
        Assert.Equal(ResultType.TestError, updates[^1].Result);
        Assert.Empty(plugin.CollectData(CancellationToken.None));
    }

    [Fact]
    public void CollectData_GivesOneItemPerFanWithItsTypeAndStateMapped()
    {
        var items = new FanDiagnostic(new Agent(new SimulatedPlatform())).CollectData(CancellationToken.None);

        // Telemetry ids use the DCF type names and one running index over all four fans. The test
        // ids in Listed use other type names, count per type and cover only three fans.
        Assert.Equal(["Fan_FanProcessor_0", "Fan_FanGpu_1", "Fan_FanSystem_2", "Fan_FanCpu2_3"], items.Select(i => i.DeviceID));
        var fan = (FanDeviceInfo)items[3].Data;
        Assert.Equal((FanSensorType.SENSOR_TYPE_FAN_CPU2, FanSensorState.SENSOR_STATE_ABOVE_MAX_THRESHOLD), (fan.Type, fan.State));
        Assert.Equal(["FanCpu2"], fan.Capability);
    }
}
