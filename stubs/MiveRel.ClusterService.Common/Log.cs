// Stand-in for MiveRel.Utils.Log (the cluster service's logging, not in this repo): a plain console logger with the members the Swordfish plug-in calls.
using System;

namespace MiveRel.Utils.Log
{
    public interface ILogger
    {
        void Debug(string message, params object[] args);
        void Info(string message, params object[] args);
        void Warning(string message, params object[] args);
        void Error(string message, params object[] args);
    }

    public static class LogManager
    {
        private static readonly ILogger Logger = new ConsoleLogger();

        public static ILogger GetLogger() => Logger;

        private class ConsoleLogger : ILogger
        {
            public void Debug(string message, params object[] args) => Write("DEBUG", message, args);
            public void Info(string message, params object[] args) => Write("INFO", message, args);
            public void Warning(string message, params object[] args) => Write("WARN", message, args);
            public void Error(string message, params object[] args) => Write("ERROR", message, args);

            private static void Write(string level, string message, object[] args)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {(args.Length > 0 ? string.Format(message, args) : message)}");
            }
        }
    }
}
