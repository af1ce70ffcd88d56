using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.branovik.agent.controller;
using com.branovik.agent.framework;
using com.branovik.agent.framework.rpc;
using stubs;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace tests
{
    /// <summary>
    /// Starts the agent in-process against the central server and probe repository stand-ins, on free
    /// loopback ports, with a data folder written here.
    /// </summary>
    public class AgentFixture : IDisposable
    {
        public const int ApplianceID = 1001;
        /// <summary>
        /// The Guid gives each fixture its own folder, and Dispose deletes the whole folder.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid());
        public readonly string ServerURL;
        public readonly IRemotingObject Monitor;
        private CentralServer server;

        public AgentFixture()
        {
            // One "Configtype,Signature" per line. The first line carries ApplianceID 1001,
            // matching the constant; each other type is served with signature 1 and has its own
            // file under config/.
            WriteData("checkconfig.txt", "ApplianceID,1001\nApplianceConfig,1\nScanTask,1\nDiscoveryJob,1\nRemoteExecutionTask,1\nScanModule,1\n");
            WriteData("config/ApplianceConfig.txt", "MaxThreads=8\nIsXMPPAllowed=true\n");
            WriteData("config/ScanTask.txt", "TaskID=101\nName=CPU\n\nTaskID=102\nName=Disk\n");
            WriteData("config/DiscoveryJob.txt", "TaskID=401\nDiscoveryType=Asset\n\nTaskID=402\nDiscoveryType=Interface\n");
            WriteData("config/RemoteExecutionTask.txt", "TaskID=301\nScanInterval=3600\n\nTaskID=302\nScanInterval=60\n");
            // Items are separated by a blank line; ServiceID 2 has no Version or SHA1.
            WriteData("config/ScanModule.txt", "ServiceID=1\nFilename=Cpu.dll\nVersion=2.0\nSHA1=ab12\n\nServiceID=2\nFilename=Disk.dll\n");

            int serverPort = FreePort();
            int monitorPort = FreePort();
            int repositoryPort = FreePort();
            ServerURL = "http://127.0.0.1:" + serverPort + "/";
            server = new CentralServer(serverPort, DataFolder);
            ProbeRepository.Serve(repositoryPort, "repository ready");

            ApplianceConfig config = ApplianceConfig.Instance;
            config.ApplianceID = ApplianceID;
            config.MaxThreads = 4;
            config.IsXMPPAllowed = true;
            config.ServerURL = ServerURL;
            config.ProbeRepositoryURL = "tcp://127.0.0.1:" + repositoryPort + "/ProbeRepository";
            config.MonitorPort = monitorPort;

            AgentController.Instance.Start();
            Monitor = (IRemotingObject)Activator.GetObject(typeof(IRemotingObject), "tcp://127.0.0.1:" + monitorPort + "/AgentMonitor");
            // ScanModule.txt holds two modules, so a count of 2 shows the first check fetched that
            // type. WaitFor allows it 30 s before the fixture fails.
            Assert.True(WaitFor(() => Monitor.GetModulesCount() == 2), "the first check did not fill the tables");
        }

        public void WriteData(string name, string text)
        {
            string path = Path.Combine(DataFolder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The condition is checked at least once, then every 100 ms. It returns false only after
        /// more than the given seconds have passed with the condition still false.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            // The stop test may already have stopped the agent, so Stop is called only while the
            // status is still RUNNING.
            if (StatusMachine.Instance.Status == AgentStatus.RUNNING)
            {
                AgentController.Instance.Stop();
            }
            server.Stop();
            Directory.Delete(DataFolder, true);
        }
    }

    /// <summary>
    /// Runs the agent's stop test after the others, since the agent is started once per process.
    /// </summary>
    public class StopLast : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            // OrderBy on a bool puts false before true, so names starting with "Stop" go last. The
            // sort is stable, so the other cases keep the order they came in.
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name.StartsWith("Stop"));
        }
    }
}
