/*
 * Saved settings for integrated backup maintenance: TriState enabled and frozen flags and an
 * install-attempt limit that defaults to 0.
 */
using System;
using com.branovik.agent.framework;

namespace com.branovik.agent.IntegratedBackupMaintenance
{
    public class IntegratedBackupConfig : XmlConfig<IntegratedBackupConfig>
    {
        public TriState Enabled { get; set; }
        public TriState Frozen { get; set; }
        public int MaxAttemptsForInstall { get; set; }
    }
}
