/*
 * Sets up NLog for the process and formats values for log messages. ConfigureLogger builds a file
 * target and a console target that share a timestamp-and-thread layout. It attaches a rule to each
 * through ConfigureFileRule and ConfigureConsoleRule and installs the configuration globally
 * through LogManager. It then prunes the log folder with CleanOldLogs and returns the new file's
 * path. GetLogLevelFromStr maps a configured level name to the LogLevel that ConfigureLogger
 * takes. CollectionToString and LogIEnumerableCollection render nulls, strings, sequences and
 * replication trees as text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.Data.ReplicationItem;
using Common.Tree;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace Common.Helpers
{
    public class LoggerHelper
    {

        private static Dictionary<string, LogLevel> logLevelsDict = new Dictionary<string, LogLevel>()
        {
            {"Debug", LogLevel.Debug},
            {"Error", LogLevel.Error},
            {"Fatal", LogLevel.Fatal},
            {"Info", LogLevel.Info},
            {"Off", LogLevel.Off},
            {"Trace", LogLevel.Trace},
            {"Warn", LogLevel.Warn}
        };

        public static LogLevel GetLogLevelFromStr(string logLevelStr)
        {
            // The lookup is exact and case-sensitive, so "warn" or any unknown name falls back to
            // Info, while a null name throws from ContainsKey.
            return logLevelsDict.ContainsKey(logLevelStr) ? logLevelsDict[logLevelStr] : LogLevel.Info;
        }

        public static string ConfigureLogger(string logDir, LogLevel logLevel, int logRotationSizeMb, int maxLogFilesCount)
        {
            var loggingConfiguration = new LoggingConfiguration();
            var fileTarget = new FileTarget();
            var consoleTarget = new ConsoleTarget();
            fileTarget.Layout = "${date:format=yyyy/MM/dd HH\\:mm\\:ss.fff} [${threadid}] ${message}";
            consoleTarget.Layout = "${date:format=yyyy/MM/dd HH\\:mm\\:ss.fff} [${threadid}] ${message}";
            // The size is given in megabytes and converted to bytes, so 10 becomes 10485760.
            fileTarget.ArchiveAboveSize = logRotationSizeMb * 1024 * 1024;
            fileTarget.ArchiveNumbering = ArchiveNumberingMode.Rolling;
            fileTarget.MaxArchiveFiles = maxLogFilesCount;

            var now = DateTime.Now;
            // The name is "log-", then eight digits of year, month and day, a dash, six digits of
            // hour, minute and second, then ".txt". A new file therefore starts on each call.
            string logName = $"{"log"}-{now.Year}{now.Month:D2}{now.Day:D2}-{now.Hour:D2}{now.Minute:D2}{now.Second:D2}{".txt"}";
            var logFilesPath = Path.Combine(logDir, "logs");
            if (!Directory.Exists(logFilesPath))
            {
                Directory.CreateDirectory(logFilesPath);
            }

            string logFile = Path.Combine(logFilesPath, logName);
            fileTarget.FileName = logFile;
            // Archives share the live file's name, and rolling numbering keeps at most
            // maxLogFilesCount of them.
            fileTarget.ArchiveFileName = logFile;

            loggingConfiguration.AddTarget("FileLogger", fileTarget);
            loggingConfiguration.AddTarget("ConsoleLogger", consoleTarget);
            var fileRule = ConfigureFileRule(logLevel, fileTarget);
            var consoleRule = ConfigureConsoleRule(logLevel, consoleTarget);
            loggingConfiguration.LoggingRules.Add(fileRule);
            loggingConfiguration.LoggingRules.Add(consoleRule);
            // Assigning the configuration replaces any earlier NLog setup for every logger in the
            // process.
            LogManager.Configuration = loggingConfiguration;

            // Pruning runs after the new configuration is installed.
            CleanOldLogs(logFilesPath, maxLogFilesCount);
            // The FileName layout was set from a plain string, so its text is the full path built
            // above.
            return ((SimpleLayout)(fileTarget.FileName)).Text;
        }

        public static string CollectionToString(object p)
        {
            if (p is null) return "Null";
            // Strings are checked before IEnumerable because a string is itself a sequence of
            // chars and would otherwise be listed character by character.
            if (p is string) return p.ToString();
            if (p is IEnumerable) return LogIEnumerableCollection(p);
            // Tree nodes print as name followed by the id in brackets.
            if (p is Tree<ReplicationItemDto>) return (p as Tree<ReplicationItemDto>).Print(element => $"{element.Name}[{element.ReplicationItemId}]");
            return p.ToString();
        }

        public static string LogIEnumerableCollection(object p)
        {
            StringBuilder sb = new StringBuilder();
            var counter = 0;
            foreach (var element in ((IEnumerable)p))
            {
                // Null elements are skipped without using an index, so {a, null, b} prints "[0] a"
                // and "[1] b", each followed by a space and a newline.
                if (element != null)
                {
                    sb.Append($"[{counter}] {element} {Environment.NewLine}");
                    counter++;
                }
            }
            return sb.ToString();
        }

        public static LoggingRule ConfigureFileRule(NLog.LogLevel logLevel, FileTarget fileTarget)
        {
            // The rule matches every logger name and lets through logLevel and everything above
            // it.
            var fileRule = new LoggingRule("*", logLevel, fileTarget);
            // Levels are compared by name, and for Warn and Error the lower levels are also
            // switched off explicitly on the rule.
            if (logLevel.Name == LogLevel.Warn.Name)
            {
                fileRule.DisableLoggingForLevel(LogLevel.Info);
            }

            if (logLevel.Name == LogLevel.Error.Name)
            {
                fileRule.DisableLoggingForLevel(LogLevel.Warn);
                fileRule.DisableLoggingForLevel(LogLevel.Info);
            }

            return fileRule;
        }

        public static LoggingRule ConfigureConsoleRule(NLog.LogLevel logLevel, ConsoleTarget consoleTarget)
        {
            var consoleRule = new LoggingRule("*", logLevel, consoleTarget);
            if (logLevel.Name == LogLevel.Warn.Name)
            {
                consoleRule.DisableLoggingForLevel(LogLevel.Info);
            }

            if (logLevel.Name == LogLevel.Error.Name)
            {
                consoleRule.DisableLoggingForLevel(LogLevel.Warn);
                consoleRule.DisableLoggingForLevel(LogLevel.Info);
            }

            return consoleRule;
        }

        private static void CleanOldLogs(string logsPath, int maxLogCount)
        {
            try
            {
                var logsFiles = Directory.GetFiles(logsPath);

                // The newest maxLogCount files by last write time are kept, so a count of 0 keeps
                // none.
                var logsCleanList = logsFiles.
                    Select((@file) => new FileInfo(file)).ToList().OrderByDescending(s => s.LastWriteTime).Take(maxLogCount).ToList();

                foreach (var logFile in logsFiles)
                {
                    // Every other file in the folder is deleted, whatever its name or extension.
                    if (!logsCleanList.Select((s) => s.FullName).Contains(logFile)) File.Delete(logFile);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
