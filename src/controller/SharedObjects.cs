/*
 * Holds the task handlers and thread pools in process-wide fields that start null, so
 * RemotingObject checks each one before use.
 */
namespace com.branovik.agent.controller
{    
    public class SharedObjects
    {    
        public static SharedObjects  instance = new SharedObjects();        
        public TaskHandler taskHandler = null;        
        public RemoteTaskHandler remoteTaskHandler = null;        
        public NThreadPool taskThreadPool = null;        
        public NThreadPool remoteTaskThreadPool = null;
    }
}
