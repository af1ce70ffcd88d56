// Stand-in for the local monitor tool. It calls one IRemotingObject method of the agent at
// tcp://127.0.0.1:PORT/AgentMonitor, with the arguments converted to the parameter types, and
// prints what it returns.
// Usage: mono AgentMonitor.exe PORT Method [args...]
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using com.branovik.agent.controller;

namespace stubs
{
    public static class AgentMonitor
    {
        public static void Main(string[] args)
        {
            ChannelServices.RegisterChannel(new TcpClientChannel(), false);
            var agent = (IRemotingObject)Activator.GetObject(typeof(IRemotingObject), "tcp://127.0.0.1:" + args[0] + "/AgentMonitor");
            MethodInfo method = typeof(IRemotingObject).GetMethod(args[1]);
            object[] arguments = method.GetParameters().Select((parameter, i) => Convert.ChangeType(args[i + 2], parameter.ParameterType)).ToArray();
            Console.WriteLine(method.Invoke(agent, arguments));
        }
    }
}
