/*
 * Process-wide holder of two thread-safe queues of DTOResponse results, one for scan tasks and one
 * for other tasks. Callers get the queues themselves and enqueue or dequeue directly.
 */
using System.Collections.Concurrent;

namespace com.branovik.agent.framework.rpc
{
    /// <summary>
    /// Holds the results waiting to be sent to the server.
    /// </summary>
    public class DataSender
    {
        private static DataSender instance = new DataSender();
        private ConcurrentQueue<DTOResponse> scanTaskQueue = new ConcurrentQueue<DTOResponse>();
        private ConcurrentQueue<DTOResponse> nonScanTaskQueue = new ConcurrentQueue<DTOResponse>();

        public static DataSender getInstance()
        {
            return instance;
        }

        public ConcurrentQueue<DTOResponse> getScanTaskQueue()
        {
            return scanTaskQueue;
        }

        public ConcurrentQueue<DTOResponse> getNonScanTaskQueue()
        {
            return nonScanTaskQueue;
        }
    }
}
