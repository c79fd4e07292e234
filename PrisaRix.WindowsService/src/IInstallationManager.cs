/*
 * Declares what the service uses to drive installs: it can queue updates and wake the worker, or
 * install a BIOS or update directly. It watches progress through three events that carry an
 * OnInstallEventArgs. The manager is disposable, and the event arguments cannot be changed once
 * they are built.
 */
using System;
using System.Security.Principal;
using PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// What the service sees of the InstallationManager singleton.
    /// </summary>
    interface IInstallationManager : IDisposable
    {
        bool InstallationInProgress { get; }
        int PendingEventsCount { get; }

        event EventHandler<OnInstallEventArgs> InstallStarted;
        event EventHandler<OnInstallEventArgs> InstallCompleted;
        event EventHandler<OnInstallEventArgs> InstallInterrupted;

        void Initialize();
        void QueueForInstall(UpdateInfo updateInfo);
        void PingWorkingThread();
        bool InstallBIOS(UpdateInfo updateInfo);
        bool InstallUpdate(UpdateInfo updateInfo, out int exitCode);
        /// <summary>
        /// Write-only, so callers can hand over an identity but cannot read it back through this
        /// interface.
        /// </summary>
        WindowsIdentity ClientIdentity { set; }
    }

    public class OnInstallEventArgs : EventArgs
    {
        /// <summary>
        /// An exit code of -1 means the caller gave no code.
        /// </summary>
        public OnInstallEventArgs(UpdateInfo updateInfo, bool isInstalled, int exitCode = -1)
        {
            UpdateInfo = updateInfo;
            IsInstalled = isInstalled;
            ExitCode = exitCode;
        }

        public UpdateInfo UpdateInfo { get; private set; }
        public bool IsInstalled { get; private set; }
        public int ExitCode { get; private set; }
    }
}
