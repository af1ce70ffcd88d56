/*
 * Fetches a message from the probe repository. Each call creates a new remoting proxy for
 * IProbeRepositoryContract at the configured URL, so a URL change applies to the next call, and
 * connection failures surface as exceptions from the proxy call.
 */
using System;

namespace com.branovik.agent.framework.Communication.APC.ClientSide
{
    /// <summary>
    /// Calls the probe repository service at ApplianceConfig.ProbeRepositoryURL.
    /// </summary>
    public class ProbeRepositoryContractRemotingAdapter
    {
        private static ProbeRepositoryContractRemotingAdapter instance = new ProbeRepositoryContractRemotingAdapter();

        public static ProbeRepositoryContractRemotingAdapter Instance
        {
            get { return instance; }
        }

        public string GetServerMessage()
        {
            var contract = (IProbeRepositoryContract)Activator.GetObject(typeof(IProbeRepositoryContract), ApplianceConfig.Instance.ProbeRepositoryURL);
            return contract.GetServerMessage();
        }
    }
}
