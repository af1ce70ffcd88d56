/*
 * Tests NThreadPool on its own, outside the agent. It covers how many workers the pool hands out
 * under ApplianceConfig.Instance.MaxThreads, reuse of idle workers, and how Close treats busy and
 * idle workers depending on StatusMachine's status. The assembly attribute turns off parallel test
 * runs, because these tests and AgentTests change the same singletons.
 */
using System.Collections.Generic;
using System.Threading;
using com.branovik.agent.controller;
using com.branovik.agent.framework;
using com.branovik.agent.framework.rpc;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    public class NThreadPoolTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with RUNNING even if a
        /// previous one left STOP.
        /// </summary>
        public NThreadPoolTests()
        {
            StatusMachine.Instance.Status = AgentStatus.RUNNING;
        }

        [Fact]
        public void HandsOutNewThreadsUpToMaxThreadsReadOnEachCall()
        {
            ApplianceConfig.Instance.MaxThreads = 2;
            // Worker ids count up from "1" within each pool.
            var pool = new NThreadPool(5, "ScanTaskThreadPool");

            Assert.Equal("1", pool.getWorkerThread("a").getId());
            Assert.Equal("2", pool.getWorkerThread("b").getId());
            // With MaxThreads 2 and both workers busy, a third request gets null.
            Assert.Null(pool.getWorkerThread("c"));

            ApplianceConfig.Instance.MaxThreads = 3;
            // The raised limit is read on this call, so a third worker is made.
            Assert.Equal("3", pool.getWorkerThread("d").getId());
            Assert.Equal(3, pool.GetBusyThreadTable().Count);
        }

        [Fact]
        public void ReusesAnIdleThreadBeforeMakingOne()
        {
            ApplianceConfig.Instance.MaxThreads = 5;
            var pool = new NThreadPool(5, "RemoteTaskThreadPool");
            NWorkerThread first = pool.getWorkerThread("a");
            // Returning the worker marks it idle; the next request gets the same object, and the
            // total stays 1.
            pool.workCompleteNotification(first);

            Assert.Same(first, pool.getWorkerThread("b"));
            Assert.Equal(1, pool.GetTotalThreadCount());
        }

        [Fact]
        public void StopStatusEndsHandingOutAndLetsCloseStopEveryThread()
        {
            ApplianceConfig.Instance.MaxThreads = 5;
            var pool = new NThreadPool(5, "ScanTaskThreadPool");
            NWorkerThread busy = pool.getWorkerThread("a");
            NWorkerThread idle = pool.getWorkerThread("b");
            pool.workCompleteNotification(idle);

            // While the status is RUNNING, Close leaves the busy worker in the table and
            // unstopped.
            pool.Close();
            Assert.Single(pool.GetBusyThreadTable());
            Assert.Contains("Stopped: False", busy.getObjectInfo());

            // Under STOP, no new workers are handed out, and Close stops both the busy and the
            // idle worker and empties the busy table.
            StatusMachine.Instance.Status = AgentStatus.STOP;
            Assert.Null(pool.getWorkerThread("c"));
            pool.Close();
            Assert.Empty(pool.GetBusyThreadTable());
            Assert.Contains("Stopped: True", busy.getObjectInfo());
            Assert.Contains("Stopped: True", idle.getObjectInfo());
        }

        [Fact]
        public void CloseStopsEveryBusyThreadWhileOthersFinish()
        {
            // Raised so none of the 20000 requests is refused.
            ApplianceConfig.Instance.MaxThreads = 20000;
            for (int round = 0; round < 5; round++)
            {
                StatusMachine.Instance.Status = AgentStatus.RUNNING;
                var pool = new NThreadPool(5, "ScanTaskThreadPool");
                var workers = new List<NWorkerThread>();
                for (int i = 0; i < 20000; i++)
                {
                    workers.Add(pool.getWorkerThread(i.ToString()));
                }
                StatusMachine.Instance.Status = AgentStatus.STOP;
                // The barrier starts both threads together, so Close runs while the even-indexed
                // workers are being returned.
                var start = new Barrier(2);
                var finisher = new Thread(() =>
                {
                    start.SignalAndWait();
                    for (int i = 0; i < 20000; i += 2)
                    {
                        pool.workCompleteNotification(workers[i]);
                    }
                });
                finisher.Start();
                start.SignalAndWait();

                pool.Close();
                finisher.Join();
                // Odd-indexed workers are never returned, so each must have been stopped by Close
                // while the table was changing. Five rounds give more chances for the two threads
                // to overlap.
                for (int i = 1; i < 20000; i += 2)
                {
                    Assert.Contains("Stopped: True", workers[i].getObjectInfo());
                }
            }
        }
    }
}
