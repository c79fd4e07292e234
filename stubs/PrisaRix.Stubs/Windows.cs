// Stand-ins for Windows itself: power status, reboot, System Restore and starting a program in the
// user's session. Battery and AC power come from the environment variables PRISARIX_BATTERY_PERCENT
// and PRISARIX_AC_POWER so a run can choose them; a reboot is recorded in reboot.log, not done.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrisaRix.Core
{
    public static class Win32Helper
    {
        public static string RebootLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrisaRix", "reboot.log");

        public static int BatteryLifePercent()
        {
            int percent;
            return int.TryParse(Environment.GetEnvironmentVariable("PRISARIX_BATTERY_PERCENT"), out percent) ? percent : 100;
        }

        public static bool AcPowerStatusOn()
        {
            return Environment.GetEnvironmentVariable("PRISARIX_AC_POWER") != "0";
        }

        public static void RebootMachine()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RebootLogPath));
            File.AppendAllText(RebootLogPath, DateTime.Now.ToString("s") + " reboot requested" + Environment.NewLine);
        }

        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
    }
}

namespace PrisaRix.Core.Unmanaged
{
    public static class SystemRestore
    {
        private static long _sequence;

        /// <summary>
        /// Returns the new restore point's sequence number.
        /// </summary>
        public static long StartRestorePoint(string name)
        {
            return Interlocked.Increment(ref _sequence);
        }

        public static bool EndRestorePoint(long sequence)
        {
            return sequence > 0 && sequence <= _sequence;
        }

        public static bool CancelRestorePoint(long sequence)
        {
            return sequence > 0 && sequence <= _sequence;
        }
    }

    public static class ImpersonationHelper
    {
        /// <summary>
        /// Starts the installer (in the user's session on Windows; here as this user) and waits for
        /// its exit code. False when it could not be started.
        /// </summary>
        public static bool InstallInteractively(ProcessStartInfo startInfo, out int exitCode)
        {
            exitCode = -1;
            try
            {
                startInfo.UseShellExecute = false;
                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
