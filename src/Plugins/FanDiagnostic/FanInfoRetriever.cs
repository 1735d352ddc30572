/*
 * Gathers fan readings from the platform services and packages them as common-format diagnostic
 * data. CollectData calls GetAllFanInfo, which enumerates fans through the lazily created platform
 * service. Each fan gets an index-based item id, and its type and state are translated through two
 * lookup tables. It is marked testable when that id matches one rebuilt from the payload item ids
 * by CreateFanFromIds. Each FanDataEx is then wrapped with the fan diagnostic metadata, and
 * failures are logged and turned into an empty list or null rather than thrown.
 */
using System.Runtime.InteropServices;
using DCF.Common.Models;
using DCF.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.TelemetryData;

namespace Torritix.TechHub.Plugins;

public interface IFanInfoRetriever
{
    List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
}

public class FanInfoRetriever : IFanInfoRetriever
{
    private readonly IDtpLog _log;
    private readonly Lazy<ICommonPlatformServices> _cps;
    /// <summary>
    /// Maps platform fan states to sensor states; a state missing from this table is reported as
    /// SENSOR_STATE_UNKNOWN by GetAllFanInfo.
    /// </summary>
    private readonly IReadOnlyDictionary<FanState, FanSensorState> _fanGetStates = new Dictionary<FanState, FanSensorState>
    {
        { FanState.Normal, FanSensorState.SENSOR_STATE_NORMAL },
        { FanState.LowerCritical, FanSensorState.SENSOR_STATE_BELOW_MAX_THRESHOLD },
        { FanState.UpperCritical, FanSensorState.SENSOR_STATE_ABOVE_MAX_THRESHOLD },
        { FanState.BelowCriticalThreshold, FanSensorState.SENSOR_STATE_BELOW_CRITICAL_THRESHOLD }
    };

    /// <summary>
    /// Maps platform fan types to sensor types; an unlisted type is reported as SENSOR_TYPE_UNKNOWN
    /// by GetAllFanInfo.
    /// </summary>
    private readonly IReadOnlyDictionary<FanType, FanSensorType> _fanTypes = new Dictionary<FanType, FanSensorType>
    {
        { FanType.FanProcessor, FanSensorType.SENSOR_TYPE_FAN_PROCESSOR },
        { FanType.FanPower, FanSensorType.SENSOR_TYPE_FAN_POWER },
        { FanType.FanBattery, FanSensorType.SENSOR_TYPE_FAN_BATTERY },
        { FanType.FanChassis, FanSensorType.SENSOR_TYPE_FAN_CHASSIS },
        { FanType.FanCpu1, FanSensorType.SENSOR_TYPE_FAN_CPU1 },
        { FanType.FanCpu2, FanSensorType.SENSOR_TYPE_FAN_CPU2 },
        { FanType.FanHdd, FanSensorType.SENSOR_TYPE_FAN_HDD },
        { FanType.FanGpu, FanSensorType.SENSOR_TYPE_FAN_GPU },
        { FanType.FanSystem, FanSensorType.SENSOR_TYPE_FAN_SYSTEM },
        { FanType.FanVrm, FanSensorType.SENSOR_TYPE_FAN_VRM },
        { FanType.FanCpu1Vrm, FanSensorType.SENSOR_TYPE_FAN_CPU_1VRM },
        { FanType.FanCpu2Vrm, FanSensorType.SENSOR_TYPE_FAN_CPU_2VRM },
        { FanType.FanGpu1, FanSensorType.SENSOR_TYPE_FAN_GPU_1 },
        { FanType.FanSys1, FanSensorType.SENSOR_TYPE_FAN_SYS_1 },
        { FanType.FanSys2, FanSensorType.SENSOR_TYPE_FAN_SYS_2 },
    };

    public FanInfoRetriever(IDtpLog log, Lazy<ICommonPlatformServices> cps)
    {
        _cps = cps;
        _log = log;
    }



    private FanDiagWrapperHelper _fanWrapper = new();

    private bool Validate(string itemId)
    {
        // The payload id list is rebuilt on every call, so the payload is re-read once per
        // enumerated fan; a null list makes the fan not testable.
        List<string> fansInPayload = CreateFanFromIds();
        return fansInPayload?.Contains(itemId) ?? false;
    }
    public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is checked only here, before enumeration; the
            // OperationCanceledException falls into the catch below, so a cancelled call logs an
            // error and returns an empty list.
            cancellationToken.ThrowIfCancellationRequested();
            List<FanDataEx> fanData = GetAllFanInfo();
            // GetAllFanInfo returns null both when no fans were enumerated and when it failed;
            // both cases give an empty list here.
            if (fanData is null || fanData.Count == 0)
            {
                return new();
            }

            List<CommodityDataCommonFormat> list = new(fanData.Count);

            foreach (FanDataEx data in fanData)
            {
                // Every entry is passed as tested, whatever the fan's IsTestable value is.
                CommodityDataCommonFormat commonData = CommodityDataCommonFormat.GetCommonType(
                    metadata: new FanDiagnosticResult().Metadata,
                    data: data.Info,
                    deviceID: data.ItemId,
                    isTested: true);

                list.Add(commonData);
            }

            return list;
        }
        catch (Exception ex)
        {
            _log.Error(FanDiagnostic.CollectErrorMessage).Debug(ex, "CollectData");
            return new();
        }
    }

    public List<FanDataEx> GetAllFanInfo()
    {
        try
        {
            List<FanDataEx> allFanInfo = new();
            // First use of the Lazy creates the platform service, so a failure while creating it
            // is also caught below.
            List<IFan> fans = _cps.Value.EnumerateFans();
            if (fans == null)
            {
                return null;
            }

            // Ids are positional: a CPU1 fan followed by a GPU fan gives Fan_FanCpu1_0 and
            // Fan_FanGpu_1, so ids follow enumeration order and shift if that order changes.
            int i = 0; // Using the index instead of the ID.

            // Iterates the list and copies the information of said interface.
            foreach (IFan fan in fans)
            {
                string name = fan.Name ?? string.Empty;
                FanState fanState = fan.GetCurrentState();
                FanType fanType = fan.Type;
            
                // Null readings for speed, tolerance or sample count become 0, so a zero here
                // cannot be told apart from an unavailable value.
                var fanInfo = new FanDataEx
                {
                    ItemId = $"Fan_{fanType}_{i++}",
                    IsTestable = Validate($"Fan_{fanType}_{i-1}"),
                    CollectionTime = DateTimeOffset.UtcNow,
                    Info = new()
                    {
                        Name = name,
                        Description = "Fan",
                        CurrentSpeedInRPM = fan.GetCurrentSpeed() ?? 0,
                        NominalSpeedInRPM = fan.GetNominalSpeed(fanState) ?? 0,
                        SpeedToleranceInPercentage = fan.GetSpeedTolerance(fanState) ?? 0,
                        NumberValidSamples = fan.GetNumberValidSamples() ?? 0,
                        Type = _fanTypes.TryGetValue(fanType, out FanSensorType fanSensorType) ? fanSensorType : FanSensorType.SENSOR_TYPE_UNKNOWN,
                        State = _fanGetStates.TryGetValue(fanState, out FanSensorState fanSensorState) ? fanSensorState : FanSensorState.SENSOR_STATE_UNKNOWN,
                        TypeInText = fanType.ToString() ?? string.Empty,
                        StateInText = fanState.ToString() ?? string.Empty,
                    }
                };

                // Adding also the Type here to the capabilities.
                fanInfo.Info.Capability.Add(fanType.ToString() ?? "Fan");

                allFanInfo.Add(fanInfo);
            }

            // Return the list.
            return allFanInfo;
        }
        catch (Exception ex)
        {
            // Any failure discards the whole list, including fans already read, and the method
            // returns null.
            _log.Error(FanDiagnostic.ErrorMessage).Debug(ex, "GetAllFanInfo: An exception occurred.");
        }
        return null;
    }

    /// <summary>
    /// Returns the list of fan ids specified in the payload
    /// </summary>
    private List<string> CreateFanFromIds()

    {
        List<string> fanItemIdsCreatedByAPI = new();
        List<string> itemIds = _fanWrapper.GetValidItemIds(); //itemIds from the payload
        if (itemIds != null)
        {
            //traverse the list of item id's to extract Fan type and sensor number 
            foreach (var itemId in itemIds.Where(id => id.Contains('_') && id.Contains(':')))
            {
                // Only ids containing both '_' and ':' reach here. For a payload id P_x:3, the
                // prefix P is looked up among the values of AllItemIdMap. If an entry with key K
                // has that value, K_3 is added, taking the text between the first and second ':'.
                // This matches a fan only when K has the form Fan_{type} and 3 is the fan's
                // enumeration index.
                string fanType = itemId.Split('_')[0]; // Get everything before the first '_'
                //extract type to search in wrapper's decognizeable itemId(like Fan_FanSys1) 
                KeyValuePair<string, string> fanTypeStringWithDescription = FanDiagnostic.AllItemIdMap.FirstOrDefault
               (itemMap => itemMap.Value.Equals(fanType));

                // FirstOrDefault yields a pair with null key and value when nothing matches, and
                // comparing against that default skips payload ids with an unknown prefix.
                if (!fanTypeStringWithDescription.Equals(default(KeyValuePair<string, string>)))
                {
                    //add recongizable Fan utem Id to list
                    fanItemIdsCreatedByAPI.Add(fanTypeStringWithDescription.Key //we get Fan_FanProcessor in key
                        + "_" + itemId.Split(':')[1]);//sensor number  
                }
            }

            return fanItemIdsCreatedByAPI;
        }
        // Returns null rather than an empty list when the wrapper supplies no ids; Validate then
        // treats every fan as not testable.
        return null;
    }
}
