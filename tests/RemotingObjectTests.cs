/*
 * Exercises RemotingObject's command and status methods against the agent's singleton configs,
 * config files, reboot manager, response queues and task handlers. Each test sets shared singleton
 * state, calls RemotingObject, then checks the returned text. For commands, it also reloads the
 * config from disk to confirm the change was saved. Because state lives in singletons and files
 * rather than in the test object, a test can see what other tests left behind.
 */
using System;
using System.IO;
using com.branovik.agent.AVDefenderMaintenance;
using com.branovik.agent.controller;
using com.branovik.agent.framework;
using com.branovik.agent.framework.rpc;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.IntegratedBackupMaintenance;
using com.branovik.agent.MaxBackupManagerMaintenance;
using com.branovik.agent.Reboot;
using Xunit;

namespace tests
{
    public class RemotingObjectTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own
        /// RemotingObject, but the singletons it touches are shared.
        /// </summary>
        private RemotingObject monitor = new RemotingObject();

        [Fact]
        public void AvDefenderCommandIsSavedToItsConfigFile()
        {
            // Starting at zero means the check below passes only if the command raised the attempt
            // count to the maximum of 4.
            AVDefenderConfig.Instance.AttemptedCountForInstall = 0;
            AVDefenderConfig.Instance.MaxAttemptsForInstall = 4;

            Assert.Equal("Setting max attempts for AV Defender install.", monitor.SetAvDefenderMaxInstallAttemptsImpl());
            // Load reads the file again, so this proves the value was persisted, not just changed
            // in memory.
            Assert.Equal(4, AVDefenderConfig.Load().AttemptedCountForInstall);
        }

        [Fact]
        public void MaxBackupCommandIsSavedToItsConfigFile()
        {
            // Both values start opposite to what the commands should produce, TrueState and 0, so
            // each assertion proves a change.
            MaxBackupManagerConfig.Instance.Enabled = TriState.FalseState;
            MaxBackupManagerConfig.Instance.AttemptedCountForInstall = 2;

            monitor.EnableMaxBackupManagerRequests();

            Assert.Equal(TriState.TrueState, MaxBackupManagerConfig.Load().Enabled);
            Assert.Equal("Cleared MAX Backup Install Takeover Attempts.", monitor.ClearMaxBackupInstallTakeoverAttemptsImpl());
            Assert.Equal(0, MaxBackupManagerConfig.Load().AttemptedCountForInstall);
        }

        [Fact]
        public void D2DBackupCommandIsSavedToItsConfigFile()
        {
            IntegratedBackupConfig.Instance.MaxAttemptsForInstall = 0;

            // The returned message embeds the argument passed in.
            Assert.Equal("D2D Backup Manager max install attempts was set to 5", monitor.SetD2DBackupManagerInstallAttempts(5));
            Assert.Equal(5, IntegratedBackupConfig.Load().MaxAttemptsForInstall);
        }

        [Fact]
        public void BackupEventCommandRecordsItsValue()
        {
            monitor.SubmitEventToUnfreezeBackupManager();
            monitor.SubmitEventToFreezeBackupManager();

            string[] values = File.ReadAllLines(ConfigFile.PathOf("AgentConfigValues.txt"));
            // Exactly one line must equal the freeze value, so the later freeze call leaves a
            // single recorded entry after the unfreeze.
            Assert.Single(values, "BackupManagerFrozen=true");
        }

        [Fact]
        public void RebootRequestsAreListedUntilCleared()
        {
            monitor.RequestPatchManagementReboot();
            monitor.RequestAVDefenderReboot();
            monitor.RequestPatchManagementReboot();

            string status = monitor.GetRebootManagerStatus();
            Assert.Contains("PatchManagement requested at ", status);
            Assert.Contains("AVDefender requested at ", status);
            // PatchManagement asked twice yet only two entries exist, so a repeat request from the
            // same source adds no second entry.
            Assert.Equal(2, RebootManager.Instance.PendingRebootsList.Count);

            monitor.ClearAllRebootRequests();
            Assert.Equal("No reboot is pending.", monitor.GetRebootManagerStatus());
            Assert.Empty(RebootDataCache.Instance.CachedRebootData);
            // Clearing must also reset the persisted appliance config to an empty list and a zero
            // timestamp.
            ApplianceConfig saved = ApplianceConfig.Load();
            Assert.Equal("", saved.PendingReboots);
            Assert.Equal(0, saved.PendingRebootTS);
        }

        [Fact]
        public void BackupErrorsAreFormatted()
        {
            long ticks = new DateTime(2026, 1, 2, 3, 4, 5).Ticks;
            // The config directory must exist before the file is written; PathOf("x") is used only
            // to get that directory.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile.PathOf("x")));
            // Entries are tab-separated type, ticks and message; the second line has no tabs and
            // the expected output shows it is skipped.
            File.WriteAllText(ConfigFile.PathOf("IntegratedBackupErrors.txt"), "DiskFull\t" + ticks + "\tDisk is full\nbroken line\n");

            // Ticks are printed as day, abbreviated month, year and 24-hour time, and each entry
            // ends with two CRLFs.
            Assert.Equal("ErrorType: DiskFull, FirstErrorAt: 02-Jan-2026 03:04:05, LastErrorMessage: Disk is full\r\n\r\n",
                monitor.GetBMErrorMessages());
        }

        [Fact]
        public void QueuedResponsesAreListedAndFilteredById()
        {
            DataSender.getInstance().getScanTaskQueue().Enqueue(new DTOResponse("scan result", 71));
            DataSender.getInstance().getScanTaskQueue().Enqueue(new DTOResponse("other result", 72));
            DataSender.getInstance().getNonScanTaskQueue().Enqueue(new DTOResponse("action result", 73));

            // "*" lists every queued scan response; a specific id returns only its own entry.
            Assert.Contains("other result", monitor.GetScanTaskResponses("*"));
            Assert.Equal("TaskID: 71\r\nData: scan result\r\n\r\n", monitor.GetScanTaskResponses("71"));
            // A non-numeric id matches nothing and yields an empty string rather than an error.
            Assert.Equal("", monitor.GetScanTaskResponses("seventy"));
            // Surrounding spaces in the id are ignored, and this queue is separate from the scan
            // queue.
            Assert.Equal("TaskID: 73\r\nData: action result\r\n\r\n", monitor.GetNonScanTaskResponses(" 73 "));
            Assert.Equal("", monitor.GetNonScanTaskResponses("x"));
        }

        [Fact]
        public void PendingJobsAreListedWhenOnlyTheRemoteTaskHandlerExists()
        {
            var remoteTasks = new RemoteTaskHandler();
            // One task given as key-value pairs, with a scan interval of 60.
            remoteTasks.Update(new[] { new[] { new T_KeyValuePair { Key = "TaskID", Value = "9" }, new T_KeyValuePair { Key = "ScanInterval", Value = "60" } } });
            SharedObjects.instance.taskHandler = null;
            SharedObjects.instance.remoteTaskHandler = remoteTasks;

            // Only the prefix is checked because the next scan time depends on the current clock.
            Assert.StartsWith("TaskId: 9, NextScanTime: ", monitor.GetPendingJobsInQScheduler());
        }
    }
}
