using System;
using System.Collections;
using System.Collections.Generic;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;

namespace com.branovik.agent.controller
{
    /// <summary>
    /// The remote execution tasks the server sent, keyed by task id, with each one's next start.
    /// </summary>
    public class RemoteTaskHandler
    {
        private Hashtable taskTable = new Hashtable();
        private Dictionary<string, DateTime> nextExecutionTime = new Dictionary<string, DateTime>();

        public Hashtable GetTaskTable()
        {
            return taskTable;
        }

        public Dictionary<string, DateTime> GetNextExecutionTime()
        {
            return nextExecutionTime;
        }

        /// <summary>
        /// Replaces the held tasks. Each one next starts ScanInterval seconds from now.
        /// </summary>
        public void Update(T_KeyValuePair[][] items)
        {
            var tasks = new Hashtable();
            var nextTimes = new Dictionary<string, DateTime>();
            foreach (T_KeyValuePair[] item in items)
            {
                Hashtable settings = ServerProxy.ToHashtable(item);
                var task = new DTORequest(settings);
                string taskId = task.TaskID.ToString();
                tasks[taskId] = task;
                nextTimes[taskId] = DateTime.Now.AddSeconds(Double.Parse((string)settings["ScanInterval"]));
            }
            taskTable = Hashtable.Synchronized(tasks);
            nextExecutionTime = nextTimes;
        }
    }
}
