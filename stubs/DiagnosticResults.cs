// Stand-in for the TechHub diagnostic result types: the fan test's arguments, its result, and the
// progress updates a diagnostic reports to the agent.
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.Metadata;

namespace Torritix.TechHub.DiagnosticResults;

public enum ResultType { Pass, Fail, Cancelled, NoDevice, TestError, TestException }

public enum FanDiagnosticType { Quick = 1 }

public static class FanDiagnosticInfo
{
    public static readonly Guid Guid = new("6a3f9d2e-5b1c-4e8a-9f7d-2c4b8e1a0d53");
}

public class FanDiagnosticArguments
{
    public FanDiagnosticType DiagnosticType { get; set; } = FanDiagnosticType.Quick;

    public FanDiagnosticType GetDiagnosticType() => DiagnosticType;
}

public class DiagnosticResult
{
    public int Iteration { get; set; }
    public int TotalIterations { get; set; }
    public bool Result { get; set; }
    public string ResultString { get; set; }
}

public class FanDiagnosticResult
{
    public DatatypeMetadata Metadata { get; } = new(new Guid("0f6c2b7a-93d4-4c1e-8a5b-7e2d9c4f1a36"), "FanDiagnosticResult");
    public FanDiagnosticType DiagnosticType { get; set; }
    public DiagnosticResult OverallResult { get; set; }
}

public record DiagnosticsDatatypeItem<T>(T Data, string ItemId, DateTimeOffset Timestamp);

public class ProgressUpdate
{
    public int? OverallProgress { get; set; }
    public int Progress { get; set; }
    public string TestName { get; set; }
    public string TestKey { get; set; }
    public string DeviceId { get; set; }
    public string ErrorCodeDescription { get; set; }
    public Timestamp StartTime { get; set; }
    public Duration Duration { get; set; }
    public ResultType Result { get; set; }
    public string ResultKey { get; set; }
    public string StatusCode { get; set; }
    public string REKey { get; set; }
    public bool IsDiagnosticCompleted { get; set; }

    public ProgressUpdate Clone() => (ProgressUpdate)MemberwiseClone();
}
