using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using com.branovik.agent.controller;
using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using com.branovik.agent.IntegratedBackupMaintenance;
using Xunit;
using ConfigType = com.branovik.agent.controller.CheckConfigAdapter.ConfigType;

namespace tests
{
    public partial class AgentTests
    {
        /// <summary>
        /// Shared by every test in the class; the tests pre-increment it whenever they need a
        /// signature the agent hasn't stored.
        /// </summary>
        private static long signature = DateTime.Now.Ticks;

        /// <summary>
        /// Serves the reply lines (after this device's ApplianceID line), runs one check and returns
        /// the types it reported.
        /// </summary>
        private List<ConfigType> Check(params string[] lines)
        {
            // The lines are joined with "\n", one "Configtype,Signature[,Property...]" per line.
            agent.WriteData("checkconfig.txt", string.Join("\n", lines));
            var reported = new List<ConfigType>();
            CheckConfigAdapter.NewCheckConfigDataReceivedEventHandler listener = (types, isXMPP) => reported.AddRange(types);
            CheckConfigAdapter.Instance.NewCheckConfigDataReceived += listener;
            var done = new Notification();
            // Passes a Notification and waits up to 60 s for it to be set before reading what was
            // reported.
            CheckConfigAdapter.Instance.CheckConfig(done);
            Assert.True(done.WaitOne(60000), "the check did not run");
            // Unsubscribing keeps later checks from adding to this list.
            CheckConfigAdapter.Instance.NewCheckConfigDataReceived -= listener;
            return reported;
        }

        private string ApplianceIDLine()
        {
            return "ApplianceID," + ApplianceConfig.Instance.ApplianceID;
        }

        [Fact]
        public void CheckReportsEachNewSignatureOnce()
        {
            // 1002 is an ApplianceID value not stored before, so the check reports ApplianceID
            // among the changed types.
            ApplianceConfig.Instance.ApplianceID = AgentFixture.ApplianceID + 1;
            long job = ++signature;
            // Expected trace: ServerTimeInMillis is neither reported nor stored, NoSuchType is
            // ignored, and Job is reported once. The stored Job signature is job+5, the first of
            // its two lines. Topology is new. The same reply sent again reports nothing.
            string[] reply = { ApplianceIDLine(), "ServerTimeInMillis," + job, "NoSuchType,3", "Job," + (job + 5), "Job," + job, "Topology," + job };
            try
            {
                Assert.Equal(new[] { ConfigType.Job, ConfigType.ApplianceID, ConfigType.Topology }, Check(reply).OrderBy(t => t).ToArray());
                Assert.Empty(Check(reply));
            }
            finally
            {
                // Restored even when an assert fails, since the later tests build their
                // ApplianceID line from this value.
                ApplianceConfig.Instance.ApplianceID = AgentFixture.ApplianceID;
            }

            string signatures = monitor.GetConfigTypeSignatures();
            Assert.Contains("Job = " + (job + 5) + Environment.NewLine, signatures);
            Assert.DoesNotContain("ServerTimeInMillis", signatures);
            Assert.DoesNotContain("NoSuchType", signatures);
        }

        [Fact]
        public void ReplyForAnotherApplianceIsDroppedAfterThreeTries()
        {
            long job = ++signature;
            var watch = Stopwatch.StartNew();

            // 999999 doesn't match this device, so nothing is reported. The elapsed-time assert
            // expects at least 10 s of retry delays before the reply is dropped.
            Assert.Empty(Check("ApplianceID,999999", "Job," + job));

            Assert.True(watch.Elapsed.TotalSeconds >= 10, "gave up without both retry delays");
            Assert.DoesNotContain("Job = " + job, monitor.GetConfigTypeSignatures());
        }

        [Fact]
        public void BackupManagerPropertiesSwitchTheBackupService()
        {
            // Deleted first, so the asserts only see lines written by this test's checks.
            string values = ConfigFile.PathOf("AgentConfigValues.txt");
            File.Delete(values);
            IntegratedBackupConfig.Instance.Enabled = TriState.UnknownState;
            IntegratedBackupConfig.Instance.Frozen = TriState.FalseState;
            // Properties Enabled and Frozen are expected to turn the backup service on and write
            // both settings as true.
            Check(ApplianceIDLine(), "BackupManager," + ++signature + ",Enabled,Frozen");
            Assert.Equal(TriState.TrueState, IntegratedBackupConfig.Instance.Enabled);
            Assert.Contains("BackupManager=true", File.ReadAllLines(values));
            Assert.Contains("BackupManagerFrozen=true", File.ReadAllLines(values));

            // The signature is the same as before, yet Enabled is expected to change. So
            // BackupManager's properties take effect without a signature change.
            Check(ApplianceIDLine(), "BackupManager," + signature + ",other,disabled");
            Assert.Equal(TriState.FalseState, IntegratedBackupConfig.Instance.Enabled);
            Assert.Contains("BackupManager=false", File.ReadAllLines(values));

            IntegratedBackupConfig.Instance.Frozen = TriState.TrueState;
            // With no properties, Frozen is expected to be written as false, though it was set to
            // true just before.
            Check(ApplianceIDLine(), "BackupManager," + signature);
            Assert.Contains("BackupManagerFrozen=false", File.ReadAllLines(values));
        }

        [Fact]
        public void NewGenericFilesSignatureIsStoredAndDeletesTheMetaFile()
        {
            // Same path that Utility.DeleteSISGenericFilesMetaFile builds. Writing it first makes
            // its deletion visible.
            string metaFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "repository", "GenericFiles", "_metafile.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(metaFile));
            File.WriteAllText(metaFile, "stale");
            long timestamp = ++signature;

            Check(ApplianceIDLine(), "GenericFiles," + timestamp);

            Assert.Equal(timestamp, ApplianceConfig.Instance.GenericFilesTimestamp);
            Assert.False(File.Exists(metaFile));
        }

        [Fact]
        public void PushMessagesThatAskForConfigMakeTheAgentCheck()
        {
            // The first two messages are expected to lead to a push-flagged check within 5 s; the
            // third, with another messageid, is not.
            Assert.True(PushMakesTheAgentCheck("<body><messageid>1</messageid></body>"));
            Assert.True(PushMakesTheAgentCheck("checkconfig\nScanTask=12"));
            Assert.False(PushMakesTheAgentCheck("<body><messageid>2</messageid></body>"));
        }

        /// <summary>
        /// Pushes the message after a signature changed, and tells whether a check that came from a
        /// push reported it.
        /// </summary>
        private bool PushMakesTheAgentCheck(string message)
        {
            // Serves a Job signature not stored yet, so a check set off by the push has a change
            // to report.
            agent.WriteData("checkconfig.txt", ApplianceIDLine() + "\nJob," + ++signature);
            var pushed = new ManualResetEvent(false);
            CheckConfigAdapter.NewCheckConfigDataReceivedEventHandler listener = (types, isXMPP) =>
            {
                // Only checks flagged as coming from a push count here.
                if (isXMPP) pushed.Set();
            };
            CheckConfigAdapter.Instance.NewCheckConfigDataReceived += listener;
            try
            {
                using (var client = new WebClient())
                {
                    client.UploadString(agent.ServerURL + "http-bind", message);
                }
                return pushed.WaitOne(5000);
            }
            finally
            {
                CheckConfigAdapter.Instance.NewCheckConfigDataReceived -= listener;
                // Runs a check with the same Job signature, so it is stored whether or not the
                // push led to a check. The next call then starts from a settled state.
                Check(ApplianceIDLine(), "Job," + signature);
            }
        }
    }
}
