// Stand-in for the TechHub SDK: its log (ConsoleLog writes "[Level] logId: message" to standard error)
// and its exception for a missing plugin dependency.
namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Error(string message);
        IDtpLog Info(string message);
        IDtpLog Verbose(string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception, string message);
    }

    public class ConsoleLog(string logId) : IDtpLog
    {
        public IDtpLog Error(string message) => Write("Error", message);
        public IDtpLog Info(string message) => Write("Info", message);
        public IDtpLog Verbose(string message) => Write("Verbose", message);
        public IDtpLog Debug(string message) => Write("Debug", message);
        public IDtpLog Debug(Exception exception, string message) => Write("Debug", $"{message}: {exception}");

        private IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"[{level}] {logId}: {message}");
            return this;
        }
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class UnavailablePluginDependencyException(string message) : Exception(message);
}
