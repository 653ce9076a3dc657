/*
 * Implements ILog by passing every call straight to a single NLog logger named "FileLogger", one
 * method pair per level: a plain message and a format with arguments. LogInfo, LogError,
 * LogWarning, LogTrace and LogDebug map to NLog's Info, Error, Warn, Trace and Debug. No state is
 * kept beyond that one logger, so instances need no setup or call order. Which files or other
 * targets receive the text, and which levels pass, is decided by the NLog configuration rules for
 * that logger name.
 */
using Common.Interfaces;
using NLog;

namespace Common.Loggers
{
    public class FileLogger : ILog
    {
        private Logger fileLogger;

        public FileLogger()
        {
            // LogManager hands back the logger for this name, so every instance shares the same
            // NLog configuration rules.
            fileLogger = LogManager.GetLogger("FileLogger");
        }

        public void LogInfo(string message)
        {
            fileLogger.Info(message);
        }

        /// <summary>
        /// Format and parts go to NLog unchanged, so placeholders are filled by NLog rather than
        /// here.
        /// </summary>
        public void LogInfo(string format, params object[] parts)
        {
            fileLogger.Info(format, parts);
        }

        public void LogError(string message)
        {
            fileLogger.Error(message);
        }

        public void LogError(string format, params object[] parts)
        {
            fileLogger.Error(format, parts);
        }

        public void LogWarning(string message)
        {
            fileLogger.Warn(message);
        }

        public void LogWarning(string format, params object[] parts)
        {
            fileLogger.Warn(format, parts);
        }

        public void LogTrace(string message)
        {
            fileLogger.Trace(message);
        }

        public void LogTrace(string format, params object[] parts)
        {
            fileLogger.Trace(format, parts);
        }

        public void LogDebug(string message)
        {
            fileLogger.Debug(message);
        }

        public void LogDebug(string format, params object[] parts)
        {
            fileLogger.Debug(format, parts);
        }
    }

}
