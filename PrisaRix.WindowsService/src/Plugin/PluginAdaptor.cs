/*
 * Wraps one catalog entry for a plug-in install. The constructor copies the entry's display name,
 * version, local path and arguments into an InstallInfo. InitiateUpdate runs that file and parses
 * its standard output into an UpdateResult. OnError logs a failure and reports it to DAWS as a
 * skipped installation, with the error's name as the additional data.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DawsClient;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.WindowsService.Plugin
{
    public enum DUPluginError
    {
        ERR_DOWNLOADS
    }

    public class InstallInfo
    {
        public string applicationName;
        public string version;
        public string pluginPath;
        public string arguments;
    }

    public class InstallResult
    {
        public string status;
        public string version;
        public string appName;
        public string logPath;
    }

    public class UpdateResult
    {
        public bool shouldRestartSystem;
        public List<InstallResult> installResults = new List<InstallResult>();
    }

    /// <summary>
    /// Runs the plug-in a "plugin" catalog entry names. The plug-in prints one line
    /// "status|version|appName|logPath" per result; its exit code 3010 asks for a restart.
    /// </summary>
    public class PluginAdaptor
    {
        private static readonly log4net.ILog Log = Logging.GetWinServiceLogger();

        public bool downLoadFailed;
        public InstallInfo installInfo;

        public PluginAdaptor(UpdateInfo updateInfo)
        {
            installInfo = new InstallInfo
            {
                applicationName = updateInfo.DisplayName,
                version = updateInfo.Version,
                pluginPath = updateInfo.LocalPath,
                arguments = updateInfo.CommandLineArgs
            };
        }

        public void OnError(DUPluginError error, InstallInfo info)
        {
            Log.ErrorFormat("  PlugIn: {0} for plugin {1}", error, info.applicationName);
            MiscUtils.LogEventToDaws(new Event
            {
                EventType = EventType.InstallationSkipped,
                ItemName = info.applicationName,
                AdditionalData1 = error.ToString()
            }, true);
        }

        public UpdateResult InitiateUpdate(InstallInfo info, object context)
        {
            var result = new UpdateResult();
            // For arguments RETRY_AFTER_30M, name ToolPlugin.exe and version A09, the command line
            // is: --plugin RETRY_AFTER_30M "ToolPlugin.exe" A09. Only the name is quoted, so
            // arguments containing spaces reach the plug-in as several words.
            var startInfo = new ProcessStartInfo(info.pluginPath,
                $"--plugin {info.arguments} \"{info.applicationName}\" {info.version}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };

            // RedirectStandardOutput needs UseShellExecute false. Standard error is not
            // redirected.
            using (var process = Process.Start(startInfo))
            {
                string line;
                // ReadLine returns null only when the plug-in closes its output. Draining the
                // output before WaitForExit keeps a full pipe from blocking the plug-in.
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    var parts = line.Split('|');
                    // Lines with other than four fields are dropped without notice.
                    // "ok|A09|Tool|log.txt" is kept, while "done" or a field that itself contains
                    // '|' is not.
                    if (parts.Length == 4)
                        result.installResults.Add(new InstallResult
                        {
                            status = parts[0],
                            version = parts[1],
                            appName = parts[2],
                            logPath = parts[3]
                        });
                }
                process.WaitForExit();
                // Any exit code other than 3010, including a failure code, leaves
                // shouldRestartSystem false.
                result.shouldRestartSystem = process.ExitCode == 3010;
            }
            return result;
        }
    }
}
