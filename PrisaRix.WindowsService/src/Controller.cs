/*
 * Runs the service side of the tray protocol as one shared instance that takes calls from several
 * threads. A poll reads the catalog into _updates, keyed by package id; download and install
 * requests look packages up there by the ids the tray sends back, so they depend on a poll whose
 * results still hold those ids. Long work runs through Task.Run, each step sets AppState, and
 * every push sends AppStateData rebuilt from _updates to each registered tray. Install progress
 * comes back through InstallationManager's events, subscribed once in the private constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using PrisaRix.Core;
using PrisaRix.Core.Constants;
using PrisaRix.Core.Drivers.Models.SystemUpdateInfo;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService.Plugin;
using File = PrisaRix.Core.Constants.File;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// Serves the tray app's calls: finds updates in the catalog, downloads them, hands them to the
    /// InstallationManager, and pushes every change of AppStateData to the connected tray apps.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Controller : IPrisaRixService
    {
        private static readonly log4net.ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Callback channels of the trays that called Initialize; locked on the list itself, and
        /// pruned by Push when a call fails.
        /// </summary>
        private readonly List<IPrisaRixCallback> _clients = new List<IPrisaRixCallback>();

        /// <summary>
        /// The updates of the last poll, by package id.
        /// </summary>
        private Dictionary<string, UpdateInfo> _updates = new Dictionary<string, UpdateInfo>();

        /// <summary>
        /// Each DownloadUpdates run stores a fresh source here, so CancelDownloads stops only the
        /// run in progress.
        /// </summary>
        private CancellationTokenSource _downloadCancel = new CancellationTokenSource();

        /// <summary>
        /// One instance for every session, as InstanceContextMode.Single requires;
        /// ConcurrencyMode.Multiple lets calls from several trays run on it at once.
        /// </summary>
        public static Controller Instance { get; } = new Controller();

        public AppStateData AppStateData { get; } = new AppStateData();

        private Controller()
        {
            InstallationManager.Instance.InstallStarted += OnInstallStarted;
            InstallationManager.Instance.InstallCompleted += OnInstallCompleted;
            InstallationManager.Instance.InstallInterrupted += OnInstallInterrupted;
        }

        #region IPrisaRixService

        public void Initialize()
        {
            // The callback channel belongs to the calling session, which is why the contract
            // requires sessions.
            var client = OperationContext.Current.GetCallbackChannel<IPrisaRixCallback>();
            lock (_clients)
                _clients.Add(client);
            // The last tray to initialize sets the identity InstallationManager keeps; a call
            // without a Windows identity sets null.
            InstallationManager.Instance.ClientIdentity = ServiceSecurityContext.Current?.WindowsIdentity;
            Log.Info("Tray app connected.");
            client.InitializeComplete(string.Empty);
        }

        public void RequestState()
        {
            Push();
        }

        public void PollForUpdates()
        {
            Task.Run(() => Poll());
        }

        public void Download(List<Update> updates)
        {
            Task.Run(() => DownloadUpdates(updates));
        }

        public void CancelDownloads()
        {
            Log.Info("Canceling downloads.");
            // DownloadUpdates checks the token only between files, so a file already downloading
            // finishes first.
            _downloadCancel.Cancel();
            SetState(AppState.OperationCanceled);
        }

        public void Install(List<Update> updates)
        {
            AppStateData.InstallationsCompleted = 0;
            SetState(AppState.Installing);
            // Each id is looked up in the last poll's results; an id missing there throws
            // KeyNotFoundException, and the later ones are not queued.
            foreach (var update in updates)
                InstallationManager.Instance.QueueForInstall(_updates[update.PackageId]);
            // Called once, after the whole batch is queued.
            InstallationManager.Instance.PingWorkingThread();
        }

        public void InstallBios(List<Update> updates)
        {
            // An empty list does nothing; from a longer list only the first update is installed.
            if (updates.Count == 0)
                return;
            var updateInfo = _updates[updates[0].PackageId];
            Task.Run(() =>
            {
                SetState(AppState.InstallingBios);
                var installed = InstallationManager.Instance.InstallBIOS(updateInfo);
                // Success becomes PendingReboot, a status OnInstallCompleted leaves unchanged; the
                // state then goes back to Scanned whatever the result.
                updateInfo.Status = installed ? UpdateStatus.PendingReboot : UpdateStatus.UpdateFailed;
                SetState(AppState.Scanned);
            });
        }

        /// <summary>
        /// Stores the setting; turning on the automatic check is also passed on to the other tray apps.
        /// </summary>
        public void SetAppSetting(ConfigKey key, int value)
        {
            RegistryHelper.SaveSetting(key, value);
            // Only AutoCheckEnabled set to 1 is passed on; any other key or value is just stored.
            if (key == ConfigKey.AutoCheckEnabled && value == 1)
            {
                // The caller is told apart by its session: its callback channel, asked for again,
                // need not be the object Initialize stored.
                var callerSessionId = OperationContext.Current.SessionId;
                Notify(client =>
                {
                    if (((IContextChannel)client).SessionId != callerSessionId)
                        client.EnableAutoCheck();
                });
            }
        }

        public void SetAppSetting(ConfigKey key, string value)
        {
            RegistryHelper.SaveSetting(key, value);
        }

        #endregion

        /// <summary>
        /// Reads the catalog and offers each package that is not on the do-not-retry list.
        /// </summary>
        internal void Poll()
        {
            SetState(AppState.FindingUpdates);
            try
            {
                // A relative setting such as catalog/catalog.xml resolves to that file under the
                // service's folder; an absolute URL replaces the base.
                var catalogUri = new Uri(new Uri(AppDomain.CurrentDomain.BaseDirectory),
                    RegistryHelper.GetSetting(ConfigKey.CatalogUrl, ConfigDefault.CatalogUrl));
                Log.InfoFormat("Reading catalog {0}", catalogUri);
                var updates = new Dictionary<string, UpdateInfo>();
                // A missing or malformed catalog throws, which ends in the catch below with the
                // previous results kept.
                foreach (var package in XDocument.Load(catalogUri.AbsoluteUri).Root.Elements("Package"))
                {
                    // File is resolved against the catalog's location; the resulting URL is also
                    // the key checked against the do-not-retry list.
                    var downloadUrl = new Uri(catalogUri, (string)package.Attribute("File")).AbsoluteUri;
                    // Skipped only once an entry reaches three attempts, as State records for a
                    // successful install; an entry with NumAttempts 1 is offered again.
                    if (State.Default.SuccessfulDUPInstalls.FailedInstalls.Any(f => f.FileName == downloadUrl && f.NumAttempts >= 3))
                    {
                        Log.InfoFormat("Skipping {0}: it is on the DNR list", downloadUrl);
                        continue;
                    }
                    var packageId = (string)package.Attribute("PackageId");
                    var directory = Path.Combine(File.DataPath, "Downloads", packageId);
                    // An absent string attribute becomes null, while an absent SilentInstall or
                    // RebootRequired makes the bool cast throw, abandoning the whole poll. A File
                    // of bios.exe for package P1 lands in Downloads\P1\bios.exe under
                    // File.DataPath.
                    var updateInfo = new UpdateInfo
                    {
                        PackageId = packageId,
                        DisplayName = (string)package.Attribute("DisplayName"),
                        Version = (string)package.Attribute("Version"),
                        ComponentType = (string)package.Attribute("ComponentType"),
                        DownloadUrl = downloadUrl,
                        RemoteFilePath = downloadUrl,
                        LocalDestinationDirectory = directory,
                        LocalPath = Path.Combine(directory, Path.GetFileName(downloadUrl)),
                        Hash = (string)package.Attribute("Hash"),
                        SilentInstall = (bool)package.Attribute("SilentInstall"),
                        CommandLineArgs = (string)package.Attribute("CommandLineArgs"),
                        RebootRequired = (bool)package.Attribute("RebootRequired")
                    };
                    // A package without ComponentType throws here; a plugin gets a PluginAdaptor
                    // that travels with its UpdateInfo.
                    if (updateInfo.ComponentType.ToLower() == "plugin")
                        updateInfo.PlugInAdapter = new PluginAdaptor(updateInfo);
                    // A repeated PackageId replaces the earlier entry, so the last one in the
                    // catalog wins.
                    updates[packageId] = updateInfo;
                }
                // _updates is replaced in one assignment, only after the whole catalog has been
                // read.
                _updates = updates;
                AppStateData.LastPollingTime = DateTime.Now;
                AppStateData.DownloadsCompleted = 0;
                AppStateData.InstallationsCompleted = 0;
                Log.InfoFormat("Found {0} applicable updates", updates.Count);
                SetState(updates.Count == 0 ? AppState.UpdatesComplete : AppState.ReadyToDownload);
            }
            catch (Exception ex)
            {
                Log.Error("Could not read the update catalog.", ex);
                SetState(AppState.Scanned);
            }
        }

        internal void DownloadUpdates(List<Update> updates)
        {
            // Kept in a local so this run sees its own cancel even after another run replaces the
            // field.
            var cancel = _downloadCancel = new CancellationTokenSource();
            AppStateData.DownloadsCompleted = 0;
            SetState(AppState.Downloading);
            foreach (var update in updates)
            {
                // Returning here skips ReadyToInstall, so the OperationCanceled state set by
                // CancelDownloads stays.
                if (cancel.IsCancellationRequested)
                    return;
                var updateInfo = _updates[update.PackageId];
                try
                {
                    Log.InfoFormat("Downloading {0} to {1}", updateInfo.DownloadUrl, updateInfo.LocalPath);
                    Directory.CreateDirectory(updateInfo.LocalDestinationDirectory);
                    // The download is synchronous and overwrites any file already at LocalPath;
                    // the token can't interrupt it.
                    using (var client = new WebClient())
                        client.DownloadFile(updateInfo.DownloadUrl, updateInfo.LocalPath);
                    updateInfo.Status = UpdateStatus.Downloaded;
                }
                catch (Exception ex)
                {
                    Log.Error("Download failed: " + updateInfo.DownloadUrl, ex);
                    updateInfo.Status = UpdateStatus.DownloadFailed;
                    if (updateInfo.PlugInAdapter != null)
                        ((PluginAdaptor)updateInfo.PlugInAdapter).downLoadFailed = true;
                }
                // Counted whether the file succeeded or failed, e.g. 2 after the second of three
                // files.
                AppStateData.DownloadsCompleted++;
                Push();
            }
            if (!cancel.IsCancellationRequested)
                SetState(AppState.ReadyToInstall);
        }

        #region Install Events

        private void OnInstallStarted(object sender, OnInstallEventArgs e)
        {
            e.UpdateInfo.Status = UpdateStatus.Installing;
            Push();
        }

        private void OnInstallCompleted(object sender, OnInstallEventArgs e)
        {
            Log.InfoFormat("{0} installed: {1} (exit code {2})", e.UpdateInfo.PackageId, e.IsInstalled, e.ExitCode);
            // A package already marked PendingReboot keeps that status; otherwise IsInstalled
            // picks success or failure.
            if (e.UpdateInfo.Status != UpdateStatus.PendingReboot)
                e.UpdateInfo.Status = e.IsInstalled ? UpdateStatus.UpdateSuccessful : UpdateStatus.UpdateFailed;
            AppStateData.InstallationsCompleted++;
            // With no events left in InstallationManager the batch is over; before that each
            // completion only pushes the new counts.
            if (InstallationManager.Instance.PendingEventsCount == 0)
                SetState(AppState.UpdatesComplete);
            else
                Push();
        }

        private void OnInstallInterrupted(object sender, OnInstallEventArgs e)
        {
            // Marked failed without a push; the tray sees it on the next one.
            e.UpdateInfo.Status = UpdateStatus.UpdateFailed;
        }

        #endregion

        #region Push to the tray

        internal void SetState(AppState appState)
        {
            Log.InfoFormat("AppState: {0}", appState);
            AppStateData.AppState = appState;
            Push();
        }

        /// <summary>
        /// Sends the state to every connected tray app; a tray that can't be reached is dropped.
        /// The service's PendingReboot is told to the tray as UpdateSuccessful_RebootRequired.
        /// </summary>
        private void Push()
        {
            lock (_clients)
            {
                // Rebuilt under the clients lock, so pushes from different threads don't
                // interleave.
                AppStateData.Updates = _updates.Values.Select(u => new Update
                {
                    Type = u.ComponentType,
                    PackageId = u.PackageId,
                    Name = u.DisplayName,
                    Version = u.Version,
                    LocalPath = u.LocalPath,
                    Status = u.Status == UpdateStatus.PendingReboot ? UpdateStatus.UpdateSuccessful_RebootRequired : u.Status
                }).ToList();
                // Walks a copy because a failed tray is removed from _clients inside the loop.
                foreach (var client in _clients.ToList())
                {
                    try
                    {
                        client.SetAppStateData(AppStateData);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Dropping a tray app that can't be reached: " + ex.Message);
                        _clients.Remove(client);
                    }
                }
            }
        }

        /// <summary>
        /// Tells the tray apps that the service is stopping.
        /// </summary>
        internal void ServiceShuttingDown()
        {
            Notify(client => client.ServiceShuttingDown());
        }

        private void Notify(Action<IPrisaRixCallback> callback)
        {
            // Unlike Push, a tray that throws here is only logged and stays registered, so the
            // list is walked directly.
            lock (_clients)
                foreach (var client in _clients)
                {
                    try
                    {
                        callback(client);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Could not reach a tray app: " + ex.Message);
                    }
                }
        }

        #endregion
    }
}
