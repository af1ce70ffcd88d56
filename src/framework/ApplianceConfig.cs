namespace com.branovik.agent.framework
{
    public class ApplianceConfig : XmlConfig<ApplianceConfig>
    {
        public int ApplianceID { get; set; }
        public int MaxThreads { get; set; } = 10;
        public bool IsXMPPAllowed { get; set; }
        public long GenericFilesTimestamp { get; set; }
        /// <summary>
        /// Ticks of the most recent reboot request, written by RebootManager through
        /// SetPendingRebootTS.
        /// </summary>
        public long PendingRebootTS { get; set; }
        public string PendingReboots { get; set; } = string.Empty;
        public string ServerURL { get; set; } = "http://127.0.0.1:8080/";
        public string ProbeRepositoryURL { get; set; } = "tcp://127.0.0.1:8082/ProbeRepository";
        public int MonitorPort { get; set; } = 8081;

        public void SetPendingRebootTS(long timestamp)
        {
            PendingRebootTS = timestamp;
        }

        public void SetPendingReboots(string pendingReboots)
        {
            PendingReboots = pendingReboots;
        }
    }
}
