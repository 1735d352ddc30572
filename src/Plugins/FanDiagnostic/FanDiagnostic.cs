/*
 * Lists the machine's fans and runs a diagnostic on each requested one through the fan wrapper.
 * GetItemIds builds a map from keys of the form "Fan_{type}_{n}" to the wrapper's own item ids,
 * and that map must exist before RunTestAsync resolves an id through GetItemIdMappedValue.
 * RunFanDiagAsync walks the devices in order. For each one, RunTestAsync disables hardware SMIs,
 * runs the wrapper with a progress callback, evaluates the result and restores SMIs. Overall
 * progress is carried across devices in lastOverallProgressReported, so devices run one after
 * another. Telemetry collection goes to a lazily built FanInfoRetriever.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Exceptions;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins;

[Plugin(Id, Name, Version = Version, Description = Description)]
[PluginRequires(Id = "{e61d6670-ae2c-4219-b2e8-d7aca45a8efe}")]
public class FanDiagnostic : BaseDiagnosticPlugin
{
    #region Constants
    private const string Id = "{6b4d1935-7221-486b-b4a3-05c21311c442}";
    private const string Name = "Fan Diagnostics Plugin";
    private const string LogId = "FanDiag";
    private const string Version = "1.0.0.0";
    private const string Description = "Run fan diagnostic tests";

    /// <summary>
    /// Keys are FanType values as strings, and values are the display names that prefix the
    /// wrapper's item ids. CreateItemIdMap searches by value to recover the key. Two keys carry an
    /// extra "nd" suffix, which then appears in the generated ids.
    /// </summary>
    public static readonly Dictionary<string, string> AllItemIdMap = new Dictionary<string, string>
    {
        { $"{FanType.ProcessorFan}", "Processor Fan" },
        { $"{FanType.MotherboardFan}", "Motherboard Fan" },
        { $"{FanType.VideoFan}", "Video Fan" },
        { $"{FanType.PowerSupplyFan}", "PowerSupply Fan" },
        { $"{FanType.ChipsetFan}", "Chipset Fan" },
        { $"{FanType.MemoryFan}", "Memory Fan" },
        { $"{FanType.PCIFan}", "PCI Fan" },
        { $"{FanType.HDDFan}", "HDD Fan" },
        { $"{FanType.ProcessorFanSecond}nd", "2nd Processor Fan" },
        { $"{FanType.VideoFanSecond}nd", "2nd Video Fan" },
        { $"{FanType.OtherSystemFan}", "Otherplat Fan" },
        { $"{FanType.DockMotherboardFan}", "DockChassisMB Fan" },
        { $"{FanType.DockVideoFan}", "DockVideo Fan" },
        { $"{FanType.DockPowerSupplyFan}", "DockPowerSupply Fan" },
        { $"{FanType.DockChipsetFan}", "DockChipset Fan" },
        { $"{FanType.OtherDockFan}", "OtherDock Fan" },
        { $"{FanType.DefaultFan}", "Optional Fan" }
    };

    private Lazy<IFanInfoRetriever> _retriever;
    /// <summary>
    /// Created on first access of FanWrapper. One wrapper instance then serves every test and every
    /// cancellation request of this plugin.
    /// </summary>
    private IDiagWrapperHelper? _fanWrapper;
    private Lazy<ICommonPlatformServices> _cps;
    /// <summary>
    /// Replaced on each GetItemIds call and null until then, so GetItemIdMappedValue needs
    /// GetItemIds to have run first.
    /// </summary>
    private Lazy<Dictionary<string, string>> _itemIdMap;
    internal const string ErrorMessage = "Failure during the Fan diagnostic";
    internal const string CollectErrorMessage = "Failure executing the Fan Telemetry Data Collection.";
    #endregion

    #region Properties
    private IDiagWrapperHelper FanWrapper =>
        LazyInitializer.EnsureInitialized(ref _fanWrapper, () => new FanDiagWrapperHelper());
    #endregion

    /// <summary>
    /// Overall percentage reached at the end of the previous device, used as the base when the
    /// callback scales per-device progress.
    /// </summary>
    private int? lastOverallProgressReported = 0;

    #region Constructor
    public FanDiagnostic(IAgent agent)
        : base(LogId, FanDiagnosticInfo.Guid)
    {
        // The plugin lookup is deferred until the first Value access, and FirstOrDefault yields
        // null when no platform-services plugin is registered.
        _cps = new Lazy<ICommonPlatformServices>(
            () => agent.PluginManager.FindPluginsByType<ICommonPlatformServices>().FirstOrDefault());

        if (_cps == null)
        {
            throw new UnavailablePluginDependencyException("The CPS cannot be resolved."); 
        }

        _retriever = new Lazy<IFanInfoRetriever>(() => new FanInfoRetriever(_log, _cps));

        _log.Verbose("Constructed FanDiagnostic");
    }
    #endregion

    public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
    {
        return _retriever.Value.CollectData(cancellationToken);
    }

    #region Private Methods
    /// <summary>
    /// Turns each wrapper id of the form "&lt;display name&gt;_&lt;value&gt;" into a numbered key.
    /// Example: "Processor Fan_7" splits into "Processor Fan" and "7", the reverse lookup finds the
    /// entry whose value is "Processor Fan", and the first such fan is stored as "Fan_" + that
    /// entry's key + "_0" mapped to "7"; a second one gets "_1". Ids whose prefix matches no
    /// display name are logged and left out.
    /// </summary>
    private Dictionary<string, string> CreateItemIdMap()
    {
        var validItemIds = FanWrapper.GetValidItemIds();
        var dict = new Dictionary<string, string>();
        var typeCounts = new Dictionary<string, int>();

        foreach (var itemId in validItemIds!)
        {
            // Splits at the first underscore, so any later underscores stay in the value. An id
            // with no underscore gives -1 here, and Substring then throws.
            var separatorIndex = itemId.IndexOf('_');
            var key = itemId.Substring(0, separatorIndex);
            var itemIdValue = itemId.Substring(separatorIndex + 1);
            // When no value matches, FirstOrDefault returns the default pair, so k and v are both
            // null and the else branch logs the id.
            var (k, v) = AllItemIdMap.FirstOrDefault(kvp => string.Equals(kvp.Value, key));
            if (k != null || v != null)
            {
                if (typeCounts.ContainsKey(k))
                {
                    typeCounts[k]++;
                }
                else
                {
                    // Counting starts at 0, so the first fan of a type gets suffix 0 and later
                    // ones get 1, 2 and so on.
                    typeCounts.Add(k, 0);
                }

                dict.Add($"Fan_{k}_{typeCounts[k]}", itemIdValue);
            }
            else
            {
                _log.Debug($"FanDiagnostic: Fan with item Id {itemId} not found in dictionary");
            }
        }

        return dict;
    }

    public override List<string> GetItemIds(Guid diagnosticId)
    {
        // The map is rebuilt from the wrapper on every call, and later lookups use this newest
        // map.
        _itemIdMap = new Lazy<Dictionary<string, string>>(() => CreateItemIdMap());
        var itemIdMap = _itemIdMap.Value;
        if (itemIdMap == null)
        {
            return null;
        }

        return itemIdMap?.Keys.ToList();
    }

    private string GetItemIdMappedValue(string dtpItemId)
    {
        // Only keys produced by the latest CreateItemIdMap are accepted. Any other id throws here,
        // and the catch in RunTestAsync turns that into a TestException result.
        if (!_itemIdMap.Value.ContainsKey(dtpItemId))
        {
            throw new InvalidOperationException($"Invalid DTP item id {dtpItemId}");
        }

        return _itemIdMap.Value[dtpItemId];
    }

    private string GetTestName()
    {
        return "Fans - Functional Tests";
    }

    private string GetTestKey()
    {
        return "idiag.fan.test";
    }


    /// <summary>
    /// Runs devices strictly in order, with deviceIndex counting from 1. Results hold only devices
    /// marked TestThisDevice. Skipped devices just get a progress report at their share of the
    /// total; for example, device 2 of 4 reports 50.
    /// </summary>
    [DiagnosticMethod]
    private async Task<List<DiagnosticsDatatypeItem<FanDiagnosticResult>>> RunFanDiagAsync(
        List<string> itemIDs,
        FanDiagnosticArguments arguments,
        IProgress<ProgressUpdate> progress,
        CancellationToken cancellationToken)
    {
        var typeGuid = new FanDiagnosticResult().Metadata.GetDatatypeGuid();

        var devicesToTest = GetDeviceStatus(typeGuid, itemIDs, progress, GetTestName(), GetTestKey());

        if (!devicesToTest.Any())
        {
            return new List<DiagnosticsDatatypeItem<FanDiagnosticResult>>();
        }

        lastOverallProgressReported = 0;
        var results = new List<DiagnosticsDatatypeItem<FanDiagnosticResult>>();

        int deviceIndex = 1;
        int totalDeviceCount = devicesToTest.Count();
        foreach (var device in devicesToTest)
        {
            if (device.TestThisDevice)
            {
                results.Add(new DiagnosticsDatatypeItem<FanDiagnosticResult>(
                    await RunTestAsync(
                        arguments.GetDiagnosticType(),
                        device.itemId,
                        progress,
                        deviceIndex,
                        totalDeviceCount,
                        cancellationToken),
                    device.itemId,
                    DateTimeOffset.UtcNow));
            }
            else
            {
                SendNoDeviceProgressUpdate(progress, GetTestName(), GetTestKey(), device.itemId,
                    (int)(deviceIndex * 100.0 / totalDeviceCount));
            }

            deviceIndex++;
        }

        return results;
    }

    private async Task<FanDiagnosticResult> RunTestAsync(
            FanDiagnosticType diagnosticType,
            string itemId,
            IProgress<ProgressUpdate>? progress,
            int deviceIndex,
            int totalDeviceCount,
            CancellationToken cancellationToken)
    {
        // The result starts as failed, so any early return reports a failure.
        var result = new FanDiagnosticResult
        {
            DiagnosticType = diagnosticType,
            OverallResult = new DiagnosticResult()
            {
                Iteration = 1,
                TotalIterations = 1,
                Result = false,
                ResultString = string.Empty,
            },
        };

        // Starts as TestError, so if SMIs cannot be disabled the overall result is evaluated from
        // this error key.
        var progressData = new ProgressUpdate
        {
            OverallProgress = 0,
            TestName = GetTestName(),
            TestKey = GetTestKey(),
            Progress = 0,
            ErrorCodeDescription = string.Empty,
            StartTime = DateTimeOffset.UtcNow.ToTimestamp(),
            Duration = null,
            Result = ResultType.TestError,
            ResultKey = GetMappedResultKey(ResultType.TestError),
            DeviceId = itemId,
            StatusCode = "D0501",
            REKey = "Fan_D0501",
        };

        // Passing the token to Task.Run cancels the returned task without running the work if
        // cancellation is requested before it starts.
        return await Task.Run(() =>
        {
            // Cancelling the token sets the wrapper's cancel flag while the test runs, and the
            // registration is disposed when this lambda exits.
            using var ctr = cancellationToken.Register(() => FanWrapper.SetCancelFlag(true));

            try
            {
                progress?.Report(progressData.Clone());

                //// Start of diag
                _log.Debug(
                    $"{nameof(FanDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");

                // Hardware SMIs are disabled before the wrapper runs and restored after it.
                if (!TryDisableSmi())
                {
                    //// Overall result logic
                    result.OverallResult.ResultString = EvaluateOverallResult([progressData.ResultKey]).Result;
                    result.OverallResult.Result = EvaluateOverallResult([progressData.ResultKey]).PassFlag;
                    _log.Error(ErrorMessage);
                    _log.Debug("RunFanDiagAsync: Failed to disable hardware SMIs");

                    return result;
                }

                // Reports intermediate progress scaled by device count: with 4 devices, a base of
                // 25 and device progress of 40 give 25 + 40/4 = 35. Reports at 100 are held back
                // here because the finally block sends the device's final report.
                RunTestCallback runTestCallback = new RunTestCallback(percentDone =>
                {
                    HandleDiagnosticProgressUpdate(percentDone, progressData);
                    if (progressData.Progress != 100)
                    {
                        progressData.OverallProgress = lastOverallProgressReported +
                                                       (progressData.Progress / totalDeviceCount);
                        progress?.Report(progressData.Clone());
                        _log.Debug(
                            $"{nameof(FanDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");
                    }
                });

                FanWrapper.Run((int)diagnosticType, GetItemIdMappedValue(itemId), runTestCallback);
                // Whatever ResultKey holds after ProcessDiagnosticResult is what the overall
                // result below is evaluated from.
                ProcessDiagnosticResult((int)diagnosticType, FanWrapper, progressData, cancellationToken);
                progressData.StatusCode = "D0501";

                //// Overall result logic
                result.OverallResult.ResultString = EvaluateOverallResult([progressData.ResultKey]).Result;
                result.OverallResult.Result = EvaluateOverallResult([progressData.ResultKey]).PassFlag;

                // An early return here still passes through finally, so the final progress report
                // is still sent.
                if (!TryRestoreSmi())
                {
                    _log.Error(ErrorMessage);
                    _log.Debug("RunFanDiagAsync: Failed to restore hardware SMIs");
                    return result;
                }

            }
            catch (Exception ex)
            {
                progressData.Result = ResultType.TestException;
                progressData.ResultKey = GetMappedResultKey(progressData.Result);
                progressData.ErrorCodeDescription = $"Fan Diagnostic Failed: {ex.Message}";

                //// Overall result logic
                result.OverallResult.ResultString = EvaluateOverallResult([progressData.ResultKey]).Result;
                result.OverallResult.Result = EvaluateOverallResult([progressData.ResultKey]).PassFlag;
                // Restore is still attempted after any failure, and its outcome is ignored here.
                TryRestoreSmi();
                _log.Error(ErrorMessage);
                _log.Debug(progressData.ErrorCodeDescription);
            }
            finally
            {
                // Sets overall progress to this device's share of the whole (device 2 of 4 gives
                // 50) and stores it as the next device's base. The last device is pinned to 100.
                progressData.OverallProgress = (int)((deviceIndex * 1.0 / totalDeviceCount) * 100);
                lastOverallProgressReported = progressData.OverallProgress;
                progressData.IsDiagnosticCompleted = true;
                if( deviceIndex == totalDeviceCount &&
                    progressData.OverallProgress != 100)
                {
                    progressData.OverallProgress = 100;
                }

                progress?.Report(progressData.Clone());
                _log.Info(
                    $"{nameof(FanDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
            }

            return result;
        }, cancellationToken);


    }

    /// <summary>
    /// Any exception, including one from resolving the platform services, becomes false, so the
    /// caller can branch on the result instead of catching.
    /// </summary>
    private bool TryDisableSmi()
    {
        try
        {
            _cps.Value.MiscInstance.DisableHardwareSMIs();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private bool TryRestoreSmi()
    {
        try
        {
            _cps.Value.MiscInstance.RestoreHardwareSMIs();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    #endregion
}
