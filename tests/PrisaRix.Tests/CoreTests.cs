using System.IO;
using NUnit.Framework;
using PrisaRix.Core;
using PrisaRix.Core.Constants;
using PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.Tests
{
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
