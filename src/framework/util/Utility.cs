using System;
using System.IO;

namespace com.branovik.agent.framework.util
{
    public static class Utility
    {
        /// <summary>
        /// Types the server sends on demand. They are logged, not tracked.
        /// </summary>
        public enum OnDemandConfigType
        {
            AssetScan,
            PatchScan,
            ApplianceLogs
        }

        /// <summary>
        /// Deletes the generic files' _metafile.txt in the agent's software repository folder and
        /// returns its path.
        /// </summary>
        public static string DeleteSISGenericFilesMetaFile()
        {
            string metaFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "repository", "GenericFiles", "_metafile.txt");
            File.Delete(metaFile);
            return metaFile;
        }
    }
}
