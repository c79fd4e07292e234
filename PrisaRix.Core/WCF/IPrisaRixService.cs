/*
 * Declares the WCF duplex contract between the tray app and the service. A session is required so
 * the service can keep each tray's callback channel, which Initialize registers. Initialize and
 * the two SetAppSetting calls wait for the service; every other request is one-way and returns
 * before the work is done.
 */
using System.Collections.Generic;
using System.ServiceModel;
using PrisaRix.Core.Constants;

namespace PrisaRix.Core.WCF
{
    /// <summary>
    /// What the tray app asks of the service; results come back through IPrisaRixCallback.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IPrisaRixCallback))]
    public interface IPrisaRixService
    {
        [OperationContract]
        void Initialize();

        [OperationContract(IsOneWay = true)]
        void RequestState();

        [OperationContract(IsOneWay = true)]
        void PollForUpdates();

        [OperationContract(IsOneWay = true)]
        void Download(List<Update> updates);

        [OperationContract(IsOneWay = true)]
        void CancelDownloads();

        [OperationContract(IsOneWay = true)]
        void Install(List<Update> updates);

        [OperationContract(IsOneWay = true)]
        void InstallBios(List<Update> updates);

        /// <summary>
        /// WCF operations need distinct names, so the two overloads are exposed as SetAppSettingInt
        /// and SetAppSettingString.
        /// </summary>
        [OperationContract(Name = "SetAppSettingInt")]
        void SetAppSetting(ConfigKey key, int value);

        [OperationContract(Name = "SetAppSettingString")]
        void SetAppSetting(ConfigKey key, string value);
    }

    public interface IPrisaRixCallback
    {
        [OperationContract(IsOneWay = true)]
        void SetAppStateData(AppStateData appStateData);

        [OperationContract(IsOneWay = true)]
        void InitializeComplete(string supported);

        /// <summary>
        /// The only callback that is not one-way: the service waits for the tray's bool.
        /// </summary>
        [OperationContract]
        bool PingTrayApp(string pingStr);

        [OperationContract(IsOneWay = true)]
        void EnableAutoCheck();

        [OperationContract(IsOneWay = true)]
        void ServiceShuttingDown();

        [OperationContract(IsOneWay = true)]
        void AboutToUpgrade();
    }
}
