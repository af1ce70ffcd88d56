/*
 * Submits final results for management tasks whose records are kept by
 * ManagementTaskMaintenanceConfig. Each pass of the Start loop rereads the stored process records
 * and automation-manager (AM) records, then waits five minutes. It then queues a placeholder
 * result for every AM record and for every recorded process that has exited, deleting each record
 * once its result is queued. A process that is still alive is handed once to a ProcessMonitor,
 * whose callback, ProcessCallback, submits the real exit code and deletes the record. The loop
 * ends through Stop when a pass leaves both in-memory lists empty.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Timers;
using System.Threading;
using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using com.branovik.agent.framework.security;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.factory;
using com.branovik.agent.framework.rpc;
using com.branovik.agent.controller.pluginadapter;


namespace com.branovik.agent.controller
{
	/// <summary>
	/// Singleton: the private constructor leaves Instance as the only way to reach an object, and
	/// building it creates the initial record file through ManagementTaskMaintenanceConfig.
	/// </summary>
	public class ManagementTaskMaintenance
	{
		private static ManagementTaskMaintenance instance = new ManagementTaskMaintenance();
		private AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ManagementTaskMaintenance)), null, null);

		/// <summary>
		/// Milliseconds in one minute, so the pass delay 5 * MINUTE is 300000 ms.
		/// </summary>
		private int MINUTE = 60*1000;

		private ArrayList list = new ArrayList(); // hold list of tasks running in processes.
		private ArrayList listAM = new ArrayList(); // hold list of AM tasks running in processes.
		/// <summary>
		/// IDs are only ever added here, never removed, so a RemoteExecutionID gets at most one
		/// monitor for the life of this object, even though its record is reread on every pass.
		/// </summary>
		private ArrayList monitoredExecutionIDs = new ArrayList(); // hold RemoteExecutionIDs already handed to a monitor.
		/// <summary>
		/// Used as the description of placeholder results that still carry status "0" and so are
		/// reported as successful activities.
		/// </summary>
		private static string MESSAGE_NO_EXIT_STATUS = "Process has exited but the exit status was not available.";
		private static string AM_MESSAGE_NO_EXIT_STATUS = "Policy has exited but the exit status was not available.";

		/// <summary>
		/// Read only between passes in Start, so a Stop from another thread takes effect only after
		/// the current pass, including its five-minute sleep, finishes.
		/// </summary>
		private bool keepRunning = true;
		private ManagementTaskMaintenance() 
		{
			ManagementTaskMaintenanceConfig.Instance.CreateInitialFile(logger);

		}

		/// <summary>
		/// Blocks the calling thread, running passes back to back until keepRunning is false; since
		/// each pass sleeps five minutes, passes start at least that far apart.
		/// </summary>
		public void Start()
		{
			logger.Info("ManagementTaskMaintenance:.Start start");

			while (keepRunning)
			{
				CheckStatusRegularTask();
			}
			
			logger.Info("ManagementTaskMaintenance:.Start end");
		}

		public void Stop()
		{
			int pid = Process.GetCurrentProcess().Id;
			logger.InfoFormat("ManagementTaskMaintenance Stop is being called. PID ({0})", pid);
			// Also reached from CheckStatusRegularTask itself once a pass has nothing left to
			// process.
			Done();
		}

		/// <summary>
		/// Only the in-memory lists are cleared; the stored records stay, and the next pass would
		/// replace these fields by rereading storage anyway.
		/// </summary>
		private void Done()
		{
			try
			{
				if (list != null)
				{
					list.Clear();
				}
				if (listAM != null)
				{
					listAM.Clear();
				}
				keepRunning = false;
			}
			catch (Exception e)
			{                
				logger.ErrorFormat("ManagementTaskMaintenance=>Done() threw an exception:{0}.", e.StackTrace);
			}
			
			int pid = Process.GetCurrentProcess().Id;
			logger.InfoFormat("***** ManagementTaskMaintenance timer stopped. ***** PID({0})", pid);
		}

        /// <summary>
        /// Taken only by ProcessCallback, so results from monitors finishing at the same moment are
        /// read, submitted and deleted one at a time; the pass loop does not take this lock.
        /// </summary>
        private object lockProcessing = new object();

		private void CheckStatusRegularTask()
		{
			try
			{
				if (logger.IsInfoEnabled)
				{
					logger.Info("ManagementTaskMaintenance=>CheckStatusRegularTask started.");
				}

				// Both fields are replaced on every pass, so anything removed from them in a
				// previous pass reappears here while its stored record exists.
				list = ManagementTaskMaintenanceConfig.Instance.GetRecords(logger);
				listAM = ManagementTaskMaintenanceConfig.Instance.GetAutomationManagerTaskRecords(logger);

				if (list != null)
				{
					if (logger.IsInfoEnabled)
					{
						logger.InfoFormat("Read maintenance records into memory. (Zero implies no data to submit) Size was: "+list.Count);
					}
				}

				if (listAM != null)
				{
					if (logger.IsInfoEnabled)
					{
						logger.InfoFormat("Read AM maintenance records into memory. (Zero implies no data to submit) Size was: "+listAM.Count);
					}
				}
				try
				{
					if (logger.IsInfoEnabled)
					{
						logger.Info("Management Task Maintenance is waiting for 5 minutes before continuing.");
					}
					// The sleep sits between reading the records and acting on them, so a record
					// read now is handled about five minutes later, with the process check made
					// after the wait.
					Thread.Sleep(5 * MINUTE);
				}
				catch (Exception ie)
				{
					if (logger.IsWarnEnabled)
					{
						logger.WarnFormat(" *** WARN ManagementTaskMaintenance Thread Sleep was interrupted. Reason: {0}", ie.Message);
					}
				}
				object[] listAMArray;
				if (listAM != null)
				{                
					// The loop walks a copy because it removes items from listAM; removing from an
					// ArrayList while a foreach enumerates that same list throws
					// InvalidOperationException.
					listAMArray = listAM.ToArray();
					logger.Info("AM Tasks Processing starting.");

					foreach (ManagementTaskMaintenanceConfig.AutomationManagerTaskStatusInfo processStatusInfo in listAMArray)
					{
						try
						{
							logger.InfoFormat("AM {0} has exited for RemoteExecutionID:{1}. Submitting results.", processStatusInfo.AutomationManagerTaskInstanceID, processStatusInfo.RemoteExecutionID);
							// No exit status is known for an AM task, so "0" is sent, which
							// CreateActivityResultData turns into a success status.
							String status = "0";
							String message = AM_MESSAGE_NO_EXIT_STATUS;
							String output = "Agent was restarted - no output is available.";

							ArrayList activityResultData = CreateActivityResultData(processStatusInfo.DeviceURI, processStatusInfo.UserName, status, message, output, processStatusInfo.StartTime);
							SendDeviceResult(GenerateTaskResult(activityResultData, processStatusInfo.RemoteExecutionID), processStatusInfo.RemoteExecutionID);                        
							// The record is deleted and the item removed only after its result is
							// queued; if any step throws, the item stays in listAM, so this pass
							// ends with a nonzero count and Start keeps looping.
							ManagementTaskMaintenanceConfig.Instance.DeleteAutomationManagerTaskRecord(processStatusInfo.RemoteExecutionID, logger); 
							listAM.Remove(processStatusInfo);
						}
						catch (Exception e)
						{
							logger.ErrorFormat("Failed to AM DeleteRecord {0} for reason:{1}", processStatusInfo.RemoteExecutionID, e.Message);
						}
					}                    
				}

				if (list != null)
				{
					logger.Info("Tasks Processing starting.");

					Object[] listArray = list.ToArray();

					foreach (Object data in listArray)
					{
						ManagementTaskMaintenanceConfig.ProcessStatusInfo processStatusInfo = (ManagementTaskMaintenanceConfig.ProcessStatusInfo) data;
						// The check is by process ID only, so any running process that has the
						// recorded ID counts as still running.
						if (!IsProcessRunning(processStatusInfo.ProcessID))
						{
							// Process is not running
							try
							{
								logger.InfoFormat("Process {0} has exited for RemoteExecutionID:{1}. Submitting results.", processStatusInfo.ProcessID, processStatusInfo.RemoteExecutionID);

								// This monitor gets only the execution ID and is used here just to
								// read the results of a process that has already exited.
								ProcessMonitor monitor = new ProcessMonitor(processStatusInfo.RemoteExecutionID, logger);
								ProcessMonitorResult result = monitor.GetResults();

								String description = MESSAGE_NO_EXIT_STATUS;
								String output = GetMessage(result);

								// Status "0" marks the activity successful; the fixed description
								// tells the server that no real exit code was available.
								ArrayList activityResultData = CreateActivityResultData(processStatusInfo.DeviceURI, processStatusInfo.UserName, "0", description, output, processStatusInfo.StartTime);

								SendDeviceResult(GenerateTaskResult(activityResultData, processStatusInfo.RemoteExecutionID), processStatusInfo.RemoteExecutionID);                        
								ManagementTaskMaintenanceConfig.Instance.DeleteRecord(processStatusInfo.RemoteExecutionID, logger); 
								list.Remove(processStatusInfo);
							}
							catch (Exception e)
							{
								logger.Error("Failed to submit ManagementTask status to server", e);
							}
						}
						else
						{
							// Process is still running
							logger.InfoFormat("Process {0} is still running for RemoteExecutionID:{1}", processStatusInfo.ProcessID, processStatusInfo.RemoteExecutionID);

							// A running process is handed to a monitor once and dropped from the
							// in-memory list. Its record stays on disk until ProcessCallback
							// deletes it, so a later pass that rereads it starts no second monitor.
							if (!monitoredExecutionIDs.Contains(processStatusInfo.RemoteExecutionID))
							{
								ProcessMonitor monitor = new ProcessMonitor(processStatusInfo.RemoteExecutionID, processStatusInfo.ProcessID, processStatusInfo.Timeout ,logger);
								monitor.StartMonitoring(new ProcessMonitor.CallbackDelegate(ProcessCallback));
								monitoredExecutionIDs.Add(processStatusInfo.RemoteExecutionID);
							}

							// Running processes leave the in-memory list whether or not a monitor
							// was just started, so they never keep the loop alive; their results
							// arrive later through ProcessCallback.
							list.Remove(processStatusInfo);                            
						}
					}
				}

				// For example, if two AM records submit and one exited process fails to submit,
				// list.Count is 1, so the counts are logged and Start runs another pass.
				if (list.Count == 0 && listAM.Count == 0)
				{
					if (logger.IsInfoEnabled)
					{
						logger.Info("All tasks were processed. Stopping the Maintenance thread.");
					}
					Stop();
				}
				else
				{
					if (logger.IsInfoEnabled)
					{
						logger.InfoFormat("[{0}] AM Tasks left to process.", listAM.Count);
					}
					if (logger.IsInfoEnabled)
					{
						logger.InfoFormat("[{0}] Tasks left to process.", list.Count);
					}
				}
			}
			catch (Exception e)
			{
				// Any exception ends this pass early but is not rethrown, so the Start loop
				// continues and the next pass rereads storage.
				logger.Warn("ManagementTaskMaintenance::CheckStatus" + e.Message);
			}
			finally
			{
				if (logger.IsInfoEnabled)
				{
					logger.Info("ManagementTaskMaintenance=>CheckStatusRegularTask exited.");
				}
			}
		}
		
		/// <summary>
		/// Rereads every stored process record and handles each whose ProcessID equals the
		/// monitored PID: exit code 0 gives status "0" and success, any other code such as 3 gives
		/// a failed activity. The description is left empty because the exit code carries the
		/// status.
		/// </summary>
		public void ProcessCallback(ProcessMonitorResult result)
		{
			lock (lockProcessing)
			{
				ArrayList list = ManagementTaskMaintenanceConfig.Instance.GetRecords(logger);

				foreach(Object data in list)
				{
					ManagementTaskMaintenanceConfig.ProcessStatusInfo processStatusInfo = (ManagementTaskMaintenanceConfig.ProcessStatusInfo) data;
					
					if (processStatusInfo.ProcessID == result.GetPid())
					{
						String output = GetMessage(result);
						String description = String.Empty; // Status will get picked up in the results.

						ArrayList activityResultData = CreateActivityResultData(processStatusInfo.DeviceURI, processStatusInfo.UserName, result.GetExitCode().ToString(), description, output, processStatusInfo.StartTime);
						SendDeviceResult(GenerateTaskResult(activityResultData, processStatusInfo.RemoteExecutionID), processStatusInfo.RemoteExecutionID);
						ManagementTaskMaintenanceConfig.Instance.DeleteRecord(processStatusInfo.RemoteExecutionID, logger);
					}
				}
			}
		}

		/// <summary>
		/// Flattens captured stream text onto one line by replacing each Environment.NewLine with
		/// "|||||" behind a label, so output "a" + NewLine + "b" becomes "|||||Output:a|||||b";
		/// with both streams empty the result is an empty string.
		/// </summary>
		private String GetMessage(ProcessMonitorResult result)
		{
			String msg = String.Empty;
			String error = result.GetStdError();
			String output = result.GetStdOutput();

			if (!String.IsNullOrEmpty(error))
			{
				msg = "|||||ErrorOutput:"+(error.Replace(Environment.NewLine, "|||||"));
			}
			if (!String.IsNullOrEmpty(output))
			{
				msg = "|||||Output:"+(output.Replace(Environment.NewLine, "|||||"));
			}

			return msg;
		}
	
		/// <summary>
		/// A linear scan over every process on the machine, made once per record in each pass.
		/// </summary>
		public Boolean IsProcessRunning(int pid)
		{
			foreach (Process p in Process.GetProcesses())
			{
				if (p.Id == pid) return true;
			}
			return false;
		}

		public static ManagementTaskMaintenance Instance
		{
			get {return instance;}
		}
		/// <summary>
		/// Builds a one-element list holding a single activity result. Only the exact string "0"
		/// maps to T_ACTIVITY_SUCCESS; "1", "00" or "" all map to T_ACTIVITY_FAILED, while Status
		/// keeps the raw code.
		/// </summary>
		protected ArrayList CreateActivityResultData(string targetIP, string username, 
			string statusCode, string description, string output, long startTime)
		{
			String status;
			ArrayList activityResultList = new ArrayList();
			if (statusCode.Equals("0"))
			{
				status = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS;
			}
			else
			{
				status = RemoteExecutionTaskKeys.T_ACTIVITY_FAILED;
			}

			if (logger.IsDebugEnabled)
			{
				logger.DebugFormat("CreateActivityResultData(\"{0}\", \"{1}\", \"{2}\")", targetIP, String.Format("{0}/{1}", statusCode, status), description);
			}
		
			com.branovik.agent.framework.serverproxy.T_ActivityResult aResult = new com.branovik.agent.framework.serverproxy.T_ActivityResult();
			aResult.DeviceURI = targetIP;
			// A null or empty user name is reported as RemoteExecutionTaskKeys.LOCAL_SYSTEM.
			if(string.IsNullOrEmpty(username))
				username = RemoteExecutionTaskKeys.LOCAL_SYSTEM;
			aResult.Username = username;
			aResult.Status = statusCode;
			aResult.Message = description;
			aResult.Limited_output = output;


			// startTime is taken as DateTime ticks (100 ns units from year 1), not
			// milliseconds. The value is treated as local time before it is converted to UTC.
			DateTime dt = new DateTime(startTime);

			aResult.Start_time = dt.ToUniversalTime();
			// The finish time is the moment this result is built, which for a recovered task can
			// be well after the process actually ended.
			aResult.Finish_time = DateTime.Now.ToUniversalTime();

			activityResultList.Add(aResult);
			return activityResultList;
		}


		/// <summary>
		/// Always marks the task COMPLETED whatever the device statuses are. An empty list leaves
		/// DeviceResults null, and a one-item list gives a one-element array; the typed ToArray
		/// throws InvalidCastException if any item is not a T_ActivityResult.
		/// </summary>
		public virtual T_RemoteExecutionTaskResult GenerateTaskResult(ArrayList activityResultList, int taskID)
		{

			T_RemoteExecutionTaskResult taskResult = new T_RemoteExecutionTaskResult(); 

			taskResult.RemoteExecutionTaskID = taskID;

			taskResult.Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED;
			taskResult.StatusMessage = RemoteExecutionTaskKeys.EMPTY_MESSAGE;

			taskResult.DeviceResults = null;            
			if (activityResultList.Count != 0)
			{
				taskResult.DeviceResults = (T_ActivityResult[])activityResultList.ToArray(typeof(T_ActivityResult));
			}

			return taskResult;
		}

		/// <summary>
		/// Wraps the single task result with its ID and hands it to DataSender's queue instead of
		/// contacting the server directly.
		/// </summary>
		private void SendDeviceResult(T_RemoteExecutionTaskResult taskResult, int taskID)
		{
			DTOResponse response = new DTOResponse(new T_RemoteExecutionTaskResult[] { taskResult }, taskID); 
			DataSender.getInstance().EnqueueForSubmit(response, taskID);
		}
	}
}
