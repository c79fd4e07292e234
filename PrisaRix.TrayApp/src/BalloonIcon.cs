namespace PrisaRix.TrayApp
{
    /// <summary>Standard balloon symbol; same order as H.NotifyIcon.Core.NotificationIcon.</summary>
    public enum BalloonIcon { None, Info, Warning, Error }
}
