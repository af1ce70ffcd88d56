/*
 * Saved settings for MaxBackupManager maintenance: upgrade and install attempt counters, and a
 * TriState enabled flag that starts as UnknownState.
 */
using System;
using com.branovik.agent.framework;

namespace com.branovik.agent.MaxBackupManagerMaintenance
{
    public class MaxBackupManagerConfig : XmlConfig<MaxBackupManagerConfig>
    {
        public int AttemptedCountForUpgrade { get; set; }
        public int AttemptedCountForInstall { get; set; }
        public TriState Enabled { get; set; }
    }
}
