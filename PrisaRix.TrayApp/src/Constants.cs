namespace PrisaRix.TrayApp
{
    /// <summary>Fixed names shown by the tray app.</summary>
    public static class Constants
    {
        public const string AppNameFull = "PrisaRix Update";
        public const string AppDisplayName = "PrisaRix";
    }
}
