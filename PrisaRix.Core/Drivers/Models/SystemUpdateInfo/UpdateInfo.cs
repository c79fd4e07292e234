using System;
using System.IO;
using System.Security.Cryptography;
using PrisaRix.Core.WCF;
using Torritix;

namespace PrisaRix.Core.Drivers.Models.SystemUpdateInfo
{
    /// <summary>
    /// An update the catalog offers, as the service downloads and installs it.
    /// </summary>
    public class UpdateInfo
    {
        public string PackageId { get; set; }
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public string ComponentType { get; set; } = "";
        public string DownloadUrl { get; set; }
        public string RemoteFilePath { get; set; }
        public string LocalPath { get; set; }
        public string LocalDestinationDirectory { get; set; }
        public string Hash { get; set; }
        public bool SilentInstall { get; set; }
        public string CommandLineArgs { get; set; } = "";
        public bool RebootRequired { get; set; }
        public object PlugInAdapter { get; set; }
        public UpdateStatus Status { get; set; }

        public bool IsSignedByTorritix()
        {
            return SignatureVerifier.IsSignedBy(LocalPath, "Torritix");
        }

        /// <summary>
        /// True when the SHA-256 of the downloaded file equals the hash the catalog gave.
        /// </summary>
        public bool MatchesExpectedHash()
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(LocalPath))
            {
                var hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                return string.Equals(hash, Hash, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
