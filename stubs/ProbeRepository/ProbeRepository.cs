// Stand-in for the probe repository service. It registers the repository contract on
// tcp://127.0.0.1:PORT/ProbeRepository and answers GetServerMessage with the message it was started with.
// Usage: mono ProbeRepository.exe PORT MESSAGE
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using com.branovik.agent.framework.Communication.APC;

namespace stubs
{
    public class ProbeRepository : MarshalByRefObject, IProbeRepositoryContract
    {
        private string message;

        private ProbeRepository(string message)
        {
            this.message = message;
        }

        public static void Main(string[] args)
        {
            Serve(Int32.Parse(args[0]), args[1]);
            Console.WriteLine("Probe repository stand-in on tcp://127.0.0.1:{0}/ProbeRepository", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Serve(int port, string message)
        {
            var properties = new Hashtable { { "name", "ProbeRepository" }, { "bindTo", "127.0.0.1" }, { "port", port } };
            ChannelServices.RegisterChannel(new TcpChannel(properties, null, null), false);
            RemotingServices.Marshal(new ProbeRepository(message), "ProbeRepository");
        }

        public string GetServerMessage()
        {
            return message;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
