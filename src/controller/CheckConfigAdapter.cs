/*
 * Keeps track of the configuration signatures the server reports for this appliance and announces
 * which config types have changed. Requests arrive from CheckConfig calls, from XMPP check-config
 * messages and from XMPP update messages. All three are queued as two-element object arrays on one
 * worker thread, which runs ExecuteCheckConfig and then DoCheckConfig. DoCheckConfig asks
 * ServerProxy for the list, retrying with random delays until the ApplianceID entry checks out.
 * DealWithCheckConfigData then compares each signature with knownCheckConfigValues, raises
 * NewCheckConfigDataReceived for new or changed types, and applies the Backup Manager enabled and
 * frozen flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using com.branovik.agent.framework;
using com.branovik.agent.framework.rpc;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.util;
using log4net;
using com.branovik.agent.framework.xmpp;

namespace com.branovik.agent.controller
{
    internal class CheckConfigAdapter : IDisposable
    {
        #region Singleton methods and members.

        /// <summary>
        /// Built the first time the class is used, so the private constructor runs then.
        /// HttpBindClient.Instance must already be usable at that point, because the constructor
        /// subscribes to its events.
        /// </summary>
        private static readonly CheckConfigAdapter instance = new CheckConfigAdapter();
        #region Public ConfigType enum.

        /// <summary>
        /// Incoming Configtype strings are matched to these member names with a case-sensitive
        /// Enum.Parse, so renaming a member changes which server strings are recognised. Any string
        /// that matches no member is skipped.
        /// </summary>
        public enum ConfigType
        {
            ApplianceConfig,
            ScanModule,
            ScanTask,
            Job,
            ActionModule,
            ActionTask,
            DiscoveryModule,
            DiscoveryJob,
            RemoteExecutionTask,
            ManagementTask,
            GenericFiles,
            PatchApproval,
            BackupManager,
            AgentCaching,
            Patch,
            ApplianceID,
            AVDefender,
            AVDUpdateServer,
            MaintenanceWindows,
            Branding,
            MSPARemoteControlConfig,
            MSPBackupManager,
            DeviceExecute,
            ServerTimeInMillis,
            NetPath,
            Topology,
            ECO_AGENT_CFG,
            ECO_INTUNE_MGT,
            SWMSP_S1_SEC_001,
            AppleDeviceManagement,
            MSPBackupManagerPassPhrase,
            MSP_LWT_S1,
            ECO_DNSFILTER_SEC,
        }

        #endregion

        #region Do Not Call GetConfig ConfigType enum.

        /// <summary>
        /// The members share names with ConfigType but not numeric values: ApplianceID is 0 here
        /// and 15 in ConfigType. Convert between the two enums by name, never by casting.
        /// </summary>
        public enum DoNotCallGetConfigType
        {
            ApplianceID,
            ScanModule,
            ScanTask,
            Job,
            ActionModule,
            ActionTask,
            DiscoveryModule,
            DiscoveryJob,
            RemoteExecutionTask,
            ManagementTask,
            GenericFiles,
            ServerTimeInMillis           
        }

        #endregion

        private CheckConfigAdapter()
        {
            // The two null arguments are passed straight to AgentLog. The logger is created first
            // because the worker thread and every handler use it.
            logger = new AgentLog(LogManager.GetLogger(typeof(CheckConfigAdapter)), null, null);

            // From here on, XMPP traffic can call the handlers, and each handler enqueues work on
            // workerThread.
            HttpBindClient.Instance.GetXMPPEventHandler().XMPPCheckConfigMessageReceived += OnXMPPCheckConfigMessageReceived;
            HttpBindClient.Instance.GetXMPPEventHandler().XmppUpdate += OnXMPPUpdateMessageReceived;

            // The handler, queue limit and logger are all set before Start, so the first queued
            // item finds them in place.
            workerThread = new TriggeredThreadUsingDelegates("CheckConfigAdapter");
            workerThread.MaxQueueSize = 1;
            workerThread.ExecuteTask += ExecuteCheckConfig;
            workerThread.Logger = logger;
            workerThread.Start();
        }

        public static CheckConfigAdapter Instance
        {
            get { return instance; }
        }
        #endregion

        #region NewCheckConfigDataReceived event public member.
        /// <summary>
        /// configTypes lists only the types whose signature is new or has changed, except when
        /// ForceGetConfig sends one type without a check. isXMPP tells whether the request came
        /// through XMPP.
        /// </summary>
        public delegate void NewCheckConfigDataReceivedEventHandler(ConfigType[] configTypes, bool isXMPP);
        public event NewCheckConfigDataReceivedEventHandler NewCheckConfigDataReceived;
        #endregion
        #region Logger property.
        public AgentLog Logger
        {
            get { return logger; }
            // The worker thread is given the same logger, so its messages go to the replacement as
            // well.
            set
            {
                logger = value;
                workerThread.Logger = value;
            }
        }
        #endregion

        /// <summary>
        /// Runs on the worker thread. arg must be an object[] whose first element is the config
        /// list and whose second is the XMPP flag.
        /// </summary>
        private void ExecuteCheckConfig(object arg)
        {
            try
            {
                if (logger.IsDebugEnabled) logger.Debug("ExecuteCheckConfig - begin");
                
                // If arg is not an object[], this cast throws and the outer catch logs the error,
                // so no check runs.
                object[] args = (object[])arg;

                T_CheckConfig[] configItems;
                try
                {
                    // A null element, or any value that cannot be cast to T_CheckConfig[], leaves
                    // configItems null. DoCheckConfig then fetches the list from the server.
                    configItems = (T_CheckConfig[])args[0];
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled) logger.Error("Error getting the configItems argument in ExecuteCheckConfig(...): " + ex);
                    configItems = null;
                }
                bool isXMPP;
                try
                {
                    // An element that cannot be unboxed to bool counts as false, so the request is
                    // treated as not coming from XMPP.
                    isXMPP = (bool)args[1];
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled) logger.Error("Error getting the isXMPP argument in ExecuteCheckConfig(...): " + ex);
                    isXMPP = false;
                }
                DoCheckConfig(configItems, isXMPP);
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled) logger.Error("Exception caught in ExecuteCheckConfig: ", e);
            }
            finally
            {
                if (logger.IsDebugEnabled) logger.Debug("ExecuteCheckConfig - end");
            }
        }

        public void CheckConfig(Notification notification)
        {
            if (logger.IsDebugEnabled) logger.Debug("CheckConfig - begin");
            // A null list makes the worker fetch the configuration from the server. The
            // notification object is handed to the worker queue together with the arguments.
            workerThread.Enqueue(new object[] { null, false }, notification);
            if (logger.IsDebugEnabled) logger.Debug("CheckConfig - end");
        }

        /// <summary>
        /// Raises the event straight away on the caller's thread. It neither compares signatures
        /// nor updates knownCheckConfigValues, so the type is announced even if nothing has
        /// changed.
        /// </summary>
        public void ForceGetConfig(ConfigType configType)
        {
            if (logger.IsInfoEnabled) logger.InfoFormat("ForceGetConfig(\"{0}\") - begin", configType);

            // The event field is invoked without a null check, so a subscriber must be attached
            // before this method is called.
            NewCheckConfigDataReceived(new ConfigType[] { configType }, false);

            if (logger.IsInfoEnabled) logger.Info("ForceGetConfig - end");
        }

        /// <summary>
        /// A null payload is dropped. Anything else is queued with the XMPP flag set to true.
        /// </summary>
        private void OnXMPPCheckConfigMessageReceived(T_KeyValuePair[] checkConfigData)
        {
            if (logger.IsInfoEnabled) logger.Info("OnXMPPCheckConfigMessageReceived - begin");

            if (checkConfigData != null)
            {
                // Hand-off to our thread, and process the data......
                workerThread.Enqueue(new object[] { checkConfigData, true });
            }

            if (logger.IsInfoEnabled) logger.Info("OnXMPPCheckConfigMessageReceived - end");
        }

        /// <summary>
        /// Only messages containing the exact text &lt;messageid&gt;1&lt;/messageid&gt; trigger a
        /// check. Other XmppUpdate messages are ignored without any logging.
        /// </summary>
        private void OnXMPPUpdateMessageReceived(String xmppMsg)
        {
            if (xmppMsg.IndexOf("<messageid>1</messageid>") != -1)
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Received a XmppUpdate for IsConfig.  Full message: " + xmppMsg);
                }

                // we received an updated config message, we need to call checkconfig manually.
                // this will let us know what we need to do for configuration
                workerThread.Enqueue(new object[] { null, true });
            }
        }

        /// <summary>
        /// When configItems is null, ServerProxy.CheckConfig is called up to three times, because
        /// attempt runs from 0 to 2. A reply counts only if ValidateApplianceID accepts it.
        /// </summary>
        private void DoCheckConfig(T_CheckConfig[] configItems, bool isXMPP)
        {
            int MaxNumberOfAttempts = 2;
            if (logger.IsWarnEnabled) logger.Info("DoCheckConfig - begin");

            if (configItems == null)
            {
                // Example: a reply that fails validation on attempt 0 is followed by a delay of 5
                // to 9 seconds. On attempt 1 the delay is 5 to 19 seconds. After attempt 2 there
                // is no delay, because the loop ends.
                for (int attempt = 0; attempt <= MaxNumberOfAttempts; attempt++)
                {
                    if (logger.IsDebugEnabled) logger.Debug("Must call ServerProxy.CheckConfig because configItems is null.");
                    configItems = ServerProxy.Instance.CheckConfig();

                    if (ValidateApplianceID(configItems))
                    {
                        break;
                    }
                    else
                    {
                        // A reply that fails validation is thrown away. If every attempt fails,
                        // nothing is passed on and no event is raised.
                        configItems = null;

                        if(attempt < MaxNumberOfAttempts)
                            delayCheckConfigRetry(attempt);                        
                    }
                }
                if (configItems == null)
                    logger.GlobalTrace("Received Null T_CheckConfig in response too many times. Giving up.");                
            }
            else
            {
                // A list that was handed in is not fetched again. Each entry is logged at error
                // level and then processed as it is.
                logger.GlobalTrace("No need to call ServerProxy.CheckConfig because configItems is not null. (This should not happen.)");
                foreach (var config in configItems)
                {
                    logger.ErrorFormat("Config Type: {0} Signature: {1}", config.Configtype, config.Signature); 
                }
            }

            // Both the list from the server and a list that was handed in end up here. The isXMPP
            // flag is passed along unchanged.
            if (configItems != null) DealWithCheckConfigData(configItems, isXMPP);

            if (logger.IsWarnEnabled) logger.Info("DoCheckConfig - end");
        }

        /// <summary>
        /// The delay is Random.Next(5, 10 + retryMultiplier * 10) seconds, with the upper bound
        /// excluded. It is slept in chunks of at most 5 seconds, and the remaining time is logged
        /// after each chunk. This blocks the worker thread, so queued requests wait behind it.
        /// </summary>
        private void delayCheckConfigRetry(int retryMultiplier)
        {
            int secInterval = 5;

            // The seed is taken from the current millisecond plus one.
            Random r = new Random(DateTime.Now.Millisecond + 1);

            int delayTime = r.Next(5, 10 + (retryMultiplier * 10));

            int currTime = delayTime;

            // Example: a delay of 12 sleeps 5 seconds (7 left), then 5 seconds (2 left), then the
            // final 2 seconds, and currTime becomes 0.
            while (currTime > 0)
            {
                if (currTime > secInterval)
                {
                    currTime -= secInterval;
                    logger.DebugFormat("delayCheckConfigRetry: sleeping for {0}, remaining time {1}", secInterval, currTime);
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(secInterval));
                }
                else
                {
                    logger.DebugFormat("delayCheckConfigRetry: sleeping for {0}, remaining time {1}", currTime, 0);
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(currTime));
                    currTime = 0;
                }                
            }
        }

        /// <summary>
        /// Returns false for a null list. The first entry whose Configtype is ApplianceID, compared
        /// without regard to case, decides the result. Later entries of that type are never looked
        /// at.
        /// </summary>
        private bool ValidateApplianceID(T_CheckConfig[] configItems)
        {
            if (configItems == null)
                return false;

            logger.Debug("CheckConfig results:");

            foreach (T_CheckConfig configItem in configItems)
            {
                logger.DebugFormat("Config Type: {0} Signature: {1}", configItem.Configtype, configItem.Signature);

                if (configItem.Configtype.Equals("ApplianceID", StringComparison.OrdinalIgnoreCase))
                {
                    // Signature is compared, exactly and case-sensitively, with the string form of
                    // the local ApplianceConfig ApplianceID.
                    if (configItem.Signature == ApplianceConfig.Instance.ApplianceID.ToString())
                    {
                        logger.Debug("ValidateApplianceID: ApplianceID validation successful");
                        return true;
                    }
                    else
                    {
                        logger.Error("ValidateApplianceID: ApplianceID in ApplianceCheckConfig response: " + configItem.Signature);
                        logger.Error("ValidateApplianceID: ApplianceID for this appliance: " + ApplianceConfig.Instance.ApplianceID.ToString());
                        logger.Error("ValidateApplianceID: ApplianceID validation FAILED.");
                        logger.GlobalTrace("ValidateApplianceID: ApplianceID validation FAILED.");
                        return false;
                    }
                }
            }

            // A reply with no ApplianceID entry is still accepted, so DoCheckConfig stops retrying
            // and processes the list.
            logger.GlobalTrace("ValidateApplianceID: ApplianceID not found in ApplianceCheckConfig response. Unable to validate.");
            return true;
        }

        /// <summary>
        /// Reduces the list to one signature per ConfigType and keeps the largest value when a type
        /// appears more than once. It then reports every type whose signature differs from the last
        /// known one. Any exception, including one from long.Parse on a signature that is not
        /// numeric, ends the whole method. In that case the event is not raised and the Backup
        /// Manager step is skipped.
        /// </summary>
        private void DealWithCheckConfigData(IEnumerable<T_CheckConfig> checkConfigData, bool isXMPP)
        {
            try
            {
                var globalConfigTypes = new Dictionary<ConfigType, long>();
                foreach (T_CheckConfig configItem in checkConfigData)
                {
                    logger.DebugFormat(@"DealWithCheckConfigData key=[{0}],value=[{1}]", configItem.Configtype, configItem.Signature);
                    
                    // ServerTimeInMillis is a member of ConfigType, but here it is dropped, with
                    // the name matched regardless of case. Its signature is never stored and never
                    // reported.
                    if (configItem.Configtype.Equals("ServerTimeInMillis", StringComparison.OrdinalIgnoreCase))
                    {
                        if (logger.IsDebugEnabled) logger.DebugFormat("ConfigType received: {0} skipping", configItem.Configtype);
                        continue;
                    }
                    else
                    {
                        ConfigType configType;
                        try
                        {
                            // Enum.Parse is case-sensitive here. A name that is not in ConfigType
                            // is tried against Utility.OnDemandConfigType, which only leads to a
                            // warning, and is otherwise logged as unknown. Either way the entry is
                            // skipped.
                            configType = (ConfigType)Enum.Parse(typeof(ConfigType), configItem.Configtype);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                Utility.OnDemandConfigType onDemand = (Utility.OnDemandConfigType)Enum.Parse(typeof(Utility.OnDemandConfigType), configItem.Configtype);
                                if (logger.IsWarnEnabled) logger.WarnFormat(@"Received On-Demand Config Type: {0}", onDemand.ToString());
                            }
                            catch (Exception ex)
                            {
                                if (logger.IsErrorEnabled) logger.ErrorFormat(@"Unknown ConfigType received: {0}. {1}", configItem.Configtype, ex);
                            }
                            continue;
                        }
                        // Example: ScanTask entries with signatures "10" and then "7" leave 10,
                        // because a smaller or equal value never replaces the stored one.
                        if (globalConfigTypes.ContainsKey(configType))
                        {
                            if (long.Parse(configItem.Signature) > globalConfigTypes[configType])
                            {
                                globalConfigTypes[configType] = long.Parse(configItem.Signature);
                            }
                        }
                        else
                        {
                            globalConfigTypes.Add(configType, long.Parse(configItem.Signature));
                        }
                    }
                }

                var newConfigTypes = new List<ConfigType>();
                foreach (KeyValuePair<ConfigType, long> kvp in globalConfigTypes)
                {
                    if (logger.IsDebugEnabled) logger.DebugFormat("Key: {0} - Value: {1}", kvp.Key, kvp.Value);
                    // GenericFiles also updates ApplianceConfig's own timestamp when the value
                    // differs, in either direction. Deleting the metafile then lets the next
                    // repository sync rebuild it. A failed delete only logs a warning and
                    // processing goes on.
                    if (kvp.Key == ConfigType.GenericFiles)
                    {
                        long newGenericFilesTimestamp = kvp.Value;
                        if (ApplianceConfig.Instance.GenericFilesTimestamp != newGenericFilesTimestamp)
                        {
                            if (logger.IsInfoEnabled) logger.InfoFormat("New GenericFiles timestamp received: {0}", newGenericFilesTimestamp);
                            ApplianceConfig.Instance.GenericFilesTimestamp = newGenericFilesTimestamp;
                            // need to ensure that the new generic files are downloaded on next repository sync so the iso contains the latest files
                            try
                            {
                                // deleting the metafile will build a fresh _metafile.txt on the next repo sync/UpdateRepository call
                                string DeletedMetaFile = Utility.DeleteSISGenericFilesMetaFile();
                                if (logger.IsInfoEnabled) logger.InfoFormat("GenericFiles Meta file {0} was deleted successfully", DeletedMetaFile);
                            }
                            catch (Exception e)
                            {
                                if (logger.IsWarnEnabled)
                                    logger.WarnFormat("Failed to delete GenericFiles Meta file from repository:" + e.Message);
                            }
                        }
                        else
                        {
                            logger.InfoFormat("New GenericFilesTimestampValue matches ApplianceConfig GenericFilesTimestamp");
                        }
                    }
                    
                    // The lock covers both the read and the write, so a concurrent
                    // GetConfigTypeSignatures never sees a half-finished update.
                    lock (knownCheckConfigValues)
                    {
                        // Example: with ScanTask stored as 10, receiving 10 reports nothing, while
                        // receiving 11 or 9 stores the new value and reports ScanTask. A type seen
                        // for the first time is always reported.
                        if (knownCheckConfigValues.ContainsKey(kvp.Key))
                        {
                            if (knownCheckConfigValues[kvp.Key] != kvp.Value)
                            {
                                knownCheckConfigValues[kvp.Key] = kvp.Value;
                                newConfigTypes.Add(kvp.Key);
                            }
                        }
                        else
                        {
                            knownCheckConfigValues[kvp.Key] = kvp.Value;
                            newConfigTypes.Add(kvp.Key);
                        }
                    }
                }

                // The event is raised on the worker thread, only when at least one type changed
                // and a handler is attached. Handlers run before the Backup Manager check below.
                if (newConfigTypes.Count > 0)
                {
                    if (NewCheckConfigDataReceived != null)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Raising the NewCheckConfigDataReceived event with the following config types:");
                            foreach (ConfigType configType in newConfigTypes)
                            {
                                if (logger.IsDebugEnabled) logger.Debug(" - " + configType);
                            }
                        }
                        NewCheckConfigDataReceived(newConfigTypes.ToArray(), isXMPP);
                    }
                }

                // This step gets the full list as received, including entries skipped above such
                // as ServerTimeInMillis and unknown types. It is skipped if an exception was
                // thrown earlier.
                CheckIfServicesShouldBeEnabledOrDisabled(checkConfigData);

            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled) logger.ErrorFormat("Caught Exception in DealWithCheckConfigData: {0}", e);
            }
        }

        /// <summary>
        /// Only the first BackupManager entry with a non-empty property list decides the enabled
        /// state, then its properties go to the frozen-state check, and the scan stops there. An
        /// entry whose property list is empty but not null is passed to the frozen-state check only.
        /// </summary>
        private void CheckIfServicesShouldBeEnabledOrDisabled(IEnumerable<T_CheckConfig> checkConfigData)
        {
            try
            {
                bool foundBMConfigSignature = false;
                foreach (var configItem in checkConfigData)
                {
                    ConfigType configType;
                    try
                    {
                        // Case-sensitive like the parse above. Entries whose type is unknown are
                        // only logged here.
                        configType = (ConfigType)Enum.Parse(typeof(ConfigType), configItem.Configtype);
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsErrorEnabled) logger.ErrorFormat("ERROR Unknown ConfigType received: {0}. {1}", configItem.Configtype, ex);
                        continue;
                    }

                    if (configType == ConfigType.BackupManager)
                    {
                        //should look in the Properties field for Disabled or Enabled
                        if (configItem.Properties != null && configItem.Properties.Length > 0)
                        {
                            foundBMConfigSignature = true;
                            bool isBMStateKnown = false;

                            //check all properties as it may not be 'first' value in there.
                            foreach (var curProperty in configItem.Properties)
                            {                                    
                                // Properties are compared without regard to case, and the first
                                // one that reads "enabled" or "disabled" decides. The enabled case
                                // moves UnknownState or FalseState to TrueState. The disabled case
                                // changes only TrueState, so an UnknownState stays unknown.
                                if (String.Compare(curProperty, "enabled", true) == 0)
                                {
                                    isBMStateKnown = true;
                                    if (IntegratedBackupMaintenance.IntegratedBackupConfig.Instance.Enabled ==
                                        TriState.UnknownState || IntegratedBackupMaintenance.IntegratedBackupConfig.Instance.Enabled ==
                                        TriState.FalseState)
                                    {
                                        // The local state is set before NotifyConfigValue is
                                        // called, and the notification is sent only on an actual
                                        // change. Receiving "enabled" again while already
                                        // TrueState does nothing.
                                        IntegratedBackupMaintenance.IntegratedBackupConfig.Instance.Enabled = TriState.TrueState;

                                        // notify that the service should be enabled
                                        AgentConfigManager.NotifyConfigValue("BackupManager", "true");
                                        
                                        logger.GlobalTraceFormat(
                                                @" CheckIfServicesShouldBeDisabled() enabled case - {0}", "BackupManagerUpgrade");
                                        logger.GlobalTraceFormat(
                                                @" CheckIfServicesShouldBeDisabled() enabled case - {0} set to {1} ",
                                                "BackupManager", "true");
                                        logger.GlobalTraceFormat(
                                                @" CheckIfServicesShouldBeDisabled() enabled case - TConfig values: {0}",
                                                T_CheckConfig_ToString(checkConfigData));
                                    }
                                    break;
                                }
                                if (String.Compare(curProperty, "disabled", true) == 0)
                                {
                                    isBMStateKnown = true;
                                    if (IntegratedBackupMaintenance.IntegratedBackupConfig.Instance.Enabled ==
                                        TriState.TrueState)
                                    {
                                        // Only a move from TrueState to FalseState sends "false".
                                        // When the state is already FalseState or UnknownState,
                                        // nothing is sent.
                                        IntegratedBackupMaintenance.IntegratedBackupConfig.Instance.Enabled = TriState.FalseState;

                                        // notify that the service should be disabled
                                        AgentConfigManager.NotifyConfigValue("BackupManager", "false");

                                        logger.GlobalTraceFormat(
                                                @" CheckIfServicesShouldBeDisabled() disabled case - {0}", "BackupManagerUpgrade");
                                        logger.GlobalTraceFormat(
                                                @" CheckIfServicesShouldBeDisabled() disabled case - {0} set to {1} ",
                                                "BackupManager", "false");
                                        logger.GlobalTraceFormat(
                                                @" CheckIfServicesShouldBeDisabled() disabled case - TConfig values: {0}",
                                                T_CheckConfig_ToString(checkConfigData));
                                    }
                                    break;
                                }
                            }

                            // not found in properties, error
                            if (!isBMStateKnown)
                            {
                                if (logger.IsErrorEnabled)
                                    logger.Error(
                                        @" CheckIfServicesShouldBeDisabled() enabled/disabled property not found, no action taken.");
                                if (logger.IsErrorEnabled)
                                    logger.ErrorFormat(
                                            @" CheckIfServicesShouldBeDisabled() missing Backup Manager entry - TConfig values: {0}",
                                            T_CheckConfig_ToString(checkConfigData));
                            }

                            // This runs whether or not an enabled or disabled property was found,
                            // so the frozen state is still evaluated when the enabled state is
                            // unknown.
                            EvaluateBackupManagerProperties(configItem.Properties);

                            // break out of checking of T_CheckConfig loop..  
                            break;
                        }
                        else
                        {
                            if (configItem.Properties != null)
                            {
                                // A null property list skips the frozen check completely, so
                                // Frozen is left as it is.
                                EvaluateBackupManagerProperties(configItem.Properties);
                            }
                        }
                    }
                }

                //configtype 'backupmanager' was not found - not a problem for this version since 6.4 has other config types.
                if(!foundBMConfigSignature && logger.IsErrorEnabled)
                    logger.Error(@" CheckIfServicesShouldBeDisabled() -- Backup Manager ConfigType was not found.");
            }
            catch (Exception e)
            {   
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat(@" *** ERROR: Failed to check if service should be disabled on enabled. Error: {0}", e.Message);
            }
        }

        /// <summary>
        /// Produces a blank first line and then one line for each entry. Null configtype, signature
        /// or property values are left out, so an entry with nothing set becomes an empty line. An
        /// exception during enumeration is written into the text instead of being thrown.
        /// </summary>
        private static string T_CheckConfig_ToString(IEnumerable<T_CheckConfig> checkConfigData)
        {
            var summary = new StringBuilder();
            summary.AppendLine("");
            try
            {
                foreach (var configItem in checkConfigData)
                {
                    var entry = string.Empty;

                    if (configItem.Configtype != null)
                    {
                        entry = entry + "[configtype: " + configItem.Configtype + "]";
                    }

                    if (configItem.Signature != null)
                    {
                        entry = entry + " [signature: " + configItem.Signature + "]";
                    }

                    if (configItem.Properties != null && configItem.Properties.Length > 0)
                    {
                        foreach (var prop in configItem.Properties)
                        {
                            if (prop != null)
                            {
                                entry = entry + " [property: " + prop + "]";
                            }
                        }
                    }

                    summary.AppendLine(entry);
                }
            }
            catch (Exception ex)
            {
                summary.AppendLine("Exception Caught in T_CheckConfig_ToString(...): " + ex.Message);
                summary.AppendLine(ex.StackTrace);
            }
            return  summary.ToString();
        }

        /// <summary>
        /// Sends only notifications and never sets Frozen itself. "true" is sent when a property
        /// matches "frozen", without regard to case, while Frozen is FalseState. "false" is sent
        /// when no such notification was sent in this call while Frozen is TrueState. With Frozen
        /// in UnknownState nothing is sent.
        /// </summary>
        private void EvaluateBackupManagerProperties(string[] propertiesOfTheService)
        {
            try
            {
                var foundFrozenState = false;
                if (propertiesOfTheService != null)
                {
                    foreach (var curProperty in propertiesOfTheService)
                    {
                        if (string.Compare(curProperty, "frozen", true) == 0 && IntegratedBackupMaintenance.IntegratedBackupConfig.Instance.Frozen ==
                            TriState.FalseState)
                        {
                            AgentConfigManager.NotifyConfigValue("BackupManagerFrozen", "true");
                            
                            foundFrozenState = true;
                        }
                    }
                }

                // foundFrozenState becomes true only when the "true" notification above was sent,
                // so with a null list this check depends only on Frozen being TrueState.
                if (foundFrozenState == false && IntegratedBackupMaintenance.IntegratedBackupConfig.Instance.Frozen ==
                            TriState.TrueState)
                {
                    AgentConfigManager.NotifyConfigValue("BackupManagerFrozen", "false");
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat(@" *** ERROR: Failed to evaluate Backup Manager properties. {0}",
                                          ex.Message);

            }
        }

        #region IDisposable Members

        /// <summary>
        /// Stops the worker thread. The XMPP event subscriptions made in the constructor are not
        /// removed here.
        /// </summary>
        public void Dispose()
        {
            if (logger.IsWarnEnabled) logger.Warn("Dispose - begin");
            workerThread.Stop();
            if (logger.IsWarnEnabled) logger.Warn("Dispose - end");
        }

        #endregion
        #region Private members
        /// <summary>
        /// Created in the constructor and replaceable through the Logger property. The worker
        /// thread logs through the same instance.
        /// </summary>
        AgentLog logger;
        /// <summary>
        /// Runs ExecuteCheckConfig for every queued request, one at a time, so DoCheckConfig calls,
        /// including their retry sleeps, never overlap.
        /// </summary>
        TriggeredThreadUsingDelegates workerThread;
        /// <summary>
        /// Holds the last signature reported for each type. Only the worker thread updates it,
        /// while GetConfigTypeSignatures reads it; both lock it.
        /// </summary>
        Dictionary<ConfigType, long> knownCheckConfigValues = new Dictionary<ConfigType, long>();
        /// <summary>
        /// Returns one "Type = signature" line for each known type, in the dictionary's enumeration
        /// order. The result is an empty string until the first successful check has stored values.
        /// </summary>
        internal string GetConfigTypeSignatures()
        {
            StringWriter strWriter = new StringWriter();

            lock (knownCheckConfigValues)
            {
                foreach (var kvp in knownCheckConfigValues)
                {
                    strWriter.WriteLine("{0} = {1}", kvp.Key, kvp.Value);
                }
            }

            return strWriter.ToString();
        }
        #endregion
    }
}
