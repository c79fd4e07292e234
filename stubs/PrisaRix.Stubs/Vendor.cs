// Stand-ins for the vendor libraries Torritix and PrisaRix.ExtApi. The signer check reads the
// Authenticode certificate of a file; the network checks hand on to System.Net.NetworkInformation;
// the service tag and the brand come from the environment (PRISARIX_SERVICE_TAG, PRISARIX_BRAND).
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;

namespace Torritix
{
    public static class SignatureVerifier
    {
        /// <summary>
        /// True when the file carries an Authenticode signature whose signer's common name is the company.
        /// </summary>
        public static bool IsSignedBy(string path, string company)
        {
            try
            {
                var signer = X509Certificate.CreateFromSignedFile(path);
                return signer.Subject.Split(',').Any(part => part.Trim() == "CN=" + company);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace PrisaRix.ExtApi
{
    public static class NetworkUtilsApi
    {
        public static bool IsNetworkConnected()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public static bool NetworkConnectionIsWwan()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up &&
                (n.NetworkInterfaceType == NetworkInterfaceType.Wwanpp || n.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2));
        }
    }

    public static class ServiceTagWrapper
    {
        public static string GetServiceTag()
        {
            return Environment.GetEnvironmentVariable("PRISARIX_SERVICE_TAG") ?? Environment.MachineName;
        }
    }

    public static class CyberelUtils
    {
        public static bool IsCyberel
        {
            get { return Environment.GetEnvironmentVariable("PRISARIX_BRAND") == "Cyberel"; }
        }
    }
}
