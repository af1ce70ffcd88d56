/*
 * Talks to the central server with plain HTTP GETs relative to ServerURL and parses the text
 * replies. CheckConfig turns comma-separated lines into T_CheckConfig entries and returns null on
 * any failure, while GetConfig lets exceptions reach its caller. GetConfig splits blocks of
 * key=value lines into T_KeyValuePair arrays, which ToHashtable turns into the tables the task and
 * module handlers read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using log4net;

namespace com.branovik.agent.framework.serverproxy
{
    /// <summary>
    /// Asks the central server at ApplianceConfig.ServerURL over HTTP.
    /// </summary>
    public class ServerProxy
    {
        private static ServerProxy instance = new ServerProxy();
        private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(ServerProxy)));

        public static ServerProxy Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Each reply line is "Configtype,Signature[,Property...]". Returns null when the server
        /// can't be reached.
        /// </summary>
        public T_CheckConfig[] CheckConfig()
        {
            try
            {
                string reply = Get("checkconfig?applianceid=" + ApplianceConfig.Instance.ApplianceID);
                var items = new List<T_CheckConfig>();
                // Splitting on both \r and \n with RemoveEmptyEntries handles CRLF and LF replies
                // and skips blank lines.
                foreach (string line in reply.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] fields = line.Split(',');
                    // E.g. "ScanTask, abc, x" gives Configtype ScanTask, Signature abc and
                    // Properties [x]; a line with no comma gets a null Signature and no
                    // properties.
                    items.Add(new T_CheckConfig
                    {
                        Configtype = fields[0].Trim(),
                        Signature = fields.Length > 1 ? fields[1].Trim() : null,
                        Properties = fields.Skip(2).Select(p => p.Trim()).ToArray()
                    });
                }
                return items.ToArray();
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled) logger.Error("CheckConfig failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Items are split by a blank line, with one "Key=Value" a line.
        /// </summary>
        public T_KeyValuePair[][] GetConfig(string configType)
        {
            // Removing \r first lets the "\n\n" split find blank lines in CRLF replies too.
            string reply = Get("config/" + configType).Replace("\r", "");
            var items = new List<T_KeyValuePair[]>();
            foreach (string block in reply.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                T_KeyValuePair[] item = ParsePairs(block.Split('\n'));
                // A block with no line containing '=' adds no item.
                if (item.Length > 0)
                {
                    items.Add(item);
                }
            }
            return items.ToArray();
        }

        public static T_KeyValuePair[] ParsePairs(IEnumerable<string> lines)
        {
            // Splits at the first '=', so values may contain '='; e.g. "Url = a=b" gives Key Url
            // and Value a=b. Lines without '=' are ignored.
            return lines.Where(line => line.Contains("="))
                .Select(line => new T_KeyValuePair
                {
                    Key = line.Substring(0, line.IndexOf('=')).Trim(),
                    Value = line.Substring(line.IndexOf('=') + 1).Trim()
                })
                .ToArray();
        }

        public static Hashtable ToHashtable(T_KeyValuePair[] item)
        {
            var table = new Hashtable();
            foreach (T_KeyValuePair pair in item)
            {
                // A repeated key keeps its last value.
                table[pair.Key] = pair.Value;
            }
            return table;
        }

        private string Get(string path)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                // Relative resolution keeps the full ServerURL path only when it ends in '/', as
                // the default does.
                return client.DownloadString(new Uri(new Uri(ApplianceConfig.Instance.ServerURL), path));
            }
        }
    }
}
