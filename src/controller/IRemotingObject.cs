/*
 * Declares the calls the local monitor tool can make on the agent over remoting. They cover counts
 * and id-taking listings of scan, action, discovery and remote tasks, threads, queued responses
 * and modules. Other members report server, config and reboot state. The rest are commands:
 * trigger config checks, freeze or enable the backup manager, reset attempt counters and flip
 * AVDefender flags, start AVDefender routines, and request or clear reboots. Members that return
 * nothing give the caller no confirmation.
 */
using System;

namespace com.branovik.agent.controller
{
    /// <summary>
    /// The contract the local monitor tool calls over .NET Remoting.
    /// </summary>
    public interface IRemotingObject
    {
        String GetServerStatus();
        Int32 GetScanTaskCount();
        String GetScanTasks(String TaskId);
        Int32 GetActionTaskCount();
        String GetActionTasks(String TaskId);
        Int32 GetAssetDiscoTaskCount();
        String GetAssetDiscoTasks(String TaskId);
        Int32 GetInterfaceDiscoTaskCount();
        String GetInterfaceDiscoTasks(String TaskId);
        Int32 GetRemoteTaskCount();
        String GetRemoteTasks(String TaskId);
        Int32 GetTotalThreadCount();
        Int32 GetBusyThreadCount();
        String GetBusyThreads(String WorkThreadId);
        Int32 GetScanTaskResponseCount();
        String GetScanTaskResponses(String TaskId);
        Int32 GetNonScanTaskResponseCount();
        String GetNonScanTaskResponses(String TaskId);
        Int32 GetModulesCount();
        String GetModules(String ServiceId);
        String GetProbeRepositoryServerMessage();
        String DoCheckConfig();
        String DoGetConfig_Appliance();
        String SubmitEventToFreezeBackupManager();
        String SubmitEventToUnfreezeBackupManager();
        /// <summary>
        /// This is the only attempt member that takes a count from the caller; the other attempt
        /// setters and clearers take no argument.
        /// </summary>
        String SetD2DBackupManagerInstallAttempts(Int32 installCounter);
        String SubmitEventToEnableBackupManager();
        String SubmitEventToDisableBackupManager();
        String SubmitEventToDisableAVDefenderProfileApply();
        String ClearAVDefenderUpgradeAttemptsImpl();
        string ClearAvDefenderInstallAttemptsImpl();
        string SetAvDefenderMaxInstallAttemptsImpl();
        string ClearAvDefenderModuleInstallAttemptsImpl();
        string SetAvDefenderMaxModuleInstallAttemptsImpl();
        string SetEnableAddOnAccessExclusionsImpl();
        string SetDisableAddOnAccessExclusionsImpl();
        string SetMaxAvDefenderUpgradeAttemptsImpl();
        String ClearMaxBackupUpgradeAttemptsImpl();
        String ClearMaxBackupInstallTakeoverAttemptsImpl();
        String SubmitEventToEnableAVDefenderProfileApply();
        String DisableCheckForThirdPartyAvBeforeUpgradeImpl();
        String EnableCheckForThirdPartyAvBeforeUpgradeImpl();
        String DisableAvAggressiveCleanupAttemptImpl();
        String EnableAvAggressiveCleanupAttemptImpl();
        String DisconnectSharpSSHTunnel();
        String GetConfigTypeSignatures();
        Int32 GetApplianceID();
        /// <summary>
        /// Takes the XMPP flag from the caller, whereas the other toggles come as separate Enable
        /// and Disable members.
        /// </summary>
        String SetXMPPValue(bool value);
        String GetPendingJobsInQScheduler();
        String GetBMErrorMessages();
        string GetRebootManagerStatus();
        void TriggerAVDefRoutine();
        void TriggerAVDefenderUninstall();
        /// <summary>
        /// retrytime arrives as text; how it is read is up to the implementation.
        /// </summary>
        void TriggerAVDefenderRetry(string retrytime);
        void TriggerAVSwitchover();
        void RequestAVDefenderReboot();
        void RequestIntegratedBackupReboot();
        void RequestPatchManagementReboot();
        void RequestSentinelOneReboot();
        void ClearAllRebootRequests();
        void EnableMaxBackupManagerRequests();
        void DisableMaxBackupManagerRequests();
    }
}
