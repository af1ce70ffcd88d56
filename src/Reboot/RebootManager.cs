/*
 * Collects reboot requests into one process-wide list with no duplicate types, and persists them.
 * Each request also writes the request time into the RebootDataCache entry for its type, then
 * stores the comma-joined list and the time's ticks in ApplianceConfig and saves it to disk.
 * GetPendingRebootDetails reads the same list and cache to build a text report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using log4net;

namespace com.branovik.agent.Reboot
{
    /// <summary>
    /// Records the reboots that maintenance work asks for, and lists them.
    /// </summary>
    public class RebootManager
    {
        private static RebootManager instance = new RebootManager();
        private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(RebootManager)));

        public static RebootManager Instance
        {
            get { return instance; }
        }

        public List<string> PendingRebootsList { get; private set; } = new List<string>();

        public void SetReboot(string rebootType)
        {
            if (logger.IsInfoEnabled) logger.Info("Reboot requested: " + rebootType);
            // The lock makes concurrent SetReboot calls add, cache and save one at a time, so each
            // save writes a list that matches the cache.
            lock (PendingRebootsList)
            {
                // A repeat request for a type keeps a single list entry, but still refreshes that
                // type's request time below.
                if (!PendingRebootsList.Contains(rebootType))
                {
                    PendingRebootsList.Add(rebootType);
                }
                DateTime now = DateTime.Now;
                RebootDataCache.Instance.CachedRebootData[rebootType] = new MaintenanceData { Type = rebootType, RequestTime = now };
                ApplianceConfig.Instance.SetPendingReboots(string.Join(",", PendingRebootsList));
                ApplianceConfig.Instance.SetPendingRebootTS(now.Ticks);
                ApplianceConfig.Instance.Save();
            }
        }

        public string GetPendingRebootDetails()
        {
            if (PendingRebootsList.Count == 0)
            {
                return "No reboot is pending.";
            }
            var details = new StringBuilder();
            // ToArray takes a snapshot, so the foreach walks a copy rather than the live list.
            foreach (string rebootType in PendingRebootsList.ToArray())
            {
                MaintenanceData data;
                details.Append(rebootType);
                // A type with no cache entry is listed without a time, e.g. "X\r\n" instead of "X
                // requested at ...\r\n".
                if (RebootDataCache.Instance.CachedRebootData.TryGetValue(rebootType, out data))
                {
                    details.Append(" requested at " + data.RequestTime.ToString("dd-MMM-yyyy HH:mm:ss"));
                }
                details.Append("\r\n");
            }
            return details.ToString();
        }
    }
}
