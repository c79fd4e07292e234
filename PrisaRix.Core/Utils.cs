using System;
using System.IO;
using System.Security.AccessControl;
using DawsClient;
using PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.Core
{
    public static class FileUtils
    {
        /// <summary>
        /// Grants the user the given rights on a folder, inherited by its files and subfolders.
        /// </summary>
        public static void SetNtfsPermissions(string user, string path, FileSystemRights rights, AccessControlType type)
        {
            var directory = new DirectoryInfo(path);
            var security = directory.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(user, rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, type));
            directory.SetAccessControl(security);
        }

        /// <summary>
        /// True when the update's downloaded file exists and is not empty.
        /// </summary>
        public static bool FileExistsAndIsValid(UpdateInfo updateInfo)
        {
            var file = new FileInfo(updateInfo.LocalPath);
            return file.Exists && file.Length > 0;
        }

        public static long? SafeNullableFileSize(string path)
        {
            try
            {
                return new FileInfo(path).Length;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static class MiscUtils
    {
        /// <summary>
        /// Hands the event to the DAWS client, marked as coming from the service or the tray app.
        /// </summary>
        public static void LogEventToDaws(Event evt, bool fromService = false)
        {
            DawsEventClient.Send(evt, fromService ? "service" : "tray");
        }
    }
}
