// Stand-in for the central server, the server that commands the agents. It serves what the agent's
// ServerProxy and HttpBindClient ask for, from a data folder whose files are re-read on each request:
//   GET  /checkconfig?applianceid=N  checkconfig.txt, one "Configtype,Signature[,Property...]" a line
//   GET  /config/<ConfigType>        config/<ConfigType>.txt, items split by a blank line, "Key=Value" lines
//   GET  /http-bind                  the oldest pushed message (200), or 204 after 20 s
//   POST /http-bind                  queues its body as a push message
// Usage: mono CentralServer.exe PORT DATA_FOLDER
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace stubs
{
    public class CentralServer
    {
        private HttpListener listener = new HttpListener();
        private string dataFolder;
        private BlockingCollection<string> pushMessages = new BlockingCollection<string>();

        public CentralServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            new CentralServer(Int32.Parse(args[0]), args[1]);
            Console.WriteLine("Central server stand-in on http://127.0.0.1:{0}/ serving {1}", args[0], Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Answer(context));
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Trim('/');
            string body = null;
            int status = 200;
            try
            {
                if (path == "checkconfig")
                {
                    body = File.ReadAllText(Path.Combine(dataFolder, "checkconfig.txt"));
                }
                else if (path.StartsWith("config/") && File.Exists(Path.Combine(dataFolder, path + ".txt")))
                {
                    body = File.ReadAllText(Path.Combine(dataFolder, path + ".txt"));
                }
                else if (path == "http-bind" && context.Request.HttpMethod == "POST")
                {
                    pushMessages.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                }
                else if (path == "http-bind")
                {
                    status = pushMessages.TryTake(out body, 20000) ? 200 : 204;
                }
                else
                {
                    status = 404;
                }
                context.Response.StatusCode = status;
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, path, e.Message);
                context.Response.Abort();
            }
        }
    }
}
