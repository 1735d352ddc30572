// Stand-in for the TechHub telemetry data types: what fan telemetry reports for one fan.
namespace Torritix.TechHub.TelemetryData;

public enum FanSensorType
{
    SENSOR_TYPE_UNKNOWN,
    SENSOR_TYPE_FAN_PROCESSOR,
    SENSOR_TYPE_FAN_POWER,
    SENSOR_TYPE_FAN_BATTERY,
    SENSOR_TYPE_FAN_CHASSIS,
    SENSOR_TYPE_FAN_CPU1,
    SENSOR_TYPE_FAN_CPU2,
    SENSOR_TYPE_FAN_HDD,
    SENSOR_TYPE_FAN_GPU,
    SENSOR_TYPE_FAN_SYSTEM,
    SENSOR_TYPE_FAN_VRM,
    SENSOR_TYPE_FAN_CPU_1VRM,
    SENSOR_TYPE_FAN_CPU_2VRM,
    SENSOR_TYPE_FAN_GPU_1,
    SENSOR_TYPE_FAN_SYS_1,
    SENSOR_TYPE_FAN_SYS_2,
}

public enum FanSensorState
{
    SENSOR_STATE_UNKNOWN,
    SENSOR_STATE_NORMAL,
    SENSOR_STATE_BELOW_MAX_THRESHOLD,
    SENSOR_STATE_ABOVE_MAX_THRESHOLD,
    SENSOR_STATE_BELOW_CRITICAL_THRESHOLD,
}

public class FanDeviceInfo
{
    public string Name { get; set; }
    public string Description { get; set; }
    public int CurrentSpeedInRPM { get; set; }
    public int NominalSpeedInRPM { get; set; }
    public int SpeedToleranceInPercentage { get; set; }
    public int NumberValidSamples { get; set; }
    public FanSensorType Type { get; set; }
    public FanSensorState State { get; set; }
    public string TypeInText { get; set; }
    public string StateInText { get; set; }
    public List<string> Capability { get; set; } = [];
}
