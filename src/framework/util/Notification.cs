using System.Threading;

namespace com.branovik.agent.framework.util
{
    /// <summary>
    /// Set by TriggeredThreadUsingDelegates once the task it came with has run.
    /// </summary>
    public class Notification : EventWaitHandle
    {
        public Notification() : base(false, EventResetMode.ManualReset)
        {
        }
    }
}
