// Stand-in for the TechHub base class of diagnostic plugins: the host's call into a plugin's
// [DiagnosticMethod], and the helpers that plugins use to report devices, progress and results.
using System.Reflection;
using Google.Protobuf.WellKnownTypes;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    public static class DatatypeMetadataExtensions
    {
        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata) => metadata.DatatypeGuid;
    }
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    public abstract class BaseDiagnosticPlugin(string logId, Guid diagnosticGuid)
    {
        protected IDtpLog _log = new ConsoleLog(logId);

        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        public abstract List<string> GetItemIds(Guid diagnosticId);

        public async Task<object> RunDiagnosticAsync(List<string> itemIds, object arguments,
            IProgress<ProgressUpdate> progress, CancellationToken token)
        {
            var method = GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.GetCustomAttribute<DiagnosticMethodAttribute>() != null &&
                            m.GetParameters()[1].ParameterType == arguments.GetType());
            var task = (Task)method.Invoke(this, [itemIds, arguments, progress, token]);
            await task;
            return task.GetType().GetProperty(nameof(Task<object>.Result)).GetValue(task);
        }

        protected List<(string itemId, bool TestThisDevice)> GetDeviceStatus(Guid typeGuid, List<string> itemIds,
            IProgress<ProgressUpdate> progress, string testName, string testKey)
        {
            var known = GetItemIds(diagnosticGuid) ?? [];
            return itemIds.Select(id => (id, known.Contains(id))).ToList();
        }

        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey,
            string itemId, int overallProgress)
        {
            progress?.Report(new ProgressUpdate
            {
                TestName = testName,
                TestKey = testKey,
                DeviceId = itemId,
                Progress = 100,
                OverallProgress = overallProgress,
                Result = ResultType.NoDevice,
                ResultKey = GetMappedResultKey(ResultType.NoDevice),
                ErrorCodeDescription = string.Empty,
                IsDiagnosticCompleted = true,
            });
        }

        protected string GetMappedResultKey(ResultType result) => $"result.{result.ToString().ToLowerInvariant()}";

        protected (string Result, bool PassFlag) EvaluateOverallResult(List<string> resultKeys)
        {
            var passed = resultKeys.All(key => key == GetMappedResultKey(ResultType.Pass));
            return (passed ? "Passed" : "Failed", passed);
        }

        protected void HandleDiagnosticProgressUpdate(int progress, ProgressUpdate data) => data.Progress = progress;

        protected void ProcessDiagnosticResult(int testCase, IDiagWrapperHelper wrapper, ProgressUpdate data,
            CancellationToken token)
        {
            var last = wrapper.GetResultList().LastOrDefault(r => r.TestCase == testCase);
            data.Result = token.IsCancellationRequested || last?.ResultCode == DiagResultInfo.Cancelled ? ResultType.Cancelled
                : last?.ResultCode == DiagResultInfo.Passed ? ResultType.Pass
                : ResultType.Fail;
            data.ResultKey = GetMappedResultKey(data.Result);
            data.ErrorCodeDescription = last?.Description ?? string.Empty;
            data.Progress = 100;
            data.Duration = DateTimeOffset.UtcNow.ToTimestamp() - data.StartTime;
        }
    }
}
