using System;
using System.IO;

namespace PrisaRix.Core.Constants
{
    public static class File
    {
        /// <summary>
        /// Folder for the service's state file and other data.
        /// </summary>
        public static readonly string DataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrisaRix");

        /// <summary>
        /// Folder for the application and installer logs.
        /// </summary>
        public static readonly string LogPath = Path.Combine(DataPath, "Logs");

        /// <summary>
        /// Written to an update's work folder with the installer's path for a manual install.
        /// </summary>
        public const string ManualInstallBatchFileName = "ManualInstall.bat";
    }

    /// <summary>
    /// Names of the values RegistryHelper keeps under the product key.
    /// </summary>
    public enum ConfigKey
    {
        BiosInstallAttempts,
        LastBiosRevInstalled,
        BiosInstallAttempted,
        SystemRestarted,
        PollingIntervalMinutes,
        OriginallyFactoryInstalled,
        AppInstallType,
        OobeDate,
        AutoCheckEnabled,
        InstallLaterButtonClickCount,
        DownloadLaterButtonClickCount,
        UpdatesFromLastPoll,
        IntroBalloonShown,
        ManualCheckForUpdates,
        ServicePort,
        CatalogUrl
    }

    public static class ConfigDefault
    {
        public const int PollingIntervalMinutes = 24 * 60;
        public const int ServicePort = 8737;

        /// <summary>
        /// Relative to the service's folder, where the build puts the update catalog stand-in.
        /// </summary>
        public const string CatalogUrl = "catalog/catalog.xml";
    }

    public static class ExitCodes
    {
        public const int LocalFileDoesNotExist = 1001;
        public const int CertificateCheckFailure = 1002;
        public const int HashMismatch = 1003;
        public const int LowBatteryPercentage = 1004;
        public const int NoACPowerConnected = 1005;
    }
}
