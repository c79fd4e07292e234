using System;
using System.ServiceModel;
using System.Windows;
using PrisaRix.Core.WCF;

namespace PrisaRix.TrayApp
{
    /// <summary>
    /// Entry point. Args: /hideintro skips the intro balloon, /service marks a launch by the
    /// Windows service. Logging configures itself in PrisaRix.Core.Logging.
    /// </summary>
    public partial class App
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            bool hideIntro = false, byService = false;
            foreach (string a in e.Args)
            {
                if (a.Equals("/hideintro", StringComparison.OrdinalIgnoreCase)) hideIntro = true;
                else if (a.Equals("/service", StringComparison.OrdinalIgnoreCase)) byService = true;
            }

            var window = new MainWindow(hideIntro, byService);
            // Without a connection the window has no tray icon and no XAML handlers: just quit.
            if (PrisaRixWcfClient.CommChannelState != CommunicationState.Opened)
                Shutdown();
            else
                window.Show(); // OnSourceInitialized hides it at once.
        }
    }
}
