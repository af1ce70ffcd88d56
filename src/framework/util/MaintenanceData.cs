using System;

namespace com.branovik.agent.framework.util
{
    public static class MaintenanceDataType
    {
        public const string Avdrequiresreboot = "AVDefender";
        public const string Backuprequiresreboot = "IntegratedBackup";
        public const string Patchmanagement = "PatchManagement";
    }

    /// <summary>
    /// One reboot request: its type and when it was asked for.
    /// </summary>
    public class MaintenanceData
    {
        public string Type { get; set; }
        public DateTime RequestTime { get; set; }
    }
}
