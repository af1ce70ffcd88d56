/*
 * Holds the fixed names the agent code refers to: Windows service names, process names without
 * file extensions, a named mutex and installation directory names. The values are static readonly
 * rather than const, so other assemblies read them at run time instead of copying them into their
 * own builds.
 */
using System.ServiceProcess;

namespace com.branovik.agent.common
{
    public static class Constants
    {
        public static readonly string AGENT_SERVICENAME = @"Windows Agent Service";
        public static readonly string WSP_SERVICENAME = @"Windows Software Probe Service";
        public static readonly string AGENT_MAINTENANCE_SERVICENAME = @"Windows Agent Maintenance Service";
        public static readonly string WSP_MAINTENANCE_SERVICENAME = @"Windows Software Probe Maintenance Service";
        /// <summary>
        /// The Global\ prefix puts the mutex in the system-wide namespace, so processes in
        /// different sessions, such as a service and a desktop process, open the same object.
        /// </summary>
        public static readonly string AGENT_SHUTDOWN_MUTEX_NAME = @"Global\BranovikAgentShutdownMutex";
        public static readonly string NABLEREACTIVEMANAGEMENT = "BranovikReactiveManagement";
        public static readonly string BRANOVIK_PATCH_REPOSITORY_SERVICE = "BranovikPatchRepositoryService";
        public static readonly string BRANOVIK_PATCH_REPOSITORY_PROCESS_NAME = "BranovikUpdateService";
        public static readonly string AMAGENT_SERVICENAME = "AutomationManagerAgent";
        public static readonly string AMAGENT_PROCESSNAME = @"AutomationManager.AgentService";
        public static readonly string AGENT_PROCESS_NAME = @"agent";
        public static readonly string AGENT_MAINTENANCE_PROCESS_NAME = @"AgentMaint";
        /// <summary>
        /// Carries the same string as AGENT_MAINTENANCE_SERVICENAME, so code using either field
        /// names the same service.
        /// </summary>
        public static readonly string AGENT_MAINTENANCE_SERVICE_NAME = @"Windows Agent Maintenance Service";
        public static readonly string BRANOVIK_COMPANY_DIR = @"Branovik Technologies";
        public static readonly string PROBE_PRODUCT_DIR = @"Windows Software Probe";
        public static readonly string PROBE_PROCESS_NAME = @"wsp";
        public static readonly string PROBE_MAINTENANCE_PROCESS_NAME = @"WSPMaint";
        public static readonly string PROBE_SYSLOG_SERVICE_NAME = @"Windows Software Probe Syslog Service";
        public static readonly string PROBE_SYSLOG_PROCESS_NAME = @"nsyslog";
    }
}
