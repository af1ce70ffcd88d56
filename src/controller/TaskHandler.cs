/*
 * Holds four task tables that Update rebuilds from server config items, each item becoming a
 * DTORequest keyed by its TaskID as a string. Update fills fresh tables and then swaps in
 * synchronized wrappers, so a caller that fetched a table earlier keeps the old one. Only the
 * tables for the given config type are replaced; the others stay as they were.
 */
using System.Collections;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;

namespace com.branovik.agent.controller
{
    /// <summary>
    /// The scan, action, asset discovery and interface discovery tasks the server sent, keyed by
    /// task id.
    /// </summary>
    public class TaskHandler
    {
        private Hashtable scanTaskTable = new Hashtable();
        private Hashtable actionTaskTable = new Hashtable();
        private Hashtable assetTaskTable = new Hashtable();
        private Hashtable interfaceTaskTable = new Hashtable();

        public Hashtable GetScanTaskTable() { return scanTaskTable; }
        public Hashtable GetActionTaskTable() { return actionTaskTable; }
        public Hashtable GetAssetTaskTable() { return assetTaskTable; }
        public Hashtable GetInterfaceTaskTable() { return interfaceTaskTable; }

        /// <summary>
        /// Replaces the tasks of one area. A DiscoveryJob whose DiscoveryType is Interface goes to
        /// the interface table.
        /// </summary>
        internal void Update(CheckConfigAdapter.ConfigType configType, T_KeyValuePair[][] items)
        {
            var tasks = new Hashtable();
            var interfaceTasks = new Hashtable();
            // A missing or non-numeric TaskID makes TaskID throw before the swap, leaving every
            // table unchanged. A repeated TaskID keeps the last item.
            foreach (T_KeyValuePair[] item in items)
            {
                Hashtable settings = ServerProxy.ToHashtable(item);
                // Routing by DiscoveryType happens for every config type, but interfaceTasks is
                // stored only for DiscoveryJob.
                var task = new DTORequest(settings);
                ((string)settings["DiscoveryType"] == "Interface" ? interfaceTasks : tasks)[task.TaskID.ToString()] = task;
            }
            // Any other config type builds the tables and then discards them.
            switch (configType)
            {
                case CheckConfigAdapter.ConfigType.ScanTask:
                    scanTaskTable = Hashtable.Synchronized(tasks);
                    break;
                case CheckConfigAdapter.ConfigType.ActionTask:
                    actionTaskTable = Hashtable.Synchronized(tasks);
                    break;
                case CheckConfigAdapter.ConfigType.DiscoveryJob:
                    assetTaskTable = Hashtable.Synchronized(tasks);
                    interfaceTaskTable = Hashtable.Synchronized(interfaceTasks);
                    break;
            }
        }
    }
}
