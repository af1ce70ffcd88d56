/*
 * Upserts one name=value line per call into a shared text file. Under a process-wide lock, it
 * reads all lines, removes those for the name, appends the new pair, creates the config folder if
 * needed and rewrites the file.
 */
using System.Collections.Generic;
using System.IO;
using log4net;

namespace com.branovik.agent.framework
{
    /// <summary>
    /// Records config values in config/AgentConfigValues.txt, one "name=value" line each, for the
    /// maintenance service to read.
    /// </summary>
    public static class AgentConfigManager
    {
        private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(AgentConfigManager)));
        private static object fileLock = new object();

        public static void NotifyConfigValue(string name, string value)
        {
            if (logger.IsInfoEnabled) logger.InfoFormat("NotifyConfigValue: {0} = {1}", name, value);
            string path = ConfigFile.PathOf("AgentConfigValues.txt");
            lock (fileLock)
            {
                var lines = new List<string>();
                if (File.Exists(path))
                {
                    lines.AddRange(File.ReadAllLines(path));
                }
                // The prefix includes "=", so setting "Max" leaves "MaxThreads=..." lines alone.
                // The updated pair moves to the end of the file.
                lines.RemoveAll(line => line.StartsWith(name + "="));
                lines.Add(name + "=" + value);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines);
            }
        }
    }
}
