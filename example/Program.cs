// The start: does the agent's part. It loads the plugin with the platform services, lists the fans that can be
// tested, tests the ids given as arguments (else all listed) and collects fan telemetry.
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.CommonPlatformServices;
using Torritix.TechHub.TelemetryData;

var plugin = new FanDiagnostic(new Agent(new SimulatedPlatform()));

var itemIds = plugin.GetItemIds(FanDiagnosticInfo.Guid);
Console.WriteLine($"Fans that can be tested: {string.Join(", ", itemIds)}");

// RunDiagnosticAsync returns object, so the list is cast back. Command-line ids are tested as
// given. An id that isn't listed gets only a NoDevice progress update and no result.
var results = (List<DiagnosticsDatatypeItem<FanDiagnosticResult>>)await plugin.RunDiagnosticAsync(
    args.Length > 0 ? [.. args] : itemIds, new FanDiagnosticArguments(), new ConsoleProgress(), CancellationToken.None);
foreach (var result in results)
{
    Console.WriteLine($"Result {result.ItemId}: {result.Data.OverallResult.ResultString}");
}

foreach (var item in plugin.CollectData(CancellationToken.None))
{
    // Data is typed object, so this cast throws if an item holds anything but a FanDeviceInfo.
    var fan = (FanDeviceInfo)item.Data;
    Console.WriteLine($"Telemetry {item.DeviceID}: {fan.Name}, {fan.Type}, {fan.State}, " +
                      $"{fan.CurrentSpeedInRPM} of {fan.NominalSpeedInRPM} RPM");
}

internal class ConsoleProgress : IProgress<ProgressUpdate>
{
    public void Report(ProgressUpdate update) =>
        Console.WriteLine($"Progress {update.DeviceId}: {update.Progress}%, overall {update.OverallProgress}%, {update.ResultKey}");
}
