/*
 * Hosts the agent process: Main starts it, waits for Ctrl+C and then stops it. Start configures
 * logging if nothing else has, marks the status RUNNING, and creates the task handlers and two
 * thread pools in SharedObjects. It then subscribes to config-change events, opens a localhost TCP
 * remoting endpoint for the monitor, and asks for a first config check. Each change event fetches
 * the changed config types from ServerProxy and routes them to TaskHandler, RemoteTaskHandler,
 * ServiceToDllMap or ApplianceConfig. Stop sets STOP and closes the pools, the HTTP bind client
 * and the config adapter.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using com.branovik.agent.framework;
using com.branovik.agent.framework.rpc;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.xmpp;
using log4net;
using log4net.Config;

namespace com.branovik.agent.controller
{
    /// <summary>
    /// Starts the agent, keeps its task tables in step with the server's config, and stops it.
    /// </summary>
    public class AgentController
    {
        private static AgentController instance = new AgentController();
        private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(AgentController)));

        public static AgentController Instance
        {
            get { return instance; }
        }

        public static void Main(string[] args)
        {
            var stopRequested = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the event keeps the process alive after Ctrl+C, so Main can go on to
                // call Stop instead of being terminated.
                e.Cancel = true;
                stopRequested.Set();
            };
            Instance.Start();
            // Blocks the main thread until the Ctrl+C handler sets the event.
            stopRequested.WaitOne();
            Instance.Stop();
        }

        public void Start()
        {
            // Falls back to log4net's basic console setup only when the repository has not already
            // been configured.
            if (!LogManager.GetRepository(typeof(AgentController).Assembly).Configured)
            {
                BasicConfigurator.Configure(LogManager.GetRepository(typeof(AgentController).Assembly));
            }
            ApplianceConfig config = ApplianceConfig.Instance;
            if (logger.IsInfoEnabled) logger.InfoFormat("Agent starting, ApplianceID {0}", config.ApplianceID);
            StatusMachine.Instance.Status = AgentStatus.RUNNING;

            // The handlers and pools must exist before the subscription and the first config check
            // below, because change events write into them.
            SharedObjects.instance.taskHandler = new TaskHandler();
            SharedObjects.instance.remoteTaskHandler = new RemoteTaskHandler();
            // Both pools are sized from MaxThreads as it stands at startup.
            SharedObjects.instance.taskThreadPool = new NThreadPool(config.MaxThreads, "ScanTaskThreadPool");
            SharedObjects.instance.remoteTaskThreadPool = new NThreadPool(config.MaxThreads, "RemoteTaskThreadPool");
            CheckConfigAdapter.Instance.NewCheckConfigDataReceived += OnNewCheckConfigDataReceived;

            var channelProperties = new Hashtable { { "name", "AgentMonitor" }, { "bindTo", "127.0.0.1" }, { "port", config.MonitorPort } };
            ChannelServices.RegisterChannel(new TcpChannel(channelProperties, null, null), false);
            // Singleton mode serves every monitor call from one RemotingObject instance.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemotingObject), "AgentMonitor", WellKnownObjectMode.Singleton);

            if (config.IsXMPPAllowed)
            {
                HttpBindClient.Instance.Start();
            }
            // The first check runs last, after the handler is attached, so any change it reports
            // reaches OnNewCheckConfigDataReceived.
            CheckConfigAdapter.Instance.CheckConfig(null);
        }

        public void Stop()
        {
            if (logger.IsInfoEnabled) logger.Info("Agent stopping");
            StatusMachine.Instance.Status = AgentStatus.STOP;
            SharedObjects.instance.taskThreadPool.Close();
            SharedObjects.instance.remoteTaskThreadPool.Close();
            HttpBindClient.Instance.Stop();
            CheckConfigAdapter.Instance.Dispose();
        }

        /// <summary>
        /// Fetches each changed area and hands its items on; they replace what was held.
        /// </summary>
        private void OnNewCheckConfigDataReceived(CheckConfigAdapter.ConfigType[] configTypes, bool isXMPP)
        {
            foreach (CheckConfigAdapter.ConfigType configType in configTypes)
            {
                // Each type is fetched in its own try block, so a failed fetch or parse is logged
                // and the remaining types are still applied.
                try
                {
                    switch (configType)
                    {
                        case CheckConfigAdapter.ConfigType.ApplianceConfig:
                            ApplyApplianceConfig(ServerProxy.Instance.GetConfig(configType.ToString()));
                            break;
                        // These three types share one handler, which picks the target table from
                        // configType.
                        case CheckConfigAdapter.ConfigType.ScanTask:
                        case CheckConfigAdapter.ConfigType.ActionTask:
                        case CheckConfigAdapter.ConfigType.DiscoveryJob:
                            SharedObjects.instance.taskHandler.Update(configType, ServerProxy.Instance.GetConfig(configType.ToString()));
                            break;
                        case CheckConfigAdapter.ConfigType.RemoteExecutionTask:
                            SharedObjects.instance.remoteTaskHandler.Update(ServerProxy.Instance.GetConfig(configType.ToString()));
                            break;
                        case CheckConfigAdapter.ConfigType.ScanModule:
                            ServiceToDllMap.Instance.Update(ServerProxy.Instance.GetConfig(configType.ToString()));
                            break;
                        default:
                            if (logger.IsInfoEnabled) logger.InfoFormat("Config type {0} changed, nothing here holds it.", configType);
                            break;
                    }
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled) logger.Error("Failed to get config " + configType, e);
                }
            }
        }

        private void ApplyApplianceConfig(T_KeyValuePair[][] items)
        {
            foreach (T_KeyValuePair[] item in items)
            {
                Hashtable settings = ServerProxy.ToHashtable(item);
                // Only keys present in an item are applied. Int32.Parse and Boolean.Parse throw on
                // malformed text; the caller's catch logs that, and Save is then skipped.
                if (settings["MaxThreads"] != null)
                {
                    ApplianceConfig.Instance.MaxThreads = Int32.Parse((string)settings["MaxThreads"]);
                }
                if (settings["IsXMPPAllowed"] != null)
                {
                    ApplianceConfig.Instance.IsXMPPAllowed = Boolean.Parse((string)settings["IsXMPPAllowed"]);
                }
            }
            // Saved once after all items, so the last item that names a key wins; e.g. MaxThreads
            // 5 and then 8 saves 8.
            ApplianceConfig.Instance.Save();
        }
    }
}
