/*
 * Integration tests run the Windows service in-process and drive it through the tray's WCF client.
 * Setup points the catalog URL at a local test catalog, clears the failed-install record, starts
 * the service and queues every app-state push. Each test then makes client calls and blocks until
 * a push with the expected state arrives. The tests run in order: the first polls, downloads and
 * installs, and the second changes settings and cancels. Teardown stops the service and restores
 * the default catalog URL.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using NUnit.Framework;
using PrisaRix.Core;
using PrisaRix.Core.Constants;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService;

namespace PrisaRix.Tests
{
    /// <summary>
    /// Drives the service the way the tray app does: the service's own start, the tray's WCF client,
    /// and the catalog stand-in the build puts beside the service.
    /// </summary>
    [NonParallelizable]
    public class ServiceTests
    {
        /// <summary>
        /// Gives the test public calls into OnStart and OnStop, so the service runs without being
        /// installed.
        /// </summary>
        private class ServiceHost : Program
        {
            public void Start() { OnStart(new string[0]); }
            public new void Stop() { OnStop(); }
        }

        /// <summary>
        /// Pushes from the service are added here in arrival order, and WaitFor takes them out.
        /// </summary>
        private readonly BlockingCollection<AppStateData> _pushes = new BlockingCollection<AppStateData>();
        private ServiceHost _service;

        [OneTimeSetUp]
        public void StartServiceAndConnect()
        {
            RegistryHelper.SaveSetting(ConfigKey.CatalogUrl, new Uri(Path.Combine(InstallationManagerTests.CatalogFolder, "catalog.xml")).AbsoluteUri);
            // Starts the attempt counts asserted in the first test from an empty record.
            State.Default.SuccessfulDUPInstalls.FailedInstalls.Clear();
            _service = new ServiceHost();
            _service.Start();
            // Subscribing before Initialize means no push sent while connecting is lost.
            PrisaRixWcfClient.OnSetAppStateData += _pushes.Add;
            new PrisaRixWcfClient().Initialize();
        }

        [OneTimeTearDown]
        public void StopService()
        {
            _service.Stop();
            RegistryHelper.SaveSetting(ConfigKey.CatalogUrl, ConfigDefault.CatalogUrl);
        }

        /// <summary>
        /// Pushes with other states are taken and dropped. Each take waits up to 60 seconds, so the
        /// test fails only if the service goes quiet for a minute, not after a total time.
        /// </summary>
        private AppStateData WaitFor(AppState appState)
        {
            AppStateData data;
            do
                Assert.IsTrue(_pushes.TryTake(out data, 60000), "No push of " + appState);
            while (data.AppState != appState);
            return data;
        }

        /// <summary>
        /// Returns null when the package is absent. It throws if the id appears twice.
        /// </summary>
        private static Update Find(AppStateData data, string packageId)
        {
            return data.Updates.SingleOrDefault(u => u.PackageId == packageId);
        }

        [Test, Order(1)]
        public void PollDownloadAndInstallFromTheCatalog()
        {
            PrisaRixWcfClient.PollForUpdates();
            var found = WaitFor(AppState.ReadyToDownload);
            Assert.AreEqual(4, found.Updates.Count);

            PrisaRixWcfClient.Download(found.Updates);
            var downloaded = WaitFor(AppState.ReadyToInstall);
            Assert.AreEqual(4, downloaded.DownloadsCompleted);
            Assert.IsTrue(System.IO.File.Exists(Find(downloaded, "NET01").LocalPath));

            PrisaRixWcfClient.Install(downloaded.Updates);
            var done = WaitFor(AppState.UpdatesComplete);
            Assert.AreEqual(4, done.InstallationsCompleted);
            Assert.AreEqual(UpdateStatus.UpdateSuccessful, Find(done, "NET01").Status);
            Assert.AreEqual(UpdateStatus.UpdateFailed, Find(done, "AUD01").Status);
            Assert.AreEqual(UpdateStatus.UpdateSuccessful, Find(done, "PLG01").Status);
            StringAssert.Contains("Tool Plug-in", System.IO.File.ReadAllText(DawsClient.DawsEventClient.EventLogPath));

            var dnr = State.Default.SuccessfulDUPInstalls.FailedInstalls;
            // The re-poll below expects NET01, recorded with three attempts, to be left out, and
            // AUD01, recorded with one, to still be offered.
            Assert.AreEqual(3, dnr.Single(f => f.FileName.EndsWith("NetworkDriver.exe")).NumAttempts);
            Assert.AreEqual(1, dnr.Single(f => f.FileName.EndsWith("AudioDriver.exe")).NumAttempts);

            PrisaRixWcfClient.PollForUpdates();
            var again = WaitFor(AppState.ReadyToDownload);
            Assert.IsNull(Find(again, "NET01"));
            Assert.IsNotNull(Find(again, "AUD01"));
        }

        [Test, Order(2)]
        public void SettingsAndCancelReachTheService()
        {
            var autoCheckCallbacks = new System.Threading.SemaphoreSlim(0);
            // Each callback adds one count to the semaphore.
            PrisaRixWcfClient.OnEnableAutoCheckCallback += () => autoCheckCallbacks.Release();
            // The static calls now go through this second tray's connection.
            new PrisaRixWcfClient().Initialize();

            PrisaRixWcfClient.SetAppSetting(ConfigKey.AutoCheckEnabled, 1);
            PrisaRixWcfClient.SetAppSetting(ConfigKey.UpdatesFromLastPoll, "AUD01_");

            Assert.AreEqual(1, RegistryHelper.GetSetting(ConfigKey.AutoCheckEnabled, 0));
            Assert.AreEqual("AUD01_", RegistryHelper.GetSetting(ConfigKey.UpdatesFromLastPoll, ""));
            Assert.IsTrue(autoCheckCallbacks.Wait(10000), "The first tray was not told");

            PrisaRixWcfClient.CancelDownloads();
            WaitFor(AppState.OperationCanceled);
            // The earlier Wait used up one count, so zero here means the first tray was the only
            // one called back.
            Assert.AreEqual(0, autoCheckCallbacks.CurrentCount, "The tray that asked was told too");
        }
    }
}
