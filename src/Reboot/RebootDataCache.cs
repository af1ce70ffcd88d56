using com.branovik.agent.framework;
using com.branovik.agent.framework.util;

namespace com.branovik.agent.Reboot
{
    /// <summary>
    /// The reboot requests made in this run, by type.
    /// </summary>
    public class RebootDataCache
    {
        private static RebootDataCache instance = new RebootDataCache();

        public static RebootDataCache Instance
        {
            get { return instance; }
        }

        public DictionarySerializable<string, MaintenanceData> CachedRebootData { get; set; } = new DictionarySerializable<string, MaintenanceData>();
    }
}
