using System.IO;
using NUnit.Framework;
using PrisaRix.Core;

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
}
