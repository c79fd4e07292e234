// Stand-in for the DAWS telemetry client: events are recorded as lines in a file a run can read,
// instead of being sent to the DAWS server.
using System;
using System.IO;

namespace DawsClient
{
    public enum EventType
    {
        InstallationSkipped,
        InstallationCompleted,
        BiosUpdateActionError,
        ActionPerformed,
        PreferenceChanged
    }

    public class Event
    {
        public EventType EventType { get; set; }
        public string AdditionalData1 { get; set; }
        public int ExitCode { get; set; }
        public string Url { get; set; }
        public string Filename { get; set; }
        public long? FileSize { get; set; }
        public string FileVersion { get; set; }
        public string ItemName { get; set; }
        public string EventTrackingCode { get; set; }
    }

    public static class DawsEventClient
    {
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// File the stand-in appends each event to, one tab-separated line per event.
        /// </summary>
        public static string EventLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrisaRix", "daws-events.log");

        public static void Send(Event evt, string source)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(EventLogPath));
            var line = string.Join("\t", DateTime.Now.ToString("s"), source, evt.EventType, evt.ExitCode,
                evt.AdditionalData1, evt.ItemName, evt.Url, evt.Filename, evt.FileSize, evt.FileVersion, evt.EventTrackingCode);
            lock (SyncRoot)
                File.AppendAllText(EventLogPath, line + Environment.NewLine);
        }
    }
}
