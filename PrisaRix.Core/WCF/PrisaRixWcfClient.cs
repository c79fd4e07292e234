/*
 * Holds the tray app's side of the duplex channel. The constructor opens one channel and keeps it
 * in the static _service, so the static request methods send through the channel most recently
 * created. Pushes from the service arrive in the instance callback methods, which keep
 * AppStateData and PrevAppStateData current and forward each push to the static events the tray's
 * UI subscribes to. Initialize has to follow a successful open; the service pushes only to trays
 * it has registered that way.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using PrisaRix.Core.Constants;

namespace PrisaRix.Core.WCF
{
    /// <summary>
    /// The tray app's duplex connection to the service. Calls go out through the static methods;
    /// the service's pushes arrive as the static events, one at a time and in order; a call to the
    /// service made while handling one lets the next in (Reentrant).
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
    public class PrisaRixWcfClient : IPrisaRixCallback
    {
        private static readonly log4net.ILog Log = Logging.GetClientLogger();
        private static IPrisaRixService _service;

        /// <summary>
        /// Both start as empty instances, so before the first push readers see AppState
        /// Initializing with no updates instead of null.
        /// </summary>
        public static AppStateData AppStateData { get; private set; } = new AppStateData();
        public static AppStateData PrevAppStateData { get; private set; } = new AppStateData();

        public static event Action OnServiceShuttingDown;
        public static event Func<string, bool> OnPingTrayApp;
        public static event Action OnEnableAutoCheckCallback;
        public static event Action<AppStateData> OnSetAppStateData;
        public static event Action<string> OnInitializeComplete;
        public static event Action OnAboutToUpgrade;

        /// <summary>
        /// The endpoint the service listens on: net.tcp on this machine, port from the ServicePort setting.
        /// </summary>
        public static Uri ServiceAddress
        {
            get { return new Uri($"net.tcp://localhost:{RegistryHelper.GetSetting(ConfigKey.ServicePort, ConfigDefault.ServicePort)}/PrisaRix"); }
        }

        public static NetTcpBinding CreateBinding()
        {
            // ReceiveTimeout at MaxValue keeps the session open however long the service goes
            // without sending.
            return new NetTcpBinding(SecurityMode.None) { ReceiveTimeout = TimeSpan.MaxValue };
        }

        /// <summary>
        /// Opens the connection; CommChannelState tells whether it opened.
        /// </summary>
        public PrisaRixWcfClient()
        {
            try
            {
                // InstanceContext(this) makes this object the target of the service's callbacks.
                // If creating or opening the channel throws, the error is only logged, and
                // CommChannelState then reports Closed, Faulted or the state of an earlier
                // channel.
                var factory = new DuplexChannelFactory<IPrisaRixService>(new InstanceContext(this), CreateBinding(),
                    new EndpointAddress(ServiceAddress));
                _service = factory.CreateChannel();
                ((ICommunicationObject)_service).Open();
            }
            catch (Exception ex)
            {
                Log.Error("Could not connect to the service.", ex);
            }
        }

        public static CommunicationState CommChannelState
        {
            // Without any channel the state reads Closed instead of throwing.
            get { return _service == null ? CommunicationState.Closed : ((ICommunicationObject)_service).State; }
        }

        /// <summary>
        /// Registers this client for the service's pushes.
        /// </summary>
        public void Initialize()
        {
            _service.Initialize();
        }

        public static bool ConnectionIsOpen()
        {
            return CommChannelState == CommunicationState.Opened;
        }

        public static void CloseConnection()
        {
            ((ICommunicationObject)_service).Close();
        }

        public static void RequestState()
        {
            _service.RequestState();
        }

        public static void PollForUpdates()
        {
            _service.PollForUpdates();
        }

        public static void Download(List<Update> updates)
        {
            _service.Download(updates);
        }

        public static void CancelDownloads()
        {
            _service.CancelDownloads();
        }

        public static void Install(List<Update> updates)
        {
            _service.Install(updates);
        }

        public static void InstallBios(List<Update> updates)
        {
            _service.InstallBios(updates);
        }

        public static void SetAppSetting(ConfigKey key, int value)
        {
            _service.SetAppSetting(key, value);
        }

        public static void SetAppSetting(ConfigKey key, string value)
        {
            _service.SetAppSetting(key, value);
        }

        public void SetAppStateData(AppStateData appStateData)
        {
            // The old state is kept before the new one replaces it, so handlers can compare the
            // two; both are set before the event fires.
            PrevAppStateData = AppStateData;
            AppStateData = appStateData;
            OnSetAppStateData?.Invoke(appStateData);
        }

        public void InitializeComplete(string supported)
        {
            OnInitializeComplete?.Invoke(supported);
        }

        public bool PingTrayApp(string pingStr)
        {
            // With no handler the ping is answered false; with several, the result of the last
            // handler is returned.
            return OnPingTrayApp != null && OnPingTrayApp(pingStr);
        }

        public void EnableAutoCheck()
        {
            OnEnableAutoCheckCallback?.Invoke();
        }

        public void ServiceShuttingDown()
        {
            OnServiceShuttingDown?.Invoke();
        }

        public void AboutToUpgrade()
        {
            OnAboutToUpgrade?.Invoke();
        }
    }
}
