/*
 * Runs the tray front end of an update service. The constructor subscribes to the static
 * PrisaRixWcfClient events, opens the connection and asks for state. Each state push from the
 * service goes to AppStateDataChanged, which redraws the icon, tooltip and menu and raises
 * download, install, reboot or BIOS balloons when the state is entered. The first non-initializing
 * push starts a one-shot polling timer that re-arms itself on every expiry. Reminder timers fire
 * on thread-pool threads and hand UI work to the Dispatcher. ToasterIsShowing and
 * _manualCheckForUpdates are flags shared by all of these paths and decide which popups may
 * appear.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using DawsClient;
using PrisaRix.Core;
using PrisaRix.Core.Localization;
using PrisaRix.Core.WCF;
using PrisaRix.ExtApi;
using Microsoft.Win32;
using log4net;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Convert = System.Convert;
using ConfigKey = PrisaRix.Core.Constants.ConfigKey;
using ConfigDefault = PrisaRix.Core.Constants.ConfigDefault;
using ExitCodes = PrisaRix.Core.Constants.ExitCodes;

namespace PrisaRix.TrayApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        private static readonly ILog Log = Logging.GetClientLogger();

        //Icon resource list - These are the icons for the trays
        private static readonly Icon _iconDefault = GetIcon(new Uri("Resources/dnd.ico", UriKind.Relative));
        /// <summary>
        /// These icons are loaded once, when the type is initialized, through GetIcon. Each is
        /// scaled for the current DPI, and a field holds null if its resource stream cannot be
        /// found. _iconDefault is the idle icon and _iconActive is used during work.
        /// </summary>
        private static readonly Icon _iconActive = GetIcon(new Uri("Resources/dnd_active.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot1 = GetIcon(new Uri("Resources/dnd_r1.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot2 = GetIcon(new Uri("Resources/dnd_r2.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot3 = GetIcon(new Uri("Resources/dnd_r3.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot4 = GetIcon(new Uri("Resources/dnd_r4.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot5 = GetIcon(new Uri("Resources/dnd_r5.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot6 = GetIcon(new Uri("Resources/dnd_r6.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot7 = GetIcon(new Uri("Resources/dnd_r7.ico", UriKind.Relative)); 
        private static readonly Icon _iconRedDot8 = GetIcon(new Uri("Resources/dnd_r8.ico", UriKind.Relative)); 
        private static readonly Icon _iconRedDot9 = GetIcon(new Uri("Resources/dnd_r9.ico", UriKind.Relative)); 
        /// <summary>
        /// The numbered red-dot icons show how many updates are waiting. GetIconForNumber maps 0 to
        /// the default icon and 1 through 9 to these; any count of 10 or more shares the 9-plus
        /// icon.
        /// </summary>
        private static readonly Icon _iconRedDot9Plus = GetIcon(new Uri("Resources/dnd_r9p.ico", UriKind.Relative));

        /// <summary>
        /// Pack URIs for the balloon header image. Each toaster picks one of the two at the moment
        /// it is shown, depending on CyberelUtils.IsCyberel.
        /// </summary>
        private const string BalloonIconCyberel = "/ElveTra;component/Resources/drivers_and_downloads_AW_32.png";
        private const string BalloonIconDefault = "/ElveTra;component/Resources/drivers_and_downloads_32.png";
        /// <summary>
        /// Once the stored "later" click count for an unchanged set of updates reaches this value,
        /// scheduled polls stop raising the install or download toaster. A new set of package IDs
        /// resets the count to 0.
        /// </summary>
        private const int RemindLaterClickLimit = 20;

        /// <summary>
        /// Passed to SetParent in OnSourceInitialized, which turns this window into a message-only
        /// window.
        /// </summary>
        private const int HWND_MESSAGE = -3;
        /// <summary>
        /// Set once in the parameterised constructor. ShowIntroBalloon reads it to decide whether a
        /// caller-requested intro balloon is shown.
        /// </summary>
        private readonly bool _hideIntroBalloon;

        /// <summary>
        /// Mirrors the AutoCheckEnabled registry value, where 1 means on. It decides whether
        /// scheduled polls may raise toasters and whether the tooltip shows the next scan date.
        /// Polling itself continues while it is off.
        /// </summary>
        private bool _autoCheckEnabled;
        /// <summary>
        /// Set only by the "Check for Updates" menu item. While true, it bypasses the battery gate
        /// and the remind-later limit. Scheduled polls, install reminders, ReadyToInstall and
        /// "download later" clear it.
        /// </summary>
        private bool _manualCheckForUpdates;
        /// <summary>
        /// Holds package IDs from the previous poll. IsThisNewSetOfUpdates reloads it from the
        /// registry, and ReadyToInstall and the WWAN download prompt rebuild it from the current
        /// updates before saving it back.
        /// </summary>
        private List<string> _updatesFromLastPoll;

        /// <summary>
        /// Both reminders fire one hour, 3,600,000 ms, after they are armed, and are re-armed by
        /// hand each time they are dismissed or blocked.
        /// </summary>
        private readonly long _rebootRequestInterval = Convert.ToInt64(TimeSpan.FromHours(1).TotalMilliseconds);
        private readonly long _biosReminderInterval = Convert.ToInt64(TimeSpan.FromHours(1).TotalMilliseconds);
        /// <summary>
        /// These escalating reminder delays start at 0 ms so that the first "later" click yields
        /// one hour through getNewUpdatesReminderInterval. They are reset to 0 when a new set of
        /// updates is detected.
        /// </summary>
        private long _installUpdatesReminderInterval = Convert.ToInt64(TimeSpan.FromHours(0).TotalMilliseconds);
        private long _downloadUpdatesReminderInterval = Convert.ToInt64(TimeSpan.FromHours(0).TotalMilliseconds);

        /// <summary>
        /// Read once here and then re-read from the registry on every state push. A change
        /// reschedules the polling timer.
        /// </summary>
        private int _pollingIntervalMinutes = RegistryHelper.GetSetting(ConfigKey.PollingIntervalMinutes,
                                                ConfigDefault.PollingIntervalMinutes);
        /// <summary>
        /// Polling must not start until the service has reported real state, because
        /// SetPollingTimer falls back to the service's LastPollingTime.
        /// </summary>
        private bool _gotFirstUpdateFromService = false;
        /// <summary>
        /// DateTime.MinValue until the polling timer first expires in this process. Until then
        /// SetPollingTimer uses the service's last polling time instead.
        /// </summary>
        private DateTime _lastPollingTime = DateTime.MinValue;

        /// <summary>
        /// One-shot timer whose due time is recomputed by SetPollingTimer. It is disposed and
        /// replaced on every reschedule, and the auto-check handlers fire it immediately with Change.
        /// </summary>
        private Timer _pollingTimer;

        /// <summary>
        /// True while the BIOS-installing balloon is up. UpdatesComplete uses it to close that
        /// balloon and clear ToasterIsShowing.
        /// </summary>
        private bool _showingBiosInstalling = false;
        private Timer biosInstallingToasterTimer;
        /// <summary>
        /// The animation tick indexes this two-element array with the counter modulo 2.
        /// </summary>
        private readonly Icon[] _iconsForAnimation = new Icon[] {_iconActive, _iconActive };

        /// <summary>
        /// Each reminder timer is a one-shot Timer. It is disposed when its toaster is shown or
        /// when a new poll starts, and replaced each time it is re-armed.
        /// </summary>
        private Timer _rebootReminderTimer;
        private Timer _biosReminderTimer;
        private Timer _installUpdatesReminderTimer;
        private Timer _downloadUpdatesReminderTimer;


        /// <summary>
        /// Set to true whenever a custom balloon is shown and cleared by its button handlers. While
        /// true, the reboot and BIOS reminders skip showing their toaster, and the context menu
        /// disables checking and auto-check.
        /// </summary>
        public bool ToasterIsShowing = false;
        /// <summary>
        /// True only after the user picks Exit. Window_Closed then closes the WCF connection;
        /// closes requested by the service leave it alone.
        /// </summary>
        public bool UserShutdown = false;


        /// <summary>
        /// Does no event subscription, connection or InitializeComponent call. A window built this
        /// way has no tray setup.
        /// </summary>
        public MainWindow()
        {
            
        }

        /// <summary>
        /// The tooltip is not pushed to the tray icon on every change. The text is kept here and
        /// copied in TrayToolTipOpenPreview when the tooltip is about to open.
        /// </summary>
        string _toolTipText = Constants.AppNameFull;
        /// <summary>
        /// Set by SetPollingTimer when it schedules a poll. It is used only for the "next scan"
        /// line of the tooltip.
        /// </summary>
        private DateTime _nextPollTime = DateTime.MinValue;

        /// <summary>
        /// Startup order matters: handlers attach to the static client events first, then the
        /// connection is created and initialized, then the XAML is built, then state is requested.
        /// The state reply arrives through OnSetAppStateData, and its first non-initializing value
        /// starts polling.
        /// </summary>
        public MainWindow(bool hideIntroBalloon, bool launchedByWindowsService)
        {
            // On resume from sleep, OnPowerChange recomputes the polling timer from the last poll
            // time.
            SystemEvents.PowerModeChanged += OnPowerChange;

            // These events are static on PrisaRixWcfClient, so they are attached before the client
            // is constructed and initialized. Callbacks raised during that setup can then reach
            // this window.
            PrisaRixWcfClient.OnServiceShuttingDown += InvokeCloseWindow;
            PrisaRixWcfClient.OnPingTrayApp += Ping;
            PrisaRixWcfClient.OnEnableAutoCheckCallback += EnableAutoCheckCallbackHandler;
            PrisaRixWcfClient.OnSetAppStateData += AppStateDataChanged;
            PrisaRixWcfClient.OnInitializeComplete += SetInitializeComplete;
            PrisaRixWcfClient.OnAboutToUpgrade += OnAboutToUpgrade;
            // Activating the OS notification sent by ShowUpdatesReadyToInstallToaster reopens the
            // install balloon.
            ToastNotificationClass.OnToastActivated += toastActivated;

            Log.Info("Creating WCF Client.");

            PrisaRixWcfClient ws = new PrisaRixWcfClient();

            // If the channel did not open, the constructor returns before InitializeComponent. The
            // window then has no visible tray icon and no state request is made.
            if (PrisaRixWcfClient.CommChannelState != CommunicationState.Opened)
            {
                Log.Error("The wcf client could not make a connection; closing application.");
                // The message box is shown only for interactive launches. A launch by the Windows
                // service fails with just the log entry.
                if (!launchedByWindowsService)
                    System.Windows.Forms.MessageBox.Show(Strings.MessageNoConnection, Constants.AppNameFull, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            Log.Info("WCF Connection Opened.");

            ws.Initialize();
            
            Log.Info("WCF Connection Initialized.");

            try
            {
                // Failures are logged and rethrown, so construction fails instead of leaving a
                // window without its tray icon.
                InitializeComponent();
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Error in MainWindow.InitializeComponent (will rethrow): {0}", e.Message);
                throw;
            }
            Log.Info("Components Initialized.");

            // This runs after InitializeComponent because it sets the IsChecked state of a menu
            // item built by the XAML.
            CheckAutoCheckEnabled();


            trayIcon.Visibility = Visibility.Visible;
            trayIcon.PreviewTrayToolTipOpen += TrayToolTipOpenPreview;
            trayIcon.PreviewTrayContextMenuOpen += trayIcon_PreviewTrayContextMenuOpen;

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            SysTrayMenuAbout.Header = String.Format(Strings.SysTrayMenuAbout, version.Major + "." + version.Minor);
            _hideIntroBalloon = hideIntroBalloon;
            
            // This first draw runs with the client's current state, before the service has
            // answered RequestState.
            UpdateTrayIconAndContextMenu();
            // Send is the highest dispatcher priority, so the intro balloon is shown synchronously
            // before the state request goes out.
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(ShowIntroBalloon));

            Log.Info("Requesting state from service.");
            // The reply comes back through the OnSetAppStateData event into AppStateDataChanged.
            PrisaRixWcfClient.RequestState();
        }

        /// <summary>
        /// The activation argument is ignored; the balloon is rebuilt from the client's current
        /// update list.
        /// </summary>
        private void toastActivated(string args)
        {
            ShowUpdatesReadyToInstallToaster(PrisaRixWcfClient.AppStateData.Updates);
        }


        #region Timer Callbacks
        /// <summary>
        /// Schedules the next poll as a one-shot timer. It uses the time since the last poll in
        /// this process, or the service's LastPollingTime if this process has not polled yet. If
        /// less than the interval has passed, only the remainder is waited. Otherwise the poll is
        /// due at once, except on the first-boot day of a factory-installed machine.
        /// </summary>
        private void SetPollingTimer()
        {
            Log.Info("Setting polling timer");
            if (_pollingTimer != null) _pollingTimer.Dispose();

            //Calculate number of minutes since last poll.
            DateTime lastPollingTime = (_lastPollingTime == DateTime.MinValue) ? PrisaRixWcfClient.AppStateData.LastPollingTime : _lastPollingTime;
            // If the service reports DateTime.MinValue, this difference is huge, so the poll is
            // scheduled immediately.
            double timeSinceLastPolling = DateTime.Now.Subtract(lastPollingTime).TotalMinutes;

            if (_lastPollingTime == DateTime.MinValue)
                Log.InfoFormat("Last poll was never.");
            else
                Log.InfoFormat("Last poll was {0}, {1:0.#} minutes ago.", lastPollingTime, timeSinceLastPolling);

            //If that's less than we want, calculate minutes until next poll.  
            if (timeSinceLastPolling < _pollingIntervalMinutes)
            {
                // Example: with a 60-minute interval and a last poll 45 minutes ago, the timer is
                // due in 15 minutes. _nextPollTime becomes now plus 15 minutes.
                var minutesUntilNextPoll = _pollingIntervalMinutes - timeSinceLastPolling;
                Log.InfoFormat("Scheduling next poll for {0:0.#} minutes from now.", minutesUntilNextPoll);
                // A period of -1 ms makes the timer fire once. PollingTimerExpired re-arms polling
                // by calling this method again.
                _pollingTimer = new Timer(PollingTimerExpired, String.Format("Scheduled for {0} minutes by SetPollingTimer", minutesUntilNextPoll), TimeSpan.FromMinutes(minutesUntilNextPoll), TimeSpan.FromMilliseconds(-1));
                _nextPollTime = DateTime.Now.AddMinutes(minutesUntilNextPoll);
            }
            //Otherwise schedule next poll right now.
            else
            {
                //If this box is originally factory installed, and today is OobeDate (first startup of DU), check for updates after 60 minutes.
                var factoryInstalled = RegistryHelper.GetSetting(ConfigKey.OriginallyFactoryInstalled, 0) == 1;
                // The install type is only logged here; it does not affect the schedule.
                var applicationInstallType = RegistryHelper.GetSetting(ConfigKey.AppInstallType, 0);
                // Both dates are compared as yyyyMMdd strings, and "today" is taken in UTC. When
                // the key is missing, the default is the formatted DateTime default, which never
                // equals the current date, so the normal immediate poll follows.
                var oobeDate = RegistryHelper.GetSetting(ConfigKey.OobeDate, default(DateTime).ToString("yyyyMMdd"));
                var UtcNow = DateTime.UtcNow.ToString("yyyyMMdd");
                Log.InfoFormat("Originally Factory Installed: {0} / Current Install Type: {1} / DU OobeDate {2} / UtcNow: {3}", factoryInstalled, applicationInstallType, oobeDate, UtcNow);
                
                // On the first-boot day of a factory-installed machine, an overdue poll is pushed
                // out to 60 minutes instead of firing at once.
                if (factoryInstalled && (oobeDate == UtcNow))
                {
                    Log.InfoFormat("OOBE Case: Scheduling next poll for 60 minutes from now.");
                    _pollingTimer = new Timer(PollingTimerExpired, "Scheduled for 60 minutes by SetPollingTimer (OOBE Case)", TimeSpan.FromMinutes(60), TimeSpan.FromMilliseconds(-1));
                    _nextPollTime = DateTime.Now.AddMinutes(60);
                }
                else
                {
                    Log.InfoFormat("Scheduling next poll for right now.");
                    _pollingTimer = new Timer(PollingTimerExpired, "Scheduled for immediate expiration by SetPollingTimer", TimeSpan.FromMilliseconds(0), TimeSpan.FromMilliseconds(-1));
                    _nextPollTime = DateTime.Now;
                }
            }
        }

        private void SetRebootReminderTimer()
        {
            Log.Info("Setting reboot reminder timer");
            // Passing -1 as the period makes this a single reminder one hour from now.
            // UserClickedRebootLaterButton re-arms it after each dismissal.
            _rebootReminderTimer = new Timer(RebootRequestTimerExpired, null, _rebootRequestInterval, -1);
        }

        private void SetBiosReminderTimer()
        {
            Log.Info("Setting BIOS installation reminder timer");
            // Re-armed from the "later" button and from every power check that fails. The BIOS
            // prompt therefore comes back hourly until the machine is on mains power with enough
            // battery.
            _biosReminderTimer = new Timer(BiosRequestTimerExpired, null, _biosReminderInterval, -1);
        }


        private void SetDownloadUpdatesReminderTimer()
        {
            // The delay steps up on each call. If it has reached -1, Timer treats that due time as
            // infinite, so the reminder never fires.
            _downloadUpdatesReminderInterval = getNewUpdatesReminderInterval(_downloadUpdatesReminderInterval);
            Log.Info("Setting update download reminder timer to " + (_downloadUpdatesReminderInterval / 3600000).ToString() +
                    " hours from now");
            // The log above divides the delay by 3,600,000 with integer division. A delay of -1
            // therefore logs as "0 hours" even though the timer is disabled.
            _downloadUpdatesReminderTimer = new Timer(DownloadUpdatesReminderTimerExpired, null, _downloadUpdatesReminderInterval, -1);
        }

        /// <summary>
        /// Works the same way as the download reminder, but with its own interval field, so install
        /// and download reminders escalate separately.
        /// </summary>
        private void SetInstallUpdatesReminderTimer()
        {
            _installUpdatesReminderInterval = getNewUpdatesReminderInterval(_installUpdatesReminderInterval);
            Log.Info("Setting update installation reminder timer to " + (_installUpdatesReminderInterval / 3600000).ToString() +
                    " hours from now ");
            _installUpdatesReminderTimer = new Timer(InstallUpdatesReminderTimerExpired, null, _installUpdatesReminderInterval, -1);
        }

        /// <summary>
        /// Maps the current delay to the next one, matching within 1000 ms so rounding in the
        /// millisecond values does not break the ladder. The steps are 0 to 3,600,000, then to
        /// 14,400,000, then to 57,600,000, then to -1. Any other input, including -1 itself, also
        /// returns -1.
        /// </summary>
        private long getNewUpdatesReminderInterval(long currentInstallUpdatesReminderInterval)
        {
            // By default, don't display any more
            long interval = -1L;

            // check current reminder interval
            long currentInterval0 = Convert.ToInt64(TimeSpan.FromHours(0).TotalMilliseconds);
            long currentInterval1 = Convert.ToInt64(TimeSpan.FromHours(1).TotalMilliseconds);
            long currentInterval4 = Convert.ToInt64(TimeSpan.FromHours(4).TotalMilliseconds);
            long currentInterval16 = Convert.ToInt64(TimeSpan.FromHours(16).TotalMilliseconds);
            // set reminder interval as 1 hour after 0 and 4 hours after 1
            // set remider to be displayed for only once after 16 hours 
            if (Math.Abs(currentInstallUpdatesReminderInterval - currentInterval0 ) < 1000)      // 0 hour - 1 hour
            {
                // Example: after one "later" click the field went from 0 to 3,600,000. A second
                // click finds this branch false and the next one true, giving 14,400,000, which is
                // four hours.
                interval = currentInterval1;
            }
            else if (Math.Abs(currentInstallUpdatesReminderInterval - currentInterval1) < 1000)  //1 hour - 4 hours
            {
                interval = currentInterval4;
            }
            else if (Math.Abs(currentInstallUpdatesReminderInterval - currentInterval4) < 1000)   // 4 hours - 16 hours
            {
                interval = currentInterval16;
            }
            else if (Math.Abs(currentInstallUpdatesReminderInterval - currentInterval16) < 1000)     // don't display any more
            {
                interval = -1;
            }
            // -1 is Timeout.Infinite for System.Threading.Timer, so a reminder armed with it never
            // fires.
            return interval;
        }

        /// <summary>
        /// Runs on a thread-pool thread for scheduled polls, and on the UI thread when the menu
        /// calls it with a sentinel string. The next poll is scheduled before any gating, so a poll
        /// skipped for low battery still leaves polling armed.
        /// </summary>
        private void PollingTimerExpired(object obj)
        {
            if (obj != null)
                Log.InfoFormat("Polling timer has expired; reason is '{0}'", obj);
            else
                Log.Info("Polling timer has expired.");


            // Recording the time first makes SetPollingTimer see about zero minutes since the last
            // poll, so the next poll comes a full interval later.
            _lastPollingTime = DateTime.Now;
            Log.Info("Setting polling timer for next poll.");
            // Must run before the early return below; otherwise a low-battery skip would end
            // scheduled polling.
            SetPollingTimer();


            //Logic to return if this poll was not an expected user initiated poll, and battery is low.
            if (obj == null || (string)obj != "User Clicked Menu Item")
            {
                // Any poll other than the menu's sentinel string counts as scheduled. It clears
                // the manual flag so toaster gating uses the auto-check rules.
                _manualCheckForUpdates = false;
                // Scheduled polls are skipped below 20 percent battery. A user-started check
                // ignores this limit.
                if (Win32Helper.BatteryLifePercent() < 20)
                {
                    Log.WarnFormat("Not polling for updates because battery charge is {0}.", Win32Helper.BatteryLifePercent());
                    return;
                }
            }

            // The poll only starts if the current state allows it.
            CheckEulaAndPollForUpdates();
        }

        private void InstallUpdatesReminderTimerExpired(object obj)
        {
            Log.Info("Updates installation reminder timer has expired.");
            _manualCheckForUpdates = false;
            // Goes through ReadyToInstall, so the auto-check and remind-later gating applies again
            // before the toaster reappears.
            ReadyToInstall(PrisaRixWcfClient.AppStateData.Updates);
        }

        private void RebootRequestTimerExpired(object obj)
        {
            Log.Info("Reboot request timer has expired.");
            // If another balloon is already showing, this reminder is dropped and not re-armed.
            if (!ToasterIsShowing)
                Dispatcher.Invoke(DispatcherPriority.Send, new Action(ShowRebootToaster));
        }


        private void BiosRequestTimerExpired(object obj)
        {
            Log.Info("BIOS installation request timer has expired.");

            // The same power rule is used wherever a BIOS prompt or install could start: battery
            // at 20 percent or more and AC power present.
            bool lowBattery = Win32Helper.BatteryLifePercent() < 20;
            bool acPower = Win32Helper.AcPowerStatusOn();
            // A blocked prompt is reported through LogEventToDaws with the BIOS package ID and an
            // exit code that says whether low battery or no AC caused it. The hourly reminder is
            // then re-armed.
            if (lowBattery || !acPower)
            {
                // log error - daws logger
                MiscUtils.LogEventToDaws(new Event { EventType = EventType.BiosUpdateActionError, AdditionalData1 = getSWBofBIOSUpdate(), ExitCode = lowBattery ? ExitCodes.LowBatteryPercentage : ExitCodes.NoACPowerConnected });
                Log.WarnFormat("Not showing BIOS ready to install toaster.  Battery charge is {0}; AC power is {1}.",
                    Win32Helper.BatteryLifePercent(),
                    Win32Helper.AcPowerStatusOn() ? "plugged in" : "NOT plugged in");
                SetBiosReminderTimer();
                return;
            }

            // A blocked prompt is not re-armed here. It waits for the next later click, power
            // failure or completed install.
            if (!ToasterIsShowing)
                Dispatcher.Invoke(DispatcherPriority.Send, new Action(ShowBiosReadyToInstallToaster));
        }

        private void DownloadUpdatesReminderTimerExpired(object obj)
        {
            Log.Info("Updates download request timer has expired.");
            // Goes through ReadyToDownload again, which checks the network and may start the
            // download itself instead of prompting.
            ReadyToDownload(PrisaRixWcfClient.AppStateData.Updates);
        }

        #endregion


        #region UI Behaviors
        private void trayIcon_PreviewTrayContextMenuOpen(object sender, RoutedEventArgs e)
        {
            UpdateContextMenu();
        }

        /// <summary>
        /// Rebuilds the context menu from the current AppState each time it opens or the state
        /// changes. Every item is first reset to a default, because the branches below change only
        /// some of them. Exceptions are logged and leave the menu in whatever state was reached.
        /// </summary>
        private void UpdateContextMenu()
        {
            try
            {
                // AppStateData is read from the static client and may have been replaced by a
                // callback on another thread.
                AppState appState = PrisaRixWcfClient.AppStateData.AppState;


                ///First set everything to default since we are not guaranteed to run all code branches.
                SysTrayMenuCheckForUpdates.IsEnabled = false;
                SysTrayMenuAutoCheck.IsEnabled = true;
                SysTrayMenuLaunchSupportUrl.IsEnabled = true;

                SysTrayMenuCheckForUpdates.Visibility = Visibility.Visible;
                SysTrayMenuStop.Visibility = Visibility.Collapsed;
                SysTrayMenuInstallUpdates.Visibility = Visibility.Collapsed;
                SysTrayMenuDownloadUpdates.Visibility = Visibility.Collapsed;


                // While a BIOS install is running, checking, auto-check, support and About are all
                // disabled. About is not part of the defaults above, so it keeps whatever
                // IsEnabled value was last set.
                if (appState == AppState.InstallingBios)
                {
                    SysTrayMenuCheckForUpdates.IsEnabled = false;
                    SysTrayMenuAutoCheck.IsEnabled = false;
                    SysTrayMenuLaunchSupportUrl.IsEnabled = false;
                    SysTrayMenuAbout.IsEnabled = false;
                    return;
                }

                
                //For the case where a toast is already open, disable everything except show url.
                if (ToasterIsShowing)
                {
                    // A balloon already on screen blocks new checks and auto-check changes until
                    // its buttons clear ToasterIsShowing.
                    SysTrayMenuCheckForUpdates.IsEnabled = false;
                    SysTrayMenuAutoCheck.IsEnabled = false;
                    SysTrayMenuLaunchSupportUrl.IsEnabled = true;
                    return;
                }

                // Checking is allowed only in idle or finished states. CheckEulaAndPollForUpdates
                // also allows ReadyToInstall and ReadyToDownload, but the menu leaves those
                // disabled.
                var checkForUpdatesEnabled = (appState == AppState.OperationCanceled || appState == AppState.Scanned || appState == AppState.UpdatesComplete);
                if (checkForUpdatesEnabled) SysTrayMenuCheckForUpdates.IsEnabled = true;

                

                Log.DebugFormat("AppState is {0}", appState);
                // Only one optional item becomes visible per state: Stop while downloading,
                // Install when ready to install, Download when ready to download.
                switch (appState)
                {
                    #region Top half items
                    case (AppState.Initializing):
                        SysTrayMenuAutoCheck.IsEnabled = false;
                        break;
                    case (AppState.Downloading):
                        SysTrayMenuStop.Visibility = Visibility.Visible;
                        break;
                    #endregion

                    #region Bottom half items
                    case (AppState.ReadyToInstall):
                        SysTrayMenuInstallUpdates.Visibility = Visibility.Visible;
                        break;
                    case (AppState.ReadyToDownload):
                        SysTrayMenuDownloadUpdates.Visibility = Visibility.Visible;
                        break;
                        #endregion
                }
            }
            catch (Exception e)
            {
                Log.Error("Some error in UpdateContextMenu().", e);
            }
        }

        /// <summary>
        /// Loads an icon from an application resource at 16 device-independent pixels. The DPI is
        /// read through the non-public SystemParameters.Dpi property, and the icon is loaded at
        /// native size if that read fails. It returns null when the resource is missing.
        /// </summary>
        private static Icon GetIcon(Uri uri)
        {
            var resourceInfo = Application.GetResourceStream(uri);
            if (resourceInfo == null)
                return null;

            using (Stream iconStream = resourceInfo.Stream)
            {
                try
                {

                    // try to make the icon 16x16 on whatever dpi this computer is using
                    PropertyInfo dpiProperty = typeof (SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static);
                    // Reflection on a non-public member can fail; any exception falls through to
                    // the unscaled load below.
                    int dpi = (int) dpiProperty.GetValue(null, null);
                    // Example: a 144 DPI display gives 1.5, so the icon is requested at 24 by 24
                    // pixels. At 96 DPI it stays 16 by 16.
                    double wpfDpi = dpi/96.0;

                    return new Icon(iconStream, (int) (16*wpfDpi), (int) (16*wpfDpi));
                }
                catch (Exception)
                {
                    // :( the above didn't work, just give back the resource stream without resizing it
                    Log.Warn("Error calculating DPI to scale icon.");
                }

                return new Icon(iconStream);
            }
        }

        #region Tray Icon Context Menu

        /// <summary>
        /// Runs just before the tooltip appears and copies the text that
        /// UpdateTrayIconAndContextMenu last stored.
        /// </summary>
        private void TrayToolTipOpenPreview(object sender, RoutedEventArgs e)
        {
            trayIcon.ToolTipText = _toolTipText;
        }

        #endregion
        #endregion ///UI Behaviors


        #region Registry Values

        /// <summary>
        /// Check to see if auto-check is enabled
        /// </summary>
        private void CheckAutoCheckEnabled()
        {
            // Only a stored 1 enables auto-check. A missing key reads as 0.
            _autoCheckEnabled = (RegistryHelper.GetSetting(ConfigKey.AutoCheckEnabled, 0) == 1);
            SysTrayMenuAutoCheck.IsChecked = _autoCheckEnabled;
        }

        /// <summary>
        /// Reads the install "later" count from the registry. A missing key is first created with 0
        /// through the service. Any exception is logged and yields 0.
        /// </summary>
        private int GetInstallLaterClickCount()
        {
            int installLaterClickCount = 0;
            try
            {
                // Writes go through the WCF client, while reads come straight from the registry.
                if (!RegistryHelper.SettingExists(ConfigKey.InstallLaterButtonClickCount))
                {
                    PrisaRixWcfClient.SetAppSetting(ConfigKey.InstallLaterButtonClickCount,0);
                }
                installLaterClickCount = RegistryHelper.GetSetting(ConfigKey.InstallLaterButtonClickCount, 0);
            }
            catch (Exception exception)
            {
                Log.Debug("Error reading/setting InstallLaterButtonClickCount registry setting : " + exception.ToString());
            }
            return installLaterClickCount;
        }

        /// <summary>
        /// Increment the InstallLaterButtonClickCount
        /// </summary>
        private void IncrementInstallLaterButtonClickCount()
        {
            // Read-then-write: the count is fetched, raised by one and written back through the
            // service. Three prior clicks become 4.
            int installLaterButtonClickCount = GetInstallLaterClickCount();
            try
            {
                PrisaRixWcfClient.SetAppSetting(ConfigKey.InstallLaterButtonClickCount, ++installLaterButtonClickCount);
            }
            catch (Exception exception)
            {
                Log.Debug("Could not increment InstallLaterButtonClickCount registry entry : " + exception.ToString());
            }
        }
        /// <summary>
        /// Reset the InstallLaterButtonClickCount
        /// </summary>
        private void ResetInstallLaterButtonClickCount()
        {
            // Resetting delegates to SetInstallLaterButtonClickCount with 0.
            try
            {
                SetInstallLaterButtonClickCount(0);    
            }
            catch (Exception exception)
            {
                Log.Debug("Could not reset InstallLaterButtonClickCount registry entry : " + exception.ToString());
            }
        }
        /// <summary>
        /// Set the InstallLaterButtonClickCount to value
        /// </summary>
        private void SetInstallLaterButtonClickCount(int value)
        {
            // Negative counts are rejected and only logged, so a stored count stays at 0 or above.
            if (value < 0)
            {
                Log.Debug("Invalid value of install later button click count");
                return;
            }

            try
            {
                PrisaRixWcfClient.SetAppSetting(ConfigKey.InstallLaterButtonClickCount, value);
            }   
            catch (Exception exception)
            {
                Log.Debug("Could not set InstallLaterButtonClickCount registry entry : " + exception.ToString());
            }
        }

         /// <summary>
         /// The download "later" counterpart of GetInstallLaterClickCount: it creates the key with
         /// 0 through the service if missing, then reads it, and returns 0 on error.
         /// </summary>
         private int GetDownloadLaterClickCount()
        {
             int defaultValue = 0;
            int downloadLaterClickCount = defaultValue;
            try
            {
                if (!RegistryHelper.SettingExists(ConfigKey.DownloadLaterButtonClickCount))
                {
                    PrisaRixWcfClient.SetAppSetting(ConfigKey.DownloadLaterButtonClickCount,defaultValue);
                }
                downloadLaterClickCount = RegistryHelper.GetSetting(ConfigKey.DownloadLaterButtonClickCount, defaultValue);
            }
            catch (Exception exception)
            {
                Log.Debug("Error reading/setting DownloadLaterButtonClickCount registry setting : " + exception.ToString());
            }
            return downloadLaterClickCount;
        }

        /// <summary>
        /// Increment the DownloadLaterButtonClickCount
        /// </summary>
        private void IncrementDownloadLaterButtonClickCount()
        {
            // The count is read, raised by one and written back through the service, like the
            // install counter.
            int downloadLaterButtonClickCount = GetDownloadLaterClickCount();
            try
            {
                PrisaRixWcfClient.SetAppSetting(ConfigKey.DownloadLaterButtonClickCount, ++downloadLaterButtonClickCount);
            }
            catch (Exception exception)
            {
                Log.Debug("Could not increment DownloadLaterButtonClickCount registry entry : " + exception.ToString());
            }
        }
        /// <summary>
        /// Reset the DownloadLaterButtonClickCount
        /// </summary>
        private void ResetDownloadLaterButtonClickCount()
        {
            // Writes 0 directly through the service. Unlike the install reset, it does not go
            // through a setter.
            int defaultValue = 0;
            try
            {
            PrisaRixWcfClient.SetAppSetting(ConfigKey.DownloadLaterButtonClickCount, defaultValue);
            }
            catch (Exception exception)
            {
                Log.Debug("Could not reset DownloadLaterButtonClickCount registry entry : " + exception.ToString());
            }
        }

        /// <summary>
        /// Set the UpdatesFromLastPoll to string containing package Ids
        /// </summary>
        private void SetUpdatesFromLastPollRegistryEntry(List<string> updatesFromLastPoll)
        {
            // Joins the IDs with a trailing underscore after each one: ["A", "B"] is stored as
            // "A_B_", and an empty list as an empty string. IsThisNewSetOfUpdates splits on '_'
            // and drops the empty last piece.
            string delimitedPackageIds = string.Empty;
            foreach (var packageId in updatesFromLastPoll)
            {
                delimitedPackageIds += packageId + '_' ;
            }
            
            try
            {
                PrisaRixWcfClient.SetAppSetting(ConfigKey.UpdatesFromLastPoll, delimitedPackageIds);
            }
            catch (Exception exception)
            {
                Log.Debug("Error setting UpdatesFromLastPoll registry setting : " + exception.ToString());
            }
        }


        //Show a balloon tip to the user
        private void ShowIntroBalloon()
        {
            // Shows the intro balloon if the caller did not ask to hide it. It also shows it the
            // first time IntroBalloonShown is 0 while AppInstallType is 1, and then marks it
            // shown. That registry path can override a hide request.
            try
            {
                var showIntro = false;
                if (!_hideIntroBalloon) showIntro = true;


                if (RegistryHelper.GetSetting(ConfigKey.IntroBalloonShown, 0) == 0 && RegistryHelper.GetSetting(ConfigKey.AppInstallType, 0) == 1)
                {
                    showIntro = true;
                    // Setting the flag through the service means later launches skip this branch.
                    PrisaRixWcfClient.SetAppSetting(ConfigKey.IntroBalloonShown, 1);
                }

                if (showIntro)
                    trayIcon.ShowBalloonTip(Constants.AppNameFull, Strings.MessageIntro, BalloonIcon.Info);
            }
            catch (Exception e)
            {
                Log.Error("Error in ShowIntroBalloon:", e);
            }
        }
        #endregion ///Registry Values


        #region CallbackHandlers
        // allow ping function
        private static bool Ping(string pingStr)
        {
            // Answers every ping from the service with true.
            return true;
        }

        /// <summary>
        /// The service can turn auto-check on remotely. If either the registry value or the local
        /// flag is off, it stores 1, checks the menu item on the UI thread and fires the polling
        /// timer immediately. Errors are logged and skip the rest.
        /// </summary>
        private void EnableAutoCheckCallbackHandler()
        {
            Log.Info("Trying to Enable Auto Check");
            if (RegistryHelper.GetSetting(ConfigKey.AutoCheckEnabled, 0) == 0 || !_autoCheckEnabled)
            {
                try
                {
                    PrisaRixWcfClient.SetAppSetting(ConfigKey.AutoCheckEnabled, 1);
                    _autoCheckEnabled = true;
                    // This callback can arrive on a non-UI thread, so the menu item is changed
                    // through the Dispatcher.
                    Dispatcher.Invoke(() => { SysTrayMenuAutoCheck.IsChecked = true; });
                    // Moves the existing one-shot timer to fire now, which starts a poll at once.
                    // PollingTimerExpired then re-arms it.
                    _pollingTimer.Change(TimeSpan.FromMilliseconds(0), TimeSpan.FromMilliseconds(-1));
                }
                catch (Exception exception)
                {
                    Log.Debug("Error enabling auto check : " + exception.ToString());
                    return;
                }
            }
        }

        private void InvokeCloseWindow()
        {
            Log.Info("Closing tray app (Windows Service is stopping).");
            // Closing on the UI thread raises Window_Closed. UserShutdown is false there, so the
            // WCF connection is not closed from this side.
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(Close));
        }
        #endregion



        #region RebootRequest
        /// <summary>
        /// Shows the reboot-required balloon with only a "later" action wired. Any pending reboot
        /// reminder is disposed because the prompt is now on screen. Callers may already be on the
        /// UI thread; Dispatcher.Invoke then runs the body inline.
        /// </summary>
        public void ShowRebootToaster()
        {

            Dispatcher.Invoke(DispatcherPriority.Send,
                 new Action(() =>
                 {
                     try
                     {
                         // This writes the tooltip directly rather than through _toolTipText, so
                         // the next TrayToolTipOpenPreview replaces it with the stored text.
                         trayIcon.ToolTipText = Constants.AppNameFull + Environment.NewLine + String.Format(Strings.ToolTipAppStatusUpToDate, PrisaRixWcfClient.AppStateData.LastPollingTime.ToShortDateString() + Environment.NewLine + Strings.ToasterMessageRebootRequired);
                         ToasterAllDone userControl = new ToasterAllDone();

                         if (_rebootReminderTimer != null) _rebootReminderTimer.Dispose();

                         // A fresh control is created for each showing, so this handler is
                         // attached once per balloon.
                         userControl.OnRebootLaterClicked += UserClickedRebootLaterButton;
                         userControl.Message = Strings.ToasterMessageRebootRequired;
                         if (CyberelUtils.IsCyberel)
                         {
                             userControl.BalloonIcon = BalloonIconCyberel;
                         }
                         else
                         {
                             userControl.BalloonIcon = BalloonIconDefault;
                         }
                         // The flag is raised before the balloon opens, so reminders firing
                         // meanwhile see it.
                         ToasterIsShowing = true;
                         trayIcon.ShowCustomBalloon(userControl, PopupAnimation.Slide, null);

                     }
                     catch (Exception e)
                     {
                         Log.Error("Error in ShowRebootToaster", e);
                     }
                 }));
        }

        
        /// <summary>
        /// Shows the BIOS prompt with both "now" and "later" actions. "Now" goes to
        /// UserClickedInstallBios, which repeats the power checks. "Later" re-arms the hourly BIOS
        /// reminder.
        /// </summary>
        public void ShowBiosReadyToInstallToaster()
        {

            Dispatcher.Invoke(DispatcherPriority.Send,
                 new Action(() =>
                 {
                     try
                     {
                         trayIcon.ToolTipText = Constants.AppNameFull + Environment.NewLine + String.Format(Strings.ToolTipAppStatusUpToDate, PrisaRixWcfClient.AppStateData.LastPollingTime.ToShortDateString() + Environment.NewLine + Strings.ToasterMessageRebootRequired);
                         ToasterBios userControl = new ToasterBios();

                         // Disposing here stops a pending BIOS reminder from popping a second
                         // prompt over this one.
                         if (_biosReminderTimer != null) _biosReminderTimer.Dispose();

                         userControl.OnUpdateBiosLaterClicked += UserClickedUpdateBiosLater;
                         userControl.OnUpdateBiosNowClicked += UserClickedInstallBios;
                         userControl.BalloonTitle = Constants.AppDisplayName;
                         userControl.Message = Strings.ToasterMessageUpdateBios;
                         if (CyberelUtils.IsCyberel)
                         {
                             userControl.BalloonIcon = BalloonIconCyberel;
                         }
                         else
                         {
                             userControl.BalloonIcon = BalloonIconDefault;
                         }
                         ToasterIsShowing = true;
                         trayIcon.ShowCustomBalloon(userControl, PopupAnimation.Slide, null);

                     }
                     catch (Exception e)
                     {
                         Log.Error("Error in ShowBiosReadyToInstallToaster", e);
                     }
                 }));
        }

        /// <summary>
        /// Returns the package ID of the BIOS entry in the current update list, matched without
        /// regard to case. If there are several, the last one wins; if there is none, the result is
        /// an empty string. It is used only as event data for LogEventToDaws.
        /// </summary>
        private string getSWBofBIOSUpdate()
        {
            string swbUpdate = string.Empty;
            foreach (PrisaRix.Core.WCF.Update ws_Update in PrisaRixWcfClient.AppStateData.Updates)
            {
                if (ws_Update.Type.ToUpper() == "BIOS")
                {
                    swbUpdate = ws_Update.PackageId;
                }
            }
            return swbUpdate;
        }
        /// <summary>
        /// Runs when the user picks "now" on the BIOS prompt. Power is checked again because time
        /// has passed since the prompt opened. On failure the event is logged and the hourly
        /// reminder re-armed; otherwise the first BIOS entry is sent to the service.
        /// </summary>
        private void UserClickedInstallBios()
        { 
            ToasterIsShowing = false;

            bool lowBattery = Win32Helper.BatteryLifePercent() < 20;
            bool acPower = Win32Helper.AcPowerStatusOn();
            
            // Example: with 15 percent battery on AC, lowBattery is true and the event carries
            // ExitCodes.LowBatteryPercentage. With 80 percent on battery, it carries
            // ExitCodes.NoACPowerConnected.
            if (lowBattery || !acPower)
            {
                MiscUtils.LogEventToDaws(new Event { EventType = EventType.BiosUpdateActionError, AdditionalData1 = getSWBofBIOSUpdate(), ExitCode = lowBattery ? ExitCodes.LowBatteryPercentage : ExitCodes.NoACPowerConnected });
                Log.WarnFormat("Not instaling BIOS Update.  Battery charge is {0}; AC power is {1}.",
                    Win32Helper.BatteryLifePercent(),
                    Win32Helper.AcPowerStatusOn() ? "plugged in" : "NOT plugged in");
                SetBiosReminderTimer();
                return;
            }


            // If no entry has type BIOS, this list stays empty and is still passed to InstallBios.
            List<PrisaRix.Core.WCF.Update> listToInstall = new List<PrisaRix.Core.WCF.Update>();

            foreach (PrisaRix.Core.WCF.Update ws_Update in PrisaRixWcfClient.AppStateData.Updates)
            {
                if (ws_Update.Type.ToUpper() == "BIOS")
                {
                    Log.InfoFormat("Found BIOS to install.  I should be installing BIOS {0} {1} at: \n\t{2}", ws_Update.Name, ws_Update.Version, ws_Update.LocalPath);

                    try
                    {
                        listToInstall.Add(ws_Update);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error Launching BIOS Update", e);
                    }
                    // Stops at the first BIOS match, so at most one BIOS package is requested per
                    // click.
                    break;
                }
            }
            Log.Info("Asking Update Service to install BIOS:");
            PrisaRixWcfClient.InstallBios(listToInstall);
        }
        #endregion

        #region Update Found, Ready To Download Toast
        /// <summary>
        /// Builds the download prompt for the given updates. Its text uses the count of the
        /// client's current update list, which callers pass as the same list. A pending download
        /// reminder is disposed because this prompt replaces it.
        /// </summary>
        private void ShowUpdatesReadyToDownloadToaster(List<Update> updates)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Send,
                                   new Action(() =>
                                                  {
                                                      try
                                                      {
                                                          if (_downloadUpdatesReminderTimer != null) _downloadUpdatesReminderTimer.Dispose();

                                                          ToasterUpdatesReady ureadyToToast = new ToasterUpdatesReady();

                                                          ureadyToToast.Updates = updates;

                                                          ureadyToToast.OnUpdateClicked += UserClickedDownloadButton;
                                                          ureadyToToast.OnCancelClicked += UserClickedDownloadLaterButton;
                                                          
                                                          AppStateData asd = PrisaRixWcfClient.AppStateData;
                                                          
                                                          // When the update list is null, the control's own
                                                          // default message is left in place.
                                                          if (asd.Updates != null)
                                                          {
                                                              var count = asd.Updates.Count;
                                                              if (count == 1)
                                                                  ureadyToToast.Message = Strings.MessageReadyToDownloadSingle;
                                                              else
                                                                  ureadyToToast.Message = string.Format(Strings.MessageReadyToDownloadMultiple, count);
                                                          }


                                                          // The shared ready toaster control is reused for
                                                          // downloads by relabelling its main button.
                                                          ureadyToToast.UpdateButtonText.Text = Strings.ButtonTextDownloadNow;
                                                          if (CyberelUtils.IsCyberel)
                                                          {
                                                              ureadyToToast.BalloonIcon = BalloonIconCyberel;
                                                          }
                                                          else
                                                          {
                                                              ureadyToToast.BalloonIcon = BalloonIconDefault;
                                                          }
                                                          // "Download now" and "later" route to
                                                          // UserClickedDownloadButton and
                                                          // UserClickedDownloadLaterButton; both clear this
                                                          // flag.
                                                          ToasterIsShowing = true;
                                                          trayIcon.ShowCustomBalloon(ureadyToToast, PopupAnimation.Slide,
                                                                                     null);

                                                      }
                                                      catch (Exception e)
                                                      {
                                                          Log.Error("Error in ShowUpdatesReadyToDownloadToaster", e);
                                                      }
                                                  })
            );
        }
        #endregion
        #region BIOS Installing Toast

        /// <summary>
        /// Shows an informational balloon while a BIOS install runs. A three-minute one-shot timer
        /// closes it. _showingBiosInstalling lets UpdatesComplete close it sooner when the install
        /// finishes.
        /// </summary>
        private void ShowBiosInstallingToaster()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Send,
                new Action(() =>
                {
                    try
                    {
                        Log.Info("Showing BIOS Installing Toaster.");



                        ToasterBiosInstalling userControl = new ToasterBiosInstalling();




                        if (CyberelUtils.IsCyberel)
                        {
                            userControl.BalloonIcon = BalloonIconCyberel;
                        }
                        else
                        {
                            userControl.BalloonIcon = BalloonIconDefault;
                        }
                        ToasterIsShowing = true;
                        trayIcon.ShowCustomBalloon(userControl, PopupAnimation.Slide, null);

                        Log.Info("BIOS Installing Toaster will disappear in 3 minutes.");
                        // The timer is not stored elsewhere or disposed here.
                        // BiosInstallingTimerExpired only closes the balloon.
                        biosInstallingToasterTimer = new Timer(BiosInstallingTimerExpired, null, TimeSpan.FromMinutes(3), TimeSpan.FromMilliseconds(-1));
                        _showingBiosInstalling = true;

                    }
                    catch (Exception e)
                    {
                        Log.Error("Error in ShowBiosInstallingToaster", e);
                    }
                }));
        }

        /// <summary>
        /// Runs on a thread-pool thread. It closes whichever balloon is open at that moment.
        /// ToasterIsShowing and _showingBiosInstalling are cleared only in UpdatesComplete.
        /// </summary>
        private void BiosInstallingTimerExpired(object obj)
        {
            Log.InfoFormat("Closing BIOS installing baloon after extended inactivity.");
            trayIcon.CloseBalloon();
        }



        #endregion

        #region Update Found, Ready To Install Toast
        /// <summary>
        /// Shows the install prompt for the given updates and also sends an OS notification
        /// carrying the same message. That notification can reopen this prompt later through
        /// toastActivated. Any pending install reminder is disposed first.
        /// </summary>
        private void ShowUpdatesReadyToInstallToaster(List<Update> updates)
        {

            this.Dispatcher.Invoke(DispatcherPriority.Send,
                                   new Action(() =>
                                                  {
                                                      try
                                                      {
                                                          if (_installUpdatesReminderTimer != null) _installUpdatesReminderTimer.Dispose();

                                                          ToasterUpdatesReady ureadyToToast = new ToasterUpdatesReady();

                                                          ureadyToToast.Updates = updates;

                                                          // "Install now" and "later" route to
                                                          // UserClickedInstallButton and
                                                          // UserClickedInstallLaterButton; both clear
                                                          // ToasterIsShowing.
                                                          ureadyToToast.OnUpdateClicked += UserClickedInstallButton;
                                                          ureadyToToast.OnCancelClicked += UserClickedInstallLaterButton;

                                                          // The count shown comes from the client's current
                                                          // state, not from the updates parameter.
                                                          AppStateData asd = PrisaRixWcfClient.AppStateData;
                                                          if (asd.Updates != null)
                                                          {
                                                              var count = asd.Updates.Count;
                                                              if (count == 1)
                                                                  ureadyToToast.Message = Strings.MessageReadyToInstallSingle;
                                                              else
                                                                  ureadyToToast.Message = String.Format(Strings.MessageReadyToInstallMultiple, count);
                                                          }

                                                          if (CyberelUtils.IsCyberel)
                                                          {
                                                              ureadyToToast.BalloonIcon = BalloonIconCyberel;
                                                          }
                                                          else
                                                          {
                                                              ureadyToToast.BalloonIcon = BalloonIconDefault;
                                                          }
                                                          ToasterIsShowing = true;
                                                          trayIcon.ShowCustomBalloon(ureadyToToast, PopupAnimation.Slide,
                                                                                     null);


                                                          // The three entries are title, an empty second field
                                                          // and the message. Only the title changes when
                                                          // CyberelUtils.IsCyberel is true.
                                                          string[] args = {"PrisaRix", "", ureadyToToast.Message};

                                                          if (CyberelUtils.IsCyberel)
                                                          {
                                                              args[0] = "Cyberel Update";
                                                              args[1] = "";
                                                              args[2] = ureadyToToast.Message;
                                                          }

                                                          // A failed notification is only logged; the balloon
                                                          // above is already on screen.
                                                          if (!ToastNotificationClass.sendToast(args))
                                                          {
                                                              Log.Warn("Unable to show the Win8 notification toast.");
                                                          }

                                                      }
                                                      catch (Exception e)
                                                      {
                                                          Log.Error("Error in ShowUpdatesReadyToDownloadToaster", e);
                                                      }
                                                  })
                );
        }
        #endregion


        #region Core Program Loop

        /// <summary>
        /// Asks the service to poll, but only from idle or ready states. Busy states such as
        /// finding updates, downloading or installing just log and skip. Starting a poll disposes
        /// every pending reminder timer, so older reminders cannot pop up over the new results.
        /// </summary>
        private void CheckEulaAndPollForUpdates()
        {
            var appState = PrisaRixWcfClient.AppStateData.AppState;
            switch (appState)
            {
                case(AppState.OperationCanceled):
                case (AppState.Scanned):
                case (AppState.UpdatesComplete):
                case (AppState.ReadyToInstall):
                case (AppState.ReadyToDownload):
                    // The fields keep their disposed timers. The later Show* methods dispose them
                    // again before showing a toaster.
                    if (_rebootReminderTimer != null) _rebootReminderTimer.Dispose();
                    if (_biosReminderTimer != null) _biosReminderTimer.Dispose();
                    if (_installUpdatesReminderTimer != null) _installUpdatesReminderTimer.Dispose();
                    if (_downloadUpdatesReminderTimer != null) _downloadUpdatesReminderTimer.Dispose();
                    // Results return asynchronously as a state push into AppStateDataChanged.
                    PrisaRixWcfClient.PollForUpdates();
                    break;

                default:
                    Log.InfoFormat("Time to poll, app state is {0}, so not polling.", appState);
                    break;
            }
        }

        /// <summary>
        /// Runs when "install now" is clicked. It hands the exact list from the balloon to the
        /// service and records the action through LogEventToDaws.
        /// </summary>
        private void UserClickedInstallButton(List<Update> updates)
        {
            ToasterIsShowing = false;

            Log.Info("Asking Update Service to install updates:");
            foreach (Update u in updates)
                Log.Info(u);

            PrisaRixWcfClient.Install(updates);

            MiscUtils.LogEventToDaws(new Event { EventType = EventType.ActionPerformed, ItemName = "Install" });

        }


        /// <summary>
        /// Runs when "download now" is clicked on the WWAN prompt. It hands the list to the service
        /// and records the action.
        /// </summary>
        private void UserClickedDownloadButton(List<Update> updates)
        {
            ToasterIsShowing = false;

            Log.Info("Asking Update Service to download updates:");
            foreach (Update u in updates)
                Log.Info(u);

            PrisaRixWcfClient.Download(updates);


            MiscUtils.LogEventToDaws(new Event { EventType = EventType.ActionPerformed, ItemName = "Download"});

        }


        /// <summary>
        /// Handles every state push from the service, usually on a non-UI thread. It starts polling
        /// on the first real state, redraws the icon and menu, and runs entry actions for
        /// ReadyToInstall, ReadyToDownload and UpdatesComplete. Each entry action fires only when
        /// the state differs from the previous one.
        /// </summary>
        private void AppStateDataChanged(AppStateData asd)
        {
            Log.InfoFormat("Got state of '{0}'", asd);


            // Initializing states carry no usable last-poll time, so polling waits for the first
            // other state. The flag makes this happen once per process.
            if (!_gotFirstUpdateFromService && asd.AppState != AppState.Initializing)
            {
                Log.InfoFormat("Got first non-initializing state update from service.  Setting polling timer now.");
                _gotFirstUpdateFromService = true;
                SetPollingTimer();
            }

            // Redrawing comes before the entry actions, so the tray already reflects the new state
            // when a toaster appears.
            UpdateTrayIconAndContextMenu();


            // PrevAppStateData is kept by the client. Comparing it with the current state means a
            // repeated push of, say, ReadyToInstall does not reopen the toaster.
            AppState prevAppState = PrisaRixWcfClient.PrevAppStateData.AppState;
            AppState currAppState = PrisaRixWcfClient.AppStateData.AppState;

            if (prevAppState != AppState.ReadyToInstall && currAppState == AppState.ReadyToInstall)
            {
                Log.InfoFormat("AppState changed from {0} to 'ReadyToInstall'; Executing ReadyToInstall functions.", prevAppState);
                ReadyToInstall(PrisaRixWcfClient.AppStateData.Updates);
            }
            if (prevAppState != AppState.ReadyToDownload && currAppState == AppState.ReadyToDownload)
            {
                Log.InfoFormat("AppState changed from {0} to 'ReadyToDownload'; Executing ReadyToDownload functions.", prevAppState);
                ReadyToDownload(PrisaRixWcfClient.AppStateData.Updates);
            }
            if (prevAppState != AppState.UpdatesComplete && currAppState == AppState.UpdatesComplete)
            {
                Log.InfoFormat("AppState changed from {0} to 'UpdatesComplete'; Executing UpdatesComplete functions.", prevAppState);
                UpdatesComplete(PrisaRixWcfClient.AppStateData.Updates);
            }
            // Unlike the checks above, this one has no previous-state test. Every push while in
            // InstallingBios shows the installing balloon again.
            if (currAppState == AppState.InstallingBios)
            {
                Log.InfoFormat("AppState changed from {0} to 'InstallingBios'; Executing InstallingBios functions.", prevAppState);
                ShowBiosInstallingToaster();
            }

            //Update polling in case it was changed.
            int newPollingInterval = RegistryHelper.GetSetting(ConfigKey.PollingIntervalMinutes, ConfigDefault.PollingIntervalMinutes);
            // Example: the stored interval changes from 60 to 30 minutes. The timer is rebuilt
            // from the last poll time, and it fires at once if 30 minutes have already passed.
            if (_pollingIntervalMinutes != newPollingInterval)
            {
                _pollingIntervalMinutes = newPollingInterval;
                SetPollingTimer();
            }
        }

        private void SetInitializeComplete(string supported)
        {
        }

        private void OnAboutToUpgrade()
        {
            Log.Info("Closing tray app (Windows Service is about to upgrade itself).");
            // Also closes through the UI thread without setting UserShutdown, so Window_Closed
            // leaves the WCF connection open.
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(Close));
        }
        
        /// <summary>
        /// Decides how to fetch updates the service found. On a non-WWAN connection it starts the
        /// download without asking. On WWAN it asks through the gated prompt. Without a network it
        /// arms the escalating download reminder, which calls back here later.
        /// </summary>
        private void ReadyToDownload(List<Update> updates)
        {
            Log.InfoFormat("Update Service is ready to download {0} updates:", updates.Count);
            foreach (Update u in updates)
                Log.Info(u);

            if (NetworkUtilsApi.IsNetworkConnected())
            {
                // A WWAN connection needs the user's consent before downloading, so only this path
                // can show a prompt.
                if (NetworkUtilsApi.NetworkConnectionIsWwan())
                {
                    Log.InfoFormat("Network connection is WWAN - prompt user to download.");
                    // The gate returns false when auto-check is off and no manual check is
                    // running, or when the remind-later limit is reached for the same updates.
                    if (!shouldWeShowUpdatesReadyToDownloadToaster(updates))
                    {
                        return;
                    }

                    // Saved like the install prompt's IDs, so the next poll can tell a repeat.
                    _updatesFromLastPoll = new List<string>();
                    foreach (Update u in updates)
                        _updatesFromLastPoll.Add(u.PackageId);
                    SetUpdatesFromLastPollRegistryEntry(_updatesFromLastPoll);
                    ShowUpdatesReadyToDownloadToaster(updates);
                }
                else
                {
                    Log.InfoFormat("Asking Update service to download all updates.");
                    // The download starts without any gating by auto-check, the manual flag or the
                    // click count.
                    PrisaRixWcfClient.Download(updates);
                }
            }
            else
            {
                Log.InfoFormat("Network not connected - calling SetDownloadUpdatesReminderTimer");
                // The first call with the interval at 0 schedules one hour. Later offline calls
                // step to 4 and 16 hours, then stop.
                SetDownloadUpdatesReminderTimer();
            }
        }

        /// <summary>
        /// Gates and shows the install prompt. When the prompt will show, the current package IDs
        /// are saved first. The next scheduled poll compares against them to tell a new set from a
        /// repeat.
        /// </summary>
        private void ReadyToInstall(List<Update> updates)
        {
            Log.InfoFormat("Update Service is ready to install {0} updates:", updates.Count);

            foreach (Update u in updates)
                Log.Info(u);

            // This gate may also reset the "later" count and the reminder interval when the set of
            // updates is new.
            if (!ShouldWeShowUpdatesReadyToInstallToaster(updates))
            {
                return;
            }

            // Clearing the manual flag here means a manual check bypasses the gate for this one
            // prompt only.
            _manualCheckForUpdates = false;
            _updatesFromLastPoll = new List<string>();

            foreach (Update u in updates)
                _updatesFromLastPoll.Add(u.PackageId);
            
            // Saved through the service as underscore-joined IDs. IsThisNewSetOfUpdates reads them
            // back on the next poll.
            SetUpdatesFromLastPollRegistryEntry(_updatesFromLastPoll);
            ShowUpdatesReadyToInstallToaster(updates);
        }
        /// <summary>
        /// Runs when the service finishes installing. A BIOS entry takes priority: it raises the
        /// power-checked BIOS prompt, and otherwise any reboot-required result raises the reboot
        /// prompt. First it closes the BIOS-installing balloon if that is still marked as showing.
        /// </summary>
        private void UpdatesComplete(List<Update> updates)
        {
            Log.InfoFormat("Update Service has installed {0} updates:", updates.Count);

            bool rebootRequired = false;
            bool biosInstalled = false;

            foreach (Update u in updates)
            {
                Log.Info(u);
                // One update with status UpdateSuccessful_RebootRequired is enough to ask for a
                // reboot.
                if (u.Status == UpdateStatus.UpdateSuccessful_RebootRequired)
                    rebootRequired = true;

                if (u.Type.ToUpper() == "BIOS")
                    biosInstalled = true;
            }


            // The three-minute timer from ShowBiosInstallingToaster may already have closed the
            // balloon; this resets the flags either way.
            if (_showingBiosInstalling)
            {
                _showingBiosInstalling = false;
                trayIcon.CloseBalloon();
                ToasterIsShowing = false;
            }

            if (biosInstalled)
            {
                Log.Info("One of the updates is a BIOS update.  Asking for user permission.");
                bool lowBattery = Win32Helper.BatteryLifePercent() < 20;
                bool acPower = Win32Helper.AcPowerStatusOn();
                if (lowBattery || !acPower)
                {
                    MiscUtils.LogEventToDaws(new Event { EventType = EventType.BiosUpdateActionError, AdditionalData1 = getSWBofBIOSUpdate(), ExitCode = lowBattery ? ExitCodes.LowBatteryPercentage : ExitCodes.NoACPowerConnected});
                    Log.WarnFormat("Not showing BIOS ready to install toaster.  Battery charge is {0}; AC power is {1}.", 
                        Win32Helper.BatteryLifePercent(), 
                        Win32Helper.AcPowerStatusOn()?"plugged in":"NOT plugged in");
                        SetBiosReminderTimer();
                    return;
                }
                // With a BIOS entry present, the reboot prompt is not shown even if a reboot is
                // required.
                ShowBiosReadyToInstallToaster();
            }
            else if (rebootRequired)
            {
                Log.Info("One of the updates requires a reboot; asking user to reboot.");
                ShowRebootToaster();
            }
        }

        #region Update Tray Icon
        private Icon GetIconForNumber(int number)
        {
            switch (number)
            {
                case 0: return _iconDefault;
                case 1: return _iconRedDot1;
                case 2: return _iconRedDot2;
                case 3: return _iconRedDot3;
                case 4: return _iconRedDot4;
                case 5: return _iconRedDot5;
                case 6: return _iconRedDot6;
                case 7: return _iconRedDot7;
                case 8: return _iconRedDot8;
                case 9: return _iconRedDot9;
                default: return _iconRedDot9Plus;
            }
        }

        /// <summary>
        /// Sets the tray icon, animation and stored tooltip text for the current state. The menu
        /// rebuild is marshalled to the UI thread. Per state, the icon is animated while work runs,
        /// shows a count badge when user action is needed, and is the default when idle.
        /// </summary>
        private void UpdateTrayIconAndContextMenu()
        {
            // UpdateContextMenu touches WPF menu items, so it runs through the Dispatcher at Send
            // priority even when called from a WCF callback thread.
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(UpdateContextMenu));
            switch (PrisaRixWcfClient.AppStateData.AppState)
            {
                case AppState.Initializing:
                    StopIconAnimation();
                    _toolTipText = Constants.AppNameFull + Environment.NewLine + Strings.ToolTipAppStatusInitializing;
                    trayIcon.Icon = _iconDefault;
                    break;

                // Setting the icon right after starting the animation shows the active icon until
                // the first tick replaces it.
                case AppState.FindingUpdates:
                    _toolTipText = Constants.AppNameFull + Environment.NewLine + Strings.ToolTipAppStatusChecking;
                    if (!TrayIconAnimationIsActive)
                        StartIconAnimation();
                    trayIcon.Icon = _iconActive;
                    break;

                // No icon is set in this state; the animation timer drives the icon.
                case AppState.Downloading:
                    if (!TrayIconAnimationIsActive)
                        StartIconAnimation();

                    // The item in progress is one past the completed count. With 2 of 5 downloads
                    // finished, the values 3 and 5 are passed to the format string.
                    _toolTipText = Constants.AppNameFull + Environment.NewLine + string.Format(Strings.ToolTipAppStatusDownloading,
                        PrisaRixWcfClient.AppStateData.DownloadsCompleted + 1, PrisaRixWcfClient.AppStateData.Updates.Count);
                    break;

                case AppState.ReadyToDownload:
                    // On WWAN, ReadyToDownload prompts the user, so the icon shows a badge.
                    // Otherwise the download starts without asking and the icon keeps animating.
                    if (NetworkUtilsApi.IsNetworkConnected() && NetworkUtilsApi.NetworkConnectionIsWwan())
                    {
                        StopIconAnimation();
                        trayIcon.Icon = GetIconForNumber(PrisaRixWcfClient.AppStateData.Updates.Count);
                    }
                    else
                    {
                        if (!TrayIconAnimationIsActive)
                            StartIconAnimation();
                    }
                    _toolTipText = Constants.AppNameFull;
                    break;

                case AppState.Installing:
                    if (!TrayIconAnimationIsActive)
                        StartIconAnimation();
                    // Same one-past-completed numbering as downloads: 0 finished of 4 passes 1 and
                    // 4.
                    _toolTipText = Constants.AppNameFull + Environment.NewLine + string.Format(Strings.ToolTipAppStatusInstalling,
                        PrisaRixWcfClient.AppStateData.InstallationsCompleted + 1, PrisaRixWcfClient.AppStateData.Updates.Count);
                    break;

                case AppState.Scanned:
                case AppState.UpdatesComplete:
                    StopIconAnimation();
                    trayIcon.Icon = _iconDefault;
                    // A missing last-poll date shows only the app name instead of a date.
                    if (PrisaRixWcfClient.AppStateData.LastPollingTime == DateTime.MinValue)
                    {
                        Log.Debug("Got DateTime.MinValue for LastPollingTime; This should be fixed.");
                        _toolTipText = Constants.AppNameFull;
                    }

                    else
                    {
                        _toolTipText = Constants.AppNameFull + Environment.NewLine + String.Format(Strings.ToolTipAppStatusUpToDate, PrisaRixWcfClient.AppStateData.LastPollingTime.ToShortDateString());
                        // The next scan date appears only while auto-check is on; it comes from
                        // SetPollingTimer.
                        if (_autoCheckEnabled)
                            _toolTipText = _toolTipText + "\n" + string.Format(Strings.StringNextScan, _nextPollTime.ToShortDateString());
                    }
                    break;

                case AppState.ReadyToInstall:
                    StopIconAnimation();
                    // The badge shows the number of updates waiting, with 10 or more sharing the
                    // 9-plus icon.
                    trayIcon.Icon = GetIconForNumber(PrisaRixWcfClient.AppStateData.Updates.Count);
                    AppStateData asd = PrisaRixWcfClient.AppStateData;
                    if (asd.Updates != null)
                    {
                        var count = asd.Updates.Count;
                        if (count == 1)
                            _toolTipText = Constants.AppNameFull + Environment.NewLine + Strings.MessageReadyToInstallSingle;
                        else
                            _toolTipText = Constants.AppNameFull + Environment.NewLine + String.Format(Strings.MessageReadyToInstallMultiple, count);
                    }
                    break;

                case AppState.OperationCanceled:
                    StopIconAnimation();
                    trayIcon.Icon = _iconDefault;
                    _toolTipText = Constants.AppNameFull + Environment.NewLine + String.Format(Strings.ToolTipAppStatusCanceled, PrisaRixWcfClient.AppStateData.LastPollingTime.ToShortDateString());
                    if (_autoCheckEnabled)
                        _toolTipText = _toolTipText + "\n" + string.Format(Strings.StringNextScan, _nextPollTime.ToShortDateString());
                    break;
                case AppState.InstallingBios:
                    if (!TrayIconAnimationIsActive)
                        StartIconAnimation();
                    _toolTipText = Constants.AppNameFull + Environment.NewLine + Strings.ToolTipInstallingBios;
                    break;
                // States without a case here, including Initializing-like unknowns, stop animating
                // and show the default icon and plain name.
                default:
                    StopIconAnimation();
                    trayIcon.Icon = _iconDefault;
                    _toolTipText = Constants.AppNameFull;
                    break;
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Decides whether the install prompt may appear. A manual check always passes. With
        /// auto-check off and no manual check, it fails. With auto-check on, a changed set of
        /// updates resets the "later" count and reminder interval and passes. An unchanged set
        /// fails once the count reaches 20.
        /// </summary>
        private bool ShouldWeShowUpdatesReadyToInstallToaster(List<Update> updates)
        {
            // Example: auto-check off and a scheduled poll gives false. The same updates after the
            // menu's "Check for Updates" give true.
            if (!_autoCheckEnabled && !_manualCheckForUpdates)
            {
                Log.Info("AutoCheck is not enabled and this is not a manual poll; not showing the 'Updates Ready To Install Toaster'");
                return false;
            }

            if (_autoCheckEnabled && !_manualCheckForUpdates)
            {
                // Resetting the interval to 0 here makes the next "later" click start again at one
                // hour.
                if (IsThisNewSetOfUpdates(updates))
                {
                    Log.Debug("This is a new set of updates");
                    ResetInstallLaterButtonClickCount();
                    _installUpdatesReminderInterval = Convert.ToInt64(TimeSpan.FromHours(0).TotalMilliseconds);
                }
                else if (GetInstallLaterClickCount() >= RemindLaterClickLimit)
                {
                    Log.Info("User has clicked 'Remind me later' " + RemindLaterClickLimit + " times; not showing the 'Updates Ready To Install Toaster'");
                    return false;
                }
            }

            // Reached for manual checks, new sets and unchanged sets under the limit.
            return true;
        }

        /// <summary>
        /// Same rules as the install gate, but using the download "later" count and the download
        /// reminder interval.
        /// </summary>
        private bool shouldWeShowUpdatesReadyToDownloadToaster(List<Update> updates)
        {
            if (!_autoCheckEnabled && !_manualCheckForUpdates)
            {
                Log.Info("AutoCheck is not enabled and this is not a manual poll; not showing the 'Updates Ready To Download Toaster'");
                return false;
            }


            // Only scheduled polls with auto-check on look at the package history and click limit.
            if (_autoCheckEnabled && !_manualCheckForUpdates)
            {
                if (IsThisNewSetOfUpdates(updates))
                {
                    Log.Debug("This is a new set of updates");
                    ResetDownloadLaterButtonClickCount();
                    _downloadUpdatesReminderInterval = Convert.ToInt64(TimeSpan.FromHours(0).TotalMilliseconds);
                    // The set is saved here now, so its install prompt won't see it as new.
                    ResetInstallLaterButtonClickCount();
                    _installUpdatesReminderInterval = Convert.ToInt64(TimeSpan.FromHours(0).TotalMilliseconds);
                }
                else if (GetDownloadLaterClickCount() >= RemindLaterClickLimit)
                {
                    Log.Info("User has clicked 'Remind me later' " + RemindLaterClickLimit + " times; not showing the 'Updates Ready To Download Toaster'");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares the current update package IDs with the set saved after the previous download
        /// or install prompt. Any current ID missing from the saved set, or any saved ID missing
        /// now, counts as new. The field _updatesFromLastPoll is overwritten with the saved set as
        /// a side effect.
        /// </summary>
        private bool IsThisNewSetOfUpdates(List<Update> updates)
        {
            _updatesFromLastPoll = new List<string>();

            try
            {
                // Example: a stored "A_B_" splits to "A", "B" and "". The empty piece is skipped
                // below, leaving A and B.
                var packageIds = RegistryHelper.GetSetting(ConfigKey.UpdatesFromLastPoll, String.Empty).Split('_');
                foreach (var packageId in packageIds)
                {
                    if (packageId != String.Empty)
                        _updatesFromLastPoll.Add(packageId);
                }
            }
            catch (Exception exception)
            {
                Log.Debug("Error reading UpdatesFromLastPoll registry entry : " + exception.ToString());
            }

            if ( _updatesFromLastPoll == null)
            {
                return true;
            }

            
            // Example against saved {A, B}: current {A, B} returns false; {A, B, C} sets
            // newSetOfUpdates; {A} sets deletedUpdates. With nothing saved, any non-empty current
            // list counts as new, and an empty list against an empty history does not.
            var newSetOfUpdates = false;
            var deletedUpdates = false;

            foreach (Update u in updates)
            {
                var matchFound = false;
                foreach( var package in _updatesFromLastPoll)
                {
                    if( u.PackageId == package)
                    {
                       matchFound=true;
                       break;
                    }
                }
                if (!matchFound)
                {
                    newSetOfUpdates = true;
                    break;
                }
            } 
            
            // This second pass catches removals that the first pass cannot see, for example when
            // the current list is a strict subset of the saved one.
            foreach (var package in _updatesFromLastPoll)
            {
                var matchFound = false;
                foreach (Update u in updates)
                {
                    if (u.PackageId == package)
                    {
                        matchFound = true;
                        break;
                    }
                }
                if (!matchFound)
                {
                    deletedUpdates = true;
                    break;
                }
            }
            if ( newSetOfUpdates || deletedUpdates)
                return true;

            return false;
        }

        #region Menu Event Handlers


        /// <summary>
        /// Event handler for exit event - this occurs when the user clicks 'Exit' button through user interface.
        /// </summary>
        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("User clicked 'Exit'.");
            // Marks the close as user-initiated, so Window_Closed also closes the WCF connection.
            UserShutdown = true;
            Close();
        }

        #region SysTrayMenuEvents
        /// <summary>
        /// The menu item is not declared checkable in the XAML, so a click does not flip IsChecked
        /// on its own. The handler reads the current state and switches it. The logged "On" or
        /// "Off" is the state before the click.
        /// </summary>
        private void SysTrayMenuEnabled_OnClick(object sender, RoutedEventArgs e)
        {
            //Check for Event Logging
            MiscUtils.LogEventToDaws(new Event { EventType = EventType.PreferenceChanged, ItemName = "Enable Auto-check", AdditionalData1 = SysTrayMenuAutoCheck.IsChecked?"On":"Off" });


            bool wasChecked = SysTrayMenuAutoCheck.IsChecked;


            // Off becomes on: the setting is stored through the service, the menu is checked and a
            // poll starts at once.
            if (!wasChecked)
            {
                PrisaRixWcfClient.SetAppSetting(ConfigKey.AutoCheckEnabled, 1);
                SysTrayMenuAutoCheck.IsChecked = true;
                _autoCheckEnabled = true;

                _pollingTimer.Change(TimeSpan.FromMilliseconds(0), TimeSpan.FromMilliseconds(-1));
            }
            else
            {
                // Turning auto-check off leaves the polling timer running. Polls continue, but the
                // gates stop scheduled polls from raising toasters.
                PrisaRixWcfClient.SetAppSetting(ConfigKey.AutoCheckEnabled, 0);
                SysTrayMenuAutoCheck.IsChecked = false;
                _autoCheckEnabled = false;
            }
        }


        /// <summary>
        /// A user-initiated check bypasses the battery gate and the toaster gating, and runs the
        /// poll directly on the UI thread.
        /// </summary>
        private void SysTrayMenuCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            //Check For Event Logging
            MiscUtils.LogEventToDaws(new Event { EventType = EventType.PreferenceChanged, ItemName = "Check for Updates" });

            // allow a manual pop - which means if there are updates.. always pop!
            _manualCheckForUpdates = true;

            // value used by the service to determine how to handle a late toast scenario
            PrisaRixWcfClient.SetAppSetting(ConfigKey.ManualCheckForUpdates, 1);
            
            // This exact string is what PollingTimerExpired compares against. Any other value is
            // treated as a scheduled poll, which clears the manual flag.
            PollingTimerExpired("User Clicked Menu Item");
        }

        private void SysTrayMenuInstallUpdates_Click(object sender, RoutedEventArgs e)
        {
            //Check For Event Logging
            MiscUtils.LogEventToDaws(new Event { EventType = EventType.PreferenceChanged, ItemName = "Install Updates..." });

            Log.Info("User clicked 'Install Updates' from the menu.");
            // Opening from the menu skips ShouldWeShowUpdatesReadyToInstallToaster, so the
            // remind-later limit does not apply.
            ShowUpdatesReadyToInstallToaster(PrisaRixWcfClient.AppStateData.Updates);
        }

        private void SysTrayMenuDownloadUpdates_Click(object sender, RoutedEventArgs e)
        {
            //Check For Event Logging
            MiscUtils.LogEventToDaws(new Event { EventType = EventType.PreferenceChanged, ItemName = "Download Updates..." });

            Log.Info("User clicked 'Download Updates' from the menu.");
            // Also ungated, so the download prompt appears regardless of network type or click
            // count.
            ShowUpdatesReadyToDownloadToaster(PrisaRixWcfClient.AppStateData.Updates);
        }

        private void TrayIcon_TrayBalloonTipClicked(object sender, RoutedEventArgs e)
        {
        }

        private void TrayIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
        }
        
        private void SysTrayMenuLaunchSupportUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The service tag is appended to the support address. Any failure, including
                // reading the tag, is only logged.
                string serviceTag = ServiceTagWrapper.GetServiceTag();
                string ourl = "http://torritix.example/support/home/product-support/servicetag/" + serviceTag;


                //Check For Event Logging
                MiscUtils.LogEventToDaws(new Event { EventType = EventType.PreferenceChanged, ItemName = "Torritix Online Support...", Url = ourl });


                // The address is handed to explorer.exe, which opens it with the default handler.
                ProcessStartInfo startInfo = new ProcessStartInfo("explorer.exe", ourl);
                Process.Start(startInfo);
            }
            catch (Exception exception)
            {
                Log.Warn("Error launching support URL.", exception);
            }
        }

        private void SysTrayMenuStopDownloads_Click(object sender, RoutedEventArgs e)
        {
            //Check For Event Logging
            MiscUtils.LogEventToDaws(new Event { EventType = EventType.PreferenceChanged, ItemName = "Stop Downloads" });
            // Cancellation is requested from the service; the state change that follows arrives
            // through AppStateDataChanged.
            PrisaRixWcfClient.CancelDownloads();
        }

        private AboutWindow _aboutWindow;
        private void SysTrayMenuAbout_Click(object sender, RoutedEventArgs e)
        {
            // A closed window reports IsLoaded false, so a new one is created. An open one is only
            // shown and focused, which keeps a single About window.
            if ((_aboutWindow == null) || !_aboutWindow.IsLoaded)
            {
                _aboutWindow = new AboutWindow();
                _aboutWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _aboutWindow.Show();
            }
            else
            {
                _aboutWindow.Show();
                _aboutWindow.Focus();
            }
        }

        #endregion //SysTrayMenuEvents

        #endregion //Menu Event Handlers

        private void TrayIcon_OnTrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {

        }

        #region Toast Button Clicked Event Handlers
        /// <summary>
        /// Dismissing the BIOS prompt re-arms the one-hour BIOS reminder.
        /// </summary>
        private void UserClickedUpdateBiosLater()
        {
            Log.Info("User clicked update BIOS later.");
            ToasterIsShowing = false;
            SetBiosReminderTimer();
        }
        /// <summary>
        /// Each "later" click raises the stored count and steps the reminder delay: 1 hour, then 4,
        /// then 16, then none. Twenty clicks on an unchanged set stop scheduled prompts.
        /// </summary>
        private void UserClickedInstallLaterButton()
        {
            Log.Info("User clicked install later button.");
            ToasterIsShowing = false;
            IncrementInstallLaterButtonClickCount();
            SetInstallUpdatesReminderTimer();
       
            //Check for event logging
            MiscUtils.LogEventToDaws(new Event { EventType = EventType.ActionPerformed, ItemName = "Install Later" });
        }

        private void UserClickedDownloadLaterButton()
        {
            Log.Info("User clicked download later button.");
            ToasterIsShowing = false;
            IncrementDownloadLaterButtonClickCount();
            SetDownloadUpdatesReminderTimer();

            // Unlike the install variant, this also clears the manual flag, so the reminder goes
            // through the normal gating.
            _manualCheckForUpdates = false;

            //Check for event logging
            MiscUtils.LogEventToDaws(new Event { EventType = EventType.ActionPerformed, ItemName = "Download Later" });
        }

        /// <summary>
        /// Each dismissal re-arms a fresh one-hour reboot reminder. There is no escalation and no
        /// click limit.
        /// </summary>
        private void UserClickedRebootLaterButton()
        {

            Log.Info("User clicked reboot later button.");
            ToasterIsShowing = false;
            SetRebootReminderTimer();

            //Check for event logging
            MiscUtils.LogEventToDaws(new Event { EventType = EventType.ActionPerformed, ItemName = "Reboot Later" });
        }

        #endregion


        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Log.Info("MainWindow closing event");
        }

        /// <summary>
        /// Replaces the default automation peer so UI Automation sees this window through
        /// _FakeWindowsPeer.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new _FakeWindowsPeer(this);
        }

        private class _FakeWindowsPeer : WindowAutomationPeer
        {
            public _FakeWindowsPeer(Window window) : base(window)
            {
            }

            /// <summary>
            /// Returning null gives automation clients no child elements for this window, so the
            /// tray content is not walked.
            /// </summary>
            protected override List<AutomationPeer> GetChildrenCore()
            {
                return null;
            }
        }

        /// <summary>
        /// Tears down after the window closes: the tray icon and About window are closed, and the
        /// WCF connection is closed only on a user exit. A five-second one-shot timer then forces
        /// process exit if the process is still running.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Log.Info("MainWindow closed event");
            Log.Info("Closing TrayIcon");
            trayIcon.Close();

            if (_aboutWindow != null)
                _aboutWindow.Close();

            // Closes requested by the service for shutdown or upgrade skip this, because the
            // service side is already going away.
            if (UserShutdown)
                CloseWcfConnection();

            Log.Info("Setting app killer timer...");
            // SelfDestruct calls Environment.Exit(0) if the process has not ended within five
            // seconds of the window closing.
            new Timer(SelfDestruct, null, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(-1));
        }

        /// <summary>
        /// Closes the client connection only if it is still open. Errors are logged as warnings so
        /// shutdown continues.
        /// </summary>
        private static void CloseWcfConnection()
        {
            try
            {
                Log.Info("Attempting to close WCF connection from main window.");
                if (PrisaRixWcfClient.ConnectionIsOpen())
                    PrisaRixWcfClient.CloseConnection();
                Log.Info("WCF Connection Closed.");
            }
            catch (Exception e)
            {
                Log.WarnFormat("Error closing wcf connection (this is not a big deal): {0}", e.Message);
            }
        }

        private static void SelfDestruct(object obj)
        {
            // Exit code 0 is used even for this forced exit.
            Log.Warn("App has not exited within allotted time; Calling Environment.Exit(0)");
            Environment.Exit(0);
        }

        /// <summary>
        /// hwnd and oldParent are stored so ShowHidden can undo the message-only reparenting.
        /// </summary>
        private IntPtr hwnd;
        private IntPtr oldParent;

        // hook called so we can subscribe to WM messages
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook is added only when the window has a Win32 source; without one no window
            // messages are handled.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;

            if (source != null)
            {
                // As a child of HWND_MESSAGE, the window never shows on screen or in the taskbar,
                // but it can still receive posted messages through WndProc.
                hwnd = source.Handle;

                // set parent to HWND_MESSAGE to make a message-only window.
                oldParent = Win32Helper.SetParent(hwnd, (IntPtr)HWND_MESSAGE);
                Visibility = Visibility.Hidden;

                // WM handler
                source.AddHook(WndProc);
            }
        }

        // un-hide the window and show the app
        public void ShowHidden()
        {
            // Restores the parent saved in OnSourceInitialized before showing and activating the
            // window.
            Win32Helper.SetParent(hwnd, oldParent);
            Show();
            Activate();
        }

        // handle all WM messages here
        // the relevant ones (they show the intro balloon) are:
        // 867  (0x363)
        // 5309 (0x14bd)
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Returns IntPtr.Zero and never sets handled, so every message, including the one
            // acted on, continues to default processing.
            switch (msg)
            {
                // 1024 is WM_USER. Only the exact wParam and lParam pair checked below shows the
                // intro balloon; any other pair is just logged.
                case 1024: // WM_USER + 0, fun universal constant
                    {
                        Log.InfoFormat("Got message '{0} {1}'", wParam, lParam);

                        // is it the right 2 constants?
                        if ((int)wParam == 867 && (int)lParam == 5309)
                            trayIcon.ShowBalloonTip(Constants.AppNameFull, Strings.MessageIntro, BalloonIcon.Info);
                        break;
                    }
            }

            return IntPtr.Zero;
        }



        /// <summary>
        /// Returns true for every call and reads no stored state.
        /// </summary>
        private static bool UserHasAgreedToEula()
        {
            return true;
        }



        /// <summary>
        /// Animation runs on a one-second thread-pool timer. Stopping only clears the flag; the
        /// next tick sees it, disposes the timer and nulls the field.
        /// </summary>
        private int iconAnimationCounter = 0;
        private void StopIconAnimation()
        {
            TrayIconAnimationIsActive = false;
        }

        private Timer _animationTimer;
        /// <summary>
        /// Callers check TrayIconAnimationIsActive first, so a running animation is not restarted.
        /// ChangeIcon_OnClick calls this without that check.
        /// </summary>
        private void StartIconAnimation()
        {
            iconAnimationCounter = 0;
            TrayIconAnimationIsActive = true;
            if (_animationTimer != null) _animationTimer.Dispose();
            // Due time 0 fires the first tick at once, then once every 1000 ms.
            _animationTimer = new Timer(ChangeIconForAnimation, null, 0, 1000);
        }

        private bool TrayIconAnimationIsActive = false;





        /// <summary>
        /// Each tick first checks the flag, then moves to the next frame. Example: counter 1 picks
        /// index 1 and counter 2 picks index 0, alternating over _iconsForAnimation.
        /// </summary>
        private void ChangeIconForAnimation(object obj)
        {
            // Disposing from inside the callback ends the timer, so a stopped animation costs at
            // most one more tick.
            if (!TrayIconAnimationIsActive)
            {
                if (_animationTimer != null)
                {
                    _animationTimer.Dispose();
                    _animationTimer = null;
                }
                return;
            }

            iconAnimationCounter++;
            trayIcon.Icon = _iconsForAnimation[iconAnimationCounter % 2];
        }



        private void ChangeIcon_OnClick(object sender, RoutedEventArgs e)
        {
            StartIconAnimation();
        }

        private void ShowBiosToaster_OnClick_OnClick(object sender, RoutedEventArgs e)
        {
            ShowBiosInstallingToaster();
        }

        private void SysTrayMenuShowBiosToaster_OnClick(object sender, RoutedEventArgs e)
        {
            ShowBiosReadyToInstallToaster();
        }

        /// <summary>
        /// System sleep can delay the one-shot polling timer. On resume, the schedule is recomputed
        /// from the last poll time, so an overdue poll fires immediately. Suspend needs no action.
        /// </summary>
        private void OnPowerChange(object s, PowerModeChangedEventArgs e)
        {
            Log.InfoFormat("Power change detected.  Mode: {0}", e.Mode);
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    Log.InfoFormat("Setting polling timer due to system resume.");
                    // This disposes the earlier polling timer and creates a new one.
                    SetPollingTimer();
                    break;
                case PowerModes.Suspend:
                    break;
            }
        }
    }
}
