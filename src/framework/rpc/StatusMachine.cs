/*
 * Holds the agent's process-wide status: STOP until AgentController.Start sets RUNNING, and back
 * to STOP in Stop.
 */
namespace com.branovik.agent.framework.rpc
{
    public enum AgentStatus
    {
        RUNNING,
        STOP
    }

    public class StatusMachine
    {
        private static StatusMachine instance = new StatusMachine();

        public static StatusMachine Instance
        {
            get { return instance; }
        }

        public AgentStatus Status { get; set; } = AgentStatus.STOP;
    }
}
