/*
 * Exposes the tray app's localized texts as static properties, each looking up a fixed resource
 * name in one shared ResourceManager. Every read looks the name up again using the current UI
 * culture, so a culture change shows on the next read. A name found in no resource set gives null.
 */
using System.Resources;

namespace PrisaRix.Core.Localization
{
    /// <summary>Tray app texts, read from the embedded Strings.resx.</summary>
    public static class Strings
    {
        /// <summary>
        /// The base name has to match the embedded resource's full name; the class sits in
        /// PrisaRix.Core.Localization although the file belongs to the tray app, and with a wrong
        /// base name every lookup throws MissingManifestResourceException.
        /// </summary>
        private static readonly ResourceManager ResourceManager = new ResourceManager("PrisaRix.Core.Localization.Strings", typeof(Strings).Assembly);

        /// <summary>
        /// Each property name repeats its resource key exactly.
        /// </summary>
        public static string ButtonTextDownloadNow => ResourceManager.GetString("ButtonTextDownloadNow");
        public static string MessageIntro => ResourceManager.GetString("MessageIntro");
        public static string MessageNoConnection => ResourceManager.GetString("MessageNoConnection");
        public static string MessageReadyToDownloadMultiple => ResourceManager.GetString("MessageReadyToDownloadMultiple");
        public static string MessageReadyToDownloadSingle => ResourceManager.GetString("MessageReadyToDownloadSingle");
        public static string MessageReadyToInstallMultiple => ResourceManager.GetString("MessageReadyToInstallMultiple");
        public static string MessageReadyToInstallSingle => ResourceManager.GetString("MessageReadyToInstallSingle");
        public static string StringNextScan => ResourceManager.GetString("StringNextScan");
        public static string SysTrayMenuAbout => ResourceManager.GetString("SysTrayMenuAbout");
        public static string ToasterMessageRebootRequired => ResourceManager.GetString("ToasterMessageRebootRequired");
        public static string ToasterMessageUpdateBios => ResourceManager.GetString("ToasterMessageUpdateBios");
        public static string ToolTipAppStatusCanceled => ResourceManager.GetString("ToolTipAppStatusCanceled");
        public static string ToolTipAppStatusChecking => ResourceManager.GetString("ToolTipAppStatusChecking");
        public static string ToolTipAppStatusDownloading => ResourceManager.GetString("ToolTipAppStatusDownloading");
        public static string ToolTipAppStatusInitializing => ResourceManager.GetString("ToolTipAppStatusInitializing");
        public static string ToolTipAppStatusInstalling => ResourceManager.GetString("ToolTipAppStatusInstalling");
        public static string ToolTipAppStatusUpToDate => ResourceManager.GetString("ToolTipAppStatusUpToDate");
        public static string ToolTipInstallingBios => ResourceManager.GetString("ToolTipInstallingBios");
    }
}
