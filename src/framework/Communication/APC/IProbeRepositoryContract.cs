namespace com.branovik.agent.framework.Communication.APC
{
    /// <summary>
    /// What the probe repository service answers over .NET Remoting.
    /// </summary>
    public interface IProbeRepositoryContract
    {
        string GetServerMessage();
    }
}
