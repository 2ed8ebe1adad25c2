/*
 * Logging sink with raw OutputString, a level-based Log, and one shortcut per level for warning
 * through error.
 */
namespace BraneNia.Logging
{
    public interface IOutputLoggerService
    {
        void OutputString(string value);
        void Log(BraneNia.Logging.Compatibility.LogLevel level, string message);
        void LogWarning(string message);
        void LogInformation(string message);
        void LogCritical(string message);
        void LogDebug(string message);
        void LogError(string message);
    }
}
