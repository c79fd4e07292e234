/*
 * Keeps the service's persisted State as a lazily loaded single instance. Default reads State.xml
 * on first use, and Save writes the whole object back through the same XmlSerializer. Both run
 * under SyncRoot, so a load and a save never overlap. Changes made to Default stay in memory until
 * Save is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using File = PrisaRix.Core.Constants.File;

namespace PrisaRix.Core
{
    /// <summary>
    /// The service's persisted state, kept in State.xml under File.DataPath so it survives a restart.
    /// </summary>
    public class State
    {
        private static readonly log4net.ILog Log = Logging.GetWinServiceLogger();
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(State));
        private static readonly object SyncRoot = new object();
        private static State _default;

        public static string StatePath = Path.Combine(File.DataPath, "State.xml");

        public static State Default
        {
            get
            {
                // The first read loads the file; later reads return the same instance, so every
                // caller shares and changes one object.
                lock (SyncRoot)
                    return _default ?? (_default = Load());
            }
        }

        /// <summary>
        /// The do-not-retry list: packages installed (NumAttempts 3) or failed (one attempt each).
        /// </summary>
        public FailedInstallList SuccessfulDUPInstalls { get; set; } =
            new FailedInstallList { FailedInstalls = new List<FailedInstallList.FailedInstall>() };

        public void Save()
        {
            lock (SyncRoot)
            {
                // CreateDirectory does nothing when the folder exists; File.Create then replaces
                // the whole of State.xml.
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
                using (var stream = System.IO.File.Create(StatePath))
                    Serializer.Serialize(stream, this);
            }
        }

        private static State Load()
        {
            try
            {
                if (System.IO.File.Exists(StatePath))
                    using (var stream = System.IO.File.OpenRead(StatePath))
                        return (State)Serializer.Deserialize(stream);
            }
            catch (Exception ex)
            {
                // A missing file, as on a first run, is not an error: it skips the read and falls
                // through to a new State. Only a file that can't be opened or parsed is logged
                // here.
                Log.Error("Could not read " + StatePath + "; starting with a new state.", ex);
            }
            return new State();
        }
    }

    public class FailedInstallList
    {
        public List<FailedInstall> FailedInstalls { get; set; }

        public class FailedInstall
        {
            public string FileName { get; set; }
            public int NumAttempts { get; set; }
        }
    }
}
