/*
 * Hands out log4net loggers for the service and the tray app, each writing to its own name.log
 * under File.LogPath. Both public methods go through GetLogger, which adds a file appender only
 * when the logger has none yet.
 */
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace PrisaRix.Core
{
    public static class Logging
    {
        public static ILog GetWinServiceLogger()
        {
            return GetLogger("WindowsService");
        }

        public static ILog GetClientLogger()
        {
            return GetLogger("TrayApp");
        }

        /// <summary>
        /// Returns a logger that writes to its own file under File.LogPath; the appender is added once.
        /// </summary>
        private static ILog GetLogger(string name)
        {
            // Asking again for the same name returns the same logger object, so the lock and the
            // appender count are shared by every caller of that name, and repeated calls add no
            // second appender.
            var log = LogManager.GetLogger(typeof(Logging).Assembly, name);
            var logger = (Logger)log.Logger;
            lock (logger)
            {
                if (logger.Appenders.Count == 0)
                {
                    var layout = new PatternLayout("%date [%thread] %-5level %message%newline");
                    layout.ActivateOptions();
                    var appender = new FileAppender
                    {
                        File = Path.Combine(Constants.File.LogPath, name + ".log"),
                        Layout = layout,
                        LockingModel = new FileAppender.MinimalLock()
                    };
                    appender.ActivateOptions();
                    logger.AddAppender(appender);
                    logger.Repository.Configured = true;
                }
            }
            return log;
        }
    }
}
