// Stand-in for the PACE.Common logging library (not served by any package registry): the log
// calls the business layer makes, handed on to log4net.
using System;
using log4net;

namespace PACE.Common.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Exception,
        High,
        DEBUG = Debug,
        INFO = Info,
        WARN = Warn,
        ERROR = Error
    }

    public static class Logger
    {
        private static readonly ILog Log4 = LogManager.GetLogger(typeof(Logger));

        /// <summary>
        /// Callers pass whole messages as the format too; a message that is not a valid format
        /// is logged as it is.
        /// </summary>
        public static void Log(LogLevel level, string format, params object[] args)
        {
            string message = format;
            if (args != null && args.Length > 0)
            {
                try
                {
                    message = string.Format(format, args);
                }
                catch (FormatException)
                {
                }
            }

            Write(level, message, null);
        }

        public static void Log(LogLevel level, Exception exception, string message)
        {
            Write(level, message, exception);
        }

        private static void Write(LogLevel level, string message, Exception exception)
        {
            switch (level)
            {
                case LogLevel.Debug:
                    Log4.Debug(message, exception);
                    break;
                case LogLevel.Info:
                case LogLevel.High:
                    Log4.Info(message, exception);
                    break;
                case LogLevel.Warn:
                    Log4.Warn(message, exception);
                    break;
                default:
                    Log4.Error(message, exception);
                    break;
            }
        }
    }
}
