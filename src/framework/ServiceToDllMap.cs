/*
 * Keeps the ScanModule config as a table from integer service id to each module's settings table.
 * Update builds a new table and swaps in a synchronized wrapper, so readers see either the old set
 * or the new one.
 */
using System;
using System.Collections;
using com.branovik.agent.framework.serverproxy;

namespace com.branovik.agent.framework
{
    /// <summary>
    /// The monitoring modules the server lists in its ScanModule config, keyed by service id.
    /// </summary>
    public class ServiceToDllMap
    {
        private static ServiceToDllMap instance = new ServiceToDllMap();
        private Hashtable moduleMap = Hashtable.Synchronized(new Hashtable());

        public static ServiceToDllMap Instance
        {
            get { return instance; }
        }

        public Hashtable getModuleMap()
        {
            return moduleMap;
        }

        public string getModuleInfo(int serviceId)
        {
            // Keys were stored as boxed ints, so lookup with the int serviceId matches; an unknown
            // id returns null.
            Hashtable module = (Hashtable)moduleMap[serviceId];
            if (module == null)
            {
                return null;
            }
            return string.Format("ServiceID: {0}, Filename: {1}, Version: {2}, SHA1: {3}",
                serviceId, module["Filename"], module["Version"], module["SHA1"]);
        }

        public void Update(T_KeyValuePair[][] items)
        {
            var modules = new Hashtable();
            foreach (T_KeyValuePair[] item in items)
            {
                Hashtable module = ServerProxy.ToHashtable(item);
                // A later item with the same ServiceID replaces the earlier one. A missing or
                // non-numeric ServiceID throws before the swap and keeps the old map.
                modules[Int32.Parse((string)module["ServiceID"])] = module;
            }
            moduleMap = Hashtable.Synchronized(modules);
        }
    }
}
