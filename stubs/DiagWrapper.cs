// Stand-in for the native fan diagnostic engine: it tests the fans of the simulated machine (SimulatedFan)
// by checking each fan's current speed against its nominal speed and tolerance.
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Plugins.CommonPlatformServices;

namespace FanDiag;

public class DiagWrapper
{
    private readonly List<(int, string, int, string, string)> _results = [];
    private volatile bool _cancel;

    // A line per fan: <index>,<name>_<index>:<sensor>,<current rpm>
    public string GetConfiguration() =>
        string.Join("\n", SimulatedFan.Load().Select((fan, i) => $"{i},{fan.Name}_{i}:{fan.Sensor},{fan.CurrentSpeed}"));

    public bool RunTest(int testCase, string itemId, RunTestCallback callback)
    {
        _cancel = false;
        var sensor = itemId[(itemId.IndexOf(':') + 1)..];
        var fan = SimulatedFan.Load().FirstOrDefault(f => f.Sensor == sensor);
        if (fan == null)
        {
            _results.Add((testCase, itemId, DiagResultInfo.Failed, "FanNotFound", "Fan not found"));
            return false;
        }

        callback(50);
        var passed = false;
        if (_cancel)
        {
            _results.Add((testCase, itemId, DiagResultInfo.Cancelled, "Cancelled", "Test cancelled"));
        }
        else
        {
            passed = Math.Abs(fan.CurrentSpeed - fan.NominalSpeed) * 100 <= fan.NominalSpeed * fan.Tolerance;
            _results.Add((testCase, itemId, passed ? DiagResultInfo.Passed : DiagResultInfo.Failed, passed ? "" : "SpeedOutOfTolerance",
                $"{fan.Name}: {fan.CurrentSpeed} RPM, nominal {fan.NominalSpeed} RPM +/- {fan.Tolerance}%"));
        }

        callback(100);
        return passed;
    }

    public List<(int, string, int, string, string)> GetResultList() => [.. _results];

    public string GetResults() => string.Join("\n", _results.Select(r => $"{r.Item1},{r.Item2},{r.Item3},{r.Item4},{r.Item5}"));

    public void SetCancelFlag(bool flag) => _cancel = flag;
}
