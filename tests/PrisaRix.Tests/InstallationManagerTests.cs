/*
 * Exercises the InstallationManager singleton on throwaway copies of the catalog packages. The
 * tests cover refusals for low battery, a bad hash, a missing signature or a missing file,
 * exit-code handling, the plug-in and BIOS paths, process timeouts and interruption by Dispose.
 * Results are read from side effects: attempt counts in State.Default, the last line of the DAWS
 * event log, registry settings and the reboot log. The tests run one at a time because they change
 * process-wide environment variables and share the singleton, the Controller state and these
 * files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DawsClient;
using NUnit.Framework;
using PrisaRix.Core;
using PrisaRix.Core.Constants;
using PrisaRix.Core.Drivers.Models.SystemUpdateInfo;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService;
using PrisaRix.WindowsService.Plugin;

namespace PrisaRix.Tests
{
    /// <summary>
    /// InstallationManager's checks, exit-code rules, plug-in and BIOS paths, on copies of the
    /// signed catalog packages.
    /// </summary>
    [NonParallelizable]
    public class InstallationManagerTests
    {
        /// <summary>
        /// Climbs five levels from the test output folder to the service's Debug/net48 catalog. If
        /// that build is absent, File.Copy and XDocument.Load throw.
        /// </summary>
        internal static readonly string CatalogFolder = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory,
            "../../../../../PrisaRix.WindowsService/bin/Debug/net48/catalog"));

        /// <summary>
        /// Each call copies the package into a fresh GUID-named temp folder, so tests that damage
        /// or delete the file never touch another test's copy. PackageId is that folder path, which
        /// makes it unique, and the assertions search event lines for it. The hash comes from the
        /// catalog.xml entry whose File attribute matches, and First throws if there is none.
        /// </summary>
        private static UpdateInfo CopyOfPackage(string file, string args, string componentType = "Driver")
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var path = Path.Combine(folder, file);
            Directory.CreateDirectory(folder);
            System.IO.File.Copy(Path.Combine(CatalogFolder, file), path);
            var package = XDocument.Load(Path.Combine(CatalogFolder, "catalog.xml")).Root.Elements()
                .First(p => (string)p.Attribute("File") == file);
            var updateInfo = new UpdateInfo
            {
                PackageId = folder, DisplayName = file, Version = "A09", ComponentType = componentType,
                DownloadUrl = path, RemoteFilePath = path, LocalDestinationDirectory = folder, LocalPath = path,
                Hash = (string)package.Attribute("Hash"), SilentInstall = true, CommandLineArgs = args
            };
            // Built last because the PluginAdaptor constructor reads DisplayName, Version,
            // LocalPath and CommandLineArgs.
            updateInfo.PlugInAdapter = new PluginAdaptor(updateInfo);
            return updateInfo;
        }

        /// <summary>
        /// Looks up the failed-install record by RemoteFilePath and returns its NumAttempts, or 0
        /// when no record exists.
        /// </summary>
        private static int DnrAttempts(UpdateInfo updateInfo)
        {
            return State.Default.SuccessfulDUPInstalls.FailedInstalls.Where(f => f.FileName == updateInfo.RemoteFilePath)
                .Select(f => f.NumAttempts).SingleOrDefault();
        }

        private static string LastDawsEvent()
        {
            // The stub writes tab-separated fields in the order time, source, type, exit code,
            // AdditionalData1 and so on. So "\t" + code + "\t" + PackageId matches an exit code
            // followed by that package's additional data.
            return System.IO.File.ReadAllLines(DawsEventClient.EventLogPath).Last();
        }

        [Test]
        public void InstallUpdateRefusesPackagesThatFailTheChecks()
        {
            int exitCode;
            var lowBattery = CopyOfPackage("NetworkDriver.exe", "0");
            // The stub Win32Helper reads this variable. It is cleared in finally so later tests
            // see the default of 100 percent.
            Environment.SetEnvironmentVariable("PRISARIX_BATTERY_PERCENT", "5");
            try
            {
                Assert.IsFalse(InstallationManager.Instance.InstallUpdate(lowBattery, out exitCode));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PRISARIX_BATTERY_PERCENT", null);
            }
            // A refusal for low battery is expected to record no attempt.
            Assert.AreEqual(0, DnrAttempts(lowBattery));

            var tampered = CopyOfPackage("NetworkDriver.exe", "0");
            // "00" cannot match the catalog hash. The manager is expected to delete the file,
            // report HashMismatch and record one attempt.
            tampered.Hash = "00";
            Assert.IsFalse(InstallationManager.Instance.InstallUpdate(tampered, out exitCode));
            Assert.IsFalse(System.IO.File.Exists(tampered.LocalPath));
            StringAssert.Contains("\t" + ExitCodes.HashMismatch + "\t" + tampered.PackageId, LastDawsEvent());
            Assert.AreEqual(1, DnrAttempts(tampered));

            var unsigned = CopyOfPackage("NetworkDriver.exe", "0");
            // Overwriting the file with text strips its Authenticode signature, so the signer
            // check fails.
            System.IO.File.WriteAllText(unsigned.LocalPath, "not signed");
            Assert.IsFalse(InstallationManager.Instance.InstallUpdate(unsigned, out exitCode));
            StringAssert.Contains("\t" + ExitCodes.CertificateCheckFailure + "\t" + unsigned.PackageId, LastDawsEvent());

            var missing = CopyOfPackage("NetworkDriver.exe", "0");
            System.IO.File.Delete(missing.LocalPath);
            Assert.IsFalse(InstallationManager.Instance.InstallUpdate(missing, out exitCode));
            Assert.AreEqual(1, DnrAttempts(missing));
        }

        [Test]
        public void ExitCodeTwoIsAnInstallThatAwaitsAReboot()
        {
            int exitCode;
            var update = CopyOfPackage("NetworkDriver.exe", "2");

            Assert.IsTrue(InstallationManager.Instance.InstallUpdate(update, out exitCode));
            Assert.AreEqual(2, exitCode);
            Assert.AreEqual(UpdateStatus.PendingReboot, update.Status);
            // An exit code of 2 is expected to leave three attempts recorded.
            Assert.AreEqual(3, DnrAttempts(update));
        }

        [Test]
        public void PluginInstallReportsRetryAndDownloadErrors()
        {
            int exitCode;
            // The catalog stub prints args[1] as the status. Here the plug-in outputs
            // "RETRY_AFTER_30M|A09|ToolPlugin.exe|<log>", and the manager is expected to turn that
            // into exit code 30 and a false result.
            var plugin = CopyOfPackage("ToolPlugin.exe", "RETRY_AFTER_30M", "plugin");

            Assert.IsFalse(InstallationManager.Instance.InstallUpdate(plugin, out exitCode));
            Assert.AreEqual(30, exitCode);

            ((PluginAdaptor)plugin.PlugInAdapter).downLoadFailed = true;
            // OnError puts the error name in AdditionalData1, so the last event line should
            // contain ERR_DOWNLOADS.
            Assert.IsFalse(InstallationManager.Instance.InstallUpdate(plugin, out exitCode));
            StringAssert.Contains("ERR_DOWNLOADS", LastDawsEvent());
        }

        [Test]
        public void InstallBiosCountsAttemptsAndReboots()
        {
            // Seeds one prior attempt, so a single InstallBIOS call should raise the count to 2.
            RegistryHelper.SaveSetting(ConfigKey.LastBiosRevInstalled, "A09");
            RegistryHelper.SaveSetting(ConfigKey.BiosInstallAttempts, 1);
            // The reboot log persists across runs, so the test counts its lines as a baseline
            // instead of expecting an empty file.
            var reboots = System.IO.File.Exists(Win32Helper.RebootLogPath) ? System.IO.File.ReadAllLines(Win32Helper.RebootLogPath).Length : 0;

            // With no integer argument, the stub exits 0 and the install succeeds, which adds
            // exactly one reboot line.
            var bios = CopyOfPackage("BIOS_A01.exe", "");
            Assert.IsTrue(InstallationManager.Instance.InstallBIOS(bios));

            Assert.AreEqual(2, RegistryHelper.GetSetting(ConfigKey.BiosInstallAttempts, 0));
            Assert.AreEqual(1, RegistryHelper.GetSetting(ConfigKey.BiosInstallAttempted, 0));
            Assert.AreEqual(reboots + 1, System.IO.File.ReadAllLines(Win32Helper.RebootLogPath).Length);
            Assert.IsFalse(InstallationManager.Instance.InstallationInProgress);
            Assert.AreEqual(3, DnrAttempts(bios));

            // The stub exits 1, so the install fails and no reboot line is added.
            var failing = CopyOfPackage("BIOS_A01.exe", "1");
            Assert.IsFalse(InstallationManager.Instance.InstallBIOS(failing));
            Assert.AreEqual(1, DnrAttempts(failing));
            Assert.AreEqual(reboots + 1, System.IO.File.ReadAllLines(Win32Helper.RebootLogPath).Length);
        }

        [Test]
        public void SilentInstallersHaveTheirOutputReadAndAreKilledAtTheTimeout()
        {
            int exitCode;
            var manager = (InstallationManager)InstallationManager.Instance;
            // This needs a Unix-like host with /bin/sh. The command writes 200000 lines to stdout
            // and then to stderr, enough to fill pipe buffers if either stream is left undrained.
            var chatty = new ProcessStartInfo("/bin/sh", "-c \"seq 200000; seq 200000 >&2\"");

            var run = Task.Run(() => manager.RunAppFromService(chatty, true, out int code));
            // The 30-second bound turns a hang on a full pipe into a test failure.
            Assert.IsTrue(run.Wait(30000) && run.Result, "A chatty installer blocked on its output");
            Assert.IsTrue(manager.RunAppFromServiceWithTimeout(chatty, 30, out exitCode));

            var slow = CopyOfPackage("BIOS_A01.exe", "");
            // "--slow 0" makes the stub sleep 15 seconds, so a one-second timeout must give false
            // and an exit code of -1.
            Assert.IsFalse(manager.RunAppFromServiceWithTimeout(new ProcessStartInfo(slow.LocalPath, "--slow 0"), 1, out exitCode));
            Assert.AreEqual(-1, exitCode);
            // Polls every 100 ms for up to 5 seconds, scanning each /proc cmdline for the package
            // path, to confirm the process was killed and not merely abandoned.
            Assert.That(() => Directory.GetDirectories("/proc").Any(process => FileContains(Path.Combine(process, "cmdline"), slow.LocalPath)),
                Is.False.After(5000, 100), "The installer still runs after the timeout");
        }

        /// <summary>
        /// A process can exit between listing /proc and reading its cmdline, and some files are
        /// unreadable. Any exception therefore counts as not containing the text.
        /// </summary>
        private static bool FileContains(string file, string text)
        {
            try
            {
                return System.IO.File.ReadAllText(file).Contains(text);
            }
            catch (Exception)
            {
                return false;
            }
        }

        [Test]
        public void DisposeDuringAnInstallRaisesInstallInterrupted()
        {
            // "--slow 0" keeps the installer running for 15 seconds, long enough for Dispose to
            // land mid-install.
            var update = CopyOfPackage("NetworkDriver.exe", "--slow 0");
            UpdateInfo interrupted = null;
            EventHandler<OnInstallEventArgs> onInterrupted = (sender, e) => interrupted = e.UpdateInfo;
            InstallationManager.Instance.InstallInterrupted += onInterrupted;
            InstallationManager.Instance.Initialize();
            try
            {
                Controller.Instance.SetState(AppState.Installing);
                InstallationManager.Instance.QueueForInstall(update);
                // Queuing the same update twice is expected to leave only one pending entry.
                InstallationManager.Instance.QueueForInstall(update);
                Assert.AreEqual(1, InstallationManager.Instance.PendingEventsCount);
                // Waits up to 5 seconds for the worker to pick up the install before disposing.
                InstallationManager.Instance.PingWorkingThread();
                Assert.That(() => InstallationManager.Instance.InstallationInProgress, Is.True.After(5000, 100));

                InstallationManager.Instance.Dispose();

                // The interrupted event must carry the very same UpdateInfo object, now marked as
                // failed.
                Assert.AreSame(update, interrupted);
                Assert.AreEqual(UpdateStatus.UpdateFailed, update.Status);
            }
            finally
            {
                // Removes the handler and restores the Scanned state, so later tests neither run
                // with Installing nor receive this test's events.
                InstallationManager.Instance.InstallInterrupted -= onInterrupted;
                Controller.Instance.SetState(AppState.Scanned);
            }
        }
    }
}
