/*
 * Saved settings for AVDefender maintenance: attempt counters for upgrade, install and module
 * install, each with a limit that defaults to 3, plus flags for on-access exclusions, a
 * third-party AV check (on by default) and aggressive cleanup.
 */
using com.branovik.agent.framework;

namespace com.branovik.agent.AVDefenderMaintenance
{
    public class AVDefenderConfig : XmlConfig<AVDefenderConfig>
    {
        public int AttemptedCountForUpgrade { get; set; }
        public int AttemptedCountForInstall { get; set; }
        public int AttemptedCountForModuleInstall { get; set; }
        public int MaxAttemptsForUpgrade { get; set; } = 3;
        public int MaxAttemptsForInstall { get; set; } = 3;
        public int MaxAttemptsForModuleInstall { get; set; } = 3;
        public bool AddOnAccessExclusions { get; set; }
        public bool CheckForThirdPartyAvBeforeUpgrade { get; set; } = true;
        public bool AvAggressiveCleanupAttempted { get; set; }
    }
}
