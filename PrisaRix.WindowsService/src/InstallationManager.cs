/*
 * Runs queued package installs on one background thread and installs BIOS packages on request,
 * vetting each downloaded file before launching its installer as a process. QueueForInstall adds a
 * job under the queue lock, and PingWorkingThread wakes WorkingThread, which drains the queue only
 * while the app state is Installing and hands each non-BIOS job to InstallUpdate, raising
 * InstallStarted and InstallCompleted around it. Both install paths reject a file that is missing,
 * fails the signature or hash check, or fails FileExistsAndIsValid, and record each outcome per
 * URL in State.Default through updateDnrListWithFailure or updateDnrListWithSuccess. Silent
 * installers run through RunAppFromService or RunAppFromServiceWithTimeout, interactive ones
 * through ImpersonationHelper. Queued jobs are only processed after Initialize has started the
 * thread, and Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torritix;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models.SystemUpdateInfo;
using PrisaRix.Core.Unmanaged;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService.Plugin;
using PrisaRix.Core.Constants;
using DawsClient;
using File = PrisaRix.Core.Constants.File;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// This class contains methods and properites that must be impersonated as the client.
    /// </summary>
    class InstallationManager : IDisposable, IInstallationManager
    {
        #region Class Attributes

        /// <summary>
        /// Thread for this class that will perform operations
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// Indicating if thread for this class is running
        /// </summary>
        private bool _threadIsRunning;

        /// <summary>
        /// To guard thread for class
        /// </summary>
        private readonly Queue<InstallJob> _pendingInstallations = new Queue<InstallJob>();

        /// <summary>
        /// Allows this thread to sleep until we need to process an event.
        /// </summary>
        private readonly AutoResetEvent _threadPing = new AutoResetEvent(false);

        /// <summary>
        /// Any operations running on this thread must be impersonated as the client.
        /// The client can be determined by either the WindowsIdentity or IApplicationEvent.SessionID
        /// </summary>
        private WindowsIdentity _clientIdentity;

        /// <summary>
        /// The device we are currently attempting to install
        /// </summary>
        private InstallJob _packageInstalling;

        /// <summary>
        /// Indicates if there is a device installation in progress.
        /// </summary>
        private bool _installationInProgress;

        /// <summary>
        /// One static log4net logger serves every method here, including the background thread and
        /// the timeout task.
        /// </summary>
        private static readonly log4net.ILog Log = Logging.GetWinServiceLogger();

        #endregion

        #region Class Properties

        /// <summary>
        /// Indicates if there is a device installation in progress.
        /// </summary>
        public bool InstallationInProgress
        {
            // Read without a lock. InvokeInstallStarted sets it; InvokeInstallCompleted,
            // InvokeInstallInterrupted and the end of InstallBIOS clear it.
            get { return _installationInProgress; }
        }

        /// <summary>
        /// Number of pending installations in the Queue.
        /// </summary>
        public int PendingEventsCount
        {
            get
            {
                // Takes the same lock as QueueForInstall and WorkingThread, so the count is never
                // read in the middle of an Enqueue or Dequeue.
                lock (_pendingInstallations)
                {
                    return _pendingInstallations.Count;
                }
            }
        }

        #endregion

        #region Install Events

        /// <summary>
        /// Raised synchronously by InvokeInstallStarted on the calling thread: from InstallBIOS,
        /// and from WorkingThread before each dequeued job.
        /// </summary>
        public event EventHandler<OnInstallEventArgs> InstallStarted;
        /// <summary>
        /// Raised only from WorkingThread, after each dequeued job, carrying the install result and
        /// exit code; InstallBIOS never raises it.
        /// </summary>
        public event EventHandler<OnInstallEventArgs> InstallCompleted;
        /// <summary>
        /// Raised only from Dispose, and only when a job is still marked in progress at shutdown.
        /// </summary>
        public event EventHandler<OnInstallEventArgs> InstallInterrupted;

        #endregion

        #region Initialize

        /// <summary>
        /// Initializes the Installation Manager.
        /// </summary>
        public void Initialize()
        {
            Log.Info("Initializing Installation Manager");

            //Close if it is already initailzied.
            Dispose();

            //Start the main thread to perform installations
            _thread = new Thread(WorkingThread);
            // Dispose above has already stopped and cleared any earlier thread before this one is
            // created. The new thread sets _threadIsRunning itself once it starts running.
            _thread.Start();
        }

        #endregion

        #region QueueForInstall

        /// <summary>
        /// Queues a device to be installed.
        /// </summary>
        /// <param name="updateInfo">Device to be installed</param>
        public void QueueForInstall(UpdateInfo updateInfo)
        {
            lock (_pendingInstallations)
            {
                // InstallJob equality is by PackageId, so Contains matches a job for the same
                // package even when it wraps a different UpdateInfo object. For example, queuing
                // package X twice leaves one entry and logs a warning.
                var job = new InstallJob(updateInfo);

                //Making sure we don't already have the device in the Queue
                if (_pendingInstallations.Contains(job))
                {
                    Log.WarnFormat("{0} already queued for installation!", job.UpdateInfo.PackageId);
                }
                else
                {
                    _pendingInstallations.Enqueue(job);
                }
            }

            // Runs outside the lock and on both branches. Nothing here wakes the worker;
            // PingWorkingThread is what makes WorkingThread drain the queue.
            State.Default.Save();
            
        }

        #endregion

        public void PingWorkingThread()
        {
            // With an AutoResetEvent, several Set calls made before WorkingThread waits collapse
            // into one wake-up. That is enough, because each wake-up drains the whole queue.
            _threadPing.Set();
        }

        /// <summary>
        /// Vets and runs one BIOS package directly, outside the queue. On success it records the
        /// URL, waits 10 seconds and requests a reboot. Every outcome is recorded by DownloadUrl,
        /// while InstallUpdate records by RemoteFilePath.
        /// </summary>
        public bool InstallBIOS(UpdateInfo updateInfo)
        {
            var retVal = true;
            // Stays -1 if an exception is thrown before the installer runs; the catch then treats
            // the attempt as a failure.
            int exitCode = -1;

            //Load path and log filename
            string updatePath = updateInfo.LocalPath;

            try
            {
                Log.InfoFormat("Attempting to install '{0}'", updateInfo.DisplayName);

                // Creates the list that both updateDnrList helpers iterate before any early return
                // below can call them.
                if (State.Default.SuccessfulDUPInstalls == null)
                {
                    State.Default.SuccessfulDUPInstalls = new FailedInstallList();
                    State.Default.SuccessfulDUPInstalls.FailedInstalls = new List<FailedInstallList.FailedInstall>();
                    State.Default.Save();
                }

                // The checks run in this order: existence, signature, hash, then
                // FileExistsAndIsValid. Each rejection records a failure and returns before
                // InstallStarted fires, so the in-progress flag is never set for a rejected file.
                if (!System.IO.File.Exists(updatePath))
                {
                    //Couldn't find the downloaded update file, so skip
                    try
                    {
                        // Reporting the skip is wrapped in its own try, so a failure to send the
                        // event does not stop the failure record or the false return.
                        var evt = new Event()
                        {
                            EventType = EventType.InstallationSkipped,
                            AdditionalData1 = updateInfo.PackageId,
                            ExitCode = ExitCodes.LocalFileDoesNotExist
                        };
                        MiscUtils.LogEventToDaws(evt, true);
                    }
                    catch (Exception e)
                    {
                        Log.Debug("Error logging InstallationSkipped event to DAWS: " + e.ToString());
                    }
                    
                    Log.ErrorFormat("File is missing: {0}", updatePath);
                    Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.DownloadUrl);
                    updateDnrListWithFailure(updateInfo.DownloadUrl);
                    return false;
                }

                // Sent with ExitCodes.CertificateCheckFailure. Unlike the missing-file branch,
                // this branch also deletes the local file, and an error from the delete is only
                // logged.
                if (!updateInfo.IsSignedByTorritix())
                {
                    //Driver Signed by someone other than Torritix
                    try
                    {
                        var evt = new Event()
                        {
                            EventType = EventType.InstallationSkipped,
                            AdditionalData1 = updateInfo.PackageId,
                            ExitCode = ExitCodes.CertificateCheckFailure
                        };
                        MiscUtils.LogEventToDaws(evt, true);
                    }
                    catch (Exception e)
                    {
                        Log.Debug("Error logging InstallationSkipped event to DAWS: " + e.ToString());
                    }
                    
                    Log.ErrorFormat("{0} is not a Torritix-signed executable.", updateInfo.DisplayName);
                    Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.DownloadUrl);
                    updateDnrListWithFailure(updateInfo.DownloadUrl);
                    try
                    {
                        Log.InfoFormat("Deleting {0} ", updateInfo.LocalPath);
                        System.IO.File.Delete(updateInfo.LocalPath);
                    }
                    catch (Exception ex)
                    {
                        Log.InfoFormat("Error Deleting {0} " + ex.Message, updateInfo.LocalPath);
                    }
                    
                    return false;
                }

                // Handled the same way as the signature check, except that the event carries
                // ExitCodes.HashMismatch.
                if (!updateInfo.MatchesExpectedHash())
                {
                    //Driver fails hash check
                    try
                    {
                        var evt = new Event()
                        {
                            EventType = EventType.InstallationSkipped,
                            AdditionalData1 = updateInfo.PackageId,
                            ExitCode = ExitCodes.HashMismatch
                        };
                        MiscUtils.LogEventToDaws(evt, true);
                    }
                    catch (Exception e)
                    {
                        Log.Debug("Error logging InstallationSkipped event to DAWS: " + e.ToString());
                    }
                   
                    Log.ErrorFormat("Hash of {0} doesn't match the one given by the server", updateInfo.DisplayName);
                    Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.DownloadUrl);
                    updateDnrListWithFailure(updateInfo.DownloadUrl);
                    try
                    {
                        Log.InfoFormat("Deleting {0} ", updateInfo.LocalPath);
                        System.IO.File.Delete(updateInfo.LocalPath);
                    }
                    catch (Exception ex)
                    {
                        Log.InfoFormat("Error Deleting {0} " + ex.Message, updateInfo.LocalPath);
                    }
                    
                    return false;
                }

                //Allowing Client full-privledges on extraction folder since extraction seems to fail with SYSTEM user
                var workingFolderPath = updateInfo.LocalDestinationDirectory;
                // Runs only when a client identity was set through ClientIdentity; otherwise the
                // working folder's permissions are left unchanged.
                if (_clientIdentity != null)
                {
                    FileUtils.SetNtfsPermissions(_clientIdentity.Name, workingFolderPath, FileSystemRights.FullControl,
                        AccessControlType.Allow);
                }

                // Runs after the permission change. Unlike the three checks above, it sends no
                // skip event, but it still deletes the file and records a failure.
                if (!FileUtils.FileExistsAndIsValid(updateInfo))
                {
                    try
                    {
                        Log.DebugFormat("Deleting {0}", updateInfo.LocalPath);
                        System.IO.File.Delete(updateInfo.LocalPath);
                    }
                    catch (Exception ex)
                    {
                        Log.InfoFormat("Error deleting {0}: {1}", updateInfo.LocalPath, ex.Message);
                    }

                    Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.DownloadUrl);
                    updateDnrListWithFailure(updateInfo.DownloadUrl);
                    return false;
                }


                // Sets _installationInProgress to true. The line after the try and catch clears it
                // again, whatever the result.
                InvokeInstallStarted(updateInfo);

                //
                //Check if an installation has already been attempted
                //
                var installsAttempted = RegistryHelper.GetSetting(ConfigKey.BiosInstallAttempts, 0);
                // When nothing is stored yet, A00 is used as the last revision and 0 as the
                // attempt count.
                var lastDupRev = RegistryHelper.GetSetting(ConfigKey.LastBiosRevInstalled, "A00");

                // Counts consecutive attempts at one version. If the stored revision is A05 and
                // this package is A05, a stored count of 2 becomes 3. Any other version restarts
                // the count at 1 and stores that version.
                if (lastDupRev == updateInfo.Version)
                {
                    installsAttempted++;
                    RegistryHelper.SaveSetting(ConfigKey.BiosInstallAttempts, installsAttempted);
                }
                else
                {
                    RegistryHelper.SaveSetting(ConfigKey.BiosInstallAttempts, 1);
                    RegistryHelper.SaveSetting(ConfigKey.LastBiosRevInstalled, updateInfo.Version);
                }


                //
                // Set bit that indicates we've attempted bios installation
                //
                RegistryHelper.SaveSetting(ConfigKey.BiosInstallAttempted, 1);


                //
                // Create DUP interactively as user
                //
                var filename = updateInfo.LocalPath;
                // The log name includes the version: version A05 gives BIOSInstall(A05).log under
                // File.LogPath. Only the silent branch passes this file to the installer.
                var logFilename = System.IO.Path.Combine(File.LogPath, $"BIOSInstall({updateInfo.Version}).log");

                // The BiosInstallAttempted value of 1 written above remains only if the run
                // succeeds; both failure paths below reset it to 0. A non-silent package runs
                // through ImpersonationHelper, while a silent one runs as a child process of the
                // service with a timeout.
                if (!updateInfo.SilentInstall)
                {
                    var quotedFilename = string.Empty;

                    //
                    // First write out quoted file name with full path
                    //
                    string manualInstallBatchFile = workingFolderPath + "\\" + File.ManualInstallBatchFileName;
                    // Overwrites (append is false) the manual install file in the working folder
                    // with a single ASCII line. That line is the installer path, wrapped in double
                    // quotes when it contains a space: C:\A B\x.exe is written as "C:\A B\x.exe".
                    var oStreamWriter = new StreamWriter(manualInstallBatchFile, false, Encoding.ASCII);
                    try
                    {
                        quotedFilename = (filename.Contains(" ") ? "\"" + filename + "\"" : filename);
                        oStreamWriter.WriteLine(quotedFilename);
                        oStreamWriter.Close();
                    }
                    finally
                    {
                        // Disposes the writer even if WriteLine throws; after the Close call
                        // above, this has no further effect.
                        oStreamWriter?.Dispose();
                    }

                    // CommandLineArgs are passed through unchanged here; the silent branch below
                    // builds its own arguments instead.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = filename,
                        Arguments = updateInfo.CommandLineArgs,
                        WorkingDirectory = workingFolderPath
                    };

                    // If InstallInteractively returns false, exitCode is forced to 1, which the
                    // check after the branches treats as a failed install.
                    Log.InfoFormat("Interactively executing '{0} {1}' in working folder '{2}'", 
                        startInfo.FileName, startInfo.Arguments, startInfo.WorkingDirectory);

                    //
                    // Try and wait for exit code
                    //
                    if (!ImpersonationHelper.InstallInteractively(startInfo, out exitCode))
                        exitCode = 1;
                }
                else
                {
                    // Set up commandline args to create logfile
                    var args = "/s /r /l=\"" + logFilename + "\"";
                    // The default is /s /r plus the log switch. Nonempty CommandLineArgs replace
                    // /s /r, but the /l switch is still appended: arguments /q become /q
                    // /l="...\BIOSInstall(A05).log".
                    if (updateInfo.CommandLineArgs != "") args = updateInfo.CommandLineArgs + " /l=\"" + logFilename + "\"";

                    var startInfo = new ProcessStartInfo
                    {
                        FileName = filename,
                        Arguments = args,
                        WorkingDirectory = workingFolderPath
                    };

                    Log.InfoFormat("Executing '{0} {1}' in working folder '{2}'",
                        startInfo.FileName, startInfo.Arguments, startInfo.WorkingDirectory);

                    // Waits at most 180 seconds. On timeout the process is killed through the
                    // cancellation token and exitCode becomes -1, which fails the check below. The
                    // returned bool is not used; only exitCode decides.
                    RunAppFromServiceWithTimeout(startInfo, 180, out exitCode);

                    //
                    // BIOS exit code 0 is success, 6 is success need reboot (older DUP)
                    //
                }

                Log.InfoFormat("BIOS Installer returned exit code: {0}", exitCode);

            // Only 0 and 6 count as success. Any other code fails and resets BiosInstallAttempted,
            // including -1 from a timeout and 1 from a failed interactive launch.
            if (exitCode != 6 && exitCode != 0)
                {

                    
                Log.InfoFormat("Installation failed for BIOS: {0} with exit code: {1}", updatePath, exitCode);
                    retVal = false;
                    RegistryHelper.SaveSetting(ConfigKey.BiosInstallAttempted, 0);
                }
               
            }
            catch (Exception ex)
            {
                // Any exception from the batch file write, the registry calls or the process start
                // is treated as a failed install, with the same flag reset.
                Log.ErrorFormat("BIOS Installation failed {0} {1}", ex.Message, ex.StackTrace);
                retVal = false;
                RegistryHelper.SaveSetting(ConfigKey.BiosInstallAttempted, 0);
            }

            //The BIOS installation is over, whatever its result
            _installationInProgress = false;

            // Reached only by attempts that passed every check or threw, because rejections
            // returned earlier with their own failure record. Success records the URL through
            // updateDnrListWithSuccess before the 10 second pause and the reboot request, so the
            // record is saved first. Failure adds one to the URL's attempt count.
            if (retVal)
            {
                //log install so we won't try again.
                Log.InfoFormat("Saving installed BIOS upgrade to settings: {0}", updateInfo.DownloadUrl);
                updateDnrListWithSuccess(updateInfo.DownloadUrl);
                Thread.Sleep(10000);
                Win32Helper.RebootMachine();
            }
            else
            {
                Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.DownloadUrl);
                updateDnrListWithFailure(updateInfo.DownloadUrl);
            }
            return retVal;
        }

        /// <summary>
        /// Installs one non-BIOS package and returns true when the package was applied: exit code
        /// 0, 2 or 6, or a plugin whose results all report success. exitCode holds the installer's
        /// code, or -1 when nothing ran. For plugins it stays -1 unless a retry status sets it to
        /// 30, 60 or 120. Non-plugin installs are wrapped in a system restore point, which is ended
        /// on success and cancelled otherwise.
        /// </summary>
        public bool InstallUpdate(UpdateInfo updateInfo, out int exitCode)
        {
            //Setup variables
            long restorePointSequence = 0;
            bool locallyApplied = false;
            //Set restore point name
            string restorePointName = $"PrisaRix: {updateInfo.DisplayName}";

            exitCode = -1;

            #region Wrappers for plugin package installs

            try
            {
                // The battery check runs first for every package, plugins included. At a value
                // below 10 it returns false with exitCode still -1; the second BatteryLifePercent
                // call only feeds the log message.
                if (Win32Helper.BatteryLifePercent() < 10)
                {
                    Log.WarnFormat("Not installing update {0} because battery charge is {1}.", 
                        updateInfo.DisplayName, Win32Helper.BatteryLifePercent());
                    return false;
                }

                //Check if this update is a plugin update... if so, handle it alone
                if (updateInfo.ComponentType.ToLower() == "plugin")
                {
                   

                    // ComponentType is compared to plugin ignoring case. Such packages skip the
                    // file, signature and hash checks and the restore point, and are driven
                    // entirely by their PluginAdaptor. If PlugInAdapter holds another type, the
                    // cast throws and the outer catch logs it.
                    var plugInAdapter = (PluginAdaptor)updateInfo.PlugInAdapter;

                    // check to see if downloads failed
                    if (plugInAdapter.downLoadFailed)
                    {
                        Log.DebugFormat("  PlugIn: Download file error - calling OnError for plugin {0}",
                                                             plugInAdapter.installInfo.applicationName);
                        // A failed download is reported to the plugin as ERR_DOWNLOADS, and no
                        // update is attempted.
                        plugInAdapter.OnError(DUPluginError.ERR_DOWNLOADS, plugInAdapter.installInfo);
                        return false;
                    }
                    
                    //OK - downloads should be present -  Go get 'em Tiger
                    Log.DebugFormat("  PlugIn: Calling InitiateUpdate for plugin {0}", plugInAdapter.installInfo.applicationName);
                    // InitiateUpdate receives the adaptor's own installInfo, with null as the
                    // second argument.
                    UpdateResult plugInUpdateResult = plugInAdapter.InitiateUpdate(plugInAdapter.installInfo, null);

                    //Did they say we should reboot?
                    if (plugInUpdateResult.shouldRestartSystem)
                    {
                        Log.DebugFormat("  PlugIn: Plugin update {0} returned reboot required",
                                                             plugInAdapter.installInfo.applicationName);
                        // PendingReboot is set before the results are examined, so it stays set
                        // even if a result below fails.
                        updateInfo.Status = UpdateStatus.PendingReboot;
                    }

                    bool foundError = false;
                    //Search through the install results for any messages which are not "success"
                    foreach (InstallResult currentResult in plugInUpdateResult.installResults)
                    {
                        // Any status other than success (ignoring case) fails the whole plugin
                        // update. The retry statuses map exitCode to 30, 60 or 120. When several
                        // results fail, the last matching result wins, and other failing statuses
                        // leave exitCode unchanged.
                        if (currentResult.status.ToLower() != "success")
                        {
                            foundError = true;

                            if (currentResult.status.ToUpper() == "RETRY_AFTER_30M")
                                exitCode = 30;

                            else if (currentResult.status.ToUpper() == "RETRY_AFTER_60M")
                                exitCode = 60;

                            else if (currentResult.status.ToUpper() == "RETRY_AFTER_120M")
                                exitCode = 120;
                        }
                        else
                        {
                            // Only successful results are sent as InstallationCompleted events,
                            // each with a new tracking GUID. The ExitCode sent is whatever
                            // exitCode holds at that point: -1, unless an earlier result already
                            // set a retry code.
                            MiscUtils.LogEventToDaws(new Event {
                                EventType = EventType.InstallationCompleted,
                                Url = updateInfo.DownloadUrl,
                                Filename = updateInfo.LocalPath,
                                ExitCode = exitCode,
                                FileSize = FileUtils.SafeNullableFileSize(updateInfo.LocalPath),
                                FileVersion = currentResult.version,
                                ItemName = currentResult.appName,
                                AdditionalData1 = currentResult.status,
                                EventTrackingCode = Guid.NewGuid().ToString()
                            }, true);
                        }
                        
                        Log.DebugFormat("  PlugIn: Plugin update {0} : version {1} returned install status {2}.  Logfiles: {3}",
                            currentResult.appName, currentResult.version, currentResult.status, currentResult.logPath);
                    }

                    // Runs after the loop, so every result has already been logged, and every
                    // successful one reported, before failure is returned.
                    if (foundError)
                    {
                        //Found an error, which is not "success"
                        Log.DebugFormat("  PlugIn: Plugin update {0} install FAILED", plugInAdapter.installInfo.applicationName);
                        return false;
                    }

                    Log.DebugFormat("  PlugIn: Plugin update {0} installed successfully",
                        plugInAdapter.installInfo.applicationName);
                    return true;

                }

                #endregion

                //Load path and log filename
                string updatePath = updateInfo.LocalPath;

                Log.InfoFormat("Attempting to install '{0}'", updateInfo.DisplayName);

                // The same checks as in InstallBIOS follow, but failures are recorded by
                // RemoteFilePath rather than DownloadUrl. A missing file sends no skip event here.
                if (!System.IO.File.Exists(updatePath))
                {
                    //Couldn't find the downloaded update file, so skip
                    Log.ErrorFormat("File is missing: {0}", updatePath);
                    Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.RemoteFilePath);
                    updateDnrListWithFailure(updateInfo.RemoteFilePath);
                    return false;
                }

                if (!updateInfo.IsSignedByTorritix())
                {
                    //Update signed by someone other than Torritix
                    try
                    {
                        var evt = new Event()
                        {
                            EventType = EventType.InstallationSkipped,
                            AdditionalData1 = updateInfo.PackageId,
                            ExitCode = ExitCodes.CertificateCheckFailure
                        };
                        MiscUtils.LogEventToDaws(evt, true);
                    }
                    catch (Exception e)
                    {
                        Log.Debug("Error logging InstallationSkipped event to DAWS: " + e.ToString());
                    }

                    Log.ErrorFormat("{0} is not a Torritix-signed executable.", updateInfo.DisplayName);
                    Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.RemoteFilePath);
                    updateDnrListWithFailure(updateInfo.RemoteFilePath);
                    try
                    {
                        Log.InfoFormat("Deleting {0} ", updateInfo.LocalPath);
                        System.IO.File.Delete(updateInfo.LocalPath);
                    }
                    catch (Exception ex)
                    {
                        Log.InfoFormat("Error Deleting {0} " + ex.Message, updateInfo.LocalPath);
                    }

                    return false;
                }

                // Same handling as the signature check, reported with ExitCodes.HashMismatch,
                // after which the local file is deleted.
                if (!updateInfo.MatchesExpectedHash())
                {
                    //Update fails hash check
                    try
                    {
                        var evt = new Event()
                        {
                            EventType = EventType.InstallationSkipped,
                            AdditionalData1 = updateInfo.PackageId,
                            ExitCode = ExitCodes.HashMismatch
                        };
                        MiscUtils.LogEventToDaws(evt, true);
                    }
                    catch (Exception e)
                    {
                        Log.Debug("Error logging InstallationSkipped event to DAWS: " + e.ToString());
                    }

                    Log.ErrorFormat("Hash of {0} doesn't match the one given by the server", updateInfo.DisplayName);
                    Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.RemoteFilePath);
                    updateDnrListWithFailure(updateInfo.RemoteFilePath);
                    try
                    {
                        Log.InfoFormat("Deleting {0} ", updateInfo.LocalPath);
                        System.IO.File.Delete(updateInfo.LocalPath);
                    }
                    catch (Exception ex)
                    {
                        Log.InfoFormat("Error Deleting {0} " + ex.Message, updateInfo.LocalPath);
                    }

                    return false;
                }

                // The last check before the restore point. Because it returns here, a rejected
                // file never opens a restore point.
                if (!FileUtils.FileExistsAndIsValid(updateInfo))
                {
                    try
                    {
                        Log.DebugFormat("Deleting {0}", updateInfo.LocalPath);
                        System.IO.File.Delete(updateInfo.LocalPath);
                    }
                    catch (Exception ex)
                    {
                        Log.InfoFormat("Error deleting {0}: {1}", updateInfo.LocalPath, ex.Message);
                    }
                    Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.RemoteFilePath);
                    updateDnrListWithFailure(updateInfo.RemoteFilePath);
                    return false;
                }

                //
                // Set a restore point in case we botch the install
                //
                try
                {
                    Log.InfoFormat("Starting restore point '{0}'", restorePointName);
                    // A restore point is started only after every check has passed. If this call
                    // throws, the error is only logged and restorePointSequence stays 0, so the
                    // finally block neither ends nor cancels anything.
                    restorePointSequence = SystemRestore.StartRestorePoint(restorePointName);
                    Log.InfoFormat("Restore Point Sequence Number: '{0}'", restorePointSequence);
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Failed to create restore point '{0}': {1}", restorePointName, ex);
                }


                //Allowing Client full-privledges on extraction folder since extraction seems to fail with SYSTEM user
                var workingFolderPath = updateInfo.LocalDestinationDirectory;
                // Same permission grant as in InstallBIOS, and likewise applied only when
                // ClientIdentity was set.
                if (_clientIdentity != null)
                {
                    FileUtils.SetNtfsPermissions(_clientIdentity.Name, workingFolderPath, FileSystemRights.FullControl,
                        AccessControlType.Allow);
                }
                

                //Attempt to install the update

                if (!updateInfo.SilentInstall)
                {
                    var quotedFilename = string.Empty;

                    //
                    // First write out quoted file name with full path
                    //
                    string manualInstallBatchFile = workingFolderPath + "\\" + File.ManualInstallBatchFileName;
                    // Writes the same quoted one-line file as in InstallBIOS, using updatePath.
                    var oStreamWriter = new StreamWriter(manualInstallBatchFile, false, Encoding.ASCII);
                    try
                    {
                        quotedFilename = (updatePath.Contains(" ") ? "\"" + updatePath + "\"" : updatePath);
                        oStreamWriter.WriteLine(quotedFilename);
                        oStreamWriter.Close();
                    }
                    finally
                    {
                        oStreamWriter?.Dispose();
                    }

                    // Unlike InstallBIOS, the interactive path passes no arguments to the
                    // installer.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = updatePath,
                        Arguments = string.Empty,
                        WorkingDirectory = workingFolderPath
                    };

                    // A false result from InstallInteractively forces exitCode to 1, which lands
                    // in the generic failure case of the switch below.
                    Log.InfoFormat("Interactively executing '{0} {1}' in working folder '{2}'",
                        startInfo.FileName, startInfo.Arguments, startInfo.WorkingDirectory);

                    //
                    // Try and wait for exit code
                    //
                    if (!ImpersonationHelper.InstallInteractively(startInfo, out exitCode))
                        exitCode = 1;
                }
                else //silent install
                {
                    // The log name is the package id in parentheses: package 123 gives (123).log
                    // under File.LogPath.
                    var logFilename = System.IO.Path.Combine(File.LogPath, $"({updateInfo.PackageId}).log");

                    // Set up commandline args to create logfile
                    var args = "/S /l=\"" + logFilename + "\"";
                    // Nonempty CommandLineArgs replace the default /S and log switch entirely, so
                    // no log file argument is added. InstallBIOS, by contrast, still appends its
                    // /l switch.
                    if (updateInfo.CommandLineArgs != "")
                        args = updateInfo.CommandLineArgs;

                    var startInfo = new ProcessStartInfo
                    {
                        FileName = updatePath,
                        Arguments = args,
                        WorkingDirectory = workingFolderPath
                    };

                    Log.InfoFormat("Executing '{0} {1}' in working folder '{2}'",
                        startInfo.FileName, startInfo.Arguments, startInfo.WorkingDirectory);

                    // Waits for the installer with no timeout. The returned bool is ignored;
                    // exitCode alone drives the switch.
                    RunAppFromService(startInfo, true, out exitCode);
                }

                Log.InfoFormat("{0} installer returned exit code {1}.", updateInfo.PackageId, exitCode);

                // Every case of the switch below calls an updateDnrList helper, and both helpers
                // iterate this list.
                if (State.Default.SuccessfulDUPInstalls == null)
                {
                    State.Default.SuccessfulDUPInstalls = new FailedInstallList();
                    State.Default.SuccessfulDUPInstalls.FailedInstalls = new List<FailedInstallList.FailedInstall>();
                    State.Default.Save();
                }

                // Codes 0, 2 and 6 count as applied and are recorded as successes. Codes 1, 3, 4
                // and 5, and any other code including -1, are recorded as failures. Code 0 sets
                // PendingReboot only when the package reports RebootRequired, while 2 always sets
                // it.
                switch (exitCode)
                {
                    case 0:
                        if (updateInfo.RebootRequired)
                            updateInfo.Status = UpdateStatus.PendingReboot;
                        locallyApplied = true;
                        Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.RemoteFilePath);
                        updateDnrListWithSuccess(updateInfo.RemoteFilePath);
                        break;
                    case 1:
                        Log.InfoFormat("{0} installation failed with generic 'unsuccessful' error code.", updateInfo.PackageId);
                        Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.RemoteFilePath);
                        updateDnrListWithFailure(updateInfo.RemoteFilePath);
                        break;
                    case 2:
                        updateInfo.Status = UpdateStatus.PendingReboot;
                        locallyApplied = true;
                        Log.InfoFormat("{0} Requires Reboot.", updateInfo.PackageId);
                        Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.RemoteFilePath);
                        updateDnrListWithSuccess(updateInfo.RemoteFilePath);
                        break;
                    case 3:
                        Log.InfoFormat("{0} installation failed due to a Soft Dependency Error.", updateInfo.PackageId);
                        Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.RemoteFilePath);
                        updateDnrListWithFailure(updateInfo.RemoteFilePath);
                        break;
                    case 4:
                        Log.InfoFormat("{0} installation failed due to a Hard Dependency Error.", updateInfo.PackageId);
                        Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.RemoteFilePath);
                        updateDnrListWithFailure(updateInfo.RemoteFilePath);
                        break;
                    case 5:
                        Log.InfoFormat("{0} installation failed due to a Hard Qualification Error.", updateInfo.PackageId);
                        Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.RemoteFilePath);
                        updateDnrListWithFailure(updateInfo.RemoteFilePath);
                        break;
                    case 6:
                        Log.InfoFormat("{0} installation succeeded and the system is now being rebooted (this shouldn't happen).", updateInfo.PackageId);
                        locallyApplied = true;
                        Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.RemoteFilePath);
                        updateDnrListWithSuccess(updateInfo.RemoteFilePath);
                        break;
                    default:
                        Log.InfoFormat("Saving DUP to DNR list: {0}", updateInfo.RemoteFilePath);
                        updateDnrListWithFailure(updateInfo.RemoteFilePath);
                        break;
                }

                Log.Info("Installation completed.");
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Installation failed {0} {1}", ex.Message, ex.StackTrace);
            }
            finally
            {
                // Runs only if a restore point was opened. It is ended when the install was
                // applied, and cancelled after a failing exit code or an exception thrown once it
                // was open.
                if (restorePointSequence > 0)
                {
                    if (locallyApplied)
                    {
                        Log.InfoFormat("Ending restore point '{0}'", restorePointName);
                        var endSuccess = SystemRestore.EndRestorePoint(restorePointSequence);
                        if (!endSuccess)
                            Log.ErrorFormat("Failed to end restore point '{0}'", restorePointName);
                    }
                    else
                    {
                        Log.InfoFormat("Canceling restore point '{0}'", restorePointName);
                        var endSuccess = SystemRestore.CancelRestorePoint(restorePointSequence);
                        if (!endSuccess)
                            Log.ErrorFormat("Failed to cancel restore point '{0}'", restorePointName);
                    }
                }

            }

            // False for every rejection and failure code; plugin packages have already returned
            // from inside the try.
            return locallyApplied;
        }

        #region Disposable

        /// <summary>
        /// Returns at once when no thread was ever started. Otherwise it clears _threadIsRunning
        /// and sets the event so WaitOne returns and the loop exits. The thread gets 10 seconds to
        /// finish before Thread.Abort is called.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("InstallationManager.Dispose()");

            //Check if the thread was never initialized.
            if (null == _thread)
                return;

            //Kill the thread
            _threadIsRunning = false;
            _threadPing.Set();

            if (!_thread.Join(TimeSpan.FromSeconds(10)))
                _thread.Abort();

            _thread = null;

            // A job still marked in progress triggers InstallInterrupted, which also clears the
            // flag.
            if (_installationInProgress)
            {
                InvokeInstallInterrupted(_packageInstalling.UpdateInfo);
                Log.InfoFormat("Installation Interrupted by service shutdown for '{0}'", _packageInstalling.UpdateInfo.DisplayName);
            }
        }

        /// <summary>
        /// Sets the identity of the client.
        /// Passing in an impersonation token or guest identity will cause most
        /// operations to fail.
        /// </summary>
        public WindowsIdentity ClientIdentity
        {
            // Write-only. Both install paths read it to grant that account FullControl on the
            // working folder; it stays null unless set.
            set { _clientIdentity = value; }
        }

        #endregion


        #region RunAppFromService

        /// <summary>
        /// Runs a process from the windows service
        /// </summary>
        public bool RunAppFromService(ProcessStartInfo startInfo, bool waitForExit, out int exitCode)
        {

            // UseShellExecute must be false for the output redirection below; Process.Start throws
            // otherwise.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            using (var myProcess = Process.Start(startInfo))
            {
                //Read the redirected output so a chatty installer can't fill the pipe and block
                myProcess.BeginOutputReadLine();
                myProcess.BeginErrorReadLine();

                if (waitForExit)
                {
                    myProcess.WaitForExit();
                    exitCode = myProcess.ExitCode;
                }
                else
                {
                    // Without waiting, exitCode is reported as 0 as soon as the process starts, so
                    // the method returns true.
                    exitCode = 0;
                }

                // Only exit codes 0 and 3010 count as success.
                return exitCode == 0 || exitCode == 3010;
            }
        }

        #endregion

        /// <summary>
        /// timeOut is given in seconds and converted to milliseconds, so 180 becomes 180000. If
        /// runProcess has not finished by then, cancelling the source fires the kill registered in
        /// runProcess, and exitCode is set to -1.
        /// </summary>
        public bool RunAppFromServiceWithTimeout(ProcessStartInfo startInfo, int timeOut, out int exitCode)
        {

            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            var source = new CancellationTokenSource();
            var token = source.Token;
            timeOut = timeOut * 1000;
            // If runProcess throws, for example because the file cannot be started, the Wait below
            // rethrows the error wrapped in an AggregateException to the caller.
            var itemTask = Task.Factory.StartNew(() => runProcess(startInfo, token), token);

            // Must wrap your task or the timeout value will bubble up as an exception if the task times out.
            if (!itemTask.Wait(timeOut, token))
            {
                //Kill the installer that outran the timeout
                source.Cancel();
                exitCode = -1;
                return false;
            }

            // Read only after Wait has returned true, so the task is already complete and this
            // does not block.
            exitCode = itemTask.Result;
            return exitCode == 0 || exitCode == 3010;
        }

        private int runProcess(ProcessStartInfo startInfo, CancellationToken token)
        {
            // The registration kills the process only while it is still running. Disposing the
            // registration when the using block ends stops a later Cancel from touching the
            // disposed Process.
            using (var myProcess = Process.Start(startInfo))
            using (token.Register(() => { if (!myProcess.HasExited) myProcess.Kill(); }))
            {
                //Read the redirected output so a chatty installer can't fill the pipe and block
                myProcess.BeginOutputReadLine();
                myProcess.BeginErrorReadLine();

                //Let task wait for timeout
                //Then successful launch is exit code
                myProcess.WaitForExit();
                return myProcess.ExitCode;
            }
        }

        #region Events

        #region InstallStarted

        /// <summary>
        /// Raises InstallStarted synchronously, then sets the flag. If a handler throws, the flag
        /// stays unset and the exception propagates to the caller.
        /// </summary>
        private void InvokeInstallStarted(UpdateInfo updateInfo)
        {
            var handler = InstallStarted;

            if (handler != null)
            {
                handler(this, new OnInstallEventArgs(updateInfo, false));
            }

            _installationInProgress = true;
        }

        #endregion

        #region InstallCompleted

        /// <summary>
        /// Passes on the install result and exit code; a BIOS job skipped in WorkingThread arrives
        /// as installed with -1.
        /// </summary>
        private void InvokeInstallCompleted(UpdateInfo updateInfo, bool isInstalled, int exitCode)
        {
            var handler = InstallCompleted;

            if (handler != null)
            {
                handler(this, new OnInstallEventArgs(updateInfo, isInstalled, exitCode));
            }

            _installationInProgress = false;
        }

        #endregion

        #region InstallInterrupted

        /// <summary>
        /// Reports the job with the installed flag false, then clears the in-progress flag.
        /// </summary>
        private void InvokeInstallInterrupted(UpdateInfo updateInfo)
        {
            var handler = InstallInterrupted;

            if (handler != null)
            {
                handler(this, new OnInstallEventArgs(updateInfo, false));
            }

            _installationInProgress = false;
        }

        #endregion

        #endregion

        #region Working Thread

        /// <summary>
        /// Adds one to NumAttempts on every entry whose FileName equals filename, or adds a new
        /// entry at 1 when none matches; a URL that fails twice ends at 2. It shares the list with
        /// updateDnrListWithSuccess, then saves State and writes 0 to SystemRestarted.
        /// </summary>
        private void updateDnrListWithFailure(string filename)
        {
            bool updatedList = false;

            foreach (var fail in State.Default.SuccessfulDUPInstalls.FailedInstalls)
            {
                if (fail.FileName == filename)
                {
                    fail.NumAttempts++;
                    updatedList = true;
                }
            }

            if (!updatedList)
            {
                var newFail = new FailedInstallList.FailedInstall();
                newFail.FileName = filename;
                newFail.NumAttempts = 1;

                State.Default.SuccessfulDUPInstalls.FailedInstalls.Add(newFail);
            }

            State.Default.Save();

            RegistryHelper.SaveSetting(ConfigKey.SystemRestarted, 0);
        }

        /// <summary>
        /// Sets NumAttempts to 3 on every matching entry, or adds a new entry at 3, overwriting any
        /// failure count: an entry at 1 becomes 3. Then it saves State and writes 0 to
        /// SystemRestarted, as the failure helper does.
        /// </summary>
        private void updateDnrListWithSuccess(string filename)
        {
            bool updatedList = false;

            foreach (var success in State.Default.SuccessfulDUPInstalls.FailedInstalls)
            {
                if (success.FileName == filename)
                {
                    success.NumAttempts = 3;
                    updatedList = true;
                }

            }

            if (!updatedList)
            {
                var newSuccess = new FailedInstallList.FailedInstall();
                newSuccess.FileName = filename;
                newSuccess.NumAttempts = 3;

                State.Default.SuccessfulDUPInstalls.FailedInstalls.Add(newSuccess);
            }

            State.Default.Save();

            RegistryHelper.SaveSetting(ConfigKey.SystemRestarted, 0);
        }


        /// <summary>
        /// Runs this thread and waits to receive signals to install a device.
        /// </summary>
        private void WorkingThread()
        {
            // _threadIsRunning is checked again only after each wake-up. Dispose sets it false and
            // then signals the event, so WaitOne returns and the loop ends.
            _threadIsRunning = true;

            while (_threadIsRunning)
            {
                //Sleep while we have nothing to do.
                _threadPing.WaitOne();
                // A wake-up outside AppState.Installing is consumed without touching the queue.
                // Jobs then stay queued until a later ping arrives while the state is Installing.
                if (Controller.Instance.AppStateData.AppState == AppState.Installing)
                {
                    //Loop while we have pending devices to install.
                    while (true)
                    {
                        lock (_pendingInstallations)
                        {
                            if (_pendingInstallations.Count > 0)
                            {
                                //Retrieve the next device to install
                                Log.DebugFormat("{0} downloaded drivers are pending for installation", _pendingInstallations.Count);
                                // Only the dequeue holds the lock. The install runs outside it, so
                                // QueueForInstall and PendingEventsCount are not blocked during a
                                // long installer.
                                _packageInstalling = _pendingInstallations.Dequeue();
                            }
                            else
                            {
                                //Nothing left to install, go back to _threadPing.WaitOne()
                                break;
                            }
                        }

                        if (null != _packageInstalling)
                        {
                            try
                            {
                                //Install
                                int exitCode = -1;
                                bool installResult = false;

                                InvokeInstallStarted(_packageInstalling.UpdateInfo);

                                // BIOS jobs are not run here. They are reported as installed with
                                // exitCode -1, and no installer runs.
                                if (_packageInstalling.UpdateInfo.ComponentType.ToUpper() == "BIOS")
                                {
                                    Log.Info("Skipping BIOS installation.  Tray app may install BIOS after receiving 'updatescomplete' state");
                                    installResult = true;
                                }
                                else
                                {
                                    installResult = InstallUpdate(_packageInstalling.UpdateInfo, out exitCode);
                                }
                               

                                // Completion is raised whatever the result. _packageInstalling is
                                // cleared only on success, so after a failure it still names the
                                // failed job until the next dequeue.
                                InvokeInstallCompleted(_packageInstalling.UpdateInfo, installResult, exitCode);

                                //Remove the device from being installed
                                if (installResult)
                                    _packageInstalling = null;

                            }
                            catch (Exception ex)
                            {
                                // If an InstallStarted or InstallCompleted handler throws, the
                                // exception ends up here, logged as fatal. When InstallStarted's
                                // handler throws, neither the install nor InstallCompleted happens
                                // for that job, and the loop moves on to the next one.
                                Log.Fatal("Exception", ex);
                            }
                        }
                        
                    }
                }    
            }
        }

        #endregion
        #region Plumbing

        /// <summary>
        /// The private constructor means the only instance is the one held in Inner's static
        /// readonly field and handed out through Instance.
        /// </summary>
        private InstallationManager() { }

        public static IInstallationManager Instance
        {
            get { return Inner.Instance; }
        }

        private class Inner
        {
            // ReSharper disable once InconsistentNaming
            internal static readonly InstallationManager Instance = new InstallationManager();
        }
        #endregion

        /// <summary>
        /// Holds one UpdateInfo for the queue. The private setter keeps a job's package fixed after
        /// construction, so its hash code does not change while it sits in the queue.
        /// </summary>
        public class InstallJob
        {
            public InstallJob(UpdateInfo updateInfo)
            {
                UpdateInfo = updateInfo;
            }
            public UpdateInfo UpdateInfo { get; private set; }

            //Jobs for the same package are equal, so the queue can tell a package is already in it
            public override bool Equals(object obj)
            {
                // When obj is null or not an InstallJob, the left side is null, which differs from
                // any non-null PackageId, so Equals returns false.
                return (obj as InstallJob)?.UpdateInfo.PackageId == UpdateInfo.PackageId;
            }

            public override int GetHashCode()
            {
                // Hashes the same PackageId that Equals compares, so jobs that are equal always
                // share a hash code.
                return UpdateInfo.PackageId.GetHashCode();
            }
        }
    }
}
