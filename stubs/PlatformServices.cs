// Stand-in for the Common Platform Services plugin's interfaces and its DCF fan model.
using DCF.Common.Models;
using DCF.Interfaces;

namespace DCF.Common.Models
{
    public enum FanType
    {
        FanProcessor, FanPower, FanBattery, FanChassis, FanCpu1, FanCpu2, FanHdd, FanGpu,
        FanSystem, FanVrm, FanCpu1Vrm, FanCpu2Vrm, FanGpu1, FanSys1, FanSys2,
    }

    public enum FanState { Normal, LowerCritical, UpperCritical, BelowCriticalThreshold }
}

namespace DCF.Interfaces
{
    public interface IFan
    {
        string Name { get; }
        FanType Type { get; }
        FanState GetCurrentState();
        int? GetCurrentSpeed();
        int? GetNominalSpeed(FanState state);
        int? GetSpeedTolerance(FanState state);
        int? GetNumberValidSamples();
    }
}

namespace Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces
{
    public interface ICommonPlatformServices
    {
        IMisc MiscInstance { get; }
        List<IFan> EnumerateFans();
    }

    public interface IMisc
    {
        void DisableHardwareSMIs();
        void RestoreHardwareSMIs();
    }
}
