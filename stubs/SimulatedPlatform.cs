// Stand-in for the Common Platform Services plugin on a real machine: the machine is simulated by the
// fans file that FANDIAG_FANS names (unset or missing: no fans). One line a fan, '#' starts a comment:
// name,type,sensor,state,current rpm,nominal rpm,tolerance %,samples
using DCF.Common.Models;
using DCF.Interfaces;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;

namespace Torritix.TechHub.Plugins.CommonPlatformServices;

public record SimulatedFan(string Name, FanType Type, string Sensor, FanState State,
    int CurrentSpeed, int NominalSpeed, int Tolerance, int Samples) : IFan
{
    public FanState GetCurrentState() => State;
    public int? GetCurrentSpeed() => CurrentSpeed;
    public int? GetNominalSpeed(FanState state) => NominalSpeed;
    public int? GetSpeedTolerance(FanState state) => Tolerance;
    public int? GetNumberValidSamples() => Samples;

    public static List<SimulatedFan> Load()
    {
        var path = Environment.GetEnvironmentVariable("FANDIAG_FANS");
        if (!File.Exists(path))
        {
            return [];
        }

        return File.ReadLines(path)
            .Where(line => !string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith('#'))
            .Select(line => line.Split(',').Select(field => field.Trim()).ToArray())
            .Select(f => new SimulatedFan(f[0], Enum.Parse<FanType>(f[1]), f[2], Enum.Parse<FanState>(f[3]),
                int.Parse(f[4]), int.Parse(f[5]), int.Parse(f[6]), int.Parse(f[7])))
            .ToList();
    }
}

public class SimulatedPlatform : ICommonPlatformServices, IMisc
{
    public bool HardwareSMIsDisabled { get; private set; }

    public IMisc MiscInstance => this;

    public List<IFan> EnumerateFans() => [.. SimulatedFan.Load()];

    public void DisableHardwareSMIs() => HardwareSMIsDisabled = true;

    public void RestoreHardwareSMIs() => HardwareSMIsDisabled = false;
}
