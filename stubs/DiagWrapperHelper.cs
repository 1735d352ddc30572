// Stand-in for the TechHub diag wrapper helpers: the interface a diagnostic engine's wrapper implements,
// its result record, and the empty base class that wrappers override.
using Torritix.TechHub.Common.Utilities.Helpers;

namespace Torritix.Common.DiagWrapper.Helper
{
    // The engine's fan types.
    public enum FanType
    {
        ProcessorFan, MotherboardFan, VideoFan, PowerSupplyFan, ChipsetFan, MemoryFan, PCIFan, HDDFan,
        ProcessorFanSecond, VideoFanSecond, OtherSystemFan, DockMotherboardFan, DockVideoFan,
        DockPowerSupplyFan, DockChipsetFan, OtherDockFan, DefaultFan,
    }

    // progress: percent done.
    public delegate void RunTestCallback(int progress);

    public interface IDiagWrapperHelper
    {
        List<string> GetValidItemIds();
        List<DiagResultInfo> GetResultList();
        bool Run(int testCase, string itemId, RunTestCallback callback);
        string GetResultsString();
        void SetCancelFlag(bool flag);
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    using Torritix.Common.DiagWrapper.Helper;

    public record DiagResultInfo(int TestCase, string ItemId, int ResultCode, string ErrorCode, string Description)
    {
        public const int Passed = 0, Failed = 1, Cancelled = 2;
    }

    public abstract class EmptyDiagWrapperHelper : IDiagWrapperHelper
    {
        public virtual List<string> GetValidItemIds() => [];
        public virtual List<DiagResultInfo> GetResultList() => [];
        public virtual bool Run(int testCase, string itemId, RunTestCallback callback) => false;
        public virtual string GetResultsString() => "";
        public virtual void SetCancelFlag(bool flag) { }
    }
}
