/*
 * Holds a worker's id, its pool and a stopped flag, which Stop sets and nothing here clears;
 * getObjectInfo reports all three as one line.
 */
using com.branovik.agent.controller.pluginadapter;

namespace com.branovik.agent.controller
{
    /// <summary>
    /// A worker of an NThreadPool, known by its id within the pool.
    /// </summary>
    public class NWorkerThread
    {
        private string id;
        private INThreadPool pool;
        private bool stopped;

        public NWorkerThread(string id, INThreadPool pool)
        {
            this.id = id;
            this.pool = pool;
        }

        public string getId()
        {
            return id;
        }

        public void Stop()
        {
            stopped = true;
        }

        public string getObjectInfo()
        {
            // Shows only the pool's runtime type name, and a null pool throws here.
            return string.Format("WorkerThread: {0}, Pool: {1}, Stopped: {2}", id, pool.GetType().Name, stopped);
        }
    }
}
