using System;
using System.Windows.Controls;
using System.Windows.Data;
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
        /// <summary>
        /// Creates the icon at once, not when the window is loaded, so MainWindow's constructor can
        /// show its intro balloon. The tooltip shows ToolTipText, which MainWindow fills in from
        /// PreviewTrayToolTipOpen; the library raises that event only when a TrayToolTip is set.
        /// </summary>
        public SysTrayIcon()
        {
            ForceCreate(false);
            var toolTip = new ToolTip();
            toolTip.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ToolTipText)) { Source = this });
            TrayToolTip = toolTip;
        }

        /// <summary>
        /// Icon shown in the tray; may be set from any thread. MainWindow reuses its icons, so the
        /// previous one is not disposed, as setting the base Icon would do.
        /// </summary>
        public new System.Drawing.Icon Icon
        {
            set
            {
                OnUi(() => UpdateIcon(value));
            }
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
