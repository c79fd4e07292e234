/*
 * Stand-in: Microsoft.Toolkit.Uwp.Notifications does not restore for net48 here (its dependency
 * Microsoft.Windows.SDK.Contracts is not available), so no OS toast is sent and sendToast
 * reports failure. Callers then rely on the tray balloon alone.
 */
using System;

namespace PrisaRix.TrayApp
{
    /// <summary>Sends OS toast notifications.</summary>
    public static class ToastNotificationClass
    {
#pragma warning disable CS0067
        /// <summary>Raised with the activation argument when the user clicks a toast.</summary>
        public static event Action<string> OnToastActivated;
#pragma warning restore CS0067

        /// <summary>Sends a toast from {title, "", message}; false if none was shown.</summary>
        public static bool sendToast(string[] args)
        {
            return false;
        }
    }
}
