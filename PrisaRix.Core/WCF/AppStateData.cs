/*
 * Defines the data the service pushes to the tray: the overall AppState, one Update per offered
 * package with its UpdateStatus, and progress counters. Only DataMember members cross the WCF
 * channel; ToString is for local use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PrisaRix.Core.WCF
{
    public enum AppState
    {
        Initializing,
        FindingUpdates,
        Scanned,
        ReadyToDownload,
        Downloading,
        ReadyToInstall,
        Installing,
        InstallingBios,
        UpdatesComplete,
        OperationCanceled
    }

    /// <summary>
    /// Used on both sides: by the service's UpdateInfo and by the Update entries sent to the tray.
    /// </summary>
    public enum UpdateStatus
    {
        Available,
        Downloaded,
        DownloadFailed,
        Installing,
        UpdateSuccessful,
        UpdateSuccessful_RebootRequired,
        UpdateFailed,
        PendingReboot
    }

    /// <summary>
    /// The service's state as it is pushed to the tray app.
    /// </summary>
    [DataContract]
    public class AppStateData
    {
        [DataMember] public AppState AppState { get; set; }
        [DataMember] public List<Update> Updates { get; set; } = new List<Update>();
        /// <summary>
        /// MinValue marks a service that has not yet finished a poll; Poll sets the local time
        /// after reading the catalog.
        /// </summary>
        [DataMember] public DateTime LastPollingTime { get; set; } = DateTime.MinValue;
        [DataMember] public int DownloadsCompleted { get; set; }
        [DataMember] public int InstallationsCompleted { get; set; }

        public override string ToString()
        {
            return $"{AppState} ({Updates.Count} updates)";
        }
    }

    [DataContract]
    public class Update
    {
        [DataMember] public string Type { get; set; }
        [DataMember] public string PackageId { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Version { get; set; }
        [DataMember] public string LocalPath { get; set; }
        [DataMember] public UpdateStatus Status { get; set; }
    }
}
