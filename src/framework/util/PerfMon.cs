/*
 * Keeps four thread counters for the scan-task and remote-task pools in one shared instance. Each
 * Inc method adds one when its argument is true and subtracts one when it is false. It uses
 * Interlocked, so calls from several threads don't lose updates.
 */
using System.Threading;

namespace com.branovik.agent.framework.util
{
    /// <summary>
    /// The pools' thread counters, held in memory.
    /// </summary>
    public class PerfMon
    {
        /// <summary>
        /// Built once, when the class is first used; every caller shares it through Instance.
        /// </summary>
        private static PerfMon instance = new PerfMon();
        private int scanTaskBusyThreads;
        private int scanTaskIdleThreads;
        private int remoteTaskBusyThreads;
        private int remoteTaskIdleThreads;

        public static PerfMon Instance
        {
            get { return instance; }
        }

        public void IncScanTaskBusyThreads(bool increment) { Interlocked.Add(ref scanTaskBusyThreads, increment ? 1 : -1); }
        public void IncScanTaskIdleThreads(bool increment) { Interlocked.Add(ref scanTaskIdleThreads, increment ? 1 : -1); }
        public void IncRemoteTaskBusyThreads(bool increment) { Interlocked.Add(ref remoteTaskBusyThreads, increment ? 1 : -1); }
        public void IncRemoteTaskIdleThreads(bool increment) { Interlocked.Add(ref remoteTaskIdleThreads, increment ? 1 : -1); }
    }
}
