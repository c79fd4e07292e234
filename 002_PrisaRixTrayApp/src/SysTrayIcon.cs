using System;
using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace PrisaRix.TrayApp
{
    /// <summary>
    /// Tray icon used by MainWindow. Adds the members TaskbarIcon lacks and lets WCF and timer
    /// threads set the icon or close the balloon by queueing the work on the UI thread.
    /// </summary>
    public class SysTrayIcon : TaskbarIcon
    {
        /// <summary>Icon shown in the tray; may be set from any thread.</summary>
        public new System.Drawing.Icon Icon
        {
            get => base.Icon;
            set => OnUi(() => base.Icon = value);
        }

        /// <summary>Shows a standard balloon with the given symbol.</summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon icon)
        {
            ShowNotification(title, message, (NotificationIcon)icon);
        }

        /// <summary>Closes the custom balloon; may be called from any thread.</summary>
        public new void CloseBalloon()
        {
            OnUi(() => base.CloseBalloon());
        }

        /// <summary>Removes the icon from the tray.</summary>
        public void Close()
        {
            Dispose();
        }

        private void OnUi(Action a)
        {
            if (Dispatcher.CheckAccess()) a();
            else Dispatcher.BeginInvoke(a);
        }
    }
}
