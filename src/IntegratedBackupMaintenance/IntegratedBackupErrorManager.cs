using System.Collections;
using System.IO;
using com.branovik.agent.framework;

namespace com.branovik.agent.IntegratedBackupMaintenance
{
    /// <summary>
    /// Reads the errors the backup maintenance records in config/IntegratedBackupErrors.txt, one
    /// "error type TAB first-error ticks TAB last message" line each.
    /// </summary>
    public class IntegratedBackupErrorManager
    {
        private static IntegratedBackupErrorManager instance = new IntegratedBackupErrorManager();

        public static IntegratedBackupErrorManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Error type to { first-error DateTime ticks, last message }.
        /// </summary>
        public Hashtable GetAllMessageHolders()
        {
            var messageHolders = new Hashtable();
            string path = ConfigFile.PathOf("IntegratedBackupErrors.txt");
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] fields = line.Split(new[] { '\t' }, 3);
                    if (fields.Length == 3)
                    {
                        messageHolders[fields[0]] = new[] { fields[1], fields[2] };
                    }
                }
            }
            return messageHolders;
        }
    }
}
