/*
 * Long-polls the push channel in a background loop. Start resets the stopped event and starts a
 * thread that repeatedly sends a GET and hands each 200 reply body to Raise, which picks one of
 * the two events. Stop sets the event and aborts the request in flight, so the loop ends without
 * waiting out the 60 s timeout. A failed poll is logged, followed by a 5 s pause that Stop cuts
 * short.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using com.branovik.agent.framework.serverproxy;
using log4net;

namespace com.branovik.agent.framework.xmpp
{
    /// <summary>
    /// Long-polls the server's push channel at ServerURL/http-bind. A message whose first line is
    /// "checkconfig" raises XMPPCheckConfigMessageReceived with the "Key=Value" lines under it; any
    /// other message raises XmppUpdate.
    /// </summary>
    public class HttpBindClient
    {
        private static HttpBindClient instance = new HttpBindClient();
        private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(HttpBindClient)));
        /// <summary>
        /// Starts set, meaning stopped; Start resets it, and the poll loop runs until it is set
        /// again.
        /// </summary>
        private ManualResetEvent stopped = new ManualResetEvent(true);
        private HttpWebRequest request;

        public static HttpBindClient Instance
        {
            get { return instance; }
        }

        public event Action<T_KeyValuePair[]> XMPPCheckConfigMessageReceived;
        public event Action<string> XmppUpdate;

        public HttpBindClient GetXMPPEventHandler()
        {
            return this;
        }

        public void Start()
        {
            stopped.Reset();
            var thread = new Thread(Poll);
            thread.Name = "HttpBindClient";
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            stopped.Set();
            // This is null until the first poll has created a request.
            request?.Abort();
        }

        private void Poll()
        {
            while (!stopped.WaitOne(0))
            {
                try
                {
                    request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(ApplianceConfig.Instance.ServerURL), "http-bind"));
                    // A 204 reply, sent when the server had no message, returns normally with an
                    // empty body and is skipped by the OK check below. Error statuses and timeouts
                    // throw and go to the catch.
                    request.Timeout = 60000;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        string message = reader.ReadToEnd();
                        // Drops a message that arrived after Stop.
                        if (response.StatusCode == HttpStatusCode.OK && !stopped.WaitOne(0))
                        {
                            Raise(message);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (logger.IsWarnEnabled) logger.Warn("Push channel: " + e.Message);
                    // Returns at once if Stop sets the event during the pause.
                    stopped.WaitOne(5000);
                }
            }
        }

        private void Raise(string message)
        {
            if (logger.IsInfoEnabled) logger.Info("Push message received: " + message);
            // Normalises CRLF first. "checkconfig\nScanTask=12" gives ["checkconfig",
            // "ScanTask=12"], and only the lines after the first go to ParsePairs. Split always
            // yields at least one element, so an empty message still has lines[0] and goes to
            // XmppUpdate.
            string[] lines = message.Replace("\r", "").Split('\n');
            if (lines[0].Trim() == "checkconfig")
            {
                XMPPCheckConfigMessageReceived?.Invoke(ServerProxy.ParsePairs(lines.Skip(1)));
            }
            else
            {
                XmppUpdate?.Invoke(message);
            }
        }
    }
}
