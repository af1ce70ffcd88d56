/*
 * Answers status queries and applies maintenance changes for a monitor client through a remoting
 * object whose lease never expires. Queries read handlers and thread pools from
 * SharedObjects.instance, response queues from DataSender, and the module map. The private helpers
 * GetTasks, GetThreads and GetResponses join each selected entry's getObjectInfo text into blocks
 * separated by blank lines, and a null, blank or "*" id selects all entries. Most queries swallow
 * errors and return 0 or an empty string. Most commands either change a config singleton and call
 * Save, or publish a value through AgentConfigManager.NotifyConfigValue, and return "Exception
 * caught: " plus the message when they fail.
 */
using System;
using System.Collections;
using System.Threading;
using com.branovik.agent.framework;

namespace com.branovik.agent.controller
{
	/// <summary>
	/// Derives from MarshalByRefObject, so remote callers hold a proxy and every call runs inside
	/// this agent process against its live shared state.
	/// </summary>
	public class RemotingObject : System.MarshalByRefObject, IRemotingObject
	{
		/// <summary>
		/// Override the default 5min time out
		/// </summary>
		public override Object InitializeLifetimeService()
		{
			// A null lease means an infinite lifetime under .NET remoting, so the server object is
			// not disconnected while a client still holds its proxy.
			return null;
		}

		public RemotingObject()
		{
			try
			{
				// A thread's Name can be set only once and throws on a second assignment, so the
				// empty catch keeps construction from failing when the thread is already named.
				Thread.CurrentThread.Name = "AgentMonitor";
			}
			catch{}
		}

		public String GetServerStatus()
		{
			return com.branovik.agent.framework.rpc.StatusMachine.Instance.Status.ToString();
		}

		/// <summary>
		/// Returns every task when TaskId is null, blank or "*", and otherwise only the task stored
		/// under the trimmed id. For example, keys "7" and "9" with TaskId " 9 " give one block for
		/// task 9. An empty table or an id with no entry gives "".
		/// </summary>
		private String GetTasks(ref Hashtable TaskTable, string TaskId)
		{
			string strBuf = string.Empty;
			if (TaskTable.Count > 0)
			{
				// Trimming before the test means whitespace-only input counts as "all". Lookups
				// use the trimmed string as the key, so only a string key equal to it matches.
				TaskId = TaskId==null ? "" : TaskId.Trim();
				if (TaskId.Length==0 || TaskId=="*")
				{
					// Each value is cast to DTORequest. A value of another type throws
					// InvalidCastException, which the public callers swallow, so they return "".
					foreach(com.branovik.agent.framework.DTORequest task in TaskTable.Values)
					{
						strBuf += task.getObjectInfo() + "\r\n\r\n";
					}
				}
				else // just get the specified one
				{
					if (TaskTable[TaskId] != null)
						strBuf += ((com.branovik.agent.framework.DTORequest)TaskTable[TaskId]).getObjectInfo() + "\r\n\r\n";
				}
			}
			return strBuf;
		}

		/// <summary>
		/// Returns 0 both when no task handler is assigned and when reading the table throws, so a
		/// 0 cannot tell these cases apart from an empty table.
		/// </summary>
		public Int32 GetScanTaskCount()
		{
			try
			{
				if (SharedObjects.instance.taskHandler != null)
				{
					Hashtable ScanTaskTable = SharedObjects.instance.taskHandler.GetScanTaskTable();
					return ScanTaskTable.Count;
				}
			}
			catch {}
			return 0;
		}

		/// <summary>
		/// Same selection rules as GetTasks. A missing handler or any exception gives "", and so
		/// does an unknown id.
		/// </summary>
		public String GetScanTasks(String TaskId)
		{
			try
			{
				if (SharedObjects.instance.taskHandler != null)
				{
					Hashtable ScanTaskTable = SharedObjects.instance.taskHandler.GetScanTaskTable();
					return GetTasks(ref ScanTaskTable, TaskId);
				}
			}
			catch {}
			return "";
		}

		/// <summary>
		/// Mirrors GetScanTaskCount, but counts the action task table.
		/// </summary>
		public Int32 GetActionTaskCount()
		{
			try
			{
				if (SharedObjects.instance.taskHandler != null)
				{
					Hashtable ActionTaskTable = SharedObjects.instance.taskHandler.GetActionTaskTable();
					return ActionTaskTable.Count;
				}
			}
			catch {}
			return 0;
		}

		public String GetActionTasks(String TaskId)
		{
			try
			{
				if (SharedObjects.instance.taskHandler != null)
				{
					Hashtable ActionTaskTable = SharedObjects.instance.taskHandler.GetActionTaskTable();
					return GetTasks(ref ActionTaskTable, TaskId);
				}
			}
			catch {}
			return "";
		}

		/// <summary>
		/// Counts the asset table of the same task handler, with the same 0 fallback.
		/// </summary>
		public Int32 GetAssetDiscoTaskCount()
		{
			try
			{
				if (SharedObjects.instance.taskHandler != null)
				{
					Hashtable AssetTaskTable = SharedObjects.instance.taskHandler.GetAssetTaskTable();
					return AssetTaskTable.Count;
				}
			}
			catch {}
			return 0;
		}

		public String GetAssetDiscoTasks(String TaskId)
		{
			try
			{
				if (SharedObjects.instance.taskHandler != null)
				{
					Hashtable AssetTaskTable = SharedObjects.instance.taskHandler.GetAssetTaskTable();
					return GetTasks(ref AssetTaskTable, TaskId);
				}
			}
			catch {}
			return "";
		}
		
		/// <summary>
		/// Counts the interface table of the shared task handler.
		/// </summary>
		public Int32 GetInterfaceDiscoTaskCount()
		{
			try
			{
				if (SharedObjects.instance.taskHandler != null)
				{
					Hashtable InterfaceDiscoTaskTable = SharedObjects.instance.taskHandler.GetInterfaceTaskTable();
					return InterfaceDiscoTaskTable.Count;
				}
			}
			catch {}
			return 0;
		}

		public String GetInterfaceDiscoTasks(String TaskId)
		{
			try
			{
				if (SharedObjects.instance.taskHandler != null)
				{
					Hashtable InterfaceDiscoTaskTable = SharedObjects.instance.taskHandler.GetInterfaceTaskTable();
					return GetTasks(ref InterfaceDiscoTaskTable, TaskId);
				}
			}
			catch {}
			return "";
		}

		/// <summary>
		/// Reads the remote task handler instead of the task handler, so the remote table is
		/// reported even when the other handler is unset.
		/// </summary>
		public Int32 GetRemoteTaskCount()
		{
			try
			{
				if (SharedObjects.instance.remoteTaskHandler != null)
				{
					Hashtable RemoteTaskTable = SharedObjects.instance.remoteTaskHandler.GetTaskTable();
					return RemoteTaskTable.Count;
				}
			}
			catch {}
			return 0;
		}

		/// <summary>
		/// Lists remote tasks with the same id filter as the other task listings.
		/// </summary>
		public String GetRemoteTasks(String TaskId)
		{
			try
			{
				if (SharedObjects.instance.remoteTaskHandler != null)
				{
					Hashtable RemoteTaskTable = SharedObjects.instance.remoteTaskHandler.GetTaskTable();
					return GetTasks(ref RemoteTaskTable, TaskId);
				}
			}
			catch {}
			return "";
		}

		/// <summary>
		/// Formats worker threads with the same id rules as GetTasks: null, blank or "*" lists all,
		/// and any other value lists the one thread stored under it.
		/// </summary>
		private String GetThreads(ref Hashtable ThreadTable, String WorkThreadId)
		{
			string strBuf = "";
			if (ThreadTable.Count > 0)
			{
				WorkThreadId = WorkThreadId==null ? "" : WorkThreadId.Trim();
				if (WorkThreadId.Length==0 || WorkThreadId=="*")
				{
					// Enumerates a shallow copy, so a busy thread added to or removed from the
					// live table during the loop does not end the enumeration with an exception.
					foreach(NWorkerThread thread in ((Hashtable)ThreadTable.Clone()).Values)
					{
						strBuf += thread.getObjectInfo() + "\r\n\r\n";
					}
				}
				else // just get the specified one
				{
					if (ThreadTable[WorkThreadId] != null)
						strBuf += ((NWorkerThread)ThreadTable[WorkThreadId]).getObjectInfo() + "\r\n\r\n";
				}
			}
			return strBuf;
		}

		/// <summary>
		/// Adds the sizes of both pools and counts an unassigned pool as 0. For example, 5 task
		/// threads and 3 remote threads give 8. An exception from either pool gives 0, not the
		/// partial sum.
		/// </summary>
		public Int32 GetTotalThreadCount()
		{
			try
			{
				Int32 nThreads = 0;
				if (SharedObjects.instance.taskThreadPool != null)
				{
					nThreads += SharedObjects.instance.taskThreadPool.GetTotalThreadCount();
				}
				if (SharedObjects.instance.remoteTaskThreadPool != null)
				{
					nThreads += SharedObjects.instance.remoteTaskThreadPool.GetTotalThreadCount();
				}
				return nThreads;
			}
			catch
			{}
			return 0;
		}

		/// <summary>
		/// Sums the busy-table sizes of both pools, so it counts busy threads only, not the idle
		/// threads that GetTotalThreadCount includes.
		/// </summary>
		public Int32 GetBusyThreadCount()
		{
			try
			{
				Int32 nThreads = 0;
				if (SharedObjects.instance.taskThreadPool != null)
				{
					Hashtable BusyThreadTable = SharedObjects.instance.taskThreadPool.GetBusyThreadTable();
					nThreads += BusyThreadTable.Count;
				}
				if (SharedObjects.instance.remoteTaskThreadPool != null)
				{
					Hashtable BusyThreadTable = SharedObjects.instance.remoteTaskThreadPool.GetBusyThreadTable();
					nThreads += BusyThreadTable.Count;
				}
				return nThreads;
			}
			catch{}
			return 0;
		}

		/// <summary>
		/// Like GetBusyThreadCount, this lists the busy threads of both pools that are not null.
		/// </summary>
		public String GetBusyThreads(String WorkThreadId)
		{
			// The buffer lives outside the try, so if the second pool throws, the text already
			// collected from the first pool is still returned.
			string strBuf = "";
			try
			{
				if (SharedObjects.instance.taskThreadPool != null)
				{
					Hashtable BusyThreadTable = SharedObjects.instance.taskThreadPool.GetBusyThreadTable();
					strBuf += GetThreads(ref BusyThreadTable, WorkThreadId);
				}
				if (SharedObjects.instance.remoteTaskThreadPool != null)
				{
					Hashtable BusyThreadTable = SharedObjects.instance.remoteTaskThreadPool.GetBusyThreadTable();
					strBuf += GetThreads(ref BusyThreadTable, WorkThreadId);
				}
			}
			catch {}
			return strBuf;
		}

		/// <summary>
		/// A TaskId of -1 lists every response. Any other value lists each response whose getId
		/// equals it, so two responses with id 12 both appear for 12. Responses are scanned in
		/// array order.
		/// </summary>
		private String GetResponses(Object[] responses, Int32 TaskId)
		{
			string strBuf = "";
			if (responses.Length > 0)
			{
				if (TaskId == -1)
				{
					foreach(com.branovik.agent.framework.DTOResponse response in responses)
					{
						strBuf += response.getObjectInfo() + "\r\n\r\n";
					}
				}
				else // just get the specified one
				{
					foreach(com.branovik.agent.framework.DTOResponse response in responses)
					{
						if (response.getId() == TaskId)
							strBuf += response.getObjectInfo() + "\r\n\r\n";
					}
				}
			}
			return strBuf;
		}

		/// <summary>
		/// ToArray takes a snapshot, so the count reflects the queue at the moment of the call.
		/// </summary>
		public Int32 GetScanTaskResponseCount()
		{
			try
			{
				Object[] ScanTaskResponses = com.branovik.agent.framework.rpc.DataSender.getInstance().getScanTaskQueue().ToArray();
				return ScanTaskResponses.Length;
			}
			catch{}
			return 0;
		}

		/// <summary>
		/// Null, blank or "*" becomes -1 (all). "12" becomes 12. "abc" makes Int32.Parse throw, and
		/// the catch returns "". A literal "-1" also selects all.
		/// </summary>
		public String GetScanTaskResponses(String TaskId)
		{
			try
			{
				Int32 intTaskId;
				if (TaskId==null || TaskId.Trim().Length==0 || TaskId.Trim()=="*")
				{
					intTaskId = -1;
				}
				else
				{
					intTaskId = Int32.Parse(TaskId);
				}
				Object[] ScanTaskResponses = com.branovik.agent.framework.rpc.DataSender.getInstance().getScanTaskQueue().ToArray();
				return GetResponses(ScanTaskResponses, intTaskId);
			}
			catch{}
			return "";
		}

		public Int32 GetNonScanTaskResponseCount()
		{
			try
			{
				// The typed DTOResponse array is passed to GetResponses as Object[] through array
				// covariance.
				com.branovik.agent.framework.DTOResponse[] NonScanTaskResponses = com.branovik.agent.framework.rpc.DataSender.getInstance().getNonScanTaskQueue().ToArray();
				return NonScanTaskResponses.Length;
			}
			catch{}
			return 0;
		}

		public String GetNonScanTaskResponses(String TaskId)
		{
			try
			{
				Int32 intTaskId;
				if (TaskId==null || TaskId.Trim().Length==0 || TaskId.Trim()=="*")
				{
					intTaskId = -1;
				}
				else
				{
					intTaskId = Int32.Parse(TaskId);
				}
				com.branovik.agent.framework.DTOResponse[] NonScanTaskResponses = com.branovik.agent.framework.rpc.DataSender.getInstance().getNonScanTaskQueue().ToArray();
				return GetResponses(NonScanTaskResponses, intTaskId);
			}
			catch{}
			return "";
		}

		public Int32 GetModulesCount()
		{
			try
			{
				Hashtable moduleList = com.branovik.agent.framework.ServiceToDllMap.Instance.getModuleMap();
				return moduleList.Count;
			}
			catch{}
			return 0;
		}

		/// <summary>
		/// Lists the info of every module key, or of the one ServiceId parsed as an integer. A
		/// non-numeric ServiceId throws, so the caught exception leaves the buffer empty.
		/// </summary>
		public String GetModules(String ServiceId)
		{
			String strBuf = "";
			try
			{
				Hashtable moduleList = com.branovik.agent.framework.ServiceToDllMap.Instance.getModuleMap();
				if (ServiceId==null || ServiceId.Trim().Length==0 || ServiceId.Trim()=="*")
				{
					// Each key is unboxed as int. A key of another type throws, and any text built
					// before that point is still returned.
					foreach(int id in moduleList.Keys)
					{
						strBuf += com.branovik.agent.framework.ServiceToDllMap.Instance.getModuleInfo(id) + "\r\n\r\n";
					}
				}
				else // just get the specified one
				{
					strBuf += com.branovik.agent.framework.ServiceToDllMap.Instance.getModuleInfo(Int32.Parse(ServiceId)) + "\r\n\r\n";
				}
			}
			catch{}
			return strBuf;
		}

		/// <summary>
		/// Gets the message from the ProbeRepository server
		/// </summary>
		public String GetProbeRepositoryServerMessage()
		{
			try
			{
				// Unlike the queries above, a failure here is reported to the caller as "Exception
				// caught: " plus the message.
				return com.branovik.agent.framework.Communication.APC.ClientSide.ProbeRepositoryContractRemotingAdapter.Instance.GetServerMessage();
			}
			catch(System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		/// <summary>
		/// Static log4net-backed logger. In this class only SetXMPPValue writes to it.
		/// </summary>
		private static AgentLog Logger =
			new AgentLog(log4net.LogManager.GetLogger(typeof(AgentController)));

		public String DoCheckConfig()
		{
			try
			{
				// "Done" only means CheckConfig returned without throwing; it is called with a
				// null argument.
				com.branovik.agent.controller.CheckConfigAdapter.Instance.CheckConfig(null);
				return "Done";
			}
			catch(System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String DoGetConfig_Appliance()
		{
			try
			{
				// Forces a fetch of the appliance configuration type only.
				com.branovik.agent.controller.CheckConfigAdapter.Instance.ForceGetConfig(com.branovik.agent.controller.CheckConfigAdapter.ConfigType.ApplianceConfig);
				return "Done";
			}
			catch(System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}
		
		public String SubmitEventToFreezeBackupManager()
		{
			try
			{
				// Publishes the value as the string "true". The reply confirms that the value was
				// submitted, not that the backup manager reacted to it.
				AgentConfigManager.NotifyConfigValue("BackupManagerFrozen", "true");
				return "Submitted event to freeze Backup Manger.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String SubmitEventToUnfreezeBackupManager()
		{
			try
			{
				// Same key as the freeze command, with "false" in place of "true".
				AgentConfigManager.NotifyConfigValue("BackupManagerFrozen", "false");
				return "Submitted event to unfreeze Backup Manger.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String SetD2DBackupManagerInstallAttempts(Int32 installCounter)
		{
			try
			{
				// The counter is stored as given and persisted immediately. For example, 3 gives
				// the reply "D2D Backup Manager max install attempts was set to 3".
				com.branovik.agent.IntegratedBackupMaintenance.IntegratedBackupConfig.Instance.MaxAttemptsForInstall = installCounter;
				com.branovik.agent.IntegratedBackupMaintenance.IntegratedBackupConfig.Instance.Save();
				return "D2D Backup Manager max install attempts was set to " + installCounter;
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String SubmitEventToEnableBackupManager()
		{
			try
			{
				// Uses the "BackupManager" key, which is separate from the "BackupManagerFrozen"
				// key used by the freeze commands.
				AgentConfigManager.NotifyConfigValue("BackupManager", "true");
				return "Submitted event to enable Backup Manger. Allow Upgrade is: true";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String SubmitEventToDisableBackupManager()
		{
			try
			{
				AgentConfigManager.NotifyConfigValue("BackupManager", "false");
				return "Submitted event to disable Backup Manger Allow Upgrade is: false";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String SubmitEventToDisableAVDefenderProfileApply()
		{
			try
			{
				// Paired with SubmitEventToEnableAVDefenderProfileApply, which sends "true" on the
				// same key.
				AgentConfigManager.NotifyConfigValue("AVDefenderProfileApply", "false");
				return "Submitted event to disable AV Defender Profile Apply";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

        public String ClearAVDefenderUpgradeAttemptsImpl()
		{
			try
			{
				// The counter is set before Save, so the persisted config holds 0.
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.AttemptedCountForUpgrade = 0;
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.Save();

				return "Cleared AV Defender Upgrade Attempts.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public string ClearAvDefenderInstallAttemptsImpl()
		{
			try
			{
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.AttemptedCountForInstall = 0;
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.Save();

				return "Cleared AV Defender install attempts.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public string SetAvDefenderMaxInstallAttemptsImpl()
		{
			try
			{
				// Makes the attempted install count equal the configured maximum. For example, a
				// maximum of 5 stores 5. This is the counterpart of
				// ClearAvDefenderInstallAttemptsImpl, which stores 0.
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.AttemptedCountForInstall = com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.MaxAttemptsForInstall;
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.Save();

				return "Setting max attempts for AV Defender install.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public string ClearAvDefenderModuleInstallAttemptsImpl()
		{
			try
			{
				// Resets the module install counter, which is separate from the install and
				// upgrade counters.
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.AttemptedCountForModuleInstall = 0;
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.Save();

				return "Cleared AV Defender module install attempts.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public string SetAvDefenderMaxModuleInstallAttemptsImpl()
		{
			try
			{
				// Copies the module install maximum into the attempted count, then persists it.
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.AttemptedCountForModuleInstall = com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.MaxAttemptsForModuleInstall;
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.Save();

				return "Setting max attempts for AV Defender module install.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public string SetEnableAddOnAccessExclusionsImpl()
		{
			try
			{
				// Enable and disable differ only in the boolean written before Save.
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.AddOnAccessExclusions = true;
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.Save();

				return "Enabled On-Access exclusions.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public string SetDisableAddOnAccessExclusionsImpl()
		{
			try
			{
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.AddOnAccessExclusions = false;
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.Save();

				return "Disabled On-Access exclusions.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public string SetMaxAvDefenderUpgradeAttemptsImpl()
		{
			try
			{
			    // Copies the upgrade maximum into the attempted upgrade count, the counterpart of
			    // ClearAVDefenderUpgradeAttemptsImpl.
			    com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.AttemptedCountForUpgrade = com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.MaxAttemptsForUpgrade;
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.Save();

				return "Max AV Defender upgrade attempts was set";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String ClearMaxBackupUpgradeAttemptsImpl() 
		{
			try
			{
				// Works on the max backup config, not the AV config, resetting its upgrade
				// counter.
				com.branovik.agent.MaxBackupManagerMaintenance.MaxBackupManagerConfig.Instance.AttemptedCountForUpgrade = 0;
				com.branovik.agent.MaxBackupManagerMaintenance.MaxBackupManagerConfig.Instance.Save();

				return "Cleared MAX Backup Upgrade Attempts.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String ClearMaxBackupInstallTakeoverAttemptsImpl() 
		{
			try
			{
				// Resets the install counter of the max backup config.
				com.branovik.agent.MaxBackupManagerMaintenance.MaxBackupManagerConfig.Instance.AttemptedCountForInstall = 0;
				com.branovik.agent.MaxBackupManagerMaintenance.MaxBackupManagerConfig.Instance.Save();

				return "Cleared MAX Backup Install Takeover Attempts.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String SubmitEventToEnableAVDefenderProfileApply()
		{
			try
			{
				AgentConfigManager.NotifyConfigValue("AVDefenderProfileApply", "true");
				return "Submitted event to enable AV Defender Profile Apply";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String DisableCheckForThirdPartyAvBeforeUpgradeImpl()
		{
			try
			{
				// Persists false, and EnableCheckForThirdPartyAvBeforeUpgradeImpl persists true on
				// the same flag.
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.CheckForThirdPartyAvBeforeUpgrade = false;
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.Save();
				return "Disabled check for third party AVDefender before upgrade.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String EnableCheckForThirdPartyAvBeforeUpgradeImpl()
		{
			try
			{
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.CheckForThirdPartyAvBeforeUpgrade = true;
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.Save();

				return "Enabled check for third party AVDefender before upgrade.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String DisableAvAggressiveCleanupAttemptImpl()
		{
			try
			{
				// The flag records whether cleanup was already attempted, so "disable" stores true
				// and "enable" stores false.
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.AvAggressiveCleanupAttempted = true;
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.Save();

				return "Disabled AV aggressive cleanup attempt.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String EnableAvAggressiveCleanupAttemptImpl()
		{
			try
			{
				// Clearing the attempted mark is what this command calls enabling.
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.AvAggressiveCleanupAttempted = false;
				com.branovik.agent.AVDefenderMaintenance.AVDefenderConfig.Instance.Save();

				return "Enabled AV aggressive cleanup attempt.";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String DisconnectSharpSSHTunnel()
		{
			try
			{
				return "Done";
			}
			catch (System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public String GetConfigTypeSignatures()
		{
			try
			{
				// Returns the adapter's signature text unchanged, or the exception message.
				return com.branovik.agent.controller.CheckConfigAdapter.Instance.GetConfigTypeSignatures();
			}
			catch(System.Exception exc)
			{
				return "Exception caught: " + exc.Message;
			}
		}

		public Int32 GetApplianceID()
		{
			try
			{
				// Returns 0 if reading the appliance config throws.
				return com.branovik.agent.framework.ApplianceConfig.Instance.ApplianceID;
			}
			catch(System.Exception)
			{
				return 0;
			}
		}

		public String SetXMPPValue(bool value)
		{
			try
			{
				// The value is persisted before the warning is logged. The reply appends the bool
				// as "True" or "False".
				com.branovik.agent.framework.ApplianceConfig.Instance.IsXMPPAllowed=value;  
				com.branovik.agent.framework.ApplianceConfig.Instance.Save();
				Logger.TraceFormat("WARNING: XMPP Value modified By AgentMonitor.exe value set to [{0}]",value);
				return "XMPP Set to"+ value;
			}
			catch(System.Exception e)
			{
				return "XMPP set error message is" + e.Message;
			}
		}

		public String GetPendingJobsInQScheduler()
		{
			string strBuf = "";
			try
			{
				if (SharedObjects.instance.remoteTaskHandler != null)
				{
					// Keys are task ids, and each value is formatted with day, abbreviated month,
					// four-digit year and 24-hour time. The month name follows the current
					// culture. An unassigned remote handler or any exception gives whatever text
					// was built so far.
					var taskDetails = SharedObjects.instance.remoteTaskHandler.GetNextExecutionTime();
					foreach(string taskId in taskDetails.Keys)
					{                    
						strBuf += string.Format("TaskId: {0}, NextScanTime: {1}", taskId, taskDetails[taskId].ToString("dd-MMM-yyyy HH:mm:ss")) + "\r\n\r\n";                    
					}                
				}
			}
			catch 
			{}
			return strBuf;
		}

		public String GetBMErrorMessages()
		{
			// No try block here, so any exception, including one from long.Parse, reaches the
			// remote caller.
			var messageHolders = com.branovik.agent.IntegratedBackupMaintenance.IntegratedBackupErrorManager.Instance.GetAllMessageHolders();
			string strBuf = "";
			foreach (string key in messageHolders.Keys) 
			{
				string line = null;
				// Each holder is a string array whose element 0 holds DateTime ticks and element 1
				// holds the last message. Null arrays and arrays shorter than two are skipped.
				var messages = (string[])messageHolders[key];
				if (messages != null && messages.Length > 1)
				{
					DateTime eventTime = new DateTime(long.Parse(messages[0]));
					line = eventTime.ToString("dd-MMM-yyyy HH:mm:ss");
					strBuf += string.Format("ErrorType: {0}, FirstErrorAt: {1}, LastErrorMessage: {2}", key, line, messages[1]) + "\r\n\r\n";
				}
			}
			return strBuf;
		}

		public string GetRebootManagerStatus() 
		{ 
			// Passes the reboot manager's pending-reboot text through without catching errors.
			return com.branovik.agent.Reboot.RebootManager.Instance.GetPendingRebootDetails();
		}

		public void TriggerAVDefRoutine () 
		{

		}

		public void TriggerAVDefenderUninstall() 
		{

		}
		
		public void TriggerAVDefenderRetry(string retrytime) 
		{
			
		}
		
		public void TriggerAVSwitchover () 
		{
			
		}

        public void RequestAVDefenderReboot()
		{
			// Registers a pending reboot under the AV Defender maintenance type. The backup and
			// patch variants below differ only in the type passed.
			com.branovik.agent.Reboot.RebootManager.Instance.SetReboot(com.branovik.agent.framework.util.MaintenanceDataType.Avdrequiresreboot);
		}
	 
		public void RequestIntegratedBackupReboot()
		{
			com.branovik.agent.Reboot.RebootManager.Instance.SetReboot(com.branovik.agent.framework.util.MaintenanceDataType.Backuprequiresreboot);
		}
		
		public void RequestPatchManagementReboot()
		{
			com.branovik.agent.Reboot.RebootManager.Instance.SetReboot(com.branovik.agent.framework.util.MaintenanceDataType.Patchmanagement);
		}
		
		public void RequestSentinelOneReboot()
		{
			// Passes a literal key instead of a MaintenanceDataType member.
			com.branovik.agent.Reboot.RebootManager.Instance.SetReboot("SentinelOne");
		}
		
		public void ClearAllRebootRequests()
		{
			// The persisted timestamp and pending list are cleared and saved first, then the
			// in-memory cache and list are emptied, so both stores end up empty.
			com.branovik.agent.framework.ApplianceConfig.Instance.SetPendingRebootTS(0);
			com.branovik.agent.framework.ApplianceConfig.Instance.SetPendingReboots(string.Empty);
			com.branovik.agent.framework.ApplianceConfig.Instance.Save();
			com.branovik.agent.Reboot.RebootDataCache.Instance.CachedRebootData = new DictionarySerializable<string, com.branovik.agent.framework.util.MaintenanceData>();

			// The list may be unset, and the check avoids a NullReferenceException when it is.
			if (com.branovik.agent.Reboot.RebootManager.Instance.PendingRebootsList != null)
			{
				com.branovik.agent.Reboot.RebootManager.Instance.PendingRebootsList.Clear();
			}
		}

		/// <summary>
		/// Enables Max Backup Manager.
		/// </summary>
		public void EnableMaxBackupManagerRequests()
		{
			// Persists TrueState before publishing "true" on "BackupManagerStatus", so the stored
			// state and the notification agree.
			var maxBackupConfig = com.branovik.agent.MaxBackupManagerMaintenance.MaxBackupManagerConfig.Instance;
			maxBackupConfig.Enabled = System.TriState.TrueState;
			maxBackupConfig.Save();
			AgentConfigManager.NotifyConfigValue("BackupManagerStatus", "true");
		}

		/// <summary>
		/// Disables Max Backup Manaer. 
		/// </summary>
		public void DisableMaxBackupManagerRequests()
		{
			// Mirror of the enable call, storing FalseState and publishing "false".
			var maxBackupConfig = com.branovik.agent.MaxBackupManagerMaintenance.MaxBackupManagerConfig.Instance;
			maxBackupConfig.Enabled = System.TriState.FalseState;
			maxBackupConfig.Save();
			AgentConfigManager.NotifyConfigValue("BackupManagerStatus", "false");
		}
	}
}
