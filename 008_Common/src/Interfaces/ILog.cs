/*
 * Logging contract with five levels, trace through warning; each level has a plain message
 * overload and a format overload taking params parts.
 */
namespace Common.Interfaces
{
    public interface ILog
    {
        void LogTrace(string message);

        void LogTrace(string format, params object[] parts);

        void LogDebug(string message);

        void LogDebug(string format, params object[] parts);

        void LogInfo(string message);

        void LogInfo(string format, params object[] parts);

        void LogError(string message);

        void LogError(string format, params object[] parts);

        void LogWarning(string message);

        void LogWarning(string format, params object[] parts);
    }
}
