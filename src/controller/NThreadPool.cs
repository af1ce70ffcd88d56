/*
 * A bounded pool of NWorkerThread objects handed out one per task. getWorkerThread reuses an idle
 * worker from a synchronized queue, or creates a new one while fewer than the configured maximum
 * exist, and otherwise returns null. Each handed-out worker sits in a synchronized busy map keyed
 * by its ID until it reports back through workCompleteNotification, which moves it to the idle
 * queue. Pools named ScanTaskThreadPool or RemoteTaskThreadPool also adjust PerfMon busy and idle
 * counters on each move, and Close stops every worker only once the agent status is STOP.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using log4net;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework;
using com.branovik.agent.framework.rpc;
using com.branovik.agent.framework.util;
using com.branovik.agent.controller.pluginadapter;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace com.branovik.agent.controller
{
	public class NThreadPool: INThreadPool
	{
		private static AgentLog Logger = 
			new AgentLog(log4net.LogManager.GetLogger(
				typeof(NThreadPool)), null, null);

        /// <summary>
        /// Only an initial value: every getWorkerThread call that is not refused for STOP replaces
        /// it with ApplianceConfig.Instance.MaxThreads.
        /// </summary>
        private int poolSize = 0;		
		private String poolName;
		/// <summary>
		/// Counts workers ever created and is never decremented, Close included; it supplies the
		/// IDs "1", "2", … and the value GetTotalThreadCount reports.
		/// </summary>
		private int threadCounter = 0;

        private Queue idleThreadQueue;
        private Hashtable busyThreadMap;

        public NThreadPool(int numberOfThreads, String name)
        {
            // The Synchronized wrappers make each single call thread-safe; the capacity given is
            // only an initial size, not a limit.
            idleThreadQueue = Queue.Synchronized(new Queue(numberOfThreads));
            busyThreadMap = Hashtable.Synchronized(new Hashtable(numberOfThreads));

            poolSize = numberOfThreads;
            poolName = name;
        }

        /// <summary>
        /// Returns null when the agent status is STOP or the pool is full, so callers must check
        /// for null before use.
        /// </summary>
        public NWorkerThread getWorkerThread(string taskID)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("getWorkerThread: taskID:{0} begin", taskID);
            }
            NWorkerThread thread = null;

            if (StatusMachine.Instance.Status == AgentStatus.STOP)
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Agent/Probe status is set to STOP, can not get a worker thread.");
                }
                return thread;
            }
            else
            {
                // For example, with MaxThreads 8, eight workers created and none idle, neither
                // branch below runs: a warning is logged and null returned. Lowering MaxThreads
                // below the created count stops new workers, but idle ones are still reused.
                poolSize = ApplianceConfig.Instance.MaxThreads;
            }

            if (idleThreadQueue.Count > 0)
            {
                thread = (NWorkerThread)idleThreadQueue.Dequeue();
                busyThreadMap.Add(thread.getId(), thread);

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("getWorkerThread: Retrieving idle worker thread: " + thread.getId());
                }
                if (poolName == "ScanTaskThreadPool")
                {
                    PerfMon.Instance.IncScanTaskBusyThreads(true);
                    // A reused worker leaves the idle queue, so the idle counter drops as the busy
                    // counter rises; a newly created worker only raises the busy counter.
                    PerfMon.Instance.IncScanTaskIdleThreads(false);
                }
                else if (poolName == "RemoteTaskThreadPool")
                {
                    PerfMon.Instance.IncRemoteTaskBusyThreads(true);
                    PerfMon.Instance.IncRemoteTaskIdleThreads(false);
                }

				
			}
            else if (threadCounter < poolSize)
            {
                threadCounter++;
                String id = threadCounter.ToString();
                thread = new NWorkerThread(id, this);
                busyThreadMap.Add(thread.getId(), thread);
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Successfuly created worker thread: " + thread.getId());
                }
                if (poolName == "ScanTaskThreadPool")
                {
                    PerfMon.Instance.IncScanTaskBusyThreads(true);
                }
                else if (poolName == "RemoteTaskThreadPool")
                {
                    PerfMon.Instance.IncRemoteTaskBusyThreads(true);
                }
			}
            else if (Logger.IsWarnEnabled)
            {
                Logger.Warn("** THREAD POOL MAXED: no idle worker threads available. **");
            }			
            if (Logger.IsDebugEnabled)
			{
				Logger.DebugFormat("getWorkerThread: taskID:{0} End", taskID);
			}
			return thread;			
		}

		/// <summary>
		/// Moves the worker from busy to idle; Hashtable.Remove ignores a missing key, so the
		/// worker is queued as idle even if it was not in the busy map.
		/// </summary>
		public void workCompleteNotification(NWorkerThread worker)
		{
			if (Logger.IsDebugEnabled)
			{
				Logger.Debug("NThreadPool.workCompleteNotification() : Begin");
			}    			
			busyThreadMap.Remove(worker.getId());
			
			idleThreadQueue.Enqueue(worker);
			if (poolName == "ScanTaskThreadPool")
			{
				PerfMon.Instance.IncScanTaskBusyThreads(false);
				PerfMon.Instance.IncScanTaskIdleThreads(true);
			}
			else if (poolName == "RemoteTaskThreadPool")
			{
				PerfMon.Instance.IncRemoteTaskBusyThreads(false);
				PerfMon.Instance.IncRemoteTaskIdleThreads(true);
			}
            
			if (Logger.IsDebugEnabled)
			{
				Logger.Debug("NThreadPool.workCompleteNotification() : End");
			}
		}

        /// <summary>
        /// Does nothing unless the agent status is STOP. A failure stopping one worker is logged
        /// and the rest are still stopped.
        /// </summary>
        public void Close()
        {
			if (StatusMachine.Instance.Status == AgentStatus.STOP)
			{
				try
				{
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("NThreadPool.Close() : Begin");
                    }                    
                    // Enumeration runs over a copy, so changes to busyThreadMap while workers are
                    // being stopped cannot break the loop.
                    foreach (NWorkerThread busyThread in ((Hashtable)busyThreadMap.Clone()).Values)
                    {
                        try
                        {
                            if (busyThread != null)
                            {
                                busyThread.Stop();
                            }
                        }
                        catch (Exception ex)
                        {
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.Error("Failed to terminate thread.", ex);
                            }
                        }
                    }
                    busyThreadMap.Clear();
                    while (idleThreadQueue.Count > 0)
                    {
                        NWorkerThread idleThread = null;
                        try
                        {
                            idleThread = (NWorkerThread)idleThreadQueue.Dequeue();
                            if (idleThread != null)
                            {
                                idleThread.Stop();
                            }
                        }
                        catch (Exception ex)
                        {
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.Error("Failed to terminate thread.", ex);
                            }
                        }

                    }
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("NThreadPool.Close() : End");
                    }
                }
                catch(Exception ex)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error(ex, ex);
                    }
                }
			}
        }

        /// <summary>
        /// Returns the live synchronized map itself, so callers see later changes and can change
        /// the pool's bookkeeping.
        /// </summary>
        public Hashtable GetBusyThreadTable()
        {
            return busyThreadMap;
        }

        public int GetTotalThreadCount()
        {
            return threadCounter;
        }
	}	
}
