using System.IO;
using NUnit.Framework;
using PrisaRix.Core;
using PrisaRix.Core.Constants;
using PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.Tests
{
    /// <summary>
    /// Keeps the tests' state, DAWS events and reboots apart from those of a service run on this machine.
    /// </summary>
    [SetUpFixture]
    public class TestFiles
    {
        [OneTimeSetUp]
        public void UseTemporaryFiles()
        {
            var folder = Path.Combine(Path.GetTempPath(), "PrisaRix.Tests");
            Directory.CreateDirectory(folder);
            State.StatePath = Path.Combine(folder, "State.xml");
            DawsClient.DawsEventClient.EventLogPath = Path.Combine(folder, "daws-events.log");
            Win32Helper.RebootLogPath = Path.Combine(folder, "reboot.log");
        }
    }

    public class CoreTests
    {
        [Test]
        public void SettingsRoundTripThroughTheRegistry()
        {
            RegistryHelper.SaveSetting(ConfigKey.LastBiosRevInstalled, "A07");
            RegistryHelper.SaveSetting(ConfigKey.BiosInstallAttempts, 2);

            Assert.AreEqual("A07", RegistryHelper.GetSetting(ConfigKey.LastBiosRevInstalled, "A00"));
            Assert.AreEqual(2, RegistryHelper.GetSetting(ConfigKey.BiosInstallAttempts, 0));
            Assert.IsTrue(RegistryHelper.SettingExists(ConfigKey.BiosInstallAttempts));
        }

        [Test]
        public void HashCheckComparesTheFileWithTheCatalogHash()
        {
            var path = Path.GetTempFileName();
            System.IO.File.WriteAllText(path, "abc");
            var update = new UpdateInfo
            {
                LocalPath = path,
                Hash = "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD"
            };

            Assert.IsTrue(update.MatchesExpectedHash());
            System.IO.File.WriteAllText(path, "abd");
            Assert.IsFalse(update.MatchesExpectedHash());
            Assert.IsFalse(update.IsSignedByTorritix());
        }
    }
}
