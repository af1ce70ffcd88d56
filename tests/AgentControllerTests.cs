/*
 * Tests the running agent through its remoting monitor: the tables the first check fills, an
 * appliance config fetch, the probe repository message, and Stop. One AgentFixture is shared by
 * the whole class, so the agent starts only once. StopLast therefore runs the stop test after all
 * the others.
 */
using com.branovik.agent.controller;
using com.branovik.agent.framework;
using com.branovik.agent.framework.rpc;
using Xunit;

namespace tests
{
    [TestCaseOrderer("tests.StopLast", "tests")]
    public partial class AgentTests : IClassFixture<AgentFixture>
    {
        private AgentFixture agent;
        private IRemotingObject monitor;

        public AgentTests(AgentFixture agent)
        {
            this.agent = agent;
            monitor = agent.Monitor;
        }

        [Fact]
        public void FirstCheckFillsTheTaskTablesAndModules()
        {
            string scanTasks = monitor.GetScanTasks("*");
            Assert.Contains("TaskID: 101", scanTasks);
            Assert.Contains("TaskID: 102", scanTasks);
            // The padded id still matches one task. Its fields come out Name before TaskID,
            // although the served item lists TaskID first.
            Assert.Equal("Name: Disk\r\nTaskID: 102\r\n\r\n", monitor.GetScanTasks(" 102 "));
            // An unknown id gives an empty string, not an error.
            Assert.Equal("", monitor.GetScanTasks("999"));

            // The data serves task 401 as Asset and 402 as Interface. Only 402 is listed here; 401
            // is counted as the single asset discovery task.
            Assert.Equal("DiscoveryType: Interface\r\nTaskID: 402\r\n\r\n", monitor.GetInterfaceDiscoTasks("*"));
            Assert.Equal(1, monitor.GetAssetDiscoTaskCount());

            // 302 is served with ScanInterval=60; both remote tasks then appear as pending
            // scheduler jobs.
            Assert.Contains("ScanInterval: 60\r\nTaskID: 302", monitor.GetRemoteTasks("*"));
            string pending = monitor.GetPendingJobsInQScheduler();
            Assert.Contains("TaskId: 301, NextScanTime: ", pending);
            Assert.Contains("TaskId: 302, NextScanTime: ", pending);

            string modules = monitor.GetModules("*");
            Assert.Contains("ServiceID: 1, Filename: Cpu.dll, Version: 2.0, SHA1: ab12", modules);
            Assert.Contains("ServiceID: 2, Filename: Disk.dll", modules);
        }

        [Fact]
        public void GetConfigApplianceAppliesTheServersSettings()
        {
            // Preset to a different value, so the assert can tell that the served MaxThreads=8 was
            // applied.
            ApplianceConfig.Instance.MaxThreads = 4;

            Assert.Equal("Done", monitor.DoGetConfig_Appliance());

            Assert.Equal(8, ApplianceConfig.Instance.MaxThreads);
            // Load reads the saved config again, which shows the value was written out and not
            // only set in memory.
            Assert.Equal(8, ApplianceConfig.Load().MaxThreads);
        }

        [Fact]
        public void ProbeRepositoryMessageComesFromTheService()
        {
            Assert.Equal("repository ready", monitor.GetProbeRepositoryServerMessage());

            string url = ApplianceConfig.Instance.ProbeRepositoryURL;
            // Nothing listens on a fresh free port, so the call fails and the monitor returns the
            // exception text. The finally block restores the URL for the tests that run later.
            ApplianceConfig.Instance.ProbeRepositoryURL = "tcp://127.0.0.1:" + AgentFixture.FreePort() + "/ProbeRepository";
            try
            {
                Assert.StartsWith("Exception caught: ", monitor.GetProbeRepositoryServerMessage());
            }
            finally
            {
                ApplianceConfig.Instance.ProbeRepositoryURL = url;
            }
        }

        [Fact]
        public void StopSetsStatusAndClosesBothPools()
        {
            Assert.Equal("RUNNING", monitor.GetServerStatus());
            // Taking one worker from each pool makes two busy threads in total. After Stop, both
            // pools are expected to have closed them.
            SharedObjects.instance.taskThreadPool.getWorkerThread("101");
            SharedObjects.instance.remoteTaskThreadPool.getWorkerThread("301");
            Assert.Equal(2, monitor.GetBusyThreadCount());

            AgentController.Instance.Stop();

            Assert.Equal("STOP", monitor.GetServerStatus());
            Assert.Equal(0, monitor.GetBusyThreadCount());
        }
    }
}
